/*
 * Draws selected data entries on a PlotControl: table columns plotted against each other,
 * functions, event vectors and single events. Optionally it also builds checkbox groups that
 * choose which entries are drawn, plus a command toolbar. Callers configure PlotEntry objects and
 * hand them to AddEntry, AddEntries or SetEntries, which freezes each entry and wraps it in an
 * AddedEntry. UpdateSelectables then rebuilds the checkbox groups, assigns colours, searches for a
 * compact group layout and calls UpdatePlot. UpdatePlot removes every axis and plot part and
 * recreates them from the selected entries, and GetAxis reuses axes by unit and remembers earlier
 * ranges. suspend and resume form a counted bracket: inside it those two rebuilds only set pending
 * flags, which the outermost resume replays.
 */
namespace GaltaVan.LabAssistant.UI.Plots {
	using System;
	using System.Collections;
	using GaltaVan.DataSets;
	using System.Windows.Forms;
	using GaltaVan.UI;
	using GaltaVan.UI.Layouts;
	using GaltaVan.UI.Plots;
	using GaltaVan.Util;
	using GaltaVan.Util.StdMath.Function;
	using GaltaVan.LabAssistant.DataSets;
	using GaltaVan.LabAssistant.UI;
	using System.Collections.Specialized;
	using System.Drawing;
    using GaltaVan.LabAssistant.Core;

	/// <summary>
	/// A utility class for plotting data tables in a PlotControl. The class exposes a set
	/// of commands (the plotting commands) that are used to control the process. 
	/// It is possible to customize the
	/// set of commands that are offered, and to connect new plot modes with new commands.<br/>
	/// The class additionally optionally sets up checkboxes for controlling the displayed
	/// data and a toolbar with all the commands.
	/// </summary>
	public class TablePlotter : IUICommandListener {
		/// <summary>
		/// Preset plotter states meant for the constructors' initialState argument; each combines
		/// two standard autoscale modes with optional state flags and, for the experiment presets,
		/// a starting plot mode.
		/// </summary>
		public static readonly PlotterState DeviceViewerState
			= new PlotterState(StandardAutoscale.LockRange, StandardAutoscale.Autoscale);
		public static readonly PlotterState DataSetViewerState
			= new PlotterState(StandardAutoscale.AutoscaleMax, StandardAutoscale.Autoscale,
			PlotterStateFlags.MergeEntries);
		public static readonly PlotterState MiniPlotState
			= new PlotterState(StandardAutoscale.LockRange, StandardAutoscale.Autoscale);
		public static readonly PlotterState ExperimentState
			= new PlotterState(StandardAutoscale.LockRange, StandardAutoscale.Autoscale,
			PlotterStateFlags.ShowSections, StandardPlotMode.Selection);
		public static readonly PlotterState MiniExperimentState
			= new PlotterState(StandardAutoscale.LockRange, StandardAutoscale.Autoscale,
			PlotterStateFlags.ShowSections, StandardPlotMode.Selection);
		public static readonly PlotterState EventsState
			= new PlotterState(StandardAutoscale.AutoscaleMax, StandardAutoscale.Autoscale,
			PlotterStateFlags.ShowSections);

		/// <summary>
		/// Raised by OnPlotUpdated at the end of every UpdatePlot pass that actually rebuilds the
		/// plot; a call deferred by suspend raises nothing until resume runs the rebuild.
		/// </summary>
		public event EventHandler PlotUpdated;

		/// <summary>
		/// Raised only when the ShowSections setter really changes the flag, after the legend
		/// colours and the plot have been rebuilt.
		/// </summary>
		public event EventHandler ShowSectionsChanged;

		/// <summary>
		/// Supporter class for collecting data associated with each checkbox group
		/// </summary>
		private sealed class SelectableGroup {
			/// <summary>
			/// The plotter whose suspend/resume bracket, checkbox handler and
			/// IncludeSelectDeselectAll flag this group relies on.
			/// </summary>
			private TablePlotter owner;
			/// <summary>
			/// The associated controls
			/// </summary>
			private Control container;
            /// <summary>
            /// Holds only the primary legend checkboxes, so that they alone scroll when the chosen
            /// layout has more rows than are shown; ApplyLayout sets its bounds and switches
            /// AutoScroll.
            /// </summary>
            private Panel primaryPanel;
			/// <summary>
			/// Thin vertical GroupBox that separates primary from secondary checkboxes when there
			/// are no select/deselect buttons; its width is the system 3D border width, so it
			/// renders as a line.
			/// </summary>
			private GroupBox divider;
			private Button selectAllButton;
			private Button deselectAllButton;
			/// <summary>
			/// Footprint of the two stacked buttons: their common width, and both heights plus one
			/// vertical gap. InitCaches computes it and the layout calculations subtract it from
			/// the available width.
			/// </summary>
			private Size selectDeselectButtonsSize;
			/// <summary>
			/// The name of the group
			/// </summary>
			private string name;

			/// <summary>
			/// The associated collection of data
			/// </summary>
			private ArrayList primarySelectables = new ArrayList();
			/// <summary>
			/// One checkbox per distinct secondary name across the whole group. UpdateSecondaries
			/// replaces the list, and the checkboxes are children of the container rather than the
			/// panel.
			/// </summary>
			private ArrayList secondaryCbs = new ArrayList();

			/// <summary>
			/// Size caches built from the measured checkboxes. Add sets primaryCache to null, which
			/// makes InitCaches measure everything again before the next layout calculation.
			/// </summary>
			private LayoutCache primaryCache;
			private LayoutCache secondaryCache;

			internal SelectableGroup(TablePlotter owner, string name, Control container) {
				this.container = container;
				if (container != null) {
					container.Text = name;
				}
                this.primaryPanel = new Panel();
				divider = new GroupBox();
				divider.Width = SystemInformation.Border3DSize.Width;
				// The panel and divider are added to the container once; secondary checkboxes and
				// the buttons are added to the container later, while primary checkboxes go into
				// the panel.
				container.Controls.Add(this.primaryPanel);
				container.Controls.Add(divider);
				this.name = name;
				this.owner = owner;
			}

			/// <summary>
			/// Measures every checkbox once, after trimming it to its content, and builds both
			/// layout caches from the sizes. It does nothing while primaryCache is still set, so
			/// anything that changes the primary checkboxes has to clear that field first, as Add
			/// does.
			/// </summary>
			private void InitCaches() {
				if (primaryCache == null) {
					Size[] primarySizes = new Size[primarySelectables.Count];
					Size[] secondarySizes = new Size[secondaryCbs.Count];
					for (int i = 0; i < primarySizes.Length; i++) {
						PrimarySelectableData data = (PrimarySelectableData)primarySelectables[i];
						// Trimming shrinks the control to fit its text, so the recorded Size is
						// the minimum space the checkbox needs in a grid cell.
						data.legendCb.trim();
						primarySizes[i] = data.legendCb.Size;
					}
					for (int i = 0; i < secondarySizes.Length; i++) {
						CheckBox cb = (CheckBox)secondaryCbs[i];
						ControlTrimmer.trim(cb);
						secondarySizes[i] = cb.Size;
					}
					primaryCache = new LayoutCache(primarySizes);
					secondaryCache = new LayoutCache(secondarySizes);
					// The buttons exist only after a third primary checkbox was added. Both get
					// the wider of the two widths so they line up as one column.
					if (selectAllButton != null) {
						ControlTrimmer.trim(selectAllButton);
						ControlTrimmer.trim(deselectAllButton);
						int width = Math.Max(selectAllButton.Width, deselectAllButton.Width);
						selectAllButton.Width = width;
						deselectAllButton.Width = width;
						selectDeselectButtonsSize = new Size(width, selectAllButton.Height + deselectAllButton.Height
							+ AutoLayoutGuidelines.DefaultVerticalControlGap);
					}
				}
			}

			internal string Name {
				get {
					return name;
				}
				// Renaming also retitles the container; UpdateSelectables uses this to swap a
				// standard group caption for its "other" caption.
				set {
					name = value;
					container.Text = value;
				}
			}

			/// <summary>
			/// Finds the layout with the fewest rows, at most four, whose primary and secondary
			/// blocks fit side by side in width. It falls back to scrolling layouts when none fits.
			/// It returns the group's total size, margins and pads included, and hands back the
			/// chosen primary and secondary layouts through the out parameters.
			/// </summary>
			internal Size CalculateLowestLayout(int width, out LayoutData lowestPrimaryLayout, out LayoutData lowestSecondaryLayout) {
				InitCaches();

				int originalWidth = width;
				width -= AutoLayoutGuidelines.DefaultHorizontalBorderMargin * 2;
				int height = 0;
				// Buttons are used only with three or more primary checkboxes, matching Add, which
				// creates them on the third addition.
				bool includeSelectDeselectButtons = primarySelectables.Count > 2 && owner.IncludeSelectDeselectAll;
				if (includeSelectDeselectButtons) {
					// The button column costs its width plus a gap. Its height becomes the group's
					// minimum height, so checkbox rows up to that height come for free.
					width -= selectDeselectButtonsSize.Width + AutoLayoutGuidelines.DefaultHorizontalControlGap;
					height = selectDeselectButtonsSize.Height;
				}
				// A gap always separates secondary checkboxes from the primaries; without buttons,
				// the divider line and a second gap also sit between the two blocks.
				if (secondaryCbs.Count > 0) {
					width -= AutoLayoutGuidelines.DefaultHorizontalControlGap;
					if (!includeSelectDeselectButtons) {
						width -= AutoLayoutGuidelines.DefaultHorizontalControlGap + SystemInformation.Border3DSize.Width;
					}
				}
				lowestPrimaryLayout = null;
				lowestSecondaryLayout = null;
				LayoutData layoutData = null;
				LayoutData secondaryLayoutData = null;
				// At most four rows of checkboxes are shown without scrolling.
				int maxCbs = 4;
				int i;
				// Tries one to four rows. Example: with buttons 50 high, one row 20 high fits and
				// is recorded, and the search continues because 20 < 50. Two rows 40 high also fit
				// and are recorded. Three rows 60 high exceed 50 while a layout is already known,
				// so the loop stops with two rows, which are narrower at no height cost.
				for (i = 1; i <= maxCbs; i++) {
					layoutData = primaryCache.GetLayout(i);
					secondaryLayoutData = secondaryCache.GetLayout(i);
					Size size = layoutData.Size;
					Size secondarySize = secondaryLayoutData.Size;
					int cbHeight = Math.Max(size.Height, secondarySize.Height);
					// Once more rows would make the checkboxes taller than the required height,
					// and a fitting layout already exists, further rows would only add height.
					if (cbHeight > height && lowestPrimaryLayout != null) {
						break;
					}
					if (size.Width + secondarySize.Width < width) {
						lowestPrimaryLayout = layoutData;
						lowestSecondaryLayout = secondaryLayoutData;
						// A fitting layout at least as tall as the buttons can only get taller
						// with more rows, so the first one found is the lowest.
						if (cbHeight >= height) {
							break;
						}
					}
				}
                int columns;
				// No unscrolled layout of up to four rows fits. The code keeps four visible rows
				// and lets the primary panel scroll, trying fewer columns from one below the last
				// tried layout down to a single column. The secondary block stays the four-row
				// layout from the loop above.
				if (lowestPrimaryLayout == null) {
					for (columns = layoutData.ColumnCount - 1; columns >= 1; columns--) {
						layoutData = primaryCache.GetScrollLayout(columns, maxCbs);
						Size size = layoutData.Size;
						Size secondarySize = secondaryLayoutData.Size;
						if (size.Width + secondarySize.Width < width) {
							lowestPrimaryLayout = layoutData;
							lowestSecondaryLayout = secondaryLayoutData;
							break;
						}
					}
				}
				// Still nothing fits. The code falls back to a single scrolling primary column and
				// grows the visible rows from five upward, which narrows the secondary block. Once
				// every checkbox of both lists is visible the layout is accepted even if too wide,
				// so the loop ends.
				if (lowestPrimaryLayout == null) {
					while (lowestPrimaryLayout == null) {
						layoutData = primaryCache.GetScrollLayout(1, i);
						secondaryLayoutData = secondaryCache.GetLayout(i);
						Size size = layoutData.Size;
						Size secondarySize = secondaryLayoutData.Size;
						if (size.Width + secondarySize.Width < width
							|| (i >= primarySelectables.Count && i >= secondaryCbs.Count)) {
							lowestPrimaryLayout = layoutData;
							lowestSecondaryLayout = secondaryLayoutData;
							break;
						}
						i++;
					}
				}
				Size primaryLayoutSize = lowestPrimaryLayout.Size;
				Size secondaryLayoutSize = lowestSecondaryLayout.Size;
				// originalWidth - width adds back everything subtracted above (margins, buttons,
				// gaps, divider). Example: with margins of 8, buttons 80 wide and a gap of 6, 102
				// of 400 pixels are reserved; blocks of 150 and 60 then give a width of 312.
				Size retVal = new Size(originalWidth - width
					+ primaryLayoutSize.Width + secondaryLayoutSize.Width,
					Math.Max(height, Math.Max(primaryLayoutSize.Height, secondaryLayoutSize.Height))
					+ 2 * AutoLayoutGuidelines.DefaultVerticalBorderMargin);
				// A GroupBox needs extra space at the top for its caption; ApplyLayout shifts its
				// content down by the same pad.
				if (container is GroupBox) {
					retVal.Height += AutoLayoutGuidelines.DefaultGroupBoxTopPad;
				}
				return retVal;
			}

			/// <summary>
			/// Offers the four-row alternative to a lowest layout: most rows without scrolling, so
			/// fewest columns. It returns that alternative only when its width is strictly below
			/// size.Width. Otherwise the inputs come back unchanged with the same size, which
			/// LayoutGroups compares to skip a second attempt.
			/// </summary>
			internal Size CalculateNarrowestLayout(Size size, LayoutData lowestPrimaryLayout, LayoutData lowestSecondaryLayout,
				out LayoutData narrowestPrimaryLayout, out LayoutData narrowestSecondaryLayout) {
				// A scrolling layout, or one already four rows tall, has no taller unscrolled
				// alternative, so the given layout is returned as is.
				if (!lowestPrimaryLayout.HasScroll
					&& lowestPrimaryLayout.RowCount < 4) {
					LayoutData widestLayout = primaryCache.GetLayout(4);
					LayoutData secondaryWidestLayout = secondaryCache.GetLayout(4);
					int width = widestLayout.Size.Width + secondaryWidestLayout.Size.Width
						+ 2 * AutoLayoutGuidelines.DefaultHorizontalBorderMargin;
					if (primarySelectables.Count > 2) {
						width += selectDeselectButtonsSize.Width + AutoLayoutGuidelines.DefaultHorizontalControlGap;
					}
					if (secondaryWidestLayout.Size.Width > 0) {
						width += AutoLayoutGuidelines.DefaultHorizontalControlGap;
					}
					// Only a strictly narrower result is worth offering, because it is never lower
					// than the lowest layout.
					if (width < size.Width) {
						narrowestPrimaryLayout = widestLayout;
						narrowestSecondaryLayout = secondaryWidestLayout;
						Size retVal = new Size(width, Math.Max(widestLayout.Size.Height, secondaryWidestLayout.Size.Height)
							+ 2 * AutoLayoutGuidelines.DefaultVerticalBorderMargin);
						if (container is GroupBox) {
							retVal.Height += AutoLayoutGuidelines.DefaultGroupBoxTopPad;
						}
						return retVal;
					}
				}
				narrowestPrimaryLayout = lowestPrimaryLayout;
				narrowestSecondaryLayout = lowestSecondaryLayout;
				return size;
			}

			internal Control Container {
				get {
					return container;
				}
			}

			internal void ApplyLayout(LayoutData primaryLayout, LayoutData secondaryLayout) {
                // Content starts inside the border margins; inside a GroupBox it also moves down
                // by the caption pad, matching the height the Calculate methods reserved.
                Point position = new Point(AutoLayoutGuidelines.DefaultHorizontalBorderMargin, AutoLayoutGuidelines.DefaultVerticalBorderMargin);
				if (container is GroupBox) {
					position.Y += AutoLayoutGuidelines.DefaultGroupBoxTopPad;
				}
                primaryPanel.Bounds = new Rectangle(position, primaryLayout.Size);
                // Scrolling is switched off and the scroll position reset before the checkboxes
                // are placed, so their locations are relative to an unscrolled panel. AutoScroll
                // is restored from the layout at the end.
                primaryPanel.AutoScroll = false;
                primaryPanel.AutoScrollPosition = new Point(0, 0);
				int x = 0;
				int y = 0;
				int n, i;
				// Primary checkboxes fill the grid row by row, left to right, in panel
				// coordinates. n stops the walk once all are placed, so a partly filled last row
				// is fine. In a scroll layout RowHeights covers every row, so hidden rows land
				// below the panel's visible height.
				for (n = 0, i = 0; i < primaryLayout.RowCount && n < primarySelectables.Count; i++) {
					for (int j = 0; j < primaryLayout.ColumnCount && n < primarySelectables.Count; j++) {
						PrimarySelectableData data = (PrimarySelectableData)primarySelectables[n++];
						data.legendCb.Location = new Point(x, y);
						x += primaryLayout.ColumnWidths[j];
					}
					x = 0;
					y += primaryLayout.RowHeights[i];
				}
				// The next block starts to the right of the primary panel plus one gap.
				position.X += primaryLayout.Size.Width + AutoLayoutGuidelines.DefaultHorizontalControlGap;
				// When present, the buttons stack vertically beside the primaries, separated by
				// the standard vertical gap, and take the divider's place.
				if (selectAllButton != null) {
					selectAllButton.Location = position;
					x = position.X;
					y = position.Y;
					y += selectAllButton.Height + AutoLayoutGuidelines.DefaultVerticalControlGap;
					deselectAllButton.Location = new Point(x, y);
					position.X += AutoLayoutGuidelines.DefaultHorizontalControlGap + selectDeselectButtonsSize.Width;
				} else {
					// Without buttons, the divider runs the container's height at the current x.
					// Outside a GroupBox it starts above the top edge by the caption pad and is
					// lengthened by the same amount.
					Rectangle bounds = new Rectangle(position.X, 0, SystemInformation.Border3DSize.Width, container.Height);
					if (!(container is GroupBox)) {
						bounds.Y -= AutoLayoutGuidelines.DefaultGroupBoxTopPad;
						bounds.Height += AutoLayoutGuidelines.DefaultGroupBoxTopPad;
					}
					divider.Bounds = bounds;
					position.X += AutoLayoutGuidelines.DefaultHorizontalControlGap + SystemInformation.Border3DSize.Width;
				}
				// Secondary checkboxes belong to the container, not the panel, so they are placed
				// in container coordinates starting at the current position.
				x = position.X;
				y = position.Y;
				for (n = 0, i = 0; i < secondaryLayout.RowCount && n < secondaryCbs.Count; i++) {
					for (int j = 0; j < secondaryLayout.ColumnCount && n < secondaryCbs.Count; j++) {
						CheckBox cb = (CheckBox)secondaryCbs[n++];
						cb.Location = new Point(x, y);
						x += secondaryLayout.ColumnWidths[j];
					}
					x = position.X;
					y += secondaryLayout.RowHeights[i];
				}
                primaryPanel.AutoScroll = primaryLayout.HasScroll;
			}

			internal ICollection PrimarySelectables {
				get {
					return primarySelectables;
				}
			}

			/// <summary>
			/// Returns the primary checkbox whose first entry MatchesPrimary the given entry, or
			/// null. UpdateSelectables uses it with MergeEntries to fold entries that differ only
			/// by secondary name onto one checkbox.
			/// </summary>
			internal PrimarySelectableData MatchPrimary(PlotEntry entry) {
				foreach (PrimarySelectableData data in primarySelectables) {
					if (data.entries.Count > 0
						&& entry.MatchesPrimary(((AddedEntry)data.entries[0]).plotEntry)
						) {
						return data;
					}
				}
				return null;
			}

			/// <summary>
			/// A new checkbox changes every layout, so the size cache is dropped and rebuilt on the
			/// next layout calculation.
			/// </summary>
			internal void Add(PrimarySelectableData selectable) {
				primaryCache = null;
				primarySelectables.Add(selectable);
                primaryPanel.Controls.Add(selectable.legendCb);
				// The buttons are created on exactly the third addition, and only when the owner's
				// flag is set; the divider is hidden because the buttons separate the two blocks
				// instead.
				if (primarySelectables.Count == 3 && owner.IncludeSelectDeselectAll) {
					selectAllButton = new Button();
					selectAllButton.Click += new EventHandler(selectAllButton_Click);
					selectAllButton.Text = "Select all";
					deselectAllButton = new Button();
					deselectAllButton.Click += new EventHandler(deselectAllButton_Click);
					deselectAllButton.Text = "Deselect all";
					container.Controls.Add(selectAllButton);
					container.Controls.Add(deselectAllButton);
					divider.Visible = false;
				}
			}

			/// <summary>
			/// Rebuilds the secondary checkboxes from the names collected on each primary, one
			/// checkbox per distinct name in the group. It links each AddedEntry to a
			/// SelectableCheckbox made of its primary and secondary checkbox, and resets each
			/// primary's text to its first entry's name. UpdateSelectables adds an entry right
			/// after creating each primary, so entries[0] exists.
			/// </summary>
			internal void UpdateSecondaries() {
				Hashtable nameToData = new Hashtable();
				secondaryCbs = new ArrayList();
				bool any = false;
				foreach (PrimarySelectableData primarySelectable in primarySelectables) {
					LegendCheckbox cb = primarySelectable.legendCb;
					cb.Text = ((AddedEntry)primarySelectable.entries[0]).plotEntry.Name;
					// After clearing, the lookup below finds no secondary checkbox for this
					// primary's entries unless another primary in the group created one with the
					// same name.
					if (primarySelectable.secondaryNames.Count == 1) { // No secondary checkbox for a single secondary name
						primarySelectable.secondaryNames.Clear();
					}
					foreach (string name in primarySelectable.secondaryNames) {
						if (!nameToData.Contains(name)) {
							// New secondary checkboxes start unchecked; the loop below checks them
							// for selected entries. Their CheckedChanged goes to the owner's
							// handler, which does not replot while updatingSelectables is set.
							CheckBox secondaryCb = new CheckBox();
							secondaryCb.Text = name;
							secondaryCb.CheckedChanged += new EventHandler(owner.checkbox_checkedChanged);
							secondaryCbs.Add(secondaryCb);
							nameToData[name] = secondaryCb;
							container.Controls.Add(secondaryCb);
							any = true;
						}
					}
					foreach (AddedEntry entry in primarySelectable.entries) {
						CheckBox secondaryCb = (CheckBox)nameToData[entry.plotEntry.SecondaryName];
						// Checkboxes are only ever checked here, never unchecked, which restores
						// the selection entries had before the rebuild. The CheckedChanged events
						// this fires don't replot, because UpdateSelectables set
						// updatingSelectables beforehand.
						if (entry.selected) {
							cb.Checked = true;
							if (secondaryCb != null) {
								secondaryCb.Checked = true;
							}
						}
						// Through this object, UpdatePlot draws the entry only while its primary
						// checkbox is checked, together with its secondary checkbox if it has one.
						entry.selectableObject = new SelectableCheckbox(cb, secondaryCb);
					}
					// any accumulates over all primaries, so after the last iteration the divider
					// shows exactly when this group created a secondary checkbox; with no
					// primaries it keeps its previous visibility.
					divider.Visible = any;
				}
			}

