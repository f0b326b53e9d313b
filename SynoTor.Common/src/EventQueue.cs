using System.Collections.Generic;
using System.Linq;

namespace SynoTor.Common {
	/// <summary>
	/// Holds pending events.
	/// </summary>
	public sealed class EventQueue {
		private readonly List<Event> _events = new List<Event>();

		/// <summary>
		/// Keeps the events in Event.CompareTo order; an event goes after those it compares equal to.
		/// </summary>
		public void AddEvent(Event e) {
			int index = _events.FindIndex(other => e.CompareTo(other) < 0);
			_events.Insert(index < 0 ? _events.Count : index, e);
		}

		/// <summary>
		/// Advances each due event (Start &lt;= now) once, in queue order. An event ends when its
		/// enumerator is done or when its End, if not negative, is reached; its dependents then join
		/// the queue.
		/// </summary>
		public void Advance(float now) {
			foreach (var e in _events.TakeWhile(e => e.Start <= now).ToList()) {
				if (e.Enumerator.MoveNext() && (e.End < 0 || e.End > now)) continue;
				_events.Remove(e);
				if (e.Dependents != null) e.Dependents.ForEach(AddEvent);
			}
		}
	}
}
