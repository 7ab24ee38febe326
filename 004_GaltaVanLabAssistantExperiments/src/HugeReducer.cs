/*
 * Reduces the huge history behind each table column of an experiment to a limited number of rows,
 * then writes the result back into the table's time, data and connection columns. PerformReduction
 * drives the work: it reads the method and point counts from the settings seeded by
 * InitControllerData, opens one HugeHistoryFunction per data column and hands them to the
 * equidistant or the adaptive path. Both paths first compute the covered time range and fall back
 * to PerformFullCopy, which samples every MinSlotWidth, when the requested count already covers
 * that range. The equidistant path plans slots with DistributeEquidistantSamples and averages each
 * column over each slot through FunctionEvaluator, while the adaptive path passes readers and
 * section-derived segments to AdaptiveReducer. Every path flushes the function caches when it
 * ends, and the caller disposes the functions.
 */
namespace GaltaVan.LabAssistant.Experiments {
    using GaltaVan;
    using System;
    using System.Collections;
    using GaltaVan.LabAssistant.Util;
    using GaltaVan.LabAssistant.Util.HugeHistory;
    using GaltaVan.LabAssistant.DataSets;
    using GaltaVan.LabAssistant.Experiments.Controllers;
    using GaltaVan.LabAssistant.Devices;
    using GaltaVan.Util;
    using GaltaVan.DataSets;
    using GaltaVan.Documents;
    using System.Collections.Generic;




    public class HugeReducer {

        /// <summary>
        /// Default for the hugeReduction.numDatapoints setting written by InitControllerData.
        /// </summary>
        public const int DefaultNumData = 6000;



        /// <summary>
        /// Stored as an integer in hugeReduction.reductionMethod and cast back in PerformReduction,
        /// so the member order fixes the stored values: 0 is Equidistant, 1 Adaptive, 2 None.
        /// </summary>
        public enum Method {
            Equidistant,
            Adaptive,
            None
        }

        /// <summary>
        /// Smallest sample spacing in time units: PerformFullCopy steps by it, and a reserved
        /// section gets at most one sample per this width.
        /// </summary>
        public const double MinSlotWidth = 1.0;



        /// <summary>
        /// Called from finally blocks, so each function's cache is flushed after a reduction even
        /// when it aborts or throws.
        /// </summary>
        private static void FlushCache(HugeHistoryFunction fn) {
            fn.FlushCache();
        }


        private static void FlushCache(HugeHistoryFunction[] fns) {
            for( int i=0; i<fns.Length; i++ ) {
                FlushCache(fns[i]);
            }
        }


        /// <summary>
        /// Adds the three reduction settings to the settings data set that PerformReduction reads
        /// back; method 0 selects Equidistant.
        /// </summary>
        public static void InitControllerData(DataSet controllerData) {
            DataSet settings = controllerData.getDataSet("settings");
            DataSetUtil.addIntegerValue(settings, "hugeReduction.reductionMethod", 0);
            DataSetUtil.addIntegerValue(settings, "hugeReduction.numDatapoints", DefaultNumData);
            DataSetUtil.addIntegerValue(settings, "hugeReduction.numDatapointsPerSection", 10);
        }
        


        /// <summary>
        /// Union of the spans of all functions, using each function's first interval MinX and last
        /// interval MaxX as its ends. Functions with no intervals add nothing; if none has any, Min
        /// stays at positive infinity and Max at negative infinity.
        /// </summary>
        private static SimpleRange ExtractFullRange(HugeHistoryFunction[] fns) {
            double min = Double.PositiveInfinity;
            double max = Double.NegativeInfinity;
            for(int c=0; c<fns.Length; c++ ) {
                GaltaVan.Util.StdMath.Function.SimpleFunction.Interval[] histIntervals = fns[c].getIntervalsOverSpan( Double.NegativeInfinity, Double.PositiveInfinity);
                if( histIntervals.Length > 0 ) {
                    min = Math.Min(min, histIntervals[0].MinX);
                    max = Math.Max(max, histIntervals[histIntervals.Length-1].MaxX);
                }
            }
            return new SimpleRange(min, max);
        }



        /// <summary>
        /// Same range with its start raised to the experiment start, so history before the
        /// experiment is left out; the end is unchanged. Example: history 50..900 with start 100
        /// gives 100..900.
        /// </summary>
        private static SimpleRange ExtractFullRange(HugeHistoryFunction[] fns, double experimentStartTime) {
            SimpleRange fullRange = ExtractFullRange(fns);
            double min = Math.Max(fullRange.Min, experimentStartTime);
            double max = fullRange.Max;
            return new SimpleRange(min, max);
        }



