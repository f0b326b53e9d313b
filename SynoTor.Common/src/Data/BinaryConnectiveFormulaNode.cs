/*
 * Declares the four binary connectives and a formula node that joins two subformulas with one of
 * them. The field assignment order in the constructor has no effect.
 */
namespace SynoTor.Common.Data {
	public enum BinaryConnectiveKind {
		Equivalence,
		Implication,
		Conjunction,
		Disjunction
	}

	public class BinaryConnectiveFormulaNode : IFormulaNode {
		public readonly BinaryConnectiveKind Connective;
		public readonly IFormulaNode Left;
		public readonly IFormulaNode Right;

		public BinaryConnectiveFormulaNode(BinaryConnectiveKind connective, IFormulaNode left, IFormulaNode right) {
			this.Connective = connective;
			this.Right = right;
			this.Left = left;
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.BinaryConnective; }
		}

		#endregion
	}
}
