/*
 * Emits CIL into info.Generator for one expression-tree term, leaving its value, or its address,
 * on the evaluation stack. Generate dispatches on NodeType, and each handler calls back into
 * Generate for its operands, so operands are emitted left to right before the instruction that
 * consumes them. The isLvalue and isByRef flags travel down so that value-typed variables, fields
 * and array elements can be loaded by address instead of copied. Operators on types other than int
 * and float are rewritten as function applications of overloaded operator methods found through
 * DataInfo. Runtime state such as ticks and constants is read from the RuntimeInfo argument at
 * CompilerInfo.RuntimeInfoArgIndex.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

using SynoTor.Common;
using SynoTor.Common.Data;

namespace SynoTor.Compiler.Generators
{
	public static class TermGenerator
	{
		/// <summary>
		/// isLvalue asks for an address when the term is a value type, so writes and member calls
		/// reach the storage and not a copy. isByRef asks for an address whatever the type. Only
		/// variables read isByRef, and casts pass it on.
		/// </summary>
		public static void Generate(ITermNode term, CompilerInfo info, CompilerFrame frame, bool isLvalue, bool isByRef)
		{
			switch(term.NodeType)
			{
				case TermNodeType.Variable:
				{
					GenerateVariable((VariableTermNode)term, info, frame, isLvalue, isByRef);
					break;
				}
				
				case TermNodeType.Constant:
				{
					GenerateConstant((ConstantTermNode)term, info);
					break;
				}
				
				case TermNodeType.FunctionApplication:
				{
					GenerateFunctionApplication((FunctionApplicationTermNode)term, info, frame, isLvalue);
					break;
				}
				
				case TermNodeType.IntegerConstant:
				{
					GenerateIntegerConstant((IntegerConstantTermNode)term, info);
					break;
				}
				
				case TermNodeType.FloatConstant:
				{
					GenerateFloatConstant((FloatConstantTermNode)term, info);
					break;
				}
				
				case TermNodeType.StringConstant:
				{
					GenerateStringConstant((StringConstantTermNode)term, info);
					break;
				}
				
				case TermNodeType.BooleanConstant:
				{
					// Booleans are pushed as int32 1 or 0, which is how CIL represents bool on the
					// stack.
					info.Generator.Emit(((BooleanConstantTermNode)term).Value ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
					break;
				}
				
				case TermNodeType.NullConstant:
				{
					info.Generator.Emit(OpCodes.Ldnull);
					break;
				}
				
				case TermNodeType.UnaryOperation:
				{
					GenerateUnaryOperation((UnaryOperationTermNode)term, info, frame);
					break;
				}
				
				case TermNodeType.BinaryOperation:
				{
					GenerateBinaryOperation((BinaryOperationTermNode)term, info, frame);
					break;
				}
				
				case TermNodeType.ArrayAccess:
				{
					GenerateArrayAccess((ArrayAccessTermNode)term, info, frame, isLvalue);
					break;
				}
				
				case TermNodeType.Cast:
				{
					GenerateCast((CastTermNode)term, info, frame, isLvalue, isByRef);
					break;
				}
				
				case TermNodeType.Type:
				{
					GenerateType((TypeTermNode)term, info);
					break;
				}
				
				case TermNodeType.DefaultStructConstructor:
				{
					GenerateDefaultStructConstructor((DefaultStructConstructorTermNode)term, info);
					break;
				}
				
				case TermNodeType.Constraint:
				{
					GenerateConstraint((ConstraintTermNode)term, info, frame);
					break;
				}
				
				default:
				{
					// Any node type not listed above is rejected rather than silently skipped.
					throw new InvalidDataException("Unknown term node type");
				}
			}
		}
		
		private static void GenerateVariable(VariableTermNode term, CompilerInfo info, CompilerFrame frame, bool isLvalue, bool isByRef)
		{
			var varInfo = frame.LookupInfo(term);
			
			switch(varInfo.Kind)
			{
				case VariableTypeKind.Timepoint:
				{
					// A timepoint variable has no local slot; its value is the current tick read
					// from RuntimeInfo at each evaluation.
					info.Generator.Emit(OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
					info.Generator.Emit(OpCodes.Call, typeof(RuntimeInfo).GetProperty("CurrentTick").GetGetMethod());
					break;
				}
				
				case VariableTypeKind.MSILType:
				{
					// Ldloca pushes the local's address when a by-ref argument is wanted, or when
					// a value-type local is being mutated. Otherwise Ldloc pushes a copy, which is
					// enough for reference types even as lvalues.
					info.Generator.Emit(isByRef || (isLvalue && varInfo.RepresentedType.IsValueType) ? OpCodes.Ldloca : OpCodes.Ldloc, frame.LookupLocalBuilder(term));
					break;
				}
				
				default:
				{
					throw new InvalidDataException("Unknown variable type");
				}
			}
		}
		
		private static void GenerateConstant(ConstantTermNode term, CompilerInfo info)
		{
			// Constants bound to extra method arguments are loaded straight from that argument,
			// which skips the runtime evaluator lookup.
			if(info.AdditionalArguments.ContainsKey(term.Constant))
			{
				info.Generator.Emit(OpCodes.Ldarg, info.AdditionalArguments[term.Constant]);
				return;
			}
			
			var objectForConstantMethod = typeof(IConstantEvaluator).GetMethod("ObjectForConstant");
			var objectForConstantMethodGeneric = objectForConstantMethod.MakeGenericMethod(term.Constant.Type);
			// The emitted code indexes RuntimeInfo.Constants by this position in
			// info.Problem.Constants, so the two arrays must list constants in the same order.
			var constantsArrayIndex = Array.IndexOf(info.Problem.Constants, term.Constant);
			
			// The evaluator is pushed first as the instance for the virtual call, then the
			// Constant object as its argument. ObjectForConstant<T>, with T the constant's Type,
			// returns the value already typed.
			info.Generator.Emit(OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
			info.Generator.Emit(OpCodes.Ldfld, typeof(RuntimeInfo).GetField("ConstantEvaluator"));
			
			info.Generator.Emit(OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
			info.Generator.Emit(OpCodes.Ldfld, typeof(RuntimeInfo).GetField("Constants"));
			info.Generator.Emit(OpCodes.Ldc_I4, constantsArrayIndex);
			info.Generator.Emit(OpCodes.Ldelem, typeof(Constant));
			
			info.Generator.Emit(OpCodes.Callvirt, objectForConstantMethodGeneric);
		}
		
		/// <summary>
		/// For an instance member, argument 0 is the receiver. The value-type handling below relies
		/// on that.
		/// </summary>
		private static void GenerateFunctionApplication(FunctionApplicationTermNode term, CompilerInfo info, CompilerFrame frame, bool isLvalue)
		{
			for(int i = 0; i < term.Args.Length; i++)
			{
				// The parameter type expected at position i is compared with the argument's own
				// type to pick at most one conversion: numeric widening, castclass, boxing, or
				// taking a receiver's address.
				var argType = DataInfo.TypeOfArgument(term.Member, i);
				var termType = DataInfo.TypeOfTerm(term.Args[i], frame);
				
				// Arguments bound to by-ref parameters are generated as addresses.
				Generate(term.Args[i], info, frame, false, argType.IsByRef);
				
				// When the argument's type cannot be determined, it is pushed as is with no
				// conversion.
				if(termType != null)
				{
					var promoted = GenerateNumericPromotion(termType, argType, info);
					
					if(!promoted && argType != termType && !termType.IsSubclassOf(argType) && !argType.IsByRef)
					{
						info.Generator.Emit(OpCodes.Castclass, argType);
					}
					else if(!argType.IsByRef && !argType.IsValueType && termType.IsValueType)
					{
						info.Generator.Emit(OpCodes.Box, termType);
					}
					else if((term.Member.MemberType == MemberTypes.Method && !((MethodInfo)term.Member).IsStatic)
						|| (term.Member.MemberType == MemberTypes.Property && !((PropertyInfo)term.Member).GetGetMethod().IsStatic))
					{
						// An instance call on a struct needs the receiver's address. The value is
						// stored in a fresh local and that local's address is pushed, so each such
						// call declares one new local.
						if(i == 0 && (argType.IsPrimitive || argType.IsValueType))
						{
							var local = info.Generator.DeclareLocal(argType);
							
							info.Generator.Emit(OpCodes.Stloc, local);
							info.Generator.Emit(OpCodes.Ldloca, local);
						}
					}
				}
			}
			
			MemberTypes type = term.Member.MemberType;
			
			if(type == MemberTypes.Constructor)
			{
				var cons = (ConstructorInfo)term.Member;
				// Newobj consumes the pushed arguments and leaves the new instance on the stack.
				info.Generator.Emit(OpCodes.Newobj, cons);
			}
			else if(type == MemberTypes.Field)
			{
				var field = (FieldInfo)term.Member;
				
				if(field.IsStatic)
				{
					if(field.IsLiteral)
					{
						// A literal field has no storage, so its raw value is embedded. The (int)
						// unboxing cast succeeds only when the constant is exactly an int.
						info.Generator.Emit(OpCodes.Ldc_I4, (int)field.GetRawConstantValue());
					}
					else if(field.FieldType.IsValueType && isLvalue == true)
					{
						// The address of a struct-typed static field is pushed when it is an
						// lvalue, so writes reach the field itself.
						info.Generator.Emit(OpCodes.Ldsflda, field);
					}
					else
					{
						info.Generator.Emit(OpCodes.Ldsfld, field);
					}
				}
				else
				{
					if(field.FieldType.IsValueType && isLvalue == true)
					{
						// The owner instance is already on the stack as argument 0. Ldflda takes
						// that owner and yields the field's address.
						info.Generator.Emit(OpCodes.Ldflda, field);
					}
					else
					{
						info.Generator.Emit(OpCodes.Ldfld, field);
					}
				}
			}
			else if(type == MemberTypes.Method)
			{
				var meth = (MethodInfo)term.Member;
				// Virtual methods are dispatched with Callvirt and all others with Call. The
				// pushed arguments, including any receiver, are consumed.
				info.Generator.Emit(meth.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, meth);
			}
			else if(type == MemberTypes.Property)
			{
				var prop = (PropertyInfo)term.Member;
				// Only a property's getter is ever called, so property terms are always reads.
				info.Generator.Emit(prop.GetGetMethod().IsVirtual ? OpCodes.Callvirt : OpCodes.Call, prop.GetGetMethod());
			}
			else
			{
				throw new InvalidDataException("Unsupported member type");
			}
		}
		
		private static void GenerateIntegerConstant(IntegerConstantTermNode term, CompilerInfo info)
		{
			info.Generator.Emit(OpCodes.Ldc_I4, term.Value);
		}
		
		private static void GenerateFloatConstant(FloatConstantTermNode term, CompilerInfo info)
		{
			// Float constants are emitted as single-precision float32, matching the float type
			// used in numeric promotion.
			info.Generator.Emit(OpCodes.Ldc_R4, term.Value);
		}
		
		private static void GenerateStringConstant(StringConstantTermNode term, CompilerInfo info)
		{
			info.Generator.Emit(OpCodes.Ldstr, term.Value);
		}
		
		private static void GenerateUnaryOperation(UnaryOperationTermNode term, CompilerInfo info, CompilerFrame frame)
		{
			var argType = DataInfo.TypeOfTerm(term.Argument, frame);
			
			switch(term.Operation)
			{
				case UnaryOperationKind.NumericNegation:
				{
					// Only int and float are negated with Neg. Any other type must supply an
					// overloaded negation operator, which is applied as a one-argument function
					// call.
					if(argType != typeof(int) && argType != typeof(float))
					{
						var opMethod = DataInfo.GetOverloadedOperatorMethod(term.Operation, argType);
						
						if(opMethod == null)
						{
							// The exception reports float as the expected type whenever no
							// operator overload exists.
							throw new IncorrectTypeException(typeof(float), argType);
						}
						
						GenerateFunctionApplication(new FunctionApplicationTermNode(opMethod, new ITermNode[] { term.Argument }), info, frame, false);
						
						return;
					}
					
					Generate(term.Argument, info, frame, false, false);
					info.Generator.Emit(OpCodes.Neg);
					break;
				}
				
				case UnaryOperationKind.BooleanNegation:
				{
					if(argType != typeof(bool))
					{
						throw new IncorrectTypeException(typeof(bool), argType);
					}
					
					Generate(term.Argument, info, frame, false, false);
					// Logical not is done as a compare with zero: 1 becomes 0 and 0 becomes 1.
					info.Generator.Emit(OpCodes.Ldc_I4_0);
					info.Generator.Emit(OpCodes.Ceq);
					break;
				}
				
				default:
				{
					throw new InvalidDataException("Unknown unary operation");
				}
			}
		}
		
		private static void GenerateBinaryOperation(BinaryOperationTermNode term, CompilerInfo info, CompilerFrame frame)
		{
			var leftType = DataInfo.TypeOfTerm(term.Left, frame);
			var rightType = DataInfo.TypeOfTerm(term.Right, frame);
			
			// Overload lookup is tried only when a side is neither int nor float. If no overload
			// is found, code falls through to the numeric path below.
			if((leftType != typeof(float) && leftType != typeof(int))
				|| (rightType != typeof(float) && rightType != typeof(int)))
			{
				var opMethod = DataInfo.GetOverloadedOperatorMethod(term.Operation, leftType, rightType);
				
				if(opMethod != null)
				{
					var funcApp = new FunctionApplicationTermNode(opMethod, new ITermNode[] { term.Left, term.Right });
					GenerateFunctionApplication(funcApp, info, frame, false);
					
					return;
				}
			}
			
			// Conv_R4 below assumes the only promotion between the two sides is int to float. For
			// 3 + 2.5, the left 3 is converted to 3.0f and Add yields 5.5f.
			var type = DataInfo.PromoteNumericTypes(leftType, rightType);
			
			Generate(term.Left, info, frame, false, false);
			
			if(leftType != type)
			{
				info.Generator.Emit(OpCodes.Conv_R4);
			}
			
			Generate(term.Right, info, frame, false, false);
			
			if(rightType != type)
			{
				info.Generator.Emit(OpCodes.Conv_R4);
			}
			
			switch(term.Operation)
			{
				case BinaryOperationKind.Addition:
				{
					info.Generator.Emit(OpCodes.Add);
					break;
				}
				
				case BinaryOperationKind.Subtraction:
				{
					info.Generator.Emit(OpCodes.Sub);
					break;
				}
				
				case BinaryOperationKind.Multiplication:
				{
					info.Generator.Emit(OpCodes.Mul);
					break;
				}
				
				case BinaryOperationKind.Division:
				{
					// On two ints, Div truncates toward zero, so 7 / 2 yields 3. If either side is
					// float, it yields 3.5.
					info.Generator.Emit(OpCodes.Div);
					break;
				}
				
				case BinaryOperationKind.Modulo:
				{
					info.Generator.Emit(OpCodes.Rem);
					break;
				}
			}
		}
		
		private static void GenerateArrayAccess(ArrayAccessTermNode term, CompilerInfo info, CompilerFrame frame, bool isLvalue)
		{
			var arrayType = DataInfo.TypeOfTerm(term.Array, frame);
			var indexType = DataInfo.TypeOfTerm(term.Index, frame);
			
			// The array and index types are checked before any code is emitted, so a bad access
			// throws at compile time.
			if(!arrayType.IsArray)
			{
				throw new IncorrectTypeException(typeof(object[]), arrayType);
			}
			
			if(indexType != typeof(int))
			{
				throw new IncorrectTypeException(typeof(int), indexType);
			}
			
			Generate(term.Array, info, frame, false, false);
			Generate(term.Index, info, frame, false, false);
			
			// Struct elements used as lvalues are loaded by address through Ldelema so writes
			// reach the array slot. Ldelem copies the element out.
			if(arrayType.GetElementType().IsValueType && isLvalue)
			{
				info.Generator.Emit(OpCodes.Ldelema, arrayType.GetElementType());
			}
			else
			{
				info.Generator.Emit(OpCodes.Ldelem, arrayType.GetElementType());
			}
		}
		
		private static void GenerateCast(CastTermNode term, CompilerInfo info, CompilerFrame frame, bool isLvalue, bool isByRef)
		{
			// The operand keeps the caller's flags, so a cast of a variable can still yield an
			// address. Castclass is applied to whatever was pushed.
			Generate(term.Operand, info, frame, isLvalue, isByRef);
			
			info.Generator.Emit(OpCodes.Castclass, term.TargetType);
		}
		
		private static void GenerateType(TypeTermNode term, CompilerInfo info)
		{
			// Ldtoken followed by Type.GetTypeFromHandle leaves a System.Type object on the stack,
			// as typeof does in C#.
			info.Generator.Emit(OpCodes.Ldtoken, term.Type);
			info.Generator.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle", new [] { typeof(RuntimeTypeHandle) } ));
		}
		
		private static void GenerateDefaultStructConstructor(DefaultStructConstructorTermNode term, CompilerInfo info)
		{
			// A fresh local is zeroed through its address with Initobj and then loaded by value,
			// which gives default(T) for the struct.
			var local = info.Generator.DeclareLocal(term.Type);
			info.Generator.Emit(OpCodes.Ldloca, local);
			info.Generator.Emit(OpCodes.Initobj, term.Type);
			info.Generator.Emit(OpCodes.Ldloc, local);
		}
		
		private static void GenerateConstraint(ConstraintTermNode term, CompilerInfo info, CompilerFrame frame)
		{
			// Ultimately we'd just like to delete the "now" term from the constraint, but it is
			// very difficult to do this without misbehaving in some marginally likely situation.
			// Sometimes we will see formulas that are of the form blah@now = time where time is
			// not itself a constant or timepoint; so when we would generate the "now" term it
			// would result in an error when calculating the value. So as a workaround, we detect
			// terms of the form X@now = Y and generate the term as Y > last and Y <= current
			
			if(DataInfo.IsTimepointNow(term.Left, frame) && !DataInfo.IsTimepointNow(term.Right, frame) && term.Constraint == ConstraintKind.Equality)
			{
				// Only the non-now side is evaluated. The now side is never emitted, and the
				// pushed time is turned into the window test.
				Generate(term.Right, info, frame, false, false);
				TermGenerator.GenerateTimepointEquality(DataInfo.TypeOfTerm(term.Right, frame), info);
			}
			else if(DataInfo.IsTimepointNow(term.Right, frame) && !DataInfo.IsTimepointNow(term.Left, frame) && term.Constraint == ConstraintKind.Equality)
			{
				// This is the mirror case, with now on the right of the equality.
				Generate(term.Left, info, frame, false, false);
				TermGenerator.GenerateTimepointEquality(DataInfo.TypeOfTerm(term.Left, frame), info);
			}
			else
			{
				// Constraints with now on both sides or on neither, and any non-equality
				// constraint, use the plain comparison.
				TermGenerator.GenerateBasicConstraint(term.Constraint, term.Left, term.Right, info, frame);
			}
		}
		
		public static void GenerateBasicConstraint(ConstraintKind constraint, ITermNode left, ITermNode right, CompilerInfo info, CompilerFrame frame)
		{
			var leftType = DataInfo.TypeOfTerm(left, frame);
			var rightType = DataInfo.TypeOfTerm(right, frame);
			
			// A side whose type cannot be determined takes the other side's type, so both sides
			// can be classified together.
			if(leftType == null && rightType != null)
			{
				leftType = rightType;
			}
			else if(leftType != null && rightType == null)
			{
				rightType = leftType;
			}
			
			if(constraint == ConstraintKind.Equality || constraint == ConstraintKind.Inequality)
			{
				// Objects are compared through object.Equals when either side is a reference type,
				// and value-typed sides are boxed first. Two value types are compared with Ceq
				// after numeric widening.
				var compareReferences = (constraint != ConstraintKind.IdentityEquality && (!leftType.IsValueType || !rightType.IsValueType));
				
				Generate(left, info, frame, false, false);
				
				if(compareReferences && leftType.IsValueType)
				{
					info.Generator.Emit(OpCodes.Box, leftType);
				}
				else if(!compareReferences)
				{
					// Two numbers of different kinds, e.g. int and float, are compared as the wider.
					GenerateNumericPromotion(leftType, rightType, info);
				}
				
				Generate(right, info, frame, false, false);
				
				if(compareReferences && rightType.IsValueType)
				{
					info.Generator.Emit(OpCodes.Box, rightType);
				}
				else if(!compareReferences)
				{
					// At most one of the two promotion calls emits anything. For int against
					// float, only the int side gets Conv_R4; the reverse call returns false.
					GenerateNumericPromotion(rightType, leftType, info);
				}
				
				if(compareReferences)
				{
					// Equals is called virtually on the boxed or reference left value with the
					// right value as its argument, and it leaves a bool.
					info.Generator.Emit(OpCodes.Callvirt, typeof(object).GetMethod("Equals", new [] { typeof(object) }));
				}
				else
				{
					info.Generator.Emit(OpCodes.Ceq);
				}
				
				// Inequality negates the equality result by comparing it with zero.
				if(constraint == ConstraintKind.Inequality)
				{
					info.Generator.Emit(OpCodes.Ldc_I4_0);
					info.Generator.Emit(OpCodes.Ceq);
				}
			}
			else if(constraint == ConstraintKind.IdentityEquality)
			{
				// An overloaded identity operator is applied when one exists. Otherwise Ceq on the
				// two raw values compares references by identity, or primitives by value.
				var opMethod = DataInfo.GetOverloadedOperatorMethod(ConstraintKind.IdentityEquality, leftType, rightType);
				
				if(opMethod != null)
				{
					var funcApp = new FunctionApplicationTermNode(opMethod, new ITermNode[] { left, right });
					Generate(funcApp, info, frame, false, false);
				}
				else
				{
					Generate(left, info, frame, false, false);
					Generate(right, info, frame, false, false);
					info.Generator.Emit(OpCodes.Ceq);
				}
			}
			else
			{
				// Ordering comparisons use the same int-to-float promotion as the arithmetic
				// operators.
				var type = DataInfo.PromoteNumericTypes(leftType, rightType);
			
				Generate(left, info, frame, false, false);
				
				if(leftType != type)
				{
					info.Generator.Emit(OpCodes.Conv_R4);
				}
				
				Generate(right, info, frame, false, false);
				
				if(rightType != type)
				{
					info.Generator.Emit(OpCodes.Conv_R4);
				}
				
				switch(constraint)
				{
					case ConstraintKind.GreaterThan:
					{
						info.Generator.Emit(OpCodes.Cgt);
						break;
					}
					
					case ConstraintKind.LessThan:
					{
						info.Generator.Emit(OpCodes.Clt);
						break;
					}
					
					case ConstraintKind.GreaterThanEqual:
					{
						// a >= b is computed as not (a < b). For 5 >= 5, Clt gives 0, and
						// comparing that with 0 gives 1.
						info.Generator.Emit(OpCodes.Clt);
						info.Generator.Emit(OpCodes.Ldc_I4_0);
						info.Generator.Emit(OpCodes.Ceq);
						break;
					}
					
					case ConstraintKind.LessThanEqual:
					{
						// a <= b is computed as not (a > b). For 4 <= 5, Cgt gives 0, which
						// becomes 1.
						info.Generator.Emit(OpCodes.Cgt);
						info.Generator.Emit(OpCodes.Ldc_I4_0);
						info.Generator.Emit(OpCodes.Ceq);
						break;
					}
					
					default:
					{
						throw new InvalidDataException("Unsupported constraint");
					}
				}
			}
		}
		
		/// <summary>
		/// Returns true only when a conversion was emitted. GenerateFunctionApplication uses false
		/// to decide whether a castclass or box is needed. For example, int to double emits
		/// Conv_R8, float to double emits Conv_R8, and double to float emits nothing.
		/// </summary>
		public static bool GenerateNumericPromotion(Type from, Type to, CompilerInfo info)
		{
			if (from == typeof(sbyte) ||
				from == typeof(short) ||
				from == typeof(int) ||
				from == typeof(long) ||
				from == typeof(byte) ||
				from == typeof(ushort) ||
				from == typeof(uint) ||
				from == typeof(ulong))
			{
				// Only narrower integers are widened to 64-bit; long to ulong and the reverse emit
				// nothing and return false. A uint is zero-extended, the signed ones sign-extended.
				if (from != typeof(long) && from != typeof(ulong) && to == typeof(long))
				{
					info.Generator.Emit(from == typeof(uint) ? OpCodes.Conv_U8 : OpCodes.Conv_I8);
					return true;
				}
				else if (from != typeof(long) && from != typeof(ulong) && to == typeof(ulong))
				{
					info.Generator.Emit(OpCodes.Conv_U8);
					return true;
				}
				else if (to == typeof(float))
				{
					info.Generator.Emit(OpCodes.Conv_R4);
					return true;
				}
				else if (to == typeof(double))
				{
					info.Generator.Emit(OpCodes.Conv_R8);
					return true;
				}
			}
			else if (from == typeof(float) && to == typeof(double))
			{
				info.Generator.Emit(OpCodes.Conv_R8);
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Boxes a value-type value that is stored or passed into a reference-typed place.
		/// </summary>
		public static void GenerateBoxing(Type from, Type to, CompilerInfo info)
		{
			// Nothing is emitted when the source type is unknown, or when both types are value
			// types.
			if (from != null && from.IsValueType && !to.IsValueType)
				info.Generator.Emit(OpCodes.Box, from);
		}
		
		/// <remarks>
		/// CAVEAT: This generator will cause the evaluation of the subterms included in this term
		///         every time the timepoint needs to be checked. Keep this in mind when writing
		///         constraints! Using it to filter timepoints is encouraged, but if you depend
		///         on timepoint equality in formulas with "now" directives, be considerate and
		///         use a different strategy, lest you be payed a visit by the penalty police.
		/// </remarks>
		public static void GenerateTimepointEquality(Type type, CompilerInfo info)
		{
			// Expects the time value on the stack and replaces it with a bool: last < t && t <=
			// current, e.g. with last 4 and current 7, only t in 5..7 gives 1. An int time is
			// compared as a float.
			GenerateNumericPromotion(type, typeof(float), info);
			// nextLabel is reached only when t > last. endLabel joins both paths, which each leave
			// exactly one int on the stack.
			var nextLabel = info.Generator.DefineLabel();
			var endLabel = info.Generator.DefineLabel();
			
			// Dup keeps a spare copy of t, because the first comparison consumes one copy and the
			// second needs the other.
			info.Generator.Emit(OpCodes.Dup);
			info.Generator.Emit(OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
			info.Generator.Emit(OpCodes.Call, typeof(RuntimeInfo).GetProperty("LastTick").GetGetMethod());
			
			info.Generator.Emit(OpCodes.Cgt);
			info.Generator.Emit(OpCodes.Brtrue, nextLabel);
			
			// When t <= last, the spare copy is dropped and 0 is pushed, so the stack height
			// matches the other path.
			info.Generator.Emit(OpCodes.Pop);
			info.Generator.Emit(OpCodes.Ldc_I4_0);
			info.Generator.Emit(OpCodes.Br, endLabel);
			
			info.Generator.MarkLabel(nextLabel);
			info.Generator.Emit(OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
			info.Generator.Emit(OpCodes.Call, typeof(RuntimeInfo).GetProperty("CurrentTick").GetGetMethod());
			
			// Comparing t > current with zero gives 1 exactly when t <= current, which completes
			// the window test.
			info.Generator.Emit(OpCodes.Cgt);
			info.Generator.Emit(OpCodes.Ldc_I4_0);
			info.Generator.Emit(OpCodes.Ceq);
			
			info.Generator.MarkLabel(endLabel);
		}
	}
}
