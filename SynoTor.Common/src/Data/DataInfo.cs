/*
 * Static helpers over term trees. They infer a term's .NET type, promote int/float arithmetic and
 * detect numeric-literal expressions. They also find variables whose frame lacks known timepoints,
 * map member argument positions to parameter types, and look up user-defined operator methods by
 * their special names. Variables are resolved through the QuantifierFrame passed in, so it must be
 * the frame in scope where the term appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SynoTor.Common.Data {
	public static class DataInfo {
		/// <summary>
		/// Values are the special method names that user-defined operators compile to. The lookup
		/// methods index these dictionaries, so a kind with no entry throws KeyNotFoundException.
		/// </summary>
		public static readonly Dictionary<BinaryOperationKind, string> OperatorMethodNames = new Dictionary<BinaryOperationKind, string>() {
			{ BinaryOperationKind.Addition, "op_Addition" },
			{ BinaryOperationKind.Subtraction, "op_Subtraction" },
			{ BinaryOperationKind.Multiplication, "op_Multiply" },
			{ BinaryOperationKind.Division, "op_Division" },
			{ BinaryOperationKind.Modulo, "op_Modulus" }
		};

		public static readonly Dictionary<UnaryOperationKind, string> UnaryOperatorMethodNames = new Dictionary<UnaryOperationKind, string>() {
			{ UnaryOperationKind.NumericNegation, "op_UnaryNegation" }
		};

		/// <summary>
		/// Equality and Inequality have no entry, so the constraint lookup throws
		/// KeyNotFoundException for them; IdentityEquality maps to op_Equality.
		/// </summary>
		public static readonly Dictionary<ConstraintKind, string> ConstraintMethodNames = new Dictionary<ConstraintKind, string>() {
			{ ConstraintKind.IdentityEquality, "op_Equality" },
			{ ConstraintKind.LessThanEqual, "op_LessThanOrEqual" },
			{ ConstraintKind.GreaterThanEqual, "op_GreaterThanOrEqual" },
			{ ConstraintKind.LessThan, "op_LessThan" },
			{ ConstraintKind.GreaterThan, "op_GreaterThan" },
		};

		/// <summary>
		/// True only for a bare Timepoint-kind variable whose defining frame has known timepoints;
		/// any other term, even arithmetic over such a variable, gives false.
		/// </summary>
		public static bool IsTimepointNow(ITermNode term, QuantifierFrame frame) {
			if (term.NodeType != TermNodeType.Variable) return false;

			VariableTermNode variable = (VariableTermNode)term;
			return frame.LookupInfo(variable).Kind == VariableTypeKind.Timepoint && frame.LookupFrame(variable).HasKnownTimepoints;
		}

		/// <summary>
		/// Accepts int and float literals and unary or binary arithmetic built only from them. For
		/// example, -(2 + 1.5) is true, but 2 + x is false.
		/// </summary>
		public static bool IsNumericConstant(ITermNode term) {
			switch (term.NodeType) {
				case TermNodeType.BinaryOperation:
					return IsNumericConstant(((BinaryOperationTermNode)term).Left) && IsNumericConstant(((BinaryOperationTermNode)term).Right);
				case TermNodeType.UnaryOperation:
					return IsNumericConstant(((UnaryOperationTermNode)term).Argument);
				case TermNodeType.IntegerConstant:
				case TermNodeType.FloatConstant:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// True if any variable reached through arithmetic lives in a frame without known
		/// timepoints. The variable's kind is not checked, and casts, array accesses and function
		/// arguments are not searched.
		/// </summary>
		public static bool IsTimepointUnknown(ITermNode term, QuantifierFrame frame) {
			switch (term.NodeType) {
				case TermNodeType.BinaryOperation:
					return IsTimepointUnknown(((BinaryOperationTermNode)term).Left, frame) || IsTimepointUnknown(((BinaryOperationTermNode)term).Right, frame);
				case TermNodeType.UnaryOperation:
					return IsTimepointUnknown(((UnaryOperationTermNode)term).Argument, frame);
				case TermNodeType.Variable:
					return !frame.LookupFrame((VariableTermNode)term).HasKnownTimepoints;
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns the variable that IsTimepointUnknown would find, searching left before right, or
		/// null; for t1 + t2 with both unknown, it returns t1.
		/// </summary>
		public static VariableTermNode GetUnknownTimepointTerm(ITermNode term, QuantifierFrame frame) {
			switch (term.NodeType) {
				case TermNodeType.BinaryOperation:
					VariableTermNode ret = GetUnknownTimepointTerm(((BinaryOperationTermNode)term).Left, frame);
					return (ret == null) ? GetUnknownTimepointTerm(((BinaryOperationTermNode)term).Right, frame) : ret;
				case TermNodeType.UnaryOperation:
					return GetUnknownTimepointTerm(((UnaryOperationTermNode)term).Argument, frame);
				case TermNodeType.Variable:
					return frame.LookupFrame((VariableTermNode)term).HasKnownTimepoints ? null : (VariableTermNode)term;
				default:
					return null;
			}
		}

		/// <summary>
		/// Recursive type inference. Unary operations keep their argument's type, Timepoint
		/// variables are float, and a null literal yields null. Unsupported kinds throw
		/// InvalidDataException.
		/// </summary>
		public static Type TypeOfTerm(ITermNode term, QuantifierFrame frame) {
			switch (term.NodeType) {
				case TermNodeType.BinaryOperation:
					Type leftType = TypeOfTerm(((BinaryOperationTermNode)term).Left, frame);
					Type rightType = TypeOfTerm(((BinaryOperationTermNode)term).Right, frame);
					// An int/float pair is promoted, so int + float gives float. Any other operand
					// needs an operator method, and that method's return type becomes the result.
					if (!(leftType == typeof(float) || leftType == typeof(int)) || !(rightType == typeof(float) || rightType == typeof(int))) {
						MethodInfo m = GetOverloadedOperatorMethod(((BinaryOperationTermNode)term).Operation, leftType, rightType);
						if (m == null) {
							throw new ArgumentException("No operator exists between terms", "term");
						}
						return m.ReturnType;
					} else {
						return PromoteNumericTypes(leftType, rightType);
					}
				case TermNodeType.UnaryOperation:
					return TypeOfTerm(((UnaryOperationTermNode)term).Argument, frame);
				case TermNodeType.Constant:
					return ((ConstantTermNode)term).Constant.Type;
				case TermNodeType.FloatConstant:
					return typeof(float);
				case TermNodeType.FunctionApplication:
					FunctionApplicationTermNode f = (FunctionApplicationTermNode)term;
					switch (f.Member.MemberType) {
						case MemberTypes.Constructor:
							return f.Member.DeclaringType;
						case MemberTypes.Field:
							return ((FieldInfo)f.Member).FieldType;
						case MemberTypes.Method:
							return ((MethodInfo)f.Member).ReturnType;
						case MemberTypes.Property:
							return ((PropertyInfo)f.Member).PropertyType;
					}
					throw new InvalidDataException("Unknown function application");
				case TermNodeType.IntegerConstant:
					return typeof(int);
				case TermNodeType.StringConstant:
					return typeof(string);
				case TermNodeType.Variable:
					VariableInfo v = frame.LookupInfo((VariableTermNode)term);
					return (v.Kind == VariableTypeKind.Timepoint) ? typeof(float) : v.RepresentedType;
				case TermNodeType.NullConstant:
					return null;
				case TermNodeType.BooleanConstant:
					return typeof(bool);
				case TermNodeType.ArrayAccess:
					// GetElementType returns null when the array term's type is not an array,
					// pointer or by-ref type.
					return TypeOfTerm(((ArrayAccessTermNode)term).Array, frame).GetElementType();
				case TermNodeType.Cast:
					return ((CastTermNode)term).TargetType;
				case TermNodeType.Type:
					return typeof(Type);
				case TermNodeType.DefaultStructConstructor:
					return ((DefaultStructConstructorTermNode)term).Type;
				case TermNodeType.Constraint:
					return typeof(bool);
				default:
					throw new InvalidDataException("Unknown term type " + term.NodeType);
			}
		}

		/// <summary>
		/// Only int and float pass, and failures name float as the expected type. The result is int
		/// only when both sides are int.
		/// </summary>
		public static Type PromoteNumericTypes(Type left, Type right) {
			if (left != typeof(float) && left != typeof(int))
				throw new IncorrectTypeException(typeof(float), left);
			if (right != typeof(float) && right != typeof(int))
				throw new IncorrectTypeException(typeof(float), right);
			return (left == typeof(float) || right == typeof(float)) ? typeof(float) : typeof(int);
		}

		/// <summary>
		/// Maps an argument position to a parameter type. For instance methods and getters,
		/// position 0 is the receiver, so M(int a, string b) gives the declaring type, int and
		/// string for positions 0 to 2. Constructors and static members index their parameters
		/// directly, and fields give the declaring type for any position.
		/// </summary>
		public static Type TypeOfArgument(MemberInfo member, int index) {
			switch (member.MemberType) {
				case MemberTypes.Constructor:
					return ((ConstructorInfo)member).GetParameters()[index].ParameterType;
				case MemberTypes.Field:
					return member.DeclaringType;
				case MemberTypes.Property:
					MethodInfo getter = ((PropertyInfo)member).GetGetMethod();
					if (getter.IsStatic) {
						return getter.GetParameters()[index].ParameterType;
					} else {
						return (index == 0) ? member.DeclaringType : getter.GetParameters()[index - 1].ParameterType;
					}
				case MemberTypes.Method:
					MethodInfo method = (MethodInfo)member;
					if (method.IsStatic) {
						return method.GetParameters()[index].ParameterType;
					} else {
						return (index == 0) ? member.DeclaringType : method.GetParameters()[index - 1].ParameterType;
					}
				default:
					throw new InvalidDataException("Unsupported member type");
			}
		}

		/// <summary>
		/// Only fields and properties are valid targets; the result is the type a stored value must
		/// have.
		/// </summary>
		public static Type AssignmentTargetType(MemberInfo member) {
			switch (member.MemberType) {
				case MemberTypes.Field:
					return ((FieldInfo)member).FieldType;
				case MemberTypes.Property:
					return ((PropertyInfo)member).PropertyType;
				default:
					throw new ArgumentException("Unknown member for assignment target", "member");
			}
		}

		/// <summary>
		/// Lazily yields the type, then each base type up to object; a null start yields nothing.
		/// </summary>
		public static IEnumerable<Type> BaseTypeChain(Type t) {
			while (t != null) {
				yield return t;
				t = t.BaseType;
			}
		}

		/// <summary>
		/// Searches the left type and its bases first, then the right type's chain, and returns the
		/// named operator method from the first type that declares one for these operand types.
		/// Returns null when no type in either chain does.
		/// </summary>
		public static MethodInfo GetOverloadedOperatorMethod(BinaryOperationKind operation, Type left, Type right) {
			Type t;

			t = BaseTypeChain(left).Concat(BaseTypeChain(right)).FirstOrDefault(delegate(Type q) { return (q.GetMethod(OperatorMethodNames[operation], new Type[] { left, right }) != null); });
			if (t == null)
				return null;
			return t.GetMethod(OperatorMethodNames[operation], new Type[] { left, right });
		}

		public static MethodInfo GetOverloadedOperatorMethod(UnaryOperationKind operation, Type type) {
			Type t;

			// Searches only the operand's chain. BooleanNegation has no name entry, so it throws
			// KeyNotFoundException.
			t = BaseTypeChain(type).FirstOrDefault(delegate(Type q) { return (q.GetMethod(UnaryOperatorMethodNames[operation], new Type[] { type }) != null); });
			if (t == null)
				return null;
			return t.GetMethod(UnaryOperatorMethodNames[operation], new Type[] { type });
		}

		public static MethodInfo GetOverloadedOperatorMethod(ConstraintKind operation, Type left, Type right) {
			Type t;

			t = BaseTypeChain(left).Concat(BaseTypeChain(right)).FirstOrDefault(delegate(Type q) { return (q.GetMethod(ConstraintMethodNames[operation], new Type[] { left, right }) != null); });
			if (t == null)
				return null;
			return t.GetMethod(ConstraintMethodNames[operation], new Type[] { left, right });
		}
	}
}
