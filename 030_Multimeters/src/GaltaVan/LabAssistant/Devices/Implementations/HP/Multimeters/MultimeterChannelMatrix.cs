/*
 * Presents an HP multimeter device's channels as an editable grid with one row per channel and
 * five columns: name, scan flag, function, range and resolution. elementAt reads each cell
 * straight from HPMultimeterDevice. It keeps the function, range and resolution of the last row
 * read, so later cells of that row reuse them instead of asking the device again. Only the name
 * and scan cells can be edited: startEdit records the cell's coordinates, and endEdit writes the
 * new value back and clears them. Listeners are stored in two multicasters, one for data and one
 * for format; this class only adds and removes them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters
{
    /// <summary>
    /// The grid matrix interface for scan items (channels).
    /// </summary>
    public class MultimeterChannelMatrix : IGridMatrix, IGridFormatProvider
    {
        #region Subscriber class
        /// <summary>
        /// Holds a reference to its owning matrix, but each of its callbacks has an empty body, so
        /// events it receives change nothing.
        /// </summary>
        private sealed class Subscriber : ValueSubscriber, IEventListener {
            private MultimeterChannelMatrix owner;
            internal Subscriber(MultimeterChannelMatrix owner) {
                this.owner = owner;
            }

            #region IEventListener Members

            public void initialValue(Value value) {
            }
            public void valueChanging(Value value) {
            }
            public void valueChanged(Value value, ValueChange change, AbsTime time) {
            }
            public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time) {
            }
            #endregion
        }
        #endregion

        #region Data and constructor

        private HPMultimeterDevice device;
        private IDefaultGridPropertiesProvider provider;
        /// <summary>
        /// Read once in the constructor, so the row count stays fixed even if the device later
        /// reports a different channel count.
        /// </summary>
        private int numChannels;
        /// <summary>
        /// Cache for the row in currentLine; a null entry means it must be fetched from the device.
        /// </summary>
        private ChannelFunction currFunc;
        private ChannelRange currRange;
        private ChannelResolution currResolution;
        private Subscriber subscriber;
        /// <summary>
        /// Changed only by onShow and onHide, under lock(this).
        /// </summary>
        private bool isShown;

        private const int COL_NAME       = 0;
        private const int COL_SCAN       = 1;
        private const int COL_FUNCTION   = 2;
        private const int COL_RANGE      = 3;
        private const int COL_RESOLUTION = 4;
        private const int NUM_COLUMNS    = 5;

        /// <summary>
        /// stringCellFormat, built with an empty string, is used only when editing the name column;
        /// every other cell uses stdCellFormat.
        /// </summary>
        private SimpleCellFormat
            stdCellFormat = new SimpleCellFormat(),
            stringCellFormat = new SimpleCellFormat("");

        private static string[] COLUMN_HEADER
            = new string[] {"Name", "Scan", "Function", "Range", "Resolution"};

        private MatrixMulticaster
            dataMulticaster = new MatrixMulticaster(),
            formatMulticaster = new MatrixMulticaster();

        public MultimeterChannelMatrix(HPMultimeterDevice device) {
            this.device = device;
            subscriber = new Subscriber(this);
            numChannels = device.NumChannels;
        }
        #endregion

        #region Notification functions

        public void onShow() {
            lock (this) {
                if (!isShown) {
                    isShown = true;
                }
            }
        }
        public void onHide() {
            lock (this) {
                if (isShown) {
                    isShown = false;
                }
            }
        }
        #endregion

        #region IGridMatrix interface

        /// <summary>
        /// Locking is a no-op, so callers get no mutual exclusion from these two methods.
        /// </summary>
        public void Lock() {}
        public void Unlock() {}
        /// <summary>
        /// Starts at -1 so the first elementAt call always clears the cache.
        /// </summary>
        private int currentLine = -1;
        public IGridCell elementAt(int x, int y) {
            // Rows outside 0..numChannels-1 give null; a column past 4 falls through the switch
            // and also returns null.
            if (y < 0 || y >= numChannels)
                return null;
            // Moving to another row drops the cached values; staying on the same row keeps them,
            // even across calls made much later.
            if (currentLine != y) {
                currFunc = null;
                currRange = null;
                currResolution = null;
                currentLine = y;
            }
            switch (x) {
                case COL_NAME:
                    String name = device.GetChannelName(y);
                    return (new SimpleGridCell(CellType.STRING, name));

                case COL_SCAN:
                    return new SimpleGridCell(CellType.BOOLEAN,
                            device.GetScanInclude(y) ? CBoolean.TRUE : CBoolean.FALSE);

                // A function the device returns as null yields a cell whose text is null.
                case COL_FUNCTION:
                    ChannelFunction func = (currFunc != null) ? currFunc
                        : device.GetCurrentFunction(y);
                    currFunc = func;
                    return (new SimpleGridCell(CellType.STRING,
                        (func != null) ? func.getName () : null));

                // Example: reading row 3's function and then its range makes one
                // GetCurrentFunction call; the range call reuses the cached function.
                case COL_RANGE:
                    func = (currFunc != null) ? currFunc
                        : device.GetCurrentFunction(y);
                    currFunc = func;
                    ChannelRange range = (currRange != null) ? currRange
                        : device.GetCurrentRange(y);
                    currRange = range;
                    return (new SimpleGridCell(CellType.STRING,
                        (range != null) ? range.getName () : null));

                // Resolved in dependency order: the function first, then the range for that
                // function, then the resolution for both. Each value comes from the cache when
                // present, otherwise from the device.
                case COL_RESOLUTION:
                    func = (currFunc != null) ? currFunc
                        : device.GetCurrentFunction(y);
                    currFunc = func;
                    range = (currRange != null) ? currRange
                        : device.GetCurrentRange(y, func);
                    currRange = range;
                    ChannelResolution res = (currResolution != null) ? currResolution
                        : device.GetCurrentResolution(y, func, range);
                    currResolution = res;
                    return (new SimpleGridCell(CellType.STRING,
                        (res != null) ? res.getName () : null));
            }

            return null;
        }

        public RichString ColHeaderAt(int x) {
            if (x < 0 || x >= NUM_COLUMNS)
                return RichString.Empty;
            return (RichString.FromPlainText(COLUMN_HEADER[x]));
        }

        /// <summary>
        /// Row headers show the device's channel ID string, not the user-editable channel name.
        /// </summary>
        public RichString RowHeaderAt(int y) {
            if (y < 0 || y >= numChannels)
                return RichString.Empty;
            return (RichString.FromPlainText(device.GetChannelIDString(y)));
        }

        public SizeI getSize() {
            return (new SizeI(NUM_COLUMNS, numChannels));
        }
        
        public bool getExpandHorizontally() {
            return false;
        }

        public bool getExpandVertically() {
            return false;
        }

        /// <summary>
        /// Carries the cell being edited from startEdit to endEdit; null means no edit is pending.
        /// </summary>
        private Point? m_coordEditedCell;

        public IGridCell startEdit(int x, int y) {
            if (y < 0 || y >= numChannels)
                return null;
            // Set before the switch and cleared again in the default case, so only the name and
            // scan columns start an edit.
            m_coordEditedCell = new Point(x, y);
            switch (x) {
                case COL_NAME:
                    String name = device.GetChannelName(y);
                    return (new SimpleGridCell(CellType.STRING, name));

                case COL_SCAN:
                    return new SimpleGridCell(CellType.BOOLEAN,
                            device.GetScanInclude(y) ? CBoolean.TRUE : CBoolean.FALSE);

                default:
                    m_coordEditedCell = null;
                    return null;
            }
        }

        /// <summary>
        /// Writes to the coordinates saved by startEdit, not to any position carried by the cell.
        /// The finally block clears them on every path, so each edit can be ended once.
        /// </summary>
        public void endEdit(IGridCell cell) {
            try {
                if (!m_coordEditedCell.HasValue) {
                    return;
                }
                int x, y;
                x = m_coordEditedCell.Value.X;
                y = m_coordEditedCell.Value.Y;
                
                if (y < 0 || y >= numChannels)
                    return;
                switch (x) {
                    case COL_NAME:
                        // An empty string becomes null: entering "" calls SetChannelName(y, null).
                        string val = (string) cell.getData();
                        if (val != null && val.Length == 0)
                            val = null;
                        device.SetChannelName(y, val);
                        break;

                    // A null value changes nothing. Otherwise the scan flag is set, and
                    // RestartScan is called after each change.
                    case COL_SCAN:
                        CBoolean cbool = (CBoolean) cell.getData();
                        if (cbool != null) {
                            device.SetScanInclude(y, cbool.Value);
                            device.RestartScan ();
                        }
                        break;
                }
            } finally {
                m_coordEditedCell = null;
            }
        }

        /// <summary>
        /// Always returns false; endUpdate is empty.
        /// </summary>
        public bool startUpdate()
        {
            return false;
        }

        public void endUpdate()
        {
        }

        public void AddMatrixListener(IEventListener listener)
        {
            dataMulticaster.addListener(listener);
        }

        public void RemoveMatrixListener(IEventListener listener)
        {
            dataMulticaster.removeListener(listener);
        }
        #endregion

        #region IGridFormatProvider interface
        public void setDefaultFormatProvider(IDefaultGridPropertiesProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Every cell shares one format instance, whatever its position.
        /// </summary>
        public ICellFormat cellFormatAt(int x, int y)
        {
            return stdCellFormat;
        }

        public ICellFormat cellEditFormatAt(int x, int y)
        {
            switch (x) {
                case COL_NAME:
                    return stringCellFormat;
                default:
                    return stdCellFormat;
            }
        }

        /// <summary>
        /// Returns -2 for the function and resolution columns and -1 for every other x, including
        /// out-of-range values.
        /// </summary>
        public float columnWidthAt(int x)
        {
            if (x == COL_RESOLUTION || x == COL_FUNCTION)
                return -2;
            return -1;
        }

        public float rowHeightAt(int y)
        {
            return -1;
        }

        public void AddFormatListener(IEventListener listener)
        {
            formatMulticaster.addListener(listener);
        }

        public void RemoveFormatListener(IEventListener listener)
        {
            formatMulticaster.removeListener(listener);
        }

        public void ClearFormatCache()
        {
        }
#endregion
    }
}
