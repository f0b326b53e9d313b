/*
 * Exception carrying only a reason message; DataInfo throws it for unsupported nodes.
 */
using System;

namespace SynoTor.Common {
	public class InvalidDataException : Exception {
		public InvalidDataException(string reason) : base(reason) {
		}
	}
}
