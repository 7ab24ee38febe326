/*
 * Resamples a stream of timed values into a history of fixed one-unit slots and appends each
 * finished slot to a HugeHistoryWriter. Consecutive samples are joined by straight lines, and each
 * slot's value is the time-weighted average of that line over the part of the slot it covers. The
 * folder also holds an info file with the time origin and a value shift; Append subtracts the
 * shift before integrating. The static Read methods rebuild the slot stepping and, for
 * ReadFunction, a shifted HugeHistoryFunction. Commits happen on Dispose and after every
 * AutoFlushInterval appended slots.
 */
using System;
using System.IO;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Util.HugeHistory  {
public class HugeHistoryAppender : IDisposable
    {
    private int autoFlushInterval = 600;
    private const double slotWidth = 1d;
    private const string attributesFilename = "appender.info";

    private HugeHistoryLocation destination;

    private VirtualFolderWriter folderWriter;
    private HugeHistoryWriter writer;
    private int numAddedPoints;
    private int numAddedSinceCommit;
    private double timeLastPoint;
    private double yLastPoint;
    private bool hasLastPoint;

    private double timeOrigin;
    private bool hasTimeOrigin;

    private double shift;
    private bool hasShift;

    private double timeSlotStart;
    private double timeSlotEnd;
    private double slotIntegral;
    private double slotTimeIntegral;
    private bool hasAppended;
    private VirtualFileWriter infoFileWriter;

    private bool hasBeenClosed;

    public HugeHistoryAppender(HugeHistoryLocation destination) {
        this.destination = destination;
        VirtualFolderWriter rootFolderWriter = SectoredFileSystemManager.GetRoot(destination.SectoredFilename, true);
        if (rootFolderWriter.SubFolderExists(destination.InternalFilename))
            folderWriter = rootFolderWriter.OpenSubFolder(destination.InternalFilename);
        else
            folderWriter = rootFolderWriter.AllocateSubFolder(destination.InternalFilename);
        rootFolderWriter.Dispose();

        writer = new HugeHistoryWriter(folderWriter, true);

        // Establish how many points already are in our history
        numAddedPoints = writer.NumData;

        // ReadInfo must run after numAddedPoints is known, because restoring the origin through
        // SetTimeOrigin places the current slot right after the existing points. WriteInfo then
        // creates the info file for a new history.
        ReadInfo();
        WriteInfo();
        // Commits made through this folder writer reset the count of uncommitted slots.
        folderWriter.OnCommit.Add(FolderWriter_OnCommit);        
    }


    public HugeHistoryAppender(string conjoinedDestPath) : this(HugeHistoryLocation.FromConjoinedPath(conjoinedDestPath)) {
    }


    public TrackedMonitor SyncRoot {
        get { return folderWriter.SyncRoot; }
    }


    public int AutoFlushInterval {
        get { return autoFlushInterval; }
        set { autoFlushInterval = value; }
    }


    public AbsTime TimeOrigin
    {
        get {
            if (!hasTimeOrigin)
                return AbsTime.Undefined;
            return AbsTime.FromDouble(timeOrigin);
        }
        set { SetTimeOrigin(value); }
    }


    public DoubleEx Shift
    {
        get {
            if (!hasShift)
                return DoubleEx.Undefined;
            return shift;
        }
        set { SetShift(value.Value); }
    }


    public int NumAddedPoints
    {
        get { return numAddedPoints; }
    }


    public AbsTime TimeAfterLastPoint
    {
        get {
            if (!hasTimeOrigin)
                return AbsTime.Undefined;
            // E.g. origin 1000 with 5 slots stored gives 1005.
            return AbsTime.FromDouble(timeOrigin + numAddedPoints * slotWidth);
        }
    }


    private void OpenInfoFile() {
        if (infoFileWriter != null) return;
        if (folderWriter.FileExists(attributesFilename)) {
            infoFileWriter = folderWriter.OpenFile(attributesFilename);
            return;
        }
        // A history that already holds points must come with its info file.
        if (numAddedPoints > 0)
            throw new IOException("Info-file is missing");
        infoFileWriter = folderWriter.AllocateFile(attributesFilename);
    }


    static DataSet ReadDataSetFile(VirtualFileReader fileReader) {
        BinaryInput bi = fileReader.BinaryInput;
        bi.Seek(0);
        // The whole file, up to the input's length bound, is read byte by byte and then parsed as
        // one serialized value.
        int num = (int)bi.LengthUpperBound;
        byte[] data = new byte[num];
        for (int i = 0; i < num; i++)
            data[i] = (byte)bi.ReadByte();
        using (StringDatasetInputStream istream = new StringDatasetInputStream(data)) {
            try {
                NamedValue nv = DataTypeManager.readValue(istream);
                DataSet val = (DataSet)nv.Value;
                return val;
            } catch (Exception) {
                throw new IOException("Could not parse file");
            }
        }
    }


    static DataSet ReadDataSetFile(VirtualFolderReader folderReader, string filename) {
        VirtualFileReader fileReader = folderReader.OpenFile(filename);
        try {
            return ReadDataSetFile(fileReader);
        } finally {
            fileReader.Dispose();
        }
    }


    static void WriteDataSetFile(DataSet data, VirtualFileWriter fileWriter) {
        string s = data.ToString();
        BinaryOutput bo = fileWriter.BinaryOutput;
        bo.Seek(0);
        // Each character is written as a single byte from offset 0 onward, keeping only its low 8
        // bits.
        for (int i = 0; i < s.Length; i++)
            bo.WriteByte(s[i]);
    }


    private void ReadInfo() {
        if (folderWriter.FileExists(attributesFilename)) {
            OpenInfoFile();
            try {
                DataSet ds = ReadDataSetFile(infoFileWriter);
                CDouble to = ds.getTime("timeOrigin");
                if (to != null)
                    SetTimeOrigin(AbsTime.FromDouble(to.doubleValue()));
                CDouble sh = ds.getTime("shift");
                if (sh != null)
                    SetShift(sh.doubleValue());
            } catch (Exception) {
                // Any failure while reading or applying the stored values is reported as this
                // IOException.
                throw new IOException("Could not parse info-file");
            }
        } else if (numAddedPoints > 0)
            throw new IOException("Info-file is missing");
    }


    private void WriteInfo() {
        DataSet ds = new DataSet();
        CDouble to = null;
        if (hasTimeOrigin)
            to = new CDouble(timeOrigin);
        ds.setTime("timeOrigin", to);
        CDouble sh = null;
        if (hasShift)
            sh = new CDouble(shift);
        ds.setFloat("shift", sh);
        OpenInfoFile();
        WriteDataSetFile(ds, infoFileWriter);
    }


    private void Flush() {
        // Commits only when slots were added since the last commit.
        if (numAddedSinceCommit > 0) {
            folderWriter.Commit();
            numAddedSinceCommit = 0;
        }
    }


    private void SetTimeOrigin(AbsTime timeOrigin) {
        // The origin can be set only once per appender; it comes from the info file or from the
        // first Append.
        if (hasTimeOrigin) throw new InvalidOperationException("Time origin is already set");
        this.timeOrigin = timeOrigin.ToDouble();
        hasTimeOrigin = true;
        WriteInfo();

        // The current slot starts right after the stored points, e.g. origin 1000 with 3 points
        // gives slot [1003, 1004].
        timeSlotStart = this.timeOrigin + numAddedPoints * slotWidth;
        timeSlotEnd = timeSlotStart + slotWidth;
    }


    private void SetShift(double shift) {
        this.shift = shift;
        hasShift = true;
        WriteInfo();
    }


    private void FolderWriter_OnCommit(object source, EventArgs e) {
        numAddedSinceCommit = 0;
    }


    public bool IsOpen {
        get {
            lock (SyncRoot)
                return !hasBeenClosed;
        }
    }


    public void Dispose() {
        lock (SyncRoot) {
            // Repeated Dispose calls return here, so shutdown runs once.
            if (hasBeenClosed) return;
            hasBeenClosed = true;

            Flush();

            if (infoFileWriter != null)
                infoFileWriter.Dispose();

            writer.Dispose();
        }
    }


    private void PropagatePoint() {
        double value;
        // The slot value is the integral divided by the covered time; a slot that no segment
        // reached gets NaN.
        if (slotTimeIntegral > 0)
            value = slotIntegral/slotTimeIntegral;
        else
            value = double.NaN;
        // update is false for the first slot appended by this appender and true afterwards.
        bool update = hasAppended;
        writer.Append(value, update);
        hasAppended = true;
        numAddedPoints++;
        numAddedSinceCommit++;
        timeSlotStart = timeOrigin + numAddedPoints * slotWidth;
        timeSlotEnd = timeSlotStart + slotWidth;
        // A non-positive interval turns automatic commits off; the default of 600 commits every
        // 600 slots.
        if (autoFlushInterval > 0 && numAddedSinceCommit >= autoFlushInterval)
            Flush();
    }


    private void AddToIntegral(double timeLeft, double yLeft, double timeRight, double yRight) {
        // Zero-length segments add nothing and would otherwise divide by zero in the slope.
        if (timeRight == timeLeft) return;
        double a = (yRight - yLeft)/(timeRight - timeLeft);

        // The four clamps move each end onto the slot bounds along the line; a segment wholly
        // outside the slot collapses to zero width.
        if (timeLeft < timeSlotStart) {
            yLeft += (timeSlotStart - timeLeft)*a;
            timeLeft = timeSlotStart;
        }
        if (timeLeft > timeSlotEnd) {
            yLeft += (timeSlotEnd - timeLeft)*a;
            timeLeft = timeSlotEnd;
        }
        if (timeRight > timeSlotEnd) {
            yRight += (timeSlotEnd - timeRight)*a;
            timeRight = timeSlotEnd;
        }
        if (timeRight < timeSlotStart) {
            yRight += (timeSlotStart - timeRight)*a;
            timeRight = timeSlotStart;
        }
        // Trapezoid area: slot [10, 11] and segment (9.5, 0) to (10.5, 2) clip to (10, 1)–(10.5,
        // 2), adding 0.75 of area and 0.5 of time.
        slotIntegral += (yRight + yLeft)*0.5*(timeRight - timeLeft);
        slotTimeIntegral += timeRight - timeLeft;
    }


    private void FillGap(double tillTime) {
    }


    public void Append(AbsTime absTime, double val) {
        lock (SyncRoot) {
            // shift is 0 until it is set, so values pass unchanged when no shift is stored.
            val -= shift;

            if (hasBeenClosed)
                throw new InvalidOperationException("Destination history has been closed");

            double timeCurrPoint = absTime.ToDouble();

            // The first sample of a new history fixes the time origin.
            if (!hasTimeOrigin)
                SetTimeOrigin(absTime);

            // Without an earlier sample in this session, the point is paired with itself, giving a
            // zero-length segment.
            if (!hasLastPoint) {
                if (timeCurrPoint > TimeAfterLastPoint.ToDouble() + slotWidth)
                    FillGap(timeCurrPoint);

                timeLastPoint = timeCurrPoint;
                yLastPoint = val;
                hasLastPoint = true;
            }

            AddToIntegral(timeLastPoint, yLastPoint, timeCurrPoint, val);

            // Each pass emits the current slot, moves to the next one and re-clips the same
            // segment into it; a time exactly on a slot end does not close the slot. E.g. with
            // origin 0, the samples (0.2, 4) then (2.5, 4) emit slots 0 and 1 with value 4 and
            // leave [2, 2.5] in slot 2.
            while (timeCurrPoint > timeSlotEnd) {
                PropagatePoint();
                slotIntegral = 0;
                slotTimeIntegral = 0;
                AddToIntegral(timeLastPoint, yLastPoint, timeCurrPoint, val);
            }

            timeLastPoint = timeCurrPoint;
            yLastPoint = val;
            hasTimeOrigin = true;
        }
    }


    static HugeHistoryStepping ReadSteppingAndShift(VirtualFolderReader folderReader, out double shift) {
        DataSet ds = ReadDataSetFile(folderReader, attributesFilename);
        CDouble to = ds.getTime("timeOrigin");
        // A readable history needs a stored origin; a missing shift counts as 0.
        if (to == null) throw new IOException("Not a proper Huge History - timeOrigin is missing");
        shift = 0;
        CDouble sh = ds.getFloat("shift");
        if (sh != null)
            shift = sh.doubleValue();
        double timeOrigin = to.doubleValue();
        HugeHistoryStepping stepping = new HugeHistoryStepping(timeOrigin, slotWidth);
        return stepping;
    }


    public static HugeHistoryStepping ReadStepping(VirtualFolderReader folderReader) {
        double shift;
        HugeHistoryStepping stepping = ReadSteppingAndShift(folderReader, out shift);
        return stepping;
    }


    public static HugeHistoryFunction ReadFunction(VirtualFolderReader rootFolderReader, string internalFilename) {
        VirtualFolderReader folderReader = rootFolderReader.OpenSubFolder(internalFilename);
        double shift;
        HugeHistoryStepping stepping = ReadSteppingAndShift(folderReader, out shift);
        HugeHistoryFunction function = new HugeHistoryFunction(folderReader, stepping);
        function.Shift = shift;
        return function;
    }


    public static HugeHistoryFunction ReadFunction(HugeHistoryLocation location) {
        // The root reader is disposed once the function has been built.
        using (VirtualFolderReader rootFolderReader = SectoredFileSystemManager.GetRoot(location.SectoredFilename, false)) {
            return ReadFunction(rootFolderReader, location.InternalFilename);
        }
    }

    }

}
