/*
 * Property editor that lets a user pick the X and Y columns of a table source and the axes they
 * plot against, storing each choice in the edited data sets through DataSetUtil.SetCommonString.
 * setSourceValue and setDataSet refill the column lists first and the axis lists second, because
 * the axis step reads the column keys that the column step may have just stored. The isSetting
 * flag is raised while lists are refilled in code, so the SelectedIndexChanged handlers ignore
 * those changes and only user picks write back. Axis candidates come from the GraphManipulator
 * given to setGraphManipulator, which must be set before any axis list is refilled for a known
 * column.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Collections;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Geometry;

namespace GaltaVan.LabAssistant.Report.Graph
{
    public class ColumnAxesPropertiesControl : UserControl, SubPropertiesEditor, IMultiDataSetProvider
    {
        /// <summary>
        /// The table whose numeric columns fill the column lists; null disables the control and
        /// empties the lists.
        /// </summary>
        Value sourceValue;
        /// <summary>
        /// The data sets being edited; the column and axis keys are read from them and written back
        /// to them as shared values.
        /// </summary>
        DataSet[] dataSets;
        GraphManipulator graphManipulator;
        /// <summary>
        /// True while lists are filled in code, so the selection handlers return without writing
        /// anything back.
        /// </summary>
        bool isSetting = false;

        private System.Windows.Forms.Label label51;
        private System.Windows.Forms.ComboBox xColumnList;
        private System.Windows.Forms.ComboBox yColumnList;
        private System.Windows.Forms.Label label52;
        private System.Windows.Forms.Label label53;
        private System.Windows.Forms.ComboBox xAxisList;
        private System.Windows.Forms.Label label55;
        private System.Windows.Forms.ComboBox yAxisList;
        private System.Windows.Forms.Button button22;
        private System.Windows.Forms.Button button23;
        private System.ComponentModel.Container components = new System.ComponentModel.Container();

        public ColumnAxesPropertiesControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Matches on the column key, not the display name. Returns -1 when the key is absent, and
        /// -1 as a SelectedIndex clears the selection.
        /// </summary>
        private int findColumnIndex(ComboBox list, string columnName)
        {
            for (int i = 0; i < list.Items.Count; i++)
            {
                if (((ColumnEntry)list.Items[i]).key.Equals(columnName))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Rebuilds both column lists from the table's numeric and numeric-vector columns that have
        /// a localized name. It then selects the stored X and Y columns, writing defaults only when
        /// the data sets agree on the current value.
        /// </summary>
        private void updateColumnLists()
        {
            isSetting = true;

            // EndUpdate sits after the try block, so redraw resumes even when a DataSetException
            // is caught.
            xColumnList.BeginUpdate();
            yColumnList.BeginUpdate();
            xColumnList.Items.Clear();
            yColumnList.Items.Clear();

            try
            {
                if (sourceValue is TableValue)
                {
                    TableValue table = (TableValue)sourceValue;

                    KeyEnumerator keys = table.enumerateKeys();
                    while (keys.hasMoreKeys())
                    {
                        String key = keys.nextKey();
                        String localizedName = table.getLocalizedName(key);
                        int typeId = table.getColumnTypeId(key);

                        if (localizedName != null)
                        {
                            if ((typeId == ColumnTypes.NUMERIC) ||
                                (typeId == ColumnTypes.NUMERIC_VECTOR))
                            {
                                // The same entry object goes into both lists, so both offer
                                // identical columns in the same order.
                                ColumnEntry entry = new ColumnEntry(key, localizedName);
								xColumnList.Items.Add(entry);
								yColumnList.Items.Add(entry);
                            }
                        }
                    }                    
                }

                if (dataSets != null)
                {
                    bool commonValues = false;
                    string xColumn = DataSetUtil.GetCommonString(dataSets, "xColumn", out commonValues);
                    int index = findColumnIndex(xColumnList, xColumn);

                    // Example: a stored X column "temp" missing from [time, temp2] gives -1. If
                    // the data sets agree, "time" is written back and index 0 is selected; if they
                    // disagree, index stays -1 and nothing is selected.
                    if ((index < 0) && (xColumnList.Items.Count > 0))
                    {
                        // If there is no X column, set one if we are able
                        if (commonValues)
                        {
                            DataSetUtil.SetCommonString(dataSets, "xColumn",
                                ((ColumnEntry)xColumnList.Items[0]).key);
                            index = 0;
                        }
                    }

                    xColumnList.SelectedIndex = index;
                    
                    string yColumn = DataSetUtil.GetCommonString(dataSets, "yColumn", out commonValues);
                    index = findColumnIndex(yColumnList, yColumn);

                    // If there is no Y column, pick the first column that is different than the X column, or
                    // the first column if there is only one column.

                    bool setColumn = false;

                    // Example: with columns [time, temp, pressure] and no stored Y, index 1 picks
                    // temp, next to the X default at index 0. With only [time], index 0 is used
                    // for both.
                    if (index < 0)
                    {
                        if (commonValues)
                        {
                            if (yColumnList.Items.Count > 1)
                            {
                                index = 1;
                                setColumn  = true;
                            }
                            else if (yColumnList.Items.Count > 0)
                            {
                                setColumn = true;
                                index = 0;
                            }
                        }
                    }
                    
                    if (setColumn)
                    {
                        DataSetUtil.SetCommonString(dataSets, "yColumn",
                            ((ColumnEntry)yColumnList.Items[index]).key);
                    }

                    // If the data sets disagree on Y, index stays -1 and the Y list shows no
                    // selection.
                    yColumnList.SelectedIndex = index;
					
				}
            }
            catch (DataSetException e)
            {
                // The exception is reported and execution falls through, so the lists are still
                // closed out and isSetting is reset.
                Unexpected.exception(e);
            }

            xColumnList.EndUpdate();
            yColumnList.EndUpdate();

            isSetting = false;
        }

        #region SubPropertiesEditor implementation

        /// <summary>
        /// Null disables the control recursively and empties all four lists. Otherwise the control
        /// is enabled and the columns are refreshed before the axes.
        /// </summary>
        public void setSourceValue(Value sourceValue)
        {
            this.sourceValue = sourceValue;

            if (sourceValue == null)
            {
                UIUtil.setEnabledRecursive(this, false);
                xColumnList.Items.Clear();
                yColumnList.Items.Clear();
                xAxisList.Items.Clear();
                yAxisList.Items.Clear();
            }
            else
            {
                UIUtil.setEnabledRecursive(this, true);
				updateColumnLists();
                UpdateAxisLists();
            }
        }

        public void setDataSet(DataSet[] dataSets, String[] ids)
        {
            this.dataSets = dataSets;

			// Lists are refreshed only when a source table is known; without one the data sets are
			// just stored.
			if (sourceValue != null)
			{
				updateColumnLists();
				UpdateAxisLists();
			}
		}

		public void SetDataSetAndSource(DataSet[] dataSets, string[] ids, Value sourceValue)
		{
			// Set before setSourceValue so that its refresh works on the new data sets.
			this.dataSets = dataSets;
			this.setSourceValue(sourceValue);
		}

		#endregion

        #region IMultiDataSetProvider implementation

        public DataSet[] GetDataSets()
        {
            return dataSets;
        }

        #endregion

        public void setGraphManipulator(GraphManipulator graphManipulator)
        {
            this.graphManipulator = graphManipulator;
        }

        public void setInternalRootReference(RootReference internalReference)
        {
        }

        public int getSubPropertiesIndex(int subProperties)
        {
            return -1;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

		/// <summary>
		/// Refills one axis list with the axes that match the chosen column's quantity, unit and
		/// vector type, and selects the current axis. When the data sets share an axis value, it is
		/// cleared and then replaced with the axis the GraphManipulator picks, with the old value
		/// passed in as the current one.
		/// </summary>
		private void UpdateAxisList(AxisType axisType, string columnKey,
			string axisKey, ComboBox axisList)
		{
			isSetting = true;

			axisList.BeginUpdate();
			axisList.Items.Clear();

            // A null axis key, missing data sets or a null column key leave the list empty with no
            // selection.
            bool noKey = (axisKey == null);

			if (!noKey && dataSets != null && columnKey != null)
			{
				bool commonValue = false;
				String currentAxis = DataSetUtil.GetCommonString(dataSets, axisKey, out commonValue);

				if (commonValue)
				{
					// All selected objects share the axis: clear the axis key before picking one
					DataSetUtil.SetCommonString(dataSets, axisKey, null);
				}

				// These stay null and false when the source is not a table or lacks the column.
				String quantity = null;
				String unit = null;
                bool vector = false;

				if (sourceValue is  TableValue)
				{
					TableValue table = (TableValue)sourceValue;
					if (table.hasColumn(columnKey))
					{
						quantity = table.getColumnQuantity(columnKey);
						unit = table.getColumnUnit(columnKey);
                        vector = table.getColumnTypeId(columnKey) == ColumnTypes.NUMERIC_VECTOR;
					}
				}

                // When the data sets disagree, the value read is only used to mark the selection,
                // and nothing is written.
                string selAxis = currentAxis;
				if (commonValue) 
                {
                    selAxis = graphManipulator.getAxis(axisType, quantity, unit, currentAxis, vector);
                    // Will not create temporary axis, but will set the key if created, not very nice
                    DataSetUtil.SetCommonString(dataSets, axisKey, selAxis);
                }

				GraphManipulator.MatchedAxis[] matchedAxes = graphManipulator.getMatchedAxes(axisType, quantity, unit, selAxis, vector);

				int selIndex = -1;

				// Entries are added only when the column has a quantity; otherwise the list stays
				// empty and the selection becomes -1.
				if (quantity != null) 
                {
					for (int i = 0; i < matchedAxes.Length; i++) 
                    {
						String localizedName = graphManipulator.getAxisName(matchedAxes[i].axisId, false);
						AxisEntry axisEntry = new AxisEntry(matchedAxes[i].axisId, localizedName);
						axisList.Items.Add(axisEntry);

						// Entries are added in matchedAxes order without skipping, so i is also
						// the list position. Example: axes A, B, C with selAxis B give selIndex 1.
						if (matchedAxes[i].axisId.Equals(selAxis))
							selIndex = i;
					}
				}

				axisList.SelectedIndex = selIndex;
			}

			axisList.EndUpdate();
			isSetting = false;
		}

		/// <summary>
		/// Reads the stored X and Y column keys and refills each axis list for them. It runs after
		/// updateColumnLists, so the defaults written there are seen.
		/// </summary>
		private void UpdateAxisLists()
		{
			if (dataSets != null)
            {
                string selectedKey = DataSetUtil.GetCommonString(dataSets, "xColumn");
                UpdateAxisList(AxisType.X, selectedKey, "xAxis", xAxisList);

                selectedKey = DataSetUtil.GetCommonString(dataSets, "yColumn");
                UpdateAxisList(AxisType.Y, selectedKey, "yAxis", yAxisList);
			}
		}

		/// <summary>
		/// Refreshes the X axis list for the newly picked column before storing the column key.
		/// </summary>
		private void xColumnList_selectedIndexChanged(object source, EventArgs e)
		{
			if (isSetting)
				return;
			if (sourceValue != null) 
            {
				ColumnEntry columnEntry = (ColumnEntry)xColumnList.SelectedItem;
                if (columnEntry != null)
                {
                    UpdateAxisList(AxisType.X, columnEntry.key, "xAxis", xAxisList);
                }
                DataSetUtil.SetCommonString(dataSets, "xColumn", columnEntry.key);
			}
		}

		private void yColumnList_selectedIndexChanged(object source, EventArgs e)
		{
			if (isSetting)
				return;
			if (sourceValue != null) 
            {
				// Both the axis refresh and the stored key are skipped when nothing is selected.
				ColumnEntry columnEntry = (ColumnEntry)yColumnList.SelectedItem;
				if (columnEntry != null) 
                {
                    UpdateAxisList(AxisType.Y, columnEntry.key, "yAxis", yAxisList);
                    DataSetUtil.SetCommonString(dataSets, "yColumn", columnEntry.key);
                }
			}
		}

		/// <summary>
		/// Stores the picked axis id under xAxis; a null selection writes nothing.
		/// </summary>
		private void xAxisList_selectedIndexChanged(object source, EventArgs e)
		{
			if (isSetting)
				return;
			if (sourceValue != null) 
            {
				AxisEntry axisEntry = (AxisEntry) xAxisList.SelectedItem;

				if (axisEntry != null) 
                {
					DataSetUtil.SetCommonString(dataSets, "xAxis", axisEntry.axisId);
				}
			}
		}

		private void yAxisList_selectedIndexChanged(object source, EventArgs e)
		{
			if (isSetting)
				return;
			if (sourceValue != null)
            {
				AxisEntry axisEntry = (AxisEntry) yAxisList.SelectedItem;

				if (axisEntry != null) 
                {
					DataSetUtil.SetCommonString(dataSets, "yAxis", axisEntry.axisId);
				}
			}
		}

        /// <remarks>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </remarks>
        private void InitializeComponent()
		{
			this.label51 = new System.Windows.Forms.Label();
			this.xColumnList = new System.Windows.Forms.ComboBox();
			this.yColumnList = new System.Windows.Forms.ComboBox();
			this.label52 = new System.Windows.Forms.Label();
			this.label53 = new System.Windows.Forms.Label();
			this.xAxisList = new System.Windows.Forms.ComboBox();
			this.label55 = new System.Windows.Forms.Label();
			this.yAxisList = new System.Windows.Forms.ComboBox();
			this.button22 = new System.Windows.Forms.Button();
			this.button23 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label51
			// 
			this.label51.Location = new System.Drawing.Point(10, 14);
			this.label51.Name = "label51";
			this.label51.Size = new System.Drawing.Size(54, 14);
			this.label51.TabIndex = 1;
			this.label51.Text = "X-column:";
			// 
			// xColumnList
			// 
			this.xColumnList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.xColumnList.Location = new System.Drawing.Point(78, 10);
			this.xColumnList.Name = "xColumnList";
			this.xColumnList.Size = new System.Drawing.Size(228, 21);
			this.xColumnList.TabIndex = 2;
			this.xColumnList.SelectedIndexChanged += new System.EventHandler(this.xColumnList_selectedIndexChanged);
			// 
			// yColumnList
			// 
			this.yColumnList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.yColumnList.Location = new System.Drawing.Point(78, 36);
			this.yColumnList.Name = "yColumnList";
			this.yColumnList.Size = new System.Drawing.Size(228, 21);
			this.yColumnList.TabIndex = 4;
			this.yColumnList.SelectedIndexChanged += new System.EventHandler(this.yColumnList_selectedIndexChanged);
			// 
			// label52
			// 
			this.label52.Location = new System.Drawing.Point(10, 40);
			this.label52.Name = "label52";
			this.label52.Size = new System.Drawing.Size(54, 14);
			this.label52.TabIndex = 0;
			this.label52.Text = "Y-column:";
			// 
			// label53
			// 
			this.label53.Location = new System.Drawing.Point(10, 80);
			this.label53.Name = "label53";
			this.label53.Size = new System.Drawing.Size(48, 18);
			this.label53.TabIndex = 6;
			this.label53.Text = "X-axis:";
			// 
			// xAxisList
			// 
			this.xAxisList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.xAxisList.Location = new System.Drawing.Point(78, 76);
			this.xAxisList.Name = "xAxisList";
			this.xAxisList.Size = new System.Drawing.Size(228, 21);
			this.xAxisList.TabIndex = 5;
			this.xAxisList.SelectedIndexChanged += new System.EventHandler(this.xAxisList_selectedIndexChanged);
			// 
			// label55
			// 
			this.label55.Location = new System.Drawing.Point(10, 106);
			this.label55.Name = "label55";
			this.label55.Size = new System.Drawing.Size(56, 18);
			this.label55.TabIndex = 7;
			this.label55.Text = "Y-axis:";
			// 
			// yAxisList
			// 
			this.yAxisList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.yAxisList.Location = new System.Drawing.Point(78, 102);
			this.yAxisList.Name = "yAxisList";
			this.yAxisList.Size = new System.Drawing.Size(228, 21);
			this.yAxisList.TabIndex = 3;
			this.yAxisList.SelectedIndexChanged += new System.EventHandler(this.yAxisList_selectedIndexChanged);
			// 
			// button22
			// 
			this.button22.Location = new System.Drawing.Point(314, 76);
			this.button22.Name = "button22";
			this.button22.TabIndex = 9;
			this.button22.Text = "Create new";
            // 
            // button23
            // 
            this.button23.Location = new System.Drawing.Point(314, 102);
            this.button23.Name = "button23";
            this.button23.TabIndex = 8;
            this.button23.Text = "Create new";

			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.button23,
																		  this.button22,
																		  this.yAxisList,
																		  this.label55,
																		  this.xAxisList,
																		  this.label53,
																		  this.label52,
																		  this.yColumnList,
																		  this.xColumnList,
																		  this.label51});
			this.Name = "ColumnAxesPropertiesControl";
			this.Size = new System.Drawing.Size(422, 186);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// List item pairing a column key with its display name; ToString supplies the text the
		/// ComboBox shows.
		/// </summary>
		sealed class ColumnEntry
		{
			internal readonly string key;
			internal readonly string localizedName;

			internal ColumnEntry(string key, string localizedName)
			{
				this.key = key;
				this.localizedName = localizedName;
			}


			public override string ToString()
			{
				return localizedName;
			}
		}

		/// <summary>
		/// List item pairing an axis id with its display name; the id is what gets stored and the
		/// name is what is shown.
		/// </summary>
		sealed class AxisEntry
		{
			internal readonly string axisId;
			internal readonly string name;

			internal AxisEntry(string axisId, string name)
			{
				this.axisId = axisId;
				this.name = name;
			}

			public override string ToString()
			{
				return name;
			}
		}
    }
}