			/// <summary>
			/// Checking every primary would fire one replot per checkbox. While suspended,
			/// checkbox_checkedChanged's UpdatePlot only marks an update as due, so resume performs
			/// a single rebuild.
			/// </summary>
			private void selectAllButton_Click(object sender, EventArgs e) {
				owner.suspend();
				foreach (PrimarySelectableData data in primarySelectables) {
					data.legendCb.Checked = true;
				}
				owner.resume();
			}

			private void deselectAllButton_Click(object sender, EventArgs e) {
				owner.suspend();
				foreach (PrimarySelectableData data in primarySelectables) {
					data.legendCb.Checked = false;
				}
				owner.resume();
			}
		}

		/// <summary>
		/// Computes and stores grid layouts for one fixed list of checkbox sizes. noScrollLayouts
		/// is indexed by requested rows minus one; scrollLayouts by visible rows minus one, then by
		/// columns minus one. The sizes never change, so the owner replaces the whole cache when
		/// checkboxes change.
		/// </summary>
		private sealed class LayoutCache {
			private LayoutData[][] scrollLayouts;
			private LayoutData[] noScrollLayouts = new LayoutData[4];
			private Size[] cbSizes;

			internal LayoutCache(Size[] cbSizes) {
				this.cbSizes = cbSizes;
			}

			/// <summary>
			/// Lays the checkboxes out in at most nRequestRows rows, without scrolling, filling
			/// rows left to right. An empty list yields LayoutData.Empty, and requests above the
			/// checkbox count are clamped to it, so six rows for three checkboxes gives the
			/// three-row layout. nRequestRows must be at least one.
			/// </summary>
			internal LayoutData GetLayout(int nRequestRows) {
				if (cbSizes.Length == 0) {
					return LayoutData.Empty;
				}
				if (nRequestRows > cbSizes.Length) {
					return GetLayout(cbSizes.Length);
				}
				if (nRequestRows <= noScrollLayouts.Length
						&& noScrollLayouts[nRequestRows - 1] != null) {
					return noScrollLayouts[nRequestRows - 1];
				}
				int rows, columns;
				// calculate optimal row numbers
				rows = nRequestRows;
				// Columns is the ceiling of count divided by rows, then rows shrink while fewer
				// still hold everything. Example: 5 checkboxes with 4 rows give 5/4 = 1, raised to
				// 2 columns. (4-1)×2 = 6 ≥ 5 drops rows to 3, and (3-1)×2 = 4 < 5 stops, giving 3
				// rows of 2.
				columns = (cbSizes.Length) / rows;
				if (columns * rows < cbSizes.Length) {
					columns++;
				}
				while ((rows - 1) * columns >= cbSizes.Length) {
					rows--;
				}
				int[] columnWidths = new int[columns];
				int[] rowHeights = new int[rows];
				int curColumn = 0;
				int curRow = 0;
				int currHeight = 0;
				int totalHeight = 0;
				// calculate required sizes
				for (int i = 0; i < cbSizes.Length; i++) {
					// Each row is as tall as its tallest checkbox and each column as wide as its
					// widest. A full row gets a vertical gap added unless it is the last row, so
					// gaps appear only between rows.
					Size cbSize = cbSizes[i];
					if (currHeight < cbSize.Height) {
						currHeight = cbSize.Height;
					}
					if (columnWidths[curColumn] < cbSize.Width) {
						columnWidths[curColumn] = cbSize.Width;
					}
					curColumn++;
					if (curColumn >= columns) {
						curColumn = 0;
						if (curRow < rows - 1) {
							currHeight += AutoLayoutGuidelines.DefaultVerticalControlGap;
						}
						rowHeights[curRow++] = currHeight;
						totalHeight += currHeight;
						currHeight = 0;
					}
				}
				// A partly filled last row was never flushed by the loop, so it is stored here; as
				// the last row it gets no gap.
				if (curRow < rows) {
					rowHeights[curRow++] = currHeight;
					totalHeight += currHeight;
				}
				int width = 0;
				// A horizontal gap follows every column except the last, so the total width
				// carries no trailing gap.
				for (int i = 0; i < columns; i++) {
					if (i < columns - 1) {
						columnWidths[i] += AutoLayoutGuidelines.DefaultHorizontalControlGap;
					}
					width += columnWidths[i];
				}


				LayoutData retVal = new LayoutData(new Size(width, totalHeight), false, columnWidths, rowHeights);
				// The array grows when a larger row count is requested than it can hold; because
				// of the clamp above, this happens only for lists of more than four checkboxes.
				if (noScrollLayouts.Length < nRequestRows) {
					noScrollLayouts = MemUtilities.realloc(noScrollLayouts,
						Math.Max(nRequestRows, noScrollLayouts.Length * 2));
				}
				noScrollLayouts[nRequestRows - 1] = retVal;
				return retVal;
			}

			/// <summary>
			/// Lays the checkboxes out in exactly nColumns columns with nRows rows visible. If more
			/// rows exist, the width grows by a vertical scrollbar plus a gap and HasScroll is set.
			/// The height sums only the visible rows, while RowHeights covers all rows so
			/// ApplyLayout can place hidden ones. nRows above the count is clamped to it.
			/// </summary>
			internal LayoutData GetScrollLayout(int nColumns, int nRows) {
				if (nRows > cbSizes.Length) {
					return GetScrollLayout(nColumns, cbSizes.Length);
				}
				if (scrollLayouts != null
						&& nRows <= scrollLayouts.Length
						&& scrollLayouts[nRows - 1] != null) {
					LayoutData[] layout = scrollLayouts[nRows - 1];
					if (layout != null
							&& nColumns <= layout.Length
							&& layout[nColumns - 1] != null) {
						return layout[nColumns - 1];
					}
				}
				int rows, columns;
				// calculate optimal row numbers
				columns = nColumns;
				// Rows is the ceiling of count divided by columns. Example: 10 checkboxes in 3
				// columns give 4 rows; with nRows = 2 only the first two row heights count toward
				// the height, and a scrollbar is added.
				rows = (cbSizes.Length) / columns;
				if (rows * columns < cbSizes.Length) {
					rows++;
				}
				int[] columnWidths = new int[columns];
				int[] rowHeights = new int[rows];
				int curColumn = 0;
				int curRow = 0;
				int currHeight = 0;
				int totalHeight = 0;
				// calculate required sizes
				for (int i = 0; i < cbSizes.Length; i++) {
					// Each row and column takes its tallest and widest member, as in GetLayout;
					// here the height total includes only the visible rows.
					Size cbSize = cbSizes[i];
					if (currHeight < cbSize.Height) {
						currHeight = cbSize.Height;
					}
					if (columnWidths[curColumn] < cbSize.Width) {
						columnWidths[curColumn] = cbSize.Width;
					}
					curColumn++;
					if (curColumn >= columns) {
						curColumn = 0;
						if (curRow < rows - 1) {
							currHeight += AutoLayoutGuidelines.DefaultVerticalControlGap;
						}
						if (curRow < nRows) {
							totalHeight += currHeight;
						}
						rowHeights[curRow++] = currHeight;
						currHeight = 0;
					}
				}
				// A partly filled last row is flushed only when it is among the visible rows. A
				// hidden last row keeps a zero entry in RowHeights, which ApplyLayout never needs
				// because nothing is placed after it.
				if (curRow < nRows) {
					if (curRow < rows - 1) {
						currHeight += AutoLayoutGuidelines.DefaultVerticalControlGap;
					}
					rowHeights[curRow++] = currHeight;
					totalHeight += currHeight;
				}
				int width = 0;
				for (int i = 0; i < columns; i++) {
					if (i < columns - 1) {
						columnWidths[i] += AutoLayoutGuidelines.DefaultHorizontalControlGap;
					}
					width += columnWidths[i];
				}
				bool hasScroll = false;
				// Hidden rows mean the panel will scroll, so room for the scrollbar and a gap is
				// added to the width.
				if (nRows < rows) {
					width += SystemInformation.VerticalScrollBarWidth + AutoLayoutGuidelines.DefaultHorizontalControlGap;
					hasScroll = true;
				}
				LayoutData retVal = new LayoutData(new Size(width, totalHeight), hasScroll, columnWidths, rowHeights);
				// The outer array is created with room for at least eight visible-row counts and
				// doubles when needed; each inner array grows to exactly the column count being
				// stored.
				if (scrollLayouts == null) {
					scrollLayouts = new LayoutData[Math.Max(8, nRows)][];
				} else if (scrollLayouts.Length < nRows) {
					scrollLayouts = MemUtilities.realloc(scrollLayouts, Math.Max(nRows, scrollLayouts.Length * 2));
				}
				LayoutData[] inner = scrollLayouts[nRows - 1];
				if (inner == null || inner.Length < nColumns) {
					if (inner == null) {
						inner = new LayoutData[nColumns];
					} else {
						inner = MemUtilities.realloc(inner, nColumns);
					}
					scrollLayouts[nRows - 1] = inner;
				}
				inner[nColumns - 1] = retVal;
				return retVal;
			}
		}

		/// <summary>
		/// Result of one layout calculation: overall size, whether the primary panel scrolls, and
		/// per-column widths and per-row heights (gaps included) that ApplyLayout walks to position
		/// checkboxes.
		/// </summary>
		private sealed class LayoutData {
			private Size size;
			private bool hasScroll;
			private int[] columnWidths;
			private int[] rowHeights;
			/// <summary>
			/// Shared zero-size layout for an empty checkbox list; with no rows or columns
			/// ApplyLayout places nothing and the block adds no width.
			/// </summary>
			internal static readonly LayoutData Empty = new LayoutData(new Size(0, 0), false, new int[0], new int[0]);

			internal LayoutData(Size size, bool hasScroll, int[] columnWidths, int[] rowHeights) {
				this.size = size;
				this.hasScroll = hasScroll;
				this.columnWidths = columnWidths;
				this.rowHeights = rowHeights;
			}

			internal Size Size {
				get {
					return size;
				}
			}

			internal int ColumnCount {
				get {
					return columnWidths.Length;
				}
			}

			internal int RowCount {
				get {
					return rowHeights.Length;
				}
			}

			internal bool HasScroll {
				get {
					return hasScroll;
				}
			}

			internal int[] ColumnWidths {
				get {
					return columnWidths;
				}
			}

			internal int[] RowHeights {
				get {
					return rowHeights;
				}
			}
		}

		/// <summary>
		/// Preferred size information for each group
		/// </summary>
		private struct LayedOutGroup {
			/// <summary>
			/// Where the layout search put a group: column within its row, row of the block, and
			/// stacking position within the column. It also keeps the chosen size and the two
			/// layouts ApplyLayout needs.
			/// </summary>
			internal int column;
			internal int row;
			internal int subRow;
			internal Size size;
			internal LayoutData primaryLayoutData;
			internal LayoutData secondaryLayoutData;

			internal LayedOutGroup(int column, int row, int subRow, Size size, LayoutData primaryLayoutData,
				LayoutData secondaryLayoutData) {
				this.column = column;
				this.row = row;
				this.subRow = subRow;
				this.size = size;
				this.primaryLayoutData = primaryLayoutData;
				this.secondaryLayoutData = secondaryLayoutData;
			}
		}

		/// <summary>
		/// Scratch state shared through the recursive search: the layout being built, the best
		/// complete one found so far, and its height. The height starts at int.MaxValue so the
		/// first complete layout always becomes the best.
		/// </summary>
		private class LayoutState {
			internal LayedOutGroup[] currentLayout;
			internal LayedOutGroup[] bestLayout;
			internal int bestHeight;

			internal LayoutState(int groupCount) {
				currentLayout = new LayedOutGroup[groupCount];
				bestLayout = new LayedOutGroup[groupCount];
				bestHeight = int.MaxValue;
			}
		}

		/// <summary>
		/// Checkbox groups in creation order. UpdateSelectables rebuilds the list from scratch, and
		/// AssignColors, UpdatePrimaryColors and LayoutGroups read it.
		/// </summary>
		private ArrayList selectableGroups = new ArrayList();

		/// <summary>
		/// The entries added to this plotter
		/// </summary>
		private ArrayList _plotEntries = new ArrayList();

		/// <summary>
		/// Bookkeeping for one axis: its side, unit type and unit, which GetAxis matches on. range
		/// holds the last range, saved when the axis moves to otherAxes, so a recreated axis of the
		/// same kind resumes there.
		/// </summary>
		private sealed class PlotterAxis {
			internal GaltaVan.UI.Plots.Axis axis;
			internal AxisType axisType;
			internal QuantifiedUnit unit;
			internal AxisUnitType axisUnitType;
			internal Range range;
		}

		/// <summary>
		/// Per-plotter wrapper for a PlotEntry: the primary checkbox it belongs to, the object that
		/// decides its selection, the selection seen on the last plot, and the colour chosen by
		/// AssignColors.
		/// </summary>
		private sealed class AddedEntry {
			internal PlotEntry plotEntry;
			internal PrimarySelectableData primarySelectable;
			internal ISelectableObject selectableObject;
			/// <summary>
			/// Refreshed by every UpdatePlot from selectableObject. SetEntries copies it to a
			/// matching new entry, and UpdateSecondaries uses it to recheck rebuilt checkboxes.
			/// </summary>
			internal bool selected;
			internal Color assignedColor;

			internal AddedEntry(PlotEntry plotEntry) {
				this.plotEntry = plotEntry;
			}
		}

		/// <summary>
		/// Describes one thing to plot. Configuration setters call CheckReadonly, so everything has
		/// to be set before the entry is added to a plotter. After that, subclasses report live
		/// changes through NotifyPlotterOfMinorChange or NotifyPlotterOfMajorChange.
		/// </summary>
		public abstract class PlotEntry {
			private bool addedToPlotter;
			private TablePlotter plotter;
			/// <summary>
			/// The group for this entry
			/// </summary>
			private string group;
			private string name;
			private string rootName;
			private string secondaryName;
			private Color color;
			private bool selectable = true;
			/// <summary>
			/// true if selected
			/// </summary>
			private bool selected;
			private ISelectableObject selectableObject;
			/// <summary>
			/// Captions used by UpdateSelectables. StandardSingleGroup names the group of entries
			/// without a Group. StandardGroup replaces that caption once some entry of the same
			/// kind carries an explicit Group.
			/// </summary>
			internal abstract string StandardSingleGroup {
				get;
			}
			internal abstract string StandardGroup {
				get;
			}
			/// <summary>
			/// Matches decides whether two entries show the same data; SetEntries uses it to carry
			/// a selection over. MatchesPrimary decides whether they share a primary checkbox;
			/// SetEntries also uses it to skip an unchanged entry list.
			/// </summary>
			public abstract bool Matches(PlotEntry other);
			public abstract bool MatchesPrimary(PlotEntry other);

			/// <summary>
			/// Name, root name and secondary name are never null; null arguments become empty
			/// strings, which code such as SecondaryName.Length relies on.
			/// </summary>
			protected PlotEntry() {
				name = "";
				rootName = "";
				secondaryName = "";
			}

			protected PlotEntry(string name, Color color) {
				this.name = (name != null) ? name : "";
				rootName = "";
				secondaryName = "";
				this.color = color;
			}

			protected PlotEntry(string name) {
				this.name = (name != null) ? name : "";
				rootName = "";
				secondaryName = "";
			}

			protected PlotEntry(string name, string rootName, string secondaryName) {
				this.name = (name != null) ? name : "";
				this.rootName = (rootName != null) ? rootName : "";
				this.secondaryName = (secondaryName != null) ? secondaryName : "";
			}

			protected PlotEntry(string name, string rootName, string secondaryName, Color color) {
				this.name = (name != null) ? name : "";
				this.rootName = (rootName != null) ? rootName : "";
				this.secondaryName = (secondaryName != null) ? secondaryName : "";
				this.color = color;
			}

			protected TablePlotter Plotter {
				get {
					return plotter;
				}
			}

			/// <summary>
			/// Freezes the entry: later configuration setters throw, and change notifications start
			/// reaching this plotter. Nothing in this class clears the flag again.
			/// </summary>
			internal void AddedToPlotter(TablePlotter plotter) {
				this.addedToPlotter = true;
				this.plotter = plotter;
			}

			/// <summary>
			/// With useRootName and a non-empty root name, formats both through a localised
			/// resource pattern that takes the name first and the root name second; otherwise
			/// returns the name alone.
			/// </summary>
			internal string GetFullName(bool useRootName) {
				if (useRootName && (rootName.Length > 0)) {
					return string.Format(LabAssistantResources.GetDefaultString("tp_PlotWithRootName"), name, rootName);
				} else {
					return name;
				}
			}

			/// <summary>
			/// Gets or sets the group of this entry
			/// </summary>
			public string Group {
				// An unset group reads as an empty string, which UpdateSelectables treats as "use
				// the standard group of this entry kind".
				get {
					if (group == null) {
						return "";
					}
					return group;
				}
				set {
					CheckReadonly();
					group = value;
				}
			}

			/// <summary>
			/// Guard called by the configuration setters; throws InvalidOperationException once the
			/// entry belongs to a plotter.
			/// </summary>
			protected void CheckReadonly() {
				if (this.addedToPlotter) {
					throw new InvalidOperationException("Cannot make changes to a PlotEntry that has already been added to a TablePlotter");
				}
			}

			/// <summary>
			/// A minor change only repaints the plot control, while a major one rebuilds the whole
			/// plot. Both are ignored until the entry has been added.
			/// </summary>
			protected void NotifyPlotterOfMinorChange() {
				if (this.addedToPlotter) {
					this.plotter.PlotEntryChangedMinor(this);
				}
			}

			protected void NotifyPlotterOfMajorChange() {
				if (this.addedToPlotter) {
					this.plotter.PlotEntryChangedMajor(this);
				}
			}

			/// <summary>
			/// Gets or sets the name of this entry
			/// </summary>
			public string Name {
				get {
					return this.name;
				}
				set {
					CheckReadonly();
					this.name = value != null ? value : "";
				}
			}

			public string RootName {
				get {
					return this.rootName;
				}
				set {
					CheckReadonly();
					this.rootName = value != null ? value : "";
				}
			}

			public string SecondaryName {
				get {
					return this.secondaryName;
				}
				set {
					CheckReadonly();
					this.secondaryName = value != null ? value : "";
				}
			}

			/// <summary>
			/// Gets the color of this entry.
			/// </summary>
			public Color Color {
				get {
					return color;
				}
				set {
					CheckReadonly();
					color = value;
				}
			}

			/// <summary>
			/// Determines if this entry is selected.
			/// Setting this value to <c>true</c> while the entry
			/// has already been added to a <c>TablePlotter</c>
			/// has no effect.
			/// </summary>
			public bool Selected {
				get {
					return selected;
				}
				set {
					CheckReadonly();
					selected = value;
				}
			}

			/// <summary>
			/// A non-selectable entry gets no checkbox and, unless given a selection object, is
			/// drawn on every update.
			/// </summary>
			public bool IsSelectable {
				get {
					return this.selectable;
				}
				set {
					CheckReadonly();
					this.selectable = value;
				}
			}

			/// <summary>
			/// Supplying an external selection object forces the entry to be selectable.
			/// UpdateSelectables then creates no checkbox for it, and UpdatePlot asks that object
			/// whether to draw the entry.
			/// </summary>
			public ISelectableObject SelectableObject {
				get {
					return selectableObject;
				}
				set {
					CheckReadonly();
					selectableObject = value;
					if (value != null) {
						selectable = true;
					}
				}
			}
		}

		/// <summary>
		/// Entry with horizontal and vertical axis descriptions. GetAxis reads the units and unit
		/// types to pick or create axes, and reads the ranges when a new axis has no remembered
		/// range.
		/// </summary>
		public abstract class ScalarPlotEntry : PlotEntry {
			/// <summary>
			/// Shared linear scaling returned while no other scaling has been set or derived.
			/// </summary>
			protected static readonly ScalingDefinition DefaultScaling =
				new LinearScalingDefinition();
			protected static readonly AxisUnitType DefaultUnitType =
				AxisUnitType.PhysicalInLinear;


			private StandardAutoscale xAutoScale;
			private StandardAutoscale yAutoScale;
			private Range xRange;
			private Range yRange;

			public abstract ScalingDefinition XAxisScaling {
				get;
				set;
			}
			public abstract ScalingDefinition YAxisScaling {
				get;
				set;
			}
			public abstract QuantifiedUnit XUnit {
				get;
				set;
			}
			public abstract QuantifiedUnit YUnit {
				get;
				set;
			}
			public abstract AxisUnitType XUnitType {
				get;
				set;
			}
			public abstract AxisUnitType YUnitType {
				get;
				set;
			}

			protected ScalarPlotEntry()
				: base() {
			}

			protected ScalarPlotEntry(string name)
				: base(name) {
			}

			protected ScalarPlotEntry(string name, Color color)
				: base(name, color) {
			}

			protected ScalarPlotEntry(
				string name,
				string rootName,
				string secondaryName)
				: base(name, rootName, secondaryName) {
			}

			protected ScalarPlotEntry(
				string name,
				string rootName,
				string secondaryName,
				Color color)
				: base(name, rootName, secondaryName, color) {
			}

			/// <summary>
			/// Starting range for a newly created horizontal axis. It is used only if valid and no
			/// earlier axis of the same kind was remembered in otherAxes.
			/// </summary>
			public Range XRange {
				get {
					return xRange;
				}
				set {
					CheckReadonly();
					xRange = value;
				}
			}

			public Range YRange {
				get {
					return yRange;
				}
				set {
					CheckReadonly();
					yRange = value;
				}
			}

			/// <summary>
			/// CreatePlotEntry fills these from the axes the original curve was drawn on.
			/// </summary>
			public StandardAutoscale XAutoScale {
				get {
					return xAutoScale;
				}
				set {
					CheckReadonly();
					xAutoScale = value;
				}
			}

			public StandardAutoscale YAutoScale {
				get {
					return yAutoScale;
				}
				set {
					CheckReadonly();
					yAutoScale = value;
				}
			}


		}

