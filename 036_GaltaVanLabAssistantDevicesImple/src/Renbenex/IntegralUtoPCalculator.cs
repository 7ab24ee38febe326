/*
 * Computes a conversion factor from one heater pulse by integrating the measured signal. The
 * caller feeds readings through AddMeasured about once per second, calls BeginPulse and EndPulse
 * around the pulse, and finally calls Solve. AddMeasured drives a phase machine from
 * InitialBaseline through Pulse and IntegrateRemainder, optionally FinalExponential or
 * FinalBaseline, to Done, accumulating the offset-corrected integral and its duration. The initial
 * baseline average becomes the offset, a fitted exponential can add the decay still outstanding,
 * and a baseline fit can remove drift. Solve divides the pulse energy by the corrected integral
 * and checks the result against an optional expected value.
 */
using System;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
    /// <summary>
    /// Handles calculations for UtoP calibrations that use an faster integration
    /// method, like QSC, complete with final exponential fit.
    /// </summary>
    public class IntegralUtoPCalculator : UtoPTrainerBase {
        private const bool Debug = false;
        private const double DefaultIntegralDuration = 600;
        private const double DefaultExponentialFitDuration = 100;
        private const double DefaultFinalBaselineFitDuration = 100;

        /// <summary>
        /// Only read by Solve when hasExpectedUtoP is set; without a call to SetExpectedUtoP no
        /// range check is made.
        /// </summary>
        private double expectedUtoP;
        private bool hasExpectedUtoP;

        private CalibrationLog calibrationLog;

        public IntegralUtoPCalculator(bool integrateExponential, bool slopedBaseline, CalibrationLog calibrationLog) {
            this.integrateExponential = integrateExponential;
            this.slopedBaseline = slopedBaseline;
            this.calibrationLog = calibrationLog;
        }

        /// <summary>
        /// Logging is skipped silently when no calibration log was given to the constructor.
        /// </summary>
        private void LogEvent(String description) {
            if (calibrationLog != null) calibrationLog.addComment(description);
        }

        private void LogError(String description) {
            if (calibrationLog != null) calibrationLog.addErrorReport(description);
        }

        private void LogException(Exception e) {
            if (calibrationLog != null) calibrationLog.addExceptionReport(e);
        }

        /// <summary>
        /// Sets the expected UtoP. Results that differ from it by more than
        /// a factor of ten are rejected by Solve.
        /// </summary>
        public void SetExpectedUtoP(double expectedUtoP) {
            this.expectedUtoP = expectedUtoP;
            hasExpectedUtoP = true;
        }

        /// <summary>
        /// Durations are in seconds: by default 600 for the integration after the pulse, of which
        /// the last 100 form the exponential window when that is enabled, plus 100 for a final
        /// baseline.
        /// </summary>
        private double integralDuration = DefaultIntegralDuration;
        private double exponentialFitDuration = DefaultExponentialFitDuration;
        private double finalBaselineFitDuration = DefaultFinalBaselineFitDuration;

        /// <summary>
        /// integrateExponential selects the FinalExponential phase; slopedBaseline enables the
        /// baseline fit and, only when integrateExponential is off, the FinalBaseline phase.
        /// </summary>
        private bool integrateExponential;
        private bool slopedBaseline;
        /// <summary>
        /// When valid, the baseline is modelled as c0 + c1·exp(-t/τ) with this value as τ;
        /// otherwise as the line c0 + c1·t, with t in seconds since timeOrigin.
        /// </summary>
        private DoubleEx overallBaselineTimeConstant;

        /// <summary>
        /// Undefined means the exponential fitter is given no upper cap on its time constant.
        /// </summary>
        private DoubleEx timeConstantCap = DoubleEx.Undefined;

        public double IntegralDuration { get { return integralDuration; } set { integralDuration = value; } }
        public double ExponentialFitDuration { get { return exponentialFitDuration; } set { exponentialFitDuration = value; } }
        public double FinalBaselineDuration { get { return finalBaselineFitDuration; } set { finalBaselineFitDuration = value; } }
        public DoubleEx OverallBaselineTimeConstant { get { return overallBaselineTimeConstant; } set { overallBaselineTimeConstant = value; } }

        public DoubleEx TimeConstantCap {
            get {
                return timeConstantCap;
            }
            set {
                // An undefined value is accepted and clears the cap; a defined value must be above
                // zero.
                if (value.Valid && value.Value <= 0)
                    throw new ArgumentException("Time constant cap must be positive");
                timeConstantCap = value;
            }
        }

        /// <summary>
        /// The absolute time corresponding to time index 0 in our times.
        /// This is the first measurement time passed to AddMeasured.
        /// </summary>
        protected AbsTime timeOrigin;
        /// <summary>
        /// Supplies the dt of each reading in AddMeasured; BeginPulse reads its LastValue to stamp
        /// the end of the initial baseline.
        /// </summary>
        private DoubleDelta deltaTimer = new DoubleDelta();
        protected bool firstTime = true;

        private Phase phase = Phase.WaitingToStart;
        /// <summary>
        /// When this is false, there is no node defined
        /// for the next phase yet.
        /// </summary>
        private bool hasTimeNextPhase;
        /// <summary>
        /// The time at which the the next phase starts.
        /// </summary>
        private AbsTime timeNextPhase;
        /// <summary>
        /// Anchors the deadline that EndPulse sets, since EndPulse is given no time of its own.
        /// </summary>
        private AbsTime timeLastInput;

        /// <summary>
        /// When this is false, the end time of the exponential fit
        /// is not defined. Typically this is because the calculator has
        /// not had any input after the immediate pulse has ended.
        /// </summary>
        private bool hasTimeEndExponentialFit;
        private AbsTime timeEndExponentialFit;

        /// <summary>
        /// This is the integral of (uMeasured - uBaselineOffset) * dt.
        /// It is restarted when the heater pulse begins.
        /// </summary>
        private double uIntegral;

        /// <summary>
        /// This is the integral of dt over the same intervals as uIntegral.
        /// </summary>
        private double timeIntegral;

        /// <summary>
        /// The baseline offset, the average value of uMeasured during
        /// the InitialBaseline phase.
        /// </summary>
        private double uBaselineOffset;

        /// <summary>
        /// The total energy delivered to the heater resistor, in Joules.
        /// </summary>
        private double pulseEnergy;

        /// <summary>
        /// Offset that is subtracted from the baseline offset in the
        /// calibration results.
        /// </summary>
        private double uOffset;

        public double UOffset {
            get {
                return uOffset;
            }
            set {
                uOffset = value;
            }
        }

        #region dataset for exponential fitter
        /// <summary>
        /// time is in seconds relative to timeEndExponentialFit, so collected values are mostly
        /// negative; signal has the baseline offset removed.
        /// </summary>
        private struct TimedData {
            internal double time;
            internal double signal;

            internal TimedData(double time, double signal) {
                this.time = time;
                this.signal = signal;
            }
        }
        
        /// <summary>
        /// Number of used entries; the array grows to twice its size plus five, so capacities run
        /// 0, 5, 15, 35.
        /// </summary>
        private int nExponentialData;
        private TimedData[] exponentialData = new TimedData[0];
        private AbsTime timeInitialBaselineEnded;
        #endregion

        #region dataset for baseline fitter
        /// <summary>
        /// Two unknowns, the constant and either the time or the exponential term; rows are added
        /// in AddMeasured and solved once in Solve.
        /// </summary>
        private LeastSquareFitter baselineFitter = new LeastSquareFitter(2);
        private double[] tmpBaselineVec = new double[2];
        #endregion

        private enum Phase {
            WaitingToStart,
            InitialBaseline,
            Pulse,
            IntegrateRemainder,
            FinalExponential,
            FinalBaseline,
            Done
        }

        /// <summary>
        /// Returns an approximation, in seconds, of how much longer the
        /// calculator still needs to measure external values.
        /// </summary>
        public double CalculateApproximateTimeLeft() {
            lock (this) {
                switch (phase) {
                    // The rest of the integration is followed by the exponential window if
                    // enabled, otherwise by the final baseline if enabled.
                    case Phase.IntegrateRemainder: {
                            double remainingSeconds;
                            if (hasTimeNextPhase)
                                remainingSeconds = timeNextPhase.ToDouble() - AbsTime.Now.ToDouble();
                            else remainingSeconds = integralDuration;

                            if (integrateExponential) {
                                remainingSeconds += exponentialFitDuration;
                            } else if (slopedBaseline) {
                                remainingSeconds += finalBaselineFitDuration;
                            }

                            return remainingSeconds;
                        }

                    case Phase.FinalExponential:
                        if (hasTimeNextPhase) {
                            return timeNextPhase.ToDouble() - AbsTime.Now.ToDouble();
                        } else return exponentialFitDuration;

                    case Phase.FinalBaseline:
                        if (hasTimeNextPhase) {
                            return timeNextPhase.ToDouble() - AbsTime.Now.ToDouble();
                        } else return finalBaselineFitDuration;

                    case Phase.Done:
                        return 0;

                    // Before and during the pulse the whole integral is still ahead, e.g. 600 +
                    // 100 = 700 s with a sloped baseline; the exponential window is not added
                    // here.
                    default: {
                            double seconds = integralDuration;
                            if (slopedBaseline) seconds += finalBaselineFitDuration;
                            return seconds;
                        }
                }
            }
        }

        /// <summary>
        /// This function is normally called about once per second, and is told the real
        /// time of each call. Returns false once all phases are done.
        /// </summary>
        /// <param name="time">The real, absolute time</param>
        /// <param name="Umeasured">The measured (corrected) temperature</param>
        public new bool AddMeasured(AbsTime time, double Umeasured) {
            lock (this) {
                // The first reading fixes timeOrigin and starts the initial baseline; no separate
                // start call exists.
                if (firstTime) {
                    timeOrigin = time;
                    firstTime = false;
                    phase = Phase.InitialBaseline;
                }

                timeLastInput = time;

                double deltaT = deltaTimer.delta(time.ToDouble());

                switch (phase) {
                    case Phase.InitialBaseline:
                    case Phase.Pulse:
                    case Phase.IntegrateRemainder:
                    case Phase.FinalExponential:
                    case Phase.FinalBaseline:
                        // During InitialBaseline uBaselineOffset is still zero, so this integrates
                        // the raw signal and BeginPulse can divide it by timeIntegral to get the
                        // average.
                        uIntegral += (Umeasured - uBaselineOffset) * deltaT;
                        timeIntegral += deltaT;
                        break;
                }

                if (phase == Phase.FinalExponential) {
                    // The window end is latched on the first reading inside FinalExponential, when
                    // the deadline has already been moved forward by exponentialFitDuration in the
                    // transition below.
                    if (!hasTimeEndExponentialFit && hasTimeNextPhase) {
                        timeEndExponentialFit = timeNextPhase;
                        hasTimeEndExponentialFit = true;
                    }
                    if (hasTimeEndExponentialFit) {
                        if (nExponentialData >= exponentialData.Length) {
                            // Grows capacity to twice plus five and copies only the used entries.
                            TimedData[] newArray = new TimedData[exponentialData.Length * 2 + 5];
                            Array.Copy(exponentialData, 0, newArray, 0, nExponentialData);
                            exponentialData = newArray;
                        }

                        exponentialData[nExponentialData++] =
                            new TimedData(time.ToDouble()-timeEndExponentialFit.ToDouble(), Umeasured - uBaselineOffset);
                    }
                }

                // Only baseline phases feed the fitter; when integrateExponential is also on,
                // FinalBaseline is never reached, so only the initial baseline contributes.
                if (slopedBaseline) {
                    if (phase == Phase.InitialBaseline || phase == Phase.FinalBaseline) {
                        tmpBaselineVec[0] = 1;

                        double relativeTime = (time - timeOrigin).TotalSeconds;
                        if (overallBaselineTimeConstant.Valid) {
                            tmpBaselineVec[1] = Math.Exp(- relativeTime / overallBaselineTimeConstant.Value);
                        } else {
                            tmpBaselineVec[1] = relativeTime;
                        }

                        baselineFitter.addLine(tmpBaselineVec, Umeasured);
                    }
                }

                // Transitions are checked after the reading is recorded, so the reading that
                // crosses the deadline still counts toward the phase that is ending.
                if (hasTimeNextPhase && time.ToDouble() > timeNextPhase.ToDouble()) {
                    hasTimeNextPhase = false;

                    switch (phase) {
                        case Phase.IntegrateRemainder:
                            if (integrateExponential) {
                                phase = Phase.FinalExponential;
                                // Continues from the old deadline rather than from this reading's
                                // time, so a late reading does not lengthen the total window.
                                timeNextPhase = AbsTime.FromDouble
                                    (timeNextPhase.ToDouble() + exponentialFitDuration);
                                hasTimeNextPhase = true;
                            } else if (slopedBaseline) {
                                phase = Phase.FinalBaseline;
                                timeNextPhase += TimeSpan.FromSeconds(finalBaselineFitDuration);
                                hasTimeNextPhase = true;
                            } else {
                                phase = Phase.Done;
                            }

                            break;

                        case Phase.FinalExponential:
                        case Phase.FinalBaseline:
                            phase = Phase.Done;
                            break;
                    }
                }

                // Returning false ends the caller's measurement loop; the reading that reached
                // Done has already been integrated.
                return phase != Phase.Done;
            }
        }

        /// <summary>
        /// Call this just before beginning the heater pulse.
        /// </summary>
        public void BeginPulse() {
            lock (this) {
                // Requires at least one AddMeasured call and no earlier BeginPulse.
                if (phase != Phase.InitialBaseline) 
                    throw new InvalidOperationException("Heater pulse not started after initial baseline");

                phase = Phase.Pulse;
                hasTimeNextPhase = false;
                // Average of the raw signal over the initial baseline, e.g. an integral of 60 over
                // 50 s gives an offset of 1.2; the integrals then restart so later accumulation is
                // taken relative to that level.
                double baselineOffset = uIntegral / timeIntegral;
                uBaselineOffset = baselineOffset;
                uIntegral = 0;
                timeIntegral = 0;
                timeInitialBaselineEnded = AbsTime.FromDoubleEx(deltaTimer.LastValue);
            }
        }

        /// <summary>
        /// Call this just after the heater pulse ends.
        /// </summary>
        /// <param name="duration">Duration of the pulse in seconds</param>
        /// <param name="energy">Total energy delivered in Joules</param>
        public void EndPulse(double duration, double energy) {
            lock (this) {
                if (phase != Phase.Pulse) throw new InvalidOperationException("EndPulse without BeginPulse?");

                phase = Phase.IntegrateRemainder;
                pulseEnergy = energy;

                // With defaults and an exponential tail this gives 600 − 100 = 500 s after the
                // last reading, and FinalExponential then adds the remaining 100 s.
                double atMostIntegralDuration = integralDuration;
                if (integrateExponential) atMostIntegralDuration -= exponentialFitDuration;

                timeNextPhase = AbsTime.FromDouble(timeLastInput.ToDouble() + atMostIntegralDuration);
                hasTimeNextPhase = true;

                LogEvent("Heater pulse ended. Duration: " + duration + " Energy: " + energy);
            }
        }

        /// <summary>
        /// Once the experiment is complete, call Solve to find the results.
        /// </summary>
        /// <returns>
        /// The calibration results, or null if the calculation has failed.
        /// </returns>
        public new CalibrationResults Solve() {
            // pulseEnergy is only set in EndPulse, so this also rejects a run where EndPulse was
            // never called.
            if (pulseEnergy == 0) {
                LogError("Calibration failed. pulseEnergy == 0");
                return null;
            }

            // The fitted remainder is added to the measured integral to cover signal after the
            // last collected sample.
            if (integrateExponential && nExponentialData > 0) {
                double uExponentialIntegralRemainder = FitAndIntegrateExponential();

                LogEvent("IntegralUtoPCalculator.cs:Solved: uExponentialIntegralRemainder = " + uExponentialIntegralRemainder);

                uIntegral += uExponentialIntegralRemainder;
            }

            if (slopedBaseline) {
                LogEvent("IntegralUtoPCalculator.cs:Solved: in slopedBaseline");

                // Correct uIntegral so that the integral is no longer
                // sensitive to the baseline offsets and rise.

                double[] baselineCoefficients = baselineFitter.solve();
                // If the fit cannot be solved or the baseline end time is undefined, the integral
                // keeps no drift correction.
                if (baselineCoefficients != null) {
                    if (timeInitialBaselineEnded.Valid) {
                        double initialBaselineTime = (timeInitialBaselineEnded - timeOrigin).TotalSeconds;
                        if (overallBaselineTimeConstant.Valid) {
                            LogEvent("IntegralUtoPCalculator.cs:Solved: overallBaselineTimeConstant.Valid is true");
                            // These are the antiderivative -τ·exp(-t/τ) at the start and end of
                            // the integration, so c1 times their difference plus c0·timeIntegral
                            // is the fitted baseline's integral over that span.
                            double baselineConstant = -overallBaselineTimeConstant.Value
                                                      * Math.Exp(-initialBaselineTime / overallBaselineTimeConstant.Value);
                            double baselineConstantFinal = -overallBaselineTimeConstant.Value
                                                           * Math.Exp(-(initialBaselineTime + timeIntegral) / overallBaselineTimeConstant.Value);
                            double uExpInt = baselineCoefficients[0] * timeIntegral +
                                             baselineCoefficients[1] * (baselineConstantFinal - baselineConstant);

                            double uInitial = baselineCoefficients[0] + baselineCoefficients[1] *
                                              Math.Exp(-initialBaselineTime / overallBaselineTimeConstant.Value);

                            double uFinal = baselineCoefficients[0] + baselineCoefficients[1] *
                                            Math.Exp(-(initialBaselineTime + timeIntegral) / overallBaselineTimeConstant.Value);

                            // uIntegral was taken relative to the constant offset, so only the
                            // fitted baseline's excess over that offset is removed.
                            uIntegral -= uExpInt - uBaselineOffset * timeIntegral;

                            LogEvent("IntegralUtoPCalculator.cs:Solved: uIntegral = " + uIntegral);
                            LogEvent("IntegralUtoPCalculator.cs:Solved: uExpInt = " + uExpInt);
                            LogEvent("IntegralUtoPCalculator.cs:Solved: uBaselineOffset = " + uBaselineOffset);
                            LogEvent("IntegralUtoPCalculator.cs:Solved: timeIntegral = " + timeIntegral);
                        }
                        else {
                            LogEvent("IntegraUtoPCalculator.cs:Solved: overallBaselineTimeConstant.Valid is false");
                            // For a line, the mean over the span equals the mean of its endpoints;
                            // e.g. c0 = 1, c1 = 0.001, 100 s of baseline and 600 s integrated give
                            // 1.1 and 1.7, average 1.4, and with an offset of 1.05 the integral
                            // drops by 0.35 × 600 = 210.
                            double uInitial = baselineCoefficients[0] + baselineCoefficients[1] * initialBaselineTime;
                            double uFinal = baselineCoefficients[0] + baselineCoefficients[1] * (initialBaselineTime + timeIntegral);
                            double uAverage = (uInitial + uFinal) * 0.5;
                            double uAdditional = uAverage - uBaselineOffset;
                            uIntegral -= uAdditional * timeIntegral;

                            LogEvent("IntegralUtoPCalculator.cs:Solved: uIntegral = " + uIntegral);
                            LogEvent("IntegralUtoPCalculator.cs:Solved: uAdditional = " + uAdditional);
                            LogEvent("IntegralUtoPCalculator.cs:Solved: timeIntegral = " + timeIntegral);
                        }
                    }
                }

            }
            else {
                LogEvent("IntegralUtoPCalculator.cs:Solved: slopedBaseline = false");
            }

            // Energy per unit of integrated signal; the range check below compares absolute
            // values, so a negative factor passes if its size fits.
            double uToP = pulseEnergy / uIntegral;
            LogEvent("IntegralUtoPCalculator.cs:Solved: uToP = " + uToP + "uToP = pulseEnergy / uIntegral");
            LogEvent("IntegralUtoPCalculator.cs:Solved: pulseEnergy = " + pulseEnergy);
            LogEvent("IntegralUtoPCalculator.cs:Solved: uIntegral = " + uIntegral);
            LogEvent("IntegralUtoPCalculator.cs:Solved: expectedUtoP = " + expectedUtoP);

            if (!DoubleUtilities.IsValid(uToP)) {
                LogError("Calibration failed: uToP could not be calculated");
                return null;
            }

            // The reported offset is the initial baseline average minus the user-set UOffset.
            CalibrationResults results = new CalibrationResults(uToP, uBaselineOffset - uOffset);

            double absoluteUtoP = Math.Abs(results.UToP);
            if (hasExpectedUtoP) {
                // Accepts sizes within a factor of ten either way, e.g. an expected value of 50
                // allows 5 to 500.
                if (absoluteUtoP < Math.Abs(expectedUtoP)*0.1 ||
                    absoluteUtoP > Math.Abs(expectedUtoP)*10) {
                    LogError("IntegralUtoPCalculator.cs - Calibration failed: uToP " + results.UToP +
                             " not within valid range");
                    LogError("IntegralUtoPCalculator.cs - expectedUtoP = " + expectedUtoP);
                    LogError("IntegralUtoPCalculator.cs - MinRange = " + (Math.Abs(expectedUtoP) * 0.1));
                    LogError("IntegralUtoPCalculator.cs - MaxRange = " + (Math.Abs(expectedUtoP) * 10));

                    return null;
                }

                LogEvent("IntegralUtoPCalculator.cs - Calibration success: uToP = " + results.UToP);
            }

            return results;
        }

        /// <summary>
        /// Fits an exponential to the data collected in the FinalExponential phase.
        /// </summary>
        private ExponentialFitter.Solution FitExponential() {
            double[] t = new double[nExponentialData];
            double[] s = new double[nExponentialData];

            int i;
            for (i = 0; i < nExponentialData; i++) {
                t[i] = exponentialData[i].time;
                s[i] = exponentialData[i].signal;
            }

            // The fit spans the first to last collected sample; Solve only calls this with
            // nExponentialData above zero, so t[0] exists.
            double tStart = t[0];
            double tEnd = t[t.Length - 1];

            ExponentialFitter fitter = new ExponentialFitter(t, s, nExponentialData, true);
            if (timeConstantCap.Valid) fitter.TimeConstantUpperCap = timeConstantCap; 

            return fitter.Fit(tStart, tEnd, 0);
        }

        /// <summary>
        /// Returns the integral of the fitted exponential remainder, or 0 if the fit fails.
        /// </summary>
        private double FitAndIntegrateExponential() {
            try {
                ExponentialFitter.Solution solution = FitExponential();
                if (solution == null) return 0;

                double A = solution.A.Value;
                double k = solution.k.Value;

                // If the fitted curve has the form A·exp(k·t) with negative k, -A/k is its
                // integral from t = 0 onward, and t = 0 is the end of the fit window; e.g. A = 2,
                // k = -0.05 gives 40.
                double uRemainder = -A / k;
                return uRemainder;
            }
            catch (CalculationFailedException) {
                return 0;
            }
        }
    }
}
