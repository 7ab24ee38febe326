/*
 * Exposes one channel of a MultiCalorimeterDevice as a device interface and forwards offset, gain,
 * heater pulse, calibration, measurement-type and spec requests to the device with that channel's
 * index. The index is fixed at construction, either given directly or read from recreation data in
 * the format GetRecreationDataImpl writes. Display names and identifiers are built lazily from a
 * per-device CommonDeviceCache and then kept in fields. OnActivated registers the interface with
 * the device under its index. The public Multicast* and On*Set methods fire the calibration events
 * and the one-shot offset listeners.
 */
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Util;
using System;
using System.Collections;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
	public class MultiCalorimeterInterface : DeviceInterface, IDefineDynamicCorrectionInterface, IDefineRawHeatFlowInterface, IDefineGainInterface, IDefineOffsetInterface, IReadTargetTemperatureInterface, ICalorimeterSignalInterface, ISignalConditionsProvider, IHeaterPulseInterface, IHeatFlowGainCalibrationInterface, IDefineNonDifferentialMeasurementInterface, ICalorimeterSpecsInterface, IEquilibrateInterface, ICalibrationRangeInterface {

		/// <summary>
		/// Owning device; every forwarded call passes it the channel index below.
		/// </summary>
		private MultiCalorimeterDevice device;
		private int index = 0;
		/// <summary>
		/// Decimal text of index, appended to the device id in getIdentifier.
		/// </summary>
		private string id;
		/// <summary>
		/// One-element array wrapping index, for the device call that takes a set of channels.
		/// </summary>
		private readonly int[] m_indexArray;
		bool isListening = false;

		/// <summary>
		/// Offset listeners are called once by OnOffsetSet and then removed; access is guarded by
		/// locking the list itself.
		/// </summary>
		private ArrayList dynCorrListeners = new ArrayList ();
		private ArrayList offsetSingleCallListeners = new ArrayList ();
		private ArrayList gainAndOffsetSingleCallListeners = new ArrayList ();

		/// <summary>
		/// Dispatchers for the dynamic-calibration events, fired by the Multicast* methods and
		/// exposed through the DynamicCalibration* properties.
		/// </summary>
		readonly GaltaVan.Util.EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationStarted = new GaltaVan.Util.EventDispatcher<AbsTimeEventArgs> ();
		readonly GaltaVan.Util.EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationEnded = new GaltaVan.Util.EventDispatcher<AbsTimeEventArgs> ();
		readonly GaltaVan.Util.EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationFailed = new GaltaVan.Util.EventDispatcher<AbsTimeEventArgs> ();

		public MultiCalorimeterInterface (ServerConnection connection, MultiCalorimeterDevice device, int index)
			: base(connection) {
			this.device = device;
			this.index = index;
			this.id = "" + index;

			m_indexArray = new[] {
				index
			};

			InitEventHandlers ();
		}

		/// <summary>
		/// Recreation constructor; it reads the "idDevice" and "idCalorimeter" keys that
		/// GetRecreationDataImpl writes. It throws DeviceNotFoundException when the device is
		/// missing or still pending, and the cast throws if the device has another type.
		/// </summary>
		public MultiCalorimeterInterface (ServerConnection connection, DeviceManager deviceManager, Value value)
			: base(connection) {
			DataSet derived = (DataSet) value;

			string idDevice = derived.getString ("idDevice");

			Device dev = deviceManager.GetDeviceWithId (idDevice);
			if (dev == null || dev is PendingDevice) {
				throw new DeviceNotFoundException (idDevice);
			}
			this.device = (MultiCalorimeterDevice) dev;

			this.index = derived.getRawInteger ("idCalorimeter");
			this.id = "" + index;

			m_indexArray = new[] {
				index
			};

			InitEventHandlers ();
		}

		/// <summary>
		/// Registers the three dispatchers and the offset listener list with the base class. The
		/// gain-and-offset listener list is not registered here.
		/// </summary>
		private void InitEventHandlers () {
			AddActivationDispatcher (m_dynamicCalibrationStarted);
			AddActivationDispatcher (m_dynamicCalibrationEnded);
			AddActivationDispatcher (m_dynamicCalibrationFailed);
			AddActivationCollection (offsetSingleCallListeners);
		}
		string name;
		string shortName;
		private CommonDeviceCache commonDeviceCache = null;

		/// <summary>
		/// Created on first use and reused; Name, ShortName, identifiers and recreation data all
		/// read the device id or names from it.
		/// </summary>
		private CommonDeviceCache CommonDeviceCache {
			get {
				if (commonDeviceCache == null) {
					commonDeviceCache = CommonDeviceCache.GetCache (device);
				}
				return commonDeviceCache;
			}
		}

		public override string Name {
			get {
				if (name == null) {
					string name_of_device = LabAssistantResources.GetDefaultString ("mc_deviceAndCh#");
					// Channel numbers are shown 1-based: index 0 is formatted as "1".
					name = string.Format (name_of_device, CommonDeviceCache.Name, "" + (index + 1));
				}
				return name;
			}
		}

		public override string ShortName {
			get {
				if (shortName == null) {
					string shortNameOfDevice = CommonDeviceCache.ShortName;
					if (shortNameOfDevice != null && shortNameOfDevice.Length > 0) {

						// With device short name "X" and index 2 this gives "X:3". An empty or
						// null short name falls back to the resource format below.
						shortName = shortNameOfDevice + ":" + (index + 1);
					} else {
						string shortNameCh = LabAssistantResources.GetDefaultString ("mc_ch#");
						shortName = string.Format (shortNameCh, "" + (index + 1));
					}
				}
				return shortName;
			}
		}

		public override string getTypeIdentifier () {
			return "calorimeter.multi.tam3";
		}

		/// <summary>
		/// Static, so every instance returns this same collection from Capabilities.
		/// </summary>
		internal static readonly DeviceCapabilityCollection DefaultCapabilities = new DeviceCapabilityCollection (new[] {
			CalorimeterCapabilityIds.CalorimeterSignal,
			CalorimeterCapabilityIds.DefineDynamicCorrection,
			CalorimeterCapabilityIds.DefineRawHeatFlow,
			CalorimeterCapabilityIds.DefineOffset,
			ThermostatCapabilityIds.ReadTargetTemperature,
			CalorimeterCapabilityIds.HeaterPulse,
			CalorimeterCapabilityIds.HeatFlowGainCalibration,
			CalorimeterCapabilityIds.Equilibrate,
			CalorimeterCapabilityIds.DefaultUnbalanced
		});

		string idDevice = null;

		/// <summary>
		/// The device id is read once and cached; the result looks like "dev-0", the same text
		/// MultiCalHeatsinkId passes to its base.
		/// </summary>
		public override string getIdentifier () {
			if (idDevice == null) {
				idDevice = CommonDeviceCache.IdDevice;
			}
			return idDevice + "-" + id;
		}

		/// <summary>
		/// True only for the exact same type, the same device reference and the same channel index.
		/// </summary>
		public override bool IsSameInterface (DeviceInterface other) {
			return other.GetType () == typeof(MultiCalorimeterInterface)
			&& ((MultiCalorimeterInterface) other).device == device
			&& ((MultiCalorimeterInterface) other).index == index;
		}

		/// <summary>
		/// Orders channels of the same device by index. Interfaces on different devices compare as
		/// 0, and the cast throws for any other interface type.
		/// </summary>
		public override int CompareTo (DeviceInterface other) {
			MultiCalorimeterInterface o = (MultiCalorimeterInterface) other;

			if (o.device == this.device) {

				if (this.index < o.index) {
					return -1;
				} else if (this.index > o.index) {
					return 1;
				}
			}

			return 0;
		}

		/// <summary>
		/// Produces the two keys read back by the recreation constructor.
		/// </summary>
		protected override Value GetRecreationDataImpl () {
			DataSet v = new DataSet ();
			v.setString ("idDevice", CommonDeviceCache.IdDevice);
			v.setInteger ("idCalorimeter", index);
			return v;
		}

		public int getCalorimeterIndex () {
			return index;
		}

		public override Device[] getDevices () {
			return new Device[] {
				device
			};
		}

		public override DeviceCapabilityCollection Capabilities {
			get {
				return DefaultCapabilities;
			}
		}

		public SignalConditionsSettings GetSignalConditionsSettings (SignalConditionsLevel level) {
			// Settings come from a static device method, so they do not depend on the channel.
			return MultiCalorimeterDevice.GetSignalConditionsSettings (level);
		}

		public override AcquiredDeviceLock Lock (string lockDescription, DeviceInterfaceLockType lockType) {
			// Returns null when the device grants no channel lock.
			AcquiredRemoteLock l = device.LockChannel (index, lockDescription, lockType);
			if (l != null) {
				return new AcquiredDeviceLock (l);
			}
			return null;
		}

		public override Value getValue (string name) {
			// Only these three names are served; any other name yields null.
			if (name.Equals ("currentSignal")) {
				return device.GetCurrentSignal (index);
			} else if (name.Equals ("heatFlowGainCalibrationData")) {
				return device.GetHeatFlowGainCalibrationData (index);
			} else if (name.Equals ("heaterPulseData")) {
				return device.GetHeaterPulseData (index);
			} else {
				return null;
			}
		}

		public override Value getHistory (string name) {
			// Prefixes the key with the channel path, e.g. index 2 and "signal" give
			// "channels[2].signal".
			return this.device.GetHistory ("channels[" + index + "]." + name);
		}

		public override string getLocalizedHistoryName (string key) {
			if (key.Equals ("signal")) {
				return LabAssistantResources.GetDefaultString ("signal");
			} else if (key.Equals ("ampouleATemperature")) {
				return LabAssistantResources.GetDefaultString ("tam2MultiCalAmpouleATemperature");
			} else if (key.Equals ("ampouleBTemperature")) {
				return LabAssistantResources.GetDefaultString ("tam2MultiCalAmpouleBTemperature");
			} else if (key.Equals ("heatsinkTemperature")) {
				return LabAssistantResources.GetDefaultString ("tam2MultiCalHeatsinkTemperature");
			} else if (key.Equals ("rawP")) {
				return LabAssistantResources.GetDefaultString ("tam2MultiCalRawSignal");
			} else if (key.Equals ("rawAD")) {
				return LabAssistantResources.GetDefaultString ("tam2MultiCalRawAD");
			} else if (key.Equals ("rawSignalSideA")) {
				return LabAssistantResources.GetDefaultString ("tam2MultiCalRawSignalSideA");
			} else if (key.Equals ("rawSignalSideB")) {
				return LabAssistantResources.GetDefaultString ("tam2MultiCalRawSignalSideB");
			} else if (key.Equals ("uAmpoulePressureSensor")) {
				// These two keys return fixed English text instead of a resource lookup.
				return "Ampoule pressure sensor voltage";
			} else if (key.Equals ("ampoulePressure")) {
				return "Ampoule pressure";
			} else {
				return null;
			}
		}

		public override string GetHistoryHeritage (string key) {
			return null;
		}

		public override string[] getHistories () {
			// Same keys that getLocalizedHistoryName translates.
			return new[] {
				"signal",
				"ampouleATemperature",
				"ampouleBTemperature",
				"heatsinkTemperature",
				"rawP",
				"rawAD",
				"rawSignalSideA",
				"rawSignalSideB",
				"uAmpoulePressureSensor",
				"ampoulePressure"
			};
		}

		public override string[] getInterestingHistories () {
			// "signal" is always listed; "ampoulePressure" only when the device reports a pressure
			// sensor on this channel.
			List<string> l = new List<string> ();
			l.Add ("signal");
			if (device.HasAmpoulePressureSensor (index)) {
				l.Add ("ampoulePressure");
			}
			return l.ToArray ();
		}

		public override SerializableValue GetDeviceInformation () {
			SerializableValue v = device.GetDeviceInformation (index);
			return v;
		}

		protected override void OnActivated () {
			// Registers with the device under this index; OnDeactivated undoes both steps.
			device.AddInterface (index, this);

			ServerSponsoredMbrObject.AddSponsorTo (this);
		}

		protected override void OnDeactivated () {
			device.RemoveInterface (index, this);
			ServerSponsoredMbrObject.RemoveSponsorFrom (this);
		}

		private MultiCalHeatsinkId cachedHeatsinkId = null;

		/// <summary>
		/// Created on first read and reused. Since equality uses device id and index, two
		/// interfaces on the same channel yield equal ids.
		/// </summary>
		public HeatsinkId IdHeatsink {
			get {
				if (cachedHeatsinkId == null) {
					// Built from the same device id that getIdentifier uses, read from the cache.
					cachedHeatsinkId = new MultiCalHeatsinkId (CommonDeviceCache.IdDevice, index);
				}
				return cachedHeatsinkId;
			}
		}

		public bool StartDynamicCalibration () {
			// Checks the device state first and returns false, without calling the device, if a
			// dynamic calibration is already running.
			if (IsPerformingDynamicCalibration) {
				return false;
			}
			device.StartRawDynamicsCalibration (index, true);
			return true;
		}

		public bool StopDynamicCalibration () {
			if (!IsPerformingDynamicCalibration) {
				return false;
			}

			device.AbortRawDynamicsCalibration (index);

			return true;
		}

		public bool IsPerformingDynamicCalibration {
			get {
				// A missing value, or one that is not a BooleanValue, counts as not calibrating.
				BooleanValue val = device.GetValue ("volatileData.publicData.stateData.calorimeters[" + index + "].isCalibratingRawDyn") as BooleanValue;
				if (val == null) {
					return false;
				}
				return val.GetRaw ();
			}
		}

		public TimeSpan? DynamicCalibrationEstimatedTimeLeft {
			get {
				double t = device.GetRemainingDurationCalibration (m_indexArray);
				// The negated test maps zero, negative and NaN to null; only a positive number of
				// seconds becomes a TimeSpan.
				if (!(t > 0)) {
					return null;
				}
				return TimeSpan.FromSeconds (t);
			}
		}

		public void UseDynamicallyCorrectedSignal () {
			// Corrected and Raw (set by useRawHeatFlowSignal) are alternative measurement types
			// for the channel, so each call replaces the other.
			device.SetMeasurementType (index, MultiMeasurementType.Corrected);
		}

		public bool IsUsingDynamicallyCorrectedSignal () {
			return device.GetMeasurementType (index) == MultiMeasurementType.Corrected;
		}

		public TimeValue TimeLastCalibrated {
			get {
				string path = device.GetPathPublicADHardwareData (index);
				// Direct cast: a value of another type throws, and a missing value stays null.
				return (TimeValue) device.GetValue (path + ".dynamicCorrection.timeLastCalibration");
			}
		}

		public EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationStarted {
			get {
				return m_dynamicCalibrationStarted.Collection;
			}
		}

		public EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationEnded {
			get {
				return m_dynamicCalibrationEnded.Collection;
			}
		}

		public EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationFailed {
			get {
				return m_dynamicCalibrationFailed.Collection;
			}
		}

		//--------------------------------IDefineRawHeatFlowInterface method--
		public void useRawHeatFlowSignal () {
			device.SetMeasurementType (index, MultiMeasurementType.Raw);
		}

		public bool isUsingRawHeatFlowSignal () {
			return device.GetMeasurementType (index) == MultiMeasurementType.Raw;
		}
		//--------------------------------------------------------------------

		//--------------------------------IHeaterPulseInterface method--
		public bool HasHeater (CalibrationHeater heater) {

			// Reports every heater as present without asking the device.
			return true;
		}

		public double StartHeaterPulse (double power, double duration, CalibrationHeater heater, HeaterPulseCompletedListener completionListener) {
			try {
				// Argument order differs from this method's: index and heater come before power
				// and duration.
				double result = device.StartHeaterPulse (index, heater, power, duration, completionListener);
				return result;
			} catch (Com.Rpc.RPCException) {
				// An RPC failure is turned into a return value of 0 instead of an exception.
				return 0;
			}
		}

		public void AbortHeaterPulse () {
			device.StopHeaterPulse (index);
		}

		public DoubleEx GetCurrentHeaterOutput () {
			return device.GetCurrentHeaterOutput (index);
		}
		//--------------------------------------------------------------------

		//--------------------------------IHeatFlowGainCalibrationInterface method--
		public void StartHeatFlowGainCalibration () {
			device.StartHeatFlowGainCalibration (index, false, true);
		}

		public void AbortHeatFlowGainCalibration () {
			device.StopHeatFlowGainCalibration (index);
		}

		public TimeSpan? GainCalibrationEstimatedTimeLeft {
			get {
				// Same source and null rule as DynamicCalibrationEstimatedTimeLeft.
				double t = device.GetRemainingDurationCalibration (m_indexArray);
				if (!(t > 0)) {
					return null;
				}
				return TimeSpan.FromSeconds (t);
			}
		}

		public double TimeBeforeSample {
			get {
				return device.GainCalibrationTimeBeforeSample;
			}
		}

		public double SampleDuration {
			get {
				return device.GainCalibrationSampleDuration;
			}
		}

		public double OutputPower {
			get {
				return device.GainCalibrationOutputPower;
			}
		}

		public double IntegralPulseDuration {
			get {
				return device.GetGainCalibrationIntegralPulseDuration (index);
			}
		}

		public double IntegralPulsePower {
			get {
				return device.GetGainCalibrationIntegralPulsePower (index);
			}
		}

		public double IntegralTrailDuration {
			get {
				return device.GetGainCalibrationIntegralTrailDuration (index);
			}
		}

		public double PausePulseTillSpecs {
			get {
				// Fixed at zero for this device.
				return 0;
			}
		}


		//-------------------------------------------------------------
		//--------------------------------Others--------------------------
		//-------------------------------------------------------------

		protected object callListener (IEventListener listener, object data) {
			return null; //not used..
		}

		public DataSet getDataSet () {
			return null;
		}
		//------------------------------------Calorimeter Interfaces-----------------------
		//------------------------------------------------------------------------------
		//------------------------------------------------------------------------------
		//------------------------------IDefineOffsetInterface methods-------------------

		public void setOffset (double offset, bool relative, IDefineOffsetListener listener) {

			try {
				// The listener is added, and activation refreshed, before the device call, so it
				// is already in the list when OnOffsetSet runs. If the call then throws an RPC
				// exception, the error is swallowed and the listener stays registered.
				if (listener != null) {
					lock (offsetSingleCallListeners) {
						offsetSingleCallListeners.Add (listener);
					}
					UpdateActive ();
				}
				device.SetOffset (index, offset, relative);

			} catch (Com.Rpc.RPCException) {
			}
		}

		public void setOffset (double offset, bool relative) {
			setOffset (offset, relative, null);
		}

		public void defineGain (double measuredSignal, double output) {
			try {
				device.DefineGain (index, measuredSignal, output);
			} catch (Com.Rpc.RPCException) {
			}
		}

		public void MulticastRawDynamicCalibrationStarted (AbsTime absTime) {
			m_dynamicCalibrationStarted.Invoke (this, new AbsTimeEventArgs (absTime));
		}

		public void MulticastRawDynamicCalibrationDone (AbsTime absTime) {
			m_dynamicCalibrationEnded.Invoke (this, new AbsTimeEventArgs (absTime));
		}

		public void MulticastRawDynamicCalibrationAborted (AbsTime absTime) {
			m_dynamicCalibrationFailed.Invoke (this, new AbsTimeEventArgs (absTime));
		}

		public void OnOffsetSet (AbsTime absTime, double newOffset, double oldOffset) {
			lock (offsetSingleCallListeners) {
				// Counts down from the last listener; each one gets the time as a double and the
				// new and old offsets while the lock is held.
				for (int i = offsetSingleCallListeners.Count; --i >= 0;) {
					((IDefineOffsetListener) offsetSingleCallListeners [i]).offsetChanged (absTime.ToDouble (), newOffset, oldOffset);
				}
				// Clearing makes every registration single-use; UpdateActive then runs outside the
				// lock.
				offsetSingleCallListeners.Clear ();
			}
			UpdateActive ();
		}
		//------------------------------------------------------------------------------
		//------------------------------------------------------------------------------
		//--------------------------------IDefineGainInterface methods-------------------

		public void OnGainAndOffsetSet (AbsTime absTime, double newGain, double newOffset, double oldGain, double oldOffset) {
			// Holds the lock on the gain-and-offset list while notifying, then empties that list
			// and calls UpdateActive outside the lock.
			lock (gainAndOffsetSingleCallListeners) {
				for (int i = gainAndOffsetSingleCallListeners.Count; --i >= 0;) {
					((IDefineGainListener) offsetSingleCallListeners [i]).gainAndOffsetChanged (absTime.ToDouble (), newGain, newOffset, oldGain, oldOffset);
				}
				gainAndOffsetSingleCallListeners.Clear ();
			}
			UpdateActive ();

		}
		//------------------------------------------------------------------------------
		//------------------------------------------------------------------------------
		//------------------------------IReadTargetTemperatureInterface methods-------------------

		public double getTargetTemperature () {
			Device dev = device.ThermostatDevice;
			// NaN when the device has no thermostat or its thermostat cannot read a target
			// temperature.
			if (dev is ITargetTemperatureReader) {
				return ((ITargetTemperatureReader) dev).readTargetTemperature ();
			} else {
				return double.NaN;
			}
		}
		//------------------------------------------------------------------------------

		public void SelectNonDifferentialMeasurement (NonDifferentialMeasurement nonDifferentialMeasurement) {
			// SeparateAndDifferential writes 1 and OnlyDifferential writes 0 into the channel's measurementSelection setting;
			// any other value leaves it untouched.
			IntegerValue v = (IntegerValue) device.GetValue ("persistentData.publicData.settings[" + index + "].measurementSelection");
			// The value object is changed in place with Set; no separate write call to the device
			// follows.
			switch (nonDifferentialMeasurement) {
			case NonDifferentialMeasurement.SeparateAndDifferential:
				v.Set (1);
				break;
			case NonDifferentialMeasurement.OnlyDifferential:
				v.Set (0);
				break;
			}
		}

		/// <summary>
		/// Static table keyed by calorimeter type and reference type. Balanced 20 ml returns three
		/// values at once. Any other balanced case continues into the unbalanced selection below: a
		/// 20 ml type gets the two-value specs, seven listed reference types give null, and Ref3g
		/// or any other type gets (4e-7, 1.05e-6, 1.1e-6).
		/// </summary>
		public static CalorimeterSpecs GetCalorimeterSpecs (MultiCalCalorimeterType multiCalCalType, MultiCalReferenceType referenceType, bool balanced) {
			CalorimeterSpecs specs = null;
			if (balanced) {
				if (multiCalCalType == MultiCalCalorimeterType._3226_20ml) {
					return new CalorimeterSpecs (1e-6, 5e-7, 1e-6);
				}
				specs = null; //not yet specified,
			}
			if (multiCalCalType == MultiCalCalorimeterType._3226_20ml) {
				specs = new CalorimeterSpecs (2e-6, 1.6375e-6);

			} else {
				switch (referenceType) {
				case MultiCalReferenceType._4ml_Glass3ml_RefDot2g:
				case MultiCalReferenceType._4ml_Glass3ml_Ref2g:
				case MultiCalReferenceType._4ml_Glass4ml_Ref2g:
				case MultiCalReferenceType._20ml_Ref4:
				case MultiCalReferenceType._4ml_Glass4ml_Ref2Dot8g:
				case MultiCalReferenceType._4ml_Steel4ml_RefDot5g:
				case MultiCalReferenceType._4ml_Steel4ml_Ref2g:
					specs = null;
					break;
				case MultiCalReferenceType._4ml_Glass3ml_Ref3g:
					return new CalorimeterSpecs (4e-7, 1.05e-6, 1.1e-6);
				default:
					return new CalorimeterSpecs (4e-7, 1.05e-6, 1.1e-6);
				}
			}
			return specs;
		}

		public CalorimeterSpecs GetSpecs (bool balanced) {
			// The type is a guess from the device and may be null.
			MultiCalCalorimeterType? multiCalCalType = device.GuessCalorimeterType (index);
			// A null guess counts as not 20 ml, so it falls to the reference-type choices.
			bool is20ml = multiCalCalType != null && (MultiCalCalorimeterType) multiCalCalType == MultiCalCalorimeterType._3226_20ml;
			MultiCalReferenceType referenceType = device.GetReferenceType (index);

			// Unlike the static GetCalorimeterSpecs, this never returns null. Balanced non-20 ml
			// channels all get (2e-7, 2e-7, 2.25e-7), since both branches return the same values.
			if (balanced) {
				if (is20ml) {
					return new CalorimeterSpecs (1e-6, 5e-7, 1e-6);
				} else if (referenceType == MultiCalReferenceType._4ml_Glass3ml_RefDot2g) {
					return new CalorimeterSpecs (2E-7, 2e-7, 2.25E-7);
				} else {
					return new CalorimeterSpecs (2E-7, 2e-7, 2.25E-7);
				}
			} else {
				if (is20ml) {
					return new CalorimeterSpecs (2e-6, 1.6375e-6);
				} else {
					// Unbalanced non-20 ml specs per reference type; unlisted types share the
					// Ref3g values.
					switch (referenceType) {
						//unbalanced
					case MultiCalReferenceType._4ml_Glass3ml_RefDot2g:
						return new CalorimeterSpecs (4e-7, 5e-7, 5.4e-7);
					case MultiCalReferenceType._4ml_Glass3ml_Ref2g:
					case MultiCalReferenceType._20ml_Ref4:
						return new CalorimeterSpecs (4e-7, 6.55e-7, 6.9e-7);
					case MultiCalReferenceType._4ml_Glass4ml_Ref2g:
						return new CalorimeterSpecs (4e-7, 7.1e-7, 7.4e-7);
					case MultiCalReferenceType._4ml_Steel4ml_Ref2g:
						return new CalorimeterSpecs (6e-7, 1.2e-6, 1.24e-6);
					case MultiCalReferenceType._4ml_Glass4ml_Ref2Dot8g:
						return new CalorimeterSpecs (4.5e-7, 7.8e-7, 8.2e-7);
					case MultiCalReferenceType._4ml_Steel4ml_RefDot5g:
						return new CalorimeterSpecs (4e-7, 8e-7, 8.5e-7);
					case MultiCalReferenceType._4ml_Glass3ml_Ref3g:
						return new CalorimeterSpecs (4e-7, 1.05e-6, 1.1e-6);
					default:
						return new CalorimeterSpecs (4e-7, 1.05e-6, 1.1e-6);
					}
				}
			}
		}

		public double? FullRange {
			get {
				// Passed through from the device and may be null.
				return device.GetFullRange (index);
			}
		}

		public double? CalibrationRange {
			get {
				return device.GetCalibrationRange (index);
			}
		}
	}
}
