/*
 * Integrates table sections with a baseline subtracted, by splitting each section's x range into
 * the connected runs of data and taking the baseline's area over only those runs. The baseline is
 * the section's own baseline function when it has one. Otherwise it is a straight line whose ends
 * come from the neighbouring sections: their baseline functions, or a linear fit through their
 * points. makeSureInited must succeed before any fit; every public entry checks it and returns NaN
 * on an empty x column. The segment vectors and the pending-segment fields are shared scratch
 * state, refilled on each enumerateSegments call.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis
{
    public class BaselinedIntegrator : Integrator
    {
        /// <summary>
        /// Stays null until makeSureInited finds a non-empty x column; after that it is built once
        /// and reused for every neighbour fit.
        /// </summary>
        PolynomialFitter polyFitter;
        /// <summary>
        /// The first x value of the table, used as origin for the polynomial fits.
        /// </summary>
        double xOffset;
        /// <summary>
        /// Parallel vectors: entry i of segmentStarts and segmentEnds bound the i-th connected run
        /// found by the last enumerateSegments call.
        /// </summary>
        readonly IDoubleVector segmentStarts = new ArrayDoubleVector();
        readonly IDoubleVector segmentEnds = new ArrayDoubleVector();
        /// <summary>
        /// A run still being extended; it is only copied into the vectors by endSegment.
        /// </summary>
        bool hasCurrentSegment;
        double currentSegmentStart;
        double currentSegmentEnd;

        public BaselinedIntegrator(TableValue table, string yColumnName, string xColumnName)
            : base(table, yColumnName, xColumnName)
        {
            makeSureInited();
        }

        public BaselinedIntegrator(
            TableValue table,
            string yColumnName,
            string xColumnName,
            TableSectionsValue tsv)
            : base(table, yColumnName, xColumnName, tsv)
        {
            makeSureInited();
        }

        /// <summary>
        /// Lazily creates the fitter under a read lock. It returns false only when the x column has
        /// no rows, and leaves polyFitter null in that case so the next call retries.
        /// </summary>
        bool makeSureInited()
        {
            if (polyFitter != null) return true;

            AcquiredLock xLocker = table.Lock(LockType.READ);

            try
            {
                IDoubleVector xcol;
                try
                {
                    xcol = table.getDoubleColumn(xColumnName);
                    if (xcol.Count == 0)
                        return false;
                    xOffset = xcol[0];
                }
                catch (DataSetException e)
                {
                    Unexpected.exception(e);
                }

                polyFitter = new PolynomialFitter(table, yColumnName, xColumnName, xOffset);
                return true;
            }
            finally
            {
                // Runs on every exit, including the early return for an empty column.
                xLocker.Unlock();
            }
        }

        /// <summary>
        /// Fits a first-degree polynomial to the points of section index and evaluates it at x;
        /// coefficients are relative to xOffset, e.g. coefs [2, 0.5], xOffset 10, x 14 gives 2 +
        /// 0.5 * 4 = 4.
        /// </summary>
        double doLinearFitAndEval(int index, double x)
        {
            if (!makeSureInited()) return double.NaN;
            TableSection section = tableSectionsValue.Get(index);

            polyFitter.beginFit(1);
            polyFitter.addRange(
                tableSectionsValue.getSectionStart(table, index),
                tableSectionsValue.getSectionEnd(table, index));
            double[] coefs = polyFitter.endFit();
            if (coefs == null)
                throw new StdMath.CalculationFailedException("Baseline was too short - needs a common fit");
            double y = coefs[0] + coefs[1] * (x - xOffset);
            return y;
        }

        void endSegment()
        {
            if (hasCurrentSegment)
            {
                segmentStarts.Add(currentSegmentStart);
                segmentEnds.Add(currentSegmentEnd);
                hasCurrentSegment = false;
            }
        }

        /// <summary>
        /// Grows the pending run when the new piece starts exactly where it ends; any other start
        /// closes the run and opens a new one.
        /// </summary>
        void addSegmentNibble(double startNibble, double endNibble)
        {
            if (hasCurrentSegment && startNibble == currentSegmentEnd)
            {
                currentSegmentEnd = endNibble;
                return;
            }

            endSegment();
            currentSegmentStart = startNibble;
            currentSegmentEnd = endNibble;
            hasCurrentSegment = true;
        }

        /// <summary>
        /// Splits [left, right] into runs of connected rows, e.g. x = 0,1,2,3, left 0.5, right 2.5
        /// gives pieces 0.5–1, 1–2, 2–2.5 merged into one run, but a false connection flag on row 1
        /// drops 1–2 and leaves runs 0.5–1 and 2–2.5.
        /// </summary>
        void enumerateSegments(double left, double right)
        {
            segmentStarts.Clear();
            segmentEnds.Clear();

            hasCurrentSegment = false;

            AcquiredLock xLocker = table.Lock(LockType.READ);

            try
            {
                IDoubleVector xvector;
                IBoolVector conns;
                IBoolVector linconns;
                int numRows;
                try
                {
                    xvector = table.getDoubleColumn(xColumnName);
                    conns = table.getConnectionColumn();
                    linconns = null;
                    numRows = xvector.Count;

                    vectorScanner.setVector(xvector);

                    int firstIndex = vectorScanner.findLastLower(left);
                    if (firstIndex < 0)
                    {
                        // When no x lies below left, the scan starts at row 0; with no rows at all
                        // there is nothing to enumerate.
                        if ((firstIndex = 0) >= numRows)
                            return;
                    }


                    bool connectWithLast = true;
                    // A false flag on a row drops the interval from that row to the next, here the
                    // first piece.
                    if (conns != null)
                        if (!conns[firstIndex])
                            connectWithLast = false;

                    try
                    {
                        int lastIndex = firstIndex;
                        if (linconns != null)
                        {
                            for (int i = firstIndex; ; )
                            {
                                bool conn = linconns[i];
                                if (!conn)
                                    break;
                                else
                                {
                                    if (i <= 0)
                                    {
                                        connectWithLast = false;
                                        break;
                                    }
                                    --i;
                                }
                            }
                        }

                        double prevPoint = xvector[lastIndex];
                        double pendingLeft = left;
                        int prevIndex = firstIndex;
                        while (++prevIndex < xvector.Count)
                        {
                            bool currConn = true;
                            if (linconns != null && !linconns[prevIndex])
                                currConn = false;
                            if (currConn)
                            {
                                double currPoint = xvector[prevIndex];

                                double nibStart = pendingLeft;
                                double nibEnd = currPoint;
                                // Clips the last piece to the right bound.
                                if (currPoint > right)
                                    nibEnd = right;

                                if (connectWithLast)
                                    addSegmentNibble(nibStart, nibEnd);

                                // Once a piece reaches the right bound the scan ends.
                                if (nibEnd >= right)
                                    break;

                                connectWithLast = true;
                                prevPoint = currPoint;
                                pendingLeft = prevPoint;
                            }

                            // Decides whether the piece after this row is kept.
                            if (conns != null)
                                if (!conns[prevIndex])
                                    connectWithLast = false;
                        }
                    }
                    finally
                    {
                        // Flushes the pending run even if the scan ended early or threw.
                        endSegment();
                    }
                }
                catch (DataSetException )
                {
                    throw new StdMath.CalculationFailedException("DataSetException was caught");
                }
            }
            finally
            {
                xLocker.Unlock();
            }
        }

        /// <summary>
        /// Returns the baseline area under the section, summed only over the connected runs of its
        /// x range.
        /// </summary>
        double integrateBaseline(int index)
        {
            TableSection section = tableSectionsValue.Get(index);
            TableSectionsValue sections = tableSectionsValue;
            double startX = sections.getSectionStart(table, index);
            double stopX = sections.getSectionEnd(table, index);

            enumerateSegments(startX, stopX);

            BaselineFunction baselineFunction = section.getBaselineFunction(table, yColumnName);
            // With a section baseline, its own integral over each run is used and no neighbours
            // are needed.
            if (baselineFunction != null)
            {
                double sum = 0;
                for (int i = 0; i < segmentStarts.Count; i++)
                    sum += baselineFunction.integrate(segmentStarts[i], segmentEnds[i]);
                return sum;
            }

            // The linear baseline needs a section on each side, so the first and last sections are
            // rejected.
            if (index < 1 || index + 1 >= sections.getNumSections())
                throw new StdMath.CalculationFailedException(
                    "An integrated section must be preceeded and followed by a baseline section");

            BaselineFunction leftPoly = sections.Get(index - 1).getBaselineFunction(table, yColumnName);
            BaselineFunction rightPoly = sections.Get(index + 1).getBaselineFunction(table, yColumnName);

            // The left end is the previous section's baseline at startX, falling back to a linear
            // fit of its points.
            double leftEnd;
            if (leftPoly != null)
                leftEnd = leftPoly.evaluate(startX);
            else
                leftEnd = doLinearFitAndEval(index - 1, startX);

            double rightEnd;
            if (rightPoly != null)
                rightEnd = rightPoly.evaluate(stopX);
            else
                rightEnd = doLinearFitAndEval(index + 1, stopX);

            double sum2 = 0;
            for (int i = 0; i < segmentStarts.Count; i++)
            {
                double segmentStart = segmentStarts[i];
                double segmentEnd = segmentEnds[i];
                // Line values at the run ends, e.g. startX 0, stopX 10, leftEnd 1, rightEnd 3 and
                // run 2–4 give 1.4 and 1.8.
                double value1 = leftEnd + (rightEnd - leftEnd) * (segmentStart - startX) / (stopX - startX);
                double value2 = leftEnd + (rightEnd - leftEnd) * (segmentEnd - startX) / (stopX - startX);

                // Trapezoid area, exact for a straight line: (1.4 + 1.8) * 2 / 2 = 3.2 in the
                // example.
                sum2 += (((value1 + value2) * (segmentEnd - segmentStart))) / 2;
            }
            return sum2;
        }

        public void evaluateBaselineSection(int index, IDoubleVector xVectorOut, IDoubleVector yVectorOut)
        {
        }

        /// <summary>
        /// Result is the base class integral minus the baseline area; NaN when the x column is
        /// empty.
        /// </summary>
        public override double integrateSection(int index)
        {
            if (!makeSureInited()) return double.NaN;

            TableSection section = tableSectionsValue.Get(index);
            double integratedBaseline = integrateBaseline(index);

            double val = base.integrateSection(index);

            double output = val - integratedBaseline;
            return output;
        }

        /// <summary>
        /// Mean of y over the section's row range, with the section's baseline value at each x
        /// subtracted when it has one.
        /// </summary>
        protected override DoubleEx CalculatePointAverage(int indexSection)
        {
            TableSection section = tableSectionsValue.Get(indexSection);
            if (section == null) return DoubleEx.Undefined;

            BaselineFunction baselineFunction = section.getBaselineFunction(table, yColumnName);
            IntRange indexRange = GetSectionIndexRange(indexSection);
            if (indexRange == null)
                return DoubleEx.Undefined;

            IDoubleVector xcol = table.getDoubleColumn(xColumnName);
            IDoubleVector ycol = table.getDoubleColumn(yColumnName);

            double sum = 0;
            int numItems = 0;
            for (int i = indexRange.First; i <= indexRange.Last; i++)
            {
                double y = ycol[i];
                if (baselineFunction != null)
                {
                    double x = xcol[i];
                    y -= baselineFunction.evaluate(x);
                }

                sum += y;
                numItems++;
            }

            // An empty index range yields Undefined rather than a division by zero.
            if (numItems == 0)
                return DoubleEx.Undefined;

            return sum / numItems;
        }
    }
}
