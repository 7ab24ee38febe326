/*
 * Runs one temperature point of a calorimeter calibration set as a timed sequence of steps and
 * collects the resulting constants for later storage. The constructor reads optional timing
 * overrides and sets the server to heat-flow measurement, registering overrides under this
 * handler. It also attaches a listener that feeds high-gain samples into a stability check.
 * startCalibration builds a Sequencer of waits, actions and conditions (heater, optional heatsink
 * regulation, signal stability, AdToU gain, optional temperature dynamics, done), and
 * isCalibrationDone must then be polled to advance it and to enforce the stability and overall
 * watchdogs. The nested step classes share state through their owner, chiefly isAborted, which
 * makes the calibration actions skip their work and every condition report satisfied at once;
 * Store later writes the collected data, and Conclude or abort releases the server overrides.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;

using System;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using TAM4CalorimeterMeasurementType = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.TAM3CalorimeterMeasurementType;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
    /// <summary>
    /// Test to facilitate temperature range calibration.
    /// </summary>
    internal class TemperatureRangeCalibrationHandler : TemperatureRangeCalibrateeInterface {

        #region debug
        /// <summary>
        /// DEBUG is fixed false, so each timing field below starts from its second, longer value;
        /// all durations here are in seconds.
        /// </summary>
        private static readonly bool DEBUG = false;
        /// <summary>
        /// These timing fields are static and not readonly because the constructor may overwrite
        /// them from the calibration ini file, so an override also applies to every handler created
        /// later in the same process.
        /// </summary>
        private static double START_WAIT = DEBUG ? 60 : 600;
        private static double END_WAIT = 0;
        /// <summary>
        /// Subtracted from the start time in startCalibration, which widens the window in which a
        /// heater calibration counts as belonging to this set.
        /// </summary>
        private static double TIME_COMPARE_MARGIN = 10; // seconds
        private static double STABILITY_START_WAIT_DURATION = DEBUG ? 60 : 3600;
        /// <summary>
        /// Readonly and not read from the ini file, so when the constructor rebuilds
        /// stabilityCondition only the window width can have changed, not this threshold.
        /// </summary>
        private static readonly double STABILITY_HEATFLOW_STDDEV_THRESHOLD = DEBUG ? 0.01 : 0.3e-6;  // W
        private static double STABILITY_WINDOW_WIDTH = DEBUG ? 60 : 3600;
        /// <summary>
        /// Deadline for PeltierDoneCondition, counted from its initialize: 2 * 3600 = 7200 s by
        /// default.
        /// </summary>
        private static double PeltierRegulationTimeout = 2 * 3600;
        /// <summary>
        /// Armed as stabilityWatchdog when SignalStableCondition initializes and disarmed once the
        /// signal is stable.
        /// </summary>
        private static double STABILITY_TIMEOUT = DEBUG ? 5 * 60 : 10 * 60 * 60;  // set 0 for no timeout
        /// <summary>
        /// Armed as fullWatchdog in startCalibration and disarmed by DoneAction when the set is not
        /// aborted; expiry seen in isCalibrationDone aborts the whole set.
        /// </summary>
        private static double FULL_TIMEOUT = DEBUG ? 5 * 60 * 60 : 20 * 60 * 60; // set 0 for no timeout
        #endregion

        #region actions

        /// <summary>
        /// First action of the sequence: asks the server to calibrate the heaters, logging into the
        /// handler's calibration log; CalibrateHeaterDoneCondition then waits for it to finish.
        /// </summary>
        private class CalibrateHeaterAction : Sequencer.Action {
            private TemperatureRangeCalibrationHandler owner;

            internal CalibrateHeaterAction(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void execute() {
                // Each action returns early once the set is aborted, so an aborted sequence runs
                // through without starting new hardware work.
                if (owner.isAborted) {
                    owner.logEvent("Heater calibration omitted, since calibration set is aborted");
                    return;
                }

                owner.logEvent("Heater calibration started");

                owner.server.startHeaterCalibration(owner.calibrationLog);
            }
        }

        #endregion

        #region conditions

        /// <summary>
        /// Waits on the device flag isCalibratingHeater and is satisfied as soon as that flag reads
        /// false or the set is aborted.
        /// </summary>
        private class CalibrateHeaterDoneCondition : Sequencer.Condition {
            private TemperatureRangeCalibrationHandler owner;
            private BooleanValue isCalibratingValue;

            internal CalibrateHeaterDoneCondition(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            /// <summary>
            /// The BooleanValue is looked up once here and re-read on every isSatisfied call; a
            /// DataSetException is only logged.
            /// </summary>
            public void initialize() {
                try {
                    isCalibratingValue = (BooleanValue)owner.server.device.calorimeterData.getValue("volatileData.publicData.stateData.isCalibratingHeater");
                } catch (DataSetException e) {
                    owner.logException(e);
                }
            }

            public bool isSatisfied() {
                if (owner.isAborted) {
                    return true;
                }
                // Completion is the negation of the flag: isCalibratingHeater false gives done
                // true.
                bool done = !isCalibratingValue.Get().booleanValue();
                if (done) {
                    owner.logEvent("Heater calibration done");
                }
                return done;
            }

            /// <summary>
            /// No estimate is given; this condition contributes zero seconds to the
            /// remaining-duration figure.
            /// </summary>
            public double ApproximateRemainingDuration(bool isInited) {
                return 0;
            }
        }

        /// <summary>
        /// Added only when useHeatsinkRegulation is true: switches the Peltier to heatsink mode
        /// with UI constants and starts its regulator.
        /// </summary>
        private class RoughPeltierEnabler : Sequencer.Action {
            private TemperatureRangeCalibrationHandler owner;

            internal RoughPeltierEnabler(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void execute() {
                if (owner.isAborted) {
                    owner.logEvent("Active Heatsink Control omitted, since calibration set is aborted");
                    return;
                }

                owner.logEvent("Active Heatsink Control Activated");

                // The override is keyed by peltierModeContext rather than by the handler itself,
                // so PeltierDoneCondition can remove it while the AntiHeatsink override registered
                // under this in the constructor stays in place.
                owner.server.AddPeltierModeOverride(owner.peltierModeContext, PeltierMode.Heatsink);
                owner.server.PeltierRegulator.AddUseUIConstantsOverride(owner);
                owner.server.ActivateHeatsinkRegulator(); //will be deactivated by PeltierDoneCondition
                // Recorded so abort knows it must deactivate the regulator if the set stops while
                // regulation runs.
                owner.isHeatsinkActivated = true;
                owner.server.PeltierRegulator.ForceUseUOffset(0.0);  // constant power

            }
        }

        /// <summary>
        /// Ends the heatsink phase when the regulator turns itself off, when the set is aborted, or
        /// when PeltierRegulationTimeout passes, and in every one of these cases undoes what
        /// RoughPeltierEnabler set up.
        /// </summary>
        private class PeltierDoneCondition : Sequencer.Condition {
            private TemperatureRangeCalibrationHandler owner;
            private AbsTime timeTimeout;

            internal PeltierDoneCondition(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void initialize() {
                // The deadline is fixed at initialization: with the default 7200 s and initialize
                // at absolute time 1000, the step times out after 8200.
                timeTimeout = AbsTime.FromDouble(AbsTime.Now.ToDouble() + PeltierRegulationTimeout);

                owner.logEvent("Waiting for Active Heatsink Control to automatically deactivate");
            }

            /// <summary>
            /// Reverses RoughPeltierEnabler's changes in the same order and clears
            /// isHeatsinkActivated, so a later abort does not deactivate the regulator again.
            /// </summary>
            private void Deactivate() {
                owner.server.RemovePeltierModeOverride(owner.peltierModeContext);
                owner.server.PeltierRegulator.RemoveUseUIConstantsOverride(owner);
                owner.server.DeactivateHeatsinkRegulator();
                owner.isHeatsinkActivated = false;
            }

            public bool isSatisfied() {
                // is could also be a timeout
                if (owner.isAborted) {
                    Deactivate();
                    return true;
                }

                // A false PeltierRegulatorEnabled means the regulator stopped by itself, the
                // normal end of this step.
                if (!owner.server.PeltierRegulatorEnabled) {
                    owner.logEvent("Active Heatsink Control was automatically deactivated");
                    Deactivate();
                    return true;
                }

                if (AbsTime.Now.ToDouble() > timeTimeout.ToDouble()) {
                    owner.logEvent("Active Heatsink Control timed out");
                    Deactivate(); // peltier should turn itself off here anyway
                    return true;
                }

                return false;
            }

            public double ApproximateRemainingDuration(bool isInited) {
                // Before initialization the whole timeout is the estimate; afterwards it is the
                // seconds left, e.g. deadline 8200 at time 3000 gives 5200, and the value turns
                // negative once the deadline has passed.
                if (!isInited) return PeltierRegulationTimeout;
                return timeTimeout.ToDouble() - AbsTime.Now.ToDouble();
            }
        }

        /// <summary>
        /// Waits until the heat-flow samples fed in by the Listener meet the stability criterion,
        /// guarded by its own watchdog.
        /// </summary>
        private class SignalStableCondition : Sequencer.Condition {
            private TemperatureRangeCalibrationHandler owner;

            internal SignalStableCondition(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void initialize() {
                // A fresh watchdog is created on each initialize, and the stability filter is
                // reset so only samples arriving from now on count.
                owner.stabilityWatchdog = new PollWatchdog(STABILITY_TIMEOUT);
                owner.stabilityCondition.reset();
                owner.logEvent("Waiting for calorimeter signal to stabilize");
            }

            public bool isSatisfied() {
                if (owner.isAborted) {
                    return true;
                }

                if (!owner.stabilityCondition.isStable()) {
                    return false;
                }

                // Nulling the watchdog disarms the stability timeout, because isWatchdogTimedOut
                // treats null as never timed out.
                owner.stabilityWatchdog = null;
                owner.logEvent("Calorimeter signal is stable");
                return true;
            }

            public double ApproximateRemainingDuration(bool isInited) {
                return 0;
            }
        }

        /// <summary>
        /// Starts the server's gain calibration with the pulse and extended options taken from the
        /// handler and with auto-range and gain reset both off.
        /// </summary>
        private class CalibrateAdToUAction : Sequencer.Action {
            private TemperatureRangeCalibrationHandler owner;

            internal CalibrateAdToUAction(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void execute() {
                if (owner.isAborted) {
                    owner.logEvent("AdToU calibration omitted, since calibration set is aborted");
                    return;
                }

                owner.logEvent("AdToU calibration started");

                // Named locals make the two false positional arguments to StartGainCalibration
                // readable.
                bool doAutoRange = false, resetGains = false;
                owner.server.StartGainCalibration(false, owner.usePulseCalibration, owner.useExtendedCalibration,
                    doAutoRange, resetGains, owner.idUser, owner.calibrationLog);
            }
        }

        /// <summary>
        /// Same pattern as the heater condition, watching isCalibratingGain instead.
        /// </summary>
        private class CalibrateAdToUDoneCondition : Sequencer.Condition {
            private TemperatureRangeCalibrationHandler owner;
            private BooleanValue isCalibratingValue;

            internal CalibrateAdToUDoneCondition(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void initialize() {
                try {
                    isCalibratingValue = (BooleanValue)owner.server.device.calorimeterData.getValue("volatileData.publicData.stateData.isCalibratingGain");
                } catch (DataSetException e) {
                    owner.logException(e);
                }
            }

            public bool isSatisfied() {
                if (owner.isAborted) {
                    return true;
                }

                bool done = !isCalibratingValue.Get().booleanValue();
                if (done) {
                    owner.logEvent("AdToU calibration done");
                }
                return done;
            }

            public double ApproximateRemainingDuration(bool isInited) {
                return 0;
            }
        }

        /// <summary>
        /// Added only when calibrateDynamics is true; hands the server this handler's nudger, which
        /// records nudge sequences for getTemperatureSequence.
        /// </summary>
        private class CalibrateTemperatureDynamicsAction : Sequencer.Action {
            private TemperatureRangeCalibrationHandler owner;

            internal CalibrateTemperatureDynamicsAction(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void execute() {
                if (owner.isAborted) {
                    owner.logEvent("Temperature dynamics calibration omitted, since calibration set is aborted");
                    return;
                }

                owner.logEvent("Temperature dynamics calibration started");

                //Log the temperature dynamics calibration in a subdirectory (Log/Log-XXXXXX log/Log-XXXXXX
                // temperature dynamics-XXXXXX )
                CalibrationLog subLog = null;
                // Without a main log, the dynamics calibration receives a null sub-log.
                if (owner.calibrationLog != null) {
                    subLog = owner.calibrationLog.createSubLog("Temperature dynamics calibration");
                }

                owner.server.startTemperatureDynamicsCalibration(owner.nudger, subLog);
            }
        }

        /// <summary>
        /// Watches isCalibratingTemperatureDynamics; satisfied when it reads false or the set is
        /// aborted.
        /// </summary>
        private class CalibrateTemperatureDynamicsDoneCondition : Sequencer.Condition {
            private TemperatureRangeCalibrationHandler owner;
            private BooleanValue isCalibratingValue;

            internal CalibrateTemperatureDynamicsDoneCondition(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void initialize() {
                try {
                    isCalibratingValue = (BooleanValue)owner.server.device.calorimeterData.getValue("volatileData.publicData.stateData.isCalibratingTemperatureDynamics");
                } catch (DataSetException e) {
                    owner.logException(e);
                }
            }

            public bool isSatisfied() {
                if (owner.isAborted) {
                    return true;
                }

                bool done = !isCalibratingValue.Get().booleanValue();
                if (done) {
                    owner.logEvent("Temperature dynamics calibration done");
                }
                return done;
            }

            public double ApproximateRemainingDuration(bool isInited) {
                return 0;
            }
        }

        /// <summary>
        /// Final action: unless the set is aborted, it gathers the newly calibrated constants for
        /// currentTemperature into one DataSet and queues it in temperatureDataVector; in every
        /// case it marks the handler done.
        /// </summary>
        private class DoneAction : Sequencer.Action {
            private TemperatureRangeCalibrationHandler owner;

            internal DoneAction(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            /// <summary>
            /// Copies a heater's resistance and currentReference under heaterData.&lt;name&gt; only
            /// if its timeLastCalibration is later than timeStartCalibration; e.g. a start at 1000
            /// minus a margin of 10 gives 990, so a calibration stamped 995 is copied and one
            /// stamped 900 is left out.
            /// </summary>
            private void transferHeaterData(string heaterName, DataSet temperatureData) {
                // the heater resistance data is newly calibrated and we are done calibrating heaters
                DataSet calorimeterData = owner.server.device.calorimeterData;

                // 1. get the newly calibrated heater data from the calorimeter
                DataSet heaterData = calorimeterData.getDataSet("persistentData.publicData.heaterData");
                DataSet heaterThisData = heaterData.getDataSet(heaterName);
                DataSet resistanceData = new DataSet();
                // check if heater was recalibrated in last calibration set; as otherwise the value will be identical for all 3
                if (heaterThisData.isDefined("timeLastCalibration")
                    && heaterThisData.getRawTime("timeLastCalibration") > owner.timeStartCalibration) {
                    resistanceData.setFloat("resistance", heaterThisData.getRawFloat("resistance"));
                    resistanceData.setFloat("currentReference", heaterThisData.getRawFloat("currentReference"));
                    // 2. add the heater data to the temperature data
                    temperatureData.addValue(resistanceData, "heaterData." + heaterName);
                }
            }

            public void execute() {
                owner.logEvent("Calibration set done");

                if (!owner.isAborted) {
                    owner.logEvent("Storing calibrated constants");

                    // Disarming the full watchdog here keeps isCalibrationDone from aborting
                    // during the END_WAIT that follows this action.
                    owner.fullWatchdog = null;

                    try {
                        // 1.1 prepare new heater and A/D gain data
                        DataSet temperatureData = new DataSet();
                        // This temperature is the key Store later uses when it replaces older
                        // entries in the persistent vector.
                        temperatureData.setFloat("temperature", owner.currentTemperature);

                        // 1.2 the heater resistance data is newly calibrated and we are done calibrating heaters
                        DataSet calorimeterData = owner.server.device.calorimeterData;
                        // Heaters that were not recalibrated in this set are simply absent from
                        // the stored data.
                        transferHeaterData("A", temperatureData);
                        transferHeaterData("B", temperatureData);
                        transferHeaterData("external", temperatureData);

                        // 1.3 the A/D conversion was newly calibrated, but the calibration may not have succeeded
                        DataSet adData = new DataSet();
                        // The A/D coefficients are copied whatever the outcome of the gain
                        // calibration.
                        DataSet adCoefficients = calorimeterData.getDataSet("persistentData.publicData.adCoefficients");
                        adData.setFloat("uToP", adCoefficients.getRawFloat("uToP"));
                        adData.setFloat("offset", adCoefficients.getRawFloat("offset"));
                        temperatureData.addValue(adData, "adCoefficients");

                        // Dynamics coefficients are stored only when the dynamics step was part of
                        // the sequence; for the macrocalorimeter it is not.
                        if (owner.calibrateDynamics) {
                            DataSet dynamicsData = new DataSet();
                            DataSet temperatureDynamicsCoefficients = calorimeterData.getDataSet("persistentData.publicData.temperatureDynamics");
                            dynamicsData.setFloat("uAToDT", temperatureDynamicsCoefficients.getRawFloat("uAToDT"));
                            dynamicsData.setFloat("uBToDT", temperatureDynamicsCoefficients.getRawFloat("uBToDT"));
                            dynamicsData.setFloat("uAToDTDt", temperatureDynamicsCoefficients.getRawFloat("uAToDTDt"));
                            dynamicsData.setFloat("uBToDTDt", temperatureDynamicsCoefficients.getRawFloat("uBToDTDt"));
                            dynamicsData.setFloat("DTBathToDTDt", temperatureDynamicsCoefficients.getRawFloat("DTBathToDTDt"));
                            dynamicsData.setFloat("uHeatsinkToDT", temperatureDynamicsCoefficients.getRawFloat("uHeatsinkToDT"));
                            dynamicsData.setFloat("uHeatsinkOffset", temperatureDynamicsCoefficients.getRawFloat("uHeatsinkOffset"));
                            dynamicsData.setFloat("tauBath", temperatureDynamicsCoefficients.getRawFloat("tauBath"));
                            temperatureData.addValue(dynamicsData, "temperatureDynamics");
                        }

                        // 1.4 prepare set for storing
                        owner.temperatureDataVector.Add(temperatureData);

                        owner.logEvent("Calibrated constants stored");
                    } catch (DataSetException e) {
                        // Any DataSetException above leaves this temperature's data out of
                        // temperatureDataVector, because the Add comes after all the reads.
                        owner.logException(e);
                    }
                }

                // Set even when aborted; isCalibrationDone returns this flag after polling, so
                // callers see the point as finished as soon as this action runs.
                owner.isDone = true;
                // make sure clients pull data
                // next DateTime the client asks for data only data from the new calibration will be sent.
                owner.server.FlagCalibratedConstantsChanged(AbsTime.FromDouble(owner.timeStartCalibration));
            }
        }
        #endregion

        /// <summary>
        /// Receives nudge sequences during the dynamics calibration and keeps only the latest, so a
        /// new one replaces an earlier one that was never retrieved.
        /// </summary>
        public class Nudger : TemperatureNudger {
            private TemperatureRangeCalibrationHandler owner;

            internal Nudger(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public void addPendingNudgeSequence(TemperatureNudgeSequence nudgeSequence) {
                owner.logEvent("Nudge sequence was added");
                owner.pendingNudgeSequence = nudgeSequence;
            }

            /// <summary>
            /// Removal is only logged; a sequence still pending in the handler is not cleared here.
            /// </summary>
            public void removeNudgeSequence(TemperatureNudgeSequence nudgeSequence) {
                owner.logEvent("Nudge sequence was removed");
            }
        }

        /// <summary>
        /// Receives raw calorimeter callbacks and turns high-gain samples into power values for
        /// stabilityCondition.
        /// </summary>
        private class Listener : TAM4CalorimeterAdapter {
            private TemperatureRangeCalibrationHandler owner;
            private bool knowGain = false;
            private bool isHiGain = false;

            internal Listener(TemperatureRangeCalibrationHandler owner) {
                this.owner = owner;
            }

            public override void TwinRaw(double time, double ad, double power, double heat) {
                // The gain state is read from the data set on the first sample only; after that it
                // is kept current by SetTwinAdGainCallback.
                if (!knowGain) {
                    try {
                        isHiGain = owner.server.device.calorimeterData.getRawBoolean("volatileData.publicData.stateData.isHiGain");
                    } catch (DataSetException e) {
                        Unexpected.exception(e);
                    }
                    knowGain = true;
                }

                // Low-gain samples are ignored. Trace: ad 0.6 gives u = 0.1 * 5 / 10000 = 5e-5 and
                // P = 5.5e-5, which enters the stability window whose standard-deviation threshold
                // defaults to 0.3e-6 W.
                if (isHiGain) {
                    double u = (ad - 0.5) * 5 / (10 * 1000);
                    double P = u * 1.1;
                    owner.stabilityCondition.inputAbsolute(P, time);
                }
            }

            /// <summary>
            /// A switch to low gain resets the stability filter, so a stable verdict then needs a
            /// full window of fresh high-gain samples.
            /// </summary>
            public override void SetTwinAdGainCallback(double _time, bool hiGain, double gain, double adAdditionalOffset) {
                isHiGain = hiGain;
                if (!hiGain) {
                    owner.stabilityCondition.reset();
                }
                knowGain = true;
            }
        }

        private TemperatureRangeCalibrationHandler.Listener listener;
        private TemperatureRangeCalibrationHandler.Nudger nudger;
        private CalorimeterSupervisorServer server;
        private GaltaVan.LabAssistant.Security.UserId idUser;
        private GaltaVan.LabAssistant.Devices.Implementations.CalibrationLog calibrationLog;
        private bool append;

        /// <summary>
        /// calibrateDynamics and useHeatsinkRegulation are cleared by the constructor for the
        /// macrocalorimeter and decide which steps startCalibration adds.
        /// </summary>
        private bool calibrateDynamics = true;
        /// <summary>
        /// These two are passed to StartGainCalibration by CalibrateAdToUAction.
        /// </summary>
        private bool usePulseCalibration = true;
        private bool useExtendedCalibration = true;
        private bool useHeatsinkRegulation = true;
        // values to be stored
        private VectorValue temperatureDataVector = new VectorValue();
        /// <summary>
        /// Set by startCalibration and stored by DoneAction as the temperature key.
        /// </summary>
        private double currentTemperature;
        /// <summary>
        /// Absolute time in seconds, already reduced by TIME_COMPARE_MARGIN; used for the heater
        /// freshness check and for FlagCalibratedConstantsChanged.
        /// </summary>
        private double timeStartCalibration;

        /// <summary>
        /// Rebuilt by each startCalibration, while temperatureDataVector keeps accumulating one
        /// entry per finished point until Store.
        /// </summary>
        private Sequencer sequencer;
        private bool isDone = false;
        /// <summary>
        /// Only abort sets this and nothing clears it, so once aborted every later startCalibration
        /// returns at once.
        /// </summary>
        private bool isAborted = false;
        private bool isHeatsinkActivated = false;
        /// <summary>
        /// Written by Nudger and emptied by getTemperatureSequence.
        /// </summary>
        private TemperatureNudgeSequence pendingNudgeSequence;

        private PollWatchdog stabilityWatchdog; // stability timeout
        private PollWatchdog fullWatchdog; // full timeout
        //condition for heater-heat-flow stability.
        private StabilityCondition stabilityCondition = new StabilityCondition(STABILITY_WINDOW_WIDTH,
            STABILITY_HEATFLOW_STDDEV_THRESHOLD);
        /// <summary>
        /// Identity key for the heatsink-mode override, kept separate from the handler's own
        /// override key so the two can be removed independently.
        /// </summary>
        private object peltierModeContext = new object();

        /// <summary>
        /// Reads ini overrides into the static timing fields, then configures the server for
        /// heat-flow measurement, and registers the listener last so samples only arrive after
        /// setup.
        /// </summary>
        internal TemperatureRangeCalibrationHandler(CalorimeterSupervisorServer server, GaltaVan.LabAssistant.Security.UserId idUser, CalibrationLog calibrationLog, bool append) {
            this.server = server;
            this.idUser = idUser;
            this.calibrationLog = calibrationLog;
            this.append = append;

            if (calibrationLog != null) {
                calibrationLog.addComment("TAM4.Calorimeter.TemperatureRangeCalibrationHandler called");
            }


            // pull in calibration from file
            try {
                // If the ini file cannot be opened or read, the exception reaches the catch below
                // and only its message is logged; overrides read before the failure stay in
                // effect.
                IniFile iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
                if (iniFile != null) {
                    if (calibrationLog != null) {
                        calibrationLog.addComment("TAM4.Calorimeter.TemperatureRangeCalibrationHandler overriding defaults using calibration.ini file");
                    }
                    double? test;

                    // Each key is optional; a null result keeps the current value, so START_WAIT
                    // stays 600 unless start_wait is present.
                    test = iniFile.ReadDoubleAndConvert("tam4_calorimeter_temperature_range", "start_wait", IniFile.TimeUnits.seconds);
                    if (test != null) START_WAIT = (double)test;
                    test = iniFile.ReadDoubleAndConvert("tam4_calorimeter_temperature_range", "end_wait", IniFile.TimeUnits.seconds);
                    if (test != null) END_WAIT = (double)test;
                    test = iniFile.ReadDoubleAndConvert("tam4_calorimeter_temperature_range", "stability_start_wait_duration", IniFile.TimeUnits.seconds);
                    if (test != null) STABILITY_START_WAIT_DURATION = (double)test;
                    test = iniFile.ReadDoubleAndConvert("tam4_calorimeter_temperature_range", "stability_window_width", IniFile.TimeUnits.seconds);
                    if (test != null) STABILITY_WINDOW_WIDTH = (double)test;
                    test = iniFile.ReadDoubleAndConvert("tam4_calorimeter_temperature_range", "time_compare_margin", IniFile.TimeUnits.seconds);
                    if (test != null) TIME_COMPARE_MARGIN = (double)test;
                    test = iniFile.ReadDoubleAndConvert("tam4_calorimeter_temperature_range", "peltier_regulation_timeout", IniFile.TimeUnits.seconds);
                    if (test != null) PeltierRegulationTimeout = (double)test;
                    test = iniFile.ReadDoubleAndConvert("tam4_calorimeter_temperature_range", "stability_timeout", IniFile.TimeUnits.seconds);
                    if (test != null) STABILITY_TIMEOUT = (double)test;
                    test = iniFile.ReadDoubleAndConvert("tam4_calorimeter_temperature_range", "full_timeout", IniFile.TimeUnits.seconds);
                    if (test != null) FULL_TIMEOUT = (double)test;
                }
            } catch (Exception e) {
                if (calibrationLog != null) {
                    calibrationLog.addComment(e.Message);
                }
            }
            // Rebuilt after the ini read because the field initializer used the window width from
            // before any override.
            stabilityCondition = new StabilityCondition(STABILITY_WINDOW_WIDTH, STABILITY_HEATFLOW_STDDEV_THRESHOLD);

            listener = new TemperatureRangeCalibrationHandler.Listener(this);
            nudger = new TemperatureRangeCalibrationHandler.Nudger(this);

            DataSet calorimeterData = server.device.calorimeterData;

            // definitive report on calorimeter type
            CalorimeterType calorimeterType = (CalorimeterType)calorimeterData.getRawInteger("persistentData.publicData.calorimeterType");
            // Values that match no case take the default branch and keep every optional step
            // enabled.
            switch (calorimeterType) {
                case CalorimeterType.CALORIMETER_T_3201_NANO_4_ML:
                    logEvent("TemperatureRangeCalibrationHandler - Calorimeter type is 3201 Nano 4ml");
                    break;
                case CalorimeterType.CALORIMETER_T_3220_20_ML:
                    logEvent("TemperatureRangeCalibrationHandler - Calorimeter type is 3220 20ml");
                    break;
                case CalorimeterType.CALORIMETER_8C_MACROCALORIMETER:
                    logEvent("TemperatureRangeCalibrationHandler - Calorimeter type is Macrocalorimeter");
                    // Turning these off makes startCalibration leave out the heatsink and dynamics
                    // steps and makes DoneAction store no dynamics coefficients.
                    useHeatsinkRegulation = false;
                    calibrateDynamics = false;
                    break;
                default:
                    logEvent("TemperatureRangeCalibrationHandler - Calorimeter type is unknown");
                    break;
            }

            server.enableGainSelector(true);

            // It doesn't matter what type of data-source (i.e. differential or absolute) we're initially using.
            calorimeterData.setBoolean("persistentData.publicData.differentialMeasurement", true);

            // RPC failures here are only logged, and construction continues.
            try {
                //apparently we need to tell it not to do crazy stuff
                server.calorimeterRPC.SetRegulationMethod(0, 0, 0, 0);
                server.calorimeterRPC.SetRegulationPID(0, 0, 0, 0);
                server.calorimeterRPC.Calibrate(0, 1);
            } catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException rpce) {
                logException(rpce);
            }

            // Conclude sets this back to true.
            server.EnableTemperatureCorrection = false;

            //AddMeasurementTypeOverride also sets (automatically switches) measurement type to heat flow
            server.AddMeasurementTypeOverride(this, TAM4CalorimeterMeasurementType.HEAT_FLOW);
            // Registered under this; Conclude and abort remove it together with the
            // measurement-type override.
            server.AddPeltierModeOverride(this, PeltierMode.AntiHeatsink);

            // From here on TwinRaw samples can feed stabilityCondition, even before
            // startCalibration.
            server.calorimeterRPC.addListener(listener);
        }

        /// <summary>
        /// Builds and initializes the sequence for one temperature point; nothing advances until
        /// isCalibrationDone polls the sequencer.
        /// </summary>
        public void startCalibration(double temperature) {
            if (isAborted) {
                return;
            }
            this.currentTemperature = temperature;

            // we could use the last data point time, which is half a second earlier, but as stability_start_wait_duration may be any value, 
            // it may stability_start_wait_duration seconds earlier that this. So use the current time minus 10 seconds!
            // Storage may return older values until time in absolute time resolution (greater than 1 second) passes timeStartCalibration.
            // Making our comparison time margin TIME_COMPARE_MARGIN seconds ensures no problem around the expection time.
            this.timeStartCalibration = AbsTime.GetDoubleAbsoluteTime() - TIME_COMPARE_MARGIN;
            // The full watchdog covers the whole sequence from this moment, 20 h by default.
            fullWatchdog = new PollWatchdog(FULL_TIMEOUT);

            sequencer = new Sequencer();
            isDone = false;

            // Steps run in the order added: START_WAIT, heater, optional heatsink regulation,
            // stability wait and check, gain, optional dynamics, done, END_WAIT.
            sequencer.addWait(START_WAIT);

            logEvent("startCalibrations - Adding CalibrateHeaterAction");
            sequencer.addAction(new TemperatureRangeCalibrationHandler.CalibrateHeaterAction(this));
            sequencer.addCondition(new TemperatureRangeCalibrationHandler.CalibrateHeaterDoneCondition(this));

            if (useHeatsinkRegulation) {
                // activate on/off heatsink regulation
                logEvent("startCalibrations - Adding RoughPeltierEnabler");
                sequencer.addAction(new TemperatureRangeCalibrationHandler.RoughPeltierEnabler(this));
                sequencer.addCondition(new TemperatureRangeCalibrationHandler.PeltierDoneCondition(this));
            }

            // wait to stabilize
            sequencer.addWait(STABILITY_START_WAIT_DURATION);
            // The fixed STABILITY_START_WAIT_DURATION wait comes first, then SignalStableCondition
            // waits for an actual stable signal.
            sequencer.addCondition(new TemperatureRangeCalibrationHandler.SignalStableCondition(this));

            logEvent("startCalibrations - Adding CalibrateAdToUAction");
            sequencer.addAction(new TemperatureRangeCalibrationHandler.CalibrateAdToUAction(this));
            sequencer.addCondition(new TemperatureRangeCalibrationHandler.CalibrateAdToUDoneCondition(this));

            if (calibrateDynamics) {
                logEvent("startCalibrations - Adding CalibrateTemperatureDynamicsAction");
                sequencer.addAction(new TemperatureRangeCalibrationHandler.CalibrateTemperatureDynamicsAction(this));
                sequencer.addCondition(new TemperatureRangeCalibrationHandler.CalibrateTemperatureDynamicsDoneCondition(this));
            }

            logEvent("startCalibrations - Adding DoneAction");
            sequencer.addAction(new TemperatureRangeCalibrationHandler.DoneAction(this));
            sequencer.addWait(END_WAIT);
            // Called after every step is added, so the sequence is complete before the first poll.
            sequencer.initialize();
        }

        /// <summary>
        /// Can change whether the heatsink steps are added, but only takes effect for a later
        /// startCalibration.
        /// </summary>
        internal bool UseHeatsinkRegulation {
            get { return useHeatsinkRegulation; }
            set { useHeatsinkRegulation = value; }
        }

        /// <summary>
        /// The finally clears the field after the return value is taken, so each sequence is handed
        /// out once and later calls return null until the Nudger adds another.
        /// </summary>
        public TemperatureNudgeSequence getTemperatureSequence() {
            // just return it once, pending_nudge_sequence should be cleared
            if (pendingNudgeSequence != null) {
                try {
                    logEvent("Pending nudge sequence was retrieved");
                    return pendingNudgeSequence;
                } finally {
                    pendingNudgeSequence = null;
                }
            } else {
                return null;
            }
        }

        /// <summary>
        /// A null watchdog means disarmed and never times out.
        /// </summary>
        private bool isWatchdogTimedOut(PollWatchdog watchdog, double time) {
            if (watchdog == null) {
                return false;
            }
            return watchdog.isTimedOut(time);
        }

        /// <summary>
        /// Checks the abort flag, then both watchdogs, and only then advances the sequence; any
        /// watchdog expiry aborts the set and reports it done.
        /// </summary>
        public bool isCalibrationDone() {
            if (isAborted) {
                return true;
            }

            // check watchdogs
            double time = AbsTime.GetDoubleAbsoluteTime();
            if (isWatchdogTimedOut(stabilityWatchdog, time)) {
                logError("Stability watchdog timed out and calibration set will be aborted");
                abort();
                return true;
            }
            if (isWatchdogTimedOut(fullWatchdog, time)) {
                logError("Calibration set watchdog timed out and calibration set will be aborted");
                abort();
                return true;
            }

            // Uses the same timestamp as the watchdog checks.
            sequencer.poll(time);

            return isDone;
        }

        /// <summary>
        /// Empties every stored temperature point from the persistent calibration vector; Store
        /// appends to that same vector.
        /// </summary>
        public void ClearPreviousCalibrations() {
            try {
                DataSet calorimeterData = server.device.calorimeterData;
                VectorValue temperatureCalibrationVector = calorimeterData.getVector("persistentData.privateData.temperatureCalibrationVector");
                temperatureCalibrationVector.Clear();
            } catch (DataSetException e) {
                logException(e);
            }
        }

        /// <summary>
        /// Moves the collected points into the persistent vector; each new point is first passed
        /// with its temperature to TemperatureRangeCalibrationDefs.Clear, then appended.
        /// </summary>
        public void Store() {
            try {
                DataSet calorimeterData = server.device.calorimeterData;
                // 2. store as persistent constants
                if (!isAborted) {
                    VectorValue oldTemperatureData = calorimeterData.getVector("persistentData.privateData.temperatureCalibrationVector");
                    for (int i = 0; i < temperatureDataVector.Count; i++) {
                        DataSet newTemperatureData = (DataSet)temperatureDataVector[i];
                        double temperature = newTemperatureData.getRawFloat("temperature");
                        TemperatureRangeCalibrationDefs.Clear(oldTemperatureData, temperature, true);
                        oldTemperatureData.Add(temperatureDataVector[i]);
                    }
                }
                // Runs even when aborted, so an aborted set's collected data is discarded rather
                // than kept for a later Store.
                temperatureDataVector.Clear(); // free the sub-log contents

            } catch (DataSetException e) {
                logException(e);
            }
        }

        /// <summary>
        /// Releases everything the constructor and the heatsink step registered, and restores
        /// temperature correction.
        /// </summary>
        public void Conclude() {
            server.calorimeterRPC.removeListener(listener);
            server.RemoveMeasurementTypeOverride(this);
            server.EnableTemperatureCorrection = true;
            server.RemovePeltierModeOverride(this);
            server.RemovePeltierModeOverride(peltierModeContext);
            server.PeltierRegulator.RemoveUseUIConstantsOverride(this);
        }

        /// <summary>
        /// Releases the same overrides as Conclude, also stops the heatsink regulator if it was
        /// started, and sets isAborted so every later step and poll ends at once.
        /// </summary>
        public void abort() {
            server.calorimeterRPC.removeListener(listener);
            server.RemoveMeasurementTypeOverride(this);
            server.EnableTemperatureCorrection = false;
            server.RemovePeltierModeOverride(this);
            server.RemovePeltierModeOverride(peltierModeContext);
            server.PeltierRegulator.RemoveUseUIConstantsOverride(this);
            if (isHeatsinkActivated) server.DeactivateHeatsinkRegulator();
            isAborted = true;
        }

        /// <summary>
        /// Each logging helper does nothing when the handler was created without a calibration log.
        /// </summary>
        private void logEvent(string description) {
            if (calibrationLog != null) {
                calibrationLog.addComment(description);
            }
        }

        private void logError(string description) {
            if (calibrationLog != null) {
                calibrationLog.addErrorReport(description);
            }
        }

        private void logException(Exception e) {
            if (calibrationLog != null) {
                calibrationLog.addExceptionReport(e);
            }
        }

    }

}
