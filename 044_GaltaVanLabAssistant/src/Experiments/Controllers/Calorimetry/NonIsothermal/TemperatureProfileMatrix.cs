/*
 * Presents a temperature profile as an editable grid. The first entry takes one isothermal row,
 * and every later entry takes a scanning row followed by an isothermal row. Two extra rows at the
 * bottom let the user append an entry once the last one is complete. elementAt and cellFormatAt
 * work out the phase and entry index from the row number on each call, and use the copy being
 * edited in place of the stored entry, so unsaved input shows at once. An edit runs startEdit,
 * then GetCellEditor, whose TemperatureCellEditor writes each change into that copy, then endEdit,
 * which stores the copy into the profile unless the matrix is read-only or the row has since
 * become locked. An optional iterator state locks rows the run has passed and outlines the active
 * row; the matrix listens to the profile's add, remove and set events only while it has listeners
 * of its own, and turns them into row-range change notices.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using GaltaVan;
using GaltaVan.Documents;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal
{
    /// <summary>
    /// Owns the two editor controls created in Init; Dispose releases them.
    /// </summary>
    public class TemperatureProfileMatrix : IGridMatrix, IGridFormatProvider, ICustomGridCellProvider
    {
        /// <summary>
        /// Its Entries list is read on every call; only startEdit (by appending) and endEdit (by
        /// replacing an element) change it.
        /// </summary>
        private TemperatureProfile profile;
        /// <summary>
        /// Progress of a running profile; when null, no row is locked by progress and no row is
        /// outlined.
        /// </summary>
        private TemperatureProfileIterator.State iteratorState;
        private bool readOnly = false;

        /// <summary>
        /// Column titles as RTF, where \qc centres each paragraph and \line breaks the title over
        /// several lines.
        /// </summary>
        private static readonly RichString[] Headers = new RichString[] {
            RichString.FromRtf(@"\qc Phase"),
            RichString.FromRtf(@"\qc Temperature\line °C"),
            RichString.FromRtf(@"\qc Duration"),
            RichString.FromRtf(@"\qc Heating/Cooling\line Rate\line (°C/h)") };

        /// <summary>
        /// Phase labels and the special options offered in the editor combo boxes; elementAt shows
        /// the same strings when an entry uses that option.
        /// </summary>
        private static readonly string TextIsothermal = "Isothermal";
        private static readonly string TextScanning = "Scanning";
        private static readonly string TextUnknown = "Unknown";
        private static readonly string TextInitial = "Initial";
        private static readonly string TextShortest = "Shortest";
        private static readonly string TextFastest = "Fastest";
        private static readonly string TextManual = "Manual";

        /// <summary>
        /// Column order. NUM_COLUMNS also serves as the number of border slots in UpdateCellBorders
        /// and as a row count in ctrl_modified.
        /// </summary>
        private const int COL_PHASE = 0;
        private const int COL_TEMPERATURE = 1;
        private const int COL_DURATION = 2;
        private const int COL_RATE = 3;
        private const int NUM_COLUMNS = 4;

        /// <summary>
        /// Display formats given to NumberConvert and the editor controls; the rate shows two to
        /// four decimals and the temperature one to four.
        /// </summary>
        private const string FormatDuration = "#d #h #m #s";
        private const string FormatRate = "0.00##";
        private const string FormatTemperature = "0.0###";

        /// <summary>
        /// True while handlers are attached to the profile's events; UpdateListeners keeps this
        /// flag so they are attached and detached only once.
        /// </summary>
        private bool active = false;

        /// <summary>
        /// Height of every data row, measured lazily from the combo box; -1 means it has not been
        /// measured yet.
        /// </summary>
        private int rowHeight = -1;
        /// <summary>
        /// Content and size notices go to matrixMulticaster; formatMulticaster is notified only by
        /// the IteratorState setter.
        /// </summary>
        private MatrixMulticaster matrixMulticaster = new MatrixMulticaster();
        private MatrixMulticaster formatMulticaster = new MatrixMulticaster();

        /// <summary>
        /// Supplies the default fore colour and cell patterns; it must be set through
        /// setDefaultFormatProvider before formats for value cells or editors are requested.
        /// </summary>
        private IDefaultGridPropertiesProvider propertiesProvider;

        /// <summary>
        /// One combo box and one plain edit shared by all editors; GetCellEditor reconfigures the
        /// one it needs for each edit, which is why startEdit allows only one edit at a time.
        /// </summary>
        private FormattedComboBox cellComboBox;
        private FormattedEdit cellEdit;

        /// <summary>
        /// Thick pen that UpdateCellBorders draws around the row the run is currently executing.
        /// </summary>
        private static readonly Pen ActiveLinePen = new Pen(System.Drawing.Color.Blue, 3);

        /// <summary>
        /// Shared cells for phase labels and blanks, returned from elementAt as they are.
        /// </summary>
        private static readonly IGridCell PhaseIsothermalCell = new SimpleGridCell(CellType.Text, TextIsothermal );
        private static readonly IGridCell PhaseScanningCell = new SimpleGridCell(CellType.Text, TextScanning );
        private static readonly IGridCell EmptyCell = new SimpleGridCell(CellType.Text, string.Empty);

        /// <summary>
        /// Static formats shared by every instance. cellFormatAt overwrites their pattern, text
        /// colour and borders on each call, so a returned format describes only the most recently
        /// requested cell.
        /// </summary>
        private static SimpleCellFormat ISOTHERMAL_CELL_FORMAT;
        private static SimpleCellFormat SCANNING_CELL_FORMAT;
        private static SimpleCellFormat TEMPERATURE_CELL_FORMAT;
        private static SimpleCellFormat DURATION_CELL_FORMAT;
        private static SimpleCellFormat RATE_CELL_FORMAT;
        private static SimpleCellFormat NA_CELL_FORMAT;
                
        /// <summary>
        /// Builds each format from one blank base. All of them except NA right-align text and
        /// centre it vertically through one shared StringFormat, and only the duration format gets
        /// a format string.
        /// </summary>
        static TemperatureProfileMatrix()
        {
            SimpleCellFormat baseFormat = new SimpleCellFormat();

            StringFormat drawFormat = new StringFormat(StringFormat.GenericDefault);
            {
                drawFormat.Alignment = StringAlignment.Far;
                drawFormat.LineAlignment = StringAlignment.Center;
            }
            ISOTHERMAL_CELL_FORMAT = new SimpleCellFormat(baseFormat);
            {
                System.Drawing.Color colDarkGray = SystemColors.ControlDark;
                // Lightens ControlDark by 10 % per channel so isothermal phase cells differ from
                // scanning ones; a channel of 160 becomes 176.
                ISOTHERMAL_CELL_FORMAT.pattern = new SolidBrush(System.Drawing.Color.FromArgb((int)(colDarkGray.R * 1.1), (int)(colDarkGray.G * 1.1), (int)(colDarkGray.B * 1.1)));
                ISOTHERMAL_CELL_FORMAT.stringDrawFormat = drawFormat;
            }
            
            SCANNING_CELL_FORMAT = new SimpleCellFormat(baseFormat);
            {
                SCANNING_CELL_FORMAT.pattern = SystemBrushes.ControlDark;
                SCANNING_CELL_FORMAT.stringDrawFormat = drawFormat;
            }

            TEMPERATURE_CELL_FORMAT = new SimpleCellFormat(baseFormat);
            {
                TEMPERATURE_CELL_FORMAT.stringDrawFormat = drawFormat;
            }

            DURATION_CELL_FORMAT = new SimpleCellFormat(baseFormat);
            {
                DURATION_CELL_FORMAT.formatStr = FormatDuration;
                DURATION_CELL_FORMAT.stringDrawFormat = drawFormat;                
            }

            RATE_CELL_FORMAT = new SimpleCellFormat(baseFormat);
            {
                RATE_CELL_FORMAT.stringDrawFormat = drawFormat;                
            }

            // NA marks cells that don't apply to a phase, such as temperature on scanning rows and
            // rate on isothermal rows; cellFormatAt never replaces its pattern.
            NA_CELL_FORMAT = new SimpleCellFormat(baseFormat);
            {
                NA_CELL_FORMAT.pattern = SystemBrushes.ControlDark;
            }
        }

        public TemperatureProfileMatrix(TemperatureProfile profile)
        {
            this.profile = profile;

            // The controls exist from construction on, so rowHeightAt and GetCellEditor can use
            // them at once.
            Init();
        }

        private void Init()
        {
            cellComboBox = new FormattedComboBox();
            cellComboBox.WantTab = true;
            cellComboBox.WantReturn = true;

            // The edit has no border of its own; TemperatureCellEditor.Bounds insets it by the 3D
            // border width instead.
            cellEdit = new FormattedEdit();
            cellEdit.BorderStyle = BorderStyle.None;
            cellEdit.WantTab = true;
            cellEdit.WantReturn = true;
        }

        /// <summary>
        /// Checking only the combo box is enough because Init creates both controls together;
        /// rowHeightAt before its first measurement and GetCellEditor need the controls, so neither
        /// may run after this.
        /// </summary>
        public void Dispose()
        {
            if (cellComboBox != null)
            {
                cellComboBox.Dispose();
                cellEdit.Dispose();
                cellComboBox = null;
                cellEdit = null;
            }
        }

        public TemperatureProfileIterator.State IteratorState {
            get {
                return iteratorState;
            }
            set {
                // If the assigned value compares equal to the stored one, no notice is sent, even
                // if its progress has moved on.
                if (iteratorState != value) {
                    iteratorState = value;

                    // Once the run is cleared or finished, format listeners get a notice from the
                    // origin with -1 extents, so borders drawn for the active row can be redrawn
                    // plainly.
                    if(iteratorState == null || iteratorState.IsEnded)
                        formatMulticaster.dataChanged(0, 0, -1, -1);

                    if(iteratorState != null && iteratorState.IsStarted) {
                        // Starts one row above the active row, matching UpdateCellBorders. Entry k
                        // scans on row 2k-1 and holds on row 2k, so for k = 2 the notice starts at
                        // row 2 while scanning and at row 3 while holding.
                        int row = iteratorState.CurrentIndex * 2 - 1;
                        if(iteratorState.CurrentPhase == TemperatureProfilePhase.Scanning)
                            --row;

                        // Three rows across all columns: the active row and its two neighbours,
                        // whose shared borders carry the highlight.
                        formatMulticaster.dataChanged(row, 0, (NUM_COLUMNS - 1), (NUM_COLUMNS));

                    }
                }
            }
        }

        public bool ReadOnly {
            get {
                return readOnly;
            }
            set {
                if (readOnly != value) {
                    readOnly = value;

                    // readOnly has already changed here, so turning the matrix read-only makes
                    // endEdit drop the pending copy instead of storing it.
                    if(currentEditCell != null)
                        endEdit(currentEditCell);
                }
            }
        }

        public void Lock() {
        }

        public void Unlock() {
        }


        /// <summary>
        /// Checks the edit copy if that entry is being edited. A negative index counts as complete
        /// so the first entry can always be added; an index past the list counts as incomplete.
        /// </summary>
        private bool IsComplete(int index) {
            if(index < 0)
                return true;

            if(index >= profile.Entries.Count)
                return false;

            TemperatureProfileEntry entry = profile.Entries[index];
            if(currentEditCell != null && currentEditCell.entry == entry)
                entry = currentEditCell.newEntry;

            return entry.IsComplete;
        }

        /// <summary>
        /// Returns the entry as the grid currently shows it, preferring the edit copy; unlike
        /// elementAt, it matches the edit by index and not by reference, and the index must lie
        /// inside the list.
        /// </summary>
        internal TemperatureProfileEntry InternalGetEntry(int index) {
            TemperatureProfileEntry entry = profile.Entries[index];
            if(currentEditCell != null && currentEditCell.EntryIndex == index)
                entry = currentEditCell.newEntry;

            return entry;
        }

        internal int InternalNumEntries {
            get {
                return profile.Entries.Count;
            }
        }

        /// <summary>
        /// Builds the cells of an isothermal row; the rate column stays empty because a hold has no
        /// rate.
        /// </summary>
        private IGridCell getIsoThermalElement(TemperatureProfileEntry entry, int col) {
            switch(col) {
                case COL_PHASE:
                    // Phase is isothermal
                    return PhaseIsothermalCell;
                case COL_TEMPERATURE:
                    // Temperature
                    if(entry.HasTemperature)
                        return new SimpleGridCell(CellType.Number, new CDouble(entry.Temperature));
                    else if(entry.UseInitialTemperature)
                        return new SimpleGridCell(CellType.Text, TextInitial);
                    else
                        return new SimpleGridCell(CellType.Number);
                case COL_DURATION:
                    // Isotherm Duration
                    if(entry.HasIsoThermalDuration) {
                        // With a wait time added, the duration becomes text: the hold duration,
                        // then the wait in "(+…)", both written in FormatDuration.
                        if(entry.HasWaitDuration) {
                            string isoDuration = NumberConvert.DoubleToString(entry.IsoThermalDuration, FormatDuration);
                            string waitDuration = NumberConvert.DoubleToString(entry.WaitDuration, FormatDuration);

                            return new SimpleGridCell(CellType.Text, string.Format("{0} (+{1})", isoDuration, waitDuration));
                        } else
                            return new SimpleGridCell(CellType.Number, new CDouble(entry.IsoThermalDuration));
                    } else if(entry.UseManualIsoThermalDuration)
                        return new SimpleGridCell(CellType.Text, TextManual);
                    else
                        return new SimpleGridCell(CellType.Number);
                default:
                    // Scan Rate
                    return EmptyCell;
            }
        }

        /// <summary>
        /// Builds the cells of a scanning row. Duration and rate depend on the previous entry as
        /// well, and when only one of them can be derived, the other shows Unknown.
        /// </summary>
        private IGridCell getScanningElement(TemperatureProfileEntry entry, TemperatureProfileEntry prevEntry, int col) {
            switch(col) {
                case COL_PHASE:
                    // Phase is scanning
                    return PhaseScanningCell;
                case COL_DURATION:
                    // Scan Duration
                    if(entry.UseFastestScanRate) {
                        if(entry.HasExecutedScanDuration) {
                            string executedScanDuration = NumberConvert.DoubleToString(entry.ExecutedScanDuration, FormatDuration);
                            return new SimpleGridCell(CellType.Text, string.Format("{0} ({1})", TextShortest, executedScanDuration));
                        } else
                            return new SimpleGridCell(CellType.Text, TextShortest);
                    } else if(entry.CanCalculateScanDuration(prevEntry)) {
                        if(entry.HasExecutedScanDuration) {
                            // The derived duration comes first, then what the executed time
                            // exceeds it by: a derived 7200 and an executed 9000 show 7200 and
                            // then (+1800), each written in FormatDuration.
                            double waitTime = entry.GetScanDuration(prevEntry);
                            double executeTime = entry.ExecutedScanDuration - waitTime;

                            string executedScanDuration = NumberConvert.DoubleToString(executeTime, FormatDuration);
                            string waitDuration = NumberConvert.DoubleToString(waitTime, FormatDuration);
                            return new SimpleGridCell(CellType.Text, string.Format("{0} (+{1})", waitDuration, executedScanDuration));
                        } else
                            return new SimpleGridCell(CellType.Number, new CDouble(entry.GetScanDuration(prevEntry)));
                    } else if(entry.CanCalculateScanRate(prevEntry))
                        return new SimpleGridCell(CellType.Text, TextUnknown);
                    else
                        return new SimpleGridCell(CellType.Number);
                case COL_RATE:
                    // Scan Rate
                    if(entry.UseFastestScanRate)
                        return new SimpleGridCell(CellType.Text, TextFastest);
                    else if(entry.CanCalculateScanRate(prevEntry))
                        return new SimpleGridCell(CellType.Number, new CDouble(entry.GetScanRate(prevEntry) * 3600.0));
                    else if(entry.CanCalculateScanDuration(prevEntry))
                        return new SimpleGridCell(CellType.Text, TextUnknown);
                    else
                        return new SimpleGridCell(CellType.Number);
                default:
                    // Temperature
                    return EmptyCell;
            }
        }

        /// <summary>
        /// Row 0 is entry 0's hold; after that, rows 2k-1 and 2k are entry k's scan and hold, so
        /// row 5 is entry 3 scanning and row 6 is entry 3 isothermal. The entry and its predecessor
        /// are both replaced by the edit copy, matched by reference, so a temperature being typed
        /// updates the scan row below at once.
        /// </summary>
        public IGridCell elementAt(int x, int y) {
            TemperatureProfilePhase phase = (TemperatureProfilePhase)(((y + 1) & 1)); // 0 if scanning, 1 if isothermal
            int entryIndex = (y + 1) / 2;

            if(y >= 0 && entryIndex < profile.Entries.Count) {
                TemperatureProfileEntry entry = profile.Entries[entryIndex];
                if(currentEditCell != null && currentEditCell.entry == entry)
                    entry = currentEditCell.newEntry;

                if(phase == TemperatureProfilePhase.Isothermal) 
                    return getIsoThermalElement(entry, x);
                else {
                    // A scanning row has an odd number, so entryIndex is at least 1 here and the
                    // previous entry exists.
                    TemperatureProfileEntry prevEntry = profile.Entries[entryIndex - 1];
                    if(currentEditCell != null && currentEditCell.entry == prevEntry)
                        prevEntry = currentEditCell.newEntry;

                    return getScanningElement(entry, prevEntry, x);
                }
            } else if(entryIndex == profile.Entries.Count) {
                if(readOnly || (iteratorState != null && iteratorState.IsEnded))
                    return null;
                bool prevComplete = IsComplete(entryIndex - 1);
                if(prevComplete) {
                    if(x == COL_PHASE) {
                        if(phase == TemperatureProfilePhase.Scanning)
                            return PhaseScanningCell;
                        else
                            return PhaseIsothermalCell;
                    } else
                        return EmptyCell;
                }
            }
            return null;
        }

        /// <summary>
        /// Any column outside the four gets an empty header.
        /// </summary>
        public RichString ColHeaderAt(int x) {
            if(x >= 0 && x < Headers.Length)
                return Headers[x];
            else
                return RichString.Empty;
        }

        /// <summary>
        /// Both rows of an entry show its list index: rows 1 and 2 show 1, and row 0 shows 0.
        /// </summary>
        public RichString RowHeaderAt(int y) {
            return RichString.FromPlainText(((y + 1) / 2).ToString());
        }

        /// <summary>
        /// One hold row for the first entry, two rows for each later entry, plus the two append
        /// rows: 3 entries give 5 + 2 = 7 rows, and an empty profile gives 1 row.
        /// </summary>
        public SizeI getSize() {
            return new SizeI(NUM_COLUMNS, ((profile.Entries.Count * 2) - 1) + 2); 
        }

        public bool getExpandHorizontally() {
            return false;
        }

        public bool getExpandVertically() {
            return true;
        }

        /// <summary>
        /// The cell handed to the grid during an edit. It records where the edit is and keeps
        /// newEntry, built from the original through new TemperatureProfileEntry(entry); edits
        /// change only newEntry, and endEdit stores it in the original's place.
        /// </summary>
        private sealed class CustomEditCell : IGridCell {
            internal TemperatureProfileEntry entry;
            internal TemperatureProfileEntry prevEntry;
            internal int col;
            internal int row;
            internal TemperatureProfilePhase phase;
            internal TemperatureProfileEntry newEntry;

            internal CustomEditCell(TemperatureProfileEntry entry, TemperatureProfileEntry prevEntry, int col, int row, TemperatureProfilePhase phase) {
                this.entry = entry;
                this.prevEntry = prevEntry;
                this.col = col;
                this.row = row;
                this.phase = phase;

                newEntry = new TemperatureProfileEntry(entry);
            }

            public CellType getType() {
                return CellType.UserDefined;
            }

            /// <summary>
            /// Carries no data of its own; elementAt reads newEntry instead.
            /// </summary>
            public object getData() {
                return null;
            }

            /// <summary>
            /// Uses the same row-to-entry mapping as elementAt, so rows 3 and 4 give entry 2.
            /// </summary>
            internal int EntryIndex {
                get {
                    return (row + 1) / 2;
                }
            }
        }

        /// <summary>
        /// Wraps one of the shared controls for one edit. Each change in the control is written at
        /// once into the cell's newEntry, and the grid is told which rows to redraw. Dispose has to
        /// run before the next editor reuses the control, since it detaches this editor's handlers.
        /// </summary>
        private class TemperatureCellEditor : ICustomCellEditor, IDisposable {
            private TemperatureProfileMatrix owner;
            internal FormattedComboBox cellComboBox;
            internal FormattedEdit cellEdit;
            internal CustomEditCell cell;
            /// <summary>
            /// Set by the first change notice from the control and never reset.
            /// </summary>
            internal bool modified = false;

            public event EventHandler LostFocus;
            public event KeyPressEventHandler KeyPress;

            internal TemperatureCellEditor(TemperatureProfileMatrix owner, FormattedComboBox cellComboBox, CustomEditCell cell) {
                this.owner = owner;
                this.cellComboBox = cellComboBox;
                this.cell = cell;

                cellComboBox.LostFocus += new EventHandler(ctrl_lostFocus);
                cellComboBox.Modified += new EventHandler(ctrl_modified);
                cellComboBox.KeyPress += new KeyPressEventHandler(ctrl_keyPress);

                UpdateEditFormat();
            }

            internal TemperatureCellEditor(TemperatureProfileMatrix owner, FormattedEdit cellEdit, CustomEditCell cell) {
                this.owner = owner;
                this.cellEdit = cellEdit;
                this.cell = cell;

                cellEdit.LostFocus += new EventHandler(ctrl_lostFocus);
                cellEdit.TextChanged += new EventHandler(ctrl_modified);
                cellEdit.KeyPress += new KeyPressEventHandler(ctrl_keyPress);

                UpdateEditFormat();
            }

            /// <summary>
            /// Reading the format also recomputes completeness shading and lock colour. Transparent
            /// text marks an editable cell and falls back to the provider's fore colour, and the
            /// pattern must be a SolidBrush because its colour is read through a cast.
            /// </summary>
            private void UpdateEditFormat() {
                ICellFormat cellFormat = owner.cellFormatAt(cell.col, cell.row);
                Color textColor = cellFormat.getTextColor();
                if(textColor == Color.Transparent)
                    textColor = owner.propertiesProvider.ForeColor;

                if(cellComboBox != null) {
                    cellComboBox.BackColor = ((SolidBrush)cellFormat.getPattern()).Color;
                    cellComboBox.ForeColor = textColor;
                } else {
                    cellEdit.EditColor = ((SolidBrush)cellFormat.getPattern()).Color;
                    cellEdit.ForeColor = textColor;
                }
            }

            /// <summary>
            /// Removing works with newly built delegates because delegates to the same method and
            /// target compare equal.
            /// </summary>
            private void ReleaseCtrl() {
                if(cellComboBox != null) {
                    cellComboBox.LostFocus -= new EventHandler(ctrl_lostFocus);
                    cellComboBox.Modified -= new EventHandler(ctrl_modified);
                    cellComboBox.KeyPress -= new KeyPressEventHandler(ctrl_keyPress);
                } else {
                    cellEdit.LostFocus -= new EventHandler(ctrl_lostFocus);
                    cellEdit.TextChanged -= new EventHandler(ctrl_modified);
                    cellEdit.KeyPress -= new KeyPressEventHandler(ctrl_keyPress);
                }
            }

            public System.Drawing.Rectangle Bounds {
                get {
                    if(cellComboBox == null)
                        return cellEdit.Bounds;
                    else
                        return cellComboBox.Bounds;
                }
                set {

                    if(cellComboBox != null) {
                        // The region clips two pixels off every side of the combo box, so only its
                        // inner part shows inside the cell.
                        cellComboBox.Region = new Region(new System.Drawing.Rectangle(2, 2, value.Width - 4, value.Height - 4));
                        cellComboBox.Bounds = value;
                    } else {
                        // Reading Handle makes sure the edit exists. Its height is then set to 0
                        // and read back, and that height centres it vertically, while the sides
                        // are inset by the 3D border width.
                        IntPtr temp = cellEdit.Handle;
                        cellEdit.Height = 0;
                        
                        cellEdit.Bounds = new System.Drawing.Rectangle(value.X + SystemInformation.Border3DSize.Width, value.Y + ((value.Height - cellEdit.Height ) / 2), value.Width - (SystemInformation.Border3DSize.Width * 2), value.Height);
                    }
                }
            }
            /// <summary>
            /// Focus loss is passed on only when the combo box no longer reports Focused; the plain
            /// edit always passes it on.
            /// </summary>
            private void ctrl_lostFocus(object source, EventArgs e) {
                if(cellComboBox == null || !cellComboBox.Focused)
                    if(LostFocus != null)
                        LostFocus(this, e);
            }

            private void ctrl_keyPress(object source, KeyPressEventArgs e) {
                if(KeyPress != null)
                    KeyPress(this, e);
            }

            /// <summary>
            /// Writes the control's current value into newEntry. hasChanged records whether a value
            /// appeared or disappeared or a special option was chosen, which can change
            /// completeness and derived cells; changing one number to another leaves it false. In
            /// the combo box, SelectedIndex 0 is the single special item added by GetCellEditor,
            /// and a negative index means a typed value or Undefined.
            /// </summary>
            private void ctrl_modified(object source, EventArgs e) {
                modified = true;
                bool hasChanged = false;

                TemperatureProfileEntry entry = cell.newEntry;
                if(cell.phase == TemperatureProfilePhase.Isothermal && cell.col == COL_TEMPERATURE) {
                    // Read before the change, so a first value given to a fresh entry can be
                    // detected below.
                    bool isEmpty = entry.IsEmpty;

                    bool isSpecial = false;
                    if(cellComboBox != null) {
                        if(cellComboBox.SelectedIndex < 0) {
                            if(cellComboBox.Undefined) {
                                hasChanged = entry.HasTemperature;
                                entry.ClearTemperature();
                            } else {
                                hasChanged = !entry.HasTemperature;
                                entry.Temperature = cellComboBox.Value;
                                isSpecial = true;
                            }
                        } else {
                            hasChanged = (!entry.UseInitialTemperature || !entry.HasTemperature);
                            entry.UseInitialTemperature = true;
                            isSpecial = true;
                        }
                    } else {
                        if(cellEdit.Undefined) {
                            hasChanged = entry.HasTemperature;
                            entry.ClearTemperature();
                        } else {
                            hasChanged = !entry.HasTemperature;
                            entry.Temperature = cellEdit.Value;
                            isSpecial = true;
                        }
                    }


                    // A temperature, typed or Initial, given to an empty entry also turns on
                    // manual hold duration and the fastest scan rate, and always counts as a
                    // change.
                    if(isEmpty) {
                        if(isSpecial) {
                            entry.UseManualIsoThermalDuration = true;
                            entry.UseFastestScanRate = true;
                            hasChanged = true;
                        }
                    }

                    // The scan row above depends on this temperature, so its duration and rate
                    // cells (two columns from COL_DURATION) are refreshed; the first entry has no
                    // scan row.
                    if(cell.row > 0)
                        owner.matrixMulticaster.dataChanged(cell.row - 1, COL_DURATION, 1, 2);
                    
                } else if(cell.phase == TemperatureProfilePhase.Scanning && cell.col == COL_DURATION) {
                    // GetCellEditor uses the combo box for every duration and rate, so
                    // cellComboBox is never null in this branch or the next two.
                    if(cellComboBox.SelectedIndex < 0) {
                        if(cellComboBox.Undefined) {
                            hasChanged = entry.CanCalculateScanDuration(null);
                            entry.ClearScanDuration();
                        } else {
                            hasChanged = !entry.CanCalculateScanDuration(null);
                            entry.ScanDuration = cellComboBox.Value;
                        }
                    } else {
                        hasChanged = (!entry.UseShortestScanDuration || !entry.CanCalculateScanDuration(null));
                        entry.UseShortestScanDuration = true;
                    }

                    // The rate in the same row is derived from the duration, so it is redrawn.
                    owner.matrixMulticaster.dataChanged(cell.row, COL_RATE, 1, 1);
                } else if(cell.phase == TemperatureProfilePhase.Isothermal && cell.col == COL_DURATION) {
                    if(cellComboBox.SelectedIndex < 0) {
                        if(cellComboBox.Undefined) {
                            hasChanged = entry.HasIsoThermalDuration;
                            entry.ClearIsoThermalDuration();
                        } else {
                            hasChanged = !entry.HasIsoThermalDuration;
                            cell.newEntry.IsoThermalDuration = cellComboBox.Value;
                        }
                    } else {
                        hasChanged = ( !entry.HasIsoThermalDuration || !entry.UseManualIsoThermalDuration );
                        cell.newEntry.UseManualIsoThermalDuration = true;
                    }
                } else if(cell.phase == TemperatureProfilePhase.Scanning && cell.col == COL_RATE) {
                    if(cellComboBox.SelectedIndex < 0) {
                        if(cellComboBox.Undefined) {
                            hasChanged = entry.CanCalculateScanRate(null);
                            entry.ClearScanRate();
                        } else {
                            hasChanged = !entry.CanCalculateScanRate(null);
                            // Typed per hour and stored per second, so 36 becomes 0.01.
                            cell.newEntry.ScanRate = cellComboBox.Value / 3600.0;
                        }
                    } else {
                        hasChanged = (!entry.CanCalculateScanRate(null) || !entry.UseFastestScanRate);
                        cell.newEntry.UseFastestScanRate = true;
                    }
                    // The duration in the same row is derived from the rate, so it is redrawn.
                    owner.matrixMulticaster.dataChanged(cell.row, COL_DURATION, 1, 1);
                }

                // Completeness may have changed, so the editor is recoloured and four rows across
                // all columns are redrawn, starting at the entry's scan row (row 0 for the first
                // entry). Editing row 4 redraws rows 3 to 6, which includes the next entry's scan
                // row.
                if(hasChanged) {
                    UpdateEditFormat();
                    int rowStart = cell.row;
                    if(cell.phase == TemperatureProfilePhase.Isothermal && rowStart > 0)
                        rowStart--;
                    owner.matrixMulticaster.dataChanged(rowStart, COL_PHASE, NUM_COLUMNS, NUM_COLUMNS);
                }
            }

            public bool Focus() {
                if(cellComboBox != null) {
                    if(cellComboBox.Focused)
                        return true;

                    return cellComboBox.Focus();
                }
                return cellEdit.Focus();
            }

            public bool Visible {
                get {
                    if(cellComboBox == null)
                        return cellEdit.Visible;
                    else
                        return cellComboBox.Visible;
                }
                set {
                    if(cellComboBox != null)
                        cellComboBox.Visible = value;
                    else
                        cellEdit.Visible = value;
                }
            }

            public Control Parent {
                get {
                    if(cellComboBox == null)
                        return cellEdit.Parent;
                    else
                        return cellComboBox.Parent;
                }
                set {
                    if(cellComboBox != null)
                        cellComboBox.Parent = value;
                    else
                        cellEdit.Parent = value;
                }
            }

            public bool Modified {
                get {
                    return modified;
                }
            }

            public bool Focused {
                get {
                    if(cellComboBox == null)
                        return cellEdit.Focused;
                    else
                        return cellComboBox.Focused;
                }
            }

            public IGridCell CellData {
                get {
                    return cell;
                }
            }

            /// <summary>
            /// Only detaches from the shared control; the control stays alive for the next edit.
            /// </summary>
            public void Dispose() {
                ReleaseCtrl();
            }
        }

        /// <summary>
        /// The single edit in progress, or null; elementAt and IsComplete read its newEntry in
        /// place of the stored entry.
        /// </summary>
        private CustomEditCell currentEditCell;

        /// <summary>
        /// Returns a CustomEditCell, or null when the cell can't be edited: the matrix is
        /// read-only, the run has ended, the run has passed the entry, or the cell is the scan row
        /// or temperature of the entry being run. Starting a second edit before endEdit throws.
        /// </summary>
        public IGridCell startEdit(int x, int y) {
            if(readOnly)
                return null;

            if(currentEditCell != null)
                throw new InvalidOperationException("Cannot start edit while another edit hasn't been ended");

            TemperatureProfilePhase phase = (TemperatureProfilePhase)(((y + 1) & 1)); // 0 if scanning, 1 if isothermal
            int entryIndex = (y + 1) / 2;

            if(iteratorState != null) {
                if(iteratorState.IsEnded)
                    return null;

                if(iteratorState.IsStarted) {
                    if(iteratorState.CurrentIndex > entryIndex)
                        return null;
                    else if(iteratorState.CurrentIndex == entryIndex) {
                        if(phase == TemperatureProfilePhase.Scanning || x == COL_TEMPERATURE)
                            return null;                        
                    }
                }
            }

            // Starting an edit in an append row first appends an empty entry, provided the last
            // one is complete, so the row turns into a real entry.
            if(entryIndex == profile.Entries.Count) {
                // Add a new entry when reaching last row
                bool lastComplete = IsComplete(entryIndex - 1);
                if(lastComplete) {
                    profile.Entries.Add(new TemperatureProfileEntry());
                }
            }

            
            if(y >= 0 && entryIndex < profile.Entries.Count) {
                TemperatureProfileEntry entry = profile.Entries[entryIndex];
                // Entry 0 has no predecessor, and scan rows always have entryIndex of at least 1.
                TemperatureProfileEntry prevEntry = (entryIndex > 0) ? profile.Entries[entryIndex - 1] : null;

                // Editable cells are the temperature on hold rows, the duration on both row kinds
                // and the rate on scan rows; the phase column matches no case, so null is
                // returned.
                switch(x) {
                    case COL_TEMPERATURE:
                        if(phase == TemperatureProfilePhase.Scanning)
                            return null;
                        currentEditCell = new CustomEditCell(entry, prevEntry, x, y, phase);
                        break;
                    case COL_DURATION:
                        currentEditCell = new CustomEditCell(entry, prevEntry, x, y, phase);
                        break;
                    case COL_RATE:
                        if(phase == TemperatureProfilePhase.Isothermal)
                            return null;

                        currentEditCell = new CustomEditCell(entry, prevEntry, x, y, phase);
                        break;
                }

                return currentEditCell;
            }
            return null;
        }
                
        /// <summary>
        /// Stores newEntry at its index unless the matrix is read-only or the run has since reached
        /// or passed that part, in which case the changes are dropped. The edit is cleared on every
        /// path, including a null cell.
        /// </summary>
        public void endEdit(IGridCell cell) {
            if(cell != null) {
                if(readOnly) {
                    currentEditCell = null;
                    return;
                }
                
                CustomEditCell cec = (CustomEditCell)cell;

                if(iteratorState != null) {
                    if(iteratorState.IsStarted) {
                        // The run may have moved on while the user was editing, so the lock rules
                        // of startEdit are checked again.
                        if(iteratorState.CurrentIndex >  cec.EntryIndex) {
                            currentEditCell = null;
                            return;
                        } else if(iteratorState.CurrentIndex ==  cec.EntryIndex) {
                            if(cec.phase == TemperatureProfilePhase.Scanning || cec.col == COL_TEMPERATURE) {
                                currentEditCell = null;
                                return;                        
                            }
                        }
                    }
                    if(iteratorState.IsEnded) {
                        currentEditCell = null;
                        return;
                    }
                }

                // The edit copy takes the original's place in the list; the original object itself
                // is never changed by an edit.
                profile.Entries[cec.EntryIndex] = cec.newEntry;
            }

            currentEditCell = null;
        }


        public bool startUpdate() {
            return true;
        }

        public void endUpdate() {
        }

        /// <summary>
        /// Adding or removing a listener of either kind may attach or detach the profile handlers.
        /// </summary>
        public void AddMatrixListener(IEventListener listener) {
            matrixMulticaster.addListener(listener);
            UpdateListeners();
        }

        public void RemoveMatrixListener(IEventListener listener) {
            matrixMulticaster.removeListener(listener);
            UpdateListeners();
        }

        /// <summary>
        /// An entry added at index i fills scan row 2i-1 and hold row 2i, so index 3 redraws rows 5
        /// and 6 after the size notice.
        /// </summary>
        private void profile_ElementAdded(System.Object source, ElementEventArgs e) {
            matrixMulticaster.sizeChanged();
            int row = e.Index * 2 - 1;

            matrixMulticaster.dataChanged(row, COL_PHASE, 2, NUM_COLUMNS);
        }

        /// <summary>
        /// Every row from the removed entry's scan row down to the last append row shifts up;
        /// removing index 1 and leaving 3 entries redraws rows 1 to 6.
        /// </summary>
        private void profile_ElementRemoved(System.Object source, ElementEventArgs e) {
            matrixMulticaster.sizeChanged();
            int row = e.Index * 2 - 1;
            int rowEnd = profile.Entries.Count * 2 - 1 + 2;
            matrixMulticaster.dataChanged(row, COL_PHASE, rowEnd - row, NUM_COLUMNS);
        }

        /// <summary>
        /// A replaced entry affects its own rows and the next entry's scan. Index 2 redraws rows 1
        /// to 6, from the previous entry's scan row to the next entry's hold row, and index 0 is
        /// clamped to rows 0 to 2.
        /// </summary>
        private void profile_ElementSet(System.Object source, ElementSetEventArgs e) {
            int row = Math.Max(0, (e.Index - 1) * 2 - 1);
            int rowEnd = ((e.Index + 1) * 2) + 1;

            matrixMulticaster.dataChanged(row, COL_PHASE, rowEnd - row, NUM_COLUMNS);
        }

        public void setDefaultFormatProvider(IDefaultGridPropertiesProvider provider) {
            propertiesProvider = provider;
        }

        /// <summary>
        /// Resets the four border slots to the normal pen, then during a run puts the thick pen
        /// around the active row. The row itself gets slots 1 and 3, the row above slot 3 and the
        /// row below slot 1, and the first and last columns also get slots 0 and 2.
        /// </summary>
        private void UpdateCellBorders(int x, int y, SimpleCellFormat cellFormat) {
            for(int i = 0; i < NUM_COLUMNS; ++i)
                cellFormat.borders[i] = SystemPens.WindowText;
                                                    
            if(iteratorState != null && !iteratorState.IsEnded ) {
                if(iteratorState.IsStarted && x >= COL_PHASE && x < NUM_COLUMNS) {
                    // The active row is scan row 2k-1, or hold row 2k while holding, the same rows
                    // elementAt gives entry k.
                    int row = iteratorState.CurrentIndex * 2 - 1;
                    if(iteratorState.CurrentPhase == TemperatureProfilePhase.Isothermal)
                        ++row;

                    if(y == row - 1) {
                        cellFormat.borders[3] = ActiveLinePen;
                    } else if(y == row) {
                        cellFormat.borders[1] = ActiveLinePen;
                        cellFormat.borders[3] = ActiveLinePen;
                        if(x == COL_PHASE)
                            cellFormat.borders[0] = ActiveLinePen;
                        if(x == COL_RATE)
                            cellFormat.borders[2] = ActiveLinePen;
                    } else if(y == row + 1) {
                        cellFormat.borders[1] = ActiveLinePen;
                    }

                }
            }

        }

        /// <summary>
        /// Picks the static format by column and phase. For value cells it then sets shading by
        /// completeness and text colour by the same lock rules as startEdit, and finally sets the
        /// borders; the returned object is shared and is overwritten by the next call.
        /// </summary>
        public ICellFormat cellFormatAt(int x, int y) {
            if(x < COL_PHASE || x >= NUM_COLUMNS)
                return null;

            TemperatureProfilePhase phase = (TemperatureProfilePhase)(((y + 1) & 1)); // 0 if scanning, 1 if isothermal
            int entryIndex = (y + 1) / 2;
            SimpleCellFormat cellFormat = null;

            switch(x) {
                case COL_PHASE:
                    cellFormat = (phase == TemperatureProfilePhase.Isothermal) ? ISOTHERMAL_CELL_FORMAT : SCANNING_CELL_FORMAT;
                    break;
                case COL_TEMPERATURE:
                    cellFormat = (phase == TemperatureProfilePhase.Isothermal) ? TEMPERATURE_CELL_FORMAT : NA_CELL_FORMAT;
                    break;
                case COL_DURATION:
                    cellFormat = DURATION_CELL_FORMAT;
                    break;
                case COL_RATE:
                    cellFormat = (phase == TemperatureProfilePhase.Isothermal) ? NA_CELL_FORMAT : RATE_CELL_FORMAT;
                    break;
            }

            
            // Phase and NA cells keep fixed shading. In the append rows the entry index lies past
            // the list, so those cells count as incomplete and get the intermediate pattern.
            if(cellFormat != null && cellFormat != NA_CELL_FORMAT && x != COL_PHASE ) {
                bool complete = IsComplete(entryIndex);
                if(!complete)
                    cellFormat.pattern = propertiesProvider.IntermediateCellPattern;
                else
                    cellFormat.pattern = propertiesProvider.DefaultCellPattern;

                bool isReadonly = readOnly;
                if(iteratorState != null) {
                    if(iteratorState.IsEnded) {
                        isReadonly = true;
                    } else if(iteratorState.IsStarted) {
                        if(iteratorState.CurrentIndex > entryIndex) {
                            isReadonly = true;
                        } else if(iteratorState.CurrentIndex == entryIndex) {
                            if(phase == TemperatureProfilePhase.Scanning || x == COL_TEMPERATURE) {
                                isReadonly = true;
                            }
                        }
                    }
                }
                if(isReadonly) {
                    // ControlDark text marks locked cells; Transparent is replaced by the
                    // provider's fore colour in TemperatureCellEditor.
                    cellFormat.textColor = SystemColors.ControlDark;
                } else {
                    cellFormat.textColor = Color.Transparent;
                }
                
            }

            UpdateCellBorders(x, y, cellFormat);
            return cellFormat;
        }

        /// <summary>
        /// Cells being edited use the same format as displayed ones.
        /// </summary>
        public ICellFormat cellEditFormatAt(int x, int y) {
            return cellFormatAt(x, y);
        }

        /// <summary>
        /// Widths are given as negative numbers: duration gets twice the magnitude of phase and
        /// temperature, and rate one and a half times.
        /// </summary>
        public float columnWidthAt(int x) {
            if(x == COL_DURATION)
                return -2;
            if(x == COL_RATE)
                return -1.5f;
            else
                return -1;
        }

        /// <summary>
        /// Measured once as the combo box height plus one, so the editor fits the row; Handle is
        /// read first so the control exists before its height is taken. Negative rows get -1.
        /// </summary>
        public float rowHeightAt(int y) {
            if(y >= 0) {
                if(rowHeight < 0) {
                    IntPtr temp = cellComboBox.Handle;
                    rowHeight = cellComboBox.Height + 1;
                }
                return rowHeight;
            } else
                return -1;
        }

        /// <summary>
        /// Attaches the profile handlers when the first listener of either kind arrives and
        /// detaches them when the last one goes, so the profile refers to this matrix only while
        /// someone listens.
        /// </summary>
        private void UpdateListeners() {
            if(!active) {
                if(formatMulticaster.numListeners() > 0 || matrixMulticaster.numListeners() > 0) {
                    active = true;

                    profile.ElementAdded += new ElementEventHandler(profile_ElementAdded);
                    profile.ElementRemoved += new ElementEventHandler(profile_ElementRemoved);
                    profile.ElementSet += new ElementSetEventHandler(profile_ElementSet);
                }
            } else {
                if(formatMulticaster.numListeners() == 0 && matrixMulticaster.numListeners() == 0) {
                    active = false;

                    profile.ElementAdded -= new ElementEventHandler(profile_ElementAdded);
                    profile.ElementRemoved -= new ElementEventHandler(profile_ElementRemoved);
                    profile.ElementSet -= new ElementSetEventHandler(profile_ElementSet);
                }
            }
        }

        public void AddFormatListener (IEventListener listener) {
            formatMulticaster.addListener (listener);
            UpdateListeners();
        }

        public void RemoveFormatListener (IEventListener listener) {
            formatMulticaster.removeListener (listener);
            UpdateListeners();
        }

        public void ClearFormatCache() {
        }

        public void onShow() {
        }

        public void onHide() {
        }

        public void Paint(System.Drawing.Graphics g, IGridCell cell, System.Drawing.Rectangle rect) {
        }

        /// <summary>
        /// Prepares the shared control for the cell startEdit returned and wraps it in a new
        /// TemperatureCellEditor. Each combo box gets exactly one item, the column's special
        /// option, so SelectedIndex 0 selects it; otherwise the stored value is loaded, or the
        /// control is set Undefined when there is none.
        /// </summary>
        public ICustomCellEditor GetCellEditor(IGridCell cell) {
            CustomEditCell cedit = (CustomEditCell)cell;
            bool isComboBox = true;

            switch(cedit.col) {
                case COL_TEMPERATURE:
                    if(cedit.phase == TemperatureProfilePhase.Isothermal) {
                        // Only the first entry offers Initial, so its temperature uses the combo
                        // box; the other hold temperatures use the plain edit.
                        if(cedit.row == 0) {
                            cellComboBox.NumberType = NumberType.Real;
                            cellComboBox.Format = FormatTemperature;

                            cellComboBox.Items.Clear();
                            cellComboBox.Items.Add(TextInitial);

                            if(cedit.entry.UseInitialTemperature) {
                                cellComboBox.SelectedIndex = 0;
                            } else {
                                cellComboBox.SelectedIndex = -1;
                                if(cedit.entry.HasTemperature)
                                    cellComboBox.Value  = cedit.entry.Temperature;
                                else
                                    cellComboBox.Undefined = true;
                            }
                        } else {
                            isComboBox = false;
                            cellEdit.NumberType = NumberType.Real;
                            cellEdit.Format = FormatTemperature;

                            if(cedit.entry.HasTemperature)
                                cellEdit.Value = cedit.entry.Temperature;
                            else
                                cellEdit.Undefined = true;
                        }
                    } else {                        
                        throw new InvalidOperationException("Internal error, cannot edit scanning temperature");
                    }
                    break;
                case COL_DURATION:
                    if(cedit.phase == TemperatureProfilePhase.Scanning) {
                        cellComboBox.NumberType = NumberType.Period;
                        cellComboBox.Format = FormatDuration;

                        cellComboBox.Items.Clear();
                        cellComboBox.Items.Add(TextShortest);

                        if(cedit.entry.UseShortestScanDuration) {
                            cellComboBox.SelectedIndex = 0;
                        } else {
                            cellComboBox.SelectedIndex = -1;
                            if(cedit.entry.CanCalculateScanDuration(cedit.prevEntry))
                                cellComboBox.Value  = cedit.entry.GetScanDuration(cedit.prevEntry);
                            else
                                cellComboBox.Undefined = true;
                        }
                    } else {
                        cellComboBox.NumberType = NumberType.Period;
                        cellComboBox.Format = FormatDuration;

                        cellComboBox.Items.Clear();
                        cellComboBox.Items.Add(TextManual);

                        if(cedit.entry.UseManualIsoThermalDuration) {
                            cellComboBox.SelectedIndex = 0;
                        } else {
                            cellComboBox.SelectedIndex = -1;
                            if(cedit.entry.HasIsoThermalDuration)
                                cellComboBox.Value  = cedit.entry.IsoThermalDuration;
                            else
                                cellComboBox.Undefined = true;
                        }
                    }
                    break;
                case COL_RATE:
                    if(cedit.phase == TemperatureProfilePhase.Scanning) {
                        cellComboBox.NumberType = NumberType.Real;
                        cellComboBox.Format = FormatRate;

                        cellComboBox.Items.Clear();
                        cellComboBox.Items.Add(TextFastest);

                        if(cedit.entry.UseFastestScanRate) {
                            cellComboBox.SelectedIndex = 0;
                        } else {
                            cellComboBox.SelectedIndex = -1;
                            if(cedit.entry.CanCalculateScanRate(cedit.prevEntry))
                                cellComboBox.Value  = cedit.entry.GetScanRate(cedit.prevEntry) * 3600.0;
                            else
                                cellComboBox.Undefined = true;
                        }
                    } else {
                        throw new InvalidOperationException("Internal error, cannot edit scanning temperature");
                    }
                    break;
            }

            if(isComboBox)
                return new TemperatureCellEditor(this, cellComboBox, cedit);
            else
                return new TemperatureCellEditor(this, cellEdit, cedit);
        }

        private enum NewValue {
            Normal,
            Special,
            Undefined
        }
    }
}
