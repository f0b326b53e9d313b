using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Storage;
using System;
using System.Linq;
using System.Collections.Generic;
using BrainBuilder.Unity;

namespace BrainBuilder.Unity.Macros
{
	/// <summary>
	/// A predicate created in the value definition builder gets materialized as a ValueDefinitionMacroParticle.
	/// </summary>
	public class ValueDefinitionMacroParticle : UnityMacroParticle
	{
		/// <summary>
		/// The brain data container.
		/// </summary>
		public readonly IBrainData BrainData;
		
		/// <summary>
		/// The definition that this macro references.
		/// </summary>
		public readonly ValueDefinition Definition;
		
		/// <summary>
		/// The arguments passed to the definition.
		/// </summary>
		public readonly List<Particle> Arguments;
		
		/// <summary>
		/// The CLR type of the expected argument.
		/// </summary>
		private System.Type _nativeType = typeof(object);
		
		/// <summary>
		/// Creates a new ValueDefinitionMacroParticle for the specified <paramref name="definition"/>.
		/// </summary>
		public ValueDefinitionMacroParticle(IBrainData brainData, ValueDefinition definition, Particle[] arguments)
		{
			this.BrainData = brainData;
			Definition = definition;
			// Copied into a List so that arguments can be resized when the definition's argument
			// count changes.
			Arguments = arguments.ToList();
			// Stays registered until OnRemove.
			NotificationCenter.Register<ValueDefinition, string>(ValueDefinition.PropertyDidChange, Definition, ValueDefinitionPropertyDidChange);
			OnPostInitialization();
		}
		
		/// <summary>
		/// The CLR type of the expected value.
		/// </summary>
		public override System.Type NativeType
		{
			// The type is fixed at object and is never updated from the definition.
			get { return this._nativeType; }
		}
		
		/// <summary>
		/// This macro always has children.
		/// </summary>
		public override bool HasChildren
		{
			get { return true; }
		}
		
		/// <summary>
		/// The definition's arguments.
		/// </summary>
		public override IList<Particle> Children
		{
			get{ return Arguments; }
		}
		
		/// <summary>
		/// Delegates to IUnityParticleVisitor[T].Visit(this).
		/// </summary>
		protected override T Accept<T>(IUnityParticleVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}
		
		/// <summary>
		/// True for a formula that is a single case with a single top-level Equals predicate, where
		/// exactly one side is a value-definition macro of this BrainData. The != acts as an
		/// exclusive or, so both sides matching does not count.
		/// </summary>
		public static bool IsValueDefinitionParticle(IBrainData brainData, Particle p)
		{
			return p.Parent == null
				&& p.Owner != null
				&& p.Owner.Particles.Count()  == 1
				&& p.Owner.Owner != null
				&& p.Owner.Owner.Conjunctions.Count() == 1
				&& p.Kind == ParticleKind.Predicate
				&& p.AsPredicate.Predicate == PredicateKind.Equality
				&& (p.AsPredicate.Left is ValueDefinitionMacroParticle && ((ValueDefinitionMacroParticle)p.AsPredicate.Left).BrainData == brainData) != (p.AsPredicate.Right is ValueDefinitionMacroParticle && ((ValueDefinitionMacroParticle)p.AsPredicate.Right).BrainData == brainData);
		}
		
		/// <summary>
		/// Unregisters from PropertyDidChange if necessary
		/// </summary>
		public override void OnRemove()
		{
			if (this.Removed) {
				return;
			}
			
			NotificationCenter.UnregisterReceiver(this);
			base.OnRemove();
		}
		
