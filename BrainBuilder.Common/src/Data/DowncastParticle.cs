/*
 * A cast node with two child particles: a value and a particle that supplies the target type. Its
 * native type comes from the target particle, not from the value. Children and Replace both go
 * value first, then target. Replace rewrites either child in place and calls OnModified for each
 * one it swaps. The node adds nothing of its own to equality or hashing.
 */
using System;
using System.Collections.Generic;

namespace BrainBuilder.Common.Data
{
    public class DowncastParticle : Particle
    {
        public Particle Value;
        public Particle TargetType;

        public DowncastParticle(Particle value, Particle targetType)
        {
            Value = value;
            TargetType = targetType;
            OnPostInitialization();
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.Downcast; }
        }

        public override Type NativeType
        {
            // Reads the target particle's native type each time it is asked, so replacing
            // TargetType changes this result at once.
            get { return TargetType.NativeType; }
        }

        public override bool HasChildren
        {
            get { return true; }
        }

        public override IList<Particle> Children
        {
            // A new array on each call; changing its items does not touch Value or TargetType.
            get { return new[] {Value, TargetType}; }
        }

        public override T Accept<T>(IParticleVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        /// <summary>
        /// Value is checked before TargetType; each is replaced when it matches and searched
        /// recursively when it does not.
        /// </summary>
        public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
        {
            if (old(Value))
            {
                Value = replacement(Value);
                // The replacement is not searched, so any matches inside it are kept.
                OnModified(this);
            }
            else
            {
                Value.Replace(old, replacement);
            }

            if (old(TargetType))
            {
                TargetType = replacement(TargetType);
                OnModified(this);
            }
            else
            {
                TargetType.Replace(old, replacement);
            }

            // Called once after both children are processed, whether or not anything changed.
            PostReplace();
        }

        protected override bool OwnStructureEquals(Particle other)
        {
            // Casts hold no data of their own, so any two match at this level.
            return true;
        }

        protected override int GetOwnStructureHashCode()
        {
            return 0;
        }
    }
}
