using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	/// <summary>
	/// Holds a subscriber of remote device events in a multicaster. Its events are delivered
	/// outside the lock of whoever raises them, on the main thread where a program has one (a
	/// server has none, so they come at once), and the multicaster drops it when the subscriber
	/// itself is removed.
	/// </summary>
	public class ActiveListener : MainThreadListener
	{
		public ActiveListener(IEventListener subscriber) : base(subscriber)
		{
		}

		/// <summary>
		/// Set by the manager that adds the listener, once it may be called.
		/// </summary>
		public bool Enabled { get; set; }
	}
}
