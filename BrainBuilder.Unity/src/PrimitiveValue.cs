/*
 * Turns a JSON string into a boxed value of one of nine supported primitive or Unity struct types.
 * Null or empty text yields that type's entry from the defaults table. Other text is decoded, then
 * cast directly or read field by field. Any other type returns null.
 */
using System;
using SimpleJSON;
using UnityEngine;
using System.Collections.Generic;

namespace BrainBuilder.Unity
{
	public static class PrimitiveValue
	{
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
				// Uses the indexer, so an unlisted type with empty input throws
				// KeyNotFoundException instead of returning null.
				return DefaultValues[type];
			}
      JObject props = JSONDecoder.Decode(json);
      if (type == typeof(bool))
        return (bool)props;
      if (type == typeof(string))
        return (string)props;
      if (type == typeof(float))
        return (float)props;
      if (type == typeof(int))
        return (int)props;
      // Struct types read lowercase keys; e.g. {"x":1,"y":2} gives Vector2(1,2).
      if (type == typeof(Vector2))
        return new Vector2((float)props["x"],(float)props["y"]);
      if (type == typeof(Vector3))
        return new Vector3((float)props["x"],(float)props["y"],(float)props["z"]);
      if (type == typeof(Vector4))
        return new Vector4((float)props["x"],(float)props["y"],(float)props["z"],(float)props["w"]);
      if (type == typeof(Rect))
        return new Rect((float)props["x"],(float)props["y"],(float)props["width"],(float)props["height"]);
      if (type == typeof(Color))
        return new Color((float)props["r"],(float)props["g"],(float)props["b"],(float)props["a"]);
			return null;
    }
	}
}
