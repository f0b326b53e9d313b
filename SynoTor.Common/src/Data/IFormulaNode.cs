/*
 * Every formula node exposes only a FormulaNodeType tag, so a reader picks the concrete class from
 * that tag before reading fields.
 */
namespace SynoTor.Common.Data {
	public enum FormulaNodeType {
		UnaryConnective,
		BinaryConnective,
		Quantifier,
		Constraint,
		DurationalActionOccurrence,
		AtomicActionOccurrence,
		Assignment,
		ArrayAssignment,
		Tautology,
		Contradiction
	}

	public interface IFormulaNode {
		FormulaNodeType NodeType { get; }
	}
}
