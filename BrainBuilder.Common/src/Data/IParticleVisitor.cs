/*
 * Declares one Visit overload for each concrete particle type, each returning T, so a visitor
 * picks its behaviour by overload rather than by testing a particle's kind.
 */
namespace BrainBuilder.Common.Data
{
	/// <summary>
	/// Represents the visitor interface for particles.
	/// </summary>
	public interface IParticleVisitor<T>
	{
		T Visit(AssignmentParticle p);

		T Visit(BinaryOperationParticle p);

		T Visit(ConstantParticle p);

		T Visit(FloatConstantParticle p);

		T Visit(IntegerConstantParticle p);

		T Visit(LiteralParticle p);

		T Visit(NativeFunctionParticle p);

		T Visit(NegationParticle p);

		T Visit(NullTestParticle p);

		T Visit(PredicateParticle p);

		T Visit(StringConstantParticle p);

		T Visit(TypeParticle p);

		T Visit(UnaryMinusParticle p);

		T Visit(DefaultStructConstructorParticle p);

		T Visit(DowncastParticle p);
	}
}
