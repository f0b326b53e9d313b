/*
 * Defines the abstract node of a particle tree and the layout, equality and traversal logic its
 * subclasses share. Each subclass sets its fields and then calls OnPostInitialization, which
 * points each child's Parent back at it and sizes its Rect from the flattened text a LayoutVisitor
 * produces. Edits flow upward: OnModified resizes a particle, then calls its parent, and the root
 * hands the change to its Owner. Equals compares layout as well as structure, while
 * StructureEquals and ParticleStructureComparer ignore Rect and IsPlaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrainBuilder.Common.Visitors;

namespace BrainBuilder.Common.Data
{
	public abstract class Particle
	{
		public abstract ParticleKind Kind { get; }

		public abstract Type NativeType { get; }

		public abstract bool HasChildren { get; }

		/// <summary>
		/// Counted by Equals and GetHashCode-style layout equality, but not by StructureEquals.
		/// </summary>
		public bool IsPlaced = true;

		/// <summary>
		/// The Rect starts at zero; subclasses size it later through OnPostInitialization, because
		/// ComputeWidth flattens the particle and needs its fields set first.
		/// </summary>
		protected Particle()
		{
			Rect = new Rect(0, 0, 0, 0);
		}

		/// <summary>
		/// Setting a parent recomputes the width, since the outer padding applies only while Parent
		/// is null.
		/// </summary>
		public Particle Parent
		{
			get { return _parent; }
			set { _parent = value; OnReparent(); }
		}

		/// <summary>
		/// Null by default, so callers test HasChildren first, as OnRemove, Equals and the hash
		/// methods do.
		/// </summary>
		public virtual IList<Particle> Children
		{
			get { return null; }
		}

		public abstract T Accept<T>(IParticleVisitor<T> visitor);

		/// <summary>
		/// Each cast yields null for any other subclass; the OwnStructureEquals overrides use them
		/// only after Kind has matched.
		/// </summary>
		public StringConstantParticle AsStringConstant => this as StringConstantParticle;
		public IntegerConstantParticle AsIntegerConstant => this as IntegerConstantParticle;
		public FloatConstantParticle AsFloatConstant => this as FloatConstantParticle;
		public LiteralParticle AsLiteral => this as LiteralParticle;
		public PredicateParticle AsPredicate => this as PredicateParticle;
		public AssignmentParticle AsAssignment => this as AssignmentParticle;
		public NativeFunctionParticle AsNativeFunction => this as NativeFunctionParticle;
		public NegationParticle AsNegation => this as NegationParticle;
		public UnaryMinusParticle AsUnaryMinus => this as UnaryMinusParticle;
		public BinaryOperationParticle AsBinaryOperation => this as BinaryOperationParticle;
		public ConstantParticle AsConstant => this as ConstantParticle;
		public TypeParticle AsType => this as TypeParticle;
		public NullTestParticle AsNullTest => this as NullTestParticle;
		public DefaultStructConstructorParticle AsDefaultStructConstructor => this as DefaultStructConstructorParticle;

		public override string ToString()
		{
			return this.FlattenedString();
		}

		/// <summary>
		/// The Removed flag makes repeated calls a no-op; otherwise the flag is set on the whole
		/// subtree.
		/// </summary>
		public virtual void OnRemove()
		{
			if (Removed) return;
			Removed = true;
			if (!HasChildren) return;

			foreach (var c in Children)
				c.OnRemove();
		}

		/// <summary>
		/// Matches by reference, so a structurally equal but distinct particle is not replaced.
		/// </summary>
		public void Replace(Particle old, Particle replacement)
		{
			Replace(p => p == old, p2 => replacement);
		}

		/// <summary>
		/// Leaf particles keep this empty body, so replacement descends only through subclasses
		/// that override it.
		/// </summary>
		public virtual void Replace(Func<Particle, bool> predicate, Func<Particle, Particle> replacement) { }

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((Particle) obj);
		}

		/// <summary>
		/// The child count is checked inside StructureEquals, which runs before children are paired
		/// by index.
		/// </summary>
		public bool Equals(Particle other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return Equals(other.Rect, Rect) && IsPlaced == other.IsPlaced && StructureEquals(other) && (!HasChildren || Children.Select((c, i) => c.Equals(other.Children[i])).All(b => b));
		}

		public bool StructureEquals(Particle other)
		{
			// Kind is compared first so OwnStructureEquals can cast other to its own subclass.
			return Kind == other.Kind && OwnStructureEquals(other) && HasChildren == other.HasChildren && (!HasChildren || Children.Count() == other.Children.Count() && Children.Select((c, i) => c.StructureEquals(other.Children[i])).All(b => b));
		}

		public override int GetHashCode()
		{
			// Children are folded in with the same factor 397 and XOR, so the result does not
			// depend on their order.
			var result = (Rect != null ? Rect.GetHashCode() : 0) ^ (397*GetStructureHashCode());
			if (HasChildren)
				result = Children.Aggregate(result, (current, c) => current ^ (397 * c.GetHashCode()));
			return result;
		}

		public int GetStructureHashCode()
		{
			var result = ((int) Kind) ^ (397*GetOwnStructureHashCode());
			if (HasChildren)
				result = Children.Aggregate(result, (current, c) => current ^ (397 * c.GetStructureHashCode()));
			return result;
		}

		/// <summary>
		/// Reassigning Parent on each child also resizes that child; the height is kept as it was.
		/// </summary>
		protected void PostReplace()
		{
			if (HasChildren)
				foreach (var c in Children)
					c.Parent = this;
			Rect.Size.Width = ComputeWidth();
			this.RepositionChildren();
		}

		protected void OnPostInitialization()
		{
			if (HasChildren)
				foreach (var c in Children)
					c.Parent = this;
			Rect.Size.Width = ComputeWidth();
			Rect.Size.Height = LayoutManager.Shared.BoxHeight;
			this.RepositionChildren();
		}

		/// <summary>
		/// Children are repositioned only when the width actually changed; source is passed up
		/// unchanged until it reaches the root's Owner.
		/// </summary>
		protected void OnModified(Particle source)
		{
			var width = Rect.Size.Width;
			Rect.Size.Width = ComputeWidth();
			if (Rect.Size.Width != width)
				this.RepositionChildren();

			if (Parent != null)
				Parent.OnModified(source);
			else if (Owner != null)
				Owner.OnParticleModified(source);
		}

		private float ComputeWidth()
		{
			// For a label width of 40 and OuterPadding 8, a root particle gets 48 and a nested one
			// 40.
			return LayoutManager.Shared.WidthOfLabel(this.FlattenedString()) + (Parent == null ? LayoutManager.Shared.OuterPadding : 0);
		}

		protected abstract bool OwnStructureEquals(Particle other);
		protected abstract int GetOwnStructureHashCode();
		private void OnReparent()
		{
			Rect.Size.Width = ComputeWidth();
			this.RepositionChildren();
		}

		private Particle _parent;

		public Rect Rect;

		public Conjunction Owner;

		protected bool Removed;
	}

	public static class ParticleExtensions
	{
		public static void RepositionChildren(this Particle p)
		{
			// Builds a fresh layout token from a new LayoutVisitor on every call.
			new LayoutToken(p, p.Accept(LayoutVisitor.Create())).Reposition();
		}

		public static string FlattenedString(this Particle p)
		{
			return new LayoutToken(p, p.Accept(LayoutVisitor.Create())).Flatten();
		}

		public static Particle TopmostParent(this Particle p)
		{
			return p.Parent == null ? p : p.Parent.TopmostParent();
		}

		public static string RewriteTypename(this Type t)
		{
			// Only float, int, object and void get keyword names; string, for example, comes back
			// as its Type.Name "String".
			return TypenameRewrites.ContainsKey(t) ? TypenameRewrites[t] : t.Name;
		}

		/// <summary>
		/// Yields a particle before its children, and children in the order of Children.
		/// </summary>
		public static IEnumerable<Particle> PreorderTraversal(this Particle p)
		{
			yield return p;
			if (!p.HasChildren) yield break;

			foreach (var child in p.Children.SelectMany(child => child.PreorderTraversal()))
				yield return child;
		}

		private static readonly Dictionary<Type, string> TypenameRewrites = new Dictionary<Type, string>
		{
			{typeof(float), "float"},
			{typeof(int), "int"},
			{typeof(object), "object"},
			{typeof(void), "void"}
		};
	}

	/// <summary>
	/// Compares by structure only, so particles with different positions or IsPlaced flags count as
	/// the same key.
	/// </summary>
	public class ParticleStructureComparer<T> : IEqualityComparer<T> where T : Particle
	{
		public virtual bool Equals(T x, T y)
		{
			return x.StructureEquals(y);
		}

		public virtual int GetHashCode(T obj)
		{
			return obj.GetStructureHashCode();
		}
	}
}
