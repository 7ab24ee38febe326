/*
 * Pulls the x and y columns out of a PlotDataArray into plain arrays for fitting code.
 * ExtractRawData picks the first X column and the first Y column. It locks the array while it
 * copies every point through one reused PlotData buffer, and unlocks it in a finally block even if
 * a read throws. The result, RawCurveData, holds the two value arrays, per-point connection flags
 * and a flag telling whether x never decreases.
 */
using System;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
    /// <summary>
    /// Helpers for extracting raw curve data for fitting.
    /// </summary>
    internal class FitUtility
    {
        internal class RawCurveData
        {
            internal readonly double[] XData;
            internal readonly double[] YData;
            internal readonly bool[] ConnectNextData;
            internal readonly bool IsIncremental;

            internal RawCurveData(double[] xData, double[] yData, bool[] connectNextData, bool isIncremental)
            {
                XData = xData;
                YData = yData;
                ConnectNextData = connectNextData;
                IsIncremental = isIncremental;
            }

            /// <summary>
            /// Length comes from XData alone; ExtractRawData creates all three arrays with the same
            /// size.
            /// </summary>
            internal int Length
            {
                get
                {
                    return XData.Length;
                }
            }
        }

        internal static RawCurveData ExtractRawData(PlotDataArray data)
        {
            int xIndex = -1;
            int yIndex = -1;

            PlotDataType[] dataTypes = data.getDataTypes();
            for (int i = 0; i < dataTypes.Length; ++i)
            {
                // Only the first X and the first Y column count, because the -1 checks ignore any
                // later columns of the same type.
                if (dataTypes[i] == PlotDataType.X && xIndex == -1)
                {
                    xIndex = i;
                }
                else if (dataTypes[i] == PlotDataType.Y && yIndex == -1)
                {
                    yIndex = i;
                }
            }

            if (xIndex == -1 || yIndex == -1)
            {
                throw new ArgumentException("The supplied PlotDataArray must contain both x- and y-data.", "data");
            }

            // One buffer sized to the column count is filled again for each point instead of
            // allocating per point.
            PlotData pdata = new PlotData(dataTypes.Length);
            data.Lock();
            try
            {
                int numData = data.getNumData();
                double[] xData = new double[numData];
                double[] yData = new double[numData];
                bool[] connectNextData = new bool[numData];

                bool isIncremental = true;

                for (int i = 0; i < numData; ++i)
                {
                    bool connectNext = data.getDataAt(i, pdata);
                    xData[i] = pdata.entries[xIndex].val;
                    yData[i] = pdata.entries[yIndex].val;

                    // The flag returned for point i is stored at i - 1, so the flag of point 0 is
                    // dropped and the last slot keeps its default false.
                    if (i > 0)
                    {
                        connectNextData[i - 1] = connectNext;
                    }

                    // Equal neighbouring x values keep isIncremental true: x = 1, 2, 2, 3 counts
                    // as incremental, 1, 3, 2 does not, and an empty array also yields true.
                    if (i > 0 && xData[i] < xData[i - 1])
                    {
                        isIncremental = false;
                    }
                }

                return new RawCurveData(xData, yData, connectNextData, isIncremental);
            }
            finally
            {
                data.Unlock();
            }
        }
    }
}
