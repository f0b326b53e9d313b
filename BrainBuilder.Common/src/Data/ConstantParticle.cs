/*
 * A leaf particle naming a constant with a declared type, which it reports as its native type.
 * Equality and hashing at this level use the name only. Two constants with the same name and
 * different types therefore match.
 */
using System;

namespace BrainBuilder.Common.Data
{
    public class ConstantParticle : Particle
    {
        public readonly string ConstantName;
        public readonly Type ConstantType;

        public ConstantParticle(string name, Type type)
        {
            ConstantName = name;
            ConstantType = type;

            OnPostInitialization();
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.Constant; }
        }

        public override Type NativeType
        {
            get { return ConstantType; }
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
            // Only the names are compared; ConstantType is ignored.
            return ConstantName.Equals(other.AsConstant.ConstantName);
        }

        protected override int GetOwnStructureHashCode()
        {
            // A null name hashes to 0; any other name gives 397 times its string hash.
            return (ConstantName != null ? 397 * ConstantName.GetHashCode() : 0);
        }
    }
}