        /// <summary>
        /// Samples every column at each whole MinSlotWidth step from the range start, drops time
        /// points where any column is undefined, and replaces the table's time, data and connection
        /// columns with the result. Returns false if aborted before the write, true otherwise.
        /// </summary>
        private static bool PerformFullCopy(TableValue destTable, HugeHistoryFunction[] fns, string[] columnKeys, double experimentStartTime, IAbortQuerier abortQuerier, IProgressListener progressListener) {
            try {
                SimpleRange fullRange = ExtractFullRange(fns, experimentStartTime);
                double min = fullRange.Min;
                double max = fullRange.Max;

                double delta = MinSlotWidth;
                // The +1.0 adds one step so the last point reaches or passes max. Example: min
                // 100, max 104.5 gives ceil(5.5) = 6 points at 100 through 105.
                int nPoints = (int) Math.Ceiling( (max+1.0-min)/delta );
                // Guards an inverted range, which yields a negative count.
                if( nPoints < 0 ) nPoints = 0;
                int maxNPoints = nPoints;

                double[] timeData = new double[maxNPoints];
                bool[] connectionData = new bool[maxNPoints];

                // One evaluator per column, paired by index with fns, so fns must hold at least as
                // many functions as columnKeys.
                FunctionEvaluator[] sF = new FunctionEvaluator[columnKeys.Length];
                double[][] data = new double[columnKeys.Length][];
                for( int arrayIndex=0; arrayIndex<columnKeys.Length; arrayIndex++ ) {
                    sF[arrayIndex] = new FunctionEvaluator(fns[arrayIndex]);
                    data[arrayIndex] = new double[maxNPoints];
                }

                double progress = 0.0;
                // Progress advances once per column per point, so it reaches 1.0 after all
                // evaluations.
                double progressDelta = 1.0/(columnKeys.Length*nPoints);

                int index = 0;
                // index counts kept rows and falls behind i once any point is dropped, which keeps
                // the rows packed without gaps.
                for(int i=0; i<nPoints; i++) {
                    double time = min+i*delta;
                    bool connectAll = true;
                    bool allValid = true;

                    for(int arrayIndex=0; arrayIndex<data.Length; arrayIndex++ ) {
                        // Abort is checked before each evaluation; returning here skips the table
                        // write entirely, while the finally block still flushes the caches.
                        if( abortQuerier != null && abortQuerier.ShouldAbort ) return false;
                        if( progressListener != null ) {
                            progressListener.ReportProgress(progress);
                            progress += progressDelta;
                        }

                        DataPoint dataPoint = sF[arrayIndex].Evaluate(time);
                        // A NaN in any column rejects the whole time point: the remaining columns
                        // are not evaluated and this row slot is overwritten by the next point.
                        if( !dataPoint.IsValid ) {
                            allValid = false;
                            break;
                        }
                        // A column that has switched interval or follows a NaN breaks the link for
                        // the whole row.
                        if( !dataPoint.ConnectWithLast ) connectAll = false;
                        data[arrayIndex][index] = dataPoint.Value;
                    }
                    // A row's connection flag tells whether it joins the next row: it starts true
                    // and is cleared when the following row reports a break.
                    connectionData[index] = true;
                    timeData[index] = time;

                    // Clearing the previous row's flag marks the gap before this point; the first
                    // row has no earlier row to clear.
                    if( !connectAll && (index > 0) ) {
                        connectionData[index-1] = false;
                    }

                    if( allValid ) {
                        index++;
                    }
                }
                if( abortQuerier != null && abortQuerier.ShouldAbort ) return false;

                // When points were dropped, each array is passed to MemUtilities.realloc with the
                // kept count so all columns end up nPoints long.
                if( index != nPoints ) {
                    nPoints = index;
                    timeData = MemUtilities.realloc(timeData, index);
                    connectionData = MemUtilities.realloc(connectionData, index);
                    for( int arrayIndex = 0; arrayIndex < data.Length; arrayIndex++ ) {
                        data[arrayIndex] = MemUtilities.realloc(data[arrayIndex], index);
                    }
                }

                // Time, data and connection columns are all replaced inside one write lock.
                using (AcquiredLock rLock = destTable.lockNonRecursive(LockType.WRITE)) {
                    IDoubleVector timeColumn = destTable.getTimeColumn("time");
                    timeColumn.Set(timeData, 0, nPoints);

                    for( int arrayIndex=0; arrayIndex<columnKeys.Length; arrayIndex++ ) {
                        string columnName = columnKeys[arrayIndex];
                        IDoubleVector column = destTable.getDoubleColumn(columnName);
                        column.Set(data[arrayIndex], 0, nPoints);
                    }
                    IBoolVector connectionColumn = destTable.getConnectionColumn();
                    // Uses the array's own length, which equals nPoints after the trim above.
                    connectionColumn.Set(connectionData, 0, connectionData.Length);
                }
                
                return true;
            }
            finally {
                FlushCache(fns);
            }
        }



        /// <summary>
        /// A sampled value and whether it continues the line from the previous value of the same
        /// column; NaN marks an invalid point.
        /// </summary>
        private struct DataPoint {
            private double val;
            private bool connectWithLast;

            internal DataPoint(double val, bool connectWithLast) {
                this.val = val;
                this.connectWithLast = connectWithLast;
            }

            internal bool IsValid => !Double.IsNaN(val);

            internal double Value => val;

            internal bool ConnectWithLast => connectWithLast;
        }



        /// <summary>
        /// Evaluates one HugeHistoryFunction over a sequence of times, keeping the last interval
        /// found so nearby queries skip the lookup, and tracking interval changes and NaNs to
        /// decide whether each point connects to the previous one. State carries across calls, so
        /// each column needs its own instance.
        /// </summary>
        private class FunctionEvaluator {
            private HugeHistoryFunction fn;

