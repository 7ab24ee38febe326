using System;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// This class keeps track of the devices available to current device connections.
	/// </summary>
	/// <remarks>
	/// The set of available devices can be accessed both directly, using <see cref="DeviceTracker.GetDevices" />
	/// on the <see cref="DeviceTracker.Current" /> instance but, also indirectly, through the 
	/// <see cref="DeviceRootValue.DeviceIndex" /> on instances that refer to the device by IdDevice.
	/// </remarks>
	public sealed class DeviceTracker
	{
		/// <summary>
		/// There is one of these per connected server. SetDeviceConnections always ends with
		/// UpdateDeviceSet, which fills devices for every connection, empty when the query fails.
		/// </summary>
		private class DeviceConnection 
		{
			internal ServerConnection connection;
			internal DeviceManager deviceManager;
			internal Device[] devices;

			internal DeviceConnection(ServerConnection connection, DeviceManager deviceManager)
			{
				this.deviceManager = deviceManager;
				this.connection = connection;
			}
		}

		private class PreCacher
		{
			private DeviceCache cache;

			internal PreCacher(DeviceCache cache)
			{
				this.cache = cache;
			}

			internal void Run()
			{
				cache.DoPreCache();
			}
		}

		private ServerConnectionTracker serverTracker;

		/// <summary>
		/// Installed as the static DeviceRootValue.DeviceResolver, so values naming a device by
		/// IdDevice are resolved against the cached device list.
		/// </summary>
		private class Resolver : DeviceRootValue.IDeviceResolver
		{
			private readonly DeviceTracker m_owner;

			internal Resolver(DeviceTracker owner)
			{
				m_owner = owner;
			}

			public Device Resolve(string idDevice)
			{
				return m_owner.GetDeviceWithId(idDevice);
			}
		}

		private Resolver m_resolver;


		public event DeviceEventHandler DeviceAdded;
		public event DeviceEventHandler DeviceRemoved;

		public event EventHandler DeviceSetChanged;
		
		/// <summary>
		/// These start empty rather than null, so the loops work before the first server update.
		/// </summary>
		private DeviceConnection[] deviceConnections = new DeviceConnection[0];
		private Device[] devices = new Device[0];
		private Device[] cachedDevices = new Device[0];
		private AcoId[] deviceAcoIds = new AcoId[0];
		/// <summary>
		/// Keys are compared with ReferenceComparer, and each device maps to its DeviceCache.
		/// </summary>
		private IDictionary deviceCaches = new ListDictionary(new ReferenceComparer());

		/// <summary>
		/// Building the singleton sets ServerTracker, which subscribes to server changes and runs
		/// UpdateServerSet at once.
		/// </summary>
		private static DeviceTracker current = new DeviceTracker(ServerConnectionTracker.Current);

		private DeviceTracker(ServerConnectionTracker serverTracker)
		{
			this.ServerTracker = serverTracker;
            Init();
		}

		private DeviceTracker()
		{
			SetDeviceConnections(new DeviceConnection[0]);
            Init();
		}

        private void Init()
        {
            m_resolver = new Resolver(this);
            // The resolver is static and shared, so each construction replaces it.
            DeviceRootValue.DeviceResolver = m_resolver;
        }

		internal bool IsDeviceActive(Device device)
		{
			lock(this)
			{
				for (int i = 0; i < this.devices.Length; i++)
				{
					if (this.devices[i] == device)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Diffs the old and new lists. For example, old {A,B} and new {B,C} raise
		/// DeviceRemoved(A), then DeviceAdded(C), then a single DeviceSetChanged. Removals always
		/// fire before additions.
		/// </summary>
		private void SetCachedDevices(Device[] newDevices)
		{
			Device[] oldDevices = (Device[]) this.cachedDevices.Clone();
			// This starts as a copy of the new list. Entries that were already present are nulled,
			// so what remains are the additions.
			Device[] oldDevicesLeft = (Device[]) newDevices.Clone();

			for (int j = 0; j < newDevices.Length; j++)
			{
				Device newDevice = newDevices[j];
				if (ArrayUtilities.Contains(oldDevices, newDevice, true))
				{
					oldDevicesLeft[j] = null;
				}
			}
			for (int j = 0; j < oldDevices.Length; j++)
			{
				Device oldDevice = oldDevices[j];
				if (ArrayUtilities.Contains(newDevices, oldDevice, true))
				{
					oldDevices[j] = null;
				}
			}

			// Assigned before any event fires, so handlers calling GetDevices see the new set.
			cachedDevices = newDevices;

            bool devicesChanged = false;
			for (int j = 0; j < oldDevices.Length; j++)
			{
				if (oldDevices[j] != null)
				{
					if (DeviceRemoved != null)
						DeviceRemoved(this, new DeviceEventArgs(oldDevices[j]));
					devicesChanged = true;
				}
			}
			for (int j = 0; j < oldDevicesLeft.Length; j++)
			{
				if (oldDevicesLeft[j] != null)
				{
					if (DeviceAdded != null)
						DeviceAdded(this, new DeviceEventArgs(oldDevicesLeft[j]));
					devicesChanged = true;
				}
			}
            if (devicesChanged && DeviceSetChanged != null)
                DeviceSetChanged(this, EventArgs.Empty);
		}

		private void BeginPreCache(DeviceCache deviceCache)
		{
			// Each new cache is pre-cached on its own below-normal-priority thread. Completion
			// comes back through PreCacheFinished, which runs UpdateDeviceSet again.
			Thread t = new ThreadEx(new ThreadStart(new PreCacher(deviceCache).Run)).Thread;
			t.Priority = ThreadPriority.BelowNormal;
			t.Start();
		}

		/// <summary>
		/// Called when the set of devices has possibly changed.
		/// Updates the <see cref="cachedDevices" /> array and fires any necessary events.
		/// </summary>
		private void UpdateDeviceSet()
		{
			ArrayList list = new ArrayList();
			ArrayList connectionDeviceList = new ArrayList();
			for (int i = 0; i < deviceConnections.Length; i++)
			{
				connectionDeviceList.Clear();
				// If a server fails, that connection gets what was collected before the failure.
				// Access-denied and communication errors are dropped silently, and anything else
				// is reported.
				try
				{
					DeviceManager deviceManager = deviceConnections[i].deviceManager;
					Device[] newDevices = deviceManager.GetDevices();
					foreach(Device newDevice in newDevices)
					{
						connectionDeviceList.Add(newDevice);
						list.Add(newDevice);
					}
				}
				catch (UnauthorizedAccessException){}
                catch (Exception ex)
                {
                    if (!ExceptionManager.IsCommunicationException(ex))
                        ExceptionManager.UnexpectedException(ex, true);
                }
				deviceConnections[i].devices = (Device[]) connectionDeviceList.ToArray(typeof(Device));
			}
			devices = (Device[]) list.ToArray(typeof(Device));

			{
				// Caches still in use are moved from the old dictionary into this one. Whatever is
				// left in the old one belongs to devices that are gone.
				IDictionary newDeviceCaches = new ListDictionary(new ReferenceComparer());
                
				foreach (Device newDevice in list)
				{
					DeviceCache deviceCache = (DeviceCache) deviceCaches[newDevice];
					if (deviceCache != null)
					{
						// Remove the deviceCache from the deviceCache list, such that 
						// it is not disposed.
						deviceCaches.Remove(newDevice);
					}
					else
					{
						deviceCache = DeviceCacheManager.GetDeviceCache(newDevice);
						// Only newly created caches are subscribed. Reused caches already carry
						// these handlers.
						deviceCache.PreCacheFinished += deviceCache_PreCacheFinished;
                        deviceCache.CacheInvalidated +=deviceCache_CacheInvalidated;
						
                        BeginPreCache(deviceCache);
                    }
					newDeviceCaches[newDevice] = deviceCache;
				}

				// Leftover caches are unsubscribed before they are forgotten, so late events from
				// them no longer trigger updates.
				foreach (DeviceCache deviceCache in deviceCaches.Values)
				{
                    deviceCache.PreCacheFinished -= deviceCache_PreCacheFinished;
                    deviceCache.CacheInvalidated -= deviceCache_CacheInvalidated;
                    
                    // Tell the DeviceCacheManager to forget the device. This virtually
                    // takes the place of a dispose, except that the deviceCache may still be
                    // referenced somewhere, and it would be expensive to requery the device
                    // for all the device information.
					DeviceCacheManager.DeviceRemoved(deviceCache.Device);
				}

				deviceCaches = newDeviceCaches;

				{
					ArrayList newCachedDevices = new ArrayList();

					// A device appears as itself once pre-cached. Until then it appears as a
					// PendingDevice built from the cached id, serial number and names.
					foreach (DeviceCache tmpDevice in newDeviceCaches.Values)
					{
						if (tmpDevice.IsPreCached)
						{
							newCachedDevices.Add(tmpDevice.Device);
						}
						else
						{
							PendingDevice pendingDevice = new PendingDevice(tmpDevice.IdDevice, 
								tmpDevice.SerialNumber, tmpDevice.Name, tmpDevice.ShortName);
							newCachedDevices.Add(pendingDevice);
						}
					}
					SetCachedDevices((Device[]) newCachedDevices.ToArray(typeof(Device)));
				}
			}
		}

		/// <summary>
		/// Handlers are detached from the old managers before the array is replaced, so no manager
		/// keeps calling back after its server is dropped.
		/// </summary>
		private void SetDeviceConnections(DeviceConnection[] newDeviceConnections)
		{
			for (int i = 0; i < deviceConnections.Length; i++)
			{
				try
				{
					deviceConnections[i].deviceManager.DeviceAdded.Remove(new DeviceEventHandler(DeviceManager_DeviceAdded));
					deviceConnections[i].deviceManager.DeviceRemoved.Remove(new DeviceEventHandler(DeviceManager_DeviceRemoved));
				}
				catch (UnauthorizedAccessException){}
                catch (Exception ex)
				{
                    if (!ExceptionManager.IsCommunicationException(ex))
                        ExceptionManager.UnexpectedException(ex, true);
				}
			}

			deviceConnections = newDeviceConnections;

			for (int i = 0; i < deviceConnections.Length; i++)
			{
				try
				{
					deviceConnections[i].deviceManager.DeviceAdded.AddMainThread(new DeviceEventHandler(DeviceManager_DeviceAdded));
					deviceConnections[i].deviceManager.DeviceRemoved.AddMainThread(new DeviceEventHandler(DeviceManager_DeviceRemoved));
				}
				catch (UnauthorizedAccessException){}
                catch (Exception ex)
                {
                    if (!ExceptionManager.IsCommunicationException(ex))
                        ExceptionManager.UnexpectedException(ex, true);
                }
			}
			UpdateDeviceSet();
		}

		/// <summary>
		/// Called when the set of servers has changed. Updates the <see cref="deviceConnections" />
		/// array.
		/// </summary>
		private void UpdateServerSet()
		{
			ArrayList deviceConnLists = new ArrayList();
			ArrayList connectedServersList = new ArrayList();

			// With no server tracker, for example after Shutdown, the connection list becomes
			// empty. Every cached device is then removed, with DeviceRemoved events.
			if (serverTracker != null)
			{
				ServerConnection[] connectedServers = serverTracker.GetConnectedServers();

				for (int i = 0; i < connectedServers.Length; i++)
				{
					try
					{
						DeviceManager deviceManager = DeviceManager.GetDeviceManager(connectedServers[i].ConnectionInfo);
						deviceConnLists.Add(new DeviceConnection(connectedServers[i], deviceManager));
					}
					catch (UnauthorizedAccessException){}
                    catch (Exception ex)
                    {
                        if (!ExceptionManager.IsCommunicationException(ex))
                            ExceptionManager.UnexpectedException(ex, true);
                    }
				}
			}
			SetDeviceConnections((DeviceConnection[]) deviceConnLists.ToArray(typeof(DeviceConnection)));
		}

		private ServerConnectionTracker ServerTracker
		{
            set
            {
                // The old subscription is dropped before switching. UpdateServerSet runs even when
                // the value is null.
                if (serverTracker != null)
                {
                    serverTracker.ServerConnectionSetChanged -= new EventHandler(ServerTracker_ServerConnectionSetChanged);
                }
                serverTracker = value;
                if (serverTracker != null)
                {
                    serverTracker.ServerConnectionSetChanged += new EventHandler(ServerTracker_ServerConnectionSetChanged);
                }
                UpdateServerSet();
            }
		}

		private void ServerTracker_ServerConnectionSetChanged(object source, EventArgs e)
		{
			UpdateServerSet();
		}

		/// <summary>
		/// Gets the singleton DeviceTracker.
		/// </summary>
		public static DeviceTracker Current
		{
			get
			{
				return current;
			}
		}

		/// <summary>
		/// Returns the set of devices currently available to this device connection.
		/// </summary>
		/// <returns>The cached devices. It should be noted that not all the device root
		/// values may be pre-cached at this stage. If the device has an associated
		/// <see cref="PendingDevice"/> values will only be available soon.</returns>
		/// <remarks>
		/// It's also possible to get a dynamic list of devices by indexing into
		/// the special value <see cref="DeviceRootValue.DeviceIndex" />.
		/// Any value referring to a device by reference needs a device index.
		/// </remarks>
		public Device[] GetDevices()
		{
			// Returns a copy, so callers cannot alter the tracked array.
			return (Device[])cachedDevices.Clone();
		}

		public Device[] GetDevices(ServerConnectionInfo connectionInfo)
		{
			ArrayList tmpDevices = new ArrayList();

			DeviceConnection deviceConnection = null;
			for (int j = 0; j < deviceConnections.Length; j++)
			{
				// An unknown connection yields an empty array.
				if (deviceConnections[j].connection.ConnectionInfo.Equals(connectionInfo))
				{
					deviceConnection = deviceConnections[j];
					break;
				}
			}

			if (deviceConnection != null)
			{
				Device[] connectionDevices = deviceConnection.devices;
				for (int i = 0; i < connectionDevices.Length; i++)
				{
                    Device newDevice = connectionDevices[i];
                    // Devices not yet in the cached list are returned as PendingDevice
                    // placeholders.
                    if (ArrayUtilities.Contains(cachedDevices, newDevice, true))
					{
						tmpDevices.Add(connectionDevices[i]);
					}
					else
					{
						DeviceCache deviceCache = DeviceCacheManager.GetDeviceCache(newDevice);
						tmpDevices.Add(
							new PendingDevice(deviceCache.IdDevice, deviceCache.SerialNumber, 
							deviceCache.Name, deviceCache.ShortName));
					}
				}
			}
			return (Device[]) tmpDevices.ToArray(typeof(Device));
		}

		/// <summary>
		/// Attempts to resolve a device reference by IdDevice.
		/// </summary>
		/// <param name="idDevice">The id of the device to find.</param>
		/// <returns>The device with the specified IdDevice if it exists in the 
		/// list of cached devices, otherwise null is returned.</returns>
		public Device GetDeviceWithId(string idDevice)
		{
			Device[] currDevices = GetDevices();
			for (int i = 0; i < currDevices.Length; i++)
			{
				// This is an exact, case-sensitive match against the cached list, which may
				// include pending devices.
				if (string.Equals(idDevice, currDevices[i].IdDevice))
				{
					return currDevices[i];
				}
			}
			return null;
		}

		private DeviceConnection GetDeviceConnection(Device device)
		{
			for (int i = 0; i < deviceConnections.Length; i++)
			{
				DeviceConnection connection = deviceConnections[i];
				for (int j = 0; j < connection.devices.Length; j++)
				{
					if (connection.devices[j] == device)
					{
						return connection;
					}
				}
			}
			return null;
		}

		public ServerConnection GetConnection(Device device)
		{
			DeviceConnection connection = GetDeviceConnection(device);
			if (connection != null)
				return connection.connection;

			return null;
		}

        /// <summary>
        /// Clears all static references to this DeviceTracker, such that it can be garbage collected.
        /// </summary>
		public static void Shutdown()
		{
			// Detaching the server tracker empties the device set and stops server-change
			// callbacks.
			current.ServerTracker = null;
		}

		private void DeviceManager_DeviceAdded(object source, DeviceEventArgs e)
		{
			UpdateDeviceSet();
		}

		private void DeviceManager_DeviceRemoved(object source, DeviceEventArgs e)
		{
			UpdateDeviceSet();
		}

		private void PreCacher_CacheChanged(object source, DeviceEventArgs e)
		{
			UpdateDeviceSet();
		}

		private void DeviceCacheManager_CacheInvalidated(object source, DeviceCacheEventArgs e)
		{
			for (int i = 0; i < devices.Length; i++)
			{
				if (devices[i] == e.Cache.Device)
				{
					UpdateDeviceSet();
					break;
				}
			}
		}

		private void deviceCache_PreCacheFinished(object sender, EventArgs e)
		{
			UpdateDeviceSet();
		}

        private void deviceCache_CacheInvalidated(object sender, EventArgs e)
		{
            // Dropping the entry makes UpdateDeviceSet treat the device as new. It fetches its
            // cache from DeviceCacheManager again, subscribes and starts another pre-cache.
            DeviceCache invalidatedCache = (DeviceCache)sender;
            invalidatedCache.PreCacheFinished -= deviceCache_PreCacheFinished;
            invalidatedCache.CacheInvalidated -= deviceCache_CacheInvalidated;
            deviceCaches.Remove(invalidatedCache.Device);
			UpdateDeviceSet();	
		}

	}
}
