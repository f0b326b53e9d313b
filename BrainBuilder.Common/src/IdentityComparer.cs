/*
 * Equality by reference only, with hashes from RuntimeHelpers.GetHashCode, so overridden Equals
 * and GetHashCode are bypassed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BrainBuilder.Common
{
	public class IdentityComparer<T> : IEqualityComparer<T>
	{
		public bool Equals(T x, T y)
		{
			return ReferenceEquals(x, y);
		}

		public int GetHashCode(T obj)
		{
			return RuntimeHelpers.GetHashCode(obj);
		}
	}
}
