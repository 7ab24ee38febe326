/*
 * Calibrates the output-to-voltage relation of a measurement and a reference calorimeter channel
 * at once. input is called for each sample; after any change of either heater output, samples are
 * rejected until a settling wait has passed. Accepted samples are passed, with times relative to
 * the first sample, to one of two add overloads. One main fitter models the output difference from
 * both channels' voltages, and one per-channel fitter models each output alone. solve then derives
 * gains from the main fit and offsets from the per-channel fits, optionally range-checked against
 * a value given earlier through setExpectedUtoP.
 */
using System;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
    /// <summary>
    /// Class to find calibration constants by fitting data to output voltage.
    /// </summary>
    public class TwinUtoPTrainer
    {
        /// <summary>
        /// Time constant shared by both RCDifferentiator instances, so both channels are smoothed
        /// alike.
        /// </summary>
        private const int DIFF_FILTER_TIMECONSTANT = 20;
        public class CalibrationResults
        {
            public double uToPMeasurement;
            public double uOffsetMeasurement;
            public double uToPReference;
            public double uOffsetReference;
        }
        private static readonly bool DEBUG = false;
        /// <summary>
        /// With DEBUG false the default wait is 180, in the same units as the time passed to input.
        /// </summary>
        private static readonly double DEFAULT_OUTPUT_CHANGE_WAIT_DURATION = DEBUG ? 60 : 180;

        private double expectedUtoP;
        /// <summary>
        /// Separate flag because any double, including zero, could be a real expected value.
        /// </summary>
        private bool hasExpectedUtoP;


        private CalibrationLog calibrationLog;




        public TwinUtoPTrainer(bool useExponentialTerm, CalibrationLog calibrationLog)
        {
            this.useExponentialTerm = useExponentialTerm;
            this.calibrationLog = calibrationLog;

            measurementDifferentiator = new RCDifferentiator(DIFF_FILTER_TIMECONSTANT);
            measurementDifferentiator.reset();
            referenceDifferentiator = new RCDifferentiator(DIFF_FILTER_TIMECONSTANT);
            referenceDifferentiator.reset();
            // Column counts: with the exponential term the main row is constant, time, two
            // voltages and two derivatives (6) and each per-channel row is constant, time, voltage
            // and derivative (4); without it the derivatives are dropped (4 and 3).
            if (useExponentialTerm)
            {
                tmpLine = new double[6];
                fitter = new LeastSquareFitter(6);
                nullMeasurementFitter = new LeastSquareFitter(4);
                nullReferenceFitter = new LeastSquareFitter(4);
            }
            else
            {
                tmpLine = new double[4];
                fitter = new LeastSquareFitter(4);
                nullMeasurementFitter = new LeastSquareFitter(3);
                nullReferenceFitter = new LeastSquareFitter(3);
            }
        }

        /// <summary>
        /// Logging helpers do nothing when no CalibrationLog was given.
        /// </summary>
        private void logEvent(string description)
        {
            if (calibrationLog != null)
                calibrationLog.addComment(description);
        }
        private void logError(string description)
        {
            if (calibrationLog != null)
                calibrationLog.addErrorReport(description);
        }
        private void logException(Exception e)
        {
            if (calibrationLog != null)
                calibrationLog.addExceptionReport(e);
        }

        /// <summary>
        /// Checks the calibration results against the expected value
        /// </summary>
        public void setExpectedUtoP(double expectedUtoP)
        {
            // Only stores the value; the range check itself happens in solve.
            this.expectedUtoP = expectedUtoP;
            hasExpectedUtoP = true;
        }

        /// <summary>
        /// The duration to wait after an output change before accepting data. The normal calorimeter
        /// transients that are not time constant dependent are slow (~1min) provided the heat loss term
        /// has reached a steady state. If the temperature of the vessel is trending by >.02 mK/min, the
        /// heat loss term is not linear and may leave residual signal that will interfere with the
        /// calibration constant detemination. For this reason, it is necessary to wait for the unmeasurable
        /// transient to settle before accepting data.
        /// 
        /// </summary>
        public double OutputChangeDuration
        {
            get
            {
                return durationOutputChangeWait;
            }
            // timeStable is computed when a change is seen, so a new value affects only later
            // output changes, not a wait already running.
            set 
            {
                durationOutputChangeWait = value;
            }
        }

        protected void add(double time, double measurementOutput, double referenceOutput,
                            Differentiator.TaylorExpansion measurementExpansion,
                            Differentiator.TaylorExpansion referenceExpansion)
        {
            // A sample with an undefined derivative on either channel is skipped and does not
            // count towards the seven needed by solve.
            if (double.IsNaN(measurementExpansion.diff) ||
                double.IsNaN(referenceExpansion.diff))
                return;

            // time is already relative to timeOrigin, the same scale the per-channel fits use, so
            // solve can evaluate them here.
            timeLastInput = time;
            double difference = measurementOutput - referenceOutput;

            tmpLine[0] =  1;
            tmpLine[1] =  measurementExpansion.relativeTime + time;
            tmpLine[2] =  measurementExpansion.value;
            tmpLine[3] =  referenceExpansion.value;
            tmpLine[4] =  measurementExpansion.diff;
            tmpLine[5] =  referenceExpansion.diff;
            // The target is measurement output minus reference output, so the reference voltage
            // coefficient comes out with the opposite sign.
            fitter.addLine(tmpLine, difference);

            // The same buffer is reused: slots 0 and 1 keep the constant and time, and slots 2 and
            // 3 are rewritten with each channel's own value and derivative.
            tmpLine[2] = measurementExpansion.value; 
            tmpLine[3] = measurementExpansion.diff; 
            nullMeasurementFitter.addLine(tmpLine, measurementOutput);

            tmpLine[2] = referenceExpansion.value;
            tmpLine[3] = referenceExpansion.diff;
            nullReferenceFitter.addLine(tmpLine, referenceOutput);

            nAddedData++;
        }

        protected void add(double time, double measurementOutput, double referenceOutput, double uMeasuredMeasurement, double uMeasuredReference)
        {
            if (double.IsNaN(uMeasuredMeasurement) ||
                double.IsNaN(uMeasuredReference))
                return;

            timeLastInput = time;

            // Without the exponential term the raw voltages stand in directly for the smoothed
            // values.
            tmpLine[0] = 1;
            tmpLine[1] = time;
            tmpLine[2] = uMeasuredMeasurement;
            tmpLine[3] = uMeasuredReference;
            double difference = measurementOutput - referenceOutput;

            fitter.addLine(tmpLine, difference);

            // Slot 2 is switched per channel; the per-channel fitters have three columns, so only
            // slots 0 to 2 form their row.
            tmpLine[2] = uMeasuredMeasurement;
            nullMeasurementFitter.addLine(tmpLine, measurementOutput);
            tmpLine[2] = uMeasuredReference;
            nullReferenceFitter.addLine(tmpLine, referenceOutput);
            nAddedData++;
        }


        /// <summary>
        /// Adds a set of five input values.
        /// </summary>
        /// <param name="time">The time the inputs were measured</param>
        /// <param name="measurementOutput">The supervisor output value applied to the measurement
        /// channel protection heater</param>
        /// <param name="referenceOutput">The supervisor output value applied to the reference channel
        /// protection heater</param>
        /// <param name="uMeasuredMeasurement">The measured calorimeter vessel temperature output
        /// of the measurement calorimeter channel</param>
        /// <param name="uMeasuredReference">The measured calorimeter vessel temperature output
        /// of the reference calorimeter channel</param>
        /// <returns>Whether the data was accepted as valid input or ignored because the input
        /// voltages were too close together in time to accept for actual use.</returns>
        public bool input(double time, double measurementOutput, double referenceOutput, 
            double uMeasuredMeasurement, double uMeasuredReference)
        {
            // The first sample fixes the time origin and the last outputs, so it is not seen as an
            // output change.
            if (firstTime)
            {
                timeOrigin = time;
                firstTime = false;
                lastMeasurementOutput = measurementOutput;
                lastReferenceOutput = referenceOutput;
            }

            // Both differentiators are fed on every call, including rejected samples, so their
            // filter state follows the signal without gaps.
            Differentiator.TaylorExpansion measurementTaylor = null;
            Differentiator.TaylorExpansion referenceTaylor = null;
            if (useExponentialTerm)
            {
                measurementTaylor = measurementDifferentiator.expandAbsolute(uMeasuredMeasurement, time - timeOrigin);
                referenceTaylor = referenceDifferentiator.expandAbsolute(uMeasuredReference, time - timeOrigin);
            }

            // Exact comparison: any change in either output, however small, restarts the wait.
            if ((measurementOutput != lastMeasurementOutput) || (referenceOutput != lastReferenceOutput))
            {
                timeStable = time + durationOutputChangeWait;
                hasTimeStable = true;
                lastMeasurementOutput = measurementOutput;
                lastReferenceOutput = referenceOutput;
            }

            // Example: a change at time 1000 with the default wait of 180 rejects samples until
            // 1180; the sample at 1180 is accepted and clears the flag.
            if (hasTimeStable)
            {
                if (time < timeStable)
                    return false;
                else
                    hasTimeStable = false;
            }

            if (useExponentialTerm)
                add(time - timeOrigin, measurementOutput, referenceOutput, measurementTaylor, referenceTaylor);
            else
                add(time - timeOrigin, measurementOutput, referenceOutput, uMeasuredMeasurement, uMeasuredReference);

            return true;
        }



        public TwinUtoPTrainer.CalibrationResults solve()
        {
            // Seven samples give at least one more row than the six unknowns of the larger fit.
            if (nAddedData < 7)
            {
                logError("Failed to calculate gain; insufficient input data");
                return null;
            }
            double[] solution = fitter.solve();
            double[] nullMeasurementSolution = nullMeasurementFitter.solve();
            double[] nullReferenceSolution = nullReferenceFitter.solve();
            // Any one failed fit fails the whole calibration.
            if ((solution == null) || (nullMeasurementSolution == null) || (nullReferenceSolution == null))
            {
                logError("Failed to calculate gain; fit failed");
                return null;
            }

            // Zero gains are rejected because the offsets below divide by them.
            if (solution[2] == 0 || double.IsNaN(solution[2]) ||
                solution[3] == 0 || double.IsNaN(solution[3]))
            {
                logError("Failed to calculate gain; gain was not a valid number");
                return null;
            }
            if (double.IsNaN(solution[0]) || double.IsNaN(solution[1]))
            {
                logError("Failed to calculate gain; offset was not a valid number");
                return null;
            }
            {
                TwinUtoPTrainer.CalibrationResults results = new TwinUtoPTrainer.CalibrationResults();
                results.uToPMeasurement = solution[2];
                // Negated because the reference output enters the fitted difference with a minus
                // sign.
                results.uToPReference = -solution[3];
                // Each per-channel fit is evaluated at the last accepted time with voltage and
                // derivative at zero, giving the output predicted at zero voltage.
                double measurementOffsetTerm = nullMeasurementSolution[0] + nullMeasurementSolution[1] * timeLastInput;
                double referenceOffsetTerm = nullReferenceSolution[0] + nullReferenceSolution[1] * timeLastInput;
                // The offset is the voltage at which that output term cancels; for example, a term
                // of 0.5 and a gain of 2 give -0.25.
                results.uOffsetMeasurement = -measurementOffsetTerm / results.uToPMeasurement;
                results.uOffsetReference = -referenceOffsetTerm / results.uToPReference;


                if (hasExpectedUtoP)
                {
                    double absThisCal = Math.Abs(results.uToPMeasurement);
                    double absRefCal = Math.Abs(results.uToPReference);
                    // Only magnitudes are compared, so the sign is ignored; an expected value of 5
                    // accepts gains from 0.5 to 50.
                    if ((absThisCal < Math.Abs(expectedUtoP) * 0.1) ||
                        (absThisCal > Math.Abs(expectedUtoP) * 10))
                    {
                        logError("Calibration failed: uToPMeasurement " + results.uToPMeasurement + " not within valid range");
                        return null;
                    }
                    if ((absRefCal < Math.Abs(expectedUtoP) * 0.1) ||
                        (absRefCal > Math.Abs(expectedUtoP) * 10))
                    {
                        logError("Calibration failed: uToPReference " + results.uToPReference + " not within valid range");
                        return null;
                    }
                }

                return results;
            }
        }


        protected Differentiator measurementDifferentiator;
        protected Differentiator referenceDifferentiator;

        /// <summary>
        /// firstTime and timeOrigin are set by the first call to input; every time passed to the
        /// fitters is measured from timeOrigin.
        /// </summary>
        protected bool firstTime = true;
        protected double timeOrigin;

        bool useExponentialTerm;
        LeastSquareFitter fitter;
        double[] tmpLine;
        int nAddedData;

        LeastSquareFitter nullMeasurementFitter;
        LeastSquareFitter nullReferenceFitter;

        /// <summary>
        /// Outputs of the last sample, compared on each input call to detect an output change.
        /// </summary>
        double lastMeasurementOutput;
        double lastReferenceOutput;

        private double durationOutputChangeWait = DEFAULT_OUTPUT_CHANGE_WAIT_DURATION;
        /// <summary>
        /// While hasTimeStable is set, samples before timeStable are rejected.
        /// </summary>
        bool hasTimeStable;
        double timeStable;

        /// <summary>
        /// Relative time of the last accepted sample, at which solve evaluates the per-channel
        /// offsets.
        /// </summary>
        double timeLastInput;
    }
}
