/*
 * A leaf particle holding a float constant, with float as its native type. Setting FloatValue
 * stores the number and calls OnModified. Equality and hashing at this level use the stored value.
 */
using System;

namespace BrainBuilder.Common.Data
{
    public class FloatConstantParticle : Particle
    {
        private float _floatValue;

        public FloatConstantParticle(float value)
        {
            // Goes through the property, so OnModified is called once during construction, before
            // OnPostInitialization.
            FloatValue = value;

            OnPostInitialization();
        }

        public float FloatValue
        {
            get { return _floatValue; }

            set
            {
                _floatValue = value;
                OnModified(this);
            }
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.FloatConstant; }
        }

        public override Type NativeType
        {
            get { return typeof (float); }
        }

        public override bool HasChildren
        {
            get { return false; }
        }

        public override T Accept<T>(IParticleVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        protected override bool OwnStructureEquals(Particle other)
        {
            // Exact float comparison: NaN never matches NaN, while 0.0 matches -0.0.
            return _floatValue == other.AsFloatConstant._floatValue;
        }

        protected override int GetOwnStructureHashCode()
        {
            return _floatValue.GetHashCode();
        }
    }
}
