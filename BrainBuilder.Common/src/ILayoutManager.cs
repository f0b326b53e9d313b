namespace BrainBuilder.Common
{
	/// <summary>
	/// Supplies measurements for laying out blocks on screen.
	/// </summary>
	public interface ILayoutManager
	{
		float WidthOfLabel(string str);
		float OuterPadding { get; }		// General padding for a block description
		float BoxHeight { get; }        // Height of a box, and any partial boxes within it (e.g. an in-place construction's "new")
	}
}
