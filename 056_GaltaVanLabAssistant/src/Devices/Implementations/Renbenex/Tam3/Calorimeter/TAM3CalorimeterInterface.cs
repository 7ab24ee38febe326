/*
 * Exposes one calorimeter device to clients as a server-side device interface, passing almost
 * every call straight to that device. An instance is built either from a device reference or from
 * persisted recreation data, which is the device id looked up in a DeviceManager. On activation it
 * registers itself with the device, and the device then calls the multicast methods to fire the
 * dynamic-calibration dispatchers or notify the one-shot offset listeners. Reads go through
 * data-set paths, and most of them turn a DataSetException into false; most commands ignore an
 * RPCException. The raw, corrected, plain-feedback and controlled-feedback signal selectors all
 * write one persisted measurement type, so choosing one replaces the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;
using GaltaVan.Util;
using GaltaVan.Utility;
using GaltaVan.LabAssistant.Security;
using DeviceInterface=GaltaVan.LabAssistant.Devices.DeviceInterface;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Users;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {

	/// <summary> The server-side interface for the TAM3CalorimeterDevice. </summary>
	public class TAM3CalorimeterInterface : DeviceInterface, IDefineDynamicCorrectionInterface,
																	IDefineFeedbackInterface, 
																	IDefineRawHeatFlowInterface, IDefineGainInterface, IDefineOffsetInterface, 
																	IFeedbackControlInterface, IReadTargetTemperatureInterface,
																	ICalorimeterSignalInterface, ISignalConditionsProvider,
																	IHeaterPulseInterface, 
																	IHeatFlowGainCalibrationInterface, IInjectionReceptacleInterface,
																	IDefineNonDifferentialMeasurementInterface, ICalorimeterSpecsInterface,
																	IEquilibrateInterface, ICalibrationRangeInterface
	{
		/// The device implementing the functionality of this interface.
		protected TAM3CalorimeterDevice device;
			
		/// The capabilities... Worth caching since it should not be changed during runtime.
		internal static readonly DeviceCapabilityCollection DefaultCapabilities;

		// IMPORTANT Don't change identifier. Is referenced in persisted data.
		private string idDevice;
		private bool isListening = false;

		// ---------------------------------------------------------------------
		// Multicast event helpers
		// ---------------------------------------------------------------------
		private ArrayList dynCorrListeners = new ArrayList();
		/// <summary>
		/// Holds listeners passed to setOffset; multicastOffsetSet calls each of them once and then
		/// empties the list, and both methods lock on the list itself.
		/// </summary>
		private ArrayList offsetSingleCallListeners = new ArrayList();

		/// <summary>
		/// These three dispatchers back the DynamicCalibrationStarted, Ended and Failed properties
		/// and are fired by the matching multicastRawDynamicCalibration methods.
		/// </summary>
		private EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationStarted = new EventDispatcher<AbsTimeEventArgs>();
		private EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationEnded = new EventDispatcher<AbsTimeEventArgs>();
		private EventDispatcher<AbsTimeEventArgs> m_dynamicCalibrationFailed = new EventDispatcher<AbsTimeEventArgs>();

		// ---------------------------------------------------------------------------
		// Constructors
		// ---------------------------------------------------------------------------
		/// <summary>A new device interface for the given device.</summary>
		/// Created bu the manager
		public TAM3CalorimeterInterface( ServerConnection connection
				, TAM3CalorimeterDevice device ) : base ( connection ) 
		{
			this.device = device;
			// The device is stored before the handlers are registered, and both constructors
			// finish with the same registration.
			InitEventHandlers();
		}
		
		/// <summary>A new device interface with given key.</summary>
		/// Created by GaltaVan.Util.Persist.
		public TAM3CalorimeterInterface( ServerConnection connection,DeviceManager deviceManager, Value recreationData ) : base ( connection) 
		{
			// The recreation data must be a StringValue holding a device id, in the form written
			// by GetRecreationDataImpl.
			string idDevice = (recreationData as StringValue).Get();
			Device dev = deviceManager.GetDeviceWithId(idDevice);
			// A device that is still pending counts as not found, so recreation fails with
			// DeviceNotFoundException instead of binding to a placeholder.
			if ( dev == null || dev is PendingDevice)
				throw new DeviceNotFoundException(idDevice);
			device = dev as TAM3CalorimeterDevice;						
			InitEventHandlers();
		}
		
		
		/// <summary>
		/// Hands the three dispatchers and the two listener lists to the base class activation
		/// bookkeeping; setOffset and multicastOffsetSet call UpdateActive after they change a
		/// list.
		/// </summary>
		private void InitEventHandlers() 
		{
			AddActivationDispatcher(m_dynamicCalibrationStarted);
			AddActivationDispatcher(m_dynamicCalibrationEnded);
			AddActivationDispatcher(m_dynamicCalibrationFailed);
			AddActivationCollection(offsetSingleCallListeners);
			AddActivationCollection(dynCorrListeners);
		}			

		/// <summary>
		/// Registers this interface with the device and adds a server-side lifetime sponsor to this
		/// remoted object; OnDeactivated undoes both steps.
		/// </summary>
		protected override void OnActivated() {			
			device.AddInterface(this);

			GaltaVan.Util.ServerSponsoredMbrObject.AddSponsorTo(this);
			
		}
		
		protected override void OnDeactivated() {
			device.RemoveInterface(this);
			GaltaVan.Util.ServerSponsoredMbrObject.RemoveSponsorFrom(this);
			
		}

		public override string getTypeIdentifier() 
		{ 
			// A fixed identifier, the same for every instance, whatever device it wraps.
			return "calorimeter.tam3";
		}
		
		/// See DeviceInterface.Name
		public override string Name 
		{
			get { return device.Name; }
		}

		/// See DeviceInterface.ShortName
		public override string ShortName 
		{
			get { return device.ShortName; }
		}

		/// See DeviceInterface.Capabilities
		/// <value>A collection of all device capability identifiers.
		/// The collection is read-only.
		/// </value>
		public override DeviceCapabilityCollection Capabilities 
		{
			// Returns the single static collection built by the static constructor, so every
			// instance shares it.
			get { return DefaultCapabilities; }
		}
		
		/// <summary>The value required to recreate interfaces of this type.</summary>
		/// The value is a context dependent key. This interface has one.
		protected override Value GetRecreationDataImpl() {
			// The device id is the only data needed, because the recreating constructor looks the
			// device up again by that id.
			return new StringValue(device.IdDevice);
		}

		/// <returns>  An array containing the device, though the device is not yet defined.
		/// </returns>
		public override Device[] getDevices(
		) 
		{		
			// Always a one-element array holding the wrapped device.
			Device[] devs = new Device[1];
			devs[0] = device;
			return devs;
		}

		// -----------------------------------------------------------------------
		// FirmwareDevice: Identifying
		// -----------------------------------------------------------------------

		/// <returns> Equal to the ID of the device.
		/// </returns>
		public override string getIdentifier() 
		{			
			// The id is copied from the device on the first call and served from the field
			// afterwards.
			if (idDevice == null) {
				idDevice = device.IdDevice; // If this device is the same, so is the ID of the device.
			}
			return idDevice;
		}
		
		// -----------------------------------------------------------------------
		// INTERFACE INDEPENDENT
		// -----------------------------------------------------------------------
		public override bool IsSameInterface(DeviceInterface other) 
		{			
			// An exact type match is required, so a subclass instance never counts as the same
			// interface even when it wraps the same device.
			return other.GetType() == typeof(TAM3CalorimeterInterface) 
				&& ((TAM3CalorimeterInterface) other).device == this.device;
		}
		
		// -----------------------------------------------------------------------
		// MULTICASTING
		// -----------------------------------------------------------------------
		protected object callListener ( IEventListener listener, object data ) 
		{
			// Returns null for any arguments and does not touch the listener or the data.
			return null;
		}

		// -----------------------------------------------------------------------
		// IDeviceReading
		// -----------------------------------------------------------------------
		public HeatsinkId IdHeatsink {
			// A new HeatsinkId is built on every read from the device id returned by
			// getIdentifier.
			get {return new HeatsinkId(getIdentifier());}
		}
		public SignalConditionsSettings GetSignalConditionsSettings(SignalConditionsLevel level)
		{
			return device.GetSignalConditionsSettings(level);
		}
		public override Value getValue(String name) 
		{
			// Only these three names are recognised, compared case-sensitively; any other name
			// gives null. "currentSignal" is mapped to a full data-set path on the device.
			if (name.Equals("currentSignal")) return device.GetValue("volatileData.publicData.currentSignal");//Voltage measured from the three signal channels
			else if (name.Equals("heatFlowGainCalibrationData")) return device.GetHeatFlowGainCalibrationData();
			else if (name.Equals("heaterPulseData")) return device.GetHeaterPulseData();
			return null;
		}
		public override Value getHistory(String name) 
		{
			// The history name is passed to the device unchanged.
			return device.GetHistory(name);
		}
		public override String getLocalizedHistoryName(String key) 
		{ 
			// A DataSetException, for example for an unknown key, is turned into a null result.
			try {
				string localName = device.GetHistoryLocalizedName(key);
				return localName;				
			} catch (DataSetException) {}
			return null;
		}
		public override string GetHistoryHeritage(String key)
		{
			// No history has a heritage here, so every key gives null.
			return null;
		}
		public override String[] getHistories()
		{
			// A fixed list of 24 names, returned whatever sensors the device has;
			// getInterestingHistories is the only place that checks hardware.
			return new string[] {"signal", 
								 "ampouleATemperature",
								 "ampouleBTemperature",
								 "rawSignalSideA",
								 "rawSignalSideB",
								 "uRawSideB",
								 "rawAD",
								 "rawSignal",
								 "heater",//heat flow electrical calibration power
								 "feedbackSignal",
								 "heaterTP",
								 "filteredP",
								 "filteredFeedback",
								 "corrP",
								 "daPeltier",
								 "uPeltier",
								 "peltierHeatsinkT",
								 "twitchyness",
								 "regulationQualityMean",
								 "regulationQualityStdDev",
								 "uPressureSensor",
								 "pressure",
								 "uAmpoulePressureSensor",
								 "ampoulePressure"};
		}
		public override String[] getInterestingHistories()
		{
			// "signal" is always first; "ampoulePressure" follows only when the device reports an
			// ampoule pressure sensor, e.g. giving ["signal", "ampoulePressure"].
			List<String> histories = new List<String>();
			histories.Add("signal");
			
			if (device.HasAmpoulePressureSensor) {
				histories.Add("ampoulePressure");
			}
			return histories.ToArray();
		}

		// -----------------------------------------------------------------------
		// DynamicCorrection
		// -----------------------------------------------------------------------
		public bool StartDynamicCalibration() 
		{
			try {
				// Returns false when a calibration is already running, so the device never gets a
				// second start; an RPCException also gives false.
				if (IsPerformingDynamicCalibration)
					return false;
				
				device.StartRawDynamicsCalibration(true);
				return true;
			} catch (RPCException) {
				return false;
			}
		}
		
		public bool StopDynamicCalibration() 
		{
			try {
				// Returns false when nothing is running, so the abort is sent only during a
				// calibration.
				if (!IsPerformingDynamicCalibration)
					return false;
				
				device.AbortRawDynamicsCalibration();
				return true;
			} catch (RPCException) {
				return false;
			}
		}
		
		public bool IsPerformingDynamicCalibration 
		{
			get {
				try {
					// Reads the live state flag from the device's volatile data; if the path
					// lookup throws a DataSetException the answer is false.
					BooleanValue val = device.GetValue("volatileData.publicData.stateData.isCalibratingRawDyn") as BooleanValue;
					return val.GetRaw();
				} catch (DataSetException) {
					return false;
				}
			}
		}
		
		public TimeSpan? DynamicCalibrationEstimatedTimeLeft 
		{
			get {
				// Uses the same device call as GainCalibrationEstimatedTimeLeft.
				return device.GetRemainingDurationCalibration().ToTimeSpan();
			}
		}
		
		public void UseDynamicallyCorrectedSignal() 
		{
			try {
				// Writes the single measurement type to Corrected. RPC failures are swallowed, so
				// IsUsingDynamicallyCorrectedSignal is how a caller sees whether it took effect.
				device.SetMeasurementType(TAM3CalorimeterMeasurementType.Corrected);
			} catch (RPCException) {}
		}
		
		public bool IsUsingDynamicallyCorrectedSignal() 
		{			
			try {
				IntegerValue value = device.GetValue("persistentData.publicData.measurementType") as IntegerValue;
				// Compares the stored integer with the enum's integer value; a missing value gives
				// false through the DataSetException handler.
				return value.GetRaw() == (int)TAM3CalorimeterMeasurementType.Corrected;
			} catch (DataSetException) {
				return false;
			}
		}
		
		public TimeValue TimeLastCalibrated 
		{
			get {
				// Because of the as cast, the result is null when the stored value is not a
				// TimeValue.
				return device.GetValue("persistentData.publicData.dynamicCorrection.timeLastCalibration") as TimeValue;
			}
		}
		
		public EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationStarted 
		{
			get {
				// Handlers added to this collection are invoked by
				// multicastRawDynamicCalibrationStarted.
				return m_dynamicCalibrationStarted.Collection;
			}
		}

		public EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationEnded 
		{
			get {
				return m_dynamicCalibrationEnded.Collection;
			}
		}

		public EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationFailed 
		{
			get {
				return m_dynamicCalibrationFailed.Collection;
			}
		}
		
		// -----------------------------------------------------------------------
		// Multicast, CALLED BY DEVICE
		// -----------------------------------------------------------------------
		public void multicastRawDynamicCalibrationStarted( AbsTime absTime ) 
		{
			// The sender is this interface and the device's time is wrapped in AbsTimeEventArgs;
			// the Done and Aborted methods below follow the same pattern.
			m_dynamicCalibrationStarted.Invoke( this, new AbsTimeEventArgs(absTime) );
		}
		
		public void multicastRawDynamicCalibrationDone( AbsTime absTime ) 
		{
			m_dynamicCalibrationEnded.Invoke( this, new AbsTimeEventArgs(absTime) );
		}

		public void multicastRawDynamicCalibrationAborted( AbsTime absTime ) 
		{
			m_dynamicCalibrationFailed.Invoke( this, new AbsTimeEventArgs(absTime) );
		}
		
		// -----------------------------------------------------------------------
		// IDefineOffset
		// -----------------------------------------------------------------------
		public void setOffset( double offset, 
							   bool relative, 
							   IDefineOffsetListener listener 
		) 
		{
			try {
				if (listener != null) {
					// The listener is queued before the device call, so it is already registered
					// when the device reports the change through multicastOffsetSet; a null
					// listener is simply not registered.
					lock (offsetSingleCallListeners) {
						offsetSingleCallListeners.Add(listener);
					}
					UpdateActive();
				}
				// If the device call fails, the RPCException is ignored and any queued listener
				// stays in the list until the next multicastOffsetSet.
				device.SetOffset(offset, relative); 
			} catch (RPCException) {}
		}
		
		public void setOffset( double offset,
								bool relative) 
		{
			// Convenience overload that registers no listener.
			setOffset(offset, relative, null);
		}
		
		// -----------------------------------------------------------------------
		// Multicast, CALLED BY DEVICE
		// -----------------------------------------------------------------------
		public void multicastOffsetSet( AbsTime absTime, 
										double newOffset, 
										double oldOffset 
		) 
		{
			lock (offsetSingleCallListeners) {
				// Walks the list from last to first, so the newest listener is notified first:
				// with [L1, L2] the order is L2, then L1. The time is passed on as a double.
				for (int i = offsetSingleCallListeners.Count; --i >= 0; ) {
					((IDefineOffsetListener) offsetSingleCallListeners[i]).offsetChanged(absTime.ToDouble(), newOffset, oldOffset);
				}
				// Clearing the list after notifying makes each registration good for one call
				// only.
				offsetSingleCallListeners.Clear();
			}
			// Called after the lock is released, once the list is empty.
			UpdateActive();
		}

		// -----------------------------------------------------------------------
		// IDefineGainListener
		// -----------------------------------------------------------------------
		public void defineGain(double measuredSignal, double output)
		{
			try {
				// The measured signal and the wanted output are forwarded; RPC failures are
				// ignored.
				device.DefineGain(measuredSignal, output);
			} catch (RPCException) {}
		}
		
		
		// -----------------------------------------------------------------------
		// IReadTargetTemperature
		// -----------------------------------------------------------------------
		public double getTargetTemperature() 
		{
			// Without a thermostat the result is NaN; otherwise the device is cast to
			// ITargetTemperatureReader, and that cast throws if the thermostat does not implement
			// it.
			Device dev = device.GetThermostatDevice();
			if (dev == null)
				return double.NaN;
			return ((ITargetTemperatureReader)dev).readTargetTemperature();
		}
		
		// -----------------------------------------------------------------------
		// IInjectionReceptacleInterface
		// -----------------------------------------------------------------------
		public void BraceForInjection(double approxDuration) {				
			// Forwarded as is; exceptions from the device reach the caller.
			device.BraceForPeak(approxDuration);
		}
		
		// -----------------------------------------------------------------------
		// IDefineNonDifferential
		// -----------------------------------------------------------------------
		public void SelectNonDifferentialMeasurement(NonDifferentialMeasurement nonDifferentialMeasurement) {
			// The setting is written straight into the device's persistent data value, which is
			// true for differential measurement alone. Enum values other than the two cases leave
			// it unchanged.
			BooleanValue ndValue = device.GetValue("persistentData.publicData.differentialMeasurement") as BooleanValue;

			switch (nonDifferentialMeasurement) {
				case NonDifferentialMeasurement.SeparateAndDifferential:
					ndValue.Set(false);
					break;
				case NonDifferentialMeasurement.OnlyDifferential:
					ndValue.Set(true);
					break;
			}
		}

		// -----------------------------------------------------------------------
		// ICalorimeterSpecsInterface
		// -----------------------------------------------------------------------
		public CalorimeterSpecs GetSpecs( bool balanced ) {
			// Specs exist only for the balanced case; unbalanced always gives null.
			if (!balanced)
				return null;
	
			switch (device.CalorimeterType) {
				case CalorimeterType._3201_Nano:
					return new CalorimeterSpecs(4e-8, 2e-8, 2.9e-8);
				case CalorimeterType._3220_20ml:
					return new CalorimeterSpecs(2e-7, 1e-7, 1.5e-7);
				// Should hold true for both _3235_25ml_HT and _3235_25ml_HP.
				case CalorimeterType._Macrocalorimeter:
					return new CalorimeterSpecs(6e-6, 3.5e-6, 4.6e-6);
				default:
					// Any calorimeter type not listed above has no specs.
					return null;
			}
		}

		/// <summary>
		/// Both range properties pass the device's nullable values through unchanged.
		/// </summary>
		public double? FullRange { get { return device.FullRange; } }
			
		public double? CalibrationRange { get { return device.CalibrationRange; } }

		/// <summary>
		/// Runs once per type, so the capability collection is built once and shared by every
		/// instance through Capabilities.
		/// </summary>
		static TAM3CalorimeterInterface()  {
			DefaultCapabilities = new DeviceCapabilityCollection(new DeviceCapabilityId[]{
				CalorimeterCapabilityIds.CalorimeterSignal,
				CalorimeterCapabilityIds.DefineDynamicCorrection,
				CalorimeterCapabilityIds.DefineRawHeatFlow,
				CalorimeterCapabilityIds.DefineFeedback,
				CalorimeterCapabilityIds.FeedbackControl,
				CalorimeterCapabilityIds.DefineOffset,
				ThermostatCapabilityIds.ReadTargetTemperature,
				CalorimeterCapabilityIds.HeaterPulse,
				CalorimeterCapabilityIds.HeatFlowGainCalibration,
				CalorimeterCapabilityIds.Titration,
				CalorimeterCapabilityIds.InjectionReceptacle,
			    CalorimeterCapabilityIds.Equilibrate
			});
		}

		// -----------------------------------------------------------------------
		// Methods
		// -----------------------------------------------------------------------

		public bool HasHeater(CalibrationHeater heater) {
			// Only these two heaters are supported. StartHeaterPulse maps the second to heater B
			// and any other value to heater A (the external heater is in the sample's side, as the
			// multi-calorimeter takes it).
			return heater == CalibrationHeater.A 
				|| heater == CalibrationHeater.B;
		}
		
		// Asynch call, return duration of power pulse
		public double StartHeaterPulse(double power, double duration, CalibrationHeater heater, HeaterPulseCompletedListener completionListener) {
			try {
				// Only B selects the internal B heater; every other value, including A, selects
				// the internal A heater.
				HeaterId heaterId = heater == CalibrationHeater.B ? HeaterId.B_INTERNAL : HeaterId.A_INTERNAL;
				device.StartHeaterPulse(heaterId, power, duration, true, completionListener);
				// On success the value returned is the power argument; an RPCException gives 0.0.
				return power;
			} catch (RPCException) {
				return 0.0;
			}
		}
		
		public void AbortHeaterPulse() {
			// Unlike StartHeaterPulse, this method and GetCurrentHeaterOutput have no handler, so
			// device exceptions reach the caller.
			device.AbortHeaterPulse();
		}

		public DoubleEx GetCurrentHeaterOutput() {
			return device.GetCurrentHeaterOutput();
		}

		// -----------------------------------------------------------------------
		// IHeatFlowGainCalibrationInterface
		// -----------------------------------------------------------------------

		public void StartHeatFlowGainCalibration() {
			// Forwarded with both flags set to true; exceptions are not caught here.
			device.StartGainCalibration(true, true);
		}

		public void AbortHeatFlowGainCalibration() {
			device.AbortGainCalibration();
		}

		public TimeSpan? GainCalibrationEstimatedTimeLeft {
			// Reads the same remaining-duration value as DynamicCalibrationEstimatedTimeLeft.
			get { return device.GetRemainingDurationCalibration().ToTimeSpan(); }
		}

		/// <summary>
		/// These gain-calibration parameters are read from the device on every access, not cached.
		/// </summary>
		public double TimeBeforeSample { get { return device.GainCalibrationTimeBeforeSample; } }

		public double SampleDuration { get { return device.GainCalibrationSampleDuration; } }
		
		public double OutputPower { get { return device.GainCalibrationOutputPower; } }
		
		public double IntegralPulseDuration { get { return device.GainCalibrationIntegralPulseDuration; } }
		
		public double IntegralPulsePower { get { return device.GainCalibrationIntegralPulsePower; } }
		
		public double IntegralTrailDuration { get { return device.GainCalibrationIntegralTrailDuration; } }
		
		/// <summary>
		/// Always zero.
		/// </summary>
		public double PausePulseTillSpecs { get { return 0.0; } }

		// -----------------------------------------------------------------------
		// IDefineRawHeatFlowInterface
		// -----------------------------------------------------------------------
		private TAM3CalorimeterMeasurementType CurrentMeasurementType {
			// Reads the persisted integer and casts it to the enum; a DataSetException passes
			// through to the caller.
			get {
				IntegerValue value = device.GetValue("persistentData.publicData.measurementType") as IntegerValue;
				return (TAM3CalorimeterMeasurementType) value.GetRaw();
			}
		}		

		public void useRawHeatFlowSignal() {
			try {
				// Replaces whatever measurement type was set before; RPC failures are ignored.
				device.SetMeasurementType(TAM3CalorimeterMeasurementType.Raw);
			} catch (RPCException) {}
		}
		
		public bool isUsingRawHeatFlowSignal() {			
			try {
				// A DataSetException from CurrentMeasurementType gives false.
				TAM3CalorimeterMeasurementType type = CurrentMeasurementType;
				return type == TAM3CalorimeterMeasurementType.Raw;				
			} catch (DataSetException) {
				return false;
			}
		}
		
		// -----------------------------------------------------------------------
		// IDefineFeedbackInterface
		// -----------------------------------------------------------------------
		public void useFeedBackSignal() {
			try {
				// Replaces the current measurement type, as the other selectors do; RPC failures
				// are ignored.
				device.SetMeasurementType(TAM3CalorimeterMeasurementType.PlainFeedback);
			} catch (RPCException) {}
		}
		
		public bool isUsingFeedBackSignal() {
			try {
				TAM3CalorimeterMeasurementType type = CurrentMeasurementType;
				return type == TAM3CalorimeterMeasurementType.PlainFeedback;				
			} catch (DataSetException) {
				return false;
			}
		}
		// -----------------------------------------------------------------------
		// IFeedbackControlInterface
		// -----------------------------------------------------------------------

		public void UseControlledFeedback() {			
			// Unlike the other signal selectors, this one does not catch RPCException, so failures
			// reach the caller.
			device.SetMeasurementType(TAM3CalorimeterMeasurementType.ControlledFeedback);
		}
		
		public bool IsUsingControlledFeedback() {
			// No handler here, so a DataSetException from CurrentMeasurementType reaches the
			// caller instead of giving false.
			TAM3CalorimeterMeasurementType type = CurrentMeasurementType;
			return type == TAM3CalorimeterMeasurementType.ControlledFeedback;
		}
		
		/// <summary>
		/// Always reports stable, without asking the device.
		/// </summary>
		public bool IsStable { get { return true; } }
		
		public void BeginFitFeedbackBaseline() {
			// Starts the baseline fit that EndFitFeedbackBaseline later finishes and returns.
			device.BeginFitFeedbackBaseline();
		}
		
		public FeedbackBaseline EndFitFeedbackBaseline(bool zeroPMeasured) {
			// The fit method is always RawOffset and the last flag is always true; only
			// zeroPMeasured comes from the caller.
			return device.EndFitFeedbackBaseline(FeedbackBaselineFitMethod.RawOffset, zeroPMeasured, true);
		}
		
		public void SetFeedbackAgitation(double agitation, FeedbackBaseline baseline) {
			// The agitation value and the baseline are passed to the device unchanged.
			device.SetFeedbackAgitation(agitation, baseline);
		}
		
		public void SetFeedbackBaseline(FeedbackBaseline baseline) {
			// The given baseline is passed to the device unchanged.
			device.SetFeedbackBaseline(baseline);
		}
	}
}
