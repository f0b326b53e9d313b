using System.Collections.Generic;

namespace SynoTor.Common {
	/// <summary>
	/// Holds pending events.
	/// </summary>
	public sealed class EventQueue {
		private readonly List<Event> _events = new List<Event>();
	}
}
