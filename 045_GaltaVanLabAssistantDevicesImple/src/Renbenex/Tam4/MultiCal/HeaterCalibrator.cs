/*
 * Runs the heater calibration as a Sequencer built in Start. The sequence first waits until a
 * multimeter can be allocated. For each of the eight states it then sets every heater and the
 * meter mode, routes each listed calorimeter's input to the meter in turn and waits for a finished
 * sample. Finally calibrationDone fits the results. A one-second timer polls the sequencer only
 * until the meter is allocated; after that, each readout polls it once ProcessReadout has passed
 * the sample through settle time, rejects and averaging. Stop or completion restores heaters,
 * inputs and meter.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a;
using GaltaVan.LabAssistant.Devices.Implementations.LabServer;
using GaltaVan.LabAssistant.Devices.Implementations.LabServer.DataOutput;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using CalibrationLog = GaltaVan.LabAssistant.Devices.Implementations.CalibrationLog;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    /// <summary>
    /// Drives every listed calorimeter through the eight switch states, records one averaged
    /// multimeter reading per calorimeter and state, then fits resistance and D/A span for both
    /// heater sides. The timer, the multimeter listener thread and Start/Stop all touch shared
    /// state; Start, Stop, the result step and the readout path lock on this.
    /// </summary>
    public class HeaterCalibrator
    {
        /// <summary>
        /// Input codes passed as the input argument of selectMeasurementInput.
        /// </summary>
        public const int INPUT_NORMAL = 1;
        public const int INPUT_VOLTAGE = 13;
        public const int INPUT_CURRENT = 6;
        public const int INPUT_EXTERNAL_REROUTE = 10;

        static readonly bool DEBUG = false;
        /// <summary>
        /// With DEBUG false, a state change waits a settle time of 20 and counts 10 samples, and a
        /// calorimeter change waits 3 and counts 2. Each stored reading averages 2 samples.
        /// </summary>
        static readonly double SWITCH_OUTPUT_DELAY = DEBUG ? 1 : 20;
        static readonly int SWITCH_OUTPUT_REJECTS = DEBUG ? 1 : 10;
        static readonly double SWITCH_CALORIMETER_DELAY = DEBUG ? 1 : 3;
        static readonly int SWITCH_CALORIMETER_REJECTS = DEBUG ? 1 : 2;
        static readonly int NUM_REQUIRED_READOUTS = DEBUG ? 1 : 2;
        static readonly double DEFAULT_HEATER_RESISTANCE = 200;
        static readonly double DEFAULT_DA_SPAN = 2.77;

        private const int DA_NUM_BITS = 12;
        /// <summary>
        /// 4095. GainCalculator divides D/A outputs by this value, so each fitted slope is per
        /// full-scale code.
        /// </summary>
        private const int DA_MAX_OUTPUT = (1 << DA_NUM_BITS) - 1; /* (1<<12)-1 */

        private const int STATE_NONE = -1;
        /// <summary>
        /// A state is a 3-bit number: 1 selects side B, 2 turns the heaters on and 4 measures
        /// current. The SIDE_A and VOLTAGE bits are 0, so they can be added as offsets. For
        /// example, state 6 is side A with heaters on, measuring current, and state 1 is side B
        /// with heaters off, measuring voltage.
        /// </summary>
        private const int STATE_START = 0;
        private const int STATE_BIT_SIDE_A = 0;
        private const int STATE_BIT_SIDE_B = 1;
        private const int STATE_BIT_HEATER_ON = 2;
        private const int STATE_BIT_VOLTAGE = 0;
        private const int STATE_BIT_CURRENT = 4;
        private const int NUM_STATES = 8; /* 2*2*2 */

        private const int MULTIMETER_MODE_VOLTAGE = 0;
        private const int MULTIMETER_MODE_CURRENT = 1;

        // Rough estimate of how long it's going to take before we're done with a sample
        static readonly double ApproxCollectionInterval = 4;

        private MultiCalorimeterSupervisorServer server;
        private int[] indexCalorimeters;
        /// <summary>
        /// D/A code written to every heater in the heater-on states; heater-off states write 0.
        /// </summary>
        private int outputScale = 500;
        /// <summary>
        /// -1 while idle. ProcessReadout ignores samples unless state lies in 0..7.
        /// </summary>
        private int state = STATE_NONE;
        private int intIndexCurrentCalorimeter = -1;
        private CalibrationLog calibrationLog;
        private ISingleChannelMultimeterManager m_multimeterManager;

        private Listener listener;
        private SingleChannelMultimeter multimeter;
        private DoubleDelta deltaTimer = new DoubleDelta();

        private bool isCalibrating = false;
        private AbsTime timeStartCalibration;
        private GaltaVan.Util.VanillaTimer m_timer;
        /// <summary>
        /// countdown is the number of samples still to count off, and timedown the settle time
        /// left. Each switch raises both with Math.Max, so a longer pending wait is never
        /// shortened.
        /// </summary>
        private int countdown;
        private double timedown;
        private double sumReadouts;
        private int nReadouts;
        /// <summary>
        /// Set once the reading for the current calorimeter and state is stored.
        /// WaitForCollectDoneCond waits on it, and later readouts are ignored until the next switch
        /// clears it.
        /// </summary>
        private bool m_sampleDone;
        /// <summary>
        /// Position in indexCalorimeters of the calorimeter whose input is routed to the meter; -1
        /// after restoreState.
        /// </summary>
        private int intIndexMeasuredCalorimeter;
        private Sequencer m_sequencer = new Sequencer();

        /// <summary>
        /// 1st index is calorimeter
        /// 2nd index is state
        /// </summary>
        private double[][] readouts;

        internal HeaterCalibrator(MultiCalorimeterSupervisorServer server, int[] indexCalorimeters, CalibrationLog calibrationLog) {
            this.server = server;
            this.indexCalorimeters = indexCalorimeters;
            this.calibrationLog = calibrationLog;
            listener = new Listener(this);

            int nCalorimeters = indexCalorimeters.Length;
            // One row of eight state readings per listed calorimeter; entries that were never
            // measured stay 0.
            readouts = new double[nCalorimeters][];
            for (int i = 0; i < readouts.Length; ++i) {
                readouts[i] = new double[NUM_STATES];
            }
        }

        /// <summary>
        /// Calibrates the calorimeters that the server reports as enabled.
        /// </summary>
        internal HeaterCalibrator(MultiCalorimeterSupervisorServer server, CalibrationLog calibrationLog)
            : this(server, server.getEnabledCalorimeters(), calibrationLog) {}

        /// <summary>
        /// This helper and the two below do nothing when no calibration log was given.
        /// </summary>
        private void LogEvent(String description) {
            if (calibrationLog != null) {
                calibrationLog.addComment(description);
            }
        }

        private void LogWarning(String description) {
            if (calibrationLog != null) {
                calibrationLog.AddWarningReport(description);
            }
        }

        private void LogError(String description) {
            if (calibrationLog != null) {
                calibrationLog.addErrorReport(description);
            }
        }

        private void resetMeasurementInputs() {
            // Each RPC index the server reports is set back to INPUT_NORMAL. A failing RPC is
            // skipped, so the remaining ones are still reset.
            int n = server.NumRPCs;
            for (int i = 0; i < server.NumRPCs; ++i) {
                TAM4MultiCalorimeterRPC rpc = server.device.GetMultiCalorimeterRPC(i);
                if (rpc != null) {
                    try {
                        rpc.selectMeasurementInput(INPUT_NORMAL, false, INPUT_NORMAL);
                    } catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException) {
                        continue; // continue anyway
                    }
                }
            }
        }

        /// <summary>
        /// Restore the state when finishing calibration
        /// </summary>
        private void restoreState() {
            // State 0 sets every heater output to 0 and puts the meter in voltage mode. The
            // STATE_NONE call then only returns the last measured calorimeter to its normal input.
            initializeState(STATE_START);
            initializeCalorimeter(STATE_NONE, -1);

            resetMeasurementInputs();

            // Restore multimeter settings
            if (multimeter != null) {
                // The meter is stopped and released here, so a later Start allocates a new one
                // through AwaitHPCond.
                multimeter.stop();
                multimeter.removeListener(listener);
                multimeter.Dispose();
                multimeter = null;
            }

            if (m_timer != null)
                m_timer.Enabled = false;
        }

        internal void Start(ISingleChannelMultimeterManager multimeterManager) {
            lock (this) {
                // A Start while a calibration is already running does nothing.
                if (isCalibrating)
                    return;
                m_multimeterManager = multimeterManager;

                try {
                    DataSet mcData = server.device.multicalorimeterData;

                    resetMeasurementInputs();
                    m_sequencer = new Sequencer();
                    // AwaitHPCond retries allocation on each poll, which here means each timer
                    // tick, until a multimeter is returned.
                    m_sequencer.addCondition(new AwaitHPCond(this));
                    m_sequencer.addAction(delegate {
                        // Once the meter is allocated, the timer is switched off. From here on the
                        // sequencer moves only through the Poll in InputReadout, so progress
                        // depends on samples arriving.
                        m_timer.Enabled = false;
                        multimeter.start();
                        multimeter.addListener(this.listener);
                        state = STATE_START;
                        initializeState(state);
                        initializeCalorimeter(state, 0);
                    });
                    // The loop variable state is local and is not the field of the same name. Each
                    // state sets the heaters once, then routes each calorimeter and waits for its
                    // sample; with three calorimeters that makes 8 × 3 = 24 readings.
                    for (int state = 0; state < NUM_STATES; state++) {
                        m_sequencer.addAction(new InitializeStateAction(this, state));
                        for (int i = 0; i < this.indexCalorimeters.Length; i++) {
                            m_sequencer.addAction(new InitializeCalorimeterAction(this, state, i));
                            m_sequencer.addCondition(new WaitForCollectDoneCond(this));
                        }
                    }
                    // After the last reading, calibrationDone fits the data and restores the
                    // hardware.
                    m_sequencer.addAction(delegate { Done(); });
                    m_timer = new VanillaTimer(this.timer_Tick, 1000);
                    isCalibrating = true;
                    mcData.setBoolean("volatileData.publicData.stateData.isCalibratingHeaters", true);
                    this.server.getCurrentRelativeTime();
                    // The start time is later converted to server-relative time and passed with
                    // every result to setDAData.
                    timeStartCalibration = AbsTime.Now;
                    deltaTimer.reset();
                    m_sequencer.initialize();
                    m_timer.Enabled = true;
                } catch (Exception e) {
                    Unexpected.exception(e);
                }
            }
        }

        public void Stop() {
            lock (this) {
                if (m_timer != null)
                    m_timer.Enabled = false;
                // Hardware is restored only while a calibration is running, so a second Stop only
                // disables the timer.
                if (isCalibrating) {
                    isCalibrating = false;
                    state = STATE_NONE;
                    intIndexCurrentCalorimeter = -1;
                    restoreState();

                    DataSet mcData = server.device.multicalorimeterData;
                    mcData.setBoolean("volatileData.publicData.stateData.isCalibratingHeaters", false);
                }
            }
        }

        /// <summary>
        /// Ranges by type and side. Unknown types (which also log a warning) and unlisted types get
        /// 100–400. MCC_24 on either side and MCC_2_20 side B get 190–210. MCC_2_20 side A gets
        /// 249.3–304.7, the upper bound being 277 × 1.1.
        /// </summary>
        private Range? GetExpectedResistanceRange(int indexCalorimeter, bool sideB) {
            MultiCalCalorimeterType? type = server.GuessCalorimeterType(indexCalorimeter);
            if (type == null) {
                LogWarning("Calorimeter type of ch" + (indexCalorimeter + 1) + " not defined");
                return new Range(DEFAULT_HEATER_RESISTANCE * 0.5, DEFAULT_HEATER_RESISTANCE * 2);
            }

            switch (type) {
                case MultiCalCalorimeterType.MCC_24: return new Range(DEFAULT_HEATER_RESISTANCE * 0.95, DEFAULT_HEATER_RESISTANCE * 1.05);
                case MultiCalCalorimeterType.MCC_2_20:
                    if (!sideB) {
                        // Use a 4-wire measurement
                        double mincond_23 = 249.3;
                        double maxcond_23 = 277;
                        return new Range(mincond_23, maxcond_23 * 1.1);
                    } else {
                        return new Range(DEFAULT_HEATER_RESISTANCE * 0.95, DEFAULT_HEATER_RESISTANCE * 1.05);
                    }
            }
            return new Range(DEFAULT_HEATER_RESISTANCE * 0.5, DEFAULT_HEATER_RESISTANCE * 2);
        }

        /// <summary>
        /// Always 1.385–5.54, which is half to twice DEFAULT_DA_SPAN, whatever the calorimeter or
        /// side.
        /// </summary>
        private Range? GetExpectedDASpan(int indexCalorimeter, bool sideB) {
            double daSpan = DEFAULT_DA_SPAN;
            return new Range(daSpan * 0.5, daSpan * 2);
        }

        /// <summary>
        /// When done calibrating, this function is called.
        /// </summary>
        private void calibrationDone() {
            lock (this) {
                if (m_timer != null)
                    m_timer.Enabled = false;
                // The flags are cleared before restoreState, so the Listener drops readouts that
                // arrive during the restore.
                isCalibrating = false;
                state = STATE_NONE;
                intIndexCurrentCalorimeter = -1;

                DataSet mcData = server.device.multicalorimeterData;

                restoreState();

                // A single temperature reading is stored with every heater's result.
                double temperature = server.getTemperature(AbsTime.Undefined);

                try {
                    int nCalorimeters = indexCalorimeters.Length;

                    GainCalculator calculator = new GainCalculator();
                    for (int i = 0; i < nCalorimeters; ++i) {
                        int indexCalorimeter = indexCalorimeters[i];

                        double[] chanReadouts = readouts[i];

                        // calibrate both sides
                        for (int k = 0; k < 2; ++k) {
                            // For side A the four readings are states 0 (off, voltage), 4 (off,
                            // current), 2 (on, voltage) and 6 (on, current). Side B uses states 1,
                            // 5, 3 and 7.
                            int startingState = k == 0 ? STATE_BIT_SIDE_A : STATE_BIT_SIDE_B;

                            // calibrate for both current and voltage
                            calculator.reset();
                            // Each fitter gets two points, at D/A 0 and D/A outputScale. With
                            // outputScale 500 the x values are 0 and 500/4095 ≈ 0.1221.
                            calculator.add(0, chanReadouts[startingState + STATE_BIT_VOLTAGE], chanReadouts[startingState + STATE_BIT_VOLTAGE + STATE_BIT_CURRENT]);
                            calculator.add(outputScale, chanReadouts[startingState + STATE_BIT_VOLTAGE + STATE_BIT_HEATER_ON], chanReadouts[startingState + STATE_BIT_VOLTAGE + STATE_BIT_CURRENT + STATE_BIT_HEATER_ON]);

                            CalibrationConstants constants = calculator.calculateCalibrationConstants();
                            // chanName numbers heaters by their 1-based position in the list,
                            // while the log entry below prints the calorimeter index itself.
                            String chanName = "#" + (i + 1) + (k == 0 ? "A" : "B");
                            // A failed fit logs an error and skips only this side, so nothing is
                            // written for it.
                            if (constants == null) {
                                LogError("Calibration of heater " + chanName + " failed. Couldn't solve equations");
                                continue;
                            }
                            // Signs are dropped, so reversed polarity still yields positive
                            // constants.
                            double resistance = Math.Abs(constants.resistance);
                            double daSpan = Math.Abs(constants.daSpan);

                            Range? expRes = GetExpectedResistanceRange(indexCalorimeter, (k != 0));
                            // An out-of-range value only logs a warning. The value is still logged
                            // and passed to setDAData below.
                            if (expRes != null && (resistance < expRes.Value.Min || resistance > expRes.Value.Max))
                                LogWarning("Calibration of heater " + chanName + " failed. Resistance " + resistance + " was out of range");

                            // Check that we got something that sounds resonable
                            Range? expectedDASpan = GetExpectedDASpan(indexCalorimeter, (k != 0));
                            if (expectedDASpan != null
                                && (daSpan < expectedDASpan.Value.Min || daSpan > expectedDASpan.Value.Max)) {
                                LogWarning("Calibration of heater " + chanName + " failed. DaSpan " + daSpan + " was out of range");
                            }

                            if (calibrationLog != null) {
                                using (CalibrationLogEntry entry = calibrationLog.beginComment()) {
                                    entry.printLine("Calibrated constants for heater " + indexCalorimeter + " side: " + (k == 0 ? "A" : "B"));
                                    entry.printLine("resistance: " + resistance);
                                    entry.printLine("daSpan: " + daSpan);
                                }
                            }

                            // Side B is passed as true. The timestamp is the calibration start
                            // converted to server-relative time.
                            server.setDAData(indexCalorimeter, k != 0, resistance, daSpan, server.toRelativeTime(timeStartCalibration), temperature);
                        }
                    }
                } catch (Exception e) {
                    // An exception skips the remaining heaters, but the flag reset below still
                    // runs.
                    if (calibrationLog != null)
                        calibrationLog.addExceptionReport(e);
                }

                mcData.setBoolean("volatileData.publicData.stateData.isCalibratingHeaters", false);
            }
        }

        private void Done() {
            calibrationDone();
        }

        public class CalibrationConstants {
            public double daSpan;
            public double resistance;
        }

        /// <summary>
        /// Fits measurement = a + b·x with x = output / 4095, once for the voltage readings and
        /// once for the current readings, on the same x values.
        /// </summary>
        private class GainCalculator {
            /// <summary>
            /// Called before each side, so side A's points do not enter side B's fit.
            /// </summary>
            public void reset() {
                uFitter.scale(0);
                iFitter.scale(0);
            }

            public void add(double output, double uMeas, double iMeas) {
                tmpLine[0] = 1;
                tmpLine[1] = output / DA_MAX_OUTPUT;
                uFitter.addLine(tmpLine, uMeas);
                iFitter.addLine(tmpLine, iMeas);
            }

            /// <summary>
            /// Returns null if results cannot be calculated
            /// </summary>
            public CalibrationConstants calculateCalibrationConstants() {
                double[] u = uFitter.solve();
                double[] i = iFitter.solve();
                if (u == null || i == null)
                    return null;
                // daSpan is the voltage slope and resistance is the voltage slope divided by the
                // current slope. For example, voltage rising by 0.338 and current by 0.00169
                // between x 0 and 0.1221 gives slopes of about 2.768 and 0.01384, so daSpan ≈ 2.77
                // and resistance ≈ 200. A zero current slope gives infinity or NaN rather than
                // null.
                double dv = u[1];
                double di = i[1];
                double c = dv / di;

                CalibrationConstants result = new CalibrationConstants();
                result.daSpan = dv;
                result.resistance = c;

                return result;
            }

            private GaltaVan.Util.StdMath.LeastSquareFitter uFitter = new GaltaVan.Util.StdMath.LeastSquareFitter(2);
            private GaltaVan.Util.StdMath.LeastSquareFitter iFitter = new GaltaVan.Util.StdMath.LeastSquareFitter(2);
            private double[] tmpLine = new double[2];
        }

        /// <summary>
        /// Sets all heater outputs to the new state, resets the timer and states variables
        /// </summary>
        private void initializeState(int state)
        {
            this.state = state;

            // Only the heater-on and current bits matter here; the side bit is used when a
            // calorimeter is routed.
            bool turnOn = (state & STATE_BIT_HEATER_ON) != 0;
            bool useCurrent = (state & STATE_BIT_CURRENT) != 0;

            int newOutput = 0;
            // set the heaters
            if (turnOn)
                newOutput = outputScale;
            // Both sides of every listed calorimeter get the same D/A value, whichever calorimeter
            // is being measured. The RPC is given IndexAD + 1 as the channel.
            for (int i = 0; i < indexCalorimeters.Length; i++) {
                int indexCalorimeter = indexCalorimeters[i];
                MultiCalorimeterServerDevice.ADReference reference = server.device.GetADReference(indexCalorimeter);
                if (reference != null) {
                    TAM4MultiCalorimeterRPC rpc = server.device.GetMultiCalorimeterRPC(reference.IndexRPC);
                    if (rpc != null) {
                        try {
                            int index = reference.IndexAD+1;
                            rpc.setCalibrationHeaterDA(index, false, newOutput);
                            rpc.setCalibrationHeaterDA(index, true, newOutput);
                        } catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException) {
                            continue; // just continue trying in case something is working
                        }
                    }
                }
            }
            // set the scale
            if (multimeter != null)
                multimeter.setMode(useCurrent ? MULTIMETER_MODE_CURRENT : MULTIMETER_MODE_VOLTAGE);

            // and reset the timing variables
            timedown = Math.Max(SWITCH_OUTPUT_DELAY, timedown);
            // After a finished sample countdown is 0, so this sets it to 10. A larger pending
            // value is kept.
            countdown = Math.Max(SWITCH_OUTPUT_REJECTS, countdown);
            sumReadouts = 0;
            nReadouts = 0;
            m_sampleDone = false;
        }

        private void initializeCalorimeter(int state, int internalIndexActiveCalorimeter) {
            // Add a relay in bypass mode
            if (intIndexMeasuredCalorimeter >= 0) {
                // The previously measured calorimeter is put back to INPUT_NORMAL, with the side
                // flag false, before the new one is routed.
                int indexCalibratedCalorimeter = indexCalorimeters[intIndexMeasuredCalorimeter];
                MultiCalorimeterServerDevice.ADReference reference = server.device.GetADReference(indexCalibratedCalorimeter);
                if (reference != null) {
                    TAM4MultiCalorimeterRPC rpc = server.device.GetMultiCalorimeterRPC(reference.IndexRPC);
                    if (rpc != null) {
                        try {
                            int index = reference.IndexAD + 1;
                            rpc.selectMeasurementInput(index, false, INPUT_NORMAL);
                        } catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException) {
                            // Just move on
                        }
                    }
                }
            }

            // Add a relay in measure mode
            intIndexMeasuredCalorimeter = internalIndexActiveCalorimeter;
            m_sampleDone = false;

            // With STATE_NONE or index -1 only the release above happens; restoreState uses the
            // method this way.
            if (state < 0 || internalIndexActiveCalorimeter < 0)
                return;

            bool sideB = (state & STATE_BIT_SIDE_B) != 0;
            bool useCurrent = (state & STATE_BIT_CURRENT) != 0;

            int indexCalorimeter = indexCalorimeters[internalIndexActiveCalorimeter];
            MultiCalorimeterServerDevice.ADReference adReference = server.device.GetADReference(indexCalorimeter);
            if (adReference != null) {
                int indexRPC = adReference.IndexRPC;
                TAM4MultiCalorimeterRPC rpc = server.device.GetMultiCalorimeterRPC(indexRPC);
                if (rpc != null) {
                    try {
                        int channel = adReference.IndexAD + 1;
                        // The state's side bit picks the side, and its current bit picks
                        // INPUT_CURRENT or INPUT_VOLTAGE.
                        rpc.selectMeasurementInput(channel, sideB, useCurrent ? INPUT_CURRENT : INPUT_VOLTAGE);
                    } catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException) {
                        // Just move on
                    }
                }
            }

            // and reset the timing variables
            timedown = Math.Max(SWITCH_CALORIMETER_DELAY, timedown);
            // Right after initializeState these Max calls keep the larger 20 and 10. Otherwise
            // they set at least 3 and 2.
            countdown = Math.Max(SWITCH_CALORIMETER_REJECTS, countdown);
            sumReadouts = 0;
            nReadouts = 0;
            m_sampleDone = false;
        }

        private void timer_Tick(object sender, EventArgs e) {
            Poll();
        }

        private void Poll() {
            double tNow = AbsTime.GetDoubleAbsoluteTime();
            m_sequencer.poll(tNow);
        }

        private void ProcessReadout(double time, double readout) {
            double delta = deltaTimer.delta(time);

            if (state < 0 || state >= NUM_STATES)
                return;

            if (m_sampleDone)
                return;

            // Settle phase: the amount deltaTimer returns is subtracted from timedown. The sample
            // that brings timedown to zero or below flushes the meter's queue and is itself
            // dropped.
            if (timedown > 0.0) {
                timedown -= delta;
                if (timedown > 0.0)
                    return;
                multimeter.FlushBuffer();
                return;
            }

            // Reject phase: countdown drops by one per sample, and the sample that brings it to
            // zero is already summed. With countdown 2 and NUM_REQUIRED_READOUTS 2, sample 1 is
            // dropped and samples 2 and 3 are averaged.
            if (countdown > 0) {
                --countdown;
                if (countdown > 0)
                    return;
            }

            sumReadouts += readout;
            ++nReadouts;
            // The average is stored under the current state and measured calorimeter, and
            // m_sampleDone lets the waiting condition pass.
            if (nReadouts >= NUM_REQUIRED_READOUTS) {
                double av = sumReadouts / nReadouts;
                if (intIndexMeasuredCalorimeter >= 0)
                    readouts[intIndexMeasuredCalorimeter][state] = av;
                m_sampleDone = true;
            }
        }

        /// <summary>
        /// The timer is off by now, so polling after each sample is what moves the sequencer to the
        /// next calorimeter once m_sampleDone is set.
        /// </summary>
        private void InputReadout(double time, double readout) {
            ProcessReadout(time, readout);

            Poll();
        }

        private class Listener : SingleChannelMultimeterListener {
            private HeaterCalibrator owner;

            internal Listener(HeaterCalibrator owner) {
                this.owner = owner;
            }

            public void readout(double time, double value) {
                // Readouts that arrive while isCalibrating is false, for example after Stop or
                // calibrationDone, are dropped here.
                lock (owner) {
                    if (!owner.isCalibrating)
                        return;

                    owner.InputReadout(time, value);
                }
            }
        }

        private class AwaitHPCond : Sequencer.Condition {
            readonly HeaterCalibrator m_owner;
            internal AwaitHPCond(HeaterCalibrator owner) {
                m_owner = owner;
            }
            public void initialize() { }
            /// <summary>
            /// Allocation is tried only while no meter is held, so a successful allocation is kept
            /// across polls.
            /// </summary>
            public bool isSatisfied() {
                if (m_owner.multimeter == null)
                    m_owner.multimeter = m_owner.m_multimeterManager.Allocate();
                return m_owner.multimeter != null;
            }
            public double ApproximateRemainingDuration(bool isInitialized) {
                return 0.0;
            }
        }

        private class InitializeStateAction : Sequencer.Action {
            readonly HeaterCalibrator m_owner;
            readonly int m_state;
            internal InitializeStateAction(HeaterCalibrator owner, int state) {
                m_owner = owner;
                m_state = state;
            }
            public void execute() {
                m_owner.initializeState(m_state);
            }
        }

        private class InitializeCalorimeterAction : Sequencer.Action {
            readonly HeaterCalibrator m_owner;
            readonly int m_state;
            readonly int m_internalIndexCalorimeter;
            internal InitializeCalorimeterAction(HeaterCalibrator owner, int state, int internalIndexCalorimeter) {
                m_owner = owner;
                m_state = state;
                m_internalIndexCalorimeter = internalIndexCalorimeter;
            }
            public void execute() {
                m_owner.initializeCalorimeter(m_state, m_internalIndexCalorimeter);
            }
        }

        private class WaitForCollectDoneCond : Sequencer.Condition {
            readonly HeaterCalibrator m_owner;
            internal WaitForCollectDoneCond(HeaterCalibrator owner) {
                m_owner = owner;
            }
            public void initialize() { }
            public bool isSatisfied() {
                return m_owner.m_sampleDone;
            }
            public double ApproximateRemainingDuration(bool isInitialized) {
                // Before initialization the estimate is 2 × 4 = 8. Afterwards it is the remaining
                // settle time plus pending samples × 4; for example, timedown 20, countdown 10 and
                // nReadouts 0 give 20 + 12 × 4 = 68.
                if (!isInitialized)
                    return NUM_REQUIRED_READOUTS * ApproxCollectionInterval;
                return m_owner.timedown + (m_owner.countdown + NUM_REQUIRED_READOUTS - m_owner.nReadouts) * ApproxCollectionInterval;
            }
        }
    }
}
