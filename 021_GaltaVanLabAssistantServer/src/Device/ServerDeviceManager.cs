/*
 * Keeps a static, lock-guarded list of living server devices and tells subscribers when one is
 * added or lost. newDevice adds a device, hands its data sets to a shared ValueServer and sends a
 * NewDeviceEvent through the multicaster; lostDevice removes it and sends a LostDeviceEvent.
 * addDeviceSubscriber can first replay the current list to a new subscriber, and the lookup, save
 * and shutdown helpers work on the same list.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Diagnostics;

using GaltaVan.DataSets;
using GaltaVan.Util.Event;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant;


namespace GaltaVan.LabAssistant.Server.Device
{
    /**
	 * Manager that tracks and delivers living devices.
	 */
    public class ServerDeviceManager
    {
        /// <summary>
        /// During addDeviceSubscriber's replay, newDevice is called while the device list is
        /// locked.
        /// </summary>
        public interface DeviceSubscriber : IEventListener
        {
            void newDevice(IServerDevice device);

            void lostDevice(IServerDevice device);
        }

        #region deviceMulticaster - used for multicasting events, including NewDeviceEvent and LostDeviceEvent

        class NewDeviceEvent
        {
            internal IServerDevice serverDevice;
        }

        class LostDeviceEvent
        {
            internal IServerDevice serverDevice;
        }

        class DeviceMulticaster : EventMulticaster
        {
            /// <summary>
            /// Turns an event object into the matching subscriber call; an exception thrown by the
            /// subscriber goes to Unexpected.exception rather than the caller, and the result is
            /// always null.
            /// </summary>
            protected override Object callListener(IEventListener listener, Object e)
            {
                try
                {
                    DeviceSubscriber deviceSubscriber = (DeviceSubscriber)listener;
                    if (e is NewDeviceEvent)
                        deviceSubscriber.newDevice(((NewDeviceEvent)e).serverDevice);
                    if (e is LostDeviceEvent)
                        deviceSubscriber.lostDevice(((LostDeviceEvent)e).serverDevice);
                }
                catch (Exception exp)
                {
                    Unexpected.exception(exp);
                }
                return null;
            }

            internal void InternalCallListeners(Object e)
            {
                base.callListeners(e);
            }

            /// <summary>
            /// Delivers to a given listener snapshot rather than the current set; newDevice uses
            /// this so only listeners registered when the device was added get its event.
            /// </summary>
            internal void InternalCallListeners(IEventListener[] listeners, Object e)
            {
                foreach (IEventListener listener in listeners)
                    doCallListener(listener, e);
            }

        } // __deviceMulticaster

        private static DeviceMulticaster deviceMulticaster = new DeviceMulticaster();
        
        #endregion

        #region Private data for devices

        /// <summary>
        /// Every read and write of this list here happens while the list itself is locked.
        /// </summary>
        private static List<IServerDevice> devices = new List<IServerDevice>();

        #endregion
        

        /// <summary>
        /// Shared ValueServer that each added device's data sets are passed to through infectTree.
        /// </summary>
        static ValueServer valueServer = new ValueServer(false);

        public ServerDeviceManager()
        {
            
        }
        
        private static IServerDevice getDevice(int index)
        {
            return devices[index];
        }


        public static void newDevice(IServerDevice device)
		{
            Console.WriteLine("newDevice( " + device.GetType() + " )");
            IEventListener[] listeners;
            
            // Associate this device with this	manager
            lock (devices)
            {
                devices.Add(device);
                // The listeners are taken with the add: one that registers later gets the device
                // by replay alone.
                listeners = deviceMulticaster.Listeners;
            }
            
            // Runs outside the list lock and before any subscriber hears of the device; only
            // ServerDevice instances carry data sets, and VolatileData is passed on only when
            // PersistentData is non-null.
            if (device is ServerDevice)
            {
                DataSet publicDataSet = ((ServerDevice)device).getPublicDataSet();
                if (publicDataSet != null)
                    valueServer.infectTree(publicDataSet);
                // The clients' device caches ask for values of the persistent and volatile data
                // too (their publicData): those are served as well.
                if (((ServerDevice)device).PersistentData != null)
                {
                    valueServer.infectTree(((ServerDevice)device).PersistentData);
                    valueServer.infectTree(((ServerDevice)device).VolatileData);
                }
            }

            NewDeviceEvent newDeviceEvent = new NewDeviceEvent();
            newDeviceEvent.serverDevice = device;
            deviceMulticaster.InternalCallListeners(listeners, newDeviceEvent);
		}
		
		
        public static void lostDevice(IServerDevice device)
        {
            lock (devices)
            {
                Console.WriteLine("lostDevice( " + device.GetType() + " )");
                
                // Disassociate this device with this	manager
                devices.Remove(device);
            }

            LostDeviceEvent lostDeviceEvent = new LostDeviceEvent();
            lostDeviceEvent.serverDevice = device;
            // Unlike newDevice, a loss goes to whichever listeners are registered at this moment.
            deviceMulticaster.InternalCallListeners(lostDeviceEvent);
        }

        /// <summary>
        /// Only the first device with a matching IdDevice is removed, and the break is needed
        /// because lostDevice changes the list being enumerated; the nested lock on the same list
        /// is allowed since the monitor is re-entrant, so subscribers run while it is held.
        /// </summary>
        public static void lostDevice(string idDevice)
        {
            lock (devices)
            {
                foreach (IServerDevice device in devices)
                {
                    if (device.IdDevice.Equals(idDevice))
                    {
                        lostDevice(device);
                        break;
                    }
                }
            }
        }
		
		/**
		* @param enumerateCurrentSet if set then the subscribItor is        enumerating all living devices with newDevice
		*/
		public static void  addDeviceSubscriber(DeviceSubscriber subscriber, bool enumerateCurrentSet)
        {
            // Replay and registration share the lock newDevice takes for its add and listener
            // snapshot, so each device reaches the subscriber once: by replay if it was added
            // earlier, by the event if added later.
            lock (devices)
            {
                if (enumerateCurrentSet)
                {
                    // Enumerate all new devices
                    for (int i = 0; i < devices.Count; ++i)
                    {
                        IServerDevice device = getDevice(i);
                        subscriber.newDevice(device);
                    }
                }

                // Register user's new device interest
                deviceMulticaster.addListener(subscriber);
            }
		}

        public static void removeDeviceSubscriber(DeviceSubscriber subscriber)
		{
			// Unregister user's new device interest
            deviceMulticaster.removeListener(subscriber);
		}

        public static IServerDevice getDevice(System.String idDevice)
        {
            // A null id returns null without locking; otherwise the first device whose IdDevice
            // equals it is returned, or null if none does.
            if (idDevice == null) return null;

            lock (devices)
            {
                for (int i = 0; i < devices.Count; ++i)
                {
                    IServerDevice device = getDevice(i);
                    String _IdDevice = device.IdDevice;

                    if (idDevice.Equals(_IdDevice))
                        return device;
                }
            }
            return null;
        }

        public static IServerDevice[] getDevices()
        {
            lock (devices)
            {
                IServerDevice[] temp = devices.ToArray();
                return temp;
            }
        }
		
		
        public static void saveDeviceDatas()
        {
            // The list is copied under the lock and the devices are called outside it, so a call
            // that adds or removes devices does not disturb the loop.
            IServerDevice[] allDevices;
            lock (devices)
            {
                allDevices = devices.ToArray();
            }

            for (int i = 0; i < allDevices.Length; ++i)
            {
                IServerDevice device = allDevices[i];
                device.SaveDeviceData();
            }
        }


        public static void ShutDownDevices()
        {
            // Same copy-then-call pattern as saveDeviceDatas, applied to Terminate.
            IServerDevice[] allDevices;
            lock (devices)
            {
                allDevices = devices.ToArray();
            }

            for (int i = 0; i < allDevices.Length; ++i)
            {
                IServerDevice device = allDevices[i];
                device.Terminate();
            }
        }
    }
}