		/// <summary>
		/// Plots one table column against another. The table is given either directly or through a
		/// RootedValue reference, and the setters keep at most one of the two. A reference is
		/// resolved when Table is first read and the result is cached. Unset columns, units, unit
		/// types, scalings and noise are filled in by ExtractFromTable when first read.
		/// </summary>
		public class TablePlotEntry : ScalarPlotEntry {
			private RootedValue tableReference;
			/// <summary>
			/// Resolved table; stays null until Table is read when only the reference is set.
			/// </summary>
			private TableValue table;
			private string xColumn;
			private string yColumn;
			private ScalingDefinition xAxisScaling = null;
			private ScalingDefinition yAxisScaling = null;
			private QuantifiedUnit xUnit = null;
			private QuantifiedUnit yUnit = null;
			/// <summary>
			/// True once a unit type was set explicitly. Until then, every read of XUnitType runs
			/// ExtractFromTable to derive the type.
			/// </summary>
			private bool hasXUnitType;
			private AxisUnitType xUnitType;
			private bool hasYUnitType;
			private AxisUnitType yUnitType;
			/// <summary>
			/// Invalid until set or derived from the Y column; while it stays invalid,
			/// ExpectedNoise reads 0.
			/// </summary>
			private DoubleEx expectedNoise;

			public TablePlotEntry()
				: base() {
			}

