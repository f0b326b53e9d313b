/*
 * Term node referring to a shared Constant; the term's type is that Constant's Type.
 */
namespace SynoTor.Common.Data {
	public class ConstantTermNode : ITermNode {
		public readonly Constant Constant;

		public ConstantTermNode(Constant constant) {
			this.Constant = constant;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.Constant; }
		}

		#endregion
	}
}
