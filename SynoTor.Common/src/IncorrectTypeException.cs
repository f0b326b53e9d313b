/*
 * Exception whose message names the expected and actual types; PromoteNumericTypes throws it.
 */
using System;

namespace SynoTor.Common {
	public class IncorrectTypeException : Exception {
		public IncorrectTypeException(Type expected, Type actual)
			: base(string.Format("Incorrect type, expected {0} but got {1}", expected, actual)) {
		}
	}
}