            /// <summary>
            /// Cached interval and its MinX..MaxX bounds; a failed lookup sets it to null while the
            /// bounds keep old values, which is harmless because the null check comes first.
            /// </summary>
            private HugeHistoryFunction.HistoryInterval currInterval = null;
            private double currIntervalStart;
            private double currIntervalEnd;
            private bool lastWasNaN = false;
            private bool hasSwitchedInterval = false;

            internal FunctionEvaluator(HugeHistoryFunction fn) {
                this.fn = fn;
            }

            private HugeHistoryFunction.HistoryInterval PickInterval(double time) {
                // Inclusive bounds: a time equal to MaxX still uses the cached interval.
                if(currInterval != null && time >= currIntervalStart && time <= currIntervalEnd ) {
                    return currInterval;
                }
                currInterval = (HugeHistoryFunction.HistoryInterval) fn.getIntervalAt(time);
                if( currInterval != null ) {
                    // Marks the switch so the next point is reported as not connected, even if the
                    // new interval follows directly after the old one.
                    hasSwitchedInterval = true;
                    currIntervalStart = currInterval.MinX;
                    currIntervalEnd = currInterval.MaxX;
                }
                return currInterval;
            }

            private DataPoint ToDataPoint(double val) {
                // Connection is derived from the previous call's state before the flags are
                // updated for this value. Example: after a NaN, the value 3.2 gets connectWithLast
                // false; the value after it connects again if no interval switch happened.
                bool connectWithLast = !lastWasNaN && !hasSwitchedInterval;
                lastWasNaN = Double.IsNaN(val);
                hasSwitchedInterval = false;

                return new DataPoint(val, connectWithLast);
            }

            /// <summary>
            /// Average over start..end taken from the single interval holding the midpoint; the
            /// bounds are clipped to that interval, so a slot crossing an interval edge averages
            /// only the part inside it. Example: slot 98..102 with interval 100..200 averages over
            /// 100..102.
            /// </summary>
            internal DataPoint GetAverageOver(double start, double end) {
                HugeHistoryFunction.HistoryInterval interval = PickInterval( (start + end)*0.5 );
                if( interval == null ) {
                    // No data at this time, so the next point from this evaluator will be
                    // unconnected.
                    lastWasNaN = true;
                    return new DataPoint(Double.NaN, false);
                }

                if( start < currIntervalStart ) start = currIntervalStart;
                if( end > currIntervalEnd ) end = currIntervalEnd;
                double val = interval.GetExactAverageOver(start, end);


                return ToDataPoint(val);
            }

            /// <summary>
            /// Point value at time from the covering interval, or NaN when no interval covers it.
            /// </summary>
            internal DataPoint Evaluate(double time) {
                HugeHistoryFunction.HistoryInterval interval = PickInterval(time);
                if( interval == null ) {
                    lastWasNaN = true;
                    return new DataPoint(Double.NaN, false);
                }

                double val = interval.evaluate(time);
                return ToDataPoint(val);
            }
        }



        /// <summary>
        /// Closed time span [start, end] used while planning sample slots.
        /// </summary>
        private class Span {
            private double start;
            private double end;

            internal Span(double start, double end) {
                this.start = start;
                this.end = end;
            }

            internal double Start => start;

            internal double End => end;

            internal double Length => end - start;

            internal bool Contains(double point) {
                if( point < start )
                    return false;
                if( point > end )
                    return false;
                return true;

            }
        }



        /// <summary>
        /// Plan for nSamples equal slots of sampleSlotWidth starting at start; the equidistant
        /// reduction places one sample at the middle of each slot.
        /// </summary>
        private class EquidistantInterval {
            internal double start;
            internal double sampleSlotWidth;
            internal int nSamples;

            internal EquidistantInterval(double start, double sampleSlotWidth, int nSamples) {
                this.start = start;
                this.sampleSlotWidth = sampleSlotWidth;
                this.nSamples = nSamples;
            }
        }



