/*
 * Term node for reading one element of an array term at an index term; TypeOfTerm gives it the
 * array's element type.
 */
using System;

namespace SynoTor.Common.Data {
	public class ArrayAccessTermNode : ITermNode {
		public readonly ITermNode Array;
		public readonly ITermNode Index;

		public ArrayAccessTermNode(ITermNode array, ITermNode index) {
			this.Array = array;
			this.Index = index;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.ArrayAccess; }
		}

		#endregion
	}
}
