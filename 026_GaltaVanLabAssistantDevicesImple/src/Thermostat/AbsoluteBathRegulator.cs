/*
 * Regulates a bath toward an absolute temperature by writing post-detector voltage targets to the
 * bath regulator RPC. Each calibrated bath temperature reaches onRtT, which, under the server's
 * shared lock, tunes the coupler time constant, runs one regulation step and adjusts pump speed,
 * in that order. Callbacks through the nested listener supply the current post-detector voltage,
 * the fine-heater DA level and the detector gain. The target temperature is computed on demand
 * from the final setpoint, a constant-deceleration approach profile, an optional linear scan and
 * an optional sine oscillation; scan progress is published as a side effect. Regulation runs
 * either in a model-based "nurse" mode or in a PI mode with a noise-weighted error filter and a
 * bounded integral term, and start must run before any callbacks arrive.
 */
using System;
using GaltaVan.Util;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;
using TempAndSlope = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TempAndSlope;
using TempAndSlopeEx = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TempAndSlopeEx;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    public class AbsoluteBathRegulator
    {
        #region Parameter Constants

        /// <summary>
        /// Default inclusive range accepted for set points; updateRegulationParameters can replace
        /// both bounds, and every validation and the PT sampling clamp use the current fields, not
        /// these constants.
        /// </summary>
        private const double DefaultSetpointTemperatureMin = 15.0;
        private const double DefaultSetpointTemperatureMax = 151.0;

        /// <summary>
        /// Scale of 2^-24 (about 5.96e-8), so an averaged 24-bit count maps into 0..1; an average
        /// of 2^23 gives 0.5.
        /// </summary>
        private const double Ad24ToFloat = 1.0 / (1 << 24);

        /// <summary>
        /// A newly computed final-approach time only replaces the stored one when it is more than
        /// this much later, and it is then stored this much earlier, so small jitter in the bath
        /// temperature does not keep pushing the approach back.
        /// </summary>
        private const double POSTPONE_HYSTERESIS = 5;

        /// <summary>
        /// Pump hysteresis: below the increase margin above target the pump goes fast, and when the
        /// pump is already slow the temperature threshold is raised by the decrease margin.
        /// </summary>
        private const double DEFAULT_THRESHOLD_PUMP_SPEED_INCREASE_DT = 0.1;
        private const double DEFAULT_THRESHOLD_PUMP_SPEED_DECREASE_DT = 0.9;

        /// <summary>
        /// With the default of 0, the slow-pump branch is only taken for target temperatures below
        /// 0.
        /// </summary>
        private const double DEFAULT_THRESHOLD_PUMP_SPEED_DECREASE_T = 0.0;

        /// <summary>
        /// A final temperature more than this far from the current temperature marks an estimator
        /// reset as pending; the reset itself fires once the bath is within this value divided by
        /// 10 (0.09 by default).
        /// </summary>
        private const double DEFAULT_THRESHOLD_ESTIMATOR_RESET_DT = 0.9;

        /// <summary>
        /// The error filter time constant is blended between these two by measured noise: no noise
        /// gives 60, noise equal to the quality threshold gives 36, heavy noise approaches 12.
        /// </summary>
        private const double DEFAULT_SMALL_ERR_FILTER_TAU = 60.0;
        private const double DEFAULT_BIG_ERR_FILTER_TAU = 12.0;

        /// <summary>
        /// Equals 1/250000 = 4e-6. A distance of 1 degree then needs sqrt(2/4e-6), about 707 time
        /// units, of constant deceleration, and the approach rate at that point is 707 × 4e-6,
        /// about 0.0028.
        /// </summary>
        private static readonly double DEFAULT_TARGET_MAX_DECCELERATION = 1.0 / Math.Pow(500, 2.0);

        /// <summary>
        /// Time constants handed to the noise measurer and to the max filter over its output; the
        /// second also appears as a fixed 10-unit offset in the time-left estimate and as the
        /// divisor of the estimator-reset threshold.
        /// </summary>
        private const double DEFAULT_QUALITY_STDDEV_ERR_TIMECONSTANT = 60.0;
        private const double DEFAULT_QUALITY_MAX_STDDEV_TIMECONSTANT = 10;

        /// <summary>
        /// Standard deviation of the control error at which the error filter tau lies midway
        /// between the small and big values.
        /// </summary>
        private const double DEFAULT_THRESHOLD_QUALITY_STDDEV_ERR = 0.0005;

        /// <summary>
        /// Bounds on the magnitude of the integral term in voltage units; the larger bound is
        /// chosen while a scan or approach is active.
        /// </summary>
        private const double DEFAULT_U_MAX_I_TERM = 0.000020;

        private const double DEFAULT_U_MAX_I_TERM_SCANNING = 0.0030;

        /// <summary>
        /// Time constant over which integral certainty climbs towards 1 between resets; certainty
        /// weights the slow against the fast integral rate.
        /// </summary>
        private const double DEFAULT_INTEGRAL_CERTAINTY_TIMECONSTANT = 600.0;

        /// <summary>
        /// Proportional gain: a filtered error of 0.06 gives a P-term of -0.01.
        /// </summary>
        private const double DEFAULT_REGULATION_P = 1.0 / 6.0;

        /// <summary>
        /// Integral time constants: the fast one applies at zero certainty, the scanning or
        /// isothermal one at full certainty, with their inverses blended in between.
        /// </summary>
        private const double DEFAULT_INTEGRAL_TIMECONSTANT_FAST = 30.0;

        private const double DEFAULT_INTEGRAL_TIMECONSTANT_SCANNING = 60.0;

        private const double DEFAULT_INTEGRAL_TIMECONSTANT_ISOTHERMAL = 180.0;

        /// <summary>
        /// Time constant of the slow moving average of bath temperature used to estimate drift
        /// speed in RuleCoupler.
        /// </summary>
        private const double DEFAULT_UOFFSET_SLIDE_TIMECONSTANT = 9000.0;

        /// <summary>
        /// Drift budget for the coupler: the max coupler tau is this value divided by the estimated
        /// drift speed.
        /// </summary>
        private const double DEFAULT_COUPLER_REF_DIFF_TEMPERATURE = 0.1;

        /// <summary>
        /// Nurse-mode correction time: an error of 0.2 adds a desired rate of -0.2/20 = -0.01 on
        /// top of the target slope.
        /// </summary>
        private const double DEFAULT_NURSE_TIMECONSTANT = 20;
        private const double DEFAULT_NURSE_DASTATE_DURATION_THRESHOLD = 5;

        /// <summary>
        /// Nurse mode switches to PI after good regulation has held for longer than this; a value
        /// of 0 or below never switches.
        /// </summary>
        private const double DEFAULT_NURSE_DURATION_GOOD_REGULATION_BEFORE_PID_MODE = 60;

        /// <summary>
        /// Nurse speed clamp in temperature terms; divided by the Seebeck estimate it becomes the
        /// allowed voltage step beyond the current post-detector voltage.
        /// </summary>
        private const double DEFAULT_NURSE_DELTAT_CLAMP = 1E-5;

        #endregion

        #region Conversion Constants

        /// <summary>
        /// Conversion from normalized AD value to voltage: u = (ad - offset) × adToU; these
        /// starting values hold until the first gain callback replaces both.
        /// </summary>
        private double _postDetectorAdToU = 5.0 / BoardRevUtil.GetNanoApproxLowGain(null);
        private double _postDetectorAdOffset = 0.5;

        #endregion

        /// <summary>
        /// Starts with an approach pending towards 25, so filtered targets follow an approach
        /// profile from the first temperature sample.
        /// </summary>
        private double _finalTemperature = 25.0;
        private bool _hasPendingApproach = true;

        /// <summary>
        /// Pump-speed temperature threshold; it has no initializer, so it stays 0 until
        /// updateRegulationParameters reads it.
        /// </summary>
        private double _thresholdPumpSpeedDecreaseT;

        private double _setpointTemperatureMin = DefaultSetpointTemperatureMin;

        private double _setpointTemperatureMax = DefaultSetpointTemperatureMax;

        // a IIR filter with frali as output
        private RCFilter _errFilter = new RCFilter(1);

        /// <summary>
        /// Filters the chosen integral limit each PI step; its output is the bound the integral
        /// term is clamped to.
        /// </summary>
        private MaxFilter _uMaxFilter = new MaxFilter(3600.0);

        /// <summary>
        /// Supplies the time since the previous PI step; reset whenever PI mode is entered or the
        /// regulator starts.
        /// </summary>
        private DoubleDelta _errDeltaTimer = new DoubleDelta();

        // certaintity of previous estimates and previous error
        private RCFilter _iTermCertainty = new RCFilter(DEFAULT_INTEGRAL_CERTAINTY_TIMECONSTANT);

        /// <summary>
        /// Estimates the standard deviation of the control error; its output feeds the max filter,
        /// whose result sets the error-filter certainty.
        /// </summary>
        private NoiseMeasurer _noiseMeasurer = new NoiseMeasurer(DEFAULT_QUALITY_STDDEV_ERR_TIMECONSTANT);
        private MaxFilter _noiseMaxFilter = new MaxFilter(DEFAULT_QUALITY_MAX_STDDEV_TIMECONSTANT);

        /// <summary>
        /// Averages how fast the final-approach time is being postponed per unit of time; PI
        /// clamping is disabled when this exceeds 0.5.
        /// </summary>
        private WindowFilter _timeApproachMonitor = new WindowFilter(5);

        /// <summary>
        /// Slow moving average of the bath temperature; its distance from the current temperature
        /// is the drift estimate for coupler tuning.
        /// </summary>
        private RCFilter _uOffsetTemperature = new RCFilter(DEFAULT_UOFFSET_SLIDE_TIMECONSTANT);

        /// <summary>
        /// Marks when dynamic-calibration data last arrived, so the plain voltage and DA callbacks
        /// can be ignored while that data flows.
        /// </summary>
        private EventTimer _rtReportTimer = new EventTimer(2.0);

        /// <summary>
        /// Integral term in voltage units, subtracted from the P-term to form the target; clamped
        /// to ±the filtered limit each PI step.
        /// </summary>
        private double _iFiltErrT;

        private BathSupervisorServer _server;
        private ThermostatServerDevice _device;

        private TAM3BathRegulatorRPC _bathRegulator;

        /// <summary>
        /// Coupler speedup is only passed to the bath measurer while this is set and the gain is
        /// low; set targets allow it, scans and high gain forbid it.
        /// </summary>
        private bool _allowCouplerSpeedup;
        private bool _considerPumpSpeedDescent;

        /// <summary>
        /// The strict state is max, min or neither from the heater DA; the generous state splits at
        /// half of maximum DA and is max or min after the first sample.
        /// </summary>
        private DAState _currentDAState = DAState.neither;
        private DAState _currentGenerousDAState = DAState.neither;

        /// <summary>
        /// Set by SampleTargetTemperature and consumed by the next valid PT temperature; any
        /// explicit target or scan clears it.
        /// </summary>
        private bool _hasPendingSampleTarget;
        private bool _shouldReportScanEnded;


        #region Regulation modes

        /// <summary>
        /// The default value of the mode field is uTargetNurse, so regulation starts in nurse mode.
        /// </summary>
        private enum Mode
        {
            uTargetNurse,
            uTargetPID
        }

        /// <summary>
        /// Diagnostics
        /// </summary>
        private static readonly IDetailedLogger _dbgLogger = LoggerManager.GetLogger(typeof (AbsoluteBathRegulator));

        /// <summary>
        /// Cache of the integral clamping last sent to the bath regulator; the known flag forces
        /// the first send whatever the request is.
        /// </summary>
        private bool _isIntegralClampingEnabled;
        private bool _isIntegralClampingEnabledKnown;
        private double _timeLastUTargetClamp;

        #endregion

        #region Event listener

        /// <summary>
        /// Receives bath regulator events and forwards them into the owner under the owner's lock,
        /// so they never interleave with a regulation step.
        /// </summary>
        private class BathListener : TAM3BathRegulatorAdapter
        {
            private readonly AbsoluteBathRegulator _owner;

            internal BathListener(AbsoluteBathRegulator owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// The sum is taken in double before dividing by 8, so adding eight 24-bit counts
            /// cannot overflow int.
            /// </summary>
            private double getAdAvg(int ad0, int ad1, int ad2, int ad3, int ad4, int ad5, int ad6, int ad7)
            {
                double sum = (double) ad0 + ad1 + ad2 + ad3 + ad4 + ad5 + ad6 + ad7;
                double avg = sum / 8;
                return avg;
            }

            /// <summary>
            /// Supplies both the post-detector voltage and the heater DA from eight paired samples;
            /// while this data keeps coming, the separate voltage and DA callbacks are ignored.
            /// </summary>
            public override void postDetectorDynCalData(double time, int heater0, int post0, int heater1, int post1,
                                                        int heater2, int post2, int heater3, int post3, int heater4,
                                                        int post4, int heater5, int post5, int heater6, int post6,
                                                        int heater7, int post7)
            {
                using (TrackedMonitorLock l = _owner.SyncRoot.Lock())
                {
                    // Without a known gain the AD-to-voltage conversion still uses the startup
                    // guess, so samples are dropped until the first gain callback.
                    if (!_owner._hasGain)
                    {
                        return;
                    }

                    _owner._rtReportTimer.trigEvent(time);

                    double postAdSum = getAdAvg(
                        post0, post1, post2, post3, post4, post5, post6, post7);
                    // Averaged counts scaled to 0..1 before conversion, the same scale as the ad
                    // value given to postDetectorRt.
                    double postAd = postAdSum * Ad24ToFloat;

                    double u = _owner.adToU(postAd);
                    _owner.inputPostDetectorRt(time, postAd, u);

                    double heaterAdSum = getAdAvg(
                        heater0, heater1, heater2, heater3, heater4, heater5, heater6, heater7);
                    // Heater counts are scaled by 65535, so an average of 65535 reads as DA 1.0;
                    // this is compared with the cooler regulator's maximum DA in inputHeaterDA.
                    double heaterDa = heaterAdSum/65535.0;
                    _owner.inputHeaterDA(time, heaterDa);
                }
            }

            /// <summary>
            /// Fallback source of the post-detector voltage, used only when no dynamic-calibration
            /// data has arrived recently.
            /// </summary>
            public override void postDetectorRt(double time, double ad, double u)
            {
                using (TrackedMonitorLock l = _owner.SyncRoot.Lock())
                {
                    // Dynamic cal data will do it properly.
                    if (_owner._rtReportTimer.isEventRecent(time))
                    {
                        return;
                    }

                    _owner.inputPostDetectorRt(time, ad, u);
                }
            }

            /// <summary>
            /// Fallback source of the heater DA, with the same recency rule as postDetectorRt.
            /// </summary>
            public override void fineHeaterDA(double time, double da)
            {
                using (TrackedMonitorLock l = _owner.SyncRoot.Lock())
                {
                    // Dynamic cal data will do it properly.
                    if (_owner._rtReportTimer.isEventRecent(time))
                    {
                        return;
                    }

                    _owner.inputHeaterDA(time, da);
                }
            }

            /// <summary>
            /// This callback takes the lock, like the other listener methods.
            /// </summary>
            public override void setPostDetectorRtGainCallback(double _time, bool hi, double gain, double adOffset)
            {
                using (TrackedMonitorLock l = _owner.SyncRoot.Lock())
                {
                    // Example: gain 10 and offset 0.5 turn an ad of 0.6 into (0.6 - 0.5) × 0.5 =
                    // 0.05.
                    _owner._postDetectorAdToU = 5.0/gain;
                    _owner._postDetectorAdOffset = adOffset;
                    _owner._isHiGain = hi;
                    _owner._hasGain = true;
                    // A voltage read under the old gain no longer matches, so clampOutput and the
                    // nurse DA clamp wait for a fresh sample; the integral term is folded into the
                    // error filter for the same reason.
                    _owner._hasCurrentRtU = false;
                    _owner.clearITerm();

                    if (hi)
                    {
                        _owner._allowCouplerSpeedup = false;
                        _owner._server.BathMeasurer.SpeedupEnable = false;
                    }
                    else
                    {
                        // Before switching to nurse mode one more step runs with the last
                        // temperature, still in the current mode, so the new target is written at
                        // the new gain scale.
                        if (_owner._hasLastRtT)
                        {
                            _owner.regulate(_owner._timeLastRtT, _owner._lastRtT);
                        }
                        _owner.goModeNurse();
                    }
                }
            }
        }

        #endregion

        #region Emergency states

        



        /// <summary>
        /// The numeric values are not used in arithmetic; only equality comparisons are made.
        /// </summary>
        private enum DAState
        {
            max = 0,
            neither = 1,
            min = 2
        }

        #endregion


        /// <summary>
        /// The regulation step decides one of these each sample; neither leaves the cached clamping
        /// alone, except before the first send, when it sends false.
        /// </summary>
        private enum ClampingRequest
        {
            enable = 0,
            neither = 1,
            disable = 2
        }

        #region Constructor / destructor / initialization

        /// <summary>
        /// Needs the server's device, its bath regulator RPC and the thermostat dataset values; the
        /// listener is created here but only attached by start.
        /// </summary>
        internal AbsoluteBathRegulator(BathSupervisorServer server)
        {
            _server = server;
            _device = server.device;
            _bathRegulator = _device.BathRegulatorRPC;

            _bathListener = new BathListener(this);

            // Make sure postRegulator can get decent initial data.
            _fallbackDynamicParameters = new DynamicParameters();
            // Fallback Seebeck and tau for nurse mode when no estimator parameters are available;
            // with these the first nurse output is the desired rate × 0.05 × 40, that is rate × 2.
            _fallbackDynamicParameters.seebeck = 0.05;
            _fallbackDynamicParameters.tau = 40;

            try
            {
                // Dataset values written when scanning starts or stops and when time left changes;
                // a lookup failure is passed to Unexpected.exception and leaves the later ones
                // unset.
                _isScanningValue = (BooleanValue) server.device.thermostatData.getValue("volatileData.publicData.stateData.isScanning");
                _isStableValue = (BooleanValue) server.device.thermostatData.getValue("volatileData.publicData.stateData.isStable");
                _isStillScanningValue = (BooleanValue) server.device.thermostatData.getValue("volatileData.publicData.stateData.isStillScanning");

                _timeLeftValue = (FloatValue) _device.thermostatData.getValue("volatileData.publicData.activeTemperatureScan.timeLeft");
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
            }
        }

        private BathListener _bathListener;

        private BooleanValue _isScanningValue;
        private BooleanValue _isStillScanningValue;
        private BooleanValue _isStableValue;
        private FloatValue _timeLeftValue;

        private bool _isStarted;

        /// <summary>
        /// Repeated calls do nothing until stop has run. Time-left markers and error filters are
        /// reset before the listener is added, so the first callback sees fresh state.
        /// </summary>
        internal void start()
        {
            if (_isStarted)
            {
                return;
            }

            _isStarted = true;

            // Force reset
            _lastReportedTimeLeft = -1;
            _timeLeftLastReportedScanData = -1;

            // Clearing this makes the first PI step after start skip the approach-postponement
            // check.
            _hasTimeLastErr = false;
            _errFilter.resetFilter();
            _errDeltaTimer.reset();
            _noiseMeasurer.reset();
            _noiseMaxFilter.resetFilter();
            _iTermCertainty.Set(0);

            _bathRegulator.addListener(_bathListener);
        }

        /// <summary>
        /// Detaches the listener so no more device callbacks reach this instance; filter and mode
        /// state stay as they are for the next start.
        /// </summary>
        internal void stop()
        {
            if (!_isStarted)
            {
                return;
            }

            _bathRegulator.removeListener(_bathListener);
            _isStarted = false;
        }

        /// <summary>
        /// Registers every tunable with its default under the keys updateRegulationParameters reads
        /// back; the key "nurseDurationHiGainBeforePIDMode" holds the good-regulation duration.
        /// </summary>
        internal static void initializeParameterData(DataSet data)
        {
            DataSetUtil.addFloatValue(data, "setpointTemperatureMin", DefaultSetpointTemperatureMin);
            DataSetUtil.addFloatValue(data, "setpointTemperatureMax", DefaultSetpointTemperatureMax);
            DataSetUtil.addFloatValue(data, "thresholdPumpSpeedIncreaseDT", DEFAULT_THRESHOLD_PUMP_SPEED_INCREASE_DT);
            DataSetUtil.addFloatValue(data, "thresholdPumpSpeedDecreaseDT", DEFAULT_THRESHOLD_PUMP_SPEED_DECREASE_DT);
            DataSetUtil.addFloatValue(data, "thresholdPumpSpeedDecreaseT", DEFAULT_THRESHOLD_PUMP_SPEED_DECREASE_T);
            DataSetUtil.addFloatValue(data, "thresholdEstimatorResetDT", DEFAULT_THRESHOLD_ESTIMATOR_RESET_DT);
            DataSetUtil.addFloatValue(data, "smallErrFilterTau", DEFAULT_SMALL_ERR_FILTER_TAU);
            DataSetUtil.addFloatValue(data, "bigErrFilterTau", DEFAULT_BIG_ERR_FILTER_TAU);
            DataSetUtil.addFloatValue(data, "targetMaxDecceleration", DEFAULT_TARGET_MAX_DECCELERATION);
            DataSetUtil.addFloatValue(data, "qualityStdDevErrTimeConstant", DEFAULT_QUALITY_STDDEV_ERR_TIMECONSTANT);
            DataSetUtil.addFloatValue(data, "qualityMaxStdDevTimeConstant", DEFAULT_QUALITY_MAX_STDDEV_TIMECONSTANT);
            DataSetUtil.addFloatValue(data, "thresholdQualityStdDevErr", DEFAULT_THRESHOLD_QUALITY_STDDEV_ERR);
            DataSetUtil.addFloatValue(data, "uMaxITerm", DEFAULT_U_MAX_I_TERM);
            DataSetUtil.addFloatValue(data, "uMaxITermScanning", DEFAULT_U_MAX_I_TERM_SCANNING);
            DataSetUtil.addFloatValue(data, "integralCertaintyTimeConstant", DEFAULT_INTEGRAL_CERTAINTY_TIMECONSTANT);
            DataSetUtil.addFloatValue(data, "regulationP", DEFAULT_REGULATION_P);
            DataSetUtil.addFloatValue(data, "integralTimeConstantFast", DEFAULT_INTEGRAL_TIMECONSTANT_FAST);
            DataSetUtil.addFloatValue(data, "integralTimeConstantScanning", DEFAULT_INTEGRAL_TIMECONSTANT_SCANNING);
            DataSetUtil.addFloatValue(data, "integralTimeConstantIsothermal", DEFAULT_INTEGRAL_TIMECONSTANT_ISOTHERMAL);
            DataSetUtil.addFloatValue(data, "uOffsetSlideTimeConstant", DEFAULT_UOFFSET_SLIDE_TIMECONSTANT);
            DataSetUtil.addFloatValue(data, "couplerRefDiffTemperature", DEFAULT_COUPLER_REF_DIFF_TEMPERATURE);
            DataSetUtil.addFloatValue(data, "nurseTimeConstant", DEFAULT_NURSE_TIMECONSTANT);
            DataSetUtil.addFloatValue(data, "nurseDAStateDurationThreshold", DEFAULT_NURSE_DASTATE_DURATION_THRESHOLD);
            DataSetUtil.addFloatValue(data, "nurseDurationHiGainBeforePIDMode", DEFAULT_NURSE_DURATION_GOOD_REGULATION_BEFORE_PID_MODE);
            DataSetUtil.addFloatValue(data, "nurseDeltaTClamp", DEFAULT_NURSE_DELTAT_CLAMP);
        }

        #endregion

        #region Regulation settings

        /// <summary>
        /// On any read failure the field keeps its previous value and a warning is logged, so one
        /// bad key does not block the others.
        /// </summary>
        private void GetFloatParameter(DataSet data, string key, ref double val)
        {
            try
            {
                val = data.getRawFloat(key);
            }
            catch (Exception e)
            {
                _dbgLogger.Warn(string.Format("Failed to get float value \"{0}\"", key), e);
            }
        }

        /// <summary>
        /// Updates the regulation parameters from the specified data.
        /// </summary>
        /// <param name="data"></param>
        internal void updateRegulationParameters(DataSet data)
        {
            // Parameters are read under the lock, so a regulation step never sees a partly updated
            // set.
            using (TrackedMonitorLock l = SyncRoot.Lock())
            {
                GetFloatParameter(data, "setpointTemperatureMin", ref _setpointTemperatureMin);
                GetFloatParameter(data, "setpointTemperatureMax", ref _setpointTemperatureMax);
                GetFloatParameter(data, "thresholdPumpSpeedIncreaseDT", ref _thresholdPumpSpeedIncreaseDT);
                GetFloatParameter(data, "thresholdPumpSpeedDecreaseDT", ref _thresholdPumpSpeedDecreaseDT);
                GetFloatParameter(data, "thresholdPumpSpeedDecreaseT", ref _thresholdPumpSpeedDecreaseT);
                GetFloatParameter(data, "thresholdEstimatorResetDT", ref _thresholdEstimatorResetDT);
                GetFloatParameter(data, "smallErrFilterTau", ref _smallErrFilterTau);
                GetFloatParameter(data, "bigErrFilterTau", ref _bigErrFilterTau);
                GetFloatParameter(data, "targetMaxDecceleration", ref _targetMaxDecceleration);
                GetFloatParameter(data, "qualityStdDevErrTimeConstant", ref _qualityStdDevErrTimeConstant);
                GetFloatParameter(data, "qualityMaxStdDevTimeConstant", ref _qualityMaxStdDevTimeConstant);
                GetFloatParameter(data, "thresholdQualityStdDevErr", ref _thresholdQualityStdDevErr);
                GetFloatParameter(data, "uMaxITerm", ref _uMaxITerm);
                GetFloatParameter(data, "uMaxITermScanning", ref _uMaxITermScanning);
                GetFloatParameter(data, "integralCertaintyTimeConstant", ref _integralCertaintyTimeConstant);
                GetFloatParameter(data, "regulationP", ref _regulationP);
                GetFloatParameter(data, "integralTimeConstantFast", ref _integralTimeConstantFast);
                GetFloatParameter(data, "integralTimeConstantScanning", ref _integralTimeConstantScanning);
                GetFloatParameter(data, "integralTimeConstantIsothermal", ref _integralTimeConstantIsothermal);
                GetFloatParameter(data, "uOffsetSlideTimeConstant", ref _uOffsetSlideTimeConstant);
                GetFloatParameter(data, "couplerRefDiffTemperature", ref _couplerRefDiffTemperature);
                GetFloatParameter(data, "nurseTimeConstant", ref _nurseTimeConstant);
                GetFloatParameter(data, "nurseDAStateDurationThreshold", ref _nurseDAStateDurationThreshold);
                GetFloatParameter(data, "nurseDurationHiGainBeforePIDMode", ref _nurseDurationGoodRegulationBeforePIDMode);
                GetFloatParameter(data, "nurseDeltaTClamp", ref _nurseDeltaTClamp);

                // Time constants live inside the filter objects, so changed values only take
                // effect through these calls.
                _iTermCertainty.setTimeConstant(_integralCertaintyTimeConstant);
                _noiseMeasurer.setTimeConstant(_qualityStdDevErrTimeConstant);
                _noiseMaxFilter.setTimeConstant(_qualityMaxStdDevTimeConstant);
                _uOffsetTemperature.setTimeConstant(_uOffsetSlideTimeConstant);
            }
        }

        private CDouble _regulationPOverride;

        /// <summary>
        /// The override is stored without the lock; RegulationP reads it under the lock.
        /// </summary>
        internal void setPOverride(CDouble regulationPOverride)
        {
            _regulationPOverride = regulationPOverride;
        }

        /// <summary>
        /// A non-null override replaces the configured gain unless its value is NaN, which turns
        /// the override off without clearing it.
        /// </summary>
        internal double RegulationP
        {
            get
            {
                using (SyncRoot.Lock())
                {
                    if (_regulationPOverride != null && !double.IsNaN(_regulationPOverride.doubleValue()))
                    {
                        return _regulationPOverride.doubleValue();
                    }
                    return _regulationP;
                }
            }
        }

        #endregion

        #region Regulation rules (behaviors)

        /// <summary>
        /// Entering nurse mode restarts the good-regulation timer, so the full duration must pass
        /// again before PI mode returns.
        /// </summary>
        internal void goModeNurse()
        {
            using (SyncRoot.Lock())
            {
                if (_mode == Mode.uTargetNurse)
                {
                    return;
                }
                _mode = Mode.uTargetNurse;
                _hasNurseTimeStartGoodRegulation = false;
            }
        }

        internal void goModePID()
        {
            using (SyncRoot.Lock())
            {
                if (_mode == Mode.uTargetPID)
                {
                    return;
                }
                _mode = Mode.uTargetPID;

                // PI state restarts from zero error, zero integral and zero certainty; the limit
                // and noise filters are cleared too, so old history does not shape the first PI
                // outputs.
                _hasTimeLastErr = false;
                _iTermCertainty.Set(0);
                _errDeltaTimer.reset();
                _uMaxFilter.resetFilter();
                _iFiltErrT = 0;
                _errFilter.Set(0);

                _noiseMeasurer.reset();
                _noiseMaxFilter.resetFilter();
            }
        }

        /// <summary>
        /// Time from the last temperature sample to the planned start of the final approach; this
        /// can be negative once that time has passed.
        /// </summary>
        private DoubleEx GetTimeLeftByApproach()
        {
            if (!_hasPendingApproach)
            {
                return DoubleEx.Undefined;
            }
            return (DoubleEx) (_timeFinalApproach - _timeLastRtT);
        }

        /// <summary>
        /// Estimates the time left from the cooler's maximum rates along the way and a
        /// final deceleration phase.
        /// </summary>
        private DoubleEx CalculateTimeLeftByMaxRate()
        {
            // Undefined when no approach is pending, for example during a scan.
            if (!_hasPendingApproach)
            {
                return DoubleEx.Undefined;
            }

            CoolerRegulator coolerRegulator = _server.CoolerRegulator;
            double finalTemperature = _finalTemperature;
            double currentTemperature = _lastRtT;

            // The cooler's rate range at the destination; the upper bound is used when heating and
            // the lower, negative, bound when cooling.
            Range finalSpeedRange = coolerRegulator.EstimateMaxSpeedRange(finalTemperature);
            bool goingUp = finalTemperature > currentTemperature;
            double finalMaxRate = goingUp ? finalSpeedRange.Max : finalSpeedRange.Min;

            double distance = Math.Abs(finalTemperature - currentTemperature);
            // Time to cover the whole distance by decelerating alone from rest: 1 degree at 4e-6
            // gives about 707.
            double decelerationOnlyDuration = Math.Sqrt(Math.Abs(2*distance/_targetMaxDecceleration));
            double decelerationDuration = Math.Abs(finalMaxRate/_targetMaxDecceleration);

            // If braking from the final maximum rate takes longer than covering the distance by
            // deceleration alone, the bath never reaches full rate. Example: rate 0.01 needs 2500
            // to brake, more than 707, so 707 - 10 is returned.
            if (decelerationDuration > decelerationOnlyDuration)
            {
                return (DoubleEx) (decelerationOnlyDuration - DEFAULT_QUALITY_MAX_STDDEV_TIMECONSTANT);
            }

            // Distance covered while braking from the final rate; for rate 0.01 this is 4e-6 ×
            // 2500² / 2 = 12.5 degrees.
            double decelerationDistance = _targetMaxDecceleration*decelerationDuration*decelerationDuration/2;
            double decelerationStart = finalTemperature + (goingUp ? -decelerationDistance : decelerationDistance);

            // Integrate the time at max rate in a few segments up to the deceleration start.
            double linearDuration = 0;
            const int segmentCount = 5;
            // Piecewise integral of distance over the rate at each segment's midpoint. Example: 20
            // degrees up at rate 0.01 everywhere gives 7.5 / 0.01 = 750 before braking, 3250 in
            // total, 3240 returned.
            for (int segment = 0; segment < segmentCount; segment++)
            {
                double segmentStart = currentTemperature + (decelerationStart - currentTemperature)*segment/segmentCount;
                double segmentEnd = currentTemperature + (decelerationStart - currentTemperature)*(segment + 1)/segmentCount;
                double segmentMiddle = (segmentStart + segmentEnd)*0.5;

                Range speedRange = _server.CoolerRegulator.EstimateMaxSpeedRange(segmentMiddle);
                double maxRate = goingUp ? speedRange.Max : speedRange.Min;
                // A rate of zero or with the wrong sign anywhere on the path makes the estimate
                // undefined instead of dividing by it.
                if ((finalTemperature - currentTemperature)*maxRate <= 0)
                {
                    return DoubleEx.Undefined;
                }

                linearDuration += (segmentEnd - segmentStart)/maxRate;
            }

            double totalDuration = linearDuration + decelerationDuration;
            return (DoubleEx) (totalDuration - DEFAULT_QUALITY_MAX_STDDEV_TIMECONSTANT);
        }

        /// <summary>
        /// Approximates the approach duration in equilibrium conditions. The
        /// final approach is simulated with a 'constant' deceleration.
        /// </summary>
        /// <returns></returns>
        internal double ApproximateDurationUntilTargetTemperatureReached()
        {
            // During an active scan the remaining scan duration is returned as it stands, without
            // any heatsink or approach estimate.
            using (SyncRoot.Lock())
            {
                if (_isScanActive)
                {
                    return _pendingScanDuration;
                }

                double timeNeededExtra = 0;

                {
                    // A valid heatsink time-till-done is final; otherwise any additional heatsink
                    // duration is added to the bath estimate below.
                    HeatsinkRegulator heatsinkRegulator = _server.HeatsinkRegulator;
                    if (heatsinkRegulator != null)
                    {
                        DoubleEx timeTillDone = heatsinkRegulator.ApproximateTimeTillDone();
                        if (timeTillDone.Valid)
                        {
                            // If we know, then return.
                            return timeTillDone.Value;
                        }
                        else
                        {
                            DoubleEx timeNeeded = heatsinkRegulator.GetEstimatedAdditionalDuration();
                            if (timeNeeded.Valid)
                            {
                                timeNeededExtra = timeNeeded.Value;
                            }
                        }
                    }
                }

                // The larger of the approach-plan and maximum-rate estimates is used when both are
                // valid, otherwise whichever is valid.
                if (_hasPendingApproach)
                {
                    DoubleEx timeLeftByApproach = GetTimeLeftByApproach();

                    DoubleEx timeLeftByRate = CalculateTimeLeftByMaxRate();

                    DoubleEx timeLeft;
                    if (timeLeftByApproach.Valid)
                    {
                        if (timeLeftByRate.Valid)
                        {
                            timeLeft = (DoubleEx) Math.Max(timeLeftByApproach.Value, timeLeftByRate.Value);
                        }
                        else
                        {
                            timeLeft = timeLeftByApproach;
                        }
                    }
                    else
                    {
                        timeLeft = timeLeftByRate;
                    }

                    if (timeLeft.Valid)
                    {
                        return timeLeft.Value + timeNeededExtra;
                    }
                }
            }

            // 0 is returned when no estimate is available, including when no approach is pending.
            return 0;
        }


        #endregion

        #region Local methods

        /// <summary>
        /// Without a pump controller this does nothing. Choosing high speed cancels any pending
        /// one-off descent check; low selects Smart mode rather than a fixed slow speed.
        /// </summary>
        private void setAutomaticPumpSpeedHi(bool hi)
        {
            PumpController pumpController = _server.PumpController;
            if (pumpController == null)
            {
                return;
            }

            if (hi)
            {
                _considerPumpSpeedDescent = false;
            }
            pumpController.setAutomaticMode(hi
                                                ? PumpController.AutomaticMode.HighSpeed
                                                : PumpController.AutomaticMode.Smart);
        }

        /// <summary>
        /// Example with defaults: certainty 0 gives 1/30; full certainty when isothermal gives
        /// 1/180; certainty 0.5 gives 0.5/180 + 0.5/30, about 0.0194, an effective time constant
        /// near 51.
        /// </summary>
        private double getOneOverIntegralTimeConstant()
        {
            double certainty = _iTermCertainty.Get();

            double integralFastRateInverse = 1/_integralTimeConstantFast;
            double integralSlowRateInverse = 1/(_isScanActive ? _integralTimeConstantScanning : _integralTimeConstantIsothermal);
            if (double.IsNaN(integralSlowRateInverse) || double.IsInfinity(integralSlowRateInverse))
            {
                integralSlowRateInverse = 0;
            }

            // Integral weigth depends on certainty of previous error estimate.
            // If certainty were known to be 1, time constant 'integralSlow' would be used.
            // If the reliability were unknown (0), the fast time constant is used.
            // In the intermediate case, the inverse of the time constants are mixed.
            double oneOverIntegralTimeConstant = certainty*integralSlowRateInverse + (1 - certainty)*integralFastRateInverse;
            return oneOverIntegralTimeConstant;
        }

        private bool isDoubleOk(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// The integral term is moved into the error filter by iFilt/P: -P times that amount equals
        /// the -iFilt contribution being cleared. Certainty drops to 0 so integration restarts at
        /// the fast rate.
        /// </summary>
        private void clearITerm()
        {
            double errorOffset = _iFiltErrT;
            double errorOffsetScaled = -errorOffset/-RegulationP;
            if (isDoubleOk(errorOffsetScaled))
            {
                _errFilter.shift(errorOffsetScaled);
            }
            _iFiltErrT = 0;
            _iTermCertainty.Set(0);
        }

        #endregion

        #region Scans and approaches to target temperature

        /// <summary>
        /// Keeps the flag and the public dataset values in step. Ending a scan also picks the pump
        /// speed, clears the server's active scan and folds the integral term into the error
        /// filter.
        /// </summary>
        private void setScanActive(bool active)
        {
            _isScanActive = active;

            _isScanningValue.Set(active);
            if (active)
            {
                _isStillScanningValue.Set(true);
            }
            else
            {
                // isStillScanning is only cleared once the bath reports stable; otherwise it stays
                // set after the scan ends.
                if (_isStableValue.Get().booleanValue())
                {
                    _isStillScanningValue.Set(false);
                }

                // With the default threshold of 0 every final temperature from 0 up selects high
                // pump speed here.
                if (_finalTemperature >= _thresholdPumpSpeedDecreaseT)
                {
                    setAutomaticPumpSpeedHi(true);
                }

                _server.clearActiveScan();
            }

            if (!active)
            {
                clearITerm();
            }
        }

        /// <summary>
        /// Whether a scan was active is captured first, because setScanActive(false) clears the
        /// flag that decides whether reports are sent.
        /// </summary>
        private void AbortScan()
        {
            bool wasScanActive = _isScanActive;

            setScanActive(false);
            if (wasScanActive)
            {
                PerformEstimatorReset();
            }
            // Cleared even when no scan was active, unlike setScanActive, which waits for
            // stability.
            _isStillScanningValue.Set(false);

            if (wasScanActive)
            {
                AbsTime now = AbsTime.Now;
                double relativeNow = _device.supervisorServer.toRelativeTime(now);

                ReportTimeLeft(double.NaN);
                // With the marker at -1, reportScanTerminated later skips its own estimator reset,
                // so one abort resets the estimators once.
                _timeLeftLastReportedScanData = -1;
                _device.SupervisorServer.ReportScanAborted(relativeNow);
                // Prevents a scan-ended report from following the scan-aborted report.
                _shouldReportScanEnded = false;
            }
        }

        /// <summary>
        /// Inclusive on both ends: with defaults, 15 and 151 pass, 14.99 fails.
        /// </summary>
        internal bool IsSetPointTemperatureOk(double temperature)
        {
            return (temperature >= _setpointTemperatureMin) && (temperature <= _setpointTemperatureMax);
        }

        internal void ValidateSetPointTemperature(double temperature)
        {
            if(!IsSetPointTemperatureOk(temperature))
            {
                throw new ArgumentException(
                    string.Format("Temperature must be between {0} °C and {1} °C.", 
                    _setpointTemperatureMin,
                    _setpointTemperatureMax), 
                    "temperature");
            }
        }

        internal DoubleRange ValidTemperatureRange
        {
            get { return new DoubleRange(_setpointTemperatureMin, _setpointTemperatureMax);}
        }

        internal bool IsScanActive
        {
            get { return _isScanActive; }
        }

        /// <summary>
        /// Compares the final temperature already stored against the current bath temperature; a
        /// far jump marks an estimator reset to run once the bath comes close. Without any
        /// temperature sample nothing is marked.
        /// </summary>
        private void checkTemperatureChange(double temperature)
        {
            double currentTemperature = getCurrentTemperature();
            if (!double.IsNaN(currentTemperature))
            {
                if (Math.Abs(_finalTemperature - currentTemperature) > _thresholdEstimatorResetDT)
                {
                    _pendingEstimatorReset = true;
                }
            }
        }

        /// <summary>
        /// Heading unknown and final-approach time 0 make the next filtered target computation plan
        /// the approach afresh from the current temperature.
        /// </summary>
        private void trigApproach()
        {
            _approachHeading = Heading.unknown;
            _hasPendingApproach = true;

            _hasLastTimeTillFinalApproach = false;
            _timeFinalApproach = 0;
        }

        /// <summary>
        /// Sets target temperature.
        /// </summary>
        /// <param name="temperature"></param>
        /// <param name="activateHeatsinkRegulator"></param>
        /// <param name="idHeatsinks"></param>
        /// <returns></returns>
        internal bool setTargetTemperature(double temperature, bool activateHeatsinkRegulator,
                                           HeatsinkId[] idHeatsinks)
        {
            // The watchdog flag is cleared before the lock is taken and before validation, so an
            // out-of-range request also clears it.
            _server.Watchdog.IsThermostatIsothermal = false;

            using (SyncRoot.Lock())
            {
                ValidateSetPointTemperature(temperature);

                _hasPendingSampleTarget = false;

                // A running scan is aborted even when the temperature is unchanged; harmonics only
                // stop when a scan was active or the temperature changed.
                if (_isScanActive || temperature != _finalTemperature)
                {
                    _finalTemperature = temperature;
                    AbortScan();

                    _harmonicPeriod = 0; // Turn off harmonics
                    _isHarmonicActive = false;
                }

                // The approach is re-triggered and the pump descent check re-armed on every call,
                // even for the current set point.
                _server.StabilityMonitor.setPendingStableNotification();

                trigApproach();
                _considerPumpSpeedDescent = true;
                _allowCouplerSpeedup = true;

                // Called without a null check, unlike the other HeatsinkRegulator uses in this
                // class.
                _server.HeatsinkRegulator.SetDestinationTemperature(temperature,
                    activateHeatsinkRegulator, idHeatsinks);

                AbsTime now = AbsTime.Now;
                _server.ReportTargetTemperatureSet(now, temperature);
                return true;
            }
        }

        /// <summary>
        /// Marks the target temperature as to be sampled when the next PT
        /// event arrives.
        /// </summary>
        internal void SampleTargetTemperature()
        {
            // No lock is taken; the next valid PT temperature, clamped to the set-point range,
            // becomes the new target.
            _hasPendingSampleTarget = true;
        }

        /// <summary>
        /// Starts a scan with the specified start time, start, end temperatures,
        /// and duration.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="startTemperature"></param>
        /// <param name="endTemperature"></param>
        /// <param name="duration"></param>
        /// <param name="activateHeatsinkRegulators"></param>
        /// <param name="idHeatsinks"></param>
        /// <returns></returns>
        internal bool StartLinearScan(AbsTime startTime,
                                      double startTemperature,
                                      double endTemperature,
                                      double duration,
                                      bool activateHeatsinkRegulators,
                                      HeatsinkId[] idHeatsinks)
        {
            _server.Watchdog.IsThermostatIsothermal = false;

            using (SyncRoot.Lock())
            {
                // Only the end temperature is validated; the start temperature only enters the
                // slope.
                ValidateSetPointTemperature(endTemperature);

                _hasPendingSampleTarget = false;
                if (_isScanActive)
                {
                    AbortScan();
                }

                _finalTemperature = endTemperature;
                _hasPendingApproach = false;

                // Example: from 25 to 35 over 1000 the slope is 0.01 per time unit.
                double dTdt = _finalTemperature - startTemperature;
                _scandTdt = dTdt/duration;

                double endTime = startTime.ToDouble() + duration;
                AbsTime nowTime = AbsTime.Now;

                // A start time in the past shortens the remaining duration; getTargetTemperature
                // later turns the pending duration into an end time measured from its own sample
                // time.
                _pendingScanDuration = endTime - nowTime.ToDouble();

                double relativeNow = _device.supervisorServer.toRelativeTime(nowTime);
                _scanEndTime = relativeNow + _pendingScanDuration;

                try
                {
                    _device.SupervisorServer.ReportScanStarted(relativeNow, startTemperature, duration,
                                                               _finalTemperature);
                    _shouldReportScanEnded = true;
                }
                catch (RPCException)
                {
                    // Cannot happen.
                }

                // Sets the flag before getTargetTemperature activates the scan, so filtered
                // targets follow the ramp at once.
                setScanActive(true);

                // Coupler speedup stays off for the scan and is allowed again by the next set
                // target.
                _allowCouplerSpeedup = false;

                PerformEstimatorReset();
                checkTemperatureChange(_finalTemperature);

                // A scan that is already over ends at once: its end is reported and the end
                // temperature becomes an ordinary set point with an approach.
                if (_pendingScanDuration <= 0)
                {
                    // Causes approach to activate.
                    reportScanTerminated(relativeNow);
                    setTargetTemperature(endTemperature, false, null);
                }

                // Heatsinks are deactivated for every scan and reactivated only for the given ids.
                _server.HeatsinkRegulator.DeActivate();
                if (activateHeatsinkRegulators)
                {
                    _server.HeatsinkRegulator.ActivateHeatsinks(idHeatsinks);
                }
                return true;
            }
        }

        /// <summary>
        /// Starts a linear scan to the specified final temperature..
        /// </summary>
        /// <param name="finalTemperature"></param>
        /// <param name="duration"></param>
        /// <param name="activateHeatsinkRegulators"></param>
        /// <param name="idHeatsinks"></param> 
        internal bool StartLinearScan(double finalTemperature, double duration,
                                      bool activateHeatsinkRegulators,
                                      HeatsinkId[] idHeatsinks)
        {
            AbsTime startTime = AbsTime.Now;
            double relativeStart = _device.supervisorServer.toRelativeTime(startTime);

            // The scan starts from the unfiltered target at this moment, so an active scan or set
            // point continues without a jump.
            double startTemperature = GetTargetTemperature(relativeStart);
            return StartLinearScan(startTime, startTemperature,
                                   finalTemperature, duration,
                                   activateHeatsinkRegulators,
                                   idHeatsinks);
        }

        /// <summary>
        /// Only period and amplitude are stored; getTargetTemperature sets the phase origin on its
        /// next call. A period of 0 or below never activates.
        /// </summary>
        internal void startHarmonicOscillation(double period, double amplitude)
        {
            _server.Watchdog.IsThermostatIsothermal = false;

            using (SyncRoot.Lock())
            {
                _harmonicPeriod = period;
                _harmonicAmplitude = amplitude;
            }
        }

        /// <summary>
        /// NaN or infinite values are ignored; the value scales the error-filter weight by (1 -
        /// inhibition), so 1 stops the error filter from following new error.
        /// </summary>
        internal void setRegulationInhibition(double inhibition)
        {
            using (SyncRoot.Lock())
            {
                if (!isDoubleOk(inhibition))
                {
                    return;
                }
                _regulationInhibition = inhibition;
            }
        }

        /// <summary>
        /// The time passed to setUTarget is NaN, so no AD target report is sent; a target of 0 maps
        /// to the AD offset.
        /// </summary>
        internal void clearURtTarget()
        {
            using (SyncRoot.Lock())
            {
                _errFilter.Set(0);
                setUTarget(double.NaN, 0, false);
            }
        }

        /// <summary>
        /// With the final-approach time at 0, the next filtered target computation sets a new
        /// approach time from the current temperature.
        /// </summary>
        internal void resetApproach()
        {
            using (SyncRoot.Lock())
            {
                _timeFinalApproach = 0;
            }
        }

        #endregion

        #region Reporting: Time left / re-estimation

        /// <summary>
        /// Returns true if both parameter are NaN or if they are ints and equals.
        /// </summary>
        /// <param name="cmp1"></param>
        /// <param name="cmp2"></param>
        /// <returns></returns>
        private bool SortaEquals(double cmp1, double cmp2)
        {
            // NaN matches only NaN, which lets NaN mark "cleared" in the reporting markers.
            if (double.IsNaN(cmp1))
            {
                return double.IsNaN(cmp2);
            }

            // Truncation toward zero: 12.9 and 12.1 compare equal, and so do -0.5 and 0.5, so
            // reports only change when the whole part of time left changes.
            Int64 value1 = (Int64)cmp1;
            Int64 value2 = (Int64)cmp2;
            return value1 == value2;
        }

        /// <summary>
        /// -1 forces the next report through and, for scan data, also records that no scan progress
        /// has been reported since the last end.
        /// </summary>
        private double _lastReportedTimeLeft = -1;
        private double _timeLeftLastReportedScanData = -1;

        /// <summary>
        /// Publishes the time left of the active scan; <c>NaN</c> clears it.
        /// </summary>
        /// <param name="timeLeft"></param>
        private void ReportTimeLeft(double timeLeft)
        {
            // Time left is published only when its whole part changes, not on every sample.
            if (SortaEquals(timeLeft, _lastReportedTimeLeft))
            {
                return;
            }
            _lastReportedTimeLeft = timeLeft;

            if (double.IsNaN(timeLeft))
            {
                _timeLeftValue.Set(DoubleEx.Undefined);
                return;
            }
            _timeLeftValue.Set((DoubleEx) timeLeft);
        }

        /// <summary>
        /// With change filter.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="timeLeft"></param>
        private void reportScan(double time, double timeLeft)
        {
            // The dataset value and the supervisor scan data are filtered separately, each against
            // its own last value.
            ReportTimeLeft(timeLeft);
            if (SortaEquals(timeLeft, _timeLeftLastReportedScanData))
            {
                return;
            }
            _timeLeftLastReportedScanData = timeLeft;

            try
            {
                _device.supervisorServer.OnScanData(time, _scandTdt, _finalTemperature, timeLeft);
            }
            catch (RPCException)
            {
                // Cannot happen.
            }
        }

        /// <summary>
        /// Runs on every non-scan target computation; the guards keep it to one scan-ended report
        /// and one estimator reset after a scan.
        /// </summary>
        private void reportScanTerminated(double time)
        {
            ReportTimeLeft(double.NaN);
            if (_shouldReportScanEnded)
            {
                _shouldReportScanEnded = false;
                try
                {
                    _device.SupervisorServer.ReportScanEnded(time, _finalTemperature);
                }
                catch (Exception e)
                {
                    Unexpected.exception(e);
                }
            }

            // A marker of 0 or more means scan progress was reported, so the estimators are reset
            // and stability is watched again only after a scan that actually ran.
            if (_timeLeftLastReportedScanData >= 0)
            {
                _timeLeftLastReportedScanData = -1;
                PerformEstimatorReset();

                _server.Watchdog.IsThermostatIsothermal = false;

                _server.StabilityMonitor.setPendingStableNotification();
            }
        }

        /// <summary>
        /// Clearing the pending approach means that after a scan the target holds the end
        /// temperature at once, without an approach profile.
        /// </summary>
        private void terminateScan(double time)
        {
            if (!_isScanActive)
            {
                return;
            }

            _hasPendingApproach = false;
            setScanActive(false);
            reportScanTerminated(time);
        }

        /// <summary>
        /// Resets clamping and integral correction.
        /// </summary>
        private void resetRegulator()
        {
            _errFilter.Set(0);
            _iFiltErrT = 0;
            _iTermCertainty.Set(0);
        }

        /// <summary>
        /// Calculates the target temperature and its rate at the specified time,
        /// taking approaches, scans and harmonic oscillation into account.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="filtered"></param>
        /// <returns></returns>
        private TempAndSlope getTargetTemperature(double time, bool filtered)
        {
            // Unfiltered targets skip the heatsink target and the approach profile, but both kinds
            // activate and end scans and publish progress.
            AbsTime absTime = _server.ToAbsTime(time);
            if (_server.HeatsinkRegulator != null && filtered)
            {
                TempAndSlopeEx heatsinkTarget = _server.HeatsinkRegulator.GetTargetTemperature(absTime);
                if (heatsinkTarget.Valid)
                {
                    return heatsinkTarget.Value;
                }
            }

            // A pending duration is converted to an end time relative to the current time only
            // once, then cleared.
            if (_pendingScanDuration > 0)
            {
                _scanEndTime = time + _pendingScanDuration;
                _pendingScanDuration = 0;
                setScanActive(true);
            }

            double targetT = _finalTemperature;
            double targetDTDt = 0;

            // The approach profile needs a measured temperature; before the first sample the
            // target is the final temperature.
            if (filtered && _hasPendingApproach && _hasLastRtT)
            {
                double currentT = _lastRtT;
                double distance = currentT - _finalTemperature;

                // The heading is fixed on the first computation after an approach is triggered, so
                // later overshoot can be detected.
                if (_approachHeading == Heading.unknown)
                {
                    _approachHeading = _finalTemperature > currentT ? Heading.up : Heading.down;
                }

                bool hasPassedTarget = false;
                if (_approachHeading == Heading.up && currentT > _finalTemperature)
                {
                    hasPassedTarget = true;
                }
                if (_approachHeading == Heading.down && currentT < _finalTemperature)
                {
                    hasPassedTarget = true;
                }

                if (!hasPassedTarget)
                {
                    // Time needed to cover the remaining distance at the maximum deceleration;
                    // taking the minimum with the last value means the estimate can only shrink
                    // during one approach.
                    double timeTillFinalApproach = Math.Sqrt(Math.Abs(2*distance/_targetMaxDecceleration));
                    if (_hasLastTimeTillFinalApproach)
                    {
                        timeTillFinalApproach = Math.Min(timeTillFinalApproach, _lastTimeTillFinalApproach);
                    }
                    _lastTimeTillFinalApproach = timeTillFinalApproach;
                    _hasLastTimeTillFinalApproach = true;

                    // Postpone the final approach only when it moves beyond the hysteresis.
                    double timeFinalApproach = _timeLastRtT + timeTillFinalApproach;
                    // Example: stored time 1000 and a new estimate of 1003 changes nothing; 1010
                    // stores 1005.
                    if (timeFinalApproach > _timeFinalApproach + POSTPONE_HYSTERESIS)
                    {
                        _timeFinalApproach = timeFinalApproach - POSTPONE_HYSTERESIS;
                    }
                }

                // Before the final-approach time the target trails the final value on a parabola;
                // afterwards the approach counts as done.
                double timeLeft = _timeFinalApproach - time;
                if (timeLeft > 0)
                {
                    // Example: 707 left gives an offset of 707² × 4e-6 / 2, about 1.0, below the
                    // final value when heading up and above it when heading down.
                    double offset = timeLeft*timeLeft*_targetMaxDecceleration/2;
                    if (_approachHeading == Heading.up)
                    {
                        offset = -offset;
                    }
                    targetT = _finalTemperature + offset;

                    double rate = timeLeft*_targetMaxDecceleration;
                    targetDTDt = _approachHeading == Heading.up ? rate : -rate;
                }
                else
                {
                    // Ending the approach here also turns off the fast integration used while an
                    // approach is pending.
                    _hasPendingApproach = false;
                }
            }

            // An active scan replaces any approach target with the ramp value.
            if (_isScanActive)
            {
                double timeAfterScanEnd = time - _scanEndTime;
                if (timeAfterScanEnd >= 0)
                {
                    terminateScan(time);
                }
                else
                {
                    // Example: slope 0.01, end temperature 35, 200 before the end gives 35 - 2 =
                    // 33, and 200 is reported as time left.
                    targetT = _finalTemperature + timeAfterScanEnd*_scandTdt;
                    targetDTDt = _scandTdt;
                    reportScan(time, -timeAfterScanEnd);
                }
            }
            else
            {
                // Also reached when no scan was ever active; the markers keep this from repeating
                // reports.
                reportScanTerminated(time);
            }

            // The phase origin is set by the first target computation after a period is set, and
            // the sine is added to whatever target was computed above.
            if (_harmonicPeriod > 0 && !_isHarmonicActive)
            {
                _harmonicTimeOrigin = time;
                _isHarmonicActive = true;
            }

            if (_isHarmonicActive)
            {
                // Example: period 600 and amplitude 0.5 give +0.5 at 150 after the origin and -0.5
                // at 450.
                double phase = (time - _harmonicTimeOrigin)*2*Math.PI/_harmonicPeriod;
                targetT += Math.Sin(phase)*_harmonicAmplitude;
            }

            return new TempAndSlope(targetT, targetDTDt);
        }

        /// <summary>
        /// The unfiltered target is the set point, scan ramp and harmonic without the approach
        /// profile or heatsink target.
        /// </summary>
        internal double GetTargetTemperature(double time)
        {
            TempAndSlope rts;

            using (SyncRoot.Lock())
            {
                rts = getTargetTemperature(time, false);
            }

            return rts.T;
        }

        internal double GetFilteredTargetTemperature(double time)
        {
            TempAndSlope rts;

            using (SyncRoot.Lock())
            {
                rts = getTargetTemperature(time, true);
            }

            return rts.T;
        }

        internal double GetTargetTemperatureRate(double time)
        {
            TempAndSlope rts;

            using (SyncRoot.Lock())
            {
                rts = getTargetTemperature(time, false);
            }

            return rts.DTDt;
        }

        internal double GetFilteredTargetTemperatureRate(double time)
        {
            TempAndSlope rts;

            using (SyncRoot.Lock())
            {
                rts = getTargetTemperature(time, true);
            }

            return rts.DTDt;
        }

        /// <summary>
        /// Read without the lock; it stays true from a set target until the final approach time
        /// passes or a scan starts or ends.
        /// </summary>
        internal bool IsChangingTemperature
        {
            get { return _hasPendingApproach; }
        }

        internal double getFinalTemperature()
        {
            using (SyncRoot.Lock())
            {
                return _finalTemperature;
            }
        }

        /// <summary>
        /// Inverse of the conversion in setUTarget; uses the gain and offset from the last gain
        /// callback.
        /// </summary>
        private double adToU(double ad)
        {
            double u = (ad - _postDetectorAdOffset) * _postDetectorAdToU;
            return u;
        }

        /// <summary>
        /// Returns 0 before any temperature sample, the filtered error during a scan, otherwise the
        /// raw distance from the final temperature.
        /// </summary>
        internal double getTotalError(double time)
        {
            using (SyncRoot.Lock())
            {
                if (!_hasLastRtT)
                {
                    return 0;
                }

                if (_isScanActive)
                {
                    return _errFilter.Get();
                }

                double rtErr = (_lastRtT - _finalTemperature);
                return rtErr;
            }
        }

        /// <summary>
        /// Returns <c>NaN</c> if it is not defined.
        /// </summary>
        /// <returns></returns>
        internal double getCurrentTemperature()
        {
            using (SyncRoot.Lock())
            {
                if (!_hasLastRtT)
                {
                    return double.NaN;
                }

                return _lastRtT;
            }
        }

        /// <summary>
        /// Converts the voltage target to a normalized AD value, clamps it to 0..1 and converts
        /// back, returning the voltage actually sent. Example: adToU 0.5, offset 0.5, target 0.4
        /// gives ad 1.3, clamped to 1, so 0.25 is sent.
        /// </summary>
        private double setUTarget(double time, double uTarget, bool slip)
        {
            double ad = uTarget/_postDetectorAdToU + _postDetectorAdOffset;
            if (_isHiGain)
            {
                ad = DoubleUtilities.clamp(ad, 0, 1);
            }
            else
            {
                ad = DoubleUtilities.clamp(ad, 0, 1);

                // At low gain without a good temperature estimate, the target is also kept within
                // the range that RtGainSelector.clampToStability allows, taken at a gain of 10000.
                bool hasGoodRt = _server.BathMeasurer.getHasGoodRt();
                if (!hasGoodRt)
                {
                    uTarget = (ad - _postDetectorAdOffset)*_postDetectorAdToU;

                    // Clamp to the stability range using a fake high gain.
                    const double fakeHiGain = 10000;
                    double precudep = uTarget/fakeHiGain + _postDetectorAdOffset;
                    precudep = RtGainSelector.clampToStability(precudep);
                    uTarget = (precudep - _postDetectorAdOffset)*fakeHiGain;

                    // Cycle to ad with the above clamping.
                    ad = uTarget/_postDetectorAdToU + _postDetectorAdOffset;
                }
            }

            // Cycle to voltage with proper clamping (which depends on gain).
            uTarget = (ad - _postDetectorAdOffset)*_postDetectorAdToU;

            // NaN or infinite targets are not sent, but are still returned; the nurse step then
            // returns early on NaN.
            if (isDoubleOk(uTarget))
            {
                try
                {
                    if (slip)
                    {
                        _bathRegulator.slipRegulationPostTarget(uTarget);
                    }
                    else
                    {
                        _bathRegulator.setRegulationPostTarget(uTarget);
                    }
                    // Callers pass NaN for time to write the target without reporting it.
                    if (!double.IsNaN(time))
                    {
                        _server.ReportPostDetectorADTarget(time, ad);
                    }
                }
                catch (RPCException)
                {
                    // Cannot happen.
                }
            }

            // Return the actual (clamped) target.
            return uTarget;
        }

        /// <summary>
        /// The unfiltered target decides the pump mode; the approach profile does not affect it.
        /// </summary>
        private void controlPumpSpeed(double time, double rtT)
        {
            double targetTemperature = GetTargetTemperature(time);

            double threshold = _thresholdPumpSpeedDecreaseT;

            PumpController pumpController = _server.PumpController;
            // When the pump is already slow the switching temperature is raised by the decrease
            // margin, so the mode does not flip around one value.
            if (pumpController != null && pumpController.IsPumpSpeedLow)
            {
                threshold += _thresholdPumpSpeedDecreaseDT;
            }

            double tb = targetTemperature;

            if (tb < threshold)
            {
                setAutomaticPumpSpeedHi(false);
            }
            else
            {
                // The one-off descent check after a new target sets the pump slow while the bath
                // is more than the decrease margin above the final temperature, and fast otherwise.
                if (_considerPumpSpeedDescent)
                {
                    _considerPumpSpeedDescent = false;

                    double diff = (rtT - _finalTemperature);
                    bool highPumpSpeed = diff > _thresholdPumpSpeedDecreaseDT;
                    setAutomaticPumpSpeedHi(!highPumpSpeed);
                }

                if (!_isScanActive)
                {
                    // Outside a scan the pump goes fast whenever the bath is less than the
                    // increase margin above the target, including anywhere below it.
                    if (rtT - tb < _thresholdPumpSpeedIncreaseDT)
                    {
                        setAutomaticPumpSpeedHi(true);
                    }
                }
            }
        }

        /// <summary>
        /// Calculates the unclamped target (P-term plus i-term)..
        /// </summary>
        /// <returns></returns>
        private double calculateUnclampedUTarget()
        {
            // Filtered error
            double frali = _errFilter.Get();

            // The P-term
            double targetUP = -RegulationP * frali;

            // The P and I terms.
            double u_target = targetUP - _iFiltErrT;
            return u_target;
        }

        /// <summary>
        /// Moves the integral term so the unclamped target equals the current post-detector
        /// voltage, then writes it with slip. With max set this only happens when the current
        /// voltage is at or below the expected target; without, when at or above.
        /// </summary>
        private void clampOutput(bool max)
        {
            if (!_hasCurrentRtU)
            {
                return;
            }

            double expectedU = calculateUnclampedUTarget();
            if (!isDoubleOk(expectedU))
            {
                return;
            }

            // Example: expected -0.02 and current -0.03 give -0.01; with max set, the integral
            // term grows by 0.01 and the new target equals -0.03.
            double maxErrorU = _currentRtU - expectedU;
            if (!max && maxErrorU < 0)
            {
                return;
            }

            if (max && maxErrorU > 0)
            {
                return;
            }

            _iFiltErrT -= maxErrorU;
            double newUTarget = calculateUnclampedUTarget();
            setUTarget(double.NaN, newUTarget, true);
        }

        /// <summary>
        /// Compares away from zero in the direction of the sign of cmp: isGreater(3, 2) and
        /// isGreater(-3, -2) are both true.
        /// </summary>
        private bool isGreater(double value, double cmp)
        {
            if (cmp >= 0)
            {
                return value > cmp;
            }
            return value < cmp;
        }

        #endregion

        #region Estimator resets

        /// <summary>
        /// Forces min gain and resets estimators.
        /// </summary>
        private void PerformEstimatorReset()
        {
            // Low gain is selected and resent before the full measurer reset.
            _server.GainSelector.goLowGain();
            _server.GainSelector.resendGain();
            _server.BathMeasurer.trigFullReset();
        }

        private void checkForPendingEstimatorReset()
        {
            if (!_hasLastRtT)
            {
                return;
            }

            // The reset waits for no scan and the bath to be close to the final temperature; with
            // default values the bath must be within 0.9 / 10 = 0.09.
            if (_pendingEstimatorReset && !_isScanActive &&
                Math.Abs(_lastRtT - _finalTemperature) < _thresholdEstimatorResetDT/DEFAULT_QUALITY_MAX_STDDEV_TIMECONSTANT)
            {
                _pendingEstimatorReset = false;

                BathMeasurer bathMeasurer = _server.BathMeasurer;
                // The pending flag is cleared even when soft-reset inhibits block the reset, so it
                // is not retried until the next large target change.
                if (!bathMeasurer.hasSoftResetInhibits())
                {
                    PerformEstimatorReset();
                }
            }
        }

        #endregion

        #region Regulation strategies

        /// <summary>
        /// Limits the bath measurer's coupler time constant by how fast the bath drifts from its
        /// slow average, so slower drift allows a longer tau.
        /// </summary>
        private void RuleCoupler(double time, double rtT)
        {
            double rtSlideAverage = _uOffsetTemperature.filterAbsolute(rtT, time);
            double rtSlideDelta = rtSlideAverage - rtT;
            double rtSlideSpeed = rtSlideDelta/_uOffsetSlideTimeConstant;
            // Example: average 0.9 above the bath gives a speed of 0.9/9000 = 1e-4, so the max tau
            // is 0.1/1e-4 = 1000; zero drift gives positive infinity.
            double optimalMaxTau = _couplerRefDiffTemperature/Math.Abs(rtSlideSpeed);
            // During a scan the limit is lifted entirely; a NaN result, as when the values are not
            // numbers, leaves the previous limit in place.
            if (_isScanActive)
            {
                optimalMaxTau = double.PositiveInfinity;
            }

            if (optimalMaxTau > 0 && !double.IsNaN(optimalMaxTau))
            {
                _server.BathMeasurer.MaxCouplerTau = optimalMaxTau;
            }
        }

        /// <summary>
        /// Regulation by control error.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="rtT"></param>
        private void regulate(double time, double rtT)
        {
            // The final-approach time before getTargetTemperature is kept, so the amount the
            // approach gets postponed by this sample can be measured.
            double tApp = _timeFinalApproach;

            TempAndSlope trts = getTargetTemperature(time, true);
            double rtTarget = trts.T;
            double rtErr = rtT - rtTarget;

            // Noise is measured on every sample in both modes, so PI mode starts with a filled
            // noise history after a switch from nurse.
            double errorStdDev = _noiseMeasurer.inputAbsolute(rtErr, time);
            if (isDoubleOk(errorStdDev))
            {
                _noiseMaxFilter.filterAbsolute(errorStdDev, time);
            }

            ClampingRequest regRtClamp = ClampingRequest.neither;

            if (_mode == Mode.uTargetPID)
            {
                _hasLastNurseUOutput = false;

                // Disable clamping during approaches to temperature.
                if (_hasTimeLastErr && (time > _timeLastErr))
                {
                    // Postponement per elapsed time: an approach pushed back by 1 during a 1-unit
                    // step gives 1. A window average above 0.5 means the approach keeps slipping,
                    // and clamping is turned off.
                    double j = time - _timeLastErr;
                    double invköl = (_timeFinalApproach - tApp)/j;
                    double approachShift = _timeApproachMonitor.filterAbsolute(invköl, time);

                    if (approachShift > 0.5)
                    {
                        // (* clamping off *)
                        regRtClamp = ClampingRequest.disable;
                    }
                    else
                    {
                        // (* clamping on *)
                        regRtClamp = ClampingRequest.enable;
                    }
                }


                // Clamping.
                if (rtErr > 0 && !_isHiGain)
                {
                    // At low gain the output is pulled to the current voltage when the error and
                    // the last unclamped target point the other way, before the new target is
                    // computed.
                    clampOutput(true);
                }
                if (rtErr < 0 && !_isHiGain)
                {
                    clampOutput(false);
                }

                // High gain and active scans override the approach-based decision and always
                // disable clamping.
                if (_isHiGain)
                {
                    regRtClamp = ClampingRequest.disable;
                }

                if (_isScanActive)
                {
                    regRtClamp = ClampingRequest.disable;
                }

                _timeLastErr = time;
                _hasTimeLastErr = true;
                _lastRtT = rtT;
                _timeLastRtT = time;

                // Calculate certainties based on estimations of the noise.
                double errorDeviation = _noiseMaxFilter.Get();
                // Without a valid noise figure the step returns early and skips the
                // estimator-reset check, the clamping command and the speedup update; the
                // temperature sample is recorded above.
                if (!isDoubleOk(errorDeviation))
                {
                    return;
                }

                double errorDeviationSquared = errorDeviation*errorDeviation;
                double certaintyThresholdSquared = _thresholdQualityStdDevErr*_thresholdQualityStdDevErr;

                // Example: noise equal to the 0.0005 threshold gives certainty 0.5 and error
                // filter tau 36; noise of 0.0015 gives 0.1 and tau about 16.8.
                double certaintyT = certaintyThresholdSquared/(certaintyThresholdSquared + errorDeviationSquared);
                double errFilterTau = certaintyT*_smallErrFilterTau + (1 - certaintyT)*_bigErrFilterTau;

                // The first step after a reset of the delta timer gives whatever delta it yields;
                // all integration below scales with this value.
                double deltaTime = _errDeltaTimer.delta(time);
                // Error filter weight: elapsed time over tau, scaled down by inhibition; example
                // dt 1, tau 36, inhibition 0 gives about 0.028.
                double frali2 = deltaTime*(1 - _regulationInhibition)/errFilterTau;

                // A non-finite filtered error resets the whole regulator state rather than letting
                // NaN spread into the output.
                double frali = _errFilter.filter(rtErr, frali2);
                if (!isDoubleOk(frali))
                {
                    resetRegulator();
                    frali = 0;
                }

                double integralTermInverse = getOneOverIntegralTimeConstant(); // Naming: 1/T_I

                // Fast integration on pending approach.
                if (_hasPendingApproach)
                {
                    // During an approach the integral rate is fixed at 0.05, the inverse of 20,
                    // faster than the default fast rate of 1/30.
                    integralTermInverse = 0.05;
                }
                // Filtering a constant 1 lets certainty rise between resets; it is forced back to
                // 0 while an approach is pending.
                _iTermCertainty.filter(1, deltaTime);

                // Certainty decreases to 0 during approaches.
                if (_hasPendingApproach)
                {
                    _iTermCertainty.Set(0);
                }

                double integralErr = rtErr;
                if (!isDoubleOk(integralErr))
                {
                    integralErr = 0;
                }

                // The wider limit 0.003 applies during scans and approaches, the narrow 0.00002
                // otherwise; both pass through the max filter before use.
                double rtRefTMaxOverIntArg = (_isScanActive || _hasPendingApproach) ? _uMaxITermScanning : _uMaxITerm;
                double uMaxITerm = _uMaxFilter.filter(rtRefTMaxOverIntArg, deltaTime);

                double maxIFiltErrT = uMaxITerm;

                double invRefTErrMax = integralTermInverse*RegulationP;

                // Example: error 0.1, rate 0.05, P 1/6, dt 1 add about 0.00083 to the integral
                // term.
                _iFiltErrT += integralErr*invRefTErrMax*deltaTime;

                double freli = _iFiltErrT;

                // If clamping changed the integral term, the error filter is shifted by the
                // clamped amount divided by P below, so the windup is moved into the P path rather
                // than lost.
                _iFiltErrT = DoubleUtilities.clamp(_iFiltErrT, -maxIFiltErrT, maxIFiltErrT);

                // Shift the error filter by what was clamped away to prevent windup.
                if (_iFiltErrT != freli)
                {
                    double iTermDiff = (_iFiltErrT - freli);
                    double uError = (iTermDiff/RegulationP);

                    _errFilter.shift(-uError);
                    frali = _errFilter.Get();
                }

                // Example: P 1/6, filtered error 0.06 and integral 0.001 give -0.01 - 0.001 =
                // -0.011.
                double X = calculateUnclampedUTarget();
                double actualU = setUTarget(time, X, false);
                // Any part of the target removed by AD clamping is divided by -P and fed back into
                // the error filter, so the next step starts from the voltage actually sent.
                double actualUErr = actualU - X;
                double k_actual_PFrse_forErr = actualUErr/-RegulationP;
                if (isDoubleOk(k_actual_PFrse_forErr))
                {
                    _errFilter.shift(k_actual_PFrse_forErr);
                }
            }
            else
            {
                // Nurse mode asks for clamping, except for 5 after the last nurse speed clamp.
                regRtClamp = ClampingRequest.enable;

                if (time - _timeLastUTargetClamp < 5.0)
                {
                    regRtClamp = ClampingRequest.disable;
                }

                // Desired bath rate: the target slope plus a pull back that removes the error over
                // the nurse time constant.
                double rrdotdiff = -rtErr/_nurseTimeConstant;
                double dotdotrr = trts.DTDt + rrdotdiff;

                // Estimator parameters are not used during a temperature-range calibration; NaN
                // fields fall back to Seebeck 0.05 and tau 40.
                DynamicParameters estimator = null;
                if (!_server.IsPerformingTemperatureRangeCalibration)
                {
                    estimator = _server.BathMeasurer.getDynamicParameters();
                }
                // Instead of a 0 initial output the reasonable, conservative fallback
                if (estimator == null || double.IsNaN(estimator.seebeck) || double.IsNaN(estimator.tau))
                {
                    estimator = _fallbackDynamicParameters;
                }

                double uLinr = estimator.seebeck;
                double tLinr = estimator.tau;

                double uOutput;
                double dtWrite = 0;
                // First-order model stepped by elapsed time: the output moves towards Seebeck ×
                // tau × desired rate at rate 1/tau. With 0.05 and 40, desired rate -0.01, last
                // output 0 and dt 1, the output becomes -0.0005.
                if (_hasLastNurseUOutput)
                {
                    double dotUOutput = (uLinr*dotdotrr - _lastNurseUOutput/tLinr);
                    dtWrite = time - _timeLastNurseUOutput;
                    uOutput = _lastNurseUOutput + dotUOutput*dtWrite;
                }
                else
                {
                    // Without a previous nurse output the model's steady state is written
                    // directly: -0.01 × 0.05 × 40 = -0.02.
                    uOutput = dotdotrr*(uLinr*tLinr);
                }

                double uIntendedOutput = uOutput;

                bool nurseClampedDAState = false;
                // Only when the heater has sat in the upper or lower half of its range for longer
                // than the threshold, and the output would push further that way against the
                // error, is the step limited.
                if ((_currentGenerousDAState != DAState.neither) &&
                    (_durationGenerousDAState > _nurseDAStateDurationThreshold))
                {
                    if (_hasCurrentRtU)
                    {
                        // The sign of the voltage step divided by Seebeck tells whether the output
                        // asks for more heat; a negative Seebeck estimate reverses this.
                        bool uifBeyondDA = (uOutput - _currentRtU)/uLinr > 0;
                        if ((uifBeyondDA && (_currentGenerousDAState == DAState.max)) ||
                            (!uifBeyondDA && (_currentGenerousDAState == DAState.min)))
                        {
                            if ((uifBeyondDA && rtErr < 0) || (!uifBeyondDA && rtErr > 0))
                            {
                                // Simple speed clamp.
                                double deltaT = Math.Abs(_nurseDeltaTClamp/uLinr);
                                if (uifBeyondDA)
                                {
                                    uOutput = Math.Min(uOutput, _currentRtU + deltaT);
                                }
                                else
                                {
                                    uOutput = Math.Max(uOutput, _currentRtU - deltaT);
                                }
                                if (uOutput != uIntendedOutput)
                                {
                                    nurseClampedDAState = true;
                                }
                                _timeLastUTargetClamp = time;
                            }
                        }
                    }
                }

                // Slip is used only when the speed clamp changed the output; the clamped value
                // becomes the base of the next model step.
                double actualUOutput = setUTarget(time, uOutput, nurseClampedDAState);

                if (double.IsNaN(actualUOutput))
                {
                    return;
                }

                _hasLastNurseUOutput = true;
                _lastNurseUOutput = actualUOutput;
                _lastNurseIntendedUOutput = uIntendedOutput;
                _timeLastNurseUOutput = time;

                bool goodRegulation = false;

                // Good regulation means an error under 0.005 during a scan, or at high gain
                // otherwise; at low gain outside a scan nurse mode never hands over.
                if (Math.Abs(rtErr) < (5.0/1000))
                {
                    if (_isScanActive)
                    {
                        goodRegulation = true;
                    }
                    else
                    {
                        goodRegulation = _isHiGain;
                    }
                }

                if (goodRegulation)
                {
                    if (!_hasNurseTimeStartGoodRegulation)
                    {
                        _nurseTimeStartGoodRegulation = time;
                        _hasNurseTimeStartGoodRegulation = true;
                    }

                    // A single bad sample does not restart the timer; it only restarts on entering
                    // nurse mode.
                    if (_nurseDurationGoodRegulationBeforePIDMode > 0)
                    {
                        if (time - _nurseTimeStartGoodRegulation >
                            _nurseDurationGoodRegulationBeforePIDMode)
                        {
                            goModePID();
                        }
                    }
                }
            }

            // Runs in both modes once the target has been written.
            checkForPendingEstimatorReset();

            // Finally, enable/disable clamping. 
            // The internal boolean is an optimization.
            if (regRtClamp == ClampingRequest.enable && !_isIntegralClampingEnabled ||
                regRtClamp == ClampingRequest.disable && _isIntegralClampingEnabled ||
                !_isIntegralClampingEnabledKnown)
            {
                // A neither request also lands here before the first send and sends false.
                _isIntegralClampingEnabled = (regRtClamp == ClampingRequest.enable);
                _isIntegralClampingEnabledKnown = true;
                try
                {
                    _server.bathRegulator.setPostRegulatorIntegralClamping(_isIntegralClampingEnabled);
                }
                catch (RPCException e)
                {
                    Unexpected.exception(e);
                }
            }

            _lastRtT = rtT;
            _timeLastRtT = time;
            _hasLastRtT = true;

            // Speedup is recomputed every sample, so it follows gain changes and the allow flag
            // without extra calls.
            bool _speedup = _allowCouplerSpeedup && !_isHiGain;
            _server.BathMeasurer.SpeedupEnable = _speedup;
        }

        /// <summary>
        /// Receives the calibrated temperature for the bath.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="rtT"></param>
        internal void onRtT(double time, double rtT)
        {
            using (TrackedMonitorLock l = SyncRoot.Lock())
            {
                if (double.IsNaN(rtT) || double.IsInfinity(rtT))
                {
                    return;
                }

                // The coupler limit is updated before regulation and pump control run for the same
                // sample; non-finite temperatures are dropped before any of them.
                RuleCoupler(time, rtT);
                regulate(time, rtT);
                controlPumpSpeed(time, rtT);
            }
        }

        /// <summary>
        /// Receives the PT temperature.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="ptT"></param>
        internal void OnPtT(double time, double ptT)
        {
            using (TrackedMonitorLock l = SyncRoot.Lock())
            {
                if (!DoubleUtilities.IsValid(ptT))
                {
                    return;
                }

                // Only one sample is taken per request; the sampled value is clamped into the
                // set-point range, so an out-of-range PT reading cannot make setTargetTemperature
                // throw.
                if (_hasPendingSampleTarget)
                {
                    _hasPendingSampleTarget = false;

                    double targetT = DoubleUtilities.clamp(ptT, _setpointTemperatureMin, _setpointTemperatureMax);
                    setTargetTemperature(targetT, false, null);
                }
            }
        }

        /// <summary>
        /// Stores the voltage used by clampOutput and the nurse DA clamp; the flag is cleared again
        /// on each gain change.
        /// </summary>
        private void inputPostDetectorRt(double time, double ad, double u)
        {
            _currentRtU = u;
            _hasCurrentRtU = true;
        }

        private void inputHeaterDA(double time, double da)
        {
            // Find current state
            DAState state = AbsoluteBathRegulator.DAState.neither;
            // Strict state: min only at exactly 0, max at or above 99.9 % of maximum; example with
            // maximum 1.0: 0.6 is neither, 0.9995 is max.
            if (da == 0)
            {
                state = AbsoluteBathRegulator.DAState.min;
            }

            double maxDa = _server.CoolerRegulator.FineHeaterMaxDA;
            double piRefFHDAHI_ClampingOnLimitPimaxMin = maxDa*0.999;
            if (da >= piRefFHDAHI_ClampingOnLimitPimaxMin)
            {
                state = DAState.max;
            }


            // See if a new DAState period has begun.
            if (state != _currentDAState)
            {
                // Durations restart at 0 on a state change and otherwise grow with the sample
                // time.
                _currentDAState = state;
                _timeDAStateStarted = time;
                _durationDAState = 0;
            }
            else
            {
                _durationDAState = time - _timeDAStateStarted;
            }

            // Find new (the "generous") state
            DAState generousState = (da > (maxDa*0.5))
                                        ? AbsoluteBathRegulator.DAState.max
                                        : AbsoluteBathRegulator.DAState.min;

            // If it changed, reset the time window start point.
            if (generousState != _currentGenerousDAState)
            {
                // The generous state has no neither, so with maximum 1.0 a DA of 0.6 counts as max
                // and 0.4 as min.
                _currentGenerousDAState = generousState;
                _timeGenerousDAStateStarted = time;
                _durationGenerousDAState = 0;
            }
            else
            {
                _durationGenerousDAState = time - _timeGenerousDAStateStarted;
            }
        }

        #endregion

        /// <summary>
        /// The lock is the server's monitor, so this regulator, the listener callbacks and server
        /// code lock the same object.
        /// </summary>
        internal TrackedMonitor SyncRoot
        {
            get { return _server.SyncRoot; }
        }

        #region Fields

        /// <summary>
        /// Working copies of the tunables, starting at their defaults and replaced by
        /// updateRegulationParameters.
        /// </summary>
        private double _thresholdPumpSpeedIncreaseDT = DEFAULT_THRESHOLD_PUMP_SPEED_INCREASE_DT;
        private double _thresholdPumpSpeedDecreaseDT = DEFAULT_THRESHOLD_PUMP_SPEED_DECREASE_DT;
        private double _thresholdEstimatorResetDT = DEFAULT_THRESHOLD_ESTIMATOR_RESET_DT;
        private double _smallErrFilterTau = DEFAULT_SMALL_ERR_FILTER_TAU;
        private double _bigErrFilterTau = DEFAULT_BIG_ERR_FILTER_TAU;
        private double _targetMaxDecceleration = DEFAULT_TARGET_MAX_DECCELERATION;
        private double _qualityStdDevErrTimeConstant = DEFAULT_QUALITY_STDDEV_ERR_TIMECONSTANT;
        private double _qualityMaxStdDevTimeConstant = DEFAULT_QUALITY_MAX_STDDEV_TIMECONSTANT;
        private double _thresholdQualityStdDevErr = DEFAULT_THRESHOLD_QUALITY_STDDEV_ERR;
        private double _uMaxITerm = DEFAULT_U_MAX_I_TERM;
        private double _uMaxITermScanning = DEFAULT_U_MAX_I_TERM_SCANNING;
        private double _integralCertaintyTimeConstant = DEFAULT_INTEGRAL_CERTAINTY_TIMECONSTANT;
        private double _regulationP = DEFAULT_REGULATION_P;
        private double _integralTimeConstantFast = DEFAULT_INTEGRAL_TIMECONSTANT_FAST;
        private double _integralTimeConstantScanning = DEFAULT_INTEGRAL_TIMECONSTANT_SCANNING;
        private double _integralTimeConstantIsothermal = DEFAULT_INTEGRAL_TIMECONSTANT_ISOTHERMAL;
        private double _uOffsetSlideTimeConstant = DEFAULT_UOFFSET_SLIDE_TIMECONSTANT;
        private double _couplerRefDiffTemperature = DEFAULT_COUPLER_REF_DIFF_TEMPERATURE;
        private double _nurseTimeConstant = DEFAULT_NURSE_TIMECONSTANT;
        private double _nurseDAStateDurationThreshold = DEFAULT_NURSE_DASTATE_DURATION_THRESHOLD;
        private double _nurseDurationGoodRegulationBeforePIDMode = DEFAULT_NURSE_DURATION_GOOD_REGULATION_BEFORE_PID_MODE;
        private double _nurseDeltaTClamp = DEFAULT_NURSE_DELTAT_CLAMP;

        /// <summary>
        /// Time of the previous PI step, used to measure approach postponement; cleared on start
        /// and on entering PI mode.
        /// </summary>
        private bool _hasTimeLastErr;
        private double _timeLastErr;

        // Set when an estimator reset should be performed once the target is reached.
        private bool _pendingEstimatorReset;

        // Regulation modes
        private bool _isHiGain;
        /// <summary>
        /// Stays false until the first gain callback; until then dynamic-calibration samples are
        /// ignored.
        /// </summary>
        private bool _hasGain;

        /// <summary>
        /// Defaults to 0, which leaves the error filter weight unscaled.
        /// </summary>
        private double _regulationInhibition;

        /// <summary>
        /// Last valid bath temperature and its time; the approach profile, time-left estimates and
        /// total error depend on it.
        /// </summary>
        private bool _hasLastRtT;
        private double _lastRtT;
        private double _timeLastRtT;

        private bool _hasCurrentRtU;
        private double _currentRtU;

        /// <summary>
        /// The default value of uTargetNurse means a fresh instance regulates in nurse mode.
        /// </summary>
        private Mode _mode;

        private bool _isScanActive;

        // "Nurse" regulation goto PID switch code
        private bool _hasNurseTimeStartGoodRegulation;
        private double _nurseTimeStartGoodRegulation;

        /// <summary>
        /// A pending duration greater than 0 means the scan end time has not yet been fixed by
        /// getTargetTemperature.
        /// </summary>
        private double _pendingScanDuration;
        private double _scanEndTime;
        private double _scandTdt;

        // 'Normal' and harmonic approaches
        private double _harmonicPeriod;

        /// <summary>
        /// Set by getTargetTemperature once a period is set; only cleared by a set target that
        /// changes temperature or stops a scan.
        /// </summary>
        private bool _isHarmonicActive;
        private double _harmonicAmplitude;
        private double _harmonicTimeOrigin;

        /// <summary>
        /// The numeric values are not used; only equality with these members is tested.
        /// </summary>
        private enum Heading
        {
            up = -1,
            unknown = 0,
            down = 1
        }

        private Heading _approachHeading = Heading.unknown;

        /// <summary>
        /// 0 means no approach time has been planned yet, so the first calculation always replaces
        /// it.
        /// </summary>
        private double _timeFinalApproach;
        private bool _hasLastTimeTillFinalApproach;
        private double _lastTimeTillFinalApproach;

        /// <summary>
        /// The last nurse output actually sent, and its time; the next nurse step integrates from
        /// these.
        /// </summary>
        private double _lastNurseUOutput;
        private double _lastNurseIntendedUOutput;
        private double _timeLastNurseUOutput;

        /// <summary>
        /// Seebeck and tau used when no valid estimator parameters are available.
        /// </summary>
        private DynamicParameters _fallbackDynamicParameters;
        private double _timeDAStateStarted;
        private double _timeGenerousDAStateStarted;
        private double _durationDAState;
        private double _durationGenerousDAState;

        #endregion

        #region Event timing estimators

        /// <summary>
        /// Cleared on each PI step, so returning to nurse mode restarts the model from its
        /// steady-state output.
        /// </summary>
        private bool _hasLastNurseUOutput;


        #endregion
    }
}
