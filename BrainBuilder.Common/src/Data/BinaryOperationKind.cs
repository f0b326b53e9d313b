/*
 * Lists the arithmetic operators that a binary operation can perform.
 */
namespace BrainBuilder.Common.Data
{
	public enum BinaryOperationKind
	{
		Addition,
		Subtraction,
		Multiplication,
		Division,
		Modulo
	}
}
