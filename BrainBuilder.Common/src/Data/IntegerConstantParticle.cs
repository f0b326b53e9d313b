/*
 * A leaf particle holding an int constant, with int as its native type. Setting IntegerValue
 * stores the number and calls OnModified. Equality and hashing at this level use the stored value.
 */
using System;

namespace BrainBuilder.Common.Data
{
    public class IntegerConstantParticle : Particle
    {
        private int _integerValue;

        public IntegerConstantParticle(int value)
        {
            // Goes through the property, so OnModified fires during construction, before
            // OnPostInitialization.
            IntegerValue = value;

            OnPostInitialization();
        }

        public int IntegerValue
        {
            get { return _integerValue; }

            set
            {
                _integerValue = value;
                OnModified(this);
            }
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.IntegerConstant; }
        }

        public override Type NativeType
        {
            get { return typeof (int); }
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
            // Two constants match at this level exactly when their integers are equal.
            return _integerValue == other.AsIntegerConstant._integerValue;
        }

        protected override int GetOwnStructureHashCode()
        {
            // For 5 this gives 1985; large values wrap around in the default unchecked context,
            // and equal values still hash alike.
            return 397 * _integerValue;
        }
    }
}
