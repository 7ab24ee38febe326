/*
 * Merges several independently timed input streams into rows of simultaneous values. Each Column
 * keeps a bounded history of (time, value) points and averages inputs together when it runs short
 * of room. MultiSampler picks a sample time that every column covers, interpolates each column
 * linearly at that time and drops history that later samples no longer need. Samples are taken
 * either on a fixed interval or at each new point of a sample-worthy column. They are delivered by
 * Poll, or pushed to SampleAssembled handlers from inside Input; Input, Poll, AddColumn and
 * ClearHistory lock the sampler instance. IntConvolutor separately forms a weighted sum over a
 * reduced integer history.
 */
#region Using directives

using System;

using GaltaVan;
using GaltaVan.Util;

#endregion Using directives

namespace GaltaVan.LabAssistant.Util
{
    public class MultiSampler
    {
        const int DefaultMaxHistoryLength = 10;

        // Max number of entries that we try to keep for historical purposes for each column
        int maxHistoryLength = DefaultMaxHistoryLength;
        /// <summary>
        /// Hands out the double[] rows that carry one value per column; it is rebuilt whenever the
        /// column count changes.
        /// </summary>
        LossyPool doubleArrayPool;
        double sampleInterval;
        bool sampleOnInput;
        bool rejectInvalids;
        Column[] columns;

        /// <summary>
        /// Time of the last sample taken, or negative infinity before the first one and after
        /// ClearHistory; it drives both the interval schedule and the sample-on-input search.
        /// </summary>
        double timeLastSample = double.NegativeInfinity;

        public MultiSampler(int nColumns, double sampleInterval)
        {
            this.sampleInterval = sampleInterval;
            // An interval of exactly zero starts the sampler in sample-on-input mode. Any other
            // value starts it in fixed-interval mode.
            this.sampleOnInput = (sampleInterval == 0.0);

            columns = new Column[nColumns];
            for (int i = 0; i < columns.Length; ++i)
                columns[i] = new Column(this, "<Column " + i + ">");

            CreatePool();
        }
        public MultiSampler(double sampleInterval)
            : this(0, sampleInterval)
        { }

        public bool SampleOnInput
        {
            get { return sampleOnInput; }
            set { lock (this) sampleOnInput = value; }
        }

        private object CreateSampleArray()
        {
            return new double[columns.Length];
        }
        private void CreatePool()
        {
            // Rows are sized from columns.Length when they are created, so the pool must be
            // replaced after AddColumn. Otherwise it could return rows that are too short.
            doubleArrayPool = new LossyPool(new CreateObjectHandler(CreateSampleArray), 5);
        }
        private double[] AllocateSampleArray()
        {
            return (double[])doubleArrayPool.getObject();
        }
        private void ReturnSampleArray(double[] sampleArray)
        {
            doubleArrayPool.returnObject(sampleArray);
        }

        public double SampleInterval
        {
            get { return sampleInterval; }
            set
            {
                lock (this)
                {
                    // A nonzero value leaves sampleOnInput as it is, so leaving sample-on-input
                    // mode also needs SampleOnInput set to false.
                    sampleInterval = value;
                    // An interval of exactly zero switches to sampling on new input, as in the
                    // constructor.
                    if (value == 0.0)
                        sampleOnInput = true;
                }
            }
        }
        public bool RejectInvalids
        {
            get { return rejectInvalids; }
            set { rejectInvalids = value; }
        }

        public int AddColumn(string name, bool sampleWorthy)
        {
            lock (this)
            {
                // The new column goes at the end, so its index equals the old length and the
                // indices of existing columns stay the same.
                int newIndex = columns.Length;
                Column newColumn = new Column(this, name);
                newColumn.sampleWorthy = sampleWorthy;
                // Column arrays are fixed at creation from maxHistoryLength, so the new column
                // starts with empty history while the older columns may already hold points.
                columns = ArrayUtilities.Add(columns, newColumn);
                CreatePool();
                return newIndex;
            }
        }
        public int AddColumn(string name)
        {
            return AddColumn(name, true);
        }

        internal int LookupColumn(string name)
        {
            lock (this)
            {
                // This is a linear scan that returns the first column whose name matches exactly.
                // The caller gets -1 when nothing matches, and a null name throws because Equals
                // is called on it.
                for (int i=0; i<columns.Length; ++i)
                    if (name.Equals(columns[i].name))
                        return i;

                return -1;
            }
        }

