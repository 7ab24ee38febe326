/*
 * Reads time/value curves out of table-valued data sets and resamples several curves onto one
 * shared, evenly spaced time grid. ReadCurve looks up a table and passes the span from its first
 * to its last time value to RawCurveData. BuildSourceMatrix then intersects the time ranges of all
 * given curves and averages each curve over consecutive intervals of deltaTime through
 * SampleEquidistant. It then transposes the per-curve arrays into a matrix with one row per
 * interval and one column per curve.
 */
using System;
using System.Collections.Generic;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.Balance
{
    class TableToRawUtil
    {
        /// <summary>
        /// Reads the whole recorded span of one X/Y pair. The X column is fetched as the table's
        /// time column, and the value under keyTable must be a TableValue or the cast throws.
        /// </summary>
        public static RawCurveData ReadCurve(DataSet dataSeries, string keyTable, string keyXColumn, string keyYColumn)
        {
            TableValue table = (TableValue)dataSeries.getValue(keyTable);
            IDoubleVector tcolumn = table.getTimeColumn(keyXColumn);

            // An empty time column has no first or last element, so an empty curve is returned
            // instead of building a range.
            if (tcolumn.Count == 0)
            {
                double[] emptyX = new double[0];
                double[] emptyY = new double[0];
                bool[] emptyConnect = new bool[0];
                return new RawCurveData(emptyX, emptyY, emptyConnect);
            }

            double first = tcolumn[0];
            double last = tcolumn[tcolumn.Count - 1];

            RawCurveData curveData = RawCurveData.GetRawCurveData(table, keyXColumn, keyYColumn, new Range(first, last), 0);
      
            return curveData;
        }

        /// <summary>
        /// Uses the fixed "time" X column and picks the Y column itself. Every key other than
        /// "time" that is not a function column counts as data, and anything other than exactly one
        /// such column throws.
        /// </summary>
        public static RawCurveData ReadCurve(DataSet dataSeries, string key)
        {
            string keyXColumn = "time";
            TableValue table = (TableValue)dataSeries.getValue(key);
            string[] keys = table.GetKeys(false);
            List<string> dataKeys = new List<string>();

            for (int i = 0; i < keys.Length; i++)
            {
                string tableKey = keys[i];

                if (tableKey != keyXColumn && !table.isFunctionColumn(tableKey))
                {
                    dataKeys.Add(tableKey);
                }
            }

            if (dataKeys.Count != 1)
            {
                throw new ArgumentException("Table has more than one data column");
            }

            string keyYColumn = dataKeys[0];
            return ReadCurve(dataSeries, key, keyXColumn, keyYColumn);
        }

        /// <summary>
        /// Returns count - 1 values, one per interval [start + i*delta, start + (i+1)*delta]. Each
        /// value is the curve's integral over that interval times 1/delta, which is its mean over
        /// the interval. Example: start 0, delta 2 and count 4 give three values, for [0,2], [2,4]
        /// and [4,6].
        /// </summary>
        public static double[] SampleEquidistant(RawCurveData data, double start, double delta, int count)
        {
            ArrayDoubleVector vx = new ArrayDoubleVector(data.TimeData);
            ArrayDoubleVector vy = new ArrayDoubleVector(data.YData);
            double freq = 1.0 / delta;

            double[] result = new double[count - 1];
            double v1 = start;

            for (int i = 0; i < count - 1; i++)
            {
                double nextTime = start + delta * (i + 1);
                double x1 = v1;
                double x2 = nextTime;
                double intVal = GaltaVan.Util.StdMath.DoubleVectorIntegrator.integrate(x1, x2, vx, vy);
                double heatflow = intVal * freq;
                result[i] = heatflow;
                v1 = nextTime;
            }

            return result;
        }

        /// <summary>
        /// Transposes so that sources[j][i] becomes matrix[i, j], making each source a column and
        /// each sample index a row. The row count comes from sources[0], so sources must be
        /// non-empty and no array may be shorter than the first.
        /// </summary>
        private static double[,] BuildMatrix(double[][] sources)
        {
            int n = sources.Length;
            int m = sources[0].Length;
            double[,] matrix = new double[m, n];

            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    matrix[i, j] = sources[j][i];
                }
            }

            return matrix;
        }

        public static SourceMatrix BuildSourceMatrix(RawCurveData[] sources, double deltaTime)
        {
            // Starting from the infinities lets the first source set the range; after the loop
            // only the overlap of all time ranges remains. Each TimeData must be non-empty.
            double start = double.NegativeInfinity;
            double end = double.PositiveInfinity;

            for (int i = 0; i < sources.Length; i++)
            {
                RawCurveData source = sources[i];
                double[] times = source.TimeData;
                start = Math.Max(start, times[0]);
                end = Math.Min(end, times[times.Length - 1]);
            }

            double t = start;
            // Counts grid points in the overlap, which gives n - 1 averaged intervals per source.
            // Example: start 10, end 25 and delta 5 give floor(3) + 1 = 4 points and 3 values per
            // source.
            int n = (int)Math.Floor((end - t) / deltaTime) + 1;
            double[][] dataSources = new double[sources.Length][];

            for (int i = 0; i < sources.Length; i++)
            {
                dataSources[i] = SampleEquidistant(sources[i], t, deltaTime, n);
            }

            double[,] matrix = BuildMatrix(dataSources);
            return new SourceMatrix(start, deltaTime, matrix);
        }

        /// <summary>
        /// The order of the two curves becomes the column order of the matrix.
        /// </summary>
        public static SourceMatrix BuildSourceMatrix(RawCurveData source1, RawCurveData source2, double deltaTime)
        {
            return BuildSourceMatrix(new RawCurveData[] { source1, source2 }, deltaTime);
        }
    }
}
