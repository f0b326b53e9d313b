/*
 * Walks a materialized rule and records subtype constraints for particles the shared
 * TypeConstraintVisitor doesn't cover: event, slot, external slot, prefab, unknown reference and
 * value-definition macros. Init must run first so that visitors made through the base class's
 * CurrentFactory are of this type. Each Visit works on substituted particles through
 * GetSubstitution. For a value definition it constrains the definition's body once in its own
 * scope, then ties every use's arguments and result to that signature.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Visitors;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Model;

namespace BrainBuilder.Unity.Visitors
{
/// <summary>
/// Adds the Unity-specific particle kinds to the base type-constraint pass; each Visit records
/// SubtypeOrEqual constraints on the substituted particle and then recurses into its operands.
/// </summary>
public class UnityTypeConstraintVisitor : TypeConstraintVisitor, IUnityParticleVisitor<bool>
{
    /// <summary>
    /// Definitions whose bodies this visitor has already constrained; keeps each body to one pass
    /// and stops definitions that use one another from recursing without end.
    /// </summary>
    private readonly HashSet<ValueDefinition> _addedValueDefinitions = new HashSet<ValueDefinition>();
    
    /// <summary>
    /// Protected: instances come from the factory installed by Init.
    /// </summary>
    protected UnityTypeConstraintVisitor(ITypeConstraintCollection constraints, Dictionary<Particle, Particle> substitutions) : base(constraints, substitutions)
    {
    }

    public static void Init()
    {
        CurrentFactory = (c, s) => new UnityTypeConstraintVisitor(c, s);
    }
    public bool Visit(EventMacroParticle p)
    {
        // Argument i is matched to the event's declared type at i, so the event must declare at
        // least as many types as the particle has arguments.
        for (var i = 0; i < p.Arguments.Length; i++)
        {
            var arg = p.Arguments[i];
            
            Constraints.AddConstraint(Constraints.ReferenceForParticle(GetSubstitution(arg)), TypeConstraintKind.SubtypeOrEqual, 
                                      new TypeReference(p.Event.ArgTypes[i]));
            GetSubstitution(arg).Accept(this);
        }
        return true;
    }

    public bool Visit(ExternalSlotMacroParticle p)
    {
        // The operand is visited first; it must be a GameObject, and the particle's own type is
        // the slot's native type.
        GetSubstitution(p.Operand).Accept(this);
        Constraints.AddConstraint(Constraints.ReferenceForParticle(GetSubstitution(p.Operand)), 
                                  TypeConstraintKind.SubtypeOrEqual, 
                                  new TypeReference(typeof(GameObject)));
        
        Constraints.AddConstraint(Constraints.ReferenceForParticle(GetSubstitution(p)), 
                                  TypeConstraintKind.SubtypeOrEqual, 
                                  new TypeReference(p.NativeType));
        return true;
    }

    public bool Visit(PrefabMacroParticle p)
    {
        for (var i = 0; i < p.Arguments.Count; i++)
        {
            var arg = p.Arguments[i];
            var substitution = GetSubstitution(arg);

            // Inside a prefab definition the arguments are not checked against the declared
            // ArgTypes, but they are still visited.
            if (!p.IsDefinition())
            {
                Constraints.AddConstraint(Constraints.ReferenceForParticle(substitution),
                                  TypeConstraintKind.SubtypeOrEqual,
                                  new TypeReference(p.Prefab.ArgTypes[i]));
            }

            substitution.Accept(this);
        }
        return true;
    }

    public bool Visit(SlotMacroParticle p)
    {
        // A leaf: only its type is constrained, and nothing below it is visited.
        Constraints.AddConstraint(Constraints.ReferenceForParticle(GetSubstitution(p)), 
                                  TypeConstraintKind.SubtypeOrEqual, 
                                  new TypeReference(p.Slot.Type));
        return true;
    }

    public bool Visit(UnknownReferenceParticle p)
    {
        // No declared types are known here, so only the arguments are visited.
        foreach (var p2 in p.Arguments)
        {
            GetSubstitution(p2).Accept(this);
        }
        return true;
    }

    [ProfilerZone("UnityTypeConstraintVisitor::VisitValueDefinitionMacroParticle")]
    public bool Visit(ValueDefinitionMacroParticle p)
    {
        // Three early exits: the use is itself the defining rule, no definition is found, or the
        // use is the substituted head of its own definition.
        var definitionParticle = p.GetDefinitionParticle();
        if (definitionParticle == p.TopmostParent())
        {
            return true;
        }

        if (definitionParticle == null)
        {
            return true;
        }
        if (Substitutions.ContainsKey(definitionParticle.Left) && Substitutions[definitionParticle.Left] == p)
        {
            return true;
        }
        if (Substitutions.ContainsKey(definitionParticle.Right) && Substitutions[definitionParticle.Right] == p)
        {
            return true;
        }

        // The head is whichever side of the definition is a value-definition macro, the left one
        // if both are.
        var head = (ValueDefinitionMacroParticle)(definitionParticle.Left is ValueDefinitionMacroParticle ? 
                                                        definitionParticle.Left : definitionParticle.Right);
        TypeReference[] signature = new TypeReference[p.Arguments.Count];
        // Set before the check so that later uses, which skip the scope, still have a return type.
        TypeReference returnType = Constraints.ReferenceForParticle(head);
        
        if (!_addedValueDefinitions.Contains(p.Definition))
        {
            _addedValueDefinitions.Add(p.Definition);
            // The body is constrained in its own scope, and the parameter and result references
            // are read before the scope is left.
            Constraints.EnterScope();

            definitionParticle.Accept(this);

            for (var i = 0; i < signature.Length; i++)
            {
                signature[i] = Constraints.ReferenceForParticle(head.Arguments[i]);
            }

            returnType = Constraints.ReferenceForParticle(head);

            Constraints.ExitScope();
        }

        // On a later use the signature entries are still null, so the head's argument references,
        // taken outside the scope, stand in. For example, a use with two arguments adds arg1 ≤
        // param1 and arg2 ≤ param2, then use ≤ result.
        for (var i = 0; i < p.Arguments.Count; i++)
        {
            Constraints.AddConstraint(Constraints.ReferenceForParticle(GetSubstitution(p.Arguments[i])),
                                  TypeConstraintKind.SubtypeOrEqual,
                                  signature[i] ?? Constraints.ReferenceForParticle(head.Arguments[i]));
        }

        Constraints.AddConstraint(Constraints.ReferenceForParticle(GetSubstitution(p)),
                                  TypeConstraintKind.SubtypeOrEqual,
                                  returnType);

        // Arguments are visited last, after the use's own constraints are recorded.
        foreach (var arg in p.Arguments)
        {
            GetSubstitution(arg).Accept(this);
        }

        return true;
    }
}

}