			public TablePlotEntry(TableValue table, string xColumn, string yColumn)
				: base() {
				this.table = table;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(RootedValue tableReference, string xColumn, string yColumn)
				: base() {
				this.tableReference = tableReference;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(string name)
				: base(name) {
			}

			public TablePlotEntry(string name, TableValue table, string xColumn, string yColumn)
				: base(name) {
				this.table = table;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(string name, RootedValue tableReference, string xColumn, string yColumn)
				: base(name) {
				this.tableReference = tableReference;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(string name, Color color)
				: base(name, color) {
			}

			public TablePlotEntry(string name, TableValue table, string xColumn, string yColumn,
				Color color)
				: base(name, color) {
				this.table = table;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(string name, RootedValue tableReference, string xColumn, string yColumn,
				Color color)
				: base(name, color) {
				this.tableReference = tableReference;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(string name,
				string rootName,
				string secondaryName)
				: base(name, rootName, secondaryName) {
			}

			public TablePlotEntry(string name,
				string rootName,
				string secondaryName,
				TableValue table,
				string xColumn,
				string yColumn)
				: base(name, rootName, secondaryName) {
				this.table = table;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(string name,
				string rootName,
				string secondaryName,
				RootedValue tableReference,
				string xColumn,
				string yColumn)
				: base(name, rootName, secondaryName) {
				this.tableReference = tableReference;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(string name, string rootName, string secondaryName,
				Color color)
				: base(name, rootName, secondaryName, color) {
			}

			public TablePlotEntry(string name,
				string rootName,
				string secondaryName,
				TableValue table,
				string xColumn,
				string yColumn,
				Color color)
				: base(name, rootName, secondaryName, color) {
				this.table = table;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}

			public TablePlotEntry(string name,
				string rootName,
				string secondaryName,
				RootedValue tableReference,
				string xColumn,
				string yColumn,
				Color color)
				: base(name, rootName, secondaryName, color) {
				this.tableReference = tableReference;
				this.xColumn = xColumn;
				this.yColumn = yColumn;
			}


			/// <summary>
			/// Two entries match when they have the exact same runtime type, equal table
			/// references, the same table object, and equal X and Y column names. Where only one
			/// side still has a null table or column, that side is filled through its lazy getter.
			/// So an entry without columns can match one naming the columns of the table's default
			/// plot.
			/// </summary>
			public override bool Matches(PlotEntry other) {
				if (!other.GetType().Equals(this.GetType())) {
					return false;
				}
				TablePlotEntry oe = (TablePlotEntry)other;
				if (!object.Equals(tableReference, oe.tableReference)) {
					return false;
				}
				// Note we only compare references or tables, not the other one
				TableValue table = this.table;
				TableValue otherTable = oe.table;
				if (!object.ReferenceEquals(table, otherTable)) {
					if (table == null) {
						table = Table;
					} else if (otherTable == null) {
						otherTable = oe.Table;
					}
				}
				string xColumn = this.xColumn;
				string otherXColumn = oe.xColumn;
				if (xColumn != otherXColumn) {
					if (xColumn == null) {
						xColumn = XColumn;
					} else if (otherXColumn == null) {
						otherXColumn = oe.XColumn;
					}
				}
				string yColumn = this.yColumn;
				string otherYColumn = oe.yColumn;
				if (yColumn != otherYColumn) {
					if (yColumn == null) {
						yColumn = YColumn;
					} else if (otherYColumn == null) {
						otherYColumn = oe.YColumn;
					}
				}
				// Tables compare by object identity, columns by string value.
				return object.ReferenceEquals(table, otherTable) && xColumn == otherXColumn && yColumn == otherYColumn;
			}
			/// <summary>
			/// Applies the same type, reference and table checks as Matches, but compares entry
			/// names instead of columns. Entries of one table with one name therefore share a
			/// primary checkbox even when they plot different columns.
			/// </summary>
			public override bool MatchesPrimary(PlotEntry other) {
				if (!other.GetType().Equals(this.GetType())) {
					return false;
				}
				TablePlotEntry oe = (TablePlotEntry)other;
				if (!object.Equals(tableReference, oe.tableReference)) {
					return false;
				}
				// Note we only compare references or tables, not the other one
				TableValue table = this.table;
				TableValue otherTable = oe.table;
				if (!object.ReferenceEquals(table, otherTable)) {
					if (table == null) {
						table = Table;
					} else if (otherTable == null) {
						otherTable = oe.Table;
					}
				}
				return object.ReferenceEquals(table, otherTable) && Name == oe.Name;
			}

			internal override string StandardGroup {
				get {
					return "Other curves";
				}
			}

			internal override string StandardSingleGroup {
				get {
					return "Curves";
				}
			}

			public RootedValue TableReference {
				get {
					return tableReference;
				}
				set {
					CheckReadonly();
					// A different reference drops the cached table, so the next read of Table
					// resolves the new reference.
					if (value != tableReference) {
						tableReference = value;
						table = null;
					}
				}
			}

			public TableValue Table {
				get {
					// The reference is resolved once. If its value is not a TableValue, the result
					// is null and resolution is tried again on the next read.
					if (table == null && tableReference != null) {
						table = tableReference.Value as TableValue;
					}
					return table;
				}
				// Setting a table directly detaches any reference, so the two sources never
				// coexist.
				set {
					CheckReadonly();
					if (value != table) {
						table = value;
						tableReference = null;
					}
				}
			}

			/// <summary>
			/// Fills every still-unset derived property from the table. Missing columns come from
			/// the table's default plot info, and only XY plot infos supply them. Units and unit
			/// types come from the column info, and expected noise from the Y column. A time column
			/// gives AbsoluteTime; otherwise a column with a unit gives PhysicalInLinear and one
			/// without gives Unknown. Without a table nothing changes.
			/// </summary>
			protected virtual void ExtractFromTable() {
				TableValue table = Table;
				if (table != null) {
					if (xAxisScaling == null) {
						// Lazy assignment
						xAxisScaling = DefaultScaling;
					}
					if (yAxisScaling == null) {
						// Lazy assignment
						yAxisScaling = DefaultScaling;
					}
					PredefinedValuePlot.PlotInfo plotInfo = null;
					TableInfoDistiller.ColumnInfo xColumnInfo = null;
					TableInfoDistiller.ColumnInfo yColumnInfo = null;
					// The default plot info is fetched at most once and shared by the X and Y
					// column lookups below.
					if (xColumn == null) {
						plotInfo = PredefinedValuePlot.getDefaultPlotInfo(table, true);
						if (plotInfo != null) {
							xColumnInfo = TablePlotter.GetXColumnInfo(table, plotInfo);
							if (xColumnInfo != null) {
								xColumn = xColumnInfo.name;
							}
						}
					}
					if (xColumn != null) {
						if (xColumnInfo == null) {
							xColumnInfo = TableInfoDistiller.getColumnInfo(table, xColumn);
						}
						if (xUnit == null) {
							xUnit = new QuantifiedUnit(xColumnInfo.quantity, xColumnInfo.unit);
						}
						if (!hasXUnitType) {
							// Unit type follows the unit, but a time column overrides it. Example:
							// a column measured in seconds that is marked as a time column gets
							// AbsoluteTime, not PhysicalInLinear.
							xUnitType = xUnit.Unit != null ? AxisUnitType.PhysicalInLinear : AxisUnitType.Unknown;
							if (xColumnInfo.isTimeColumn) {
								xUnitType = AxisUnitType.AbsoluteTime;
							}
						}
					}
					if (yColumn == null) {
						if (plotInfo == null) {
							plotInfo = PredefinedValuePlot.getDefaultPlotInfo(table, true);
						}
						if (plotInfo != null) {
							yColumnInfo = TablePlotter.GetYColumnInfo(table, plotInfo);
							if (yColumnInfo != null) {
								yColumn = yColumnInfo.name;
							}
						}
					}
					if (yColumn != null) {
						if (yColumnInfo == null) {
							yColumnInfo = TableInfoDistiller.getColumnInfo(table, yColumn);
						}
						if (yUnit == null) {
							yUnit = new QuantifiedUnit(yColumnInfo.quantity, yColumnInfo.unit);
						}
						if (!hasYUnitType) {
							yUnitType = yUnit.Unit != null ? AxisUnitType.PhysicalInLinear : AxisUnitType.Unknown;
							if (yColumnInfo.isTimeColumn) {
								yUnitType = AxisUnitType.AbsoluteTime;
							}
						}
						// Noise from the column info is used only if none was set explicitly.
						if (!expectedNoise.Valid) {
							expectedNoise = yColumnInfo.expectedNoise;
						}
					}
				}
			}

			/// <summary>
			/// An unset column triggers extraction and can still be null afterwards if the table
			/// has no default XY plot.
			/// </summary>
			public string XColumn {
				get {
					if (xColumn == null) {
						ExtractFromTable();
					}
					return xColumn;
				}
				set {
					CheckReadonly();
					xColumn = value;
				}
			}

			public string YColumn {
				get {
					if (yColumn == null) {
						ExtractFromTable();
					}
					return yColumn;
				}
				set {
					CheckReadonly();
					yColumn = value;
				}
			}

			/// <summary>
			/// Extraction stores DefaultScaling only when a table exists; without a table the
			/// getter still returns DefaultScaling but leaves the field null.
			/// </summary>
			public override ScalingDefinition XAxisScaling {
				get {
					if (xAxisScaling == null) {
						ExtractFromTable();
					}
					if (xAxisScaling == null) {
						return DefaultScaling;
					}
					return xAxisScaling;
				}
				set {
					// Null is rejected before CheckReadonly runs, so a null value on a frozen
					// entry throws ArgumentNullException.
					if (value == null) {
						throw new ArgumentNullException("ScalingDefinition cannot be null");
					}
					CheckReadonly();
					xAxisScaling = value;
				}
			}

			public override ScalingDefinition YAxisScaling {
				get {
					if (yAxisScaling == null) {
						ExtractFromTable();
					}
					if (yAxisScaling == null) {
						return DefaultScaling;
					}
					return yAxisScaling;
				}
				set {
					if (value == null) {
						throw new ArgumentNullException("ScalingDefinition cannot be null");
					}
					CheckReadonly();
					yAxisScaling = value;
				}
			}

			/// <summary>
			/// Falls back to QuantifiedUnit.Empty when no unit can be derived, so callers such as
			/// UpdatePlot never receive null.
			/// </summary>
			public override QuantifiedUnit XUnit {
				get {
					if (xUnit == null) {
						ExtractFromTable();
					}
					if (xUnit == null) {
						return QuantifiedUnit.Empty;
					}
					return xUnit;
				}
				set {
					if (value == null) {
						throw new ArgumentNullException("XUnit cannot be null");
					}
					CheckReadonly();
					xUnit = value;
				}
			}

			/// <summary>
			/// Without an explicitly set type, each read runs extraction again, which recomputes
			/// the type from the current unit and column.
			/// </summary>
			public override AxisUnitType XUnitType {
				get {
					if (!hasXUnitType) {
						ExtractFromTable();
					}
					return xUnitType;
				}
				set {
					CheckReadonly();
					xUnitType = value;
					hasXUnitType = true;
				}
			}

			public override QuantifiedUnit YUnit {
				get {
					if (yUnit == null) {
						ExtractFromTable();
					}
					if (yUnit == null) {
						return QuantifiedUnit.Empty;
					}
					return yUnit;
				}
				set {
					if (value == null) {
						throw new ArgumentNullException("YUnit cannot be null");
					}
					CheckReadonly();
					yUnit = value;
				}
			}

			public override AxisUnitType YUnitType {
				get {
					if (!hasYUnitType) {
						ExtractFromTable();
					}
					return yUnitType;
				}
				set {
					CheckReadonly();
					yUnitType = value;
					hasYUnitType = true;
				}
			}

			/// <summary>
			/// Returns 0 when the noise is neither set nor derivable; GetMinimumRangeLength then
			/// imposes a zero minimum Y range.
			/// </summary>
			public double ExpectedNoise {
				get {
					if (!expectedNoise.Valid) {
						ExtractFromTable();
					}
					if (!expectedNoise.Valid) {
						return 0;
					}
					return expectedNoise.Value;
				}
				set {
					CheckReadonly();
					expectedNoise = value;
				}
			}
		}

		/// <summary>
		/// Table entry drawn in several colours by section: main and baseline parts, their ignored
		/// variants, and an "other" colour for the rest. Unlike other properties, these colours
		/// stay settable after the entry is added, and each change is pushed to the live curve.
		/// </summary>
		public sealed class SectionizedTablePlotEntry : TablePlotEntry {
			private Color otherColor;
			private Color ignoredOtherColor;
			private Color mainColor;
			private Color ignoredMainColor;
			private Color baselineColor;
			private Color ignoredBaselineColor;

			public SectionizedTablePlotEntry()
				: base() {
			}

			public SectionizedTablePlotEntry(TableValue table, string xColumn, string yColumn)
				: base(table, xColumn, yColumn) {
			}

			public SectionizedTablePlotEntry(RootedValue tableReference, string xColumn, string yColumn)
				: base(tableReference, xColumn, yColumn) {
			}

			public SectionizedTablePlotEntry(string name)
				: base(name) {
			}

			public SectionizedTablePlotEntry(string name, TableValue table, string xColumn, string yColumn)
				: base(name, table, xColumn, yColumn) {
			}

			public SectionizedTablePlotEntry(string name, RootedValue tableReference, string xColumn, string yColumn)
				: base(name, tableReference, xColumn, yColumn) {
			}

			public SectionizedTablePlotEntry(string name,
				string rootName,
				string secondaryName)
				: base(name, rootName, secondaryName) {
			}

			public SectionizedTablePlotEntry(string name,
				string rootName,
				string secondaryName,
				TableValue table,
				string xColumn,
				string yColumn)
				: base(name, rootName, secondaryName, table, xColumn, yColumn) {
			}

			public SectionizedTablePlotEntry(string name,
				string rootName,
				string secondaryName,
				RootedValue tableReference,
				string xColumn,
				string yColumn)
				: base(name, rootName, secondaryName, tableReference, xColumn, yColumn) {
			}

			/// <summary>
			/// Pushes the colours to the curve currently drawn for this entry. The curve pen gets
			/// OtherColor; a sectionized data array gets the four section colours and has its cache
			/// flushed; then the control repaints.
			/// </summary>
			private void UpdateSectionColors() {
				TablePlotter plotter = Plotter;
				// During AddEntry the default colours are filled in before the entry knows its
				// plotter, so those setter calls return here without touching any plot.
				if (plotter == null) {
					return;
				}
				PlotPart plotPart = plotter.getPlotPart(this);
				if (plotPart == null) {
					return;
				}
				XYCurve xyCurve = (XYCurve)plotPart;
				xyCurve.setCurveLinePenColor(OtherColor);
				PlotDataArray data = xyCurve.getPlotDataArray();
				if (data is SectionizedTablePlotDataArray) {
					SectionizedTablePlotDataArray array = (SectionizedTablePlotDataArray)data;
					array.MainColor = MainColor;
					array.BaselineColor = BaselineColor;
					array.IgnoredMainColor = IgnoredMainColor;
					array.IgnoredBaselineColor = IgnoredBaselineColor;
					array.FlushCache();
				}
				NotifyPlotterOfMinorChange();
			}

			public Color OtherColor {
				get {
					return otherColor;
				}
				set {
					otherColor = value;
					UpdateSectionColors();
				}
			}

			public Color IgnoredOtherColor {
				get {
					return ignoredOtherColor;
				}
				set {
					ignoredOtherColor = value;
					UpdateSectionColors();
				}
			}

			public Color MainColor {
				get {
					return mainColor;
				}
				set {
					mainColor = value;
					UpdateSectionColors();
				}
			}

			public Color IgnoredMainColor {
				get {
					return ignoredMainColor;
				}
				set {
					ignoredMainColor = value;
					UpdateSectionColors();
				}
			}

			public Color BaselineColor {
				get {
					return baselineColor;
				}
				set {
					baselineColor = value;
					UpdateSectionColors();
				}
			}

			public Color IgnoredBaselineColor {
				get {
					return ignoredBaselineColor;
				}
				set {
					ignoredBaselineColor = value;
					UpdateSectionColors();
				}
			}
		}

		/// <summary>
		/// Plots a SimpleFunction using the units given at construction; derived values come from
		/// ExtractFromUnits instead of a table.
		/// </summary>
		public class FunctionPlotEntry : ScalarPlotEntry {
			private SimpleFunction fn;
			private ScalingDefinition xAxisScaling;
			private ScalingDefinition yAxisScaling;
			private QuantifiedUnit xUnit;
			private QuantifiedUnit yUnit;
			private bool hasXUnitType;
			private AxisUnitType xUnitType;
			private bool hasYUnitType;
			private AxisUnitType yUnitType;
			private DoubleEx expectedNoise;

			public FunctionPlotEntry()
				: base() {
			}

			public FunctionPlotEntry(SimpleFunction fn, QuantifiedUnit xUnit, QuantifiedUnit yUnit)
				: base() {
				this.fn = fn;
				this.xUnit = xUnit;
				this.yUnit = yUnit;
			}

			public FunctionPlotEntry(string name)
				: base(name) {
			}

			public FunctionPlotEntry(string name, SimpleFunction fn, QuantifiedUnit xUnit, QuantifiedUnit yUnit)
				: base(name) {
				this.fn = fn;
				this.xUnit = xUnit;
				this.yUnit = yUnit;
			}

			public FunctionPlotEntry(string name, Color color)
				: base(name, color) {
			}

			public FunctionPlotEntry(string name, SimpleFunction fn, QuantifiedUnit xUnit, QuantifiedUnit yUnit,
				Color color)
				: base(name, color) {
				this.fn = fn;
				this.xUnit = xUnit;
				this.yUnit = yUnit;
			}


			/// <summary>
			/// Function entries of the same type match by function identity alone; MatchesPrimary
			/// also requires equal names, so one function under two names gets two checkboxes.
			/// </summary>
			public override bool Matches(PlotEntry other) {
				if (!other.GetType().Equals(GetType())) {
					return false;
				}
				FunctionPlotEntry fe = (FunctionPlotEntry)other;
				if (!object.ReferenceEquals(fe.fn, fn)) {
					return false;
				}
				return true;
			}

			public override bool MatchesPrimary(PlotEntry other) {
				if (!other.GetType().Equals(GetType())) {
					return false;
				}
				FunctionPlotEntry fe = (FunctionPlotEntry)other;
				if (!object.ReferenceEquals(fe.fn, fn)) {
					return false;
				}
				if (!string.Equals(Name, fe.Name)) {
					return false;
				}
				return true;
			}

			internal override string StandardGroup {
				get {
					return "Other curves";
				}
			}

			internal override string StandardSingleGroup {
				get {
					return "Curves";
				}
			}

			public SimpleFunction Function {
				get {
					return fn;
				}
				set {
					CheckReadonly();
					fn = value;
				}
			}

			/// <summary>
			/// Fills unset scalings with DefaultScaling and derives unset unit types. A present X
			/// unit equal to seconds gives AbsoluteTime, any other present X unit PhysicalInLinear,
			/// and a present Y unit always PhysicalInLinear. A missing unit gives Unknown.
			/// </summary>
			protected virtual void ExtractFromUnits() {
				if (xAxisScaling == null) {
					// Lazy assignment
					xAxisScaling = DefaultScaling;
				}
				if (yAxisScaling == null) {
					// Lazy assignment
					yAxisScaling = DefaultScaling;
				}
				if (!hasXUnitType) {
					if (xUnit != null) {
						Unit unit = xUnit.Unit;
						if (unit != null && unit.Equals(Unit.SECOND)) {
							xUnitType = AxisUnitType.AbsoluteTime;
						} else {
							xUnitType = AxisUnitType.PhysicalInLinear;
						}
					} else {
						xUnitType = AxisUnitType.Unknown;
					}
				}
				if (!hasYUnitType) {
					if (yUnit != null) {
						Unit unit = yUnit.Unit;
						yUnitType = AxisUnitType.PhysicalInLinear;
					} else {
						yUnitType = AxisUnitType.Unknown;
					}
				}
			}

			public override ScalingDefinition XAxisScaling {
				get {
					if (xAxisScaling == null) {
						ExtractFromUnits();
					}
					if (xAxisScaling == null) {
						return DefaultScaling;
					}
					return xAxisScaling;
				}
				set {
					if (value == null) {
						throw new ArgumentNullException("ScalingDefinition cannot be null");
					}
					CheckReadonly();
					xAxisScaling = value;
				}
			}

			public override ScalingDefinition YAxisScaling {
				get {
					if (yAxisScaling == null) {
						ExtractFromUnits();
					}
					if (yAxisScaling == null) {
						return DefaultScaling;
					}
					return yAxisScaling;
				}
				set {
					if (value == null) {
						throw new ArgumentNullException("ScalingDefinition cannot be null");
					}
					CheckReadonly();
					yAxisScaling = value;
				}
			}

			/// <summary>
			/// ExtractFromUnits never assigns a unit, so an entry built without one reads
			/// QuantifiedUnit.Empty.
			/// </summary>
			public override QuantifiedUnit XUnit {
				get {
					if (xUnit == null) {
						ExtractFromUnits();
					}
					if (xUnit == null) {
						return QuantifiedUnit.Empty;
					}
					return xUnit;
				}
				set {
					if (value == null) {
						throw new ArgumentNullException("XUnit cannot be null");
					}
					CheckReadonly();
					xUnit = value;
				}
			}

			public override AxisUnitType XUnitType {
				get {
					if (!hasXUnitType) {
						ExtractFromUnits();
					}
					return xUnitType;
				}
				set {
					CheckReadonly();
					xUnitType = value;
					hasXUnitType = true;
				}
			}

			public override QuantifiedUnit YUnit {
				get {
					if (yUnit == null) {
						ExtractFromUnits();
					}
					if (yUnit == null) {
						return QuantifiedUnit.Empty;
					}
					return yUnit;
				}
				set {
					if (value == null) {
						throw new ArgumentNullException("YUnit cannot be null");
					}
					CheckReadonly();
					yUnit = value;
				}
			}

			public override AxisUnitType YUnitType {
				get {
					if (!hasYUnitType) {
						ExtractFromUnits();
					}
					return yUnitType;
				}
				set {
					CheckReadonly();
					yUnitType = value;
					hasYUnitType = true;
				}
			}

			/// <summary>
			/// There is nothing to derive noise from here, so it is 0 unless set explicitly.
			/// </summary>
			public double ExpectedNoise {
				get {
					if (!expectedNoise.Valid) {
						return 0;
					}
					return expectedNoise.Value;
				}
				set {
					CheckReadonly();
					expectedNoise = value;
				}
			}
		}

		/// <summary>
		/// Plots a vector of positions as event markers on a horizontal axis. The vertical-side
		/// properties are fixed and their setters throw. The X unit defaults to time in seconds
		/// with type AbsoluteTime and stays settable until the entry is added.
		/// </summary>
		public class MarkerVectorPlotEntry : ScalarPlotEntry {
			private RootedValue vectorReference;
			private VectorValue vector;

			/// <summary>
			/// Starting X unit and unit type; GetAxis uses them to find or create the shared
			/// horizontal axis.
			/// </summary>
			private QuantifiedUnit m_xQuantityAndUnit = new QuantifiedUnit("Time", "s");
			private AxisUnitType m_xUnitType = AxisUnitType.AbsoluteTime;

			public MarkerVectorPlotEntry()
				: base() {
			}

			public MarkerVectorPlotEntry(VectorValue vector)
				: base() {
				this.vector = vector;
			}

			public MarkerVectorPlotEntry(RootedValue vectorReference)
				: base() {
				this.vectorReference = vectorReference;
			}

			public MarkerVectorPlotEntry(string name)
				: base(name) {
			}

			public MarkerVectorPlotEntry(string name, VectorValue vector)
				: base(name) {
				this.vector = vector;
			}

			public MarkerVectorPlotEntry(string name, RootedValue vectorReference)
				: base(name) {
				this.vectorReference = vectorReference;
			}

			internal override string StandardGroup {
				get {
					return "Other events";
				}
			}

			internal override string StandardSingleGroup {
				get {
					return "Events";
				}
			}

			public RootedValue VectorReference {
				get {
					return vectorReference;
				}
				set {
					CheckReadonly();
					if (value != vectorReference) {
						vectorReference = value;
						vector = null;
					}
				}
			}

			public VectorValue Vector {
				get {
					if (vector == null && vectorReference != null) {
						vector = vectorReference.Value as VectorValue;
					}
					return vector;
				}
				set {
					CheckReadonly();
					if (value != vector) {
						vector = value;
						vectorReference = null;
					}
				}
			}

			/// <summary>
			/// Matches on equal vector references and then the same vector object. The other side
			/// is always read through its getter, which resolves its reference, while this side
			/// resolves only when the two objects differ. MatchesPrimary uses the same test.
			/// </summary>
			public override bool Matches(PlotEntry other) {
				if (!other.GetType().Equals(GetType())) {
					return false;
				}
				MarkerVectorPlotEntry oe = (MarkerVectorPlotEntry)other;
				if (!object.Equals(vectorReference, oe.vectorReference)) {
					return false;
				}
				// Note we only compare references or tables, not the other one
				VectorValue table = this.vector;
				VectorValue otherTable = oe.Vector;
				if (!object.ReferenceEquals(table, otherTable)) {
					if (table == null) {
						table = Vector;
					} else if (otherTable == null) {
						otherTable = oe.Vector;
					}
				}
				return object.ReferenceEquals(table, otherTable);
			}
			public override bool MatchesPrimary(PlotEntry other) {
				return Matches(other);
			}

			public override ScalingDefinition XAxisScaling {
				get {
					return DefaultScaling;
				}
				set {
					throw new InvalidOperationException("Cannot change scaling of a MarkerVectorPlotEntry");
				}
			}

			public override ScalingDefinition YAxisScaling {
				get {
					return null;
				}
				set {
					throw new InvalidOperationException("Cannot change scaling of a MarkerVectorPlotEntry");
				}
			}

			public override QuantifiedUnit XUnit {
				get {
					return m_xQuantityAndUnit;
				}
				set {
					CheckReadonly();
					m_xQuantityAndUnit = value;
				}
			}

			public override QuantifiedUnit YUnit {
				get {
					return QuantifiedUnit.Empty;
				}
				set {
					throw new InvalidOperationException("Cannot change unit of a MarkerVectorPlotEntry");
				}
			}

			public override AxisUnitType XUnitType {
				get {
					return m_xUnitType;
				}
				set {
					CheckReadonly();
					m_xUnitType = value;
				}
			}

			public override AxisUnitType YUnitType {
				get {
					return AxisUnitType.PhysicalInLinear;
				}
				set {
					throw new InvalidOperationException("Cannot change unit type of a MarkerVectorPlotEntry");
				}
			}
		}

		/// <summary>
		/// Marker entry whose X unit and type are fixed to seconds and AbsoluteTime; setting either
		/// throws.
		/// </summary>
		public sealed class EventVectorPlotEntry : MarkerVectorPlotEntry {


			public EventVectorPlotEntry()
				: base() {
			}

			public EventVectorPlotEntry(VectorValue vector)
				: base(vector) {
			}

			public EventVectorPlotEntry(RootedValue vectorReference)
				: base(vectorReference) {
			}

			public EventVectorPlotEntry(string name)
				: base(name) {
			}

			public EventVectorPlotEntry(string name, VectorValue vector)
				: base(name, vector) {
			}

			public EventVectorPlotEntry(string name, RootedValue vectorReference)
				: base(name, vectorReference) {
			}

			public override bool Matches(PlotEntry other) {
				if (!base.Matches(other)) {
					return false;
				}
				return true;
			}

			public override QuantifiedUnit XUnit {
				get {
					return new QuantifiedUnit("Time", "s");
				}
				set {
					throw new InvalidOperationException("Cannot change unit of an EventVectorPlotEntry");
				}
			}

			public override AxisUnitType XUnitType {
				get {
					return AxisUnitType.AbsoluteTime;
				}
				set {
					throw new InvalidOperationException("Cannot change unit type of an EventVectorPlotEntry");
				}
			}
		}

		/// <summary>
		/// A single event at position Pos on a time axis. It matches nothing, so SetEntries never
		/// treats a list containing it as unchanged and never carries its selection over.
		/// </summary>
		private sealed class EventPlotEntry : ScalarPlotEntry {
			private double pos;

			public double Pos {
				get {
					return pos;
				}
				set {
					pos = value;
				}
			}

			internal override string StandardGroup {
				get {
					return "Other events";
				}
			}

			internal override string StandardSingleGroup {
				get {
					return "Events";
				}
			}

			public override bool Matches(PlotEntry other) {
				return false;
			}
			public override bool MatchesPrimary(PlotEntry other) {
				return false;
			}

			public override ScalingDefinition XAxisScaling {
				get {
					return DefaultScaling;
				}
				set {
					throw new InvalidOperationException("Cannot change scaling of a EventPlotEntry");
				}
			}

			public override ScalingDefinition YAxisScaling {
				get {
					return null;
				}
				set {
					throw new InvalidOperationException("Cannot change scaling of a EventPlotEntry");
				}
			}

			public override QuantifiedUnit XUnit {
				get {
					return new QuantifiedUnit("Time", "s");
				}
				set {
					throw new InvalidOperationException("Cannot change unit of a EventPlotEntry");
				}
			}

			public override QuantifiedUnit YUnit {
				get {
					return QuantifiedUnit.Empty;
				}
				set {
					throw new InvalidOperationException("Cannot change unit of a EventPlotEntry");
				}
			}

			public override AxisUnitType XUnitType {
				get {
					return AxisUnitType.AbsoluteTime;
				}
				set {
					throw new InvalidOperationException("Cannot change unit type of a EventPlotEntry");
				}
			}

			public override AxisUnitType YUnitType {
				get {
					return AxisUnitType.PhysicalInLinear;
				}
				set {
					throw new InvalidOperationException("Cannot change unit type of a EventPlotEntry");
				}
			}
		}

		private const int MaxPrimaryRows = 4;

		/// <summary>
		/// Options for DeviceViewer and similar
		/// </summary>
		public const PlotterOptions DeviceViewerOptions = (PlotterOptions)156393;

		/// <summary>
		/// Options for mini plots
		/// </summary>
		public const PlotterOptions MiniPlotOptions =
			PlotterOptions.None;

		/// <summary>
		/// Options for Experiments
		/// </summary>
		public const PlotterOptions ExperimentOptions = (PlotterOptions)4864;

		/// <summary>
		/// Options for mini Experiments
		/// </summary>
		public const PlotterOptions MiniExperimentOptions =
			PlotterOptions.None;

		/// <summary>
		/// Options for Events
		/// </summary>
		public const PlotterOptions EventsOptions = (PlotterOptions)608;

		/// <summary>
		/// Defaults that initSectionizedColors writes into a SectionizedTablePlotEntry whose colour
		/// is unset.
		/// </summary>
		public static readonly Color DEFAULT_MAIN_COLOR = Color.Red;
		public static readonly Color DEFAULT_BASELINE_COLOR = Color.Green;
		public static readonly Color DEFAULT_IGNORED_MAIN_COLOR = Color.FromArgb(128, 0, 0);
		public static readonly Color DEFAULT_IGNORED_BASELINE_COLOR = Color.FromArgb(0, 128, 0);
		public static readonly Color DEFAULT_IGNORED_COLOR = Color.Gray;
		public static readonly Color DEFAULT_OTHER_COLOR = Color.Gray;

		private PlotControl plotControl;
		/// <summary>
		/// Built once by GetCommands and kept; options is set only in the constructors, so the
		/// cached set stays consistent with them.
		/// </summary>
		private CommandSet commands;
		/// <summary>
		/// The options passed to the constructor
		/// </summary>
		private PlotterOptions options;
		/// <summary>
		/// A reference to the initially supplied plotter state; used
		/// for initializing the real plotter state as well as behaviour
		/// of the defaultZoom command
		/// </summary>
		private PlotterState initialState;
		/// <summary>
		/// A copy of the initially supplied plotter state; updated as
		/// state changes
		/// </summary>
		private PlotterState state;

		/// <summary>
		/// The container for the checkboxes
		/// </summary>
		private Control checkboxContainer;
		/// <summary>
		/// Thin line between the plot and the checkbox area, created only by the panel constructor.
		/// </summary>
		private GroupBox checkboxDivider;
		/// <summary>
		/// The tool bar panel
		/// </summary>
		protected Control toolBarPanel;
		/// <summary>
		/// true if started
		/// </summary>
		private bool started;
		/// <summary>
		/// suspend count
		/// </summary>
		private int suspendCount = 0;
		/// <summary>
		/// If this is true, the checkboxes are updated when resuming from suspension
		/// </summary>
		private bool shouldUpdateSelectables = false;
		/// <summary>
		/// If this is true, the plot is updated when resuming from suspension
		/// </summary>
		private bool shouldUpdate = false;
		/// <summary>
		/// Becomes true while updating the checkboxes
		/// </summary>
		private bool updatingSelectables;

		/// <summary>
		/// Colors
		/// </summary>
		private static Color[] colorTable = new Color[] {
			Color.Red,
			Color.Yellow,
			Color.White,
			Color.Aqua,
			Color.Green,
			Color.Cyan,
			Color.Magenta,
			Color.Brown,
			Color.Orange,
			Color.Gray,
			Color.FromArgb(255, 255, 128),
			Color.FromArgb(255, 128, 255),
			Color.FromArgb(128, 255, 255),
			Color.FromArgb(255, 128, 128),
			Color.FromArgb(128, 255, 128),
			Color.FromArgb(128, 128, 255),
		};

		/// <summary>
		/// Pen colour of the optional baseline curve that UpdatePlot draws beside a table curve.
		/// </summary>
		private static readonly Color BASELINE_COLOR =
			Color.FromArgb(0, 128, 0);


		/// <summary>
		/// A hash map that keeps track on mode commands associated with modes
		/// </summary>
		/// <remarks>
		/// Populated by <c>GetAssociatedMode</c>
		/// </remarks>
		private Hashtable commandToModeHash = new Hashtable();
		/// <summary>
		/// Initial checkbox state
		/// </summary>
		private bool defaultCheckstate = true;
		/// <summary>
		/// Initial time axis range length
		/// </summary>
		private DoubleEx defaultTimeAxisRangeLength = 600;
		/// <summary>
		/// Initial time axis range start. Used instead of
		/// <c>defaultTimeAxisLengthRange</c> if this is
		/// <c>undefined</c>
		/// </summary>
		private AbsTime defaultTimeAxisRangeStart = AbsTime.Undefined;
		/// <summary>
		/// The default physical axis range length
		/// </summary>
		private double defaultAxisRangeLength = 2;

		/// <summary>
		/// The axes currently in use
		/// </summary>
		protected ArrayList currentAxes = new ArrayList();
		/// <summary>
		/// Old axes
		/// </summary>
		protected ArrayList otherAxes = new ArrayList();

		/// <summary>
		/// Listener flag. Can be set to false if the commands are
		/// distributed manually.
		/// </summary>
		private bool listenForCommands = true;
		/// <summary>
		/// Maps each drawn PlotEntry to its current plot part. UpdatePlot writes to it as it
		/// rebuilds, removeAllEntries clears it, and getPlotPart reads it.
		/// </summary>
		private IDictionary entryToPlotPart = new HybridDictionary();

		/// <summary>
		/// Keeps state in step with the control. The XAutoscale and YAutoscale setters only tell
		/// the control, and this handler writes the resulting modes back when the control raises
		/// AutoScaleChanged.
		/// </summary>
		private void plotControl_autoScaleChanged(object source, EventArgs e) {
			state.XAutoscale = plotControl.getStandardAutoscaleX();
			state.YAutoscale = plotControl.getStandardAutoscaleY();
		}

		/// <summary>
		/// When the user moves only the lower end of the horizontal axis while it autoscales to
		/// min/max, the mode switches to scrolling at the right end and the event is marked
		/// handled.
		/// </summary>
		private void plotControl_singleEndScaleChange(object source, SingleEndScaleChangeEventArgs e) {
			if (e.AxisType == AxisType.Horizontal
				&& plotControl.getStandardAutoscaleX() == StandardAutoscale.AutoscaleMax
				&& e.ScaleEnd == ScaleEnd.Lower) {
				plotControl.setStandardAutoscaleX(StandardAutoscale.ScrollRight);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Builds the whole layout inside an empty panel: a plot control filling it and, if
		/// checkboxes are requested, a top-docked checkbox panel with a two-pixel divider line. The
		/// panel also serves as the toolbar host.
		/// </summary>
		public TablePlotter(System.Windows.Forms.Control plotterPanel, PlotterElement createElements, PlotterOptions options, PlotterState initialState) {
			if (plotterPanel == null) {
				throw new System.ArgumentNullException("A plotterPanel must be supplied.");
			}
			if (plotterPanel.Controls.Count > 0) {
				throw new System.ArgumentException("The supplied plotterPanel is not empty.");
			}
			this.options = options;
			this.initialState = initialState;
			plotterPanel.SuspendLayout();
			toolBarPanel = plotterPanel;
			plotControl = new PlotControl();
			plotControl.Dock = DockStyle.Fill;
			if ((createElements & PlotterElement.CheckBoxes) != 0) {
				checkboxContainer = new System.Windows.Forms.Panel();
				checkboxContainer.Dock = System.Windows.Forms.DockStyle.Top;
				checkboxDivider = new GroupBox();
				checkboxDivider.Dock = DockStyle.Top;
				checkboxDivider.Height = 2;
				checkboxContainer.Layout += new LayoutEventHandler(checkboxContainer_Layout);
			}
			// Windows Forms docks controls in reverse order of addition. The checkbox panel
			// therefore takes the top edge, the divider sits below it, and the plot control fills
			// what remains.
			plotterPanel.Controls.Add(plotControl);
			if (checkboxContainer != null) {
				plotterPanel.Controls.Add(checkboxDivider);
				plotterPanel.Controls.Add(checkboxContainer);
			}
			Init((createElements & PlotterElement.ToolBar) != 0 ? true : false);
			plotterPanel.ResumeLayout(true);
		}

		/// <summary>
		/// Creates a new instance using the supplied plotControl, toolBarPanel and checkControlPanel.
		/// </summary>
		public TablePlotter(PlotControl plotControl, Control toolBarPanel, bool initToolBar, Control checkBoxContainer, PlotterOptions options, PlotterState initialState) {
			// Uses controls the caller already placed. The checkbox container gets this plotter's
			// Layout handler, so groups are re-laid out on every layout pass.
			this.plotControl = plotControl;
			this.checkboxContainer = checkBoxContainer;
			if (this.checkboxContainer != null) {
				this.checkboxContainer.Layout += new LayoutEventHandler(checkboxContainer_Layout);
			}
			this.options = options;
			this.initialState = initialState;
			this.toolBarPanel = toolBarPanel;
			Init(initToolBar && toolBarPanel != null);
		}

		/// <summary>
		/// The toolbar is initialised exactly when a toolbar panel is supplied.
		/// </summary>
		public TablePlotter(PlotControl plotControl, Control toolBarPanel, Control checkBoxContainer, PlotterOptions options, PlotterState initialState)
			: this(plotControl, toolBarPanel, toolBarPanel != null, checkBoxContainer, options, initialState) {
		}

		/// <summary>
		/// Creates a new instance using the supplied plotControl, without toolbar and checkboxes.
		/// </summary>
		public TablePlotter(PlotControl plotControl, PlotterOptions options, PlotterState initialState) {
			// Without a checkbox container, UpdateSelectables only assigns colours and replots.
			this.plotControl = plotControl;
			this.options = options;
			this.initialState = initialState;
			Init(false);
		}

		/// <summary>
		/// Retrieves a table with plot options common for the Experiment Viewers,
		/// unless overridden by other plot option bits.
		/// </summary>
		public static PlotterOptions DataSetViewerOptions {
			get {
				PlotterOptions retVal = (PlotterOptions)158975;
				if (GaltaVan.UI.Plots.LogAxis.Enabled) {
					retVal |= (PlotterOptions)98304;
				}
				return retVal;
			}
		}

		/// <summary>
		/// The Y axis is never autoscaled to less than five times the expected noise. Example:
		/// noise 0.01 gives a minimum range length of 0.05, and zero noise gives no minimum.
		/// </summary>
		private static double GetMinimumRangeLength(double expectedNoise) {
			return expectedNoise * 5;
		}

		/// <summary>
		/// Builds the command list once from the option bits, in fixed sections: modes, zoom
		/// actions, X autoscale modes, Y autoscale, multi scale and offset, relative time and log
		/// axes, then section and baseline toggles. A separator follows only a non-empty section
		/// and a trailing one is removed, so the list never starts or ends with one.
		/// </summary>
		public CommandSet GetCommands() {
			if (commands == null) {
				ArrayList commandList = new ArrayList();
				if ((this.options & PlotterOptions.AllowSelections) != 0) {
					commandList.Add(PlotCommand.SELECTION_MODE);
				}
				if ((this.options & PlotterOptions.AllowManualZoom) != 0) {
					commandList.Add(PlotCommand.ZOOM_MODE);
				}
				// The data reader command joins only when at least one interaction mode is
				// offered.
				if (commandList.Count > 0) {
					commandList.Add(PlotCommand.DATA_READER);
				}
				if (commandList.Count > 0) {
					commandList.Add(UICommand.SEPARATOR);
				}
				if ((this.options & PlotterOptions.AllowScaleAll) != 0) {
					commandList.Add(PlotCommand.SCALE_TO_SHOW_ALL);
				}
				if ((this.options & PlotterOptions.AllowResetZoom) != 0) {
					commandList.Add(PlotCommand.RESET_ZOOM);
				}
				if ((this.options & PlotterOptions.AllowManualZoom) != 0) {
					commandList.Add(PlotCommand.UNDO_ZOOM);
				}
				if (commandList.Count > 0 && commandList[commandList.Count - 1] != UICommand.SEPARATOR) {
					commandList.Add(UICommand.SEPARATOR);
				}
				if ((this.options & PlotterOptions.AllowMinMaxXAxisScale) != 0) {
					commandList.Add(PlotCommand.AUTOSCALE_X);
				}
				if ((this.options & PlotterOptions.AllowRightEndXAxisScale) != 0) {
					commandList.Add(PlotCommand.AUTOSCALE_X_RIGHT);
				}
				if ((this.options & PlotterOptions.AllowLockedXAxisRange) != 0) {
					commandList.Add(PlotCommand.LOCK_XAXIS_RANGE);
				}
				if (commandList.Count > 0 && commandList[commandList.Count - 1] != UICommand.SEPARATOR) {
					commandList.Add(UICommand.SEPARATOR);
				}
				if ((this.options & PlotterOptions.AllowManualZoomY) != 0) {
					commandList.Add(PlotCommand.AUTOSCALE_Y);
				}
				if (commandList.Count > 0 && commandList[commandList.Count - 1] != UICommand.SEPARATOR) {
					commandList.Add(UICommand.SEPARATOR);
				}
				if ((this.options & PlotterOptions.AllowMultiOffset) != 0) {
					commandList.Add(PlotCommand.MULTI_OFFSET);
				}
				if ((this.options & PlotterOptions.AllowMultiScale) != 0) {
					commandList.Add(PlotCommand.MULTI_SCALE);
				}
				if ((this.options & PlotterOptions.AllowRelativeTime) != 0
					|| (this.options & PlotterOptions.AllowLogAxis) != 0) {
					if (commandList.Count > 0 && commandList[commandList.Count - 1] != UICommand.SEPARATOR) {
						commandList.Add(UICommand.SEPARATOR);
					}
					if ((this.options & PlotterOptions.AllowRelativeTime) != 0) {
						commandList.Add(PlotCommand.SCALING_RELATIVE);
					}
					if ((this.options & PlotterOptions.AllowLogAxis) != 0) {
						commandList.Add(PlotCommand.SCALING_LOG);
					}
				}
				if (commandList.Count > 0 && commandList[commandList.Count - 1] != UICommand.SEPARATOR) {
					commandList.Add(UICommand.SEPARATOR);
				}
				if ((this.options & PlotterOptions.AllowChangeShowSections) != 0) {
					commandList.Add(LabAssistantCommand.SHOW_SECTIONS);
				}
				if ((this.options & PlotterOptions.AllowChangeShowBaselines) != 0) {
					commandList.Add(LabAssistantCommand.SHOW_BASELINE);
				}
				if ((this.options & PlotterOptions.AllowChangeSubtractBaselines) != 0) {
					commandList.Add(LabAssistantCommand.SUBTRACT_BASELINE);
				}
				if (commandList.Count > 0 && commandList[commandList.Count - 1] == UICommand.SEPARATOR) {
					commandList.RemoveAt(commandList.Count - 1);
				}
				UICommand[] cmds = new UICommand[commandList.Count];
				commandList.CopyTo(cmds);
				this.commands = new StaticCommandSet(cmds);
			}
			return this.commands;
		}

		/// <summary>
		/// Sets up scrollers, plot mode and zoom direction from the options
		/// </summary>
		protected void initScaling() {
			// A horizontal scroller exists with manual X zoom or with range change. With range
			// change alone, only its lower end can be dragged; otherwise both ends can.
			bool horizontalScroller = (options & PlotterOptions.AllowManualZoomX) != 0
				|| (options & PlotterOptions.AllowRangeChange) != 0;
			plotControl.HasHorizontalScroller = horizontalScroller;
			if ((options & PlotterOptions.AllowManualZoomX) == 0
				&& (options & PlotterOptions.AllowRangeChange) != 0) {
				plotControl.HorizontalScroller.ActiveEnd = ScaleEnd.Lower;
			} else if (horizontalScroller) {
				plotControl.HorizontalScroller.ActiveEnd = ScaleEnd.Both;
			}
			plotControl.HasVerticalScroller = (options & PlotterOptions.AllowManualZoomY) != 0;
			StandardPlotMode plotMode = initialState.PlotMode;
			if (plotMode == StandardPlotMode.Default) {
				plotMode = StandardPlotMode.Zoom;
			}
			if ((options & PlotterOptions.AllowManualZoom) == 0
				&& (options & PlotterOptions.AllowSelections) == 0) {
				plotMode = StandardPlotMode.Selection;
			}
			plotControl.PlotMode = plotMode;
			// Each test requires all bits of its option, so the full manual zoom option wins over
			// the single-direction ones; with none of them set, the zoom direction is left
			// unchanged.
			if ((options & PlotterOptions.AllowManualZoom) == PlotterOptions.AllowManualZoom) {
				plotControl.ZoomDirection = ZoomDirection.Both;
			} else if ((options & PlotterOptions.AllowManualZoomX) == PlotterOptions.AllowManualZoomX) {
				plotControl.ZoomDirection = ZoomDirection.Horizontal;
			} else if ((options & PlotterOptions.AllowManualZoomY) == PlotterOptions.AllowManualZoomY) {
				plotControl.ZoomDirection = ZoomDirection.Vertical;
			}
			if (started) {
				UICommandManager.AssignContextMenu(plotControl, GetCommands());
			}
		}

		/// <summary>
		/// Initializes the state, scaling and optionally the default toolbar
		/// </summary>
		protected void Init(bool initDefaultToolBar) {
			// Takes state from initialState and replaces None autoscale modes with AutoscaleMax on
			// X and Autoscale on Y. It pushes both modes to the control and subscribes to its
			// autoscale events. The toolbar, when requested, gets this plotter's commands.
			state = initialState;
			initScaling();
			plotControl.AutoScaleX = true;
			plotControl.AutoScaleY = true;
			if (state.XAutoscale == StandardAutoscale.None) {
				state.XAutoscale = StandardAutoscale.AutoscaleMax;
			}
			if (state.YAutoscale == StandardAutoscale.None) {
				state.YAutoscale = StandardAutoscale.Autoscale;
			}
			plotControl.setStandardAutoscaleX(XAutoscale);
			plotControl.setStandardAutoscaleY(YAutoscale);
			plotControl.AutoScaleChanged += new EventHandler(plotControl_autoScaleChanged);
			plotControl.SingleEndScaleChange += new SingleEndScaleChangeEventHandler(plotControl_singleEndScaleChange);
			if (initDefaultToolBar && toolBarPanel != null) {
				UICommandManager.AddControlBar(toolBarPanel, GetCommands());
				// With IncludeCalculators, a second bar holds the shared "plotCalculations"
				// command set, whose commands GetAssociatedMode turns into interaction modes.
				if ((options & PlotterOptions.IncludeCalculators) != 0) {
					UICommandManager.AddControlBar(toolBarPanel, UICommandManager.getCommandSet("plotCalculations"));
				}
			}
		}

		/// <summary>
		/// Gets or sets the initial plotter state. Setting it resets the current state.
		/// </summary>
		public PlotterState InitialState {
			get {
				return initialState;
			}
			// Repeats Init's state setup without subscribing to the control's events again or
			// touching the toolbar, so the handlers stay registered only once.
			set {
				initialState = value;
				state = initialState;
				initScaling();
				plotControl.AutoScaleX = true;
				plotControl.AutoScaleY = true;
				if (state.XAutoscale == StandardAutoscale.None) {
					state.XAutoscale = StandardAutoscale.AutoscaleMax;
				}
				if (state.YAutoscale == StandardAutoscale.None) {
					state.YAutoscale = StandardAutoscale.Autoscale;
				}
				plotControl.setStandardAutoscaleX(XAutoscale);
				plotControl.setStandardAutoscaleY(YAutoscale);
			}
		}


		/// <summary>
		/// Fires the plot updated event
		/// </summary>
		protected virtual void OnPlotUpdated() {
			if (PlotUpdated != null) {
				PlotUpdated(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Gets the plot control for this TablePlotter.
		/// </summary>
		public PlotControl getPlotControl() {
			return plotControl;
		}

		/// <summary>
		/// Sets the plot control for this TablePlotter.
		/// </summary>
		/// <remarks>
		/// This changes the X and Y axes, and adds and removes
		/// command/mode associations.
		/// </remarks>
		public void setPlotControl(PlotControl plotControl) {
			// Moving away from an old control: its axes are remembered in otherAxes with their
			// ranges, its parts and axes are removed, and its handlers and command listeners are
			// detached. The new control then gets listeners when started, scaling from the
			// options, the current autoscale modes and a full replot.
			if (this.plotControl != null) {
				// Move plotControl associated axes to the others list
				for (int i = 0; i < currentAxes.Count; i++) {
					PlotterAxis plotterAxis = (PlotterAxis)currentAxes[i];
					// Saving ranges first lets GetAxis start the recreated axes on the new control
					// where the old ones were.
					plotterAxis.range = ((ScalarAxis)plotterAxis.axis).AxisRange;
					otherAxes.Add(plotterAxis);
				}
				currentAxes.Clear();
				// Removing with a new delegate works because delegate equality compares the target
				// object and method.
				this.plotControl.AutoScaleChanged -= new EventHandler(plotControl_autoScaleChanged);
				this.plotControl.SingleEndScaleChange -= new SingleEndScaleChangeEventHandler(plotControl_singleEndScaleChange);
				// Remove all plot parts and ranges
				this.plotControl.removeAllPlotParts();
				this.plotControl.removeAllAxes(AxisType.Horizontal);
				this.plotControl.removeAllAxes(AxisType.Vertical);
				// Remove commands
				if (started && listenForCommands) {
					UICommandManager.RemoveDocCommandListener(this.plotControl, this);
					UICommandManager.RemoveDocCommandListener(this.plotControl, this.plotControl);
				}
			}
			this.plotControl = plotControl;
			if (started) {
				UICommandManager.AddDocCommandListener(plotControl, this);
				UICommandManager.AddDocCommandListener(plotControl, plotControl);
			}
			this.initScaling();
			this.XAutoscale = this.state.XAutoscale;
			this.YAutoscale = this.state.YAutoscale;
			plotControl.AutoScaleChanged += new EventHandler(plotControl_autoScaleChanged);
			plotControl.SingleEndScaleChange += new SingleEndScaleChangeEventHandler(plotControl_singleEndScaleChange);
			UpdatePlot();
		}

		/// <summary>
		/// Gets or sets the autoscale behaviour of the X axis
		/// </summary>
		public StandardAutoscale XAutoscale {
			get {
				return state.XAutoscale;
			}
			// Only asks the control; state changes when plotControl_autoScaleChanged handles the
			// control's AutoScaleChanged event.
			set {
				plotControl.setStandardAutoscaleX(value);
			}
		}

		/// <summary>
		/// Gets or sets the autoscale behaviour of the Y axis
		/// </summary>
		public StandardAutoscale YAutoscale {
			get {
				return state.YAutoscale;
			}
			set {
				plotControl.setStandardAutoscaleY(value);
			}
		}

		/// <summary>
		/// Applies the plotter's current X or Y mode to a new scalar axis according to its
		/// orientation; other axis kinds are left untouched.
		/// </summary>
		private void SetAutoscale(GaltaVan.UI.Plots.Axis axis) {
			if (axis is ScalarAxis) {
				ScalarAxis scalarAxis = (ScalarAxis)axis;
				if (axis.AxisType == AxisType.Horizontal) {
					scalarAxis.setStandardAutoscale(XAutoscale);
				} else {
					scalarAxis.setStandardAutoscale(YAutoscale);
				}
			}
		}

		/// <summary>
		/// Resets the time plot range to a predefined 
		/// time length. This method is invoked by 
		/// the default zoom command if present.
		/// </summary>
		public void resetZoom() {
			// Every scalar axis gets a default window ending at its current end, and both
			// autoscale modes then return to those of the initial state. Example: a time axis
			// ending at 1000, with default length 600, becomes 400 to 1000.
			GaltaVan.UI.Plots.Axis[] axes = plotControl.getAxes();
			for (int i = 0; i < axes.Length; i++) {
				if (axes[i] is GaltaVan.UI.Plots.ScalarAxis) {
					ScalarAxis scalarAxis = (ScalarAxis)axes[i];
					Range curRange = scalarAxis.AxisRange;
					// A time axis uses the default length when that is valid. Otherwise it starts
					// at the default start and runs to the current end, or to 600 past the start
					// when the current end lies before it. Any other axis uses
					// defaultAxisRangeLength.
					if (scalarAxis.UnitType == AxisUnitType.AbsoluteTime) {
						if (defaultTimeAxisRangeLength.Valid) {
							scalarAxis.setRange(
								new Range(curRange.To - defaultTimeAxisRangeLength.Value,
								curRange.To));
						} else if (curRange.To > defaultTimeAxisRangeStart.ToDouble()) {
							scalarAxis.setRange(new Range(defaultTimeAxisRangeStart.ToDouble(), curRange.To));
						} else {
							scalarAxis.setRange(
								new Range(defaultTimeAxisRangeStart.ToDouble(),
								defaultTimeAxisRangeStart.ToDouble() + 600));
						}
					} else {
						scalarAxis.setRange(
							new Range(curRange.To - defaultAxisRangeLength,
							curRange.To));
					}
				}
			}
			state.XAutoscale = initialState.XAutoscale;
			plotControl.setStandardAutoscaleX(state.XAutoscale);
			state.YAutoscale = initialState.YAutoscale;
			plotControl.setStandardAutoscaleY(state.YAutoscale);
		}

		/// <summary>
		/// Gets an axis of the given axis type using the supplied entry as a descriptor.
		/// </summary>
		/// <remarks>
		/// If no appropriate axis exists on the plot control the method creates one and tries
		/// to assign it a suitable range (i.e. the range of a previously used axis of the same
		/// type, the range of the entry or a default range).
		/// </remarks>
		private GaltaVan.UI.Plots.Axis GetAxis(AxisType axisType, PlotEntry entry) {
			// Returns an axis for the entry on the given side. It reuses a current axis of the
			// same side and unit type, and for physical or unknown types also the same unit.
			// Otherwise it creates a new linear axis, or a logarithmic one on the vertical side
			// with LogAxis set. The new axis's range comes from a remembered axis, the entry's own
			// range, or a default.
			QuantifiedUnit unit = QuantifiedUnit.Empty;
			AxisUnitType axisUnitType = AxisUnitType.PhysicalInLinear;
			// In multi-scale mode a vertical lookup ignores the entry and uses the empty unit with
			// PhysicalInLinear, so all curves share one vertical axis.
			if (!MultiScale || axisType != AxisType.Vertical) {
				if (entry is ScalarPlotEntry) {
					ScalarPlotEntry scalarEntry = (ScalarPlotEntry)entry;
					if (axisType == AxisType.Horizontal) {
						unit = scalarEntry.XUnit;
						axisUnitType = scalarEntry.XUnitType;
					} else {
						unit = scalarEntry.YUnit;
						axisUnitType = scalarEntry.YUnitType;
					}
				}
			}
			// The relative time modes turn absolute time axes and "hour" axes into relative time;
			// with UseRelativeTimeScalingForTimeUnits an "s" unit also becomes relative. Time axes
			// of one side then share a single axis, whatever their units.
			if (AlwaysUseRelativeTimeScaling && axisUnitType == AxisUnitType.AbsoluteTime) {
				axisUnitType = AxisUnitType.RelativeTime;
			}
			if (AlwaysUseRelativeTimeScaling && unit.GetSymbolString(true) == "hour") {
				axisUnitType = AxisUnitType.RelativeTime;
			}
			if (UseRelativeTimeScalingForTimeUnits && unit.GetSymbolString(true) == "s") {
				axisUnitType = AxisUnitType.RelativeTime;
			}
			GaltaVan.UI.Plots.Axis retVal = null;
			// Time axes match on side and unit type alone; physical and unknown ones also need an
			// equal unit.
			for (int i = 0; retVal == null && i < currentAxes.Count; i++) {
				PlotterAxis plotterAxis = (PlotterAxis)currentAxes[i];
				if (plotterAxis.axisType == axisType
					&& plotterAxis.axisUnitType == axisUnitType) {
					if (axisUnitType == AxisUnitType.PhysicalInLinear
							|| axisUnitType == AxisUnitType.Unknown) {
						if (unit.Equals(plotterAxis.unit)) {
							retVal = plotterAxis.axis;
						}
					} else {
						retVal = plotterAxis.axis;
					}
				}
			}
            
			if (retVal == null) {
				// Create a new one
				int otherIndex = -1;
				// Remembered axes are matched by side and, for physical or unknown types, by unit;
				// the first match is taken and removed below, so its range is reused only once.
				for (int i = 0; i < otherAxes.Count; i++) {
					PlotterAxis plotterAxis = (PlotterAxis)otherAxes[i];
					if (plotterAxis.axisType == axisType) {
						if (axisUnitType == AxisUnitType.PhysicalInLinear
								|| axisUnitType == AxisUnitType.Unknown) {
							if (unit.Equals(plotterAxis.unit)) {
								otherIndex = i;
								break;
							}
						} else {
							otherIndex = i;
							break;
						}
					}
				}
				int axisFlags = 0;
				// Physical and unknown-unit axes label with unit prefixes; time axes do not.
				if (axisUnitType == AxisUnitType.PhysicalInLinear
						|| axisUnitType == AxisUnitType.Unknown) {
					axisFlags |= (int)AxisFlags.IncludePrefixes;
				}
				ScalarAxis newAxis;
				if ((state.Flags & PlotterStateFlags.LogAxis) != 0 && axisType == AxisType.Vertical) {
					newAxis = new LogAxis(axisType, unit.PhysicalQuantity, unit.GetSymbolString(true), axisFlags);
				} else {
					newAxis = new LinearAxis(axisType, unit.PhysicalQuantity, unit.GetSymbolString(true), axisFlags);
				}
				newAxis.UnitType = axisUnitType;
				plotControl.setAxisProperties(newAxis);
				bool assigned = false;
				// The remembered range wins over the entry's own range; the entry's range is tried
				// only when nothing was remembered and it is valid.
				if (otherIndex >= 0) {
					PlotterAxis plotterAxis = (PlotterAxis)otherAxes[otherIndex];
					otherAxes.RemoveAt(otherIndex);
					newAxis.setRange(plotterAxis.range);
				} else {
					if (entry is ScalarPlotEntry) {
						ScalarPlotEntry scalarEntry = (ScalarPlotEntry)entry;
						if (axisType == AxisType.Horizontal) {
							Range xRange = scalarEntry.XRange;
							if (xRange.IsValid) {
								newAxis.setRange(scalarEntry.XRange);
								assigned = true;
							}
						} else if (axisType == AxisType.Vertical) {
							if (scalarEntry.YRange.IsValid) {
								newAxis.setRange(scalarEntry.YRange);
								assigned = true;
							}
						}
					}
					if (!assigned) {
						// Choose an appropriate range
						Range oldRange = newAxis.AxisRange;
						// With no range to reuse, a default is built around the new axis's own
						// default range: same centre, default length.
						double length = oldRange.Length;
						double center = oldRange.From + length / 2;
						Range newRange = new Range();
						if (axisUnitType == AxisUnitType.AbsoluteTime
								|| axisUnitType == AxisUnitType.RelativeTime) {
							if (defaultTimeAxisRangeLength.Valid) {
								length = defaultTimeAxisRangeLength.Value;
								// An absolute time axis is centred at now minus half the length,
								// so the window ends at the current time; for example, length 600
								// gives now-600 to now.
								if (axisUnitType == AxisUnitType.AbsoluteTime) {
									center = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime() - (length / 2);
								}
							} else if (oldRange.To > defaultTimeAxisRangeStart.ToDouble()) {
								newRange = new Range(defaultTimeAxisRangeStart.ToDouble(), oldRange.To);
							} else {
								newRange = new Range(defaultTimeAxisRangeStart.ToDouble(),
									defaultTimeAxisRangeStart.ToDouble() + 600);
							}
						} else {
							length = defaultAxisRangeLength;
						}
						// A range built from the default start is already valid; otherwise the
						// centre and length chosen above define it.
						if (!newRange.IsValid) {
							double halfLength = length / 2;
							newRange = new Range(center - halfLength, center + halfLength);
						}
						newAxis.setRange(newRange);
					}
				}
				// Both sides take the plotter's autoscale mode; vertical axes also take the
				// multi-scale and multi-offset flags.
				if (newAxis.AxisType == AxisType.Horizontal) {
					SetAutoscale(newAxis);
				} else {
					SetAutoscale(newAxis);
					newAxis.MultiScale = MultiScale;
					newAxis.MultiOffset = MultiOffset;
				}
				retVal = newAxis;
				plotControl.addAxis(newAxis);
				PlotterAxis newPlotterAxis = new PlotterAxis();
				newPlotterAxis.axis = retVal;
				newPlotterAxis.axisType = axisType;
				newPlotterAxis.axisUnitType = axisUnitType;
				newPlotterAxis.unit = unit;
				currentAxes.Add(newPlotterAxis);
			}
			return retVal;
		}

		/// <summary>
		/// Rebuilds the plot from scratch. Current axes are parked in otherAxes with their ranges,
		/// all parts and axes are removed, and each selected entry gets axes from GetAxis and a
		/// plot part chosen by its type. Table entries become XY curves, possibly sectionized and
		/// with baseline handling. Marker vectors and single events become event parts, and
		/// functions become curves.
		/// </summary>
		public void UpdatePlot() {
			if (suspendCount > 0) {
				shouldUpdate = true;
				return;
			}
			if (checkboxContainer != null) {
				checkboxContainer.SuspendLayout();
			}
			plotControl.beginUpdate();
			// Saving each range before removal lets GetAxis resume recreated axes where the old
			// ones were.
			for (int i = 0; i < currentAxes.Count; i++) {
				PlotterAxis plotterAxis = (PlotterAxis)currentAxes[i];
				plotterAxis.range = ((ScalarAxis)plotterAxis.axis).AxisRange;
				otherAxes.Add(plotterAxis);
			}
			currentAxes.Clear();
			plotControl.removeAllPlotParts();
			plotControl.removeAllAxes(AxisType.Vertical);
			plotControl.removeAllAxes(AxisType.Horizontal);
			for (int i = 0; i < _plotEntries.Count; i++) {
				AddedEntry added = (AddedEntry)_plotEntries[i];
				// Entries without a selection object are always drawn. The result is stored for
				// UpdateSecondaries and SetEntries.
				bool selected = added.selectableObject == null || added.selectableObject.Selected;
				added.selected = selected;
				if (selected) {
					PlotEntry entry = added.plotEntry;
					if (entry is TablePlotEntry) {
						TablePlotEntry tableEntry = (TablePlotEntry)entry;
						TableValue table = tableEntry.Table;
						GaltaVan.UI.Plots.Axis xAxis = GetAxis(AxisType.Horizontal, entry);
						GaltaVan.UI.Plots.Axis yAxis = GetAxis(AxisType.Vertical, entry);
						TablePlotDataArray data = null;
						Color mainColor = GetEntryColor(added);
						// Sectionized data is used only when ShowSections is set, the table has a
						// sections value, and the X axis is absolute time. The curve pen takes
						// OtherColor whenever sections are shown, even if no sections were found.
						if (entry is SectionizedTablePlotEntry
								&& ShowSections) {
							SectionizedTablePlotEntry sectionizedEntry = (SectionizedTablePlotEntry)entry;
							TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(table, false);
							if ((sections != null)
									&& (tableEntry.XUnitType == AxisUnitType.AbsoluteTime)) {
								if (tableEntry.TableReference != null) {
									data = new SectionizedTablePlotDataArray(tableEntry.TableReference,
										tableEntry.XColumn, tableEntry.YColumn, sections);
								} else {
									data = new SectionizedTablePlotDataArray(table, tableEntry.XColumn,
										tableEntry.YColumn, sections);
								}
								SectionizedTablePlotDataArray sectionizedData = (SectionizedTablePlotDataArray)data;
								sectionizedData.MainColor = sectionizedEntry.MainColor;
								sectionizedData.BaselineColor = sectionizedEntry.BaselineColor;
								sectionizedData.IgnoredMainColor = sectionizedEntry.IgnoredMainColor;
								sectionizedData.IgnoredBaselineColor = sectionizedEntry.IgnoredBaselineColor;
							}
							mainColor = sectionizedEntry.OtherColor;
						}
						if (data == null) {
							if (tableEntry.TableReference != null) {
								data = new TablePlotDataArray(tableEntry.TableReference,
									tableEntry.XColumn, tableEntry.YColumn);
							} else {
								data = new TablePlotDataArray(table, tableEntry.XColumn,
									tableEntry.YColumn);
							}
						}
						// X values get their time origin subtracted unless X is absolute time, or
						// always in relative time mode. subtractTimeY mirrors that choice and is
						// passed on to the baseline functions below.
						bool subtractTimeX = tableEntry.XUnitType != AxisUnitType.AbsoluteTime || AlwaysUseRelativeTimeScaling;
						bool subtractTimeY = false;
						if (subtractTimeX) {
							data.setSubtractTimeOriginX(true);
							subtractTimeY = true;
						}
						if (tableEntry.YUnitType != AxisUnitType.AbsoluteTime || AlwaysUseRelativeTimeScaling) {
							data.setSubtractTimeOriginY(true);
						}
						bool isXYTrace = true;
						bool isEventPlot = false;
						if (isXYTrace) {
							// Baselines apply only to columns that are not absolute time. If a
							// function was built for a side but reports no baseline functions, the
							// whole baseline step is skipped.
							if (ShowBaselines || SubtractBaselines) {
								CombinedBaselineFunctions functionX = null;
								CombinedBaselineFunctions functionY = null;
								if (tableEntry.YUnitType != AxisUnitType.AbsoluteTime) {
									functionY = new CombinedBaselineFunctions(tableEntry.Table, tableEntry.YColumn, subtractTimeY);
									if (subtractTimeX) {
										functionY.SubtractTimeOriginX = true;
									}
								}
								if (tableEntry.XUnitType != AxisUnitType.AbsoluteTime) {
									functionX = new CombinedBaselineFunctions(tableEntry.Table, tableEntry.XColumn, subtractTimeY);
									if (tableEntry.YUnitType != AxisUnitType.AbsoluteTime || AlwaysUseRelativeTimeScaling) {
										functionX.SubtractTimeOriginY = true;
									}
								}
								bool useFunctions = functionX != null || functionY != null;
								bool bothFunctions = functionX != null && functionY != null;
								if (useFunctions) {
									if (functionY == null || functionY.hasBaselineFunctions()) {
										if (functionX == null || functionX.hasBaselineFunctions()) {
											// A baseline curve is drawn only when exactly one side
											// has a baseline. While subtracting, it plots a null
											// baseline function; otherwise it plots the baseline
											// itself.
											if (ShowBaselines && !bothFunctions) {
												XYCurve optBaselineCurve;
												if (SubtractBaselines) {
													NullBaselineFunction nullFunction = new NullBaselineFunction(tableEntry.Table, tableEntry.YColumn, subtractTimeX);
													optBaselineCurve = new XYCurve((ScalarAxis)xAxis, (ScalarAxis)yAxis, nullFunction);
												} else {
													optBaselineCurve = new XYCurve((ScalarAxis)xAxis, (ScalarAxis)yAxis, (functionX != null) ? functionX : functionY);
												}
												optBaselineCurve.setCurveLinePenColor(BASELINE_COLOR);
												plotControl.addPlotPart(optBaselineCurve);
											}
											if (SubtractBaselines) {
												// Subtracting on both sides also needs the table's
												// time column. Without one the curve is dropped, and
												// SetPlotPart below clears the entry's part.
												if (bothFunctions) {
													TableInfoDistiller.ColumnInfo xColumn = TableInfoDistiller.findTimeColumn(tableEntry.Table);
													if (xColumn != null) {
														data.setSubtractXColumn(xColumn.name);
														data.SubtractFunctionX = functionX;
														data.SubtractFunctionY = functionY;
													} else {
														data = null;
													}
												} else {
													data.SubtractFunctionX = functionX;
													data.SubtractFunctionY = functionY;
												}
											}
										}
									}
								}
							}
							if (data != null) {
								XYCurve curve = new XYCurve((ScalarAxis)xAxis, (ScalarAxis)yAxis, data);
								curve.setName(tableEntry.Name);
								curve.setCurveLinePenColor(mainColor);
								curve.QuantityX = tableEntry.XUnit.PhysicalQuantity;
								curve.UnitX = tableEntry.XUnit.GetSymbolString(true);
								curve.QuantityY = tableEntry.YUnit.PhysicalQuantity;
								curve.UnitY = tableEntry.YUnit.GetSymbolString(true);
								// A table reached through a root takes the root's time origin for
								// the curve when that origin is valid.
								if (tableEntry != null && tableEntry.TableReference != null && tableEntry.TableReference.RootReference != null) {
									AbsTime origin = tableEntry.TableReference.RootReference.TimeOrigin;
									if (origin.Valid) {
										curve.timeOrigin = tableEntry.TableReference.RootReference.TimeOrigin.ToDouble();
									}
								}
								// History tables autoscale aligned to the right; with a valid
								// default length, the X range also shows at most that length.
								if (TableInfoDistiller.IsHistory(table)) {
									if (defaultTimeAxisRangeLength.Valid) {
										curve.MaxRangeLengthX = defaultTimeAxisRangeLength.Value;
									}
									curve.AutoscaleAlignmentX = AutoScaleAlignment.Right;
								}
								// The curve's Y range never autoscales below five times the
								// entry's expected noise.
								curve.MinRangeLengthY = GetMinimumRangeLength(tableEntry.ExpectedNoise);
								plotControl.addPlotPart(curve);
								SetPlotPart(entry, curve);
							} else {
								// Unable to set anything
								SetPlotPart(entry, null);
							}
						} else if (isEventPlot) {
							if (tableEntry.TableReference != null) {
								data = new TablePlotDataArray(tableEntry.TableReference,
									tableEntry.XColumn, tableEntry.YColumn);
							} else {
								data = new TablePlotDataArray(table, tableEntry.XColumn,
									tableEntry.YColumn);
							}
							EventPlotPart eventPart = new EventPlotPart((ScalarAxis)xAxis, AxisType.Horizontal, data);
							eventPart.setName(entry.Name);
							Color eventColor = GetEntryColor(added);
							eventPart.setEventLinePenColor(eventColor);
							eventPart.setTextColor(eventColor);
							plotControl.addPlotPart(eventPart);
							SetPlotPart(entry, eventPart);
						}
					} else if (entry is MarkerVectorPlotEntry) {
						// Only events at the moment
						MarkerVectorPlotEntry markerEntry = (MarkerVectorPlotEntry)entry;
						// Markers use only a horizontal axis; the data array reads the vector
						// through its reference when one is set.
						VectorValue vector = markerEntry.Vector;
						GaltaVan.UI.Plots.Axis xAxis = GetAxis(AxisType.Horizontal, entry);
						EventVectorPlotDataArray data;
						if (markerEntry.VectorReference != null) {
							data = new EventVectorPlotDataArray(markerEntry.VectorReference);
						} else {
							data = new EventVectorPlotDataArray(vector);
						}
						EventPlotPart eventPart = new EventPlotPart((ScalarAxis)xAxis, AxisType.Horizontal, data);
						eventPart.setName(entry.Name);
						Color eventColor = GetEntryColor(added);
						eventPart.setEventLinePenColor(eventColor);
						eventPart.setTextColor(eventColor);
						plotControl.addPlotPart(eventPart);
						SetPlotPart(entry, eventPart);
					} else if (entry is EventPlotEntry) {
						EventPlotEntry eventEntry = (EventPlotEntry)entry;
						GaltaVan.UI.Plots.Axis xAxis = GetAxis(AxisType.Horizontal, entry);
						EventPlotPart eventPart = new EventPlotPart((ScalarAxis)xAxis, AxisType.Horizontal,
							new EventPlotDataArray(eventEntry.Pos, eventEntry.Name));
						eventPart.setName(entry.Name);
						Color eventColor = GetEntryColor(added);
						eventPart.setEventLinePenColor(eventColor);
						eventPart.setTextColor(eventColor);
						plotControl.addPlotPart(eventPart);
						SetPlotPart(entry, eventPart);
					} else if (entry is FunctionPlotEntry) {
						FunctionPlotEntry functionEntry = (FunctionPlotEntry)entry;
						SimpleFunction function = functionEntry.Function;
						GaltaVan.UI.Plots.Axis xAxis = GetAxis(AxisType.Horizontal, entry);
						GaltaVan.UI.Plots.Axis yAxis = GetAxis(AxisType.Vertical, entry);
						Color mainColor = GetEntryColor(added);
						XYCurve curve = new XYCurve((ScalarAxis)xAxis, (ScalarAxis)yAxis, function);
						curve.setName(functionEntry.Name);
						curve.setCurveLinePenColor(mainColor);
						curve.QuantityX = functionEntry.XUnit.PhysicalQuantity;
						curve.UnitX = functionEntry.XUnit.GetSymbolString(true);
						curve.QuantityY = functionEntry.YUnit.PhysicalQuantity;
						curve.UnitY = functionEntry.YUnit.GetSymbolString(true);

						curve.MinRangeLengthY = GetMinimumRangeLength(functionEntry.ExpectedNoise);
						plotControl.addPlotPart(curve);
						SetPlotPart(entry, curve);
					}
				}
			}
			// Autoscale runs once after all parts are added, inside beginUpdate/endUpdate. The
			// control then redraws, PlotUpdated fires, and the pending flag is cleared.
			plotControl.updateAutoscale();
			plotControl.endUpdate();
			if (checkboxContainer != null) {
				checkboxContainer.ResumeLayout(true);
			}
			plotControl.updatePlot();
			OnPlotUpdated();
			shouldUpdate = false;
		}

		protected void plotControlAxisRangeChange(object sender, RangeChangeEventArgs e) {
		}

		/// <summary>
		/// Only calculation commands have modes. Each command's mode is created once by its
		/// calculator for the current control and is kept in commandToModeHash.
		/// </summary>
		private IUIMode GetAssociatedMode(UICommand cmd) {
			if (cmd is PlotCalculationsCommand) {
				IUIMode retVal = (IUIMode)commandToModeHash[cmd];
				if (retVal == null) {
					IPlotCalculator calculator = ((PlotCalculationsCommand)cmd).Calculator;
					retVal = calculator.CreateMode(this.plotControl.getPlotContainer(), this.plotControl);
					commandToModeHash.Add(cmd, retVal);
				}
				return retVal;
			}
			return null;
		}

		/// <summary>
		/// Handles commands routed by the command manager and returns true when it consumed one.
		/// The autoscale commands toggle their mode against Unrestricted. Show-all sets both axes
		/// to full autoscale. The display toggles flip flags whose setters replot.
		/// </summary>
		public bool processCommand(UICommand cmd, CommandState cmdState) {
			if (cmd == PlotCommand.AUTOSCALE_X) {
				// Example: from AutoscaleMax the mode goes to Unrestricted; from any other mode,
				// ScrollRight included, it goes to AutoscaleMax.
				XAutoscale = XAutoscale == StandardAutoscale.AutoscaleMax ? StandardAutoscale.Unrestricted : StandardAutoscale.AutoscaleMax;
				return true;
			}
			if (cmd == PlotCommand.AUTOSCALE_X_RIGHT) {
				XAutoscale = XAutoscale == StandardAutoscale.ScrollRight ? StandardAutoscale.Unrestricted : StandardAutoscale.ScrollRight;
				return true;
			}
			if (cmd == PlotCommand.LOCK_XAXIS_RANGE) {
				XAutoscale = XAutoscale == StandardAutoscale.LockRange ? StandardAutoscale.Unrestricted : StandardAutoscale.LockRange;
				return true;
			}
			if (cmd == PlotCommand.AUTOSCALE_Y) {
				YAutoscale = YAutoscale == StandardAutoscale.Autoscale ? StandardAutoscale.Unrestricted : StandardAutoscale.Autoscale;
				return true;
			}
			if (cmd == PlotCommand.SCALE_TO_SHOW_ALL) {
				XAutoscale = StandardAutoscale.AutoscaleMax;
				YAutoscale = StandardAutoscale.Autoscale;
				return true;
			}
			if (cmd == PlotCommand.RESET_ZOOM) {
				resetZoom();
				return true;
			}
			// Each flag setter below rebuilds the plot itself when the value changes.
			if (cmd == LabAssistantCommand.SHOW_SECTIONS) {
				ShowSections = !ShowSections;
				return true;
			}
			if (cmd == LabAssistantCommand.SHOW_BASELINE) {
				ShowBaselines = !ShowBaselines;
				return true;
			}
			if (cmd == LabAssistantCommand.SUBTRACT_BASELINE) {
				SubtractBaselines = !SubtractBaselines;
				return true;
			}
			if (cmd == PlotCommand.MULTI_SCALE) {
				MultiScale = !MultiScale;
				// Turning multi-scale on turns multi-offset off, and the MultiScale setter also
				// clears LogAxis; multi-offset mirrors this below.
				if (MultiScale) {
					MultiOffset = false;
				}
				UpdatePlot();
			} else if (cmd == PlotCommand.MULTI_OFFSET) {
				MultiOffset = !MultiOffset;
				if (MultiOffset) {
					MultiScale = false;
				}
				UpdatePlot();
			} else if (cmd == PlotCommand.SCALING_RELATIVE) {
				AlwaysUseRelativeTimeScaling = !AlwaysUseRelativeTimeScaling;
				UpdatePlot();
			} else if (cmd == PlotCommand.SCALING_LOG) {
				LogAxis = !LogAxis;
				UpdatePlot();
			} else if (cmd is AddPlotCommand) {
				PlotPart[] selectedParts = plotControl.getPlotContainer().getSelectedPlotParts();
				if (selectedParts != null && selectedParts.Length > 0
					&& ((AddPlotCommand)cmd).Process(cmdState, selectedParts)) {
					return true;
				}
			}
			// A remaining command may be a calculation mode; entering it switches the plot
			// container's interaction mode.
			IUIMode newMode = GetAssociatedMode(cmd);
			if (newMode != null) {
				plotControl.getPlotContainer().enterMode(newMode);
				if (newMode is InteractiveCurveBaseMode) {
					((InteractiveCurveBaseMode)newMode).OnSelected(cmd);
				}
				if (newMode is InteractiveIntegratorMode) {
					((InteractiveIntegratorMode)newMode).OnSelected(cmd);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sets checked and enabled state for the same commands. Enabled follows the option bit
		/// that offers the command, and checked mirrors the current mode or flag. Section and
		/// baseline toggles are always enabled.
		/// </summary>
		public bool updateCommand(UICommand cmd, CommandUpdater cu) {
			if (cmd == PlotCommand.AUTOSCALE_X) {
				cu.Checked = (XAutoscale == StandardAutoscale.AutoscaleMax);
				cu.Enabled = (this.options & PlotterOptions.AllowMinMaxXAxisScale) != 0;
				return true;
			}
			if (cmd == PlotCommand.AUTOSCALE_X_RIGHT) {
				cu.Checked = (XAutoscale == StandardAutoscale.ScrollRight);
				cu.Enabled = (this.options & PlotterOptions.AllowRightEndXAxisScale) != 0;
				return true;
			}
			if (cmd == PlotCommand.LOCK_XAXIS_RANGE) {
				cu.Checked = (XAutoscale == StandardAutoscale.LockRange);
				cu.Enabled = (this.options & PlotterOptions.AllowLockedXAxisRange) != 0;
				return true;
			}
			if (cmd == PlotCommand.AUTOSCALE_Y) {
				cu.Checked = (YAutoscale == StandardAutoscale.Autoscale);
				cu.Enabled = (this.options & PlotterOptions.AllowManualZoomY) != 0;
				return true;
			}
			if (cmd == PlotCommand.SCALE_TO_SHOW_ALL) {
				cu.Enabled = (this.options & PlotterOptions.AllowScaleAll) != 0;
				return true;
			}
			if (cmd == PlotCommand.RESET_ZOOM) {
				cu.Enabled = (this.options & PlotterOptions.AllowResetZoom) != 0;
				return true;
			}
			// These toggles are enabled regardless of options, since processCommand handles them
			// whenever they are routed here.
			if (cmd == LabAssistantCommand.SHOW_SECTIONS) {
				cu.enable();
				cu.Checked = ShowSections;
				return true;
			}
			if (cmd == LabAssistantCommand.SHOW_BASELINE) {
				cu.enable();
				cu.Checked = ShowBaselines;
				return true;
			}
			if (cmd == LabAssistantCommand.SUBTRACT_BASELINE) {
				cu.enable();
				cu.Checked = SubtractBaselines;
				return true;
			}
			if (cmd == PlotCommand.MULTI_SCALE) {
				cu.Enabled = (this.options & PlotterOptions.AllowMultiScale) != 0;
				cu.Checked = MultiScale;
				return true;
			}
			if (cmd == PlotCommand.MULTI_OFFSET) {
				cu.Enabled = (this.options & PlotterOptions.AllowMultiOffset) != 0;
				cu.Checked = MultiOffset;
				return true;
			}
			if (cmd == PlotCommand.SCALING_RELATIVE) {
				cu.Enabled = true;
				cu.Checked = (state.Flags & PlotterStateFlags.AlwaysUseRelativeTimeScaling) != 0;
			}
			if (cmd == PlotCommand.SCALING_LOG) {
				cu.Enabled = true;
				cu.Checked = (state.Flags & PlotterStateFlags.LogAxis) != 0;
				return true;
			}
			if (cmd is AddPlotCommand) {
				PlotPart[] selectedParts = plotControl.getPlotContainer().getSelectedPlotParts();
				if (selectedParts != null && selectedParts.Length > 0
					&& ((AddPlotCommand)cmd).Update(cu, selectedParts)) {
					cu.enable();
					return true;
				}
			}
			IUIMode mode = GetAssociatedMode(cmd);
			if (mode != null) {
				cu.Enabled = mode.canChangeMode();
				cu.Checked = (plotControl.getPlotContainer().getCurrentMode() == mode);
			}
			return false;
		}

		/// <summary>
		/// Gets or sets the default time scale length
		/// </summary>
		public DoubleEx DefaultTimeAxisRangeLength {
			// Length and start are alternatives. Each setter rejects invalid values and
			// invalidates the other, so exactly one is valid at any time; initially it is the
			// length, 600.
			get {
				return defaultTimeAxisRangeLength;
			}
			set {
				if (!value.Valid) {
					throw new ArgumentException("Cannot set an invalid range length.");
				}
				defaultTimeAxisRangeLength = value;
				defaultTimeAxisRangeStart = AbsTime.Undefined;
			}
		}

		/// <summary>
		/// Gets or sets the default time scale start
		/// </summary>
		public AbsTime DefaultTimeAxisRangeStart {
			get {
				return defaultTimeAxisRangeStart;
			}
			set {
				if (!value.Valid) {
					throw new ArgumentException("Cannot set an invalid range start.");
				}
				defaultTimeAxisRangeStart = value;
				defaultTimeAxisRangeLength = DoubleEx.Undefined;
			}
		}

		/// <summary>
		/// Sets the default check value for checkboxes
		/// </summary>
		public void setDefaultCheckstate(bool _checked) {
			defaultCheckstate = _checked;
		}

		/// <summary>
		/// Gets or sets the showSections flag and updates the 
		/// plot if changed
		/// </summary>
		public bool ShowSections {
			// The flag properties from here on keep their bits in state.Flags. The display-related
			// ones rebuild the plot only when the value actually changes.
			get {
				return (state.Flags & PlotterStateFlags.ShowSections) != 0;
			}
			set {
				if (ShowSections != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.ShowSections;
					} else {
						state.Flags &= ~PlotterStateFlags.ShowSections;
					}
					// Legend colours depend on this flag: a sectionized entry shows three colours
					// in its swatch only while sections are shown.
					this.UpdatePrimaryColors();
					UpdatePlot();
					if (ShowSectionsChanged != null) {
						ShowSectionsChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the optimized baseline pulse flag and
		/// updates the plot if changed
		/// </summary>
		public bool ShowBaselines {
			get {
				return (state.Flags & PlotterStateFlags.ShowBaselines) != 0;
			}
			set {
				if (ShowBaselines != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.ShowBaselines;
					} else {
						state.Flags &= ~PlotterStateFlags.ShowBaselines;
					}
					UpdatePlot();
				}
			}
		}

		/// <summary>
		/// Gets or sets the subtractBaselines flag and updates the
		/// plot if changed
		/// </summary>
		public bool SubtractBaselines {
			get {
				return (state.Flags & PlotterStateFlags.SubtractBaselines) != 0;
			}
			set {
				if (SubtractBaselines != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.SubtractBaselines;
					} else {
						state.Flags &= ~PlotterStateFlags.SubtractBaselines;
					}
					UpdatePlot();
				}
			}
		}

		/// <summary>
		/// Gets or sets the multiScale flag and updates the plot
		/// if changed
		/// </summary>
		public bool MultiScale {
			get {
				return (state.Flags & PlotterStateFlags.MultiScale) != 0;
			}
			set {
				// Turning multi-scale on clears LogAxis, whose setter replots if it was set.
				// MultiOffset is not touched here; processCommand clears it.
				if (MultiScale != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.MultiScale;
						//nothing defined such as multiplication that will do
						//something reasonable for log-axis. Therefore we disable
						//logAxis flag.
						LogAxis = false;
					} else {
						state.Flags &= ~PlotterStateFlags.MultiScale;
					}
					UpdatePlot();
				}
			}
		}

		/// <summary>
		/// Gets or sets the multiOffset flag and updates the plot if
		/// changed
		/// </summary>
		public bool MultiOffset {
			get {
				return (state.Flags & PlotterStateFlags.MultiOffset) != 0;
			}
			set {
				if (MultiOffset != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.MultiOffset;
						//nothing defined such as multiplication that will do
						//something reasonable for log-axis. Therefore we disable
						//logAxis flag.
						LogAxis = false;
					} else {
						state.Flags &= ~PlotterStateFlags.MultiOffset;
					}
					UpdatePlot();
				}
			}
		}

		/// <summary>
		/// Gets or sets the logAxis flag and updates the plot if changed
		/// </summary>
		public bool LogAxis {
			get {
				return (state.Flags & PlotterStateFlags.LogAxis) != 0;
			}
			set {
				if (LogAxis != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.LogAxis;
						// these methods doesn't seem to make sense for logarithmic scaling
						MultiOffset = false;
						// Turning log on clears both multi modes. Their setters don't come back
						// here, because they touch LogAxis only when turning themselves on.
						MultiScale = false;
					} else {
						state.Flags &= ~PlotterStateFlags.LogAxis;
					}
					UpdatePlot();
				}
			}
		}

		/// <summary>
		/// Gets or sets the alwaysUseRelativeTimeScaling flag and updates
		/// the plot if changed
		/// </summary>
		public bool AlwaysUseRelativeTimeScaling {
			get {
				return (state.Flags & PlotterStateFlags.AlwaysUseRelativeTimeScaling) != 0;
			}
			set {
				if (AlwaysUseRelativeTimeScaling != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.AlwaysUseRelativeTimeScaling;
					} else {
						state.Flags &= ~PlotterStateFlags.AlwaysUseRelativeTimeScaling;
					}
					UpdatePlot();
				}
			}
		}

		/// <summary>
		/// Gets or sets the flag to use relative time scaling for the t-axis
		/// in time plots
		/// </summary>
		public bool UseRelativeTimeScalingForTimeUnits {
			// Unlike the display flags above, this and the flags that follow don't replot; they
			// take effect at the next UpdatePlot or UpdateSelectables.
			get {
				return (state.Flags & PlotterStateFlags.UseRelativeTimeScalingForTimeUnits) != 0;
			}
			set {
				if (UseRelativeTimeScalingForTimeUnits != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.UseRelativeTimeScalingForTimeUnits;
					} else {
						state.Flags &= ~PlotterStateFlags.UseRelativeTimeScalingForTimeUnits;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the groupEntries flag
		/// </summary>
		public bool GroupEntries {
			// Decides whether UpdateSelectables makes one GroupBox per entry group or puts all
			// checkboxes into one unnamed group.
			get {
				return (state.Flags & PlotterStateFlags.GroupEntries) != 0;
			}
			set {
				if (GroupEntries != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.GroupEntries;
					} else {
						state.Flags &= ~PlotterStateFlags.GroupEntries;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the hideEmptyCheckboxContainer flag
		/// </summary>
		public bool HideEmptyCheckboxContainer {
			get {
				return (state.Flags & PlotterStateFlags.HideEmptyCheckboxContainer) != 0;
			}
			set {
				if (HideEmptyCheckboxContainer != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.HideEmptyCheckboxContainer;
					} else {
						state.Flags &= ~PlotterStateFlags.HideEmptyCheckboxContainer;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the mergeEntries flag. The flag determines if checkboxes with the
		/// same name but different secondary names should be merged into the same checkbox.
		/// </summary>
		public bool MergeEntries {
			// Read by UpdateSelectables; only entries with a non-empty secondary name are merged.
			get {
				return (state.Flags & PlotterStateFlags.MergeEntries) != 0;
			}
			set {
				if (MergeEntries != value) {
					if (value) {
						state.Flags |= PlotterStateFlags.MergeEntries;
					} else {
						state.Flags &= ~PlotterStateFlags.MergeEntries;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the useRootName flag. The flag determines if root name should be included
		/// grouped
		/// </summary>
		public bool UseRootName {
			get {
				return (state.Flags & PlotterStateFlags.UseRootName) != 0;
			}
			set {
				if (value != UseRootName) {
					if (value) {
						state.Flags |= PlotterStateFlags.UseRootName;
					} else {
						state.Flags &= ~PlotterStateFlags.UseRootName;
					}
				}
			}
		}

		/// <summary>
		/// Gets whether <code>Select All</code> and <code>Deselect All</code> buttons
		/// should be included.
		/// </summary>
		public bool IncludeSelectDeselectAll {
			// There is no setter; the value comes from the state's flags, so it changes only
			// through InitialState.
			get {
				return (state.Flags & PlotterStateFlags.IncludeSelectDeselectAll) != 0;
			}
		}

		/// <summary>
		/// Replots on user clicks, but not while UpdateSelectables checks boxes itself. While
		/// suspended, UpdatePlot only marks the update as pending.
		/// </summary>
		private void checkbox_checkedChanged(object sender, EventArgs e) {
			if (!updatingSelectables) {
				UpdatePlot();
			}
		}

		private void menuItem_click(object sender, EventArgs e) {
			// Makes the clicked item the only checked one among its siblings, radio-style, then
			// replots.
			MenuItem mi = (MenuItem)sender;
			foreach (MenuItem item in mi.Parent.MenuItems) {
				item.Checked = item == mi;
			}
			UpdatePlot();
		}

		public bool ListenForCommands {
			get {
				return listenForCommands;
			}
			// While started, switching moves this plotter and the control onto or off the command
			// manager's listener list; while stopped, only the flag changes, and Start reads it.
			set {
				if (listenForCommands != value) {
					if (listenForCommands && started) {
						UICommandManager.RemoveDocCommandListener(plotControl, this);
						UICommandManager.RemoveDocCommandListener(plotControl, plotControl);
					}
					this.listenForCommands = value;
					if (listenForCommands && started) {
						UICommandManager.AddDocCommandListener(plotControl, this);
						UICommandManager.AddDocCommandListener(plotControl, plotControl);
					}
				}
			}
		}

		/// <summary>
		/// Gets the plot part associated with the given plot entry.
		/// </summary>
		/// <remarks>
		/// Returns <c>null</c> if no plot part has been created for the
		/// specified plot entry, e.g. if it is not selected. Note that this
		/// method should only be called from the GUI thread.
		/// </remarks>
		public PlotPart getPlotPart(PlotEntry pe) {
			// Returns the part stored at the last rebuild that drew this entry, or null if there
			// is none.
			return (PlotPart)entryToPlotPart[pe];
		}

		/// <summary>
		/// A null part removes the mapping, so getPlotPart then returns null for the entry.
		/// </summary>
		private void SetPlotPart(PlotEntry entry, PlotPart plotPart) {
			if (plotPart == null) {
				this.entryToPlotPart.Remove(entry);
			} else {
				this.entryToPlotPart[entry] = plotPart;
			}
		}

		private void updateCheckboxContainer() {
			if (checkboxContainer != null) {
				bool shouldBeVisible = true;
				if (HideEmptyCheckboxContainer) {
					if (checkboxContainer.Controls.Count == 1) {
						LegendCheckbox cb = (LegendCheckbox)checkboxContainer.Controls[0];
						if (cb.Checked) {
							shouldBeVisible = false;
						}
					} else if (checkboxContainer.Controls.Count == 0) {
						shouldBeVisible = false;
					}
				}
				if (checkboxContainer.Visible != shouldBeVisible) {
					checkboxContainer.Visible = shouldBeVisible;
				}
				if (checkboxDivider != null && checkboxDivider.Visible != shouldBeVisible) {
					checkboxDivider.Visible = shouldBeVisible;
				}
			}
		}

		/// <summary>
		/// Sets each primary checkbox's legend swatch from its entries. Each selected entry
		/// contributes its assigned colour once; a sectionized entry with sections shown
		/// contributes baseline, other and main colours instead.
		/// </summary>
		private void UpdatePrimaryColors() {
			foreach (SelectableGroup group in selectableGroups) {
				foreach (PrimarySelectableData data in group.PrimarySelectables) {
					ArrayList colors = new ArrayList();
					Color sharedColor = Color.Empty;
					bool single = true;
					foreach (AddedEntry entry in data.entries) {
						Color color = entry.assignedColor;
						// The duplicate check compares the entry's assigned colour, so two
						// selected entries with the same colour add it once.
						if (entry.selected && !colors.Contains(color)) {
							if (entry.plotEntry is SectionizedTablePlotEntry
									&& ShowSections) {
								SectionizedTablePlotEntry sectionedEntry = (SectionizedTablePlotEntry)entry.plotEntry;
								colors.AddRange(new Color[] {
																sectionedEntry.BaselineColor,
																sectionedEntry.OtherColor,
																sectionedEntry.MainColor
															});
							} else {
								colors.Add(color);
							}
						}
						// sharedColor tracks every entry, selected or not: two unselected red
						// entries give a red swatch, while red and blue give an empty one.
						if (sharedColor != Color.Empty) {
							if (color != sharedColor) {
								single = false;
							}
						} else {
							sharedColor = color;
						}
					}
					// Selected colours win; otherwise a shared colour is shown alone; otherwise
					// the swatch is cleared.
					if (colors.Count > 0) {
						data.legendCb.LegendColors = (Color[])colors.ToArray(typeof(Color));
					} else if (single && sharedColor != Color.Empty) {
						data.legendCb.LegendColor = sharedColor;
					} else {
						data.legendCb.LegendColors = new Color[0];
					}
				}
			}
		}

		private Color GetEntryColor(AddedEntry entry) {
			return entry.assignedColor;
		}

		/// <summary>
		/// Gives each primary checkbox without a colour the table colour at its running index
		/// across all groups. Entries then take their own PlotEntry colour if set, else their
		/// checkbox's colour. Entries without a checkbox continue the index. Example: three
		/// checkboxes and one entry without one use table slots 0 to 2 and 3.
		/// </summary>
		private void AssignColors() {
			int index = 0;
			foreach (SelectableGroup group in selectableGroups) {
				foreach (PrimarySelectableData data in group.PrimarySelectables) {
					if (data.color == Color.Empty) {
						data.color = FindColor(index);
					}
					index++;
				}
			}
			// An entry without a checkbox keeps an already assigned colour, so repeated rebuilds
			// of the same AddedEntry don't repaint it.
			foreach (AddedEntry entry in _plotEntries) {
				if (entry.plotEntry.Color == Color.Empty) {
					if (entry.primarySelectable != null) {
						entry.assignedColor = entry.primarySelectable.color;
					} else {
						if (entry.assignedColor == Color.Empty) {
							entry.assignedColor = FindColor(index);
						}
						index++;
					}
				} else {
					entry.assignedColor = entry.plotEntry.Color;
				}
			}
		}

		/// <summary>
		/// Wraps around the sixteen-entry colour table; for example, index 17 gives the second
		/// colour.
		/// </summary>
		private static Color FindColor(int index) {
			return colorTable[index % (colorTable.Length)];
		}

		/// <summary>
		/// Only XY plot infos name columns; any other kind yields null, which callers treat as "no
		/// column".
		/// </summary>
		private static TableInfoDistiller.ColumnInfo GetXColumnInfo(TableValue table, PredefinedValuePlot.PlotInfo plotInfo) {
			if (plotInfo is PredefinedValuePlot.XYPlotInfo) {
				return TableInfoDistiller.getColumnInfo(table, ((PredefinedValuePlot.XYPlotInfo)plotInfo).xColumn);
			} else {
				return null;
			}
		}

		private static TableInfoDistiller.ColumnInfo GetYColumnInfo(TableValue table, PredefinedValuePlot.PlotInfo plotInfo) {
			if (plotInfo is PredefinedValuePlot.XYPlotInfo) {
				return TableInfoDistiller.getColumnInfo(table, ((PredefinedValuePlot.XYPlotInfo)plotInfo).yColumn);
			} else {
				return null;
			}
		}

		/// <summary>
		/// This method is a clumsy way to make sure that we do not overwrite already
		/// supplied colors
		/// </summary>
		private void initSectionizedColors(SectionizedTablePlotEntry entry) {
			// Fills unset section colours with defaults. An unset ignored colour is derived from
			// the caller's main or baseline colour at half brightness, fully opaque, or takes the
			// default dark variant when that colour was unset too. Example: main (200, 100, 50)
			// gives ignored main (100, 50, 25).
			Color mainColor = entry.MainColor;
			Color baselineColor = entry.BaselineColor;

			if (mainColor.IsEmpty) {
				entry.MainColor = DEFAULT_MAIN_COLOR;
			}
			if (baselineColor.IsEmpty) {
				entry.BaselineColor = DEFAULT_BASELINE_COLOR;
			}

			Color otherColor = entry.OtherColor;
			if (otherColor.IsEmpty) {
				entry.OtherColor = DEFAULT_OTHER_COLOR;
			}
			Color ignoredOtherColor = entry.IgnoredOtherColor;
			if (ignoredOtherColor.IsEmpty) {
				entry.IgnoredOtherColor = DEFAULT_OTHER_COLOR;
			}

			// The colours were read into locals before the defaults were written, so the
			// derivation sees what the caller supplied, not the defaults.
			if (entry.IgnoredMainColor.IsEmpty) {
				if (mainColor.IsEmpty) {
					entry.IgnoredMainColor = DEFAULT_IGNORED_MAIN_COLOR;
				} else {
					entry.IgnoredMainColor = System.Drawing.Color.FromArgb(mainColor.R / 2, mainColor.G / 2, mainColor.B / 2);
				}
			}
			if (entry.IgnoredBaselineColor == Color.Empty) {
				if (baselineColor == Color.Empty) {
					entry.IgnoredBaselineColor = DEFAULT_IGNORED_BASELINE_COLOR;
				} else {
					entry.IgnoredBaselineColor = System.Drawing.Color.FromArgb(baselineColor.R / 2, baselineColor.G / 2, baselineColor.B / 2);
				}
			}
		}

		private static TablePlotEntry[] ExtractTablePlots(
			RootedValue tableReference,
			TableValue table,
			string name,
			bool includeSecondaryName,
			PlotterPlots extractPlots,
			PlotterPlots selectPlots,
			bool sectionized) {
			// Exactly one of table and reference must be given, and a reference must resolve to a
			// table; anything else throws ArgumentException.
			if ((tableReference == null && table == null)
				|| (table == null && tableReference != null && !(tableReference.Value is TableValue))) {
				throw new ArgumentException("No table or table reference supplied to ExtractAllTablePlots");
			}
			if (tableReference != null && table != null) {
				throw new ArgumentException("To many tables and table reference supplied to ExtractAllTablePlots");
			}
			if (tableReference != null) {
				table = (TableValue)tableReference.Value;
			}
			PredefinedValuePlot.PlotInfo[] infos = null;
			{
				infos = PredefinedValuePlot.getPlotInfos(table, true);
			}
			if (infos.Length == 0) {
				return new TablePlotEntry[0];
			}
			ArrayList retVal = new ArrayList();
			for (int i = 0; i < infos.Length; i++) {
				// With extractPlots set to Default, only plot infos marked as default become
				// entries.
				if (extractPlots == PlotterPlots.Default && !infos[i].isDefault) {
					continue;
				}
				TablePlotEntry entry;
				if (!sectionized) {
					entry = new TablePlotEntry();
				} else {
					entry = new SectionizedTablePlotEntry();
				}
				if (tableReference != null) {
					entry.TableReference = tableReference;
				} else {
					entry.Table = table;
				}
				// With a name, every entry shares it, and the plot's localised name can become the
				// secondary name, so MergeEntries can fold them onto one checkbox. Without a name,
				// the localised plot name is the entry name.
				if (name != null) {
					entry.Name = name;
					if (includeSecondaryName) {
						entry.SecondaryName = infos[i].localizedPlotName;
					}
				} else {
					entry.Name = infos[i].localizedPlotName;
				}
				// The info's group is copied so GroupEntries can place the entry in the matching
				// GroupBox.
				entry.Group = infos[i].group;
				TableInfoDistiller.ColumnInfo xInfo = TablePlotter.GetXColumnInfo(table, infos[i]);
				TableInfoDistiller.ColumnInfo yInfo = TablePlotter.GetYColumnInfo(table, infos[i]);
				if (xInfo != null && yInfo != null) {
					entry.XColumn = xInfo.name;
					entry.YColumn = yInfo.name;
					// When building the unit throws ArgumentException, the entry keeps the
					// quantity without a unit; the unit type below then becomes Unknown unless the
					// column is a time column.
					try {
						entry.XUnit = new QuantifiedUnit(xInfo.quantity, xInfo.unit);
					} catch (ArgumentException) {
						entry.XUnit = new QuantifiedUnit(xInfo.quantity, (Unit)null);
					}
					try {
						entry.YUnit = new QuantifiedUnit(yInfo.quantity, yInfo.unit);
					} catch (ArgumentException) {
						entry.YUnit = new QuantifiedUnit(yInfo.quantity, (Unit)null);
					}
					// Unit type follows the unit; a time column overrides it with AbsoluteTime.
					entry.XUnitType = entry.XUnit.Unit != null ? AxisUnitType.PhysicalInLinear : AxisUnitType.Unknown;
					entry.YUnitType = entry.YUnit.Unit != null ? AxisUnitType.PhysicalInLinear : AxisUnitType.Unknown;
					if (xInfo.isTimeColumn) {
						entry.XUnitType = AxisUnitType.AbsoluteTime;
					}
					if (yInfo.isTimeColumn) {
						entry.YUnitType = AxisUnitType.AbsoluteTime;
					}
					// All selects every entry and Default selects only default plots; any other
					// value leaves them unselected.
					if (selectPlots == PlotterPlots.All) {
						entry.Selected = true;
					} else if (selectPlots == PlotterPlots.Default) {
						entry.Selected = infos[i].isDefault;
					}
					retVal.Add(entry);
				}
			}
			return (TablePlotter.TablePlotEntry[])retVal.ToArray(typeof(TablePlotEntry));
		}

		public static TablePlotEntry[] ExtractAllTablePlots(
			TableValue table,
			string primaryName,
			PlotterPlots selectPlots) {
			// Extracts every plot of the table, giving each a secondary name under the shared
			// primary name.
			return ExtractTablePlots(null, table, primaryName, true, PlotterPlots.All, selectPlots, false);
		}

		public static TablePlotEntry[] ExtractAllTablePlots(
			RootedValue tableReference,
			string primaryName,
			PlotterPlots selectPlots) {
			return ExtractTablePlots(tableReference, null, primaryName, true, PlotterPlots.All, selectPlots, false);
		}

		public static TablePlotEntry[] ExtractAllSectionizedTablePlots(
			TableValue table,
			string primaryName,
			PlotterPlots selectPlots) {
			return ExtractTablePlots(null, table, primaryName, true, PlotterPlots.All, selectPlots, true);
		}

		public static TablePlotEntry[] ExtractAllSectionizedTablePlots(
			RootedValue tableReference,
			string primaryName,
			PlotterPlots selectPlots) {
			return ExtractTablePlots(tableReference, null, primaryName, true, PlotterPlots.All, selectPlots, true);
		}

		/// <summary>
		/// Returns null unless the table has exactly one default plot; no secondary name is set.
		/// </summary>
		public static TablePlotEntry ExtractDefaultTablePlot(TableValue table, string name) {
			TablePlotEntry[] defaultEntries = ExtractTablePlots(null, table, name, false, PlotterPlots.Default, PlotterPlots.Default, false);
			if (defaultEntries.Length == 1) {
				return defaultEntries[0];
			} else {
				return null;
			}
		}

		public static TablePlotEntry ExtractDefaultTablePlot(RootedValue tableReference, string name) {
			TablePlotEntry[] defaultEntries = ExtractTablePlots(tableReference, null, name, false, PlotterPlots.Default, PlotterPlots.Default, false);
			if (defaultEntries.Length == 1) {
				return defaultEntries[0];
			} else {
				return null;
			}
		}

		public static TablePlotEntry ExtractSectionizedDefaultTablePlot(TableValue table, string name) {
			TablePlotEntry[] defaultEntries = ExtractTablePlots(null, table, name, false, PlotterPlots.Default, PlotterPlots.Default, true);
			if (defaultEntries.Length == 1) {
				return defaultEntries[0];
			} else {
				return null;
			}
		}

		public static TablePlotEntry ExtractSectionizedDefaultTablePlot(RootedValue tableReference, string name) {
			TablePlotEntry[] defaultEntries = ExtractTablePlots(tableReference, null, name, false, PlotterPlots.Default, PlotterPlots.Default, true);
			if (defaultEntries.Length == 1) {
				return defaultEntries[0];
			} else {
				return null;
			}
		}

		public static EventVectorPlotEntry CreateEventVectorPlotEntry(
			VectorValue vector,
			string vectorName,
			Color color) {
			EventVectorPlotEntry retVal = new EventVectorPlotEntry();
			retVal.Vector = vector;
			retVal.Color = color;
			retVal.Name = vectorName;
			return retVal;
		}

		public static bool CouldCreatePlotEntry(PlotPart plotPart) {
			// Currently we can only recreate XYCurves with TablePlotDataArray as data
			if (plotPart is XYCurve) {
				// True only for an XY curve backed by a table data array, the one kind
				// CreatePlotEntry can rebuild.
				XYCurve curve = (XYCurve)plotPart;
				PlotDataArray array = curve.getPlotDataArray();
				if (array != null) {
					if (array is TablePlotDataArray) {
						return true;
					} else {
						return false;
					}
				} else {
					SimpleFunction function = curve.GetPlotFunction();
					if (function != null) {
						return false;
					}
				}
			}
			return false;
		}

		public static PlotEntry CreatePlotEntry(string name, PlotPart plotPart, bool usePlotPartColor) {
			// Currently we can only recreate XYCurves with TablePlotDataArray as data
			if (plotPart is XYCurve) {
				// Rebuilds an entry from a drawn table curve: the same source, the reference's
				// root name, the columns, the axes' current ranges and autoscale modes, and
				// optionally the pen colour. Sectionized arrays also carry their section colours.
				// A missing name falls back to the reference's name, then to "Unknown".
				XYCurve curve = (XYCurve)plotPart;
				PlotDataArray array = curve.getPlotDataArray();
				if (array is TablePlotDataArray) {
					try {
						TablePlotDataArray tableArray = (TablePlotDataArray)array;
						TablePlotEntry entry;
						if (array is SectionizedTablePlotDataArray) {
							entry = new SectionizedTablePlotEntry();
						} else {
							entry = new TablePlotEntry();
						}
						TableValue table;
						// A referenced table also supplies a default name and the root name; a
						// direct table is taken as it is.
						if (tableArray.ExternalValue != null) {
							entry.TableReference = tableArray.ExternalValue;
							if (name == null) {
								name = entry.TableReference.Name;
							}
							entry.RootName = entry.TableReference.RootReference.Name;
							table = (TableValue)entry.TableReference.Value;
						} else {
							table = tableArray.getTable();
							entry.Table = table;
						}
						ScalarAxis xAxis = curve.getXAxis();
						ScalarAxis yAxis = curve.getYAxis();
						entry.XAutoScale = xAxis.getStandardAutoScale();
						entry.YAutoScale = yAxis.getStandardAutoScale();
						entry.XRange = xAxis.AxisRange;
						entry.YRange = yAxis.AxisRange;

						entry.XColumn = tableArray.getXColumnName();
						entry.YColumn = tableArray.getYColumnName();

						entry.Name = name != null ? name : "Unknown";

						// Color.Empty lets AssignColors pick a colour when the caller doesn't keep
						// the curve's colour.
						entry.Color = usePlotPartColor ? curve.curveAppearance.curvePen.Color : Color.Empty;
						if (array is SectionizedTablePlotDataArray) {
							SectionizedTablePlotDataArray sectionedArray = (SectionizedTablePlotDataArray)array;
							SectionizedTablePlotEntry sectionedEntry = (SectionizedTablePlotEntry)entry;
							sectionedEntry.MainColor = sectionedArray.MainColor;
							sectionedEntry.BaselineColor = sectionedArray.BaselineColor;
							sectionedEntry.IgnoredBaselineColor = sectionedArray.IgnoredBaselineColor;
							sectionedEntry.IgnoredMainColor = sectionedArray.IgnoredMainColor;
						}
						return entry;
					} catch (DataSetException e) {
						Unexpected.exception(e);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// A major change rebuilds the whole plot; a minor one only invalidates the control so it
		/// repaints its existing parts.
		/// </summary>
		private void PlotEntryChangedMajor(PlotEntry plotEntry) {
			// Make this more sophisticated later if needed
			UpdatePlot();
		}

		private void PlotEntryChangedMinor(PlotEntry plotEntry) {
			plotControl.Invalidate();
		}

		/// <summary>
		/// Sets the entries of this TablePlotter.
		/// </summary>
		/// <remarks>
		/// If matchPreviousEntries is true, the plotter will try to match previous
		/// entries and not update the plot if all entries match. In that case,
		/// we assume that the data has somehow been changed and update the plot.
		/// </remarks>
		public void SetEntries(PlotEntry[] plotEntries, bool matchPreviousEntries) {
			// With matchPreviousEntries and an equal count, a list whose entries each
			// MatchesPrimary the old entry at the same index is kept as it is. The old entry
			// objects stay in use and the new ones are not added.
			if (matchPreviousEntries && plotEntries.Length == _plotEntries.Count) {
				bool matches = true;
				for (int i = 0; i < plotEntries.Length; i++) {
					if (!plotEntries[i].MatchesPrimary(((AddedEntry)_plotEntries[i]).plotEntry)) {
						matches = false;
						break;
					}
				}
				if (matches) {
					return; // Same entries; no need to update
				}
			}
			suspend();
			// Set explicitly so that resume rebuilds the checkboxes even when the new list is
			// empty and AddEntry never runs.
			shouldUpdateSelectables = true;
			ArrayList previousEntries = _plotEntries;
			_plotEntries = new ArrayList();
			for (int i = 0; i < plotEntries.Length; i++) {
				AddedEntry prevEntry = null;
				// Each new entry that Matches an old one inherits that entry's last selection, so
				// checkbox states survive a data refresh.
				if (matchPreviousEntries) {
					foreach (AddedEntry entry in previousEntries) {
						if (entry.plotEntry.Matches(plotEntries[i])) {
							prevEntry = entry;
							break;
						}
					}
				}
				AddEntry(plotEntries[i], prevEntry);
			}
			resume();
		}

		/// <summary>
		/// Adds an array of new PlotEntries. May be done before or after Start, but should
		/// preferably be done before.
		/// </summary>
		/// <param name="plotEntries">the array of PlotEntries to be added</param>
		public void AddEntries(PlotEntry[] plotEntries) {
			// Suspending turns the per-entry UpdateSelectables calls into a single rebuild when
			// resume runs.
			suspend();
			for (int i = 0; i < plotEntries.Length; i++) {
				AddEntry(plotEntries[i]);
			}
			resume();
		}

		private void AddEntry(PlotEntry plotEntry, AddedEntry prevEntry) {
			// Selection comes from the matched previous entry when there is one, else from the
			// entry's Selected flag.
			AddedEntry newEntry = new AddedEntry(plotEntry);
			if (prevEntry != null) {
				newEntry.selected = prevEntry.selected;
			} else {
				newEntry.selected = plotEntry.Selected;
			}
			newEntry.selectableObject = plotEntry.SelectableObject;
			// Section colour defaults are filled while the entry has no plotter, so their setters
			// don't touch any plot.
			if (plotEntry is SectionizedTablePlotEntry) {
				initSectionizedColors((SectionizedTablePlotEntry)plotEntry);
			}
			// The entry is frozen before the checkboxes are rebuilt; rebuilding is deferred while
			// suspended.
			plotEntry.AddedToPlotter(this);
			_plotEntries.Add(newEntry);
			UpdateSelectables();
		}

		/// <summary>
		/// Adds a new PlotEntry. May be done before or after Start, but should
		/// preferably be done before.
		/// </summary>
		/// <param name="plotEntry">the PlotEntry to be added</param>
		public void AddEntry(PlotEntry plotEntry) {
			AddEntry(plotEntry, null);
		}

		/// <summary>
		/// Removes all entries and their plot parts
		/// </summary>
		public void removeAllEntries() {
			// The part mapping is cleared for every entry before the list is emptied, so
			// getPlotPart returns null for them afterwards.
			for (int i = 0; i < _plotEntries.Count; i++) {
				AddedEntry entry = (AddedEntry)_plotEntries[i];
				SetPlotPart(entry.plotEntry, null);
			}
			_plotEntries.Clear();
			UpdateSelectables();
		}

		/// <summary>
		/// Starts listening for commands and assigns the context menu
		/// </summary>
		public void Start() {
			// Calling Start more than once has no extra effect. When ListenForCommands is set, it
			// registers this plotter and the control as command listeners, and it installs a
			// context menu built from GetCommands.
			if (!started) {
				started = true;
				if (listenForCommands) {
					UICommandManager.AddDocCommandListener(plotControl, this);
					UICommandManager.AddDocCommandListener(plotControl, plotControl);
				}
				UICommandManager.AssignContextMenu(plotControl, GetCommands());
			}
		}

		/// <summary>
		/// Stops listening for commands and removes the context menu
		/// </summary>
		public void Stop() {
			if (started) {
				if (listenForCommands) {
					UICommandManager.RemoveDocCommandListener(plotControl, this);
					UICommandManager.RemoveDocCommandListener(plotControl, plotControl);
				}
				// Reverses Start: the listeners are removed and the control's context menu is
				// detached and disposed.
				ContextMenu contextMenu = plotControl.ContextMenu;
				plotControl.ContextMenu = null;
				if (contextMenu != null) {
					contextMenu.Dispose();
				}
				started = false;
			}
		}

		public bool isStarted() {
			return started;
		}

		/// <summary>
		/// Suspends updates until <c>resume</c> is called
		/// </summary>
		public void suspend() {
			// Calls nest; every suspend needs a matching resume.
			suspendCount++;
		}

		/// <summary>
		/// Resumes updates and performs pending updates
		/// </summary>
		public void resume() {
			// Resuming more often than suspending throws InvalidOperationException.
			if (suspendCount == 0) {
				throw new InvalidOperationException("Cannot resume when not suspended");
			}
			suspendCount--;
			// Only the outermost resume replays pending work. Checkboxes go first, because
			// UpdateSelectables ends in UpdatePlot, which clears shouldUpdate. Example: after two
			// suspends, the first resume does nothing and the second runs the rebuild.
			if (suspendCount == 0) {
				if (shouldUpdateSelectables) {
					UpdateSelectables();
				}
				if (shouldUpdate) {
					UpdatePlot();
				}
			}
		}

		public bool isSuspended() {
			return suspendCount > 0;
		}

		/// <summary>
		/// Sets the checked state of the checkbox associated with the given entry
		/// </summary>
		public void SetCheckBoxState(PlotEntry entry, bool state) {
			// The entry is found by reference. Changing its primary checkbox fires CheckedChanged,
			// which replots; entries without a checkbox are ignored.
			for (int i = 0; i < _plotEntries.Count; i++) {
				AddedEntry added = (AddedEntry)_plotEntries[i];
				if (added.plotEntry == entry) {
					PrimarySelectableData data = added.primarySelectable;
					if (data != null) {
						data.legendCb.Checked = state;
					}
				}
			}
		}

		/// <summary>
		/// Supporter class for collecting data associated with primary checkboxes in
		/// each checkbox group
		/// </summary>
		private sealed class PrimarySelectableData {
			/// <summary>
			/// One primary checkbox and the entries it controls; with MergeEntries, several entries
			/// that share a name but differ in secondary name share it.
			/// </summary>
			internal LegendCheckbox legendCb;
			/// <summary>
			/// Set by AssignColors and used by entries that have no colour of their own.
			/// </summary>
			internal Color color;
			internal ArrayList entries = new ArrayList();
			/// <summary>
			/// Distinct secondary names of the merged entries; UpdateSecondaries clears the list
			/// when it holds just one name.
			/// </summary>
			internal ArrayList secondaryNames = new ArrayList();

			internal PrimarySelectableData(LegendCheckbox legendCb) {
				this.legendCb = legendCb;
			}
		}

		/// <summary>
		/// Selection object built from checkboxes. Without an index, both the primary and any
		/// secondary checkbox must be checked. With an index, the primary must be checked and so
		/// must that item of its drop-down menu.
		/// </summary>
		private sealed class SelectableCheckbox : ISelectableObject {
			internal LegendCheckbox checkbox;
			internal CheckBox secondaryCheckbox;
			internal int index = -1;

			internal SelectableCheckbox(LegendCheckbox checkbox) {
				this.checkbox = checkbox;
			}

			internal SelectableCheckbox(LegendCheckbox checkbox, CheckBox secondaryCheckbox) {
				this.checkbox = checkbox;
				this.secondaryCheckbox = secondaryCheckbox;
			}

			internal SelectableCheckbox(LegendCheckbox checkbox, int index) {
				this.checkbox = checkbox;
				this.index = index;
			}

			public bool Selected {
				get {
					if (index < 0) {
						return checkbox.Checked && (secondaryCheckbox == null || secondaryCheckbox.Checked);
					}
					// A missing menu or an index beyond its items counts as not selected.
					Menu menu = checkbox.DropDownMenu;
					return menu != null && menu.MenuItems.Count > index && checkbox.Checked && menu.MenuItems[index].Checked;
				}
			}

			public bool IsSecondarySelected {
				get {
					return (secondaryCheckbox == null || secondaryCheckbox.Checked);
				}
			}
		}

		/// <summary>
		/// Sets up all checkboxes etc. from the internal lists
		/// </summary>
		private void UpdateSelectables() {
			// Rebuilds all checkbox groups from the entry list. It disposes the old controls,
			// sorts entries into groups, creates or merges primary checkboxes, renames standard
			// groups, builds secondary checkboxes, assigns colours and lays the groups out, then
			// replots. Without a checkbox container it only assigns colours and replots.
			if (suspendCount > 0) {
				shouldUpdateSelectables = true;
				return;
			}
			if (checkboxContainer != null) {
				checkboxContainer.SuspendLayout();
			}
			// Suppresses the replot each checkbox change would otherwise trigger while checkboxes
			// are created and checked below.
			updatingSelectables = true;
			selectableGroups.Clear();
			if (checkboxContainer != null) {
				Hashtable groupToSelectableGroup = null;
				if (GroupEntries) {
					groupToSelectableGroup = new Hashtable();
				}
				int i = checkboxContainer.Controls.Count;
				// Disposing a control removes it from its parent's collection, so walking
				// backwards keeps the remaining indices valid.
				while (--i >= 0) {
					checkboxContainer.Controls[i].Dispose();
				}
				SelectableGroup currentGroup = null;
				// Without GroupEntries one group uses the container itself, so no GroupBox is
				// created and the lookup below is never used.
				bool singleGroup = !GroupEntries;
				if (singleGroup) {
					currentGroup = new SelectableGroup(this, "", checkboxContainer);
					selectableGroups.Add(currentGroup);
				}
				ArrayList secondaryGroups = new ArrayList();
				ArrayList secondaryGroupNames = new ArrayList();
				foreach (AddedEntry addedEntry in _plotEntries) {
					PlotEntry plotEntry = addedEntry.plotEntry;
					// Entries without a group use their kind's standard caption. An explicit group
					// records that kind so its standard group can be renamed later.
					string group = plotEntry.Group;
					if (group == "") {
						group = plotEntry.StandardSingleGroup;
					} else if (!secondaryGroups.Contains(plotEntry.StandardSingleGroup)) {
						secondaryGroups.Add(plotEntry.StandardSingleGroup);
						secondaryGroupNames.Add(plotEntry.StandardGroup);
					}
					if (GroupEntries) {
						// With GroupEntries the group is looked up by name; a miss creates a
						// GroupBox with that caption.
						currentGroup = (SelectableGroup)groupToSelectableGroup[group];
					}
					if (currentGroup == null) {
						GroupBox newCb = new GroupBox();
						newCb.Text = group;
						checkboxContainer.Controls.Add(newCb);
						currentGroup = new SelectableGroup(this, group, newCb);
						selectableGroups.Add(currentGroup);
						groupToSelectableGroup[group] = currentGroup;
					}
					// Entries with an external selection object, or not selectable at all, get no
					// checkbox.
					if (plotEntry.IsSelectable
							&& plotEntry.SelectableObject == null) {
						PrimarySelectableData data;
						// Only entries with a secondary name are merged; all others get a checkbox
						// of their own.
						if (MergeEntries
							&& plotEntry.SecondaryName.Length > 0) {
							// Look for an already created LegendCheckbox
							data = currentGroup.MatchPrimary(plotEntry);
							// No matching checkbox exists yet, so this entry starts one; later
							// entries with the same primary identity join it.
							if (data == null) {
								// Create a new LegendCheckbox
								LegendCheckbox cb = new LegendCheckbox();
								cb.Text = (plotEntry.Name);
								cb.CheckedChanged += new EventHandler(checkbox_checkedChanged);
								data = new PrimarySelectableData(cb);
								currentGroup.Add(data);
							}
							// Each distinct secondary name is recorded once per checkbox;
							// UpdateSecondaries turns these names into secondary checkboxes.
							ArrayList names = data.secondaryNames;
							if (!names.Contains(plotEntry.SecondaryName)) {
								names.Add(plotEntry.SecondaryName);
							}
						} else {
							LegendCheckbox cb = new LegendCheckbox();
							cb.Text = (plotEntry.Name);
							cb.CheckedChanged += new EventHandler(checkbox_checkedChanged);
							data = new PrimarySelectableData(cb);
							currentGroup.Add(data);
						}
						data.entries.Add(addedEntry);
						addedEntry.primarySelectable = data;
					}
				}
				{
					{
						// Standard groups are renamed once another entry of the same kind has an
						// explicit group. Example: with one table entry in group "Pressure" and
						// one without a group, the second one's box reads "Other curves" instead
						// of "Curves".
						if (GroupEntries) {
							for (int j = 0; j < secondaryGroups.Count; j++) {
								SelectableGroup secondaryGroup = (SelectableGroup)groupToSelectableGroup[secondaryGroups[j]];
								if (secondaryGroup != null) {
									secondaryGroup.Name = (string)secondaryGroupNames[j];
								}
							}
						}
						foreach (SelectableGroup group in selectableGroups) {
							group.UpdateSecondaries();
						}
						// Assign colors
						AssignColors();
						// Legend swatches need the colours just assigned, so UpdatePrimaryColors
						// must run after AssignColors.
						UpdatePrimaryColors();
						// Layout comes last because it measures the checkboxes created above.
						LayoutGroups();
						checkboxContainer.ResumeLayout(true);
					}
				}
			} else {
				// Assign colors
				AssignColors();
			}
			updatingSelectables = false;
			// The rebuild always ends with a replot; shouldUpdateSelectables is cleared after it,
			// so resume does not rebuild again.
			UpdatePlot();
			shouldUpdateSelectables = false;
		}

		private void checkboxContainer_Layout(object sender, LayoutEventArgs e) {
			// Every layout pass of the container, such as after a resize, recomputes group
			// placement, because the best arrangement depends on the container's width.
			LayoutGroups();
		}

		/// <summary>
		/// Recursively calculates the optimal layout for a specific groupIndex.
		/// </summary>
		private void LayoutGroups(int groupIndex, int currColumn, int currRow, int currSubRow,
			int x, int y, int columnHeight, int rowHeight, LayoutState state) {

			// All groups are placed: the total height is the top of the current row plus its
			// height. A strictly lower total replaces the best layout, copied element by element
			// because currentLayout is overwritten as the search backtracks.
			if (groupIndex >= selectableGroups.Count) {
				int newHeight = y + rowHeight;
				if (newHeight < state.bestHeight) {
					for (int i = 0; i < state.currentLayout.Length; i++) {
						state.bestLayout[i] = state.currentLayout[i];
					}
					state.bestHeight = newHeight;
				}
				return;
			}
			// Branch-and-bound search over placements of the remaining groups, in order. Each
			// group is tried right of the current column, stacked under the previous group, or at
			// the start of a new row, each with its lowest layout and its narrower alternative. x
			// is where the next column starts, and y is the current row's top. currColumn is -1
			// before the first group.
			int availableWidth = checkboxContainer.Width - x;
			SelectableGroup group = (SelectableGroup)selectableGroups[groupIndex];
			LayoutData layoutData = null;
			LayoutData secondaryLayoutData = null;
			Size narrowestSize = new Size();

			// The first pass uses the lowest layout for the remaining width; the second uses the
			// narrower alternative and is skipped when CalculateNarrowestLayout returns the same
			// size.
			for (int i = 0; i < 2; i++) {
				Size size;
				if (i == 0) {
					// Start with lowest
					narrowestSize = group.CalculateLowestLayout(availableWidth, out layoutData,
						out secondaryLayoutData);
					size = narrowestSize;
				} else {
					// Switch to widest layout
					size = group.CalculateNarrowestLayout(narrowestSize,
						layoutData, secondaryLayoutData, out layoutData, out secondaryLayoutData);
					// An equal size means no narrower alternative exists.
					if (size == narrowestSize) {
						break;
					}
				}

				// Pruning: a placement whose row top plus its own height already reaches the best
				// total cannot lead to a lower layout.
				if (y + size.Height < state.bestHeight) {
					// The first group is placed even if wider than the container, and later groups
					// can always start a new row without a width check, so the search always finds
					// a complete layout.
					if (currColumn < 0 || size.Width <= availableWidth) {

						// As a new column, the group starts a stack of its own height, and the row
						// becomes as tall as its tallest column.
						int newColumnHeight = size.Height;
						int minRowHeight = Math.Max(rowHeight, newColumnHeight);
						// Position current group next column, 
						state.currentLayout[groupIndex] =
							new LayedOutGroup(currColumn + 1, currRow, 0, size, layoutData, secondaryLayoutData);
						LayoutGroups(groupIndex + 1, currColumn + 1, currRow, 0,
							x + size.Width, y, newColumnHeight, minRowHeight, state);

						// Position group vertical in current column
						newColumnHeight = columnHeight + size.Height;
						// Stacking adds the group's height to the current column's height; the row
						// height grows if this column becomes the tallest.
						minRowHeight = Math.Max(rowHeight, newColumnHeight);
						// Stacking needs an existing column and is pruned when the column alone
						// would reach the best height.
						if (currColumn >= 0
								&& size.Height + columnHeight < state.bestHeight) {
							state.currentLayout[groupIndex] =
								new LayedOutGroup(currColumn, currRow, currSubRow + 1, size, layoutData, secondaryLayoutData);
							LayoutGroups(groupIndex + 1, currColumn, currRow, currSubRow + 1, x, y,
								newColumnHeight, minRowHeight, state);
						}
					}
				}
			}
			// New row: the full container width is available again, and the row starts below the
			// current row.
			if (currColumn >= 0) {
				// Position group in next row
				availableWidth = checkboxContainer.Width;
				for (int i = 0; i < 2; i++) {
					// The new row's top is the current row's top plus its height.
					int newRowHeight = y + rowHeight;
					Size size;
					if (i == 0) {
						// Start with lowest
						narrowestSize = group.CalculateLowestLayout(availableWidth, out layoutData,
							out secondaryLayoutData);
						size = narrowestSize;
					} else {
						// Switch to widest layout
						size = group.CalculateNarrowestLayout(narrowestSize,
							layoutData, secondaryLayoutData, out layoutData, out secondaryLayoutData);
						if (size == narrowestSize) {
							break;
						}
					}
					// The same pruning test as above, applied to the new row's top.
					if (newRowHeight + size.Height < state.bestHeight) {
						state.currentLayout[groupIndex] =
							new LayedOutGroup(0, currRow + 1, 0, size, layoutData, secondaryLayoutData);
						LayoutGroups(groupIndex + 1, 0, currRow + 1, currSubRow, 0, newRowHeight,
							size.Height, size.Height, state);
					}
				}
			}
		}

		/// <summary>
		/// Calculates the size of the row that starts at the given group index
		/// </summary>
		private Size GetRowSize(int index, LayedOutGroup[] layout) {
			// Sums a row starting at index. Heights stack within a column, the tallest column
			// gives the row height, and the column widths (each its widest group) add up to the
			// row width. Example: a column with heights 40 and 30 (widths 100, 120) plus a column
			// 50 high and 80 wide gives 200 × 70.
			LayedOutGroup firstGroup = layout[index];
			Size retVal = new Size();
			int columnWidth = 0;
			int height = 0;
			int column = firstGroup.column;
			// The walk stops at the first group in another row; a change of column closes the
			// previous column.
			for (; index < layout.Length; index++) {
				LayedOutGroup group = layout[index];
				if (group.row != firstGroup.row) {
					break;
				}
				if (group.column == column) {
					height += group.size.Height;
					columnWidth = Math.Max(columnWidth, group.size.Width);
				} else {
					retVal.Height = Math.Max(retVal.Height, height);
					retVal.Width += columnWidth;
					height = group.size.Height;
					columnWidth = group.size.Width;
					column = group.column;
				}
			}
			retVal.Height = Math.Max(retVal.Height, height);
			retVal.Width += columnWidth;
			return retVal;
		}

		/// <summary>
		/// Calculates the size of the column that starts at the given group index
		/// </summary>
		private Size GetColumnSize(int index, LayedOutGroup[] layout) {
			// Height of the stack starting at index and the width of its widest member, stopping
			// at the first group in another row or column.
			LayedOutGroup firstGroup = layout[index];
			Size retVal = new Size();
			for (; index < layout.Length; index++) {
				LayedOutGroup group = layout[index];
				if (group.row != firstGroup.row
						|| group.column != firstGroup.column) {
					break;
				}
				retVal.Height += (group.size.Height);
				retVal.Width = Math.Max(retVal.Width, group.size.Width);
			}
			return retVal;
		}

		/// <summary>
		/// Calculates and applies a suitable layout
		/// </summary>
		private void LayoutGroups() {
			// Runs the search from an empty state and applies the best layout: groups go left to
			// right and top to bottom. Each column starts after the previous column's widest
			// group, and each row starts below the previous row's tallest column. With no groups
			// there is nothing to place.
			if (selectableGroups.Count == 0) {
				return;
			}
			// The search starts with no column placed (-1) at the top-left corner.
			LayoutState state = new LayoutState(selectableGroups.Count);
			LayoutGroups(0, -1, 0, 0, 0, 0, 0, 0, state);
			Point position = new Point(0, 0);
			int i = 0;
			int currWidth = 0;
			int totalHeight = 0;
			int currHeight = 0;
			// Row and column sizes feed the stretching below and are recomputed whenever a row or
			// column changes.
			Size rowSize = GetRowSize(0, state.bestLayout);
			Size columnSize = GetColumnSize(0, state.bestLayout);

			foreach (SelectableGroup group in selectableGroups) {
				LayedOutGroup layedOutGroup = state.bestLayout[i];
				bool newRow = false;
				bool newColumn = false;
				// A change of row takes precedence: the first group of a new row also starts a new
				// column, but only the row handling runs.
				if (i > 0) {
					LayedOutGroup lastGroup = state.bestLayout[i - 1];
					newRow = layedOutGroup.row != lastGroup.row;
					newColumn = layedOutGroup.column != lastGroup.column && !newRow;
				}
				// A new row starts below the tallest column of the previous row, at the left edge.
				if (newRow) {
					position.Y += totalHeight;
					position.X = 0;
					totalHeight = 0;
					currHeight = 0;
					currWidth = 0;
					rowSize = GetRowSize(i, state.bestLayout);
					columnSize = GetColumnSize(i, state.bestLayout);
				}
				// A new column starts right of the previous column's widest group, at the top of
				// the row.
				if (newColumn) {
					position.X += currWidth;
					currWidth = 0;
					currHeight = 0;
					columnSize = GetColumnSize(i, state.bestLayout);
				}
				Size layoutSize = layedOutGroup.size;
				if (GroupEntries) {
					// With GroupEntries the boxes are stretched: each column widens so the row
					// fills the container width, and each group grows so its column fills the row
					// height. Example: container 600, row width 400, column width 100 gives 150
					// wide; a 40-high group in a 60-high column of a 90-high row becomes 60 high.
					layoutSize.Width = columnSize.Width * checkboxContainer.Width / rowSize.Width;
					layoutSize.Height = layoutSize.Height * rowSize.Height / columnSize.Height;
					group.Container.Bounds = new Rectangle(position.X, position.Y + currHeight, layoutSize.Width, layoutSize.Height);
				}
				// Without GroupEntries the single group is the container itself; only the
				// checkboxes inside it are positioned.
				group.ApplyLayout(layedOutGroup.primaryLayoutData, layedOutGroup.secondaryLayoutData);
				currWidth = Math.Max(currWidth, layoutSize.Width);
				currHeight += (layoutSize.Height);
				totalHeight = Math.Max(totalHeight, currHeight);
				i++;
			}
			// The container's height becomes the total of all rows, so it grows or shrinks to fit
			// the chosen layout.
			checkboxContainer.Height = position.Y + totalHeight;
		}
	}
}