        /// <summary>
        /// Splits numDatapoints across the range so that table sections get enough samples. Without
        /// sections, or with numDatapointsPerSection at or below zero, it returns one interval over
        /// the whole range. Otherwise it repeats: spread the remaining samples over the remaining
        /// spans, then find the first section that lies in a span but would get too few samples,
        /// reserve it as its own interval, cut it out of its span and start again. The result is
        /// ordered by start.
        /// </summary>
        private static EquidistantInterval[] DistributeEquidistantSamples(TableValue destTable, int numDatapoints, int numDatapointsPerSection, SimpleRange fullRange) {
            TableSectionsValue sections = TableSectionsValue.getSectionsFromTable( destTable, false);
            if( sections == null || numDatapointsPerSection <= 0 ) {
                // Example: range 0..600 with 6000 points gives slots of 0.1.
                double delta = (fullRange.Max-fullRange.Min)/numDatapoints;
                return new EquidistantInterval[1] {new EquidistantInterval(fullRange.Min, delta, numDatapoints)};
            }

            // Samples not yet given to reserved sections; this count and the span list shrink
            // together as sections are carved out.
            int remainingDataSamples = numDatapoints;

            ArrayList remainingSpans = new ArrayList();
            remainingSpans.Add(new Span(fullRange.Min, fullRange.Max));
            ArrayList sectionSpans = new ArrayList();
            for( int i=0; i<sections.getNumSections(); i++ ) {
                TableSection section = sections.Get(i);
                sectionSpans.Add(new Span(section.getStart(), sections.getSectionEnd(destTable, i)));
            }

            ArrayList intervals = new ArrayList();

            int[] remainingSamples;
            bool allMatched;
            do {
                double remainingLength = 0.0;
                foreach( Span remainingSpan in remainingSpans ) {
                    remainingLength += remainingSpan.Length;
                }

                // Time per sample across all remaining spans, never below one time unit. Example:
                // 10000 units with 6000 samples gives about 1.67.
                double sampleOverlap = remainingLength/remainingDataSamples;
                if( sampleOverlap < 1.0 ) sampleOverlap = 1.0;

                int remainingIntervalSamples = 0;
                remainingSamples = new int[remainingSpans.Count];
                for( int iRemaining = 0; iRemaining<remainingSpans.Count; iRemaining++ ) {
                    Span remainingSpan = (Span) remainingSpans[iRemaining];
                    double intervalLength = remainingSpan.Length;
                    // Each span gets a share by length, at least 2. Example: a 5000-unit span at
                    // 1.67 per sample gets 3000. Rounding up and the minimum of two can push the
                    // sum over the budget, which the next loop pulls back.
                    int nSamples = (int) Math.Ceiling(intervalLength/sampleOverlap);
                    if( nSamples < 2 ) nSamples = 2;
                    remainingSamples[iRemaining] = nSamples;
                    remainingIntervalSamples+=nSamples;
                }

                // Removes one sample per pass from the span with the widest spacing, skipping
                // spans already at 2. It stops when the sum fits or no span can give one up, so
                // the total may stay above budget when many spans sit at the minimum.
                for( ; remainingIntervalSamples > remainingDataSamples; remainingIntervalSamples-- ) {
                    // Reduce the remainingSamples array in some way.

                    // Find interval with largest sample slot width, i.e (length/(n-1))
                    double maxSlotWidth = 0;
                    int indexToReduce = -1;
                    for( int iRemaining=0; iRemaining<remainingSpans.Count; iRemaining++ ) {
                        Span span = (Span) remainingSpans[iRemaining];
                        double length = span.Length;
                        int nSamples = remainingSamples[iRemaining];
                        if (nSamples <= 2) continue;
                        double slotWidth = length/(nSamples-1);
                        if( slotWidth > maxSlotWidth ) {
                            maxSlotWidth = slotWidth;
                            indexToReduce = iRemaining;
                        }
                    }

                    if( indexToReduce < 0 ) break;
                    remainingSamples[indexToReduce]--;
                }

                // allMatched stays true only if a full pass over the sections reserves nothing,
                // and that ends the outer loop.
                allMatched = true;

                // Sequential optimization to align with sections
                for( int iSection=0; iSection<sectionSpans.Count; iSection++ ) {
                    Span sectionSpan = (Span) sectionSpans[iSection];
                    // A section is matched to the remaining span that holds its midpoint; a
                    // section whose midpoint lies in no remaining span is skipped.
                    double sectionMiddle = (sectionSpan.Start+sectionSpan.End)*0.5;

                    // Find the span.
                    int iOverlappedSpan = -1;
                    for( int iSpan=0; iSpan<remainingSpans.Count; iSpan++ ) {

                        Span span = (Span) remainingSpans[iSpan];
                        if( span.Contains(sectionMiddle) ) {
                            iOverlappedSpan = iSpan;
                            break;
                        }
                    }

                    if( iOverlappedSpan < 0 ) {
                        continue;
                    }

                    Span overlappedSpan = (Span) remainingSpans[iOverlappedSpan];
                    int nSamples = remainingSamples[iOverlappedSpan];
                    // Sample grid of the span; the two indices below bound the grid points inside
                    // the section. Example: span 0..10000 with 100 samples gives a spacing of 100;
                    // section 2000..2030 gives indices 20 to 20, so one sample.
                    double sampleDistance = overlappedSpan.Length/nSamples;

                    int iSectionStart = (int) Math.Ceiling((sectionSpan.Start-overlappedSpan.Start)/sampleDistance);
                    int iSectionEnd = (int) Math.Floor((sectionSpan.End-overlappedSpan.Start)/sampleDistance);

                    int nSectionSamples = iSectionEnd+1-iSectionStart;
                    // Wanted samples for the section: numDatapointsPerSection, but no more than
                    // one per MinSlotWidth. In the example, min(10, 30) = 10, so the section with
                    // one sample is reserved.
                    int nSecondsInSection = (int) Math.Ceiling(sectionSpan.Length/MinSlotWidth);
                    int nInterimSegmentSamples = Math.Min(numDatapointsPerSection, nSecondsInSection);
                    if( nSectionSamples < nInterimSegmentSamples ) {
                        // Reserve the section
                        double sectionSampleSlotWidth = sectionSpan.Length/nInterimSegmentSamples;
                        EquidistantInterval sectionInterval = new EquidistantInterval(sectionSpan.Start, sectionSampleSlotWidth, nInterimSegmentSamples);
                        intervals.Add(sectionInterval);

                        // Removing the section and splitting its span changes the lists being
                        // walked, hence the break and the recomputation from the top.
                        sectionSpans.RemoveAt(iSection);
                        remainingSpans.RemoveAt(iOverlappedSpan);

                        // The parts of the span left and right of the section stay in the pool; in
                        // the example these are 0..2000 and 2030..10000.
                        if( overlappedSpan.Start < sectionSpan.Start ) {
                            remainingSpans.Add(new Span(overlappedSpan.Start, sectionSpan.Start));
                        }
                        if( overlappedSpan.End > sectionSpan.End ) {
                            remainingSpans.Add(new Span(sectionSpan.End, overlappedSpan.End));
                        }

                        remainingDataSamples -= sectionInterval.nSamples;
                        // Keeps at least 2 samples for the remaining spans even when reserved
                        // sections use up the budget, so the total can exceed numDatapoints.
                        if( remainingDataSamples < 2 ) {
                            remainingDataSamples = 2;
                        }

                        allMatched = false;
                        break; // Restart the loop from the top
                    }
                }
                

            } while( !allMatched );

            // Now distribute the remaining spans
            for( int iRemainingSpan=0; iRemainingSpan < remainingSpans.Count; iRemainingSpan++ ) {
                // remainingSamples comes from the last pass, which changed no spans, so its
                // entries still line up with remainingSpans.
                Span span = (Span) remainingSpans[iRemainingSpan];
                int nSamples = remainingSamples[iRemainingSpan];

                // Slot width here is length/n, unlike the length/(n-1) used above to pick which
                // span to reduce.
                double sampleSlotWidth = span.Length/nSamples;
                EquidistantInterval interval = new EquidistantInterval(span.Start, sampleSlotWidth, nSamples);
                intervals.Add(interval);
            }

            // Intervals are in random order - insertion sort them by start.
            for(int i=1; i<intervals.Count; i++) {
                EquidistantInterval intervalToInsert = (EquidistantInterval) intervals[i];
                int insertWalkerIndex = i;
                while(true) {
                    int nextPos = insertWalkerIndex-1;
                    if( nextPos < 0 ) break;
                    EquidistantInterval prevInterval = (EquidistantInterval) intervals[nextPos];
                    // The walk stops at the first earlier interval with a smaller start; an
                    // interval with an equal start is moved past.
                    if( prevInterval.start < intervalToInsert.start ) break;
                    intervals[insertWalkerIndex] = intervals[nextPos];
                    insertWalkerIndex = nextPos;
                    intervals[insertWalkerIndex] = intervalToInsert;
                }

            }

            return (EquidistantInterval[]) intervals.ToArray(typeof(EquidistantInterval));
        }



