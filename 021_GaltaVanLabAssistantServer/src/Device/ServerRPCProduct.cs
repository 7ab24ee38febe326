/*
 * Base product that narrows remote-device notifications down to RPC clients. clientConnected and
 * clientDisconnected pass an RPCClient on to the virtual rpcClientConnected and
 * rpcClientDisconnected hooks and ignore any other component. Every hook here, including
 * rpcServerFound, startupComplete and connectionLost, is empty, so a subclass overrides only the
 * events it needs.
 */
using GaltaVan.Util ;
using GaltaVan.Com.Socket ;

using GaltaVan.LabAssistant.Devices.Com ;
using GaltaVan.LabAssistant.Devices.Com.Rpc ;

namespace GaltaVan.LabAssistant.Server.Device
{
	public class ServerRPCProduct : SubscribingServerProduct, RPCSubscriber, RemoteDeviceSubscriber, IEventListener
	{
		public virtual void rpcClientConnected( RPCClient rpcClient )
		{
		}
		
		public override void clientConnected( RemoteDeviceComponent client )
		{
			if ( client is RPCClient )
			{
				rpcClientConnected( (RPCClient)client ) ;
				return ;
			}
		}
		
		public virtual void rpcClientDisconnected( RPCClient rpcClient )
		{
		}
		
		public override void clientDisconnected( RemoteDeviceComponent client )
		{
			if ( client is RPCClient )
			{
				rpcClientDisconnected( (RPCClient)client ) ;
				return ;
			}
		}
		
		public virtual void rpcServerFound( ExtensiveRPCInfo rpcServerInfo )
		{
		}
		
		public override void startupComplete()
		{
		}
		
		public virtual void connectionLost()
		{
		}
   }
}
