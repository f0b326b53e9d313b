/*
 * Term node that wraps an operand with a target Type; TypeOfTerm reports TargetType without
 * looking at the operand.
 */
using System;

namespace SynoTor.Common.Data {
	public class CastTermNode : ITermNode {
		public readonly ITermNode Operand;
		public readonly Type TargetType;
		
		public CastTermNode(ITermNode operand, Type targetType) {
			this.Operand = operand;
			this.TargetType = targetType;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.Cast; }
		}

		#endregion
	}
}
