/*
 * Leaf particle that wraps a System.Type; its native type is that wrapped type, and structure
 * equality compares the wrapped types.
 */
using System;

namespace BrainBuilder.Common.Data
{
	public class TypeParticle : Particle
	{
		public readonly Type Type;

		public TypeParticle(Type type)
		{
			Type = type;
			OnPostInitialization();
		}

		public override ParticleKind Kind { get { return ParticleKind.Type; } }

		public override Type NativeType
		{
			get { return Type; }
		}

		public override bool HasChildren { get { return false; } }

		public override T Accept<T>(IParticleVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		protected override bool OwnStructureEquals(Particle other)
		{
			return Type.Equals(other.AsType.Type);
		}

		protected override int GetOwnStructureHashCode()
		{
			return (Type != null ? Type.GetHashCode()*397 : 0);
		}
	}
}
