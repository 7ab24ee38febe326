using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis {
    /// <summary>
    /// Common base for all self-contained fitter implementations
    /// </summary>
    public class FitterBase {

        /// <summary>
        /// y-coordinates of the source data
        /// </summary>
        private readonly double[] m_ySourceData;

        /// <summary>
        /// x-coordinates of the source data
        /// </summary>
        private readonly double[] m_xSourceData;

        /// <summary>
        /// number of data points in the source
        /// </summary>
        private readonly int m_nSourceData;

        /// <summary>
        /// true if the source data is incremental--in which case we can use the normal vector storage directly without having to copy it
        /// </summary>
        protected readonly bool m_isIncremental;

        /// <summary>
        /// x-coordinates of the data to be fitted
        /// </summary>
        protected readonly double[] m_xData;

        /// <summary>
        /// y-coordinates of the data to be fitted
        /// </summary>
        protected readonly double[] m_yData;

        /// <summary>
        /// the average distance between points in the source data.
        /// </summary>
        protected readonly double m_avgDeltaX;

        /// <summary>
        /// left boundary of the data actually fitted
        /// </summary>
        /// <remarks>
        /// This value may be slightly different from what is requested, since the actual fit interval should be incremental from the first point in the original data.
        /// </remarks>
        protected double m_xStart;

        /// <summary>
        /// the right boundary of the data actually fitted.
        /// </summary>
        /// <remarks>
        /// This value may be slightly different from what is requested, since the actual fit interval should be incremental from the first point in the original data.
        /// </remarks>
        protected double m_xEnd;

        /// <summary>
        /// the offset to the first point in x-Data/y-Data that is actually fitted
        /// </summary>
        protected int m_indexStart;

        /// <summary>
        /// The number of data points actually fitted
        /// </summary>
        protected int m_nData;

        /// <summary>
        /// an internal cache for the maximum deltaX in the data
        /// </summary>
        private Nullable<double> m_maxDeltaX;

        /// <summary>
        /// true if the fit has been interrupted
        /// </summary>
        protected bool m_isInterrupted;


        /// <summary>
        /// dont call.  Constructor for a self-contained fitter instance operating on a specific set of data
        /// </summary>
        /// <param name="xSourceData">the source data x-value vector.  It MUST be sorted, but it doesnt have to be evenly spaced.</param>
        /// <param name="ySourceData">the source data y-value vector</param>
        /// <param name="nSourceData">the number of source data points.  May be smaller than the number of items in xSourceData/ySourceData.</param>
        protected FitterBase(double[] xSourceData, double[] ySourceData, int nSourceData) {
            m_xSourceData = xSourceData;
            m_ySourceData = ySourceData;
            m_nSourceData = nSourceData;

            //calculate the average deltaX in the source data, and check if the data is incremental
            double sumDeltaX = 0;
            // Reads xSourceData[0] unconditionally, so the source must hold at least one point.
            double lastX = xSourceData[0];
            bool isIncremental = true;
            for (int i = 1; i < nSourceData; i++) {
                double curX = xSourceData[i];
                double curDeltaX = curX - lastX;
                // Any single backwards step marks the data as non-incremental, which switches
                // InitiateFit to the copying path.
                if (curDeltaX < 0) {
                    isIncremental = false;
                }
                // Absolute steps are summed so unsorted data still yields a positive average
                // spacing.
                sumDeltaX += Math.Abs(curDeltaX);
                lastX = curX;
            }
            // With nSourceData of 1 this divides by zero; for x = {0, 2, 5} the average is (2 + 3)
            // / 2 = 2.5.
            m_avgDeltaX = sumDeltaX / (nSourceData - 1);
            m_isIncremental = isIncremental;
            if (m_isIncremental) {
                // Incremental data is used in place, so m_xData aliases the caller's array and
                // m_indexStart offsets into it.
                m_xData = xSourceData;
                m_yData = ySourceData;
            } else {
                // Non-incremental data gets private buffers sized to the whole source, which
                // InitiateFit fills with the points in range.
                m_xData = new double[nSourceData];
                m_yData = new double[nSourceData];
            }

            ArrayDoubleVector xVec = new ArrayDoubleVector();
            xVec.Set(xSourceData, 0, nSourceData);
            // The scanner covers only the first nSourceData entries, even if the arrays are
            // longer.
            m_vectorScanner = new IncrementalVectorScanner(xVec);
        }

        /// <summary>
        /// Sets up all of the parameters for a fit of the data, using the given range in the x-coordinate.  
        /// </summary>
        /// <remarks>
        /// This function also collects all the data from the source data vectors which will be fitted.  Follow up with a call to the actual mathematical fit.
        /// </remarks>
        /// <param name="xStart">The beginning of the range in the x coordinate that should be fitted.  This value is not reflected in the m_xStart value, since the actual fit interval should be incremental from the existing data points</param>
        /// <param name="xEnd">The end of the range in the x coordinate that should be fitted.  This value is not reflected in the m_xStart value, since the actual fit interval should be incremental from the existing data points</param>
        protected virtual void InitiateFit(double xStart, double xEnd) {
            m_xStart = xStart;
            m_xEnd = xEnd;
            if (m_isIncremental) {
                // A negative index means no point lies above xStart; m_nData is then zero and the
                // other fields keep their earlier values.
                m_indexStart = m_vectorScanner.findFirstHigher(xStart);
                if (m_indexStart < 0) {
                    m_nData = 0;
                    return; //no data range, nothing to fit
                }
                int lastIndex = m_vectorScanner.findLastLower(xEnd);
                // If xEnd lies before the first point above xStart, this count can come out zero
                // or negative.
                m_nData = lastIndex + 1 - m_indexStart;
            } else {
                int i1 = 0;
                for (int i = 0; i < m_nSourceData; i++) {
                    double x = m_xSourceData[i];
                    // Inclusive on both ends, unlike the scanner-based path, and the copied points
                    // keep their original unsorted order.
                    if ((x >= xStart) && (x <= xEnd)) {
                        m_xData[i1] = x;
                        m_yData[i1++] = m_ySourceData[i];
                    }
                }
                m_indexStart = 0;
                m_nData = i1;
            }
            // Clears the cached maximum spacing because the fitted window has changed.
            m_maxDeltaX = null;
        }

        /// <summary>
        /// The largest deltaX that exists in the data
        /// </summary>
        protected double MaxDeltaX {
            get {
                if (m_maxDeltaX != null) {
                    return (double)m_maxDeltaX;
                }
                double maxDeltaX = 0;
                // Reads m_xData[m_indexStart] even when m_nData is zero, so call this only after a
                // fit range with data.
                double lastX = m_xData[m_indexStart];
                for (int i = 1; i < m_nData; i++) {
                    double x = m_xData[m_indexStart + i];
                    double deltaX = x - lastX;
                    // Only positive steps count; on non-incremental copied data, backward steps
                    // are ignored.
                    if (deltaX > maxDeltaX) {
                        maxDeltaX = deltaX;
                    }
                    lastX = x;
                }
                m_maxDeltaX = maxDeltaX;
                return maxDeltaX;
            }
        }

        /// <summary>
        /// standard deviation of the y-coordinate
        /// </summary>
        /// <returns>the standard deviation</returns>
        protected double CalculateYStdDev() {
            double sumYDev2 = 0;
            double sumY = 0;
            for (int i = 0; i < m_nData; i++) {
                double yDev = m_yData[i + m_indexStart];
                sumY += yDev;
                sumYDev2 += yDev * yDev;
            }
            // With one point the degrees of freedom are zero, giving NaN or infinity instead of an
            // exception.
            int degreesOfFreedom = m_nData - 1;
            // Uses sum(y²) − (sum y)²/n; for y = {1, 2, 3} this gives 14 − 12 = 2, then 2 / 2 = 1,
            // so the deviation is 1.
            double errSum = sumYDev2 - sumY * sumY / m_nData;
            double errSqAvg = errSum / degreesOfFreedom;
            double stdDev = Math.Sqrt(errSqAvg);
            return stdDev;
        }

        /// <summary>
        /// Calculates uncertainties on parameters given a covariance matrix and the normalized sum-of-square deviation from the data points
        /// </summary>
        /// <param name="covMat">the covariance matrix</param>
        /// <param name="sqSum">the sum of normalized deviations</param>
        /// <param name="NDF">number of degrees of freedom in the fit (number of data points minus number of parameters)</param>
        /// <returns>the uncertainties</returns>
        protected static double[] CalculateErrors(double[][] covMat, double sqSum, int NDF) {
            double[] parErr = new double[covMat.Length];
            for (int par = 0; par < parErr.Length; par++) {
                // Each error is sqrt(C[i][i] · sqSum / NDF); for C[i][i] = 4, sqSum = 2 and NDF =
                // 2 the result is 2.
                parErr[par] = Math.Sqrt(covMat[par][par] * sqSum / NDF);
            }
            return parErr;
        }

        /// <summary>
        /// A helper function to convert a double to a nullable double, by converting NaNs and Infinity to null
        /// </summary>
        /// <param name="val">the value to convert</param>
        /// <returns>the nullable resulting from the conversion</returns>
        protected static double? ToNullable(double val) {
            // Lets callers report a non-finite fit result as missing rather than as a number.
            if (double.IsNaN(val) || double.IsInfinity(val)) {
                return null;
            } else {
                return val;
            }
        }

        /// <summary>
        /// Signal the fitter to abort its calculation.  Will be checked periodically by the fitter.
        /// </summary>
        public void Interrupt() {
            // Only sets a flag; the fitter must poll m_isInterrupted, and the flag stays set until
            // Reset is called.
            m_isInterrupted = true;
        }

        /// <summary>
        /// Reset the fitter so it doesnt think it is being interrupted.
        /// </summary>
        public void Reset() {
            m_isInterrupted = false;
        }

        /// <summary>
        /// An optimizable utility so we can find fast elements from the x-data
        /// </summary>
        private readonly IncrementalVectorScanner m_vectorScanner;

    }
}
