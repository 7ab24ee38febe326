/*
 * Reads a folder-based history store. A "raw" file holds fixed-size value records, and a
 * "disconnect" file holds int32 indices terminated by zero. Numbered
 * "reducedMinMax"/"reducedMultiMinMax" files hold min/max/average summaries for each reduction
 * level. Reads return small value and range structs; requests outside the stored data get
 * NaN-filled sentinels marked as connected. The folder's TrackedMonitor guards opening, disposal,
 * level discovery, count limits and disconnect loading. One nested ReducedDataReader per
 * discovered level opens that level's files through the owner's folder reader.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
public struct SimpleRange {
    internal double min;
    internal double max;

    public SimpleRange(double min, double max) {
        this.min = min;
        this.max = max;
    }

    public double Min { get { return min; } }
    public double Max { get { return max; } }
}

public struct RangeAndAverage {
    internal SimpleRange range;
    internal double average;

    internal RangeAndAverage(double min, double max, double average) {
        range.min = min;
        range.max = max;
        this.average = average;
    }
}

public struct ValueSlot {
    internal bool connectWithPrevious;
    internal double val;

    internal ValueSlot(bool connectWithPrevious, double val) {
        this.connectWithPrevious = connectWithPrevious;
        this.val = val;
    }

    public bool ConnectWithPrevious { get { return connectWithPrevious; } }
    public double Value { get { return val; } }
}

public struct RangeSlot {
    internal bool connectWithPrevious;
    internal RangeAndAverage singleRange;
    /// <summary>
    /// Set only when a reduced slot holds several ranges; otherwise singleRange carries the data.
    /// </summary>
    internal RangeAndAverage[] ranges;

    internal RangeSlot(bool connectWithPrevious, RangeAndAverage singleRange) {
        this.connectWithPrevious = connectWithPrevious;
        this.singleRange = singleRange;
        this.ranges = null;
    }
}

public class HugeHistoryReader : IDisposable {
    private static readonly ValueSlot outsideSlot =
        new ValueSlot(true, Double.NaN);
    private static readonly RangeSlot outsideRange =
        new RangeSlot(true, new RangeAndAverage(Double.NaN, Double.NaN, Double.NaN));
    /// <summary>
    /// A raw record is one flag byte followed by an 8-byte double, which gives 9 bytes.
    /// </summary>
    private const int RawDataChunkSize  =    9;
    /// <summary>
    /// A min/max record is one flag byte followed by either a double and two floats (16 bytes) or
    /// an 8-byte offset, so 17 bytes fits both forms.
    /// </summary>
    private const int MinMaxChunkSize  =    17;
    private VirtualFolderReader folderReader;
    private TrackedMonitor syncRoot;
    private int folderChangeCount;
    private ReducedDataReader[] reducedReaders = new ReducedDataReader[0];
    private VirtualFileReader rawReader;
    private VirtualFileReader disconnectReader;
    private BinaryInput rawInput;
    private BinaryInput disconnectInput;
    private bool knowDataCount;
    private int dataCount;
    private bool hasDataCountUpperBound;
    private int dataCountUpperBound;
    private int highestKnowValidIndex;
    private int[] disconnectArray;

    public HugeHistoryReader(VirtualFolderReader folderReader) {
        this.folderReader = folderReader;
        this.syncRoot = folderReader.SyncRoot;

        using (TrackedMonitorLock tracked = syncRoot.Lock()) {
            this.rawReader = folderReader.OpenFile("raw");
            this.disconnectReader = folderReader.OpenFile("disconnect");

            this.rawInput = this.rawReader.BinaryInput;
            this.disconnectInput = this.disconnectReader.BinaryInput;

            UpdateFolderSet();
        }
    }

    public HugeHistoryReader(HugeHistoryWriter writer) {
    }

    public TrackedMonitor SyncRoot { get { return syncRoot; } }

    public void Dispose() {
        int i;
        using (TrackedMonitorLock tracked = syncRoot.Lock()) {
            rawReader.Dispose();
            disconnectReader.Dispose();
            for (i = 0; i < reducedReaders.Length; i++) {
                reducedReaders[i].Dispose();
            }
        }
    }

    /// <summary>
    /// Probes reducedMinMax1, reducedMinMax2 and so on until a file is missing. It creates readers
    /// only for levels beyond those already held, so repeated calls keep existing readers. It
    /// throws if fewer levels are found than before.
    /// </summary>
    private void UpdateFolderSet() {
        int reductionLevel, newReductionLevel;
        string reductionFilename;
        ReducedDataReader reducedReader;
        using (TrackedMonitorLock tracked = syncRoot.Lock()) {
            reductionLevel = 0;
            while (true) {
                newReductionLevel = reductionLevel + 1;
                reductionFilename = "reducedMinMax" + newReductionLevel;
                if (!folderReader.FileExists(reductionFilename)) break;
                if (reductionLevel >= reducedReaders.Length) {
                    // Need new reduction level
                    reducedReader = new ReducedDataReader(this, newReductionLevel);
                    this.reducedReaders
                        = ArrayUtilities.Add(
                              this.reducedReaders, reducedReader);
                }
                reductionLevel++;
            }
            if (reductionLevel < reducedReaders.Length) {
                throw new InternalErrorException(
                    "Number of reducer has decreased?");
            }

            folderChangeCount = folderReader.ChangeCount; // see if anyone changes it in the meantime!

        }
    }

    /// <summary>
    /// Returns the exact count if known, then a stored bound, and otherwise the raw length divided
    /// by 9. For example, 100 bytes gives 11, because integer division drops the partial record.
    /// </summary>
    public int NumDataUpperLimit {
        get {
            using (TrackedMonitorLock tracked = syncRoot.Lock()) {
                long rawLengthLimit;
                int retValue;
                if (knowDataCount) {
                    return this.dataCount;
                }
                if (hasDataCountUpperBound) {
                    return this.dataCountUpperBound;
                }
                rawLengthLimit = rawInput.LengthUpperBound;
                int num = (int)(rawLengthLimit/RawDataChunkSize);
                retValue = num;
                return retValue;
            }
        }
    }

    public ValueSlot ReadValueSlot(int number) {
        if (number < 0
                || (knowDataCount && number >= this.dataCount)
                || (hasDataCountUpperBound && number >= this.dataCountUpperBound)) {
            return outsideSlot;
        }
        long rawOffsetUpperLimit = rawInput.LengthUpperBound;
        long rawOffset = (long)number*RawDataChunkSize;

        // The whole record must fit within the known length: with 100 bytes, number 11 has offset
        // 99, and 99 + 9 > 100 makes it outside.
        if (rawOffset+RawDataChunkSize > rawOffsetUpperLimit) {
            return outsideSlot;
        }
        rawInput.Seek(rawOffset);
        int flags = rawInput.ReadByte();
        // Flag bit 0 marks a valid record and bit 1 marks it as connected to the previous one.
        if ((flags & 1) == 0) {
            // The data count is fixed only when the invalid record directly follows
            // highestKnowValidIndex.
            if (highestKnowValidIndex == number-1) {
                this.dataCount = number;
                this.knowDataCount = true;
            }
            return outsideSlot;
        }
        bool connectWithPrevious = ((flags & 2) != 0);
        double value = rawInput.ReadDouble();
        return new ValueSlot(connectWithPrevious, value);
    }

    /// <summary>
    /// Reduction levels are 1-based: level 1 is read from reducedReaders[0].
    /// </summary>
    public RangeSlot ReadRangeSlot(int reduction, int number) {
        int reducedIndex = reduction-1;
        if (reducedIndex >= this.reducedReaders.Length) {
            throw new InternalErrorException("Not yet implemented");
        }
        return this.reducedReaders[reducedIndex].ReadSlot(number);
    }

    public int[] Disconnects {
        get {
            using (TrackedMonitorLock tracked = syncRoot.Lock()) {
                // Loaded on first access and then cached, so disconnect entries written later are
                // not seen.
                if (disconnectArray == null) {
                    disconnectInput.Seek(0);
                    // The file can hold at most length/4 values. A zero value ends the list early,
                    // and realloc trims the array to the entries actually read.
                    int maxSize = (int)(disconnectInput.LengthUpperBound / 4);
                    disconnectArray = new int[maxSize];
                    int index = 0;
                    for (int i = 0; i < maxSize; i++) {
                        int val = disconnectInput.ReadInt32();
                        if (val == 0) break;
                        disconnectArray[index++] = val;
                    }
                    disconnectArray = MemUtilities.realloc(disconnectArray, index);
                }
                return disconnectArray;
            }
        }
    }

    /// <summary>
    /// Counts disconnect indices in (startIndex, endIndex] and stops at the first value past
    /// endIndex, so it relies on ascending order. For example, [5, 10, 20] with start 5 and end 20
    /// gives 2.
    /// </summary>
    public int CountDisconnects(int startIndex, int endIndex) {
        int[] array = Disconnects;
        int res = 0;
        for (int i = 0; i < array.Length; i++) {
            int val = array[i];
            if (val > endIndex) break;
            if (val > startIndex) res++;
        }
        return res;
    }

    private class ReducedDataReader {
        private HugeHistoryReader owner;
        private int level;
        private VirtualFileReader minMaxFileReader;
        private VirtualFileReader multiMinMaxFileReader;
        private BinaryInput minMaxInput;
        private BinaryInput multiMinMaxInput;

        internal ReducedDataReader(HugeHistoryReader owner, int level) {
            this.owner = owner;
            this.level = level;
            this.minMaxFileReader = owner.folderReader.OpenFile("reducedMinMax" + level);
            this.multiMinMaxFileReader = owner.folderReader.OpenFile("reducedMultiMinMax" + level);
            this.minMaxInput = minMaxFileReader.BinaryInput;
            this.multiMinMaxInput = this.multiMinMaxFileReader.BinaryInput;
        }

        internal void Dispose() {
            this.minMaxFileReader.Dispose();
            this.multiMinMaxFileReader.Dispose();
        }

        /// <summary>
        /// Flag bit 2 means the record holds an 8-byte offset into the multi file. At that offset
        /// come an int32 count and then that many entries of a double midpoint followed by plus and
        /// minus float margins.
        /// </summary>
        internal RangeSlot ReadSlot(int number) {
            long minMaxOffset = (long)number*MinMaxChunkSize;
            if (number < 0 || minMaxOffset+MinMaxChunkSize > minMaxInput.LengthUpperBound) {
                return outsideRange;
            }
            minMaxInput.Seek(minMaxOffset);
            int flags = minMaxInput.ReadByte();
            if ((flags & 1) == 0) {
                return outsideRange;
            }
            RangeSlot slot = new RangeSlot();
            slot.connectWithPrevious = ((flags & 2) != 0);
            if ((flags & 4) != 0) {
                long multiMinMaxOffset = minMaxInput.ReadLong64();
                multiMinMaxInput.Seek(multiMinMaxOffset);
                int numInMultiRange = multiMinMaxInput.ReadInt32();
                slot.ranges = new RangeAndAverage[numInMultiRange];
                for (int i = 0; i < numInMultiRange; i++) {
                    double midValue = multiMinMaxInput.ReadDouble();
                    float plusMargin = multiMinMaxInput.ReadFloat();
                    float minusMargin = multiMinMaxInput.ReadFloat();
                    // Min is mid minus the minus margin and max is mid plus the plus margin; mid
                    // 10, plus 2, minus 1 gives [9, 12] with average 10.
                    slot.ranges[i] = new RangeAndAverage(midValue-minusMargin,
                        midValue+plusMargin, midValue);
                }
            } else {
                double midValue = minMaxInput.ReadDouble();
                float plusMargin = minMaxInput.ReadFloat();
                float minusMargin = minMaxInput.ReadFloat();
                slot.singleRange =
                    new RangeAndAverage(midValue-minusMargin,
                                        midValue+plusMargin, midValue);
            }
            return slot;
        }
    }
}
}
