/*
 * Positional variable reference. StepsUp counts frames outward from the current QuantifierFrame,
 * and Index selects within that frame's arrays.
 */
using System;

namespace SynoTor.Common.Data {
	public class VariableTermNode : ITermNode {
		public readonly uint StepsUp;
		public readonly uint Index;

		public VariableTermNode(uint stepsUp, uint index) {
			this.StepsUp = stepsUp;
			this.Index = index;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.Variable; }
		}

		#endregion
	}
}
