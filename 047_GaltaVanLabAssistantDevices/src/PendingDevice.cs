/*
 * Stands in for a device that is still connecting: it holds only an id, a serial number and
 * optional display names, and answers the rest of the Device contract with neutral results such as
 * null, empty arrays, AcoId.Empty, DeviceCategory.Unknown and DeviceLockState.NoLock. Display
 * names carry a connecting label. Once the real device is known, SetActualDevice records it and
 * ActualDevice hands it out through IPendingDeviceHandle.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	public class PendingDevice : Device, IPendingDeviceHandle
	{
		private string name;
		private string shortName;
		private string idDevice;
		private string serialNumber;
		private Device actualDevice;

		/// <summary>
		/// Display names may be null or empty; Name and ShortName turn that into fallback text
		/// rather than failing.
		/// </summary>
		public PendingDevice(string idDevice, string serialNumber, string name, string shortName)
		{
			this.idDevice = idDevice;
			this.serialNumber = serialNumber;
			this.name = name;
			this.shortName = shortName;
		}

		/// <summary>
		/// Leaves both display names null, so Name reads "Connecting..." and ShortName is empty.
		/// </summary>
		public PendingDevice(string idDevice, string serialNumber) : this (idDevice, serialNumber, null, null)
		{
		}
		
		// Empty implementation
		public override void InitSecurity(AcoId deviceCategorySecurityId)
		{

		}
		
		// Empty implementation.
		protected internal override AcoId GetDeviceAcoId(string internalId)
		{
		    return AcoId.Empty;
		}

		// Empty implementation.
		protected internal override GaltaVan.Diagnostics.IDetailedLogger GetStandardLogger(string internalId)
		{
			return null;
		}
		
		// Empty implementation.
		protected internal override GaltaVan.Diagnostics.IDetailedLogger GetSecurityLogger(string internalId)
		{
			return null;
		}

		/// <inheritdoc/>
		protected override bool GetDeviceLockOwner(string internalId, out SessionId lockOwner)
		{
			// No lock owner is known: the out value is SessionId.Empty and the false return
			// signals that.
			lockOwner = SessionId.Empty;
			return false;
		}

		/// <inheritdoc/>
		public override UserId[] GetDeviceLockOwners()
		{
			return new UserId[0];
		}
		
		#region Properties

		public override string IdDeviceType
		{
			// Reports the full class name, so every pending device shares one type id whatever
			// real device it stands for.
			get { return typeof (PendingDevice).ToString(); }
		}

		public override string IdDevice
		{
			get { return idDevice; }
		}

		/// <summary>
		/// The serial number is only known for devices with an own serial number. The serial numbers of unconnected actual devices can therefore be resolved.
		/// </summary>
		public override string SerialNumber
		{
			get { return serialNumber; }
			// Unlike the id, the serial number can be filled in after construction.
			set { serialNumber = value; }
		}

		public override DeviceFileReadError DeviceFileReadError
		{
			get { return DeviceFileReadError.None; }
		}

		// Empty implementation.
		public override void PermitFileCreation()
		{
		}

		// Empty implementation.
		public override void SaveSettingsNow()
		{
		}

		// Empty implmentation.
		public override string GetPersistentDataString()
		{
			return null;
		}

		public override TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes( string idDevice, string containedDevice, string serialNumber, bool reload )
		{
			return null;
		}

		public override TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes( string idDevice, string serialNumber, bool reload )
		{
			return null;
		}
		
		public override DeviceCategory Category
		{
			get { return DeviceCategory.Unknown; }
		}

		public override string Name
		{
			get
			{
				// With name "Pump" this yields "Connecting [Pump]..."; a null or empty name falls
				// through to the plain label.
				if (name != null && name.Length > 0)
					return string.Format ("Connecting [{0}]...", name);
				
				return "Connecting...";
			}
			// Assigned names are discarded, so the shown name only comes from the constructor.
			set { } // Empty implementation.
		}

		public override void ClearAssignedName()
		{
			// Empty implementation
		}

		public override string ShortName
		{
			get
			{
				if (shortName != null && shortName.Length > 0)
					return string.Format ("Connecting [{0}]...", shortName);

				// Unlike Name, a missing short name gives an empty string, not the connecting
				// label.
				return String.Empty;
			}
			set { } // Empty implementation.
		}

		public override string FullName
		{
			// FullName mirrors Name, connecting label included.
			get { return Name; }
		}

		public override CalibrationState CalibrationState
		{
			get { return CalibrationState.NotApplicable; }
		}

		public override SubDeviceInfoSummary DeviceInfoSummary
		{
			get { return null; }
		}

		public override DeviceLockState LockState
		{
			get { return DeviceLockState.NoLock; }
		}

		#endregion
		
		//Empty implementation.
		public override Device[] GetContainerDevices()
		{
			return new Device[0];
		}
		
		// Empty implementation
		protected override AcquiredRemoteLock Lock(string internalId, string description, DeviceInterfaceLockType lockType)
		{
			return null;
		}

		#region Public value support

		// Empty implementation
		public override bool HasPublicValue(string path)
		{
			return false;
		}

		// Empty implementation
		public override Value GetPublicValue(string path)
		{
			return null;
		}

		public override string GetPublicLocalizedPath(string path)
		{
			return null;
		}

		public override LocalizedPath[] GetPublicValuePaths(IDataSetFilter filter, bool recurse, bool onlyIncludeLocalizedValues)
		{
			return new LocalizedPath[0];
		}

		#endregion

		#region IPendingDeviceHandle

		internal void SetActualDevice(Device device)
		{
			// Stays null until called; a later call replaces the earlier device.
			actualDevice = device;
		}

		public Device ActualDevice
		{
			// Returns null while the real device is not yet set.
			get { return actualDevice; }
		}

		#endregion
	}
}
