/*
 * Term node holding a float literal; TypeOfTerm types it float, and IsNumericConstant accepts it.
 */
namespace SynoTor.Common.Data {
	public class FloatConstantTermNode : ITermNode {
		public readonly float Value;

		public FloatConstantTermNode(float value) {
			this.Value = value;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.FloatConstant; }
		}

		#endregion
	}
}
