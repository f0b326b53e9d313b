/*
 * Formula node that holds four terms for assigning one array element (timepoint, target array,
 * index and value) and tags itself ArrayAssignment so readers can switch on it.
 */
using System;

namespace SynoTor.Common.Data {
	public class ArrayAssignmentFormulaNode : IFormulaNode {
		public readonly ITermNode Timepoint;
		public readonly ITermNode Target;
		public readonly ITermNode Index;
		public readonly ITermNode Value;

		public ArrayAssignmentFormulaNode(ITermNode timepoint, ITermNode target, ITermNode index, ITermNode value) {
			this.Timepoint = timepoint;
			this.Target = target;
			this.Index = index;
			this.Value = value;
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.ArrayAssignment; }
		}

		#endregion
	}
}
