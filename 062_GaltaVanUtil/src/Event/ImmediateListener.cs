namespace GaltaVan.Util.Event
{
	/// <summary>
	/// A listener that takes every event itself, in the caller's thread, instead of being called
	/// through the multicaster's callListener.
	/// </summary>
	public interface ImmediateListener : IEventListener
	{
		object handleEvent(object _event);
	}
}
