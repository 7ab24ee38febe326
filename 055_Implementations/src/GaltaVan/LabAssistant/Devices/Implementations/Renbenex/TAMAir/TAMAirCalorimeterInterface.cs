/*
 * Presents one channel of a shared TAMAirDevice as a calorimeter device interface. Nearly every
 * operation is forwarded to the device together with this channel's zero-based index, and device
 * plus index together define identity, ordering, display names, recreation data and history keys.
 * Activation registers the interface with the device under its index, and deactivation removes it.
 * Offset changes and raw-dynamics calibration progress come back through the public OnOffsetSet,
 * OnGainAndOffsetSet and Multicast methods. Those methods fan out to one-shot listener lists or to
 * the three event dispatchers, and UpdateActive is called whenever a listener list changes.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.Implementations.Common;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	public class TAMAirCalorimeterInterface : DeviceInterface,
											  IDefineRawHeatFlowInterface,
											  IDefineDynamicCorrectionInterface,
											  IDefineGainInterface,
											  IDefineOffsetInterface,
											  IReadTargetTemperatureInterface,
											  ICalorimeterSignalInterface,
											  ISignalConditionsProvider,
											  IHeaterPulseInterface,
											  IHeatFlowGainCalibrationInterface,
											  ICalorimeterSpecsInterface
	{
		/// <summary>
		/// Shared device object; several interfaces with different indexes can point to the same
		/// instance.
		/// </summary>
		private TAMAirDevice device;
		/// <summary>
		/// Zero-based channel index; user-facing names show index + 1.
		/// </summary>
		private int index;
		/// <summary>
		/// String form of index, used as the suffix of getIdentifier.
		/// </summary>
		private string id;

		public static readonly DeviceCapabilityCollection DefaultCapabilities =
			new DeviceCapabilityCollection(new DeviceCapabilityId[] { CalorimeterCapabilityIds.CalorimeterSignal,
																	  CalorimeterCapabilityIds.DefineRawHeatFlow,
																	  CalorimeterCapabilityIds.DefineDynamicCorrection,
																	  CalorimeterCapabilityIds.DefineOffset,
																	  ThermostatCapabilityIds.ReadTargetTemperature,
																	  CalorimeterCapabilityIds.HeatFlowGainCalibration });

		/// <summary>
		/// One-shot listeners queued by setOffset; OnOffsetSet notifies and then removes all of
		/// them, so each one fires at most once.
		/// </summary>
		private List<IDefineOffsetListener> offsetSingleCallListeners = new List<IDefineOffsetListener>();
		/// <summary>
		/// Drained and cleared by OnGainAndOffsetSet in the same one-shot way as the offset list.
		/// </summary>
		private List<IDefineGainListener> gainAndOffsetSingleCallListeners = new List<IDefineGainListener>();
		/// <summary>
		/// Single-element array holding index, reused for device calls that take a list of
		/// channels.
		/// </summary>
		private readonly int[] m_indexArray;
		private bool isListening;
		private string name;
		private string shortName;

		private CommonDeviceCache commonDeviceCache;

		/// <summary>
		/// Cache for device id string.
		/// </summary>
		private string idDevice;

		private EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationStarted = new EventDispatcher<AbsTimeEventArgs>();
		private EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationEnded = new EventDispatcher<AbsTimeEventArgs>();
		private EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationFailed = new EventDispatcher<AbsTimeEventArgs>();

		/// <summary>
		/// Besides storing its arguments, each constructor must call InitEventHandlers so that the
		/// dispatchers and the offset listener list take part in activation.
		/// </summary>
		public TAMAirCalorimeterInterface(ServerConnection connection, TAMAirDevice device, int index) : base(connection)
		{
			this.device = device;
			this.index = index;
			this.id = "" + index;
			m_indexArray = new int[] { index };
			InitEventHandlers();
		}


		/// <summary>
		/// Create a TAMAirCalorimeterInterface from a recreation value,
		/// created by a getRecreationData() call.
		/// </summary>
		/// <param name="deviceManager"></param>
		/// <param name="value">The recreation data, a DataSet with keys idDevice and idCalorimeter. </param>
		public TAMAirCalorimeterInterface(ServerConnection connection, DeviceManager deviceManager, Value value) : base(connection)
		{
			// The direct cast throws InvalidCastException if the value is not a DataSet. The keys
			// read here are the ones written by GetRecreationDataImpl.
			DataSet values = (DataSet)value;
			string idDev = values.getString("idDevice");
			Device dev = deviceManager.GetDeviceWithId(idDev);

			// A device that is still pending counts as not found, so recreation fails until the
			// real device exists.
			if (dev == null || dev is PendingDevice)
			{
				throw new DeviceNotFoundException(idDev);
			}
			this.device = (TAMAirDevice)dev;
			this.index = values.getRawInteger("idCalorimeter");
			this.id = "" + index;
			m_indexArray = new int[] { index };
			InitEventHandlers();
		}

		private void InitEventHandlers()
		{
			AddActivationDispatcher(m_dynamicCalibrationStarted);
			AddActivationDispatcher(m_dynamicCalibrationEnded);
			AddActivationDispatcher(m_dynamicCalibrationFailed);
			
			AddActivationCollection(offsetSingleCallListeners);
		}

		/// <summary>
		/// Registering under index lets the device route this channel's callbacks, such as
		/// OnOffsetSet, to this object.
		/// </summary>
		protected override void OnActivated()
		{
			device.AddInterface(index, this);
			ServerSponsoredMbrObject.AddSponsorTo(this);
		}

		protected override void OnDeactivated()
		{
			device.RemoveInterface(index, this);
			ServerSponsoredMbrObject.RemoveSponsorFrom(this);
		}

		/// <summary>
		/// Fetched lazily on first use and then reused; Name, ShortName and getIdentifier all read
		/// through it.
		/// </summary>
		private CommonDeviceCache CommonDeviceCache
		{
			get
			{
				if (commonDeviceCache == null)
				{
					commonDeviceCache = GaltaVan.LabAssistant.Devices.CommonDeviceCache.GetCache(device);
				}
				return commonDeviceCache;
			}
		}

		public override string Name
		{
			get
			{
				if (name == null)
				{
					string format = LabAssistantResources.GetDefaultString("mc_deviceAndCh#");
					// The channel number is one-based, so index 0 is formatted as "1". The result
					// is cached, so a later device rename is not picked up.
					name = string.Format(format, this.CommonDeviceCache.Name, "" + (index + 1));
				}
				return name;
			}
		}

		public override string ShortName
		{
			get
			{
				if (shortName == null)
				{
					string devShortName = this.CommonDeviceCache.ShortName;
					// A null or empty device short name falls back to the generic channel format;
					// otherwise index 2 gives "<short>:3".
					if (devShortName != null && devShortName.Length > 0)
					{
						shortName = devShortName + ":" + (index + 1);
					}
					else
					{
						string format = LabAssistantResources.GetDefaultString("mc_ch#");
						shortName = string.Format(format, "" + (index + 1));
					}
				}
				return shortName;
			}
		}

		public override string getTypeIdentifier()
		{
			return "calorimeter.multi.tamAir";
		}

		/// <summary>
		/// The device id is cached on first call. For a device id D and index 2 the result is
		/// "D-2".
		/// </summary>
		public override string getIdentifier()
		{
			if (idDevice == null)
			{
				idDevice = CommonDeviceCache.IdDevice;
			}
			return idDevice + "-" + id;
		}

		/// <summary>
		/// Exact type comparison, so subclasses never match. Device references are compared, not
		/// device ids.
		/// </summary>
		public override bool IsSameInterface(DeviceInterface other)
		{
			return other.GetType() == typeof(TAMAirCalorimeterInterface) &&
				((TAMAirCalorimeterInterface)other).device == this.device &&
				((TAMAirCalorimeterInterface)other).index == this.index;
		}

		/// <summary>
		/// The cast throws for other interface types. Interfaces on different devices compare as 0,
		/// so only channels of the same device are ordered.
		/// </summary>
		public override int CompareTo(DeviceInterface other)
		{
			TAMAirCalorimeterInterface otherC = (TAMAirCalorimeterInterface)other;
            if (otherC.device == this.device)
            {
                if (this.index < otherC.index)
                {
                    return -1;
                }
                else if (this.index > otherC.index)
                {
                    return 1;
                }
            }
			return 0;
		}

		/// <summary>
		/// The keys must stay in step with the recreation constructor.
		/// </summary>
		protected override Value GetRecreationDataImpl()
		{
			DataSet recreationData = new DataSet();
			recreationData.setString("idDevice", CommonDeviceCache.IdDevice);
			recreationData.setInteger("idCalorimeter", index);
			return recreationData;
		}

		public int getCalorimeterIndex()
		{
			return index;
		}

		public override Device[] getDevices()
		{
			return new Device[] { device };
		}

		public override DeviceCapabilityCollection Capabilities
		{
			get
			{
				return DefaultCapabilities;
			}
		}

		public override bool IsContainerConfigured(string deviceType, DeviceCapabilityId[] capabilities)
		{
			return true;
		}

		public SignalConditionsSettings GetSignalConditionsSettings(SignalConditionsLevel level)
		{
			return device.GetSignalConditionsSettings(level);
		}

		/// <summary>
		/// Returns null when the device does not grant the channel lock; otherwise the device lock
		/// is wrapped.
		/// </summary>
		public override AcquiredDeviceLock Lock(string lockDescription, DeviceInterfaceLockType lockType)
		{
			AcquiredRemoteLock newDevLock = device.LockChannel(index, lockDescription, lockType);
			if (newDevLock != null)
			{
				return new AcquiredDeviceLock(newDevLock);
			}
			return null;
		}

		/// <summary>
		/// Comparison is exact and case-sensitive. Unknown names return null, and a null name
		/// throws because Equals is called on it.
		/// </summary>
		public override Value getValue(string name)
		{
			if (name.Equals("currentSignal"))
			{
				return device.GetCurrentSignal(index);
			}
			else if (name.Equals("heatFlowGainCalibrationData"))
			{
				return device.GetHeatFlowGainCalibrationData(index);
			}
			else if (name.Equals("heaterPulseData"))
			{
				return device.GetHeaterPulseData(index);
			}
			return null;
		}

		/// <summary>
		/// The four device-wide keys are passed through unchanged. Any other key is scoped to the
		/// channel, so "signal" on index 1 becomes "channels[1].signal".
		/// </summary>
		public override Value getHistory(string key)
		{
			if (key == "heatsinkTopTemperature" ||
				key == "heatsinkBottomTemperature" ||
				key == "roomTemperature" ||
				key == "uHeaterRef")
			{
				return device.GetHistory(key);
			}
			return device.GetHistory("channels[" + index + "]." + key);
		}

		/// <summary>
		/// Channel-specific keys with their own resource strings are resolved here. Other keys,
		/// such as "rawU", are looked up on the device using the same scoping rule as getHistory.
		/// </summary>
		public override string getLocalizedHistoryName(string key)
		{
			if (key.Equals("signal"))
			{
				return (LabAssistantResources.GetDefaultString("signal"));
			}
			else if (key.Equals("ampouleATemperature"))
			{
				return (LabAssistantResources.GetDefaultString("tam2MultiCalAmpouleATemperature"));
			}
			else if (key.Equals("rawP"))
			{
				return (LabAssistantResources.GetDefaultString("tam2MultiCalRawSignal"));
			}
			else if (key.Equals("rawAD"))
			{
				return (LabAssistantResources.GetDefaultString("tam2MultiCalRawAD"));
			}
			else if (key.Equals("rawSignalSideA"))
			{
				return (LabAssistantResources.GetDefaultString("tam2MultiCalRawSignalSideA"));
			}
			else if (key.Equals("rawSignalSideB"))
			{
				return (LabAssistantResources.GetDefaultString("tam2MultiCalRawSignalSideB"));
			}
			else if (key == "heatsinkTopTemperature" ||
				key == "heatsinkBottomTemperature" ||
				key == "roomTemperature" ||
				key == "uHeaterRef")
			{
				return device.GetHistoryLocalizedName(key);
			}
			return device.GetHistoryLocalizedName("channels[" + index + "]." + key);
		}

		public override string GetHistoryHeritage(string key)
		{
			return null;
		}

		public override string[] getHistories()
		{
			// Mixes channel-level keys with the four device-wide keys that getHistory passes
			// through unscoped.
			return new string[]{"signal", "rawP", "rawU", "rawAD",
				"rawSignalSideA", "rawSignalSideB", "heatsinkTopTemperature",
				"heatsinkBottomTemperature", "roomTemperature", "uHeaterRef"};
		}

		public override string[] getInterestingHistories()
		{
			return new string[] { "signal" };
		}

		public override SerializableValue GetDeviceInformation()
		{
			SerializableValue info = device.GetDeviceInformation(index);
			return info;
		}

		// IDefineRawHeatFlowInterface implementation
		public void useRawHeatFlowSignal()
		{
			device.SetMeasurementType(index, MeasurementType.Raw);
		}

		public bool isUsingRawHeatFlowSignal()
		{
			return device.GetMeasurementType(index) == MeasurementType.Raw;
		}

		// IHeaterPulseInterface implementation
		public bool HasHeater(CalibrationHeater heater)
		{
			// Only heater A is reported, which matches the only heater StartHeaterPulse accepts.
			return heater == DeviceTypes.Calorimeters.CalibrationHeater.A;
		}

		public double StartHeaterPulse(double power, double duration, CalibrationHeater heater, HeaterPulseCompletedListener completionListener)
		{
			// The power argument is used only to reject zero and is not passed to the device. In
			// the rejected case the listener is called synchronously with zeros before 0 is
			// returned.
			if (heater != DeviceTypes.Calorimeters.CalibrationHeater.A || power == 0.0)
			{
				// External heaters and zero power heater pulses are not supported
				completionListener.HeaterPulseCompleted(this, new HeaterPulseCompletedEventArgs(0, 0, heater));
				return 0.0;
			}
			else
			{
				// Returns the power reported by the device for the started pulse.
				double currentPower = device.StartHeaterPulse(duration, completionListener);
				return currentPower;
			}
		}

		public void AbortHeaterPulse()
		{
			device.StopHeaterPulse();
		}

		public DoubleEx GetCurrentHeaterOutput()
		{
			return device.GetTypicalCurrentHeaterOutput();
		}

		// IHeatFlowGainCalibrationInterface implementation
		public void StartHeatFlowGainCalibration()
		{
			// A fresh single-index array is built here, while the remaining-time query uses
			// m_indexArray.
			device.StartHeatFlowGainCalibration(new int[] { index }, true);
		}

		public void AbortHeatFlowGainCalibration()
		{
			device.StopHeatFlowGainCalibration(this.index);
		}

		public TimeSpan? GainCalibrationEstimatedTimeLeft
		{
			get
			{
				// Zero or negative remaining seconds are reported as null, meaning no estimate.
				// The same device query backs DynamicCalibrationEstimatedTimeLeft.
				double estimatedTimeLeft = device.GetRemainingDurationCalibration(m_indexArray);
				return estimatedTimeLeft > 0
					? (TimeSpan?)TimeSpan.FromSeconds(estimatedTimeLeft)
					: null;
			}
		}

		public double TimeBeforeSample
		{
			get
			{
				return device.GainCalibrationTimeBeforeSample;
			}
		}

		public double SampleDuration
		{
			get
			{
				return device.GainCalibrationSampleDuration;
			}
		}

		public double OutputPower
		{
			get
			{
				return device.GainCalibrationOutputPower;
			}
		}

		public double IntegralPulseDuration
		{
			get
			{
				return device.GainCalibrationIntegralPulseDuration;
			}
		}

		public double IntegralPulsePower
		{
			get
			{
				return device.GainCalibrationIntegralPulsePower;
			}
		}

		public double IntegralTrailDuration
		{
			get
			{
				return device.GainCalibrationIntegralTrailDuration;
			}
		}

		public double PausePulseTillSpecs
		{
			get
			{
				// 3 × 60 × 60 = 10800 seconds.
				return 3 * 60 * 60; // 3h
			}
		}

		protected object callListener(IEventListener listener, Object data)
		{
			return null;
		}

		public DataSet getDataSet()
		{
			return null;
		}

		public void setOffset(double offset, bool relative, IDefineOffsetListener listener)
		{
			// The listener is queued before the device call, so a notification raised during
			// SetOffset already finds it. UpdateActive runs only when a listener was added.
			if (listener != null)
			{
				lock (offsetSingleCallListeners)
				{
					offsetSingleCallListeners.Add(listener);
				}
				UpdateActive();
			}
			device.SetOffset(index, offset, relative);

		}

		public void setOffset(double offset, bool relative)
		{
			setOffset(offset, relative, null);
		}

		public void defineGain(double measuredSignal, double output)
		{
			device.DefineGain(index, measuredSignal, output);
		}

		public void OnOffsetSet(AbsTime absTime, double newOffset, double oldOffset)
		{
			lock (offsetSingleCallListeners)
			{
				// Listeners are invoked newest-first while the lock is held, then the whole list
				// is cleared. UpdateActive runs after the lock is released.
				int count = offsetSingleCallListeners.Count;
				while (--count >= 0)
				{
					// The event time is passed to listeners as a double.
					offsetSingleCallListeners[count].offsetChanged(absTime.ToDouble(), newOffset, oldOffset);
				}
				offsetSingleCallListeners.Clear();
			}
			UpdateActive();
		}

		public void OnGainAndOffsetSet(AbsTime absTime, double newGain, double newOffset, double oldGain, double oldOffset)
		{
			lock (gainAndOffsetSingleCallListeners)
			{
				int count = gainAndOffsetSingleCallListeners.Count;
				while (--count >= 0)
				{
					gainAndOffsetSingleCallListeners[count].gainAndOffsetChanged(absTime.ToDouble(), newGain, newOffset, oldGain, oldOffset);
				}
				gainAndOffsetSingleCallListeners.Clear();
			}
			UpdateActive();
		}

		public HeatsinkId IdHeatsink
		{
			get { return null; }
		}

		// IReadTargetTemperatureInterface implementation
		public double getTargetTemperature()
		{
			// The result is NaN when the thermostat does not implement ITargetTemperatureReader,
			// and also when it is null.
			Device thermostat = device.ThermostatDevice;

			if (thermostat is ITargetTemperatureReader)
			{
				return ((ITargetTemperatureReader)thermostat).readTargetTemperature();
			}
			return Double.NaN;
		}

		public CalorimeterSpecs GetSpecs(bool balanced)
		{
			// The balanced flag does not affect the result. For example, 100 ml gives 8e-5, 4e-5
			// and 45e-6, while 20 ml and any unknown type give 40e-6, 10e-6 and 23e-6.
			CalorimeterType type = device.GetCalorimeterType();
			switch (type)
			{
				case CalorimeterType.TAMAir20ml:
					return new CalorimeterSpecs(40 * Math.Pow(10, -6),/* maxHeatFlow */
												10 * Math.Pow(10, -6),/* shortTermStability */
												23 * Math.Pow(10, -6) /* longTermStability */);

				case CalorimeterType.TAMAir100ml:
					return new CalorimeterSpecs(8 * Math.Pow(10, -5),/* maxHeatFlow */
												4 * Math.Pow(10, -5),/* shortTermStability */
												45 * Math.Pow(10, -6)/* longTermStability */);

				default:
					// Unknown calorimeter type, use the specs of the 20 ml calorimeter
					return new CalorimeterSpecs(40 * Math.Pow(10, -6),/* maxHeatFlow */
												10 * Math.Pow(10, -6),/* shortTermStability */
												23 * Math.Pow(10, -6) /* longTermStability */);
			}
		}

		//======== IDefineDynamicCorrectionInterface ========================
		public bool StartDynamicCalibration()
		{
			// The result is always true; the device call's outcome is not checked here.
			device.StartRawDynamicsCalibration(m_indexArray, true);
			return true;
		}

		public bool StopDynamicCalibration()
		{
			// The abort call takes no index, so it acts on the device rather than on this channel
			// alone. It also always returns true.
			device.AbortRawDynamicsCalibration();
			return true;
		}

		public bool IsPerformingDynamicCalibration
		{
			get
			{
				// This reads a device-level state flag rather than a per-channel one. A missing or
				// non-boolean value is treated as false.
				BooleanValue isCalibrating =
					device.GetValue("volatileData.publicData.stateData.isCalibratingRawDyn") as BooleanValue;

				if (isCalibrating == null)
				{
					return false;
				}
				return isCalibrating.GetRaw();
			}
		}

		public TimeSpan? DynamicCalibrationEstimatedTimeLeft
		{
			get
			{
				double estimatedTimeLeft =
					device.GetRemainingDurationCalibration(m_indexArray);

				return estimatedTimeLeft > 0
					? (TimeSpan?)TimeSpan.FromSeconds(estimatedTimeLeft)
					: null;
			}
		}

		public void UseDynamicallyCorrectedSignal()
		{
			device.SetMeasurementType(index, MeasurementType.Corrected);
		}

		public bool IsUsingDynamicallyCorrectedSignal()
		{
			return device.GetMeasurementType(index) == MeasurementType.Corrected;
		}

		public GaltaVan.DataSets.TimeValue TimeLastCalibrated
		{
			get 
			{
				string path = device.GetPathPublicADHardwareData(index);
				// The channel's hardware path is extended with the calibration-time field. The
				// direct cast throws if the stored value is not a TimeValue.
				return (TimeValue)device.GetValue(path + ".dynamicCorrection.timeLastCalibration");
			}
		}

		/// <summary>
		/// These expose only the subscription side of the dispatchers; the events are raised by the
		/// Multicast methods below.
		/// </summary>
		public EventHandlerCollection<global::GaltaVan.Util.AbsTimeEventArgs> DynamicCalibrationStarted
		{
			get { return m_dynamicCalibrationStarted.Collection; }
		}

		public EventHandlerCollection<global::GaltaVan.Util.AbsTimeEventArgs> DynamicCalibrationEnded
		{
			get { return m_dynamicCalibrationEnded.Collection; }
		}

		public EventHandlerCollection<global::GaltaVan.Util.AbsTimeEventArgs> DynamicCalibrationFailed
		{
			get { return m_dynamicCalibrationFailed.Collection; }
		}

		//========================================================
		// Others
		public void MulticastRawDynamicCalibrationStarted(AbsTime absTime)
		{
			// Each of these methods raises one dispatcher with this interface as the sender,
			// wrapping the given time in AbsTimeEventArgs.
			m_dynamicCalibrationStarted.Invoke(this, new AbsTimeEventArgs(absTime));
		}

		public void MulticastRawDynamicCalibrationDone(AbsTime absTime)
		{
			m_dynamicCalibrationEnded.Invoke(this, new AbsTimeEventArgs(absTime));
		}

		public void MulticastRawDynamicCalibrationAborted(AbsTime absTime)
		{
			m_dynamicCalibrationFailed.Invoke(this, new AbsTimeEventArgs(absTime));
		}
	}
}
