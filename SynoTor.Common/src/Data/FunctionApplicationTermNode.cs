/*
 * Term node that applies a reflected member to argument terms. TypeOfTerm types it by member kind,
 * and TypeOfArgument maps Args positions to parameter types.
 */
using System.Reflection;

namespace SynoTor.Common.Data {
	public class FunctionApplicationTermNode : ITermNode {
		public readonly MemberInfo Member;
		public readonly ITermNode[] Args;
		
		public FunctionApplicationTermNode(MemberInfo member, ITermNode[] args) {
			this.Member = member;
			this.Args = args;
		}

		#region ITermNode Members

		public TermNodeType NodeType {
			get { return TermNodeType.FunctionApplication; }
		}

		#endregion
	}
}
