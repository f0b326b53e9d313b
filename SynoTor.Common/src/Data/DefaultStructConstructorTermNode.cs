/*
 * Term node carrying only a Type; TypeOfTerm returns that Type as the term's type.
 */
using System;

namespace SynoTor.Common.Data {
	public class DefaultStructConstructorTermNode : ITermNode {
		public readonly Type Type;

		public DefaultStructConstructorTermNode(Type type) {
			this.Type = type;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.DefaultStructConstructor; }
		}

		#endregion
	}
}
