/*
 * Holds the layout of a particle as a tree of tokens, each either a text label or a particle with
 * sub-tokens. Flatten joins the labels depth-first into one string. Reposition walks the same tree
 * left to right and sets each sub-particle's Rect.Origin.X to the running width.
 */
using System.Text;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common.Visitors
{
	public class LayoutToken
	{
		private readonly Particle _particle;
		private readonly LayoutToken[] _subtokens;
		private readonly string _string;

		public LayoutToken(Particle p, LayoutToken[] ts)
		{
			this._particle = p;
			this._subtokens = ts;
		}

		public LayoutToken(string s)
		{
			this._string = s;
		}

		public string Flatten()
		{
			return Flatten(new StringBuilder()).ToString();
		}

		public void Reposition()
		{
			InternalReposition();
		}

		private StringBuilder Flatten(StringBuilder builder)
		{
			if (_string != null)
			{
				builder.Append(_string);
			}
			if (_particle != null)
			{
				foreach (var t in _subtokens)
				{
					t.Flatten(builder);
				}
			}
			return builder;
		}

		private float InternalReposition()
		{
			if (_string != null)
			{
				return LayoutManager.Shared.WidthOfLabel(_string);
			}

			// A token whose particle has no Parent starts at half the outer padding, and others
			// start at 0. For example, with padding 10 and a label of width 5 before a child, the
			// child lands at X 10.
			var x = this._particle.Parent != null ? 0f : (LayoutManager.Shared.OuterPadding) / 2f;

			foreach (var t in _subtokens)
			{
				if (t._particle != null)
					t._particle.Rect.Origin.X = x;

				x += t.InternalReposition();
			}

			return x;
		}

		public static implicit operator LayoutToken(string s)
		{
			return new LayoutToken(s);
		}
	}
}
