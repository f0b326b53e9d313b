/*
 * Immutable formula node that holds three term references, set once in the constructor, and
 * reports a fixed node kind.
 */
using System;

namespace SynoTor.Common.Data {
	/// <summary>
	/// Formula stating that an action runs from StartTime to EndTime.
	/// </summary>
	public class DurationalActionOccurrenceFormulaNode : IFormulaNode {
		public readonly ITermNode StartTime;
		public readonly ITermNode EndTime;
		public readonly ITermNode Action;

		public DurationalActionOccurrenceFormulaNode(ITermNode startTime, ITermNode endTime, ITermNode action) {
			this.StartTime = startTime;
			this.EndTime = endTime;
			this.Action = action;
		}

		#region IFormulaNode Members

		/// <summary>
		/// Always returns the same kind, so callers switching on NodeType can cast the node to this
		/// class.
		/// </summary>
		public FormulaNodeType NodeType {
			get { return FormulaNodeType.DurationalActionOccurrence; }
		}

		#endregion
	}
}
