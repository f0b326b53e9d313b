/*
 * Term node holding a string literal; TypeOfTerm types it string.
 */
namespace SynoTor.Common.Data {
	public class StringConstantTermNode : ITermNode {
		public readonly string Value;

		public StringConstantTermNode(string value) {
			this.Value = value;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.StringConstant; }
		}

		#endregion
	}
}