        public void Input(int index, AbsTime time, double val, bool connect)
        {
            lock (this) columns[index].Input(time, val, connect);
        }
        public void Input(int index, AbsTime time, double val)
        {
            Input(index, time, val, true);
        }
        public void Input(string nameColumn, AbsTime time, double val, bool connect)
        {
            lock (this)
            {
                // The lock is re-entrant, so the nested Input call below can take it again on the
                // same thread.
                int index = LookupColumn(nameColumn);

                if (index < 0)
                    throw new ArgumentException("Unknown column \"" + nameColumn + "\"");

                Input(index, time, val);
            }
        }
        public void Input(string nameColumn, AbsTime time, double val)
        {
            Input(nameColumn, time, val, true);
        }

        double[] GetNextSample(out bool tryAgain)
        {
            tryAgain = false;
            // tStart becomes the latest oldest-point time across columns and tEnd the earliest
            // newest-point time. Only times in [tStart, tEnd] can be interpolated in every column.
            double tStart = double.NegativeInfinity, tEnd = double.PositiveInfinity;

            // Find the first point not before which _all_ columns have data,
            // and the latest time by which all columns are guaranteed to have gotten
            // one data point
            for (int i=0; i<columns.Length; ++i)
            {
                double colOldest = columns[i].TimeOldestPoint;
                if (colOldest > tStart)
                    tStart = colOldest;

                double colNewest = columns[i].TimeNewestPoint;
                if (colNewest < tEnd)
                    tEnd = colNewest;
            }

            // An empty column reports positive infinity as its oldest time, so a single empty
            // column is enough to make tStart infinite and stop sampling.
            if (double.IsPositiveInfinity(tStart))
                return null;    // No data for any single column, let alone data that covers all columns

            double tSample;
            if (sampleOnInput)
            {
                // Before the first sample, or when history starts after the last sample, the
                // search begins at tStart and includes it. Otherwise it starts at the last sample
                // time and excludes it, so the same point is not sampled twice.
                double searchStart = timeLastSample;
                bool includingSearchMin = false;
                if (searchStart < tStart)
                {
                    searchStart = tStart;
                    includingSearchMin = true;
                }

                // Find the earliest time than which a column with sampleWorthy==true has input
                // data that has not yet been sampled
                double minColTime = double.PositiveInfinity;
                for (int i = 0; i < columns.Length; ++i)
                    if (columns[i].sampleWorthy)
                    {
                        double timeNextPoint = columns[i].GetTimeFollowing(searchStart, includingSearchMin);
                        if (timeNextPoint < minColTime)
                            minColTime = timeNextPoint;
                    }
                // A sample-worthy column with no new point returns negative infinity, which pulls
                // the minimum below zero. The sampler then waits for that column.
                if (minColTime < 0.0)
                    return null;

                tSample = minColTime;
            }
            else
            {
                if (double.IsNegativeInfinity(timeLastSample))
                    tSample = tStart;
                else
                {
                    // For example, with a last sample at 10 and an interval of 2, the next time is
                    // 12. If tStart is 13, the sample moves up to 13 because earlier times are no
                    // longer covered by every column.
                    tSample = timeLastSample + sampleInterval;
                    if (tStart > tSample)
                        tSample = tStart;
                }
            }

            // The chosen time is past the newest point of at least one column, so the sampler
            // waits for more input.
            if (tSample > tEnd)
                return null;

            double[] ret = AllocateSampleArray();
            bool invalidValues = false;
            for (int i = 0; i < columns.Length; ++i)
            {
                // SampleAndPurge relies on tStart <= tSample <= tEnd. That places tSample inside
                // every column's history, so its index search stays within the arrays.
                double colVal = columns[i].SampleAndPurge(tSample);
                ret[i] = colVal;

                if (double.IsNaN(colVal))
                {
                    // We probably could break here, since we know the outer loop will
                    // try again
                    invalidValues = true;
                }
            }

            // The time advances even when the row is rejected below. A retry therefore looks for a
            // later sample time instead of repeating this one.
            timeLastSample = tSample;

            if (invalidValues && rejectInvalids)
            {
                // The row taken from the pool is not handed back here; tryAgain tells the wrapper
                // loop to look for the next sample time.
                tryAgain = true;
                return null;
            }

            return ret;
        }

        double[] GetNextSample()
        {
            bool tryAgain;
            // This loops only while rows are being rejected for NaN values and returns null once
            // nothing further can be sampled.
            do
            {
                double[] ret = GetNextSample(out tryAgain);
                if (ret != null)
                    return ret;
            }
            while (tryAgain);

            return null;
        }

