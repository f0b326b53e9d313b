/*
 * Converts reflected fields, properties, methods and constructors to compact strings and resolves
 * them back against a type. The first character tags the member kind. Lists are written as a count
 * and a space, followed by entries that are each a length, a space, 'N' and the text. Types are
 * written as full name plus assembly name so Type.GetType can load them, while generic parameters
 * are written by bare name and matched by name. Decoding reads left to right, each helper
 * reporting how many characters it consumed; any other member kind or tag throws
 * NotImplementedException.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BrainBuilder.Common
{
	public static class MemberSerializer
	{
		/// <summary>
		/// A field gives 'F' plus its name, e.g. 'FCount'; a plain property Name gives 'P0 Name'
		/// from its getter's empty parameter list; a parameterless constructor gives 'C0 ', since
		/// its name is fixed.
		/// </summary>
		public static string Serialize(MemberInfo member)
		{
			switch (member.MemberType)
			{
				case MemberTypes.Field:
					return "F" + member.Name;
				case MemberTypes.Property:
					return "P" + EncodeParameters(((PropertyInfo)member).GetGetMethod().GetParameters()) + member.Name;
				case MemberTypes.Method:
					return SerializeMethod((MethodInfo)member);
				case MemberTypes.Constructor:
					return "C" + EncodeParameters(((ConstructorInfo) member).GetParameters());
				default:
					throw new NotImplementedException();
			}
		}

		public static MemberInfo Deserialize(Type type, string name)
		{
			// The tag is read from the first character and the rest is handed on; the constructor
			// case discards the consumed length and the generic names.
			switch (name[0])
			{
				case 'F':
					return type.GetField(name.Substring(1));
				case 'P':
					return DeserializeProperty(type, name.Substring(1));
				case 'M':
					return DeserializeMethod(type, name.Substring(1));
				case 'C':
					string[] names;
					int _;
					return type.GetConstructor(DecodeParameterTypes(name.Substring(1), out _, out names));
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Foo&lt;T&gt;(T x) gives 'MG1 1 NTP1 1 NTFoo': 'G' with one name of length 1, 'P' with
		/// one parameter of length 1, then the name.
		/// </summary>
		private static string SerializeMethod(MethodInfo method)
		{
			var serialized = "M";
			if (method.IsGenericMethodDefinition)
				serialized += "G" + EncodeTypeNames(method.GetGenericArguments());
			serialized += "P" + EncodeParameters(method.GetParameters());
			serialized += method.Name;
			return serialized;
		}

		private static PropertyInfo DeserializeProperty(Type type, string name)
		{
			int length;
			string[] names;
			// The name starts right after the parameter list, so for '0 Name' length is 2 and the
			// lookup is GetProperty with "Name" and no types.
			var types = DecodeParameterTypes(name, out length, out names);
			return type.GetProperty(name.Substring(length), types);
		}

		private static MethodInfo DeserializeMethod(Type type, string name)
		{
			var types = new Type[0];
			var names = new string[0];
			var generics = new string[0];
			var isGeneric = false;

			// Tracing 'G1 1 NTP1 1 NTFoo': the 'G' block yields generics [T] and ends at index 7,
			// the 'P' block yields types [null] with names [T] and ends at 14, leaving 'Foo'.
			var currentSubstring = 0;
			if (name[currentSubstring] == 'G')
			{
				isGeneric = true;
				currentSubstring++;
				int length;
				generics = DecodeTypeNames(name.Substring(currentSubstring), out length);
				currentSubstring += length;
			}
			if (name[currentSubstring] == 'P')
			{
				currentSubstring++;
				int length;
				types = DecodeParameterTypes(name.Substring(currentSubstring), out length, out names);
				currentSubstring += length;
			}

			// Non-generic methods resolve directly by name and exact parameter types.
			if (!isGeneric) return type.GetMethod(name.Substring(currentSubstring), types);

			// Generic methods have to be matched structurally against the actual methods in the type.
			// This is horribly inefficient.
			foreach (var method in type.GetMethods().Where(m => m.Name == name.Substring(currentSubstring) && m.IsGenericMethod))
			{
				var args = method.GetGenericArguments();
				var ps = method.GetParameters();
				// A candidate must match the generic arity, the parameter count and the generic
				// parameter names in order.
				if (args.Length != generics.Length) continue;
				if (ps.Length != types.Length) continue;

				var candidate = true;
				for (var i = 0; i < args.Length; i++)
					if (args[i].Name != generics[i]) candidate = false;
				for (var i = 0; i < ps.Length; i++)
				{
					// DecodeType leaves exactly one of types[i] and names[i] non-null, so each
					// parameter is checked either by resolved type or by type name.
					if (types[i] != null && ps[i].ParameterType != types[i]) candidate = false;
					if (names[i] != null && ps[i].ParameterType.Name != names[i]) candidate = false;
				}

				if (candidate)
					return method;
			}

			return null;
		}

		private static string EncodeParameters(ParameterInfo[] parameters)
		{
			// The count comes first so the decoder knows how many entries follow; two parameters
			// start with '2 '.
			var result = parameters.Length.ToString(CultureInfo.InvariantCulture) + " ";
			foreach (var p in parameters)
				result += EncodeType(p.ParameterType);
			return result;
		}

		private static string EncodeTypeNames(Type[] types)
		{
			var result = types.Length.ToString(CultureInfo.InvariantCulture) + " ";
			foreach (var t in types)
				result += string.Format("{0} N{1}", t.Name.Length, t.Name);
			return result;
		}

		private static string EncodeType(Type type)
		{
			// Generic parameters such as T have no assembly-qualified form, so only the bare name
			// is written.
			if (type.IsGenericParameter)
				return string.Format("{0} N{1}", type.Name.Length, type.Name);

			// Full name, a comma and the assembly's simple name form text that Type.GetType
			// accepts; the prefix counts every character of it.
			var representation = type.FullName + "," + type.Assembly.GetName().Name;
			return string.Format("{0} N{1}", representation.Length, representation);
		}

		private static Type[] DecodeParameterTypes(string spec, out int length, out string[] genParamNames)
		{
			// The count is read before the first space, and length then tracks the characters
			// consumed from just after that space.
			var paramCount = int.Parse(spec.Substring(0, spec.IndexOf(' ')), NumberStyles.Integer, CultureInfo.InvariantCulture);
			length = spec.IndexOf(' ') + 1;
			var result = new Type[paramCount];
			genParamNames = new string[paramCount];
			for (var i = 0; i < paramCount; i++)
			{
				int typeLength;
				// Each type is decoded from the remaining text and reports its own width, which
				// advances length.
				result[i] = DecodeType(spec.Substring(length), out typeLength, out genParamNames[i]);
				length += typeLength;
			}
			return result;
		}

		/// <summary>
		/// For '1 NTFoo' the prefix is 1, the name is 'T' and length becomes 2 + 1 + 1 = 4; when
		/// Type.GetType returns null, the name goes out through genName.
		/// </summary>
		private static Type DecodeType(string spec, out int length, out string genName)
		{
			var typenameLength = int.Parse(spec.Substring(0, spec.IndexOf(' ')), NumberStyles.Integer, CultureInfo.InvariantCulture);
			length = spec.IndexOf(' ') + 1;
			var typename = string.Empty;
			if (spec[length] == 'N')
			{
				typename = spec.Substring(length + 1, typenameLength);
				length += typenameLength + 1;
			}
			var result = Type.GetType(typename);
			genName = result == null ? typename : null;
			return result;
		}

		private static string[] DecodeTypeNames(string spec, out int length)
		{
			var nameCount = int.Parse(spec.Substring(0, spec.IndexOf(' ')), NumberStyles.Integer, CultureInfo.InvariantCulture);
			length = spec.IndexOf(' ') + 1;
			var result = new string[nameCount];
			for (var i = 0; i < nameCount; i++)
			{
				int typeLength;
				result[i] = DecodeTypeName(spec.Substring(length), out typeLength);
				length += typeLength;
			}
			return result;
		}

		/// <summary>
		/// Uses the same layout as DecodeType but returns the raw name without resolving it.
		/// </summary>
		private static string DecodeTypeName(string spec, out int length)
		{
			var typenameLength = int.Parse(spec.Substring(0, spec.IndexOf(' ')), NumberStyles.Integer, CultureInfo.InvariantCulture);
			length = spec.IndexOf(' ') + 1;
			var typename = string.Empty;
			if (spec[length] == 'N')
			{
				typename = spec.Substring(length + 1, typenameLength);
				length += typenameLength + 1;
			}
			return typename;
		}
	}
}