        /// <summary>
        /// Total samples over all intervals, used to size the output arrays.
        /// </summary>
        private static int CountNumSamples(EquidistantInterval[] intervals) {
            int num = 0;
            for( int i=0; i<intervals.Length; i++ ) {
                num += intervals[i].nSamples;
            }
            return num;
        }



        /// <summary>
        /// Checks that columnKeys is exactly the table's set of data columns: no key may be time,
        /// every key must exist, and the count must equal the number of columns that are neither
        /// time nor function columns. Both reductions call it before they rewrite the whole time
        /// column.
        /// </summary>
        public static bool VerifyColumnsIncluded(TableValue destTable, string[] columnKeys) {
            for( int i=0; i<columnKeys.Length; i++ ) {
                string columnKey = columnKeys[i];
                if( columnKey == "time") return false;
                if( !destTable.hasColumn(columnKeys[i])) return false;
            }

            string[] allKeys = destTable.GetKeys(false);
            int nDataColumns = 0;
            foreach( string columnKey in allKeys ) {
                if( columnKey == "time" ) continue;
                if( destTable.isFunctionColumn(columnKey) ) continue;
                nDataColumns++;
            }

            if( nDataColumns != columnKeys.Length ) return false;

            return true;
        }



        /// <summary>
        /// Reduces the table to one row per planned slot, holding each column's average over the
        /// slot at the slot's midpoint time. Throws ArgumentException when columnKeys is not the
        /// full set of data columns; returns false when aborted and true after writing.
        /// </summary>
        public static bool PerformEquidistantReduce(TableValue destTable, HugeHistoryFunction[] fns, string[] columnKeys, int numDatapoints, int numDatapointsPerSection, double experimentStartTime, IAbortQuerier abortQuerier, IProgressListener progressListener) {
            if( !VerifyColumnsIncluded(destTable, columnKeys) ) {
                throw new ArgumentException("All columns must be reduced");
            }

            // To reduce the risk of unoptimal reductions, perform a full reduction if 
            // data is already small enough
            try {
                if (abortQuerier != null && abortQuerier.ShouldAbort) return false;
                SimpleRange fullRange = ExtractFullRange(fns, experimentStartTime);
                // Same count PerformFullCopy would produce, so if the target is at least that,
                // sampling every time unit is already small enough. Example: range 100..104.5
                // needs 6 rows, so numDatapoints 6000 copies fully.
                int fullRangeNumSamples = (int) Math.Ceiling(fullRange.Max+1.0-fullRange.Min);
                if( numDatapoints >= fullRangeNumSamples ) {
                    return PerformFullCopy(destTable, fns, columnKeys, experimentStartTime, abortQuerier, progressListener);
                }


                EquidistantInterval[] intervals = DistributeEquidistantSamples(destTable, numDatapoints, numDatapointsPerSection, fullRange);
                int nSamples = CountNumSamples(intervals);


                FunctionEvaluator[] sF = new FunctionEvaluator[columnKeys.Length];
                double[] timeData = new double[nSamples];
                bool[] connectionData = new bool[nSamples];
                double[][] data = new double[columnKeys.Length][];
                for( int arrayIndex=0; arrayIndex<data.Length; arrayIndex++ ) {
                    sF[arrayIndex] = new FunctionEvaluator(fns[arrayIndex]);
                    data[arrayIndex] = new double[nSamples];
                }

                // Accumulate the samples.
                double progress = 0.0;
                double progressDelta = 1.0/(nSamples*data.Length);
                int index = 0;
                for( int iInterval=0; iInterval<intervals.Length; iInterval++ ) {
                    EquidistantInterval interval = intervals[iInterval];

                    int nIntervalSamples = interval.nSamples;
                    double sampleSlotWidth = interval.sampleSlotWidth;
                    double intervalStart = interval.start;
                    for( int i=0; i<nIntervalSamples; i++ ) {
                        // The row time is the slot midpoint, while the value is averaged from slot
                        // start to slot end. Example: start 0, width 3 and i 2 give time 7.5 and
                        // an average over 6..9.
                        timeData[index] = intervalStart + (i+0.5)*sampleSlotWidth;
                        double timeA = intervalStart + i*sampleSlotWidth;
                        double timeB = timeA + sampleSlotWidth;

                        bool connectAll = true;
                        bool allValid = true;
                        for(int arrayIndex=0; arrayIndex<data.Length; arrayIndex++ ) {
                            if( abortQuerier != null && abortQuerier.ShouldAbort ) return false;
                            if( progressListener != null ) {
                                progressListener.ReportProgress(progress);
                                progress += progressDelta;
                            }

                            // As in PerformFullCopy, a NaN in any column drops the row, and a
                            // broken connection clears the previous row's flag.
                            DataPoint dataPoint = sF[arrayIndex].GetAverageOver(timeA, timeB);
                            if( !dataPoint.IsValid ) {
                                allValid = false;
                                break;
                            }
                            if( !dataPoint.ConnectWithLast ) connectAll = false;
                            data[arrayIndex][index] = dataPoint.Value;
                        }
                        connectionData[index] = true;

                        if( !connectAll && (index > 0) ) {
                            connectionData[index-1] = false;
                        }

                        if( allValid ) {
                            index++;
                        }
                    }
                    if( abortQuerier != null && abortQuerier.ShouldAbort ) return false;
                }

                // When any slots were dropped, the arrays are cut to the number of rows kept.
                if( index != nSamples ) {
                    nSamples = index;
                    timeData = MemUtilities.realloc(timeData, nSamples);
                    connectionData = MemUtilities.realloc(connectionData, nSamples);
                    for( int arrayIndex = 0; arrayIndex < data.Length; arrayIndex++ ) {
                        data[arrayIndex] = MemUtilities.realloc(data[arrayIndex], nSamples);
                    }
                }

                using (AcquiredLock rLock = destTable.lockNonRecursive(LockType.WRITE)) {
                    IDoubleVector timeColumn = destTable.getTimeColumn("time");
                    timeColumn.Set(timeData, 0, nSamples);

                    for( int arrayIndex=0; arrayIndex<columnKeys.Length; arrayIndex++ ) {
                        String columnName = columnKeys[arrayIndex];
                        IDoubleVector column = destTable.getDoubleColumn(columnName);
                        column.Set(data[arrayIndex], 0, nSamples);
                    }
                    IBoolVector connectionColumn = destTable.getConnectionColumn();
                    connectionColumn.Set(connectionData, 0, connectionData.Length);
                }

                return true;
            }
            finally {
                FlushCache(fns);
            }
        }



