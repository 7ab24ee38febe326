/*
 * Declares a delegate taking an RPCServer and an RPCClient, and a subscriber interface that
 * extends RemoteDeviceSubscriber with a callback for found ExtensiveRPCInfo and one for a lost
 * connection.
 */
namespace GaltaVan.LabAssistant.Server.Device
{
	using GaltaVan.LabAssistant.Devices;
	using GaltaVan.LabAssistant.Devices.Com;
	using GaltaVan.LabAssistant.Devices.Com.Rpc;
	
	using GaltaVan.Util;

	public delegate void RPCServerOpenedEventHandler (RPCServer server, RPCClient rpcClient);

	public interface RPCSubscriber : RemoteDeviceSubscriber 
	{
		void rpcServerFound (ExtensiveRPCInfo rpcServerInfo);
		void connectionLost ();
	}
}
