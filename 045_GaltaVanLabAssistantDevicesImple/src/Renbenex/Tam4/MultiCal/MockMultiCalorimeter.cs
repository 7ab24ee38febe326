/*
 * Simulates a bus-attached multi-calorimeter device that holds a bank of calorimeter boards, steps
 * a thermal model of each board in fixed one-second slices, and pushes simulated AD readings to
 * the host through its RPC object. The factory methods create a bus client, build the device,
 * register it with the bus emulator and start it. The RPC object links itself to the device on
 * construction, and only from then on does the idle loop send readouts. Host calls through the RPC
 * change per-board state, such as heater power, AD input selection and readout mode, which the
 * next idle tick reads. One shared random generator, seeded from the bus address, feeds every
 * noise source.
 */
using System;
using System.Text;
using GaltaVan.Com.Receivers;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Metadata;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
    public class MockMultiCalorimeter : MockRemoteDevice {
        /// <summary>
        /// Bus address this device was created with. ReadInfo reports it for board 0.
        /// </summary>
        private int ourAddress;

        /// <summary>
        /// Device-level id text returned by ReadInfo for board 0. WriteInfo can replace it.
        /// </summary>
        private string devIdStr;
        private int serialNo;

        /// <summary>
        /// Divisor that turns an AD voltage into the heat-flow scale. It appears both in the
        /// power-to-temperature step and in the high-frequency noise scaling.
        /// </summary>
        private double hwUToP = 1.71;
        private double hwGain = 151;
        private double hwAdSpan = 5.0;
        /// <summary>
        /// Offset added after scaling in uToAD, so a zero voltage lands close to the middle of the
        /// clamped 0..1 range.
        /// </summary>
        private double hwAdOffset = 0.5000001;
        private const double DEFAULT_TEMPERATURE = 25.0;

        private bool hwEnableAmpouleBathFlow = false;


        /// <summary>
        /// Coefficient per second for how fast the heatsink follows the bath. Each Calorimeter uses
        /// a jiggled copy of it.
        /// </summary>
        private double hwDTBathToDTDt = 0.0020833333333333333;
        private double hwUAToDT = 19.2;
        private double hwUBToDT = 19.1;

        private double hwUAToDTDt = 0.0037;
        private double hwUBToDTDt = 0.0037;

        private double hwTauA = 63.0;
        private double hwTauB = 63.0;

        private double hwCalAmpouleABathTau = 600.0;
        private double hwCalAmpouleBBathTau = 700.0;
        private double hwAmpouleInternalTau = 5.0;
        private double hwEquilibrationTau = 30.0;

        private double hwLowFreqNoiseTau = 20.0;

        /// <summary>
        /// Low-frequency noise levels for the differential and per-side channels. Each
        /// Calorimeter's LowFreqNoiser receives them.
        /// </summary>
        private double hwLowFreqDifferentialNoise = 0.2 / (1e6 * 2*1.71);
        private double hwLowFreqNonDifferentialNoise = 2.0 / (1e6 * 2 * 1.71);

        private double hwHiFreqDifferentialNoise = 1e-7;
        private double hwHiFreqNonDifferentialNoise = 5e-7;

        private double hwHeaterResistance = 199.3;
        private double hwDaSpan = 2.76;

        /// <summary>
        /// Reused output buffer for the twelve values of the differential report. It is filled only
        /// at the indices set in the report mask.
        /// </summary>
        private int[] tmpAdVec = new int[12];

        private const double DefaultHwUToP = 1.71;
        private int multiIndex;

        /// <summary>
        /// State of one additional-data upload from Begin to End. It is shared by the whole device,
        /// so only one upload can be in progress at a time. A length of -1 means no upload is in
        /// progress.
        /// </summary>
        private int additionalDataBuildBoard;
        private int additionalDataBuildLength = -1;
        private StringBuilder additionalDataBuildBuffer = new StringBuilder();

        public MockMultiCalorimeter(TokenBus bus, int ourAddress, int idDevice, int multiIndex, int nCalorimeters, SimulatedTemperatureSource temperatureSource)
            : base(bus, ourAddress, typeof(RPC), createRPCInfo()) {
            // serialNo combines the device id and the multi index. For example, idDevice 100 with
            // multiIndex 2 gives serial 102.
            this.ourAddress = ourAddress;
            serialNo = idDevice + multiIndex;
            devIdStr = "devId:" + idDevice;
            this.multiIndex = multiIndex;
            this.temperatureSource = temperatureSource;
            // The generator is seeded from the address, so each address replays the same noise
            // sequence. It has to exist before the calorimeters are built, because each
            // Calorimeter constructor draws from it through jiggle and passes it to its noisers.
            rnd = new System.Random(5435 + ourAddress);
            // The base class calls idle at this interval. Simulated time is still integrated in
            // one-second slices, whatever the call rate.
            base.IdleInterval = TimeSpan.FromMilliseconds(200);

            calorimeters = new Calorimeter[nCalorimeters];
            for (int b = 0; b < calorimeters.Length; b++) {
                // Boards are numbered from 1, so board b+1 is stored at index b.
                calorimeters[b] = new Calorimeter(this, b + 1);
            }
        }

        public MockMultiCalorimeter(TokenBus bus, int ourAddress, int idDevice1, int idDevice2,
            SimulatedTemperatureSource temperatureSource) : this(bus, ourAddress, -1, 0, 12, temperatureSource) {
            this.serialNo = idDevice1;
            this.devIdStr = "devId:" + idDevice1 + ",devId:" + idDevice2;
        }

        public static MockMultiCalorimeter createCalorimeter(BusEmulator busEmulator, int address, int idDevice,
            int multiIndex, int nCalorimeters, SimulatedTemperatureSource temperatureSource) {
            // Each device gets its own client on the emulated bus at its address. It is registered
            // with the emulator before start so that it is known to the bus once its idle loop
            // runs.
            TokenBus bus = busEmulator.createClient(address);
            MockMultiCalorimeter multical = new MockMultiCalorimeter(bus, address, idDevice, multiIndex, nCalorimeters,
                                                                     temperatureSource);
            busEmulator.AddRemoteDevice(multical);

            multical.start();

            return multical;
        }

        public static MockMultiCalorimeter createTwinCalorimeter(BusEmulator busEmulator, int address, int idDevice1,
            int idDevice2, SimulatedTemperatureSource temperatureSource) {
            TokenBus bus = busEmulator.createClient(address);
            MockMultiCalorimeter multical = new MockMultiCalorimeter(bus, address, idDevice1, idDevice2,
                                                                     temperatureSource);
            busEmulator.AddRemoteDevice(multical);

            multical.start();

            return multical;
        }

        private void setTemperature(double temp) {
            // Sets every board's heatsink, both holders and the ampoule interior to one
            // temperature. idle uses this once, on its first slice.
            for (int b = 0; b < calorimeters.Length; b++) {
                calorimeters[b].setTemperature(temp);
            }
        }

        private static ExtensiveRPCInfo createRPCInfo() {
            ExtensiveRPCInfo info = new ExtensiveRPCInfo();
            info.idProduct = 0x2440;
            info.idRPCServer = 0;
            // (1 << 16) + 1 is 65537, which is 1 in both the upper and the lower 16 bits.
            info.version = (1 << 16) + 1;
            info.location = 1;
            info.slot = 0;
            info.rpcProtocolVersion = (1 << 16) + 1;
            return info;
        }

        #region Ampoule run interface

        private int NumCalorimeters {
            get { return calorimeters.Length; }
        }

        private void EquilibrateMockAmpouleSet() {
            // Each single-component ampoule gives P0 watts at the start and decays with the given
            // time constant in seconds. For example, mockA starts at 0.0001 and falls with a 36000
            // s time constant.
            MockKineticsAmpoule mockA = CreateSingleComponentAmpoule(36000, 0.0001);
            MockKineticsAmpoule mockB = CreateSingleComponentAmpoule(1800000, 0.00007);
            MockKineticsAmpoule mockC = CreateSingleComponentAmpoule(36000 * 60.0, 0.00006);
            // The blends combine scaled copies of two ampoules. mockAB gets an infinite
            // interaction time constant, so its interaction reaction has a rate of zero. mockAC
            // adds an interaction that starts at 0.00003.
            MockKineticsAmpoule mockAB = Blend(0.73, mockA, 0.57, mockB, double.PositiveInfinity, 0);
            MockKineticsAmpoule mockAC = Blend(0.75, mockA, 0.53, mockC, 54000, 0.00003);

            SimTime simTime = GetSimulatedTime();
            // All five ampoules start from the same noisy bath temperature, which is the bath
            // reading plus a random offset of about 0.1.
            double bathTemperature = getBathTemperature(simTime) + sampleGaussianish(0, 0.1, 10);

            // Fixed index assignment, so this method needs at least five calorimeters.
            calorimeters[0].EquilibrateAmpoule(mockA, bathTemperature);
            calorimeters[1].EquilibrateAmpoule(mockB, bathTemperature);
            calorimeters[2].EquilibrateAmpoule(mockC, bathTemperature);
            calorimeters[3].EquilibrateAmpoule(mockAB, bathTemperature);
            calorimeters[4].EquilibrateAmpoule(mockAC, bathTemperature);
        }

        private void MeasureMockAmpouleSet() {
            // Runs over only the first five boards, the ones EquilibrateMockAmpouleSet loads.
            for (int b = 0; b < 5; b++) {
                calorimeters[b].MeasureAmpoule();
            }
        }

        private void RemoveMockAmpouleSet() {
            for (int b = 0; b < 5; b++) {
                calorimeters[b].RemoveAmpoule();
            }
        }

        #endregion

        /// <summary>
        /// Gets the calorimeter by its 1-based board number, or null if there is none
        /// </summary>
        private Calorimeter getCalorimeterFromBoard(int board) {
            // Converts the 1-based board to an array index. For example, board 1 maps to index 0,
            // and board 0 or any board above the count yields null.
            int n = board - 1;
            if (n < 0 || n >= calorimeters.Length) return null;
            return calorimeters[n];
        }

        /// <summary>
        /// Adds sampleCount uniform draws from [-1, 1] and scales the sum. The result is bounded to
        /// mid ± 1.5·stdDev·√sampleCount and has a roughly bell-shaped spread. For example, stdDev
        /// 0.1 with 10 samples stays within about ±0.47.
        /// </summary>
        private double sampleGaussianish(double mid, double stdDev, int sampleCount) {
            double sum = 0;
            for (int k = 0; k < sampleCount; ++k) {
                sum += (rnd.NextDouble() * 2.0 - 1.0);
            }
            return mid + sum * 1.5 * stdDev / System.Math.Sqrt(sampleCount);
        }

        private double jiggle(double value, double percent) {
            // Uniform perturbation of up to ±percent of the value. For example, jiggle(63, 10)
            // returns a value between 56.7 and 69.3.
            double f = (rnd.NextDouble() * 2.0 - 1.0) * value * (percent / 100.0);
            return value + f;
        }

        private double getBathTemperature(SimTime simTime) {
            // Without a temperature source, the bath stays at 25.0 for all time.
            if (temperatureSource == null)
                return DEFAULT_TEMPERATURE;
            else
                return temperatureSource.GetTemperature(simTime);
        }

        private Calorimeter[] calorimeters;

        /// <summary>
        /// One board's state: the heatsink, holder A (which receives the sample ampoule, heater A
        /// power and disturbances) and holder B (which receives only heater B power). Readings come
        /// from each holder's temperature difference to the heatsink.
        /// </summary>
        private class Calorimeter {
            private MockMultiCalorimeter owner;
            /// <summary>
            /// Temperatures are zero until setTemperature runs on the first idle slice.
            /// </summary>
            internal double temperatureHeatsink;

            internal bool isHiGain = true;
            internal RCFilter filterHeaterA = new RCFilter(1);
            internal RCFilter filterHeaterB = new RCFilter(1);

            internal double temperatureAmpouleA;
            internal double temperatureAmpouleB;
            internal double outputHeaterA; 
            internal double outputHeaterB;

            internal IMockAmpoule ampoule;
            internal double ampouleInternalTemperature;
            /// <summary>
            /// Set while an ampoule is exchanging heat with the bath before a measurement.
            /// MeasureAmpoule clears it.
            /// </summary>
            internal bool equilibrating = true;

            private double hwUOffset;

            internal LowFreqNoiser diffNoiser;
            internal LowFreqNoiser nonDiffNoiser;

            /// <summary>
            /// Transient source. Its state is set to a random value when an ampoule is inserted,
            /// measured or removed, and it is then filtered with zero input on every step.
            /// </summary>
            internal RCFilter disturber = new RCFilter(3);

            internal string additionalData = "";
            internal string infoStr;
            internal string typeStr;

            internal int adInputSelect;
            /// <summary>
            /// Chooses which readout idle sends for this board. True means it is included in the
            /// one-second differential report. False means it is sent in the three-second separate
            /// report.
            /// </summary>
            internal bool isMeasuringDifferentially = true;

            /// <summary>
            /// One instance is reused for every call to getNonDifferentialReadout, so each result
            /// must be used before the next call.
            /// </summary>
            private NonDifferentialReadout tmpReadout = new NonDifferentialReadout();

            /// <summary>
            /// Per-board copies of the owner's hardware constants. The constructor replaces them
            /// with values jiggled by ±10 %, so the boards differ slightly from each other.
            /// </summary>
            double hwCalDTBathToDTDt = 0.002083333333333333;
            double hwCalUAToDTDt = 0.0037;
            double hwCalUBToDTDt = 0.0034;
            double hwCalTauA = 60.0;
            double hwCalTauB = 63.0;

            internal Calorimeter(MockMultiCalorimeter owner, int board) {
                this.owner = owner;

                // The default info string uses the board number for both serial fields. For
                // example, board 3 gives "sn:3,snCal:3".
                this.infoStr = "sn:" + board + ",snCal:" + board;
                this.typeStr = "gain:150";

                hwCalDTBathToDTDt = owner.jiggle(owner.hwDTBathToDTDt, 10);
                hwCalUAToDTDt = owner.jiggle(owner.hwUAToDTDt, 10);
                hwCalUBToDTDt = owner.jiggle(owner.hwUBToDTDt, 10);
                hwCalTauA = owner.jiggle(owner.hwTauA, 10);
                hwCalTauB = owner.jiggle(owner.hwTauB, 10);

                diffNoiser = new LowFreqNoiser(owner.hwLowFreqDifferentialNoise, owner.hwLowFreqNoiseTau, owner.rnd);
                nonDiffNoiser = new LowFreqNoiser(owner.hwLowFreqNonDifferentialNoise, owner.hwLowFreqNoiseTau, owner.rnd);
            }

            internal void setTemperature(double temp) {
                this.temperatureHeatsink = temp;
                this.temperatureAmpouleA = temp;
                this.temperatureAmpouleB = temp;
                this.ampouleInternalTemperature = temp;
            }

            internal void setHeater(bool bHeater, int value) {
                // Maps the DA code linearly onto 0..hwDaSpan volts and converts to power with
                // V²/R. For example, code 4095 gives 2.76 V, which is about 0.0382 W into 199.3 Ω,
                // and half that code gives a quarter of that power.
                double d = value * owner.hwDaSpan / 4095;
                double r = d * d / owner.hwHeaterResistance;
                // bHeater true selects side B and false selects side A. setCalibrationHeaterDA and
                // setHeaters both rely on this.
                if (bHeater) {
                    this.outputHeaterB = r;
                }
                else {
                    this.outputHeaterA = r;
                }
            }

            internal void EquilibrateAmpoule(IMockAmpoule ampoule, double ampouleBaseTemperature) {
                // The ampoule starts near the given base temperature, with a small random offset
                // of about 0.01.
                this.ampouleInternalTemperature = ampouleBaseTemperature + owner.sampleGaussianish(0, 0.01, 10);
                this.ampoule = ampoule;
                this.equilibrating = true;
                // A large disturbance at insertion, about 0.1. MeasureAmpoule and RemoveAmpoule
                // use smaller ones.
                this.disturber.Set(owner.sampleGaussianish(0, 0.1, 10));
            }

            internal void MeasureAmpoule() {
                this.equilibrating = false;
                this.disturber.Set(owner.sampleGaussianish(0, 0.001, 10));
            }

            internal void RemoveAmpoule() {
                this.ampoule = null;
                this.disturber.Set(owner.sampleGaussianish(0, 0.01, 10));
            }

            /// <summary>
            /// Advances the board by dt seconds with explicit Euler steps. dTHeatsink is computed
            /// from the temperatures at the start of the step. The holders then move using the old
            /// heatsink temperature, and only after that is the heatsink updated.
            /// </summary>
            internal void iterateHardwareState(SimTime simTime, double dt) {
                double tbath = owner.getBathTemperature(simTime);

                // The holder-to-heatsink differences are divided by the UToDT factors to get the
                // per-side signal voltages that drive the heatsink.
                double dTAmpouleA = (temperatureAmpouleA - temperatureHeatsink) / owner.hwUAToDT;
                double dTAmpouleB = (temperatureAmpouleB - temperatureHeatsink) / owner.hwUBToDT;

                double dTHeatsink = ((tbath - temperatureHeatsink) * hwCalDTBathToDTDt) + 
                    (dTAmpouleA * hwCalUAToDTDt) + (dTAmpouleB * hwCalUBToDTDt);

                // When ampoule bath flow is off, these rates are zero and the holders exchange
                // heat only with the heatsink.
                double ampABathInvTau = owner.hwEnableAmpouleBathFlow ? 1 / owner.hwCalAmpouleABathTau : 0;
                double ampBBathInvTau = owner.hwEnableAmpouleBathFlow ? 1 / owner.hwCalAmpouleBBathTau : 0;

                temperatureAmpouleA += (temperatureHeatsink - temperatureAmpouleA) * dt / hwCalTauA + (tbath - temperatureAmpouleA) * dt * ampABathInvTau;
                temperatureAmpouleB += (temperatureHeatsink - temperatureAmpouleB) * dt / hwCalTauB + (tbath - temperatureAmpouleB) * dt * ampBBathInvTau;
                temperatureHeatsink += dTHeatsink * dt;

                if (this.ampoule != null) {
                    // During equilibration, the ampoule interior also relaxes toward the bath with
                    // hwEquilibrationTau.
                    if (equilibrating) {
                        double ampouleExternalInvTau = 1 / owner.hwEquilibrationTau;
                        ampouleInternalTemperature += (tbath - ampouleInternalTemperature) * dt * ampouleExternalInvTau;
                    }

                    // The interior couples to holder A with a 30 s time constant while
                    // equilibrating and with hwAmpouleInternalTau once measuring. The interior and
                    // the holder move toward each other by the same amount in each step.
                    double ampouleInternalInvTau = equilibrating ? 1.0 / 30.0 : 1 / owner.hwAmpouleInternalTau;
                    ampouleInternalTemperature += (temperatureAmpouleA - ampouleInternalTemperature) * dt * ampouleInternalInvTau;
                    temperatureAmpouleA += (ampouleInternalTemperature - temperatureAmpouleA) * dt * ampouleInternalInvTau;
                }

                double heaterA = filterHeaterA.filter(outputHeaterA, dt);
                double heaterB = filterHeaterB.filter(outputHeaterB, dt);

                double ampouleDTDt = 0;
                // Copies the reference to a local so that a RemoveAmpoule during this step cannot
                // null it between the check and the call.
                IMockAmpoule ampoule = this.ampoule;
                if (ampoule != null) {
                    ampouleDTDt = ampoule.CalculatePowerDt(dt);
                }

                double disturbance = disturber.filter(0, dt);

                // Converts power to a holder temperature rise with hwUToDT·dt/(hwUToP·tau). For
                // example, 0.001 W on side A with tau 63 raises it by about 0.00018 per one-second
                // slice. Only side A receives the ampoule power and the disturbance.
                this.temperatureAmpouleA += (heaterA + ampouleDTDt + disturbance) * owner.hwUAToDT * dt / (owner.hwUToP * hwCalTauA);
                this.temperatureAmpouleB += (heaterB) * owner.hwUBToDT * dt / (owner.hwUToP * hwCalTauB);
            }

            private int uToAD(double u) {
                // The voltage is amplified by hwGain and inverted, then scaled by the span and
                // offset and clamped to 0..1. Zero volts maps to about mid-scale. Full scale is
                // reached near −0.0166 V, and zero near +0.0166 V.
                double ad = -(u) * owner.hwGain / owner.hwAdSpan + owner.hwAdOffset;
                ad = DoubleUtilities.clamp(ad, 0, 1);
                // The clamped fraction becomes an integer count and is then multiplied by ten.
                int adInt = (int)(ad * 429496729.0);
                int a = adInt * 10;
                return a;
            }

            internal bool hasDifferentialReadout() {
                return isMeasuringDifferentially;
            }

            internal int getDifferentialReadout(double time) {
                double dTAmpouleA = (temperatureAmpouleA - temperatureHeatsink) / owner.hwUAToDT;
                // Side B is negated, so dTAmpouleA + dTAmpouleB is the A-minus-B difference
                // signal.
                double dTAmpouleB = -(temperatureAmpouleB - temperatureHeatsink) / owner.hwUBToDT;

                double resultU = 0;
                // Input 0 gives the difference, 1 gives zero, 2 gives side A and 3 gives side B
                // (negated). Any other value leaves resultU at 0. High-frequency noise is added in
                // every case.
                switch (adInputSelect) {
                    case 0:
                            resultU = dTAmpouleA + dTAmpouleB;
                            resultU += diffNoiser.Sample(time);
                            break;
                    case 1:
                        resultU = 0;
                        break;
                    case 2:
                        resultU = dTAmpouleA;
                        resultU += nonDiffNoiser.Sample(time);
                        break;
                    case 3:
                        resultU = dTAmpouleB;
                        resultU += nonDiffNoiser.Sample(time);
                        break;

                }

                // Adds high-frequency noise scaled down by hwUToP, averaged from 5 uniform draws,
                // before AD conversion.
                int a = uToAD(resultU + owner.sampleGaussianish(hwUOffset, owner.hwHiFreqDifferentialNoise/owner.hwUToP, 5));
                return a;
            }

            internal bool hasNonDifferentialReadout() {
                return !isMeasuringDifferentially;
            }

            internal NonDifferentialReadout getNonDifferentialReadout(double time) {
                double dTAmpouleA = (temperatureAmpouleA - temperatureHeatsink) / owner.hwUAToDT;
                double dTAmpouleB = -(temperatureAmpouleB - temperatureHeatsink) / owner.hwUBToDT;

                // All three channels are produced at once: the difference with differential noise,
                // and each side with its own draw of non-differential noise.
                double resultU = dTAmpouleA + dTAmpouleB;
                resultU += diffNoiser.Sample(time);

                dTAmpouleA += nonDiffNoiser.Sample(time);
                dTAmpouleB += nonDiffNoiser.Sample(time);

                // Side channels get the larger high-frequency noise level, and the difference
                // channel gets the smaller one.
                tmpReadout.diff = uToAD(resultU + owner.sampleGaussianish(hwUOffset, owner.hwHiFreqDifferentialNoise/owner.hwUToP, 5));
                tmpReadout.A = uToAD(dTAmpouleA + owner.sampleGaussianish(hwUOffset, owner.hwHiFreqNonDifferentialNoise/owner.hwUToP, 5));
                tmpReadout.B = uToAD(dTAmpouleB + owner.sampleGaussianish(hwUOffset, owner.hwHiFreqNonDifferentialNoise/owner.hwUToP, 5));
                return tmpReadout;
            }
        }

        #region Kinetics Ampoule class

        /// <summary>
        /// Anything that can be placed in a calorimeter. It returns the power for one step of dt
        /// seconds.
        /// </summary>
        private interface IMockAmpoule {
            double CalculatePowerDt(double dt);
        }

        /// <summary>
        /// Mass-action kinetics model. Each reaction i has rate constant ks[i], enthalpy dHs[i] and
        /// a stoichiometry row over the shared concs vector.
        /// </summary>
        private class MockKineticsAmpoule : IMockAmpoule {
            internal double[] ks;
            internal double[] dHs;
            internal double[][] stoichiometries;
            internal double[] concs;

            internal MockKineticsAmpoule(double k, double dH, double[] stoich, double[] initialConcs) {
                this.ks = new double[] { k };
                this.dHs = new double[] { dH };
                this.stoichiometries = new double[1][];
                this.stoichiometries[0] = stoich;
                this.concs = initialConcs;
            }

            internal MockKineticsAmpoule(double[] ks, double[] dHs, double[][] stoichs, double[] initialConcs) {
                this.ks = ks;
                this.dHs = dHs;
                this.stoichiometries = stoichs;
                this.concs = initialConcs;
            }

            /// <summary>
            /// For each reaction, the rate is k times the dot product of its stoichiometry with
            /// concs. Each concentration then changes by −stoich·rate·dt, and rate·dH is added to
            /// the power. Reactions are applied in order, so later ones see concentrations already
            /// changed by earlier ones in the same step.
            /// </summary>
            private double Iterate(double dt) {
                double totpow = 0;
                for (int i = 0; i < ks.Length; ++i) {
                    double[] stoich = stoichiometries[i];
                    double productSum = 0;
                    int j;
                    for (j = 0; j < stoich.Length; ++j) {
                        productSum += stoich[j] * concs[j];
                    }

                    double rate = productSum * ks[i];
                    for (j = 0; j < stoich.Length; ++j) {
                        concs[j] += -stoich[j] * rate * dt;
                    }
                    totpow += rate * dHs[i];
                }
                return totpow;
            }


            #region IMockAmpoule Members

            /// <summary>
            /// Each call advances the concentrations, so calling it twice per step would run the
            /// reaction twice as fast.
            /// </summary>
            public double CalculatePowerDt(double dt) {
                double totpow = Iterate(dt);

                return totpow;
            }

            #endregion
        }

        #endregion

        #region Blend and Single component ampoule creation

        private MockKineticsAmpoule CreateSingleComponentAmpoule(double timeConstant, double P0) {
            // Concentrations start at 1 for the reactant and 0 for the product. The product row
            // coefficient is 1e-6, so the product barely affects the rate.
            double[] ampoule = new double[] { 1.0, 0 };
            double[] reaction = new double[] { -1, 1.0e-6 };

            double k = 1 / timeConstant;
            // dH is chosen so the starting power equals P0. The rate is k·(−1·1), so dH = −P0/k.
            // For example, τ 36000 and P0 1e-4 give dH −3.6, and a starting power of 1e-4 that
            // decays as the reactant runs out.
            double dH = P0 / (k * ampoule[0] * reaction[0]);
            return new MockKineticsAmpoule(k, dH, reaction, ampoule);
        }


        private MockKineticsAmpoule Blend(double concScale1, MockKineticsAmpoule ampoule1, double concScale2, MockKineticsAmpoule ampoule2, double interactionTimeConstant, double P0) {
            double[] ampoule1Concs = ampoule1.concs;
            double[] ampoule2Concs = ampoule2.concs;

            // The combined concentration vector is ampoule 1's entries, then ampoule 2's, then one
            // new interaction product slot that starts at 0. New arrays are made, so the blend
            // does not share concentrations with its sources.
            int concsLength = ampoule1Concs.Length + ampoule2Concs.Length + 1;
            int concIndex = 0;
            double[] newConcs = new double[concsLength];
            for (int k = 0; k < ampoule1Concs.Length; k++) {
                newConcs[concIndex] = ampoule1Concs[k] * concScale1;
                concIndex++;
            }
            for (int k = 0; k < ampoule2Concs.Length; k++) {
                newConcs[concIndex] = ampoule2Concs[k] * concScale2;
                concIndex++;
            }

            double[][] stoichs1 = ampoule1.stoichiometries;
            double[][] stoichs2 = ampoule2.stoichiometries;

            int reactionCount = stoichs1.Length + stoichs2.Length + 1;
            double[][] stoichs = new double[reactionCount][];
            double[] ks = new double[reactionCount];
            double[] dHs = new double[reactionCount];

            concIndex = 0;
            for (int k = 0; k < stoichs1.Length; k++) {
                double[] stoich1 = stoichs1[k];
                // Each row is widened to the full length. Ampoule 1 rows keep their positions, and
                // ampoule 2 rows are shifted by ampoule 1's length.
                double[] stoich = new double[concsLength];
                for (int j = 0; j < stoich1.Length; j++) {
                    stoich[j] = stoich1[j];
                }

                stoichs[concIndex] = stoich;
                ks[concIndex] = ampoule1.ks[k];
                dHs[concIndex] = ampoule1.dHs[k];
                concIndex++;
            }
            for (int k = 0; k < stoichs2.Length; k++) {
                double[] stoich2 = stoichs2[k];
                double[] stoich = new double[concsLength];
                for (int j = 0; j < stoich2.Length; j++) {
                    stoich[j + ampoule1Concs.Length] = stoich2[j];
                }
                stoichs[concIndex] = stoich;
                ks[concIndex] = ampoule2.ks[k];
                dHs[concIndex] = ampoule2.dHs[k];

                concIndex++;
            }

            // Create last reaction Interaction
            double[] interactionReaction = new double[concsLength];
            // The interaction consumes the first species of each source and feeds the last slot.
            // For mockAC, the concentrations are {0.75, 0, 0.53, 0, 0} and this row is {-1, 0, -1,
            // 0, 1e-6}.
            interactionReaction[0] = -1;
            interactionReaction[ampoule1Concs.Length] = -1;
            interactionReaction[concsLength - 1] = 1.0e-6;
            stoichs[concIndex] = interactionReaction;
            // An infinite time constant gives k = 0, which makes the interaction inactive with dH
            // 0.
            double interactionKk = double.IsInfinity(interactionTimeConstant) ? 0 : 1 / (2 * interactionTimeConstant);
            ks[concIndex] = interactionKk;
            if (interactionKk != 0) {
                double productSum = 0;
                for (int k = 0; k < concsLength; k++) {
                    productSum += newConcs[k] * interactionReaction[k];
                }

                // dH is chosen so the interaction's starting power is P0. For mockAC, productSum
                // is −1.28 and k is 1/108000, so k·productSum·dH equals 0.00003 at the start.
                double interactiondH = P0 / (interactionKk * productSum);
                dHs[concIndex] = interactiondH;
            }
            else {
                dHs[concIndex] = 0;
            }

            return new MockKineticsAmpoule(ks, dHs, stoichs, newConcs);
        }

        #endregion

        #region Noise classes

        /// <summary>
        /// Holds the three counts of a separate report: the difference channel and each side.
        /// </summary>
        private class NonDifferentialReadout {
            internal int diff;
            internal int A;
            internal int B;
        }

        /// <summary>
        /// Slowly wandering noise made by passing uniform random input through an RC filter with
        /// the given time constant.
        /// </summary>
        private class LowFreqNoiser {
            private double noise;
            private double timeConstant;
            private System.Random rnd;
            private DoubleDelta deltaTimer = new DoubleDelta();

            private RCFilter rcFilter;

            internal LowFreqNoiser(double noise, double timeConstant, System.Random rnd) {
                this.noise = noise;
                this.timeConstant = timeConstant;
                this.rnd = rnd;
                this.rcFilter = new RCFilter(timeConstant);
                this.rcFilter.Set(0);
            }

            internal double Sample(double time) {
                // If no time has passed since the previous sample, the current filtered value is
                // returned and no new random input is drawn.
                double dt = deltaTimer.delta(time);
                if (dt <= 0) {
                    return rcFilter.Get();
                }

                // Input amplitude grows with √(timeConstant/dt), so the filtered noise level
                // depends less on the sample rate. For example, τ 20 and dt 1 give an input
                // amplitude of about 8.94·noise.
                double samplePeriod = timeConstant / dt;
                double noiseAmplitude = 2.0 * noise * System.Math.Sqrt(samplePeriod);
                double rndNoiseInput = (rnd.NextDouble() * 2.0 - 1.0) * noiseAmplitude;

                double output = rcFilter.filter(rndNoiseInput, dt);
                return output;
            }
        }

        #endregion

        #region RPC

        public class RPC : MultiCalorimeterServerRPC {
            private MockMultiCalorimeter owner;

            int[] tmpHeaterOutputs = new int[12];

            /// <summary>
            /// The device passed in must be a MockMultiCalorimeter. Storing this object in
            /// owner.rpc is what allows idle to start sending readouts.
            /// </summary>
            public RPC(MockRemoteDevice device, ReceiverSocket receiver) : base(receiver) {
                this.owner = (MockMultiCalorimeter)device;
                this.owner.rpc = this;
            }

            public override void SetReportEnable(string name, bool enable) {
            }

            public override void selectMeasurementInput(int board, bool bHeater, int operation) {
            }

            /// <summary>
            /// Switches the board between the one-second differential report and the three-second
            /// separate report. Unknown boards are ignored.
            /// </summary>
            public override void setDifferentialMeasurement(int board, bool useDifferentialMeasurement) {
                Calorimeter cal = owner.getCalorimeterFromBoard(board);
                if (cal != null) {
                    cal.isMeasuringDifferentially = useDifferentialMeasurement;
                }
            }

            public override void setLed(int board, bool on) {
            }

            public override void setupInputAmplifier(int board, float current, float voltage) {
            }


            public override void setCalibrationHeaterDA(int board, bool bHeater, int value) {
                Calorimeter cal = owner.getCalorimeterFromBoard(board);
                if (cal != null) {
                    cal.setHeater(bHeater, value);
                }
            }

            /// <summary>
            /// Bit k of mask selects board k+1 and gives it heater value k+1. Bit k of side selects
            /// heater B when set and heater A when clear. For example, mask 0b101 with side 0b100
            /// sets board 1 heater A from heater1 and board 3 heater B from heater3.
            /// </summary>
            public override void setHeaters(int mask, int side, int heater1, int heater2, int heater3, int heater4,
                                            int heater5, int heater6, int heater7, int heater8, int heater9,
                                            int heater10, int heater11, int heater12) {
                tmpHeaterOutputs[0] = heater1;
                tmpHeaterOutputs[1] = heater2;
                tmpHeaterOutputs[2] = heater3;
                tmpHeaterOutputs[3] = heater4;
                tmpHeaterOutputs[4] = heater5;
                tmpHeaterOutputs[5] = heater6;
                tmpHeaterOutputs[6] = heater7;
                tmpHeaterOutputs[7] = heater8;
                tmpHeaterOutputs[8] = heater9;
                tmpHeaterOutputs[9] = heater10;
                tmpHeaterOutputs[10] = heater11;
                tmpHeaterOutputs[11] = heater12;

                int calCount = owner.NumCalorimeters;
                // Only the first NumCalorimeters mask bits are examined, and higher bits are
                // ignored.
                for (int k = 0; k < calCount; k++) {
                    if ((mask & (1 << k)) != 0) {
                        Calorimeter cal = owner.getCalorimeterFromBoard(k+1);
                        if (cal != null) {
                            bool bHeater = (side & (1 << k)) != 0;
                            cal.setHeater(bHeater, tmpHeaterOutputs[k]);
                        }
                    }
                }
            }

            /// <summary>
            /// The selected input only matters to getDifferentialReadout. Out-of-range boards are
            /// ignored.
            /// </summary>
            public override void selectAdInput(int board, int input) {
                int n = board - 1;
                if (n >= 0 && n < owner.calorimeters.Length) {
                    owner.calorimeters[n].adInputSelect = input;
                }
            }

            public override void setSwitchDelay(int switchDelay) {
            }

            public override int GetADRegister(int board, int ic, int reg) {
                return 0;
            }

            public override void SetADRegister(int board, int ic, int reg, int val) {
            }

            /// <summary>
            /// Twelve low bits set, one for each AD report slot.
            /// </summary>
            public override int GetValidADsMask() {
                return 0xFFF;
            }

            public override string ReadInfo(int board) {
                // Board 0 describes the device itself. Any other board returns that calorimeter's
                // info string.
                if (board == 0) {
                    return "adr:" + owner.ourAddress + "," + owner.devIdStr + ",sn:" + owner.serialNo + ",multiIndex:" + owner.multiIndex;
                }
                else {
                    return owner.calorimeters[board - 1].infoStr;
                }
            }

            public override void WriteInfo(int board, string info) {
                if (board == 0) {
                    // Board 0 accepts device ids parsed from the text. An empty result changes
                    // nothing, two or more ids keep only the first two, and serialNo stays as it
                    // was.
                    int[] ids = DeviceUtil.parseDeviceIds(info);
                    if (ids.Length == 0) return;
                    if (ids.Length > 1) {
                        owner.devIdStr = "devId:" + ids[0] + ",devId:" + ids[1];
                        return;
                    }
                    owner.devIdStr = "devId:" + ids[0];
                }
                else {
                    owner.calorimeters[board - 1].infoStr = info;
                }
            }

            public override string ReadType(int board) {
                if (board == 0) {
                    return "";
                }
                else {
                    return owner.calorimeters[board - 1].typeStr;
                }
            }

            public override void WriteType(int board, string type) {
                if (board == 0) {
                    return;
                }
                else {
                    owner.calorimeters[board - 1].typeStr = type;
                }
            }

            public override String ReadAdditionalData(int board, int offset, int length) {
                Calorimeter cal = owner.getCalorimeterFromBoard(board);
                // Returns a window of the stored data. For example, with 10 characters stored,
                // offset 8 and length 5 give 2 characters, and offset 12 gives "".
                int actLen = Math.Min(length, (cal.additionalData.Length - offset));
                
                if (actLen < 0)
                    actLen = 0;
                if (actLen == 0)
                    return "";
                String s = cal.additionalData.Substring(offset, actLen);
                return s;
            }

            /// <summary>
            /// Starts an upload: it records the target board and the announced length and discards
            /// any earlier partial buffer.
            /// </summary>
            public override void BeginAdditionalData(int board, int length) {
                owner.additionalDataBuildBoard = board;
                owner.additionalDataBuildLength = length;
                owner.additionalDataBuildBuffer = new StringBuilder();
            }

            public override void AddAdditionalData(string str) {
                owner.additionalDataBuildBuffer.Append(str);
            }

            public override void EndAdditionalData() {
                Calorimeter cal = owner.getCalorimeterFromBoard(owner.additionalDataBuildBoard);
                // The data is stored only if the appended text has exactly the announced length.
                // The upload state is reset in either case, so the next upload has to start with
                // Begin.
                if (owner.additionalDataBuildLength == owner.additionalDataBuildBuffer.Length) {
                    cal.additionalData = owner.additionalDataBuildBuffer.ToString();
                }
                owner.additionalDataBuildLength = -1;
                owner.additionalDataBuildBuffer = new StringBuilder();
            }

            public override void SetGreenFrontpanelLed(bool on) {
            }
        }

        #endregion

        private SimulatedTemperatureSource temperatureSource;
        /// <summary>
        /// Stays null until the RPC constructor sets it. Until then idle only advances the
        /// simulation.
        /// </summary>
        private RPC rpc;

        /// <summary>
        /// The boards are set to the bath temperature on the first one-second slice, not at
        /// construction, because the source is read at simulated time.
        /// </summary>
        private bool m_hasInitializedTemperature = false;

        protected override void idle() {
            try {
                SimTime simTime = GetSimulatedTime();

                // The first call has no previous time, so it only records the current time without
                // stepping.
                double dt = hasTimeLastIter ? simTime.Value - timeLastIter : 0;

                double simSlice = 1.0;
                // Consumes whole one-second slices and carries the remainder forward by setting
                // timeLastIter to now minus the leftover. For example, last 10.0 and now 12.7 step
                // the boards at 10.0 and 11.0 and leave timeLastIter at 12.0.
                while (dt >= simSlice) {
                    timeLastIter = simTime.Value - dt;

                    SimTime simpleSimTime = new SimTime(timeLastIter);
                    if (!m_hasInitializedTemperature) {
                        double startingTemp = getBathTemperature(simpleSimTime);
                        setTemperature(startingTemp);
                        m_hasInitializedTemperature = true;
                    }

                    for (int i = 0; i < calorimeters.Length; i++) {
                        Calorimeter cal = calorimeters[i];
                        cal.iterateHardwareState(simpleSimTime, simSlice);
                    }
                    dt -= simSlice;
                    timeLastIter = simTime.Value - dt;
                }
                timeLastIter = simTime.Value - dt;
                hasTimeLastIter = true;

                if (rpc != null) {
                    // The differential report is sent when more than one simulated second has
                    // passed since the last one. Only boards in differential mode fill their slot
                    // and set their mask bit, so the other slots keep older values that the mask
                    // marks as not current.
                    if (timeLastIter - timeLastRawReport > 1.0) {
                        int[] adVec = tmpAdVec;
                        int mask = 0;

                        for (int i = 0; i < calorimeters.Length; i++) {
                            Calorimeter cal = calorimeters[i];
                            if (cal.hasDifferentialReadout()) {
                                adVec[i] = cal.getDifferentialReadout(timeLastIter);
                                mask |= 1 << i;
                            }
                        }

                        rpc.DifferentialADReadout(timeLastIter, mask
                            , adVec[0], adVec[1], adVec[2], adVec[3]
                            , adVec[4], adVec[5], adVec[6], adVec[7]
                            , adVec[8], adVec[9], adVec[10], adVec[11]
                            );
                        timeLastRawReport = timeLastIter;
                    }

                    // The separate report is sent when more than three seconds have passed. Each
                    // board in non-differential mode is sent on its own with its 1-based board
                    // number.
                    if (timeLastIter - timeLastSeparateReport > 3.0) {
                        for (int i = 0; i < calorimeters.Length; i++) {
                            Calorimeter cal = calorimeters[i];
                            if (cal.hasNonDifferentialReadout()) {
                                NonDifferentialReadout readout = cal.getNonDifferentialReadout(timeLastIter);
                                rpc.SeparateADReadout(timeLastIter, i + 1, readout.diff, readout.A, readout.B);
                            }
                        }
                        timeLastSeparateReport = timeLastIter;
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Simulated time of the last completed slice boundary, and the times of the last
        /// differential and separate reports. All start at zero.
        /// </summary>
        double timeLastIter;
        bool hasTimeLastIter;
        double timeLastRawReport;
        double timeLastSeparateReport;


        /// <summary>
        /// The single generator shared by the device, its boards and their noisers, so draw order
        /// affects every value after it.
        /// </summary>
        private System.Random rnd;
    }
}