        /// <summary>
        /// Gaps between sections longer than this many time units become separate segments in
        /// GetSegmentBounds.
        /// </summary>
        private const double DurationSegmentThreshold = 10.0;

        /// <summary>
        /// Turns the table's sections into ordered segments for the adaptive reducer. Without
        /// sections it returns one segment over the full range. Otherwise each section becomes one
        /// segment: an overlapping section starts at the previous end, a section ending before its
        /// start becomes zero length, and a gap over DurationSegmentThreshold becomes its own
        /// segment flagged true. Parts of the range before the first section or after the last get
        /// no segment. Example: sections 0..100 and 150..300 give 0..100, 100..150 flagged true,
        /// and 150..300.
        /// </summary>
        private static ReductionSegment[] GetSegmentBounds(TableValue destTable, SimpleRange fullRange) {
            TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(destTable, false);
            if (sections == null) {
                ReductionSegment fullSegment = new ReductionSegment(fullRange.Min, fullRange.Max, false);
                return new ReductionSegment[1] { fullSegment };
            }

            ArrayList bounds = new ArrayList();

            // prevSectionEnd is only read after the first section is added, so its initial 0 never
            // takes effect.
            double prevSectionEnd = 0.0;
            bool firstSectionAdded = false;
            for (int iSection = 0; iSection < sections.getNumSections(); iSection++) {
                TableSection section = sections.Get(iSection);
                double sectionStart = section.getStart();
                double sectionEnd = sections.getSectionEnd(destTable, iSection);
                if (sectionEnd < sectionStart) {
                    sectionEnd = sectionStart;
                }
                if (firstSectionAdded == true) {
                    if (sectionStart < prevSectionEnd) { sectionStart = prevSectionEnd; }
                    if (sectionStart > prevSectionEnd + DurationSegmentThreshold) {
                        ReductionSegment blockSlot = new ReductionSegment(prevSectionEnd, sectionStart, true);
                        bounds.Add(blockSlot);
                    }
                }
                ReductionSegment segment = new ReductionSegment(sectionStart, sectionEnd, false);
                bounds.Add(segment);
                prevSectionEnd = sectionEnd;
                firstSectionAdded = true;
            }
            return (ReductionSegment[]) bounds.ToArray( typeof(ReductionSegment));
        }



