/*
 * Walks a particle tree through each particle's Accept and records typing constraints in one
 * shared ITypeConstraintCollection. Each visit maps particles through Substitutions and asks the
 * collection for their TypeReferences. It then relates these by Equal or SubtypeOrEqual to a CLR
 * type, to bool or to a fresh type variable, and recurses into the substituted children. Binary
 * operations and unary minus are handed to RegisterOperator instead of being constrained here.
 * Instances come from Create through the replaceable CurrentFactory, and every Visit returns true.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common.Visitors
{
	/// <summary>
	/// A visitor that will walk the particle tree and generate type constraints as it goes.
	/// </summary>
	public class TypeConstraintVisitor : IParticleVisitor<bool>
	{
		protected readonly ITypeConstraintCollection Constraints;

		/// <summary>
		/// Maps a particle to the particle that replaces it; operands are read through
		/// GetSubstitution, so both constraints and recursion use the replacement.
		/// </summary>
		protected readonly Dictionary<Particle, Particle> Substitutions;

		protected delegate TypeConstraintVisitor TypeConstraintVisitorFactory(ITypeConstraintCollection constraints, Dictionary<Particle, Particle> substitutions);

		protected TypeConstraintVisitor(ITypeConstraintCollection constraints, Dictionary<Particle, Particle> substitutions)
		{
			this.Constraints = constraints;
			this.Substitutions = substitutions;
		}

		/// <summary>
		/// Static and protected so that a derived visitor can install its own factory; Create then
		/// returns instances of that subclass.
		/// </summary>
		protected static TypeConstraintVisitorFactory CurrentFactory =
			(ITypeConstraintCollection c, Dictionary<Particle, Particle> s) =>
			{
				return new TypeConstraintVisitor(c, s);
			};

		public static TypeConstraintVisitor Create(ITypeConstraintCollection constraints, Dictionary<Particle, Particle> substitutions)
		{
			return CurrentFactory(constraints, substitutions);
		}

		public bool Visit(AssignmentParticle p)
		{
			var target = this.GetSubstitution(p.Target);
			var value = this.GetSubstitution(p.Value);

			var x = this.Constraints.ReferenceForParticle(target);
			var y = this.Constraints.ReferenceForParticle(value);

			// The value's type must be a subtype of, or equal to, the target's type.
			this.Constraints.AddConstraint(y, TypeConstraintKind.SubtypeOrEqual, x);

			target.Accept<bool>(this);
			value.Accept<bool>(this);

			return true;
		}

		public bool Visit(BinaryOperationParticle p)
		{
			// Operator typing is left to RegisterOperator, which receives p itself rather than its
			// substitution; only the operands are walked here.
			this.Constraints.RegisterOperator(p);

			this.GetSubstitution(p.Left).Accept<bool>(this);
			this.GetSubstitution(p.Right).Accept<bool>(this);

			return true;
		}

		public bool Visit(ConstantParticle p)
		{
			// The null constant gets no constraint, so this visitor leaves its type open.
			if (p.ConstantName == "null")
			{
				return true;
			}

			this.VisitConstantAtomicParticle(p);

			return true;
		}

		public bool Visit(FloatConstantParticle p)
		{
			this.VisitConstantAtomicParticle(p);

			return true;
		}

		public bool Visit(IntegerConstantParticle p)
		{
			this.VisitConstantAtomicParticle(p);

			return true;
		}

		public bool Visit(LiteralParticle p)
		{
			// A literal gets no constraint of its own; a predicate that binds it relates its type
			// to the other side.
			return true;
		}

		public bool Visit(NativeFunctionParticle p)
		{
			// A result typed by a generic parameter is left open; otherwise the call's type equals
			// its native type.
			if (!p.NativeType.IsGenericParameter)
			{
				var q = this.Constraints.ReferenceForParticle(this.GetSubstitution(p));
				this.Constraints.AddConstraint(q, TypeConstraintKind.Equal, new TypeReference(p.NativeType));
			}
			if (p.Arguments.Length == 0)
			{
				return true;
			}

			// Arguments come in this order: an optional dispatch argument, then one argument for
			// each generic parameter, then one for each method parameter. Example: a dispatch
			// argument, one generic parameter and two parameters place the parameters at
			// Arguments[2] and [3], offset 2.
			int argumentOffset = 0;
			if (p.HasDispatchArgument()) {
				var dispatchArgument = this.GetSubstitution(p.Arguments[0]);
				var dispatchReference = this.Constraints.ReferenceForParticle(dispatchArgument);
				// The receiver must be a subtype of, or equal to, the member's declaring type.
				this.Constraints.AddConstraint(dispatchReference, TypeConstraintKind.SubtypeOrEqual, new TypeReference(p.Member.DeclaringType));
				argumentOffset = 1;
			}

			var variableMap = new Dictionary<Type, TypeReference>();
			if (p.IsGenericMethod())
			{
				var info = (MethodInfo)p.Member;
				int genericIndex = 0;
				while (genericIndex < info.GetGenericArguments().Length)
				{
					Type key = info.GetGenericArguments()[genericIndex];
					if (!variableMap.ContainsKey(key))
					{
						// Each generic parameter gets a fresh variable, which must be a subtype
						// of, or equal to, the type of its matching argument.
						variableMap[key] = this.Constraints.MakeUniqueTypeVariable();
					}
					var right = this.Constraints.ReferenceForParticle(GetSubstitution(p.Arguments[genericIndex + argumentOffset]));
					this.Constraints.AddConstraint(variableMap[key], TypeConstraintKind.SubtypeOrEqual, right);
					// The result is tied to the variable only when the return type is exactly this
					// generic parameter; a constructed type built from it adds nothing.
					if (info.ReturnType == key)
					{
						var left = this.Constraints.ReferenceForParticle(this.GetSubstitution(p));
						this.Constraints.AddConstraint(left, TypeConstraintKind.Equal, variableMap[key]);
					}
					genericIndex++;
				}
				argumentOffset += info.GetGenericArguments().Length;
			}

			var parameters = p.MethodParameters().ToArray();
			for (int i = 0; i < parameters.Length; i++)
			{
				var left = this.Constraints.ReferenceForParticle(this.GetSubstitution(p.Arguments[i + argumentOffset]));
				var parameterType = parameters[i].ParameterType;
				// A parameter typed by a generic parameter must use one of the method's own
				// generic arguments, or the map lookup throws.
				var right = parameterType.IsGenericParameter ? variableMap[parameterType] : new TypeReference(parameterType);
				this.Constraints.AddConstraint(left, TypeConstraintKind.SubtypeOrEqual, right);
			}

			// Every argument is visited, including the dispatch argument and the generic-type
			// arguments.
			foreach (var particle in p.Arguments)
			{
				this.GetSubstitution(particle).Accept<bool>(this);
			}

			return true;
		}

		public bool Visit(NegationParticle p)
		{
			var left = this.Constraints.ReferenceForParticle(this.GetSubstitution(p.Operand));
			var right = new TypeReference(typeof(bool));

			var x = this.Constraints.ReferenceForParticle(this.GetSubstitution(p));
			var y = new TypeReference(typeof(bool));

			this.Constraints.AddConstraint(left, TypeConstraintKind.Equal, right);
			this.Constraints.AddConstraint(x, TypeConstraintKind.Equal, y);

			this.GetSubstitution(p.Operand).Accept<bool>(this);

			return true;
		}

		public bool Visit(NullTestParticle p)
		{
			// Only the result is forced to bool; the operand may have any type but is still
			// walked.
			var x = this.Constraints.ReferenceForParticle(this.GetSubstitution(p));
			var y = new TypeReference(typeof(bool));

			this.Constraints.AddConstraint(x, TypeConstraintKind.Equal, y);

			this.GetSubstitution(p.Operand).Accept<bool>(this);

			return true;
		}

		public bool Visit(PredicateParticle p)
		{
			var left = this.GetSubstitution(p.Left);
			var right = this.GetSubstitution(p.Right);

			var x = this.Constraints.ReferenceForParticle(this.GetSubstitution(p));
			var y = new TypeReference(typeof(bool));

			this.Constraints.AddConstraint(x, TypeConstraintKind.Equal, y);

			// A literal whose GetAssignmentParticle() is this predicate takes the other side's
			// type exactly; the left side is checked first.
			if (left.Kind == ParticleKind.Literal && left.AsLiteral.GetAssignmentParticle() == p)
			{
				this.Constraints.AddConstraint(
					this.Constraints.ReferenceForParticle(right),
					TypeConstraintKind.Equal,
					this.Constraints.ReferenceForParticle(left)
				);
			}
			else if (right.Kind == ParticleKind.Literal && right.AsLiteral.GetAssignmentParticle() == p)
			{
				this.Constraints.AddConstraint(
					this.Constraints.ReferenceForParticle(left),
					TypeConstraintKind.Equal,
					this.Constraints.ReferenceForParticle(right)
				);
			}
			else
			{
				// When neither side binds a literal, both sides must be subtypes of, or equal to,
				// one fresh shared variable.
				var q = this.Constraints.MakeUniqueTypeVariable();
				this.Constraints.AddConstraint(this.Constraints.ReferenceForParticle(left), TypeConstraintKind.SubtypeOrEqual, q);
				this.Constraints.AddConstraint(this.Constraints.ReferenceForParticle(right), TypeConstraintKind.SubtypeOrEqual, q);
			}

			left.Accept<bool>(this);
			right.Accept<bool>(this);

			return true;
		}

		public bool Visit(StringConstantParticle p)
		{
			this.VisitConstantAtomicParticle(p);

			return true;
		}

		public bool Visit(TypeParticle p)
		{
			// A generic parameter names no concrete type, so it stays unconstrained.
			if (p.Type.IsGenericParameter)
			{
				return true;
			}

			var x = this.Constraints.ReferenceForParticle(this.GetSubstitution(p));
			this.Constraints.AddConstraint(x, TypeConstraintKind.Equal, new TypeReference(p.Type));

			return true;
		}

		public bool Visit(UnaryMinusParticle p)
		{
			this.Constraints.RegisterOperator(p);
			this.GetSubstitution(p.Operand).Accept<bool>(this);

			return true;
		}

		public bool Visit(DefaultStructConstructorParticle p)
		{
			// The struct type is known directly, and the particle has no children to walk.
			var x = this.Constraints.ReferenceForParticle(this.GetSubstitution(p));
			this.Constraints.AddConstraint(x, TypeConstraintKind.Equal, new TypeReference (p.Type));
			return true;
		}

		public bool Visit(DowncastParticle p)
		{
			var x = this.GetSubstitution(p);
			var value = this.GetSubstitution(p.Value);
			var targetType = this.GetSubstitution(p.TargetType);

			var x1 = this.Constraints.ReferenceForParticle(x);
			var targetTypeRef1 = this.Constraints.ReferenceForParticle(targetType);
			var targetTypeRef2 = this.Constraints.ReferenceForParticle(targetType);
			var valueRef = this.Constraints.ReferenceForParticle(value);

			// The result takes the target type, and the target must be a subtype of, or equal to,
			// the value's type, so the cast can only narrow.
			this.Constraints.AddConstraint(x1, TypeConstraintKind.Equal, targetTypeRef1);
			this.Constraints.AddConstraint(targetTypeRef2, TypeConstraintKind.SubtypeOrEqual, valueRef);

			value.Accept<bool>(this);
			targetType.Accept<bool>(this);

			return true;
		}

		/// <summary>
		/// The substituted particle is tied to the NativeType of p as passed in, not to the
		/// NativeType of its substitution.
		/// </summary>
		protected void VisitConstantAtomicParticle(Particle p)
		{
			var x = this.Constraints.ReferenceForParticle(this.GetSubstitution(p));
			this.Constraints.AddConstraint(x, TypeConstraintKind.Equal, new TypeReference(p.NativeType));
		}

		/// <summary>
		/// Returns the registered replacement or p itself; the lookup uses Particle's equality and
		/// hashing.
		/// </summary>
		protected Particle GetSubstitution(Particle p)
		{
			return this.Substitutions.ContainsKey(p) ? this.Substitutions[p] : p;
		}
	}
}
