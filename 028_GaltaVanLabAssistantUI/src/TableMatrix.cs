/*
 * Presents columns taken from one or more TableValue tables as one editable grid matrix, giving a
 * grid both the cell values and the cell formats and reporting changes through two multicasters.
 * Each Column points into the tables array and reads through data vectors that Lock caches and
 * Unlock clears, so reads normally happen inside a Lock/Unlock pair. Editing a writable table
 * takes an exclusive write right and switches its columns to a row map (dataIndices). In that map,
 * non-negative entries are table rows and negative entries select intermediate cells in
 * extraCells. endEdit, insertData and removeData move whole rows between the table and those
 * cells, and deactivateEdit leaves edit mode once no intermediate value remains. While a data
 * listener is attached, a subscriber keeps prefixes, headers and listeners current as the tables
 * change. EditState saves the intermediate cells into a table's info so they can be restored
 * later.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Text;

using System.Collections.Generic;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.UI
{

    // <summary> A matrix that can be backed up by multiple tables.
    // </summary>
    public class TableMatrix : IGridMatrix, IGridFormatProvider, IDisposable
    {

        /// <summary>
        /// Per-column state: which table and column it reads, its caption and formats, the
        /// statistics behind the automatic prefix, the vectors cached while the matrix is locked,
        /// and the row map used while its table is being edited.
        /// </summary>
        private class Column
        {
            /// <summary>
            /// Index into tables; columns of the same table share it, which is how the loops below
            /// pick out one table's columns.
            /// </summary>
            internal int tableIndex;
            internal string name;

            internal CellType type;
            /// <summary>
            /// text is the caller's caption, while header is what ColHeaderAt shows; header is
            /// rebuilt from text (plus a time or prefix and unit line) only by updateHeader, and
            /// only for TIME and DOUBLE columns.
            /// </summary>
            internal RichString text;
            internal RichString header;
            internal bool readOnly;
            /// <summary>
            /// Typed cell without data, returned for rows past the column's end and for a new row
            /// in startEdit.
            /// </summary>
            internal SimpleGridCell emptyCell;

            /// <summary>
            /// Number pattern without its prefix part; updateHeader appends the prefix code to
            /// build cellFormat.formatStr, and setColumnBaseFormat strips everything from the last
            /// 'p'.
            /// </summary>
            internal string baseFormatStr = "0.000";
            /// <summary>
            /// Shared by every cell of the column; cellFormatAt and setCellApperance copy it before
            /// changing anything, so per-cell adjustments do not leak into other cells.
            /// </summary>
            internal SimpleCellFormat cellFormat = new SimpleCellFormat();

            internal Prefix prefix = Prefix.NONE;
            /// <summary>
            /// When false the prefix is fixed (by setColumnBaseFormat or the default passed to
            /// addColumn) and calculatePrefix leaves the column alone.
            /// </summary>
            internal bool calculatePrefix = true;

            /// <summary>
            /// Date of the top visible time value last used for the TIME header; the header is only
            /// rebuilt when that day changes, and hasLastTopTime false forces a rebuild.
            /// </summary>
            internal DateTime lastTopTime;
            internal bool hasLastTopTime = false;

            /// <summary>
            /// These three feed updatePrefix; only finite nonzero values are counted, kept
            /// incrementally on appends and rebuilt in full by calculatePrefix otherwise.
            /// </summary>
            internal double valueMax; // max abs value
            internal double valueSum; // sum of abs values
            internal int nValueData; // number of nonzero, non-inf, non-nan values

            /// <summary>
            /// Vectors fetched by Lock according to the table's column type and set to null by
            /// Unlock; elementAt, cellFormatAt and the TIME header read them directly.
            /// </summary>
            internal IDoubleVector dData;
            internal IBoolVector bData;
            internal StringVector sData;

            /// <summary>
            /// Per-row connection flags of the table, fetched once per outer lock; isConnected
            /// reads them to draw a disconnect border.
            /// </summary>
            internal IBoolVector connectionData;
            /// <summary>
            /// Cells holding values that are not in the table; a null slot is free and gets reused
            /// by locateEmptyCell.
            /// </summary>
            internal System.Collections.ArrayList extraCells;

            /// <summary>
            /// Row map used while the table is exclusively edited: an entry v &gt;= 0 is table row
            /// v, and an entry v &lt; 0 is extraCells[-v - 1], so -1 is slot 0 and -3 is slot 2.
            /// Outside edit mode it is cleared and heights come from the table.
            /// </summary>
            internal IntVector dataIndices = new IntVector();

            /// <summary>
            /// header starts equal to text; the time format defaults to relative dates from hours
            /// down to seconds, which cellFormatAt widens per row where needed.
            /// </summary>
            internal Column(int tableIndex, string name, RichString text,
                            CellType type, bool readOnly)
            {
                this.tableIndex = tableIndex;
                this.name = name;

                this.text = text;
                this.header = text;
                this.type = type;
                this.readOnly = readOnly;

                this.emptyCell = new SimpleGridCell(type);
                this.cellFormat.timeFormat =
                    new TimeFormat(DateTimeFormat.RELATIVE_DATE, TimeBase.HOUR, TimeBase.SECOND);
            }
        }

        /// <summary>
        /// A column that has a default values for all cells 
        /// </summary>
        private class DefaultValueColumn
        {
            /// <summary>
            /// Value that insertData writes into the named table column when the matrix does not
            /// show that column; updateTableReadOnly counts such columns as covered.
            /// </summary>
            internal int tableIndex;
            internal string name;
            internal object defaultValue;

            internal DefaultValueColumn(int tableIndex, string name, object defaultValue)
            {
                this.tableIndex = tableIndex;
                this.name = name;
                this.defaultValue = defaultValue;
            }
        }

        /// <summary>
        /// Per-table bookkeeping: the exclusive right held while editing, whether edit mode is on,
        /// whether the table may be edited through the matrix, and the read locks pushed by Lock.
        /// </summary>
        private class TableInfo
        {
            /// <summary>
            /// Non-null only while a right from lockExclusiveWrite is held; with DoExclusives off
            /// it stays null even in edit mode.
            /// </summary>
            internal Value.ExclusiveWriteRight exclusiveWriteRight;
            /// <summary>
            /// While true, heights and row positions come from the columns' dataIndices, and the
            /// subscriber ignores change events from this table.
            /// </summary>
            internal bool isExclusivelyEditing;
            internal TableValue table;
            /// <summary>
            /// Starts true until updateTableReadOnly checks the table; the change from true to
            /// false is what triggers restoring a stored edit state.
            /// </summary>
            internal bool readOnly = true;
            /// <summary>
            /// Lock pushes one read lock per table and Unlock pops it; cancelEdit pushes and pops a
            /// temporary one on top, so the pairs stay matched.
            /// </summary>
            internal Stack lockStack = new Stack();

            internal TableInfo(TableValue table)
            {
                this.table = table;
            }
        }

        /// <summary>
        /// Size codes returned by columnWidthAt and rowHeightAt when no explicit size was set:
        /// USE_PREF_SIZE asks for the preferred size, USE_DEFAULT for the default.
        /// </summary>
        private const float USE_PREF_SIZE = -2f;
        private const float USE_DEFAULT = -1f;

        /// <summary>
        /// Columns and default values refer to entries here by index; the array only grows, or is
        /// emptied all at once by removeAllColumns.
        /// </summary>
        private TableInfo[] tables = new TableInfo[0];
        private Column[] columns = new Column[0];
        /// <summary>
        /// Default values that can make a table writable and that insertData uses for table columns
        /// the matrix does not show.
        /// </summary>
        private DefaultValueColumn[] defValColumns = new DefaultValueColumn[0];

        /// <summary>
        /// True when every table is read-only, including when there are no tables;
        /// getExpandVertically returns its negation, so the grid offers new rows only when some
        /// table can take them.
        /// </summary>
        private bool matrixReadOnly = false;

        /// <summary>
        /// Nesting depth of Lock; the table read locks and the cached vectors exist only while it
        /// is above zero.
        /// </summary>
        private int lockCount = 0;

        /// <summary>
        /// When set, NaN values in DOUBLE and TIME cells are returned as the column's empty cell.
        /// </summary>
        private bool hideNaN = true;
        private DateTimeFormat timeFormat = DateTimeFormat.RELATIVE_DATE;

        /// <summary>
        /// Parallel arrays: a width counts only where hasColumnWidth is true, so slots created by
        /// growing the arrays fall back to the size codes.
        /// </summary>
        private float[] columnWidths = new float[0];
        private bool[] hasColumnWidth = new bool[0];

        private float[] rowHeights = new float[0];
        private bool[] hasRowHeight = new bool[0];

        /// <summary>
        /// Set between startUpdate and endUpdate; deactivateEdit does nothing while it is set, so a
        /// batch of edits keeps the tables in edit mode.
        /// </summary>
        private bool updating = false;

        /// <summary>
        /// True while at least one data listener is attached and the tables are subscribed; while
        /// false no change events arrive, so Lock refreshes prefixes and headers itself.
        /// </summary>
        private bool active = false;

        /// <summary>
        /// dataMulticaster carries size, header and value changes, and formatMulticaster carries
        /// format changes; only data listeners decide whether the matrix subscribes to its tables.
        /// </summary>
        private MatrixMulticaster dataMulticaster = new MatrixMulticaster();
        private MatrixMulticaster formatMulticaster = new MatrixMulticaster();

        private MatrixEvent me = new MatrixEvent();

        /// <summary>
        /// When false, AcquireExclusive enters edit mode without asking the table for an exclusive
        /// write right.
        /// </summary>
        private bool doExclusives = true;

        /// <summary>
        /// Source of the patterns and pens used in cell formats; when it is a GridControl, its
        /// top-left changes also drive the TIME headers.
        /// </summary>
        private IDefaultGridPropertiesProvider propertiesProvider;

        // index of a cell we are editing
        System.Drawing.Point editingAtPos;
        /// <summary>
        /// Only one cell is edited at a time: startEdit records the position and endEdit consumes
        /// it.
        /// </summary>
        private bool isEditing = false;

        /// <summary>
        /// The same instance is subscribed to every table, so unSubscribe can remove it again.
        /// </summary>
        private Subscriber subscriber;

        /// <summary>
        /// When set, updateTableReadOnly restores an edit state stored in a table's info as soon as
        /// that table becomes writable.
        /// </summary>
        private bool extractEditState = false;

        /// <summary>
        /// Raised for the duration of cellFormatAt.
        /// </summary>
        private bool valueChangeNotAllowed;


        public TableMatrix()
        {
            subscriber = new Subscriber(this);
        }

        // Returns a handle to the specified table
        public TableValue DbgGetTable(int index)
        {
            return tables [ index ].table;
        }

        /// <summary>
        /// Releases edit rights and table subscriptions first; the locked check runs afterwards, so
        /// even when it throws, the tables are no longer held exclusively or subscribed.
        /// </summary>
        public void Dispose()
        {

            Unsubscribe();

            for (int i = 0; i < tables.Length; i++)
            {
                TableInfo tInfo = tables [ i ];
                ReleaseExclusive(tInfo);
                // Tables are only subscribed while active, so unsubscribing follows the same flag.
                if (active)
                    tables [ i ].table.unSubscribe(subscriber);
            }

            active = false;


            if (lockCount > 0)
            {
                throw new System.InvalidOperationException("Cannot Dispose a TableMatrix while it's still locked");
            }
        }


        public bool DoExclusives
        {
            get
            {
                return doExclusives;
            }
            set
            {
                doExclusives = value;
            }
        }

        /// <summary>
        /// Forgetting the cached top dates makes updateHeader rebuild every TIME header, even when
        /// the top row's day has not changed.
        /// </summary>
        public void ClearFormatCache ()
        {// Clears cached text in the header.
            for (int i = 0; i < columns.Length; i++)
                columns [ i ].hasLastTopTime = false;

            UpdateAbsoluteTimeHeaders();
        }

        /// <summary>
        /// Turns table change events into matrix events. It is registered wrapped in a
        /// MainThreadListener, and it updates prefixes and headers before it reports the changed
        /// cells.
        /// </summary>
        private class Subscriber : ValueSubscriber, GaltaVan.Util.IEventListener
        {


            private TableMatrix owner;

            internal Subscriber(TableMatrix owner)
            {
                this.owner = owner;
            }

            public void initialValue(Value value)
            {
                // no need to do anything (this is done in UpdateListeners)
            }

            public void valueChangedWriteLocked(Value value,
                                                ValueChange change, AbsTime time)
            {
            }

            /// <summary>
            /// Handles one table change under a read lock: finds which of the matrix tables sent
            /// it, skips it while that table is in edit mode because the row map is then
            /// authoritative, refreshes prefix statistics, and reports the affected cells.
            /// </summary>
            public void valueChanged(Value value,
                                                                    ValueChange change, AbsTime time)
            {
                if (!(value is TableValue))
                    return;

                AcquiredLock l = value.Lock(LockType.READ);
                try
                {
                    TableValue table = (TableValue)value;

                    int tableIndex = 0;
                    // Tables are matched by reference, as everywhere else in the matrix.
                    while (tableIndex < owner.tables.Length &&
                        table != owner.tables [ tableIndex ].table)
                        tableIndex++;
                    if (tableIndex >= owner.tables.Length)
                        return; // updates only from our tables

                    if (owner.tables [ tableIndex ].isExclusivelyEditing)
                        return; // we are editing this table -- don't update

                    TableValue.TableValueChange tvc = (TableValue.TableValueChange)change;
                    TableValue.TableElementChange tec = null;
                    // tec is only set for single-element changes; later code uses it to restrict
                    // work to the one modified column.
                    if (tvc.getModificationType() == TableValue.MODIFICATION_ELEMENTCHANGE)
                        tec = (TableValue.TableElementChange)tvc;

                    // something has changed, size has changed at least for some columns 
                    int oldHeight = table.getHeight();

                    bool updateAll = false;

                    // Appends, removals and other structural changes can alter the row count, so
                    // the grid is told to re-measure; a single element change cannot.
                    if (tvc.getModificationType() != TableValue.MODIFICATION_ELEMENTCHANGE)
                    {
                        updateAll = true;
                        if (updateAll)
                            owner.dataMulticaster.sizeChanged();
                    }

                    // For an append, only the new rows are added to the running sums of DOUBLE
                    // columns of this table that choose their prefix automatically, so the cost
                    // grows with the number of added rows.
                    if (tvc.getModificationType() == TableValue.MODIFICATION_APPEND)
                    {
                        int addIndex = tvc.getIndexFirstChangedValue();

                        for (int i = 0; i < owner.columns.Length; i++)
                        {
                            Column col = owner.columns [ i ];
                            if (col.tableIndex != tableIndex ||
                                col.type != CellType.DOUBLE ||
                                !col.calculatePrefix)
                                continue;

                            try
                            {
                                IDoubleVector data = table.getDoubleColumn(col.name);

                                // Example: 3 values appended at index 10 add rows 10, 11 and 12 to
                                // valueSum, valueMax and nValueData.
                                for (int j = addIndex; j < data.Count; j++)
                                {
                                    double cellValue = data [ j ];

                                    // Infinite, NaN and zero values are not counted, as in
                                    // calculatePrefix.
                                    if (double.IsInfinity(cellValue) ||
                                        double.IsNaN(cellValue) ||
                                        cellValue == 0.0)
                                        continue;

                                    cellValue = Math.Abs(cellValue);

                                    col.valueSum += cellValue;
                                    col.valueMax = Math.Max(col.valueMax, cellValue);
                                    col.nValueData++;
                                }

                                // Only a changed prefix needs a new header and a reformat of the
                                // whole column.
                                if (owner.updatePrefix(col))
                                {
                                    owner.updateHeader(col);
                                    owner.dataMulticaster.columnHeaderChanged(i, 1);
                                    owner.formatMulticaster.dataChanged(-1, i, -1, 1);
                                }
                            }
                            catch (DataSetException e)
                            {
                                Unexpected.exception(e);
                            }
                        }


                    }
                    else
                    {
                        // Other changes rescan the DOUBLE columns in full; for an element change
                        // only the column it names is rescanned.
                        for (int i = 0; i < owner.columns.Length; i++)
                        {
                            Column col = owner.columns [ i ];
                            if (col.tableIndex != tableIndex ||
                                col.type != CellType.DOUBLE)
                                continue;

                            if (tec != null &&
                                !tec.getNameOfModifiedColumn().Equals(col.name))
                                continue;

                            if (owner.calculatePrefix(col))
                            {
                                owner.updateHeader(col);
                                owner.dataMulticaster.columnHeaderChanged(i, 1);
                                owner.formatMulticaster.dataChanged(-1, i, -1, 1);
                            }
                        }
                    }

                    // Cells are reported after the headers, so listeners already see the final
                    // prefix.
                    if (tvc.getModificationType() == TableValue.MODIFICATION_APPEND)
                    {
                        int addIndex = tvc.getIndexFirstChangedValue();

                        for (int i = 0; i < owner.columns.Length; i++)
                        {
                            if (owner.columns [ i ].tableIndex != tableIndex)
                                continue;

                            // oldHeight was read while handling the event, so it is the current
                            // height. Example: 3 rows appended at index 10 with height 13 report
                            // rows 10 to 12 of every column of this table.
                            owner.dataMulticaster.dataChanged(addIndex, i,
                                                              oldHeight - addIndex, 1);
                        }
                    }
                    else if (tvc.getModificationType() == TableValue.MODIFICATION_ELEMENTCHANGE)
                    {
                        for (int i = 0; i < owner.columns.Length; i++)
                        {
                            Column col = owner.columns [ i ];
                            if (col.tableIndex != tableIndex ||
                                !col.name.Equals(tec.getNameOfModifiedColumn()))
                                continue;

                            // An element change reports just the one modified cell in each
                            // matching column.
                            owner.dataMulticaster.dataChanged(tec.getIndexModifiedElement(), i, 1, 1);
                        }
                    }
                    else
                    {
                        // rows have been removed
                        int changeRow = 0;
                        // Every other change type reports all rows from 0 up to the current
                        // height, because any shown row may have shifted.
                        int changeRows = oldHeight - changeRow;

                        for (int i = 0; i < owner.columns.Length; i++)
                        {
                            if (owner.columns [ i ].tableIndex != tableIndex)
                                continue;

                            owner.dataMulticaster.dataChanged(changeRow, i, changeRows, 1);
                        }
                    }
                }
                finally
                {
                    // The read lock is released even when a handler throws.
                    if (l != null)
                        l.Dispose();
                }
            }
        }

        // <summary> Convert a table column type (TableValue.TYPE_DOUBLE, TableValue.TYPE_STRING, TableValue.TYPE_BOOLEAN or TableValue.TYPE_TIME) to a 
        // cell type (CellType.DOUBLE, CellType.STRING, CellType.BOOLEAN or CellType.TIME).
        // </summary>
        private static CellType dsTypeToCellType(int dsType)
        {
            switch (dsType)
            {
                case TableValue.TYPE_BOOLEAN:
                    return CellType.BOOLEAN;
                case TableValue.TYPE_DOUBLE:
                    return CellType.DOUBLE;
                case TableValue.TYPE_STRING:
                    return CellType.STRING;
                case TableValue.TYPE_TIME:
                    return CellType.TIME;
                default:
                    // Unknown type ids map to -1, the same marker addColumn leaves for unsupported
                    // column types.
                    return (CellType) ( - 1);
            }
        }

        /// <summary>
        /// Only a GridControl raises TopLeftChanged; removing a new delegate works because
        /// delegates to the same method and target compare equal.
        /// </summary>
        private void Unsubscribe()
        {
            if (propertiesProvider is GridControl)
            {
                GridControl grid = (GridControl)propertiesProvider;

                grid.TopLeftChanged -= new System.EventHandler(grid_topLeftChanged);
            }
        }

        private void Subscribe()
        {
            if (propertiesProvider is GridControl)
            {
                GridControl grid = (GridControl)propertiesProvider;
                // Scrolling then refreshes the TIME headers, which show the date of the top
                // visible row.
                grid.TopLeftChanged += new System.EventHandler(grid_topLeftChanged);
            }
        }

        /// <summary> Sets the provider for a bunch of format properties.
        /// </summary>
        public void setDefaultFormatProvider(IDefaultGridPropertiesProvider provider)
        {
            // Detaches from the old grid first, so it stops driving this matrix's headers.
            Unsubscribe();

            this.propertiesProvider = provider;

            Subscribe();
        }

        protected IDefaultGridPropertiesProvider getPropertiesProvider()
        {
            return propertiesProvider;
        }

        private GridControl getGridControl()
        {
            // Returns null when the provider is not a grid; header and format code then treat the
            // top row as row 0.
            if (propertiesProvider is GridControl)
            {
                return (GridControl)propertiesProvider;
            }
            else
                return null;
        }

        /// <summary>
        /// Linear search by reference; returns -1 when the table has not been added.
        /// </summary>
        private int findTable(TableValue table)
        {
            for (int i = 0; i < tables.Length; i++)
            {
                if (tables [ i ].table == table)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Picks the display prefix from the column statistics. With no counted values, the current
        /// prefix stays. Otherwise it compares a prefix from the maximum (its magnitude minus 2)
        /// with a prefix from the average, and the maximum-based one wins if it compares greater or
        /// if either lookup returns ERROR. Returns true only when the prefix changed.
        /// </summary>
        private bool updatePrefix(Column col)
        {
            Prefix prefix;
            // valueSum is zero only when no finite nonzero value was counted, so the division
            // below has a positive nValueData.
            if (col.valueSum == 0)
                prefix = col.prefix;
            else
            {
                double avg = col.valueSum / col.nValueData;
                double logTen = Math.Log(10);

                // Example: valueMax 12345 has log10 of about 4.09, so magnitude is 4 and maxPrefix
                // is Prefix.FromExponent(2); valueMax 0.05 gives floor(-1.3) = -2 and
                // Prefix.FromExponent(-4).
                int magnitude = (int)Math.Floor(Math.Log(col.valueMax) / logTen);

                Prefix maxPrefix = Prefix.FromExponent(magnitude - 2);

                Prefix avgPrefix = Prefix.FromValue(avg);

                // When maxPrefix is ERROR it is still taken, and updateHeader then switches the
                // column to exponent format.
                if (avgPrefix == Prefix.ERROR ||
                    maxPrefix == Prefix.ERROR ||
                    maxPrefix > avgPrefix)
                {
                    prefix = maxPrefix;
                }
                else
                    prefix = avgPrefix;
            }

            bool update = false;

            if (prefix != col.prefix)
            {
                col.prefix = prefix;
                update = true;
            }

            return update;
        }

        /// <summary>
        /// Outside edit mode this is the table's own height; in edit mode it is the row map's
        /// length, which includes intermediate rows not yet in the table.
        /// </summary>
        private int GetColumnHeight(Column col)
        {
            TableInfo info = tables [ col.tableIndex ];

            if (!info.isExclusivelyEditing)
                return info.table.getHeight();
            else
                return col.dataIndices.Count;
        }

        /// <summary>
        /// Outside edit mode the mapping is the identity; in edit mode it yields a table row or a
        /// negative extra-cell code.
        /// </summary>
        private int GetColumnRowIndex(Column col, int rowIndex)
        {
            TableInfo info = tables [ col.tableIndex ];

            if (!info.isExclusivelyEditing)
                return rowIndex;
            else
                return col.dataIndices [ rowIndex ];
        }

        /// <summary>
        /// Rebuilds valueSum, valueMax and nValueData from every row the grid shows, including
        /// intermediate cells, then lets updatePrefix decide; returns whether the prefix changed. A
        /// data set error is logged and treated as no change.
        /// </summary>
        private bool calculatePrefix(Column col)
        {
            if (col.type != CellType.DOUBLE || !col.calculatePrefix)
                return false;

            try
            {
                IDoubleVector data = tables [ col.tableIndex ].table.getDoubleColumn(col.name);

                int height = GetColumnHeight(col);

                // An empty column clears the sums and keeps its current prefix without calling
                // updatePrefix.
                if (height == 0)
                {
                    col.valueSum = 0;
                    col.valueMax = 0.0;
                    return false;
                }

                double sum = 0;
                double max = 0;

                int count = 0;

                for (int i = 0; i < height; i++)
                {
                    double value;

                    int modelIndex = GetColumnRowIndex(col, i);

                    if (modelIndex < 0)
                    {
                        // A negative code selects an extra cell, so -modelIndex - 1 turns -1 into
                        // slot 0; intermediate cells without a value are skipped.
                        CDouble cDouble = (CDouble)((IGridCell)col.extraCells [ - modelIndex - 1 ]).getData();

                        if (cDouble == null)
                            continue;

                        value = cDouble.doubleValue();
                    }
                    else
                        value = data [ modelIndex ];

                    if (double.IsInfinity(value) || double.IsNaN(value) || value == 0)
                        continue;

                    value = Math.Abs(value);

                    sum += value;
                    max = Math.Max(value, max);
                    count++;
                }

                col.valueSum = sum;
                col.valueMax = max;
                col.nValueData = count;

                return updatePrefix(col);
            }
            catch (DataSetException de)
            {
                GaltaVan.Util.Unexpected.exception(de);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds col.header as centred RTF: the caption, a line break, then a time reference for
        /// TIME columns or the prefix and unit for DOUBLE columns. DOUBLE columns also get their
        /// cell format string here. Returns true when a header was built; other column types are
        /// not touched.
        /// </summary>
        private bool updateHeader(Column col)
        {
            bool columnChanged = false;

            switch (col.type)
            {
                case CellType.TIME:
                    {
                        // Reading col.dData needs the matrix lock; the lock is taken and released
                        // here only if the caller does not already hold one.
                        bool ownLock = false;
                        if (!hasLock())
                        {
                            Lock();
                            ownLock = true;
                        }
                        try
                        {
                            GridControl grid = getGridControl();
                            // With relative time on, the header shows the absolute time origin
                            // followed by '+', and the cells read as offsets from it.
                            if (grid != null && grid.UsingRelativeTime)
                            {
                                StringBuilder h = new StringBuilder();
                                h.Append("\\qc ");
                                h.Append(RichTextString.FromRichString(col.text).Rtf);

                                h.Append("\\line ");

                                TimeFormat tf = new TimeFormat(timeFormat, TimeBase.YEAR, TimeBase.SECOND);
                                string tOStr = TimeConvert.DoubleAbsTimeToString(grid.RelativeTimeOrigin.Value, tf);

                                h.Append(RichTextString.FromPlainText(tOStr + " +").Rtf);

                                col.header = RichString.FromRtf(h.ToString());
                                columnChanged = true;
                                col.hasLastTopTime = false;
                            }
                            else
                            {
                                // Without a grid the first row is used; the index is clamped to
                                // the last cached value, and a column with no data gets -1.
                                int topIndex = grid == null ? 0 : grid.TopRow;

                                topIndex = Math.Min(topIndex, col.dData.Count - 1);

                                if (topIndex >= 0)
                                {
                                    double time = col.dData [ topIndex ];

                                    DateTime dt = TimeConvert.DoubleToLocalDateTime(time);
                                    DateTime lastTopTime = col.lastTopTime;

                                    System.Globalization.Calendar cal = System.Globalization.CultureInfo.CurrentUICulture.Calendar;
                                    // Rebuilt only when there is no cached date or the era, year,
                                    // month or day differs from it, so scrolling within one day
                                    // leaves the header text unchanged.
                                    if (!col.hasLastTopTime ||
                                        cal.GetEra(dt) != cal.GetEra(lastTopTime) ||
                                        cal.GetYear(dt) != cal.GetYear(lastTopTime) ||
                                        cal.GetMonth(dt) != cal.GetMonth(lastTopTime) ||
                                        cal.GetDayOfMonth(dt) != cal.GetDayOfMonth(lastTopTime))
                                    {
                                        {
                                            StringBuilder h = new StringBuilder();
                                            DateTime now = DateTime.Now;


                                            h.Append("\\qc ");
                                            h.Append(RichTextString.FromRichString(col.text).Rtf);

                                            h.Append("\\line ");

                                            string diff = null;
                                            // The second header line is the text
                                            // GenerateDateDiffStr builds from the current time and
                                            // the top row's date, with TimeBase.DAY as its finest
                                            // unit.
                                            TimeConvert.GenerateDateDiffStr(now, dt, timeFormat, TimeBase.DAY, ref diff);

                                            h.Append(RichTextString.FromPlainText(diff).Rtf);

                                            col.header = RichString.FromRtf(h.ToString());
                                            columnChanged = true;
                                        }
                                    }

                                    col.lastTopTime = dt;
                                    col.hasLastTopTime = true;
                                }
                                else
                                {
                                    // A column without data shows just its caption and forgets the
                                    // cached date.
                                    col.header = col.text;
                                    col.hasLastTopTime = false;
                                }
                            }
                        }
                        finally
                        {
                            if (ownLock)
                                Unlock();
                        }
                    }
                    break;
                case CellType.DOUBLE:
                    {
                        TableValue table = tables [ col.tableIndex ].table;

                        try
                        {
                            // The unit comes from the table's column metadata; when Unit.Create
                            // gives null, only the prefix appears on the second line.
                            string unitStr = table.getColumnUnit(col.name);
                            Unit unit = Unit.Create(unitStr);

                            StringBuilder hStr = new StringBuilder();
                            hStr.Append("\\qc ");
                            hStr.Append(RichTextString.FromRichString(col.text).Rtf);
                            hStr.Append("\\line ");

                            // replacements are performed on these strings
                            if (col.prefix != Prefix.ERROR)
                            {
                                hStr.Append(Prefix.GetStr(col.prefix));
                            }

                            if (unit != null)
                            {
                                hStr.Append(unit.GetRtfSymbolString(false));
                            }

                            col.header = RichString.FromRtf(hStr.ToString());

                            // Example: base '0.000' and a prefix whose character is c give
                            // '0.000pc_', while an ERROR prefix gives '0.000e'.
                            if (col.prefix != Prefix.ERROR)
                            {
                                col.cellFormat.formatStr = col.baseFormatStr + "p" + Prefix.GetChar(col.prefix) + "_";
                            }
                            else
                            {
                                col.cellFormat.formatStr = col.baseFormatStr + "e";
                            }

                            columnChanged = true;
                        }
                        catch (Exception e)
                        {
                            // Any exception from the unit, prefix or RTF steps is passed to
                            // Unexpected.exception, and the method then returns false, because
                            // columnChanged is only set as the last step.
                            Unexpected.exception(e);
                        }
                    }
                    break;
            }

            return columnChanged;
        }

        /// <summary>
        /// The column must be part of the matrix, since getColumn returns null otherwise.
        /// </summary>
        public void HackUpdateHeader(TableValue table, string columnName)
        {
            updateHeader(getColumn(table, columnName));
        }

        /// <summary>
        /// Refreshes every TIME header under one matrix lock and notifies header and format
        /// listeners only for the columns whose header was rebuilt.
        /// </summary>
        private void UpdateAbsoluteTimeHeaders()
        {
            Lock();
            try
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    Column col = columns [ i ];
                    if (col.type == CellType.TIME)
                    {
                        if (updateHeader(col))
                        {
                            dataMulticaster.columnHeaderChanged(i, 1);
                            // Format listeners are told about the first row of the column.
                            formatMulticaster.dataChanged(0, i, 1, 1);
                        }
                    }
                }
            }
            finally
            {
                Unlock();
            }
        }

        private void grid_topLeftChanged(object source, EventArgs e)
        {
            UpdateAbsoluteTimeHeaders();
        }

        /// <summary>
        /// A table is writable through the matrix only if none of its matrix columns is read-only
        /// and every table column is either shown or has a default value, because insertData needs
        /// a value for every table column to add a row. Also restores a stored edit state when the
        /// table becomes writable, and recomputes matrixReadOnly.
        /// </summary>
        private void updateTableReadOnly(int tableIndex)
        {
            TableValue table = tables [ tableIndex ].table;

            LabAssistant.DataSets.TableInfoDistiller.ColumnInfo[] cols =
                LabAssistant.DataSets.TableInfoDistiller.getColumnInfos(table);

            bool currentReadOnly = tables [ tableIndex ].readOnly;

            // Assume writable, then look for a reason to make the table read-only.
            tables [ tableIndex ].readOnly = false;

            // all named columns must be null
            for (int i = 0; i < columns.Length; i++)
            {
                Column col = columns [ i ];
                if (col.tableIndex != tableIndex)
                    continue;

                if (col.readOnly)
                {
                    tables [ tableIndex ].readOnly = true;
                    break;
                }

                // Cross off each table column that a matrix column shows; entries still non-null
                // afterwards have no source of values yet.
                for (int j = 0; j < cols.Length; j++)
                {
                    if (cols [ j ] != null && cols [ j ].name.Equals(col.name))
                        cols [ j ] = null;
                }
            }


            if (!tables [ tableIndex ].readOnly)
            {
                for (int i = 0; i < defValColumns.Length; i++)
                {
                    if (defValColumns [ i ].tableIndex != tableIndex)
                        continue;

                    for (int j = 0; j < cols.Length; j++)
                    {
                        // Default values cross off further table columns.
                        if (cols [ j ] != null && cols [ j ].name.Equals(defValColumns [ i ].name))
                        {
                            cols [ j ] = null;
                            break;
                        }
                    }
                }

                // Any table column still left over makes the table read-only.
                for (int i = 0; i < cols.Length; i++)
                {
                    if (cols [ i ] != null)
                    {
                        tables [ tableIndex ].readOnly = true;
                        break;
                    }
                }
            }

            if (!tables [ tableIndex ].readOnly)
            {
                // Restores only on the change from read-only to writable and only after
                // setExtractEditState(true). A new TableInfo starts read-only, so the first check
                // of a writable table counts as such a change.
                if (currentReadOnly && extractEditState)
                {
                    if (table.getInfo().exists("editState"))
                    {
                        // extract stored edit data from table info:

                        try
                        {
                            EditState editState =
                                new EditState(table.getInfo().getDataSet("editState"));

                            setEditState(editState, table);
                        }
                        catch (DataSetException e)
                        {
                            Unexpected.exception(e);
                        }
                    }
                }
            }

            // With no tables at all, the matrix counts as read-only.
            matrixReadOnly = true;

            for (int i = 0; i < tables.Length; i++)
            {
                if (!tables [ i ].readOnly)
                {
                    matrixReadOnly = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Splits a format at its last 'p'. The part before it becomes baseFormatStr, and a valid
        /// prefix character right after it fixes the prefix. A bare trailing 'p' or an unknown
        /// character turns on automatic prefixes, and no 'p' at all means no prefix. Example:
        /// '0.00p' gives base '0.00' with an automatic prefix, while '0.0' gives base '0.0' with
        /// Prefix.NONE.
        /// </summary>
        public void setColumnBaseFormat(int column, string baseFormat)
        {
            Column col = columns [ column ];
            int pPos = baseFormat.LastIndexOf('p');
            if (pPos >= 0)
            {
                col.calculatePrefix = true;

                if (pPos + 1 < baseFormat.Length)
                {
                    Prefix prefix = Prefix.FromChar(baseFormat [ pPos + 1 ]);
                    if (prefix != Prefix.ERROR)
                    {
                        col.prefix = prefix;
                        col.calculatePrefix = false;
                    }
                }

                col.baseFormatStr = baseFormat.Substring(0, pPos);

            }
            else
            {
                col.prefix = Prefix.NONE;
                col.calculatePrefix = false;

                col.baseFormatStr = baseFormat;
            }
        }

        /// <summary>
        /// Brings one column in line with its table. TIME columns get a fresh header. DOUBLE
        /// columns re-read the 'format' entry of the column info, recompute the prefix and rebuild
        /// the header. Then the table's read-only state is checked again, since the set of shown
        /// columns may have changed.
        /// </summary>
        private void UpdateColumn(int columnIndex)
        {
            Column col = columns [ columnIndex ];

            TableValue table = tables [ col.tableIndex ].table;

            if (col.type == CellType.TIME)
            {
                updateHeader(col);
            }
            else if (col.type == CellType.DOUBLE)
            {
                DataSet colInfo = table.getColumnInfo(col.name);
                if (colInfo != null && colInfo.exists("format"))
                {
                    setColumnBaseFormat(columnIndex, colInfo.getString("format"));
                }

                calculatePrefix(col);

                updateHeader(col);
            }

            updateTableReadOnly(col.tableIndex);
        }

        /// <summary>
        /// Appends without notifying anyone; callers send the events themselves.
        /// </summary>
        private void addColumn(Column col)
        {
            columns =   MemUtilities.realloc(columns, columns.Length + 1);
            columns [ columns.Length - 1 ] = col;
        }

        /// <summary>
        /// Adds a view of one table column, registering the table on first use (and subscribing to
        /// it when active). Runs under the matrix monitor and a table read lock; listeners are
        /// notified only after the table lock is released.
        /// </summary>
        public void addColumn(TableValue table, string columnName, RichString text,
                              bool readOnly, Prefix defaultPrefix)
        {
            lock (this)
            {
                AcquiredLock l = table.Lock(LockType.READ);
                try
                {
                    // columnIndex receives the table's type id for the column; ids outside the
                    // four cases leave type at -1.
                    int columnIndex = table.getColumnTypeId(columnName);

                    CellType type = (CellType) ( - 1);

                    switch (columnIndex)
                    {
                        case TableValue.TYPE_DOUBLE:
                            type = CellType.DOUBLE;
                            break;
                        case TableValue.TYPE_TIME:
                            type = CellType.TIME;
                            break;
                        case TableValue.TYPE_BOOLEAN:
                            type = CellType.BOOLEAN;
                            break;
                        case TableValue.TYPE_STRING:
                            type = CellType.STRING;
                            break;
                    }

                    int tableIndex = 0;
                    while (tableIndex < tables.Length && tables [ tableIndex ].table != table)
                        tableIndex++;
                    if (tableIndex >= tables.Length)
                    {
                        tables =   MemUtilities.realloc(tables, tables.Length + 1);
                        tableIndex = tables.Length - 1;
                        tables [ tableIndex ] = new TableInfo(table);

                        // Subscription follows the active flag; otherwise UpdateListeners
                        // subscribes every table once a data listener arrives.
                        if (active)
                            table.subscribe(new GaltaVan.Util.Event.MainThreadListener(subscriber));
                    }

                    // Caption fallback: the given text, else the table's localized name, else the
                    // raw column name.
                    if (text.IsEmpty)
                        text = RichString.FromPlainText(table.getLocalizedName(columnName));

                    Column col = new Column(tableIndex, columnName,
                                            text.IsEmpty ? RichString.FromPlainText(columnName) : text,
                                            type, readOnly);
                    // The given prefix stays until calculatePrefix finds values, or until
                    // setColumnBaseFormat fixes a different one.
                    col.prefix = defaultPrefix;

                    int cIndex = columns.Length;
                    columns =   MemUtilities.realloc(columns, columns.Length + 1);
                    columns [ cIndex ] = col;

                    // When inactive, the column is refreshed later by Lock or by UpdateListeners.
                    if (active)
                    {
                        UpdateColumn(cIndex);
                    }
                }
                finally
                {
                    l.Unlock();
                }

                // The new column is the last one, so every notification names index columns.Length
                // - 1.
                dataMulticaster.sizeChanged();
                dataMulticaster.columnHeaderChanged(columns.Length - 1, 1);
                dataMulticaster.dataChanged(-1, columns.Length - 1, -1, 1);
                formatMulticaster.dataChanged(-1, columns.Length - 1, -1, 1);
            }
        }

        /// <summary>
        /// Plain-text caption overload; the shorter overloads below default to Prefix.NONE, then to
        /// read-only, then to no caption.
        /// </summary>
        public void addColumn(TableValue table, string columnName, string text,
                              bool readOnly, Prefix defaultPrefix)
        {
            addColumn(table, columnName, RichString.FromPlainText(text),
                      readOnly, defaultPrefix);
        }

        /// <summary>
        /// Applies to both multicasters, so data and format events are delivered the same way.
        /// </summary>
        public void setUseSynchronousEvents(bool useSynchron)
        {
            this.dataMulticaster.setUseSynchronEvents(useSynchron);
            this.formatMulticaster.setUseSynchronEvents(useSynchron);
        }

        public void addColumn(TableValue table, string columnName, string text,
                              bool readOnly)
        {
            addColumn(table, columnName, text, readOnly, Prefix.NONE);
        }

        public void addColumn(TableValue table, string columnName, string text)
        {
            addColumn(table, columnName, text, true);
        }

        public void addColumn(TableValue table, string columnName, bool readOnly)
        {
            addColumn(table, columnName, null, readOnly);
        }

        public void addColumn(TableValue table, string columnName)
        {
            addColumn(table, columnName, null, true);
        }

        /// <summary>
        /// Replaces the caption and reports the header change; col.header is rebuilt from the new
        /// text only when updateHeader next runs for a TIME or DOUBLE column.
        /// </summary>
        public void SetColumnText(TableValue table, string columnName, RichString text)
        {
            int index = getColumnIndex(table, columnName);
            if (index < 0)
            {
                throw new System.ArgumentException("The specified column is not part of the matrix.");
            }
            Column col = columns [ index ];

            col.text = text;

            dataMulticaster.columnHeaderChanged(index, 1);
        }

        /// <summary>
        /// Copies every table-backed row of the column into new extra cells, points the row map at
        /// them, then empties the table vector for that column; returns the row map length.
        /// extraCells must already exist, because locateEmptyCell fills it.
        /// </summary>
        private int makeCellsIntermediate(Column col)
        {
            int tableIndex = col.tableIndex;
            TableValue table = tables [ tableIndex ].table;

            IDoubleVector doubleData = null;
            StringVector stringData = null;
            IBoolVector boolData = null;

            switch (col.type)
            {
                case CellType.DOUBLE:
                case CellType.TIME:
                    doubleData = table.getDoubleColumn(col.name);
                    break;
                case CellType.STRING:
                    stringData = table.getStringColumn(col.name);
                    break;
                case CellType.BOOLEAN:
                    boolData = table.getBooleanColumn(col.name);
                    break;
            }

            for (int i = 0; i < col.dataIndices.Count; i++)
            {
                int index = col.dataIndices [ i ];
                if (index >= 0)
                {
                    int cellIndex = locateEmptyCell(col);

                    switch (col.type)
                    {
                        case CellType.DOUBLE:
                        case CellType.TIME:
                            col.extraCells [ cellIndex ] = new SimpleGridCell(col.type,
                                                                                new CDouble(doubleData [ index ]));
                            break;
                        case CellType.STRING:
                            col.extraCells [ cellIndex ] = new SimpleGridCell(col.type, stringData [ index ]);
                            break;
                        case CellType.BOOLEAN:
                            col.extraCells [ cellIndex ] = new SimpleGridCell(col.type,
                                                                                (boolData [ index ] ? CBoolean.TRUE : CBoolean.FALSE));
                            break;
                    }

                    // Example: a value stored in slot 4 is recorded as -5.
                    col.dataIndices [ i ] = - cellIndex - 1;
                }
            }

            // free memory in dData and bData and sData
            switch (col.type)
            {
                case CellType.DOUBLE:
                case CellType.TIME:
                    // The values now live only in the extra cells; insertData writes a row back
                    // once every table column has a value for it.
                    doubleData.Clear();
                    break;
                case CellType.STRING:
                    stringData.Clear();
                    break;
                case CellType.BOOLEAN:
                    boolData.Clear();
                    break;
            }

            return col.dataIndices.Count;
        }

        /// <summary>
        /// True for rows held in extra cells, and also for any position outside the matrix.
        /// </summary>
        public bool isIntermediate(int col, int row)
        {
            if (col >= 0 && col < columns.Length)
            {
                Column thisColumn = columns [ col ];

                if (row >= 0 && row < GetColumnHeight(thisColumn))
                    return GetColumnRowIndex(thisColumn, row) < 0;
            }

            return true; // return true if info is not available
        }

        /// <summary>
        /// Enters edit mode for a table. With DoExclusives on, it first takes the table's exclusive
        /// write right and turns a denial into TableMatrixException, which leaves the table out of
        /// edit mode. The flag is set whether or not a right was requested.
        /// </summary>
        private void AcquireExclusive(TableInfo info)
        {
            // An existing right is reused, so calling this again while editing does not ask the
            // table a second time.
            if (doExclusives && info.exclusiveWriteRight == null)
            {
                try
                {
                    info.exclusiveWriteRight = info.table.lockExclusiveWrite();
                }
                catch (ExclusivityDeniedException)
                {// We cannot acquire the exclusive rights
                    throw new TableMatrixException("Table is already being edited somewhere else");
                }
            }

            info.isExclusivelyEditing = true;
        }

        /// <summary>
        /// Works whether or not a right is held, and always leaves edit mode.
        /// </summary>
        private void ReleaseExclusive(TableInfo info)
        {
            if (info.exclusiveWriteRight != null)
            {
                info.exclusiveWriteRight.Dispose();
                info.exclusiveWriteRight = null;
            }

            info.isExclusivelyEditing = false;
        }

        /// <summary>
        /// Adds a new DOUBLE column to a writable table and to the matrix. All existing rows of
        /// that table are first moved into extra cells and the table's vectors are emptied. The new
        /// column then gets the same number of empty cells, so each row stays intermediate until
        /// the new column has a value and insertData can write it back.
        /// </summary>
        public void createFloatColumn(TableValue table, string columnName,
                                      string localizedName, string text, Prefix defaultPrefix)
        {
            lock (this)
            {
                int tableIndex = findTable(table);
                if (tableIndex < 0)
                    throw new TableMatrixException("Table doesn't exist in matrix");

                TableInfo info = tables [ tableIndex ];

                if (info.readOnly) // may have changed since last startEdit
                    throw new TableMatrixException("Cannot add a column to a readonly table");

                // Edit mode is entered before the table is changed, so the subscriber ignores the
                // events these changes cause.
                AcquireExclusive(info);

                int nIntermediates = 0;

                AcquiredLock l = table.Lock(LockType.WRITE);
                try
                {
                    if (table.hasColumn(columnName))
                        throw new TableMatrixException("A column with the specified name already exists");

                    for (int i = 0; i < columns.Length; i++)
                    {
                        Column col = columns [ i ];
                        // nIntermediates ends up as the row map length of the last column of this
                        // table.
                        if (col.tableIndex == tableIndex)
                            nIntermediates = makeCellsIntermediate(col);
                    }

                    table.addDoubleColumn(columnName, localizedName);

                    // Caption fallback: text, then localizedName, then columnName.
                    if (text == null)
                        text = localizedName;
                    if (text == null)
                        text = columnName;

                    Column newCol = new Column(tableIndex, columnName,
                                               RichString.FromPlainText(text), CellType.DOUBLE, false);
                    newCol.prefix = defaultPrefix;

                    addColumn(newCol);

                    for (int i = 0; i < nIntermediates; i++)
                    {
                        int cellIndex = locateEmptyCell(newCol);
                        newCol.dataIndices.Add(cellIndex);
                        newCol.extraCells [ cellIndex ] = new SimpleGridCell(CellType.DOUBLE);
                    }
                }
                finally
                {
                    l.Unlock();

                    // Sent from the finally block, so listeners also hear about the matrix when
                    // adding the column fails.
                    dataMulticaster.sizeChanged();
                    dataMulticaster.dataChanged(-1, -1, -1, -1);
                    formatMulticaster.dataChanged(-1, -1, -1, -1);
                }
            }
        }

        /// <summary>
        /// Returns the first column matching both the table reference and the name, or null.
        /// </summary>
        private Column getColumn(TableValue table, string columnName)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                Column col = columns [ i ];
                if (tables [ col.tableIndex ].table == table &&
                    col.name.Equals(columnName))
                {
                    return col;
                }
            }

            return null;
        }

        private int getColumnIndex(TableValue table, string columnName)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                Column col = columns [ i ];
                if (tables [ col.tableIndex ].table == table &&
                    col.name.Equals(columnName))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Detaches from every table: leaves edit mode, drops this matrix's read lock if one is
        /// held, unsubscribes, and deletes any stored edit state from the table info. Then it
        /// forgets all columns and tables. Default values survive unless removeDefaultValues is
        /// set.
        /// </summary>
        public void removeAllColumns(bool removeDefaultValues)
        {
            for (int i = 0; i < tables.Length; i++)
            {
                TableInfo tInfo = tables [ i ];

                ReleaseExclusive(tInfo);

                // Pops the read lock that Lock pushed for this table while the matrix is locked.
                if (lockCount > 0)
                    ((AcquiredLock)tInfo.lockStack.Pop()).Unlock();

                if (active)
                    tables [ i ].table.unSubscribe(subscriber);

                if (tables [ i ].table.Info != null)
                    tables [ i ].table.Info.removeValue("editState");
            }

            columns = new Column [ 0 ];
            tables = new TableInfo [ 0 ];

            if (removeDefaultValues)
                defValColumns = new DefaultValueColumn [ 0 ];

            dataMulticaster.sizeChanged();
            dataMulticaster.dataChanged(-1, -1, -1, -1);
        }

        /// <summary>
        /// Registers a value for a table column the matrix does not show, adding and subscribing
        /// the table if needed, and checks again whether the table can now be written.
        /// </summary>
        public void setColumnDefaultValue(TableValue table, string columnName,
                                          object defaultValue)
        {
            AcquiredLock l = table.Lock(LockType.READ);

            int columnIndex = table.getColumnTypeId(columnName);

            int tableIndex = 0;
            while (tableIndex < tables.Length && tables [ tableIndex ].table != table)
                tableIndex++;
            if (tableIndex >= tables.Length)
            {
                tables =   MemUtilities.realloc(tables, tables.Length + 1);
                tableIndex = tables.Length - 1;
                tables [ tableIndex ] = new TableInfo(table);

                if (active)
                    table.subscribe(new GaltaVan.Util.Event.MainThreadListener(subscriber));
            }

            DefaultValueColumn dvCol = new DefaultValueColumn(tableIndex, columnName,
                                                              defaultValue);

            defValColumns =   MemUtilities.realloc(defValColumns, defValColumns.Length + 1);
            defValColumns [ defValColumns.Length - 1 ] = dvCol;

            updateTableReadOnly(tableIndex);

            l.Unlock();
        }

        /// <summary>
        /// Reentrant read lock over all tables. The first call read-locks every table, caches each
        /// column's data vector and connection flags, and refreshes prefixes and headers if no
        /// change events keep them current; later calls only count. Each call needs a matching
        /// Unlock.
        /// </summary>
        public void Lock()
        {
            lock (this)
            {
                try
                {
                    // Only the outermost call does the locking and caching.
                    if (lockCount == 0)
                    {
                        for (int i = 0; i < tables.Length; i++)
                        {
                            TableInfo info = tables [ i ];
                            info.lockStack.Push(info.table.Lock(LockType.READ));
                        }

                        for (int i = 0; i < columns.Length; i++)
                        {
                            Column col = columns [ i ];
                            TableValue table = tables [ col.tableIndex ].table;

                            // The cache slot follows the table's type id; TIME columns use the
                            // time column but share dData with DOUBLE.
                            switch (table.getColumnTypeId(col.name))
                            {
                                case TableValue.TYPE_DOUBLE:
                                    col.dData = table.getDoubleColumn(col.name);
                                    break;
                                case TableValue.TYPE_BOOLEAN:
                                    col.bData = table.getBooleanColumn(col.name);
                                    break;
                                case TableValue.TYPE_STRING:
                                    col.sData = table.getStringColumn(col.name);
                                    break;
                                case TableValue.TYPE_TIME:
                                    col.dData = table.getTimeColumn(col.name);
                                    break;
                            }

                            // Fetched once per outer lock and cleared by Unlock.
                            if (col.connectionData == null)
                                col.connectionData = table.getConnectionColumn();
                        }

                        lockCount++;

                        // An inactive matrix gets no change events, so its columns are refreshed
                        // on every outermost lock.
                        if (!active)
                        {
                            for (int i = 0; i < columns.Length; i++)
                            {
                                UpdateColumn(i);
                            }
                        }

                    }
                    else
                    {
                        lockCount++;
                    }
                }
                catch (DataSetException e)
                {
                    // A data set error is logged; if it happens while caching, lockCount is not
                    // incremented.
                    GaltaVan.Util.Unexpected.exception(e);
                }
            }
        }

        /// <summary>
        /// Extra calls while unlocked are ignored. The last unlock drops the cached vectors and
        /// then releases each table's read lock.
        /// </summary>
        public void Unlock()
        {
            lock (this)
            {
                if (lockCount <= 0)
                    return;

                lockCount--;

                if (lockCount <= 0)
                {
                    for (int i = 0; i < columns.Length; i++)
                    {
                        Column col = columns [ i ];
                        col.dData = null;
                        col.bData = null;
                        col.sData = null;
                        col.connectionData = null;
                    }

                    for (int i = 0; i < tables.Length; i++)
                    {
                        ((AcquiredLock)tables [ i ].lockStack.Pop()).Unlock();
                    }
                }
            }
        }

        public bool hasLock()
        {
            return lockCount > 0;
        }

        public void setExtractEditState(bool extractEditState)
        {
            this.extractEditState = extractEditState;
        }

        public bool getExtractEditState()
        {
            return extractEditState;
        }

        /// <summary>
        /// Saves the current edit state of each table into its info under 'editState' while holding
        /// a write lock, so setEditState, or updateTableReadOnly with extraction on, can restore it
        /// later.
        /// </summary>
        public void updateTableEditState()
        {
            for (int i = 0; i < tables.Length; i++)
            {
                TableValue table = tables [ i ].table;

                AcquiredLock l = table.Lock(LockType.WRITE);
                try
                {
                    EditState editState = getEditState(table);

                    if (editState != null)
                    {
                        DataSet dataSet = editState.getDataSet();
                        table.createInfo().replaceValue(dataSet, "editState", null);
                    }
                    else
                    {
                        DataSet info = table.getInfo();
                        if (info != null && info.exists("editState"))
                        {
                            info.removeValue("editState");
                        }
                    }
                }
                finally
                {
                    l.Unlock();
                }
            }
        }

        /// <summary>
        /// Normalises a row map loaded by setEditState, then tries to commit it. Rows that hold an
        /// intermediate cell in any column become intermediate in every column of the table, and
        /// all columns are padded to one length. Each row is then offered to insertData, edit mode
        /// is left if nothing stays intermediate, and prefixes and headers are rebuilt.
        /// </summary>
        private void updateEditState(int tableIndex)
        {
            int length = 0;

            // make sure all columns of this table has extraCells and updates
            // the length.
            for (int i = 0; i < columns.Length; i++)
            {
                Column col = columns [ i ];
                if (col.tableIndex == tableIndex)
                {
                    length = Math.Max(col.dataIndices.Count, length);

                    if (col.extraCells == null)
                        col.extraCells = new ArrayList();
                }
            }

            // now find columns that contain nulls

            for (int i = 0; i < length; i++)
            {
                bool rowHasNull = false;
                for (int j = 0; j < columns.Length && !rowHasNull; j++)
                {
                    Column col = columns [ j ];
                    if (col.tableIndex != tableIndex)
                        continue;

                    // A row counts as intermediate if any column of the table has an extra cell
                    // there.
                    if (i < col.dataIndices.Count && col.dataIndices [ i ] < 0)
                        rowHasNull = true;
                }

                // it has - we must make the non-null columns have a new element
                if (rowHasNull)
                {
                    for (int j = 0; j < columns.Length; j++)
                    {
                        Column col = columns [ j ];
                        if (col.tableIndex != tableIndex)
                            continue;


                        // Columns with table data at this row, or too short to reach it, get an
                        // empty extra cell inserted in front of that entry, which pushes their
                        // table value down one row. Example: [0, 1] next to a column holding [0,
                        // -1] becomes [0, -1, 1].
                        if (i >= col.dataIndices.Count || col.dataIndices [ i ] >= 0)
                        {
                            int cellIndex = locateEmptyCell(col);
                            col.extraCells [ cellIndex ] = new SimpleGridCell(col.type);

                            col.dataIndices.Insert(i, - cellIndex - 1);

                            length = Math.Max(col.dataIndices.Count, length);
                        }
                    }
                }
            }

            // make all columns of table 'length' long
            expandTable(tableIndex, length);

            // Complete intermediate rows are written to the table; rows with an empty cell, or
            // with a table column that has neither a matrix column nor a default, stay
            // intermediate.
            for (int i = 0; i < length; i++)
            {
                insertData(tableIndex, i);
            }

            // This only leaves edit mode if no extra cell still holds anything.
            deactivateEdit(tableIndex);
            for (int i = 0; i < columns.Length; i++)
            {
                Column col = columns [ i ];
                if (col.tableIndex == tableIndex)
                {
                    calculatePrefix(col);
                    updateHeader(col);
                }
            }
        }

        public EditState getEditState(TableValue table)
        {
            return new EditState(table, this);
        }

        /// <summary>
        /// Applies a saved state to a writable table whose height equals the saved tableHeight. It
        /// enters edit mode, rebuilds the row map and extra cells of each matrix column named in
        /// the state, then lets updateEditState commit complete rows. Returns false if the table is
        /// unknown or read-only, the heights differ, or the exclusive right is denied.
        /// </summary>
        public bool setEditState(EditState editState, TableValue table)
        {
            int tableIndex = 0;
            for (; tableIndex < tables.Length; tableIndex++)
            {
                if (tables [ tableIndex ].table == table)
                    break;
            }
            if (tableIndex >= tables.Length)
                return false;
            TableInfo info = tables [ tableIndex ];

            if (info.readOnly)
                return false;

            AcquiredLock l = table.Lock(LockType.WRITE);
            try
            {
                // The saved codes refer to table rows, so they only fit a table of the same
                // height.
                if (table.getHeight() != editState.tableHeight)
                    return false;

                AcquireExclusive(info);

                for (int i = 0; i < editState.columnStates.Length; i++)
                {
                    ColumnState cs = editState.columnStates [ i ];

                    // does table have this column?
                    Column col = getColumn(table, cs.name);
                    if (col == null)
                        continue; // no, ignore column

                    // yes, clone data
                    if (col.extraCells == null)
                        col.extraCells = new ArrayList();
                    else
                        col.extraCells.Clear();

                    col.dataIndices.Clear();
                    for (int j = 0; j < cs.indices.Length; j++)
                    {
                        // Saved codes: k > 0 means table row k - 1, 0 an extra cell without data,
                        // and -k the k-th saved value. Each extra cell is appended, so
                        // -extraCells.Count points at the one just added. Example: codes [2, 0,
                        // -1] give the row map [1, -1, -2], with slot 0 empty and slot 1 holding
                        // data[0].
                        int index = cs.indices [ j ];
                        if (index > 0)
                        {
                            col.dataIndices.Add(index - 1);
                            continue;
                        }

                        if (index == 0)
                        {
                            col.extraCells.Add(new SimpleGridCell(col.type, null));
                        }
                        else
                        {
                            switch (col.type)
                            {
                                case CellType.DOUBLE:
                                case CellType.TIME:
                                    col.extraCells.Add(new SimpleGridCell(col.type, new CDouble(cs.dData [ - index - 1 ])));
                                    break;
                                case CellType.BOOLEAN:
                                    col.extraCells.Add(new SimpleGridCell(col.type, new CBoolean(cs.bData [ - index - 1 ])));
                                    break;
                                case CellType.STRING:
                                    col.extraCells.Add(new SimpleGridCell(col.type, cs.sData [ - index - 1 ]));
                                    break;
                            }
                        }

                        col.dataIndices.Add(-col.extraCells.Count);
                    }
                }

                updateEditState(tableIndex);
            }
            catch (TableMatrixException)
            {
                return false;
            }
            finally
            {
                l.Unlock();
            }

            // Listeners are told only after the lock is released, and only on success.
            dataMulticaster.sizeChanged();
            dataMulticaster.dataChanged(-1, -1, -1, -1);
            formatMulticaster.dataChanged(-1, -1, -1, -1);

            return true;
        }

        /// <summary>
        /// Returns the cell at column x, row y. Past the column's end it is the empty cell; for
        /// table rows it is a new cell built from the cached vectors; for intermediate rows it is
        /// the stored extra cell object itself. Table rows read dData, bData or sData, which exist
        /// only while the matrix is locked.
        /// </summary>
        public IGridCell elementAt(int x, int y)
        {
            if (x >= columns.Length)
                return null;

            Column col = columns [ x ];

            int height = GetColumnHeight(col);

            if (y >= height)
                return col.emptyCell;

            int index = GetColumnRowIndex(col, y);


            if (index >= 0)
            {
                switch (columns [ x ].type)
                {
                    case CellType.DOUBLE:
                    case CellType.TIME:
                        if (index < col.dData.Count)
                        {
                            double val = col.dData [ index ];
                            // NaN is shown as empty when hideNaN is set, and indexes beyond the
                            // cached vector are shown as empty too.
                            if (hideNaN && double.IsNaN(val))
                                return col.emptyCell;
                            else
                                return new SimpleGridCell(col.type, new CDouble(col.dData [ index ]));
                        }
                        else
                            return col.emptyCell;
                    case CellType.BOOLEAN:
                        if (index < col.bData.Count)
                            return new SimpleGridCell(col.type, new CBoolean(col.bData [ index ]));
                        else
                            return col.emptyCell;
                    case CellType.STRING:
                        if (index < col.sData.Count)
                            return new SimpleGridCell(col.type, col.sData [ index ]);
                        else
                            return col.emptyCell;
                }
            }
            else
                return (IGridCell)col.extraCells [ - index - 1 ];


            return null;
        }

        public RichString ColHeaderAt(int x)
        {
            if (x < columns.Length)
                return columns [ x ].header;
            else
                return RichString.Empty;
        }

        /// <summary>
        /// Row headers are 1-based, so row 0 is shown as '1'.
        /// </summary>
        public RichString RowHeaderAt(int y)
        {
            return RichString.FromPlainText((y + 1).ToString());
        }

        /// <summary>
        /// Width is the column count and height is the tallest column; shorter columns are padded
        /// with empty cells by elementAt. Example: columns of heights 4 and 7 give a 2 by 7 size.
        /// </summary>
        public SizeI getSize()
        {
            int maxHeight = 0;
            for (int i = 0; i < columns.Length; i++)
            {
                maxHeight = Math.Max(maxHeight, GetColumnHeight(columns [ i ]));
            }

            return new SizeI(columns.Length, maxHeight);
        }

        /// <summary>
        /// Returns the first free (null) slot of extraCells, appending one when all are taken; the
        /// caller must fill the slot. Example: [cell, null, cell] gives 1, while [cell, cell] gets
        /// a third slot and returns 2.
        /// </summary>
        private int locateEmptyCell(Column col)
        {
            int index = 0;
            while (index < col.extraCells.Count && col.extraCells [ index ] != null)
                index++;

            if (index >= col.extraCells.Count)
            {
                col.extraCells.Add(null);
                return col.extraCells.Count - 1;
            }
            else
                return index;
        }

        /// <summary>
        /// Stores cell in the row's extra slot, reusing the slot if the row is already
        /// intermediate, or otherwise allocating one and repointing the row map.
        /// </summary>
        private void setExtraCellAt(Column col, IGridCell cell, int row)
        {
            int oldModelIndex = col.dataIndices [ row ];
            if (oldModelIndex < 0)
            {
                col.extraCells [ - oldModelIndex - 1 ] = cell;
            }
            else
            {
                int cellIndex = locateEmptyCell(col);
                col.extraCells [ cellIndex ] = cell;
                col.dataIndices [ row ] = - cellIndex - 1;
            }
        }

        /// <summary>
        /// Pads every column of the table with new empty extra cells until its row map has newSize
        /// entries; longer columns are left alone.
        /// </summary>
        private void expandTable(int tableIndex, int newSize)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                Column col = columns [ i ];
                if (col.tableIndex != tableIndex)
                    continue;

                IntVector v = col.dataIndices;

                for (int j = v.Count; j < newSize; j++)
                {
                    int emptyIndex = locateEmptyCell(col);

                    col.extraCells [ emptyIndex ] = new SimpleGridCell(col.type);
                    v.Add(-emptyIndex - 1);
                }
            }
        }

        /// <summary>
        /// Tries to write grid row 'row' of a table into the table as one new table row. Every
        /// table column needs a value, either from its matrix column's extra cell or from a
        /// default; if one is missing, or the row is already table-backed, nothing changes and
        /// false is returned. On success every column's row map points at the new row, and later
        /// table rows shift down by one.
        /// </summary>
        private bool insertData(int tableIndex, int row)
        {
            TableValue table = tables [ tableIndex ].table;

            AcquiredLock l = table.Lock(LockType.WRITE);

            // tableData is filled in key enumeration order and read back during the second
            // enumeration through the same counter k.
            KeyEnumerator ke = table.enumerateKeys();

            // first find data arrays that need data at the correct indices
            Object [ ] tableData = new Object [ table.getWidth() ];

            int k = 0;

            int rowIndex = - 1;

            try
            {
                while (ke.hasMoreKeys())
                {
                    string key = ke.nextKey();

                    Column col = null;
                    for (int i = 0; i < columns.Length; i++)
                    {
                        if (columns [ i ].tableIndex == tableIndex && columns [ i ].name.Equals(key))
                        {
                            col = columns [ i ];
                            break;
                        }
                    }

                    if (col != null)
                    {
                        // Only intermediate rows can be inserted; a table-backed row returns
                        // false.
                        int index = col.dataIndices [ row ];
                        if (index >= 0)
                            return false; // no insertion to be made (well - shouldn't happen)

                        IGridCell cell = (IGridCell)col.extraCells [ - index - 1 ];

                        if (cell.getData() == null)
                            return false;

                        tableData [ k ] = cell.getData();

                        // The new table row goes right after the nearest table-backed row above,
                        // found in the first column that has one. Example: with the row map [0, 1,
                        // -1, 2] and row 2, the value lands at table row 2, and the later entry 2
                        // becomes 3.
                        if (rowIndex < 0)
                        {
                            int tmp = row - 1;

                            while (rowIndex < 0 && tmp >= 0)
                            {
                                int indexAbove = col.dataIndices [ tmp ];
                                if (indexAbove >= 0)
                                    rowIndex = indexAbove + 1;
                                else
                                    tmp--;
                            }
                        }
                    }
                    else
                    {
                        object new_dv = null;
                        for (int i = 0; i < defValColumns.Length; i++)
                        {
                            if (defValColumns [ i ].tableIndex != tableIndex ||
                                defValColumns [ i ].name != key)
                                continue;

                            new_dv = defValColumns [ i ].defaultValue;

                            break;
                        }

                        // Without a default, this table column cannot be filled, so the row stays
                        // intermediate.
                        if (new_dv != null)
                        {
                            tableData [ k ] = new_dv;
                        }
                        else
                            return false; // we don't know what to do here!
                    }

                    k++;
                }

                // With no table-backed row above, the new row goes to the top of the table.
                if (rowIndex < 0)
                    rowIndex = 0;

                // insert the data
                ke = table.enumerateKeys();
                k = 0;
                while (ke.hasMoreKeys())
                {
                    string key = ke.nextKey();

                    int type = table.getColumnTypeId(key);

                    switch (type)
                    {
                        case TableValue.TYPE_DOUBLE:
                        case TableValue.TYPE_TIME:
                            try
                            {
                                IDoubleVector v;
                                if (type == TableValue.TYPE_TIME)
                                    v = table.getTimeColumn(key);
                                else
                                    v = table.getDoubleColumn(key);

                                // Values are cast by table type to CDouble, CBoolean or string, so
                                // default values must use those types.
                                v.Insert(rowIndex, ((CDouble)tableData [ k ]).doubleValue());
                            }
                            catch (DataSetException e)
                            {
                                Unexpected.exception(e);
                            }
                            break;
                        case TableValue.TYPE_BOOLEAN:
                            try
                            {
                                IBoolVector v = table.getBooleanColumn(key);

                                v.Insert(rowIndex, ((CBoolean)tableData [ k ]).booleanValue());
                            }
                            catch (DataSetException e)
                            {
                                Unexpected.exception(e);
                            }
                            break;
                        case TableValue.TYPE_STRING:
                            try
                            {
                                StringVector v = table.getStringColumn(key);

                                v.Insert(rowIndex, (string)tableData [ k ]);
                            }
                            catch (DataSetException e)
                            {
                                Unexpected.exception(e);
                            }
                            break;

                    }

                    k++;
                } // while

                // update the indices
                for (int j = 0; j < columns.Length; j++)
                {
                    Column col = columns [ j ];
                    if (col.tableIndex != tableIndex)
                        continue;

                    IntVector indices = col.dataIndices;

                    int oldIndex = indices [ row ];
                    if (oldIndex < 0)
                    {
                        // The row's extra slot is freed for reuse; deactivateEdit only counts
                        // non-null slots.
                        col.extraCells [ - oldIndex - 1 ] = null;
                    }

                    indices [ row ] = rowIndex;

                    // Later rows that already point into the table move down one, because the
                    // insertion shifted the table.
                    for (int r1 = row + 1; r1 < indices.Count; r1++)
                    {
                        oldIndex = indices [ r1 ];
                        if (oldIndex >= 0)
                            indices [ r1 ] = oldIndex + 1;
                    }
                }
            }
            finally
            {
                ke.Dispose();
                l.Unlock();
            }

            return true;
        }

        /// <summary>
        /// Removes the table row behind grid row 'row' and keeps its values as intermediate cells
        /// in that same grid row, so the row stays visible as editable data. Values of table
        /// columns the matrix does not show are lost. Does nothing if the row is already
        /// intermediate.
        /// </summary>
        private void removeData(int tableIndex, int row)
        {
            TableValue table = tables [ tableIndex ].table;

            using (AcquiredLock l = table.Lock(LockType.WRITE))
            {

                int colIndex = 0;

                while (colIndex < columns.Length && columns [ colIndex ].tableIndex != tableIndex)
                    colIndex++;

                if (colIndex >= columns.Length)
                    throw new System.InvalidOperationException("Couldn't find index to remove");

                // The first column of the table decides which table row this grid row maps to.
                int tableRowIndex = columns [ colIndex ].dataIndices [ row ];

                // An intermediate row has nothing in the table to remove.
                if (tableRowIndex < 0)
                    return;

                KeyEnumerator ke = table.enumerateKeys();
                while (ke.hasMoreKeys())
                {
                    string key = ke.nextKey();

                    Column col = null;
                    for (int i = 0; i < columns.Length; i++)
                    {
                        if (columns [ i ].name.Equals(key))
                        {
                            col = columns [ i ];
                            break;
                        }
                    }

                    if (col != null)
                    {
                        IntVector indices = col.dataIndices;

                        // Later rows pointing past the removed row move up one. Example: removing
                        // table row 3 turns later entries 4 and 5 into 3 and 4.
                        for (int r1 = row + 1; r1 < indices.Count; r1++)
                        {
                            int oldIndex = indices [ r1 ];
                            if (oldIndex > 0)
                                indices [ r1 ] = oldIndex - 1;
                        }
                    }

                    int type = table.getColumnTypeId(key);


                    switch (type)
                    {
                        case TableValue.TYPE_DOUBLE:
                        case TableValue.TYPE_TIME:
                            try
                            {
                                IDoubleVector v;
                                if (type == TableValue.TYPE_TIME)
                                    v = table.getTimeColumn(key);
                                else
                                    v = table.getDoubleColumn(key);
                                // The value is read before removal so it can be kept in an extra
                                // cell.
                                double d = v[ tableRowIndex ];
                                v.RemoveAt(tableRowIndex);
                                if (col != null)
                                    setExtraCellAt(col, new SimpleGridCell(col.type, new CDouble(d)), row);
                            }
                            catch (DataSetException e)
                            {
                                Unexpected.exception(e);
                            }
                            break;
                        case TableValue.TYPE_BOOLEAN:
                            try
                            {
                                IBoolVector v = table.getBooleanColumn(key);
                                bool d = v[ tableRowIndex ];
                                v.RemoveAt(tableRowIndex);
                                if (col != null)
                                    setExtraCellAt(col, new SimpleGridCell(col.type, new CBoolean(d)), row);
                            }
                            catch (DataSetException e)
                            {
                                Unexpected.exception(e);
                            }
                            break;
                        case TableValue.TYPE_STRING:
                            try
                            {
                                StringVector v = table.getStringColumn(key);

                                string s = v [ tableRowIndex ];

                                v.RemoveAt(tableRowIndex);
                                if (col != null)
                                    setExtraCellAt(col, new SimpleGridCell(col.type, s), row);
                            }
                            catch (DataSetException e)
                            {
                                Unexpected.exception(e);
                            }
                            break;

                    }
                }
            }
        }

        public bool getExpandHorizontally()
        {
            return false;
        }

        /// <summary>
        /// New rows can be typed below the data only when some table accepts them.
        /// </summary>
        public bool getExpandVertically()
        {
            return !matrixReadOnly;
        }

        public void setHideNaN(bool value)
        {
            this.hideNaN = value;
        }

        public bool getHideNaN()
        {
            return hideNaN;
        }

        /// <summary>
        /// Enters edit mode for a table once: takes the exclusive right, then gives each of its
        /// columns fresh extra cells and an identity row map over the current table rows, so row j
        /// maps to j. Returns false when the right is denied; a table already in edit mode counts
        /// as success.
        /// </summary>
        private bool activateEdit(int tableIndex)
        {
            TableInfo info = tables [ tableIndex ];

            if (!info.isExclusivelyEditing)
            {
                TableValue table = info.table;

                try
                {
                    AcquireExclusive(info);

                    for (int i = 0; i < columns.Length; i++)
                    {
                        Column col = columns [ i ];
                        if (col.tableIndex != tableIndex)
                            continue;

                        col.extraCells = new ArrayList();

                        // l is the column's current length in the table.
                        int l = 0;

                        switch (col.type)
                        {
                            case CellType.TIME:
                                l = table.getTimeColumn(col.name).Count;
                                break;
                            case CellType.DOUBLE:
                                l = table.getDoubleColumn(col.name).Count;
                                break;
                            case CellType.STRING:
                                l = table.getStringColumn(col.name).Count;
                                break;
                            case CellType.BOOLEAN:
                                l = table.getBooleanColumn(col.name).Count;
                                break;
                        }

                        col.dataIndices.Clear();
                        for (int j = 0; j < l; j++)
                        {
                            col.dataIndices.Add(j);
                        }
                    }
                }
                catch (TableMatrixException)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Leaves edit mode only when no intermediate value remains in any column of the table; it
        /// then drops extra cells and row maps, releases the exclusive right and returns true. Does
        /// nothing during a startUpdate/endUpdate batch.
        /// </summary>
        private bool deactivateEdit(int tableIndex)
        {
            if (updating)
                return false;

            TableInfo info = tables [ tableIndex ];

            // check if there seems to be any data outside the table -  that will
            // keep the table in exclusive mode
            for (int i = 0; i < columns.Length; i++)
            {
                Column col = columns [ i ];

                if (col.tableIndex != tableIndex)
                    continue;

                // A non-null slot means a value is still waiting outside the table.
                if (col.extraCells != null)
                {
                    for (int j = 0; j < col.extraCells.Count; j++)
                    {
                        // the data is needed
                        if (col.extraCells [ j ] != null)
                            return false;
                    }
                }
            }

            for (int i = 0; i < columns.Length; i++)
            {
                Column col = columns [ i ];
                if (col.tableIndex != tableIndex)
                    continue;

                col.extraCells = null;

                info.table.getHeight();

                col.dataIndices.Clear();
            }

            ReleaseExclusive(info);

            return true;
        }

        /// <summary>
        /// Ends a pending edit without applying it, then forces every table out of edit mode, so
        /// intermediate rows are no longer shown. Prefixes and headers are recomputed from table
        /// data alone before listeners are told that everything changed. Not allowed while the
        /// matrix is locked.
        /// </summary>
        public void cancelEdit()
        {
            lock (this)
            {
                if (hasLock())
                    throw new System.InvalidOperationException("Cannot cancel edit while the matrix is locked");

                endEdit(null);

                for (int i = 0; i < tables.Length; i++)
                {
                    TableInfo tInfo = tables [ i ];

                    ReleaseExclusive(tInfo);
                    // A temporary read lock per table covers the rebuild of prefixes and headers;
                    // it is popped again below.
                    tInfo.lockStack.Push(tInfo.table.Lock(LockType.READ));
                }

                for (int i = 0; i < columns.Length; i++)
                {
                    Column col = columns [ i ];

                    tables [ col.tableIndex ].table.getHeight();
                    col.dataIndices.Clear();
                    calculatePrefix(col);
                    updateHeader(col);
                }

                for (int i = 0; i < tables.Length; i++)
                {
                    TableInfo tInfo = tables [ i ];
                    ((AcquiredLock)tInfo.lockStack.Pop()).Unlock();
                }

                dataMulticaster.sizeChanged();
                dataMulticaster.dataChanged(-1, -1, -1, -1);
                formatMulticaster.dataChanged(-1, -1, -1, -1);
            }
        }

        /// <summary>
        /// Starts editing one cell and returns the cell the editor should show: the empty cell for
        /// a row past the end, the stored extra cell for an intermediate row, or a new cell holding
        /// the table value. Returns null if another edit is open, the position is invalid, the
        /// table is read-only or edit mode cannot be entered.
        /// </summary>
        public virtual IGridCell startEdit(int x, int y)
        {
            lock (this)
            {
                // complain on multiple edits
                if (isEditing)
                    return null;


                if (x < 0 || x >= columns.Length ||
                    y < 0)
                    return null;

                Column col = columns [ x ];

                TableInfo info = tables [ col.tableIndex ];

                // Read-only tables are never edited through the matrix, not even past their last
                // row.
                if (info.readOnly)
                    return null;

                if (!activateEdit(col.tableIndex))
                    return null;

                IGridCell retVal = null;

                // A row past the end yields the typed empty cell; endEdit later extends the
                // table's columns to reach that row.
                if (y >= col.dataIndices.Count)
                {
                    retVal = col.emptyCell;
                }
                else
                {
                    // The row map tells whether the value comes from the table or from an
                    // intermediate slot.
                    int modelIndex = col.dataIndices [ y ];

                    if (modelIndex < 0)
                    {
                        retVal = (IGridCell) ( col.extraCells [ - modelIndex - 1 ] );
                    }
                    else
                    {
                        TableValue table = info.table;

                        AcquiredLock l = table.Lock(LockType.READ);
                        try
                        {
                            switch (columns [ x ].type)
                            {
                                case CellType.DOUBLE:
                                case CellType.TIME:
                                    try
                                    {
                                        IDoubleVector v = table.getDoubleColumn(col.name);
                                        retVal = new SimpleGridCell(col.type, new CDouble(v [ modelIndex ]));
                                    }
                                    catch (DataSetException e)
                                    {
                                        Unexpected.exception(e);
                                    }
                                    break;
                                case CellType.BOOLEAN:
                                    try
                                    {
                                        IBoolVector v = table.getBooleanColumn(col.name);
                                        retVal = new SimpleGridCell(col.type, new CBoolean(v [ modelIndex ]));
                                    }
                                    catch (DataSetException e)
                                    {
                                        Unexpected.exception(e);
                                    }
                                    break;
                                case CellType.STRING:
                                    try
                                    {
                                        StringVector v = table.getStringColumn(col.name);
                                        retVal = new SimpleGridCell(col.type, v [ modelIndex ]);
                                    }
                                    catch (DataSetException e)
                                    {
                                        Unexpected.exception(e);
                                    }
                                    break;
                            }
                        }
                        finally
                        {
                            if (l != null)
                                l.Dispose();
                        }
                    }
                }

                if (retVal != null)
                {
                    // don't do this before retVal has been acquired -- if acquiring throws - then state must
                    // not change
                    editingAtPos = new System.Drawing.Point(x, y);
                    isEditing = true;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Applies the edited cell at the stored position. A value past the end first pads all
        /// columns of the table up to that row. Clearing a table-backed cell turns its whole row
        /// intermediate, filling an intermediate cell tries to commit the row, and otherwise the
        /// table value is written in place. Afterwards the prefix is recomputed, the changed range
        /// is reported, and edit mode is left if nothing intermediate remains. A null cell only
        /// ends the edit.
        /// </summary>
        public void endEdit(IGridCell cell)
        {
            lock (this)
            {
                if (isEditing)
                {
                    int x = editingAtPos.X;
                    int y = editingAtPos.Y;

                    // Cleared first, so a new edit can start even when applying this one throws.
                    isEditing = false;

                    Column col = columns [ x ];

                    try
                    {
                        if (cell != null)
                        {
                            int firstRow = y;
                            int lastRow = y;

                            int firstColumn = x;
                            int lastColumn = x;

                            bool skipUpdate = false;

                            // Thrown inside the try block, so the finally block still runs
                            // deactivateEdit.
                            if (cell.getType() != col.type)
                                throw new ArgumentException("Wrong cell type");

                            if (y >= col.dataIndices.Count) // need to insert new row
                            {
                                // don't tell listeners about the old last available row...
                                firstRow = col.dataIndices.Count;

                                if (cell.getData() == null)
                                    return; // we'll not insert an empty row

                                // expand all columns in corresponding table
                                expandTable(col.tableIndex, y + 1);

                                // notify that size has changed
                                dataMulticaster.sizeChanged();
                            }


                            int modelIndex = col.dataIndices [ y ];
                            if (modelIndex >= 0)
                            {
                                if (cell.getData() == null)
                                {
                                    // the entire row is empty - remove it
                                    removeData(col.tableIndex, y);
                                    // After removeData the row points at an extra slot; the edited
                                    // empty cell replaces the value saved there, and all columns
                                    // of the row are reported because each one changed its
                                    // mapping.
                                    modelIndex = col.dataIndices [ y ];
                                    col.extraCells [ - modelIndex - 1 ] = cell;

                                    firstColumn = 0;
                                    lastColumn = columns.Length - 1;
                                    skipUpdate = true;
                                }
                            }
                            else
                            {
                                // a new non-empty row data
                                if (cell.getData() != null)
                                {
                                    col.extraCells [ - modelIndex - 1 ] = cell;

                                    // If the row is now complete it moves into the table, and
                                    // every column of the row is reported.
                                    if (insertData(col.tableIndex, y))
                                    {
                                        // insert success!
                                        firstColumn = 0;
                                        lastColumn = columns.Length - 1;
                                    }

                                    skipUpdate = true;
                                }
                                else
                                {
                                    col.extraCells [ - modelIndex - 1 ] = cell;
                                    skipUpdate = true;
                                }
                            }

                            // In-place update of an existing table row; writing at exactly the
                            // vector's count appends instead.
                            if (!skipUpdate)
                            {
                                TableInfo info = tables [ col.tableIndex ];
                                TableValue table = info.table;

                                AcquiredLock l = table.Lock(LockType.WRITE);
                                try
                                {
                                    // Writes the new value back in place in the table column.
                                    switch (col.type)
                                    {
                                        case CellType.DOUBLE:
                                        case CellType.TIME:

                                            try
                                            {
                                                IDoubleVector v;

                                                if (col.type == CellType.TIME)
                                                    v = table.getTimeColumn(col.name);
                                                else
                                                    v = table.getDoubleColumn(col.name);
                                                if (cell.getData() != null)
                                                {
                                                    if (modelIndex < v.Count)
                                                        v [ modelIndex ] = ( (CDouble)cell.getData() ).doubleValue();
                                                    else if (modelIndex == v.Count)
                                                        v.Add(( (CDouble)cell.getData() ).doubleValue());
                                                }
                                            }
                                            catch (DataSetException e)
                                            {
                                                Unexpected.exception(e);
                                            }
                                            break;
                                        case CellType.BOOLEAN:
                                            try
                                            {
                                                IBoolVector v = table.getBooleanColumn(col.name);
                                                CBoolean d = (CBoolean)cell.getData();
                                                if (d != null)
                                                {
                                                    if (modelIndex < v.Count)
                                                        v [ modelIndex ] = d.booleanValue();
                                                    else if (modelIndex == v.Count)
                                                        v.Add(d.booleanValue());
                                                }
                                            }
                                            catch (DataSetException e)
                                            {
                                                Unexpected.exception(e);
                                            }
                                            break;
                                        case CellType.STRING:
                                            try
                                            {
                                                StringVector v = table.getStringColumn(col.name);
                                                string d = (string)cell.getData();
                                                if (d != null)
                                                {
                                                    if (modelIndex < v.Count)
                                                        v [ modelIndex ] = d;
                                                    else if (modelIndex == v.Count)
                                                        v.Add(d);
                                                }
                                            }
                                            catch (DataSetException e)
                                            {
                                                Unexpected.exception(e);
                                            }
                                            break;
                                    }
                                }
                                finally
                                {
                                    if (l != null)
                                        l.Dispose();
                                }
                            }

                            // A new prefix reformats the whole column, so the reported range grows
                            // to cover every row.
                            if (calculatePrefix(col))
                            {
                                firstRow = 0;
                                lastRow = Math.Max(lastRow, col.dataIndices.Count - 1);

                                updateHeader(col);

                                dataMulticaster.columnHeaderChanged(x, 1);
                            }

                            // Example: editing row 5 of a column that had 3 rows reports rows 3 to
                            // 5 (count 3) in column x, or in all columns when a whole row changed.
                            dataMulticaster.dataChanged(firstRow, firstColumn, lastRow - firstRow + 1,
                                                        lastColumn - firstColumn + 1);
                            formatMulticaster.dataChanged(firstRow, firstColumn, lastRow - firstRow + 1,
                                                          lastColumn - firstColumn + 1);

                        }
                        else
                        {
                            System.Console.WriteLine("Cell is null");
                        }
                    }
                    finally
                    {
                        // Leaves edit mode only if no intermediate values remain; during an update
                        // batch this does nothing.
                        deactivateEdit(col.tableIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Puts every writable table into edit mode for a batch of edits and blocks deactivateEdit
        /// until endUpdate. If one table fails, the tables before it are taken out again and false
        /// is returned.
        /// </summary>
        public bool startUpdate()
        {
            bool success = true;
            int i;
            for (i = 0; i < tables.Length; i++)
            {
                if (tables [ i ].readOnly)
                    continue;

                if (!activateEdit(i))
                {
                    success = false;
                    break;
                }
            }

            // The rollback runs while updating is still false, so deactivateEdit really acts.
            if (!success)
            {
                for (int j = 0; j < i; j++)
                {
                    deactivateEdit(j);
                }
            }
            else
                updating = true;

            return success;
        }

        /// <summary>
        /// The batch flag is cleared first, because deactivateEdit ignores calls while it is set;
        /// then each writable table leaves edit mode if it holds no intermediate values.
        /// </summary>
        public void endUpdate()
        {
            updating = false;

            for (int i = 0; i < tables.Length; i++)
            {
                if (!tables [ i ].readOnly)
                    deactivateEdit(i);
            }
        }

        /// <summary>
        /// True for intermediate rows and for the area below a writable table's last row, where new
        /// rows can be typed; false outside the matrix and below read-only tables.
        /// </summary>
        private bool hasIntermediateData(int index, int row)
        {
            if (index >= 0 && index < columns.Length &&
                row >= 0)
            {
                Column col = columns [ index ];

                if (row < GetColumnHeight(col))
                {
                    if (GetColumnRowIndex(col, row) < 0)
                        return true;
                }
                else if (!tables [ col.tableIndex ].readOnly)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the connection flags cached by Lock for table-backed rows; intermediate rows and
        /// positions outside the matrix count as connected.
        /// </summary>
        private bool isConnected(int column, int row)
        {
            if (column >= 0 && column < columns.Length &&
                row >= 0)
            {
                Column col = columns [ column ];

                if (row < GetColumnHeight(col))
                {
                    int modelIndex = GetColumnRowIndex(col, row);

                    if (modelIndex >= 0)
                        return col.connectionData [ modelIndex ];

                }
            }

            return true; // return true if we don't know
        }

        /// <summary>
        /// Thick pen drawn where isConnected reports a break between rows.
        /// </summary>
        public static readonly Pen DISCONNECT_PEN = new Pen(Color.Black, 3.0f);

        /// <summary>
        /// Chooses a pen for one side of a cell, or null for the grid default. Intermediate cells
        /// get the provider's intermediate pen on every side. Otherwise a side takes that pen when
        /// the neighbour it checks is intermediate: UP checks column - 1, DOWN column + 1, RIGHT
        /// row - 1 and LEFT row + 1. Before that, RIGHT and LEFT check the connection flags of row
        /// - 1 and row, which can give DISCONNECT_PEN.
        /// </summary>
        private Pen getCellBorder(int column, int row, BorderSide borderSide)
        {

            // The provider must be set through setDefaultFormatProvider before any format is
            // requested.
            Pen pen = propertiesProvider.IntermediateCellBrdr;

            if (hasIntermediateData(column, row))
                return pen;

            switch (borderSide)
            {
                case BorderSide.UP:
                    if (hasIntermediateData(column - 1, row))
                        return pen;

                    break;
                case BorderSide.RIGHT:
                    if (row > 0 && !isConnected(column, row - 1))
                        return DISCONNECT_PEN;

                    if (hasIntermediateData(column, row - 1))
                        return pen;
                    break;
                case BorderSide.DOWN:
                    if (hasIntermediateData(column + 1, row))
                        return pen;
                    break;
                case BorderSide.LEFT:
                    if (!isConnected(column, row))
                        return DISCONNECT_PEN;

                    if (hasIntermediateData(column, row + 1))
                        return pen;
                    break;
            }

            return null; // we'll use the default border
        }

        /// <summary>
        /// Applies the intermediate or outside pattern and the border pens to cellFormat. mustCopy
        /// true means cellFormat is still the column's shared format, so it is copied once, before
        /// the first change. Rows past the column's end get the outside pattern for read-only
        /// tables and the intermediate pattern for writable ones.
        /// </summary>
        private SimpleCellFormat setCellApperance(int column, int row, SimpleCellFormat cellFormat,
                                                  bool mustCopy)
        {
            if (column < columns.Length)
            {
                Column col = columns [ column ];

                if (row < GetColumnHeight(col))
                {
                    if (GetColumnRowIndex(col, row) < 0)
                    {
                        if (mustCopy)
                        {
                            cellFormat = new SimpleCellFormat(cellFormat);
                            mustCopy = false;
                        }

                        cellFormat.pattern = propertiesProvider.IntermediateCellPattern;
                    }
                }
                else
                {
                    if (mustCopy)
                    {
                        cellFormat = new SimpleCellFormat(cellFormat);
                        mustCopy = false;
                    }

                    if (tables [ col.tableIndex ].readOnly)
                    {
                        cellFormat.pattern = propertiesProvider.OutsideCellPattern;
                    }
                    else
                    {
                        cellFormat.pattern = propertiesProvider.IntermediateCellPattern;
                    }
                }
            }

            // handle borders
            for (int i = 0; i <= 3; i++)
            {
                // Border indices 0 to 3 are cast to BorderSide and also index cellFormat.borders
                // directly.
                Pen borderPen = getCellBorder(column, row, (BorderSide)i);
                if (borderPen != null)
                {
                    if (mustCopy)
                    {
                        cellFormat = new SimpleCellFormat(cellFormat);
                        mustCopy = false;
                    }

                    cellFormat.borders [ i ] = borderPen;
                }
            }

            return cellFormat;
        }

        /// <summary>
        /// Builds the format for one cell, taking the matrix lock itself if it is not already held.
        /// TIME cells get a copy with the relative time pattern and a top time unit chosen by
        /// comparing with the row above. Every cell then gets patterns and borders from
        /// setCellApperance.
        /// </summary>
        public virtual ICellFormat cellFormatAt(int x, int y)
        {
            if (x >= columns.Length)
                return null;

            valueChangeNotAllowed = true;
            try
            {

                bool ownLock = false;
                if (!hasLock())
                {
                    Lock();
                    ownLock = true;
                }

                Column col = columns[x];

                SimpleCellFormat cellFormat = col.cellFormat;

                int height = GetColumnHeight(col);

                try
                {
                    switch (col.type)
                    {
                        case CellType.TIME:
                            {
                                cellFormat = new SimpleCellFormat(col.cellFormat);
                                cellFormat.formatStr = DefaultRelativeTimeFormatString;

                                TimeFormat timeFormat;

                                // check if we are showing the same day
                                // if we are showing the same day or spanning over 1-2 days, we'll only
                                // show the time if the time precision is not very high
                                GridControl grid = getGridControl();
                                if (y < height)
                                {
                                    int topIndex = grid == null ? 0 : grid.TopRow;

                                    // Only rows below the top visible row are compared, and only
                                    // when the column shows times finer than a day; the top
                                    // visible row keeps the column's own time format.
                                    if (col.cellFormat.timeFormat.precision < TimeBase.DAY && y > topIndex)
                                    {
                                        bool hasTimes = true;
                                        double t1 = 0;
                                        double t2 = 0;

                                        // The previous row's time comes from an extra cell or from
                                        // the cached table vector; an empty intermediate cell
                                        // disables the comparison.
                                        int modelIndex = GetColumnRowIndex(col, y - 1);
                                        if (modelIndex < 0)
                                        {
                                            CDouble v = (CDouble)((IGridCell)col.extraCells[-modelIndex-1]).getData();
                                            if (v == null)
                                                hasTimes = false;
                                            else
                                                t1 = v.doubleValue();
                                        }
                                        else
                                            t1 = col.dData[modelIndex];

                                        if (hasTimes)
                                        {
                                            modelIndex = GetColumnRowIndex(col, y);
                                            if (modelIndex < 0)
                                            {
                                                CDouble v = (CDouble)((IGridCell)col.extraCells[-modelIndex-1]).getData();
                                                if (v == null)
                                                    hasTimes = false;
                                                else
                                                    t2 = v.doubleValue();
                                            }
                                            else
                                                t2 = col.dData[modelIndex];
                                        }

                                        if (hasTimes && DoubleUtilities.IsValid(t2) && DoubleUtilities.IsValid(t1))
                                        {
                                            DateTime dt2 = TimeConvert.DoubleToLocalDateTime(t2);
                                            DateTime dt1 = TimeConvert.DoubleToLocalDateTime(t1);

                                            // The largest unit that differs becomes the top unit,
                                            // because each later check overwrites the earlier one.
                                            // Example: 23:59 followed by 00:01 on the next day
                                            // gives DAY, while two times on the same day keep the
                                            // column's own format.
                                            TimeBase prevTop = TimeBase.HOUR;

                                            System.Globalization.Calendar cal = System.Globalization.CultureInfo.CurrentUICulture.Calendar;
                                            if (cal.GetDayOfMonth(dt1) != cal.GetDayOfMonth(dt2))
                                                prevTop = TimeBase.DAY; // don't bother about hours if it's a new day
                                            if (cal.GetMonth(dt1) != cal.GetMonth(dt2))
                                                prevTop = TimeBase.MONTH; // same recursively
                                            if (cal.GetYear(dt1) != cal.GetYear(dt2) || cal.GetEra(dt1) != cal.GetEra(dt2))
                                                prevTop = TimeBase.YEAR; // this is a bit of a guess. Could be dates are a month apart in different eras. But - let it be
                                            if (prevTop != TimeBase.HOUR)
                                            {
                                                timeFormat = new TimeFormat(col.cellFormat.timeFormat.format,
                                                                            prevTop, col.cellFormat.timeFormat.precision);
                                                cellFormat.timeFormat = timeFormat;
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }

                    // The flag tells setCellApperance whether cellFormat is still the shared
                    // column format, which must not be changed.
                    cellFormat = setCellApperance(x, y, cellFormat, cellFormat == col.cellFormat);
                }
                finally
                {
                    if (ownLock)
                        Unlock();
                }

                return cellFormat;
            }
            finally
            {
                valueChangeNotAllowed = false;
            }
        }

        /// <summary>
        /// Formats used while editing. TIME cells show the full date down to the column's precision
        /// (top unit YEAR). DOUBLE cells use the base pattern with a bare 'p' and carry the current
        /// prefix as defaultPrefix. Other types use the shared column format.
        /// </summary>
        public GaltaVan.UI.ICellFormat cellEditFormatAt(int x, int y)
        {
            if (x >= columns.Length)
                return null;

            Column col = columns [ x ];

            switch (col.type)
            {
                case CellType.TIME:
                    {
                        TimeFormat tf = new TimeFormat(col.cellFormat.timeFormat.format, TimeBase.YEAR, col.cellFormat.timeFormat.precision);
                        SimpleCellFormat cf = new SimpleCellFormat(col.cellFormat);
                        cf.timeFormat = tf;
                        cf.formatStr = DefaultRelativeTimeFormatString;
                        return cf;
                    }
                case CellType.DOUBLE:
                    {
                        SimpleCellFormat cf = new SimpleCellFormat(col.cellFormat);
                        cf.formatStr = col.baseFormatStr + "p";
                        cf.defaultPrefix = col.prefix;
                        return cf;
                    }
                default:
                    return col.cellFormat;
            }
        }

        /// <summary>
        /// An explicit width wins; otherwise TIME and STRING columns ask for their preferred size
        /// and all others for the default.
        /// </summary>
        public float columnWidthAt(int x)
        {
            if (x >= 0 && x < columnWidths.Length && hasColumnWidth [ x ])
                return columnWidths [ x ];
            else if (x >= 0 && x < columns.Length &&
                (columns [ x ].type == CellType.TIME || columns [ x ].type == CellType.STRING))
                return USE_PREF_SIZE;
            else
                return USE_DEFAULT;
        }

        /// <summary>
        /// Grows both arrays to x + 1; the new slots stay unset, so only x is marked.
        /// </summary>
        public void setColumnWidthAt(float width, int x)
        {
            if (x >= columnWidths.Length)
            {
                columnWidths = MemUtilities.realloc(columnWidths, x + 1);
                hasColumnWidth = MemUtilities.realloc(hasColumnWidth, x + 1);
            }

            columnWidths [ x ] = width;
            hasColumnWidth [ x ] = true;
        }

        public float rowHeightAt(int y)
        {
            if (y >= 0 && y < rowHeights.Length && hasRowHeight [ y ])
                return rowHeights [ y ];
            else
                return USE_DEFAULT;
        }

        public void setRowHeightAt(float height, int y)
        {
            if (y >= rowHeights.Length)
            {
                rowHeights = MemUtilities.realloc(rowHeights, y + 1);
                hasRowHeight = MemUtilities.realloc(hasRowHeight, y + 1);
            }

            rowHeights [ y ] = height;
            hasRowHeight [ y ] = true;
        }

        /// <summary>
        /// Subscribes to all tables when the first data listener arrives and unsubscribes when the
        /// last one leaves. On activation, every table is read-locked while it is subscribed and
        /// all columns are refreshed, and then every column is reported as changed.
        /// </summary>
        private void UpdateListeners()
        {
            if (active)
            {
                // Only data listeners count; a matrix with format listeners alone stays inactive.
                if (dataMulticaster.numListeners() == 0)
                {
                    active = false;
                    for (int i = 0; i < tables.Length; i++)
                        tables [ i ].table.unSubscribe(subscriber);
                }
            }
            else if (dataMulticaster.numListeners() > 0)
            {
                active = true;
                // read lock all tables (necessary while adding listeners)
                AcquiredLock[] locks = new AcquiredLock [ tables.Length ];
                for (int i = 0; i < tables.Length; i++)
                {
                    // Each table is read-locked before it is subscribed and stays locked until
                    // every column has been refreshed.
                    locks [ i ] = tables [ i ].table.Lock(LockType.READ);
                    tables [ i ].table.subscribe(new GaltaVan.Util.Event.MainThreadListener(subscriber));
                }

                for (int i = 0; i < columns.Length; i++)
                {
                    UpdateColumn(i);
                }

                for (int i = 0; i < tables.Length; i++)
                {
                    locks [ i ].Unlock();
                }

                // assume that columns changed
                if (columns.Length > 0)
                {
                    dataMulticaster.sizeChanged();
                    dataMulticaster.columnHeaderChanged(0, columns.Length);
                    dataMulticaster.dataChanged(-1, 0, -1, columns.Length - 1);
                    formatMulticaster.dataChanged(-1, 0, -1, columns.Length - 1);
                }
            }
        }

        /// <summary>
        /// Adding a listener can activate the matrix and subscribe it to its tables.
        /// </summary>
        public void AddMatrixListener(GaltaVan.Util.IEventListener listener)
        {
            dataMulticaster.addListener(listener);
            UpdateListeners();
        }

        public void RemoveMatrixListener(GaltaVan.Util.IEventListener listener)
        {
            dataMulticaster.removeListener(listener);
            UpdateListeners();
        }

        public void AddFormatListener(GaltaVan.Util.IEventListener listener)
        {
            formatMulticaster.addListener(listener);
        }

        public void RemoveFormatListener(GaltaVan.Util.IEventListener listener)
        {
            formatMulticaster.removeListener(listener);
        }

        protected void NotifyFormatChanged()
        {
            formatMulticaster.sizeChanged();
        }

        /// <summary>
        /// Serialisable copy of one column's row map and intermediate values, using the codes read
        /// by setEditState: k &gt; 0 for table row k - 1, 0 for an empty extra cell, and -k for the
        /// k-th value of the array matching the column type.
        /// </summary>
        internal sealed class ColumnState
        {
            internal string name;
            internal int [ ] indices;
            internal double [ ] dData;
            internal string [ ] sData;
            internal bool [ ] bData;
        }
        /// <summary> A handle to the contents of the matrix.
        /// The state can be extracted from the matrix at
        /// any time and be "applied" to the matrix using setEditState.<p>
        /// </summary>
        public sealed class EditState
        {
            internal int tableHeight; // prevent setting editState of larger table

            internal ColumnState[] columnStates = new ColumnState[0];

            /// <summary>
            /// Captures the row maps and intermediate values of the given table's columns. A table
            /// that is not in edit mode, or not in the matrix, gives an empty state with
            /// tableHeight 0. Value arrays are sized for all extra cells and then trimmed to the
            /// values actually stored.
            /// </summary>
            internal EditState(TableValue table, TableMatrix matrix)
            {
                // extract data from matrix.

                // find current lock status of this table

                TableInfo info = null;
                int i = 0;
                // The break leaves i at the table's index, which the column filter below relies
                // on.
                for (; i < matrix.tables.Length && info == null; i++)
                {
                    if (matrix.tables [ i ].table == table)
                    {
                        info = matrix.tables [ i ];
                        break;
                    }
                }

                if (info != null && info.isExclusivelyEditing) // not much sense if not
                {
                    tableHeight = table.getHeight();
                    ArrayList arr = new ArrayList();
                    for (int j = 0; j < matrix.columns.Length; j++)
                    {
                        Column col = matrix.columns [ j ];
                        if (col.tableIndex != i)
                            continue;

                        ColumnState colState = new ColumnState();
                        arr.Add(colState);

                        colState.indices = new int [ col.dataIndices.Count ];
                        colState.name = col.name;

                        switch (col.type)
                        {
                            case CellType.DOUBLE:
                            case CellType.TIME:
                                colState.dData = new double [ col.extraCells.Count ];
                                int k = 0;
                                for (int j2 = 0; j2 < col.dataIndices.Count; j2++)
                                {
                                    int index = col.dataIndices [ j2 ];
                                    if (index >= 0)
                                        colState.indices [ j2 ] = index + 1;
                                    else
                                    {
                                        IGridCell cell = (IGridCell)col.extraCells [ - index - 1 ];
                                        CDouble d = (CDouble)cell.getData();
                                        // Example: the row map [0, -2, -1], with slot 0 holding
                                        // 5.0 and slot 1 empty, gives codes [1, 0, -1] and data
                                        // [5.0].
                                        if (d != null)
                                        {
                                            colState.dData [ k ++ ] = d.doubleValue();
                                            colState.indices [ j2 ] = - k;
                                        }
                                        else
                                            colState.indices [ j2 ] = 0;
                                    }
                                }
                                // Example: 4 extra cells of which only 1 holds a value shrink
                                // dData from 4 entries to 1.
                                if (colState.dData.Length > k)
                                    colState.dData = MemUtilities.realloc(colState.dData, k);
                                break;
                            case CellType.STRING:
                                colState.sData = new string [ col.extraCells.Count ];
                                int stringCount = 0;
                                for (int j2 = 0; j2 < col.dataIndices.Count; j2++)
                                {
                                    int index = col.dataIndices [ j2 ];
                                    if (index >= 0)
                                        colState.indices [ j2 ] = index + 1;
                                    else
                                    {
                                        IGridCell cell = (IGridCell)col.extraCells [ - index - 1 ];
                                        // String cells take a data slot even when their value is
                                        // null, so they never produce the code 0.
                                        colState.sData [ stringCount ++ ] = (string)cell.getData();
                                        colState.indices [ j2 ] = - stringCount;
                                    }
                                }
                                if (colState.sData.Length > stringCount)
                                    colState.sData =   MemUtilities.realloc(colState.sData, stringCount);
                                break;
                            case CellType.BOOLEAN:
                                colState.bData = new bool [ col.extraCells.Count ];
                                int boolCount = 0;
                                for (int j2 = 0; j2 < col.dataIndices.Count; j2++)
                                {
                                    int index = col.dataIndices [ j2 ];
                                    if (index >= 0)
                                        colState.indices [ j2 ] = index + 1;
                                    else
                                    {
                                        IGridCell cell = (IGridCell)col.extraCells [ - index - 1 ];
                                        CBoolean b = (CBoolean)cell.getData();
                                        if (b != null)
                                        {
                                            colState.bData [ boolCount ++ ] = b.booleanValue();
                                            colState.indices [ j2 ] = - boolCount;
                                        }
                                        else
                                            colState.indices [ j2 ] = 0;
                                    }
                                }
                                if (colState.bData.Length > boolCount)
                                    colState.bData = MemUtilities.realloc(colState.bData, boolCount);
                                break;
                        }
                    }

                    columnStates = new ColumnState [ arr.Count ];
                    arr.CopyTo(columnStates);
                }
            }
            /// <summary>
            /// Empty state, to be filled through setTableHeight and addColumnExtraCells.
            /// </summary>
            public EditState()
            {

            }

            /// <summary>
            /// Constructs an edit state from the specified data. Throws a DataSetException
            /// if the data set is not valid.
            /// </summary>
            public EditState(DataSet dataSet)
            {
                // Expects the layout written by getDataSet: a 'columns' subset with one subset per
                // column holding 'indices' and an optional typed 'data' vector, plus an integer
                // 'tableHeight'. Null references and wrong value types are turned into
                // DataSetException.
                AcquiredLock l = dataSet.Lock(LockType.READ);
                try
                {
                    ArrayList cols = new ArrayList();
                    DataSet columnSet = dataSet.getDataSet("columns");
                    KeyEnumerator ke = columnSet.enumerateKeys();
                    while (ke.hasMoreKeys())
                    {
                        string colName = ke.nextKey();
                        ColumnState cs = new ColumnState();
                        cols.Add(cs);
                        cs.name = colName;

                        DataSet col = columnSet.getDataSet(colName);
                        IntegerVectorValue indices = (IntegerVectorValue)col.getValue("indices");
                        cs.indices = new int [ indices.Count ];
                        indices.CopyTo(cs.indices);

                        // The type of the stored vector decides which array is filled; a missing
                        // data entry leaves all three arrays null.
                        Value data = col.getValue("data");
                        if (data is FloatVectorValue)
                        {
                            FloatVectorValue floatData = (FloatVectorValue)data;
                            cs.dData = new double [ floatData.Count ];
                            floatData.copyInto(cs.dData);
                        }
                        else
                            if (data is BooleanVectorValue)
                        {
                            BooleanVectorValue boolData = (BooleanVectorValue)data;
                            cs.bData = new bool [ boolData.Count ];
                            boolData.copyInto(cs.bData);
                        }
                        else
                            if (data is StringVectorValue)
                        {
                            StringVectorValue stringData = (StringVectorValue)data;
                            cs.sData = new string [ stringData.Count ];
                            stringData.CopyTo(cs.sData);
                        }
                    }

                    this.columnStates = new ColumnState [ cols.Count ];
                    cols.CopyTo(columnStates);

                    tableHeight = dataSet.getInteger("tableHeight").intValue();
                }
                catch (NullReferenceException)
                {
                    throw new DataSetException("Illegal EditState data");
                }
                catch (InvalidCastException)
                {
                    throw new DataSetException("Illegal EditState data");
                }
                finally
                {
                    l.Unlock();
                }
            }

            // Returns the column state with the specified name, creating it if it doesn't exist.
            private ColumnState getColumnState(string name, bool create)
            {
                // Returns the state with this name, or appends a new empty one.
                for (int i = 0; i < columnStates.Length; i++)
                {
                    if (columnStates [ i ].name.Equals(name))
                    {
                        return columnStates [ i ];
                    }
                }

                columnStates =   MemUtilities.realloc(columnStates, columnStates.Length + 1);
                ColumnState cState = new ColumnState();

                columnStates [ columnStates.Length - 1 ] = cState;
                cState.name = name;

                return cState;
            }

            /// <summary>
            /// Sets the height that this edit state was collected from. The edit state may only be applied if 
            /// this number is equal to the target heights.
            /// </summary>
            /// <param name="height">The height.</param>
            public void setTableHeight(int height)
            {
                this.tableHeight = height;
            }

            /// <summary>
            /// Adds extra cells from the specified column the edit state. This method may not be called
            /// if there is an entry into the main table (data is not recognized in that case). 
            /// </summary>
            /// 
            /// <param name="columnName">The name of the column. If the column doesn't
            /// exists when adding it to the table, the specified data is ignored</param>
            /// <param name="data">The extra data.</param>
            public void addColumnExtraCells(string columnName, double [ ] data)
            {
                // With no table rows, the codes are simply -1 to -n; for example, data [a, b]
                // gives indices [-1, -2]. Any indices the column already had are replaced.
                if (this.tableHeight != 0)
                    throw new System.InvalidOperationException("Cannot have data in table " +
                        "when adding extracells without indices");

                ColumnState cState = getColumnState(columnName, true);
                cState.indices = new int [ data.Length ];
                cState.dData = new double [ data.Length ];

                for (int i = 0; i < data.Length; i++)
                {
                    cState.indices [ i ] = - i - 1;
                    cState.dData [ i ] = data [ i ];
                }
            }

            public void addColumnExtraCells(string columnName, IDoubleVector data)
            {
                addColumnExtraCells(columnName, data.ToArray());
            }

            public void addColumnExtraCells(string columnName, bool[] data)
            {
                if (this.tableHeight != 0)
                    throw new System.InvalidOperationException("Cannot have data in table " +
                        "when adding extracells without indices");

                ColumnState cState = getColumnState(columnName, true);
                cState.indices = new int[data.Length];
                cState.bData = new bool[data.Length];

                for (int i = 0; i < data.Length; i++)
                {
                    cState.indices[i] = - i - 1;
                    cState.bData[i] = data[i];
                }
            }

            public void addColumnExtraCells(string columnName, IBoolVector data)
            {
                addColumnExtraCells(columnName, data.ToArray());
            }

            /// <summary>
            /// Writes the layout that EditState(DataSet) reads; only the first non-null array among
            /// dData, sData and bData is stored as 'data'.
            /// </summary>
            public DataSet getDataSet()
            {
                DataSet ds = new DataSet();
                ds.setInteger("tableHeight", tableHeight);

                DataSet columns = ds.addDataSet(null, "columns");

                for (int i = 0; i < columnStates.Length; i++)
                {
                    ColumnState colState = columnStates [ i ];

                    DataSet data = columns.addDataSet(null, colState.name);

                    IntegerVectorValue indices = new IntegerVectorValue(colState.indices);
                    data.addValue(indices, "indices");

                    if (colState.dData != null)
                    {
                        FloatVectorValue dData = new FloatVectorValue(colState.dData);
                        data.addValue(dData, "data");
                    }
                    else
                        if (colState.sData != null)
                    {
                        StringVectorValue sData = new StringVectorValue(colState.sData);
                        data.addValue(sData, "data");
                    }
                    else
                            if (colState.bData != null)
                    {
                        BooleanVectorValue bData = new BooleanVectorValue(colState.bData);
                        data.addValue(bData, "data");
                    }
                }

                return ds;
            }
        }

        /// <summary>
        /// Pattern used as formatStr for TIME cells in both the view format and the edit format.
        /// </summary>
        private static readonly string DefaultRelativeTimeFormatString = "## h ## m 00 s";
    }
}
