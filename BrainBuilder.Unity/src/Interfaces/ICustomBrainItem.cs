/*
 * A user-made item with a settable name, argument types and per-argument names.
 */
using System;

namespace BrainBuilder.Unity.Interfaces
{

public interface ICustomBrainItem
{
    string Name { get; set; }

    System.Type[] ArgTypes { get; set; }

    string[] ArgNames { get; }

    void SetArgName(int index, string name);
}

}
