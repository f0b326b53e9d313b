/*
 * Null literal term with no data; TypeOfTerm returns null rather than a Type.
 */
namespace SynoTor.Common.Data {
	public class NullConstantTermNode : ITermNode {
		public NullConstantTermNode() {
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.NullConstant; }
		}

		#endregion
	}
}
