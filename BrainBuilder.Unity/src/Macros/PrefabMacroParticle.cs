using System;
using System.Linq;
using System.Collections.Generic;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Model;
using UnityEngine;

namespace BrainBuilder.Unity.Macros
{
	/// <summary>
	/// A PredicateParticle containing a PerformWhile or PerformUntilYield particle gets materialized as a PrefabMacroParticle.
	/// </summary>
	public class PrefabMacroParticle : UnityMacroParticle
	{
		/// <summary>
		/// The BrainData container.
		/// </summary>
		public readonly IBrainData BrainData;
		
		/// <summary>
		/// The Prefab that this macro refers to.
		/// </summary>
		public readonly Prefab Prefab;
		
		/// <summary>
		/// The arguments this macro has - these are possibly other UnityMacroParticles. If this MacroParticle has children, then it is also a PredicateParticle.
		/// </summary>
		public readonly List<Particle> Arguments;
		
		/// <summary>
		/// Creates a new PrefabMacroParticle that references <paramref name="prefab"/> with <paramref name="arguments"/> passed.
		/// </summary>
		public PrefabMacroParticle(IBrainData brainData, Prefab prefab, Particle[] arguments)
		{
			this.BrainData = brainData;
			Prefab = prefab;
			// Copied into a List so that arguments can be added and removed when the prefab's
			// argument count changes.
			Arguments = arguments.ToList();
			// The subscription lasts until OnRemove. A particle that is dropped without OnRemove
			// keeps receiving prefab changes.
			NotificationCenter.Register<Prefab, string>(Prefab.PropertyDidChange, prefab, PrefabPropertyDidChange);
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
		/// Unregisters from PropertyDidChange if necessary
		/// </summary>
		public override void OnRemove()
		{
			// Guards against unregistering and running base.OnRemove twice when removal is
			// requested more than once.
			if (this.Removed) {
				return;
			}
			
			NotificationCenter.UnregisterReceiver(this);
			base.OnRemove();
		}
		
		/// <summary>
		/// Replaces all arguments for which the predicate <paramref name="old"/> evaluates to true with the value of <paramref name="replacement"/>.
		/// </summary>
		public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
		{
			for (var i = 0; i < Arguments.Count; ++i) {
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
		/// Returns whether this macro refers to a prefab defined by this formula. A prefab defined by a formula is always the first case.
		/// </summary>
		public bool IsDefinition()
		{
			// Assumes this particle sits in a formula: TopmostParent().Owner is the conjunction
			// and its Owner is the formula.
			var conjunction = this.TopmostParent().Owner;
			// A single-case formula never counts as a definition. The prefab is defined only by
			// the first of two or more cases.
			return conjunction.Owner.Conjunctions.Count() > 1 && conjunction == conjunction.Owner.Conjunctions.First();
		}
		
		/// <summary>
		/// Returns true if this and the other particle reference the same Prefab.
		/// </summary>
		protected override bool OwnStructureEquals(Particle other)
		{
			return base.OwnStructureEquals(other) && Prefab.Equals(((PrefabMacroParticle)other).Prefab);
		}
		
		/// <summary>
		/// Returns <see cref="System.Object.GetHashCode"/>() of the referenced Prefab.
		/// </summary>
		protected override int GetOwnStructureHashCode()
		{
			return Prefab.GetHashCode();
		}
		
		/// <summary>
		/// Brings Arguments in line with Prefab.ArgNames. Extra arguments are removed, missing ones
		/// get placeholder literals named after the argument names.
		/// </summary>
		private void PrefabPropertyDidChange(Prefab target, string property)
		{
			// first, fix the length of the arguments array
			if (Arguments.Count > Prefab.ArgNames.Length) { // remove trailing arguments
				var i = Prefab.ArgNames.Length;
				// i stays fixed because RemoveAt shifts the tail down. For example, with 5
				// arguments and 3 names, indices 3 and 4 are removed, both at index 3.
				while (i < Arguments.Count) {
					// Each argument is told it is removed before it is dropped, so nested macros
					// unregister their notifications.
					Arguments[i].OnRemove();
					Arguments.RemoveAt(i);
				}
				this.PostReplace();
			} else if (Arguments.Count < Prefab.ArgNames.Length) { // add new default arguments
				for (var i = Arguments.Count; i < Prefab.ArgNames.Length; ++i) {
					// New placeholders are typed as object because only the argument names are
					// used here.
					Arguments.Add(new LiteralParticle(Prefab.ArgNames[i], typeof(object)));
				}
				this.PostReplace();
			}
			
			// second, if the property description was changed, then update the potential placeholder literals
			if (property == "ArgNames") {
				// Arguments.Count now equals ArgNames.Length, so indexing ArgNames by i stays in
				// range.
				for (var i = 0; i < Arguments.Count; ++i) {
					if (Arguments[i].Kind != ParticleKind.Literal)
						continue;
					
					// Only literal placeholders are renamed. Arguments the user has filled in are
					// kept.
					this.TopmostParent().Owner.Owner.RenameLiteral(Arguments[i].AsLiteral, Prefab.ArgNames[i]);
				}
			}
			
			// finally, if the property was a name or documentation only, then no arguments where changed - we have to tell the children that the kind changed
			OnModified(this);
		}
	}
}
