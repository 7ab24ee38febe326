using System;
using System.Collections;
using System.Reflection;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Keeps one DeviceCache per device, keyed by reference, and creates caches lazily on first
	/// request.
	/// </summary>
	public class DeviceCacheManager
	{	
		// Maps devices -> DeviceCache's
		static IDictionary deviceCaches = new System.Collections.Specialized.ListDictionary(new ReferenceComparer());

		static Hashtable registeredCacheTypes = new Hashtable();

		static DeviceValueCacheManager deviceValueCacheManager;

		// Static constructor to readily initialize value caches
		static DeviceCacheManager()
		{
			// This runs before the default registrations so that DeviceRootReference has a value
			// cache manager before any cache exists.
			RegisterDeviceRootValueCacheManager();

			// Register some default device caches
			RegisterDeviceCache(typeof(HiddenDevice).ToString(), typeof(DeviceCache));
			RegisterDeviceCache(typeof(PendingDevice).ToString(), typeof(DeviceCache));
		}

		public static void RegisterDeviceRootValueCacheManager()
		{
			if(deviceValueCacheManager==null)
			{
				deviceValueCacheManager = new DeviceValueCacheManager();
				DeviceRootReference.ValueCacheManager = deviceValueCacheManager;
			}
		}

		public static void Stop()
		{
			Device[] devices;

			// The keys are copied first because DeviceRemoved removes entries, and removing during
			// the foreach would break the enumeration.
			lock(typeof(DeviceCacheManager))
			{
				// _Can't_iterate_table_while_changing_it.
				devices = new Device[deviceCaches.Count];
				int i=0;
				foreach(Device device in deviceCaches.Keys)
				{
					devices[i++] = device;
				}

				for (int j=0; j<devices.Length; j++)
				{
					// DeviceRemoved takes no lock of its own; here it runs under the lock taken
					// above.
					DeviceCacheManager.DeviceRemoved(devices[j]);
				}
			}
		}

		/// <summary>Register device cache types. This should only be called by "general"
		/// device add-ons, that is, add-ons that need to be used by all devices (in contrast
		/// to add-ons that only works with one device). Make sure to register the device
		/// type <b>before</b> the first device cache is created.</summary>
		public static void RegisterDeviceCache(string idDeviceType, Type deviceCacheType)
		{
			// Hashtable.Add throws on a duplicate device type id, so each type can be registered
			// only once.
			registeredCacheTypes.Add(idDeviceType, deviceCacheType);
		}

		private static DeviceCache CreateDeviceCache(Device device)
		{
			// Get corresponding cache type
			string idDeviceType = device.IdDeviceType;   // Get full identifier
			// An unregistered type, or one whose constructor fails, falls back to a plain
			// DeviceCache, so a device always gets a cache.
			Type cacheType = (Type)registeredCacheTypes[idDeviceType];
			if (cacheType == null)
			{
				return new DeviceCache(device);
			}
			
			// Instantiate device cache
			try
			{
				// The cache type needs a public constructor taking a Device; otherwise cons is
				// null, Invoke throws, and the fallback below is used.
				ConstructorInfo cons = cacheType.GetConstructor(new Type[] { typeof(Device) });
				object obj = cons.Invoke(new object[] { device });
				return (DeviceCache)obj;
			}
			catch (Exception e)
			{
				GaltaVan.Util.ExceptionManager.UnexpectedException(e, true);

				return new DeviceCache(device);
			}

		}


		/// <summary>
		/// Gets a device cache that corresponds to the specified device. 
		/// </summary>
		///<remarks>
		///<para>
		/// There is only one device cache for each device and the caches are rendevouz points for
		/// clients that are interested in devices. For example, if a part of the program is
		/// interested in properties of a device it can do that by looking up the device cache and
		/// subscribe to the properties of interest.
		///</para>
		/// </remarks>
		public static DeviceCache GetDeviceCache(Device device)
		{
			if (device==null)
				return null;

			// Pending devices get a fresh, unregistered cache on every call, so two callers never
			// share one and nothing is ever removed for them.
			if(device is PendingDevice)
			{
				// We do a creation without caching in this case, because the pending device may
				// change to some other value afterwards.
				return new DeviceCache(device);
			}

			lock(typeof(DeviceCacheManager))
			{
				DeviceCache cache = (DeviceCache)deviceCaches[device];

				if (cache == null)
				{	
					// Creation, registration and start all happen under one lock, so two threads
					// can never start two caches for the same device.
					cache = CreateDeviceCache(device);
					deviceCaches.Add(device, cache);
					// InternalStart inside check to lock.
					cache.InternalStart();
				}
				return cache;
			}
		}

		/// <summary>. 
		/// This method should only be called by the DeviceManager that keeps track of
		/// all active devices.
		/// </summary>
		internal static void DeviceRemoved(Device device)
		{
			// This takes no lock itself; callers other than Stop must hold the DeviceCacheManager
			// lock.
			DeviceCache cache = (DeviceCache)deviceCaches[device];
			if (cache!=null)
			{
				// Prevent further notifications, such as DeviceRediscovered.
				deviceCaches.Remove(device);
				// InternalStop inside check to prevent lock ordering problem.
				cache.InternalStop();
			}
		}

		internal static void RemoveCache(DeviceCache cache)
		{
			lock(typeof(DeviceCacheManager))
			{
				foreach(DictionaryEntry d in deviceCaches)
				{
					// Values and not keys are deviceCaches since
					// that prevents the device from being GC'ed as long
					// as the DeviceCache is around.
					if (d.Value == cache)
					{
						// The loop stops right after Remove, because going on would enumerate a
						// changed dictionary.
						deviceCaches.Remove(d.Key);
						break;
					}
				}
			}
		}

		#region DeviceValueCacheManager class

		private class DeviceValueCacheManager : IDeviceValueCacheManager
		{
			public IValueCache GetValueCache(Device device)
			{
				DeviceCache cache=GetDeviceCache(device);
				if(cache==null)
					return null;
				// A new wrapper is returned on each call, but it shares the single cache for the
				// device; a null device gives null.
				return new DeviceValueCache(device, cache);
			}
		}

		private class DeviceValueCache : GaltaVan.LabAssistant.DataSets.IValueCache
		{
			Device device;
			DeviceCache deviceCache;

			internal DeviceValueCache(Device device, DeviceCache deviceCache)
			{
				this.device = device;
				this.deviceCache = deviceCache;
			}

			#region IValueCache Members

			public bool HasValue(string path)
			{
				return deviceCache.HasPublicValue(path);
			}

			public GaltaVan.DataSets.Value GetValue(string path)
			{
				return deviceCache.GetPublicValue(path);
			}

			#endregion
		}

		#endregion
	}
}