		/// <summary>
		/// Replaces arguments, unless <paramref name="old"/> evaluates to false, in which case Replace(<paramref name="old"/>, <paramref name="replacement"/>) is called on each parameter.
		/// </summary>
		public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
		{
			for (var i = 0; i < Arguments.Count; ++i) {
				var arg = Arguments[i];
				if (old(arg)) {
					Arguments[i] = replacement(arg);
					// The definition's argument names are updated only when this macro sits in the
					// defining Equals, so uses elsewhere do not rename the definition's arguments.
					if (UpdatesArgumentNames() && Arguments[i].Kind == ParticleKind.Literal) {
						// The index i lines up with the definition's argument positions.
						Definition.SetArgName(i, Arguments[i].AsLiteral.LiteralName);
					}
					OnModified(this);
				} else {
					arg.Replace(old, replacement);
				}
			}
			PostReplace();
		}
		
		/// <summary>
		/// Compares the two particles for structural equality; checks the Definition references.
		/// </summary>
		protected override bool OwnStructureEquals(Particle other)
		{
			return base.OwnStructureEquals(other) && this.Definition.Equals(((ValueDefinitionMacroParticle)other).Definition);
		}
		
		/// <summary>
		/// Returns a hashcode built from the definition's hash code.
		/// </summary>
		protected override int GetOwnStructureHashCode()
		{
			return Definition.GetHashCode();
		}
		
		private void ValueDefinitionPropertyDidChange(ValueDefinition target, string property)
		{
			// Same resize rule as for prefabs: trailing arguments are removed and told so, and
			// missing ones get object-typed placeholders.
			if (Arguments.Count > Definition.ArgNames.Length) { // remove trailing arguments
				var i = Definition.ArgNames.Length;
				// i stays put because RemoveAt shifts the remaining items down.
				while (i < Arguments.Count) {
					Arguments[i].OnRemove();
					Arguments.RemoveAt(i);
				}
				this.PostReplace();
			} else if (Arguments.Count < Definition.ArgNames.Length) { // add new placeholder arguments
				for (var i = Arguments.Count; i < Definition.ArgNames.Length; ++i) {
					Arguments.Add(new LiteralParticle(Definition.ArgNames[i], typeof(object)));
				}
				this.PostReplace();
			}
			// Always emitted, so dependants refresh even when only the name or documentation
			// changed.
			OnModified(this);
		}
		
		[ProfilerZone("ValueDefinitionMacroParticle::UpdatesArgumentNames")]
		private bool UpdatesArgumentNames()
		{
			// A root-level macro can never be the defining side.
			return Parent != null
				&& GetDefinitionParticle() == this.Parent;
		}
		
		[ProfilerZone("ValueDefinitionMacroParticle::GetDefinitionParticle")]
		public PredicateParticle GetDefinitionParticle()
		{
			// Both hits and misses are cached, so a lookup that once found nothing keeps returning
			// null until the cache entry changes.
			if (UnityMaterializerCache.HasCachedDefinition(Definition)) {
				return UnityMaterializerCache.GetCachedDefinition(Definition);
			}
			
			// Searches only single-case formulas, matching the single-case condition in
			// IsValueDefinitionParticle.
			foreach (var p in this.BrainData.Formulas
				.Where(impl => impl.Conjunctions.Count() == 1)
				.SelectMany(impl => impl.Conjunctions)
				.SelectMany(conj => conj.Particles)
				.Where(p => IsValueDefinitionParticle(this.BrainData, p))
				.Cast<PredicateParticle>()
			) {
				// Definition is compared by reference. The first formula that matches wins.
				if (p.Left is ValueDefinitionMacroParticle && ((ValueDefinitionMacroParticle)p.Left).Definition == this.Definition) {
					UnityMaterializerCache.AddCachedDefinition(Definition, p);
					return p;
				} else if (p.Right is ValueDefinitionMacroParticle && ((ValueDefinitionMacroParticle)p.Right).Definition == this.Definition) {
					UnityMaterializerCache.AddCachedDefinition(Definition, p);
					return p;
				}
			}
			// Caches the miss so the scan over all formulas is not repeated.
			UnityMaterializerCache.AddCachedDefinition(Definition, null);
			return null;
		}
	}
}
