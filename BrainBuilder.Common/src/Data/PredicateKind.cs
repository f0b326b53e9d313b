/*
 * Lists the six comparisons that a predicate particle can express.
 */
namespace BrainBuilder.Common.Data
{
	public enum PredicateKind
	{
		Equality,
		Inequality,
		GreaterThan,
		LessThan,
		GreaterThanEqualTo,
		LessThanEqualTo
	}
}
