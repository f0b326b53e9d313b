/*
 * Builds a structurally separate copy of a particle tree. Each Visit method constructs a new
 * particle of the same kind, copying child particles by calling Accept with this same visitor, so
 * the copy recurses through the whole tree. Leaf data such as names, values, types and member
 * references are passed through unchanged. PostDeepCopy then gives each new node its Rect via
 * Copy() and the original's Owner.
 */
using System.Linq;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common.Visitors
{
	public class DeepCopyParticleVisitor : IParticleVisitor<Particle>
	{
		protected delegate DeepCopyParticleVisitor DeepCopyParticleVisitorFactory();
		protected DeepCopyParticleVisitor() {}

		/// <summary>
		/// Create goes through this delegate, so a subclass can replace it to make Create return
		/// that subclass.
		/// </summary>
		protected static DeepCopyParticleVisitorFactory CurrentFactory = () => new DeepCopyParticleVisitor();

		public static DeepCopyParticleVisitor Create()
		{
			return CurrentFactory();
		}

		public Particle Visit(AssignmentParticle p)
		{
			return PostDeepCopy(p, new AssignmentParticle(p.Target.Accept(this), p.Value.Accept(this)));
		}

		public Particle Visit(BinaryOperationParticle p)
		{
			return PostDeepCopy(p, new BinaryOperationParticle(p.Left.Accept(this), p.Right.Accept(this), p.Operation));
		}

		public Particle Visit(ConstantParticle p)
		{
			return PostDeepCopy(p, new ConstantParticle(p.ConstantName, p.ConstantType));
		}

		public Particle Visit(FloatConstantParticle p)
		{
			return PostDeepCopy(p, new FloatConstantParticle(p.FloatValue));
		}

		public Particle Visit(IntegerConstantParticle p)
		{
			return PostDeepCopy(p, new IntegerConstantParticle(p.IntegerValue));
		}

		public Particle Visit(LiteralParticle p)
		{
			return PostDeepCopy(p, new LiteralParticle(p.LiteralName, p.LiteralType));
		}

		public Particle Visit(NativeFunctionParticle p)
		{
			return PostDeepCopy(p, new NativeFunctionParticle(p.Member, CopyArguments(p.Arguments)));
		}

		public Particle Visit(NegationParticle p)
		{
			return PostDeepCopy(p, new NegationParticle(p.Operand.Accept(this)));
		}

		public Particle Visit(NullTestParticle p)
		{
			return PostDeepCopy(p, new NullTestParticle(p.Operand.Accept(this)));
		}

		public Particle Visit(PredicateParticle p)
		{
			return PostDeepCopy(p, new PredicateParticle(p.Left.Accept(this), p.Right.Accept(this), p.Predicate));
		}

		public Particle Visit(StringConstantParticle p)
		{
			return PostDeepCopy(p, new StringConstantParticle(p.StringValue));
		}

		public Particle Visit(TypeParticle p)
		{
			// The Type value is passed as is, so the copy refers to the same type object as the
			// original.
			return PostDeepCopy(p, new TypeParticle(p.Type));
		}

		public Particle Visit(UnaryMinusParticle p)
		{
			return PostDeepCopy(p, new UnaryMinusParticle(p.Operand.Accept(this)));
		}

		public Particle Visit(DefaultStructConstructorParticle p)
		{
			return PostDeepCopy(p, new DefaultStructConstructorParticle(p.Type));
		}

		public Particle Visit(DowncastParticle p)
		{
			return PostDeepCopy(p, new DowncastParticle(p.Value.Accept(this), p.TargetType.Accept(this)));
		}

		protected Particle PostDeepCopy(Particle oldP, Particle newP)
		{
			// Rect goes through Copy() while Owner is assigned directly, so the old and new nodes
			// refer to the same owner.
			newP.Rect = oldP.Rect.Copy();
			newP.Owner = oldP.Owner;
			return newP;
		}

		protected Particle[] CopyArguments(System.Collections.Generic.IEnumerable<Particle> args)
		{
			// ToArray evaluates the copies at once, so each argument is copied a single time
			// before the constructor receives the array.
			return args.Select(arg => arg.Accept(this)).ToArray();
		}
	}
}
