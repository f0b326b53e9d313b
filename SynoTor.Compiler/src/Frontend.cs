/*
 * Builds a run-only dynamic assembly holding one public type derived from a given base type, and
 * compiles each problem into a bool-returning method on it. Each formula is emitted in order and
 * leaves a bool; deferred emit callbacks registered through ScheduleInSlot are then run slot by
 * slot. With abort enabled the first false result makes the method return false, otherwise every
 * result is discarded and the method returns true. CreateType must come after all AddMethod and
 * AddInterfaceImplementation calls, since it finalizes the type.
 */
namespace SynoTor.Compiler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;

    using SynoTor.Common;
    using SynoTor.Common.Data;
    using SynoTor.Compiler.Generators;

    public class Frontend
    {
        private AssemblyName _assemblyName;
        private AssemblyBuilder _assemblyBuilder;
        private ModuleBuilder _moduleBuilder;
        private TypeBuilder _typeBuilder;
        private List<FormulaScheduleDelegate>[] _scheduledActions;
        private bool _compileWithAbort;

        public Frontend(string debugName, Type baseType, bool compileWithAbort)
        {
            _assemblyName = new AssemblyName("FormulaExecutor_" + debugName);
            _assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(_assemblyName, AssemblyBuilderAccess.Run);
            _assemblyBuilder.DefineVersionInfoResource(_assemblyName.Name, "0.0.0.0", "Zaltavel", String.Empty, String.Empty);
            _moduleBuilder = _assemblyBuilder.DefineDynamicModule(_assemblyName.Name, false);
            _typeBuilder = _moduleBuilder.DefineType(debugName, TypeAttributes.Public, baseType);
            _typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);
            _compileWithAbort = compileWithAbort;
        }

        public MethodInfo AddMethod(Problem problem, string name, IList<Constant> constants)
        {
            var additionalArgs = new Dictionary<Constant, int>();
            for (var i = 0; i < constants.Count; i++)
            {
                // Arguments 0 and 1 are the object and the RuntimeInfo, so constants start at 2;
                // three constants map to indices 2, 3 and 4, and a constant appearing twice keeps
                // the later index.
                additionalArgs[constants[i]] = i + 2;
            }

            // Family OR FamANDAssem gives the Public access value, so the method is a public
            // virtual taking RuntimeInfo followed by each constant's type in list order.
            var method = _typeBuilder.DefineMethod(name,
                                                   MethodAttributes.Family | MethodAttributes.Virtual |
                                                   MethodAttributes.FamANDAssem,
                                                   CallingConventions.Standard,
                                                   typeof(bool),
                                                   new[] { typeof(RuntimeInfo) }.Concat(constants.Select(c => c.Type)).ToArray());
            var generator = method.GetILGenerator();
            var info = new CompilerInfo(problem, generator, _moduleBuilder, this, additionalArgs);

            var abortLabel = generator.DefineLabel();
            // A fresh empty schedule for each method; ScheduleInSlot depends on it, since the
            // array is null outside AddMethod.
            _scheduledActions = new List<FormulaScheduleDelegate>[0];
            foreach (var node in problem.Formulas)
            {
                // Each formula's generated IL is expected to leave one bool on the stack, which
                // the branch or pop below consumes.
                FormulaGenerator.Generate(node, info, null, 0);
                if (_compileWithAbort)
                {
                    generator.Emit(OpCodes.Ldc_I4_0);
                    // Branches to the abort exit when the formula's result equals 0, that is
                    // false.
                    generator.Emit(OpCodes.Beq, abortLabel);
                }
                else
                {
                    generator.Emit(OpCodes.Pop);
                }
            }

            // Runs after all formulas, lowest slot first; the field is re-read each pass, so a
            // callback that schedules into a higher slot is still reached, while one scheduled
            // into an already passed slot is not.
            for (var slot = 0; slot < _scheduledActions.Length; slot++)
            {
                var list = _scheduledActions[slot];
                if (list == null) continue;
                foreach (var callback in list)
                {
                    // Each callback emits its own IL, which must also leave one bool for the check
                    // below.
                    callback();
                    if (_compileWithAbort)
                    {
                        generator.Emit(OpCodes.Ldc_I4_0);
                        generator.Emit(OpCodes.Beq, abortLabel);
                    }
                    else
                    {
                        generator.Emit(OpCodes.Pop);
                    }
                }
            }
            _scheduledActions = null;

            // Success path returns true; only a branch to abortLabel returns false.
            if (_compileWithAbort)
            {
                generator.Emit(OpCodes.Ldc_I4_1);
                generator.Emit(OpCodes.Ret);
                generator.MarkLabel(abortLabel);
                generator.Emit(OpCodes.Ldc_I4_0);
                generator.Emit(OpCodes.Ret);
            }
            else
            {
                generator.Emit(OpCodes.Ldc_I4_1);
                generator.Emit(OpCodes.Ret);
            }

            return method;
        }

        public void AddInterfaceImplementation(Type iface)
        {
            _typeBuilder.AddInterfaceImplementation(iface);
        }

        public Type CreateType()
        {
            return _typeBuilder.CreateType();
        }

        /// <summary>
        /// Grows the array to slot + 1 when needed; scheduling slot 3 on an empty array gives
        /// length 4 with slots 0 to 2 left null, which AddMethod skips.
        /// </summary>
        internal void ScheduleInSlot(int slot, FormulaScheduleDelegate callback)
        {
            if (slot >= _scheduledActions.Length)
            {
                Array.Resize(ref _scheduledActions, slot + 1);
            }

            if (_scheduledActions[slot] == null)
            {
                _scheduledActions[slot] = new List<FormulaScheduleDelegate>(1);
            }

            // Callbacks in one slot run in the order they were added.
            _scheduledActions[slot].Add(callback);
        }
    }
}
