/*
 * Named set that VariableInfo, Problem and RuntimeInfo refer to.
 */
namespace SynoTor.Common.Data {
	public class Set {
		public readonly string Name;
	}
}
