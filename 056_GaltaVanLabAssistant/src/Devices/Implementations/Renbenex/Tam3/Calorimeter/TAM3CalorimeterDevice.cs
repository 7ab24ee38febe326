/*
 * Serves a calorimeter's calibration and settings from one hierarchical DataSet handed in at
 * construction, and leaves all hardware work to subclasses through abstract members. Setters here
 * first call a Demand… method inherited from the base, then write under
 * "persistentData.publicData", often inside a write lock, and most finish with
 * FlagCalibrationDataModified. The constructor hooks the stored measurement type and Peltier mode
 * so that any write to them raises this class's own events. Registered interfaces get multicast
 * notices from the DoReport… methods, and an interface whose call throws is unregistered.
 */
using System;
using System.Collections;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Persistent;
using GaltaVan.Rpc;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.Com.Rpc;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
  /// <summary>
  /// Subclasses must implement the abstract hardware members and FlagCalibrationDataModified; every
  /// concrete member here works only on the data set, the event dispatchers and the interface list.
  /// </summary>
  public abstract class TAM3CalorimeterDevice : ServedDevice {
    #region Fields
    /// <summary>
    /// Untyped list of registered interfaces; AddInterface and RemoveInterface lock on the list
    /// object itself, so any new code that changes it should take the same lock.
    /// </summary>
    ArrayList devInterfaces = new ArrayList ();

    /// <summary>
    /// Root of all data paths used below: settings under "persistentData.publicData", history
    /// tables under "histories".
    /// </summary>
    private DataSet calData;

    // Calibration persona fields
    private EventDispatcher measurementTypeChanged = new EventDispatcher ();
    /// <summary>
    /// Raised only through OnHeaterGainModeChanged; unlike the measurement-type dispatcher it is
    /// not tied to a data-set value.
    /// </summary>
    private EventDispatcher heaterGainModeChanged = new EventDispatcher ();

    /// <summary>
    /// Flash dispatchers pass FlashLoadEventArgs carrying a success flag and a message, built by
    /// the protected On… methods further down.
    /// </summary>
    private FlashLoadEventDispatcher uploadedCalibrationDataToFlash = new FlashLoadEventDispatcher ();
    private FlashLoadEventDispatcher downloadedCalibrationDataFromFlash = new FlashLoadEventDispatcher ();

    // Advanced settings fields
    private EventDispatcher peltierRegulatorEnabledChanged = new EventDispatcher ();
    private EventDispatcher peltierModeChanged = new EventDispatcher ();

    /// <summary>
    /// Protected and with no On… helper, so subclasses invoke this dispatcher directly when the
    /// meta regulator state changes.
    /// </summary>
    protected EventDispatcher metaPeltierRegulatorEnabledChanged = new EventDispatcher ();
    #endregion	// Fields

    #region Construction
    /// <summary>
    /// The data set must already contain both subscribed paths when the constructor runs, because
    /// handlers are attached to values looked up by path here.
    /// </summary>
    protected TAM3CalorimeterDevice (IServerDeviceBase serverDevice, DataSet calData)
      : base (serverDevice) {
      this.calData = calData;
      // Attaching to the stored value rather than to a setter means any writer of measurementType,
      // including code outside this class, reaches MeasurementTypeChanged subscribers.
      calData.getValue ("persistentData.publicData.measurementType").ValueChanged.Add (new ValueChangedEventHandler (MeasurementType_ValueChanged));
      // Same for the Peltier mode: the PeltierMode setter below writes this value, and that write
      // is what fires PeltierModeChanged.
      calData.getValue ("persistentData.publicData.peltierRegulationData.mode").ValueChanged.Add (new ValueChangedEventHandler (PeltierMode_ValueChanged));
    }

    #endregion //Construction

    #region Overrides

    public override string IdDeviceType {
      get {
        // Uses the name of this base type rather than GetType, so every subclass reports the same
        // device type id.
        return typeof (TAM3CalorimeterDevice).ToString ();
      }
    }

    public override DeviceCategory Category {
      get {
        return DeviceCategory.Calorimeter;
      }
    }

    protected DataSet CalData {
      get {
        return calData;
      }
    }

    /// <summary>
    /// PublicData is the "histories" subtree only; the public settings under
    /// "persistentData.publicData" are reached through CalData instead.
    /// </summary>
    protected override DataSet PublicData {
      get {
        return calData.getDataSet ("histories");
      }
    }

    #endregion //Overrides

    #region Interface Management

    /// <summary>
    /// Duplicates are not checked, so the same interface added twice receives each notification
    /// twice until removed.
    /// </summary>
    public void AddInterface (TAM3CalorimeterInterface devInterface) {
      lock (devInterfaces) {
        devInterfaces.Add (devInterface);
      }
    }

    /// <summary>
    /// Removes every entry that is the same object as devInterface; the list holds objects, so the
    /// comparison is by reference.
    /// </summary>
    public void RemoveInterface (TAM3CalorimeterInterface devInterface) {
      lock (devInterfaces) {
        // Walks backwards so RemoveAt does not shift entries not yet visited; for [A, B, A] and
        // removing A, index 2 goes, index 1 stays, index 0 goes, leaving [B].
        for (int i = devInterfaces.Count; --i >= 0; )
          if (devInterfaces [i] == devInterface)
            devInterfaces.RemoveAt (i);
      }
    }

    #endregion // Interface Management

    #region Advanced Settings

    /// <summary>
    /// Called after a successful write to the calibration data; what it records is up to the
    /// subclass.
    /// </summary>
    protected abstract void FlagCalibrationDataModified ();

    public CalorimeterType CalorimeterType {
      // The integer stored in the data set is cast straight to the enum, so a stored value with no
      // matching member comes back as an unnamed enum value.
      get { return (CalorimeterType) CalData.getRawInteger ("persistentData.publicData.calorimeterType"); }
      set {
        DemandChangeAdvancedSettings ();
        CalData.setInteger ("persistentData.publicData.calorimeterType", (int) value);
        FlagCalibrationDataModified ();
      }
    }

    /// <summary>
    /// Writes the four regulation values inside one write lock, so a reader taking the lock sees
    /// either all old or all new values.
    /// </summary>
    public void SetPlainPID (double p, double i, double d, double filterTimeConstant) {
      DemandChangeAdvancedSettings ();
      DataSet dsRegData = CalData.getDataSet ("persistentData.publicData.regulationData.plainPID");
      using (dsRegData.Lock (LockType.WRITE)) {
        dsRegData.setFloat ("p", (double) p);
        dsRegData.setFloat ("i", (double) i);
        dsRegData.setFloat ("d", (double) d);
        dsRegData.setFloat ("filter", (double) filterTimeConstant);
      }
    }

    public bool HasPressureSensor {
      get {
        DemandViewDevice ();
        return CalData.getRawBoolean ("persistentData.publicData.pressureSensor.hasSensor");
      }
      set {
        DemandChangeAdvancedSettings ();
        CalData.setBoolean ("persistentData.publicData.pressureSensor.hasSensor", value);
        FlagCalibrationDataModified ();
      }
    }

    /// <summary>
    /// The nullable coefficients go through CDouble.FromNullable before storage, so a null is
    /// stored in whatever form that helper produces rather than being rejected here.
    /// </summary>
    public void SetPressureSensorSettings (PressureCalibrationType calibrationType,
      double uZeroBar, double uOneBar, double? P_A, double? P_B) {

      DemandChangeAdvancedSettings ();
      DataSet dsPressureSensor = CalData.getDataSet ("persistentData.publicData.pressureSensor");
      using (dsPressureSensor.Lock (LockType.WRITE)) {
        dsPressureSensor.setFloat ("uZeroBar", (double) uZeroBar);
        dsPressureSensor.setFloat ("uOneBar", (double) uOneBar);
        dsPressureSensor.setFloat ("P_A", CDouble.FromNullable (P_A));
        dsPressureSensor.setFloat ("P_B", CDouble.FromNullable (P_B));
        dsPressureSensor.setInteger ("calibrationType", (int) calibrationType);
      }
      // Flags the change only after the lock is released, so FlagCalibrationDataModified runs
      // without holding the sensor subtree's lock.
      FlagCalibrationDataModified ();
    }

    public bool HasAmpoulePressureSensor {
      get {
        DemandViewDevice ();
        return CalData.getRawBoolean ("persistentData.publicData.ampoulePressureSensor.hasSensor");
      }
      set {
        DemandChangeAdvancedSettings ();
        CalData.setBoolean ("persistentData.publicData.ampoulePressureSensor.hasSensor", value);
        FlagCalibrationDataModified ();
      }
    }

    /// <summary>
    /// Same layout and keys as SetPressureSensorSettings, but under the "ampoulePressureSensor"
    /// subtree, so the two sensors are calibrated independently.
    /// </summary>
    public void SetAmpoulePressureSensorSettings (PressureCalibrationType calibrationType,
      double uZeroBar, double uOneBar, double? P_A, double? P_B) {

      DemandChangeAdvancedSettings ();
      DataSet dsPressureSensor = CalData.getDataSet ("persistentData.publicData.ampoulePressureSensor");
      using (dsPressureSensor.Lock (LockType.WRITE)) {
        dsPressureSensor.setFloat ("uZeroBar", (double) uZeroBar);
        dsPressureSensor.setFloat ("uOneBar", (double) uOneBar);
        dsPressureSensor.setFloat ("P_A", CDouble.FromNullable (P_A));
        dsPressureSensor.setFloat ("P_B", CDouble.FromNullable (P_B));
        dsPressureSensor.setInteger ("calibrationType", (int) calibrationType);
      }
      FlagCalibrationDataModified ();
    }
    
    /// <summary>
    /// The id lives in the same ampoule sensor subtree as the calibration values written by
    /// SetAmpoulePressureSensorSettings.
    /// </summary>
    public string AmpoulePressureSensorId {
      get {
        DemandViewDevice ();
        DataSet dsPressureSensor = CalData.getDataSet ("persistentData.publicData.ampoulePressureSensor");
        return dsPressureSensor.getString ("idSensor");
      }
      set {
        DemandChangeAdvancedSettings ();
        DataSet dsPressureSensor = CalData.getDataSet ("persistentData.publicData.ampoulePressureSensor");
        dsPressureSensor.setString ("idSensor", value);
      }
    }

    #endregion // Advanced Settings

    #region Settings and Calibration

    #region Settings

    /// <summary>
    /// Subscribers are invoked from MeasurementType_ValueChanged with this device as sender and
    /// empty args.
    /// </summary>
    public EventHandlerCollection MeasurementTypeChanged {
      get { return measurementTypeChanged.Collection; }
    }

    /// <summary>
    /// Read-only here; changing the measurement type goes through the abstract SetMeasurementType.
    /// </summary>
    public TAM3CalorimeterMeasurementType MeasurementType {
      get {
        DemandViewDevice ();
        return (TAM3CalorimeterMeasurementType) CalData.getRawInteger ("persistentData.publicData.measurementType");
      }
    }

    public abstract void SetMeasurementType (TAM3CalorimeterMeasurementType measurementType);

    /// <summary>
    /// Ignores the change details and forwards only the fact of a change, so subscribers must read
    /// MeasurementType for the new value.
    /// </summary>
    private void MeasurementType_ValueChanged (object source, ValueChangedEventArgs e) {
      measurementTypeChanged.Invoke (this, EventArgs.Empty);
    }

    #region Heater

    #region Normal/Extended

    public EventHandlerCollection HeaterGainModeChanged {
      get { return heaterGainModeChanged.Collection; }
    }

    /// <summary>
    /// Subclasses call this after changing the heater gain mode, since no data-set hook raises this
    /// event.
    /// </summary>
    protected virtual void OnHeaterGainModeChanged () {
      heaterGainModeChanged.Invoke (this, EventArgs.Empty);
    }

    #endregion //Normal/Extended

    public abstract void BraceForPeak (double approxDuration);
    /// <summary>
    /// Completion is reported to the supplied listener rather than by a return value, so callers
    /// must not assume the pulse has ended when this returns.
    /// </summary>
    public abstract void StartHeaterPulse (
      HeaterId heater, double power, DoubleEx duration,
      bool brace, HeaterPulseCompletedListener completionListener);
    public abstract void AbortHeaterPulse ();

    public abstract DoubleEx PredictHeaterPulseOutput (HeaterId idHeater, double power);
    public abstract DoubleEx GetActualHeaterOutput (int indexHeater);

    #endregion //Heater

    #endregion //Settings

    #region Calibration

    #region Calibration Land setup

    public abstract bool GreenFrontpanelLedLit { get; set; }
    
    #endregion  // Calibration Land setup

    #region Gain Calibration

    /// <summary>
    /// Gain-calibration control and timing; all are implemented by the subclass.
    /// </summary>
    public abstract bool GainSelectorEnabled { get; set; }
    public abstract void ResetInitialShortCircuit ();
    public abstract void StartGainCalibration (bool tweak, bool pulse);
    public abstract void AbortGainCalibration ();
    public abstract DoubleEx GetRemainingDurationCalibration ();
    
    public abstract double GainCalibrationTimeBeforeSample { get; }
    public abstract double GainCalibrationSampleDuration { get; }
    public abstract double GainCalibrationOutputPower { get; }

    public abstract double GainCalibrationIntegralPulseDuration { get; }
    public abstract double GainCalibrationIntegralPulsePower { get; }
    public abstract double GainCalibrationIntegralTrailDuration { get; }

    #endregion //Step 1: Gain Calibration

    #region Step 2: Heater Calibration (+ Heat Loss)

    // Raw Dynamics

    public abstract void StartRawDynamicsCalibration (bool timeConstantsOnly);
    public abstract void AbortRawDynamicsCalibration ();

    // Heater AD

    public abstract void StartHeaterADCalibration (
      double refResA, double refResB, double refResX);
    public abstract void AbortHeaterADCalibration ();

    // Heater 

    public abstract HeaterGainMode HeaterGainMode { get; set; }
    public abstract double HeaterFixGain { get; set; }
    public abstract void StartHeaterCalibration ();
    public abstract void AbortHeaterCalibration ();

    #endregion //Step 2: Heater Calibration (+ Heat Loss)

    #region Gain Ratio

    public abstract void StartGainRatioCalibration ();
    public abstract void AbortGainRatioCalibration ();

    #endregion // Gain Ratio

    #region Temperature Calibration
    public abstract void SampleAndAddSteadyState ();

    /// <summary>
    /// Returns the points collected for one constant; RemoveCalibrationPoint takes the same
    /// constant together with one of these points.
    /// </summary>
    public abstract TemperatureCalibrationPoint [] GetCalibrationPoints (SteadyStateConstant constant);

    public abstract void RemoveCalibrationPoint (SteadyStateConstant constant, TemperatureCalibrationPoint pt);
    #endregion //Step 1: Temperature Calibration
    #endregion //Calibration

    #region Flash

    /// <summary>
    /// The allowIgnore flag is passed straight to the subclass, as is the effect of
    /// FlagIgnoreFlash.
    /// </summary>
    public abstract FlashInfo GetFlashInfo (bool allowIgnore);

    public abstract FlashInfo PeekFlashInfo (bool allowIgnore);

    public abstract void FlagIgnoreFlash ();
    
    public abstract string GetFlashStringRep ();
    public abstract string GetWouldBeFlashStringRep ();

    /// <summary>
    /// Handlers receive the args built in OnUploadedCalibrationDataToFlash, so success and failure
    /// both arrive through this event.
    /// </summary>
    public FlashLoadEventHandlerCollection UploadedCalibrationDataToFlash {
      get { return uploadedCalibrationDataToFlash.Collection; }
    }
    public FlashLoadEventHandlerCollection DownloadedCalibrationDataFromFlash {
      get { return downloadedCalibrationDataFromFlash.Collection; }
    }

    public abstract void UploadCalibrationDataToFlash ();
    public abstract void DownloadCalibrationDataFromFlash ();

    /// <summary>
    /// Subclasses call this when an upload attempt finishes, with succeeded false and a message on
    /// failure.
    /// </summary>
    protected virtual void OnUploadedCalibrationDataToFlash (bool succeeded, string message) {
      uploadedCalibrationDataToFlash.Invoke (this, new FlashLoadEventArgs (succeeded, message));
    }
    /// <summary>
    /// Counterpart for downloads; virtual, so an override that skips the base call stops the event
    /// from being raised.
    /// </summary>
    protected virtual void OnDownloadedCalibrationDataFromFlash (bool succeeded, string message) {
      downloadedCalibrationDataFromFlash.Invoke (this, new FlashLoadEventArgs (succeeded, message));
    }

    #endregion //Flash

    #region Calibration Persona Direct Flash Usage

    public abstract void SetOffset (double offset, bool relative);
    /// <summary>
    /// Takes a time window; the offset is derived from data between from and to by the subclass.
    /// </summary>
    public abstract void CalculateAndSetOffset (AbsTime from, AbsTime to);

    public abstract void DefineGain (double measuredSignal, double output);
    public abstract void CalculateAndDefineGain (AbsTime from, AbsTime to, double output);

    public abstract DoubleEx GetCurrentHeaterOutput ();

    /// <summary>
    /// Sets the heat dam first and second time constants.
    /// </summary>
    /// <param name="tau1PlusTau2">Tau 1 plus Tau 2.</param>
    /// <param name="tau1MulTau2">Tau 1 multiplied by Tau 2.</param>
    public abstract void SetDynamicModel (double tau1PlusTau2, double tau1MulTau2);

    /// <summary>
    /// Sets the feedback dynamic corrector time constant.
    /// </summary>
    /// <param name="timeConstant">The feedback dynamic corrector time constant.</param>
    public abstract void SetFeedbackDynCorrTimeConstants (double timeConstant);

    /// <summary>
    /// Gets/sets the raw dynamic corrector differentiator time constant.
    /// </summary>
    public abstract double RawDynamicCorrectorDifferentiatorTimeconstant { get; set; }

    public abstract void SetFilters (
      double rawTimeConstant,
      double rawCorrTimeConstant,
      double feedbackTimeConstant);

    /// <summary>
    /// Must be called before EndFitFeedbackBaseline; the FeedbackBaseline returned by End is the
    /// type that SetFeedbackAgitation and SetFeedbackBaseline accept.
    /// </summary>
    public abstract void BeginFitFeedbackBaseline ();
    public abstract FeedbackBaseline EndFitFeedbackBaseline (
      FeedbackBaselineFitMethod method,
      bool zeroPMeasured,
      bool modelHeatsink);
    public abstract void SetFeedbackAgitation (double agitation, FeedbackBaseline baseline);
    public abstract void SetFeedbackBaseline (FeedbackBaseline baseline);

    #endregion //Calibration Persona Direct Flash Usage

    #endregion //Settings and Calibration

    #region Advanced Settings 2

    // Miscellaneous
    public EventHandlerCollection PeltierRegulatorEnabledChanged {
      // Raised only through OnPeltierRegulatorEnabledChanged, which subclasses call.
      get { return peltierRegulatorEnabledChanged.Collection; }
    }
    public abstract bool PeltierRegulatorEnabled { get; }
    protected virtual void OnPeltierRegulatorEnabledChanged () {
      peltierRegulatorEnabledChanged.Invoke (this, EventArgs.Empty);
    }

    public abstract void ActivatePeltierRegulator ();
    public abstract void DeactivatePeltierRegulator ();

    /// <summary>
    /// Separate from PeltierRegulatorEnabled; its change event is raised through the protected
    /// metaPeltierRegulatorEnabledChanged dispatcher.
    /// </summary>
    public abstract bool MetaPeltierRegulatorEnabled { get; set; }
    public EventHandlerCollection MetaPeltierRegulatorEnabledChanged {
      get { return metaPeltierRegulatorEnabledChanged.Collection; }
    }
    public abstract void ActivateMetaPeltierRegulator ();
    public abstract void DeactivateMetaPeltierRegulator ();
    public abstract void SetMetaPeltierDefaultModel (HeatsinkRegulationDynamicsParameters dynModel);

    public abstract void DbgTrustMetaPeltierParameters ();
    public abstract void DbgConcludeMetaPeltierRegulation ();

    /// <summary>
    /// Shares the peltierRegulationData subtree with the mode, but only the "mode" value is
    /// subscribed, so writing these durations does not raise PeltierModeChanged.
    /// </summary>
    public void SetPeltierRegulationParameters (
      double durationWaitBeforeMeasurement,
      double durationMeasurement,
      double regulationTimeConstant,
      double durationHeating) {

      DemandChangeAdvancedSettings ();
      DataSet ds = CalData;
      DataSet dsReg = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
      // All four durations are written inside one write lock on the subtree.
      using (dsReg.Lock (LockType.WRITE)) {
        dsReg.setFloat ("durationWaitBeforeMeasurement", durationWaitBeforeMeasurement);
        dsReg.setFloat ("durationMeasurement", durationMeasurement);
        dsReg.setFloat ("regulationTimeConstant", regulationTimeConstant);
        dsReg.setFloat ("durationHeating", durationHeating);
      }
      FlagCalibrationDataModified ();
    }

    public abstract string GetTemperatureCalibrationDataString ();

    public abstract CalorimeterHeaterData GetCurrentHeaterData ();
    public abstract CalorimeterADData GetCurrentADData ();

    /// <summary>
    /// Reads guard with DemandViewAdvancedSettings, not the DemandViewDevice used by most other
    /// getters.
    /// </summary>
    public bool HasHeatsinkDetector {
      get {
        DemandViewAdvancedSettings ();
        DataSet ds = CalData;
        DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
        return dsPeltier.getRawBoolean ("hasDetector");
      }
      set {
        DemandChangeAdvancedSettings ();
        DataSet ds = CalData;
        DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
        dsPeltier.setBoolean ("hasDetector", value);
        FlagCalibrationDataModified ();
      }
    }

    /// <summary>
    /// Parameter names and stored keys differ in places, for example heatsinkExternalTimeConstant
    /// is stored as "heatsinkUnregulatedTimeConstant"; readers of the data set must use the stored
    /// key.
    /// </summary>
    public void SetPeltierHardwareParameters (
        double heatsinkIntrinsicTimeConstant,
        double heatsinkExternalTimeConstant,
        double peltierSeebeck,
        double peltierUOffset,
        double iPeltierToDTDt,
        double iPeltierPlateau,
        double iPeltierOutputOffset,
        double iPeltierDASpan,
        double slackerTimeConstant) {

      DemandChangeAdvancedSettings ();
      DataSet ds = CalData;
      DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
      // All nine hardware values are written within one write lock, then the change is flagged
      // once after the lock is released.
      using (dsPeltier.Lock (LockType.WRITE)) {
        dsPeltier.setFloat ("heatsinkIntrinsicTimeConstant", heatsinkIntrinsicTimeConstant);
        dsPeltier.setFloat ("heatsinkUnregulatedTimeConstant", heatsinkExternalTimeConstant);
        dsPeltier.setFloat ("peltierSeebeck", peltierSeebeck);
        dsPeltier.setFloat ("peltierUOffset", peltierUOffset);
        dsPeltier.setFloat ("iPeltierToDTDt", iPeltierToDTDt);
        dsPeltier.setFloat ("iPeltierPlateau", iPeltierPlateau);
        dsPeltier.setFloat ("iPeltierOutputOffset", iPeltierOutputOffset);
        dsPeltier.setFloat ("iPeltierDASpan", iPeltierDASpan);
        dsPeltier.setFloat ("slackerTimeConstant", slackerTimeConstant);
      }
      FlagCalibrationDataModified ();
    }

    /// <summary>
    /// Only the two PID time constants are touched; the other Peltier keys keep their values.
    /// </summary>
    public void SetPeltierPIDRegParameters (
        double integralTimeConstant,
        double outputFilterTimeConstant) {

      DemandChangeAdvancedSettings ();
      DataSet ds = CalData;
      DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
      using (dsPeltier.Lock (LockType.WRITE)) {
        dsPeltier.setFloat ("integralTimeConstant", integralTimeConstant);
        dsPeltier.setFloat ("outputFilterTimeConstant", outputFilterTimeConstant);
      }
      FlagCalibrationDataModified ();
    }

    /// <summary>
    /// Stored keys carry a "threshold" prefix: tempDeactivation is written as
    /// "thresholdTempDeactivation", and so on.
    /// </summary>
    public void SetPeltierEnablerPars (
      double perseverance,
      double tempDeactivation,
      double daDeactivation,
      double tempActivation) {

      DemandChangeAdvancedSettings ();
      DataSet ds = CalData;
      DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
      using (dsPeltier.Lock (LockType.WRITE)) {
        dsPeltier.setFloat ("perseverance", perseverance);
        dsPeltier.setFloat ("thresholdTempDeactivation", tempDeactivation);
        dsPeltier.setFloat ("thresholdDADeactivation", daDeactivation);
        dsPeltier.setFloat ("thresholdTempActivation", tempActivation);
      }
      FlagCalibrationDataModified ();
    }

    /// <summary>
    /// The enabled flag is stored with the three slacker values under the same write lock, so a
    /// reader never sees the flag without its values.
    /// </summary>
    public void SetPeltierSlackerRegPars (bool enabled, double regTau, double corrTau, double corr) {
      DemandChangeAdvancedSettings ();
      DataSet ds = CalData;
      DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
      using (dsPeltier.Lock (LockType.WRITE)) {
        dsPeltier.setBoolean ("slackerEnabled", enabled);
        dsPeltier.setFloat ("slackerRegulationTimeConstant", regTau);
        dsPeltier.setFloat ("slackerCorrectionTimeConstant", corrTau);
        dsPeltier.setFloat ("slackerCorrection", corr);
      }
      FlagCalibrationDataModified ();
    }

    /// <summary>
    /// Getter guards with DemandViewDevice and setter with DemandChangeAdvancedSettings; the enum
    /// is stored as its integer value.
    /// </summary>
    public PeltierMethod PeltierMethod {
      get {
        DemandViewDevice ();
        DataSet ds = CalData;
        DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
        return (PeltierMethod) dsPeltier.getRawInteger ("method");
      }
      set {
        DemandChangeAdvancedSettings ();
        DataSet ds = CalData;
        DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
        dsPeltier.setInteger ("method", (int) value);
        FlagCalibrationDataModified ();
      }
    }

    #endregion //Advanced Settings 2

    #region Peltier Mode

    public EventHandlerCollection PeltierModeChanged {
      get { return peltierModeChanged.Collection; }
    }

    /// <summary>
    /// Unlike the other Peltier settings, the setter guards with DemandChangeSettings rather than
    /// the advanced variant.
    /// </summary>
    public PeltierMode PeltierMode {
      get {
        DemandViewDevice ();
        DataSet ds = CalData;
        DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
        return (PeltierMode) dsPeltier.getRawInteger ("mode");
      }
      set {
        DemandChangeSettings ();
        DataSet ds = CalData;
        DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
        // This write fires PeltierMode_ValueChanged through the constructor's subscription, so
        // PeltierModeChanged subscribers run before FlagCalibrationDataModified.
        dsPeltier.setInteger ("mode", (int) value);
        FlagCalibrationDataModified ();
      }
    }

    private void PeltierMode_ValueChanged (object source, ValueChangedEventArgs e) {
      peltierModeChanged.Invoke (this, EventArgs.Empty);
    }

    #endregion // Peltier Mode

    #region Peltier temperature dependency
    /// <summary>
    /// Stored as one boolean: true reads back as CalibratedTemperatureFunction, false as
    /// UIConstants.
    /// </summary>
    public PeltierTemperatureDependency PeltierRegulatorTemperatureDependency {
      get {
        DemandViewAdvancedSettings ();
        DataSet ds = this.CalData;
        DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
        bool functionsEnabled = dsPeltier.getRawBoolean ("temperatureFunctionsEnabled");
        if (!functionsEnabled)
          return PeltierTemperatureDependency.UIConstants;
        return PeltierTemperatureDependency.CalibratedTemperatureFunction;
      }
      set {
        DemandChangeAdvancedSettings ();
        DataSet ds = this.CalData;
        DataSet dsPeltier = ds.getDataSet ("persistentData.publicData.peltierRegulationData");
        // Only CalibratedTemperatureFunction stores true; any other value, including an undefined
        // enum value, stores false and reads back as UIConstants.
        dsPeltier.setBoolean ("temperatureFunctionsEnabled",
          value == PeltierTemperatureDependency.CalibratedTemperatureFunction);

        FlagCalibrationDataModified ();
      }
    }

    #endregion //Peltier temperature dependency

    #region Utility
    /// <summary>
    /// Looks up fixed thresholds first by the stored CalorimeterType, then by level; the type is
    /// read from the data set on each call, so it follows the current setting.
    /// </summary>
    public SignalConditionsSettings GetSignalConditionsSettings (SignalConditionsLevel level) {
      switch (CalorimeterType) {
        case CalorimeterType._3201_Nano: {
          switch (level) {
            case SignalConditionsLevel.Loose:
              // The first two arguments are given as a quantity divided by 3600; for example,
              // Medium here gives 50e-9 / 3600, about 1.39e-11.
              return new SignalConditionsSettings (1000.0e-9 / 3600, 3000.0e-9 / 3600, 500.0e-9, 900);
            case SignalConditionsLevel.Medium:
              return new SignalConditionsSettings (50.0e-9 / 3600, 200.0e-9 / 3600, 50.0e-9, 1200);
            case SignalConditionsLevel.Tight:
              return new SignalConditionsSettings (20.0e-9 / 3600, 100.0e-9 / 3600, 20.0e-9, 1800);
            // Any level other than the three listed throws with "level" as the parameter name;
            // each type repeats this check.
            default: throw new ArgumentException ("level must be one of Loose, Medium, Tight", "level");
          }
        }
        case CalorimeterType._3220_20ml: {
          switch (level) {
            case SignalConditionsLevel.Loose:
              return new SignalConditionsSettings (1000.0e-9 / 3600, 5000.0e-9 / 3600, 500.0e-9, 900);
            case SignalConditionsLevel.Medium:
              return new SignalConditionsSettings (250.0e-9 / 3600, 3000.0e-9 / 3600, 200.0e-9, 1200);
            case SignalConditionsLevel.Tight:
              return new SignalConditionsSettings (50.0e-9 / 3600, 500.0e-9 / 3600, 100.0e-9, 1800);
            default: throw new ArgumentException ("level must be one of Loose, Medium, Tight", "level");
          }
        }
        // In each type, the last argument depends only on the level: 900 for Loose, 1200 for
        // Medium, 1800 for Tight.
        case CalorimeterType._Macrocalorimeter: {
          switch (level) {
            case SignalConditionsLevel.Loose:
              return new SignalConditionsSettings (10000.0e-9 / 3600, 50000.0e-9 / 3600, 4.9999999999999996e-6, 900);
            case SignalConditionsLevel.Medium:
              return new SignalConditionsSettings (2500.0e-9 / 3600, 30000.0e-9 / 3600, 2000.0e-9, 1200);
            case SignalConditionsLevel.Tight:
              return new SignalConditionsSettings (500.0e-9 / 3600, 5000.0e-9 / 3600, 1000.0e-9, 1800);
            default: throw new ArgumentException ("level must be one of Loose, Medium, Tight", "level");
          }
        }
        // Any other calorimeter type throws without a parameter name, before the level is
        // examined.
        default:
          throw new ArgumentException ("Unknown calorimeter type");
      }
    }
    #endregion //Utility

    #region Interface 

    #region History

    /// <summary>
    /// The name is appended to "histories.", so "x" reads the table at "histories.x"; the name may
    /// itself contain further path segments.
    /// </summary>
    public TableValue GetHistory (string historyName) {
      DemandViewDevice ();
      TableValue tv = calData.getTable ("histories." + historyName);
      return tv;
    }

    public string GetHistoryLocalizedName (string historyName) {
      DemandViewDevice ();
      return calData.getLocalizedName ("histories." + historyName);
    }

    #endregion  // History

    #region Non-localized values

    /// <summary>
    /// Paths here are relative to the root data set, not to the histories subtree, so callers pass
    /// full paths such as "persistentData.publicData.measurementType".
    /// </summary>
    public bool HasValue (string path) {
      DemandViewDevice ();
      return CalData.exists (path);
    }

    public Value GetValue (string path) {
      DemandViewDevice ();
      return CalData.getValue (path);
    }

    #endregion  // Non-localized values

    #endregion //Calibration/Advanced Settings Interface

    #region Service methods

    /// <summary>
    /// Copies the list into a typed array so the notification loops walk a snapshot while
    /// RemoveInterface changes the live list.
    /// </summary>
    private TAM3CalorimeterInterface [] GetInterfaceArray () {
      return (TAM3CalorimeterInterface []) devInterfaces.ToArray (typeof (TAM3CalorimeterInterface));
    }

    /// <summary>
    /// Notifies every interface in the snapshot; a failure in one does not stop later ones from
    /// being notified.
    /// </summary>
    protected void DoReportOffsetSet (AbsTime absTime, double newOffset, double oldOffset) {
      TAM3CalorimeterInterface [] toNotify = GetInterfaceArray ();

      for (int i = 0; i < toNotify.Length; ++i) {
        try {
          toNotify [i].multicastOffsetSet (absTime, newOffset, oldOffset);
        } catch (System.Exception) {
          // Any exception unregisters the failing interface; removal changes only the live list,
          // not the array being walked.
          RemoveInterface (toNotify [i]);
        }
      }
    }

    /// <summary>
    /// Same snapshot, notify and unregister-on-failure pattern as DoReportOffsetSet, for the start
    /// of a raw dynamics calibration.
    /// </summary>
    protected void DoReportRawDynamicsCalibrationStarted (AbsTime absTime) {
      TAM3CalorimeterInterface [] toNotify = GetInterfaceArray ();

      for (int i = 0; i < toNotify.Length; ++i) {
        try {
          toNotify [i].multicastRawDynamicCalibrationStarted (absTime);
        } catch (System.Exception) {
          RemoveInterface (toNotify [i]);
        }
      }
    }

    /// <summary>
    /// Same pattern, sent when a raw dynamics calibration completes.
    /// </summary>
    protected void DoReportRawDynamicsCalibrationDone (AbsTime absTime) {
      TAM3CalorimeterInterface [] toNotify = GetInterfaceArray ();

      for (int i = 0; i < toNotify.Length; ++i) {
        try {
          toNotify [i].multicastRawDynamicCalibrationDone (absTime);
        } catch (System.Exception) {
          RemoveInterface (toNotify [i]);
        }
      }
    }

    /// <summary>
    /// Same pattern, sent when a raw dynamics calibration is aborted.
    /// </summary>
    protected void DoReportRawDynamicsCalibrationAborted (AbsTime absTime) {
      TAM3CalorimeterInterface [] toNotify = GetInterfaceArray ();

      for (int i = 0; i < toNotify.Length; ++i) {
        try {
          toNotify [i].multicastRawDynamicCalibrationAborted (absTime);
        } catch (System.Exception) {
          RemoveInterface (toNotify [i]);
        }
      }
    }

    #endregion //Service methods

    #region Misc Abstract Methods

    /// <summary>
    /// Board-indexed read and write of info and type strings, plus RPC commanders for the
    /// calorimeter and supervisor, all supplied by the subclass.
    /// </summary>
    public abstract GaltaVan.LabAssistant.Devices.Device GetThermostatDevice ();
    public abstract string ReadInfo (int board);
    public abstract void WriteInfo (int board, string info);
    public abstract string ReadType (int board);
    public abstract void WriteType (int board, string type);
    public abstract int RPCVersion { get; }
    public abstract int Slot { get; }
    public abstract string ReadAdditionalData (int offset, int length);
    public abstract RPCCommander GetCalorimeterRPCCommander ();
    public abstract RPCCommander GetSupervisorRPCCommander ();
    public abstract DataSet GetHeatFlowGainCalibrationData();
    public abstract DataSet GetHeaterPulseData();
    #endregion //Misc Abstract Methods
    /// <summary>
    /// Both ranges are nullable, so callers must handle a null value.
    /// </summary>
    public abstract double ? FullRange { get; }
    public abstract double ? CalibrationRange { get; }
  }
}
