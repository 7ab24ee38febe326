using System;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis {
    /// <summary>
    /// A class for referencing X and Y data of a history curve (with time-axis).
    /// Contains access to time data, and methods for querying other data by casting to 
    /// the appropriare derivative class. This mechanism makes it easy to provide for plotting of
    /// both regular curves, bar-graph data, and vector-data
    /// </summary>
    public abstract class RawHistoryData {
        private double[] timeData;

        /// <summary>
        /// returns the time-axis data
        /// </summary>
        public double[] TimeData {
            get {
                return timeData;
            }
        }

        internal RawHistoryData(double[] timeData) {
            this.timeData = timeData;
        }

        internal RawHistoryData(RawHistoryData src) {
            // Shares the same time array rather than copying it.
            this.timeData = src.timeData;
        }

        /// <summary>
        /// gets history data for use in plotting etc., given a table-value and information
        /// on what data it should be. Tries to guess what is appropriate, and can return
        /// one of the derivative clases from this one.
        /// </summary>
        public static RawHistoryData GetRawHistoryData(TableValue table, string timeColumn, string yColumn, Range range) {
            // Only double and external columns are supported; external columns are read as
            // doubles.
            switch (table.getColumnTypeId(yColumn)) {
                case TableValue.CurveVectorId:
                    throw new NotSupportedException("Curve columns are not supported");
                case TableValue.TYPE_DOUBLE:
                case TableValue.ExternalVectorId:  //when in doubt, we get the double values
                    // No time shift is applied here, so the x-values keep their table values.
                    return RawCurveData.GetRawCurveData(table, timeColumn, yColumn, range, 0);
                case TableValue.TYPE_VALUE:
                    throw new NotSupportedException("Vector columns are not supported");
                default:
                    throw new NotSupportedException("Column type is not supported");
            }
        }
    }

    /// <summary>
    /// Derivative class for when the history data is a curve, that is y-data
    /// spreads out in the x-direction. Similar to a mathematical function
    /// </summary>
    public class RawCurveData : RawHistoryData {
        private double[] yData;
        private bool[] connectData;

        /// <summary>
        /// The y-data of the curve. Most algorithms should work on these data.
        /// </summary>
        public double[] YData {
            get {
                return yData;
            }
        }

        /// <summary>
        /// Information on which data points in the history should be connected with lines.
        /// When false, there is a "hole" at this x-position
        /// </summary>
        public bool[] ConnectData {
            get {
                return connectData;
            }
        }

        /// <summary>
        /// Creates raw curve data with the given columns and range information
        /// </summary>
        public static RawCurveData GetRawCurveData(TableValue table, String timeColumn, String yColumn, Range range, double timeSubtract) {
            IDoubleVector vecY;
            IDoubleVector vecX;
            IBoolVector vecConnect;
            // Columns are read and copied under a read lock, so the returned arrays are snapshots
            // not tied to the table.
            using (table.lockNonRecursive(LockType.READ)) {
                vecY = table.getDoubleColumn(yColumn);
                vecX = table.getTimeColumn(timeColumn);
                vecConnect = table.getConnectionColumn();


                ArrayDoubleVector outY = new ArrayDoubleVector();
                ArrayDoubleVector outX = new ArrayDoubleVector();
                ArrayBoolVector outConnect = new ArrayBoolVector();

                for (int i = 0; i < vecX.Count; i++) {
                    double x = vecX[i];
                    // An invalid range means no filtering, and points on the range ends are kept.
                    if (range.IsValid && (x < range.Min || x > range.Max))
                        continue; // outside range

                    // Times are shifted by timeSubtract only after the range test, so the range
                    // applies to unshifted times.
                    double xMod = x - timeSubtract;
                    outX.Add(xMod);
                    outY.Add(vecY[i]);
                    // The connection column is indexed alongside x, so all three columns must be
                    // at least as long as the time column.
                    outConnect.Add(vecConnect[i]);
                }
                return new RawCurveData(outY.ToArray(), outX.ToArray(), outConnect.ToArray());
            }
        }

        /// <summary>
        /// returns a completely new TableValue which contains only the evaluated curve.
        /// Useful for storing curves such as fits and integrals.
        /// </summary>
        public static TableValue IsolateCurve(TableValue table, String timeColumn, String yColumn, Range range) {
            // The result is discarded; the copy below takes whole columns and ignores the range.
            GetRawCurveData(table, timeColumn, yColumn, range, 0);
            TableValue output = new TableValue();
            using (output.lockNonRecursive(LockType.WRITE)) {
                TableValue.CopyColumn(table, timeColumn, output, timeColumn, true);
                TableValue.CopyColumn(table, yColumn, output, yColumn, true);
                IBoolVector connect1 = table.getConnectionColumn();
                IBoolVector connect2 = output.getConnectionColumn();
                // Copies the connection flags so gaps in the source curve stay gaps in the
                // isolated curve.
                connect2.Set(connect1);

                DataSet info = table.getInfo();
                if (info != null) {
                    // The info set is cloned so that later edits to either table do not affect the
                    // other.
                    Comment newInfo = (Comment)info.Clone();
                    output.setInfo(newInfo);
                }
            }
            return output;
        }



        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="yData"></param>
        /// <param name="timeData"></param>
        /// <param name="connectData"></param>
        public RawCurveData(double[] yData, double[] timeData, bool[] connectData)
            : base(timeData) {
            this.yData = yData;
            this.connectData = connectData;
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        public RawCurveData(RawCurveData src)
            : base(src) {
            // A shallow copy that shares the y and connection arrays with src.
            this.yData = src.yData;
            this.connectData = src.connectData;
        }
    }

}
