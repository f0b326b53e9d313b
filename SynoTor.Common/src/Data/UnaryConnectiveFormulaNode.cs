/*
 * Formula node that wraps one subformula with a connective. Negation is the enum's only member, so
 * each node stands for negation.
 */
namespace SynoTor.Common.Data {
	public enum UnaryConnectiveKind {
		Negation
	}

	public class UnaryConnectiveFormulaNode : IFormulaNode {
		public readonly UnaryConnectiveKind Connective;
		public readonly IFormulaNode Formula;

		public UnaryConnectiveFormulaNode(UnaryConnectiveKind connective, IFormulaNode formula) {
			this.Connective = connective;
			this.Formula = formula;
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.UnaryConnective; }
		}

		#endregion
	}
}
