using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity.Storage;
using UnityEngine;

namespace BrainBuilder.Unity.Macros
{
	/// <summary>
	/// Base class of all macro particles in the Unity Edition. Extends MacroParticle with overloads accepting IUnityParticleVisitor instances.
	/// </summary>
	public abstract class UnityMacroParticle : MacroParticle
	{
		/// <summary>
		/// Visit this particle with the specified visitor.
		/// </summary>
		protected abstract T Accept<T>(IUnityParticleVisitor<T> visitor);

		/// <summary>
		/// Accepts this visitor, rewiring it to <see cref="Accept{T}(IUnityParticleVisitor{T})"/>.
		/// </summary>
		public override T Accept<T>(IParticleVisitor<T> visitor)
		{
			// The cast throws InvalidCastException if the visitor does not also implement
			// IUnityParticleVisitor<T>.
			return this.Accept((IUnityParticleVisitor<T>)visitor);
		}
	}
}
