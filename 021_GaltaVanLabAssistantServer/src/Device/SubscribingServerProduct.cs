namespace GaltaVan.LabAssistant.Server.Device
{
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.Util;

/// <summary>
/// Handles what server product is on. 
/// </summary>
public class SubscribingServerProduct : ServerProduct, RemoteDeviceSubscriber, IEventListener
{
	public SubscribingServerProduct()
	{}

	/// <summary>
	/// The server calls this method after a client has connected successfully.
	/// </summary>
	/// <param name="client"></param>
	public virtual void clientConnected(RemoteDeviceComponent client)
	{
	}

	/// <summary>
	/// The server calls this method after the client has been disabled.
	/// </summary>
	/// <param name="client">The client being disconnected.</param>
	public virtual void clientDisconnected(RemoteDeviceComponent client)
	{
	}

	/// <summary>
	/// The server calls this method when it is done booting up and processing the first devices.
	/// </summary>
	public virtual void startupComplete()
	{
	}
	}
}
