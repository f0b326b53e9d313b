/*
 * A node with a single operand child whose native type is always bool. Replace either swaps the
 * operand and calls OnModified, or searches inside it, and then calls PostReplace. The node adds
 * nothing of its own to equality or hashing, so only the operand can tell two of them apart.
 */
using System;
using System.Collections.Generic;

namespace BrainBuilder.Common.Data
{
    public class NullTestParticle : Particle
    {
        public Particle Operand;

        public NullTestParticle(Particle operand)
        {
            Operand = operand;

            OnPostInitialization();
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.NullTest; }
        }

        public override Type NativeType
        {
            get { return typeof (bool); }
        }

        public override bool HasChildren
        {
            get { return true; }
        }

        public override T Accept<T>(IParticleVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override IList<Particle> Children
        {
            // A new one-element array on each call; writing to it does not change Operand.
            get { return new[] {Operand}; }
        }

        public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
        {
            if (old(Operand))
            {
                Operand = replacement(Operand);
                // The replacement itself is not searched again, so nested matches inside it stay.
                OnModified(this);
            }
            else
            {
                Operand.Replace(old, replacement);
            }

            // Called once after the operand is handled, whether or not it was replaced.
            PostReplace();
        }

        protected override bool OwnStructureEquals(Particle other)
        {
            // Any two nodes of this kind match at this level.
            return true;
        }

        protected override int GetOwnStructureHashCode()
        {
            return 0;
        }
    }
}
