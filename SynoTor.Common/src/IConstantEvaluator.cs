using SynoTor.Common.Data;

namespace SynoTor.Common {
	/// <summary>
	/// Gives the value of a problem constant that is not passed as a method argument.
	/// </summary>
	public interface IConstantEvaluator {
		T ObjectForConstant<T>(Constant constant);
	}
}
