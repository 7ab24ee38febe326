/*
 * Passes server device events to subscribers. Connection, disconnection and startup-complete
 * events are wrapped in small event objects. callListener casts a listener to
 * RemoteDeviceSubscriber and calls the method that matches the event's type.
 */
namespace GaltaVan.LabAssistant.Server.Device
{
using GaltaVan.Util.Event;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com;

/// <summary>
/// Class for sending events to listeners.
/// </summary>
public class RemoteDeviceMulticaster : EventMulticaster
{
	public class RemoteDeviceEvent
	{
		public RemoteDeviceEvent()
		{}
	}

	public class ClientConnectedEvent : RemoteDeviceEvent
	{
		/// <summary>
		/// The client component reported to each subscriber's clientConnected.
		/// </summary>
		internal RemoteDeviceComponent deviceComponent;

		public ClientConnectedEvent(RemoteDeviceComponent deviceComponent)
		{
			this.deviceComponent = deviceComponent;
		}
	}

	public class ClientDisconnectedEvent : RemoteDeviceEvent
	{
		internal RemoteDeviceComponent deviceComponent;

		public ClientDisconnectedEvent(RemoteDeviceComponent deviceComponent)
		{
			this.deviceComponent = deviceComponent;
		}
	}

	public class StartupCompleteEvent : RemoteDeviceEvent
	{
		public StartupCompleteEvent()
		{}
	}

	public RemoteDeviceMulticaster() 
	{}

	public RemoteDeviceMulticaster(
		RemoteDeviceMulticaster src)
		: base(src)
	{}

	/// <summary>
	/// Each event type is tested on its own, but the types are sibling subclasses, so at most one
	/// branch runs. An event of any other type calls nothing. A listener that is not a
	/// RemoteDeviceSubscriber makes the cast throw InvalidCastException. The result is always null.
	/// </summary>
	protected override object callListener(IEventListener listener, object eventObject)
	{
		RemoteDeviceSubscriber l = (RemoteDeviceSubscriber)listener;
		if (eventObject is ClientConnectedEvent)
		{
			ClientConnectedEvent ce = (ClientConnectedEvent)eventObject;
			l.clientConnected(ce.deviceComponent);
		}
		if (eventObject is ClientDisconnectedEvent)
		{
			ClientDisconnectedEvent cde = (ClientDisconnectedEvent)eventObject;
			l.clientDisconnected(cde.deviceComponent);
		}
		if (eventObject is StartupCompleteEvent)
		{
			l.startupComplete();
		}
		return null;
	}

	/// <summary>
	/// Declared new, so it hides the base member rather than overriding it. A call made through an
	/// EventMulticaster reference binds to the base version.
	/// </summary>
	public new void callListeners(object _event)
	{
		base.callListeners(_event);
	}
}
}
