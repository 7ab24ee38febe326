/*
 * Integrates y over x between two x values of a plot data array with the trapezoidal rule,
 * interpolating y linearly at both ends. It returns NaN when findLastLower gives a negative index
 * or the data ends before to.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots {
/// <summary>
/// Integrate the plot data, whose x values must be monotonic.
/// </summary>
internal class PlotDataIntegrator {
    protected PlotDataArray sourceArray;
    IDoubleVector xVector, yVector;
    IncrementalVectorScanner vectorScanner = new IncrementalVectorScanner();

    public PlotDataIntegrator(PlotDataArray sourceArray,
        int xColumnIndex, int yColumnIndex) {
        this.sourceArray = sourceArray;
        xVector = new PlotDataDoubleVector(sourceArray, xColumnIndex);
        yVector = new PlotDataDoubleVector(sourceArray, yColumnIndex);
    }

    public double integrate(double from, double to) {
        vectorScanner.setVector(xVector);

        int lowerIndex = vectorScanner.findLastLower(from);
        if (lowerIndex < 0) return double.NaN;
        Point2d lastPt = new Point2d(xVector[lowerIndex], yVector[lowerIndex]);

        double filled = from;
        double sum = 0;

        int i = lowerIndex;
        while (true) {
            i++;
            if (i >= xVector.Count)
                return double.NaN;

            double x = xVector[i], y = yVector[i];

            // With points (0,0), (2,2), (4,2), from 1 and to 3, starting at index 0: the first
            // step spans 1 to 2 with y values 1 and 2, adding 1.5. The second step is cut at 3
            // with y values 2 and 2, adding 2, for a total of 3.5.
            double fromY = (filled == lastPt.x) ? lastPt.y : lastPt.y + (y - lastPt.y) * (filled - lastPt.x) / (x - lastPt.x);

            double toX = x;
            double toY = y;
            if (x > to) {
                toX = to;
                toY = lastPt.y + (y - lastPt.y) * (toX - lastPt.x) / (x - lastPt.x);
            }

            sum += (fromY + toY) * (toX - filled) * 0.5;

            if (toX >= to) break;

            lastPt.x = x;
            lastPt.y = y;
            filled = lastPt.x;
        }
        return sum;
    }
}

}
