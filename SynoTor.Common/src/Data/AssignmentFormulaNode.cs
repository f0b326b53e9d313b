/*
 * Formula node for assigning to a member. The target is a reflected MemberInfo rather than a term,
 * and AssignmentTargetType accepts only fields and properties for it.
 */
using System.Reflection;

namespace SynoTor.Common.Data {
	public class AssignmentFormulaNode : IFormulaNode {
		public readonly ITermNode Timepoint;
		public readonly MemberInfo Target;
		public readonly ITermNode[] Args;
		public readonly ITermNode Value;

		public AssignmentFormulaNode(ITermNode timepoint, MemberInfo target, ITermNode[] args, ITermNode value) {
			this.Timepoint = timepoint;
			this.Value = value;
			this.Args = args;
			this.Target = target;
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.Assignment; }
		}

		#endregion
	}
}
