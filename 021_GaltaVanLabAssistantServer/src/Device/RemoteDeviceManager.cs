/*
 * Keeps a static list of connected remote device components and broadcasts their connect,
 * disconnect, startup and RPC-server events to subscribers. A newly added subscriber is sent a
 * ClientConnectedEvent for each component already in the list, so it also learns about devices
 * that connected earlier. The list and the listener set change under a lock on
 * remoteDeviceComponents. Callbacks in the subscribe and connect paths run outside that lock, on a
 * snapshot array or a cloned multicaster.
 */
using System;
using System.Collections;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.Util.Event;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Server.Device
{
	public class RemoteDeviceManager
	{
		/// <summary>
		/// Set by shutdown; after that, addSubscriber returns at once.
		/// </summary>
		static bool isShutdown = false;
		private static ArrayList remoteDeviceComponents = new ArrayList();
		private static RemoteDeviceComponentMulticaster multicaster = new RemoteDeviceComponentMulticaster();
		private static int idCounter = 0;
		
		public static void addSubscriber( RemoteDeviceSubscriber subscriber )
		{
			if (isShutdown)
				return;

			// Do not synchronizer the callback - only the additions/removals.
			// It would potentially cause a deadlock if 2 threads gained access
			// here with remoteDeviceComponents, and attempted to hand it over
			// to listeners.
			ActiveListener listener = new ActiveListener( subscriber );
			listener.Enabled = true;

			RemoteDeviceComponent[] deviceComponentArray;

			// Adding the listener and taking the snapshot in one lock pairs with
			// multicastClientConnected. A component added before this lock is in the snapshot but
			// missing from that call's clone. One added after it is reached through the clone.
			// Either way the new listener hears of the component once.
			lock (remoteDeviceComponents)
			{
				multicaster.addListener( listener );
					
				deviceComponentArray = (RemoteDeviceComponent[])
					ArrayUtilities.toArray( remoteDeviceComponents,typeof(RemoteDeviceComponent));
			}
			for (int i = 0; i < deviceComponentArray.Length; i++)
			{
				RemoteDeviceComponent remoteDeviceComponent = deviceComponentArray[i];

				// Sent to this one listener only, not to every subscriber.
				multicaster.doCallListener(
					listener,
					new RemoteDeviceMulticaster.ClientConnectedEvent(remoteDeviceComponent)
				);
			}


		}
		
		public static void removeSubscriber( RemoteDeviceSubscriber subscriber )
		{
			multicaster.removeListener( subscriber );
		}
		
		public static void shutdown()
		{
			isShutdown = true;
			multicaster.removeAllListeners();
		}

		//---- These revel the action going on with the plugged in devices.

		public static void multicastClientConnected( RemoteDeviceComponent deviceComponent )
		{
			Console.WriteLine("multicastClientConnected( "+ deviceComponent.GetType().ToString()+" )" );

			RemoteDeviceComponentMulticaster multicasterCopy;

			lock (remoteDeviceComponents)
			{
				remoteDeviceComponents.Add(deviceComponent);

				// The clone holds the listeners present when the component was added, and it is
				// called after the lock is released.
				multicasterCopy = (RemoteDeviceComponentMulticaster) multicaster.Clone();
			}

			multicasterCopy.callListeners( new RemoteDeviceMulticaster.ClientConnectedEvent(deviceComponent));
		}
		public static void multicastClientDisconnected( RemoteDeviceComponent deviceComponent )
		{
			lock (remoteDeviceComponents)
				remoteDeviceComponents.Remove( deviceComponent );

			multicaster.callListeners( new RemoteDeviceMulticaster.ClientDisconnectedEvent( deviceComponent ) );
		}

		public static void multicastStartupComplete()
		{
			multicaster.callListeners( new RemoteDeviceMulticaster.StartupCompleteEvent() );
		}


		//----  These deal with RPC specific issues

		public static void multicastRPCServerFound( ExtensiveRPCInfo extensiveRPCInfo )
		{
			multicaster.callListeners( new RPCMulticaster.RPCServerFoundEvent( extensiveRPCInfo ) );
		}


		//-----

		class RemoteDeviceComponentMulticaster : RPCMulticaster, ICloneable
		{
			internal RemoteDeviceComponentMulticaster()
			{
			}

			internal RemoteDeviceComponentMulticaster(RemoteDeviceComponentMulticaster src) : base (src)
			{
			}

			internal void doCallListener(IEventListener listener, object e)
			{
				base.doCallListener(listener, e);
			}

			protected override void listenerAdded(IEventListener listener)
			{
			}

			public object Clone()
			{
				return new RemoteDeviceComponentMulticaster(this);
			}
		}
	}
}
