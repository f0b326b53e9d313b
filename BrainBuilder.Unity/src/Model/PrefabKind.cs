/*
 * Unknown is -1, so Ambiguous is 0, Sensor 1 and Action 2.
 */
using System;

namespace BrainBuilder.Unity.Model
{

public enum PrefabKind
{
    Unknown = -1,
    Ambiguous,
    Sensor,
    Action
}

}
