using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Server.Device
{
	/// <summary>
	/// Server side of one instrument: its persistent data (kept in a device file in the Devices
	/// folder), volatile data and histories, its name, its security objects and loggers, and the
	/// locks that clients take on it or on its internal parts. Each device type derives from it,
	/// builds its own data in InitDataSet and hands a client-side device implementation to
	/// DeviceManager.Local.
	/// </summary>
	public abstract class ServerDevice : IServerDevice
	{
		/// <summary>
		/// The kind of data a file named by <see cref="GetFilename"/> belongs to.
		/// </summary>
		public enum DeviceFileDataType
		{
			Data,
			NonVolatile,
			Calibration
		}

		/// <summary>
		/// Where the file named by <see cref="GetFilename"/> is kept: every kind is the device's own
		/// file in the local Devices folder.
		/// </summary>
		public enum DeviceFileType
		{
			PrivateDevice,
			Local,
			XMLFile
		}

		private const string DeviceFileHeader = "Lab Assistant Server Device";

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ServerDevice));

		private static bool inhibitSave;
		private static int activeSaves;
		private static readonly object saveSyncRoot = new object();

		private readonly string idDeviceType;
		private readonly string idDevice;
		private string serialNumber;

		private TrackedMonitor syncRoot = new TrackedMonitor();

		private DataSet persistentData;
		private DataSet volatileData;
		private DataSet historiesData;
		private DeviceFileReadError deviceFileReadError = DeviceFileReadError.None;
		private bool fileCreationPermitted;
		private string savedContents;
		private string savedFilename;

		private IDetailedLogger standardLogger;
		private IDetailedLogger securityLogger;
		private IDetailedLogger advancedLogger;

		private string[] internalIds = new string[0];
		private readonly Dictionary<string, DeviceLock> internalLocks = new Dictionary<string, DeviceLock>();
		private readonly DeviceLock deviceLock;
		private bool securityInitialized;
		private AcoId parentAcoId;

		/// <summary>
		/// Creates the device. The data sets are made by InitDataSet, which each device calls from
		/// its constructor before InitLoggers.
		/// </summary>
		/// <param name="idDeviceType">The product id, e.g. "TM0x1000".</param>
		/// <param name="idDevice">The id of this device, unique on the server.</param>
		/// <param name="serialNumber">The serial number, or an empty string.</param>
		protected ServerDevice(string idDeviceType, string idDevice, string serialNumber)
		{
			this.idDeviceType = idDeviceType;
			this.idDevice = idDevice;
			this.serialNumber = serialNumber ?? String.Empty;
			deviceLock = new DeviceLock(new LockStateEventHandler(deviceLock_LockStateChanged));
		}

		#region Identity and names

		public string IdDeviceType
		{
			get { return idDeviceType; }
		}

		public string IdDevice
		{
			get { return idDevice; }
		}

		/// <summary>
		/// Kept in the persistent data once they exist, so a serial number set by a client is
		/// saved with the device file.
		/// </summary>
		public string SerialNumber
		{
			get { return serialNumber; }
			set
			{
				serialNumber = value ?? String.Empty;
				if (persistentData != null)
					persistentData.setString("publicData.serialNumber", serialNumber);
			}
		}

		/// <summary>
		/// The name a user assigned, or the generic name of the device on this host.
		/// </summary>
		public string Name
		{
			get
			{
				string name = GetAssigned("privateData.assignedName");
				return name != null ? name : GetGenericName(Dns.GetHostName());
			}
			set
			{
				PersistentData.setString("privateData.assignedName", value);
				ReportNameChanged(Name, ShortName);
			}
		}

		public string ShortName
		{
			get
			{
				string shortName = GetAssigned("privateData.assignedShortName");
				return shortName != null ? shortName : String.Empty;
			}
			set
			{
				PersistentData.setString("privateData.assignedShortName", value);
				ReportNameChanged(Name, ShortName);
			}
		}

		public void ClearAssignedName()
		{
			PersistentData.removeValue("privateData.assignedName");
			ReportNameChanged(Name, ShortName);
		}

		private string GetAssigned(string path)
		{
			if (persistentData == null || !persistentData.HasDefinedString(path))
				return null;
			string text = persistentData.getString(path);
			return text.Length > 0 ? text : null;
		}

		/// <summary>
		/// A short product description, e.g. "TAM4", that names the device file and the generic
		/// name; the product id unless the device says otherwise.
		/// </summary>
		protected virtual string getProductNameShort()
		{
			return idDeviceType;
		}

		/// <summary>
		/// The name of a device no user has named yet.
		/// </summary>
		protected virtual string GetGenericName(string hostName)
		{
			return getProductNameShort() + " " + idDevice + " (" + hostName + ")";
		}

		/// <summary>
		/// The name of the security object of one internal part.
		/// </summary>
		protected virtual string GetSubDeviceName(string internalId)
		{
			return internalId;
		}

		/// <summary>
		/// Tells the client-side device that the name has changed.
		/// </summary>
		protected virtual void ReportNameChanged(string name, string shortName)
		{
		}

		#endregion

		#region Data sets and the device file

		/// <summary>
		/// Settings and calibrations, read from the device file and saved to it.
		/// </summary>
		protected internal DataSet PersistentData
		{
			get { return persistentData; }
		}

		protected internal DataSet VolatileData
		{
			get { return volatileData; }
		}

		protected internal DataSet HistoriesData
		{
			get { return historiesData; }
		}

		/// <summary>
		/// The data shared with the clients through the value server: the histories.
		/// </summary>
		public DataSet getPublicDataSet()
		{
			return historiesData;
		}

		/// <summary>
		/// Makes the data sets and reads the persistent data from the device file. Where there is no
		/// file, the new data is saved only if keepNewData is set or a client permits the file's
		/// creation (<see cref="PermitFileCreation"/>); a file that cannot be read is never
		/// overwritten.
		/// </summary>
		protected void InitDataSet(bool keepNewData)
		{
			string filename = GetFilename(DeviceFileDataType.Data, DeviceFileType.PrivateDevice);
			DataSet data = null;
			if (FF.FileExists(filename))
			{
				try
				{
					data = HeadedValue.readHeadedValue(filename, DeviceFileHeader).HeadedValue.Value;
					fileCreationPermitted = true;
				}
				catch (Exception e)
				{
					dbgLogger.Error("Failed to read the device file " + filename, e);
					deviceFileReadError = DeviceFileReadError.ParseFailed;
				}
			}
			else
			{
				deviceFileReadError = DeviceFileReadError.FileDidNotExist;
				fileCreationPermitted = keepNewData;
			}

			persistentData = data ?? new DataSet();
			volatileData = new DataSet();
			historiesData = new DataSet();

			persistentData.setString("publicData.idDevice", idDevice);
			if (serialNumber.Length > 0 || !persistentData.HasString("publicData.serialNumber"))
				persistentData.setString("publicData.serialNumber", serialNumber);
			else
				serialNumber = persistentData.getString("publicData.serialNumber") ?? String.Empty;
			GetDeviceAcoId(null);
		}

		/// <summary>
		/// The device file, e.g. "...\Router\Devices\TAMAir 4711[A12].dat". Every data kind and
		/// file kind is held in that one file; callers derive the names of their other files
		/// (calibration tables) from it.
		/// </summary>
		protected string GetFilename(DeviceFileDataType dataType, DeviceFileType fileType)
		{
			string folder = RouterSettings.getCommonApplicationDataFolder() + @"\Router\Devices";
			string suffix = serialNumber.Length > 0 ? "[" + serialNumber + "]" : "";
			return folder + "\\" + getProductNameShort() + " " + idDevice + suffix + ".dat";
		}

		public DeviceFileReadError DeviceFileReadError
		{
			get { return deviceFileReadError; }
		}

		public void PermitFileCreation()
		{
			fileCreationPermitted = true;
			SaveSettingsNow();
		}

		/// <summary>
		/// Set while a factory reset replaces the device files, so that no device writes its file.
		/// </summary>
		public static bool InhibitSave
		{
			get { lock (saveSyncRoot) return inhibitSave; }
			set { lock (saveSyncRoot) inhibitSave = value; }
		}

		/// <summary>
		/// Returns when no device is writing its file.
		/// </summary>
		public static void WaitTillNoActiveSaves()
		{
			lock (saveSyncRoot)
			{
				while (activeSaves > 0)
					Monitor.Wait(saveSyncRoot);
			}
		}

		/// <summary>
		/// Called by the saver now and then: writes the device file when the persistent data have
		/// changed since the last save.
		/// </summary>
		public void SaveDeviceData()
		{
			Save(false);
		}

		/// <summary>
		/// Writes the device file now, changed or not.
		/// </summary>
		public void SaveSettingsNow()
		{
			Save(true);
		}

		private void Save(bool always)
		{
			if (persistentData == null || !fileCreationPermitted)
				return;
			lock (saveSyncRoot)
			{
				if (inhibitSave)
					return;
				activeSaves++;
			}
			try
			{
				string filename = GetFilename(DeviceFileDataType.Data, DeviceFileType.PrivateDevice);
				string contents = GetPersistentDataString();
				if (always || contents != savedContents || filename != savedFilename)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(filename));
					HeadedValue.writeHeadedValue(filename, new HeadedValue(persistentData), DeviceFileHeader, false);
					savedContents = contents;
					savedFilename = filename;
					deviceFileReadError = DeviceFileReadError.None;
				}
			}
			catch (Exception e)
			{
				dbgLogger.Error("Failed to save the data of device " + idDevice, e);
			}
			finally
			{
				lock (saveSyncRoot)
				{
					activeSaves--;
					Monitor.PulseAll(saveSyncRoot);
				}
			}
		}

		/// <summary>
		/// The persistent data in the text form of the device file.
		/// </summary>
		public string GetPersistentDataString()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				HeadedValue.WriteHeadedValue(stream, new HeadedValue(persistentData, Guid.Empty), DeviceFileHeader, false, null);
				return System.Text.Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		#endregion

		#region Device map

		public TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes(string idDevice, string containedDevice, string serialNumber, bool reload)
		{
			return DeviceMapTamAir.GetThermostatNodes(idDevice, containedDevice, serialNumber, reload);
		}

		public TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes(string idDevice, string serialNumber, bool reload)
		{
			return DeviceMapTamAir.GetCalorimeterNodes(idDevice, serialNumber, reload);
		}

		#endregion

		#region Security and loggers

		/// <summary>
		/// The internal parts (e.g. channels) that have security objects and locks of their own.
		/// With registerSecurity set, parts new to an initialized device are registered at once.
		/// </summary>
		protected void InitInternalIds(string[] ids, bool registerSecurity)
		{
			lock (internalLocks)
			{
				internalIds = (string[])ids.Clone();
				foreach (string id in ids)
				{
					if (persistentData != null)
						GetDeviceAcoId(id);
					if (!internalLocks.ContainsKey(id))
					{
						string internalId = id;
						internalLocks[id] = new DeviceLock(delegate(object sender, LockStateEventArgs e) {
							OnInternalLockStateChanged(internalId, e.LockState);
						});
					}
				}
			}
			if (registerSecurity && securityInitialized)
				RegisterSubDevices();
		}

		public string[] GetInternalIds()
		{
			lock (internalLocks)
				return (string[])internalIds.Clone();
		}

		public bool HasDeviceAcoId(string internalId)
		{
			if (internalId == null)
				return true;
			return Array.IndexOf(GetInternalIds(), internalId) >= 0;
		}

		/// <summary>
		/// The security object of the device (internalId null) or of one of its parts; made with the
		/// data set or the part and kept in the persistent data, so it stays the same across restarts.
		/// </summary>
		public AcoId GetDeviceAcoId(string internalId)
		{
			string path = internalId == null ? "privateData.deviceAcoId" : "privateData.internalAcoIds." + internalId;
			lock (syncRoot)
			{
				if (persistentData.HasDefinedString(path))
					return new AcoId(persistentData.getString(path));
				AcoId acoId = AcoId.NewId();
				persistentData.setString(path, acoId.ToString());
				return acoId;
			}
		}

		/// <summary>
		/// Registers the device and its internal parts with the rights manager, under the device
		/// category, and makes the loggers name the device's object.
		/// </summary>
		public virtual void InitSecurity(AcoId deviceCategorySecurityId, string name, int sortOrder, bool showChildren)
		{
			parentAcoId = deviceCategorySecurityId;
			if (!RightsManagerProxy.Current.NoSecurity)
			{
				RightsManagerProxy.Current.RegisterObject(new AcoInfo(GetDeviceAcoId(null), deviceCategorySecurityId, name,
					DevicePermissions, StandardAcoTypeIds.Device, sortOrder, showChildren));
			}
			securityInitialized = true;
			RegisterSubDevices();
			InitLoggers();
		}

		private void RegisterSubDevices()
		{
			if (RightsManagerProxy.Current.NoSecurity)
				return;
			string[] ids = GetInternalIds();
			AcoInfo[] infos = new AcoInfo[ids.Length];
			for (int i = 0; i < ids.Length; i++)
				infos[i] = new AcoInfo(GetDeviceAcoId(ids[i]), GetDeviceAcoId(null), GetSubDeviceName(ids[i]),
					DevicePermissions, StandardAcoTypeIds.Device, i, true);
			if (infos.Length > 0)
				RightsManagerProxy.Current.RegisterObjects(infos);
		}

		private static PermissionId[] DevicePermissions
		{
			get
			{
				return new PermissionId[] { DeviceRights.View, DeviceRights.ChangeSettings, DeviceRights.ChangeSettingsRunningOwnExperiment,
					DeviceRights.ChangeSettingsRunningAnyExperiment, DeviceRights.ChangeAdvancedSettings };
			}
		}

		/// <summary>
		/// Makes the device's loggers; InitSecurity calls it again so that they name the device's
		/// security object.
		/// </summary>
		protected virtual void InitLoggers()
		{
			Guid objectId = persistentData != null ? GetDeviceAcoId(null).ToGuid() : Guid.Empty;
			standardLogger = new AuditLogger("$Standard.Device", objectId, ObjectIdType.Device, DeviceAuditCategoryIds.ChangedSetting);
			securityLogger = new AuditLogger("$Security.Device", objectId, ObjectIdType.Device, StandardAuditCategoryIds.Security);
			advancedLogger = new AuditLogger("$Standard.Device.Advanced", objectId, ObjectIdType.Device, DeviceAuditCategoryIds.ChangedAdvancedSetting);
		}

		protected internal IDetailedLogger StandardLogger
		{
			get { return standardLogger; }
		}

		protected internal IDetailedLogger SecurityLogger
		{
			get { return securityLogger; }
		}

		protected internal IDetailedLogger AdvancedLogger
		{
			get { return advancedLogger; }
		}

		public virtual IDetailedLogger GetStandardLogger(string internalId)
		{
			return standardLogger;
		}

		public virtual IDetailedLogger GetSecurityLogger(string internalId)
		{
			return securityLogger;
		}

		/// <summary>
		/// Logs a setting a user changed.
		/// </summary>
		protected internal void ActionSuccess(string message)
		{
			standardLogger.Info(message);
		}

		/// <summary>
		/// Logs a setting that could not be changed.
		/// </summary>
		protected internal void ActionFailure(string message, Exception e)
		{
			standardLogger.Error(message, e);
		}

		protected internal void ActionFailure(string message)
		{
			standardLogger.Error(message);
		}

		protected internal void AdvancedActionSuccess(string message)
		{
			advancedLogger.Info(message);
		}

		protected internal void AdvancedActionSuccess(string message, string detailsText)
		{
			advancedLogger.Info(message, detailsText);
		}

		protected internal void AdvancedActionFailure(string message, Exception e)
		{
			advancedLogger.Error(message, e);
		}

		protected internal void AdvancedActionFailure(string message)
		{
			advancedLogger.Error(message);
		}

		#endregion

		#region Locks

		public TrackedMonitor SyncRoot
		{
			get { return syncRoot; }
		}

		/// <summary>
		/// Makes the device share the monitor of its unit, so that unit and device calls are
		/// serialized on one lock.
		/// </summary>
		protected void SetSyncRoot(TrackedMonitor syncRoot)
		{
			this.syncRoot = syncRoot;
		}

		public event LockStateEventHandler LockStateChanged;

		public event InternalLockStateEventHandler InternalLockStateChanged;

		private DeviceLock GetLock(string internalId)
		{
			if (internalId == null)
				return deviceLock;
			lock (internalLocks)
			{
				DeviceLock internalLock;
				if (!internalLocks.TryGetValue(internalId, out internalLock))
					throw new ArgumentException("Unknown internal id \"" + internalId + "\"", "internalId");
				return internalLock;
			}
		}

		/// <summary>
		/// Locks the device (internalId null) or one of its parts for the calling session; waits
		/// until the lock is free.
		/// </summary>
		public AcquiredRemoteLock Lock(string internalId, string description, DeviceInterfaceLockType lockType)
		{
			return GetLock(internalId).Lock(description, lockType);
		}

		public bool GetDeviceLockOwner(string internalId, out SessionId lockOwner)
		{
			return GetLock(internalId).GetLockOwner(out lockOwner);
		}

		/// <summary>
		/// The sessions holding the device lock and, for internalId null, those holding the locks of
		/// its parts too.
		/// </summary>
		public SessionId[] GetDeviceLockOwners(string internalId)
		{
			List<SessionId> owners = new List<SessionId>(GetLock(internalId).GetLockOwners());
			if (internalId == null)
				foreach (string id in GetInternalIds())
					owners.AddRange(GetLock(id).GetLockOwners());
			return owners.ToArray();
		}

		public ReaderWriterLockState GetLockState(string internalId)
		{
			return GetLock(internalId).LockState;
		}

		/// <summary>
		/// Full when the device itself is locked, partial when only some of its parts are.
		/// </summary>
		public DeviceLockState LockState
		{
			get
			{
				ReaderWriterLockState state = deviceLock.LockState;
				if (state == ReaderWriterLockState.WriteLocked)
					return DeviceLockState.FullWriteLock;
				if (state == ReaderWriterLockState.ReadLocked)
					return DeviceLockState.FullReadLock;
				DeviceLockState result = DeviceLockState.NoLock;
				foreach (string id in GetInternalIds())
				{
					ReaderWriterLockState internalState = GetLock(id).LockState;
					if (internalState == ReaderWriterLockState.WriteLocked)
						return DeviceLockState.PartialWriteLock;
					if (internalState == ReaderWriterLockState.ReadLocked)
						result = DeviceLockState.PartialReadLock;
				}
				return result;
			}
		}

		private void deviceLock_LockStateChanged(object sender, LockStateEventArgs e)
		{
			LockStateEventHandler handler = LockStateChanged;
			if (handler != null)
				handler(this, e);
		}

		private void OnInternalLockStateChanged(string internalId, ReaderWriterLockState state)
		{
			InternalLockStateEventHandler handler = InternalLockStateChanged;
			if (handler != null)
				handler(this, new InternalLockStateEventArgs(state, internalId));
			LockStateEventHandler lockHandler = LockStateChanged;
			if (lockHandler != null)
				lockHandler(this, new LockStateEventArgs(state));
		}

		#endregion

		/// <summary>
		/// Stops the device's work when the server shuts down.
		/// </summary>
		public virtual void Terminate()
		{
		}
	}
}
