/*
 * Builds a Windows Forms editor over one or more parallel DataSets. Each shared primitive value
 * gets a label and an editor bound to that value in every dataset. Each nested dataset gets a
 * group box with its own layout, and each vector of datasets gets a selector panel. Start checks
 * its inputs, lays everything out under read locks and then hooks the queue-empty event, where
 * deferred rebuilds run. Mutually exclusive keys become one combo box that switches the active key
 * and moves the current value to it. Controls are tagged with their keys so GetControl can find
 * them again, and Stop unwinds the selectors and nested layouts.
 */
namespace GaltaVan.LabAssistant.UI.DataSets
{
    
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using GaltaVan;
    using GaltaVan.DataSets;
    using GaltaVan.UI.Layouts;
    using GaltaVan.Util;
    using GaltaVan.Util.Event;
	using GaltaVan.Drawing;
	using GaltaVan.UI;
	using System.Text;
	using GaltaVan.LabAssistant.Core;
	using System.Windows.Forms;
	using System.Drawing;

    /// <summary>
    /// Settings that throw InvalidOperationException once started (Filter, Container,
    /// IncludeStdValues, IncludeMoreValues, Recurse, LayoutAction, IsReadonly, SetDataSets) must be
    /// set before Start. ZeroMargins, ValueTransfer and UseKeysForNames have no guard, but they
    /// only affect controls built later.
    /// </summary>
    public class DataSetLayout
    {
        /// <summary>
        /// Editor formats for float and integer values. The unit format is chosen only when the
        /// values share a non-empty unit and no common "format" info entry is present.
        /// </summary>
        public const string DEFAULT_FLOAT_FORMAT = "#####e";
        public const string DEFAULT_UNIT_FLOAT_FORMAT = "#####.p";
        public const string DEFAULT_INTEGER_FORMAT = "#";
        /// <summary>
        /// Default widths are counted in characters; setControlSize multiplies them by charWidth.
        /// For example, 15 characters at a charWidth of 7 gives 105 pixels before the base padding
        /// is added.
        /// </summary>
        public const int DEFAULT_TIME_WIDTH = 40;
        public const int DEFAULT_FLOAT_WIDTH = 15;
        public const int DEFAULT_INTEGER_WIDTH = 15;
        /// <summary>
        /// A negative width takes the other branch in setControlSize: the control gets a fixed 50
        /// pixels and a filled row template instead of a character-based width.
        /// </summary>
        public const int DEFAULT_STRING_WIDTH = -1;
        /// <summary>
        /// Width of each plus or minus button in characters, so a charWidth of 7 gives 28-pixel
        /// buttons. updateVectorButtons uses the same product to leave room for them.
        /// </summary>
        public const int PLUS_MINUS_WIDTH = 4;
        /// <summary>
        /// Provisional size for new panels and group boxes. Nested layouts with the Trim action
        /// shrink their height afterwards, and the "more" button is placed against the right edge
        /// of this width.
        /// </summary>
        private static int INITIAL_WIDTH = 1000;
        private const int INITIAL_HEIGHT = 1000;
        private const int VECTOR_COMBO_LEFT_MARGIN = 8;
        private const int GROUP_TEXT_LEFT = 10;
        private const int VECTOR_GROUP_VERTICAL_OFFSET = 4;
        /// <summary>
        /// Pixel padding added to the character-derived size of each editor kind. A checkbox is
        /// sized with 0 characters, so without width or height info it ends up exactly 16 by 16.
        /// </summary>
        private const int EDIT_BASE_WIDTH = 2 * 3;
        private const int EDIT_BASE_HEIGHT = 2 * 3;
        private const int COMBO_BASE_WIDTH = 2 * 3;
        private const int COMBO_BASE_HEIGHT = 2 * 3;
        private const int PICKER_BASE_WIDTH = 2 * 3;
        private const int PICKER_BASE_HEIGHT = 2 * 4;
        private const int CHECKBOX_BASE_WIDTH = 16;
        private const int CHECKBOX_BASE_HEIGHT = 16;

        /// <summary>
        /// Selects what a PlusMinusButton does when clicked: append a vector entry or remove the
        /// selected one.
        /// </summary>
        private const int BT_PLUS = 0;
        private const int BT_MINUS = 1;

        /// <summary>
        /// Row templates handed to the grid layout. Top-aligned rows are used for multi-line
        /// editors and centred rows for single-line ones. The templates built with true are chosen
        /// for controls whose width is negative.
        /// </summary>
        private static readonly GridRow DEFAULT_CENTERROW = new GridRow(GaltaVan.UI.VerticalAlignment.Center, false);
        private static readonly GridRow FILLED_CENTERROW = new GridRow(GaltaVan.UI.VerticalAlignment.Center, true);
        private static readonly GridRow DEFAULT_TOPROW = new GridRow(GaltaVan.UI.VerticalAlignment.Top, false);
        private static readonly GridRow FILLED_TOPROW = new GridRow(GaltaVan.UI.VerticalAlignment.Top, true);

        private Dictionary<string, Control> m_controls;

        /// <summary>
        /// Used by AddDataSets, which then supplies the datasets through SetDataSets and the
        /// container through the Container property.
        /// </summary>
        public DataSetLayout()
        {
        }

        /// <summary>
        /// A layout built this way is a root: its base datasets are its own datasets and its path
        /// is empty. Nested layouts replace both through SetBaseDataSets.
        /// </summary>
        public DataSetLayout(DataSet[] dataSets, Control container)
        {
            this.dataSets = dataSets;
            this.container = container;

            this.baseDataSets = dataSets;
            this.dataSetPath = "";
        }

        /// <summary>
        /// Wraps a single dataset into a one-element array so the rest of the class handles one or
        /// many datasets the same way.
        /// </summary>
        public DataSetLayout(DataSet dataSet, Control container)
        {
            this.dataSets = new DataSet[] { dataSet };
            this.container = container;

            this.baseDataSets = dataSets;
            this.dataSetPath = "";
        }

        /// <summary>
        /// Measured from the container font in LayoutDataSets, before any control is built.
        /// GroupComboBox.trim, setControlSize and the button placement all depend on these values
        /// having been set.
        /// </summary>
        private int charWidth;
        private int charHeight;
        private string moreText;
        private Size moreSize;

        /// <summary>
        /// One mutually exclusive group that GetGroupInfos accepted for layout. LayoutDataSets
        /// meets the group once for every member key, and the added flag makes sure addGroup builds
        /// it only the first time.
        /// </summary>
        private class GroupInfo
        {
            internal StringVectorValue valueKeyVector;
            internal bool added = false;

            internal GroupInfo(StringVectorValue valueKeyVector)
            {
                this.valueKeyVector = valueKeyVector;
            }

