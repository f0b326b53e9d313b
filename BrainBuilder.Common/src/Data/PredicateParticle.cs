/*
 * A particle that compares two child particles under a PredicateKind and evaluates to bool.
 * Replace swaps or searches each side and then relinks and resizes through PostReplace; structure
 * equality adds the predicate kind to the children's comparison.
 */
using System;
using System.Collections.Generic;

using BrainBuilder.Common.Visitors;

namespace BrainBuilder.Common.Data
{
	public class PredicateParticle : Particle
	{
		public Particle Left, Right;

		public readonly PredicateKind Predicate;

		public PredicateParticle(Particle left, Particle right, PredicateKind predicate)
		{
			Left = left; Right = right; Predicate = predicate;
			OnPostInitialization();
		}

		public override ParticleKind Kind { get { return ParticleKind.Predicate; } }

		public override Type NativeType
		{
			get { return typeof (bool); }
		}

		public override bool HasChildren { get { return true; } }

		public override IList<Particle> Children
		{
			// A new array is built on each read, so writing into it does not change Left or Right.
			get { return new[] {Left, Right}; }
		}

		public override T Accept<T>(IParticleVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
		{
			// Each side is replaced when it matches and searched recursively when it does not.
			if (old(Left)) { Left = replacement(Left); OnModified(this); }
			else Left.Replace(old, replacement);
			// Right is tested even when Left was replaced, and a new Left is not searched further.
			if (old(Right)) { Right = replacement(Right); OnModified(this); }
			else Right.Replace(old, replacement);
			// Runs even when nothing matched, so widths and child positions are recomputed each
			// time.
			PostReplace();
		}

		protected override bool OwnStructureEquals(Particle other)
		{
			return Predicate == other.AsPredicate.Predicate;
		}

		protected override int GetOwnStructureHashCode()
		{
			return Predicate.GetHashCode();
		}
	}
}
