using System;
using System.Collections;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// A common core class for all client side devices.
	/// </summary>
	public abstract class ServedDevice : Device
	{
		private IServerDeviceBase serverDevice;
		private string idDevice;
		private string serialNumber;

		/// <summary>
		/// Creates a new device management client object. 
		/// </summary>
		/// <param name="serverDevice"></param>
		protected ServedDevice( IServerDeviceBase serverDevice )
		{
			this.serverDevice = serverDevice;
			// Subscribes to server lock events and rights changes for the whole life of the
			// object; NotifyRemoved undoes only the rights subscription.
			serverDevice.LockStateChanged += new LockStateEventHandler(serverDevice_LockStateChanged);
			serverDevice.InternalLockStateChanged += new InternalLockStateEventHandler(serverDevice_InternalLockStateChanged);
			RightsManagerProxy.Current.AccessControlChanged.Add( new AccessControlEventHandler(RightsManager_AccessControlChanged) );
		}

		#region Connection handling

		/// <summary>
		/// Determine if local device is connected to a server (by proxy object).
		/// </summary>
		/// <returns></returns>
		public override bool IsConnected()
		{
			return false;
		}

		/// <summary>
		/// Disconnect the local device.
		/// </summary>
		public override void Disconnect()
		{
		}

		#endregion

		public override void SetContainedDevice(string idDevice, string serialNumber)
		{
		}

		internal void NotifyRemoved()
		{
			// Unregister for RightsManager changed events.
			RightsManagerProxy.Current.AccessControlChanged.Remove( new AccessControlEventHandler(RightsManager_AccessControlChanged) );
		}

		#region Device ID

		protected bool HasDeviceAcoId( string internalId)
		{
			return serverDevice.HasDeviceAcoId( internalId);
		}

		protected internal override AcoId GetDeviceAcoId( string internalId)
		{
			return serverDevice.GetDeviceAcoId( internalId);
		}

		protected internal override IDetailedLogger GetStandardLogger( string internalId)
		{
			return serverDevice.GetStandardLogger( internalId);
		}

		protected internal override IDetailedLogger GetSecurityLogger( string internalId)
		{
			return serverDevice.GetSecurityLogger( internalId);
		}

		protected IServerDeviceBase ServerDevice
		{
			get {return serverDevice;}
		}

		protected object SyncRoot
		{
			get {return serverDevice.SyncRoot;}
		}
		/// <summary>
		/// Type of device, e.g. Microcal
		/// </summary>
		public override string IdDevice
		{
			get
			{
				// Fetched once from the server and cached; later server-side changes are not seen.
				if( idDevice == null)
				{
					idDevice = serverDevice.IdDevice;
				}
				return idDevice;
			}
		}

		/// <summary>
		/// The device serial number or empty string
		/// </summary>
		public override string SerialNumber
		{
			get
			{
				if( serialNumber==null)
				{
					serialNumber= serverDevice.SerialNumber;
				}
				return serialNumber;
			}
			set
			{
				// The permission check comes first so the server and the cache are left untouched
				// when access is denied.
				DemandChangeAdvancedSettings();

				serverDevice.SerialNumber = value;
				serialNumber = value;
			}
		}

		#endregion

		#region Device Error

		/// <summary>
		/// Enumeration describing why a device file could not be opened
		/// </summary>
		public override DeviceFileReadError DeviceFileReadError
		{
			get	{return serverDevice.DeviceFileReadError;}
		}

		/// <summary>
		/// Permit the creation of a settings file if none was available when the devices was initialized
		/// </summary>
		public override void PermitFileCreation()
		{
			DemandChangeAdvancedSettings();

			serverDevice.PermitFileCreation();
		}
		#endregion

		#region Persistent Device Data handling

		/// <summary>
		/// Save device settings immediately outside the AutoFlush schedule.
		/// </summary>
		public override void SaveSettingsNow()
		{
			DemandChangeAdvancedSettings();

			serverDevice.SaveSettingsNow();
		 }

		/// <summary>
		/// Retrieve an XMLdocument with device data.
		/// </summary>
		/// <returns></returns>
		public override string GetPersistentDataString()
		{
			DemandChangeAdvancedSettings();

			return serverDevice.GetPersistentDataString();
		}

		#endregion

		#region Device Map

		public override TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes(string idDevice, string containedDevice, string serialNumber, bool reload)
		{
			return serverDevice.GetDeviceMapTAMAirThermostatNodes(idDevice, containedDevice, serialNumber, reload);
		}

		public override TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes(string idDevice, string serialNumber, bool reload)
		{
			return serverDevice.GetDeviceMapTAMAirCalorimeterNodes(idDevice, serialNumber, reload);
		}

		#endregion

		#region Device Name

		/// <summary>
		/// The name of the local microcalorimeter. Can also be set.
		/// </summary>
		public override string Name
		{
			get
			{
				return serverDevice.Name;
			}
			set
			{
				// Null and empty names are rejected before the permission check.
				if(value == null)
				{
					throw new ArgumentNullException();
				}
				if(value.Length == 0)
				{
					throw new ArgumentException("Zero length names are not allowed");
				}

				DemandChangeSettings();

				serverDevice.Name = value;
			}
		}

		public override void ClearAssignedName()
		{
			DemandChangeSettings();

			serverDevice.ClearAssignedName();
		}

		/// <summary>
		/// The short name of the local microcalorimeter. Can also be set.
		/// </summary>
		public override string ShortName
		{
			get
			{
				return serverDevice.ShortName;
			}
			set
			{
				DemandChangeSettings();

				serverDevice.ShortName = value;
			}
		}

	
		/// <summary>
		/// Example: name "Cal A" with short name "A1" gives "A1 [Cal A]"; a null or empty short
		/// name gives just the name.
		/// </summary>
		private string BuildFullName( string name, string shortName)
		{
			if( shortName != null && shortName.Length > 0)			
				return shortName + " [" + name + "]";
		
			return name;
		}

		/// <summary>
		/// The full name of the local microcalorimeter (the combination of the identifier and the full name if both exists.
		/// </summary>
		public override string FullName
		{
			get
			{
				return this.BuildFullName( Name, ShortName);
			}
		}

		protected virtual void OnNameChanged(string name, string shortName)
		{
			string fullName = BuildFullName( name, shortName);
			OnNameChanged( name, shortName, fullName);
		}

		#endregion

		#region Device data

		/// <summary>
		/// The public data set of the device.
		/// </summary>
		protected abstract DataSet PublicData { get; }

		public override bool HasPublicValue(string path)
		{
			DemandViewDevice();

			DataSet ds = this.PublicData;

			return ds.exists( path);
		}

		public override Value GetPublicValue(string path)
		{
			DemandViewDevice();

			DataSet ds = this.PublicData;

			return ds.getValue( path);
		}

		public override string GetPublicLocalizedPath(string path)
		{
			DemandViewDevice();

			DataSet ds = this.PublicData;

			return ds.getLocalizedPath( path);
		}

		public override LocalizedPath[] GetPublicValuePaths(IDataSetFilter filter, bool recurse, bool onlyIncludeLocalizedValues)
		{
			DemandViewDevice();

			DataSet ds = this.PublicData;

			return ds.GetValuePaths( filter, recurse, onlyIncludeLocalizedValues);
		}

		protected override AcquiredRemoteLock Lock( string internalId, string description, DeviceInterfaceLockType lockType)
		{
			// Read needs View, ReadWrite needs ChangeSettings; any other lock type goes to the
			// server with no check.
			if( lockType == DeviceInterfaceLockType.Read )
				DemandViewDevice( internalId);
			else if( lockType == DeviceInterfaceLockType.ReadWrite)
				DemandChangeSettings( internalId);
			
			return serverDevice.Lock( internalId, description, lockType);
		}

		protected override bool GetDeviceLockOwner( string internalId, out SessionId lockOwner)
		{
			return serverDevice.GetDeviceLockOwner( internalId, out lockOwner);
		}

		/// <summary>
		/// A collection of the user ids that currently have any of the device locks.
		/// </summary>
		public override UserId[] GetDeviceLockOwners()
		{
			SessionId []sessionIds = serverDevice.GetDeviceLockOwners( null);
			ArrayList l = new ArrayList();
			for(int i = 0; i < sessionIds.Length; i++ )
			{
				AccessToken accessToken =  UserManagerProxy.Current.GetAccessToken( sessionIds[i]);
				// Sessions with no access token are skipped, so the result can be shorter than the
				// session list.
				if( accessToken != null )
				l.Add( accessToken.UserId );
			}
			return (UserId[])l.ToArray(typeof(UserId));
		}

		protected virtual ReaderWriterLockState GetLockState( string internalId)
		{
			return serverDevice.GetLockState( internalId );
		}
		#endregion

		#region Security

		public override void InitSecurity(AcoId deviceCategorySecurityId )
		{
			AcoId parentId = deviceCategorySecurityId;
			// The position is the category value plus the device's index within the first
			// container that holds it.
			int	devicePos = (int)this.Category;

			Device []containers = this.GetContainerDevices();
			if( containers.Length > 0)
			{
				bool devicePosFound = false;
				for( int i = 0; i < containers.Length && !devicePosFound; i++)
				{
					ContainerDevice container = containers[i] as ContainerDevice;
					if( container != null )
					{
						Device []containedDevices = container.getContainedDevices();
						for( int j = 0; j < containedDevices.Length; j++ )
						{
							if( containedDevices[j] == this)
							{
								devicePos += j;
								devicePosFound = true;
								break;
							}
						}
					}
				}
			}

			// Note that after InitSecurity is called only the fully qualified access manager is used,
			// unless GetDeviceAcoId is overridden.
			serverDevice.InitSecurity( parentId, FullName, devicePos, true);
		}

		#endregion

		#region Device Lock/State

		protected virtual void OnInternalLockStateChanged(InternalLockStateEventArgs e)
		{
		}

		/// <summary>
		/// Select the lock state
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		/// <remarks>This will just pass the event through</remarks>
		private void serverDevice_LockStateChanged(object source, LockStateEventArgs e)
		{
			// The server's state is not passed on; handlers read LockState themselves.
			OnLockStateChanged( new DeviceLockStateEventArgs() );
		}

		private void serverDevice_InternalLockStateChanged(object sender, InternalLockStateEventArgs e)
		{
			OnInternalLockStateChanged( e );
		}

		/// <summary>
		/// The current lock state
		/// </summary>
		/// <remarks>This override returns the current lock state of the device</remarks>
		public override DeviceLockState LockState
		{
			get {return serverDevice.LockState;}
		}

		#endregion

		#region Cached Calibration

		private CommonDeviceCache commonDeviceCache;

		public CommonDeviceCache CommonDeviceCache
		{
			get
			{
				if(commonDeviceCache == null)
				{
					commonDeviceCache = new CommonDeviceCache( this);
				}
				return commonDeviceCache;
			}
		}

		#endregion
			
		#region Events

		private void RightsManager_AccessControlChanged(object source, AccessControlEventArgs e)
		{
			// Handled on a pool thread; OnAccessControlChanged can be raised several times if the
			// device and its parts share the changed ACO.
			ThreadPoolEx.QueueUserWorkItem( delegate(object dummy)
			{

				// Some sub-devices change their ACOs, so we need to check the sub-devices as well.
				if( e.AcoId == this.DeviceAcoId)
				{
					OnAccessControlChanged(EventArgs.Empty);
				}
			
				string []innerInternalIds = serverDevice.GetInternalIds();
				foreach( string innerInternalId in innerInternalIds )
				{
					if( serverDevice.GetDeviceAcoId( innerInternalId) == e.AcoId)
					{
						OnAccessControlChanged(EventArgs.Empty);
					}
				}
			});
		}

		#endregion
	}
}
