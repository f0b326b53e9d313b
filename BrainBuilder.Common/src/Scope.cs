/*
 * Each scope keeps a reference to its enclosing scope, Outer.
 */
namespace BrainBuilder.Common
{
	public class Scope
	{
		public readonly Scope Outer;

		public Scope(Scope outer)
		{
			this.Outer = outer;
		}
	}

}
