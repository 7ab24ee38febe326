/*
 * Defines the abstract base for a device that serves several calorimeter channels. It handles the
 * shared work itself: per-channel subscriber lists, per-channel permission and lock queries,
 * lazily created raw-data dispatchers, and access to the device's data set. It leaves all
 * hardware, calibration and setup operations to subclasses. Channels are numbered from zero up to
 * GetNumCalorimeters(). Each channel's access-control and lock entries are keyed by the index
 * written as a decimal string, so channel 3 uses "3". Permission and lock queries run under
 * SyncRoot, and subscriber lists are guarded by their own lock.
 */
using System;
using System.Collections;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Devices.Thermostat;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// Contains the access rights to the multicalorimeter device
	/// </summary>
	public abstract class MultiCalorimeterDevice : ServedDevice, IMockAmpouleDevice
	{
		#region Subscribers queries


		/// <summary>
		/// Holds one ArrayList of MultiCalorimeterInterface subscribers per channel, and also
		/// serves as the lock object for every subscriber operation. Its length follows
		/// GetNumCalorimeters() lazily, being adjusted only when a channel list is looked up.
		/// </summary>
		private ArrayList devInterfaces = new ArrayList();

		/// <summary>
		/// Resizes the outer list to the current channel count on every call, then returns that
		/// channel's inner list. For example, if the count drops from 4 to 2, the lists for
		/// channels 2 and 3 and their subscribers are discarded. If it later rises again, those
		/// channels start with empty lists. Throws ArgumentException for an index outside
		/// 0..count-1. Callers hold the devInterfaces lock around both the resize and their later
		/// use of the list.
		/// </summary>
		private ArrayList GetChannelInterfaceList(int index)
		{
			lock (devInterfaces)
			{
				int numChannels = GetNumCalorimeters();
				while (devInterfaces.Count < numChannels)
					devInterfaces.Add(new ArrayList());
				while (devInterfaces.Count > numChannels)
					devInterfaces.RemoveAt(devInterfaces.Count - 1);

				if (index < 0 || index >= numChannels)
					throw new ArgumentException("Illegal index");

				return (ArrayList)devInterfaces[index];
			}
		}

		/// <summary>
		/// Returns a typed copy of the channel's subscribers, so callers can iterate it after the
		/// lock is released. Taking the lock again inside GetChannelInterfaceList works because
		/// Monitor locks are re-entrant on the same thread.
		/// </summary>
		protected MultiCalorimeterInterface[] GetChannelInterfaceArray(int index)
		{
			lock (devInterfaces)
			{
				ArrayList list = GetChannelInterfaceList(index);
				return (MultiCalorimeterInterface[])list.ToArray(typeof(MultiCalorimeterInterface));
			}
		}

		/// <summary>
		/// Does not check for duplicates, so adding the same subscriber twice makes it receive each
		/// notification twice.
		/// </summary>
		public void AddInterface(int index, MultiCalorimeterInterface devInterface)
		{
			lock (devInterfaces)
			{
				ArrayList list = GetChannelInterfaceList(index);
				list.Add(devInterface);
			}
		}

		/// <summary>
		/// Removes every occurrence of the subscriber, comparing by reference. It walks backwards
		/// so that RemoveAt does not shift entries that have not been checked yet. If the
		/// subscriber is not present, nothing happens.
		/// </summary>
		public void RemoveInterface(int index, MultiCalorimeterInterface devInterface)
		{
			lock (devInterfaces)
			{
				ArrayList list = GetChannelInterfaceList(index);
				for (int i = list.Count - 1; i >= 0; i--)
				{
					if (list[i] == devInterface)
						list.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Notifies the channel's subscribers through a copied array and without holding the lock.
		/// A subscriber that throws any exception is unsubscribed, and the loop continues with the
		/// remaining subscribers, so one failing listener cannot stop the others. An invalid
		/// channel index throws before anyone is notified.
		/// </summary>
		protected void DoReportOffsetSet(int indexChannel, AbsTime absTime, double newOffset, double oldOffset)
		{
			MultiCalorimeterInterface[] interfaces = GetChannelInterfaceArray(indexChannel);
			for (int i = 0; i < interfaces.Length; i++)
			{
				try
				{
					interfaces[i].OnOffsetSet(absTime, newOffset, oldOffset);
				}
				catch (Exception)
				{
					RemoveInterface(indexChannel, interfaces[i]);
				}
			}
		}

		/// <summary>
		/// Follows the same copy, notify and drop-on-exception pattern as DoReportOffsetSet,
		/// passing both the new and the old gain and offset.
		/// </summary>
		protected void DoReportGainAndOffsetSet(int indexChannel, AbsTime absTime, double newGain, double newOffset, double oldGain, double oldOffset)
		{
			MultiCalorimeterInterface[] interfaces = GetChannelInterfaceArray(indexChannel);
			for (int i = 0; i < interfaces.Length; i++)
			{
				try
				{
					interfaces[i].OnGainAndOffsetSet(absTime, newGain, newOffset, oldGain, oldOffset);
				}
				catch (Exception)
				{
					RemoveInterface(indexChannel, interfaces[i]);
				}
			}
		}

		/// <summary>
		/// Follows the same copy, notify and drop-on-exception pattern, for the start of a raw
		/// dynamics calibration.
		/// </summary>
		protected void DoReportRawDynamicsCalibrationStarted(int indexChannel, AbsTime absTime)
		{
			MultiCalorimeterInterface[] interfaces = GetChannelInterfaceArray(indexChannel);
			for (int i = 0; i < interfaces.Length; i++)
			{
				try
				{
					interfaces[i].MulticastRawDynamicCalibrationStarted(absTime);
				}
				catch (Exception)
				{
					RemoveInterface(indexChannel, interfaces[i]);
				}
			}
		}

		/// <summary>
		/// Follows the same copy, notify and drop-on-exception pattern, for a completed raw
		/// dynamics calibration.
		/// </summary>
		protected void DoReportRawDynamicsCalibrationDone(int indexChannel, AbsTime absTime)
		{
			MultiCalorimeterInterface[] interfaces = GetChannelInterfaceArray(indexChannel);
			for (int i = 0; i < interfaces.Length; i++)
			{
				try
				{
					interfaces[i].MulticastRawDynamicCalibrationDone(absTime);
				}
				catch (Exception)
				{
					RemoveInterface(indexChannel, interfaces[i]);
				}
			}
		}

		/// <summary>
		/// Follows the same copy, notify and drop-on-exception pattern, for an aborted raw dynamics
		/// calibration.
		/// </summary>
		protected void DoReportRawDynamicsCalibrationAborted(int indexChannel, AbsTime absTime)
		{
			MultiCalorimeterInterface[] interfaces = GetChannelInterfaceArray(indexChannel);
			for (int i = 0; i < interfaces.Length; i++)
			{
				try
				{
					interfaces[i].MulticastRawDynamicCalibrationAborted(absTime);
				}
				catch (Exception)
				{
					RemoveInterface(indexChannel, interfaces[i]);
				}
			}
		}

		#endregion

		#region MultiCalorimeter device



		/// <summary>
		///	The dataset from the LabAssistant data has been assigned here
		/// </summary>
		private DataSet multicalData;

		/// <summary>
		/// Holds one dispatcher per calorimeter. It stays null until RawDataReceived is first read,
		/// and its length is fixed at the channel count at that moment; it is not resized
		/// afterwards.
		/// </summary>
		private RawDataEventDispatcher[] rawDataReceivedArray;

		/// <summary>
		/// Stores the data set used by the value, history and public-data accessors.
		/// </summary>
		protected MultiCalorimeterDevice(IServerDeviceBase serverDevice, DataSet multicalData) : base(serverDevice)
		{
			this.multicalData = multicalData;
		}

		protected DataSet MultiCalData
		{
			get { return multicalData; }
		}

		protected override DataSet PublicData
		{
			// Exposes only the "histories" sub-set of the device data to the base class as its
			// public data.
			get { return MultiCalData.getDataSet("histories"); }
		}

		#endregion

		#region Get/Set calorimeter enables etc.

		/// <summary>
		/// Returns the complete information that is to be returned to Labassistant for 
		/// the device at the given slot.
		/// </summary>
		/// <param name="indexCalorimeter">zero-based index, always 0 for PMC device</param>
		public abstract SerializableValue GetDeviceInformation(
			int indexCalorimeter);

		/// <summary>
		/// Answers whether the calorimeter at the given slot is in use.
		/// </summary>
		/// <param name="index">zero-based index, always 0 for PMC device</param>
		public abstract bool GetCalorimeterEnabled(int index);

		/// <summary>
		/// Answers whether the calorimeter at the given slot is in use and may be viewed.
		/// </summary>
		/// <param name="indexChannel">zero-based index, always 0 for PMC device</param>
		public bool CanViewChannel(int indexChannel)
		{
			// A disabled channel returns false without consulting access rights. An enabled
			// channel is checked against its own entry, keyed by the index as a string.
			lock (SyncRoot)
			{
				if (!GetCalorimeterEnabled(indexChannel))
					return false;
				return CanViewDevice(indexChannel.ToString());
			}
		}

		/// <summary>
		/// Gets the complete array of current can view settings
		/// </summary>
		public bool[] GetCanViewChannels()
		{
			// Builds one flag per channel using the same rule as CanViewChannel, all under a
			// single hold of SyncRoot.
			lock (SyncRoot)
			{
				int numChannels = GetNumCalorimeters();

				bool[] result = new bool[numChannels];
				for (int i = 0; i < numChannels; i++)
				{
					result[i] = CanViewChannel(i);
				}

				return result;
			}
		}

		/// <summary>
		/// Returns true as soon as any one channel is viewable. With zero channels, or with every
		/// channel disabled or denied, it returns false.
		/// </summary>
		public override bool CanViewDevice()
		{
			lock (SyncRoot)
			{
				int numChannels = GetNumCalorimeters();

				for (int indexChannel = 0; indexChannel < numChannels; indexChannel++)
				{
					if (CanViewChannel(indexChannel))
						return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Answers whether the calorimeter at the given slot may be changed.
		/// </summary>
		/// <param name="indexChannel">zero-based index, always 0 for PMC device</param>
		public bool CanChangeChannelSettings(int indexChannel)
		{
			// Uses the same rule as CanViewChannel, but checks change rights: a disabled channel
			// can never be changed.
			lock (SyncRoot)
			{
				if (!GetCalorimeterEnabled(indexChannel))
					return false;

				return CanChangeSettings(indexChannel.ToString());
			}
		}

		/// <summary>
		/// Gets the complete array of current can change settings
		/// </summary>
		public bool[] GetCanChangeChannelSettings()
		{
			lock (SyncRoot)
			{
				int numChannels = GetNumCalorimeters();

				bool[] result = new bool[numChannels];
				for (int i = 0; i < numChannels; i++)
				{
					result[i] = CanChangeChannelSettings(i);
				}

				return result;
			}
		}

		/// <summary>
		/// Returns true if at least one channel can be changed, and false when there are no
		/// channels.
		/// </summary>
		public override bool CanChangeSettings()
		{
			lock (SyncRoot)
			{
				int numChannels = GetNumCalorimeters();

				for (int indexChannel = 0; indexChannel < numChannels; indexChannel++)
				{
					if (CanChangeChannelSettings(indexChannel))
						return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Demands that the current principal can change advanced settings for
		/// the device.
		/// </summary>
		/// <exception cref="System.Security.SecurityException">If the
		/// principal doesn't have the security privileges to change advanced settings.</exception>
		public void DemandChangeAdvancedChannelSettings(int indexChannel)
		{
			// Unlike the view demands below, this has no device-wide fallback; it always demands
			// against the channel's own entry.
			DemandChangeAdvancedSettings(indexChannel.ToString());
		}

		/// <summary>
		/// Demands that the current principal can view advanced settings for
		/// the device.
		/// </summary>
		/// <exception cref="System.Security.SecurityException">If the
		/// principal doesn't have the security privileges to view advanced settings.</exception>
		public void DemandViewAdvancedChannelSettings(int indexChannel)
		{
			// If the channel has no access-control entry of its own, it falls back to the
			// device-wide advanced-view demand. Otherwise the channel's own entry decides. Either
			// path throws SecurityException on denial.
			if (!HasDeviceAcoId(indexChannel.ToString()))
			{
				DemandViewAdvancedSettings();
				return;
			}
			DemandViewAdvancedSettings(indexChannel.ToString());
		}

		/// <summary>
		/// Demands that the current principal can change settings for
		/// the device.
		/// </summary>
		/// <exception cref="System.Security.SecurityException">If the
		/// principal doesn't have the security privileges to change device settings.</exception>
		public void DemandChangeChannelSettings(int indexChannel)
		{
			DemandChangeSettings(indexChannel.ToString());
		}

		/// <summary>
		/// Demands that the current principal can view the device.
		/// </summary>
		/// <exception cref="System.Security.SecurityException">If the
		/// principal doesn't have the security privileges to view the device.</exception>
		public void DemandViewChannel(int indexChannel)
		{
			// Applies the same fallback as DemandViewAdvancedChannelSettings, but for plain view
			// rights.
			if (!HasDeviceAcoId(indexChannel.ToString()))
			{
				DemandViewDevice();
				return;
			}
			DemandViewDevice(indexChannel.ToString());
		}

		public override AcoId[] GetSubDeviceAcoIds()
		{
			// Returns one entry per channel, in index order, looked up by the index string.
			AcoId[] result = new AcoId[this.GetNumCalorimeters()];
			for (int i = 0; i < result.Length; i++)
				result[i] = GetDeviceAcoId(i.ToString());
			return result;
		}

		public abstract bool[] GetCalorimeterEnables();

		private CalorimeterEnablesEventDispatcher calorimeterEnablesChanged = new CalorimeterEnablesEventDispatcher();

		public CalorimeterEnablesEventHandlerCollection CalorimeterEnablesChanged
		{
			get { return calorimeterEnablesChanged.Collection; }
		}

		protected virtual void OnCalorimeterEnablesChanged()
		{
			// Reads the enable flags at the moment the event is raised, so handlers receive a
			// snapshot rather than a live array.
			CalorimeterEnablesEventArgs e = new CalorimeterEnablesEventArgs(GetCalorimeterEnables());
			calorimeterEnablesChanged.Invoke(this, e);
		}

		/// <summary>
		/// Gets the Id of the device-ACO type used for this channel.
		/// </summary>
		public override string IdDeviceType
		{
			// Uses this base class's type name rather than the runtime type, so every subclass
			// reports the same device-type id.
			get { return typeof (MultiCalorimeterDevice).ToString(); }
		}

		public override DeviceCategory Category
		{
			get { return DeviceCategory.ChannelDevice; }
		}

		public abstract Configurator.MiniCalGrouping ConfigType { get; }

		/// <summary>
		/// Gets the indices of the enabled calorimeters
		/// </summary>
		public abstract int[] GetEnabledCalorimeters();

		/// <summary>
		/// Gets the actual value of thermostat position
		/// </summary>
		/// <returns>Thermostat position</returns>
		public abstract int GetThermostatPosition();

		/// <summary>
		/// Gets the warning server
		/// </summary>
		public abstract WarningServer WarningServer { get; }
		#endregion

		#region Channel locks

		/// <summary>
		/// Raised with empty arguments whenever the base reports an internal lock change. Listeners
		/// have to call GetChannelLockStates to learn what changed.
		/// </summary>
		private EventDispatcher channelLockStateChanged = new EventDispatcher();

		public ReaderWriterLockState GetChannelLockState(int indexChannel)
		{
			lock (SyncRoot)
			{
				// A disabled channel reports the default lock state instead of querying the
				// server.
				if (!GetCalorimeterEnabled(indexChannel))
					return default(ReaderWriterLockState);
				return ServerDevice.GetLockState(indexChannel.ToString());
			}
		}

		public AcquiredRemoteLock LockChannel(int indexChannel, string description, DeviceInterfaceLockType lockType)
		{
			// The change-rights demand runs first, so a caller without rights gets a
			// SecurityException before any lock is attempted.
			DemandChangeChannelSettings(indexChannel);
			return this.Lock(indexChannel.ToString(), description, lockType);
		}

		public ReaderWriterLockState[] GetChannelLockStates()
		{
			lock (SyncRoot)
			{
				int numChannels = GetNumCalorimeters();

				ReaderWriterLockState[] result = new ReaderWriterLockState[numChannels];
				for (int i = 0; i < result.Length; i++)
				{
					// Disabled channels get the default state, so the array always has one entry
					// per channel, even for channels that are not in use.
					if (GetCalorimeterEnabled(i))
						result[i] = ServerDevice.GetLockState(i.ToString());
					else
						result[i] = default(ReaderWriterLockState);
				}

				return result;
			}
		}

		/// <summary>
		/// Collects the distinct users owning locks on enabled channels. A session with no access
		/// token is skipped. A user holding locks through several sessions or channels appears only
		/// once, in the order first seen.
		/// </summary>
		public override UserId[] GetDeviceLockOwners()
		{
			lock (SyncRoot)
			{
				ArrayList owners = new ArrayList();
				int numChannels = GetNumCalorimeters();

				for (int indexChannel = 0; indexChannel < numChannels; indexChannel++)
				{
					if (!GetCalorimeterEnabled(indexChannel))
						continue;

					foreach (SessionId idSession in ServerDevice.GetDeviceLockOwners(indexChannel.ToString()))
					{
						AccessToken token = UserManagerProxy.Current.GetAccessToken(idSession);
						if (token != null && !owners.Contains(token.UserId))
							owners.Add(token.UserId);
					}
				}

				return (UserId[])owners.ToArray(typeof(UserId));
			}
		}

		public EventHandlerCollection ChannelLockStateChanged
		{
			get { return channelLockStateChanged.Collection; }
		}

		protected override void OnInternalLockStateChanged(InternalLockStateEventArgs e)
		{
			// Ignores the details in e and forwards only the fact that something changed.
			channelLockStateChanged.Invoke(this, EventArgs.Empty);
		}

		#endregion

		#region On-Ampoule pressure sensors

		public abstract bool HasAmpoulePressureSensor(int indexCalorimeter);
		public abstract void SetHasAmpoulePressureSensor(int indexCalorimeter, bool hasSensor);

		public bool[] GetHasAmpoulePressureSensors()
		{
			// Builds one flag per calorimeter, in index order, by asking the subclass for each
			// one.
			bool[] states = new bool[GetNumCalorimeters()];
			for (int i = 0; i < states.Length; i++)
				states[i] = HasAmpoulePressureSensor(i);
			return states;
		}

		/// <summary>
		/// Protected, so subclasses raise it themselves, typically after
		/// SetHasAmpoulePressureSensor changes a flag.
		/// </summary>
		protected readonly EventDispatcher hasAmpoulePressureSensorsChanged = new EventDispatcher();

		public EventHandlerCollection HasAmpoulePressureSensorsChanged
		{
			get { return hasAmpoulePressureSensorsChanged.Collection; }
		}

		public abstract void SetPressureADConstants(int indexCalorimeter, PressureADCalibrationType calibrationType, double adOffset, double uSpan);

		public abstract void SetAmpoulePressureConversionConstants(int indexCalorimeter, PressureCalibrationType calibrationType, 
			double U_0bar, double U_1bar, double? P_A, double? P_B);

		public abstract void SetAmpoulePressureSensorId(int indexCalorimeter, string id);
		public abstract string GetAmpoulePressureSensorId(int indexCalorimeter);

		#endregion

		#region Raw data

		private void InitRawDataReceivedCollection()
		{
			// Locks on this rather than SyncRoot or devInterfaces. The null check inside the lock
			// ensures the dispatchers are created only once, even when several threads read
			// RawDataReceived at the same time.
			lock (this)
			{
				if (rawDataReceivedArray != null)
					return;

				rawDataReceivedArray = new RawDataEventDispatcher[GetNumCalorimeters()];
				for (int i = 0; i < rawDataReceivedArray.Length; i++)
					rawDataReceivedArray[i] = new RawDataEventDispatcher();
			}
		}

		public RawDataEventHandlerCollectionCollection RawDataReceived
		{
			get
			{
				InitRawDataReceivedCollection();
				// Initialises the dispatchers first, so the returned wrapper's indexer never sees
				// a null array. A new wrapper is created on every read, but each one points at the
				// same dispatchers.
				return new RawDataEventHandlerCollectionCollection(this);
			}
		}

		protected virtual void OnRawDataReceived(int indexCalorimeter, AbsTime time, double rawAD, double rawHeatflow)
		{
			// Raw data arriving before anyone has read RawDataReceived, or for an index outside
			// the dispatcher array, is dropped silently rather than raising an error.
			if (rawDataReceivedArray == null || indexCalorimeter < 0 || indexCalorimeter >= rawDataReceivedArray.Length)
				return;

			RawDataEventDispatcher dispatcher = rawDataReceivedArray[indexCalorimeter];
			if (dispatcher != null)
				dispatcher.Invoke(this, new RawDataEventArgs(indexCalorimeter, time, rawAD, rawHeatflow));
		}

		#endregion

		#region Other functionality

		/// <summary>
		/// Sets the state of the green LED's on the front panels
		/// of the calorimeter.
		/// </summary>
		public abstract void SetGreenFrontpanelLed(int index, bool on);

		public static SignalConditionsSettings GetSignalConditionsSettings(SignalConditionsLevel level)
		{
			// Maps each level to a fixed set of four values. From Loose to Medium to Tight, the
			// first three values get smaller and the fourth gets larger (900, then 1200, then
			// 1800). Any other enum value throws ArgumentException naming the "level" parameter.
			switch (level)
			{
				case SignalConditionsLevel.Loose:
					return new SignalConditionsSettings((DoubleEx)2.7777777777777777e-10, (DoubleEx)1.388888888888889e-09, (DoubleEx)5e-07, (DoubleEx)900d);
				case SignalConditionsLevel.Medium:
					return new SignalConditionsSettings((DoubleEx)6.944444444444444e-11, (DoubleEx)8.333333333333334e-10, (DoubleEx)2e-07, (DoubleEx)1200d);
				case SignalConditionsLevel.Tight:
					return new SignalConditionsSettings((DoubleEx)1.3888888888888888e-11, (DoubleEx)1.3888888888888888e-10, (DoubleEx)1e-07, (DoubleEx)1800d);
				default:
					throw new ArgumentException("level must be one of Loose, Medium, Tight", "level");
			}
		}

		#endregion

		#region Heater pulses

		public abstract double StartHeaterPulse(int indexCalorimeter, CalibrationHeater side, double power, double duration,
			HeaterPulseCompletedListener completionListener);
		public abstract void StopHeaterPulse(int indexCalorimeter);
		public abstract double PredictHeaterPulseOutput(int indexCalorimeter, CalibrationHeater side, double power);
		public abstract double GetActualHeaterOutput(int indexCalorimeter, CalibrationHeater side);

		#endregion

		#region Gain calibration time prediction

		public abstract void StartHeatFlowGainCalibration(int indexCalorimeter, bool bothSides, bool tweak);
		public abstract void StopHeatFlowGainCalibration(int indexCalorimeter);

		/// <summary>
		/// Gets the total time remaining for all calibrations with the given indices.
		/// </summary>
		/// <param name="indexCalorimeters">The indices of the calorimeters</param>
		/// <returns>The total remaining time</returns>
		public abstract double GetRemainingDurationCalibration(int[] indexCalorimeters);

		public abstract double GainCalibrationTimeBeforeSample { get; }
		public abstract double GainCalibrationSampleDuration { get; }
		public abstract double GainCalibrationOutputPower { get; }

		public abstract double GetGainCalibrationIntegralPulseDuration(int indexCalorimeter);
		public abstract double GetGainCalibrationIntegralPulsePower(int indexCalorimeter);
		public abstract double GetGainCalibrationIntegralTrailDuration(int indexCalorimeter);

		public abstract void SetFeedbackCounterPower(int indexCalorimeter, double power);

		#endregion

		#region Conversion coefficients

		/// <summary>
		/// Sets the offset for the calorimeter at the given slot.
		/// </summary>
		/// <param name="index">zero-based index, always 0 for PMC device</param>
		/// <param name="offset">signal level that is equivalent with gain = 0</param>
		public abstract void SetOffset(int index, double offset, bool relative);
		public abstract void CalculateAndSetOffset(int[] indices, double from, double to);

		/// <summary>
		/// Sets the gain for the calorimeter at the given slot.
		/// 
		/// The gain, g, is given by:
		///    g = measuredSignal/output
		/// 
		/// where the offset and any external data are assumed to be already taken into account.
		/// </summary>
		/// <param name="index">zero-based index, always 0 for PMC device</param>
		/// <param name="measuredSignal">signal level that is assumed to be measured at heat flow</param>
		/// <param name="output">heat output that is assumed to CAUSE the signal level</param>
		public abstract void DefineGain(int index, double measuredSignal, double output);

		public abstract void CalculateAndDefineGain(int[] indices, double from, double to, double[] outputs);

		#endregion

		#region Dynamics calibration

		public abstract void StartRawDynamicsCalibration(int indexCalorimeter, bool timeConstantsOnly);
		public abstract void AbortRawDynamicsCalibration(int indexCalorimeter);

		#endregion

		#region Heater balance calibration


		public abstract DoubleEx GetCurrentHeaterOutput(int index);
		public abstract DoubleEx GetCurrentHeaterOutput(int[] indices);
		public abstract void SetHeaterAGain(int[] indices, double gain);

		public abstract void StartHeaterBalanceCalibration(int indexCalorimeter);
		public abstract void StopHeaterBalanceCalibration(int indexCalorimeter);

		#endregion

		#region Thermostat device

		/// <summary>
		/// Gets the shared thermostat device. This may be null if no such device is installed.
		/// </summary>
		public abstract Device ThermostatDevice { get; }

		#endregion

		#region Other device param accesses

		/// <summary>
		/// Gets the array of channel access ACO Ids - one for each channel.
		/// </summary>
		public abstract AcoId[] GetChannelAcoIds();

		/// <summary>
		/// Counts all calorimeters (RPU/AD combos) in all units
		/// </summary>
		public abstract int GetNumCalorimeters();
		public abstract int NumRPCs { get; }
		public abstract int GetIndexRPC(int indexCalorimeter);
		public abstract int GetBoard(int indexCalorimeter);
		public int[] GetIndexRPCs()
		{
			// Requires device-wide advanced view rights before it reveals hardware mapping. It
			// returns one entry per calorimeter, in index order.
			DemandViewAdvancedSettings();
			int[] result = new int[GetNumCalorimeters()];
			for (int i = 0; i < result.Length; i++)
				result[i] = GetIndexRPC(i);
			return result;
		}

		public int[] GetBoards()
		{
			// Uses the same advanced-view demand and per-calorimeter loop as GetIndexRPCs.
			DemandViewAdvancedSettings();
			int[] result = new int[GetNumCalorimeters()];
			for (int i = 0; i < result.Length; i++)
				result[i] = GetBoard(i);
			return result;
		}

		public abstract int GetIndexCalorimeter(int indexRPC, int indexAD);

		public abstract MultiMeasurementType GetMeasurementType(int indexCalorimeter);
		public abstract MultiCalReferenceType GetReferenceType(int indexCalorimeter);

		public abstract MultiCalCalorimeterType? GuessCalorimeterType(int indexCalorimeter);

		public FloatValue GetCurrentSignal(int indexCalorimeter)
		{
			DemandViewChannel(indexCalorimeter);
			// Builds the path from the index; for example, index 3 gives
			// "volatileData.publicData.channels[3].currentSignal". Because GetValue also demands
			// device view, the call checks both channel and device rights. It throws an
			// invalid-cast exception if the stored value is not a FloatValue.
			return (FloatValue)GetValue("volatileData.publicData.channels[" + indexCalorimeter + "].currentSignal");
		}

		public TableValue GetHistory(string historyName)
		{
			DemandViewDevice();
			// The name is appended after "histories.", so "temp" reads the table at
			// "histories.temp".
			TableValue history = MultiCalData.getTable("histories." + historyName);
			return history;
		}

		public string GetHistoryLocalizedName(string historyName)
		{
			DemandViewDevice();
			return MultiCalData.getLocalizedName("histories." + historyName);
		}

		/// <summary>
		/// Requires device view rights even though it only reports whether a path exists.
		/// </summary>
		public bool HasValue(string path)
		{
			DemandViewDevice();
			return MultiCalData.exists(path);
		}

		public Value GetValue(string path)
		{
			DemandViewDevice();
			return MultiCalData.getValue(path);
		}

		/// <summary>
		/// Formats pathFormat with each index in place of {0}. For example, "channels[{0}].signal"
		/// with indices [1, 3] reads channels[1].signal and channels[3].signal. It returns each
		/// value's numeric id in the same order. No security demand is made here.
		/// </summary>
		public int[] GetChannelValues(string pathFormat, int[] indexCalorimeters, out ValueServerId idServer)
		{
			int[] result = new int[indexCalorimeters.Length];
			ValueServerId foundIdServer = null;
			bool hasIdServer = false;

			for (int i = 0; i < result.Length; i++)
			{
				string path = string.Format(pathFormat, indexCalorimeters[i]);
				Value value = MultiCalData.getValue(path);
				FullValueID fullId = ValueServerManager.GetFullValueID(value);
				// The server id comes from the first index only; servers for later paths are not
				// compared against it.
				if (!hasIdServer)
				{
					foundIdServer = fullId.IdServer;
					hasIdServer = true;
				}
				result[i] = fullId.IdValue.Id;
			}

			// This can only trigger when indexCalorimeters is empty, because otherwise the first
			// iteration always sets hasIdServer.
			if (!hasIdServer)
				throw new ArgumentException("No IdServer");

			idServer = foundIdServer;
			return result;
		}
		#endregion

		#region Setup methods

		private EventDispatcher unitSetChanged = new EventDispatcher();
		private CalorimeterAssignmentEventDispatcher calorimeterAssigned = new CalorimeterAssignmentEventDispatcher();

		public EventHandlerCollection UnitSetChanged
		{
			get { return unitSetChanged.Collection; }
		}

		protected virtual void OnUnitSetChanged()
		{
			// Carries no details, so listeners have to re-read the unit layout themselves.
			unitSetChanged.Invoke(this, EventArgs.Empty);
		}

		public CalorimeterAssignmentEventHandlerCollection CalorimeterAssigned
		{
			get { return calorimeterAssigned.Collection; }
		}

		protected virtual void OnCalorimeterAssigned(int indexCalorimeter, int indexRPC, int indexAD)
		{
			// Passes the calorimeter index together with the unit and input it was mapped to, in
			// the same argument order as the constructor.
			CalorimeterAssignmentEventArgs e = new CalorimeterAssignmentEventArgs(indexCalorimeter, indexRPC, indexAD);
			calorimeterAssigned.Invoke(this, e);
		}

		public abstract void SetMeasurementType(int indexCalorimeter, MultiMeasurementType measurementType);

		public abstract void SetCalorimeterEnabled(int indexCalorimeter, bool enabled);

		public abstract void AssignCalorimeter(int indexRPC, int indexAd, int indexCalorimeter);

		public abstract void SwapCalorimeters(int indexCalorimeter1, int indexCalorimeter2);

		public abstract void SetCalibrationHeaterDAOverride(int indexCalorimeter, bool bHeater, int output);

		public abstract void SelectExternalMeasurementInput(int indexCalorimeter, bool bHeater, int operation);

		public abstract void SetDAData(int indexCalorimeter, bool bSide, double resistance, double daSpan, AbsTime timeCalibration);

		public abstract void SetCalorimeterFlip(int indexCalorimeter, bool isHeaterABFlipped, bool isDetectorABFlipped);

		public abstract void TransmitInputAmplifierSettings(int indexCalorimeter, double current, double voltage);

		public abstract void SelectAdInput(int indexCalorimeter, int input);

		#endregion

		#region Tab device messages


		public abstract MultiCalHeaterData GetCurrentHeaterData(int indexCalorimeter);

		public abstract MultiCalADData GetCurrentADData(int indexCalorimeter);

		#endregion

		#region Hardware Identification

		public abstract string GetPathPublicADHardwareData(int indexCalorimeter);
		public abstract string GetCalorimeterPublicHardwareDataString(int indexCalorimeter);
		public abstract string GetCalorimeterPrivateHardwareDataString(int indexCalorimeter);

		#endregion

		#region RPC's to individual units

		public abstract string ReadUnitInfo(int indexRPC);
		public abstract string ReadUnitType(int indexRPC);
		public abstract void WriteUnitInfo(int indexRPC, string info);
		public abstract IntEx GetUnitCodeVersion(int indexRPC);

		public abstract string ReadCalorimeterInfo(int indexCalorimeter);
		public abstract string ReadCalorimeterADType(int indexCalorimeter);
		public abstract void WriteCalorimeterInfo(int indexCalorimeter, string info);
		public abstract void WriteCalorimeterADType(int indexCalormeter, string type);

		public abstract string ReadCalorimeterAdditionalData(int indexCalorimeter, int offset, int length);

		public abstract RPCCommander GetMultiCalorimeterRPCCommander(int indexRPC);
		public abstract RPCCommander GetSupervisorRPCCommander();

		#endregion RPC's to individual units

		#region Flash upload and download

		/// <summary>
		/// Four separate dispatchers keep heat-flow and pressure calibration transfers, in both
		/// directions, as distinct events. Subclasses report the result through the matching
		/// protected On method below.
		/// </summary>
		private FlashLoadEventDispatcher uploadedCalibrationDataToFlash = new FlashLoadEventDispatcher();
		private FlashLoadEventDispatcher downloadedCalibrationDataFromFlash = new FlashLoadEventDispatcher();
		private FlashLoadEventDispatcher uploadedPressureCalibrationDataToFlash = new FlashLoadEventDispatcher();
		private FlashLoadEventDispatcher downloadedPressureCalibrationDataFromFlash = new FlashLoadEventDispatcher();

		public abstract void UploadCalibrationDataToFlash(int indexCalorimeter);
		public abstract void DownloadCalibrationDataFromFlash(int indexCalorimeter);

		public abstract void UploadPressureCalibrationDataToFlash(int indexCalorimeter);
		public abstract void DownloadPressureCalibrationDataFromFlash(int indexCalorimeter);

		public FlashLoadEventHandlerCollection UploadedCalibrationDataToFlash
		{
			get { return uploadedCalibrationDataToFlash.Collection; }
		}

		public FlashLoadEventHandlerCollection DownloadedCalibrationDataFromFlash
		{
			get { return downloadedCalibrationDataFromFlash.Collection; }
		}

		protected virtual void OnUploadedCalibrationDataToFlash(int indexCalorimeter, bool succeeded, string message)
		{
			// Reports one calorimeter's upload outcome. When succeeded is false, message carries
			// the text for listeners.
			uploadedCalibrationDataToFlash.Invoke(this, new FlashLoadEventArgs(indexCalorimeter, succeeded, message));
		}

		protected virtual void OnDownloadedCalibrationDataFromFlash(int indexCalorimeter, bool succeeded, string message)
		{
			downloadedCalibrationDataFromFlash.Invoke(this, new FlashLoadEventArgs(indexCalorimeter, succeeded, message));
		}

		public FlashLoadEventHandlerCollection UploadedPressureCalibrationDataToFlash
		{
			get { return uploadedPressureCalibrationDataToFlash.Collection; }
		}

		public FlashLoadEventHandlerCollection DownloadedPressureCalibrationDataFromFlash
		{
			get { return downloadedPressureCalibrationDataFromFlash.Collection; }
		}

		protected virtual void OnUploadedPressureCalibrationDataToFlash(int indexCalorimeter, bool succeeded, string message)
		{
			uploadedPressureCalibrationDataToFlash.Invoke(this, new FlashLoadEventArgs(indexCalorimeter, succeeded, message));
		}

		protected virtual void OnDownloadedPressureCalibrationDataFromFlash(int indexCalorimeter, bool succeeded, string message)
		{
			downloadedPressureCalibrationDataFromFlash.Invoke(this, new FlashLoadEventArgs(indexCalorimeter, succeeded, message));
		}
		#endregion

		#region Diagnostics and calibration data

		public abstract DataSet GetHeatFlowGainCalibrationData(int indexCalorimeter);

		public abstract DataSet GetHeaterPulseData(int indexCalorimeter);

		public abstract double? GetFullRange(int indexCalorimeter);

		public abstract double? GetCalibrationRange(int indexCalorimeter);

		#endregion

		#region Database handling

		/// <summary>
		/// Asynchronously equilibrate an ampoule set
		/// </summary>
		public abstract void EquilibrateMockAmpouleSet();
		/// <summary>
		/// Asynchronously measure an ampoule set
		/// </summary>
		public abstract void MeasureMockAmpouleSet();
		/// <summary>
		/// Remove an ampoule set by means of this instance
		/// </summary>
		public abstract void RemoveMockAmpouleSet();

		#endregion

		#region Collection class

		/// <summary>
		/// Wraps up a register of channel events in a class that
		/// can be returned by a collection property
		/// </summary>
		public class RawDataEventHandlerCollectionCollection
			: MarshalByRefObject
		{
			// ------- Fields -------

			/// <summary>
			/// The device that
			/// we're collecting events for
			/// </summary>
			private MultiCalorimeterDevice owner;

			// ------- Constructor -------

			internal RawDataEventHandlerCollectionCollection(MultiCalorimeterDevice owner)
			{
				// Keeps only the owner reference, so each indexer read goes to the owner's current
				// dispatcher array.
				this.owner = owner;
			}

			// ------- Public methods -------

			/// <summary>
			/// Returns the event that corresponds to a given channel
			/// </summary>
			public RawDataEventHandlerCollection this[int index]
			{
				// Throws IndexOutOfRangeException for a channel outside the array, which was sized
				// when RawDataReceived was first read.
				get { return owner.rawDataReceivedArray[index].Collection; }
			}
		}

		#endregion Collection class
	}

	#region Structs

	/// <summary>
	/// An immutable pair of resistance and converter span for one heater side. It is serializable
	/// so it can be passed between processes.
	/// </summary>
	[System.Serializable]
	public struct MultiCalSingleHeaterData
	{
		private readonly double resistance;
		private readonly double daSpan;

		public MultiCalSingleHeaterData(double resistance, double daSpan)
		{
			this.resistance = resistance;
			this.daSpan = daSpan;
		}

		public double Resistance
		{
			get { return resistance; }
		}

		public double DASpan
		{
			get { return daSpan; }
		}
	}

	[System.Serializable]
	public struct MultiCalHeaterData
	{
		private readonly MultiCalSingleHeaterData a;
		private readonly MultiCalSingleHeaterData b;

		public MultiCalHeaterData(MultiCalSingleHeaterData A, MultiCalSingleHeaterData B)
		{
			this.a = A;
			this.b = B;
		}

		public MultiCalSingleHeaterData A
		{
			get { return a; }
		}

		public MultiCalSingleHeaterData B
		{
			get { return b; }
		}
	}

	[System.Serializable]
	public struct MultiCalADData
	{
		private readonly double uToP;
		private readonly double adOffset;

		public MultiCalADData(double uToP, double adOffset)
		{
			this.uToP = uToP;
			this.adOffset = adOffset;
		}

		public double UToP
		{
			get { return uToP; }
		}

		public double ADOffset
		{
			get { return adOffset; }
		}
	}

	#endregion Structs
}
