/*
 * Lets code subscribe callbacks to events raised by a particular sender object, and emits those
 * events to them. Registrations live in one static dictionary keyed by sender, and each entry is a
 * list of (event source, callback) pairs. Register appends a pair, and Emit picks the pairs
 * matching the sender and source and invokes them. UnregisterReceiver removes every pair whose
 * callback is bound to a given object and drops senders left with no pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrainBuilder.Common
{
	/// <summary>
	/// Marks a method with a profiling zone name; the attribute only stores that name.
	/// </summary>
	public class ProfilerZoneAttribute : Attribute
	{
		public readonly string Name;

		public ProfilerZoneAttribute(string name)
		{
			this.Name = name;
		}
	}

	public static class NotificationCenter
	{
		struct EventFilter
		{
			public readonly IEventSource Source;
			public readonly Delegate Callback;

			public EventFilter(IEventSource source, Delegate callback)
			{
				this.Source = source;
				this.Callback = callback;
			}	
		}
		
		/// <summary>
		/// Each sender has one list holding every source/callback pair registered on it.
		/// </summary>
		private static readonly Dictionary<object, List<EventFilter>> RegisteredDelegates =
			new Dictionary<object, List<EventFilter>>(new IdentityComparer<object>());

		public static void Register<T1, T2>(EventSource<T1, T2> source, T1 sender, Action<T1, T2> callback)
		{
			AppendEventFilter(sender, new EventFilter(source, callback));
		}

		public static void UnregisterReceiver(object receiver)
		{
			UnregisterInAll(f => f.Callback.Target == receiver);
		}

		public static void Emit<T1, T2>(EventSource<T1, T2> source, T1 sender, T2 arg)
		{
			if (!RegisteredDelegates.ContainsKey(sender)) return;
			// ToList takes a snapshot, so callbacks that register or unregister while the loop
			// runs do not change the collection being enumerated.
			foreach (var callback in RegisteredDelegates[sender]
				.ToList()
				.Where(f => f.Source == source)
				.Select(f => (Action<T1, T2>) f.Callback)
			)
			{
				callback(sender, arg);
			}
		}

		public static void Emit<T1, T2, T3>(EventSource<T1, T2, T3> source, T1 sender, T2 arg1, T3 arg2)
		{
			if (!RegisteredDelegates.ContainsKey(sender)) return;
			foreach (var callback in RegisteredDelegates[sender]
				.ToList()
				.Where(f => f.Source == source)
				.Select(f => (Action<T1, T2, T3>) f.Callback)
			)
			{
				callback(sender, arg1, arg2);
			}
		}

		private static void AppendEventFilter(object sender, EventFilter filter)
		{
			if (!RegisteredDelegates.ContainsKey(sender))
			{
				RegisteredDelegates[sender] = new List<EventFilter>();
			}
			if (RegisteredDelegates[sender].Any(fs => fs.Source == filter.Source && fs.Callback == filter.Callback))
			{
				return;
			}
			RegisteredDelegates[sender].Add(filter);
		}

		private static void UnregisterInAll(Predicate<EventFilter> pred)
		{
			// Keys are collected first and removed after the loop, because a Dictionary cannot be
			// modified while it is being enumerated.
			var toRemove = new List<object>();
			foreach (var rd in RegisteredDelegates)
			{
				rd.Value.RemoveAll(pred);
				if (rd.Value.Count == 0) toRemove.Add(rd.Key);
			}
			foreach (var rm in toRemove) RegisteredDelegates.Remove(rm);
		}
	}
}