        /// <summary>
        /// Same checks and full-copy fallback as the equidistant path. Otherwise it passes each
        /// column's reader, shift and stepping, together with the section segments, to
        /// AdaptiveReducer, then copies the reduced table's time, data and connection columns into
        /// destTable. preserveIntegrals is read per column, aligned by index with fns.
        /// </summary>
        public static bool PerformAdaptiveReduce(TableValue destTable, HugeHistoryFunction[] fns, string[] columnKeys, int numDatapoints, int numDatapointsPerSection, double experimentStartTime, bool[] preserveIntegrals, IAbortQuerier abortQuerier, IProgressListener progressListener) {
            if( !VerifyColumnsIncluded(destTable, columnKeys) ) {
                throw new ArgumentException("All columns must be reduced");
            }

            // To reduce the risk of unoptimal reductions, perform a full reduction if 
            // data is already small enough
            try {
                if (abortQuerier != null && abortQuerier.ShouldAbort) return false;
                SimpleRange fullRange = ExtractFullRange(fns, experimentStartTime);
                int fullRangeNumSamples = (int) Math.Ceiling(fullRange.Max+1.0-fullRange.Min);
                if( numDatapoints >= fullRangeNumSamples ) {
                    return PerformFullCopy(destTable, fns, columnKeys, experimentStartTime, abortQuerier, progressListener);
                }

                HugeHistoryReader[] readers = new HugeHistoryReader[fns.Length];
                double[] shifts = new double[fns.Length];
                HugeHistoryStepping[] stepping = new HugeHistoryStepping[fns.Length];
                for( int i=0; i<fns.Length; i++ ) {
                    readers[i] = fns[i].Reader;
                    shifts[i] = fns[i].Shift;
                    stepping[i] = fns[i].Stepping;
                }

                ReductionSegment[] reductionSegments = GetSegmentBounds(destTable, fullRange);
                TableValue redTable;
                
                if (preserveIntegrals == null) {
                    redTable = AdaptiveReducer.ReduceHugeHistory(readers, shifts, stepping, reductionSegments,
                    numDatapoints, numDatapointsPerSection, experimentStartTime, null, abortQuerier,
                    progressListener);
                }
                else {
                    redTable = AdaptiveReducer.ReduceHugeHistory(readers, shifts, stepping, reductionSegments,
                    numDatapoints, numDatapointsPerSection, experimentStartTime, preserveIntegrals, abortQuerier,
                    progressListener);
                }


                if (abortQuerier != null && abortQuerier.ShouldAbort) return false;
                IDoubleVector timeColumn  = redTable.getTimeColumn("time");
                string[] colKeys = redTable.GetKeys(false);
                IDoubleVector[] reducedColumns = new IDoubleVector[fns.Length];
                for( int i=0; i<fns.Length; i++ ) {
                    // Reduced columns are taken in key order from index 1 onward, skipping the
                    // first key, and mapped by position onto columnKeys, so their order must
                    // follow fns.
                    reducedColumns[i] = redTable.getDoubleColumn(colKeys[i+1]);
                }

                if (abortQuerier != null && abortQuerier.ShouldAbort) return false;
                int numSamples = timeColumn.Count;
                using (AcquiredLock rLock = destTable.lockNonRecursive(LockType.WRITE)) {
                    IDoubleVector reducedTime = destTable.getTimeColumn("time");
                    // Time is cleared and rebuilt by appending, while the data and connection
                    // columns are set from the reduced vectors in one call each.
                    reducedTime.Clear();

                    for (int i = 0; i < timeColumn.Count; i++) {
                        reducedTime.Add(timeColumn[i]);
                    }

                    for (int iColumn = 0; iColumn < columnKeys.Length; iColumn++) {
                        String columnName = columnKeys[iColumn];
                        IDoubleVector column = destTable.getDoubleColumn(columnName);
                        column.Set(reducedColumns[iColumn]);
                    }

                    IBoolVector reducedConnectionColumn = destTable.getConnectionColumn();
                    IBoolVector reductionConnectionColumn = redTable.getConnectionColumn();
                    reducedConnectionColumn.Set(reductionConnectionColumn);
                }

                return true;
            }
            finally {
                FlushCache(fns);
            }
        }

