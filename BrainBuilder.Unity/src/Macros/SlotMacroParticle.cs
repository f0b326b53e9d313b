using System;
using System.Linq;
using System.Collections.Generic;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Storage;
using UnityEngine;
using Slot = BrainBuilder.Unity.Model.GameObjectSlot;

namespace BrainBuilder.Unity.Macros
{
	/// <summary>
	/// SlotMacroParticle that references a non-global Slot of the associated GameObject.
	/// </summary>
	public class SlotMacroParticle : UnityMacroParticle
	{
		/// <summary>
		/// The BrainData container.
		/// </summary>
		public readonly IBrainData BrainData;
		
		/// <summary>
		/// The slot that is referenced.
		/// </summary>
		public readonly Slot Slot;
		
		/// <summary>
		/// Creates a new SlotMacroParticle that references <paramref name="slot"/> in <paramref name="brainData"/>.
		/// </summary>
		public SlotMacroParticle(IBrainData brainData, Slot slot)
		{
			this.BrainData = brainData;
			Slot = slot;
			// Subscribed for this particle's lifetime. OnRemove is the only place the subscription
			// is dropped.
			NotificationCenter.Register<Slot, string>(Slot.PropertyDidChange, Slot, SlotPropertyDidChange);
			OnPostInitialization();
		}
		
		/// <summary>
		/// Proper native type of the Slot.
		/// </summary>
		public override System.Type NativeType
		{
			get{ return Slot.Type; }
		}
		
		/// <summary>
		/// Slot particles never have children.
		/// </summary>
		public override bool HasChildren
		{
			get{ return false; }
		}
		
		/// <summary>
		/// Delegates to <see cref="IUnityParticleVisitor"/>.Visit(this).
		/// </summary>
		protected override T Accept<T>(IUnityParticleVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}
		
		/// <summary>
		/// Unregisters from PropertyDidChange if necessary
		/// </summary>
		public override void OnRemove()
		{
			// Makes repeated OnRemove calls no-ops.
			if (this.Removed) {
				return;
			}
			
			NotificationCenter.UnregisterReceiver(this);
			base.OnRemove();
		}
		
		private void SlotPropertyDidChange(Slot target, string property)
		{
			// Every slot change, including a rename, is passed on as a modification of this
			// particle.
			OnModified(this);
		}
		
		/// <summary>
		/// Determines whether the <paramref name="other"/> particle references the same slot.
		/// </summary>
		protected override bool OwnStructureEquals(Particle other)
		{
			return base.OwnStructureEquals(other) && this.Slot.Equals(((SlotMacroParticle)other).Slot);
		}
		
		/// <summary>
		/// Uses the referenced slot's hashcode.
		/// </summary>
		protected override int GetOwnStructureHashCode()
		{
			return this.Slot.GetHashCode();
		}
		
		/// <summary>
		/// Generates placeholder literals for use with prefabs/the expression builder.
		/// </summary>
		public static Particle[] ArgumentPlaceholders(IEnumerable<System.Type> argTypes)
		{
			// Counts how often each type has appeared so that repeated types get distinct names.
			var visited = new Dictionary<System.Type, int>();
			var result = new List<Particle>();
			foreach (var type in argTypes) {
				var name = type.RewriteTypename();
				if (visited.ContainsKey(type)) {
					// The first use keeps the bare name and later uses add 1, 2, … For example,
					// three arguments of one type become name, name1, name2.
					name += visited[type]++;
				} else {
					visited[type] = 1;
				}
				result.Add(new LiteralParticle(name, type));
			}
			return result.ToArray();
		}
	}
}
