/*
 * A leaf particle standing for the default value of a struct type. It reports that type as its
 * native type. It matches other nodes of this kind, and hashes, by that type.
 */
using System;

namespace BrainBuilder.Common.Data
{
    public class DefaultStructConstructorParticle : Particle
    {
        public readonly Type Type;

        public DefaultStructConstructorParticle(Type type)
        {
            Type = type;
            OnPostInitialization();
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.DefaultStructConstructor; }
        }

        public override Type NativeType
        {
            get { return Type; }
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
            // Type.Equals is called on this node's type, so two nodes match here when they hold
            // equal Type objects.
            return Type.Equals(other.AsDefaultStructConstructor.Type);
        }

        protected override int GetOwnStructureHashCode()
        {
            // A null type hashes to 0; any other type gives 397 times its own hash.
            return (Type != null ? 397 * Type.GetHashCode() : 0);
        }
    }
}
