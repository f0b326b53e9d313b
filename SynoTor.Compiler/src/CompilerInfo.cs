/*
 * Carries everything a formula generator needs while emitting one method: the problem, the IL
 * generator, the dynamic module for helper types, the owning Frontend and where each constant
 * argument sits.
 */
namespace SynoTor.Compiler
{
    using System.Collections.Generic;
    using System.Reflection.Emit;

    using SynoTor.Common;
    using SynoTor.Common.Data;

    public class CompilerInfo
    {
        public readonly Problem Problem;
        public readonly ILGenerator Generator;
        public readonly ModuleBuilder ModuleBuilder;
        /// <summary>
        /// Maps each constant to its IL argument index, starting at 2 as assigned in
        /// Frontend.AddMethod.
        /// </summary>
        public readonly Dictionary<Constant, int> AdditionalArguments;
        public readonly Frontend Frontend;
        /// <summary>
        /// Argument 0 of the instance method is the object itself, so the RuntimeInfo parameter
        /// declared first is argument 1.
        /// </summary>
        public const int RuntimeInfoArgIndex = 1;

        public CompilerInfo(Problem problem, ILGenerator generator, ModuleBuilder moduleBuilder, Frontend frontend, Dictionary<Constant, int> additionalArgs)
        {
            Problem = problem;
            Generator = generator;
            ModuleBuilder = moduleBuilder;
            Frontend = frontend;
            AdditionalArguments = additionalArgs;
        }
    }
}
