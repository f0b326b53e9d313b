/*
 * Term node carrying a Type as a value; its own term type is typeof(Type).
 */
using System;

namespace SynoTor.Common.Data {
	public class TypeTermNode : ITermNode {
		public readonly Type Type;

		public TypeTermNode(Type type) {
			this.Type = type;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.Type; }
		}

		#endregion
	}
}
