/*
 * Keeps the process-wide list of devices and raises DeviceAdded and DeviceRemoved as that list
 * changes, with every read and write running under SyncRoot. A PendingDevice placeholder can stand
 * in for a device until AddDevice receives the real device together with the pending handle, and
 * then swaps the placeholder out. GetDeviceManager returns either the local singleton or a remote
 * instance fetched through ServiceProvider. Whenever the rights manager is connected, each
 * device's security root is set from the container id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Keeps track of the available devices
	/// </summary>
	public sealed class DeviceManager : MarshalByRefObject
	{
		public const string ServiceName = "DeviceManager";
		private static readonly string DeviceRightsCategory = LabAssistantResources.GetDefaultString("deviceRights");
		/// <summary>
		/// Single local instance; the constructor is private, so Local and GetDeviceManager are the
		/// only ways to reach it.
		/// </summary>
		private static DeviceManager local = new DeviceManager();
		private DeviceManager()
		{		
		}
		
		class DeviceSponsor : ISponsor
		{
			public TimeSpan Renewal(ILease lease)
			{
				return LifetimeServices.RenewOnCallTime;
			}
		}

		private DeviceSponsor deviceSponsor = new DeviceSponsor();

		/// <summary>
		/// Returning null gives the remoting lease no expiry, so remote clients can reach the
		/// manager for the life of the process.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		private AcoId deviceContainerSecurityId;

		/// <summary>
		/// The id is stored before the lock is taken, so devices added later also receive it in
		/// AddDevice. A device whose proxy disconnects during the call is skipped and the loop
		/// carries on.
		/// </summary>
		public void InitSecurity(AcoId deviceContainerSecurityId)
		{                        
			this.deviceContainerSecurityId = deviceContainerSecurityId;
			using (TrackedMonitorLock tmLock = this.SyncRoot.Lock())
			{
				for (int i = 0; i < devices.Length; i++)
				{                 
					if(RightsManagerProxy.Current.IsConnected)
					{
						try
						{
							devices[i].InitSecurity(deviceContainerSecurityId);
						}
						catch(ProxyDisconnectedException)
						{
						}
					}
				}
			}
		}

		private TrackedMonitor syncRoot = new TrackedMonitor();

		public TrackedMonitor SyncRoot
		{
			get { return this.syncRoot; }
		}

		public AcoId DeviceContainerSecurityId
		{
			get{ return deviceContainerSecurityId; }
		}

		public static DeviceManager Local
		{
			get{ return local; }
		}

		private Device[] devices = new Device[0];
		private System.Collections.ArrayList pendingDevices = new System.Collections.ArrayList();

		/// <summary>
		/// Returns a new array filled under the lock, so callers can iterate over it while devices
		/// are being added or removed.
		/// </summary>
		public Device[] GetDevices()
		{
			using (TrackedMonitorLock tmLock = this.SyncRoot.Lock())
			{
				List<Device> devList = new List<Device>();
				for (int i =0 ; i < devices.Length; i++)
				{
                    devList.Add(devices[i]);
                }
                return devList.ToArray();
			}

        }

        /// <summary>
        /// A real device wins over a placeholder with the same id. With [pending A, real A] the
        /// loop returns the real one; with only [pending A] it returns that pending entry after the
        /// loop; with no match it returns null.
        /// </summary>
        public Device GetDeviceWithId(string idDevice)
        {
            using (TrackedMonitorLock tmLock = this.SyncRoot.Lock())
            {
                Device ptrDevice = null;
                for (int i = 0; i < devices.Length; i++)
                {
                    if (string.Equals(idDevice, devices[i].IdDevice))
                    {                        
                        ptrDevice = devices[i];
                        if (!(ptrDevice is PendingDevice))
                        {                            
                            return ptrDevice;
                        }
                    }
                }
                return ptrDevice;
            }
        }

        /// <summary>
        /// Gives the same preference as the one-argument overload, but both the id and the serial
        /// number must match. A null serialNumber never matches, so it yields null.
        /// </summary>
        public Device GetDeviceWithId(string idDevice, string serialNumber)
        {
            using (TrackedMonitorLock tmLock = this.SyncRoot.Lock())
            {
                Device ptrDevice = null;
                for (int i = 0; i < devices.Length; i++)
                {
                    if (string.Equals(idDevice, devices[i].IdDevice) && 
                        serialNumber != null && 
                        string.Equals(serialNumber, devices[i].SerialNumber))
                    {
                        ptrDevice = devices[i];
                        if (!(ptrDevice is PendingDevice))
                        {
                            return ptrDevice;
                        }
                    }
                }
                return ptrDevice; 
            }
        }


		public IPendingDeviceHandle AddPendingDevice(string idDevice, string serialNumber)
		{
			PendingDevice device = new PendingDevice(idDevice, serialNumber);
            this.AddDevice(device);
            return device;            
		}

		public void RemovePendingDevice(IPendingDeviceHandle hPendingDevice)
		{
            PendingDevice p= (PendingDevice) hPendingDevice;
            this.RemoveDevice(p);
		}

		public void AddDevice(Device device)
		{
			this.AddDevice(device, null);
		}

		/// <summary>
		/// The order matters here: the placeholder is linked to the real device before the add, and
		/// DeviceAdded fires while the placeholder is still listed. Only after that is the
		/// placeholder removed, which raises DeviceRemoved for it.
		/// </summary>
		public void AddDevice(Device device, IPendingDeviceHandle deviceHandle)
		{
			using(TrackedMonitorLock tmLock = this.SyncRoot.Lock())
			{
                // A transparent proxy is rejected before anything is changed, so only local
                // objects are ever listed.
                if (RemotingServices.IsTransparentProxy(device))
                {
                    throw new ArgumentException("Cannot add a remote device to DeviceManager", "device");
                }

				ServerSponsoredMbrObject.AddSponsorTo(device);
				
                string idOfDevice = device.IdDevice;

				if (deviceHandle != null)
				{
                    ((PendingDevice) deviceHandle).SetActualDevice(device);
				}
                devices = ArrayUtilities.Add(devices, device);
				// Adding the Device generates an event.
				deviceAdded.Invoke(this, new DeviceEventArgs(device));

				if (deviceHandle != null)
				{
					RemoveDevice((PendingDevice)deviceHandle);
				}

				// Set the device security root
				if(RightsManagerProxy.Current.IsConnected)
				{
					// A disconnect of the rights proxy is swallowed here, so the device stays
					// listed without its security root.
					try
					{
						device.InitSecurity(deviceContainerSecurityId);						
					}
					catch(ProxyDisconnectedException)
					{
					}
				}
			}
		}

		/// <summary>
		/// Also used for placeholders. The event goes out after the array no longer holds the
		/// device, and the sponsor is dropped last.
		/// </summary>
		public void RemoveDevice(Device device)
		{
			using(TrackedMonitorLock tmLock = SyncRoot.Lock())
			{			
				devices = ArrayUtilities.Remove(devices, device);

				// Removing the Device generates an event.
				deviceRemoved.Invoke(this, new DeviceEventArgs(device));
			
				// Call an event to let the ActiveDevicesWindow know it should remove the 
				// device 
				if(device is ServedDevice)
				{
					((ServedDevice)device).NotifyRemoved();	
				}

				// Unsponsor the device object so that it can be garbage collected.
				ServerSponsoredMbrObject.RemoveSponsorFrom(device);
			}
		}

		/// <summary>
		/// Removes every device with this id, pending ones included. The foreach reads the array
		/// reference once, so RemoveDevice reassigning devices does not disturb the loop.
		/// </summary>
		public void RemoveDevice(string idDevice)
		{
			TrackedMonitorLock tmLock = this.SyncRoot.Lock();
			try
			{
				foreach(Device device in devices)
				{
					if (device.IdDevice.Equals(idDevice))
					{
						this.RemoveDevice(device);
					}
				}							
			}
			finally
			{
				tmLock.Dispose();
			}
		}

		public void DisconnectDevice(string idDevice)
		{
			TrackedMonitorLock tmLock = this.SyncRoot.Lock();
			try
			{
				foreach(Device device in devices)
				{
					if (device.IdDevice.Equals(idDevice))
					{
						device.Disconnect();
					}
				}							
			}
			finally
			{
				tmLock.Dispose();
			}

		}

		/// <summary>
		/// Builds a placeholder already linked to the device, but does not add it to the list.
		/// </summary>
		public PendingDevice CreatePendingDevice(Device device)
		{
			string idDevice = device.IdDevice;
			string serialNumber = device.SerialNumber;

			PendingDevice pendingDevice = new PendingDevice(idDevice, serialNumber);			
			pendingDevice.SetActualDevice(device);

			return pendingDevice;
		}

		public DateTime HackGetSpeedUpStartTime()
		{
			return SmoothedTime.SpeedUpStartTime;
		}

		static bool hasHackSynchronizedSpeedUpStartTime;

		/// <summary>
		/// Runs once per process. The static flag is set only after a successful copy, so a failing
		/// remote call is swallowed and tried again on the next GetDeviceManager.
		/// </summary>
		private static void HackSynchronizeSpeedUpStartTime(DeviceManager deviceManager)
		{
			try
			{
				if( hasHackSynchronizedSpeedUpStartTime  )
				{
					return;
				}
				DateTime deviceManagerTime = deviceManager.HackGetSpeedUpStartTime();
				SmoothedTime.SpeedUpStartTime = deviceManagerTime;
				hasHackSynchronizedSpeedUpStartTime = true;
			}
			catch(Exception)
			{
			}
		}
		
		/// <summary>
		/// A null argument throws, and the local connection returns the singleton without syncing.
		/// Any other connection looks up ServiceName from its ServiceProvider and then copies that
		/// server's speed-up start time into SmoothedTime.
		/// </summary>
		public static DeviceManager GetDeviceManager(ServerConnectionInfo serverConnectionInfo)
		{
            if (serverConnectionInfo == null)
            {
                throw new ArgumentNullException("serverConnectionInfo");
            }

			if (serverConnectionInfo.Equals(ServerConnectionInfo.Local))
			{
				return Local;
			}
			ServiceProvider serviceProvider = 
				ServiceProvider.GetServiceProvider(serverConnectionInfo);
			DeviceManager deviceManager = 
				(DeviceManager)serviceProvider.GetService(DeviceManager.ServiceName);

			HackSynchronizeSpeedUpStartTime(deviceManager);
			return deviceManager;
		}

		private DeviceEventDispatcher deviceAdded = new DeviceEventDispatcher();
		public DeviceEventHandlerCollection DeviceAdded
		{
			get{ return deviceAdded.Collection; }
		}

		private DeviceEventDispatcher deviceRemoved = new DeviceEventDispatcher();
		public DeviceEventHandlerCollection DeviceRemoved
		{
			get{ return deviceRemoved.Collection; }
		}
	}
}
