/*
 * Formula node that quantifies a subformula, existentially or universally, over the variables
 * described by its VariableInfo array. The constructor takes the formula before the variables.
 */
namespace SynoTor.Common.Data {
	public enum QuantifierKind {
		Existential,
		Universal
	}
	
	public class QuantifierFormulaNode : IFormulaNode {
		public readonly QuantifierKind Quantifier;
		public readonly VariableInfo[] Variables;
		public readonly IFormulaNode Formula;

		public QuantifierFormulaNode(QuantifierKind quantifier, IFormulaNode formula, VariableInfo[] variables) {
			this.Quantifier = quantifier;
			this.Variables = variables;
			this.Formula = formula;
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.Quantifier; }
		}

		#endregion
	}
}
