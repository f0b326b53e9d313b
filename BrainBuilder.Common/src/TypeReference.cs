/*
 * Describes a type for type checking, with Kind choosing the form: a CLR type, a numbered type
 * variable, a range between lower and upper references, or bottom. The one constructor builds the
 * MSILType kind and leaves TypeVariable at 0 and Lower and Upper null. Equality and hashing
 * compare all five fields.
 */
using System;
namespace BrainBuilder.Common
{
	public class TypeReference
	{
		public readonly TypeReferenceKind Kind;
		public readonly Type Type;
		public readonly int TypeVariable;
		public readonly TypeReference Lower, Upper;

		public TypeReference(Type type)
		{
			Kind = TypeReferenceKind.MSILType;
			Type = type;
			if (Type.IsGenericParameter)
			{
				throw new ArgumentException("Can not create type reference to generic type", "type");
			}
		}

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means an instance of a derived class never compares equal to a
            // TypeReference.
            if (obj.GetType() != typeof(TypeReference)) return false;
            return Equals((TypeReference)obj);
        }

        public bool Equals(TypeReference other) {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.Kind, Kind) && Equals(other.Type, Type) && other.TypeVariable == TypeVariable && Equals(other.Lower, Lower) && Equals(other.Upper, Upper);
        }

        public override int GetHashCode() {
            // unchecked lets the multiply-and-xor mixing wrap on overflow instead of throwing in
            // checked builds.
            unchecked {
                int result = (Type != null ? Type.GetHashCode() : 0);
                result = (result * 397) ^ Kind.GetHashCode();
                result = (result * 397) ^ TypeVariable;
                result = (result * 397) ^ (Lower != null ? Lower.GetHashCode() : 0);
                result = (result * 397) ^ (Upper != null ? Upper.GetHashCode() : 0);
                return result;
            }
        }

		public override string ToString()
		{
			switch (Kind)
			{
				case TypeReferenceKind.Bottom:
					return "[BOTTOM]";
				case TypeReferenceKind.MSILType:
					return Type.Name;
				case TypeReferenceKind.TypeVariable:
					// For example, variable 3 prints as "type3".
					return "type" + TypeVariable;
				case TypeReferenceKind.Range:
					return string.Format("({0}, {1})", Lower, Upper);
				default:
					return base.ToString();
			}
		}
	}
}
