/*
 * Runs a timed heater-power step test on one calorimeter channel, fits time constants from the raw
 * response, and writes them back to the supervisor server. Start builds a Sequencer of waits and
 * actions and subscribes OnRaw. Each raw sample then trains a RawDynamicsTrainer and polls the
 * sequencer with its timestamp, so the sequence only advances while samples arrive. Sequencer
 * actions flip the reject, doTrain and solveEnabled flags that OnRaw reads. The last action,
 * CollectDone, ends in CalibrationDone. Stop aborts a run, and in full mode CalibrationDone also
 * writes heat-flow gain and offset corrections. Start, Stop and CalibrationDone all hold
 * server.SyncRoot.
 */
using System;
using GaltaVan.LabAssistant.Util;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
    /*
    rawdynamics
    Gets the time constants by calibration
    */
    public class RawDynamicsCalibrator : ICalibrator {

        const bool Debug = false;

        /// <summary>
        /// Both stay 0 unless calibration.ini sets them.
        /// </summary>
        double start_wait;
        double end_wait;
        /// <summary>
        /// Phase lengths in seconds: the QUICK value is used when Start gets timeConstantsOnly
        /// true, the FULL value otherwise. The ini file may override each one.
        /// </summary>
        double LENGTH_REJECT_QUICK = 10;
        double LENGTH_REJECT_FULL = 10;
        double LENGTH_INITIAL_BASELINE_QUICK = 10;
        double LENGTH_INITIAL_BASELINE_FULL = 60;
        double LENGTH_MAIN_1_QUICK = 2*60;
        double LENGTH_MAIN_1_FULL = 10*60;
        double LENGTH_MAIN_2_QUICK = 2*60;
        double LENGTH_MAIN_2_FULL = 6*60;
        double LENGTH_FINAL_BASELINE_QUICK = 60*2;
        double LENGTH_FINAL_BASELINE_FULL = 12*60;
        /// <summary>
        /// Heater power for the first step; the second step uses half of it, and both reference and
        /// baseline phases use 0.
        /// </summary>
        const double outputScale =  0.003;

        MultiCalorimeterSupervisorServer server;
        int indexCalorimeter;
        CalibrationLog calibrationLog;
        UserId idUser;
        /// <summary>
        /// Replaced in Start by a trainer built from the channel's diffTimeConstant.
        /// </summary>
        RawDynamicsTrainer trainer = new RawDynamicsTrainer();
        Guid guidResults = Guid.Empty;

        /// <summary>
        /// An empty sequencer exists before Start, so ApproxRemainingDuration can be read at any
        /// time.
        /// </summary>
        Sequencer sequencer = new Sequencer();

        internal RawDynamicsCalibrator(MultiCalorimeterSupervisorServer server,
                                               int indexCalorimeter, UserId idUser, CalibrationLog calibrationLog) {
            this.server = server;
            this.indexCalorimeter = indexCalorimeter;
            this.idUser = idUser;
            this.calibrationLog = calibrationLog;
            if ( calibrationLog != null ) calibrationLog.addComment("TAM4.MultiCal.RawDynamicsCalibrator called");

            try {
                // Each key is read and converted to seconds; a null result keeps the default. Any
                // exception is written to the log, if there is one, and the keys not yet read keep
                // their defaults.
                IniFile iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
                if ( iniFile != null ) {
                    if ( calibrationLog != null ) calibrationLog.addComment("TAM4.MultiCal.RawDynamicsCalibrator overriding defaults using calibration.ini file");
                    double? value;
                    string section = "tam4_multicalorimeter_raw_dynamics";
                    value = iniFile.ReadDoubleAndConvert(section, "start_wait", IniFile.TimeUnits.sec); if (value != null) start_wait = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "end_wait", IniFile.TimeUnits.sec); if (value != null) end_wait = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_reject_quick", IniFile.TimeUnits.sec); if (value != null) LENGTH_REJECT_QUICK = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_reject_full", IniFile.TimeUnits.sec); if (value != null) LENGTH_REJECT_FULL = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_initial_baseline_quick", IniFile.TimeUnits.sec); if (value != null) LENGTH_INITIAL_BASELINE_QUICK = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_initial_baseline_full", IniFile.TimeUnits.sec); if (value != null) LENGTH_INITIAL_BASELINE_FULL = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_main_1_quick", IniFile.TimeUnits.sec); if (value != null) LENGTH_MAIN_1_QUICK = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_main_1_full", IniFile.TimeUnits.sec); if (value != null) LENGTH_MAIN_1_FULL = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_main_2_quick", IniFile.TimeUnits.sec); if (value != null) LENGTH_MAIN_2_QUICK = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_main_2_full", IniFile.TimeUnits.sec); if (value != null) LENGTH_MAIN_2_FULL = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_final_baseline_quick", IniFile.TimeUnits.sec); if (value != null) LENGTH_FINAL_BASELINE_QUICK = (double)value;
                    value = iniFile.ReadDoubleAndConvert(section, "length_final_baseline_full", IniFile.TimeUnits.sec); if (value != null) LENGTH_FINAL_BASELINE_FULL = (double)value;
                }
            }
            catch ( Exception e) {
                if ( calibrationLog != null ) calibrationLog.addComment(e.Message);
            }

        }

        /// <summary>
        /// Unsubscribing stops both training and sequencer polling, because polling happens only
        /// inside OnRaw.
        /// </summary>
        void RemoveListeners() {
            server.OnRawRemove(indexCalorimeter, OnRaw);
        }

        /// <summary>
        /// Sets both heater outputs (selector false and true) to 0 and puts back the measurement
        /// selection saved in Start. It therefore must not run before Start has saved that
        /// selection.
        /// </summary>
        void RestoreState() {
            server.setOutputPower(indexCalorimeter, false, 0, false);
            server.setOutputPower(indexCalorimeter, true, 0, false);
            server.setMeasurementSelection(indexCalorimeter, oldMeasurementSelection);

            DataSet multiCalData = server.device.MultiCalData;
            multiCalData.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingRawDyn", false);
        }

        private bool isCalibrating = false;
        AbsTime timeCalibrationStarted;

        bool timeConstantsOnly = false;
        MultiMeasurementSelection oldMeasurementSelection;

        /// <summary>
        /// Does nothing if a run is active or the channel is not set up. The QUICK lengths apply
        /// when timeConstantsOnly is true, and in that case CalibrationDone skips the heat-flow
        /// correction.
        /// </summary>
        public void Start(bool timeConstantsOnly) {
            using ( TrackedMonitorLock monitor = server.SyncRoot.Lock() ) {

            if ( isCalibrating ) return;
            this.timeConstantsOnly = timeConstantsOnly;
            this.timeCalibrationStarted = AbsTime.Now;

            DataSet multiCalData = server.device.MultiCalData;
            if ( !server.IsChannelSetup(indexCalorimeter) ) {
                return;
            }

            DataSet data = server.device.GetPublicADHardwareData(indexCalorimeter);

            double diffTimeConst = data.getRawFloat("dynamicCorrection.diffTimeConstant");
            trainer = new RawDynamicsTrainer(diffTimeConst);
            solveEnabled = false;

            // Each power step is followed by three diff time constants of rejected data; for
            // example, diffTimeConst 20 gives 60 s.
            double settleTime = diffTimeConst * 3;

            try {
                oldMeasurementSelection = server.getMeasurementSelection(indexCalorimeter);
                // The test measures sample minus reference; RestoreState brings back the old
                // selection.
                server.setMeasurementSelection(indexCalorimeter, MultiMeasurementSelection.SampleMinusReference);

                sequencer = new Sequencer();

                // Full-mode timeline with default ini values: zero power, 10 s rejected, a 60 s
                // baseline, a step to outputScale, settling, 600 s, a step to half power,
                // settling, 5 s, solving enabled, 355 s, zero power, settling, a 720 s final
                // baseline, then CollectDone.
                sequencer.addWait(start_wait);
                sequencer.addAction(new PowerSetter(this, 0));
                sequencer.addWait(timeConstantsOnly ? LENGTH_REJECT_QUICK : LENGTH_REJECT_FULL);
                sequencer.addAction(BeginCollect);
                sequencer.addWait(timeConstantsOnly ? LENGTH_INITIAL_BASELINE_QUICK : LENGTH_INITIAL_BASELINE_FULL);
                sequencer.addAction(new PowerSetter(this, outputScale));
                sequencer.addWait(settleTime);
                sequencer.addAction(StopReject);
                sequencer.addWait(timeConstantsOnly ? LENGTH_MAIN_1_QUICK : LENGTH_MAIN_1_FULL);
                sequencer.addAction(new PowerSetter(this, outputScale * 0.5));
                sequencer.addWait(settleTime);
                sequencer.addAction(StopReject);
                // Solving starts 5 s after the half-power settling. Those 5 s are taken off the
                // main-2 wait so the phase keeps its configured length.
                sequencer.addWait(5);
                sequencer.addAction(EnableSolve);
                sequencer.addWait((timeConstantsOnly ? LENGTH_MAIN_2_QUICK : LENGTH_MAIN_2_FULL) - 5);

                sequencer.addAction(new PowerSetter(this, 0));
                sequencer.addWait(settleTime);
                sequencer.addAction(StopReject);

                sequencer.addWait(timeConstantsOnly ? LENGTH_FINAL_BASELINE_QUICK : LENGTH_FINAL_BASELINE_FULL);
                sequencer.addAction(CollectDone);

                // The listener is added only after the sequence is complete, because the first
                // sample already polls it.
                server.OnRawAdd(indexCalorimeter, OnRaw);
                isCalibrating = true;

                multiCalData.setBoolean("volatileData.publicData.stateData.calorimeters["+indexCalorimeter+"].isCalibratingRawDyn", true);

                server.getCurrentRelativeTime();
                server.device.DeviceImpl.ReportRawDynamicsCalibrationStarted(indexCalorimeter, timeCalibrationStarted);

                // This wait is the last step, placed after CollectDone.
                sequencer.addWait(end_wait);

                // Called after every step has been added.
                sequencer.initialize();

            }
            catch ( DataSetException e ) {
                // Data errors are reported as unexpected; an RPCException is dropped without a
                // report.
                Unexpected.exception(e);
            }
            catch ( RPCException ) {
            }


            }
        }

        /// <summary>
        /// Acts only while a run is active. The listener is removed first so no later sample
        /// advances the sequence. Failures while restoring are reported through ActionFailure
        /// rather than thrown. PowerSetter also calls this after a failed RPC.
        /// </summary>
        public void Stop() {
            using ( TrackedMonitorLock monitor = server.SyncRoot.Lock() ) {
            if ( isCalibrating ) {
                RemoveListeners();
                isCalibrating = false;

                try {
                    RestoreState();

                    server.getCurrentRelativeTime();
                    server.device.DeviceImpl.ReportRawDynamicsCalibrationAborted(indexCalorimeter, AbsTime.Now);
                }
                catch ( Exception e ) {
                    server.device.ActionFailure("Failed to abort calibration of dynamic correction time constants.", e);
                }

            }
            }
        }

        public bool IsActive { get { return isCalibrating; } }

        public double ApproxRemainingDuration {
            get {
                return sequencer.CalculateApproximateTimeLeft();
            }
        }

        /// <summary>
        /// Runs from CollectDone inside OnRaw. If the final fit returns null, the failure is
        /// reported but state is still restored. isCalibrating is cleared even when an exception is
        /// caught.
        /// </summary>
        void CalibrationDone() {
            using ( TrackedMonitorLock monitor = server.SyncRoot.Lock() ) {

            DataSet multiCalData = server.device.MultiCalData;

            RemoveListeners();

            try {

                TimeConstantTrainer.CalibrationResults results = trainer.GetTimeConstants();

                if ( results != null ) {
                    DoubleEx temperature = DoubleUtilities.DoubleExFromDouble(server.getTemperature(AbsTime.Undefined));

                    // Stores the fit with the user, result id, start time and temperature, unlike
                    // the interim SneakSetDynamicModel calls in OnRaw.
                    server.SetDynamicModel(indexCalorimeter, results.firstOrderConstant, results.secondOrderConstant, idUser, guidResults, timeCalibrationStarted, temperature);

                    if ( !timeConstantsOnly ) {
                        MultiCalorimeterSupervisorServer.AdConstants adConstants = server.getADConstants(indexCalorimeter, AbsTime.Now);
                        VanillaCalorimeterAdData adData = server.getADData(indexCalorimeter);

                        // Example: results.gainCorrection 0.04 and uToP 2 give gainCorrection
                        // 0.02. With adOffset 0.5, the bracket is 0.5*0.04 − 0.5*2*0.02 = 0, so
                        // offsetCorrection equals results.offsetCorrection. The adSpan/gain factor
                        // is the same volts scaling OnRaw uses.
                        double gainCorrection = results.gainCorrection / adConstants.uToP;
                        double offsetCorrection = results.offsetCorrection
                              + (0.5 * results.gainCorrection
                                 - adConstants.adOffset * adConstants.uToP * gainCorrection)
                              * adData.adSpan / adData.gain;

                        server.setHeatflowCorrection(indexCalorimeter, offsetCorrection, gainCorrection, idUser, guidResults,
                                                     MultiCalGainCalibrationMethod.CalFreeRaw, timeCalibrationStarted, temperature);
                    }

                }
                else {
                    server.device.ActionFailure("Failed to calculate dynamic correction time constants");
                }

                RestoreState();

                server.getCurrentRelativeTime();
                server.device.DeviceImpl.ReportRawDynamicsCalibrationDone(indexCalorimeter, AbsTime.Now);

            }
            catch ( Exception e ) {
                server.device.ActionFailure("Failed to calculate dynamic correction time constants", e);
            }

            isCalibrating = false;

            }
        }

        /// <summary>
        /// True from BeginCollect until CollectDone; only then are samples fed to the trainer.
        /// </summary>
        bool doTrain = false;
        /// <summary>
        /// Outputs returned by setOutputPower; their difference is the power input given to the
        /// trainer.
        /// </summary>
        double currentOutput;
        double currentReferenceOutput;

        /// <summary>
        /// Sequencer action that sets the heater powers. It sets reject first, so samples from the
        /// step's transient are flagged until the next StopReject. On an RPC failure it reports the
        /// error and aborts the run.
        /// </summary>
        class PowerSetter : Sequencer.Action {
            RawDynamicsCalibrator owner;
            double power;
            internal PowerSetter(RawDynamicsCalibrator owner, double power) {
                this.owner = owner;
                this.power = power;
            }
            public void execute() {
                try {
                    owner.reject = true;
                    owner.currentOutput = owner.server.setOutputPower(owner.indexCalorimeter, false, power, false);
                    owner.currentReferenceOutput = owner.server.setOutputPower(owner.indexCalorimeter, true, 0, false);
                }
                catch ( RPCException e ) {
                    owner.server.device.ActionFailure("Failed to set heater power for calibration of dynamic correction time constants.", e);
                    owner.Stop();
                }
            }
        }


        bool solveEnabled = false;
        /// <summary>
        /// Time of the last interim solve, in sample time, used to limit solving to about one per
        /// second.
        /// </summary>
        double timeLastSolve = 0;
        bool reject = false;
        void BeginCollect() {
            doTrain = true;
            reject = false;
        }

        void StopReject() {
            reject = false;
        }

        void EnableSolve() {
            solveEnabled = true;
        }

        void CollectDone() {
            doTrain = false;
            CalibrationDone();
        }

        /// <summary>
        /// Order matters: the sample is trained first, then an interim solve may run, then the
        /// sequencer is polled. Polling may end the run through CollectDone, and that happens only
        /// after this sample is included.
        /// </summary>
        void OnRaw(double time, int indexCalorimeter, double rawAd, double rawHeatflow) {
            // The subscription delivers samples for every channel; other channels are ignored.
            if ( indexCalorimeter != this.indexCalorimeter ) return;

            if ( doTrain ) {
                VanillaCalorimeterAdData adData = server.getADData(indexCalorimeter);
                // The raw reading is centred on 0.5. For example, rawAd 0.75, adSpan 5 and gain
                // 1000 give 0.25*5/1000 = 0.00125.
                double voltage = (rawAd - 0.5) * adData.adSpan / adData.gain;
                trainer.Input(time, currentOutput - currentReferenceOutput, voltage, reject);
            }

            // Math.Abs makes a jump backwards in time also trigger a solve.
            if ( solveEnabled && Math.Abs(time - timeLastSolve) > 1 ) {
                timeLastSolve = time;
                TimeConstantTrainer.CalibrationResults results = trainer.GetTimeConstants();
                if ( results != null ) {
                    server.SneakSetDynamicModel(indexCalorimeter, results.firstOrderConstant, results.secondOrderConstant);
                }
            }

            if ( sequencer != null ) {
                sequencer.poll(time);
            }
        }



    }
}