            /// <summary>
            /// Plain linear search with string equality over the group's keys; there is no ordering
            /// or hashing to rely on.
            /// </summary>
            internal bool contains(String key)
            {
                for (int i = 0; i < valueKeyVector.Count; i++)
                {
                    if ((valueKeyVector[i]).Equals(key))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// The filter is only handed on, to nested layouts and to MoreForm; nothing else in this
        /// class reads it.
        /// </summary>
        IMultiDataSetFilter filter;

		/// <summary>
		/// Like the other guarded settings, the filter is copied into nested layouts during Start.
		/// Changing it afterwards could not reach them, so the setter refuses.
		/// </summary>
		public IMultiDataSetFilter Filter
		{
			get
			{
				return filter;
			}
			set
			{
				if (started)
				{
					throw new System.InvalidOperationException(
						"Cannot change filter when layout has been started.");
				}
				this.filter = value;
			}
		}

        private DataSet[] dataSets;

        Control container;

        /// <summary>
        /// Defaults to false, so keys listed under "moreValues" appear only in layouts that opt in,
        /// such as the one behind a "more" button.
        /// </summary>
        bool includeMoreValues;

        /// <summary>
        /// When set, the next queue-empty event rebuilds the whole layout instead of refreshing the
        /// vector selectors.
        /// </summary>
        bool pendingUpdate;

        public Control Container
        {
            get
            {
                return container;
            }
            set
            {
                if (started)
                {
                    throw new System.InvalidOperationException(
                            "Cannot change layout container when layout has been started.");
                }

                container = value;
            }
        }

		/// <summary>
		/// When true, createPanel and the root layout in LayoutDataSets both get zero horizontal,
		/// top and bottom margins.
		/// </summary>
		private bool m_zeroMargins;

		public bool ZeroMargins
		{
			get
			{
				return m_zeroMargins;
			}
			set
			{
				m_zeroMargins = value;
			}
		}

		/// <summary>
		/// When true, GetIncludeValues uses "stdValues", or every key of the first dataset if that
		/// list is absent. When false, only "moreValues" keys can be shown.
		/// </summary>
		bool includeStdValues = true;

        public bool IncludeStdValues
        {
            get
            {
                return includeStdValues;
            }
            set
            {
                if (started)
                {
                    throw new System.InvalidOperationException(
                        "Cannot change include values when layout has been started.");
                }

                this.includeStdValues = value;
            }
        }


        /// <summary>
        /// Has the same started guard as IncludeStdValues because the key list is fixed during
        /// layout.
        /// </summary>
        public bool IncludeMoreValues
        {
            get
            {
                return includeMoreValues;
            }
            set
            {
                if (started)
                {
                    throw new System.InvalidOperationException(
                        "Cannot change include values when layout has been started.");
                }

                this.includeMoreValues = value;
            }
        }

        /// <summary>
        /// True only when every dataset has an info set containing "moreValues". For example, with
        /// two datasets where the second has no info, the result is false. An empty or null array
        /// also gives false.
        /// </summary>
        public bool HasMoreValues
        {
            get
            {
                if (dataSets != null
                        && dataSets.Length > 0)
                {
                    // Starts as true and drops to false on the first dataset that lacks the entry;
                    // the loop stops there.
                    bool hasOnlyMoreValues = true;
                    for (int i = 0; i < dataSets.Length; i++)
                    {
                        DataSet info = dataSets[i].getInfo();
                        if (info == null
                                || !info.exists(("moreValues")))
                        {
                            hasOnlyMoreValues = false;
                            break;
                        }
                    }

                    return hasOnlyMoreValues;
                }

                return false;
            }
        }

        /// <summary>
        /// When false, nested dataset and vector values are skipped entirely instead of being laid
        /// out as boxes or selectors.
        /// </summary>
        bool recurse = true;


        public bool Recurse
        {
            get
            {
                return recurse;
            }
            set
            {
                if (started)
                {
                    throw new System.InvalidOperationException(
                        "Cannot change recurse setting when layout has been started.");
                }

                this.recurse = value;
            }
        }


        /// <summary>
        /// MakeScrollable makes the container, or a wrapping panel, scroll. Nested layouts are
        /// switched to Trim so their boxes shrink to their contents.
        /// </summary>
        LayoutAction layoutAction = LayoutAction.MakeScrollable;

        public LayoutAction LayoutAction
        {
            get
            {
                return layoutAction;
            }
            set
            {
                if (started)
                {
                    throw new System.InvalidOperationException(
                        "Cannot change layout action when layout has been started.");
                }

                this.layoutAction = value;
            }
        }

        /// <summary>
        /// Copied into every editor as it is created, so a change takes effect only for controls
        /// built afterwards.
        /// </summary>
        ValueTransfer m_valueTransfer = ValueTransfer.OnLeaveOrReturn;

        public ValueTransfer ValueTransfer
        {
            get
            {
                return m_valueTransfer;
            }
            set
            {
                m_valueTransfer = value;
            }
        }

        /// <summary>
        /// Becomes ReadOnlyDefault on every editor, and it also prevents the plus and minus buttons
        /// from being added to vector selectors.
        /// </summary>
        bool isReadonly = false;

        public bool IsReadonly
        {
            get
            {
                return isReadonly;
            }
            set
            {
                if (started)
                {
                    throw new System.InvalidOperationException(
                        "Cannot change readonly when layout has been started.");
                }

                this.isReadonly = value;
            }
        }

        /// <summary>
        /// Handed to every editor, to the plus and minus buttons, to nested layouts and to
        /// MoreForm. It is not called directly by this class.
        /// </summary>
        AcceptEventHandler checkoutHandler;

        public void SetCheckout(AcceptEventHandler checkoutHandler)
        {
            this.checkoutHandler = checkoutHandler;
        }


        /// <summary>
        /// Only the first assignment also becomes the base datasets with an empty path. Later calls
        /// keep the existing base and path, and AddDataSets overrides them right after this call.
        /// </summary>
        public void SetDataSets(DataSet[] dataSets)
        {
            if (started)
            {
                throw new InvalidOperationException(
                    "Cannot change datasets when layout has been started.");
            }
            this.dataSets = dataSets;
            // A null base means no root has been recorded yet, so these datasets become the root.
            if (this.baseDataSets == null)
            {
                this.baseDataSets = dataSets;
                this.dataSetPath = "";
            }

        }

        public DataSet[] GetDataSets()
        {
            return dataSets;
        }

        bool useKeysForNames = false;

        public bool UseKeysForNames
        {
            get
            {
                return this.useKeysForNames;
            }
            set
            {
                this.useKeysForNames = value;
            }
        }

        /// <summary>
        /// The root datasets and the path from them to this layout's datasets. AddDataSets joins
        /// keys with dots and LayoutVectorEntry appends "[index]". For example, the nested key "a"
        /// gives "a", and key "b" inside that gives "a.b".
        /// </summary>
        private DataSet[] baseDataSets;
        private string dataSetPath;

        internal void SetBaseDataSets(DataSet[] baseDataSets,
                                        string dataSetPath)
        {
            this.baseDataSets = baseDataSets;
            this.dataSetPath = dataSetPath;
        }

        /// <summary>
        /// Set by Start and cleared by Stop. Every guarded setter checks it.
        /// </summary>
        bool started = false;

        /// <summary>
        /// A second call does nothing. If no container is set, or the datasets are missing or
        /// empty, it throws before any state changes.
        /// </summary>
        public void Start()
        {
            if (!started)
            {
                if (container == null)
                {
                    throw new System.InvalidOperationException(
                        "No container has been assigned for this layout.");
                }
                if (dataSets == null || dataSets.Length == 0)
                {
                    throw new System.InvalidOperationException(
                        "No datasets have been assigned for this layout.");
                }

                // Set before LayoutDataSets, so nested layouts and controls built during layout
                // already see this layout as started.
                started = true;
                // Disposing the container stops the layout, so the subscriptions and nested
                // layouts do not outlive their controls.
                container.Disposed += new EventHandler(this.container_Disposed);
                LayoutDataSets();
				// Hooked only after the first layout has finished, so deferred updates never run
				// on a half-built layout.
				MainThreadListener.QueueEmpty += new EventHandler(this.MainThreadListener_QueueEmpty);
            }
        }

        /// <summary>
        /// Does nothing unless started. Stops every vector selector's nested layout without
        /// disposing its box, then stops every nested dataset layout, and clears both lists so a
        /// later Start rebuilds them.
        /// </summary>
        public void Stop()
        {
            if (started)
            {
                started = false;
                // A new delegate for the same target and method compares equal, so this removes
                // the handler that Start added.
                MainThreadListener.QueueEmpty -= new EventHandler(
                                                this.MainThreadListener_QueueEmpty);

                for (int i = 0; i < vectorComboBoxes.Count; i++)
                {
                    VectorComboBox comboBox = (VectorComboBox)vectorComboBoxes[i];
                    comboBox.StopLayout(false);
                }
                vectorComboBoxes.Clear();

                for (int i = 0; i < subLayouts.Count; i++)
                {
                    DataSetLayout layout = (DataSetLayout)subLayouts[i];
                    layout.Stop();
                }
                subLayouts.Clear();
            }
        }

        /// <summary>
        /// Nested layouts created by AddDataSets. Stop needs them here because nothing else holds
        /// them.
        /// </summary>
        ArrayList subLayouts = new ArrayList();
        /// <summary>
        /// Calls Stop first, then detaches itself from the now-disposed container.
        /// </summary>
        private void container_Disposed(object source, EventArgs e)
        {
            Stop();
            container.Disposed -= new EventHandler(this.container_Disposed);
        }

        /// <summary>
        /// Runs when the queue is empty. A full pending rebuild takes priority; otherwise only the
        /// selectors whose subscribed vectors reported a change are refreshed, which batches many
        /// value changes into one rebuild.
        /// </summary>
        private void MainThreadListener_QueueEmpty(object source, EventArgs e)
        {
            if (pendingUpdate)
            {
                LayoutDataSets();
            }
            else
            {
                for (int i = 0; i < vectorComboBoxes.Count; i++)
                {
                    VectorComboBox comboBox =
                            (VectorComboBox)vectorComboBoxes[i];
                    if (comboBox.pendingUpdate)
                    {
                        UpdateVectors(comboBox);
                    }
                }
            }
        }

		/// <summary>
		/// Creates a two-column grid, name on the left and editor on the right, inside a new panel
		/// appended to the container. The panel grows only in height. LayoutDataSets creates one
		/// lazily, when the first primitive or group needs it.
		/// </summary>
		private GridFlowLayout createPanel(Control container)
        {
				Panel panel = new Panel();
				GridFlowLayout rootLayout = new GridFlowLayout();
				rootLayout.Target = panel;
				rootLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Center;
				rootLayout.MinColumns = 2;
				rootLayout.MaxColumns = 2;
				// Trimming lets each label and editor keep its own measured size instead of being
				// stretched to the cell.
				rootLayout.TrimChildren = true;
				rootLayout.AutoResizeTarget = AutoResize.Height;

				// Same zero-margin rule as the root layout, applied to each two-column panel.
				if (m_zeroMargins)
				{
					rootLayout.HorizontalMargin = 0;
					rootLayout.TopMargin = 0;
					rootLayout.BottomMargin = 0;
				}

				// Added at once, so panels stack in the container in creation order, between any
				// group boxes and vector panels.
				container.Controls.Add(panel);

			return rootLayout;
        }

        /// <summary>
        /// Every vector selector created by AddVectors. Stop visits them, and the queue-empty
        /// handler scans them for pending updates.
        /// </summary>
        ArrayList vectorComboBoxes = new ArrayList();

        /// <summary>
        /// One item of a GroupComboBox. Either text may be null, and which one is null decides what
        /// OnDrawItem and trim show for the item.
        /// </summary>
        private class ExclusiveValueEntry
        {
            internal string key;
            internal string labelText;
            internal string unitText;

            internal ExclusiveValueEntry(string key,
                                            string labelText,
                                            string unitText)
            {
                this.key = key;
                this.labelText = labelText;
                this.unitText = unitText;
            }
        }

        /// <summary>
        /// Selector for a mutually exclusive group. In label mode it stands in the name column and
        /// shows names. Otherwise it serves as the editor's unit viewer and shows units. It keeps
        /// the editor and its row so an update method can swap the editor in place.
        /// </summary>
        private class GroupComboBox : System.Windows.Forms.ComboBox, GaltaVan.UI.IUnitViewer
        {
            private DataSetLayout owner;
            private int labelWidth;
            private int unitWidth;
            private int dropDownWidth;

            private bool isLabel = false;
			internal GridFlowLayout layout;
            internal RichTextLabel label;
            internal Control editCtrl;
            /// <summary>
            /// Row of the editor in the grid, recorded as the last row after the editor is added.
            /// The update methods pass it to setControlSize so that row's template is overwritten
            /// rather than a new row appended.
            /// </summary>
            internal int indexRow;

            /// <summary>
            /// Key that is currently active. It is null when no member was active at layout time,
            /// and updateMutuallyExclusiveValue compares against it to ignore reselecting the same
            /// key.
            /// </summary>
            internal string currentKey;
            /// <summary>
            /// The group's keys in order, in the same order as Items, so an item's index matches
            /// its key's index.
            /// </summary>
            internal StringVectorValue groupKeys;

            /// <summary>
            /// Text drawn in front of every unit. SetPrefix replaces a null prefix with the empty
            /// string, so drawing never has to check for null.
            /// </summary>
            private string prefixStr = "";
            private RichText richText = new RichText();

            internal GroupComboBox(DataSetLayout owner)
            {
                this.owner = owner;
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
                DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            }

            internal void setIsLabel(bool isLabel)
            {
                this.isLabel = isLabel;
            }

            internal bool getIsLabel()
            {
                return isLabel;
            }

            /// <summary>
            /// Intentionally empty: the unit text comes from the items, and only the prefix
            /// supplied through SetPrefix changes what is drawn.
            /// </summary>
            public void SetUnit(string unitStr)
            {
            }

            /// <summary>
            /// Invalidate forces a repaint so the new prefix appears right away.
            /// </summary>
            public void SetPrefix(string prefixStr)
            {
                if (prefixStr == null)
                {
                    this.prefixStr = "";
                }
                else
                {
                    this.prefixStr = prefixStr;
                }

                this.Invalidate();
            }

            /// <summary>
            /// Measures every item's label and unit with RichText. The closed box is the width of
            /// its own column plus 24 pixels, and the drop-down fits label, a gap of one character,
            /// a dash and the unit. Example: label 60, unit 20, charWidth 7 and dash 8 give a
            /// drop-down width of 99.
            /// </summary>
            internal void trim()
            {
                using (Graphics graphics = this.CreateGraphics())
                {
                    this.labelWidth = 0;
                    this.unitWidth = 0;
                    int labelHeight = 0;
                    richText.setDefaultFont(this.Font);
                    Size size = new Size();
                    for (int i = 0; i < this.Items.Count; i++)
                    {
                        ExclusiveValueEntry item = (ExclusiveValueEntry)this.Items[i];
                        if (item.labelText != null)
                        {
                            richText.setText(item.labelText);
                            size = richText.calculateSize(graphics, 0);
                            this.labelWidth = System.Math.Max(this.labelWidth, size.Width);
                            labelHeight = System.Math.Max(labelHeight, size.Height);
                        }
                        if (item.unitText != null)
                        {
                            // Units are measured with a leading "M", so the unit column width
                            // includes that character's width as well.
                            richText.setText("M" + item.unitText);
                            size = richText.calculateSize(graphics, 0);
                            this.unitWidth = System.Math.Max(unitWidth, size.Width);
                            labelHeight = System.Math.Max(labelHeight, size.Height);
                        }
                    }
                    // Both texts exist only when units differ and names differ. The dropped-down
                    // list then shows both columns, so it needs room for the tab-separated pair.
                    if (this.labelWidth > 0
                            && this.unitWidth > 0)
                    {
                        richText.setText("- ");
                        size = richText.calculateSize(graphics, 0);
                        int dashWidth = size.Width;
                        this.dropDownWidth = this.labelWidth
                                + owner.charWidth
                                + dashWidth + this.unitWidth + 4;
                    }
                    else if (this.isLabel)
                    {
                        this.dropDownWidth = this.labelWidth + 4;
                    }
                    else
                    {
                        this.dropDownWidth = this.unitWidth + 4;
                    }

                    // The closed box shows a single column, so only that column's width sets the
                    // control width; the 24 extra pixels are added to it.
                    if (this.isLabel)
                    {
                        this.Width = this.labelWidth + 24;
                    }
                    else
                    {
                        this.Width = this.unitWidth + 24;
                    }
                    this.ItemHeight = labelHeight;
                    this.DropDownWidth = this.dropDownWidth;
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
            }

            /// <summary>
            /// Setting SelectedIndex in addGroup also lands here. By then currentKey already equals
            /// the selected key, or nothing is selected, so that first call changes nothing.
            /// </summary>
            protected override void OnSelectedIndexChanged(EventArgs e)
            {
                base.OnSelectedIndexChanged(e);
                try
                {
                    // DataSetExceptions from the switch are reported through Unexpected.exception
                    // instead of escaping the UI event.
                    owner.updateMutuallyExclusiveValue(this);
                }
                catch (DataSetException de)
                {
                    GaltaVan.Util.Unexpected.exception(de);
                }
            }

            /// <summary>
            /// Builds an RTF string for RichText. In the drop-down list an item shows its own
            /// column, a tab, " - " and the other column. The closed edit area shows only its own
            /// column.
            /// </summary>
            protected override void OnDrawItem(DrawItemEventArgs die)
            {

                die.DrawBackground();
                if (die.Index >= 0)
                {
                    ExclusiveValueEntry entry = (ExclusiveValueEntry)Items[die.Index];
                    StringBuilder rtf = new StringBuilder();
                    // The tab stop is given in twips, RTF's unit. Pixels are scaled by 1440/96: a
                    // label width of 60 and a charWidth of 7 give (67*1440)/96 = 1005, written as
                    // "\tx1005 ".
                    if (isLabel)
                    {
                        if (die.State != DrawItemState.ComboBoxEdit
                                && entry.unitText != null)
                        {
                            // The prefix is placed directly before the unit so it reads as part of
                            // the unit symbol.
                            rtf.Append(@"\tx" + (((labelWidth + owner.charWidth) * 1440) / 96) + " ");
                            if (entry.labelText != null)
                            {
                                rtf.Append(entry.labelText);
                            }

                            rtf.Append(@"\tab - ");
                            rtf.Append(prefixStr);
                            rtf.Append(entry.unitText);

                        }
                        else if (entry.labelText != null)
                        {
                            rtf.Append(entry.labelText);
                        }
                    }
                    else
                    {
                        // Unit-viewer mode mirrors the label branch: units come first, and names
                        // follow after the tab.
                        if (die.State != DrawItemState.ComboBoxEdit
                                && entry.labelText != null)
                        {
                            rtf.Append(@"\tx" + (((unitWidth + owner.charWidth) * 1440) / 96) + " ");
                            if (entry.unitText != null)
                            {
                                rtf.Append(prefixStr);
                                rtf.Append(entry.unitText);
                            }
                            rtf.Append(@"\tab - ");
                            rtf.Append(entry.labelText);
                        }
                        else if (entry.unitText != null)
                        {
                            rtf.Append(prefixStr);
                            rtf.Append(entry.unitText);
                        }
                    }

                    richText.setDefaultFont(this.Font);
                    richText.setText(rtf.ToString());
                    richText.draw(die.Graphics, die.Bounds.X, die.Bounds.Y, 0, 0);
                }
                die.DrawFocusRectangle();
            }
        }

        /// <summary>
        /// One item in a vector selector. Its text comes from the live name editor if one is
        /// attached. Otherwise it comes from the name values when all datasets agree, and otherwise
        /// a numbered placeholder is used.
        /// </summary>
        private class VectorEntry
        {
            private ComboBox owner;
            internal GaltaVan.DataSets.StringValue[] nameValues;
            private SubscriberTextEdit nameEdit;
            private int index;
            EventHandler nameEdit_textChangedHandler;

            internal VectorEntry(ComboBox owner,
                                    GaltaVan.DataSets.StringValue[] nameValues,
                                    int index)
            {
                this.owner = owner;
                this.nameValues = nameValues;
                this.index = index;

                nameEdit_textChangedHandler =
                                        new EventHandler(nameEdit_textChanged);
            }

            /// <summary>
            /// Moves the TextChanged hook from the previous editor to the new one, so typing a name
            /// repaints the selector. Passing null only detaches the hook.
            /// </summary>
            internal void setNameEdit(SubscriberTextEdit edit)
            {
                if (nameEdit != null)
                {
                    nameEdit.TextChanged -= nameEdit_textChangedHandler;
                }
                nameEdit = edit;
                if (nameEdit != null)
                {
                    nameEdit.TextChanged += nameEdit_textChangedHandler;
                }
            }

            private void nameEdit_textChanged(object source, EventArgs e)
            {
                owner.Invalidate();
            }

            /// <summary>
            /// Example: the entry at index 2 with names "A" and "B" in two datasets disagrees, so
            /// the result is "Unnamed 3". An empty name gives the same placeholder.
            /// </summary>
            public string Text
            {
                get
                {
                    string text = null;
                    if (nameEdit != null)
                    {
                        text = nameEdit.Text;
                    }
                    else if (nameValues != null)
                    {
                        for (int i = 0; i < nameValues.Length; i++)
                        {
                            string nextText = nameValues[i].Get();
                            if (i == 0)
                            {
                                text = nextText;
                            }
                            else if (!string.Equals(nextText, text))
                            {
                                text = null;
                                break;
                            }
                        }
                    }

                    if (text != null && text.Length > 0)
                    {
                        return text;
                    }
                    else
                    {
                        // The displayed number is the index plus one, so the first entry reads 1.
                        return "Unnamed " + (index + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Selector over parallel VectorValues. Each selection rebuilds a nested DataSetLayout in a
        /// group box below it. Changes to the vectors only set pendingUpdate; the owner's
        /// queue-empty handler then calls UpdateVectors.
        /// </summary>
        private class VectorComboBox
                                    : ComboBox, ValueSubscriber, IEventListener
        {
            private DataSetLayout owner;
            internal Panel panel;

            internal DataSetLayout dataSetLayout;
            internal MoreButton moreButton;
            internal PlusMinusButton plusButton;
            internal PlusMinusButton minusButton;


            internal string name;
            internal VectorValue[] vectors;
            private bool started = false;
            internal bool pendingUpdate = false;

            /// <summary>
            /// Index of the entry whose name editor is currently hooked, so LayoutVectorEntry can
            /// detach it. UpdateVectors resets it to -1 after clearing the items.
            /// </summary>
            internal int prevIndex = -1;
            /// <summary>
            /// Index that the next UpdateVectors should select instead of the current one.
            /// addVectorEntry sets it to the position of the entry it appended.
            /// </summary>
            internal int pendingIndex = -1;

            internal VectorComboBox(DataSetLayout owner)
            {
                this.owner = owner;
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
                DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            }

            /// <summary>
            /// dataSetLayout must be assigned first. LayoutVectorEntry does this before calling.
            /// Subscriptions go through MainThreadListener wrappers, and the nested layout is
            /// started afterwards.
            /// </summary>
            internal void StartLayout()
            {
                if (!started)
                {
                    for (int i = 0; i < vectors.Length; i++)
                    {
                        // Each vector is subscribed to, so a change to any one of them marks the
                        // selector for refresh.
                        vectors[i].subscribe(new MainThreadListener(this));
                    }
                    dataSetLayout.Start();

                    started = true;
                }
            }

            /// <summary>
            /// Stops the nested layout, then unsubscribes from the vectors. When disposeContainer
            /// is true it also disposes the nested group box; LayoutVectorEntry uses this to remove
            /// the old box before adding the next one.
            /// </summary>
            internal void StopLayout(bool disposeContainer)
            {
                if (started)
                {
                    if (dataSetLayout != null)
                    {
                        dataSetLayout.Stop();
                    }
                    for (int i = 0; i < vectors.Length; i++)
                    {
                        vectors[i].unSubscribe(this);
                    }
                    if (dataSetLayout != null)
                    {
                        if (disposeContainer)
                        {
                            // Disposing the box also removes it from its panel, which clears room
                            // for the replacement box.
                            dataSetLayout.Container.Dispose();
                        }
                    }
                    started = false;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    StopLayout(false);
                }
                base.Dispose(disposing);
            }

            protected override void OnDrawItem(DrawItemEventArgs die)
            {
                die.DrawBackground();
                if (die.Index >= 0)
                {
                    die.Graphics.DrawString(((VectorEntry)Items[die.Index]).Text, this.Font,
                                    new SolidBrush(ForeColor), die.Bounds);
                }
                die.DrawFocusRectangle();
            }

            /// <summary>
            /// Every selection change rebuilds the nested box for the newly selected entry.
            /// </summary>
            protected override void OnSelectedIndexChanged(EventArgs e)
            {
                base.OnSelectedIndexChanged(e);
                owner.LayoutVectorEntry(this);
            }

            public void initialValue(Value value)
            {
            }
            public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time)
            {
            }

            /// <summary>
            /// Only marks the selector as pending. The rebuild waits for the queue-empty event, so
            /// several changes to the same vectors lead to a single refresh.
            /// </summary>
            public void valueChanged(Value value, ValueChange change, AbsTime time)
            {
                if (value is VectorValue)
                {
                    for (int i = 0; i < vectors.Length; i++)
                    {
                        if (value == vectors[i])
                        {
                            // Values from other sources are ignored; only these vectors mark the
                            // selector.
                            pendingUpdate = true;
                            break;
                        }
                    }
                }
            }
        }

        private GridFlowLayout m_currentRootLayout;

        /// <summary>
        /// Returns the integer at path only when every value has info holding it, none is null, and
        /// all are equal; otherwise it returns null. Example: widths 20 and 20 give the first
        /// CInteger; 20 and 30, or one missing, give null.
        /// </summary>
        private static CInteger GetCommonInfoInt(Value[] vals, string path)
        {
            if (vals == null || vals.Length == 0)
            {
                return null;
            }
            CInteger commonVal = null;

            for (int i = 0; i < vals.Length; i++)
            {
                DataSet info = vals[i].getInfo();

                if (info == null || !info.exists(path))
                {
                    return null;
                }
                else
                {
                    CInteger nextVal = info.getInteger(path);
                    if (nextVal == null)
                    {
                        return null;
                    }

                    // The first value sets the reference, and each later one must match it by
                    // intValue.
                    if (i == 0)
                    {
                        commonVal = nextVal;
                    }
                    else if (commonVal.intValue() != nextVal.intValue())
                    {
                        return null;
                    }
                }
            }
            return commonVal;
        }

        /// <summary>
        /// String version of GetCommonInfoInt. It uses ordinal string equality, and a single
        /// missing, null or different entry gives null.
        /// </summary>
        private static string GetCommonInfoString(Value[] vals, string path)
        {
            if (vals == null || vals.Length == 0)
            {
                return null;
            }
            string commonVal = null;

            for (int i = 0; i < vals.Length; i++)
            {
                DataSet info = vals[i].getInfo();

                if (info == null || !info.exists(path))
                {
                    return null;
                }
                else
                {
                    string nextVal = info.getString(path);
                    if (nextVal == null)
                    {
                        return null;
                    }
                    if (i == 0)
                    {
                        commonVal = nextVal;
                    }
                    else if (!string.Equals(commonVal, nextVal))
                    {
                        return null;
                    }
                }
            }
            return commonVal;
        }

        /// <summary>
        /// Every value must be a ReadOnlyFloatValue with the same non-null Unit. Any other value
        /// type, any null unit or a mismatch gives null, and so does a null or empty array.
        /// </summary>
        public static string GetCommonUnit(Value[] vals)
        {
            if (vals == null || vals.Length == 0)
            {
                return null;
            }
            string commonVal = null;

            for (int i = 0; i < vals.Length; i++)
            {
                ReadOnlyFloatValue val = vals[i] as ReadOnlyFloatValue;
                if (val == null)
                {
                    return null;
                }
                string nextVal = val.Unit;
                if (nextVal == null)
                {
                    return null;
                }
                if (i == 0)
                {
                    commonVal = nextVal;
                }
                else if (!string.Equals(commonVal, nextVal))
                {
                    return null;
                }
            }
            return commonVal;
        }

        /// <summary>
        /// Works out the pixel size in steps. The width and height in characters are replaced by
        /// positive common "width" or "height" info. A height above 1 is kept only for text edits,
        /// which become multi-line. Then the row template is chosen and the base padding is added.
        /// Example: width 15, charWidth 7, charHeight 14 gives 111 by 20.
        /// </summary>
        private void setControlSize(Control control,
                                        GridFlowLayout layout,
                                        int width, int height,
                                        int indexRow)
        {
            int baseWidth;
            int baseHeight;
            Value[] vals;
            // SubscriberEdit is tested before SubscriberTextEdit, and a plain ComboBox has no
            // values, so combos never get size info overrides.
            if (control is SubscriberEdit)
            {
                baseWidth = EDIT_BASE_WIDTH;
                baseHeight = EDIT_BASE_HEIGHT;
                vals = ((SubscriberEdit)control).GetDataSetValues(true);
            }
            else if (control is SubscriberTextEdit)
            {
                baseWidth = EDIT_BASE_WIDTH;
                baseHeight = EDIT_BASE_HEIGHT;
                vals = ((SubscriberTextEdit)control).GetDataSetValues(true);
            }
            else if (control is ComboBox)
            {
                baseWidth = COMBO_BASE_WIDTH;
                baseHeight = COMBO_BASE_HEIGHT;
                vals = null;
            }
            else if (control is SubscriberDateTimePicker)
            {
                baseWidth = PICKER_BASE_WIDTH;
                baseHeight = PICKER_BASE_HEIGHT;
                vals = ((SubscriberDateTimePicker)control).GetDataSetValues(true);
            }
            else if (control is SubscriberCheckbox)
            {
                baseWidth = CHECKBOX_BASE_WIDTH;
                baseHeight = CHECKBOX_BASE_HEIGHT;
                vals = ((SubscriberCheckbox)control).GetDataSetValues(true);
            }
            else
            {
                baseWidth = 0;
                baseHeight = 0;
                vals = null;
            }

            // Info sizes must be the same in every dataset to count. Zero or negative entries are
            // ignored.
            CInteger widthEntry = GetCommonInfoInt(vals, "width");
            CInteger heightEntry = GetCommonInfoInt(vals, "height");

            if (widthEntry != null && widthEntry.intValue() > 0)
            {
                width = widthEntry.intValue();
            }
            if (heightEntry != null && heightEntry.intValue() > 0)
            {
                height = heightEntry.intValue();
            }
            // Only a SubscriberTextEdit can show several lines. Every other control is clamped to
            // one line, so it gets a centred row.
            if (height > 1)
            {
                if (control is SubscriberTextEdit)
                {
                    ((SubscriberTextEdit)control).Multiline = true;
                }
                else
                {
                    height = 1;
                }
            }

            // The row is added, or replaced when indexRow points to an existing row. This keeps
            // the grid's row list the same length as its label-and-editor pairs.
            if (width >= 0)
            {
                width *= charWidth;

                if (indexRow < 0)
                {
                    layout.addRow(height > 1 ? DEFAULT_TOPROW
                                                : DEFAULT_CENTERROW);
                }
                else
                {
                    layout.Rows[indexRow] = height > 1 ? DEFAULT_TOPROW
                                                : DEFAULT_CENTERROW;
                }
            }
            else
            {
                // A negative width means the control should fill its row, so only a nominal 50
                // pixels is set and the filled template is used.
                width = 50;

                if (indexRow < 0)
                {
                    layout.addRow(height > 1 ? FILLED_TOPROW
                                                : FILLED_CENTERROW);
                }
                else
                {
                    layout.Rows[indexRow] = height > 1 ? FILLED_TOPROW
                                                : FILLED_CENTERROW;
                }
            }

            // The height is converted to pixels only now, after it was used to pick the row
            // template in lines rather than pixels.
            height *= charHeight;

            // SubscriberEdit is sized through setEditSize instead of Size.
            if (control is SubscriberEdit)
            {
                ((SubscriberEdit)control).setEditSize(baseWidth + width,
                                                      baseHeight + height);
            }
            else
            {
                control.Size = new Size(baseWidth + width,
                                                          baseHeight + height);
            }
        }

        /// <summary>
        /// Passes -1, so setControlSize appends a new row instead of overwriting one.
        /// </summary>
        private void setControlSize(Control control,
                                        GridFlowLayout layout,
                                        int width, int height)
        {
            this.setControlSize(control, layout, width, height, -1);
        }

        /// <summary>
        /// The new editor takes over the old one's location, z-order position and tab index, so
        /// focus order and drawing order stay as they were. The old editor is then disposed and the
        /// group points at the new one. The old editor must still have a parent.
        /// </summary>
        private static void replaceControl(GroupComboBox groupComboBox,
                                            Control edit)
        {
            Control oldEdit = groupComboBox.editCtrl;
            Control owner = oldEdit.Parent;

            edit.Location = oldEdit.Location;

            owner.Controls.Add(edit);
            // Child order in the Controls collection is what the grid lays out, so the new control
            // takes the old control's exact slot.
            owner.Controls.SetChildIndex(edit, owner.Controls.GetChildIndex(oldEdit));
            edit.TabIndex = groupComboBox.editCtrl.TabIndex;

            oldEdit.Dispose();
            groupComboBox.editCtrl = edit;
        }

        /// <summary>
        /// Decides whether a value gets a label and editor. Every other type, such as a nested
        /// dataset or a vector, is handled separately by LayoutDataSets.
        /// </summary>
        private static bool isPrimitive(Value val)
        {
            int valueType = val.getType().Type;

            return valueType == DataType.INTEGER
                    || valueType == DataType.FLOAT
                    || valueType == DataType.TIME
                    || valueType == DataType.STRING
                    || valueType == DataType.BOOLEAN;
        }

        /// <summary>
        /// Puts a label, or the group combo, in the name column, then a date and time picker in the
        /// editor column.
        /// </summary>
        private Control addTime(string name, Value[] vals,
                        GridFlowLayout layout, GroupComboBox groupComboBox)
        {
            if (groupComboBox != null)
            {
                layout.Target.Controls.Add(groupComboBox);
            }
            else
            {
                Label label = new Label();
                label.Text = name;
                layout.Target.Controls.Add(label);
            }

            SubscriberDateTimePicker edit = new SubscriberDateTimePicker();
            // Common "maxTimeBase" and "precision" info are cast to TimeBase; they are applied
            // only when all datasets agree.
            CInteger maxTimeBase = GetCommonInfoInt(vals, "maxTimeBase");
            CInteger precision = GetCommonInfoInt(vals, "precision");
            if (maxTimeBase != null)
            {
                edit.MaxTimeBase = (TimeBase)maxTimeBase.intValue();
            }
            if (precision != null)
            {
                edit.Precision = (TimeBase)precision.intValue();
            }

            edit.SetDataSetValues(vals);
            edit.Subscribe = true;
            edit.ReadOnlyDefault = isReadonly;
            edit.ValueTransfer = m_valueTransfer;

            layout.Target.Controls.Add(edit);
            this.setControlSize(edit, layout, DEFAULT_TIME_WIDTH, 1);

            return edit;
        }

        /// <summary>
        /// The group combo occupies the name column only in label mode. Otherwise a RichTextLabel
        /// shows the name and the combo is attached to the editor as its unit viewer.
        /// </summary>
        private Control addFloat(string name, Value[] vals, GridFlowLayout layout,
                                        GroupComboBox groupComboBox)
        {
            // With no group, or in unit-viewer mode, a RichTextLabel is created. Its RTF property
            // receives the name, so a name can carry rich-text formatting.
            if (groupComboBox != null && groupComboBox.getIsLabel())
            {
                layout.Target.Controls.Add(groupComboBox);
            }
            else
            {
                GaltaVan.UI.RichTextLabel label = new RichTextLabel();
                label.WordWrap = false;
                label.RTF = name;
                layout.Target.Controls.Add(label);
                if (groupComboBox != null)
                {
                    groupComboBox.label = label;
                }
            }


            SubscriberEdit edit = new SubscriberEdit();

            edit.SetDataSetValues(vals);
            edit.Subscribe = true;
            edit.ValueTransfer = m_valueTransfer;
            edit.ReadOnlyDefault = isReadonly;
            edit.SetCheckout(checkoutHandler);

            // The combo becomes the unit viewer only when it is not already showing names.
            if (groupComboBox != null && !groupComboBox.getIsLabel())
            {
                edit.SetUnitViewer(groupComboBox);
            }
            // The format is chosen in priority order: an explicit common "format", then the unit
            // format when a shared non-empty unit exists, then the plain float default.
            string format = DEFAULT_FLOAT_FORMAT;
            string valFormat = GetCommonInfoString(vals, "format");
            if (valFormat != null && valFormat.Length > 0)
            {
                format = valFormat;
            }
            else
            {
                string unit = GetCommonUnit(vals);
                if (unit != null && unit.Length > 0)
                {
                    format = DEFAULT_UNIT_FLOAT_FORMAT;
                }
            }
            edit.Format = format;

            this.setControlSize(edit, layout, DEFAULT_FLOAT_WIDTH, 1);
            layout.Target.Controls.Add(edit);

            if (groupComboBox != null)
            {
                groupComboBox.editCtrl = edit;
                // setControlSize has just appended the row for this label and editor, so the last
                // index is this editor's row.
                groupComboBox.indexRow = layout.getRowCount() - 1;
            }
            return edit;
        }

        /// <summary>
        /// Rebuilds a group's editor after the active key changes to a float. An existing
        /// SubscriberEdit is rebound to the new values; any other editor is replaced in place.
        /// Layout is suspended so the grid rearranges only once.
        /// </summary>
        private Control updateFloat(string name, Value[] vals,
                        GridFlowLayout layout, GroupComboBox groupComboBox)
        {
            Control oldEdit = groupComboBox.editCtrl;
            Control owner = layout.Target;
            owner.SuspendLayout();
            // The separate label exists only in unit-viewer mode, so only then does it need the
            // new key's name.
            if (!groupComboBox.getIsLabel())
            {
                GaltaVan.UI.RichTextLabel label = groupComboBox.label;
                label.RTF = name;
            }

            // replace records whether a new editor must be swapped into the old one's slot after
            // it has been configured and sized.
            bool replace = false;
            SubscriberEdit edit;
            if (oldEdit is SubscriberEdit)
            {
                edit = (SubscriberEdit)oldEdit;
            }
            else
            {
                edit = new SubscriberEdit();
                replace = true;
            }

            edit.SetDataSetValues(vals);
            edit.Subscribe = true;
            edit.ValueTransfer = m_valueTransfer;
            edit.ReadOnlyDefault = isReadonly;
            edit.SetCheckout(checkoutHandler);

            if (!groupComboBox.getIsLabel())
            {
                edit.SetUnitViewer(groupComboBox);
            }
            string format = DEFAULT_FLOAT_FORMAT;
            string valFormat = GetCommonInfoString(vals, "format");
            if (valFormat != null && valFormat.Length > 0)
            {
                format = valFormat;
            }
            else
            {
                string unit = GetCommonUnit(vals);
                if (unit != null && unit.Length > 0)
                {
                    format = DEFAULT_UNIT_FLOAT_FORMAT;
                }
            }
            edit.Format = format;

            this.setControlSize(edit, layout, DEFAULT_FLOAT_WIDTH, 1,
                                    groupComboBox.indexRow);
            if (replace)
            {
                replaceControl(groupComboBox, edit);
            }

            owner.ResumeLayout();
            return edit;
        }


        /// <summary>
        /// Every value must carry enums for an enum combo box to be used; a single value without
        /// them gives a numeric edit. Each value is cast to IntegerValue, so all of them must be
        /// integers.
        /// </summary>
        private Control addInteger(string name, Value[] vals, GridFlowLayout layout,
                                        GroupComboBox groupComboBox)
        {
            if (groupComboBox != null)
            {
                layout.Target.Controls.Add(groupComboBox);
            }
            else
            {
                Label label = new Label();
                label.Text = name;
                layout.Target.Controls.Add(label);
            }

            bool hasEnums = true;

            // Enums are checked on every dataset's value, not just the first.
            for (int i = 0; i < vals.Length; i++)
            {
                if (!((IntegerValue)vals[i]).hasEnums())
                {
                    hasEnums = false;
                    break;
                }
            }
            if (hasEnums)
            {
                SubscriberComboBox combo = new SubscriberComboBox();
                combo.SetDataSetValues(vals);
                combo.Subscribe = true;
                this.setControlSize(combo, layout, DEFAULT_STRING_WIDTH, 1);
                combo.ValueTransfer = m_valueTransfer;
                combo.ReadOnlyDefault = isReadonly;
                combo.SetCheckout(checkoutHandler);

                layout.Target.Controls.Add(combo);
                return combo;
            }
            else
            {
                SubscriberEdit edit = new SubscriberEdit();
                edit.SetDataSetValues(vals);
                edit.Subscribe = true;
                edit.Format = DEFAULT_INTEGER_FORMAT;
                edit.ValueTransfer = m_valueTransfer;
                edit.ReadOnlyDefault = isReadonly;
                edit.SetCheckout(checkoutHandler);

                this.setControlSize(edit, layout, DEFAULT_INTEGER_WIDTH, 1);
                layout.Target.Controls.Add(edit);
                return edit;
            }
        }

        /// <summary>
        /// A non-empty common "history" entry turns the editor into a combo box; otherwise a text
        /// edit is used. Both get the negative default width, so they fill their row.
        /// </summary>
        private Control addString(string name, Value[] vals, GridFlowLayout layout,
                                        GroupComboBox groupComboBox)
        {
            if (groupComboBox != null)
            {
                layout.Target.Controls.Add(groupComboBox);
            }
            else
            {
                GaltaVan.UI.RichTextLabel label = new RichTextLabel();
                label.WordWrap = false;
                label.RTF = name;
                layout.Target.Controls.Add(label);
                if (groupComboBox != null)
                {
                    groupComboBox.label = label;
                }
            }

            // The history entry must be non-empty and the same in all datasets for the combo to be
            // used.
            string valHistory = GetCommonInfoString(vals, "history");

            if (valHistory != null && valHistory.Length > 0)
            {
                SubscriberComboBox combo = new SubscriberComboBox();
                combo.SetDataSetValues(vals);
                combo.Subscribe = true;
                combo.ValueTransfer = m_valueTransfer;
                combo.ReadOnlyDefault = isReadonly;
                combo.SetCheckout(checkoutHandler);

                this.setControlSize(combo, layout, DEFAULT_STRING_WIDTH, 1);

                layout.Target.Controls.Add(combo);

                if (groupComboBox != null)
                {
                    groupComboBox.editCtrl = combo;
                    groupComboBox.indexRow = layout.getRowCount() - 1;
                }
                return combo;
            }
            else
            {
                SubscriberTextEdit edit = new SubscriberTextEdit();
                edit.SetDataSetValues(vals);
                edit.Subscribe = true;
                edit.ValueTransfer = m_valueTransfer;
                edit.ReadOnlyDefault = isReadonly;
                edit.SetCheckout(checkoutHandler);

                this.setControlSize(edit, layout, DEFAULT_STRING_WIDTH, 1);
                layout.Target.Controls.Add(edit);

                if (groupComboBox != null)
                {
                    groupComboBox.editCtrl = edit;
                    groupComboBox.indexRow = layout.getRowCount() - 1;
                }
                return edit;
            }
        }

        /// <summary>
        /// Like updateFloat, for string values. A history combo is always newly built, while a
        /// plain text edit is reused when the current editor already is one.
        /// </summary>
        private Control updateString(string name, Value[] vals, GridFlowLayout layout,
                                        GroupComboBox groupComboBox)
        {
            Control oldEdit = groupComboBox.editCtrl;
            Control owner = layout.Target;
            owner.SuspendLayout();
            if (!groupComboBox.getIsLabel())
            {
                GaltaVan.UI.RichTextLabel label = groupComboBox.label;
                label.RTF = name;
            }
            // With a history entry a new combo takes the place of the old edit in its row.
            string valHistory = GetCommonInfoString(vals, "history");
            if (valHistory != null && valHistory.Length > 0)
            {
                SubscriberComboBox combo = new SubscriberComboBox();
                combo.SetDataSetValues(vals);
                combo.Subscribe = true;
                combo.ValueTransfer = m_valueTransfer;
                combo.ReadOnlyDefault = isReadonly;
                combo.SetCheckout(checkoutHandler);

                this.setControlSize(combo, layout, DEFAULT_STRING_WIDTH, 1,
                                        groupComboBox.indexRow);

                replaceControl(groupComboBox, combo);
                owner.ResumeLayout();
                return combo;
            }
            else
            {

                // Reusing the text edit keeps its position, focus order and handle; only its bound
                // values and settings change.
                bool replace = false;
                SubscriberTextEdit edit;
                if (oldEdit is SubscriberTextEdit)
                {
                    edit = (SubscriberTextEdit)oldEdit;
                }
                else
                {
                    edit = new SubscriberTextEdit();
                    replace = true;
                }

                edit.SetDataSetValues(vals);
                edit.Subscribe = true;
                edit.ValueTransfer = m_valueTransfer;
                edit.ReadOnlyDefault = isReadonly;
                edit.SetCheckout(checkoutHandler);

                this.setControlSize(edit, layout, DEFAULT_STRING_WIDTH, 1,
                                        groupComboBox.indexRow);
                // The same swap that replaceControl performs, done inline: location, child slot
                // and tab index are taken over, the old editor is disposed and the group is
                // repointed.
                if (replace)
                {
                    edit.Location = oldEdit.Location;

                    owner.Controls.Add(edit);
                    owner.Controls.SetChildIndex(edit, owner.Controls.GetChildIndex(oldEdit));
                    edit.TabIndex = oldEdit.TabIndex;

                    oldEdit.Dispose();

                    groupComboBox.editCtrl = edit;
                }
                owner.ResumeLayout();
                return edit;
            }
        }

        /// <summary>
        /// A CheckboxLabel carries the name and the checkbox text is cleared, so the name appears
        /// once, in the label column.
        /// </summary>
        private Control addBoolean(string name, Value[] vals, GridFlowLayout layout,
                                        GroupComboBox groupComboBox)
        {
            if (groupComboBox != null)
            {
                layout.Target.Controls.Add(groupComboBox);
            }
            else
            {
                GaltaVan.UI.CheckboxLabel label = new CheckboxLabel();
                label.Text = name;
                layout.Target.Controls.Add(label);
            }

            SubscriberCheckbox check = new SubscriberCheckbox();
            check.SetDataSetValues(vals);
            check.Subscribe = true;
            // Sized with zero characters, so only the 16-pixel base size applies unless common
            // info gives a width or height.
            check.Text = "";
            check.ValueTransfer = m_valueTransfer;
            check.ReadOnlyDefault = isReadonly;

            // A value whose display name is exactly "Balanced" stays editable even when the layout
            // is read-only.
            if (name == "Balanced")
            {
                check.ReadOnlyDefault = false;
            }

            check.SetCheckout(checkoutHandler);

            // With both sizes zero, setControlSize also picks the unfilled centred row.
            this.setControlSize(check, layout, 0, 0);

            layout.Target.Controls.Add(check);
            return check;
        }

        /// <summary>
        /// Used when no member of a group is active. A read-only edit with the control background
        /// colour holds the editor slot, so a later selection can replace it in place.
        /// </summary>
        private void AddEmptyGroup(string name, GridFlowLayout layout, GroupComboBox groupComboBox)
        {
            if (groupComboBox.getIsLabel())
            {
                layout.Target.Controls.Add(groupComboBox);
            }
            else
            {
                GaltaVan.UI.RichTextLabel label = new RichTextLabel();
                label.WordWrap = false;
                label.RTF = name;
                layout.Target.Controls.Add(label);
                if (groupComboBox != null)
                {
                    groupComboBox.label = label;
                }
            }


            // The placeholder edit is a FormattedEdit, so it can still be attached to the group
            // combo as its unit viewer.
            GaltaVan.UI.FormattedEdit edit = new FormattedEdit();
            if (!groupComboBox.getIsLabel())
            {
                edit.SetUnitViewer(groupComboBox);
            }
            edit.ReadOnly = true;
            edit.EditColor = SystemColors.Control;

            this.setControlSize(edit, layout, DEFAULT_FLOAT_WIDTH, 1);
            layout.Target.Controls.Add(edit);

            groupComboBox.editCtrl = edit;
            groupComboBox.indexRow = layout.getRowCount() - 1;
        }

        /// <summary>
        /// Collects each member's name from the first dataset and, for floats, its unit. It finds
        /// the active member, chooses whether the combo shows names or units, builds the items, and
        /// then builds the editor for the active key or a placeholder.
        /// </summary>
        private void addGroup(GroupInfo group, DataSet[] datasets, GridFlowLayout layout)
        {
            int groupCount = group.valueKeyVector.Count;
            string[] units = new string[groupCount];
            string[] names = new string[groupCount];

            string valueKey;
            // Reused for every key; each pass overwrites all of its entries.
            Value[] valuesPerKey = new Value[datasets.Length];
            int activeIndex = -1;
            bool isLabel = true;
            // Stays true only if every member is a float. Only then can units decide what the
            // combo shows.
            for (int i = 0; i < groupCount; i++)
            {
                valueKey = group.valueKeyVector[i];
                names[i] = datasets[0].getLocalizedName(valueKey);

                for (int j = 0; j < datasets.Length; j++)
                {
                    valuesPerKey[j] = datasets[j].getValue(valueKey);
                }

                // The type is read from the first dataset only; GetIncludeValues has already
                // removed keys whose types differ between datasets.
                int type = valuesPerKey[0].getType().Type;

                if (type != DataType.FLOAT)
                {
                    isLabel = false;
                }
                else
                {
                    units[i] = ((FloatValue)valuesPerKey[0]).Unit;
                }

                // A member is active only if its value in every dataset has info with "active" set
                // true. If several members qualify, the last one wins.
                bool active = true;
                for (int j = 0; j < datasets.Length
                                && active != false; j++)
                {
                    DataSet info = valuesPerKey[j].getInfo();
                    if (info == null
                            || !info.exists("active")
                            || !info.getRawBoolean("active"))
                    {
                        active = false;
                    }
                }
                if (active)
                {
                    activeIndex = i;
                }
            }

            // Neighbouring names and units are compared pairwise, which is enough because equality
            // chains. A one-member group keeps both flags true.
            bool hasSameUnits = true;
            bool hasSameNames = true;
            for (int i = 1; i < groupCount; i++)
            {
                if (hasSameNames
                        && !StringUtilities.Equals(names[i - 1], names[i]))
                {
                    hasSameNames = false;
                }
                if (hasSameUnits
                        && !StringUtilities.Equals(units[i - 1], units[i]))
                {
                    hasSameUnits = false;
                }
            }

            // The combo is linked to the grid and to the key list before its items are added, so
            // the update methods can later find its row.
            GroupComboBox groupComboBox = new GroupComboBox(this);
            groupComboBox.layout = layout;
            groupComboBox.groupKeys = group.valueKeyVector;
            for (int i = 0; i < groupCount; i++)
            {
                valueKey = group.valueKeyVector[i];

                ExclusiveValueEntry entry;
                // When units differ, items carry the unit as an RTF symbol string, and carry names
                // as well only if the names differ too. When units match, items carry only names.
                if (!hasSameUnits)
                {
                    string unitStr = "";
                    if (units[i] != null)
                    {
                        // An empty unit string is kept when Unit.Create returns null for the unit
                        // text.
                        Unit unit = Unit.Create(units[i]);
                        if (unit != null)
                        {
                            unitStr = unit.GetRtfSymbolString(false);
                            System.Console.WriteLine(unitStr);
                        }
                        else
                        {
                            System.Console.WriteLine("Unit null: " + units[i]);
                        }
                    }
                    if (hasSameNames)
                    {
                        entry = new ExclusiveValueEntry(valueKey, null, unitStr);
                    }
                    else
                    {
                        entry = new ExclusiveValueEntry(valueKey, names[i], unitStr);
                    }
                }
                else
                {
                    entry = new ExclusiveValueEntry(valueKey, names[i], null);
                }

                groupComboBox.Items.Add(entry);
            }
            // The combo shows units, next to a separate name label, only when every member is a
            // float and the units differ. Example: "Mass" in g and in mg.
            groupComboBox.setIsLabel(!isLabel || hasSameUnits);
            // Must run after all items are added, because it sizes the box from the widest label
            // and the widest unit.
            groupComboBox.trim();

            // The editor is built for the active key, with its name and values fetched again from
            // each dataset.
            if (activeIndex >= 0)
            {
                valueKey = group.valueKeyVector[activeIndex];
                String activeName = names[activeIndex];
                groupComboBox.currentKey = valueKey;

                for (int i = 0; i < datasets.Length; i++)
                {
                    valuesPerKey[i] = datasets[i].getValue(valueKey);
                }

                // Only primitive values may be grouped. Anything else raises a DataSetException,
                // which LayoutDataSets catches and reports.
                if (isPrimitive(valuesPerKey[0]))
                {
                    Control control = null;
                    if (valuesPerKey[0] is TimeValue)
                    {
                        control = addTime(activeName, valuesPerKey, layout, groupComboBox);
                    }
                    else if (valuesPerKey[0] is FloatValue)
                    {
                        control = addFloat(activeName, valuesPerKey, layout, groupComboBox);
                    }
                    else if (valuesPerKey[0] is StringValue)
                    {
                        control = addString(activeName, valuesPerKey, layout, groupComboBox);
                    }
                    else if (valuesPerKey[0] is IntegerValue)
                    {
                        control = addInteger(activeName, valuesPerKey, layout, groupComboBox);
                    }
                    else if (valuesPerKey[0] is BooleanValue)
                    {
                        control = addBoolean(activeName, valuesPerKey, layout, groupComboBox);
                    }
                    if (control != null)
                    {
                        // Group editors are tagged with the path-qualified key, so nested groups
                        // stay distinct in GetControl.
                        control.Tag = (string.IsNullOrEmpty(dataSetPath)
                                            ? valueKey
                                            : dataSetPath + "." + valueKey);
                    }
                }
                else
                {
                    // The exception escapes addGroup and ends LayoutDataSets' key loop early; the
                    // locks are still released in its finally block.
                    throw new DataSetException(
                        "Illegal dataset format when laying out dataset, only primitive values can be grouped");
                }
            }
            else
            {
                // Without an active member the label lists every name joined by "/", for example
                // "Mass/Volume", or just the shared name.
                string emptyGroupText;

                if (!hasSameNames)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append('/');
                        }
                        sb.Append(names[i]);
                    }
                    emptyGroupText = sb.ToString();
                }
                else
                {
                    emptyGroupText = names[0];
                }

                // currentKey stays null, so selecting any entry afterwards counts as a change.
                AddEmptyGroup(emptyGroupText, layout, groupComboBox);
                groupComboBox.currentKey = null;
            }
            // Marked as added, so the remaining member keys reaching this group in LayoutDataSets
            // do not build it again.
            group.added = true;
            // Set last, so the selection event sees a matching currentKey and does nothing. An
            // index of -1 leaves the combo without a selection.
            groupComboBox.SelectedIndex = activeIndex;

        }

        /// <summary>
        /// Switches the active key of a group across all datasets, moves the data from the
        /// previously active value to the new one, and rebuilds the editor. The old value is then
        /// cleared, so only the active key holds data.
        /// </summary>
        private void updateMutuallyExclusiveValue(GroupComboBox comboBox)
        {
            ExclusiveValueEntry entry = (ExclusiveValueEntry)comboBox.SelectedItem;

            // A cleared selection, or one set to the key that is already active, needs no work.
            if (entry == null)
            {
                return;
            }
            string key = entry.key;
            if (string.Equals(key, comboBox.currentKey))
            {
                return;
            }
            Value[] oldValues = new Value[dataSets.Length];
            Value[] newValues = new Value[dataSets.Length];
            for (int i = 0; i < dataSets.Length; i++)
            {
                newValues[i] = dataSets[i].getValue(entry.key);
            }

            // Every key's "active" flag is rewritten in every dataset. Info is created only for
            // the chosen key; other keys without info are skipped.
            for (int i = 0; i < comboBox.groupKeys.Count; i++)
            {
                string nextKey = comboBox.groupKeys[i];
                bool active = nextKey.Equals(key);
                for (int j = 0; j < dataSets.Length; j++)
                {
                    Value nextVal = dataSets[j].getValue(nextKey);
                    // A value found active before the rewrite is remembered as that dataset's old
                    // value. If several were active, the last one is kept.
                    DataSet info = active ? nextVal.createInfo() : nextVal.getInfo();
                    if (info != null)
                    {
                        if (info.exists("active")
                                && info.getRawBoolean("active"))
                        {
                            oldValues[j] = nextVal;
                        }
                        info.setBoolean("active", active);
                    }
                }
            }
            string newName = dataSets[0].getLocalizedName(entry.key);

            GridFlowLayout layout = comboBox.layout;

            // The content is copied only when the old and new values are different objects of the
            // same kind. TimeValue is tested before FloatValue, so time values take the time path.
            for (int i = 0; i < oldValues.Length; i++)
            {
                if (oldValues[i] != newValues[i])
                {
                    // The copy happens before the editor is rebuilt, so the new editor shows the
                    // moved value straight away.
                    if (oldValues[i] is GaltaVan.DataSets.TimeValue
                            && newValues[i] is GaltaVan.DataSets.TimeValue)
                    {
                        ((GaltaVan.DataSets.FloatValue)(GaltaVan.DataSets.TimeValue)newValues[i]).Set(
                            (((GaltaVan.DataSets.TimeValue)oldValues[i]).Get()));
                    }
                    else if (oldValues[i] is FloatValue
                            && newValues[i] is FloatValue)
                    {
                        ((FloatValue)newValues[i]).Set(((FloatValue)oldValues[i]).Get());
                    }
                    else if (oldValues[i] is StringValue
                            && newValues[i] is StringValue)
                    {
                        ((StringValue)newValues[i]).Set(((StringValue)oldValues[i]).Get());
                    }
                }
            }
            // Only float and string keys get their editor rebuilt here. For time, integer and
            // boolean keys the editor is not rebuilt.
            Control control = null;
            if (newValues[0] is TimeValue)
            {
                
            }
            else if (newValues[0] is FloatValue)
            {
                control = updateFloat(newName, newValues, layout, comboBox);
            }
            else if (newValues[0] is StringValue)
            {
                control = updateString(newName, newValues, layout, comboBox);
            }
            else if (newValues[0] is IntegerValue)
            {
            }
            else if (newValues[0] is BooleanValue)
            {
            }
            else
            {
                throw new DataSetException(
                    "Values that are mutually exclusive must be primitive values");
            }
            if (control != null)
            {
                control.Tag = (string.IsNullOrEmpty(dataSetPath)
                                    ? entry.key
                                    : dataSetPath + "." + entry.key);
            }
            // Old values are reset to undefined, or null for strings, only after the copy. A value
            // that is also the new one is skipped, so its data survives.
            for (int i = 0; i < oldValues.Length; i++)
            {
                if (oldValues[i] != null && oldValues[i] != newValues[i])
                {
                    if (oldValues[i] is TimeValue)
                    {
                        ((TimeValue)oldValues[i]).Set(AbsTime.Undefined);
                    }
                    else if (oldValues[i] is FloatValue)
                    {
                        ((FloatValue)oldValues[i]).Set(DoubleEx.Undefined);
                    }
                    else if (oldValues[i] is StringValue)
                    {
                        ((StringValue)oldValues[i]).Set(null);
                    }
                    else if (oldValues[i] is IntegerValue)
                    {
                    }
                    else if (oldValues[i] is BooleanValue)
                    {
                    }
                    else
                    {
                        throw new DataSetException(
                            "Values that are mutually exclusive must be primitive values");
                    }
                }
            }
            // Recorded last, so a DataSetException thrown above leaves the previous key as
            // current.
            comboBox.currentKey = key;
        }

        /// <summary>
        /// Builds a started nested layout inside a GroupBox for a sub-dataset. If the sub-dataset
        /// has "moreValues", a right-anchored "more" button is added in an outer panel. The nested
        /// layout inherits read-only mode, the checkout handler, the filter and the naming mode,
        /// and its path is extended by the key.
        /// </summary>
        private void AddDataSets(string name, DataSet[] dataSets, GridFlowLayout layout, string dataSetKey)
        {
            GroupBox box;
            Panel outerPanel = null;


            // Settings go in before Start, because the nested layout refuses them once it has
            // started.
            DataSetLayout layouter = new DataSetLayout();
            layouter.UseKeysForNames = UseKeysForNames;
            layouter.IsReadonly = IsReadonly;
            layouter.SetCheckout(checkoutHandler);
            layouter.SetDataSets(dataSets);
            // Path example: a parent path "a" and the key "b" give "a.b"; an empty parent path
            // gives just "b".
            layouter.SetBaseDataSets(baseDataSets, (dataSetPath.Length > 0
                                                         ? dataSetPath + "." + dataSetKey
                                                         : dataSetKey));
            // The button is shown only when every nested dataset declares "moreValues".
            if (layouter.HasMoreValues)
            {
                outerPanel = new Panel();
                outerPanel.Size = new Size(INITIAL_WIDTH, INITIAL_HEIGHT);
                int width = outerPanel.Width - GROUP_TEXT_LEFT;

                MoreButton moreButton = new MoreButton(layouter, name);
                moreButton.Text = moreText;
                // The button is as wide as the text plus two characters and 21 pixels high. It is
                // placed at the outer panel's right edge, minus the group text indent.
                moreButton.Size = new Size(moreSize.Width + 2 * charWidth, 21);
                moreButton.Location = new Point(width - moreButton.Width, 0);
                moreButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                outerPanel.Controls.Add(moreButton);
                width = moreButton.Left;
            }
            // Layout is suspended while the nested layout fills the box, and resumed once it has
            // finished.
            box = new GroupBox();
            box.SuspendLayout();
            box.Text = name;
            if (outerPanel != null)
            {
                box.SetBounds(0, VECTOR_GROUP_VERTICAL_OFFSET, outerPanel.Width,
                                outerPanel.Height - VECTOR_GROUP_VERTICAL_OFFSET - 2);
                box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                                            | AnchorStyles.Left | AnchorStyles.Right;
            }
            else
            {
                box.Size = new Size(INITIAL_WIDTH, INITIAL_HEIGHT);
            }
            // Trim lets the box shrink to its contents, so the outer panel can then be fitted
            // around the box's final height.
            layouter.Container = box;
            layouter.LayoutAction = LayoutAction.Trim;

            layouter.Filter = filter;

            // Started before the box is attached, so the box already has its trimmed height when
            // it is placed.
            layouter.Start();
            subLayouts.Add(layouter);

            box.ResumeLayout();
            if (outerPanel != null)
            {
                // The outer panel fits the box plus its 4-pixel vertical offset and 2 more pixels.
                outerPanel.Height = box.Height + VECTOR_GROUP_VERTICAL_OFFSET + 2;
                outerPanel.Controls.Add(box);
                layout.Target.Controls.Add(outerPanel);
            }
            else
            {
                layout.Target.Controls.Add(box);
            }
        }

        /// <summary>
        /// Depth-first search for a subscriber control bound to exactly the same Value objects, in
        /// the same order. Controls that are not subscribers are searched through their children.
        /// </summary>
        private Control locateControl(Control parent, Value[] values)
        {
            if (values == null || values.Length == 0)
            {
                return null;
            }

            for (int i = 0; i < parent.Controls.Count; i++)
            {
                Control nextControl = parent.Controls[i];
                System.Console.WriteLine(nextControl);
                if (nextControl is ISubscriberControl)
                {
                    Value[] nextVals =
                        ((ISubscriberControl)nextControl).GetDataSetValues(false);
                    if (nextVals.Length == values.Length)
                    {
                        bool foundEquals = true;
                        for (int j = 0; j < nextVals.Length
                                            && foundEquals != false; j++)
                        {
                            // Compares references, not contents, so only the editor bound to these
                            // exact values matches.
                            foundEquals = nextVals[j] == values[j];
                        }
                        if (foundEquals)
                        {
                            return nextControl;
                        }
                    }
                }
                else
                {
                    Control control = locateControl(nextControl, values);
                    if (control != null)
                    {
                        return control;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Places the "more" button and the plus and minus buttons, then stretches the selector
        /// across the remaining width. Example: panel 1000 gives 990; a 60-pixel "more" button
        /// brings that to 930, and 28-pixel buttons give 930 - 84 = 846 as the combo's right edge.
        /// </summary>
        private void updateVectorButtons(VectorComboBox comboBox)
        {
            DataSetLayout layout = comboBox.dataSetLayout;
            Panel parent = comboBox.panel;
            int width = parent.Width - GROUP_TEXT_LEFT;
            bool hasMore = false;

            // Whether the "more" button shows depends on the newly built nested layout, so this
            // runs after each rebuild.
            if (comboBox.dataSetLayout.HasMoreValues)
            {
                comboBox.moreButton.Location = new Point(width - comboBox.moreButton.Width, 0);
                comboBox.moreButton.Visible = true;
                comboBox.dataSetLayout = layout;
                width = comboBox.moreButton.Left;
                hasMore = true;
            }
            else
            {
                comboBox.moreButton.Visible = false;
            }
            // edge stays zero when the vector is not editable, so the selector then extends up to
            // the "more" button or the panel edge.
            int edge = 0;

            if (comboBox.plusButton != null)
            {
                edge = PLUS_MINUS_WIDTH * charWidth;
            }
            int buttonPlace;

            // Room for three button widths is reserved when "more" is visible, and two otherwise.
            if (hasMore)
            {
                buttonPlace = width - 3 * edge;
            }
            else
            {
                buttonPlace = width - 2 * edge;
            }

            // The selector width is measured from its own left edge, which AddVectors set after
            // the caption text.
            comboBox.Width = buttonPlace - comboBox.Left;
            comboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            if (comboBox.plusButton != null)
            {
                comboBox.plusButton.Left = comboBox.Right;
                comboBox.minusButton.Left = comboBox.Right + edge;
            }
        }

        /// <summary>
        /// Rebuilds the nested box for the selected entry. It stops and disposes the old box,
        /// gathers the selected dataset from each vector and starts a new layout in a captioned
        /// box. It then resizes the panel, rebinds the "more" button and moves the name-editor hook
        /// to the new entry.
        /// </summary>
        private void LayoutVectorEntry(VectorComboBox comboBox)
        {
            VectorValue[] vectors = comboBox.vectors;
            Panel parent = comboBox.panel;
            // Disposing the previous box first means the panel holds at most one entry box at a
            // time.
            comboBox.StopLayout(true);

            int index = comboBox.SelectedIndex;

            // Each vector contributes its element at the same index, so parallel vectors stay
            // aligned entry by entry.
            DataSet[] datasets = new DataSet[vectors.Length];
            for (int i = 0; i < vectors.Length; i++)
            {
                datasets[i] = (DataSet)vectors[i][index];
            }
            GroupBox box = new GroupBox();
            box.SuspendLayout();
            box.SetBounds(0, VECTOR_GROUP_VERTICAL_OFFSET, parent.Width,
                            parent.Height - VECTOR_GROUP_VERTICAL_OFFSET - 2);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
                                            | AnchorStyles.Right;

            // The caption resource is formatted with the selector's name, the 1-based index and
            // the item count.
            string text = LabAssistantResources.GetDefaultString("dsLayout_vectorEntry");
            string boxText = string.Format(text, comboBox.name,
							index + 1, comboBox.Items.Count);

            box.Text = boxText;
            DataSetLayout layout = new DataSetLayout(datasets, box);

            layout.UseKeysForNames = UseKeysForNames;
            layout.IsReadonly = IsReadonly;

            layout.SetCheckout(checkoutHandler);

            // The nested path appends the index in square brackets to this layout's path.
            layout.SetBaseDataSets(baseDataSets, dataSetPath + "[" + index + "]");

            layout.LayoutAction = LayoutAction.Trim;

            layout.Filter = filter;

            comboBox.dataSetLayout = layout;
            comboBox.StartLayout();

            box.ResumeLayout();
            // The box stays hidden until it has been added and its handle created and the panel
            // has been resized, and only then is it shown.
            box.Visible = false;
            parent.SuspendLayout();
            parent.Controls.Add(box);
            box.CreateControl();
            // The panel height follows the box plus its 4-pixel offset and 2 more pixels, so the
            // panels below move to match.
            parent.Height = box.Height + VECTOR_GROUP_VERTICAL_OFFSET + 2;
            box.Visible = true;
            parent.ResumeLayout();
            // The "more" button opens the entry's own nested layout, which changes with each
            // selection.
            comboBox.moreButton.dsLayout = comboBox.dataSetLayout;

            updateVectorButtons(comboBox);

            // The previous entry's name editor was disposed with the old box, so its hook is
            // dropped first.
            if (comboBox.prevIndex >= 0)
            {
                VectorEntry prevEntry =
                    (VectorEntry)comboBox.Items[comboBox.prevIndex];
                prevEntry.setNameEdit(null);
            }
            // The new box's name editor, if it has one, is found by its bound values and hooked,
            // so renaming repaints the selector.
            VectorEntry vectorEntry = (VectorEntry)comboBox.SelectedItem;
            SubscriberTextEdit nameEdit = (SubscriberTextEdit)
                                                locateControl(box, vectorEntry.nameValues);
            if (nameEdit != null)
            {
                vectorEntry.setNameEdit(nameEdit);
            }

            comboBox.prevIndex = comboBox.SelectedIndex;
        }

        /// <summary>
        /// Creates a vector entry by cloning a template, copying its "mutuallyExclusiveValues",
        /// "stdValues" and "moreValues" info into the clone's info, then appending or inserting it.
        /// An index equal to Count appends.
        /// </summary>
        private static void InsertInfo(VectorValue dest, DataSet template, int index)
        {
            // The clone keeps the template untouched, so every new entry starts from the same
            // state.
            DataSet newInfo = (DataSet)template.Clone();


            // A DataSetException while copying the info entries is reported, and the clone is
            // still inserted.
            DataSet source = template.getInfo();

            if (source != null)
            {
                try
                {
                    if (source.exists("mutuallyExclusiveValues"))
                    {
                        newInfo.getInfo().replaceValue(source.getValue(
                                                "mutuallyExclusiveValues"),
                                        "mutuallyExclusiveValues");
                    }

                    if (source.exists("stdValues"))
                    {
                        newInfo.getInfo().replaceValue(source.getValue("stdValues"),
                                "stdValues");
                    }

                    if (source.exists("moreValues"))
                    {
                        newInfo.getInfo().replaceValue(source.getValue("moreValues"),
                                "moreValues");
                    }
                }
                catch (DataSetException de)
                {
                    GaltaVan.Util.Unexpected.exception(de);
                }
            }

            // addVectorEntry passes the shortest vector length, so this appends when every vector
            // has the same length.
            if (index == dest.Count)
            {
                dest.Add(newInfo);
            }
            else if (index < dest.Count && index > 0)
            {
                dest.Insert(index, newInfo);
            }
            else
            {
                throw new System.ArgumentOutOfRangeException(
                    "Illegal index: " + index);
            }
        }

        /// <summary>
        /// Builds the selector item for one index. The name key is "nameValue" from the entry's
        /// info, or "name" if no dataset defines it. The item gets live name values only if every
        /// dataset has a string under that key. The item is appended or replaces the one at that
        /// index.
        /// </summary>
        private void UpdateVectorEntry(VectorComboBox comboBox, int index)
        {
            VectorValue[] vectors = comboBox.vectors;
            string key = null;
            bool hasName = false;
            DataSet[] datasets = new DataSet[vectors.Length];

            // The key is taken only when the first dataset defines it; a later dataset with a
            // different key resets it to null, which leaves the item without names.
            for (int i = 0; i < datasets.Length; i++)
            {
                datasets[i] = (DataSet)vectors[i][index];
                DataSet info = datasets[i].getInfo();
                if (info != null
                        && info.exists("nameValue"))
                {
                    string nextKey = info.getString("nameValue");
                    if (hasName)
                    {
                        if (!string.Equals(nextKey, key))
                        {
                            key = null;
                        }
                    }
                    else
                    {
                        if (i == 0)
                        {
                            key = nextKey;
                        }
                        hasName = true;
                    }
                }
            }
            // Without any "nameValue" info, a value called "name" is looked up instead.
            if (!hasName)
            {
                key = "name";
            }

            VectorEntry vectorEntry = null;
            // getValueWeak is used so a missing key yields a non-string rather than an error,
            // which falls back to the placeholder text.
            if (key != null)
            {
                StringValue[] nameValues = new StringValue[datasets.Length];
                for (int i = 0; i < nameValues.Length; i++)
                {
                    Value nameValue = datasets[i].getValueWeak(key);
                    if (nameValue is StringValue)
                    {
                        nameValues[i] = (StringValue)nameValue;
                    }
                    else
                    {
                        nameValues = null;
                        break;
                    }
                }
                System.Console.WriteLine(key);
                if (nameValues != null)
                {
                    vectorEntry = new VectorEntry(comboBox, nameValues, index);
                }
            }

            if (vectorEntry == null)
            {
                vectorEntry = new VectorEntry(comboBox, null, index);
            }

            // UpdateVectorEntry is called with the indices in order after the items were cleared,
            // so each index equals the current count and is appended.
            if (index == comboBox.Items.Count)
            {
                comboBox.Items.Add(vectorEntry);
            }
            else
            {
                comboBox.Items[index] = vectorEntry;
            }
        }

        /// <summary>
        /// Write-locks every vector and appends a clone of its template, taken from "template" or
        /// else the first of "templates". The new index is recorded as pending. The selector
        /// refreshes only when the vectors' change notifications reach the queue-empty handler.
        /// </summary>
        private static void addVectorEntry(VectorComboBox comboBox)
        {
            VectorValue[] vectors = comboBox.vectors;
            AcquiredLock[] lockers = new AcquiredLock[vectors.Length];

            // The shortest length is the new entry's index. Example: two vectors of 3 entries each
            // get the new entry at index 3, and pendingIndex becomes 3.
            int size = int.MaxValue;
            for (int i = 0; i < vectors.Length; i++)
            {
                lockers[i] = vectors[i].lockNonRecursive(LockType.WRITE);
                size = System.Math.Min(size, vectors[i].Count);
            }
            try
            {
                for (int i = 0; i < vectors.Length; i++)
                {
                    VectorValue vector = vectors[i];
                    DataSet vInfo = vector.getInfo();
                    if (vInfo != null)
                    {
                        using
                        (vInfo.Lock(LockType.READ))
                        {
                            DataSet template = null;
                            // Vectors without info or without a template get no new entry.
                            if (vInfo.exists("template"))
                            {
                                template = vInfo.getDataSet("template");
                            }
                            else if (vInfo.exists("templates"))
                            {
                                VectorValue templates = (VectorValue)
                                            vInfo.getValue("templates");
                                template = (DataSet)templates[0];

                            }
                            if (template != null)
                            {
                                InsertInfo(vector, template, size);
                            }
                        }
                    }
                }
                // Recorded only when no DataSetException occurred, so the following refresh
                // selects the new entry.
                comboBox.pendingIndex = size;
            }
            catch (DataSetException de)
            {
                GaltaVan.Util.Unexpected.exception(de);
            }
            finally
            {
                // Locks are released in finally, so an exception while inserting does not leave a
                // vector locked.
                for (int i = 0; i < vectors.Length; i++)
                {
                    lockers[i].Unlock();
                }
            }
        }

        /// <summary>
        /// Write-locks every vector and removes the selected entry from each one whose selector
        /// still has more items than its "minEntries" (default 1). Example: with one item and a
        /// minimum of 1, nothing is removed.
        /// </summary>
        private static void removeVectorEntry(VectorComboBox comboBox)
        {
            VectorValue[] vectors = comboBox.vectors;
            AcquiredLock[] lockers = new AcquiredLock[vectors.Length];

            for (int i = 0; i < vectors.Length; i++)
            {
                lockers[i] = vectors[i].lockNonRecursive(LockType.WRITE);
            }
            try
            {
                int index = comboBox.SelectedIndex;

                for (int i = 0; i < vectors.Length; i++)
                {
                    VectorValue vector = vectors[i];
                    DataSet info = vector.getInfo();
                    // The minimum is read per vector under a read lock on its info, and defaults
                    // to one entry.
                    int minEntries = 1;
                    if (info != null)
                    {
                        using
                        (info.Lock(LockType.READ))
                        {

                            if (info.exists("minEntries"))
                            {
                                minEntries = info.getRawInteger("minEntries");
                            }

                        }
                    }

                    // The selector's item count, the shortest vector length, is what is compared,
                    // not each vector's own count.
                    if (comboBox.Items.Count > minEntries)
                    {
                        vector.RemoveAt(index);
                    }
                }
            }
            catch (DataSetException de)
            {
                GaltaVan.Util.Unexpected.exception(de);
            }
            finally
            {
                for (int i = 0; i < vectors.Length; i++)
                {
                    lockers[i].Unlock();
                }
            }
        }

        /// <summary>
        /// Rebuilds the selector items under read locks on all vectors and reselects an index
        /// clamped to the new range. Setting the selection triggers LayoutVectorEntry, so the
        /// nested box is rebuilt under the same locks.
        /// </summary>
        private void UpdateVectors(VectorComboBox comboBox)
        {
            VectorValue[] vectors = comboBox.vectors;
            AcquiredLock[] lockers = new AcquiredLock[vectors.Length];

            for (int i = 0; i < lockers.Length; i++)
            {
                lockers[i] = vectors[i].lockNonRecursive(LockType.READ);
            }
            try
            {
                // A pending index from addVectorEntry takes precedence over the current selection.
                int index = comboBox.SelectedIndex;
                if (comboBox.pendingIndex >= 0)
                {
                    index = comboBox.pendingIndex;
                }
                // Name editors are unhooked before the items are cleared, so no old item keeps a
                // subscription.
                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    VectorEntry entry = (VectorEntry)comboBox.Items[i];
                    entry.setNameEdit(null);
                }
                comboBox.Items.Clear();
                // The pending state is reset before the rebuild, so change notifications arriving
                // during it mark a new refresh.
                comboBox.prevIndex = -1;
                comboBox.pendingIndex = -1;
                comboBox.pendingUpdate = false;
                // Items are built only up to the shortest vector length, so every item has an
                // element in each vector.
                int size = int.MaxValue;
                for (int i = 0; i < vectors.Length; i++)
                {
                    size = System.Math.Min(size, vectors[i].Count);
                }
                for (int i = 0; i < size; i++)
                {
                    UpdateVectorEntry(comboBox, i);
                }

                // Clamping example: a selection of 4 with only 3 items becomes 2. No previous
                // selection becomes 0, or -1 when the vectors are empty.
                if (index < 0)
                {
                    index = size > 0 ? 0 : -1;
                }
                else
                {
                    if (index >= comboBox.Items.Count)
                    {
                        index = comboBox.Items.Count - 1;
                    }
                }
                // This assignment raises the selection event that builds the nested box.
                comboBox.SelectedIndex = index;
            }
            catch (DataSetException de)
            {
                GaltaVan.Util.Unexpected.exception(de);
            }
            finally
            {
                for (int i = 0; i < lockers.Length; i++)
                {
                    lockers[i].Unlock();
                }
            }
        }

        /// <summary>
        /// Builds a panel with a vector selector after the measured caption, a "more" button that
        /// starts hidden, and plus and minus buttons when editing is allowed. UpdateVectors then
        /// fills the selector and builds the first entry's box.
        /// </summary>
        private void AddVectors(string name, VectorValue[] vectors, GridFlowLayout layout, string vectorKey)
        {
            Panel panel = new Panel();
            panel.Size = new Size(INITIAL_WIDTH, INITIAL_HEIGHT);

            string text = LabAssistantResources.GetDefaultString("dsLayout_vectorEntry");
            // The caption is measured with 88 in both number slots, which reserves space for
            // two-digit values in front of the selector.
            string sampleText = string.Format(text, name, 88, 88);
            Font font = layout.Target.Font;

            // Text is measured with a Graphics for the desktop window and the root layout's font.
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                Size textSize = graphics.MeasureString(sampleText, font).ToSize();

                VectorComboBox comboBox = new VectorComboBox(this);
                vectorComboBoxes.Add(comboBox);
                // The selector starts to the right of where the group box caption will be drawn,
                // with a small margin.
                comboBox.Location = new Point(textSize.Width + VECTOR_COMBO_LEFT_MARGIN + GROUP_TEXT_LEFT, 0);
                comboBox.name = name;
                comboBox.panel = panel;
                comboBox.vectors = vectors;
                panel.Controls.Add(comboBox);

                string moreLabel = LabAssistantResources.GetDefaultString("more...");
                MoreButton moreButton = new MoreButton(this, name);
                moreButton.Text = moreLabel;
                Size moreLabelSize = graphics.MeasureString(moreLabel, font).ToSize();
                moreButton.Size = new Size(moreLabelSize.Width + 2 * charWidth, 21);
                // Stays hidden until updateVectorButtons finds that the selected entry has
                // "moreValues".
                moreButton.Visible = false;
                moreButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                panel.Controls.Add(moreButton);
                comboBox.moreButton = moreButton;

                // Editing needs info with "template" or "templates" on every vector. One vector
                // without info or templates, or a read-only layout, disables it.
                bool canEdit = true;
                for (int i = 0; i < vectors.Length && canEdit; i++)
                {
                    DataSet info = vectors[i].getInfo();
                    if (info != null)
                    {
                        if (!info.exists("template") && !info.exists("templates"))
                        {
                            canEdit = false;
                        }
                    }
                    else
                    {
                        canEdit = false;
                    }
                }
                // A read-only layout never gets add or remove buttons.
                if (isReadonly)
                {
                    canEdit = false;
                }

                if (canEdit)
                {
                    int buttonWidth = PLUS_MINUS_WIDTH * charWidth;

                    // Both buttons sit immediately right of the selector and are anchored to the
                    // right, so they follow the panel as it resizes.
                    PlusMinusButton plusButton = new PlusMinusButton(this, BT_PLUS);
                    plusButton.comboBox = comboBox;
                    plusButton.Text = "+";
                    plusButton.SetBounds(comboBox.Right, 0, buttonWidth, 21);
                    plusButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    panel.Controls.Add(plusButton);
                    comboBox.plusButton = plusButton;

                    PlusMinusButton minusButton = new PlusMinusButton(this, BT_MINUS);
                    minusButton.comboBox = comboBox;
                    minusButton.Text = "-";
                    minusButton.SetBounds(comboBox.Right + buttonWidth, 0, buttonWidth, 21);
                    minusButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    panel.Controls.Add(minusButton);
                    comboBox.minusButton = minusButton;
                }

                // Called before the panel is attached, so the first entry's box is already built
                // when the panel joins the root layout.
                UpdateVectors(comboBox);
                layout.Target.Controls.Add(panel);
            }
        }

        /// <summary>
        /// Adds or removes a vector entry. The checkout handler is asked before the first change; a
        /// refusal cancels the click.
        /// </summary>
        private class PlusMinusButton : System.Windows.Forms.Button
        {
            private DataSetLayout owner;
            private int buttonType;
            internal VectorComboBox comboBox;
            AcceptEventHandler checkoutHandler;

            internal PlusMinusButton(DataSetLayout owner, int buttonType)
            {
                this.owner = owner;
                this.buttonType = buttonType;
                this.checkoutHandler = owner.checkoutHandler;
            }

            /// <summary>
            /// The inherited behaviour runs first. The checkout check and the vector change follow
            /// it.
            /// </summary>
            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                if (checkoutHandler != null)
                {
                    bool accept = checkoutHandler(owner, EventArgs.Empty);
                    if (!accept)
                    {
                        return;
                    }
                    // After one acceptance the handler is dropped, so later clicks on this button
                    // proceed without asking again.
                    checkoutHandler = null;
                }
                // Both actions are static; the refresh arrives later through the vectors' change
                // notifications.
                switch (this.buttonType)
                {
                    case BT_PLUS:
                        addVectorEntry(comboBox);
                        break;
                    case BT_MINUS:
                        removeVectorEntry(comboBox);
                        break;
                }
            }
        }

        /// <summary>
        /// Opens the MoreForm for its layout's datasets. For vector selectors LayoutVectorEntry
        /// repoints dsLayout at each newly selected entry's layout.
        /// </summary>
        private class MoreButton : System.Windows.Forms.Button
        {
            internal DataSetLayout dsLayout;
            internal string name;

            internal MoreButton(DataSetLayout dsLayout, string name)
            {
                this.dsLayout = dsLayout;
                this.name = name;
            }

            internal MoreButton(string name)
            {
                this.name = name;
            }


            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                // ShowMore uses the target layout's datasets, path, filter, read-only flag and
                // checkout handler.
                dsLayout.ShowMore(this.name);
            }
        }

        /// <summary>
        /// Scrolling wrapper, used only when the container is not a ScrollableControl, which
        /// includes Form.
        /// </summary>
        private class ScrollPanel : Panel
        {
            internal ScrollPanel()
            {
                HScroll = false;
                AutoScroll = true;
            }
        }

        /// <summary>
        /// Shows the form modally through BaseUIProvider, with this layout's datasets, base
        /// datasets, path and settings.
        /// </summary>
        private void ShowMore(string name)
        {
            Form form = new MoreForm(name, dataSets, baseDataSets, dataSetPath,
                                     filter, isReadonly, checkoutHandler);
            BaseUIProvider.ShowDialog(form);
        }

        /// <summary>
        /// Full rebuild. It disposes the existing children, measures the font and picks the
        /// scrolling parent, then read-locks all datasets. It works out the keys and groups and
        /// walks the keys in order, sending each to a group, an editor row, a nested box or a
        /// vector panel. Finally it attaches the scroll panel and resumes layout.
        /// </summary>
        private void LayoutDataSets()
        {
            int i = container.Controls.Count;

            // Runs backwards because disposing a child removes it from Controls, which would shift
            // the indices still to be visited.
            while ((--i) >= 0)
            {
                container.Controls[i].Dispose();
            }

            using (Graphics graphics = container.CreateGraphics())
            {
                // The character width is taken as half the font height, for example 7 for a
                // 15-pixel font; all character-based sizes use it.
                this.charHeight = (int)container.Font.GetHeight(graphics);
                this.charWidth = charHeight / 2;

                this.moreText = LabAssistantResources.GetDefaultString("more...");
                this.moreSize = graphics.MeasureString(moreText,
                                               container.Font).ToSize();
            }

            ScrollPanel panel = null;

            Control parent = container;
            container.SuspendLayout();
            // Scrollable containers get AutoScroll set; any other container gets a ScrollPanel,
            // which becomes the parent for the content.
            if (layoutAction == LayoutAction.MakeScrollable)
            {
                if (container is Form)
                {
                    ((Form)container).AutoScroll = true;
                }
                else if (container is ScrollableControl)
                {
                    ((ScrollableControl)container).AutoScroll = true;
                }
                else
                {
                    panel = new ScrollPanel();
                    panel.SuspendLayout();
                    parent = panel;
                }
            }

			// A single-column root that stacks the two-column panels, group boxes and vector
			// panels in key order.
			GridFlowLayout rootLayout = new GridFlowLayout();
			this.m_currentRootLayout = rootLayout;
			rootLayout.Target = parent;
			rootLayout.MinColumns = 1;
			rootLayout.MaxColumns = 1;

			if (m_zeroMargins)
				{
					rootLayout.HorizontalMargin = 0;
					rootLayout.TopMargin = 0;
					rootLayout.BottomMargin = 0;
				}

			// Fill rows are used so each stacked element takes the root's full width.
			rootLayout.FillRows = true;

				// With Trim the target grows and shrinks in height to fit, which is how nested
				// boxes get their final height.
				if (layoutAction == LayoutAction.Trim)
				{
					rootLayout.AutoResizeTarget = AutoResize.Height;
				}

			// Every dataset stays read-locked for the whole pass, so keys and values cannot change
			// while controls are being bound.
			AcquiredLock[] lockers = new AcquiredLock[dataSets.Length];

            for (i = 0; i < dataSets.Length; i++)
            {
                lockers[i] = dataSets[i].lockNonRecursive(LockType.READ);
            }

            try
            {
                // The key list is computed first. GetGroupInfos then strips keys of unaccepted
                // exclusive groups from it, but keeps the keys of the groups it accepts.
                ArrayList includeValues = GetIncludeValues();
                ArrayList groupInfoVector = GetGroupInfos(includeValues);

                GridFlowLayout layout = null;

                Value[] valsPerKey = new Value[dataSets.Length];
                for (i = 0; i < includeValues.Count; i++)
                {
                    string key = (string)includeValues[i];

                    for (int j = 0; j < dataSets.Length; j++)
                    {
                        valsPerKey[j] = dataSets[j].getValue(key);
                    }
                    string name = dataSets[0].getLocalizedName(key);
                    if (name == null)
                    {
                        name = key;
                    }

                    // A key can belong to an accepted group. The group is built when its first
                    // member key is met, and every member counts as added.
                    bool added = false;
                    for (int j = 0; j < groupInfoVector.Count; j++)
                    {
                        GroupInfo group = (GroupInfo)groupInfoVector[j];
                        if (group.contains(key))
                        {
                            if (!group.added)
                            {
                                // The panel is created lazily, so a layout holding only nested
                                // boxes has no empty two-column panel.
                                if (layout == null)
                                {
                                    layout = createPanel(parent);
                                }
                                addGroup(group, dataSets, layout);
                            }
                            added = true;
                        }
                    }
                    // A key that is not in a group is laid out by its value type. Non-primitive
                    // values need Recurse, and other types are skipped.
                    if (!added)
                    {
                        if (isPrimitive(valsPerKey[0]))
                        {
                            if (layout == null)
                            {
                                layout = createPanel(parent);
                            }
                            Control control = null;
                            if (valsPerKey[0] is GaltaVan.DataSets.TimeValue)
                            {
                                control = addTime(name, valsPerKey, layout, null);
                            }
                            else if (valsPerKey[0] is FloatValue)
                            {
                                control = addFloat(name, valsPerKey, layout, null);
                            }
                            else if (valsPerKey[0] is StringValue)
                            {
                                control = addString(name, valsPerKey, layout, null);
                            }
                            else if (valsPerKey[0] is IntegerValue)
                            {
                                control = addInteger(name, valsPerKey, layout, null);
                            }
                            else if (valsPerKey[0] is BooleanValue)
                            {
                                control = addBoolean(name, valsPerKey, layout, null);
                            }
                            if (control != null)
                            {
                                control.Tag = key;
                            }
                        }
                        else
                            if ((valsPerKey[0] is GaltaVan.DataSets.DataSet)
                                    && recurse)
                        {
                            DataSet[] datasets = new GaltaVan.DataSets.DataSet[valsPerKey.Length];
                            valsPerKey.CopyTo(datasets, 0);

                            AddDataSets(name, datasets, rootLayout, key);
                            // Clearing the panel reference means primitives after a nested box go
                            // into a fresh panel below it, keeping the key order on screen.
                            layout = null;
                        }
                        else if ((valsPerKey[0] is VectorValue)
                                    && recurse)
                        {
                            VectorValue[] vectors = new VectorValue[valsPerKey.Length];
                            valsPerKey.CopyTo(vectors, 0);

                            // Vector panels are added to the root layout, like nested dataset
                            // boxes.
                            AddVectors(name, vectors, rootLayout, key);
                        }
                    }
                }
            }
            catch (DataSetException de)
            {
                GaltaVan.Util.Unexpected.exception(de);
            }
            finally
            {
                // The locks are released even if a DataSetException stopped the key loop part-way.
                for (i = 0; i < dataSets.Length; i++)
                {
                    lockers[i].Unlock();
                }
            }

            // The scroll panel is attached only once it is filled, and docked to fill the
            // container.
            if (panel != null)
            {
                container.Controls.Add(panel);
                if (layoutAction == LayoutAction.MakeScrollable)
                {
                    panel.Dock = DockStyle.Fill;
                }
                panel.Visible = true;
            }
            // Layout resumes with a forced pass, so all of the new controls are arranged together.
            container.ResumeLayout(true);
        }

        /// <summary>
        /// Builds the ordered key list. stdValues come first, then moreValues that are not already
        /// present. All keys of the first dataset are used only when neither list applies and
        /// includeStdValues is set; in every other case the list can end up empty.
        /// </summary>
        ArrayList GetIncludeValues()
        {
            ArrayList includeValues = null;
            DataSet info = dataSets[0].getInfo();
            if (info != null)
            {
                try
                {
                    if (includeStdValues && info.exists("stdValues"))
                    {
                        StringVectorValue stdValues = (StringVectorValue)info.getValue("stdValues");
                        includeValues = new ArrayList();
                        for (int i = 0; i < stdValues.Count; i++)
                            {
                                includeValues.Add(stdValues[i]);
                            }
                    }
                    if (includeMoreValues
                            && info.exists("moreValues"))
                    {
                        StringVectorValue moreValues = (StringVectorValue)info.getValue("moreValues");
                        if (includeValues == null)
                        {
                            includeValues = new ArrayList();
                        }
                        for (int i = 0; i < moreValues.Count; i++)
                        {
                             if (!includeValues.Contains(moreValues[i]))
                             {
                                    includeValues.Add(moreValues[i]);
                             }
                        }
                    }
                }
                catch (DataSetException de)
                {
                    GaltaVan.Util.Unexpected.exception(de);
                }
            }
            // The fallback to all keys applies only when neither list was used, and only if
            // standard values are wanted.
            if (includeValues == null
                    && includeStdValues)
            {
                string[] allKeys = dataSets[0].getKeys();

                includeValues = new ArrayList();
                for (int i = 0; i < allKeys.Length; i++)
                {
                         includeValues.Add(allKeys[i]);
                }
            }
            // An empty list is never null, so callers can iterate it directly.
            if (includeValues == null)
            {
                includeValues = new ArrayList();
            }

            // Remove any values that does not exist in the other datasets or has
            // different types
            int indexOfLastKey = includeValues.Count;
            // Runs backwards, so RemoveAt does not shift keys that are still to be checked.
            while ((--indexOfLastKey) >= 0)
            {
                string key = (string)includeValues[indexOfLastKey];
                string name = dataSets[0].getLocalizedName(key);
                Value val = dataSets[0].getValue(key);
                int type = val.getType().Type;
                string unit = null;
                if (type == DataType.FLOAT
                        && val is ReadOnlyFloatValue)
                {
                    unit = ((ReadOnlyFloatValue)val).Unit;
                }
                // A key with no localized name is dropped unless keys may serve as names.
                bool discardVal = name == null && !useKeysForNames;

                // Each other dataset must hold the key with the same type and the same localized
                // name; floats also need the same unit. Example: a float in g in one dataset and
                // in mg in another is dropped.
                for (int i = 1; i < dataSets.Length
                        && !discardVal; i++)
                {
                    Value nextVal = dataSets[i].
                                                        getValueWeak(key);
                    if (nextVal != null
                            && type == nextVal.getType().Type)
                    {
                        String subName = dataSets[i].
                                                            getLocalizedName(key);
                        if (string.Equals(subName, name))
                        {
                            // Units are compared only for floats; a non-ReadOnlyFloatValue counts
                            // as having a null unit.
                            if (type == DataType.FLOAT)
                            {
                                string subUnit = null;
                                if (nextVal is ReadOnlyFloatValue)
                                {
                                    subUnit = ((ReadOnlyFloatValue)nextVal).Unit;
                                }
                                if (!string.Equals(subUnit, unit))
                                {
                                    discardVal = true;
                                }
                            }
                        }
                        else
                        {
                            discardVal = true;
                        }
                    }
                    else
                    {
                        discardVal = true;
                    }
                }
                if (discardVal)
                {
                     includeValues.RemoveAt(indexOfLastKey);
                }
            }

            return includeValues;
        }

        /// <summary>
        /// Finds a group with the same members in any order, for example {a,b} matches {b,a}. The
        /// sizes must match and each member must be contained. Entries already matched are null and
        /// are skipped.
        /// </summary>
        private static int GetGroupIndex(StringVectorValue[] groups,
                                            StringVectorValue group)
        {
            if (groups == null)
            {
                return -1;
            }
            for (int i = 0; i < groups.Length; i++)
            {
                StringVectorValue nextGroup = groups[i];
                bool equals = false;

                // Checks containment in one direction only, with the counts required to be equal.
                if (nextGroup != null && nextGroup.Count == group.Count)
                {
                    equals = true;
                    for (int j = 0; j < nextGroup.Count
                                    && equals != false; j++)
                    {
                        string groupVal = nextGroup[j];
                        if (!group.Contains(groupVal))
                        {
                            equals = false;
                        }
                    }
                }
                if (equals)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Accepts a first-dataset exclusive group only if all of its keys are being shown and
        /// every other dataset declares the same set. Matched groups are nulled out. The keys of
        /// every group left over in any dataset are then removed from includeValues, so they never
        /// appear as standalone rows.
        /// </summary>
        ArrayList GetGroupInfos(ArrayList includeValues)
        {
            ArrayList groupInfoVector = new ArrayList();

            // One array of groups per dataset, which stays null for a dataset without
            // "mutuallyExclusiveValues".
            StringVectorValue[][] exclusiveValues = new StringVectorValue[dataSets.Length][];
            for (int j = 0; j < dataSets.Length; j++)
            {
                DataSet info = dataSets[j].getInfo();
                if (info != null
                        && info.exists("mutuallyExclusiveValues"))
                {
                    VectorValue mutExclValues =
                            (VectorValue)info.getValue("mutuallyExclusiveValues");

                    exclusiveValues[j] = new StringVectorValue[mutExclValues.Count];
                    for (int i = 0; i < mutExclValues.Count; i++)
                    {
                        exclusiveValues[j][i] = (StringVectorValue)mutExclValues[i];
                    }
                }
            }

            // With no groups in the first dataset none are accepted, but the keys of other
            // datasets' groups are still removed below.
            if (exclusiveValues[0] != null)
            {
                int[] groupIndices = new int[exclusiveValues.Length];
                for (int i = 0; i < exclusiveValues[0].Length; i++)
                {
                    groupIndices[0] = i;
                    StringVectorValue group = exclusiveValues[0][i];
                    bool isGroup = true;

                    // A group with a hidden key is rejected, and its keys are then removed from
                    // the list like those of any other leftover group.
                    for (int k = 0; k < group.Count && isGroup != false; k++)
                    {
                        if (!includeValues.Contains(group[k]))
                        {
                            isGroup = false;
                        }
                    }
                    // A dataset with no groups, or no matching set, rejects the group, because
                    // GetGroupIndex then returns -1.
                    for (int j = 1; j < exclusiveValues.Length
                                    && isGroup != false; j++)
                    {
                        int index = GetGroupIndex(exclusiveValues[j], group);
                        if (index < 0)
                        {
                            isGroup = false;
                            break;
                        }
                        groupIndices[j] = index;
                    }


                    if (isGroup)
                    {
                        groupInfoVector.Add(new GroupInfo(group));

                        // Nulling the matched entries in every dataset keeps them from being
                        // matched twice, and keeps their keys out of the removal pass.
                        for (int j = 0; j < exclusiveValues.Length; j++)
                        {
                            exclusiveValues[j][groupIndices[j]] = null;
                        }
                    }
                }
            }

            // Remove the values of all remaining groups
            for (int i = 0; i < exclusiveValues.Length; i++)
            {
                // Leftover groups are the rejected ones from every dataset, and their keys are
                // removed whether or not they were listed.
                if (exclusiveValues[i] != null)
                {
                    for (int j = 0; j < exclusiveValues[i].Length; j++)
                    {
                        StringVectorValue group = exclusiveValues[i][j];
                        if (group != null)
                        {
                            for (int k = 0; k < group.Count; k++)
                            {
                                if (includeValues.Contains(group[k]))
                                {
                                    includeValues.Remove(group[k]);
                                }
                            }
                        }
                    }
                }
            }
            return groupInfoVector;
        }

        /// <summary>
        /// Depth-first search by Tag, returning the first match. A control's children are searched
        /// before its later siblings.
        /// </summary>
        private Control GetControl(Control parent, string key)
        {
            foreach
            (Control control in parent.Controls)
            {
                if (object.Equals(control.Tag, key))
                {
                    return control;
                }
                Control res = GetControl(control, key);
                if (res != null)
                {
                    return res;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches from the container, using the tags set during layout: plain keys for ungrouped
        /// editors and path-qualified keys for group editors.
        /// </summary>
        public Control GetControl(string key)
        {
            return GetControl(container, key);
        }

	}


}
