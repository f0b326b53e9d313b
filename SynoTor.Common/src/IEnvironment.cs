using System.Collections.Generic;
using SynoTor.Common.Data;

namespace SynoTor.Common {
	/// <summary>
	/// Gives the objects a quantified variable ranges over.
	/// </summary>
	public interface IEnvironment {
		IEnumerable<T> ObjectsInSet<T>(Set set);
	}
}
