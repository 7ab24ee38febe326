/*
 * Resamples the columns of a table onto evenly spaced slots along one chosen column. Each pair of
 * consecutive rows is treated as a straight line segment. The part of a segment that falls in a
 * slot adds a trapezoid mean to the slot's value sum and the covered fraction of the segment to
 * its weight sum. A slot's result is its value sum divided by its weight sum. One static overload
 * derives the slot positions from the data and the other takes them explicitly; both build the
 * output table through the private per-column integration, which reuses one slot buffer for every
 * column.
 */
using System;

using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.Tablemath
{
    /// <summary>
    /// Class does slot-integration of a given df(x) function over a set of uniform slots.
    /// </summary>
    public class SlotIntegrator
    {
        private double min; // coordinate of the left edge of the first slot
        private double slotSize; // width of a slot
        private int nSlots; // number of slots
        /// <summary>
        /// Per-slot sums, reset at the start of each slotIntegrate call and read afterwards by the
        /// indexer and EvalSlotValueIntegral.
        /// </summary>
        private Slot[] tmpSlots;
        private struct Slot
        {
            internal double valueIntegral;
            internal double weightIntegral;
        }

        public SlotIntegrator(double min, double slotSize, int nSlots)
        {
            this.min = min; this.slotSize = slotSize; this.nSlots = nSlots;
            tmpSlots = new Slot[nSlots];
        }
        public double EvalSlotValueIntegral(int index)
        {
            return tmpSlots[index].valueIntegral;
        }
        public double this[int index]
        {
            // Weighted mean of the slot; a slot that received nothing gives 0/0, which is NaN for
            // doubles.
            get { return tmpSlots[index].valueIntegral / tmpSlots[index].weightIntegral; }
        }

        /// <summary>
        /// Slots are centered on min + i*slotSize, so slot i starts at min - slotSize/2 +
        /// i*slotSize. Example: min 4, slotSize 1 and x 5.2 give floor((5.2 - 3.5) / 1) = 1.
        /// Positions left of slot 0 give negative indices.
        /// </summary>
        private int getSlotIndex(double slotPos)
        {
            double slotPosFloat = Math.Floor((slotPos - (min - slotSize / 2.0)) / slotSize);
            int slotPosInt = (int)slotPosFloat;
            return slotPosInt;
        }
        private double getSlotLeft(int indexSlot)
        {
            return min - slotSize / 2 + indexSlot * slotSize;
        }
        private double getSlotRight(int indexSlot)
        {
            return getSlotLeft(indexSlot + 1);
        }

        private double interpolate(double x, double y1, double x1, double y2, double x2)
        {
            return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }

        /// <summary>
        /// Util to integrate linear approximation of consequtive function values 
        /// into one of several slots defined by global slotSize and min(left edge of the first slot).
        /// </summary>
        private void addToSlot(int indexSlot,
            double xLeft, double valLeft, double xRight, double valRight,
            double weight)
        {
            // Segments may reach outside the slot range, and contributions to those indices are
            // ignored.
            if (indexSlot < 0 || indexSlot >= nSlots)
            {
                return;
            }

            // left point of the integration on the x axis
            double slotLeft = this.getSlotLeft(indexSlot);
            double xLeftInt = xLeft;
            double valLeftInt = valLeft;
            // Clips the segment to the slot and interpolates the value at the cut.
            if (xLeft < slotLeft)
            {
                valLeftInt = interpolate(slotLeft, valLeft, xLeft, valRight, xRight);
                xLeftInt = slotLeft;
            }

            // right point of the integration on the x axis
            double slotRight = this.getSlotRight(indexSlot);
            double xRightInt = xRight;
            double valRightInt = valRight;
            if (xRight > slotRight)
            {
                valRightInt = interpolate(slotRight, valLeft, xLeft, valRight, xRight);
                xRightInt = slotRight;
            }

            // nothing to integrate when the segment has no extent inside the slot
            if (xLeftInt >= xRightInt)
            {
                return;
            }

            // normalized weight
            double wCoeff = (xRightInt - xLeftInt) * weight / (xRight - xLeft);
            tmpSlots[indexSlot].valueIntegral += wCoeff * (valLeftInt + valRightInt) / 2;
            tmpSlots[indexSlot].weightIntegral += wCoeff;
        }
        /// <summary>
        /// Visits every slot from the one holding xLeft to the one holding xRight with weight 1.
        /// xLeft must not exceed xRight, which slotIntegrate ensures.
        /// </summary>
        public void addToSlots(double xLeft, double valLeft, double xRight, double valRight)
        {
            int indexSlotLeft = this.getSlotIndex(xLeft);
            int indexSlotRight = getSlotIndex(xRight);
            for (int indexSlot = indexSlotLeft; indexSlot <= indexSlotRight; indexSlot++)
            {
                this.addToSlot(indexSlot,
                    xLeft, valLeft, xRight, valRight,
                    1);
            }
        }
        private double[] slotIntegrate(IDoubleVector slotVector, IDoubleVector valueVector)
        {
            for (int indexSlot = 0; indexSlot < nSlots; indexSlot++)
            {
                tmpSlots[indexSlot] = new Slot();
            }

            // Rows need not be sorted: each pair is flipped into increasing x before being added,
            // and pairs with equal x add nothing.
            for (int i = 1; i < slotVector.Count; i++)
            {
                double xLeft = slotVector[i - 1];
                double xRight = slotVector[i];
                double valueLeft = valueVector[i - 1];
                double valueRight = valueVector[i];

                if (xLeft < xRight)
                {
                    this.addToSlots(xLeft, valueLeft, xRight, valueRight);
                }
                else
                {
                    this.addToSlots(xRight, valueRight, xLeft, valueLeft);
                }
            }

            double[] ans = new double[nSlots];
            for (int indexSlot = 0; indexSlot < nSlots; indexSlot++)
            {
                ans[indexSlot] = tmpSlots[indexSlot].valueIntegral / tmpSlots[indexSlot].weightIntegral;
            }
            return ans;
        }

        public static TableValue slotIntegrate(
            TableValue tableValue,
            String slotColumnName,
            double min, double slotSize, int nSlots)
        {
            SlotIntegrator integrator = new SlotIntegrator(min, slotSize, nSlots);

            IDoubleVector slotColumnIn = tableValue.getDoubleColumn(slotColumnName);

            // create new table value and add columns:
            TableValue tableValueOut = new TableValue();
            
            using (tableValueOut.lockNonRecursive(3))
            {
                KeyEnumerator keyEnumerator = tableValue.enumerateKeys();
                while (keyEnumerator.hasMoreKeys())
                {
                    String columnKey = keyEnumerator.nextKey();
                    Int32 typeId = tableValue.getColumnTypeId(columnKey);
                    // Only type ids 1 and 2 are copied, as double and time columns respectively;
                    // columns of any other type are left out of the output.
                    if (typeId == 1 || typeId == 2)
                    {
                        IDoubleVector columnOut;

                        if (typeId == 1)
                        {
                            columnOut = tableValueOut.addDoubleColumn(columnKey,
                                tableValue.getLocalizedName(columnKey), tableValue.getColumnQuantity(columnKey), tableValue.getColumnUnit(columnKey));
                        }
                        else
                        {
                            columnOut = tableValueOut.addTimeColumn(columnKey,
                                tableValue.getLocalizedName(columnKey));
                        }

                        if (columnKey.Equals(slotColumnName))
                        {
                            // The slot column itself becomes the slot centers min + i*slotSize.
                            for (int i = 0; i < nSlots; i++)
                            {
                                columnOut.Add(min + i * slotSize);
                            }
                        }
                        else
                        {
                            IDoubleVector columnIn = tableValue.getDoubleColumn(columnKey);
                            // Every other column is integrated against the original values of the
                            // slot column.
                            double[] slotIntegral = integrator.slotIntegrate(slotColumnIn, columnIn);
                            for (int i = 0; i < nSlots; i++)
                            {
                                columnOut.Add(slotIntegral[i]);
                            }
                        }
                    } // if double column or time column
                } // foreach key
            } // write lock
            return tableValueOut;
        }

        /// <summary>
        /// Derives the slot placement from the data. min2 is min snapped to the nearest multiple of
        /// slotSize, then optionally rounded to a multiple of round, where 0 skips that step.
        /// Enough slots are made to reach max.
        /// </summary>
        public static TableValue slotIntegrate(
            TableValue tableValue,
            String slotColumnName, double slotSize, double round)
        {
            IDoubleVector slotColumn = tableValue.getDoubleColumn(slotColumnName);
            double min = Double.PositiveInfinity;
            double max = Double.NegativeInfinity;
            for (int i = 0; i < slotColumn.Count; i++)
            {
                double pos = slotColumn[i];
                if (pos < min)
                {
                    min = pos;
                }
                if (pos > max)
                {
                    max = pos;
                }
            }

            // Example: min 3.7 with slotSize 1 gives floor(4.2) * 1 = 4.
            double min2 = Math.Floor((min + slotSize / 2.0) / slotSize) * slotSize;
            if (round != 0)
            {
                min2 = Math.Round(min2 / round) * round;
            }
            // For example, max=10 with min2=4 and slotSize=1 gives 7 slots, centered at 4..10.
            int nSlots = (int)Math.Floor((max - min2) / slotSize + 0.5) + 1;
            return slotIntegrate(tableValue, slotColumnName, min2, slotSize, nSlots);
        }
    }
}
