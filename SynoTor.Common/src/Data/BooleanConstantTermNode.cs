/*
 * Term node holding a bool literal; TypeOfTerm types it as bool.
 */
namespace SynoTor.Common.Data {
	public class BooleanConstantTermNode : ITermNode {
		public readonly bool Value;

		public BooleanConstantTermNode(bool value) {
			this.Value = value;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.BooleanConstant; }
		}

		#endregion
	}
}