        public MultiSample Poll()
        {
            lock (this)
            {
                double[] nextSample = GetNextSample();
                if (nextSample == null)
                    return null;

                // The row from the pool goes to the caller here and, unlike in ConsiderSampling,
                // is not handed back.
                return new MultiSample(this, AbsTime.FromDouble(timeLastSample), nextSample);
            }
        }

        class Column
        {
            MultiSampler owner;
            internal string name;
            internal bool sampleWorthy;

            // These together make up the history
            double[] valueHistory, timeHistory;
            /// <summary>
            /// Number of valid entries at the front of both history arrays. Entries are kept in
            /// input order, so times rise from index 0.
            /// </summary>
            int historyLength;

            // State for halving every timeHistory[] and valueHistory[] entries to
            // deal with very low input rates
            int reduction = 1;  // Number of smaples averaged for each history entry
            int nSamples;       // Number of averages completed
            double valueSum, timeSum;       // Sums over nSamples samples
            double timeLastInputPoint;      // Time of the latest input point
            bool hasTimeLastInputPoint;

            internal Column(MultiSampler owner, string name)
            {
                this.owner = owner;
                this.name = name;
                this.sampleWorthy = true;

                this.valueHistory = new double[owner.maxHistoryLength];
                this.timeHistory = new double[owner.maxHistoryLength];
            }

            internal double TimeOldestPoint
            {
                get {
                    if (historyLength == 0)
                        return double.PositiveInfinity;
                    else
                        return timeHistory[0];
                }
            }
            internal double TimeNewestPoint
            {
                get {
                    if (historyLength == 0)
                        return double.NegativeInfinity;
                    else
                        return timeHistory[historyLength-1];
                }
            }

            // Historical purge, i.e. adjusts the array to only contain samples after
            // the last sample we need
            void PurgeTillIncluding(int index)
            {
                // A negative index means no entry is old enough to drop.
                if (index < 0)
                    return;

                // For example, with 7 entries and index 2, entries 3 to 6 move to positions 0 to 3
                // and the length becomes 4.
                int firstRetain = index+1;
                int nNew = historyLength - firstRetain;
                Array.Copy(valueHistory, firstRetain, valueHistory, 0, nNew);
                Array.Copy(timeHistory, firstRetain, timeHistory, 0, nNew);
                historyLength = nNew;
            }

            // Returns the time of the next point strictly greater than time
            internal double GetTimeFollowing(double time, bool including)
            {
                // When including is true, a point exactly at time also counts. When no point
                // qualifies, negative infinity is returned so the caller's minimum check can
                // detect it.
                for (int i=0; i<historyLength; ++i)
                {
                    double thisTime = timeHistory[i];
                    if (including)
                    {
                        if (thisTime >= time)
                            return thisTime;
                    }
                    else
                    {
                        if (thisTime > time)
                            return thisTime;
                    }
                }

                return double.NegativeInfinity;
            }

            internal double SampleAndPurge(double time)
            {
                int timeIndex = 0; // Index of first time point which is >= sample's
                // This scan has no bound check; it depends on time not exceeding the newest
                // history time.
                while (timeHistory[timeIndex] < time)
                    ++timeIndex;
                // Now timeHistory[timeIndex-1] < time <= timeLater = timeHistory[timeIndex]

                double ret;

                // On an exact hit only the older points are dropped. The hit point is kept as the
                // lower bound for interpolating later samples, which are never earlier.
                if (timeHistory[timeIndex] == time)
                {
                    // Oh, what luck - we have exactly what we want - NO INTERPOLAUCIATION!
                    ret = valueHistory[timeIndex];
                    PurgeTillIncluding(timeIndex - 1);
                }
                else
                {
                    // The else branch implies timeIndex >= 1, because an oldest point equal to
                    // time would have matched exactly above.
                    double timeLater = timeHistory[timeIndex];
                    double valueLater = valueHistory[timeIndex];
                    double timeEarlier = timeHistory[timeIndex-1];
                    double valueEarlier = valueHistory[timeIndex-1];

                    // For example, with times 2, 4, 6 and values 10, 20, 30, sampling at 5 gives
                    // timeIndex 2 and 20 + 10*1/2 = 25. Index 0 is then purged, leaving the points
                    // at 4 and 6.
                    ret = valueEarlier 
                            + (valueLater - valueEarlier)*(time-timeEarlier)/(timeLater - timeEarlier);
                    PurgeTillIncluding(timeIndex - 2);
                }

                return ret;
            }