        /// <summary>
        /// Runs the configured reduction on every table value added through each device interface
        /// of the experiment. Progress is split evenly: each entry owns a 1/nEntries share, and
        /// each added value within it owns a share by its position among all added values, tables
        /// or not. No abort querier is passed, so the reductions are never aborted.
        /// </summary>
        internal static void PerformReduction(ExperimentController controller, IProgressListener progressListener) {
            Experiment experiment = controller.Experiment;
            DataSet controllerData = controller.ControllerData;
            DataSet settings = controllerData.getDataSet("settings");

            // A stored integer outside 0..2 casts to an unnamed Method value that matches no case
            // below, so nothing is reduced.
            Method method = (Method) settings.getRawInteger("hugeReduction.reductionMethod");
            int numDatapoints = settings.getRawInteger("hugeReduction.numDatapoints");
            int numDatapointsPerSection = settings.getRawInteger("hugeReduction.numDatapointsPerSection");
            double experimentStartTime = experiment.getExperimentStart();
            string sectoredFilename = experiment.SectoredFilename;

            int nEntries = experiment.NumDevInterfaceEntries;
            for( int iEntry=0; iEntry<nEntries; iEntry++ ) {
                IProgressListener diProgressListener = ProgressListener.CreateSubJob(progressListener, (double) iEntry/nEntries, (double)(iEntry+1)/nEntries);

                Experiment.DeviceInterfaceEntry entry = experiment.DevInterfaceEntryAt(iEntry);
                Experiment.DIDataAccessor diAccessor = (Experiment.DIDataAccessor)entry.Accessor;
                DeviceInterface di = diAccessor.devInterface;

                int totalItems = diAccessor.addedValues.Values.Count;
                int diItem = -1;
                foreach (Experiment.AddedValue addedValue in diAccessor.addedValues.Values) {
                    diItem++;
                    if (addedValue.Value is TableValue) {
                        TableValue destTable = (TableValue)addedValue.Value;

                        // Data columns are all keys except time and function columns, the same set
                        // VerifyColumnsIncluded expects.
                        List<string> el = new List<string>();
                        foreach (string key in destTable.GetKeys(false)) {
                            if (key.Equals("time")) continue;
                            if (destTable.isFunctionColumn(key)) continue;
                            el.Add(key);
                        }

                        string[] columnKeys = el.ToArray();

                        bool skipColumn = false;
                        HugeHistoryFunction[] fns = new HugeHistoryFunction[columnKeys.Length];
                        // An IOException raised while reading or reducing is swallowed, and
                        // processing goes on with the next added value.
                        try {

                            bool[] individualColumnStatus = new Boolean[columnKeys.Length];

                            for (int columnIndex = 0; columnIndex < fns.Length; columnIndex++) {
                                string columnKey = columnKeys[columnIndex];

                                // A column without a history builder has nothing to read, so the
                                // whole table is skipped; continue inside the try still runs the
                                // finally, which disposes the functions already opened.
                                HugeHistoryBuilder builder = addedValue.GetHugeHistoryBuilder(columnKey);
                                if (builder == null) {
                                    skipColumn = true;
                                    break;
                                }

                                HugeHistoryLocation location = builder.Destination;
                                HugeHistoryFunction fn = HugeHistoryAppender.ReadFunction(location);
                                fns[columnIndex] = fn;

                                // Integral preservation is on by default and off for the
                                // temperature and rh columns; only the adaptive method uses it.
                                bool preserveIntegral = true;
                                if (columnKey.Equals("temperature") || columnKey.Equals("rh")) {
                                    preserveIntegral = false;
                                }
                                individualColumnStatus[columnIndex] = preserveIntegral;
                            }

                            if (skipColumn) continue;

                            // Tables that fail the check are skipped here rather than letting the
                            // reduce methods throw.
                            if (!VerifyColumnsIncluded(destTable, columnKeys)) continue;
                            IProgressListener itemProgressListener = ProgressListener.CreateSubJob(diProgressListener, (double)diItem / totalItems,
                            (double)(diItem + 1) / totalItems);

                            switch (method) {
                                case Method.Equidistant:
                                    PerformEquidistantReduce(destTable, fns, columnKeys,
                                    numDatapoints, numDatapointsPerSection, experimentStartTime,
                                    null/*abortQuerier*/, itemProgressListener);
                                    break;
                                case Method.Adaptive:
                                    PerformAdaptiveReduce(destTable, fns, columnKeys,
                                    numDatapoints, numDatapointsPerSection, experimentStartTime,
                                    individualColumnStatus,
                                    null/*abortQuerier*/, itemProgressListener);
                                    break;
                                // None still opens and disposes every column's function but writes
                                // nothing.
                                case Method.None:
                                    break;
                            }
                        }
                        catch( System.IO.IOException ) {
                        }
                        finally {
                            // Functions are disposed here, after the reduction has flushed their
                            // caches; entries left null by a skipped column are passed over.
                            for (int fi = 0; fi < fns.Length; fi++) {
                                HugeHistoryFunction fn = fns[fi];
                                if (fn != null) {
                                    fn.Dispose();
                                }
                            }
                        }
                    } // table
                } // Added values
            } // Dev interface entries
        }
    }
}
