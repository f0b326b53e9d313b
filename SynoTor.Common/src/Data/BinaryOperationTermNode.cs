/*
 * Arithmetic term over two terms. DataInfo types it by int/float promotion, or through an operator
 * method named in OperatorMethodNames when an operand is neither int nor float.
 */
namespace SynoTor.Common.Data {
	public enum BinaryOperationKind {
		Addition,
		Subtraction,
		Multiplication,
		Division,
		Modulo
	}

	public class BinaryOperationTermNode : ITermNode {
		public readonly BinaryOperationKind Operation;
		public readonly ITermNode Left;
		public readonly ITermNode Right;

		public BinaryOperationTermNode(BinaryOperationKind operation, ITermNode left, ITermNode right) {
			this.Operation = operation;
			this.Right = right;
			this.Left = left;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.BinaryOperation; }
		}

		#endregion
	}
}
