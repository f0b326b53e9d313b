using System;
using SimpleJSON;
using UnityEngine;
using System.Collections.Generic;

namespace BrainBuilder.Unity
{
	public static class PrimitiveValue
	{
    /// <summary>
    /// Holds the value returned when no JSON is stored; a type missing from this table makes
    /// Materialize throw a KeyNotFoundException on empty input.
    /// </summary>
    static readonly Dictionary<Type,object> DefaultValues = new Dictionary<Type,object>{
      {typeof(bool),false},
      {typeof(string),string.Empty},
      {typeof(float),0f},
      {typeof(int),0},
      {typeof(Vector2),default(Vector2)},
      {typeof(Vector3),default(Vector3)},
      {typeof(Vector4),default(Vector4)},
      {typeof(Rect),default(Rect)},
      {typeof(Color),default(Color)}
    };

    public static object Materialize(Type type, string json)
    {
			if (string.IsNullOrEmpty(json)) {
				// Null and empty strings both yield the default, so a type that is absent here
				// fails before any decoding happens.
				return DefaultValues[type];
			}
      JObject _props = JSONDecoder.Decode(json);
      if (type == typeof(bool))
        return (bool)_props;
      if (type == typeof(string))
        return (string)_props;
      if (type == typeof(float))
        return (float)_props;
      if (type == typeof(int))
        return (int)_props;
      if (type == typeof(Vector2))
        return new Vector2((float)_props["x"],(float)_props["y"]);
      if (type == typeof(Vector3))
        return new Vector3((float)_props["x"],(float)_props["y"],(float)_props["z"]);
      if (type == typeof(Vector4))
        return new Vector4((float)_props["x"],(float)_props["y"],(float)_props["z"],(float)_props["w"]);
      if (type == typeof(Rect))
        return new Rect((float)_props["x"],(float)_props["y"],(float)_props["width"],(float)_props["height"]);
      if (type == typeof(Color))
        return new Color((float)_props["r"],(float)_props["g"],(float)_props["b"],(float)_props["a"]);
			// Types outside the listed set come back as null when JSON is present, rather than
			// throwing.
			return null;
    }
	}
}
