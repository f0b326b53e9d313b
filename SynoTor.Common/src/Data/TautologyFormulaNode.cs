/*
 * Formula node with no data that always reports FormulaNodeType.Tautology.
 */
namespace SynoTor.Common.Data {
	public class TautologyFormulaNode : IFormulaNode {
		public TautologyFormulaNode() {
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.Tautology; }
		}

		#endregion
	}
}
