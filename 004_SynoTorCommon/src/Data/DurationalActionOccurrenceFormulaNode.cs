using System;

namespace SynoTor.Common.Data {
	/// <summary>
	/// Formula stating that an action runs from StartTime to EndTime.
	/// </summary>
	public class DurationalActionOccurrenceFormulaNode : IFormulaNode {
		public readonly ITermNode StartTime;
		public readonly ITermNode EndTime;
		public readonly ITermNode Action;

		#region IFormulaNode Members

		public FormulaNodeType NodeType {
			get { return FormulaNodeType.DurationalActionOccurrence; }
		}

		#endregion
	}
}
