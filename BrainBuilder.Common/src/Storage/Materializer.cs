/*
 * Turns JSON-encoded rule data into Implication trees. An implication is a JSON array of
 * conjunctions, each conjunction is an array of particle objects, and each particle is built by
 * the IParticleMaterializer whose full type name is in its "Materializer" property. The
 * materializers are found by scanning every loaded assembly when Materializer<T> is first used.
 * MaterializerCache keeps results by JSON text only between a Push and the matching Pop, which
 * discards the entries added since that Push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrainBuilder.Common.Data;
using SimpleJSON;

namespace BrainBuilder.Common.Storage
{
	public static class Materializer<T>
	{
		private static Dictionary<string, IParticleMaterializer> _materializers;

		static Materializer()
		{
			foreach (var type in
				AppDomain.CurrentDomain
					.GetAssemblies()
					.SelectMany(a =>
					{
						try
						{
							return a.GetTypes();
						}
						catch (ReflectionTypeLoadException)
						{
							// An assembly whose types cannot all be loaded is skipped entirely, so
							// the scan does not fail.
							return new Type[] {};
						}
					})
					.Where(t => t.IsClass && typeof (IParticleMaterializer).IsAssignableFrom(t))
			)
			{
				RegisterMaterializer(type);
			}
		}

		[ProfilerZone("Materializer::Materialize")]
		public static Implication Materialize(string jsonData, T context)
		{
			if (MaterializerCache.HasImplication(jsonData))
			{
				return MaterializerCache.GetImplication(jsonData);
			}
			var props = JSONDecoder.Decode(jsonData);
			var impl = ConvertImplication(props, context);
			MaterializerCache.AddImplication(jsonData, impl);
			return impl;
		}

		public static Implication ConvertImplication(JObject list, T context)
		{
			return new Implication(list.ArrayValue.Select(c => ConvertConjunction(c, context)), true);
		}

		private static Conjunction ConvertConjunction(JObject list, T context)
		{
			return new Conjunction(list.ArrayValue.Select(p => ConvertParticle(p, context)), true);
		}

		[ProfilerZone("Materializer::ConvertParticle")]
		public static Particle ConvertParticle(JObject props, T context)
		{
			// Throws KeyNotFoundException if the name matches no registered materializer type's
			// FullName.
			var materializer = _materializers[(string) props["Materializer"]];
			return materializer.Materialize(props, context);
		}

		public static void RegisterMaterializer(Type t)
		{
			if (_materializers == null)
			{
				_materializers = new Dictionary<string, IParticleMaterializer>();
			}
			// Each type needs a public parameterless constructor, and registering the same name
			// again replaces the earlier instance.
			_materializers[t.FullName] = (IParticleMaterializer) Activator.CreateInstance(t);
		}
	}

	public static class MaterializerCache
	{
		private static readonly Dictionary<string, Implication> Implications =
			new Dictionary<string, Implication>();

		private static readonly Stack<HashSet<string>> KeyStack = new Stack<HashSet<string>>();

		public static void Push()
		{
			KeyStack.Push(new HashSet<string>());
		}

		public static void Pop()
		{
			var keyset = KeyStack.Pop();
			foreach (var key in keyset)
			{
				if (Implications.ContainsKey(key)) Implications.Remove(key);
			}
		}

		public static bool HasImplication(string key)
		{
			return Implications.ContainsKey(key);
		}

		public static Implication GetImplication(string key)
		{
			return Implications[key];
		}

		public static void AddImplication(string key, Implication impl)
		{
			// With no Push in effect nothing is cached, so Materialize then decodes the JSON on
			// every call.
			if (KeyStack.Count == 0)
				return;
			if (!Implications.ContainsKey(key))
			{
				KeyStack.Peek().Add(key);
				Implications[key] = impl;
			}
		}
	}
}
