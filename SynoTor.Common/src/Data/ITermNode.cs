/*
 * The only term member is the TermNodeType tag. DataInfo switches on it and casts to the matching
 * class, so each class's tag must match its type.
 */
using System;

namespace SynoTor.Common.Data {
	public enum TermNodeType {
		Variable,
		Constant,
		FunctionApplication,
        IntegerConstant,
        FloatConstant,
        StringConstant,
        BooleanConstant,
        NullConstant,
		UnaryOperation,
        BinaryOperation,
        ArrayAccess,
		Cast,
		Type,
		DefaultStructConstructor,
		Constraint
	}

	public interface ITermNode {
		TermNodeType NodeType { get; }
	}
}
