/*
 * Formula node that pairs a timepoint term with an action term and tags itself
 * AtomicActionOccurrence; both fields are fixed at construction.
 */
using System;

namespace SynoTor.Common.Data {
	public class AtomicActionOccurrenceFormulaNode : IFormulaNode {
		public readonly ITermNode Timepoint;
		public readonly ITermNode Action;

		public AtomicActionOccurrenceFormulaNode(ITermNode timepoint, ITermNode action) {
			this.Timepoint = timepoint;
			this.Action = action;
		}

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.AtomicActionOccurrence; }
		}

		#endregion
	}
}