            void AddToHistory(double time, double val)
            {
                // When the arrays are full, every pair of stored entries is replaced by its
                // average, halving resolution, and each future entry averages twice as many
                // inputs.
                if (historyLength >= valueHistory.Length)
                {
                    // We're out of space in the arrays - so reduce the degree of history for this value by 2

                    // What did the reduction used to be?
                    int oldReduction = reduction; // To be used inthe case we don't get a full round of 2 samples

                    // Keep track of how often this reduction has been reduced
                    reduction *= 2;

                    int dest = 0;
                    int src = 0;

                    // Keep track of how many
                    double tSampleSum = 0, valSampleSum = 0;
                    int samplesSummed = 0;
                    // dest advances half as fast as src, so averages never overwrite entries that
                    // have not been read yet. For example, times 1 to 10 become 1.5, 3.5, ...,
                    // 9.5.
                    while (src < historyLength)
                    {
                        tSampleSum += timeHistory[src];
                        valSampleSum += valueHistory[src++];
                        ++samplesSummed;

                        // We now have a full sample in tSampleSum, valSampleSum, and samplesSummed
                        if (samplesSummed==2)
                        {
                            timeHistory[dest] = tSampleSum / samplesSummed;
                            valueHistory[dest++] = valSampleSum / samplesSummed;
                            tSampleSum = valSampleSum = 0;
                            samplesSummed = 0;
                        }
                    }

                    // We have one more sample to deal with yet.
                    tSampleSum += time;
                    valSampleSum += val;
                    ++samplesSummed;
                    // We now have a full sample in tSampleSum, valSampleSum, and samplesSummed
                    if (samplesSummed==2)
                    {
                        timeHistory[dest] = tSampleSum / samplesSummed;
                        valueHistory[dest++] = valSampleSum / samplesSummed;
                        tSampleSum = valSampleSum = 0;
                        samplesSummed = 0;
                    }

                    // With an even capacity such as the default 10, every stored entry is paired
                    // and the new point is left over alone. It then falls into the branch below.
                    historyLength = dest;

                    // If we got an incomplete samples count (samplesSummed>0) then we don't have enought room even
                    // with the decreased resolution. 
                    if (samplesSummed > 0)
                    {
                        // The leftover point is an average of oldReduction inputs, so it goes back
                        // as a sum with a count of oldReduction. The next Input completes it once
                        // nSamples reaches the doubled reduction.
                        this.valueSum += valSampleSum*oldReduction;
                        this.timeSum += tSampleSum*oldReduction;
                        this.nSamples += samplesSummed*oldReduction;
                        return;
                    }
                }
                else
                {
                    // We have plenty of room, so we just append this to the end of the history arrays
                    valueHistory[historyLength] = val;
                    timeHistory[historyLength] = time;
                    ++historyLength;
                }
            }

            internal void Input(AbsTime time, double val, bool connect)
            {
                // Inputs accumulate until reduction of them have been collected. Their averaged
                // time and value then become a single history entry.
                ++nSamples;
                valueSum += val;
                timeSum += time.ToDouble();

                if (nSamples >= reduction)
                {
                    double timeSample = timeSum / nSamples;
                    double valSample = valueSum / nSamples;
                    valueSum = timeSum = 0;
                    nSamples = 0;

                    AddToHistory(timeSample, valSample);

                    // Each new history entry can make new samples possible, so sampling is tried
                    // here, still under the owner's lock.
                    owner.ConsiderSampling();

                    // See if we can speed-up this column again
                    if (hasTimeLastInputPoint && reduction > 1 && historyLength*2 + 1 < valueHistory.Length)
                    {
                        // dt is the gap since the previous input, because timeLastInputPoint is
                        // updated only after this check.
                        double dt = time.ToDouble() - timeLastInputPoint;
                        int newReduction = reduction / 2;
                        double newInterSampleInterval = dt * newReduction;
                        double curMargin = (valueHistory.Length-2)*newInterSampleInterval;

                        // This halves the reduction if a history of length-2 entries at the faster
                        // rate would still reach back to the last sample time. For example, with
                        // capacity 10, reduction 4 and dt 1, the margin is 16, so a previous input
                        // at 100 halves it when the last sample is at 84 or later.
                        if (timeLastInputPoint - curMargin <= owner.timeLastSample)
                            reduction = newReduction;
                    }
                }

                timeLastInputPoint = time.ToDouble();
                hasTimeLastInputPoint = true;

                return;
            }

            internal void Clear()
            {
                // Clearing resets the stored points and the averaging factor but leaves the
                // pending input sums alone.
                historyLength = 0;

                reduction = 1;
            }
        }

