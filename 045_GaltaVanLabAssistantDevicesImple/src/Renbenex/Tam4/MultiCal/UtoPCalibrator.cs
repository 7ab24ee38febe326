/*
 * Runs a gain calibration of one calorimeter's uToP constant and stores the result on the
 * supervisor server. Start builds a Sequencer of power steps: a zero baseline, measurement-side
 * power, optionally reference-side power, then zero again, each followed by a collection phase. It
 * also subscribes OnRaw and OnSeparateRaw to the server's raw data. Those callbacks feed voltages
 * and the applied power into UtoPTrainer and TwinUtoPTrainer, and poll the sequencer with each
 * sample's time. At the end, Done solves the trainers and calibrationDone writes either a
 * correction or new A/D data, then zeroes the outputs and restores the earlier measurement
 * selection; Stop aborts without writing results.
 */
using System;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    public class UtoPCalibrator : ICalibrator
    {
        private const bool DEBUG = false;
        private const double DefaultCalibrationPower = 0.003;
        private const bool USE_EXPONENTIAL_TERM = false;
        /// <summary>
        /// Waits before the first step and after the last. Both default to 0 and can be overridden
        /// from calibration.ini; because they are static, a value read by one instance stays in
        /// effect for later instances.
        /// </summary>
        static double start_wait = 0;
        static double end_wait = 0;

        /// <summary>
        /// Registered on the supervisor RPC for the length of a calibration; it only keeps a
        /// reference to its owner.
        /// </summary>
        class Listener : TAM4MultiCalorimeterSupervisorAdapter
        {
            UtoPCalibrator owner;

            internal Listener(UtoPCalibrator owner)
                : base()
            {
                this.owner = owner;
            }
        }

        /// <summary>
        /// Sets the measurement-side and reference-side output power and records the values the
        /// server returns, which the raw callbacks use as the applied power. An RPCException is
        /// swallowed: from the first call, neither recorded value changes; from the second, only
        /// currentOutput does.
        /// </summary>
        class PowerSetter : Sequencer.Action
        {
            UtoPCalibrator owner;
            double measurementPower;
            double referencePower;

            internal PowerSetter(UtoPCalibrator owner, double measurementPower, double referencePower)
            {
                this.owner = owner;
                this.measurementPower = measurementPower;
                this.referencePower = referencePower;
            }

            public void execute()
            {
                try
                {
                    owner.currentOutput = owner.server.setOutputPower(owner.indexCalorimeter, false, measurementPower, false);
                    owner.currentReferenceOutput = owner.server.setOutputPower(owner.indexCalorimeter, true, referencePower, false);
                }
                catch (LabAssistant.Devices.Com.Rpc.RPCException) { }
            }

        }


        /// <summary>
        /// Settling time handed to both trainers as OutputChangeDuration: 3000, or 6000 in extended
        /// mode (60 when DEBUG is set).
        /// </summary>
        static readonly double OUTPUT_CHANGE_WAIT_DURATION = DEBUG ? 60 : 3000;
        static readonly double OUTPUT_CHANGE_WAIT_DURATION_EXTENDED = DEBUG ? 60 : 6000;

        /// <summary>
        /// Opens a collection phase by turning training on and setting how many accepted samples
        /// each trainer still needs, 360 or 720 in extended mode. The twin count is set only when
        /// both sides are calibrated, and the differential count only when collectDiff is true, so
        /// the reference-side step collects twin samples only.
        /// </summary>
        class Collect : Sequencer.Action
        {
            UtoPCalibrator owner;
            bool collectDiff;

            internal Collect(UtoPCalibrator owner, bool collectDiff)
            {
                this.owner = owner;
                this.collectDiff = collectDiff;
            }

            public void execute()
            {
                owner.doTrain = true;
                if (owner.calibrateBothSides)
                {
                    int num_samples = owner.extended ? NUM_REQUIRED_SAMPLES_EXTENDED : NUM_REQUIRED_SAMPLES;
                    owner.nRemainingTwinSamples = num_samples;
                }
                else
                {
                    owner.nRemainingTwinSamples = 0;
                }

                owner.collectDiff = collectDiff;
                if (collectDiff)
                {
                    int num_samples = owner.extended ? NUM_REQUIRED_SAMPLES_EXTENDED : NUM_REQUIRED_SAMPLES;
                    owner.nRemainingSamples = num_samples;
                }
                else
                {
                    owner.nRemainingSamples = 0;
                }
            }
        }

        class CollectDone : Sequencer.Condition
        {
            UtoPCalibrator owner;

            internal CollectDone(UtoPCalibrator owner)
            {
                this.owner = owner;
            }

            public void initialize()
            {
            }

            public bool isSatisfied()
            {
                // The phase ends once both counters reach zero. Clearing doTrain here stops the
                // raw callbacks from feeding the trainers until the next Collect.
                if (owner.nRemainingSamples > 0 || owner.nRemainingTwinSamples > 0)
                {
                    return false;
                }
                else
                {
                    owner.doTrain = false;
                    return true;
                }
            }

            /// <summary>
            /// Before initialization the counts are predicted from the settings; afterwards they
            /// are read live. Twin samples count 5 each, the larger estimate is taken and a
            /// settling time is added. For example, uninitialized, non-extended, both sides:
            /// max(360, 1800) + 3000 = 4800.
            /// </summary>
            public double ApproximateRemainingDuration(bool isInitialized)
            {
                int nTwinSamplesLeft = 0;
                int nSamplesLeft = 0;
                if (isInitialized)
                {
                    nTwinSamplesLeft = owner.nRemainingTwinSamples;
                    nSamplesLeft = owner.nRemainingSamples;
                }
                else
                {
                    if (owner.calibrateBothSides)
                    {
                        nTwinSamplesLeft = owner.extended ? NUM_REQUIRED_SAMPLES_EXTENDED : NUM_REQUIRED_SAMPLES;
                    }
                    if (owner.collectDiff)
                    {
                        nSamplesLeft = owner.extended ? NUM_REQUIRED_SAMPLES_EXTENDED : NUM_REQUIRED_SAMPLES;
                    }
                }

                double samplesLeft = nSamplesLeft;
                double twinSamplesLeft = nTwinSamplesLeft * 5; // will be collected in approx 5*nTwinSamplesLeft seconds

                double timeLeft = Math.Max(samplesLeft, twinSamplesLeft);
                if (isInitialized)
                {
                    timeLeft += owner.trainer.TimeTillStable;
                }
                else
                {
                    timeLeft += owner.trainer.OutputChangeDuration;
                }

                return timeLeft;
            }
        }

        class Done : Sequencer.Action
        {
            UtoPCalibrator owner;

            internal Done(UtoPCalibrator owner)
            {
                this.owner = owner;
            }

            public void execute()
            {
                // The twin trainer is solved only when both sides were calibrated; otherwise
                // calibrationDone receives null as the twin result.
                UtoPTrainerBase.CalibrationResults results = owner.trainer.solve();
                if (owner.calibrateBothSides)
                {
                    TwinUtoPTrainer.CalibrationResults twinResults = owner.twinTrainer.solve();
                    owner.calibrationDone(results, twinResults);
                }
                else
                {
                    owner.calibrationDone(results, null);
                }
            }
        }

        internal static double TimeBeforeSample
        {
            get { return OUTPUT_CHANGE_WAIT_DURATION; }
        }

        /// <summary>
        /// Returns the non-extended sample count, 360 (60 when DEBUG is set).
        /// </summary>
        internal static double SampleDuration
        {
            get { return UtoPCalibrator.NUM_REQUIRED_SAMPLES; }
        }

        internal static double OutputPower
        {
            get { return UtoPCalibrator.DefaultCalibrationPower; }
        }

        internal UtoPCalibrator(
            MultiCalorimeterSupervisorServer server, int indexCalorimeter,
            bool calibrateBothSides,
            bool tweak, bool extended,
            UserId idUser, CalibrationLog calibrationLog)
        {
            this.server = server;
            this.indexCalorimeter = indexCalorimeter;
            this.calibrateBothSides = calibrateBothSides;
            this.tweak = tweak;
            this.extended = extended;
            this.idUser = idUser;
            this.calibrationLog = calibrationLog;

            if (calibrationLog != null)
            {
                calibrationLog.addComment("TAM4.MultiCal.UtoPCalibrator called");
            }

            // Missing keys keep the current static values. Any exception here is written to
            // calibrationLog when there is one, and construction carries on.
            try
            {
                IniFile inifile = new IniFile(GaltaVan.Util.FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
                if (inifile != null)
                {
                    if (calibrationLog != null)
                    {
                        calibrationLog.addComment("TAM4.MultiCal.UtoPCalibrator overriding defaults using calibration.ini file");
                    }
                    double? val_start_wait = inifile.ReadDoubleAndConvert("tam4_multicalorimeter_utop", "start_wait", IniFile.TimeUnits.Seconds);
                    if (val_start_wait.HasValue)
                    {
                        start_wait = val_start_wait.Value;
                    }
                    double? val_end_wait = inifile.ReadDoubleAndConvert("tam4_multicalorimeter_utop", "end_wait", IniFile.TimeUnits.Seconds);
                    if (val_end_wait.HasValue)
                    {
                        end_wait = val_end_wait.Value;
                    }
                }
            }
            catch (Exception exc)
            {
                if (calibrationLog != null)
                {
                    calibrationLog.addComment(exc.Message);
                }
            }

            this.listener = new Listener(this);

            trainer = new UtoPTrainer(false, calibrationLog);
            twinTrainer = new TwinUtoPTrainer(false, calibrationLog);
            // Both trainers get -1.7 as the expected uToP and the settling time that matches
            // extended mode.
            trainer.setExpectedUtoP(-1.7);
            twinTrainer.setExpectedUtoP(-1.7);
            trainer.OutputChangeDuration = extended ? OUTPUT_CHANGE_WAIT_DURATION_EXTENDED : OUTPUT_CHANGE_WAIT_DURATION;
            twinTrainer.OutputChangeDuration = extended ? OUTPUT_CHANGE_WAIT_DURATION_EXTENDED : OUTPUT_CHANGE_WAIT_DURATION;
        }

        /// <summary>
        /// Detaches everything Start attached; called from Stop and when the sequence completes.
        /// </summary>
        void StopSubscription()
        {
            server.device.SupervisorRPC.removeListener(listener);
            server.OnRawRemove(indexCalorimeter, OnRaw);
            server.OnSeparateRawRemove(indexCalorimeter, OnSeparateRaw);
        }

        /// <summary>
        /// Zeroes both outputs and restores the measurement selection saved in Start, so Start must
        /// have run first.
        /// </summary>
        void restoreState()
        {
            server.setOutputPower(indexCalorimeter, false, 0, false);
            server.setOutputPower(indexCalorimeter, true, 0, false);
            server.setMeasurementSelection(indexCalorimeter, oldMeasurementSelection);
        }

        public void Start()
        {
            lock (this)
            {
                // A second Start during a calibration is ignored, so the running sequence and the
                // saved selection are not replaced.
                if (isCalibrating)
                {
                    return;
                }

                timeCalibrationStarted = AbsTime.Now;

                // Saved for restoreState; both measurements are selected only when both sides are
                // calibrated.
                oldMeasurementSelection = server.getMeasurementSelection(indexCalorimeter);
                server.setMeasurementSelection(
                    indexCalorimeter,
                    calibrateBothSides ? MultiMeasurementSelection.BothMeasurements : MultiMeasurementSelection.MeasurementChannel);
                // Step order: start_wait, zero power, a wait of 10, baseline collect; measurement
                // power and collect; optionally reference power with a twin-only collect; zero
                // power and collect; then Done.
                sequencer = new Sequencer();
                sequencer.addWait(start_wait);
                sequencer.addAction(new PowerSetter(this, 0, 0));
                sequencer.addWait(10);
                sequencer.addAction(new Collect(this, true));
                sequencer.addCondition(new CollectDone(this));
                sequencer.addAction(new PowerSetter(this, calibrationPower, 0));
                sequencer.addAction(new Collect(this, true));
                sequencer.addCondition(new CollectDone(this));
                if (calibrateBothSides)
                {
                    sequencer.addAction(new PowerSetter(this, 0, calibrationPower));
                    sequencer.addAction(new Collect(this, false));
                    sequencer.addCondition(new CollectDone(this));
                }
                // Return to the point before any calibration heating took place.
                sequencer.addAction(new PowerSetter(this, 0, 0));
                sequencer.addAction(new Collect(this, true));
                sequencer.addCondition(new CollectDone(this));
                sequencer.addAction(new Done(this));
                // Subscribing happens before initialize, so the first raw callback can already
                // poll the sequencer.
                server.device.SupervisorRPC.addListener(listener);
                server.OnRawAdd(indexCalorimeter, OnRaw);
                server.OnSeparateRawAdd(indexCalorimeter, OnSeparateRaw);
                isCalibrating = true;

                GaltaVan.DataSets.DataSet device_data = server.device.multicalorimeterData;
                device_data.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingGain", true);

                sequencer.addWait(end_wait);
                //  Kick off the sequencer (if there were no waits, the sequencer may finish right away.
                sequencer.initialize();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                // Acts only during a calibration and writes no results; once unsubscribed, the
                // sequencer is no longer polled.
                if (isCalibrating)
                {
                    StopSubscription();
                    isCalibrating = false;
                    restoreState();

                    GaltaVan.DataSets.DataSet device_data = server.device.multicalorimeterData;
                    device_data.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingGain", false);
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
                if (!IsActive)
                {
                    // Zero when idle; otherwise the estimate comes from the sequencer.
                    return 0;
                }
                
                return sequencer.CalculateApproximateTimeLeft();
            }
        }

        void calibrationDone(
            UtoPTrainerBase.CalibrationResults results,
            TwinUtoPTrainer.CalibrationResults twinResults)
        {
            // Unsubscribing first means no more raw samples reach the trainers while the results
            // are stored.
            StopSubscription();

            lock (this)
            {
                GaltaVan.DataSets.DataSet device_data = server.device.multicalorimeterData;
                // A null result writes nothing, but power and selection are still restored and the
                // flag is cleared.
                if (results != null)
                {
                    VanillaCalorimeterAdData ad_data = this.server.getADData(indexCalorimeter);
                    double tempK = this.server.getTemperature(AbsTime.Undefined);

                    if (this.tweak)
                    {
                        MultiCalorimeterSupervisorServer.AdConstants old_param = this.server.getADConstants(indexCalorimeter, AbsTime.Now);
                        double old_u2t = old_param.uToP;
                        double old_offset = old_param.adOffset;
                        // Tweak mode keeps the existing constants and stores a correction instead.
                        // The factor is new uToP / old uToP, and the offset correction is (new
                        // voltage offset − old offset in volts) × new uToP. For example, old
                        // offset 0.502 with gain 10 gives 0.002 × 0.5 = 0.001; new offset 0.0015
                        // and uToP −1.7 then give −0.00085.
                        double newU2TFactor = results.UToP / old_u2t;

                        double hw_gain = this.server.GetADHardwareGain(indexCalorimeter);
                        double hw_halfScale = 5 / hw_gain;

                        double oldOffset = (old_offset - 0.5) * hw_halfScale;
                        double offsetCorrection = (results.UOffset - oldOffset) * results.UToP;

                        this.server.setHeatflowCorrection (
                            indexCalorimeter, offsetCorrection, newU2TFactor,
                            idUser, guidResults, MultiCalGainCalibrationMethod.VoltageSteps,
                            timeCalibrationStarted, tempK);
                    }
                    else
                    {
                        // Inverts the voltage mapping used in OnRaw, turning the fitted voltage
                        // offset back into A/D units. For example, offset 0.001, adSpan 10 and
                        // gain 100 give 0.001 / 10 × 100 + 0.5 = 0.51.
                        double newOffset = results.UOffset / ad_data.adSpan * ad_data.gain + 0.5;

                        this.server.setAdData(
                            indexCalorimeter, newOffset, results.UToP, idUser, guidResults,
                            MultiCalGainCalibrationMethod.VoltageSteps, timeCalibrationStarted, tempK);
                    }
                }

                restoreState();

                device_data.setBoolean(
                    "volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingGain",
                    false);
                isCalibrating = false;
            }
        }

        void OnRaw(double time, int indexCalorimeter, double rawAd, double rawHeatflow)
        {
            //  This function is called by the supervisor server with
            //  raw task data.
            if (indexCalorimeter != this.indexCalorimeter)
            {
                return;
            }

            // Differential samples train only in phases with collectDiff set; the applied power is
            // measurement output minus reference output.
            if (doTrain && collectDiff)
            {
                VanillaCalorimeterAdData adData = this.server.getADData(indexCalorimeter);
                // The raw A/D value is centred at 0.5 and scaled. For example, rawAd 0.51, adSpan
                // 10 and gain 100 give 0.01 × 10 / 100 = 0.001.
                double diff_voltage = (rawAd - 0.5) * adData.adSpan / adData.gain;
                bool trainingDone = trainer.input(time, (this.currentOutput - this.currentReferenceOutput), diff_voltage);
                // A sample counts only when the trainer reports it accepted, and the counter never
                // goes below zero.
                if (trainingDone && (this.nRemainingSamples > 0))
                {
                    nRemainingSamples--;
                }
            }

            if (sequencer != null)
            {
                // Every raw sample for this calorimeter polls the sequencer with its own time,
                // whether or not training is on.
                sequencer.poll(time);
            }
        }

        void OnSeparateRaw(double time, int indexCalorimeter, double rawAdMeas, double rawAdRef, double rawHeatflowMeas, double rawHeatflowRef)
        {
            //  This function is called by the supervisor server with raw task data.
            if (indexCalorimeter != this.indexCalorimeter)
            {
                return;
            }

            // Twin training runs in every phase, including the reference-power one; the twin
            // counter is non-zero only when both sides are calibrated.
            if (doTrain)
            {
                VanillaCalorimeterAdData adData = this.server.getADData(indexCalorimeter);
                double diff_voltage_meas = (rawAdMeas - 0.5) * adData.adSpan / adData.gain;
                double diff_voltage_ref = (rawAdRef - 0.5) * adData.adSpan / adData.gain;

                // The twin trainer receives both outputs and both channel voltages separately, not
                // their difference.
                bool trainingDone = twinTrainer.input(time, currentOutput, currentReferenceOutput, diff_voltage_meas, diff_voltage_ref);
                if (trainingDone && (nRemainingTwinSamples > 0))
                {
                    nRemainingTwinSamples--;
                }
            }

            if (sequencer != null)
            {
                sequencer.poll(time);
            }
        }

        /// <summary>
        /// Power applied to one side at a time during the heated phases; 0.003 by default.
        /// </summary>
        double calibrationPower = DefaultCalibrationPower;
        MultiCalorimeterSupervisorServer server;
        int indexCalorimeter;
        bool tweak;
        bool extended;
        bool calibrateBothSides;
        CalibrationLog calibrationLog;
        UtoPTrainer trainer;
        TwinUtoPTrainer twinTrainer;
        Listener listener;
        /// <summary>
        /// Set in Start and cleared in Stop and calibrationDone, all inside lock(this).
        /// </summary>
        bool isCalibrating;
        MultiMeasurementSelection oldMeasurementSelection;
        UserId idUser = UserId.Empty;
        Guid guidResults = Guid.Empty;
        /// <summary>
        /// Last output powers returned by the server through PowerSetter; the raw callbacks read
        /// them as the applied power.
        /// </summary>
        double currentOutput;
        double currentReferenceOutput;
        bool doTrain;
        bool collectDiff;
        /// <summary>
        /// Accepted samples still needed in the current phase: set by Collect, decremented by the
        /// raw callbacks and checked by CollectDone.
        /// </summary>
        int nRemainingSamples;
        int nRemainingTwinSamples;
        Sequencer sequencer = new Sequencer();
        AbsTime timeCalibrationStarted;

        /// <summary>
        /// Samples per collection phase, for normal and extended mode.
        /// </summary>
        static readonly int NUM_REQUIRED_SAMPLES = DEBUG ? 60 : 360;
        static readonly int NUM_REQUIRED_SAMPLES_EXTENDED = DEBUG ? 60 : 720;
    }
}
