namespace GaltaVan.Util
{
	/// <summary>
	/// Marks an object that an <see cref="GaltaVan.Util.Event.EventMulticaster"/> can hold and call.
	/// Each multicaster casts it to the listener interface it knows.
	/// </summary>
	public interface IEventListener
	{
	}
}
