using System;
using System.Threading;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for Device.
	/// </summary>
	public abstract class Device : ServerSponsoredMbrObject
	{
		#region Device ID

		/// <summary>
		/// Type of device, e.g. Microcal
		/// </summary>
		public abstract string IdDeviceType { get; }

		/// <summary>
		/// The device serial number or empty string
		/// </summary>
		/// <remarks>This ID may be empty on miniature devices</remarks>
		public abstract string IdDevice { get; }

		/// <summary>
		/// The device serial number or empty string
		/// </summary>
		public abstract string SerialNumber {get;set;}

		#endregion

		#region Security

		/// <summary>
		/// A null internalId means the whole device rather than one of its parts.
		/// </summary>
		protected internal abstract AcoId GetDeviceAcoId(string internalId);

		protected internal abstract IDetailedLogger GetStandardLogger(string internalId);

		protected internal abstract IDetailedLogger GetSecurityLogger(string internalId);

		private EventDispatcher accessControlChanged = new EventDispatcher();

		public EventHandlerCollection AccessControlChanged
		{
			get {return accessControlChanged.Collection;}
		}

		/// <summary>
		/// A unique id, typically based on the device's serial number.
		/// </summary>
		public AcoId DeviceAcoId
		{
			// The ACO of the whole device, since a null internal id stands for the device itself.
			get {return GetDeviceAcoId(null);}
		}

		/// <summary>
		/// Obtain an array of ACO Ids representing any sub devices. The array is
		/// empty for devices that have no sub devices.
		/// </summary>
		/// <returns></returns>
		public virtual AcoId[] GetSubDeviceAcoIds()
		{
			return new AcoId[0];
		}

		/// <summary>
		/// Initializes the ACO and automatically adds the device to the device container. Any
		/// existing ACO is removed.
		/// </summary>
		/// <param name="deviceCategorySecurityId"></param>
		public abstract void InitSecurity(AcoId deviceCategorySecurityId);

		#endregion

		#region Direct Server Access

		/// <summary>
		/// Retrieve the server that this device belongs to, or <see cref="ServerConnectionInfo.Local"/> if 
		/// the device is local.
		/// </summary>
		public ServerConnectionInfo Server
		{
			get {return ServerConnectionInfo.Local;}
		}

		#endregion

		#region Device Type Information

		/// <summary>
		/// The device category (Instrument, Door, Temp Controller, ...)
		/// </summary>
		public abstract DeviceCategory Category { get;}

		#endregion

		#region Device Error

		/// <summary>
		/// Enumeration describing why a device file could not be opened
		/// </summary>
		public abstract DeviceFileReadError DeviceFileReadError { get;}

		/// <summary>
		/// Permit the creation of a settings file if none was available when the devices was initialized
		/// </summary>
		public abstract void PermitFileCreation();

		#endregion

		#region Persistent Device Data handling

		/// <summary>
		/// Save device settings immediately.
		/// </summary>
		public abstract void SaveSettingsNow();

		/// <summary>
		/// Retrieve an XML string representing the device settings.
		/// </summary>
		/// <returns></returns>
		public abstract string GetPersistentDataString();

		#endregion

		#region Device Map

		/// <summary>
		/// Retrieve a list of TAM air thermostat nodes for this and all
		/// contained devices.
		/// </summary>
		/// <param name="serialNumber"></param>
		/// <param name="idDevice"></param>
		/// <param name="containedDevice"></param>
		/// <param name="reload"></param>
		/// <returns></returns>
		public abstract TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes(string idDevice, string containedDevice, string serialNumber, bool reload);

		/// <summary>
		/// Retrieve a list of TAM air calorimeters for this and all
		/// </summary>
		/// <param name="reload"></param>
		/// <param name="serialNumber"></param>
		/// <param name="idDevice"></param>
		/// <returns></returns>
		public abstract TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes(string idDevice, string serialNumber, bool reload);

		#endregion

		#region Device Names

		/// <summary>
		/// The name assigned to this device.
		/// </summary>
		/// <remarks>
		/// The name set for this device cannot be empty.
		/// </remarks>
		public abstract string Name {get;set;}

		/// <summary>
		/// Clear the name assigned to this device, making it use the default name.
		/// </summary>
		public abstract void ClearAssignedName();

		private DeviceNameEventDispatcher nameChanged = new DeviceNameEventDispatcher();

		private DeviceLockStateEventDispatcher lockStateChanged = new DeviceLockStateEventDispatcher();
		private DeviceSetEventDispatcher containerDeviceSetChanged = new DeviceSetEventDispatcher();

		/// <summary>
		/// The short name assigned to this device.
		/// </summary>
		public abstract string ShortName {get;set;}

		/// <summary>
		/// The full name of the device (the combination of the identifier and the full name if both exists.
		/// </summary>
		public abstract string FullName {get;}

		/// <summary>
		/// An event that is called whenever the name or the short name of the device changes
		/// standard way.
		/// </summary>
		public DeviceNameEventHandlerCollection NameChanged
		{
			get{return nameChanged.Collection;}
		}

		#endregion

		#region Device Calibration State

		/// <summary>
		/// The current calibration state.
		/// </summary>
		public abstract CalibrationState CalibrationState{get;}

		#endregion

		#region Device Lock State

		/// <summary>
		/// The current lock state
		/// </summary>
		public abstract DeviceLockState LockState{get;}

		/// <summary>
		/// Retrieve the session holding the lock of the device, or of the part given by the internal id.
		/// </summary>
		protected abstract bool GetDeviceLockOwner(string internalId, out SessionId lockOwner);

		/// <summary>
		/// A collection of the user ids that currently have any of the device locks.
		/// </summary>
		public abstract UserId[] GetDeviceLockOwners();

		#endregion

		#region Device Data

		public abstract bool HasPublicValue(string path);

		public abstract Value GetPublicValue(string path);

		public abstract string GetPublicLocalizedPath(string path);

		public abstract LocalizedPath[] GetPublicValuePaths(IDataSetFilter filter, bool recurse, bool onlyIncludeLocalizedValues);

		#endregion

		#region Hierarchy

		/// <summary>
		/// A collection of all the sub-devices that are connected to this device. The parentage does not have
		/// to be strict, i.e. the devices do not have to have a hierarchy of their own.
		/// </summary>
		public abstract Device[] GetContainerDevices();

		public virtual void SetContainedDevice(string idDevice, string serialNumber)
		{
		}

		/// <summary>
		/// Counts as calibrated if either calibration timestamp or temperature is defined.
		/// </summary>
		protected bool IsCalibrated( DataSet dataset)
		{
			if( dataset.isDefined("timeLastCalibration"))
			{
				return true;
			}

			if( dataset.isDefined("temperatureLastCalibration"))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Also counts a pseudo calibration: the key variable holds a valid float that differs from
		/// its default. Example: default 1.0 and stored 1.2 give true; stored 1.0, a missing value
		/// or an invalid value give false.
		/// </summary>
		protected bool IsCalibrated( DataSet dataset, string keyVariable, double defaultValue)
		{
			if( IsCalibrated( dataset))
			{
				return true;
			}

			// Handle pseudo calibration
			FloatValue keyValue = dataset.getValueWeak( keyVariable) as FloatValue;
			if( keyValue == null)
				return false;

			DoubleEx keyDoubleEx = keyValue.Get();
			if( ! keyDoubleEx.Valid)
				return false;

			// An exact floating comparison; any stored value that differs at all from the default
			// counts.
			if( keyDoubleEx.Value != defaultValue)
				return true;

			return false;
		}

		/// <summary>
		/// Retrieve a serializable value, representing device information for use in tree controls etc.
		/// </summary>
		/// <returns></returns>
		public virtual SerializableValue GetDeviceInformation()
		{
			return null;
		}

		/// <summary>
		/// Return a the device info for  this device.
		/// </summary>
		public virtual SubDeviceInfoSummary DeviceInfoSummary
		{
			get
			{
				return new SubDeviceInfoSummary(Name, DeviceAcoId, GetDeviceInformation() );
			}
		}

		/// <summary>
		/// Returns a collection of device info for contained devices.
		/// </summary>
		/// <returns></returns>
		public virtual SubDeviceInfoSummary[] GetSubDeviceInfoSummaries()
		{
			return new SubDeviceInfoSummary[0];
		}

		/// <summary>
		/// Runs on a pool thread. Skipped while the rights manager is disconnected, and a
		/// disconnect during the call is swallowed.
		/// </summary>
		private void ThreadPooledInitSecurity( object whatever)
		{
			if( RightsManagerProxy.Current.IsConnected )
			{
				try
				{
					this.InitSecurity( DeviceManager.Local.DeviceContainerSecurityId);
				}
				catch( ProxyDisconnectedException )
				{
					//consume. Might be called when disconnecting
				}
			}
		}

		public DeviceLockStateEventHandlerCollection LockStateChanged
		{
			get{ return lockStateChanged.Collection;}
		}

		protected virtual void OnLockStateChanged( DeviceLockStateEventArgs e)
		{
			lockStateChanged.Invoke( this, e);
		}

		public DeviceSetEventHandlerCollection ContainerDeviceSetChanged
		{
			get {return containerDeviceSetChanged.Collection;}
		}

		/// <summary>
		/// Re-initializes security before raising the event, so handlers see the ACO for the new
		/// container layout.
		/// </summary>
		protected virtual void OnContainerDeviceSetChanged()
		{
			if( RightsManagerProxy.Current.IsConnected )
			{
				InitSecurity( DeviceManager.Local.DeviceContainerSecurityId);
			}
			containerDeviceSetChanged.Invoke( this, new DeviceSetEventArgs( GetContainerDevices()));
		}
		#endregion

		#region Device Methods/Capabilities

		/// <summary>
		/// Request exclusive ownership to this the device.
		/// </summary>
		/// <exception cref="LockTimedOutException">
		/// Thrown if the timeout elapses before the lock could be acquired.
		/// </exception>
		/// <remarks>
		/// Any static methods can be called without locking the device.
		/// </remarks>
		public virtual AcquiredRemoteLock Lock( string description, DeviceInterfaceLockType lockType)
		{
			return Lock( null, description, lockType);
		}

		/// <summary>
		/// Request a lock on the device, or on the part of it given by the internal id.
		/// </summary>
		protected abstract AcquiredRemoteLock Lock( string internalId, string description, DeviceInterfaceLockType lockType);

		/// <summary>
		/// Sees if the the current user (session) can perform at least one change of the device settings.
		/// </summary>
		/// <param name="internalId"></param>
		/// <returns></returns>
		protected bool CanChangeAdvancedSettings( string internalId)
		{
			// Always allow in internal context.
			if( SessionTracker.CurrentSession == SessionTracker.InternalSessionId)
				return true;

			AcoId aco = GetDeviceAcoId( internalId);
			return RightsManagerProxy.Current.HasPermission( aco, DeviceRights.ChangeAdvancedSettings);
		}

		/// <summary>
		/// Sees if the the current user (session) can perform at least one change of the device settings.
		/// </summary>
		/// <returns></returns>
		public bool CanChangeAdvancedSettings()
		{
			return CanChangeAdvancedSettings( null);
		}

		/// <summary>
		/// Demands that the user (session) has premissions to change the device.
		/// </summary>
		protected void DemandChangeAdvancedSettings( string internalId)
		{
			if( ! CanChangeAdvancedSettings( internalId ))
			{
				string err = "The current user does not have permission to advanced change settings on this device"; 
				GetSecurityLogger( internalId).Error( err);
				throw new UnauthorizedAccessException( err);
			}
		}

		/// <summary>
		/// Demands that the user (session) has premissions to change the device.
		/// </summary>
		protected void DemandChangeAdvancedSettings()
		{
			DemandChangeAdvancedSettings( null);
		}

		/// <summary>
		/// Demands that the user (session) has premissions to view advanced the device.
		/// </summary>
		protected void DemandViewAdvancedSettings( string internalId)
		{
			DemandViewDevice( internalId);
		}

		/// <summary>
		/// Demands that the user (session) has premissions to view advanced the device.
		/// </summary>
		protected void DemandViewAdvancedSettings()
		{
			DemandViewDevice();
		}

		/// <summary>
		/// Sees if the the current user (session) can perform at least one change of the device settings.
		/// </summary>
		/// <param name="internalId"></param>
		/// <returns></returns>
		protected bool CanChangeSettings( string internalId)
		{
			// Always allow in internal context.
			if( SessionTracker.CurrentSession == SessionTracker.InternalSessionId)
				return true;

			AcoId aco = GetDeviceAcoId( internalId);

			// Without View permission no change right is granted, whatever other rights the user
			// holds.
			if( RightsManagerProxy.Current.HasPermission( aco, DeviceRights.View))
			{
				// Do we need to check if device is locked?
				if( GetDeviceLockOwner( internalId, out SessionId lockOwner ) &&
					SessionTracker.CurrentContextId != SecurityContextIds.Experiment )
				{
					SessionId sessionId = SessionTracker.CurrentSession;
					// While the device is locked, the right needed depends on whether the caller
					// owns the lock.
					if( lockOwner == sessionId )
						return RightsManagerProxy.Current.HasPermission( aco, DeviceRights.ChangeSettingsRunningOwnExperiment);
					
					return RightsManagerProxy.Current.HasPermission( aco,DeviceRights.ChangeSettingsRunningAnyExperiment);				
				}
				return RightsManagerProxy.Current.HasPermission( aco, DeviceRights.ChangeSettings);
			}
			return false;
		}

		/// <summary>
		/// Sees if the the current user (session) can perform at least one change of the device settings.
		/// </summary>
		/// <returns></returns>
		public virtual bool CanChangeSettings()
		{
			return CanChangeSettings( null);
		}

		/// <summary>
		/// Demands that the user (session) has premissions to change the device.
		/// </summary>
		protected void DemandChangeSettings( string internalId)
		{
			if( ! CanChangeSettings( internalId ))
			{
				string err = "The current user does not have permission to change settings on this device"; 
				GetSecurityLogger( internalId).Error( err);
				throw new UnauthorizedAccessException( err);
			}
		}

		/// <summary>
		/// Demands that the user (session) has premissions to change the device.
		/// </summary>
		protected void DemandChangeSettings()
		{
			DemandChangeSettings( null);
		}

		/// <summary>
		/// Sees if the the current user (session) can view the device.
		/// </summary>
		/// <param name="internalId"></param>
		/// <returns></returns>
		protected bool CanViewDevice( string internalId)
		{
			// Always allow in embedded context.
			SessionId sessionId = SessionTracker.CurrentSession;
			if( sessionId != SessionId.Empty && sessionId == LabAssistantSettings.EmbeddedSessionId )
				return true;

			AcoId aco = GetDeviceAcoId( internalId);
			return RightsManagerProxy.Current.HasPermission( aco, DeviceRights.View);
		}

		/// <summary>
		/// Sees if the the current user (session) can view the device.
		/// </summary>
		/// <returns></returns>
		public virtual bool CanViewDevice()
		{
			return CanViewDevice( null);
		}

		/// <summary>
		/// Demands that the user (session) can view the device.
		/// </summary>
		protected void DemandViewDevice( string internalId)
		{
			if( ! CanViewDevice( internalId))
			{
				string err = "The current user does not have permission to view this device.";		
				GetSecurityLogger( internalId).Error( err);
				throw new UnauthorizedAccessException( err);
			}
		}

		/// <summary>
		/// Demands that the user (session) can view the device.
		/// </summary>
		protected void DemandViewDevice()
		{
			DemandViewDevice( null);
		}

		#endregion

		#region Event handling

		protected virtual void OnNameChanged(string name, string shortName, string fullName)
		{
			DeviceNameEventArgs e = new DeviceNameEventArgs(name, shortName, fullName);
			nameChanged.Invoke(this, e);

			//Try updating device security, but in worker thread to prevent any deadlocks.
			ThreadPoolEx.QueueUserWorkItem( new WaitCallback( ThreadPooledInitSecurity ));
		}

		protected virtual void OnNameChanged()
		{
			OnNameChanged( this.Name, this.ShortName, FullName);
		}

		protected virtual void OnAccessControlChanged( EventArgs e)
		{
			accessControlChanged.Invoke( this, e);
		}

		#endregion

		#region Connection Handling

		/// <summary>
		/// Flag indicating if the device is connected.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsConnected()
		{
			return false;
		}

		/// <summary>
		/// Disconnect the device.
		/// </summary>
		/// <remarks>
		/// This may be used to release a direct device lock.
		/// </remarks>
		public virtual void Disconnect()
		{
		}

		#endregion
	}

	/// <summary>
	/// Summary description for SubDeviceInfo.
	/// </summary>
	[Serializable]
	public class SubDeviceInfoSummary
	{
		public readonly string Name;
		public readonly string ShortName;
		public readonly AcoId AcoId;
		public readonly CalibrationState CalibrationState;
		public readonly SerializableValue Data;

		/// <summary>
		/// Creates a new sub device info summary.
		/// </summary>
		public SubDeviceInfoSummary( string name, AcoId acoId, SerializableValue data )
		{
			Name = name;
			ShortName = "";
			CalibrationState = CalibrationState.NotApplicable;
			AcoId = acoId;
			Data = data;
		}
	}
}
