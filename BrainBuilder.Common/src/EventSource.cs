/*
 * Typed event sources whose Emit forwards to NotificationCenter, passing the source instance with
 * the sender and arguments.
 */
namespace BrainBuilder.Common
{
	public class EventSource<T1, T2> : IEventSource
	{
		public void Emit(T1 sender, T2 arg)
		{
			NotificationCenter.Emit(this, sender, arg);
		}
	}

	public class EventSource<T1, T2, T3> : IEventSource
	{
		public void Emit(T1 sender, T2 arg1, T3 arg2)
		{
			NotificationCenter.Emit(this, sender, arg1, arg2);
		}
	}
}