        /// <summary>
        /// The backing delegate for SampleAssembled, read by ConsiderSampling.
        /// </summary>
        event MultiSampleEventHandler sampleBuilt;

        public void ClearHistory()
        {
            lock (this)
            {
                for (int i=0; i<columns.Length; ++i)
                    columns[i].Clear();
                timeLastSample = double.NegativeInfinity;
            }
        }

        public event MultiSampleEventHandler SampleAssembled
        {
            add
            {
                // Each new subscriber causes all column history and the sample time to be
                // discarded, so delivery starts from input that arrives after subscribing.
                ClearHistory();
                sampleBuilt += value;
            }
            remove
            {
                sampleBuilt -= value;
            }
        }

        void ConsiderSampling()
        {
            // A local copy keeps the handler list fixed for this pass even if subscribers change.
            MultiSampleEventHandler handler = sampleBuilt;
            if (handler == null)
                return; // Nobody's listening

            // This drains every sample the current history allows, so one input can trigger
            // several handler calls.
            while (true)
            {
                double[] theSample = GetNextSample();
                if (theSample == null)
                    return;

                handler(this, new MultiSampleEventArgs(this, AbsTime.FromDouble(timeLastSample), theSample));

                // The row is passed back to the pool after the handler returns. A handler that
                // keeps the Values array can therefore see it reused for later samples.
                ReturnSampleArray(theSample);
            }
        }
    }

    public class MultiSample
    {
        MultiSampler owner;
        AbsTime time;
        double[] columnValues;

        public MultiSample(MultiSampler owner, AbsTime time, double[] columnValues)
        {
            this.owner = owner;
            this.time = time;
            this.columnValues = columnValues;
        }

        public AbsTime Time
        {
            get { return time; }
        }
        public double[] Values
        {
            get { return columnValues; }
        }

        public double GetValueOf(string columnName)
        {
            // Names are resolved against the owner's current columns at call time, since the row
            // holds values only.
            int index = owner.LookupColumn(columnName);
            if (index < 0)
                throw new ArgumentException("Unknown column \"" + columnName + "\"");

            return columnValues[index];
        }
    }

    public class MultiSampleEventArgs : MultiSample
    {
        public MultiSampleEventArgs(MultiSampler owner, AbsTime time, double[] columnValues)
            : base(owner, time, columnValues)
        { }
    }

    public class IntConvolutor
    {
        ReducedIntHistory reducedHistory;
        float[] convolution;

        public IntConvolutor(float[] convolution, int historyLength, int nonReducedHistory, int reductionHalfCount)
        {
            reducedHistory = new ReducedIntHistory(historyLength, nonReducedHistory, reductionHalfCount);

            // The weights are cloned, so later changes to the caller's array do not affect
            // results.
            this.convolution = (float[])convolution.Clone();
        }
        public IntConvolutor(double[] convolution, int historyLength, int nonReducedHistory, int reductionHalfCount)
            : this(toFloatArray(convolution), historyLength, nonReducedHistory, reductionHalfCount)
        { }
        public IntConvolutor(int historyLength, int nonReducedHistory, int reductionHalfCount)
        {
            reducedHistory = new ReducedIntHistory(historyLength, nonReducedHistory, reductionHalfCount);
            // The weights start at zero, one for each reduced history entry, until setConvolution
            // supplies them.
            convolution = new float[reducedHistory.getReducedHistoryLength()];
        }

        static float[] toFloatArray(double[] array)
        {
            float[] ret = new float[array.Length];
            for (int i=0; i<array.Length; ++i)
                ret[i] = (float)array[i];
            return ret;
        }

        public void setConvolution(double[] array)
        {
            // The converted array is a new one, so the caller's array is not shared.
            convolution = toFloatArray(array);
        }

        public bool isFull()
        {
            return reducedHistory.isFull();
        }
        public void addToHistory(int value)
        {
            reducedHistory.addToHistory(value);
        }
        public float calculateCurrentConvolution()
        {
            // The loop covers convolution.Length entries, so the reduced history must be at least
            // that long.
            int[] reduced = reducedHistory.getReducedIntHistory();

            float val = 0.0f;
            int i = convolution.Length;
            // The weighted sum runs from the last index down to 0, pairing each reduced history
            // entry with the weight at the same index.
            while ((--i) >= 0)
                val += reduced[i]*convolution[i];
            
            return val;
        }
        public float convolute(int value)
        {
            // This adds the value to history first, so the result already includes it.
            addToHistory(value);
            return calculateCurrentConvolution();
        }
    }
}
