/*
 * Defines small sealed IEnumerator types in the dynamic module that defer one action: calling a
 * method, assigning a field or property, or storing an array element. Each type's constructor
 * copies its arguments into private fields; MoveNext loads them back in order, performs the action
 * and returns true, while Current returns null and Reset does nothing. Every public generator
 * finishes by emitting newobj into the method being compiled, so the caller must already have
 * pushed the constructor arguments in the same order as the returned argument types. The name
 * counters are static, so type names stay distinct across every module used in the process.
 */
namespace SynoTor.Compiler.Generators
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Reflection.Emit;

    using SynoTor.Common;

    public static class EnumeratorGenerator
    {
        /// <summary>
        /// Prefix increment happens before naming, so the first generated types are method_call_1,
        /// assignment_1 and array_assignment_1.
        /// </summary>
        private static int _generatedMethodCalls;
        private static int _generatedAssignments;
        private static int _generatedArrayAssignments;

        public static void GenerateMethodCallEnumerator(MethodInfo method, CompilerInfo info)
        {
            var builder = info.ModuleBuilder.DefineType("method_call_" + ++_generatedMethodCalls,
                                                         TypeAttributes.Public | TypeAttributes.Sealed);

            // One field per parameter plus one for the target of an instance method; an instance
            // method with two parameters gets three fields.
            var argNum = method.GetParameters().Length + (method.IsStatic ? 0 : 1);
            var argFields = new FieldInfo[argNum];
            var argTypes = GenerateClosureConstructor(method, builder, argFields);
            GenerateCurrentStub(builder);
            GenerateResetStub(builder);
            // Family OR FamANDAssem equals Public, and the method is virtual with IEnumerator's
            // name and signature, so it can implement the interface member by matching.
            var moveNext = builder.DefineMethod("MoveNext",
                                                 MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.FamANDAssem,
                                                 CallingConventions.Standard,
                                                 typeof(bool),
                                                 new Type[0]);
            var generator = moveNext.GetILGenerator();
            // Pushes the target first, then the parameters in order, matching the call's stack
            // layout.
            for (var i = 0; i < argTypes.Length; i++)
            {
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldfld, argFields[i]);
            }
            // Virtual methods go through callvirt and others through call.
            generator.Emit(method.IsVirtual ? OpCodes.Callvirt : OpCodes.Call , method);
            if (method.ReturnType != typeof (void))
            {
                // Discards any return value so the stack is empty before MoveNext pushes its own
                // result.
                generator.Emit(OpCodes.Pop);
            }
            generator.Emit(OpCodes.Ldc_I4_1);
            generator.Emit(OpCodes.Ret);

            builder.AddInterfaceImplementation(typeof(IEnumerator));
            var type = builder.CreateType();

            // The constructor is looked up on the created type with the same argument types, and
            // newobj consumes the operands already on the caller's stack.
            info.Generator.Emit(OpCodes.Newobj, type.GetConstructor(argTypes));
        }

        public static void GenerateAssignmentEnumerator(MemberInfo member, CompilerInfo info)
        {
            var builder = info.ModuleBuilder.DefineType("assignment_" + ++_generatedAssignments,
                                                         TypeAttributes.Public | TypeAttributes.Sealed);

            // A property's static-ness is taken from its public setter, so a property must have
            // one.
            bool isStatic = member.MemberType == MemberTypes.Field
                ? ((FieldInfo)member).IsStatic
                : ((PropertyInfo)member).GetSetMethod().IsStatic;

            // One field for the value, plus one for the target when the member is an instance
            // member.
            var argFields = new FieldInfo[1 + (isStatic ? 0 : 1)];
            Type[] argTypes = GenerateAssignmentConstructor(member, builder, argFields, isStatic);
            GenerateCurrentStub(builder);
            GenerateResetStub(builder);
            var moveNext = builder.DefineMethod("MoveNext",
                                                 MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.FamANDAssem,
                                                 CallingConventions.Standard,
                                                 typeof(bool),
                                                 new Type[0]);
            var generator = moveNext.GetILGenerator();
            for (int i = 0; i < argTypes.Length; i++)
            {
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldfld, argFields[i]);
            }
            // For instance members the stack now holds target then value, and for static ones only
            // the value, as stfld, stsfld and a setter call expect.
            switch (member.MemberType)
            {
                case MemberTypes.Field:
                    var finfo = (FieldInfo) member;
                    generator.Emit(finfo.IsStatic ? OpCodes.Stsfld : OpCodes.Stfld, finfo);
                    break;
                case MemberTypes.Property:
                    var pinfo = (PropertyInfo) member;
                    generator.Emit(pinfo.GetSetMethod().IsVirtual ? OpCodes.Callvirt : OpCodes.Call, pinfo.GetSetMethod());
                    break;
                default:
                    throw new InvalidDataException("Unknown member type in assignment");
            }
            generator.Emit(OpCodes.Ldc_I4_1);
            generator.Emit(OpCodes.Ret);

            builder.AddInterfaceImplementation(typeof(IEnumerator));
            var type = builder.CreateType();

            info.Generator.Emit(OpCodes.Newobj, type.GetConstructor(argTypes));
        }

        public static void GenerateArrayAssignmentEnumerator(Type arrayType, CompilerInfo info)
        {
            var builder = info.ModuleBuilder.DefineType("array_assignment_" + ++_generatedArrayAssignments,
                                                         TypeAttributes.Public | TypeAttributes.Sealed);

            // Fields hold the array, the int index and the value, in that order.
            var argFields = new FieldInfo[3];
            Type[] argTypes = GenerateArrayAssignmentConstructor(arrayType, builder, argFields);
            GenerateCurrentStub(builder);
            GenerateResetStub(builder);
            var moveNext = builder.DefineMethod("MoveNext",
                                                 MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.FamANDAssem,
                                                 CallingConventions.Standard,
                                                 typeof(bool),
                                                 new Type[0]);
            var generator = moveNext.GetILGenerator();
            for (int i = 0; i < argTypes.Length; i++)
            {
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldfld, argFields[i]);
            }
            // Stores the value at the index using the element type, so stelem matches value-type
            // and reference-type elements alike.
            generator.Emit(OpCodes.Stelem, arrayType.GetElementType());
            generator.Emit(OpCodes.Ldc_I4_1);
            generator.Emit(OpCodes.Ret);

            builder.AddInterfaceImplementation(typeof(IEnumerator));
            var type = builder.CreateType();

            info.Generator.Emit(OpCodes.Newobj, type.GetConstructor(argTypes));
        }

        #region Enumerator Implementation Generation
        /// <summary>
        /// Defines one private field per argument, the declaring type first for instance methods,
        /// and a constructor that fills them; returns the constructor's parameter types in field
        /// order.
        /// </summary>
        private static Type[] GenerateClosureConstructor(
            MethodInfo method,
            TypeBuilder enumeratorType,
            FieldInfo[] argFields)
        {
            var argTypes = new Type[argFields.Length];
            for (int i = 0; i < argTypes.Length; i++)
            {
                Type type;
                if (!method.IsStatic && i == 0)
                {
                    type = method.DeclaringType;
                }
                else
                {
                    // Shifts past the target slot for instance methods, so field 2 of an instance
                    // method holds parameter 1.
                    type = method.GetParameters()[i - (method.IsStatic ? 0 : 1)].ParameterType;
                }
                argTypes[i] = type;
                argFields[i] = enumeratorType.DefineField(
                    "closed_arg_" + i,
                    type, FieldAttributes.Private);
            }

            var ctor = enumeratorType.DefineConstructor(
                MethodAttributes.Public,
                CallingConventions.Standard,
                argTypes);
            var generator = ctor.GetILGenerator();
            for (int i = 0; i < argTypes.Length; i++)
            {
                generator.Emit(OpCodes.Ldarg_0);
                // Constructor argument 0 is the new object, so argument i + 1 fills field i.
                generator.Emit(OpCodes.Ldarg, i + 1);
                generator.Emit(OpCodes.Stfld, argFields[i]);
            }
            generator.Emit(OpCodes.Ldarg_0);
            // Calls the object base constructor after the fields are stored.
            generator.Emit(OpCodes.Call, typeof(object).GetConstructor(new Type[0]));
            generator.Emit(OpCodes.Ret);
            return argTypes;
        }

        private static Type[] GenerateAssignmentConstructor(
            MemberInfo info,
            TypeBuilder enumeratorType,
            FieldInfo[] argFields,
            bool isStatic)
        {
            var argTypes = new Type[argFields.Length];
            if (!isStatic)
            {
                argTypes[0] = info.DeclaringType;
                argFields[0] = enumeratorType.DefineField(
                    "target",
                    info.DeclaringType, FieldAttributes.Private);
            }
            // The value slot is 0 for static members and 1 otherwise, typed by the field or
            // property type.
            argTypes[isStatic ? 0 : 1] = info.MemberType == MemberTypes.Field ?
                ((FieldInfo)info).FieldType : ((PropertyInfo)info).PropertyType;
            argFields[isStatic ? 0 : 1] = enumeratorType.DefineField(
                "value",
                argTypes[isStatic ? 0 : 1], FieldAttributes.Private);

            var ctor = enumeratorType.DefineConstructor(
                MethodAttributes.Public,
                CallingConventions.Standard,
                argTypes);
            var generator = ctor.GetILGenerator();
            for (int i = 0; i < argTypes.Length; i++)
            {
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldarg, i + 1);
                generator.Emit(OpCodes.Stfld, argFields[i]);
            }
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Call, typeof(object).GetConstructor(new Type[0]));
            generator.Emit(OpCodes.Ret);
            return argTypes;
        }

        /// <summary>
        /// Constructor parameters are array, int index and element value, so the caller must push
        /// them in that order.
        /// </summary>
        private static Type[] GenerateArrayAssignmentConstructor(
            Type arrayType,
            TypeBuilder enumeratorType,
            FieldInfo[] argFields)
        {
            var argTypes = new Type[argFields.Length];
            argTypes[0] = arrayType;
            argFields[0] = enumeratorType.DefineField(
                "target",
                arrayType, FieldAttributes.Private);
            argTypes[1] = typeof(int);
            argFields[1] = enumeratorType.DefineField(
                "index",
                typeof(int), FieldAttributes.Private);
            argTypes[2] = arrayType.GetElementType();
            argFields[2] = enumeratorType.DefineField(
                "value",
                arrayType.GetElementType(),
                FieldAttributes.Private);

            var ctor = enumeratorType.DefineConstructor(
                MethodAttributes.Public,
                CallingConventions.Standard,
                argTypes);
            var generator = ctor.GetILGenerator();
            for (int i = 0; i < argTypes.Length; i++)
            {
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldarg, i + 1);
                generator.Emit(OpCodes.Stfld, argFields[i]);
            }
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Call, typeof(object).GetConstructor(new Type[0]));
            generator.Emit(OpCodes.Ret);
            return argTypes;
        }

        private static void GenerateCurrentStub(TypeBuilder type)
        {
            // Defined only as a method with the accessor's name, so it matches
            // IEnumerator.Current's getter without a property definition.
            var prop = type.DefineMethod("get_Current",
                                          MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.FamANDAssem,
                                          typeof(object),
                                          new Type[0]);
            var generator = prop.GetILGenerator();
            // Current always returns null; only MoveNext's side effect matters.
            generator.Emit(OpCodes.Ldnull);
            generator.Emit(OpCodes.Ret);
        }

        private static void GenerateResetStub(TypeBuilder type)
        {
            var method = type.DefineMethod("Reset",
                                          MethodAttributes.Family |
                                          MethodAttributes.Virtual | MethodAttributes.FamANDAssem,
                                          typeof(void),
                                          new Type[0]);
            var generator = method.GetILGenerator();
            // Reset does nothing, so calling MoveNext again repeats the action.
            generator.Emit(OpCodes.Ret);
        }
        #endregion Enumerator Implementation Generation
    }
}
