/*
 * Caches a Device's id, serial number and name strings, each loaded from the device on first read
 * and guarded by a lock on the cache instance. A nested listener subscribes to the device's
 * NameChanged event when the cache is built, and its handler overwrites all three cached names
 * with the event's values. When the owner is reported collected, the listener unsubscribes.
 */
using System;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for CommonDeviceCache.
	/// </summary>
	[Serializable()]
	public class CommonDeviceCache : LoiteringSerializable
	{
		private Device device;
		private string idDevice;
		private string serialNumber;
		private string name;
		private string shortName;
		/// <summary>
		/// A null short name is a valid loaded value, so null alone cannot mean "not yet read";
		/// this flag marks whether a read has happened.
		/// </summary>
		private bool knowShortName = false; // To avoid lazy loading of null-values
		private string fullName;

		// Constructor - called from common device
		public CommonDeviceCache(Device device) : base(device)
		{
			this.device = device;
			// The listener is not kept in a field; its constructor attaches the handler to the
			// device's NameChanged event.
			new DeviceListener(this);
		}


		public static CommonDeviceCache GetCache(Device device)
		{
			return (CommonDeviceCache)CommonDeviceCache.GetLoiteringSerializable(typeof(CommonDeviceCache), device);
		}

		public Device Device
		{
			get
			{
				return device;
			}
		}
		public string IdDevice
		{
			get
			{
				lock(this)
				{
					// A null from the device is not remembered, so each call re-reads it until a
					// non-null value arrives.
					if(idDevice == null) idDevice = Device.IdDevice;
					return idDevice;
				}
			}
		}
		public string SerialNumber
		{
			get
			{
				lock(this)
				{
					if(serialNumber == null) serialNumber = Device.SerialNumber;
					return serialNumber;
				}
			}
		}
		public string Name
		{
			get
			{
				lock(this)
				{
					if(name == null) name = Device.Name;
					return name;
				}
			}
			set
			{
				lock(this)
				{
					device.Name = value;
					// The cache is cleared instead of given the new value, so the next read takes
					// whatever the device now reports.
					name = null;
				}
			}
		}
		public string ShortName
		{
			get
			{
				lock(this)
				{
					if(!knowShortName)
					{
						shortName = device.ShortName;
						knowShortName = true;
					}
					return shortName;
				}
			}
			set
			{
				lock(this)
				{
					device.ShortName = value;
					shortName = null;
					knowShortName = false;
				}
			}
		}
		public string FullName
		{
			get
			{
				lock(this)
				{
					if(fullName == null) fullName = device.FullName;
					return fullName;
				}
			}
		}

		private class DeviceListener : Listener
		{
			internal DeviceListener(CommonDeviceCache owner) : base (owner)
			{
				owner.device.NameChanged.Add(new DeviceNameEventHandler(Device_NameChanged));
			}

			internal void Device_NameChanged(object source, DeviceNameEventArgs e)
			{
				CommonDeviceCache ownerCast = Owner as CommonDeviceCache;
				if(ownerCast != null)
				{
					lock(ownerCast)
					{
						ownerCast.name = e.Name;
						ownerCast.shortName = e.ShortName;
						// The flag is set so that a null short name from the event is kept and not
						// re-read.
						ownerCast.knowShortName = true; // Could be changed several times - don't do lazy loading
						ownerCast.fullName = e.FullName;
					}
				}
			}

			protected override void OnOwnerGCd()
			{
				Device origDevice = (Device)Id;
				// A new delegate can remove the old one because delegates compare equal by target
				// and method, and both point at this listener's handler.
				origDevice.NameChanged.Remove(new DeviceNameEventHandler(Device_NameChanged));
				base.OnOwnerGCd();
			}
		}
	}
}
