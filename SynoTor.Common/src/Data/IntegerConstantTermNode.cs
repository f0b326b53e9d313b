/*
 * Term node holding an int literal; TypeOfTerm types it int, and IsNumericConstant accepts it.
 */
namespace SynoTor.Common.Data {
	public class IntegerConstantTermNode : ITermNode {
		public readonly int Value;

		public IntegerConstantTermNode(int value) {
			this.Value = value;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.IntegerConstant; }
		}

		#endregion
	}
}
