/*
 * Particle that negates one operand and takes its native type from that operand. Replace either
 * swaps the operand or searches inside it, then relinks and resizes through PostReplace.
 */
using System;
using System.Collections.Generic;

using BrainBuilder.Common.Visitors;

namespace BrainBuilder.Common.Data
{
	public class UnaryMinusParticle : Particle
	{
		public Particle Operand;

		public UnaryMinusParticle(Particle operand)
		{
			Operand = operand;
			OnPostInitialization();
		}

		public override ParticleKind Kind { get { return ParticleKind.UnaryMinus; } }

		public override Type NativeType
		{
			// Follows the operand, so negating an int particle yields int and a float particle
			// yields float.
			get { return Operand.NativeType; }
		}

		public override bool HasChildren { get { return true; } }

		public override T Accept<T>(IParticleVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		public override IList<Particle> Children
		{
			get { return new[] {Operand}; }
		}

		public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
		{
			// A replaced operand is not searched further; otherwise the search continues inside
			// it.
			if (old(Operand)) { Operand = replacement(Operand); OnModified(this); }
			else Operand.Replace(old, replacement);
			PostReplace();
		}

		protected override bool OwnStructureEquals(Particle other)
		{
			// Compares the operand by structure only, so layout does not count. The operand is also
			// compared again as a child in StructureEquals.
			return Operand.StructureEquals(other.AsUnaryMinus.Operand);
		}

		protected override int GetOwnStructureHashCode()
		{
			// Uses the operand's structure hash, so layout changes do not alter this value.
			return (Operand != null ? Operand.GetStructureHashCode()*397 : 0);
		}
	}
}
