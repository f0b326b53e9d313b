using SynoTor.Common;
using UnityEngine;

namespace SynoTor.Unity
{
    /// <summary>
    /// Empty class; it compiles only while IEnvironment declares no abstract members.
    /// </summary>
    public class UnityEnvironment : IEnvironment
    {
    }

}
