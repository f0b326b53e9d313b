/*
 * Mutable, serializable 2D float coordinate with value equality on X and Y. Copy returns a
 * separate instance, since the public fields would otherwise be edited through every holder of the
 * same reference.
 */
using System;

namespace BrainBuilder.Common.Data
{
	[Serializable]
	public class Point
	{
		public float X, Y;

		public Point(float x, float y)
		{
			X = x; Y = y;
		}

		public override string ToString()
		{
			return string.Format("<Point {0},{1}>", X, Y);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The exact type check means a subclass instance never equals a Point.
			if (obj.GetType() != typeof (Point)) return false;
			return Equals((Point) obj);
		}

		public bool Equals(Point other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return other.X.Equals(X) && other.Y.Equals(Y);
		}

		public override int GetHashCode()
		{
			return (X.GetHashCode()*397) ^ Y.GetHashCode();
		}

		public Point Copy()
		{
			return new Point(X, Y);
		}
	}
}
