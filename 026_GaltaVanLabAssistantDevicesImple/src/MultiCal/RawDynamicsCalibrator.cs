/*
 * Runs a timed heater-power sequence on one calorimeter channel and turns the measured response
 * into dynamic-correction time constants. Unless only time constants are requested, it also
 * derives heat flow gain and offset corrections. Start switches the channel to differential
 * measurement, builds a Sequencer of waits and actions, and subscribes OnRaw to the server's raw
 * samples. Each sample is fed to the trainer and then used to poll the sequencer with its
 * timestamp, so the sequence advances with sample time. Sequencer actions set the flags reject,
 * doTrain and solveEnabled that OnRaw reads, and the final CollectDone action computes and stores
 * the results and restores the channel. Start, Stop and CalibrationDone all hold the server's
 * SyncRoot lock.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
        /// <summary>
        /// To calibrate time constants and gain/offset of a heat flow sensor.
        /// </summary>
        public class RawDynamicsCalibrator : ICalibrator
        {
                /// <summary>
                /// start_wait and end_wait default to 0 and are set only from calibration.ini.
                /// start_wait opens the sequence; end_wait is queued after CollectDone.
                /// </summary>
                private double start_wait;
                /// <summary>
                /// Segment lengths in seconds. A QUICK value is used when only time constants are
                /// calibrated and a FULL value otherwise, and each can be overridden from
                /// calibration.ini.
                /// </summary>
                private double LENGTH_REJECT_QUICK = 10;
                private double LENGTH_REJECT_FULL = 10;
                private double LENGTH_INITIAL_BASELINE_QUICK = 10;
                private double LENGTH_INITIAL_BASELINE_FULL = 60;
                private double LENGTH_MAIN_1_QUICK = 120;
                private double LENGTH_MAIN_1_FULL = 600;
                private double LENGTH_MAIN_2_QUICK = 120;
                private double LENGTH_MAIN_2_FULL = 360;
                private double LENGTH_FINAL_BASELINE_QUICK = 120;
                private double LENGTH_FINAL_BASELINE_FULL = 720;
                private double end_wait;
                private double outputScale = 0.003;	// must be low enough that the respons can't produce overload
                private MultiCalorimeterSupervisorServer server;
                private int indexCalorimeter;
                private GaltaVan.LabAssistant.Devices.Implementations.CalibrationLog calibrationLog;
                private UserId idUser;
                private bool isCalibrating;
                private AbsTime timeCalibrationStarted;
                private bool timeConstantsOnly;

                private System.Guid guidResults = System.Guid.Empty;
                private MultiMeasurementSelection oldMeasurementSelection;
                /// <summary>
                /// Start replaces this with a trainer built from the channel's time constant on
                /// every run.
                /// </summary>
                private RawDynamicsTrainer trainer = new RawDynamicsTrainer();
                private bool doTrain;
                /// <summary>
                /// Powers returned by setOutputPower in the last PowerSetter; OnRaw feeds their
                /// difference to the trainer as the applied input.
                /// </summary>
                private double currentOutput, currentReferenceOutput;
                private bool solveEnabled;
                /// <summary>
                /// Sample time of the last interim solve. OnRaw solves again only when the sample
                /// time differs from it by more than one second.
                /// </summary>
                private double timeLastSolve;
                /// <summary>
                /// True for samples right after a power step. PowerSetter sets it, BeginCollect and
                /// StopReject clear it, and OnRaw passes it to the trainer with each sample.
                /// </summary>
                private bool reject;
                /// <summary>
                /// Start rebuilds this. The initial empty instance only serves
                /// ApproxRemainingDuration and OnRaw before the first Start.
                /// </summary>
                private Sequencer sequencer = new Sequencer();

                private const bool Debug = false;

                //
                // Public operations
                //

                internal RawDynamicsCalibrator(MultiCalorimeterSupervisorServer server, int indexCalorimeter, UserId idUser, CalibrationLog calibrationLog)
                {
                        this.server = server;
                        this.indexCalorimeter = indexCalorimeter;
                        this.idUser = idUser;
                        this.calibrationLog = calibrationLog;
                        // The log is optional, so every logging call is null-checked.
                        if (calibrationLog != null)
                                calibrationLog.addComment("TAM3.MultiCal.RawDynamicsCalibrator called");
                        try
                        {
                                // Keys in the "tam3_multicalorimeter_raw_dynamics" section are
                                // converted to seconds. A key that yields null keeps the default
                                // set on the field.
                                IniFile iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.READ_ONLY);
                                if (iniFile != null)
                                {
                                        if (calibrationLog != null)
                                                calibrationLog.addComment("TAM3.MultiCal.RawDynamicsCalibrator overriding defaults using calibration.ini file");
                                        double? value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "start_wait", IniFile.TimeUnits.S);
                                        if (value != null)
                                                start_wait = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "end_wait", IniFile.TimeUnits.S);
                                        if (value != null)
                                                end_wait = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_reject_quick", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_REJECT_QUICK = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_reject_full", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_REJECT_FULL = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_initial_baseline_quick", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_INITIAL_BASELINE_QUICK = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_initial_baseline_full", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_INITIAL_BASELINE_FULL = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_main_1_quick", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_MAIN_1_QUICK = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_main_1_full", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_MAIN_1_FULL = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_main_2_quick", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_MAIN_2_QUICK = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_main_2_full", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_MAIN_2_FULL = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_final_baseline_quick", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_FINAL_BASELINE_QUICK = (double)value;
                                        value = iniFile.ReadDoubleAndConvert("tam3_multicalorimeter_raw_dynamics", "length_final_baseline_full", IniFile.TimeUnits.S);
                                        if (value != null)
                                                LENGTH_FINAL_BASELINE_FULL = (double)value;
                                }
                        }
                        catch (System.Exception e)
                        {
                                // Any exception while reading the file is only logged. Values read
                                // before the failure stay in effect, and the rest keep their
                                // defaults.
                                if (calibrationLog != null)
                                        calibrationLog.addComment(e.Message);
                        }
                }

                void RemoveListeners()
                {
                        // Removes the OnRaw subscription made in Start, so no further samples
                        // reach the trainer or the sequencer.
                        server.OnRawRemove(indexCalorimeter, new RawSignalHandler(OnRaw));
                }

                void RestoreState()
                {
                        // Sets both sample and reference heater outputs back to zero, restores the
                        // saved measurement selection and clears the published calibrating flag.
                        // Runs on both the abort path and the completion path.
                        server.setOutputPower(indexCalorimeter, false, 0, false);
                        server.setOutputPower(indexCalorimeter, true, 0, false);
                        server.setMeasurementSelection(indexCalorimeter, oldMeasurementSelection);

                        DataSet vanillaCalData = server.device.MultiCalData;
                        // The flag path embeds the channel index (calorimeters[2] for index 2),
                        // matching the true value Start writes.
                        vanillaCalData.setBoolean(String.Concat("volatileData.publicData.stateData.calorimeters[", indexCalorimeter, "].isCalibratingRawDyn"), false);
                }

                public void Start(bool timeConstantsOnly)
                {
                        using (TrackedMonitorLock ms = server.SyncRoot.Lock())
                        {
                                // A second Start while a run is active is ignored and does not
                                // restart the sequence.
                                if (isCalibrating)
                                        return;
                                this.timeConstantsOnly = timeConstantsOnly;

                                timeCalibrationStarted = AbsTime.Now;

                                DataSet vanillaCalData = server.device.MultiCalData;

                                // An unset channel returns here. Only the time-constants-only flag
                                // and the start time have changed by this point.
                                if (!server.IsChannelSetup(indexCalorimeter))
                                        return;
				
                                DataSet vcPublicHardwareData = server.device.GetPublicADHardwareData(indexCalorimeter);
				double timeConstant = vcPublicHardwareData.getRawFloat("dynamicCorrection.diffTimeConstant");

                                // Each run gets a fresh trainer. reset_time is three time
                                // constants; a 20 s constant gives 60 s of rejected samples after
                                // each power step.
                                trainer = new RawDynamicsTrainer(timeConstant);
                                solveEnabled = false;
				double reset_time = 3 * timeConstant;

                                try
                                {
                                        // The current selection is saved before differential mode
                                        // is forced, so RestoreState can put it back.
                                        oldMeasurementSelection = server.getMeasurementSelection(indexCalorimeter);
                                        server.setMeasurementSelection(indexCalorimeter, (MultiMeasurementSelection)EnumMultiMeasurementSelection.getItem((int)EnumMultiMeasurementSelection.Fields.DIFFERENTIAL));
                                        sequencer = new Sequencer();
                                        // With start_wait and end_wait at 0 and a 20 s time
                                        // constant, the FULL sequence lasts
                                        // 10+60+60+600+60+5+355+60+720 = 1930 s and the QUICK one
                                        // 10+10+60+120+60+5+115+60+120 = 560 s.
                                        sequencer.addWait(start_wait);							// allow analog circuit to stabilize after gain change

                                        sequencer.addAction(new PowerSetter(this, 0));			// initial baseline
                                        // Samples in this first wait are not trained on at all,
                                        // because doTrain stays false until BeginCollect.
                                        sequencer.addWait(timeConstantsOnly ? LENGTH_REJECT_QUICK : LENGTH_REJECT_FULL);

                                        // BeginCollect starts feeding samples to the trainer and
                                        // clears reject, so the initial zero-power baseline
                                        // counts.
                                        sequencer.addAction(new ActionHandler(this.BeginCollect));
                                        sequencer.addWait(timeConstantsOnly ? LENGTH_INITIAL_BASELINE_QUICK : LENGTH_INITIAL_BASELINE_FULL);

                                        sequencer.addAction(new PowerSetter(this, outputScale));		// output 1
                                        // reject stays true for reset_time after the step;
                                        // StopReject then lets samples count again.
                                        sequencer.addWait(reset_time);
                                        sequencer.addAction(new ActionHandler(this.StopReject));
                                        sequencer.addWait(timeConstantsOnly ? LENGTH_MAIN_1_QUICK : LENGTH_MAIN_1_FULL);

                                        sequencer.addAction(new PowerSetter(this, outputScale * 0.5));	// output 2
                                        sequencer.addWait(reset_time);
                                        sequencer.addAction(new ActionHandler(this.StopReject));
                                        // The 5 s wait plus LENGTH_MAIN_2 minus 5 adds up to the
                                        // full second-step length, and interim solving starts only
                                        // for the remainder of that step.
                                        sequencer.addWait(5);

                                        sequencer.addAction(new ActionHandler(this.EnableSolve));	// start solving
                                        sequencer.addWait((timeConstantsOnly ? LENGTH_MAIN_2_QUICK : LENGTH_MAIN_2_FULL) - 5);

                                        sequencer.addAction(new PowerSetter(this, 0));			// final baseline
                                        sequencer.addWait(reset_time);
                                        sequencer.addAction(new ActionHandler(this.StopReject));
                                        sequencer.addWait(timeConstantsOnly ? LENGTH_FINAL_BASELINE_QUICK : LENGTH_FINAL_BASELINE_FULL);

                                        // CollectDone stops training and finishes the calibration
                                        // from inside the sequencer poll.
                                        sequencer.addAction(new ActionHandler(this.CollectDone));

                                        // From here on, every raw sample reaches OnRaw, which
                                        // advances the sequence.
                                        server.OnRawAdd(indexCalorimeter, new RawSignalHandler(OnRaw));

                                        // isCalibrating is set only after the listener is added,
                                        // so Stop and CalibrationDone remove exactly what this run
                                        // added.
                                        isCalibrating = true;
                                        vanillaCalData.setBoolean(String.Concat("volatileData.publicData.stateData.calorimeters[", indexCalorimeter, "].isCalibratingRawDyn"), true);

                                        server.getCurrentRelativeTime();
                                        server.device.DeviceImpl.ReportRawDynamicsCalibrationStarted(indexCalorimeter, timeCalibrationStarted);

                                        // end_wait is the last step queued, after CollectDone;
                                        // initialize follows once the whole sequence is in place.
                                        sequencer.addWait(end_wait);
                                        sequencer.initialize();
                                }
                                catch (DataSetException e)
                                {
                                        Unexpected.exception(e);
                                }
                                catch (RPCException)
                                {
                                }
                        }
                }

                public void Stop()
                {
                        using (TrackedMonitorLock ms = server.SyncRoot.Lock())
                        {
                                if (isCalibrating)
                                {
                                        // The listener is removed first, so no later sample
                                        // advances the sequence or feeds the trainer after the
                                        // stop.
                                        RemoveListeners();
                                        isCalibrating = false;
                                        try
                                        {
                                                RestoreState();
                                                server.getCurrentRelativeTime();
                                                server.device.DeviceImpl.ReportRawDynamicsCalibrationAborted(indexCalorimeter, AbsTime.Now);
                                        }
                                        catch (System.Exception e)
                                        {
                                                // Failures while restoring or reporting go to
                                                // ActionFailure. isCalibrating is already false, so
                                                // the calibrator counts as stopped either way.
                                                server.device.ActionFailure("Failed to abort calibration of dynamic correction time constants.", e);
                                        }
                                }
                        }
                }

                public bool IsActive
                {
                        get
                        {
                                return isCalibrating;
                        }
                }

                public double ApproxRemainingDuration
                {
                        get
                        {
                                // Delegates to the current sequencer, which Start replaces on each
                                // run.
                                return sequencer.CalculateApproximateTimeLeft();
                        }
                }

                //
                // Implementation
                //

                private void CalibrationDone()
                {
                        // Runs from CollectDone inside OnRaw's sequencer poll; the lock serializes
                        // it with Start and Stop.
                        using (TrackedMonitorLock ms = server.SyncRoot.Lock())
                        {
                                DataSet vanillaCalData = server.device.MultiCalData;

                                RemoveListeners();

                                bool success = false;

                                // calculate dynamic correction time constants in the samples
                                TimeConstantTrainer.CalibrationResults results = trainer.GetTimeConstants();
                                // Null results mean the trainer produced no solution. Nothing is
                                // written, and the run is reported as aborted.
                                if (results != null)
                                {
                                        // The temperature from getTemperature is stored alongside
                                        // both the dynamic model and the heat flow correction.
                                        DoubleEx temperature = DoubleUtilities.DoubleExFromDouble(server.getTemperature(AbsTime.Undefined));

                                        server.SetDynamicModel(indexCalorimeter, results.firstOrderConstant, results.secondOrderConstant, idUser, guidResults, timeCalibrationStarted, temperature);
                                        success = true;
                                        if (!timeConstantsOnly)
                                        {
                                                // set heatflow gain and offset corrections

                                                // get the %ad gain and offset calibration, and the a/d constants
                                                MultiCalorimeterSupervisorServer.AdConstants adConstants = server.getADConstants(indexCalorimeter, AbsTime.Now);
                                                VanillaCalorimeterAdData ad = server.getADData(indexCalorimeter);
                                                // The Signal is a little smaller in magnitude than the test waveform because of convolution end efects
                                                const double _necessaryCorrection = 0.983259296489;

                                                // The slope rescales the trainer's gain by the A/D
                                                // constant. With gainCorrection 1 and uToP 2, m =
                                                // 0.5 * 0.983259296489 ≈ 0.49163.
                                                double m = results.gainCorrection / adConstants.uToP * _necessaryCorrection;
                                                // Continuing that example with offsetCorrection 0,
                                                // adOffset 0.5, adSpan 10 and gain 1: b = 0 + (0.5 -
                                                // 0.5*2*0.49163)*10/1 ≈ 0.0837.
                                                double b = results.offsetCorrection + (0.5 * results.gainCorrection - adConstants.adOffset * adConstants.uToP * m) * ad.adSpan / ad.gain;

                                                server.setHeatflowCorrection(indexCalorimeter, b, m, idUser, guidResults, MultiCalGainCalibrationMethod.MEASURED, timeCalibrationStarted, temperature);
                                        }
                                }
                                else
                                        server.device.ActionFailure("Failed to calculate dynamic correction time constants");

                                // Heaters, measurement selection and the published flag are
                                // restored on both the success and the failure path, before the
                                // outcome is reported.
                                RestoreState();
                                server.getCurrentRelativeTime();
                                if (success)
                                        server.device.DeviceImpl.ReportRawDynamicsCalibrationDone(indexCalorimeter, AbsTime.Now);
                                else
                                        server.device.DeviceImpl.ReportRawDynamicsCalibrationAborted(indexCalorimeter, AbsTime.Now);

                                // Cleared last, so IsActive stays true until reporting has
                                // finished.
                                isCalibrating = false;
                        }
                }

                /// <summary>
                /// Sequencer action that steps the sample heater to a fixed power and holds the
                /// reference heater at zero.
                /// </summary>
                class PowerSetter : Sequencer.Action
                {
                        double power;
                        private RawDynamicsCalibrator owner;
                        internal PowerSetter(RawDynamicsCalibrator owner, double power)
                        {
                                this.owner = owner;
                                this.power = power;
                        }

                        public void execute()
                        {
                                try
                                {
                                        // reject is raised before the power changes, so samples
                                        // from the step onward stay marked until a later
                                        // StopReject.
                                        owner.reject = true;
                                        // The values returned by setOutputPower are kept, and
                                        // OnRaw uses them rather than the requested power.
                                        owner.currentOutput = owner.server.setOutputPower(owner.indexCalorimeter, false, power, false);
                                        owner.currentReferenceOutput = owner.server.setOutputPower(owner.indexCalorimeter, true, 0, false);
                                }
                                catch (RPCException e)
                                {
                                        owner.server.device.ActionFailure("Failed to set heater power for calibration of dynamic correction time constants.", e);
                                        // A failed power change stops the whole run, which
                                        // restores the heaters and the selection.
                                        owner.Stop();
                                }
                        }
                }

                private void BeginCollect()
                {
                        doTrain = true;
                        reject = false;
                }

                private void StopReject()
                {
                        reject = false;
                }

                private void EnableSolve()
                {
                        solveEnabled = true;
                }

                private void CollectDone()
                {
                        // Training stops before the results are computed, so the trainer's data is
                        // fixed for CalibrationDone.
                        doTrain = false;
                        CalibrationDone();
                }

                private void OnRaw(double time, int indexCalorimeter, double rawAd, double rawHeatflow)
                {
                        // Samples for other channels are ignored.
                        if (indexCalorimeter != this.indexCalorimeter)
                                return;

                        if (doTrain)
                        {
                                // rawAD = 0.5 + A.D./16488*gain
                                // A.D. = (rawAd - 0.5)*16488/gain

                                VanillaCalorimeterAdData adData = server.getADData(indexCalorimeter);
                                // output = counts*(adSpan/16384)/gain
                                double output = (rawAd - 0.5) * adData.adSpan / adData.gain;

                                // With rawAd 0.6, adSpan 10 and gain 100, output = 0.1*10/100 =
                                // 0.01. The trainer receives the sample-minus-reference power as
                                // input, this value as response, and the reject flag.
                                trainer.Input(time, currentOutput - currentReferenceOutput, output, reject);
                        }

                        // Interim solves run at most once per second of sample time, and Math.Abs
                        // also triggers one after time steps backward. Their constants are applied
                        // with SneakSetDynamicModel, without the user and timestamp that
                        // CalibrationDone stores.
                        if (solveEnabled && System.Math.Abs(time - timeLastSolve) > 1)
                        {
                                timeLastSolve = time;
                                TimeConstantTrainer.CalibrationResults results = trainer.GetTimeConstants();
                                if (results != null)
                                        server.SneakSetDynamicModel(indexCalorimeter, results.firstOrderConstant, results.secondOrderConstant);
                        }

                        // The sequencer is polled last, so actions triggered by this sample (power
                        // steps, flag changes) take effect from the next one. The local copy keeps
                        // the null check and the call on the same instance.
                        Sequencer seq = sequencer;
                        if (seq != null)
                                seq.poll(time);
                }
        }
}
