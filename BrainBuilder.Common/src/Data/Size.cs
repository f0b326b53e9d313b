/*
 * Serializable, mutable width and height pair with value equality; Particle writes Width and
 * Height directly during layout.
 */
using System;

namespace BrainBuilder.Common.Data
{
	[Serializable]
	public class Size
	{
		public float Width, Height;

		public Size(float width, float height)
		{
			Width = width; Height = height;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof (Size)) return false;
			return Equals((Size) obj);
		}

		public bool Equals(Size other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			// float.Equals treats two NaN values as equal, unlike the == operator.
			return other.Width.Equals(Width) && other.Height.Equals(Height);
		}

		public override int GetHashCode()
		{
			return (Width.GetHashCode() * 397) ^ Height.GetHashCode();
		}

		/// <summary>
		/// Returns an independent instance, which Rect.Copy relies on.
		/// </summary>
		public Size Copy()
		{
			return new Size(Width, Height);
		}

		public override string ToString()
		{
			return string.Format("<Size {0}x{1}>", Width, Height);
		}
	}
}
