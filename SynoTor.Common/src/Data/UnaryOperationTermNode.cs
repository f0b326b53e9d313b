/*
 * Term node with one argument. TypeOfTerm returns the argument's type for both kinds, and only
 * NumericNegation has an operator name in DataInfo.
 */
namespace SynoTor.Common.Data {
	public enum UnaryOperationKind {
		NumericNegation,
		BooleanNegation
	}

	public class UnaryOperationTermNode : ITermNode {
		public readonly UnaryOperationKind Operation;
		public readonly ITermNode Argument;

		public UnaryOperationTermNode(UnaryOperationKind operation, ITermNode argument) {
			this.Operation = operation;
			this.Argument = argument;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.UnaryOperation; }
		}

		#endregion
	}
}
