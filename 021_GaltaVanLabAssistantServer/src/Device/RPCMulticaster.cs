/*
 * Delivers RPC events to RPCSubscriber listeners. An RPCServerFoundEvent becomes a call to
 * rpcServerFound with the server info it carries, and a ConnectionLostEvent becomes a call to
 * connectionLost. Every other listener or event type goes on to the base RemoteDeviceMulticaster
 * handling.
 */
using System;
using GaltaVan.Util.Event;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;


namespace GaltaVan.LabAssistant.Server.Device
{
	//
	// RPCMulticaster keeps track of a list of RPCSubscribers and passes
	// on RPC specific events.
	// 
	public class RPCMulticaster : RemoteDeviceMulticaster
	{
 		public RPCMulticaster()
 		{
 		}
		/// <summary>
		/// Copy constructor, used when a subclass clones itself.
		/// </summary>
		public RPCMulticaster(RPCMulticaster src):base (src)
		{
		}

		protected override Object callListener(IEventListener listener, Object eventObject)
		{
				if (listener is RPCSubscriber)
				{
					RPCSubscriber rpcSubscriber = (RPCSubscriber) listener;

					if (eventObject is RPCServerFoundEvent)
					{
						RPCServerFoundEvent _event = (RPCServerFoundEvent)eventObject;

						rpcSubscriber.rpcServerFound( _event.rpcServerInfo );

						// Returning here keeps an RPC event that has been handled from also
						// reaching the base handling.
						return null;
					}
					else if (eventObject is ConnectionLostEvent)
					{
						rpcSubscriber.connectionLost();

						return null;
					}
				}

			return base.callListener(listener, eventObject);
		}

		new public void callListeners( RemoteDeviceEvent _event )
		{
			base.callListeners( _event );
		}

		public class RPCEvent : RemoteDeviceEvent
		{
		}

		public class RPCServerFoundEvent : RPCEvent
		{
			internal ExtensiveRPCInfo rpcServerInfo;
			public RPCServerFoundEvent( ExtensiveRPCInfo rpcServerInfo )
			{
				this.rpcServerInfo = rpcServerInfo;
			}
		}

		public class ConnectionLostEvent : RemoteDeviceEvent
		{
		}
	}
}
