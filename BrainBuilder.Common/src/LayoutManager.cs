namespace BrainBuilder.Common
{
	/// <summary>
	/// Globally accessible reference to the platform's <see cref="ILayoutManager"/>. In order to be able to use these
	/// common visitors and structural classes, you must call <see cref="LayoutManager.SetManager"/> with a platform
	/// implementation of <see cref="ILayoutManager"/> before creating any particle.
	/// </summary>
	public static class LayoutManager
	{
		/// <summary>
		/// Must be called before any particle is built. Constructors read Shared and fail while it
		/// is null.
		/// </summary>
		public static void SetManager(ILayoutManager manager)
		{
			Shared = manager;
		}

		public static ILayoutManager Shared { get; private set; }
	}
}
