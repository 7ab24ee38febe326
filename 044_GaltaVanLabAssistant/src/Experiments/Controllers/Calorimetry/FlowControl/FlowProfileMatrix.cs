/*
 * Presents a FlowProfile as an editable grid: entry i gets an isothermal row at y = 2i, each later
 * entry also gets a scanning row at y = 2i - 1 for the transition from entry i - 1, and two
 * trailing rows are used to append a new entry. elementAt and cellFormatAt build cells and formats
 * on demand from the profile, swapping in the pending copy held by currentEditCell so edits show
 * while they are typed. An edit runs startEdit, then GetCellEditor, which configures a shared
 * control and wraps it in a FlowCellEditor that writes changes into the copy, then endEdit, which
 * stores the copy in the profile unless editing is blocked. IteratorState locks rows a run has
 * reached and frames the current row in blue. Profile change events are hooked only while a matrix
 * or format listener is registered.
 */
using System;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Util.Event;

using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	/// <summary>
	/// One object serves as data source, format source and custom-editor factory, so all three
	/// share the edit state held in currentEditCell.
	/// </summary>
	public class FlowProfileMatrix : IGridMatrix, IGridFormatProvider, ICustomGridCellProvider
	{
		/// <summary>
		/// Column indices. Mixture has content only on isothermal rows and rate only on scanning
		/// rows; the other combination gets an empty cell and NA_CELL_FORMAT.
		/// </summary>
		private const int COL_PHASE = 0;
		private const int COL_MIXTURE = 1;
		private const int COL_DURATION = 2;
		private const int COL_RATE = 3;
		private const int NUM_COLUMNS = 4;

		private const string FormatDuration = "#d #h #m #s";
		private const string FormatRate = "0.00##";
		private const string FormatTemperature = "0.0###";

		private FlowProfile profile;
		private FlowProfileIterator.State iteratorState;
		/// <summary>
		/// -1 means the height has not been measured yet; rowHeightAt measures it once and caches
		/// it.
		/// </summary>
		private int rowHeight = -1;
		private bool readOnly = false;

		/// <summary>
		/// matrixMulticaster carries cell and size changes to matrix listeners; formatMulticaster
		/// carries format-only changes, such as moving the iterator highlight.
		/// </summary>
		private MatrixMulticaster matrixMulticaster = new MatrixMulticaster();
		private MatrixMulticaster formatMulticaster = new MatrixMulticaster();

		/// <summary>
		/// True while this object is subscribed to the profile's element events; UpdateListeners
		/// keeps it in step with the listener counts.
		/// </summary>
		private bool active;

		private static readonly RichString[] Headers;
		private static readonly string TextIsothermal = "Constant";
		private static readonly string TextScanning = "Scanning";
		private static readonly string TextUnknown = "Unknown";
		private static readonly string TextInitial = "Initial";
		private static readonly string TextShortest = "Shortest";
		private static readonly string TextFastest = "Fastest";
		private static readonly string TextManual = "Manual";

		public FlowProfileMatrix(FlowProfile profile)
		{
			this.profile = profile;
			this.Init();
		}

		private void Init()
		{
			// The combo box and the text edit are created once per matrix and shared by every
			// FlowCellEditor; GetCellEditor reconfigures them for each edit.
			this.cellComboBox = new FormattedComboBox();
			this.cellComboBox.WantTab = true;
			this.cellComboBox.WantReturn = true;

            this.cellEdit = new FormattedEdit();
			this.cellEdit.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.cellEdit.WantTab = true;
			this.cellEdit.WantReturn = true;
		}

		public void Dispose()
		{
			// Both controls are created together in Init, so checking the combo box alone covers
			// both.
			if (this.cellComboBox != null)
			{
				this.cellComboBox.Dispose();
                this.cellEdit.Dispose();
				this.cellComboBox = null;
                this.cellEdit = null;
			}
		}

		public FlowProfileIterator.State IteratorState
		{
			get
			{
				return this.iteratorState;
			}
			set
			{
				// Repaints only on an actual change of state object.
				if (this.iteratorState != value)
				{
					this.iteratorState = value;
					// When there is no state or the run has ended, the highlight and greyed text
					// can disappear anywhere, so a refresh from (0,0) with -1 extents is sent.
					if (this.iteratorState == null || this.iteratorState.IsEnded)
					{
						this.formatMulticaster.dataChanged(0, 0, -1, -1);
					}

					if (this.iteratorState != null && this.iteratorState.IsStarted)
					{
						// Three rows are refreshed because the highlight also touches the borders
						// of the rows above and below. Example: CurrentIndex 2 gives row 3, or row
						// 2 in the scanning phase, and rows 2 to 4 are refreshed across all four
						// columns.
						int row = 2 * this.iteratorState.CurrentIndex - 1;
						if (this.iteratorState.CurrentPhase == FlowProfilePhase.Scanning)
						{
							row--;
						}
						this.formatMulticaster.dataChanged(row, 0, 3, 4);
					}
				}
			}
		}

		public bool ReadOnly
		{
			get
			{
				return this.readOnly;
			}
			set
			{
				if (this.readOnly != value)
				{
					this.readOnly = value;
					// readOnly is already updated when endEdit runs, so switching to read-only
					// discards the pending edit and switching back to writable commits it.
					if (this.currentEditCell != null)
					{
						this.endEdit(this.currentEditCell);
					}
				}
			}
		}

		public void Lock()
		{
		}

		public void Unlock()
		{
		}

		/// <summary>
		/// An index below zero counts as complete, so the empty profile still offers the append
		/// rows. An index at or past the end counts as incomplete, which gives the append rows the
		/// intermediate pattern. A pending edit of the entry is judged instead of the stored entry.
		/// </summary>
		private bool IsComplete(int index)
		{
			if (index < 0)
			{
				return true;
			}

			if (index >= this.profile.Entries.Count)
			{
				return false;
			}

			FlowProfileEntry entry = this.profile.Entries[index];
			if (this.currentEditCell != null && this.currentEditCell.entry == entry)
			{
				entry = this.currentEditCell.newEntry;
			}

			return entry.IsComplete;
		}

		/// <summary>
		/// Returns the pending copy when the entry at this index is being edited, so callers see
		/// the values being typed.
		/// </summary>
		internal FlowProfileEntry InternalGetEntry(int index)
		{
			FlowProfileEntry entry = this.profile.Entries[index];
			if (this.currentEditCell != null && this.currentEditCell.EntryIndex == index)
			{
				entry = this.currentEditCell.newEntry;
			}

			return entry;
		}

		internal int InternalNumEntries
		{
			get
			{
				return this.profile.Entries.Count;
			}
		}

		/// <summary>
		/// Builds an isothermal-row cell. Numbers go into Locked cells as CDouble, and words such
		/// as Initial or Manual go into Unlocked cells as text.
		/// </summary>
		private IGridCell getIsoThermalElement(FlowProfileEntry entry, int col)
		{
			switch (col)
			{
				case COL_PHASE:
					return PhaseIsothermalCell;
				case COL_MIXTURE:
					if (entry.HasRH)
					{
						return new SimpleGridCell(CellType.Locked, new GaltaVan.Util.CDouble(entry.RH));
					}
					else
					{
						if (entry.UseInitialRH)
						{
							return new SimpleGridCell(CellType.Unlocked, FlowProfileMatrix.TextInitial);
						}
						else
						{
							return new SimpleGridCell(CellType.Locked);
						}
					}
				case COL_DURATION:
					if (entry.HasIsoThermalDuration)
					{
						if (entry.HasWaitDuration)
						{
							// When a wait duration exists, both durations are formatted into one
							// text such as "duration (+wait)", so the cell no longer holds a
							// number.
							string duration = GaltaVan.Util.NumberConvert.DoubleToString(entry.IsoThermalDuration, FormatDuration);
							string waitDuration = GaltaVan.Util.NumberConvert.DoubleToString(entry.WaitDuration, FormatDuration);
							return new SimpleGridCell(CellType.Unlocked, String.Format("{0} (+{1})", duration, waitDuration));
						}
						else
						{
							return new SimpleGridCell(CellType.Locked, new GaltaVan.Util.CDouble(entry.IsoThermalDuration));
						}
					}
					else
					{
						if (entry.UseManualIsoThermalDuration)
						{
							return new SimpleGridCell(CellType.Unlocked, FlowProfileMatrix.TextManual);
						}
						else
						{
							return new SimpleGridCell(CellType.Locked);
						}
					}
				default:
					return EmptyCell;
			}
		}

		/// <summary>
		/// Builds a scanning-row cell. prevEntry supplies the starting point, so duration and rate
		/// can be derived from each other. When only the other quantity can be derived, the text
		/// Unknown is shown.
		/// </summary>
		private IGridCell getScanningElement(FlowProfileEntry entry, FlowProfileEntry prevEntry, int col)
		{
			switch (col)
			{
				case COL_PHASE:
					return PhaseScanningCell;
				case COL_DURATION:
					if (entry.UseFastestScanRate)
					{
						if (entry.HasExecutedScanDuration)
						{
							string duration = GaltaVan.Util.NumberConvert.DoubleToString(entry.ExecutedScanDuration, FormatDuration);
							return new SimpleGridCell(CellType.Unlocked, String.Format("{0} ({1})", FlowProfileMatrix.TextShortest, duration));
						}
						else
						{
							return new SimpleGridCell(CellType.Unlocked, FlowProfileMatrix.TextShortest);
						}
					}
					else if (entry.CanCalculateScanDuration(prevEntry))
					{
						// Once a scan has run, the planned duration is shown followed by the extra
						// time actually taken. Example: planned 3600 and executed 4000 show the
						// formatted 3600 followed by "(+" and the formatted 400.
						if (entry.HasExecutedScanDuration)
						{
							double delta = entry.GetScanDuration(prevEntry);
							double duration = entry.ExecutedScanDuration - delta;

							string durationStr = GaltaVan.Util.NumberConvert.DoubleToString(duration, FormatDuration);
							string deltaStr = GaltaVan.Util.NumberConvert.DoubleToString(delta, FormatDuration);
							return new SimpleGridCell(CellType.Unlocked, String.Format("{0} (+{1})", deltaStr, durationStr));
						}
						else
						{
							return new SimpleGridCell(CellType.Locked, new GaltaVan.Util.CDouble(entry.GetScanDuration(prevEntry)));
						}
					}
					else if (entry.CanCalculateScanRate(prevEntry))
					{
						return new SimpleGridCell(CellType.Unlocked, FlowProfileMatrix.TextUnknown);
					}
					else
					{
						return new SimpleGridCell(CellType.Locked);
					}
				case COL_RATE:
					if (entry.UseFastestScanRate)
					{
						return new SimpleGridCell(CellType.Unlocked, FlowProfileMatrix.TextFastest);
					}
					else if (entry.CanCalculateScanRate(prevEntry))
					{
						// The entry's rate is multiplied by 3600 for display, matching the %/h
						// header; the editor divides by the same factor when it stores a typed
						// value.
						return new SimpleGridCell(CellType.Locked, new GaltaVan.Util.CDouble(entry.GetScanRate(prevEntry) * 3600));
					}
					else if (entry.CanCalculateScanDuration(prevEntry))
					{
						return new SimpleGridCell(CellType.Unlocked, FlowProfileMatrix.TextUnknown);
					}
					else
					{
						return new SimpleGridCell(CellType.Locked);
					}
				default:
					return EmptyCell;
			}
		}

		public IGridCell elementAt(int x, int y)
		{
			// (y + 1) & 1 gives 1 for even y and 0 for odd y, and (y + 1) / 2 gives the entry
			// index. Example: y = 3 gives index 2 in the scanning phase, and y = 4 gives index 2
			// in the isothermal phase.
			FlowProfilePhase phase = (FlowProfilePhase)((y + 1) & 1);
			int index = (y + 1) / 2;
			if (y >= 0 && index < this.profile.Entries.Count)
			{
				FlowProfileEntry entry = this.profile.Entries[index];
				if (this.currentEditCell != null && this.currentEditCell.entry == entry)
				{
					entry = this.currentEditCell.newEntry;
				}

				if (phase == FlowProfilePhase.Isothermal)
				{
					return this.getIsoThermalElement(entry, x);
				}
				else
				{
					// A scanning row exists only for index 1 or more here, so index - 1 is a valid
					// entry. It is also replaced by the pending copy when that is the entry being
					// edited.
					FlowProfileEntry prevEntry = this.profile.Entries[index - 1];
					if (this.currentEditCell != null && this.currentEditCell.entry == prevEntry)
					{
						prevEntry = this.currentEditCell.newEntry;
					}

					return this.getScanningElement(entry, prevEntry, x);
				}
			}
			else if (index == this.profile.Entries.Count)
			{
				if (this.readOnly || (this.iteratorState != null && this.iteratorState.IsEnded))
				{
					return null;
				}

				bool complete = this.IsComplete(index - 1);

				if (complete)
				{
					if (x == 0)
					{
						if (phase == FlowProfilePhase.Isothermal)
						{
							return PhaseIsothermalCell;
						}
						else
						{
							return PhaseScanningCell;
						}
					}
					else
					{
						return EmptyCell;
					}
				}
			}

			return null;
		}

		public RichString ColHeaderAt(int x)
		{
			if (x >= 0 && x < Headers.Length)
			{
				return Headers[x];
			}
			else
			{
				return RichString.Empty;
			}
		}

		public RichString RowHeaderAt(int y)
		{
			// Both rows of an entry share its number. Example: y = 1 and y = 2 are both labelled
			// 1.
			int index = (y + 1) / 2;
			return RichString.FromPlainText(index.ToString());
		}

		public GaltaVan.Util.SizeI getSize()
		{
			// Gives 2 * count - 1 entry rows plus the 2 append rows. Example: 3 entries give 7
			// rows, and an empty profile gives 1 row (y = 0, index 0).
			return new GaltaVan.Util.SizeI(FlowProfileMatrix.NUM_COLUMNS, this.profile.Entries.Count * 2 - 1 + 2);
		}

		public bool getExpandHorizontally()
		{
			return false;
		}

		public bool getExpandVertically()
		{
			return true;
		}

		/// <summary>
		/// Returns null whenever a cell may not be edited. Only one edit may be open, and endEdit
		/// must be called before the next startEdit, or an exception is thrown.
		/// </summary>
		public IGridCell startEdit(int x, int y)
		{
			if (this.readOnly)
			{
				return null;
			}

			if (this.currentEditCell != null)
			{
				throw new InvalidOperationException("Cannot start edit while another edit hasn't been ended");
			}


			FlowProfilePhase phase = (FlowProfilePhase)((y + 1) & 1);
			int index = (y + 1) / 2;

			// These are the same locking rules that endEdit and cellFormatAt apply. Entries before
			// the iterator's current index are frozen, and on the current entry only the
			// isothermal duration stays editable.
			if (this.iteratorState != null)
			{
				if (this.iteratorState.IsEnded)
				{
					return null;
				}
				else if (this.iteratorState.IsStarted)
				{
					if (this.iteratorState.CurrentIndex > index)
					{
						return null;
					}
					else if (this.iteratorState.CurrentIndex == index)
					{
						if (phase == FlowProfilePhase.Scanning || x == COL_MIXTURE)
						{
							return null;
						}
					}
				}
			}

			// Editing an append row first adds an empty entry, which raises ElementAdded and grows
			// the matrix. This happens before the column is checked, so the entry is added even
			// when no edit cell results.
			if (index == this.profile.Entries.Count)
			{
				bool complete = this.IsComplete(index - 1);

				if (complete)
				{
					this.profile.Entries.Add(new FlowProfileEntry());
				}
			}

			if (y >= 0 && index < this.profile.Entries.Count)
			{
				FlowProfileEntry entry = this.profile.Entries[index];

				// The first entry has no predecessor, so prevEntry is null for index 0.
				FlowProfileEntry prevEntry = index > 0 ? this.profile.Entries[index - 1] : null;


				// Only mixture, duration and rate get an edit cell. The phase column falls through
				// and returns the still-null currentEditCell.
				switch (x)
				{
					case COL_MIXTURE:
						if (phase == FlowProfilePhase.Scanning)
						{
							return null;
						}

						currentEditCell = new CustomEditCell(entry, prevEntry, x, y, phase);
						break;
					case COL_DURATION:
						currentEditCell = new CustomEditCell(entry, prevEntry, x, y, phase);
						break;
					case COL_RATE:
						if (phase == FlowProfilePhase.Isothermal)
						{
							return null;
						}

						currentEditCell = new CustomEditCell(entry, prevEntry, x, y, phase);
						break;
				}
			}
			return this.currentEditCell;
		}

		/// <summary>
		/// Holds one open edit: the stored entry, its predecessor, the cell position and newEntry,
		/// which receives the changes and is written back by endEdit.
		/// </summary>
		private sealed class CustomEditCell : IGridCell
		{
			internal FlowProfileEntry entry;
			internal FlowProfileEntry prevEntry;
			internal int col;
			internal int row;
			internal FlowProfilePhase phase;
			internal FlowProfileEntry newEntry;

			internal CustomEditCell(FlowProfileEntry entry, FlowProfileEntry prevEntry, int col, int row, FlowProfilePhase phase)
			{
				this.entry = entry;
				this.prevEntry = prevEntry;
				this.col = col;
				this.row = row;
				this.phase = phase;

				// newEntry is built from entry with the FlowProfileEntry constructor. The stored
				// entry is left as is until endEdit replaces it in the list.
				this.newEntry = new FlowProfileEntry(entry);
			}

			public CellType getType()
			{
				return CellType.Custom;
			}

			public object getData()
			{
				return null;
			}

			internal int EntryIndex
			{
				get
				{
					// Same row-to-entry mapping as elementAt. Example: row 3 gives entry 2.
					return (row + 1) / 2;
				}
			}
		}

		private enum NewValue
		{
			Normal,
			Special,
			Undefined
		}

		/// <summary>
		/// Adapts either the shared combo box or the shared text edit to the grid's editor
		/// interface. Exactly one of the two control fields is set, and every member branches on
		/// which one it is.
		/// </summary>
		private class FlowCellEditor : ICustomCellEditor, IDisposable
		{
			private FlowProfileMatrix owner;
			internal FormattedComboBox cellComboBox;
            internal FormattedEdit cellEdit;
			internal CustomEditCell cell;
			internal bool modified;

			internal FlowCellEditor(FlowProfileMatrix owner, FormattedComboBox cellComboBox, CustomEditCell cell)
			{
				this.owner = owner;
				this.cellComboBox = cellComboBox;
				this.cell = cell;
				// The handlers are attached after GetCellEditor has loaded the control's initial
				// value, so loading that value does not run this editor's ctrl_modified.
				// ReleaseCtrl detaches them.
				this.cellComboBox.LostFocus += new EventHandler(this.ctrl_lostFocus);
				this.cellComboBox.Modified += new EventHandler(this.ctrl_modified);
				this.cellComboBox.KeyPress += new KeyPressEventHandler(this.ctrl_keyPress);
				this.UpdateEditFormat();
			}

            internal FlowCellEditor(FlowProfileMatrix owner, FormattedEdit cellEdit, CustomEditCell cell)
			{
				this.owner = owner;
				this.cellEdit = cellEdit;
				this.cell = cell;
				this.cellEdit.LostFocus += new EventHandler(this.ctrl_lostFocus);
                this.cellEdit.TextChanged += new EventHandler(this.ctrl_modified);
				this.cellEdit.KeyPress += new KeyPressEventHandler(this.ctrl_keyPress);
				this.UpdateEditFormat();
			}

			private void UpdateEditFormat()
			{
				// Colours the control the same way as the cell it covers. A Transparent text
				// colour from cellFormatAt means the provider's ForeColor is used.
				ICellFormat format = this.owner.cellFormatAt(cell.col, cell.row);
				Color textColor = format.getTextColor();
				if (textColor == Color.Transparent)
				{
					textColor = owner.propertiesProvider.ForeColor;
				}		

				if (this.cellComboBox != null)
				{
					// The brush is cast to SolidBrush to read its colour, so every pattern handed
					// out by cellFormatAt has to be a SolidBrush.
					this.cellComboBox.BackColor = ((SolidBrush)format.getPattern()).Color;
					this.cellComboBox.ForeColor = textColor;
				}
				else
				{
					this.cellEdit.EditColor = ((SolidBrush)format.getPattern()).Color;
					this.cellEdit.ForeColor = textColor;
				}
			}

			private void ReleaseCtrl()
			{
				// Removing a newly created delegate detaches the handler added earlier, because
				// delegates compare equal by target and method.
				if (this.cellComboBox != null)
				{
					this.cellComboBox.LostFocus -= new EventHandler(this.ctrl_lostFocus);
					this.cellComboBox.Modified -= new EventHandler(this.ctrl_modified);
					this.cellComboBox.KeyPress -= new KeyPressEventHandler(this.ctrl_keyPress);
				}
				else
				{
					this.cellEdit.LostFocus -= new EventHandler(this.ctrl_lostFocus);
					this.cellEdit.TextChanged -= new EventHandler(this.ctrl_modified);
                    this.cellEdit.KeyPress -= new KeyPressEventHandler(this.ctrl_keyPress);
				}
			}

			public Rectangle Bounds
			{
                get
                {
                    if (this.cellComboBox != null)
                    {
                        return this.cellComboBox.Bounds;
                    }
                    else
                    {
                        return this.cellEdit.Bounds;
                    }
                }
                set
                {
                    if (this.cellComboBox != null)
                    {
                        // Clips two pixels off each edge so the combo box's own frame falls
                        // outside its visible region. Example: bounds of 100x20 give a region of
                        // (2, 2, 96, 16).
                        this.cellComboBox.Region = new Region(new Rectangle(2, 2, value.Width - 4, value.Height - 4));
                        this.cellComboBox.Bounds = value;
                    }
                    else
                    {
                        // Reading Handle forces the window to exist before its height is used. The
                        // edit is then inset by the 3-D border width on each side and offset by
                        // half the difference between the cell height and the edit's height.
                        System.IntPtr handle = this.cellEdit.Handle;
                        this.cellEdit.Height = 0;
                        this.cellEdit.Bounds = new System.Drawing.Rectangle(value.X + SystemInformation.Border3DSize.Width, value.Y + ((value.Height - this.cellEdit.Height) / 2), value.Width - (SystemInformation.Border3DSize.Width * 2), value.Height);
                    }
				}
			}

			private void ctrl_lostFocus(object source, EventArgs e)
			{
				// For the combo box, LostFocus is forwarded only if the control no longer reports
				// Focused.
				if (this.cellComboBox == null || !this.cellComboBox.Focused)
				{
					if (this.LostFocus != null)
					{
						this.LostFocus(this, e);
					}
				}
			}

			private void ctrl_keyPress(object source, KeyPressEventArgs e)
			{
				if (this.KeyPress != null)
				{
					this.KeyPress(this, e);
				}
			}

			private void ctrl_modified(object source, EventArgs e)
			{
				// Applies each change to newEntry straight away, so the grid's live view updates.
				// updateFormat records whether the cell moved between defined and undefined
				// states, which changes completeness and therefore colouring.
				this.modified = true;

				bool updateFormat = false;

				FlowProfileEntry entry = this.cell.newEntry;
				if (this.cell.phase == FlowProfilePhase.Isothermal && this.cell.col == FlowProfileMatrix.COL_MIXTURE)
				{
					bool empty = entry.IsEmpty;
					bool rhSet = false;
					if (this.cellComboBox != null)
					{
						// SelectedIndex below zero means a typed value or an emptied field. Index
						// 0 is the single special item, Initial here.
						if (this.cellComboBox.SelectedIndex < 0)
						{
							if (this.cellComboBox.Undefined)
							{
								updateFormat = entry.HasRH;
								entry.ClearTemperature();
							}
							else
							{
								updateFormat = !entry.HasRH;
								entry.RH = this.cellComboBox.Value;
								rhSet = true;
							}
						}
						else
						{
							updateFormat = !entry.UseInitialRH || !entry.HasRH;
							entry.UseInitialRH = true;
							rhSet = true;
						}
					}
					else
					{
						if (this.cellEdit.Undefined)
						{
							updateFormat = entry.HasRH;
							entry.ClearTemperature();
						}
						else
						{
							updateFormat = !entry.HasRH;
							entry.RH = this.cellEdit.Value;
							rhSet = true;
						}
					}

					// Giving an empty entry its first mixture value also sets manual isothermal
					// duration and fastest scan rate, so the new entry is complete at once.
					if (empty)
					{
						if (rhSet)
						{
							entry.UseManualIsoThermalDuration = true;
							entry.UseFastestScanRate = true;
							updateFormat = true;
						}
					}

					if (this.cell.row > 0)
					{
						// The scanning row above depends on this entry's mixture, so its duration
						// and rate cells (1 row, 2 columns) are refreshed.
						this.owner.matrixMulticaster.dataChanged(this.cell.row - 1, FlowProfileMatrix.COL_DURATION, 1, 2);
					}
				}
				else if (this.cell.phase == FlowProfilePhase.Scanning && this.cell.col == FlowProfileMatrix.COL_DURATION)
				{
					// Scan duration and scan rate derive from each other, so after either is
					// edited the other cell in the same row is refreshed.
					if (this.cellComboBox.SelectedIndex < 0)
					{
						if (this.cellComboBox.Undefined)
						{
							updateFormat = entry.CanCalculateScanDuration(null);
							entry.ClearScanDuration();
						}
						else
						{
							updateFormat = !entry.CanCalculateScanDuration(null);
							entry.ScanDuration = this.cellComboBox.Value;
						}
					}
					else
					{
						updateFormat = !entry.UseShortestScanDuration || !entry.CanCalculateScanDuration(null);
						entry.UseShortestScanDuration = true;
					}

					this.owner.matrixMulticaster.dataChanged(this.cell.row, FlowProfileMatrix.COL_RATE, 1, 1);
				}
				else if (this.cell.phase == FlowProfilePhase.Isothermal && this.cell.col == FlowProfileMatrix.COL_DURATION)
				{
					if (this.cellComboBox.SelectedIndex < 0)
					{
						if (this.cellComboBox.Undefined)
						{
							updateFormat = entry.HasIsoThermalDuration;
							entry.ClearIsoThermalDuration();
						}
						else
						{
							updateFormat = !entry.HasIsoThermalDuration;
							this.cell.newEntry.IsoThermalDuration = this.cellComboBox.Value;
						}
					}
					else
					{
						updateFormat = !entry.HasIsoThermalDuration || !entry.UseManualIsoThermalDuration;
						this.cell.newEntry.UseManualIsoThermalDuration = true;
					}
				}
				else if (this.cell.phase == FlowProfilePhase.Scanning && this.cell.col == FlowProfileMatrix.COL_RATE)
				{
					if (this.cellComboBox.SelectedIndex < 0)
					{
						if (this.cellComboBox.Undefined)
						{
							updateFormat = entry.CanCalculateScanRate(null);
							entry.ClearScanRate();
						}
						else
						{
							updateFormat = !entry.CanCalculateScanRate(null);
							// The typed value is in %/h and is divided by 3600 for the entry.
							// Example: 7.2 is stored as 0.002.
							this.cell.newEntry.ScanRate = this.cellComboBox.Value / 3600;
						}
					}
					else
					{
						updateFormat = !entry.CanCalculateScanRate(null) || !entry.UseFastestScanRate;
						this.cell.newEntry.UseFastestScanRate = true;
					}

					this.owner.matrixMulticaster.dataChanged(this.cell.row, FlowProfileMatrix.COL_DURATION, 1, 1);
				}

				if (updateFormat)
				{
					this.UpdateEditFormat();
					int row = this.cell.row;
					// For an isothermal row the refresh starts one row higher, so the scanning row
					// that depends on this entry is included. Example: row 4 refreshes rows 3 to
					// 6.
					if (this.cell.phase == FlowProfilePhase.Isothermal)
					{
						if (row > 0)
						{
							row--;
						}
					}

					this.owner.matrixMulticaster.dataChanged(row, 0, FlowProfileMatrix.NUM_COLUMNS, FlowProfileMatrix.NUM_COLUMNS);
				}
			}

			public bool Focus()
			{
                if (this.cellComboBox != null)
                {
                    if (this.cellComboBox.Focused)
                    {
                        return true;
                    }
                    else
                    {
                        return this.cellComboBox.Focus();
                    }
                }
                else
                {
                    return this.cellEdit.Focus();
                }
			}

			public bool Visible
			{
				get
				{
                    if (this.cellComboBox != null)
                    {
                        return this.cellComboBox.Visible;
                    }
                    else
                    {
                        return this.cellEdit.Visible;
                    }
				}
				set
				{
                    if (this.cellComboBox != null)
                    {
                        this.cellComboBox.Visible = value;
                    }
                    else
                    {
                        this.cellEdit.Visible = value;
                    }
				}
			}

			public Control Parent
			{
				get
				{
                    if (this.cellComboBox != null)
                    {
                        return this.cellComboBox.Parent;
                    }
                    else
                    {
                        return this.cellEdit.Parent;
                    }
				}
				set
				{
                    if (this.cellComboBox != null)
                    {
                        this.cellComboBox.Parent = value;
                    }
                    else
                    {
                        this.cellEdit.Parent = value;
                    }
				}
			}

			public bool Modified
			{
				get
				{
					return this.modified;
				}
			}

			public bool Focused
			{
				get
				{
                    if (this.cellComboBox != null)
                    {
                        return this.cellComboBox.Focused;
                    }
                    else
                    {
                        return this.cellEdit.Focused;
                    }
				}
			}

			public IGridCell CellData
			{
				get
				{
					return cell;
				}
			}

			public void Dispose()
			{
				this.ReleaseCtrl();
			}

			public event EventHandler LostFocus;
			public event KeyPressEventHandler KeyPress;
		}

		/// <summary>
		/// Commits newEntry into the profile slot it came from, unless the matrix is read-only or
		/// the iterator has ended or moved past the cell. In every case the open edit is cleared
		/// afterwards, and a null cell only clears it.
		/// </summary>
		public void endEdit(IGridCell cell)
		{
			if (cell != null)
			{
				if (this.readOnly)
				{
					this.currentEditCell = null;
					return;
				}

				CustomEditCell editCell = (CustomEditCell)cell;
				if (this.iteratorState != null)
				{
					if (this.iteratorState.IsStarted)
					{
						if (this.iteratorState.CurrentIndex > editCell.EntryIndex)
						{
							this.currentEditCell = null;
							return;
						}
						else
						{
							if (this.iteratorState.CurrentIndex == editCell.EntryIndex)
							{
								if (editCell.phase == FlowProfilePhase.Scanning || editCell.col == FlowProfileMatrix.COL_MIXTURE)
								{
									this.currentEditCell = null;
									return;
								}
							}
						}
					}

					if (this.iteratorState.IsEnded)
					{
						this.currentEditCell = null;
						return;
					}
				}

				// Replacing the list element raises ElementSet, and that event refreshes the rows
				// around the entry.
				this.profile.Entries[editCell.EntryIndex] = editCell.newEntry;
			}

			this.currentEditCell = null;
		}

		public bool startUpdate()
		{
			return true;
		}

		public void endUpdate()
		{
		}

		/// <summary>
		/// Adding or removing a listener can switch the profile event subscription on or off
		/// through UpdateListeners.
		/// </summary>
		public void AddMatrixListener(GaltaVan.Util.IEventListener listener)
		{
			matrixMulticaster.addListener(listener);
			this.UpdateListeners();
		}

		public void RemoveMatrixListener(GaltaVan.Util.IEventListener listener)
		{
			matrixMulticaster.removeListener(listener);
			this.UpdateListeners();
		}

		private void profile_ElementAdded(object source, ElementEventArgs e)
		{
			this.matrixMulticaster.sizeChanged();
			// An entry at index i occupies rows 2i - 1 and 2i, so two rows across all columns are
			// refreshed. Example: index 3 gives rows 5 and 6.
			int row = e.Index * 2 - 1;
			this.matrixMulticaster.dataChanged(row, 0, FlowProfileMatrix.NUM_COLUMNS - 2, FlowProfileMatrix.NUM_COLUMNS);
		}

		private void profile_ElementRemoved(object source, ElementEventArgs e)
		{
			this.matrixMulticaster.sizeChanged();
			int row = e.Index * 2 - 1;
            // Rows below the removed entry shift up, so everything from its first row to the end
            // of the new size is refreshed. Example: removing index 1 from 4 entries refreshes
            // rows 1 to 6.
            int numRows = this.profile.Entries.Count * 2 - 1 + 2;
			this.matrixMulticaster.dataChanged(row, 0, numRows - row, FlowProfileMatrix.NUM_COLUMNS);
		}

		private void profile_ElementSet(object source, ElementSetEventArgs e)
		{
			// Neighbouring rows depend on this entry through scan duration and rate, so rows are
			// refreshed from the previous entry's scanning row to the next entry's isothermal row.
			// Example: index 2 refreshes rows 1 to 6, and index 0 refreshes rows 0 to 2.
			int row = Math.Max(0, ((e.Index - 1) * 2) - 1);
            int numRows = (e.Index + 1) * 2 + 1;
			this.matrixMulticaster.dataChanged(row, 0, numRows - row, FlowProfileMatrix.NUM_COLUMNS);
		}

		public void setDefaultFormatProvider(IDefaultGridPropertiesProvider provider)
		{
			this.propertiesProvider = provider;
		}

		private static readonly Pen ActiveLinePen = new Pen(Color.Blue, 3.0f);

		/// <summary>
		/// Starts with plain borders and, while a run is active, draws a 3-pixel blue frame around
		/// the current row. It does this by setting the bottom of the row above, the top and bottom
		/// of the current row, its outer left and right edges, and the top of the row below.
		/// </summary>
		private void UpdateCellBorders(int x, int y, SimpleCellFormat cellFormat)
		{
			for (int i = 0; i < 4; i++)
			{
				cellFormat.borders[i] = SystemPens.WindowText;
			}

			if (this.iteratorState != null && !this.iteratorState.IsEnded)
			{
				if (this.iteratorState.IsStarted && x >= 0 && x < FlowProfileMatrix.NUM_COLUMNS)
				{
					// Places the scanning row of entry i at 2i - 1 and its isothermal row at 2i.
					// Example: CurrentIndex 1 in the isothermal phase frames row 2.
					int currentRow = this.iteratorState.CurrentIndex * 2 - 1;
					if (this.iteratorState.CurrentPhase == FlowProfilePhase.Isothermal)
					{
						currentRow++;
					}

					if (y == currentRow - 1)
					{
						cellFormat.borders[Side.Bottom] = ActiveLinePen;
					}
					else if (y == currentRow)
					{
						cellFormat.borders[Side.Top] = ActiveLinePen;
						cellFormat.borders[Side.Bottom] = ActiveLinePen;
						if (x == FlowProfileMatrix.COL_PHASE)
						{
							cellFormat.borders[Side.Left] = ActiveLinePen;
						}
						if (x == FlowProfileMatrix.COL_RATE)
						{
							cellFormat.borders[Side.Right] = ActiveLinePen;
						}
					}
					else if (y == currentRow + 1)
					{
						cellFormat.borders[Side.Top] = ActiveLinePen;
					}
				}
			}
		}

		/// <summary>
		/// The returned SimpleCellFormat objects are static and shared by all instances. Each call
		/// overwrites their pattern, text colour and borders, so a caller must use the result
		/// before the next call.
		/// </summary>
		public ICellFormat cellFormatAt(int x, int y)
		{
			if (x >= 0 && x < FlowProfileMatrix.NUM_COLUMNS)
			{
				FlowProfilePhase phase = (FlowProfilePhase)((y + 1) & 1);
				int index = (y + 1) / 2;

				SimpleCellFormat cellFormat = null;
				switch (x)
				{
					case COL_PHASE:
						if (phase == FlowProfilePhase.Isothermal)
						{
							cellFormat = ISOTHERMAL_CELL_FORMAT;
						}
						else
						{
							cellFormat = SCANNING_CELL_FORMAT;
						}
						break;
					case COL_MIXTURE:
						if (phase == FlowProfilePhase.Isothermal)
						{
							cellFormat = TEMPERATURE_CELL_FORMAT;
						}
						else
						{
							cellFormat = NA_CELL_FORMAT;
						}
						break;
					case COL_DURATION:
						cellFormat = DURATION_CELL_FORMAT;
						break;
					case COL_RATE:
						if (phase == FlowProfilePhase.Isothermal)
						{
							cellFormat = NA_CELL_FORMAT;
						}
						else
						{
							cellFormat = RATE_CELL_FORMAT;
						}
						break;
				}

				if (cellFormat != null && cellFormat != NA_CELL_FORMAT && x != COL_PHASE)
				{
					// Incomplete entries and the append rows get the intermediate pattern, and
					// complete entries get the default pattern.
					bool complete = this.IsComplete(index);
					if (!complete)
					{
						cellFormat.pattern = propertiesProvider.IntermediateCellPattern;
					}
					else
					{
						cellFormat.pattern = propertiesProvider.DefaultCellPattern;
					}

					// The flag starts from readOnly and is set for the cells that startEdit
					// refuses while a run is in progress. When set, the text is drawn in
					// ControlDark; otherwise it is Transparent, which the editor replaces with the
					// provider's ForeColor.
					bool editable = this.readOnly;
					if (iteratorState != null)
					{
						if (iteratorState.IsEnded)
						{
							editable = true;
						}
						else if (iteratorState.IsStarted)
						{
							if (iteratorState.CurrentIndex > index)
							{
								editable = true;
							}
							else if (iteratorState.CurrentIndex == index)
							{
								if (phase == FlowProfilePhase.Scanning || x == COL_MIXTURE)
								{
									editable = true;
								}
							}
						}
					}

					if (editable)
					{
						cellFormat.textColor = SystemColors.ControlDark;
					}
					else
					{
						cellFormat.textColor = Color.Transparent;
					}
				}

				this.UpdateCellBorders(x, y, cellFormat);
				return cellFormat;
			}
			else
			{
				return null;
			}
		}

		public ICellFormat cellEditFormatAt(int x, int y)
		{
			return this.cellFormatAt(x, y);
		}

		/// <summary>
		/// These negative widths are passed to the grid unchanged. Duration gets -2, rate -1.5 and
		/// the rest -1.
		/// </summary>
		public float columnWidthAt(int x)
		{
			switch (x)
			{
				case COL_PHASE:
					return -1;
				case COL_MIXTURE:
					return -1;
				case COL_DURATION:
					return -2;
				case COL_RATE:
					return -1.5f;
			}

			return -1;
		}

		public float rowHeightAt(int y)
		{
			if (y >= 0)
			{
				if (this.rowHeight < 0)
				{
					// Reading Handle forces the combo box's window to exist, so its height can be
					// read. Rows are one pixel taller than the combo box, so the editor fits
					// inside a row.
					System.IntPtr handle = this.cellComboBox.Handle;
					this.rowHeight = this.cellComboBox.Height + 1;
				}

				return this.rowHeight;
			}
			else
			{
				return -1;
			}
		}

		/// <summary>
		/// Subscribes to the profile's element events when the first listener of either kind
		/// arrives, and unsubscribes when both multicasters are empty. The active flag prevents
		/// double subscription.
		/// </summary>
		private void UpdateListeners()
		{
			if (!this.active)
			{
				if (this.formatMulticaster.numListeners() > 0 || this.matrixMulticaster.numListeners() > 0)
				{
					this.active = true;
					profile.ElementAdded += new ElementEventHandler(this.profile_ElementAdded);
					profile.ElementRemoved += new ElementEventHandler(this.profile_ElementRemoved);
					profile.ElementSet += new ElementSetEventHandler(this.profile_ElementSet);
				}
			}
			else
			{
				if (this.formatMulticaster.numListeners() == 0 && this.matrixMulticaster.numListeners() == 0)
				{
					this.active = false;
					profile.ElementAdded -= new ElementEventHandler(this.profile_ElementAdded);
					profile.ElementRemoved -= new ElementEventHandler(this.profile_ElementRemoved);
					profile.ElementSet -= new ElementSetEventHandler(this.profile_ElementSet);
				}
			}
		}

		public void AddFormatListener(IEventListener listener)
		{
			formatMulticaster.addListener(listener);
			this.UpdateListeners();
		}

		public void RemoveFormatListener(IEventListener listener)
		{
			formatMulticaster.removeListener(listener);
			this.UpdateListeners();
		}

		public void ClearFormatCache()
		{
		}

		public void onShow()
		{
		}

		public void onHide()
		{

		}

		public void Paint(Graphics g, IGridCell cell, Rectangle rect)
		{
		}

		/// <summary>
		/// Loads the shared control from the stored entry, not the pending copy, and chooses
		/// between the combo box and the text edit. startEdit creates edit cells only for mixture,
		/// duration and rate, so no other column reaches this switch.
		/// </summary>
		public ICustomCellEditor GetCellEditor(IGridCell cell)
		{
			CustomEditCell editCell = (CustomEditCell)cell;

			bool useCombo = true;
			switch (editCell.col)
			{
				case COL_MIXTURE:
					if (editCell.phase == FlowProfilePhase.Isothermal)
					{
						// Only the first row offers the Initial choice in a combo box. Mixture on
						// any later isothermal row uses the plain numeric edit.
						if (editCell.row == 0)
						{
							this.cellComboBox.NumberType = NumberType.Double;
							this.cellComboBox.Format = FormatTemperature;
							this.cellComboBox.Items.Clear();
							this.cellComboBox.Items.Add(FlowProfileMatrix.TextInitial);
							if(editCell.entry.UseInitialRH)
							{
								this.cellComboBox.SelectedIndex = 0;
							}
							else
							{
								this.cellComboBox.SelectedIndex = -1;
								if (editCell.entry.HasRH)
								{
									this.cellComboBox.Value = editCell.entry.RH;
								}
								else
								{
									this.cellComboBox.Undefined = true;
								}
							}
						}
						else
						{
							useCombo = false;
							this.cellEdit.NumberType = NumberType.Double;
							this.cellEdit.Format = FormatTemperature;
							if (editCell.entry.HasRH)
							{
								this.cellEdit.Value = editCell.entry.RH;
							}
							else
							{
								this.cellEdit.Undefined = true;
							}
						}
					}
					else
					{
						throw new InvalidOperationException("Internal error, cannot edit scanning mixture");
					}
					break;
				case COL_DURATION:
					if (editCell.phase == FlowProfilePhase.Scanning)
					{
            // The single list item is the special choice, so SelectedIndex 0 selects it and -1
            // means a typed value or Undefined.
            this.cellComboBox.NumberType = NumberType.Duration;
            this.cellComboBox.Format = FormatDuration;
            this.cellComboBox.Items.Clear();
						this.cellComboBox.Items.Add(FlowProfileMatrix.TextShortest);
						if (editCell.entry.UseShortestScanDuration)
						{
							this.cellComboBox.SelectedIndex = 0;
						}
						else
						{
							this.cellComboBox.SelectedIndex = -1;
							if (editCell.entry.CanCalculateScanDuration(editCell.prevEntry))
							{
								this.cellComboBox.Value = editCell.entry.GetScanDuration(editCell.prevEntry);
							}
							else
							{
								this.cellComboBox.Undefined = true;
							}
						}
					}
					else
					{
						this.cellComboBox.NumberType = NumberType.Duration;
						this.cellComboBox.Format = FormatDuration;
						this.cellComboBox.Items.Clear();
            this.cellComboBox.Items.Add(FlowProfileMatrix.TextManual);
						if (editCell.entry.UseManualIsoThermalDuration)
						{
							this.cellComboBox.SelectedIndex = 0;
						}
						else
						{
							this.cellComboBox.SelectedIndex = -1;
							if (editCell.entry.HasIsoThermalDuration)
							{
								this.cellComboBox.Value = editCell.entry.IsoThermalDuration;
							}
							else
							{
								this.cellComboBox.Undefined = true;
							}
						}
					}
					break;
				case COL_RATE:
					if (editCell.phase == FlowProfilePhase.Scanning)
					{
            this.cellComboBox.NumberType = NumberType.Double;
            this.cellComboBox.Format = FormatRate;
            this.cellComboBox.Items.Clear();
						this.cellComboBox.Items.Add(FlowProfileMatrix.TextFastest);
						if (editCell.entry.UseFastestScanRate)
						{
							this.cellComboBox.SelectedIndex = 0;
						}
						else
						{
							this.cellComboBox.SelectedIndex = -1;
							if (editCell.entry.CanCalculateScanRate(editCell.prevEntry))
							{
								// The rate is shown in %/h, so the stored value is multiplied by
								// 3600, matching the display in getScanningElement.
								this.cellComboBox.Value = editCell.entry.GetScanRate(editCell.prevEntry) * 3600;
							}
							else
							{
								this.cellComboBox.Undefined = true;
							}
						}
					}
					else
					{
						throw new InvalidOperationException("Internal error, cannot edit scanning mixture");
					}
					break;
			}

			if (useCombo)
			{
				return new FlowCellEditor(this, cellComboBox, editCell);
			}
			else
			{
				return new FlowCellEditor(this, cellEdit, editCell);
			}
		}

        /// <summary>
        /// Static field initializers run in textual order, so the text fields declared near the top
        /// of the class are already set when these shared cells are built.
        /// </summary>
        static readonly IGridCell PhaseIsothermalCell = new SimpleGridCell(CellType.Unlocked, FlowProfileMatrix.TextIsothermal);
        static readonly IGridCell PhaseScanningCell = new SimpleGridCell(CellType.Unlocked, FlowProfileMatrix.TextScanning);
        static readonly IGridCell EmptyCell = new SimpleGridCell(CellType.Unlocked, string.Empty);

        static FlowProfileMatrix()
		{
			Headers = new RichString[NUM_COLUMNS];
			Headers[COL_PHASE] = RichString.FromRtf(@"\qc Phase");
			Headers[COL_MIXTURE] = RichString.FromRtf(@"\qc Mixture\line %");
			Headers[COL_DURATION] = RichString.FromRtf(@"\qc Duration");
			Headers[COL_RATE] = RichString.FromRtf(@"\qc Change\line Rate\line (%/h)");

            SimpleCellFormat format = new SimpleCellFormat();
            // Far alignment places text at the right edge for left-to-right text, and
            // LineAlignment Center centres it vertically.
            StringFormat leftAligned = new StringFormat(StringFormat.GenericDefault);
            leftAligned.Alignment = StringAlignment.Far;
            leftAligned.LineAlignment = StringAlignment.Center;

            ISOTHERMAL_CELL_FORMAT = new SimpleCellFormat(format);
			Color baseColor = SystemColors.ControlDark;
			// The isothermal colour is ControlDark lightened by scaling each channel by 1.1 and
			// capping at 255. Example: a channel of 160 becomes 176, and 240 becomes 255.
			ISOTHERMAL_CELL_FORMAT.pattern = new SolidBrush(Color.FromArgb(Math.Min(255, (int)(baseColor.R * 1.1)), Math.Min(255, (int)(baseColor.G * 1.1)), Math.Min(255, (int)(baseColor.B * 1.1))));
			ISOTHERMAL_CELL_FORMAT.stringDrawFormat = leftAligned;

            SCANNING_CELL_FORMAT = new SimpleCellFormat(format);
			SCANNING_CELL_FORMAT.pattern = SystemBrushes.ControlDark;
			SCANNING_CELL_FORMAT.stringDrawFormat = leftAligned;

            TEMPERATURE_CELL_FORMAT = new SimpleCellFormat(format);
			TEMPERATURE_CELL_FORMAT.stringDrawFormat = leftAligned;

            DURATION_CELL_FORMAT = new SimpleCellFormat(format);
			DURATION_CELL_FORMAT.formatStr = FlowProfileMatrix.FormatDuration;
			DURATION_CELL_FORMAT.stringDrawFormat = leftAligned;

            RATE_CELL_FORMAT = new SimpleCellFormat(format);
            RATE_CELL_FORMAT.stringDrawFormat = leftAligned;


            // NA_CELL_FORMAT is left out of the pattern and text-colour updates in cellFormatAt,
            // so unused cells always keep the dark background.
            NA_CELL_FORMAT = new SimpleCellFormat(format);
			NA_CELL_FORMAT.pattern = SystemBrushes.ControlDark;
		}

		private static SimpleCellFormat ISOTHERMAL_CELL_FORMAT;
		private static SimpleCellFormat SCANNING_CELL_FORMAT;
		private static SimpleCellFormat TEMPERATURE_CELL_FORMAT;
		private static SimpleCellFormat DURATION_CELL_FORMAT;
		private static SimpleCellFormat RATE_CELL_FORMAT;
		private static SimpleCellFormat NA_CELL_FORMAT;

		private IDefaultGridPropertiesProvider propertiesProvider;
		private FormattedComboBox cellComboBox;
        private FormattedEdit cellEdit;
		/// <summary>
		/// Non-null only between startEdit and endEdit. elementAt, IsComplete and InternalGetEntry
		/// read through it to show pending values.
		/// </summary>
		private CustomEditCell currentEditCell;
	}
}
