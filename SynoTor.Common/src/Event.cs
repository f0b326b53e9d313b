/*
 * A scheduled piece of work with start and end times, an enumerator that the queue steps, an
 * assignment flag and dependents to enqueue when it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SynoTor.Common {
	public sealed class Event : IComparable<Event> {
		public readonly float Start;
		public readonly float End;
		public readonly IEnumerator Enumerator;
		public readonly bool IsAssignment;
		public List<Event> Dependents;

		public Event(float start, float end, bool isAssignment, IEnumerator enumerator) {
			this.Start = start;
			this.End = end;
			this.IsAssignment = isAssignment;
			this.Enumerator = enumerator;
		}

		/// <summary>
		/// The dependent event joins the queue when this one ends.
		/// </summary>
		public void RegisterDependentEvent(Event e) {
			if (Dependents == null) Dependents = new List<Event>();
			Dependents.Add(e);
		}

		public int CompareTo(Event e) {
			if (Start == e.Start) {
				// At equal starts, assignments sort before other events; an assignment at 2.0
				// compared with a non-assignment at 2.0 gives -1.
				if (IsAssignment) return e.IsAssignment ? 0 : -1;
				else return e.IsAssignment ? 1 : 0;
			} else {
				return Start.CompareTo(e.Start);
			}
		}
	}
}
