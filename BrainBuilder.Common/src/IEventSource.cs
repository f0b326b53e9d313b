namespace BrainBuilder.Common
{
	/// <summary>
	/// An event source, the key under which NotificationCenter keeps a listener.
	/// </summary>
	public interface IEventSource
	{
	}
}
