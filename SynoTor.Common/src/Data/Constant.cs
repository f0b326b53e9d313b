/*
 * A named, typed constant; ConstantTermNode refers to it, and TypeOfTerm reads its Type.
 */
using System;

namespace SynoTor.Common.Data {
	public class Constant {
		public readonly string Name;
		public readonly Type Type;

		public Constant(string name, Type type) {
			this.Name = name;
			this.Type = type;
		}
	}
}
