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
	/// Macro particle that references an unknown slot, event, or prefab
	/// </summary>
	public class UnknownReferenceParticle : UnityMacroParticle
	{
		/// <summary>
		/// The kind of reference (Slot, Event or Prefab)
		/// </summary>
		public readonly ReferenceKind ReferenceKind;
		
		/// <summary>
		/// The arguments
		/// </summary>
		public readonly Particle[] Arguments;
		
		/// <summary>
		/// Creates an UnknownReferenceMacroParticle
		/// </summary>
		public UnknownReferenceParticle(ReferenceKind kind, Particle[] arguments)
		{
			this.ReferenceKind = kind;
			// The array is shared with the caller, and Replace writes into it in place.
			Arguments = arguments;
			OnPostInitialization();
		}
		
		/// <summary>
		/// Object, as the type is unknown
		/// </summary>
		public override Type NativeType
		{
			// The target is unresolved, so the most general type is reported.
			get { return typeof(object); }
		}
		
		/// <summary>
		/// Always true
		/// </summary>
		public override bool HasChildren
		{
			get { return true; }
		}
		
		/// <summary>
		/// The arguments
		/// </summary>
		public override IList<Particle> Children
		{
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
		/// Replaces the arguments
		/// </summary>
		public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
		{
			// Same rule as the other macros: a matched argument is replaced without being searched
			// further, and the others are recursed into.
			for (var i = 0; i < Arguments.Length; ++i) {
				var arg = Arguments[i];
				if (old(arg)) {
					Arguments[i] = replacement(arg);
					OnModified(this);
				} else {
					arg.Replace(old, replacement);
				}
			}
			PostReplace();
		}
		
		/// <summary>
		/// Returns true if this and the other particle have the same kind.
		/// </summary>
		protected override bool OwnStructureEquals(Particle other)
		{
			// Only the reference kind is compared here, so unknown references of the same kind
			// differ only through the base structure check.
			return base.OwnStructureEquals(other) && ReferenceKind == ((UnknownReferenceParticle)other).ReferenceKind;
		}
		
		/// <summary>
		/// Returns the cast of the kind
		/// </summary>
		protected override int GetOwnStructureHashCode()
		{
			// All unknown references of one kind share this hash part.
			return (int)ReferenceKind;
		}
	}
}
