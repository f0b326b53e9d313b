/*
 * Collects the literals that a particle tree introduces as new identifiers. The walk is recursive
 * and lazy: VisitBaseParticle flattens each child's result with SelectMany. Only native function
 * and predicate particles add literals of their own, and every other kind just passes on its
 * children's results. DefinedLiterals is only read, to decide which side of a literal-to-literal
 * predicate is new. The sequence is lazy, so its contents reflect the set at enumeration time.
 * Nothing removes repeats from the result.
 */
using System.Linq;
using System.Collections.Generic;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common.Visitors
{
  public class LiteralDefinitionVisitor : IParticleVisitor<IEnumerable<LiteralParticle>>
  {
    /// <summary>
    /// Literals already known to the caller. This visitor never changes the set.
    /// </summary>
    protected readonly HashSet<LiteralParticle> DefinedLiterals;

    protected LiteralDefinitionVisitor(HashSet<LiteralParticle> definedLiterals)
    {
      DefinedLiterals = definedLiterals;
    }

    protected delegate LiteralDefinitionVisitor LiteralDefinitionVisitorFactory(
      HashSet<LiteralParticle> definedLiterals
    );

    /// <summary>
    /// Create goes through this delegate, so a subclass can swap in its own construction.
    /// </summary>
    protected static LiteralDefinitionVisitorFactory CurrentFactory = (HashSet<LiteralParticle> d) =>
      new LiteralDefinitionVisitor(d);

    public static LiteralDefinitionVisitor Create(HashSet<LiteralParticle> definedLiterals)
    {
      return CurrentFactory(definedLiterals);
    }

    public IEnumerable<LiteralParticle> Visit(NativeFunctionParticle p)
    {
      // recursive children
      foreach(var l in VisitBaseParticle(p))
      {
        yield return l;
      }

      // check for declaration / assignment form
      if(p.Arguments.Length > 1 && p.Arguments[0].Kind == ParticleKind.Literal)
      {
        yield return p.Arguments[0].AsLiteral;
      }
    }

    public IEnumerable<LiteralParticle> Visit(PredicateParticle p)
    {
      LiteralParticle returnedLiteral = null;

      // With DefinedLiterals {a}, "a is b" and "b is a" both yield b, while "b is c" yields
      // nothing. When both sides are already defined, the right one is still returned.
      if(p.Left.Kind == ParticleKind.Literal && p.Right.Kind == ParticleKind.Literal)
      {
        // if both are literals, only one can be a newly defined identifier
        if(DefinedLiterals.Contains(p.Left.AsLiteral))
        {
          returnedLiteral = p.Right.AsLiteral;
        }
        else if(DefinedLiterals.Contains(p.Right.AsLiteral))
        {
          returnedLiteral = p.Left.AsLiteral;
        }
      }
      else if(p.Left.Kind == ParticleKind.Literal)
      {
        // left is parameter, must be our literal
        returnedLiteral = p.Left.AsLiteral;
      }
      else if(p.Right.Kind == ParticleKind.Literal)
      {
        // right is parameter, must be our literal
        returnedLiteral = p.Right.AsLiteral;
      }

      if(returnedLiteral != null)
      {
        // The predicate's own literal is placed after any literals found in its children.
        return VisitBaseParticle(p).Concat(new[]{ returnedLiteral });
      }
      else
      {
        return VisitBaseParticle(p);
      }
    }

    public IEnumerable<LiteralParticle> Visit(AssignmentParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(BinaryOperationParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(ConstantParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(FloatConstantParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(IntegerConstantParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(LiteralParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(NegationParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(NullTestParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(StringConstantParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(TypeParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(UnaryMinusParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(DefaultStructConstructorParticle p)
    {
      return VisitBaseParticle(p);
    }

    public IEnumerable<LiteralParticle> Visit(DowncastParticle p)
    {
      return VisitBaseParticle(p);
    }

    protected IEnumerable<LiteralParticle> VisitBaseParticle(Particle p)
    {
      // Leaf particles end the recursion with an empty sequence.
      if(!p.HasChildren)
      {
        return Enumerable.Empty<LiteralParticle>();
      }

      return p.Children.SelectMany((child) => child.Accept(this));
    }
  }
}
