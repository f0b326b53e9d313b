/*
 * Serializable rectangle made of an origin Point and a Size, with value equality on both. The
 * constructor taking objects shares them, while Copy duplicates them.
 */
using System;

namespace BrainBuilder.Common.Data
{
	[Serializable]
	public class Rect
	{
		public Point Origin;
		public Size Size;

		public Rect(float x, float y, float width, float height)
		{
			Origin = new Point(x, y); Size = new Size(width, height);
		}

		public Rect(Point origin, Size size)
		{
			// Stores the given objects by reference, so later edits to them show in this Rect.
			Origin = origin; Size = size;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof (Rect)) return false;
			return Equals((Rect) obj);
		}

		public bool Equals(Rect other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return Equals(other.Origin, Origin) && Equals(other.Size, Size);
		}

		public override int GetHashCode()
		{
			return ((Origin != null ? Origin.GetHashCode() : 0)*397) ^ (Size != null ? Size.GetHashCode() : 0);
		}

		public override string ToString()
		{
			return string.Format("<Rect {0},{1}>", Origin, Size);
		}

		/// <summary>
		/// Copies Origin and Size too, so changing the copy's Size leaves this Rect's Size
		/// untouched.
		/// </summary>
		public Rect Copy()
		{
			return new Rect(Origin.Copy(), Size.Copy());
		}
	}
}
