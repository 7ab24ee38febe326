/*
 * Computes integrals and averages of one y column against an x column of a table, optionally
 * organized by the table's sections. integrate and calculateAverage delegate to
 * DoubleVectorIntegrator under a read lock. The average divides the integral by the integral of a
 * constant one over the same interval. createRawIntegralVector builds a cumulative trapezoid
 * integral that integrateShift iterates on. Section helpers map sections to sample index ranges,
 * average y over BASELINE sections and build a reference line from a section's two BASELINE
 * neighbours, whose area is subtracted from the section's integral.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis {
	/// <summary>
	/// Class integrating curve values
	/// </summary>
	public class Integrator {
        protected TableValue table;
        /// <summary>
        /// May be null; section methods then throw CalculationFailedException or return Undefined.
        /// </summary>
        protected TableSectionsValue tableSectionsValue;
        protected string yColumnName;
        protected string xColumnName;
        protected bool ignoreGaps;
        /// <summary>
        /// Shared by every call of createRawIntegralVector, which points it at the current x column
        /// each time.
        /// </summary>
        protected IncrementalVectorScanner vectorScanner = new IncrementalVectorScanner();

		/// <summary>
		/// Constructor
		/// </summary>
		public Integrator(TableValue table, string yColumnName, string xColumnName, TableSectionsValue tableSectionsValue)	{
			this.table=table;
			this.tableSectionsValue=tableSectionsValue;
			this.yColumnName=yColumnName;
			this.xColumnName=xColumnName;
		}

        /// <summary>
        /// Constructor
        /// </summary>
        public Integrator(TableValue table, string yColumnName, string xColumnName)
            : this(table, yColumnName, xColumnName, TableSectionsValue.getSectionsFromTable(table, false)) {
        }

        /// <summary>
        /// Integrates the table from and to
        /// </summary>
        /// <param name="from">Start position</param>
        /// <param name="to">End position</param>
        /// <returns>integrated value</returns>
        public double integrate(double from, double to) 
        {
			try {
				using (table.Lock(LockType.READ)) {
                    IDoubleVector xVector = table.getDoubleColumn(xColumnName);
                    IDoubleVector yVector = table.getDoubleColumn(yColumnName);
                    IBoolVector breakVector = table.getConnectionColumn();
                    IBoolVector validityVector = null;

                    // No validity vector is passed; the connection column is handed over as the
                    // break vector.
                    double actualSum = DoubleVectorIntegrator.integrate(from, to, xVector, yVector, validityVector, breakVector, true, true);

					return actualSum;
				}
			} catch (DataSetException e) {
				// Only DataSetException is translated; other exceptions propagate unchanged.
				throw new CalculationFailedException("Caught DataSetException: " +  e.ToString());
			}
		}

        /// <summary>
        /// Integrates the table from and to and divides the integral by the x-interval.
        /// </summary>
        /// <param name="from">Start position</param>
        /// <param name="to">End position</param>
        /// <returns>integrated value</returns>
        public double calculateAverage(double from, double to) {
            try {
                using (table.Lock(LockType.READ)) {
                    IDoubleVector xVector = table.getDoubleColumn(xColumnName);
                    IDoubleVector yVector = table.getDoubleColumn(yColumnName);
                    IBoolVector breakVector = table.getConnectionColumn();
                    IBoolVector validityVector = null;

                    double actualSum = DoubleVectorIntegrator.integrate(from, to,
                        xVector, yVector, validityVector, breakVector,
                        true, true);

                    // A view of yVector.Count ones, integrated with the same x values and breaks,
                    // gives the x extent the integrator covers. For y constant at 4 over 0..2, the
                    // two integrals are 8 and 2 and the average is 4.
                    IDoubleVector oneMatrixElements = new UnitDoubleVector(yVector.Count);
                    double xSpan = DoubleVectorIntegrator.integrate(from, to,
                        xVector, oneMatrixElements, validityVector, breakVector,
                        true, true);

                    // A zero span gives an infinite or NaN average under double division, not an
                    // exception.
                    double outAverage = actualSum / xSpan;

                    return outAverage;
                }
            } catch (DataSetException e) {
                throw new CalculationFailedException("Caught DataSetException: " + e.ToString());
            }
        }

        /// <summary>
        /// Cumulative integral curve: x positions, and the integral from the start position up to
        /// each of them.
        /// </summary>
        class DoubleVectorPair {
            internal IDoubleVector x;
            internal IDoubleVector y;
        }

        /// <summary>
        /// Fixed-length vector whose every element reads as 1.0. All setters and mutators are
        /// ignored, Add returns -1 and Capacity equals the size.
        /// </summary>
        class UnitDoubleVector : IDoubleVector {
            int ourSize;
            internal UnitDoubleVector(int size) {
                ourSize = size;
            }
            #region IDoubleVector Members

            #region IPrimitiveVector Members

            public int Count {
                get { return ourSize; }
            }

            public int Capacity {
                get { return ourSize; }
                set {}
            }

            public void Clear() {
            }

            public int Add(double value) {
                return -1;
            }
            public void Insert(int index, double value) {}

            #endregion

            #region IDoubleArray Members

            public double this[int index] {
                get { return 1.0; }
                set {}
            }

            #endregion

            #region IPrimitiveArray Members

            public void RemoveAt(int index) {}
            public void removeElements(int index, int nRemovedElements) {}
            public double lastElement() { return 1; }

            public double firstElement() { return 1; }

            public double[] getElementArray() {
                double[] res = new double[ourSize];
                CopyTo(res, 0);
                return res;
            }

            #endregion

            public void Set(IDoubleVector source) { }
            public void Set(double[] array, int start, int length) {}


            #endregion
            /// <summary>
            /// Writes ourSize ones starting at dest[index]; dest must have room for all of them.
            /// </summary>
            public void CopyTo(double[] dest, int index) {
                for(int i =0; i<ourSize; ++i) {
                    dest[i+index] = 1;
                }
            }

            public double[] ToArray() {
                return getElementArray();
            }
        }

        /// <summary>
        /// Builds the running trapezoid integral from 'from' to 'to', starting at (from, 0) and
        /// adding one point per sample crossed, with y linearly interpolated at both clipped ends.
        /// The connection column is not consulted. Returns null when findLastLower gives a negative
        /// index or the samples end before 'to' is reached. Example: y = 2x sampled at x 0, 1, 2
        /// and 3, from 0.5 to 2.5, starting at sample 0, gives the points (0.5, 0), (1, 0.75), (2,
        /// 3.75) and (2.5, 6).
        /// </summary>
        DoubleVectorPair createRawIntegralVector(double from, double to) {
            DoubleVectorPair outPair = new DoubleVectorPair();
            outPair.x = new ArrayDoubleVector();
            outPair.y = new ArrayDoubleVector();

            // Explicit try/finally so that the null returns inside the loop still release the
            // lock.
            AcquiredLock tableLock = table.Lock(LockType.READ);
            try {
                IDoubleVector xVector = table.getDoubleColumn(xColumnName);
                IDoubleVector yVector = table.getDoubleColumn(yColumnName);
                vectorScanner.setVector(xVector);
                int firstOtherIndex = vectorScanner.findLastLower(from);
                if (firstOtherIndex < 0) return null;

                const double yInit = 0;
                outPair.y.Add(yInit);
                outPair.x.Add(from);

                double prevXOther = xVector[firstOtherIndex];
                double prevYOther = yVector[firstOtherIndex];

                double prevX = from;
                double prevYInt = 0;

                for (int indexOther = firstOtherIndex + 1; ; ++indexOther) {
                    if (indexOther >= xVector.Count) {
                        return null;
                    }
                    double thisXOther =  xVector[indexOther];
                    double thisYOther = yVector[indexOther];

                    double similarX = prevX;
                    double similarY;
                    // After the first step prevX equals the previous sample's x, so that sample's
                    // y is used directly instead of interpolating.
                    if (prevX == prevXOther) {
                        similarY = prevYOther;
                    } else {
                        similarY = prevYOther + (thisYOther - prevYOther) * (similarX - prevXOther) / (thisXOther - prevXOther);
                    }

                    double thisX = thisXOther;
                    double thisY = thisYOther;

                    // The last segment is cut at 'to', and y is interpolated there.
                    if (thisXOther > to) {
                        thisX = to;
                        thisY = prevYOther + (thisYOther - prevYOther) * (thisX - prevXOther) / (thisXOther - prevXOther);
                    }

                    double deltaX = thisX - similarX;
                    prevYInt += (similarY + thisY) * 0.5 * deltaX;
                    outPair.x.Add(thisX);
                    outPair.y.Add(prevYInt);
                    prevX = thisX;
                    prevXOther = thisXOther;
                    prevYOther = thisYOther;
                    if (thisX >= to) {
                        break;
                    }
                }
            } finally {
                tableLock.Unlock();
            }

            return outPair;
        }

        /// <summary>
        /// Takes the total integral over from..to and runs a fixed 16 passes. Each pass sets fac to
        /// shift divided by the previous total times the previous fac, then re-integrates the
        /// cumulative curve minus fac times that pass's running sum. The first pass therefore uses
        /// fac = shift / total, for example 0.5 for a shift of 3 and a total of 6. Returns NaN when
        /// the raw integral cannot be built; a zero total makes fac infinite or NaN.
        /// </summary>
        public double integrateShift(double from, double to, double shift) {
            try {
                DoubleVectorPair rawIntegralVector = createRawIntegralVector(from, to);
                if (rawIntegralVector == null) return double.NaN;
                int lastIndex = rawIntegralVector.y.Count - 1;
                double totalValue = rawIntegralVector.y[lastIndex];

                double fac = 1.0;
                const int numIterations = 16;
                for (int iteration = 0; iteration < numIterations; ++iteration) {
                    fac = shift / (totalValue * fac);
                    double prevX = rawIntegralVector.x[0];
                    double prevY = rawIntegralVector.y[0];
                    double sum = 0;
                    for (int index = 1; index < rawIntegralVector.y.Count; ++index) {
                        double thisX = rawIntegralVector.x[index];
                        // sum is this pass's integral up to the previous point, so each corrected
                        // value depends on all earlier ones.
                        double thisY = rawIntegralVector.y[index]  - sum * fac;
                        double deltaX = thisX - prevX;
                        sum += (thisY + prevY) * 0.5 * deltaX;
                        prevY = thisY;
                        prevX = thisX;
                    }
                    totalValue = sum;
                }

                return totalValue;
            } catch (DataSetException e) {
                throw new CalculationFailedException("Caught DataSetException: " + e.ToString());
            }
        }

        /// <summary>
        /// Integrates section with the specified index
        /// </summary>
        /// <param name="index">Index of section (must be in table)</param>
        /// <returns>integrated value</returns>
        public virtual double integrateSection(int index)
        {
            if (tableSectionsValue==null) throw new CalculationFailedException("No sections present");

            TableSection sectionValue=tableSectionsValue.Get(index);
          
            // The bounds come from getSectionStart and getSectionEnd of the sections value, not
            // from the section object itself.
            double returnValue=this.integrate(tableSectionsValue.getSectionStart(table, index),
                tableSectionsValue.getSectionEnd(table, index));

            return returnValue;
        }

        /// <summary>
        /// Maps a section to the sample indices inside it, as an IntRange of first index and count.
        /// An out-of-range index or a missing section gives null, and a failed scanner lookup gives
        /// (0, 0). A section lying between two samples gives an empty range starting at indexStart.
        /// </summary>
        public IntRange GetSectionIndexRange(int indexSection) {
            if (tableSectionsValue == null) throw new CalculationFailedException("No sections present");
            if (indexSection < 0 || indexSection >= tableSectionsValue.getNumSections()) return null;
            TableSection tableSection = tableSectionsValue.Get(indexSection);
            if (tableSection==null) return null;
            double start = tableSection.getStart();
            double end = tableSectionsValue.getSectionEnd(table, indexSection);

            IDoubleVector xVector = table.getDoubleColumn(xColumnName);
            IBoolVector breakVector = table.getConnectionColumn();

            IncrementalVectorScanner scanner = new IncrementalVectorScanner(xVector);
            int indexStart = scanner.findFirstHigher(start);
            int indexEnd = scanner.findLastLower(end);

            if (indexStart < 0 || indexEnd < 0)
                return new IntRange(0,0); //Section not within table

            //move inside section if edge
            if(xVector[indexStart] == start && breakVector[indexStart]==false) indexStart++;
            // A sample exactly at end that connects onward is left out of this section. The same
            // holds for a sample exactly at start that does not connect onward.
            if(xVector[indexEnd] == end && breakVector[indexEnd]==true) indexEnd--;

            if (indexStart > indexEnd)
                return new IntRange(indexStart, 0); //Section entirely inside a pixel

            // The count includes both ends: indices 3 through 7 give IntRange(3, 5).
            return new IntRange(indexStart, indexEnd + 1 - indexStart);
        }

        /// <summary>
        /// Arithmetic mean of y over the section's samples; Undefined when the section is missing
        /// or holds no samples.
        /// </summary>
        protected virtual DoubleEx CalculatePointAverage(int indexSection) {
            IntRange range = GetSectionIndexRange(indexSection);
            if (range == null) return DoubleEx.Undefined;
            IDoubleVector yVector = table.getDoubleColumn(yColumnName);
            double sum = 0;
            int count = 0;
            for (int index = range.First; index <= range.Last; ++index) {
                double thisY = yVector[index];
                sum += thisY;
                ++count;
            }
            if (count == 0) return DoubleEx.Undefined;
            return (double)(sum / count);
        }

        /// <summary>
        /// Only BASELINE sections yield a value. Other section types and out-of-range indices, such
        /// as the neighbours of the first or last section, give Undefined.
        /// </summary>
        private DoubleEx CalculateBaselinePointAverage(int indexSection) {
            TableSectionsValue sectionsValue = tableSectionsValue;
            if (sectionsValue == null) return DoubleEx.Undefined;
            if (indexSection < 0 || indexSection >= sectionsValue.getNumSections()) return DoubleEx.Undefined;
            TableSection section = sectionsValue.Get(indexSection);
            if (section == null) return DoubleEx.Undefined;
            if (section.getType() != SectionType.BASELINE) {
                return DoubleEx.Undefined;
            }
            return CalculatePointAverage(indexSection);
        }

        /// <summary>
        /// Straight line through (x0, y0) with slope dydx.
        /// </summary>
        protected class Line {
            double x0;
            double y0;
            double dydx;

            internal Line(double x0, double y0, double dydx) {
                this.x0 = x0;
                this.y0 = y0;
                this.dydx = dydx;
            }

            internal double Evaluate(double x) {
                return y0 + (x - x0) * dydx;
            }
        }


        /// <summary>
        /// Reference line across a section built from the point averages of its two BASELINE
        /// neighbours. It starts at the lower neighbour's average at the section start and reaches
        /// the upper neighbour's average at the section end. Example: averages of 2 and 4 over a
        /// section from 10 to 20 give a slope of 0.2 and a value of 4 at 20. Null unless both
        /// neighbours are BASELINE sections with samples.
        /// </summary>
        private Line CalculateIndividualBaselinelet(int indexSection) {
            if (tableSectionsValue == null) return null;
            DoubleEx lowerPoint = CalculateBaselinePointAverage(indexSection - 1);
            DoubleEx upperPoint = CalculateBaselinePointAverage(indexSection + 1);
            if (!lowerPoint.Valid || !upperPoint.Valid) return null;
            TableSection section = tableSectionsValue.Get(indexSection);
            double start = section.getStart();
            double end = tableSectionsValue.getSectionEnd(table, indexSection);
            double dydx = (upperPoint.Value - lowerPoint.Value) / (end - start);
            return new Line(start, lowerPoint.Value, dydx);
        }

        /// <summary>
        /// Section integral minus the trapezoid area under the baselinelet between the section's
        /// start and end; for the example line that area is (2 + 4) * 0.5 * 10 = 30. Undefined when
        /// no baselinelet can be formed.
        /// </summary>
        public virtual DoubleEx IntegrateSectionToBaselinelet(int indexSection) {
            Line baselinelet = CalculateIndividualBaselinelet(indexSection);
            if (baselinelet == null) return DoubleEx.Undefined;
            double integratedValue = integrateSection(indexSection);
            TableSection section = tableSectionsValue.Get(indexSection);
            if (section == null) return DoubleEx.Undefined;
            double start = section.getStart();
            double end = tableSectionsValue.getSectionEnd(table, indexSection);
            double referenceSum = (baselinelet.Evaluate(start) + baselinelet.Evaluate(end)) * 0.5 * (end - start);
            double res = integratedValue - referenceSum;
            return (DoubleEx)res;
        }
	}
}
