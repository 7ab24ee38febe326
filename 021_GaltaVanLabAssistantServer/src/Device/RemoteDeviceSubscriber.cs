/*
 * Declares an event-listener interface with connect and disconnect callbacks, each taking a
 * RemoteDeviceComponent, plus a parameterless startup-complete callback.
 */
namespace GaltaVan.LabAssistant.Server.Device
{
	using GaltaVan.LabAssistant.Devices;
	using GaltaVan.LabAssistant.Devices.Com;
	using GaltaVan.LabAssistant.Devices.Com.Rpc;
	
	using GaltaVan.Util;

	public interface RemoteDeviceSubscriber : IEventListener
	{
		void clientConnected (RemoteDeviceComponent client);
		void clientDisconnected (RemoteDeviceComponent client);
		void startupComplete ();
	}
}
