/*
 * An assignment node in the particle tree with two children, target and value, listed in that
 * order. Its native type is void, and Accept sends it to the visitor's overload for assignments.
 * Replace changes the children in place and calls OnModified for each one it swaps. The node adds
 * nothing of its own to structural equality or hashing.
 */
using System;
using System.Collections.Generic;

namespace BrainBuilder.Common.Data
{
    public class AssignmentParticle : Particle
    {
        public Particle Target;
        public Particle Value;

        public AssignmentParticle(Particle target, Particle value)
        {
            Target = target;
            Value = value;

            // Called only after both fields are assigned, so whatever it does sees both children.
            OnPostInitialization();
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.Assignment; }
        }

        public override Type NativeType
        {
            get { return typeof (void); }
        }

        public override bool HasChildren
        {
            get { return true; }
        }

        public override IList<Particle> Children
        {
            // Builds a new array on each call, so writing into it leaves Target and Value
            // unchanged.
            get { return new[] {Target, Value}; }
        }

        public override T Accept<T>(IParticleVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        /// <summary>
        /// Each child, target before value, is replaced when it matches and searched recursively
        /// when it does not.
        /// </summary>
        public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
        {
            if (old(Target))
            {
                Target = replacement(Target);
                // The new child is not searched again, so matches nested inside the replacement
                // stay as they are.
                OnModified(this);
            }
            else
            {
                Target.Replace(old, replacement);
            }

            if (old(Value))
            {
                Value = replacement(Value);
                OnModified(this);
            }
            else
            {
                Value.Replace(old, replacement);
            }

            // Runs once after both children are handled, whether or not anything was replaced.
            PostReplace();
        }

        protected override bool OwnStructureEquals(Particle other)
        {
            // Assignments hold no data of their own, so any two match at this level.
            return true;
        }

        protected override int GetOwnStructureHashCode()
        {
            return 0;
        }
    }
}
