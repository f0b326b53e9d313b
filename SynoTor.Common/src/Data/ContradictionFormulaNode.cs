/*
 * Formula node with no data that always reports FormulaNodeType.Contradiction.
 */
namespace SynoTor.Common.Data {
	public class ContradictionFormulaNode : IFormulaNode {
		public ContradictionFormulaNode() {
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.Contradiction; }
		}

		#endregion
	}
}
