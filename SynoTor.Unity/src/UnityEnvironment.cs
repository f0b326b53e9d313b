using System.Collections.Generic;
using System.Linq;
using SynoTor.Common;
using SynoTor.Common.Data;
using UnityEngine;

namespace SynoTor.Unity
{
    /// <summary>
    /// The scene as the environment: a variable of type T ranges over the scene's objects of type T.
    /// </summary>
    public class UnityEnvironment : IEnvironment
    {
        public IEnumerable<T> ObjectsInSet<T>(Set set)
        {
            return UnityEngine.Object.FindObjectsOfType(typeof(T)).Cast<T>();
        }
    }

}
