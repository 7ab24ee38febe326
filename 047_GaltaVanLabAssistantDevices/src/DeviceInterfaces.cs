using System;
using System.Runtime.Remoting;
using System.Xml.Serialization;
using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Com.Client;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Devices
{
	#region Interfaces

	public interface IDeviceInterfaceFactory
	{
		DeviceInterface GetInterface( ServerConnection connection, Device device, ISubIdDeviceInterface subIdDeviceInterface, string interfaceTypeId );

		string GetInterfaceId( Device device, ISubIdDeviceInterface subIdDeviceInterface, string interfaceTypeId );

		string GetInterfaceName( Device device, ISubIdDeviceInterface subIdDeviceInterface );

		/// <summary>
		/// Returns the sub-ids for which an interface of the given type, capabilities and lock can
		/// be made, leaving out the listed interfaces.
		/// </summary>
		SubIdDeviceInterfaceCollection CanCreateInterface( Device device, string interfaceTypeId, DeviceCapabilityId[] capabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock );
	}

	public interface ISignalFitDataProvider
	{
		SignalFitHelper.SignalFit GetSignalFit( int index );
	}

	public interface IDeviceValueCacheManager
	{
		/// <summary>
		/// Gets the value cache for the specified device.
		/// </summary>
		DataSets.IValueCache GetValueCache( Device device );
	}

	public interface IExtractedHistoriesProvider
	{
		ExtractedHistoriesEventHandlerCollection ExtractedHistoriesChanged { get; }

		ExtractedHistory[] GetExtractedHistories();

		ExtractedHistory GetExtractedHistory( string key );
	}

	public interface ContainerDevice
	{
		Device[] getContainedDevices();

		DeviceSetEventHandlerCollection ContainedDeviceSetChanged { get; }
	}

	public interface IServerDeviceBase
	{
		string IdDevice { get; }

		string SerialNumber { get; set; }

		DeviceFileReadError DeviceFileReadError { get; }

		void PermitFileCreation();

		void SaveSettingsNow();

		string GetPersistentDataString();

		TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes( string idDevice, string containedDevice, string serialNumber, bool reload );

		TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes( string idDevice, string serialNumber, bool reload );

		string Name { get; set; }

		void ClearAssignedName();

		string ShortName { get; set; }

		bool HasDeviceAcoId( string internalId );

		AcoId GetDeviceAcoId( string internalId );

		IDetailedLogger GetStandardLogger( string internalId );

		IDetailedLogger GetSecurityLogger( string internalId );

		string[] GetInternalIds();

		void InitSecurity( AcoId deviceCategorySecurityId, string name, int sortOrder, bool showChildren );

		/// <summary>
		/// Takes a lock of the given type on one internal part of the device; the returned object
		/// represents that held lock.
		/// </summary>
		AcquiredRemoteLock Lock( string internalId, string description, DeviceInterfaceLockType lockType );

		bool GetDeviceLockOwner( string internalId, out SessionId lockOwner );

		SessionId[] GetDeviceLockOwners( string internalId );

		/// <summary>
		/// Gets the lock state of this device.
		/// </summary>
		DeviceLockState LockState
		{ get; }


		/// <summary>
		/// State of the reader/writer lock for one internal id, as opposed to LockState for the
		/// whole device.
		/// </summary>
		ReaderWriterLockState GetLockState( string internalId );

		event LockStateEventHandler LockStateChanged;

		event InternalLockStateEventHandler InternalLockStateChanged;

		TrackedMonitor SyncRoot { get; }
	}

	#endregion

	#region Class definitions

	/// <summary>
	/// Used to indicate the device categories.
	/// </summary>
	public enum DeviceCategory
	{
		/// <summary>
		/// A value of 100.
		/// </summary>
		System = 100,
		/// <summary>
		/// A value of 200.
		/// </summary>
		Standard = 200,
		/// <summary>
		/// A value of 300.
		/// </summary>
		Accessory = 300,
		/// <summary>
		/// A value of 400.
		/// </summary>
		Unknown = 400,
		// The device parts name their categories in these ways too: thermostats are system
		// devices, calorimeters standard devices, multimeters accessories.
		Thermostat = System,
		Calorimeter = Standard,
		ChannelDevice = Standard,
		TAMAir = Standard,
		DeviceCategoryRenbenex = Standard,
		multimeter = Accessory,
		DC_HPMultimeter = Accessory
	}
	
	/// <summary>
	/// Used to indicate the device file read errors.
	/// </summary>
	[ Serializable() ]
	public enum DeviceFileReadError
	{
		/// <summary>
		/// No error occured.
		/// </summary>
		None = 0,
		/// <summary>
		/// An attempt to read the device data file failed because the file did not exist.
		/// </summary>
		FileDidNotExist = 1,
		/// <summary>
		/// An attempt to read the device data failed because the file could not be read or parsed correctly.
		/// </summary>
		ParseFailed = 2,
		NONE = None,
		DeviceFileOK = None,
		FILE_NOT_FOUND = FileDidNotExist
	}

	/// <summary>
	/// Ordered by strength: ReadWrite includes Read.
	/// </summary>
	public enum DeviceInterfaceLockType
	{
		None = 0,
		Read = 1,
		ReadWrite = 2,
		// The device parts name the same three wishes in several ways: no lock (any lock state
		// will do), a shared read lock, and the exclusive lock.
		none = None, NoLock = None, DontLock = None, ANY = None, AllowLocked = None, DeviceDefined = None,
		ReadLock = Read, ReadOnly = Read, SharedReadLock = Read, AllowWriteLocked = Read,
		Write = ReadWrite, write = ReadWrite, WRITE_LOCK = ReadWrite, Exclusive = ReadWrite, exclusive = ReadWrite,
		ExclusiveLock = ReadWrite, Locked = ReadWrite, LOCKED = ReadWrite, LockToDevice = ReadWrite, LockForDevice = ReadWrite,
		RequireLock = ReadWrite, DenyLocked = ReadWrite, WhileExperimentRuns = ReadWrite,
		// A lock of the whole device, which the TAM3 thermostat refuses on a device that is locked
		// already, where it allows the other locks.
		Total = 3
	}

	/// <summary>
	/// Partial means that only some internal parts of the device are locked.
	/// </summary>
	public enum DeviceLockState
	{
		NoLock = 0,
		PartialReadLock = 1,
		PartialWriteLock = 2,
		FullReadLock = 3,
		FullWriteLock = 4,
		// The device parts name these states in several ways too: unlocked; read-only for others
		// (the device is read locked); locked by someone, so that no one else may change it.
		None = NoLock, Unlocked = NoLock, open = NoLock,
		ReadOnly = FullReadLock, ReadOnlyForOthers = FullReadLock,
		Exclusive = FullWriteLock, exclusive = FullWriteLock, ReadOnlyForUser = FullWriteLock, LockedByOther = FullWriteLock,
		LockClaimedByOther = FullWriteLock, LockClaimedSelf = FullWriteLock, LockLost = FullWriteLock,
		NotAvailable = FullWriteLock, RequiresFirmwareUpdate = FullWriteLock
	}
	
	/// <summary>
    /// Indicates the calibration state of a device.
	/// </summary>
	[Serializable()]
	public enum CalibrationState
	{
		Yes,
		Partially,
		No,
		NotApplicable,
		// The device parts name the calibration states in these ways too.
		Calibrated = Yes, Valid = Yes, Known = Yes,
		Partial = Partially, PartiallyCalibrated = Partially, PartlyCalibrated = Partially, SemiCalibrated = Partially,
		NotCalibrated = No, NoCalibration = No, Invalid = No, None = No,
		noCalibrationNeeded = NotApplicable, IdealInstrument = NotApplicable
	}

	#endregion

	#region Delegates

	public delegate void DeviceEventHandler( object source, DeviceEventArgs e );

	public delegate void DeviceNameEventHandler( object source, DeviceNameEventArgs e );

	public delegate void DeviceSetEventHandler( object source, DeviceSetEventArgs e );

	public delegate void ExtractedHistoriesEventHandler( object source, ExtractedHistoriesEventArgs e );

	public delegate void DeviceLockStateEventHandler( object source, DeviceLockStateEventArgs e );

	public delegate void InternalLockStateEventHandler( object sender, InternalLockStateEventArgs e );

	#endregion
}

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Common
{
	public interface ISignalConditionsProvider
	{
		SignalConditionsSettings GetSignalConditionsSettings( SignalConditionsLevel level );
	}

	/// <summary>
	/// Possible signal conditions settings levels.
	/// </summary>
	public enum SignalConditionsLevel
	{
		Undefined,
		/// <summary>
		/// Very loose.
		/// </summary>
		Loose,
		/// <summary>
		/// Reasonablely tight.
		/// </summary>
		Medium,
		/// <summary>
		/// Quite tight.
		/// </summary>
		Tight,
		/// <summary>
		/// Advanced.
		/// </summary>
		Advanced,
		// The calorimeters' controls name the levels in these ways too: no stability indicated;
		// the three levels of signal (or boundary) conditions; the level a status view indicates.
		None = Undefined, Off = Undefined,
		LooseSignalConditions = Loose, LooseBoundaryCondition = Loose,
		MediumSignalConditions = Medium, Good = Medium, Monthly = Medium,
		TightSignalConditions = Tight, TightBoundaryCondition = Tight
	}
}
