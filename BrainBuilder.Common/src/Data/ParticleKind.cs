/*
 * Names the kinds of particle, so code can branch on a particle's Kind, as TypeConstraintVisitor
 * does when it tests for Literal.
 */
namespace BrainBuilder.Common.Data
{
	public enum ParticleKind
	{
		StringConstant,
		IntegerConstant,
		FloatConstant,
		Literal,
		Predicate,
		Assignment,
		NativeFunction,
		Negation,
		UnaryMinus,
		BinaryOperation,
		Macro,
		Constant,
		Type,
		NullTest,
		DefaultStructConstructor,
		Downcast
	}
}
