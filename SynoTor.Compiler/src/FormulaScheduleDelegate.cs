/*
 * Declares a parameterless, void-returning delegate type for the compiler.
 */
using System.Dynamic;
using System.Reflection.Emit;

using SynoTor.Common;
using SynoTor.Common.Data;

using SynoTor.Compiler.Generators;

namespace SynoTor.Compiler
{
    internal delegate void FormulaScheduleDelegate();
}
