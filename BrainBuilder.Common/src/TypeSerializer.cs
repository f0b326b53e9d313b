/*
 * Converts a Type to a string and back so it can be stored. A prefix letter selects the form: C
 * for an ordinary type, followed by its full name and assembly simple name, which Type.GetType
 * reads back. G marks a generic parameter and is followed by M with the declaring method or T with
 * the declaring type, plus the parameter's position. Method-parameter strings embed
 * MemberSerializer's text for the method, which MemberSerializer.Deserialize turns back into the
 * method.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using SimpleJSON;

namespace BrainBuilder.Common
{
	public static class TypeSerializer
	{
		public static string Serialize(Type type)
		{
			if (type.IsGenericParameter)
			{
				return SerializeGenericParameter(type);
			}
			Debug.Assert(type.Namespace != null);
			return "C" + type.FullName + "," + type.Assembly.GetName().Name;
		}

		public static Type Deserialize(string name)
		{
			if (name[0] == 'G')
			{
				return DeserializeGenericParameter(name.Substring(1));
			}
			// The leading letter is dropped, so "CSystem.Int32,mscorlib" becomes
			// "System.Int32,mscorlib". Type.GetType returns null when no type is found.
			return Type.GetType(name.Substring(1));
		}

		private static string SerializeGenericParameter(Type type)
		{
			var result = "G";
			if (type.DeclaringMethod != null)
			{
				result += SerializeGenericMethodParameter(type);
			}
			else
			{
				result += SerializeGenericTypeParameter(type);
			}
			return result;
		}

		private static string SerializeGenericMethodParameter(Type type)
		{
			if (type.DeclaringMethod == null || type.DeclaringMethod.DeclaringType.AssemblyQualifiedName == null)
			{
				return null;
			}

			var pos = type.GenericParameterPosition.ToString(CultureInfo.InvariantCulture);
			var method = MemberSerializer.Serialize(type.DeclaringMethod);
			var declaringTypeName = type.DeclaringMethod.DeclaringType.FullName + "," + type.DeclaringMethod.DeclaringType.Assembly.GetName().Name;

			// The declaring type name is preceded by its length, so a reader can take exactly that
			// many characters instead of searching for a delimiter.
			return "M" + pos + " " + declaringTypeName.Length + " " + declaringTypeName + pos + " " + method;
		}

		private static string SerializeGenericTypeParameter(Type type)
		{
			var pos = type.GenericParameterPosition.ToString(CultureInfo.InvariantCulture);
			// For example, the second parameter of a generic class serializes after the G as "T1
			// Namespace.Name`2,AssemblyName". Reading it back splits at the first space into
			// position 1 and the type name.
			return "T" + pos + " " + type.DeclaringType.FullName + "," + type.DeclaringType.Assembly.GetName().Name;
		}

		private static Type DeserializeGenericParameter(string name)
		{
			return name[0] == 'M'
				? DeserializeGenericMethodParameter(name.Substring(1))
				: DeserializeGenericTypeParameter(name.Substring(1));
		}

		private static Type DeserializeGenericMethodParameter(string name)
		{
			var posText = name.Substring(0, name.IndexOf(' '));
			var lengthText = name.Substring(posText.Length + 1, name.IndexOf(' ', posText.Length + 1) - 1);
			var typeNameLength = int.Parse(lengthText, CultureInfo.InvariantCulture);
			var typeName = name.Substring(posText.Length + 1 + lengthText.Length, typeNameLength);
			var methodName = name.Substring(posText.Length + 1 + lengthText.Length + 1 + typeNameLength + 1);
			var type = Type.GetType(typeName);
			if (type == null)
			{
				return null;
			}
			var methodInfo = MemberSerializer.Deserialize(type, methodName) as MethodInfo;
			if (methodInfo == null)
			{
				return null;
			}
			var pos = int.Parse(posText, CultureInfo.InvariantCulture);
			return methodInfo.GetGenericArguments()[pos];
		}

		private static Type DeserializeGenericTypeParameter(string name)
		{
			var posText = name.Substring(0, name.IndexOf(' '));
			var pos = int.Parse(posText, CultureInfo.InvariantCulture);
			var typeName = name.Substring(name.IndexOf(' ') + 1);
			var type = Type.GetType(typeName);
			if (type == null)
			{
				return null;
			}
			return type.GetGenericArguments()[pos];
		}
	}

}
