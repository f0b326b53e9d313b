/*
 * Declares seven comparison kinds and a term node that compares two terms with one of them.
 * TypeOfTerm types such a term as bool. DataInfo maps five kinds to operator names but not
 * Equality or Inequality.
 */
namespace SynoTor.Common.Data {
	public enum ConstraintKind {
		Equality,
		IdentityEquality,
		Inequality,
		LessThanEqual,
		GreaterThanEqual,
		LessThan,
		GreaterThan
	}
	
	public class ConstraintTermNode : ITermNode {
		public readonly ConstraintKind Constraint;
		public readonly ITermNode Left;
		public readonly ITermNode Right;

		public ConstraintTermNode(ConstraintKind constraint, ITermNode left, ITermNode right) {
			this.Constraint = constraint;
			this.Left = left;
			this.Right = right;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.Constraint; }
		}

		#endregion
	}
}
