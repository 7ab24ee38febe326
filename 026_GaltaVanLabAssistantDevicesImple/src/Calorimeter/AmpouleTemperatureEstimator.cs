/*
 * Estimates the temperatures of two ampoules from thermopile voltages and from heatsink and bath
 * temperatures, then reports them to the supervisor server. Input methods push timestamped values
 * into two multi-column samplers under a lock. When a sampler raises SampleAssembled with a full
 * row, its handler runs only if ProcessNonDifferential has the sense that handler needs. Both
 * paths first smooth the heatsink temperature through one shared model-driven filter and shared
 * previous-value fields. They then derive ampoule B and set A as B plus the differential voltage
 * times a calibrated constant.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
    using System;

    using GaltaVan.LabAssistant.Util;
    using GaltaVan.LabAssistant.Util.Filter;
    using GaltaVan.Util;
    using GaltaVan.Util.StdMath;

    public class AmpouleTemperatureEstimator {
        private const double DefaultDifferentialTimeConstant = 20;
        /// <summary>
        /// Time constant of ampoule B's output RC filter.
        /// </summary>
        private const double DefaultNonDifferentialTimeConstant = 300;
        /// <summary>
        /// Initial time constant of heatsinkFilter, which each filtering pass overwrites. It is
        /// also the memory of the B estimator's fit: with dt = 10 s, older rows are scaled by
        /// exp(-10/600) ≈ 0.983 per step.
        /// </summary>
        private const double DefaultHeatcapacityEstimationTimeConstant = 600;

        /// <summary>
        /// Multiplier in the B estimator's consistency test. A rate of 0.001 K/s counts as expected
        /// only if the estimate lies within 1 K of the server's temperature.
        /// </summary>
        private const double HeatsinkTimeConstantThreshold = 1000;

        /// <summary>
        /// Pair of ampoule temperatures handed to ReportAmpouleTemperatures.
        /// </summary>
        internal struct AmpouleTemperature {
            internal double temperatureAmpouleA;
            internal double temperatureAmpouleB;
            internal AmpouleTemperature(double temperatureAmpouleA, double temperatureAmpouleB) {
                this.temperatureAmpouleA = temperatureAmpouleA;
                this.temperatureAmpouleB = temperatureAmpouleB;
            }
        }

        /// <summary>
        /// Shared by both FilterTempHeatsink overloads. Each call rewrites its time constant from
        /// the bath coupling constant before filtering.
        /// </summary>
        private ModeledFilter heatsinkFilter = new ModeledFilter(DefaultHeatcapacityEstimationTimeConstant);
        
#region estimation
        /// <summary>
        /// Produces a filtered ampoule B temperature for the non-differential path. The raw
        /// estimate is the heatsink temperature plus uB times the owner's uB constant. A
        /// least-squares fit learns a gain that turns this offset into a rate of change, and that
        /// rate pre-shifts the RC filter before each filter step.
        /// </summary>
        private class AmpouleBEstimator {
            private AmpouleTemperatureEstimator owner;
            private TemperatureConstant DTBathToDTDtConstant;
            private TemperatureConstant uBToDTDtConstant;

            private double timeConstantSolver = DefaultHeatcapacityEstimationTimeConstant;
            private double timeConstantFilter = DefaultNonDifferentialTimeConstant;
            

            /// <summary>
            /// Previous raw estimate, used by Iterate to form a rate of change. Reset does not
            /// clear it.
            /// </summary>
            internal double lastApproxTemperatureAmpouleB;

            private DoubleDelta deltaTimer = new DoubleDelta();
            /// <summary>
            /// One-parameter fit in which each row regresses the observed rate of the raw estimate
            /// on uB's temperature offset.
            /// </summary>
            private LeastSquareFitter fitter = new LeastSquareFitter(1);
            private RCFilter filterTemperatureAmpouleB;
            /// <summary>
            /// Reused buffer for the single regressor, so adding a row allocates nothing.
            /// </summary>
            private double[] tmpLine = new double[1];
            internal AmpouleBEstimator(AmpouleTemperatureEstimator owner,
                TemperatureDynamicsParameters tempDynPars) {
                this.owner = owner;
                DTBathToDTDtConstant = tempDynPars.DTBathToDTDt;
                uBToDTDtConstant = tempDynPars.uBToDTDt;
                filterTemperatureAmpouleB = new RCFilter(timeConstantFilter);
            }
            /// <summary>
            /// Restarts the fit, the interval timer and the output filter, so the next Iterate
            /// starts without a learned gain.
            /// </summary>
            internal void Reset() {
                fitter.beginFit();
                deltaTimer.reset();
                filterTemperatureAmpouleB.resetFilter();
            }
            // Returns a filtered valued of ampoule B's temperature
            internal double Iterate(AbsTime absTime, double uB, double temperatureHeatsink) {
                double time = absTime.ToDouble();
                double dt = deltaTimer.delta(time);
                
                // With no constant, or a NaN value, the factor is 0 and the estimate collapses to
                // the heatsink temperature.
                double uBToDTDt_curr = evaluateConstant(owner.uBToDTConstant, 0, absTime);
                double dTB_Dt = uB * uBToDTDt_curr;
                double temperatureB_est = temperatureHeatsink + dTB_Dt;
                // A rate needs a positive interval. Without one, the filter is only stepped with
                // the new estimate.
                if (dt > 0) {
                    // Rate of the raw estimate: going from 25.000 to 25.002 over dt = 2 s gives
                    // 0.001 per second.
                    double estTempAmpoulePart = (temperatureB_est - lastApproxTemperatureAmpouleB) / dt;
                    double actTemp = owner.server.getTemperature(absTime);
                    double estTempDifference = (temperatureB_est - actTemp);
                    // A step is expected when its rate, projected over
                    // HeatsinkTimeConstantThreshold seconds, exceeds the gap to the server's
                    // temperature. Only unexpected steps become fit rows.
                    bool isExpected = Math.Abs(estTempAmpoulePart * HeatsinkTimeConstantThreshold) 
                        > Math.Abs(estTempDifference);
                    if(!isExpected) {
                        tmpLine[0] = dTB_Dt;
                        // Older rows are down-weighted before each new row, so the fit tracks the
                        // recent past with timeConstantSolver as its memory.
                        fitter.scale(Math.Exp(-dt / timeConstantSolver));
                        fitter.addLine(tmpLine, estTempAmpoulePart, dt, false);
                    }
                    // The fit is solved on every step, even when no row was added, so the last
                    // gain keeps being applied.
                    double[] fitRslt = fitter.solve();
                    // With a valid gain, the filter is shifted by gain*offset*dt and then filtered
                    // toward the estimate. With a null or invalid result, it is set straight to
                    // the estimate.
                    if (fitRslt != null && fitRslt[0].IsValid()) {
                        double fittedTemperatureAmpolePart = fitRslt[0] * dTB_Dt;
                        double ampouleShift = fittedTemperatureAmpolePart * dt;
                        filterTemperatureAmpouleB.shift(ampouleShift);
                        filterTemperatureAmpouleB.filter(temperatureB_est, dt);
                    } else {
                        filterTemperatureAmpouleB.Set(temperatureB_est);
                    }
                } else {
                    filterTemperatureAmpouleB.filter(temperatureB_est, dt);
                }
                lastApproxTemperatureAmpouleB = temperatureB_est;
                return filterTemperatureAmpouleB.Get();
            }
        }
#endregion estimation

        /// <summary>
        /// Supplies time conversion, dynamics parameters and temperature readings, and receives the
        /// reports.
        /// </summary>
        private CalorimeterSupervisorServer server;
        private AmpouleBEstimator ampouleBEstimator;

        TemperatureConstant DTBathToDTDtConstant;
        TemperatureConstant uAToDTDtConstant;
        TemperatureConstant uBToDTDtConstant;

        TemperatureConstant uAToDTConstant;
        TemperatureConstant uBToDTConstant;

        /// <summary>
        /// Bath and heatsink values from the previous heatsink filtering step. They are null until
        /// the first step, which seeds them with the current readings so that step sees no bath
        /// change.
        /// </summary>
        double? m_tempBathLast_heatsinkFilt;
        double? m_tempHeatsinkLast;

        /// <summary>
        /// Builds two samplers. The non-differential one collects all five signals; the
        /// differential one collects only the differential voltage and the two temperatures. The
        /// dynamics constants are read once, here.
        /// </summary>
        internal AmpouleTemperatureEstimator(CalorimeterSupervisorServer server) {
            this.server = server;

            multiSampler = new MultiSampler(0);
            multiSampler.AddColumn("uA", true);
            multiSampler.AddColumn("uB", true);
            multiSampler.AddColumn("uAMinusB", true);
            multiSampler.AddColumn("temperatureHeatsink", true);
            multiSampler.AddColumn("temperatureBath", false);
            multiSampler.SampleOnInput = true;
            multiSampler.SampleAssembled += MultiSampler_SampleAssembled;

            diffMultiSampler = new MultiSampler(0);
            diffMultiSampler.AddColumn("uAMinusB", true);
            diffMultiSampler.AddColumn("temperatureHeatsink", true);
            diffMultiSampler.AddColumn("temperatureBath", false);


            diffMultiSampler.SampleOnInput = true;
            diffMultiSampler.SampleAssembled += DiffMultiSampler_SampleAssembled;

            TemperatureDynamicsParameters tempDynPars = server.getTemperatureDynamicsParameters();

            DTBathToDTDtConstant = tempDynPars.DTBathToDTDt;
            uAToDTDtConstant = tempDynPars.uAToDTDt;
            uBToDTDtConstant = tempDynPars.uBToDTDt;

            uAToDTConstant = tempDynPars.uAToDT;
            uBToDTConstant = tempDynPars.uBToDT;

            ampouleBEstimator = new AmpouleBEstimator(this, tempDynPars);
        }

        internal void start() {
        }

        bool isCollectingNonDiffSignal;
        /// <summary>
        /// The getter and setter both invert isCollectingNonDiffSignal. A real change clears both
        /// samplers, so rows buffered in the previous mode are dropped.
        /// </summary>
        internal bool UsingDifferentialMeasurement {
            get {
                lock (this) {
                    return !isCollectingNonDiffSignal;
                }
            }
            set {
                lock (this) {
                    var old = isCollectingNonDiffSignal;
                    isCollectingNonDiffSignal = !value;
                    if (old != isCollectingNonDiffSignal) {
                        multiSampler.ClearHistory();
                        diffMultiSampler.ClearHistory();
                    }
                }
            }
        }

        /// <summary>
        /// Converts device time to absolute time through the RPC client.
        /// </summary>
        private AbsTime ToAbsTime(double time){
            return server.calorimeterRPC.toAbsTime(time);
        }

        MultiSampler multiSampler;
        MultiSampler diffMultiSampler;
        /// <summary>
        /// The differential voltage goes to both samplers because both paths need it for ampoule A.
        /// </summary>
        internal void inputDifferentialSignal(double time,      double uAMinusB) {
            lock (this) {
                var absTime = ToAbsTime(time);
            	multiSampler.Input("uAMinusB", absTime, uAMinusB);
            	diffMultiSampler.Input("uAMinusB", absTime, uAMinusB);
            }
        }

        bool nonDiffOutOfRange;
        internal void inputNonDifferentialSignal(double time, double uA, double uB, bool outOfRange) {
            lock (this) {
                // The out-of-range flag from the latest non-differential reading gates the
                // non-differential path through ProcessNonDifferential. Its voltages are still
                // sampled.
                nonDiffOutOfRange = outOfRange;
                var absTime = ToAbsTime(time);
            	multiSampler.Input("uA", absTime, uA);
            	multiSampler.Input("uB", absTime, uB);
            }
        }

        /// <summary>
        /// Both temperatures go to both samplers, so whichever path is active has them.
        /// </summary>
        internal void InputHeatsinkTemperature(AbsTime time, double temperatureHeatsink) {
            lock (this) {
                multiSampler.Input("temperatureHeatsink", time, temperatureHeatsink);
                diffMultiSampler.Input("temperatureHeatsink", time, temperatureHeatsink);
            }
        }

        internal void InputBathTemperature(AbsTime time, double bathTemperature) {
            lock (this) {
                multiSampler.Input("temperatureBath", time, bathTemperature);
                diffMultiSampler.Input("temperatureBath", time, bathTemperature);
            }
        }

        /// <summary>
        /// Heatsink filter for the non-differential path. The modeled derivative adds uA and uB
        /// terms to the bath coupling, and the filter time constant is a tenth of the heatsink time
        /// constant.
        /// </summary>
        private double FilterTempHeatsink(AbsTime time, double tempHeatsink,
            double uA, double uB,
            double tempBath) {            
            double dHeatsinkdT_bath = evaluateConstant(DTBathToDTDtConstant, 0.0, time);
            // A zero coupling, from a missing or NaN constant, returns the raw reading and leaves
            // the stored previous values untouched. It also keeps the division by the coupling
            // below from running.
            if (dHeatsinkdT_bath == 0) {
                return tempHeatsink;
            }

            double d_dTdt_uA = evaluateConstant(uAToDTDtConstant, 0.0, time);
            double d_dTdt_uB = evaluateConstant(uBToDTDtConstant, 0.0, time);

            if (!m_tempBathLast_heatsinkFilt.HasValue) {
                m_tempBathLast_heatsinkFilt = tempBath;
            }
            if (!m_tempHeatsinkLast.HasValue) {
                m_tempHeatsinkLast = tempHeatsink;
            }

            // Example: coupling 0.001 /s, bath 25.0, previous heatsink 24.9 and zero voltages give
            // 0.001*0.1 = 0.0001 per second.
            double heatsinkTemperatureTimeDerivative = dHeatsinkdT_bath * (tempBath - m_tempHeatsinkLast.Value)
                + d_dTdt_uA * uA + d_dTdt_uB * uB;

            // The interval is peeked, so the corrected derivative uses the dt that Filter will
            // then apply.
            double deltaTime = heatsinkFilter.PeekDeltaTime(time);

            double estimatedHeatsinkTemperatureTimeDerivative;
            if (deltaTime > 0) {
                double hsDTStatePredictNoCorr = heatsinkTemperatureTimeDerivative * deltaTime;
                // For a positive interval, CalculateImprovedDState refines the predicted change
                // from the heatsink-bath gap and the bath change. The result is then turned back
                // into a rate.
                double hsDTStateCorrectionFactor = DiffIteratorUtil.CalculateImprovedDState(deltaTime,
                    hsDTStatePredictNoCorr,
                    m_tempHeatsinkLast.Value - m_tempBathLast_heatsinkFilt.Value,
                    tempBath  - m_tempBathLast_heatsinkFilt.Value,
                    dHeatsinkdT_bath);
                estimatedHeatsinkTemperatureTimeDerivative = hsDTStateCorrectionFactor / deltaTime;

            } else {
                estimatedHeatsinkTemperatureTimeDerivative = heatsinkTemperatureTimeDerivative;
            }
            // Example: coupling 0.001 /s gives a 1000 s heatsink time constant, so this filter
            // runs at 100 s.
            double heatsinkTemperatureTimeConstant = 1.0 / dHeatsinkdT_bath;

            heatsinkFilter.TimeConstant = heatsinkTemperatureTimeConstant / 10;
            double tempHeatsinkFiltered = heatsinkFilter.Filter(time, tempHeatsink,
                estimatedHeatsinkTemperatureTimeDerivative);
            // Previous values are updated only after filtering, because the derivative above needs
            // the prior step's readings.
            m_tempBathLast_heatsinkFilt = tempBath;
            m_tempHeatsinkLast = tempHeatsink;
            return tempHeatsinkFiltered;
        }

        /// <summary>
        /// Differential-path variant. The derivative uses bath coupling only, and the filter time
        /// constant is one hundredth of the heatsink time constant, for example 10 s for coupling
        /// 0.001 /s.
        /// </summary>
        private double FilterTempHeatsink(AbsTime time, double tempHeatsink,
            double tempBath) {           
            double dHeatsinkdT_bath = evaluateConstant(DTBathToDTDtConstant, 0.0, time);
            if (dHeatsinkdT_bath == 0) {
                return tempHeatsink;
            }         
            double deltaTime = heatsinkFilter.PeekDeltaTime(time);

            if (!m_tempBathLast_heatsinkFilt.HasValue) {
                m_tempBathLast_heatsinkFilt = tempBath;
            }
            if (!m_tempHeatsinkLast.HasValue) {
                m_tempHeatsinkLast = tempHeatsink;
            }

            double heatsinkTemperatureTimeDerivative = dHeatsinkdT_bath * (tempBath - m_tempHeatsinkLast.Value);
                

            double estimatedHeatsinkTemperatureTimeDerivative;
            if (deltaTime > 0) {
                double hsDTStatePredictNoCorr = heatsinkTemperatureTimeDerivative * deltaTime;
                double hsDTStateCorrectionFactor = DiffIteratorUtil.CalculateImprovedDState(deltaTime,
                    hsDTStatePredictNoCorr,
                    m_tempHeatsinkLast.Value - m_tempBathLast_heatsinkFilt.Value,
                    tempBath - m_tempBathLast_heatsinkFilt.Value,
                    dHeatsinkdT_bath);
                estimatedHeatsinkTemperatureTimeDerivative = hsDTStateCorrectionFactor / deltaTime;

            } else {
                estimatedHeatsinkTemperatureTimeDerivative = heatsinkTemperatureTimeDerivative;
            }
            double heatsinkTemperatureTimeConstant = 1.0 / dHeatsinkdT_bath;

            heatsinkFilter.TimeConstant = heatsinkTemperatureTimeConstant / 100;
            double tempHeatsinkFiltered = heatsinkFilter.Filter(time, tempHeatsink,
                estimatedHeatsinkTemperatureTimeDerivative);
            m_tempBathLast_heatsinkFilt = tempBath;
            m_tempHeatsinkLast = tempHeatsink;
            return tempHeatsinkFiltered;
        }

        /// <summary>
        /// True only when non-differential signals are being collected and the last such reading
        /// was in range. The two SampleAssembled handlers test it in opposite senses.
        /// </summary>
        private bool ProcessNonDifferential {
            get {
                return isCollectingNonDiffSignal && !nonDiffOutOfRange;
            }
        }
        /// <summary>
        /// Non-differential path: filters the heatsink temperature with both voltages, estimates B
        /// from uB, then offsets A from B.
        /// </summary>
        private void MultiSampler_SampleAssembled(object source, MultiSampleEventArgs e) {
            if (!ProcessNonDifferential) {
                return;
            }
            double uA = e.GetValueOf("uA");
            double uB = e.GetValueOf("uB");
            double uAMinusB = e.GetValueOf("uAMinusB");

            double tempHeatsink = e.GetValueOf("temperatureHeatsink");
            double tempBath = e.GetValueOf("temperatureBath");

            double tempHeatsinkFiltered = FilterTempHeatsink(e.Time, tempHeatsink,
                uA, uB, tempBath);

            double temperatureAmpouleB = ampouleBEstimator.Iterate(e.Time, uB, tempHeatsinkFiltered);
                
            double DT_DifferentialUDt2 = evaluateConstant(uAToDTConstant, 0.0, e.Time);

            // Example: B = 25.000, uAMinusB = 0.002 and a constant of 10 give A = 25.020.
            double temperatureAmpouleA2 = temperatureAmpouleB + uAMinusB * DT_DifferentialUDt2;

            AmpouleTemperature ampoleTemp = new AmpouleTemperature(temperatureAmpouleA2, 
                temperatureAmpouleB
                );
            server.ReportAmpouleTemperatures(e.Time, tempHeatsinkFiltered, ampoleTemp);
        }

        /// <summary>
        /// Differential path. Ampoule B is taken as the filtered heatsink temperature itself, and A
        /// is offset from it by the differential voltage.
        /// </summary>
        private void DiffMultiSampler_SampleAssembled(object source, MultiSampleEventArgs e) {
            if (ProcessNonDifferential) {
                return;
            }
            double uAMinusB = e.GetValueOf("uAMinusB");

            double tempHeatsink = e.GetValueOf("temperatureHeatsink");
            double tempBath = e.GetValueOf("temperatureBath");

            double tempHeatsinkFiltered = FilterTempHeatsink(e.Time, tempHeatsink,
                tempBath);


            double temperatureAmpouleB
                = tempHeatsinkFiltered;
            double DT_DifferentialUDt = evaluateConstant(uAToDTConstant, 0.0, e.Time);
            double temperatureAmpouleA = temperatureAmpouleB + uAMinusB * DT_DifferentialUDt;

            AmpouleTemperature ampoleTemp = new AmpouleTemperature(temperatureAmpouleA, temperatureAmpouleB
                );
            server.ReportAmpouleTemperatures(e.Time, tempHeatsinkFiltered, ampoleTemp);
        }

        /// <summary>
        /// Restarts only the B estimator's fit, timer and filter; sampler buffers are kept.
        /// </summary>
        internal void resetHeatCapacity() {
            lock (this) {
                ampouleBEstimator.Reset();
            }
        }

        /// <summary>
        /// Drops buffered non-differential samples and restarts the B estimator. The differential
        /// sampler keeps its buffer.
        /// </summary>
        internal void reset(bool fullyStable) {
            lock (this) {
                multiSampler.ClearHistory();
                ampouleBEstimator.Reset();
            }
        }

        /// <summary>
        /// Reads a temperature-corrected constant at a given time. It falls back to defaultValue
        /// when the constant is null or yields NaN; callers here pass 0, which removes the
        /// corresponding term.
        /// </summary>
        static double evaluateConstant(TemperatureConstant constant, double defaultValue,
            AbsTime absTime) {
            if (constant == null) {
                return defaultValue;
            }
            double dHeatsinkdT_bath = constant.getCorrectedConstant(absTime);
            if (double.IsNaN(dHeatsinkdT_bath)) {
                return defaultValue;
            }
            return dHeatsinkdT_bath;
        }

    }

    /// <summary>
    /// Wraps a twin RC filter with a model-based predictor step. Each Filter call first shifts the
    /// filter state by dValdt*dt, then filters toward the measured value, so the output follows the
    /// modeled trend while smoothing the measurement.
    /// </summary>
    internal class ModeledFilter{
        GaltaVan.LabAssistant.Util.Filter.TwinRCFilter filter;
        DoubleDelta deltaTimer = new DoubleDelta();
        public ModeledFilter(double timeConstant) {
            filter = new TwinRCFilter(timeConstant);
        }
        public double TimeConstant {
            get {
                return filter.TimeConstant;
            }
            set {
                filter.TimeConstant = value;
            }
        }
        public double PeekDeltaTime(AbsTime time) {
            return deltaTimer.Peek(time.ToDouble());
        }
        /// <summary>
        /// Example: dt = 5 s and dValdt = 0.0001 per second shift the state by 0.0005 before
        /// filtering.
        /// </summary>
        public double Filter(AbsTime time, double val, double dValdt) {
            double deltaTime = deltaTimer.delta(time.ToDouble());
            filter.shift(deltaTime * dValdt);
            double filteredVal = filter
                .filter(val, deltaTime);
            return filteredVal;
        }
    }
}
