/*
 * Keeps, for each container device, a list of entries that name the devices it holds by id,
 * optionally per slot, and binds each entry to the living device with that id as devices appear
 * and disappear. Callers declare entries with setContainedDevice and drop them with
 * removeContainedDevice or a null id. The nested Subscriber, registered by start with
 * ServerDeviceManager, gets newDevice and lostDevice and binds or unbinds entries, telling the
 * device through IDeviceContainee and the container through IContainerServerDevice. All state sits
 * in static hashtables guarded by SyncRoot, and stop ends the subscription.
 */
using System;
using System.Collections;
using System.Diagnostics;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Server.Device
{
    public class ContainerManager
	{
        /// <summary>
        /// Receives device arrivals and losses from ServerDeviceManager once start has subscribed
        /// it; both handlers hold SyncRoot for their whole body.
        /// </summary>
        class Subscriber : ServerDeviceManager.DeviceSubscriber
		{
			private readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ContainerManager.Subscriber));
			
			#region	Events
            public void newDevice(IServerDevice device)
			{
                dbgLogger.Info("ContainerManager.newDevice( " + device.GetType().ToString() + " )");

                using (TrackedMonitorLock lockObj = SyncRoot.Lock())
				{
                    String idDevice = device.IdDevice;
					
					ServerDevice deviceHasIdDevice = (ServerDevice) ContainerManager.deviceById[idDevice];
					// An id already in deviceById ends the call: the first device registered for
					// an id keeps it, and a different device with that id is only reported on the
					// console and is not bound here.
					if (deviceHasIdDevice != null)
					{
                        if (deviceHasIdDevice != device)
						{
							Console.WriteLine("Two devices share ids");
						}
						return ;
					}
										
					ContainerManager.deviceById[idDevice] = device;
					
					System.Collections.IEnumerator enumerator;
					// Every container's entries are scanned, and an entry is bound only if its id
					// matches and it has no device yet, so several containers or slots can bind
					// the same device; for example containers A and B both listing id "x" each get
					// ContainedDeviceFound when "x" arrives, and the device gets AddContainer(A)
					// and AddContainer(B).
					for (enumerator = ContainerManager.containers.Keys.GetEnumerator(); enumerator.MoveNext(); )
					{
						
						ServerDevice container = (ServerDevice) enumerator.Current;
						ArrayList connectedDevices = (ArrayList) ContainerManager.containers[container];
						
						for (int i = 0; i < connectedDevices.Count; i++)
						{
							InfoContainedDevice deviceInfo = (InfoContainedDevice) connectedDevices[i];
							if (idDevice.Equals(deviceInfo.idDevice) && (deviceInfo.device == null))
							{
								deviceInfo.device = device;
							    IDeviceContainee deviceContainee = device as IDeviceContainee;
                                if (deviceContainee != null) deviceContainee.AddContainer(container);
								
								IContainerServerDevice containerDevice = container as IContainerServerDevice;
								if (containerDevice != null)
								    containerDevice.ContainedDeviceFound(device);
							}
						}
					}
				}
			}
		  
			public void lostDevice(IServerDevice device)
			{
                using (TrackedMonitorLock lockObj = SyncRoot.Lock())
				{
                    String idDevice = device.IdDevice;
					
					// Frees the id so a later device with the same id can register through
					// newDevice.
					ContainerManager.deviceById.Remove(idDevice);
					
					// Changes to the containers table are gathered in these lists and applied
					// after the foreach, because a Hashtable cannot be altered while its keys are
					// being enumerated.
					ArrayList removeContainers = null;
					ArrayList notifyContainers = null;
					
					foreach (ServerDevice container in ContainerManager.containers.Keys)
					{
						ArrayList connectedDevices = (ArrayList) ContainerManager.containers[container];
						
						bool removed = false;
						// The search runs backwards so that every entry bound to the device is
						// removed.
						for (int i = connectedDevices.Count; (--i) >= 0; )
						{
							InfoContainedDevice deviceInfo = (InfoContainedDevice) connectedDevices[i];
							if (deviceInfo.device == device)
							{
								connectedDevices.RemoveAt(i);
								removed = true;
							}
                        }
                        // A container left with no entries is queued for removal, while one that
                        // lost entries but keeps others is only queued for notification; matching
                        // entries are deleted rather than reset to unbound, so the same id coming
                        // back does not rebind them.
                        if (connectedDevices.Count == 0)
                        {
                            if (removeContainers == null) removeContainers = new ArrayList();
                            removeContainers.Add(container);
                        }
                        else if (removed)
                        {
                            if (notifyContainers == null) notifyContainers = new ArrayList();
                            notifyContainers.Add(container);
                        }
					}

                    if (notifyContainers != null)
                    {
                        for (int j = 0; j < notifyContainers.Count; j++)
                        {
                                IContainerServerDevice containerDevice = notifyContainers[j] as IContainerServerDevice;
                                if (containerDevice != null)
                                    containerDevice.ContainedDeviceLost(device);
                        }
                    }

                    // Containers taken out of the table are told of the loss as well, after their
                    // removal.
                    if (removeContainers != null)
                    {
                        for (int j = 0; j < removeContainers.Count; j++)
                        {
                                ServerDevice container = (ServerDevice)removeContainers[j];
                                ContainerManager.containers.Remove(container);

                                IContainerServerDevice containerDevice = container as IContainerServerDevice;
                                if (containerDevice != null)
                                    containerDevice.ContainedDeviceLost(device);
                        }
                    }					
				}
			}
			#endregion
		}
        /// <summary>
        /// The monitor comes from DeviceManager.Local, so locking either one locks the same
        /// monitor.
        /// </summary>
        public static TrackedMonitor SyncRoot
		{
			get
			{
				return syncRoot;
			}
			
		}
		
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ContainerManager));
		
		private static TrackedMonitor syncRoot = DeviceManager.Local.SyncRoot;
        private static ServerDeviceManager.DeviceSubscriber deviceSubscriber = new Subscriber();
        /// <summary>
        /// Set by start and cleared by stop, both under SyncRoot, so stop removes the subscriber
        /// only when start has added it.
        /// </summary>
        private static bool isDeviceSubscribing = false;
		
		/// <summary>
		/// Holds the first device registered per id; Subscriber.newDevice uses it to ignore
		/// repeated arrivals of an id.
		/// </summary>
		private static System.Collections.Hashtable deviceById = new System.Collections.Hashtable();
		// device(String) -> device
        
		/*
		* Map of hasharrays.
		*/
		private static System.Collections.Hashtable containers = new System.Collections.Hashtable();
        // containers(device) -> Vector(InfoContainedDevice)


        private class InfoContainedDevice
		{
            /// <summary>
            /// One entry of a container: slot may be null, idDevice names the wanted device and is
            /// never null, and device stays null until a living device with that id is bound.
            /// </summary>
            internal string slot;
			internal string idDevice;
            internal IServerDevice device;
		}
		
		
		/**
		* Must be called before any other method. Will clear all data and start track the living devices.
		*/
        public static void start()
        {
            ContainerManager.dbgLogger.Debug("ContainerManaged.start begin");
            using (TrackedMonitorLock lockObj = SyncRoot.Lock())
            {
                ContainerManager.dbgLogger.Debug("ContainerManaged.start calling stop");
                // Running stop first under the same lock means repeated start calls leave a single
                // subscription; passing true makes the device manager feed every already living
                // device through Subscriber.newDevice.
                ContainerManager.stop();
                isDeviceSubscribing = true;
                ContainerManager.dbgLogger.Debug("ContainerManaged.start addDeviceSubscriber");
                ServerDeviceManager.addDeviceSubscriber(deviceSubscriber, true);
                ContainerManager.dbgLogger.Debug("ContainerManaged.start device subscriber added");
            }
        }
		
		/**
		* Tell ContainerManager that specified device is a container. Later
		* ContainerManager will notify that device with the living
		* device of idContainedDevice.
		*/
		public static void  setContainedDevice(ServerDevice container, System.String idContainedDevice)
		{
			// Uses a null slot, so no earlier entry is replaced and each call adds another entry
			// for the id.
			using (TrackedMonitorLock lockObj = SyncRoot.Lock())
			{
				setContainedDevice(container, idContainedDevice, null);
			}
		}
		
		/**
		* Tell ContainerManager that specified device is a container. Later
		* ContainerManager will notify that device with the living
		* device of idContainedDevice.
		*/
        public static void setContainedDevice(ServerDevice container, System.String idContainedDevice, String slot)
        {
            dbgLogger.Info("setContainedDevice( " + container.GetType().ToString() + ", " + idContainedDevice + ", " + slot + " )");
            InfoContainedDevice property;
            using (TrackedMonitorLock lockObj = SyncRoot.Lock())
            {
                ArrayList connectedDevices = (ArrayList)containers[container];
                // With no entry list yet, a null id does nothing; otherwise an empty list is
                // created for the container.
                if (connectedDevices == null)
                {
                    if (idContainedDevice == null) return;
                    connectedDevices = new ArrayList();
                    containers[container] = connectedDevices;
                }

                // remove old connection in the same slot
                if (slot != null)
                {
                    // Only the first entry found from the end with this slot is considered: if it
                    // already names the same id the call returns unchanged, otherwise it is
                    // dropped and its bound device, if any, gets RemoveContainer.
                    for (int i = connectedDevices.Count; (--i) >= 0; )
                    {
                        InfoContainedDevice infoDevice = (InfoContainedDevice)connectedDevices[i];
                        if (slot.Equals(infoDevice.slot))
                        {
                            // connection already specified?
                            if (String.Equals(idContainedDevice, infoDevice.idDevice)) return;

                            connectedDevices.RemoveAt(i);

                            if (infoDevice.device != null && infoDevice.device is IDeviceContainee)
                                ((IDeviceContainee)infoDevice.device).RemoveContainer(container);
                            break;
                        }
                    }
                }
                if (idContainedDevice != null)
                {

                    property = new InfoContainedDevice();
                    property.idDevice = idContainedDevice;
                    property.slot = slot;
                    connectedDevices.Add(property);
                }
                else
                {
                    if (connectedDevices.Count == 0) containers.Remove(container);
                    return;
                }
            }
            // have the device that is specified yet lived?
            IServerDevice device = ServerDeviceManager.getDevice(idContainedDevice);

            using (TrackedMonitorLock lockObj = SyncRoot.Lock())
            {
                if (property.device == null && device != null)
                {
                    property.device = device;
                    IDeviceContainee deviceContainee = device as IDeviceContainee;
                    if (deviceContainee != null) deviceContainee.AddContainer(container);
                }
            }
        }
		
		/// <summary>
		/// Removes every entry of the container naming idDevice, in any slot, calls RemoveContainer
		/// on a bound device, and drops the container once no entries remain; an unknown container
		/// is ignored and idDevice must not be null.
		/// </summary>
		public static void  removeContainedDevice(ServerDevice container, System.String idDevice)
		{
            using (TrackedMonitorLock lockObj = SyncRoot.Lock())
            {

                ArrayList connectedDevices = (ArrayList)containers[container];
                if (connectedDevices == null) return;

                for (int i = connectedDevices.Count; (--i) >= 0; )
                {
                    InfoContainedDevice infoDevice = (InfoContainedDevice)connectedDevices[i];
                    if (idDevice.Equals(infoDevice.idDevice))
                    {
                        connectedDevices.RemoveAt(i);

                        if (infoDevice.device != null && infoDevice.device is IDeviceContainee)
                            ((IDeviceContainee)infoDevice.device).RemoveContainer(container);
                    }
                }
                if (connectedDevices.Count == 0)
                    containers.Remove(container);
            }
		}
		
        /// <summary>
        /// Shared zero-length result, so callers asking about a container with no entries get the
        /// same array instance each time.
        /// </summary>
        private static readonly IServerDevice[] EmptyDeviceList = new IServerDevice[] { };
		/**
		* Returns all living contained devices. Null if the specified device isn't a container.
		*/
        public static IServerDevice[] GetContainedDevices(ServerDevice container)
        {
            using (TrackedMonitorLock lockObj = SyncRoot.Lock())
            {
                ArrayList connectedDevices = (ArrayList)containers[container];
                if (connectedDevices == null) return EmptyDeviceList;

                // Only bound entries are copied: three entries with two bound fill two of three
                // places, and the array is then passed to MemUtilities.realloc with length 2; when
                // all are bound the full array is returned directly.
                IServerDevice[] containedDevices = new ServerDevice[connectedDevices.Count];
                int length = 0;
                for (int i = 0; i < connectedDevices.Count; i++)
                {
                    InfoContainedDevice infoDevice = (InfoContainedDevice)connectedDevices[i];
                    if (infoDevice.device != null) containedDevices[length++] = infoDevice.device;
                }
                if (length < containedDevices.Length)
                    containedDevices = (ServerDevice[])MemUtilities.realloc(containedDevices, length);
                return containedDevices;
            }
        }
		
		
		/**
		* Returns all living contained devices that specifies containee as a contained device.
		*/
        public static ServerDevice[] GetContainerDevices(ServerDevice containee)
        {
            // The break after the first match lists each container once even if several of its
            // slots hold the containee; the finally block releases the lock as the using blocks do
            // elsewhere.
            TrackedMonitorLock lockObj = SyncRoot.Lock();
            try
            {
                ArrayList containerList = new ArrayList();

                foreach (ServerDevice container in containers.Keys)
                {
                    ArrayList connectedDevices = (ArrayList)containers[container];

                    for (int i = 0; i < connectedDevices.Count; i++)
                    {
                        InfoContainedDevice infoDevice = (InfoContainedDevice)connectedDevices[i];
                        if (infoDevice.device == containee)
                        {
                            containerList.Add(container);
                            break;
                        }
                    }
                }

                ServerDevice[] retContainees = (ServerDevice[])containerList.ToArray(typeof(ServerDevice));
                return retContainees;
            }
            finally
            {
                lockObj.Dispose();
            }
        }

        public static void stop()
        {
            using (TrackedMonitorLock lockObj = SyncRoot.Lock())
            {
                // Ends only the subscription; the entries in containers and deviceById are left as
                // they are.
                if (isDeviceSubscribing)
                {
                    ServerDeviceManager.removeDeviceSubscriber(deviceSubscriber);
                    isDeviceSubscribing = false;
                }
            }
        }
	}
}
