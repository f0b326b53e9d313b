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
	/// Macro for a `Dot` formula.
	/// </summary>
	public class ExternalSlotMacroParticle : UnityMacroParticle
	{
		/// <summary>
		/// The operand.
		/// </summary>
		public Particle Operand;
		
		/// <summary>
		/// The BrainData object containing the external GameObject that this macro refers to.
		/// </summary>
		public readonly IBrainData BrainData;
		
		/// <summary>
		/// The slot on the GameObject of the BrainData that this macro refers to.
		/// </summary>
		public readonly GameObjectSlot Slot;
		
		/// <summary>
		/// Creates a new ExternalSlotMacroParticle with the specified target BrainData, slot, and operand.
		/// </summary>
		public ExternalSlotMacroParticle(IBrainData brainData, GameObjectSlot slot, Particle operand)
		{
			// The constructor does not register for slot changes, so renaming or retyping the slot
			// does not notify this particle.
			this.BrainData = brainData;
			Slot = slot;
			Operand = operand;
			// Runs after all three fields are set, because NativeType and Children read Slot and
			// Operand.
			OnPostInitialization();
		}
		
		/// <summary>
		/// Gets the type of the Slot.
		/// </summary>
		public override Type NativeType
		{
			get{ return Slot.Type; }
		}
		
		/// <summary>
		/// An external SlotMacroParticle always has children.
		/// </summary>
		public override bool HasChildren
		{
			get{ return true; }
		}
		
		/// <summary>
		/// Returns the single child: The operand.
		/// </summary>
		public override IList<Particle> Children
		{
			// A new one-element array is built on every call, so writing to it does not change
			// Operand.
			get{ return new []{ Operand }; }
		}
		
		/// <summary>
		/// Delegates to IUnityParticleVisitor[T].Visit(this).
		/// </summary>
		protected override T Accept<T>(IUnityParticleVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}
		
		/// <summary>
		/// Replaces the operand with the result of replacement if <paramref name="old"/> maps to true; otherwise, calls Replace on the Operand.
		/// </summary>
		public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
		{
			if (old(Operand)) {
				Operand = replacement(Operand);
				OnModified(this);
			} else {
				// Operand must not be null here. A null Operand throws on this call.
				Operand.Replace(old, replacement);
			}
			PostReplace();
		}
		
		/// <summary>
		/// Two particles are structurally equal if the BrainData and the GameObjectSlot references point to the same containers and objects, respectively.
		/// </summary>
		protected override bool OwnStructureEquals(Particle other)
		{
			// BrainData and Slot are compared by reference. Two equal-valued slot copies count as
			// different.
			return base.OwnStructureEquals(other)
				&& this.BrainData == ((ExternalSlotMacroParticle)other).BrainData
				&& this.Slot == ((ExternalSlotMacroParticle)other).Slot;
		}
		
		/// <summary>
		/// Returns a hash by mixing the reference to the BrainData with the referenced GameObjectSlot.
		/// </summary>
		protected override int GetOwnStructureHashCode()
		{
			// * binds tighter than ^, so this is BrainData hash ^ (397 * Slot hash). For example,
			// hashes 5 and 2 give 5 ^ 794 = 799. The multiplier keeps swapped pairs from
			// colliding.
			return this.BrainData.GetHashCode() ^ 397 * this.Slot.GetHashCode();
		}
	}
}
