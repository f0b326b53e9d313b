using System;
using System.Collections.Generic;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Storage;
using UnityEngine;

namespace BrainBuilder.Unity.Macros
{
	/// <summary>
	/// A PredicateParticle containing an EventParticle gets materialized as an EventMacroParticle.
	/// </summary>
	public class EventMacroParticle : UnityMacroParticle
	{
		/// <summary>
		/// The Event that this macro refers to
		/// </summary>
		public readonly UnityGameEvent Event;

		/// <summary>
		/// The arguments this macro has - these are possibly other UnityMacroParticles. If this MacroParticle has children, then it is also a PredicateParticle.
		/// </summary>
		public readonly Particle[] Arguments;

		/// <summary>
		/// Creates a new EventMacroParticle that references <paramref name="e"/> with <paramref name="arguments"/> passed.
		/// </summary>
		public EventMacroParticle(UnityGameEvent e, Particle[] arguments)
		{
			// Arguments is kept by reference, so later Replace calls write into the caller's
			// array.
			Event = e;
			Arguments = arguments;
			// Runs last so that both fields are set before any initialization hook reads them.
			OnPostInitialization();
		}

		/// <summary>
		/// The native C# type of this MacroParticle is <c>void</c>.
		/// </summary>
		public override Type NativeType
		{
			get{ return typeof(void); }
		}

		/// <summary>
		/// Predicates always have children.
		/// </summary>
		public override bool HasChildren
		{
			get{ return true; }
		}

		/// <summary>
		/// Returns the children, that is, the arguments.
		/// </summary>
		public override IList<Particle> Children
		{
			// This is the same array as Arguments, so writes through Children change the arguments
			// too.
			get{ return Arguments; }
		}

		/// <summary>
		/// Delegates to <see cref="IUnityParticleVisitor"/>.Visit(this).
		/// </summary>
		protected override T Accept<T>(IUnityParticleVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		/// <summary>
		/// Returns true if this and the other particle reference the same Event.
		/// </summary>
		protected override bool OwnStructureEquals(Particle other)
		{
			// base runs first and is expected to check the runtime type, which makes the cast on
			// other valid.
			return base.OwnStructureEquals(other) && Event.Equals(((EventMacroParticle)other).Event);
		}

		/// <summary>
		/// Returns <see cref="System.Object.GetHashCode"/>() of the referenced Event.
		/// </summary>
		protected override int GetOwnStructureHashCode()
		{
			// Only the event goes into the hash. Arguments are left to the base structure hash,
			// which keeps it consistent with OwnStructureEquals.
			return Event.GetHashCode();
		}

		/// <summary>
		/// Replaces all arguments for which the predicate <paramref name="old"/> evaluates to true with the value of <paramref name="replacement"/>.
		/// </summary>
		public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
		{
			for (var i = 0; i < Arguments.Length; ++i) {
				var arg = Arguments[i];
				// A replaced argument is not searched any further. Only the arguments that were
				// kept are recursed into.
				if (old(arg)) {
					Arguments[i] = replacement(arg);
					// Fires once for each replaced argument, so replacing several arguments raises
					// several notifications.
					OnModified(this);
				} else {
					arg.Replace(old, replacement);
				}
			}
			// Always runs, even when nothing matched.
			PostReplace();
		}
	}
}
