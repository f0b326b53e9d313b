/*
 * Formula node that compares two terms with a ConstraintKind. It reuses the enum declared next to
 * ConstraintTermNode, which is the bool-valued term form.
 */
namespace SynoTor.Common.Data {
	public class ConstraintFormulaNode : IFormulaNode {
		public readonly ConstraintKind Constraint;
		public readonly ITermNode Left;
		public readonly ITermNode Right;

		public ConstraintFormulaNode(ConstraintKind constraint, ITermNode left, ITermNode right) {
			this.Constraint = constraint;
			this.Left = left;
			this.Right = right;
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.Constraint; }
		}

		#endregion
	}
}
