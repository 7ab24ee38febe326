/*
 * Runs a temperature-dynamics calibration over a chosen set of multicalorimeter channels and fits
 * a model to the recorded data. Start switches off normal measurement and builds a Sequencer
 * timeline of heater pulses on each side, spread over three temperature phases that a
 * TemperatureNudger carries out through NudgeSequence. Each raw voltage callback
 * (Server_RawSeparateU) stores a sample of time, bath temperature, voltages and the latest heater
 * powers, and also polls the sequencer, so the incoming data stream is the clock for the whole
 * procedure. After the last wait, StartSolve fits each channel on a low-priority thread, and Done
 * writes the coefficients into each channel's temperatureDynamics dataset and restores the
 * previous settings. The static TrainToFile repeats the fit offline from a raw file written by
 * saveRawData.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using Microsoft.Win32;

using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
    public class TemperatureDynamicsCalibrator {
        /// <summary>
        /// With DEBUG false the static defaults below give the full timings: 60 s start wait, 600 s
        /// heater steps, 3600 s shifted and end waits, and two loops per phase.
        /// </summary>
        private const bool DEBUG = false;
        /// <summary>
        /// The timing fields are static and not readonly, so the constructor's calibration.ini
        /// overrides change them for every instance and for the estimates NudgeSequence gives the
        /// nudger. All values are seconds.
        /// </summary>
        private static double START_WAIT = 60;
        private static double DURATION_SHIFTED_TEMPERATURE = DEBUG ? 60 : 3600;
        private static double END_WAIT = DEBUG ? 60 : 3600;
        /// <summary>
        /// Number of pulse cycles per side in each of the two temperature phases that follow a
        /// toggle.
        /// </summary>
        private static readonly int NUM_CALIBRATIONLOOPS = DEBUG ? 1 : 2;
        /// <summary>
        /// Pulse cycles per side run at the starting temperature, before the first toggle.
        /// </summary>
        private const int NUM_INITIAL_CALIBRATIONLOOPS = 1;
        private static double HEATER_DURATION = DEBUG ? 10 : 600;
        /// <summary>
        /// Full pulse power passed to setOutputPower when relativeOutput is 1; GetPulsePower picks
        /// the 20 ml value for Ampoule20 channels.
        /// </summary>
        private const double PulsePower_Standard = 18.0E-3;
        private const double PulsePower_20ml = 8.0E-3;
        /// <summary>
        /// Starting values handed to TemperatureDynamicsTrainer.Solve: a heatsink time constant of
        /// 20 * 60 = 1200, plus ampoule time constant and heat capacity guesses per calorimeter
        /// type.
        /// </summary>
        private const double HEATSINK_TIMECONSTANT_GUESS = 20 * 60;
        private const double AMPOULE_TIMECONSTANT_GUESS = 100;
        private const double AMPOULE_TIMECONSTANT_GUESS_20ML = 150;
        private const double AMPOULE_HEATCAPACITY_GUESS = 6;
        private const double AMPOULE_HEATCAPACITY_GUESS_20ML = 40;
        /// <summary>
        /// A fit whose StdDev is above this gets a warning, but its coefficients are still stored.
        /// </summary>
        private const double StdDevBadFit = 0.3E-3;

        /// <summary>
        /// Guards the data and heater callbacks and StartSolve. Start, Stop and calibrationDone
        /// lock this instead; calibrationDone runs from a sequencer poll and so holds both locks.
        /// </summary>
        private readonly Object syncRoot = new Object();
		
        private MultiCalorimeterSupervisorServer server;
        /// <summary>
        /// Slot i of every per-calibration array belongs to server calorimeter
        /// indexCalorimeters[i]; the reverse table maps a server index back to its slot, or -1.
        /// </summary>
        private int[] indexCalorimeters;
        private int[] reverseIndexCalorimeterLookup;
        /// <summary>
        /// One listener per RPC unit, created in the constructor but attached only while
        /// calibrating.
        /// </summary>
        private UnitListener[] unitListeners;
        /// <summary>
        /// Relative temperature the nudger applies during phase 1; phases 0 and 2 use 0.
        /// </summary>
        private double calibrationTemperatureStep = (DEBUG ? 0.001 : 0.5);
        private Sequencer sequencer = new Sequencer();
        /// <summary>
        /// Slot index (not server index) whose buffer the solver writes to a raw file, or -1 for
        /// none.
        /// </summary>
        private int indexSaveRaw = -1;
        private bool isCalibrating = false;
        private NudgeSequence nudgeSequence;
        private TemperatureNudger nudger;
        private CalibrationLog calibrationLog;
        private AbsTime timeCalibrationStarted;

        /// <summary>
        /// Handshake between sequencer steps and the nudger: TemperatureToggler sets the pending
        /// flag, actionStarted clears it and records the phase index.
        /// </summary>
        private bool isNudgeSequenceStarted = false;
        private int indexCurrentAction = -1;
        private bool pendingShouldStartNextAction = false;
        /// <summary>
        /// True from NudgeSequence.start until StartSolve; inputRaw drops samples while false.
        /// </summary>
        private bool collecting = false;
        private SolverRunner currentSolverRunner;
        /// <summary>
        /// Written by the solver thread. solveDone turns true even when the fit throws, and
        /// solveResults then stays null.
        /// </summary>
        private TemperatureDynamicsTrainer.TemperatureDynamicsSolution[] solveResults;
        private bool solveDone = false;
        /// <summary>
        /// The first collected sample of any channel sets timeOrigin, so all channels share one
        /// time axis starting at 0.
        /// </summary>
        private double timeOrigin;
        private bool hasTimeOrigin = false;
        /// <summary>
        /// Time of the last sequencer poll, used to limit polls to about one per 0.5 time units.
        /// </summary>
        private double timeLastPoll = 0;
        /// <summary>
        /// Measurement selections saved by Start, one per slot, so restoreState can put them back.
        /// </summary>
        private MultiMeasurementSelection[] oldMeasurementSelections;

        private CalorimeterDataAndState[] calorimeterDataAndStates;

        /// <summary>
        /// Reads optional timing overrides, builds the reverse slot lookup and creates the unit
        /// listeners; the calibration itself starts only in Start.
        /// </summary>
        internal TemperatureDynamicsCalibrator(MultiCalorimeterSupervisorServer server, int[] indexCalorimeters) {
            this.server = server;
            this.indexCalorimeters = indexCalorimeters;

            if (calibrationLog != null) {
                calibrationLog.addComment("TAM4.MultiCal.TemperatureDynamicsCalibrator called");
            }
            try {
                // Each key in the tam4_multicalorimeter_temperature_dynamics section is converted
                // to seconds. A missing key leaves the default, and any exception while reading
                // ends the override step without stopping construction.
                IniFile iniFile = new IniFile(FF.GetCalibrationIniPath(),
                    IniFile.Permissions.Read);
                if (iniFile != null) {
                    if (calibrationLog != null) {
                        calibrationLog.addComment("TAM4.MultiCal.TemperatureDynamicsCalibrator overriding defaults using calibration.ini file");
                    }

                    double? start_wait = iniFile.ReadDoubleAndConvert("tam4_multicalorimeter_temperature_dynamics", "start_wait",
                        IniFile.TimeUnits.second);
                    if (start_wait.HasValue) {
                        START_WAIT = (double)start_wait;
                    }

                    double? end_wait = iniFile.ReadDoubleAndConvert("tam4_multicalorimeter_temperature_dynamics", "end_wait",
                        IniFile.TimeUnits.second);
                    if (end_wait.HasValue) {
                        END_WAIT = (double)end_wait;
                    }

                    double? heater_duration = iniFile.ReadDoubleAndConvert("tam4_multicalorimeter_temperature_dynamics", "heater_duration",
                        IniFile.TimeUnits.second);
                    if (heater_duration.HasValue) {
                        HEATER_DURATION = (double)heater_duration;
                    }

                    double? duration_shifted_temperature = iniFile.ReadDoubleAndConvert("tam4_multicalorimeter_temperature_dynamics", "duration_shifted_temperature",
                        IniFile.TimeUnits.second);
                    if (duration_shifted_temperature.HasValue) {
                        DURATION_SHIFTED_TEMPERATURE = (double)duration_shifted_temperature;
                    }
                }
            }
            catch (Exception exc) {
                if (calibrationLog != null) {
                    calibrationLog.addComment(exc.Message);
                }
            }
            // One NudgeSequence is kept for the object's life; Start hands it to the nudger and
            // restoreState removes it.
            nudgeSequence = new NudgeSequence(this);

            // The lookup table is sized to the largest server index. Example: indexCalorimeters
            // {2, 5} gives length 6 holding [-1, -1, 0, -1, -1, 1]. An empty list leaves a
            // zero-length table, so every lookup returns -1.
            int ix = -1;
            for (int i = 0; i < indexCalorimeters.Length; i++) {
                ix = Math.Max(ix, indexCalorimeters[i]);
            }
            reverseIndexCalorimeterLookup = new int[ix + 1];
            for (int i = 0; i < reverseIndexCalorimeterLookup.Length; i++) {
                reverseIndexCalorimeterLookup[i] = -1;
            }
            for (int i = 0; i < indexCalorimeters.Length; i++) {
                reverseIndexCalorimeterLookup[indexCalorimeters[i]] = i;
            }

            // NumRPCs listeners are made so that unitListeners[i] can be attached to
            // GetMultiCalorimeterRPC(i) by the same index.
            unitListeners = new UnitListener[server.NumRPCs];
            for (int i = 0; i < server.NumRPCs; i++) {
                unitListeners[i] = new UnitListener(this, i);
            }
        }

        /// <summary>
        /// Calibrates every calorimeter the server reports as enabled.
        /// </summary>
        internal TemperatureDynamicsCalibrator(MultiCalorimeterSupervisorServer server) :
            this(server, server.getEnabledCalorimeters()) {
        }

        /// <summary>
        /// Nullable view of indexSaveRaw. The setter checks the slot range
        /// 0..indexCalorimeters.Length-1 and throws ArgumentException outside it; null stores -1.
        /// </summary>
        internal int? IndexSaveRaw {
            get {
                if (indexSaveRaw < 0) {
                    return null;
                }
                else {
                    return indexSaveRaw;
                }
            }
            set {
                if (!value.HasValue) {
                    indexSaveRaw = -1;
                }
                else {
                    if (value.Value < 0 || value.Value >= indexCalorimeters.Length) {
                        throw new ArgumentException("IndexSaveRaw");
                    }
                    indexSaveRaw = value.Value;
                }
            }
        }

        /// <summary>
        /// Read from the registry on every access, and the solver asks once per channel. It is true
        /// only when the key opens and SaveTempDynRaw holds a nonzero int; a missing key, a missing
        /// value or a value of another type gives false.
        /// </summary>
        private bool ShouldSaveAllRaw {
            get {
                using(RegistryKey registryKeyCompany = LabAssistantSettings.OpenRegKeyLocalMachineLabAssistant()) {
                    if (registryKeyCompany == null) {
                        return false;
                    }
                    object oo = registryKeyCompany.GetValue("SaveTempDynRaw");
                    if (oo == null || !(oo is int)) {
                        return false;
                    }
                    int ii = (int)oo;
                    return ii != 0;
                }
            }
        }

        /// <summary>
        /// Undoes Start's changes: detaches the nudge sequence, resends the measurement selection,
        /// zeroes both heater sides, detaches listeners and the raw handler, then restores the
        /// saved selections. An RPCException ends the remaining steps and is ignored.
        /// </summary>
        private void restoreState() {
            DataSet s = server.device.multicalorimeterData;
            try {
                if (nudger != null) {
                    nudger.removeNudgeSequence(nudgeSequence);
                }

                // --------------
                // Reset to measurement settings used prior to calibration
                // --------------
                server.sendMeasurementSelection();

                for (int i = 0; i < indexCalorimeters.Length; i++) {
                    int ix = indexCalorimeters[i];
                    // Both heater outputs, false and true, are set to 0 for every calibrated
                    // channel.
                    server.setOutputPower(ix, false, 0, false);
                    server.setOutputPower(ix, true, 0, false);
                }
                for (int i = 0; i < unitListeners.Length; i++) {
                    if (server.device.GetMultiCalorimeterRPC(i) != null) {
                        server.device.GetMultiCalorimeterRPC(i).removeListener(unitListeners[i]);
                    }
                }
                for (int i = 0; i < indexCalorimeters.Length; i++) {
                    server.OnRawSeparateURemove(indexCalorimeters[i], Server_RawSeparateU);
                }
                // The saved selections are cleared after use, so a second restore leaves the
                // selections as they are.
                if (oldMeasurementSelections != null) {
                    for (int i = 0; i < indexCalorimeters.Length; i++) {
                        server.setMeasurementSelection(indexCalorimeters[i], oldMeasurementSelections[i]);
                    }
                    oldMeasurementSelections = null;
                }
            }
            catch (RPCException) {
                // OK - nothing we can do
            }
        }

        /// <summary>
        /// Fresh buffers are made on every Start, so samples from an earlier run are dropped.
        /// </summary>
        private void createBuffers() {
            calorimeterDataAndStates = new CalorimeterDataAndState[indexCalorimeters.Length];
            for (int i = 0; i < calorimeterDataAndStates.Length; i++) {
                calorimeterDataAndStates[i] = new CalorimeterDataAndState();
            }
        }

        /// <summary>
        /// Ignores the request if a calibration is already running. Otherwise it saves and replaces
        /// measurement settings, loads heater constants, builds the step timeline, subscribes to
        /// unit and raw-data callbacks and gives the nudge sequence to the nudger. RPC and dataset
        /// errors are only logged.
        /// </summary>
        public void Start(TemperatureNudger nudger, CalibrationLog calibrationLog) {
            lock (this) {
                if (isCalibrating) {
                    if (calibrationLog != null) {
                        calibrationLog.addErrorReport("Request for temperature dynamics calibration was ignored, since calibration was already in progress");
                    }
                    return;
                }

                this.nudger = nudger;
                this.calibrationLog = calibrationLog;
                try {
                    timeCalibrationStarted = AbsTime.Now;

                    DataSet dataset = server.device.multicalorimeterData;

                    // --------------
                    // Set special measurement settings for calibration
                    // --------------
                    oldMeasurementSelections = new MultiMeasurementSelection[indexCalorimeters.Length];
                    // For each channel with an AD reference and an RPC, the AD input is selected
                    // with IndexAD + 1 and the current selection is saved before it is set to
                    // NoMeasurements.
                    for (int i = 0; i < indexCalorimeters.Length; i++) {
                        int ix = indexCalorimeters[i];
                        MultiCalorimeterServerDevice.ADReference adReference =
                            server.device.GetADReference(ix);
                        if (adReference != null) {
                            TAM4MultiCalorimeterRPC mcRPC = server.device.GetMultiCalorimeterRPC(adReference.IndexRPC);
                            if (mcRPC != null) {
                                mcRPC.selectAdInput(adReference.IndexAD + 1, 0);
                                oldMeasurementSelections[i] = server.getMeasurementSelection(ix);
                                server.setMeasurementSelection(ix,
                                    MultiMeasurementSelection.NoMeasurements);
                            }
                        }
                    }
                    createBuffers();
                    // Heater span and resistance go into heaterDatas[0] for the false side and [1]
                    // for the true side. If a channel has no AD dataset both stay null, so
                    // UnitListener ignores its DA updates and its recorded powers stay 0.
                    for (int i = 0; i < indexCalorimeters.Length; i++) {
                        int ix = indexCalorimeters[i];
                        CalorimeterDataAndState calorimeterDataAndState = calorimeterDataAndStates[i];
                        DataSet dsAD = server.getADDataset(ix);
                        if (dsAD != null) {
                            calorimeterDataAndState.uToP = dsAD.getRawFloat("uToP");
                            DataSet dsDAA = server.GetDADataset(ix, false);
                            calorimeterDataAndState.heaterDatas[0] = new HeaterData(dsDAA.getRawFloat("daSpan"), dsDAA.getRawFloat("resistance"));
                            DataSet dsDAB = server.GetDADataset(ix, true);
                            calorimeterDataAndState.heaterDatas[1] = new HeaterData(dsDAB.getRawFloat("daSpan"), dsDAB.getRawFloat("resistance"));
                        }
                    }
                    solveResults = null;
                    solveDone = false;

                    if (calibrationLog != null) {
                        calibrationLog.addComment("TAM4.MultiCal.TemperatureDynamicsCalibrator.Start called");
                    }

                    // Default timeline: 60 s wait, then on 600 s / off 600 s on each side (2400
                    // s). Each toggled phase then runs two loops of 600 s off and 600 s on per
                    // side (4800 s), followed by 3600 s for phase 1 and END_WAIT for phase 2, then
                    // the solve.
                    sequencer = new Sequencer();
                    isNudgeSequenceStarted = false;
                    pendingShouldStartNextAction = false;
                    indexCurrentAction = -1;
                    int numCalibrationLoops = NUM_CALIBRATIONLOOPS;
                    // Blocks the sequence until the nudger has called NudgeSequence.start, which
                    // also turns on collecting.
                    sequencer.addCondition(new NudgeStartCondition(this)); // Wait for nudger to start
                    sequencer.addAction(new HeaterOutputSetter(this, 0, 0)); // Zero power
                    sequencer.addWait(START_WAIT); // Initial wait to let d(pc/TB)/dt stabilize

                    for (int i = 0; i < NUM_INITIAL_CALIBRATIONLOOPS; i++) {
                        for (int j = 0; j < 2; j++) {
                            sequencer.addAction(new HeaterOutputSetter(this, j, 1)); // T rises
                            sequencer.addWait(HEATER_DURATION);
                            sequencer.addAction(new HeaterOutputSetter(this, j, 0)); // Zero power
                            sequencer.addWait(HEATER_DURATION);
                        }
                    }
                    // The toggler only raises pendingShouldStartNextAction. The next condition
                    // holds the sequence until the nudger has taken that as the signal to enter
                    // the next phase and actionStarted has cleared the flag.
                    sequencer.addAction(new TemperatureToggler(this)); // Temperature height 1
                    sequencer.addCondition(new TemperatureSetCondition(this));
                    for (int i = 0; i < numCalibrationLoops; i++) {
                        for (int j = 0; j < 2; j++) {
                            // In the shifted phases the wait comes before each pulse, unlike the
                            // initial loop, so each side starts with 600 s at zero power.
                            sequencer.addWait(HEATER_DURATION);
                            sequencer.addAction(new HeaterOutputSetter(this, j, 1)); // T rises
                            sequencer.addWait(HEATER_DURATION);
                            sequencer.addAction(new HeaterOutputSetter(this, j, 0)); // Zero power
                        }
                    }
                    sequencer.addWait(DURATION_SHIFTED_TEMPERATURE);
                    
                    sequencer.addAction(new TemperatureToggler(this)); // Temperature height 2
                    sequencer.addCondition(new TemperatureSetCondition(this));
                    for (int i = 0; i < numCalibrationLoops; i++) {
                        for (int j = 0; j < 2; j++) {
                            sequencer.addWait(HEATER_DURATION);
                            sequencer.addAction(new HeaterOutputSetter(this, j, 1)); // T rises
                            sequencer.addWait(HEATER_DURATION);
                            sequencer.addAction(new HeaterOutputSetter(this, j, 0)); // Zero power
                        }
                    }
                    sequencer.addWait(END_WAIT);
                    // StartSolve stops collection and launches the fit thread. SolveDoneCondition
                    // then waits for it, and Done stores the results and restores settings.
                    sequencer.addAction(new StartSolve(this));
                    sequencer.addCondition(new SolveDoneCondition(this));
                    sequencer.addAction(new Done(this));

                    // These subscriptions drive everything after Start returns: unit callbacks
                    // update heater powers, and raw-data callbacks add samples and poll the
                    // sequencer.
                    for (int i = 0; i < unitListeners.Length; i++) {
                        if (server.device.GetMultiCalorimeterRPC(i) != null) {
                            server.device.GetMultiCalorimeterRPC(i).addListener(unitListeners[i]);
                        }
                    }
                    for (int i = 0; i < indexCalorimeters.Length; i++) {
                        server.OnRawSeparateUAdd(indexCalorimeters[i], new RawSeparateUHandler(Server_RawSeparateU));
                    }

                    // isCalibrating is set only after the timeline is built, since both callbacks
                    // return at once while it is false.
                    isCalibrating = true;
                    dataset.setBoolean("volatileData.publicData.stateData.isCalibratingTemperatureDynamics", true);
                    server.getCurrentRelativeTime();
                    // The sequencer is initialized before the nudger receives the sequence, so the
                    // first NudgeStartCondition is in place before start() can arrive.
                    sequencer.initialize();
                    nudger.addPendingNudgeSequence(nudgeSequence);
                }
                catch (RPCException e) {
                    logException(e);
                }
                catch (DataSetException e) {
                    logException(e);
                }
            }
        }

        /// <summary>
        /// Logs an abort even when nothing is running. restoreState unsubscribes
        /// Server_RawSeparateU, so after Stop the sequencer is no longer polled and its later
        /// steps, including Done, do not run.
        /// </summary>
        public void Stop() {
            lock (this) {
                logEvent("Calibration aborted");
                collecting = false;
                if (isCalibrating) {
                    isCalibrating = false;
                    restoreState();
                    DataSet dataset = server.device.multicalorimeterData;
                    dataset.setBoolean("volatileData.publicData.stateData.isCalibratingTemperatureDynamics", false);
                }
            }
        }

        /// <summary>
        /// Writes one slot's buffers as an int32 count n followed by n records of six doubles:
        /// time, bath, uA, uB, pA, pB, the order TrainToFile reads back. The name uses the device
        /// id, server calorimeter index and rounded bath temperature, so a bath of 25.4 gives
        /// suffix _25.
        /// </summary>
        private void saveRawData(CalorimeterDataAndState calData, int indexCalorimeter) {
            try {
                double bathTemperature = server.getTemperature(AbsTime.Undefined);
                // Runs whose bath temperatures round to the same integer produce the same file
                // name.
                int bathTemperatureInt = (int)Math.Round(bathTemperature);

                string path = @"c:\TempDynRaw_" + server.device.IdDevice + "_" + 
                    indexCalorimeter + "_" + bathTemperatureInt + ".raw";
                Stream stream1 = DataSetFile.createOutputStream(path);
                BinaryWriter binaryWriter1 = new BinaryWriter(stream1);
                int n = calData.nDatas;
                double[] data = new double[6 * n];
                int ix = 0;
                for (int i = 0; i < n; i++) {
                    data[ix++] = calData.timeData[i];
                    data[ix++] = calData.bathData[i];
                    data[ix++] = calData.uAData[i];
                    data[ix++] = calData.uBData[i];
                    data[ix++] = calData.pAData[i];
                    data[ix++] = calData.pBData[i];
                }
                binaryWriter1.Write(n);
                for (int i = 0; i < data.Length; i++) {
                    binaryWriter1.Write(data[i]);
                }
                binaryWriter1.Close();
                stream1.Close();
            }
            catch (IOException e) {
                logException(e);
            }
        }

        /// <summary>
        /// results[i] belongs to slot i. A null array means the solver thread threw; a null entry
        /// means that channel's fit failed. A DataSetException is logged per channel, so one
        /// failing channel does not stop the others.
        /// </summary>
        private void storeResults(TemperatureDynamicsTrainer.TemperatureDynamicsSolution[] results) {
            if (results == null) {
				logError("TemperatureDynamicsSolver thread failed");
				return;
			}
			for (int i = 0; i < results.Length; i++) {
                try {
                    int ix = indexCalorimeters[i];
                    TemperatureDynamicsTrainer.TemperatureDynamicsSolution result = results[i];
                    if (result == null) {
                        logError(String.Format("TemperatureDynamicsSolver fit failed. Ch{0}", ix + 1));
                        continue;
                    }
                    logEvent(String.Format("TemperatureDynamicsSolver fit Ch{0}: StdDev:{1}V", ix + 1, result.StdDev));
                    // The logged StdDev is in volts, so the threshold compares against 0.3 mV.
                    if (result.StdDev > StdDevBadFit) {
                        LogWarning(String.Format("TemperatureDynamicsSolver fit bad. Ch{0} StdDev:{1}V", ix + 1, result.StdDev));
                    }
                    TemperatureDynamics temperatureDynamics = result.Dynamics;
                    
                    DataSet adPublic = server.device.GetPublicADHardwareData(ix);
                    DataSet temperatureDynamicsDataset = adPublic.getDataSet("temperatureDynamics");
                    // All coefficients and metadata are written under one write lock, each value
                    // passed through StripInsignificantDigits with resolution 5.
                    using (AcquiredLock a = temperatureDynamicsDataset.Lock(LockType.WRITE)) {
                        int dynamicsResolution = 5;
                        temperatureDynamicsDataset.setFloat("uAToDT", DoubleUtilities.StripInsignificantDigits(temperatureDynamics.uAToDT, dynamicsResolution));
                        temperatureDynamicsDataset.setFloat("uBToDT", DoubleUtilities.StripInsignificantDigits(temperatureDynamics.uBToDT, dynamicsResolution));
                        temperatureDynamicsDataset.setFloat("uAToDTDt", DoubleUtilities.StripInsignificantDigits(temperatureDynamics.uAToDTDt, dynamicsResolution));
                        temperatureDynamicsDataset.setFloat("uBToDTDt", DoubleUtilities.StripInsignificantDigits(temperatureDynamics.uBToDTDt, dynamicsResolution));
                        temperatureDynamicsDataset.setFloat("DTBathToDTDt", DoubleUtilities.StripInsignificantDigits(temperatureDynamics.DTBathToDTDt, dynamicsResolution));
                        temperatureDynamicsDataset.setFloat("tauB", DoubleUtilities.StripInsignificantDigits(temperatureDynamics.tauB, dynamicsResolution));
                        // The time stored is when Start began, not when the fit finished; an
                        // invalid start time is stored as null.
                        if (timeCalibrationStarted.Valid) {
                            temperatureDynamicsDataset.setTime("timeLastCalibration", timeCalibrationStarted.ToDouble());
                        }
                        else {
                            temperatureDynamicsDataset.setTime("timeLastCalibration", null);
                        }

                        // The bath temperature is read at storage time; NaN is stored as null.
                        double bathTemperature = server.getTemperature(AbsTime.Undefined);
                        if (!Double.IsNaN(bathTemperature)) {
                            temperatureDynamicsDataset.setFloat("temperatureLastCalibration", bathTemperature);
                        } else {
                            temperatureDynamicsDataset.setFloat("temperatureLastCalibration", null);
                        }
                    }
                }
                catch (DataSetException e) {
                    logException(e);
                }
            }
        }

        /// <summary>
        /// Reached through the Done action, which runs inside a sequencer poll on the raw-data
        /// callback thread. Settings are restored before results are stored, and isCalibrating is
        /// cleared last.
        /// </summary>
        private void calibrationDone(TemperatureDynamicsTrainer.TemperatureDynamicsSolution[] results) {
            lock (this) {
                logEvent("Calibration done");
                DataSet dataset = server.device.multicalorimeterData;
                restoreState();

                storeResults(results);

                AbsTime timeNow = AbsTime.Now;

                dataset.setBoolean("volatileData.publicData.stateData.isCalibratingTemperatureDynamics", false);
                for (int i = 0; i < unitListeners.Length; i++) {
                    if (server.device.GetMultiCalorimeterRPC(i) != null) {
                        server.device.GetMultiCalorimeterRPC(i).removeListener(unitListeners[i]);
                    }
                }
                isCalibrating = false;
            }
        }

		/// <summary>
		/// Like the other log helpers below, this does nothing when Start was given no calibration
		/// log.
		/// </summary>
		private void logEvent(String description) {
            if (calibrationLog != null) {
    			calibrationLog.addComment(description);
            }
		}		
		
		private void LogWarning(String description) {
            if (calibrationLog != null) {
                calibrationLog.AddWarningReport(description);
            }
        }

        private void logError(String description) {
            if (calibrationLog != null) {
                calibrationLog.addErrorReport(description);
            }
        }
		
		private void logException(Exception e) {
            if (calibrationLog != null) {
                calibrationLog.addExceptionReport(e);
            }
		}

        /// <summary>
        /// Ampoule20 channels get 8.0E-3. Every other type, including an unknown type (null), gets
        /// the standard 18.0E-3.
        /// </summary>
        private double GetPulsePower(int indexCalorimeter) {
            MultiCalCalorimeterType? calType = server.GuessCalorimeterType(indexCalorimeter);
            if (calType != null && calType == MultiCalCalorimeterType.Ampoule20) {
                return PulsePower_20ml;
            }
            else {
                return PulsePower_Standard;
            }
        }

        /// <summary>
        /// Ampoule20 gives 150, every other or unknown type gives 100.
        /// </summary>
        private double GetAmpouleTimeConstantGuess(int indexCalorimeter) {
            MultiCalCalorimeterType? calType = server.GuessCalorimeterType(indexCalorimeter);
            if (calType != null && calType == MultiCalCalorimeterType.Ampoule20) {
                return AMPOULE_TIMECONSTANT_GUESS_20ML;
            }
            else {
                return AMPOULE_TIMECONSTANT_GUESS;
            }
        }

        /// <summary>
        /// Ampoule20 gives 40, every other or unknown type gives 6.
        /// </summary>
        private double GetAmpouleHeatCapacityGuess(int indexCalorimeter) {
            MultiCalCalorimeterType? calType = server.GuessCalorimeterType(indexCalorimeter);
            if (calType != null && calType == MultiCalCalorimeterType.Ampoule20) {
                return AMPOULE_HEATCAPACITY_GUESS_20ML;
            }
            else {
                return AMPOULE_HEATCAPACITY_GUESS;
            }
        }

        /// <summary>
        /// Uses ampoulePeltierType only when it is valid and defined in PeltierElementType;
        /// otherwise Standard. CalculateEstimatedUToDT has no pad type for Standard, so its
        /// estimate is Undefined.
        /// </summary>
        private PeltierElementType GetAmpoulePeltierElementType(int indexCalorimeter) {
            DataSet ds = server.device.GetPublicADHardwareData(indexCalorimeter);
            IntEx peltierTypeEx = ds.GetIntEx("ampoulePeltierType");
            if (peltierTypeEx.Valid && Enum.IsDefined(typeof(PeltierElementType), peltierTypeEx.Value)) {
                return (PeltierElementType)peltierTypeEx.Value;
            }
            else {
                return PeltierElementType.Standard;
            }
        }

        /// <summary>
        /// Range-checks before the lookup, so any server index outside the table gives -1, the same
        /// as an uncalibrated channel.
        /// </summary>
        private int getIndexCalibratedCalorimeter(int indexCalorimeter) {
            if (indexCalorimeter < 0 || indexCalorimeter >= reverseIndexCalorimeterLookup.Length) {
                return -1;
            }
            else {
                return reverseIndexCalorimeterLookup[indexCalorimeter];
            }
        }

		/// <summary>
		/// Samples are stored only while collecting. Times are relative to the first collected
		/// sample, which sets the origin even before the slot check. Every append adds to all six
		/// vectors and to nDatas, keeping them the same length.
		/// </summary>
		private void inputRaw(int indexCalorimeter, double _time, double uA, double uB,
            double pOutA, double pOutB, double bathTemperature) {
            if (!collecting) {
                return;
            }
            if (!hasTimeOrigin) {
                timeOrigin = _time;
                hasTimeOrigin = true;
            }
            int ix = getIndexCalibratedCalorimeter(indexCalorimeter);
            if (ix < 0) {
                return;
            }
            CalorimeterDataAndState calData = calorimeterDataAndStates[ix];
            calData.timeData.Add(_time - timeOrigin);
            calData.bathData.Add(bathTemperature);
            calData.uAData.Add(uA);
            calData.uBData.Add(uB);
            calData.pAData.Add(pOutA);
            calData.pBData.Add(pOutB);
            calData.nDatas++;
        }

        /// <summary>
        /// Raw-data handler and also the sequencer's clock. A sample is stored only for a
        /// calibrated channel whose bath temperature at the sample's absolute time is not NaN.
        /// Voltages are stored with inverted sign, paired with the latest powers from UnitListener.
        /// </summary>
        private void Server_RawSeparateU(double _time, int indexCalorimeter, double uA, double uB) {
            lock (syncRoot) {
                if (!isCalibrating) {
                    return;
                }
                int ix = getIndexCalibratedCalorimeter(indexCalorimeter);
                if (ix >= 0) {
                    AbsTime absTime = server.device.SupervisorRPC.toAbsTime(_time);
                    double temperature = server.getTemperature(absTime);
                    CalorimeterDataAndState calData = calorimeterDataAndStates[ix];
                    if (!Double.IsNaN(temperature) && collecting) {
                        inputRaw(indexCalorimeter, _time, -uA, -uB,
                            calData.pACurrent, calData.pBCurrent,
                            temperature);
                    }
                }
                // Any channel's callback can poll. Example: with timeLastPoll 100.0, samples at
                // 100.3 and 100.5 do not poll, and 100.6 does. The absolute value also lets a
                // backward time jump trigger a poll. Sequence actions therefore run on this thread
                // while syncRoot is held.
                if (Math.Abs(_time - timeLastPoll) > 0.5) {
                    timeLastPoll = _time;
                    if (sequencer != null) {
                        sequencer.poll(_time);
                    }
                }
            }
        }

        /// <summary>
        /// Converts Celsius to Kelvin and looks up the Seebeck coefficient for the three mapped pad
        /// types, returning 1/(n * seebeck) with n = 3 for Ampoule20 and 1 otherwise. Example: a
        /// coefficient S on an Ampoule20 channel gives 1/(3S). Unmapped element types, or a Kelvin
        /// value IsValid rejects, give Undefined.
        /// </summary>
        public static DoubleEx CalculateEstimatedUToDT(double temperature, MultiCalCalorimeterType? calType, PeltierElementType peltierElementType) {
            int n = 1;
            if (calType.HasValue && calType.Value == MultiCalCalorimeterType.Ampoule20) {
                n = 3;
            }
            DoubleEx result = DoubleEx.Undefined;
            double temp = temperature + 273.15;
            if (DoubleUtilities.IsValid(temp)) {
                PeltierFactoryData.PeltierPadType? padType = null;
                switch (peltierElementType) {
                case PeltierElementType.Russ128Rod:
                    padType = PeltierFactoryData.PeltierPadType.Russ128Rod;
                    break;
                case PeltierElementType.Russ127Rod:
                    padType = PeltierFactoryData.PeltierPadType.Russ127Rod;
                    break;
                case PeltierElementType.Melcor65Rod:
                    padType = PeltierFactoryData.PeltierPadType.Melcor65Rod;
                    break;
                }
                if (padType != null) {
                    double seebeck = PeltierFactoryData.EvaluateSeebeck(temp, (PeltierFactoryData.PeltierPadType)padType);
                    result = 1 / (n * seebeck);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a two-column table with x set to the sample index i and y set to data[i], plus an
        /// info block marking it as the default plot.
        /// </summary>
        private static TableValue CreateTable(double[] data) {
            TableValue t = new TableValue();
            using (AcquiredLock a = t.Lock(LockType.WRITE)) {
                IDoubleVector x = t.addDoubleColumn("x", "X", "Time", "s");
                IDoubleVector y = t.addDoubleColumn("y", "Y", "Voltage", "V");
                for (int i = 0; i < data.Length; i++) {
                    x.Add(i);
                    y.Add(data[i]);
                }
                DataSet d = t.createInfo();
                DataSet pg = d.addDataSet(null, "plots");
                DataSet p = pg.addDataSet(null, "plot1");
                p.setString("x", "x");
                p.setString("y", "y");
                p.setBoolean("default", true);
                return t;
            }
        }

        /// <summary>
        /// Writes measured and estimated voltages for both sides as four tables in one headed-value
        /// file.
        /// </summary>
        private static void WriteFit(TemperatureDynamicsTrainer.Fit fit, string filename) {
            DataSet info = new DataSet();
            DataSet plots = info.addDataSet(null, "dataSeries", "Data series");

            TableValue uAMeasured = CreateTable(fit.UMeasuredSideA);
            plots.addValue(uAMeasured, "uAMeasured", "U_A measured");
            TableValue uBMeasured = CreateTable(fit.UMeasuredSideB);
            plots.addValue(uBMeasured, "uBMeasured", "U_B measured");
            TableValue uAEstimated = CreateTable(fit.UEstimatedSideA);
            plots.addValue(uAEstimated, "uAEstimated", "U_A estimated");
            TableValue uBEstimated = CreateTable(fit.UEstimatedSideB);
            plots.addValue(uBEstimated, "uBEstimated", "U_B estimated");
            HeadedValue hv = new HeadedValue(info);
            HeadedValue.WriteHeadedValue(filename, hv, "Lab Assistant Results", false, false);
        }
        
        /// <summary>
        /// Offline replay of a raw file from saveRawData. path is joined directly to the file name,
        /// and the rounded temperature must match the one used when saving. The Seebeck estimate
        /// uses the given temperature, not the bath values in the file. The fit is written to the
        /// raw file name plus .rslt.
        /// </summary>
        public static void TrainToFile(string path, string idDevice, int indexCalorimeter, double temperature,
            MultiCalCalorimeterType? calType, PeltierElementType peltierElementType) {

            TemperatureDynamicsTrainer temperatureDynamicsTrainer = new TemperatureDynamicsTrainer();
            temperatureDynamicsTrainer.beginFit();
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append(path + "TempDynRaw_" + idDevice + "_" + indexCalorimeter);
                int temperatureInt = (int)Math.Round(temperature);
                sb.Append("_" + temperatureInt);
                sb.Append(".raw");
                string f = sb.ToString();
                Stream stream1 = DataSetFile.openInputStream(f);
                BinaryReader binaryReader1 = new BinaryReader(stream1);
                // Records are read in file order, but inputRaw takes them as time, uA, uB, pA, pB,
                // bath.
                int nDatas = binaryReader1.ReadInt32();
                for (int i = 0; i < nDatas; i++) {
                    double time = binaryReader1.ReadDouble();
                    double bathTemperature = binaryReader1.ReadDouble();
                    double uA = binaryReader1.ReadDouble();
                    double uB = binaryReader1.ReadDouble();
                    double pOutA = binaryReader1.ReadDouble();
                    double pOutB = binaryReader1.ReadDouble();
                    temperatureDynamicsTrainer.inputRaw(time, uA, uB, pOutA, pOutB, bathTemperature);
                }
                DoubleEx uToDT = CalculateEstimatedUToDT(temperature, calType, peltierElementType);
                DoubleEx uAToDT = uToDT;
                DoubleEx uBToDT = uToDT;
                TemperatureDynamicsTrainer.TemperatureDynamicsSolution estimate = temperatureDynamicsTrainer.Solve(HEATSINK_TIMECONSTANT_GUESS,
                    (calType != null && calType == MultiCalCalorimeterType.Ampoule20) ? AMPOULE_TIMECONSTANT_GUESS_20ML : AMPOULE_TIMECONSTANT_GUESS,
                    (calType != null && calType == MultiCalCalorimeterType.Ampoule20) ? AMPOULE_HEATCAPACITY_GUESS_20ML : AMPOULE_HEATCAPACITY_GUESS,
                    uAToDT, uBToDT, true);
                TemperatureDynamics temperatureDynamics = estimate.Dynamics;
                WriteFit(estimate.Fit, f + ".rslt");
                Console.WriteLine("Done");
            }
            catch (IOException e) {
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Converts heater DA settings from one RPC unit into current power per slot. board is
        /// 1-based, hence board - 1 in the lookup. Updates are ignored when not calibrating, for
        /// uncalibrated channels, or when the heater constants were not loaded.
        /// </summary>
        private class UnitListener : TAM4MultiCalorimeterAdapter {
            private TemperatureDynamicsCalibrator owner;
            private int indexRPC;
            internal UnitListener(TemperatureDynamicsCalibrator owner, int indexRPC) {
                this.owner = owner;
                this.indexRPC = indexRPC;
            }

            public override void setCalibrationHeaterDACallback(double _time, int board, bool bHeater, int value) {
                lock (owner.syncRoot) {
                    if (!owner.isCalibrating) {
                        return;
                    }
                    int indexCalorimeter = owner.server.LookupCalorimeter(indexRPC, board - 1);
                    if (indexCalorimeter < 0) {
                        return;
                    }
                    int ix = owner.getIndexCalibratedCalorimeter(indexCalorimeter);
                    if (ix < 0) {
                        return;
                    }
                    CalorimeterDataAndState calorimeterDataAndState = owner.calorimeterDataAndStates[ix];
                    HeaterData heaterData = calorimeterDataAndState.heaterDatas[bHeater ? 1 : 0];
                    if (heaterData == null) {
                        return;
                    }
                    // Power is (value/4095 * daSpan)^2 / resistance. Example: value 4095, daSpan
                    // 10, resistance 100 gives r = 1, voltage 10, power 1.
                    double r = value / 4095.0;
                    double voltage = r * heaterData.daSpan;
                    double p = voltage * voltage / heaterData.resistance;

                    // bHeater picks which heater constants convert the value, but isReference
                    // decides whether the power is recorded as the B or the A series.
                    bool isReference = owner.server.isReference(indexCalorimeter, bHeater);
                    if (isReference) {
                        calorimeterDataAndState.pBCurrent = p;
                    }
                    else {
                        calorimeterDataAndState.pACurrent = p;
                    }
                }
            }
        }

        private class HeaterData {
            internal double daSpan;
            internal double resistance;
            internal HeaterData(double daSpan, double resistance) {
                this.daSpan = daSpan;
                this.resistance = resistance;
            }
        }

        /// <summary>
        /// Per-slot heater constants, the latest powers and six parallel sample vectors; nDatas
        /// counts the samples appended so far.
        /// </summary>
        private class CalorimeterDataAndState {
            internal double uToP, pACurrent, pBCurrent;
            internal HeaterData[] heaterDatas = new HeaterData[2];
            internal IDoubleVector timeData = new ArrayDoubleVector(), bathData = new ArrayDoubleVector(),
                uAData = new ArrayDoubleVector(), uBData = new ArrayDoubleVector(),
                pAData = new ArrayDoubleVector(), pBData = new ArrayDoubleVector();
            internal int nDatas = 0;
            public CalorimeterDataAndState() {
            }
        }

        /// <summary>
        /// Holds the sequence until the nudger has started the nudge sequence.
        /// </summary>
        private class NudgeStartCondition : Sequencer.Condition, Sequencer.ActionOrCondition {
            private TemperatureDynamicsCalibrator owner;

            internal NudgeStartCondition(TemperatureDynamicsCalibrator owner) {
                this.owner = owner;
            }

            public void initialize() {
                owner.logEvent("Waiting for nudge sequence to start");
            }

            public bool isSatisfied() {
                bool isStarted = owner.isNudgeSequenceStarted;
                if (isStarted) {
                    owner.logEvent("Nudge sequence is started");
                }
                return isStarted;
            }

            public double ApproximateRemainingDuration(bool isInited) {
                return 0;
            }
        }

        /// <summary>
        /// Asks the nudger to move to the next temperature phase by raising the pending flag; it
        /// does not set any temperature itself.
        /// </summary>
        private class TemperatureToggler : Sequencer.Action, Sequencer.ActionOrCondition {
            private TemperatureDynamicsCalibrator owner;

            internal TemperatureToggler(TemperatureDynamicsCalibrator owner) {
                this.owner = owner;
            }

            public void execute() {
                owner.pendingShouldStartNextAction = true;
            }
        }

        /// <summary>
        /// Satisfied once actionStarted has cleared the pending flag, meaning the nudger has
        /// entered the requested phase.
        /// </summary>
        private class TemperatureSetCondition : Sequencer.Condition, Sequencer.ActionOrCondition {
            private TemperatureDynamicsCalibrator owner;

            internal TemperatureSetCondition(TemperatureDynamicsCalibrator owner) {
                this.owner = owner;
            }

            public void initialize() {
            }

            public bool isSatisfied() {
                return !(owner.pendingShouldStartNextAction);
            }

            public double ApproximateRemainingDuration(bool isInited) {
                return 0;
            }
        }

        /// <summary>
        /// Side 0 drives heater false and side 1 heater true. For every channel the opposite side
        /// is zeroed first, then this side gets GetPulsePower times relativeOutput, so at most one
        /// side is on. An RPCException skips the remaining channels.
        /// </summary>
        private class HeaterOutputSetter : Sequencer.Action, Sequencer.ActionOrCondition {
            private TemperatureDynamicsCalibrator owner;
            private int side;
            private double relativeOutput;

            internal HeaterOutputSetter(TemperatureDynamicsCalibrator owner, int side, double relativeOutput) {
                this.owner = owner;
                this.side = side;
                this.relativeOutput = relativeOutput;
            }

            public void execute() {
                try {
                    for (int i = 0; i < owner.indexCalorimeters.Length; i++) {
                        int indexCalorimeter = owner.indexCalorimeters[i];
                        bool bHeater = (side == 0 ? false : true);
                        double power = owner.GetPulsePower(indexCalorimeter) * relativeOutput;
                        owner.server.setOutputPower(indexCalorimeter, !bHeater, 0, false);
                        owner.server.setOutputPower(indexCalorimeter, bHeater, power, false);
                    }
                }
                catch (RPCException) {
                }
            }
        }

        /// <summary>
        /// Clearing collecting under syncRoot stops appends before the solver thread starts reading
        /// the buffers.
        /// </summary>
        private class StartSolve : Sequencer.Action, Sequencer.ActionOrCondition {
            private TemperatureDynamicsCalibrator owner;

            internal StartSolve(TemperatureDynamicsCalibrator owner) {
                this.owner = owner;
            }

            public void execute() {
                lock (owner.syncRoot) {
                    owner.collecting = false;
                    owner.solveResults = null;
                    owner.solveDone = false;
                    owner.currentSolverRunner = new SolverRunner(owner);
                    ThreadEx t = new ThreadEx(new ThreadStart(owner.currentSolverRunner.run));
                    t.Priority = ThreadPriority.Lowest;
                    t.Start();
                }
            }
        }

        /// <summary>
        /// True once the solver thread's finally block runs, whether the fit succeeded or not.
        /// </summary>
        private class SolveDoneCondition : Sequencer.Condition, Sequencer.ActionOrCondition {
            private TemperatureDynamicsCalibrator owner;

            internal SolveDoneCondition(TemperatureDynamicsCalibrator owner) {
                this.owner = owner;
            }

            public void initialize() {
            }

            public bool isSatisfied() {
                return owner.solveDone;
            }

            public double ApproximateRemainingDuration(bool isInited) {
                return 0;
            }
        }

        /// <summary>
        /// Passes whatever the solver left in solveResults, possibly null, to calibrationDone.
        /// </summary>
        private class Done : Sequencer.Action, Sequencer.ActionOrCondition {
            private TemperatureDynamicsCalibrator owner;

            internal Done(TemperatureDynamicsCalibrator owner) {
                this.owner = owner;
            }

            public void execute() {
                owner.calibrationDone(owner.solveResults);
            }
        }

        /// <summary>
        /// Three nudge phases: 0 at the starting temperature, 1 shifted by
        /// calibrationTemperatureStep, 2 back at relative 0.
        /// </summary>
        private class NudgeSequence : TemperatureNudgeSequence {
            private TemperatureDynamicsCalibrator owner;

            internal NudgeSequence(TemperatureDynamicsCalibrator owner) {
                this.owner = owner;
            }

            public int getNumActions() {
                return 3;
            }

            /// <summary>
            /// Estimated phase lengths from the current timings. With defaults, phase 0 is 60 +
            /// 2*600 = 1260, phase 1 is 2*2*600 + 3600 = 6000, and phase 2 is 2*2*600 + END_WAIT =
            /// 6000.
            /// </summary>
            public double getApproximateWait(int index) {
                switch (index) {
                    case 0:
                        return START_WAIT + 2 * HEATER_DURATION;
                    case 1:
                        return NUM_CALIBRATIONLOOPS * 2 * HEATER_DURATION + DURATION_SHIFTED_TEMPERATURE;
                    case 2:
                        return NUM_CALIBRATIONLOOPS * 2 * HEATER_DURATION + END_WAIT;
                    default:
                        return 0;
                }
            }

            public double getRelativeTemperature(int index) {
                if (index == 1) {
                    return owner.calibrationTemperatureStep;
                }
                else {
                    return 0;
                }
            }

            /// <summary>
            /// Collection starts here, when the nudger starts the sequence, not in Start.
            /// </summary>
            public void start() {
                owner.isNudgeSequenceStarted = true;
                owner.collecting = true;
            }

            /// <summary>
            /// During phases 0 and 1 the nudger may advance only after TemperatureToggler has
            /// raised the flag. For any other index, including -1 before the first phase, it
            /// returns true at once.
            /// </summary>
            public bool shouldStartNextAction() {
                switch (owner.indexCurrentAction) {
                    case 0:
                    case 1:
                        return owner.pendingShouldStartNextAction;
                    default:
                        return true;
                }
            }

            /// <summary>
            /// Clearing the flag here is what satisfies TemperatureSetCondition.
            /// </summary>
            public void actionStarted(int index) {
                owner.logEvent("Entered temperature phase #" + index);
                owner.pendingShouldStartNextAction = false;
                owner.indexCurrentAction = index;
            }

            public void stop() {
                owner.indexCurrentAction = -1;
            }
        }

        /// <summary>
        /// Runs the fit on a background thread: it can save raw data, then feeds each slot's
        /// samples into a new trainer and solves with guesses for that calorimeter type.
        /// solveResults is assigned only if every channel completes; an exception leaves it null.
        /// </summary>
        private class SolverRunner {
            private TemperatureDynamicsCalibrator owner;

            internal SolverRunner(TemperatureDynamicsCalibrator owner) {
                this.owner = owner;
            }

            internal void run() {
                try {
                    Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                    try {
                        if (owner.indexSaveRaw >= 0) {
                            owner.saveRawData(owner.calorimeterDataAndStates[owner.indexSaveRaw],
                                owner.indexCalorimeters[owner.indexSaveRaw]);
                        }

                        int n = owner.indexCalorimeters.Length;
                        TemperatureDynamicsTrainer.TemperatureDynamicsSolution[] results =
                            new TemperatureDynamicsTrainer.TemperatureDynamicsSolution[n];
                        for (int i = 0; i < n; i++) {
                            int indexCalorimeter = owner.indexCalorimeters[i];
                            CalorimeterDataAndState calData = owner.calorimeterDataAndStates[i];
                            // Checked per channel, so a registry change during the loop affects
                            // only the channels still to come.
                            if (owner.ShouldSaveAllRaw) {
                                owner.saveRawData(calData, indexCalorimeter);
                            }
                            TemperatureDynamicsTrainer temperatureDynamicsTrainer =
                                new TemperatureDynamicsTrainer();
                            temperatureDynamicsTrainer.beginFit();
                            for (int j = 0; j < calData.nDatas; j++) {
                                temperatureDynamicsTrainer.inputRaw(
                                    calData.timeData[j],
                                    calData.uAData[j],
                                    calData.uBData[j],
                                    calData.pAData[j],
                                    calData.pBData[j],
                                    calData.bathData[j]);
                            }
                            MultiCalCalorimeterType? calType = owner.server.GuessCalorimeterType(indexCalorimeter);
                            // Every channel's unit-to-temperature estimate uses the bath
                            // temperature at solve time, and the same value is given for both
                            // sides.
                            double bathTemperature = owner.server.getTemperature(AbsTime.Undefined);
                            PeltierElementType peltierElementType = owner.GetAmpoulePeltierElementType(indexCalorimeter);
                            DoubleEx uToDT = TemperatureDynamicsCalibrator.CalculateEstimatedUToDT(bathTemperature, calType, peltierElementType);
                            owner.logEvent(String.Format("CalculatedEstimatedUToDT returned {0} for calorimeter index {1}",
                                uToDT, i));

                            results[i] = temperatureDynamicsTrainer.Solve(
                                HEATSINK_TIMECONSTANT_GUESS, owner.GetAmpouleTimeConstantGuess(indexCalorimeter),
                                owner.GetAmpouleHeatCapacityGuess(indexCalorimeter),
                                uToDT, uToDT, false);
                        }
                        owner.solveResults = results;
                    }
                    finally {
                        // solveDone is set in finally so SolveDoneCondition releases the sequence
                        // even after a failure.
                        owner.solveDone = true;
                    }
                }
                catch (ThreadAbortException) {
                }
                catch (Exception e) {
                    Unexpected.exception(e);
                }
            }
        }
    }
}
