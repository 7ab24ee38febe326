/*
 * Fits a linear relation between a controlled output and a measured signal to obtain a conversion
 * factor. Callers feed readings to input; after each output change, readings are ignored for a
 * wait period so only settled data reaches the least-squares fitter. Each accepted row fits output
 * ≈ r0 + r1·t + r2·(U − uOffset), plus r3·dU/dt when the exponential term is on. solve turns the
 * coefficients into the factor r2 and an offset and rejects results outside a factor of ten of an
 * optional expected value.
 */
using System;
using GaltaVan;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {


    public class UtoPTrainer : UtoPTrainerBase {
        private static readonly bool DEBUG = false;

        /// <summary>
        /// Wait after an output change in seconds; DEBUG is false, so this is 180.
        /// </summary>
        private static readonly double DEFAULT_OUTPUT_CHANGE_WAIT_DURATION = (DEBUG ? 60 : 180);

        private const int DIFF_FILTER_TIMECONSTANT = 20;

        private double expectedUtoP;
        private bool hasExpectedUtoP;

        private CalibrationLog calibrationLog;

        public UtoPTrainer(bool useExponentialTerm, CalibrationLog calibrationLog) {
            this.useExponentialTerm = useExponentialTerm;
            this.calibrationLog = calibrationLog;

            differentiator = new RCDifferentiator(DIFF_FILTER_TIMECONSTANT);
            differentiator.reset();

            // The column count must match the rows built by the add overload that input calls:
            // four with the derivative column, three without.
            if (this.useExponentialTerm) {
                tmpLine = new double[4];
                fitter = new LeastSquareFitter(4);
            } else {
                tmpLine = new double[3];
                fitter = new LeastSquareFitter(3);
            }
        }

        private void logEvent(String description) {
            if (calibrationLog != null) calibrationLog.addComment(description);
        }

        private void logError(String description) {
            if (calibrationLog != null) calibrationLog.addErrorReport(description);
        }

        private void logException(Exception e) {
            if (calibrationLog != null) calibrationLog.addExceptionReport(e);
        }

        /// <summary>
        /// Sets the expected UtoP. Results that differ from it by more than
        /// a factor of ten are rejected by solve.
        /// </summary>
        public void setExpectedUtoP(double expectedUtoP) {
            this.expectedUtoP = expectedUtoP;
            hasExpectedUtoP = true;
        }

        private double durationOutputChangeWait = DEFAULT_OUTPUT_CHANGE_WAIT_DURATION;
        public double OutputChangeDuration { get { return durationOutputChangeWait; } set { durationOutputChangeWait = value; } }


        /// <summary>
        /// The absolute time corresponding to time index 0 in our times.
        /// This is the first measurement time passed to input().
        /// </summary>
        protected double timeOrigin;
        protected Differentiator differentiator;
        private bool useExponentialTerm;
        private LeastSquareFitter fitter;
        private double[] tmpLine;
        protected bool firstTime = true;
        private int nAddedData;
        private double lastOutput;
        private bool hasTimeStable;
        private double timeStable;
        private double timeLastAdd;
        private double timeLastInput;
        private double uOffset;

        /// <summary>
        /// This is the constant offset that is subtracted from all measured
        /// Umeasured values. When this value is changed, the fitter is
        /// shifted so that data that was already added stays consistent.
        /// </summary>
        public double UOffset {
            get {
                return uOffset;
            }
            set {
                double deltaOffset = value - uOffset;
                uOffset = value;

                // Column 2 holds U minus the offset, so it moves by the change in offset with the
                // opposite sign.
                fitter.shiftVariable(2, -deltaOffset);
            }
        }

        protected void add(double time, double ideal, Differentiator.TaylorExpansion expansion) {
            // Rows with a NaN derivative are dropped, so nAddedData counts only fitted rows.
            if (double.IsNaN(expansion.diff)) return;

            timeLastAdd = time;

            tmpLine[0] = 1;
            tmpLine[1] = expansion.relativeTime + time;
            tmpLine[2] = expansion.value - uOffset;
            tmpLine[3] = expansion.diff;

            fitter.addLine(tmpLine, ideal);
            nAddedData++;
        }

        protected void add(double time, double ideal, double uMeasured) {
            if (double.IsNaN(uMeasured)) return;

            timeLastAdd = time;

            tmpLine[0] = 1;
            tmpLine[1] = time;
            tmpLine[2] = uMeasured - uOffset;

            fitter.addLine(tmpLine, ideal);
            nAddedData++;
        }

        public bool input(double time, double output, double Umeasured) {
            timeLastInput = time;

            // Setting lastOutput on the first call keeps the very first reading from counting as
            // an output change.
            if (firstTime) {
                timeOrigin = time;
                firstTime = false;
                lastOutput = output;
            }

            Differentiator.TaylorExpansion uMeasuredExpansion = null;

            if (useExponentialTerm) {
                // The expansion is taken before the wait check, so the differentiator sees every
                // reading, including those discarded while waiting.
                uMeasuredExpansion = differentiator.expandAbsolute(Umeasured, time - timeOrigin);
            }

            if (output != lastOutput) {
                // Each change restarts the wait; e.g. a change at t = 1000 with the default wait
                // makes readings before 1180 return false.
                timeStable = time + durationOutputChangeWait;
                hasTimeStable = true;
                lastOutput = output;
            }

            if (hasTimeStable) {
                // false means this reading was not added to the fit.
                if (time < timeStable) return false;
                hasTimeStable = false;
            }

            if (useExponentialTerm) {
                add(time - timeOrigin, output, uMeasuredExpansion);
            } else {
                add(time - timeOrigin, output, Umeasured);
            }

            return true;
        }

        public double TimeTillStable {
            get {
                if (!hasTimeStable) return 0;

                // Seconds from the last input to the end of the wait; 0 when not waiting.
                return timeStable - timeLastInput;
            }
        }

        public new CalibrationResults solve() {
            // At least five rows are needed whatever the column count.
            if (nAddedData < 5) {
                logError("Failed to calculate gain; insufficient input data");
                return null;
            }

            double[] results = fitter.solve();

            if (results == null) {
                logError("Failed to calculate gain; fit failed");
                return null;
            }

            if (results[2] == 0 || double.IsNaN(results[2])) {
                logError("Failed to calculate gain; gain was not a valid number");
                return null;
            }

            if (double.IsNaN(results[0]) || double.IsNaN(results[1])) {
                logError("Failed to calculate gain; offset was not a valid number");
                return null;
            }

            double uToP = results[2];
            // The constant and slope are evaluated at the last added row's time, then divided by
            // the gain, giving the offset-adjusted U at which the fitted output is zero; e.g. r0 =
            // 4, r1 = 0.01, timeLastAdd = 100 and r2 = 2 give uTemp = 5 and -2.5.
            double uTemp = results[0] + results[1] * timeLastAdd;
            double uToTemperature = -uTemp / results[2];

            CalibrationResults calibrationResults = new CalibrationResults(uToP, uToTemperature);

            double absoluteUtoP = Math.Abs(calibrationResults.UToP);
            if (hasExpectedUtoP) {
                // Accepts sizes within a factor of ten either way, comparing absolute values, so
                // the sign of the factor is not checked.
                if (absoluteUtoP < Math.Abs(expectedUtoP)*0.1 ||
                    absoluteUtoP > Math.Abs(expectedUtoP)*10) {
                    logError("UtoPTrainer.cs - Calibration failed: uToP " + calibrationResults.UToP +
                             " not within valid range");
                    logError("UtoPTrainer.cs - expectedUtoP = " + expectedUtoP);
                    logError("UtoPTrainer.cs - MinRange = " + (Math.Abs(expectedUtoP)*0.1));
                    logError("UtoPTrainer.cs - MaxRange = " + (Math.Abs(expectedUtoP)*10));

                    return null;
                }

                logEvent("UtoPTrainer.cs - Calibration success: uToP = " + calibrationResults.UToP);
            }

            return calibrationResults;
        }
    }
}
