/*
 * Describes a quantified variable. TypeOfTerm types the Timepoint kind as float and the MSILType
 * kind as RepresentedType; a Set is stored alongside.
 */
using System;

namespace SynoTor.Common.Data {
	public enum VariableTypeKind {
		Timepoint,
		MSILType
	}

	public class VariableInfo {
		public readonly VariableTypeKind Kind;
		public readonly Type RepresentedType;
		public readonly Set Set;

		public VariableInfo(VariableTypeKind kind, Type representedType, Set set) {
			this.Kind = kind;
			this.Set = set;
			this.RepresentedType = representedType;
		}
	}
}
