/*
 * Lists the five kinds of target a reference can point to.
 */
using System;

namespace BrainBuilder.Unity.Macros
{

public enum ReferenceKind
{
    Type,
    Method,
    Slot,
    Prefab,
    ValueDefinition
}

}
