/*
 * Measures the ratio of heater gains between the two sides of one calorimeter in a
 * multi-calorimeter device. Start builds a Sequencer with these steps: wait, run an integral
 * U-to-P executor on the non-reference side, wait, and run one on the reference side. After that,
 * CalibrationDone stores -integral1/integral0 as the B-over-A heater gain. The sequencer is
 * advanced only by raw signals for this calorimeter, delivered to OnRaw while the handler is
 * registered. All state changes happen under the server's SyncRoot, which each executor also
 * shares. The wait lengths and integral duration can be overridden from a calibration ini file
 * read in the constructor.
 */
using System;
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.Com;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    class HeaterBalanceCalibrator : ICalibrator
    {
        private object syncRoot = new object();
        private MultiCalorimeterSupervisorServer server;
        private int indexCalorimeter;
        private UserId idUser;
        private CalibrationLog calibrationLog;

        /// <summary>
        /// Both waits are 0 unless the ini file supplies a value.
        /// </summary>
        private double start_wait;
        private double end_wait;
        private double integralDuration = IntegralUtoPExecutor.IntegralDuration;

        private AbsTime timeCalibrationStarted;

        private Sequencer sequencer = new Sequencer();
        private bool isCalibrating = false;
        private ArrayList singleResultsVec = new ArrayList();
        private IntegralUtoPExecutor uToPExecutor = null;


        public HeaterBalanceCalibrator(MultiCalorimeterSupervisorServer server, int indexCalorimeter,
            UserId idUser, CalibrationLog calibrationLog)
        {
            this.server = server;
            this.indexCalorimeter = indexCalorimeter;
            this.idUser = idUser;
            this.calibrationLog = calibrationLog;
            if (calibrationLog != null)
            {
                calibrationLog.addComment("TAM4.MultiCal.HeaterBalanceCalibrator called");
            }
            try
            {
                // Each key that is present replaces its default, and absent keys leave the default
                // in place. Any exception while reading is logged as a comment and the defaults
                // are kept.
                IniFile calibrationIni = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly);
                if (calibrationIni != null)
                {
                    if (calibrationLog != null)
                    {
                        calibrationLog.addComment("TAM4.MultiCal.HeaterBalanceCalibrator overriding defaults using calibration.ini file");
                    }
                    double? value;
                    value = calibrationIni.ReadDoubleAndConvert("tam4_multicalorimeter_heater_balance", "start_wait",
                        IniFile.TimeUnits.Seconds);
                    if (value.HasValue)
                    {
                        start_wait = value.Value;
                    }
                    value = calibrationIni.ReadDoubleAndConvert("tam4_multicalorimeter_heater_balance", "end_wait",
                        IniFile.TimeUnits.Seconds);
                    if (value.HasValue)
                    {
                        end_wait = value.Value;
                    }
                    value = calibrationIni.ReadDoubleAndConvert("tam4_multicalorimeter_heater_balance", "integral_duration",
                         IniFile.TimeUnits.Seconds);
                    if (value.HasValue)
                    {
                        integralDuration = value.Value;
                    }
                }
            }
            catch (Exception exception)
            {
                if (calibrationLog != null)
                {
                    calibrationLog.addComment(exception.Message);
                }
            }
        }
        private void LogError(string description)
        {
            if(calibrationLog!= null)
            {
                calibrationLog.addErrorReport(description);
            }
        }
        internal TrackedMonitor SyncRoot
        {
            get { return server.SyncRoot; }
        }
        /// <summary>
        /// Reverses what Start did: it removes the raw handler and clears the state flag.
        /// </summary>
        private void RestoreState()
        {
            server.OnRawRemove(indexCalorimeter, new RawSignalHandler(OnRaw));
            DataSet volatileData = server.device.MultiCalData;
            volatileData.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingHeaterGain", false);
        }

        /// <summary>
        /// Throws if a calibration is already running. Otherwise it clears earlier results and
        /// builds a fresh sequence.
        /// </summary>
        public void Start()
        {
            using (TrackedMonitorLock tpl = SyncRoot.Lock())
            {
                if (isCalibrating)
                {
                    throw new InvalidOperationException("IntegralUtoPExecutor is already started");
                }
                isCalibrating = true;
                timeCalibrationStarted = GaltaVan.Util.AbsTime.Now;
                singleResultsVec.Clear();

                //build sequencer
                this.sequencer = new Sequencer();
                // The order sets which side runs first. CalibrationDone depends on it, reading
                // result 0 as the non-reference run and result 1 as the reference run.
                sequencer.addWait(start_wait);
                sequencer.addAction(new ExecutorStarter(this, false));
                sequencer.addCondition(new ExecutorDoneCond(this));
                sequencer.addWait(integralDuration);
                sequencer.addAction(new ExecutorStarter(this, true));
                sequencer.addCondition(new ExecutorDoneCond(this));
                sequencer.addAction(new Done(this));
                sequencer.addWait(end_wait);
                sequencer.initialize();

                DataSet volatileData = server.device.MultiCalData;
                volatileData.setBoolean("volatileData.publicData.stateData.calorimeters[" + indexCalorimeter + "].isCalibratingHeaterGain", true);
                // The handler is registered last, so polling begins only after the sequence is
                // initialized.
                server.OnRawAdd(indexCalorimeter, new RawSignalHandler(OnRaw));
            }
        }
        /// <summary>
        /// Calling Stop when idle does nothing. Otherwise it stops any executor that is running and
        /// restores state, and no result is stored.
        /// </summary>
        public void Stop()
        {
            using (TrackedMonitorLock tpl = SyncRoot.Lock())
            {
                if (!isCalibrating)
                {
                    return;
                }
                isCalibrating = false;
                if (uToPExecutor != null)
                {
                    uToPExecutor.Stop();
                }
                RestoreState();
            }
        }
        public double ApproxRemainingDuration
        {
            get { return sequencer.CalculateApproximateTimeLeft(); }
        }
        public bool IsActive
        {
            get { return isCalibrating; }
        }

        /// <summary>
        /// Called from the Done action while the sequencer is being polled inside OnRaw.
        /// ExecutorDoneCond has added one result for each executor run by then.
        /// </summary>
        private void CalibrationDone()
        {
            double bOverA;
            using (TrackedMonitorLock tpl = SyncRoot.Lock())
            {
                isCalibrating = false;
                RestoreState();
                UtoPTrainerBase.CalibrationResults results0 =
                    (UtoPTrainerBase.CalibrationResults)singleResultsVec[0];
                UtoPTrainerBase.CalibrationResults results1 =
                    (UtoPTrainerBase.CalibrationResults)singleResultsVec[1];
                // An executor can leave null results; if either run has none, only an error is
                // logged.
                if (results0 != null && results1 != null)
                {
                    double integral0 = results0.UToP;
                    double integral1 = results1.UToP;
                    // For example, integrals of 2.0 and -1.9 give a ratio of 0.95.
                    bOverA = -integral1 / integral0;
                    double temperature = server.getTemperature(AbsTime.Undefined);
                    server.SetBOverAHeaterGain(indexCalorimeter, bOverA, idUser,
                        System.Guid.Empty, this.timeCalibrationStarted, temperature);
                }
                else
                {
                    LogError("Failed to calculate individual gains");
                }
            }
        }

        /// <summary>
        /// Raw signals for other calorimeters are ignored, and the sample time drives the
        /// sequencer's waits.
        /// </summary>
        private void OnRaw(double time, int indexCalorimeter, double rawAd, double rawHeatflow)
        {
            if (indexCalorimeter != this.indexCalorimeter)
            {
                return;
            }
            using (TrackedMonitorLock tpl = SyncRoot.Lock())
            {
                sequencer.poll(time);
            }
        }

        private class ExecutorStarter : Sequencer.Action
        {
            private HeaterBalanceCalibrator owner;
            /// <summary>
            /// false runs the non-reference side and true runs the reference side.
            /// </summary>
            private bool referenceSide;
            internal ExecutorStarter(HeaterBalanceCalibrator owner, bool referenceSide)
            {
                this.owner = owner;
                this.referenceSide = referenceSide;
            }
            public void execute()
            {
                bool gainScaleClose = true;
                owner.uToPExecutor = new IntegralUtoPExecutor(owner.server, owner.indexCalorimeter, referenceSide,
                    false, false, gainScaleClose, owner.calibrationLog);
                // The executor uses the calibrator's lock, so its callbacks and the sequencer do
                // not run concurrently.
                owner.uToPExecutor.SyncRoot = owner.SyncRoot;
                owner.uToPExecutor.Start();
            }
        }
        private class ExecutorDoneCond : Sequencer.Condition
        {
            private HeaterBalanceCalibrator owner;
            internal ExecutorDoneCond(HeaterBalanceCalibrator owner)
            {
                this.owner = owner;
            }
            public void initialize()
            {
            }
            /// <summary>
            /// When the executor stops being active, its results are recorded in order and the
            /// reference is cleared so the next starter creates a new one.
            /// </summary>
            public bool isSatisfied()
            {
                if (!owner.uToPExecutor.IsActive)
                {
                    UtoPTrainerBase.CalibrationResults results = owner.uToPExecutor.Results;
                    owner.singleResultsVec.Add(results);
                    owner.uToPExecutor = null;
                    return true;
                }
                return false;
            }
            public double ApproximateRemainingDuration(bool isInitialized)
            {
                // Before the condition is initialized no executor exists yet, so the executor's
                // fixed total estimate is used instead.
                if (isInitialized)
                {
                    return owner.uToPExecutor.ApproxRemainingDuration;
                }
                else
                {
                    return IntegralUtoPExecutor.ApproxTotalDuration;
                }
            }
        }
        private class Done : Sequencer.Action
        {
            private HeaterBalanceCalibrator owner;
            internal Done(HeaterBalanceCalibrator owner)
            {
                this.owner = owner;
            }
            public void execute()
            {
                owner.CalibrationDone();
            }
        }

    }
}
