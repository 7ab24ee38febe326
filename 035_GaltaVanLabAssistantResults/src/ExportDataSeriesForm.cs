/*
 * Lets the user pick which table-valued series of a data set, and which of their columns, go into
 * a delimited text file, then writes that file. The constructor lists every TableValue entry of
 * the data set, all checked. UpdateSelectPanel turns the checked series into a Time checkbox plus
 * one checkbox per distinct column name, and records each table column as a SingleColumn tied to
 * its checkbox. Checking or unchecking a series rebuilds that panel. On OK, export merges the
 * checked columns with TableMerger, optionally subtracting baselines and resampling, and hands the
 * merged table to PlainExporter with the chosen header, gap, undefined-value and delimiter
 * settings.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.Tablemath;
using GaltaVan.UI;
using GaltaVan.UI.Layouts;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.Results
{
    /// <summary>
    /// Summary description for ExportDataSeriesForm.
    /// </summary>
    public class ExportDataSeriesForm : GaltaVan.UI.TopLevelForm
    {
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox checkBoxSubtractBaseline;
        private System.Windows.Forms.CheckBox checkBoxIncludeUndefined;
        private System.Windows.Forms.CheckBox checkBoxIncludeHeader;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.RadioButton radioButtonConnectColumn;
        private System.Windows.Forms.RadioButton radioButtonEmptyGaps;
        private System.Windows.Forms.RadioButton radioButtonIgnoreGaps;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox selectGroup;
        private System.Windows.Forms.Panel selectPanel;
        private System.Windows.Forms.Button buttonExport;
        private GridFlowLayout gridFlowLayout1;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;
        /// <summary>
        /// Always the first checkbox in the select panel, and it is recreated on every rebuild; its
        /// state decides whether the first column of the merged table is written.
        /// </summary>
        private CheckBox timeColumnCheckbox;
        /// <summary>
        /// Resampling interval, read only when radioTimeDelta is checked and enabled only in that
        /// case.
        /// </summary>
        private FormattedEdit editDeltaTime;
        private RadioButton radioTimeDelta;
        private RadioButton radioTimeUnion;
        private Button cancelButton;
        private Label label1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportDataSeriesForm"/> class.
        /// File name is  the name of the file that will recieve the exported data.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="dataSeries">The data series.</param>
        /// <param name="filterIndex">Index of the filter.</param>
        public ExportDataSeriesForm(string fileName, DataSet dataSeries, int filterIndex)
        {
            InitializeComponent();
            this.fileName = fileName;
            this.dataSeries = dataSeries;
            this.filterIndex = filterIndex;
            timeOrigin = 0;

            // SetItemChecked raises ItemCheck, so this flag stops dataSeriesList_ItemCheck from
            // rebuilding the panel once per added item; the panel is built a single time at the
            // end.
            updatingDataSeries = true;
            foreach(string key in dataSeries.getKeys())
            {
                Value dataSeriesValue = dataSeries.getValue(key);
                // Only table values are listed; other values of the data set cannot be picked. A
                // missing localized name falls back to the key.
                if(dataSeriesValue is TableValue)
                {
                    string name = dataSeries.getLocalizedName(key);
                    if(name == null)
                        name = key;
                    dataSeriesList.Items.Add(new ListEntry(key,name));
                    dataSeriesList.SetItemChecked(dataSeriesList.Items.Count-1,true);
                }
            }
            updatingDataSeries = false;
            // Starts with every listed series, in list order, since all were checked above.
            selectedDataSeries = new ListEntry[dataSeriesList.CheckedIndices.Count];
            dataSeriesList.CheckedItems.CopyTo(selectedDataSeries,0);
            // With no baselined table there is nothing to subtract, so the option is cleared and
            // locked.
            if(!BaselineSubtractor.ContainsAnyBaselinedTable(dataSeries))
            {
                checkBoxSubtractBaseline.Checked = false;
                checkBoxSubtractBaseline.Enabled = false;
            }
            UpdateSelectPanel();
        }

        /// <summary>
        /// Appends a checkbox to selectPanel; its position comes from gridFlowLayout1, which
        /// targets the panel with a single top-to-bottom column.
        /// </summary>
        private CheckBox addCheckbox(string text, object tag, bool defaultChecked)
        {
            CheckBox checkbox = new CheckBox();
            checkbox.Text = text;
            checkbox.Tag = tag;
            checkbox.Checked = defaultChecked;
            checkbox.Height = 18;
            checkbox.Width = selectPanel.Width-32;
            selectPanel.Controls.Add(checkbox);
            return checkbox;
        }


        /// <summary>
        /// Set when two checked series have a column with the same display name; export then labels
        /// every column with its full name so the header stays distinguishable.
        /// </summary>
        private bool useFullNames;

        /// <summary>
        /// Rebuilds the column checkboxes from selectedDataSeries and groups columns by display
        /// name: the first occurrence creates a checkbox, and later ones share it and turn it on if
        /// their own default include is set. Example: series A and B that both have a column named
        /// Temp give one Temp checkbox, two SingleColumns named "Temp [A]" and "Temp [B]", and
        /// useFullNames true. States the user set before are lost, because all controls are
        /// recreated.
        /// </summary>
        private void UpdateSelectPanel()
        {
            selectPanel.SuspendLayout();
            selectPanel.Controls.Clear();
            // Resetting the scroll position before adding controls keeps the new checkboxes laid
            // out from the top of the panel.
            selectPanel.AutoScrollPosition = new Point(0,0);
            
            Hashtable columnNames = new Hashtable();
            timeColumnCheckbox = addCheckbox("Time",null,true);
            // singleColumns is rebuilt together with the checkboxes, since each entry holds a
            // reference to one of them.
            singleColumns.Clear();
            useFullNames = false;

            for(int i = 0; i < selectedDataSeries.Length;i++)
            {
                string key = selectedDataSeries[i].key;
                Value dataSeriesValue = dataSeries.getValue(key);
                if(dataSeriesValue is TableValue)
                {
                    string name = dataSeries.getLocalizedName(key);
                    if(name == null)
                        name = key;
                    TableValue table = (TableValue)dataSeriesValue;
                    PlainExporter exporter = new PlainExporter(timeOrigin);
                    foreach(PlainExporter.ColumnSelection columnSelection in exporter.getColumnSelection(table))
                    {
                        // The time key column of each table is covered by the single Time checkbox
                        // added above, so it gets no checkbox of its own.
                        if(columnSelection.key.Equals("time"))
                            continue;
                        CheckBox columnCheckbox = (CheckBox)columnNames[columnSelection.name]; 
                        if( columnCheckbox == null)
                        {
                            columnCheckbox = addCheckbox(columnSelection.name, null, columnSelection.include);
                            columnNames[columnSelection.name] = columnCheckbox;
                        }
                        else
                        {
                            if(columnSelection.include)
                                columnCheckbox.Checked = true;
                            useFullNames = true;
                        }
                        string fullName = columnSelection.name + " [" + name + "]";
                        SingleColumn singleColumn = new SingleColumn(table,key,columnSelection.key,fullName,columnCheckbox);
                        singleColumns.Add(singleColumn);
                    }
                }
            }
            selectPanel.ResumeLayout(true);
            selectPanel.PerformLayout();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {

                if (components != null) 
                {
                    components.Dispose();
                }
                
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Subtract baseline, merge, resample, if neccesary,  and writeout a textfile.
        /// </summary>
        public void export()
        {
            // The busy indicator and the merger are both disposed when export leaves this block,
            // including on the early returns.
            using(LengthyOperation lenghtyOperation = LengthyOperation.Begin(this)) 
            using(TableMerger merger = new TableMerger())
            {
                bool subtractBaseline = checkBoxSubtractBaseline.Checked;

                int nSelected = 0;
                for(int i = 0; i < singleColumns.Count; i++)
                {
                    SingleColumn singleColumn = (SingleColumn)singleColumns[i];
                    if(singleColumn.columnCheckbox.Checked)
                    {
                        // The key joins the table key and the column key; for example, column temp
                        // of series run1 becomes run1-temp, so equal column keys from different
                        // tables stay separate in the merger.
                        string exportKey = singleColumn.tableKey + "-" + singleColumn.columnKey;
                        string exportName = useFullNames?singleColumn.fullName:singleColumn.table.getLocalizedName(singleColumn.columnKey);
                        string keyColumn = "time";
                        TableValue tableValue = singleColumn.table;
                        // Baseline subtraction works on the whole table against its time column,
                        // and the result replaces the table for this column only.
                        if(subtractBaseline)
                            tableValue = BaselineSubtractor.SubtractBaseline(tableValue,keyColumn,false);
                        merger.addColumn(tableValue,singleColumn.columnKey,exportKey);
                        merger.SetLocalizedName(exportKey,exportName);
                        nSelected++;
                    }
                }
                // With no checked column there is nothing to merge, so the user is told and no
                // file is written.
                if(nSelected == 0)
                {
                    MessageBox.Show(this,"No added columns");
                    return;
                }
                TableValue mergeResult = merger.getTable();
                if(this.radioTimeDelta.Checked)
                {
                    // Resampling needs an interval; an undefined edit stops the export before
                    // anything is written.
                    if(this.editDeltaTime.Undefined)
                    {
                        MessageBox.Show(this,"Must define a delta time");
                        return;
                    }
                    double dt = editDeltaTime.Value;
                    bool includeUndefined = false;
                    merger.resample(dt,timeOrigin,includeUndefined);
                }
                bool includeHeader = checkBoxIncludeHeader.Checked;
                bool includeUndefinedValues = checkBoxIncludeUndefined.Checked;


                // Ignore gaps is the default mode; the two other radio buttons map to the two
                // other connect modes, and only one radio button in the group can be checked.
                PlainExporter.ConnectExport connectExport = PlainExporter.ConnectExport.do_not_connect;
                if (radioButtonEmptyGaps.Checked)
                    connectExport = PlainExporter.ConnectExport.column_with_gaps;
                if (radioButtonConnectColumn.Checked)
                    connectExport = PlainExporter.ConnectExport.separate_collumns;

                // Filter index 0 selects comma-separated output with quoted fields; any other
                // index gives tab-separated, unquoted output.
                string delimiter = "\t";
                bool quote = false;
                if(filterIndex == 0)
                {
                    delimiter = ",";
                    quote = true;
                }
                PlainExporter exporter = new PlainExporter(timeOrigin);
                // The selection is built from the merged table. Only its first entry is switched
                // by the Time checkbox; the other entries keep what getColumnSelection returned.
                PlainExporter.ColumnSelection[] columnSelection = exporter.getColumnSelection(mergeResult);
                columnSelection[0].include = this.timeColumnCheckbox.Checked;
                // Undefined values are skipped unless the NaN option is checked, hence the
                // negation.
                exporter.exportTableRaw(mergeResult,fileName,includeHeader,connectExport,!includeUndefinedValues,columnSelection,delimiter,quote);
            }
        }

        /// <summary>
        /// Item of dataSeriesList: key addresses the data set entry, and name is what the list
        /// shows through ToString.
        /// </summary>
        private class ListEntry
        {
            internal string key;
            internal string name;

            internal ListEntry(string key, string name)
            {
                this.key = key;
                this.name = name;
            }

            public override string ToString()
            {
                return name;
            }
        }

        /// <summary>
        /// One table column that can be exported, linked to the checkbox that decides whether it is
        /// included; several instances share one checkbox when display names repeat.
        /// </summary>
        private class SingleColumn
        {
            internal TableValue table;
            internal string tableKey;
            internal string columnKey;
            internal string fullName;
            internal CheckBox columnCheckbox;

            internal SingleColumn(TableValue table,string tableKey, string columnKey, string fullName, CheckBox columnCheckbox)
            {
                this.table = table;
                this.tableKey = tableKey;
                this.columnKey = columnKey;
                this.fullName  = fullName;
                this.columnCheckbox = columnCheckbox;
            }
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.editDeltaTime = new GaltaVan.UI.FormattedEdit();
            this.radioTimeDelta = new System.Windows.Forms.RadioButton();
            this.radioTimeUnion = new System.Windows.Forms.RadioButton();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.radioButtonConnectColumn = new System.Windows.Forms.RadioButton();
            this.radioButtonEmptyGaps = new System.Windows.Forms.RadioButton();
            this.radioButtonIgnoreGaps = new System.Windows.Forms.RadioButton();
            this.checkBoxSubtractBaseline = new System.Windows.Forms.CheckBox();
            this.checkBoxIncludeUndefined = new System.Windows.Forms.CheckBox();
            this.checkBoxIncludeHeader = new System.Windows.Forms.CheckBox();
            this.selectGroup = new System.Windows.Forms.GroupBox();
            this.selectPanel = new System.Windows.Forms.Panel();
            this.cancelButton = new System.Windows.Forms.Button();
            this.buttonExport = new System.Windows.Forms.Button();
            this.gridFlowLayout1 = new GaltaVan.UI.Layouts.GridFlowLayout();
            this.dataSeriesList = new System.Windows.Forms.CheckedListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.selectGroup.SuspendLayout();
            this.SuspendLayout();
            //
            // groupBox1
            //
            this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.groupBox3,
                                                                                    this.groupBox2,
                                                                                    this.checkBoxSubtractBaseline,
                                                                                    this.checkBoxIncludeUndefined,
                                                                                    this.checkBoxIncludeHeader});
            this.groupBox1.Location = new System.Drawing.Point(228, 10);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(364, 256);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Settings";
            //
            // groupBox3
            //
            this.groupBox3.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.editDeltaTime,
                                                                                    this.radioTimeDelta,
                                                                                    this.radioTimeUnion});
            this.groupBox3.Location = new System.Drawing.Point(10, 166);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(348, 80);
            this.groupBox3.TabIndex = 16;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Time column";
            //
            // editDeltaTime
            //
            this.editDeltaTime.Enabled = false;
            this.editDeltaTime.ForeColor = System.Drawing.SystemColors.Control;
            this.editDeltaTime.Format = "## m ## s";
            this.editDeltaTime.Location = new System.Drawing.Point(36, 52);
            this.editDeltaTime.Name = "editDeltaTime";
            this.editDeltaTime.ParsePrefix = false;
            this.editDeltaTime.ParseRelativeTime = true;
            this.editDeltaTime.Size = new System.Drawing.Size(80, 20);
            this.editDeltaTime.TabIndex = 2;
            this.editDeltaTime.Undefined = false;
            this.editDeltaTime.Value = 10;
            //
            // radioTimeDelta
            //
            this.radioTimeDelta.BackColor = System.Drawing.SystemColors.Control;
            this.radioTimeDelta.Location = new System.Drawing.Point(12, 34);
            this.radioTimeDelta.Name = "radioTimeDelta";
            this.radioTimeDelta.Size = new System.Drawing.Size(300, 16);
            this.radioTimeDelta.TabIndex = 1;
            this.radioTimeDelta.Text = "Resample at equidistant intervals";
            this.radioTimeDelta.CheckedChanged += new System.EventHandler(this.radioTimeDelta_CheckedChanged);
            //
            // radioTimeUnion
            //
            this.radioTimeUnion.Checked = true;
            this.radioTimeUnion.Location = new System.Drawing.Point(12, 16);
            this.radioTimeUnion.Name = "radioTimeUnion";
            this.radioTimeUnion.Size = new System.Drawing.Size(298, 16);
            this.radioTimeUnion.TabIndex = 0;
            this.radioTimeUnion.TabStop = true;
            this.radioTimeUnion.Text = "Use all source times";
            //
            // groupBox2
            //
            this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.radioButtonConnectColumn,
                                                                                    this.radioButtonEmptyGaps,
                                                                                    this.radioButtonIgnoreGaps});
            this.groupBox2.Location = new System.Drawing.Point(10, 78);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(348, 82);
            this.groupBox2.TabIndex = 15;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Gaps";
            //
            // radioButtonConnectColumn
            //
            this.radioButtonConnectColumn.Location = new System.Drawing.Point(14, 56);
            this.radioButtonConnectColumn.Name = "radioButtonConnectColumn";
            this.radioButtonConnectColumn.Size = new System.Drawing.Size(240, 18);
            this.radioButtonConnectColumn.TabIndex = 17;
            this.radioButtonConnectColumn.Text = "Include a connect-column";
            //
            // radioButtonEmptyGaps
            //
            this.radioButtonEmptyGaps.Location = new System.Drawing.Point(14, 36);
            this.radioButtonEmptyGaps.Name = "radioButtonEmptyGaps";
            this.radioButtonEmptyGaps.Size = new System.Drawing.Size(256, 20);
            this.radioButtonEmptyGaps.TabIndex = 16;
            this.radioButtonEmptyGaps.Text = "Indicate gaps by an empty line";
            //
            // radioButtonIgnoreGaps
            //
            this.radioButtonIgnoreGaps.Checked = true;
            this.radioButtonIgnoreGaps.Location = new System.Drawing.Point(14, 18);
            this.radioButtonIgnoreGaps.Name = "radioButtonIgnoreGaps";
            this.radioButtonIgnoreGaps.Size = new System.Drawing.Size(244, 16);
            this.radioButtonIgnoreGaps.TabIndex = 15;
            this.radioButtonIgnoreGaps.TabStop = true;
            this.radioButtonIgnoreGaps.Text = "Ignore gaps";
            //
            // checkBoxSubtractBaseline
            //
            this.checkBoxSubtractBaseline.Checked = true;
            this.checkBoxSubtractBaseline.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSubtractBaseline.Location = new System.Drawing.Point(14, 60);
            this.checkBoxSubtractBaseline.Name = "checkBoxSubtractBaseline";
            this.checkBoxSubtractBaseline.Size = new System.Drawing.Size(300, 14);
            this.checkBoxSubtractBaseline.TabIndex = 10;
            this.checkBoxSubtractBaseline.Text = "Subtract baseline";
            //
            // checkBoxIncludeUndefined
            //
            this.checkBoxIncludeUndefined.Location = new System.Drawing.Point(14, 34);
            this.checkBoxIncludeUndefined.Name = "checkBoxIncludeUndefined";
            this.checkBoxIncludeUndefined.Size = new System.Drawing.Size(264, 24);
            this.checkBoxIncludeUndefined.TabIndex = 9;
            this.checkBoxIncludeUndefined.Text = "Include undefined values as \'NaN\'";
            //
            // checkBoxIncludeHeader
            //
            this.checkBoxIncludeHeader.Checked = true;
            this.checkBoxIncludeHeader.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxIncludeHeader.Location = new System.Drawing.Point(14, 20);
            this.checkBoxIncludeHeader.Name = "checkBoxIncludeHeader";
            this.checkBoxIncludeHeader.Size = new System.Drawing.Size(104, 14);
            this.checkBoxIncludeHeader.TabIndex = 8;
            this.checkBoxIncludeHeader.Text = "Include header";
            //
            // selectGroup
            //
            this.selectGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                      this.selectPanel});
            this.selectGroup.Location = new System.Drawing.Point(228, 272);
            this.selectGroup.Name = "selectGroup";
            this.selectGroup.Size = new System.Drawing.Size(364, 136);
            this.selectGroup.TabIndex = 7;
            this.selectGroup.TabStop = false;
            this.selectGroup.Text = "Select columns to include";
            //
            // selectPanel
            //
            this.selectPanel.AutoScroll = true;
            this.selectPanel.AutoScrollMargin = new System.Drawing.Size(0, 10);
            this.selectPanel.Location = new System.Drawing.Point(2, 16);
            this.selectPanel.Name = "selectPanel";
            this.selectPanel.Size = new System.Drawing.Size(358, 114);
            this.selectPanel.TabIndex = 0;
            this.selectPanel.Text = "scrollPanel1";
            //
            // cancelButton
            //
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(514, 414);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Cancel";
            //
            // buttonExport
            //
            this.buttonExport.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonExport.Location = new System.Drawing.Point(432, 414);
            this.buttonExport.Name = "buttonExport";
            this.buttonExport.TabIndex = 5;
            this.buttonExport.Text = "OK";
            this.buttonExport.Click += new System.EventHandler(this.buttonExport_Click);
            //
            // gridFlowLayout1
            //
            this.gridFlowLayout1.BottomMargin = 8;
            this.gridFlowLayout1.Columns = new GridColumn[0];
            this.gridFlowLayout1.FillColumns = false;
            this.gridFlowLayout1.FillRows = false;
            this.gridFlowLayout1.FixedHeight = false;
            this.gridFlowLayout1.FixedWidth = false;
            this.gridFlowLayout1.FlowDirection = GaltaVan.UI.FlowDirection.TopToBottom;
            this.gridFlowLayout1.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
            this.gridFlowLayout1.HorizontalGap = 4;
            this.gridFlowLayout1.HorizontalMargin = 8;
            this.gridFlowLayout1.MaxColumns = 1;
            this.gridFlowLayout1.MaxRows = 0;
            this.gridFlowLayout1.MinColumns = 1;
            this.gridFlowLayout1.MinRows = 1;
            this.gridFlowLayout1.Rows = new GridRow[0];
            this.gridFlowLayout1.Target = this.selectPanel;
            this.gridFlowLayout1.TopMargin = 8;
            this.gridFlowLayout1.TrimChildren = false;
            this.gridFlowLayout1.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Top;
            this.gridFlowLayout1.VerticalGap = 4;
            //
            // dataSeriesList
            //
            this.dataSeriesList.CheckOnClick = true;
            this.dataSeriesList.Location = new System.Drawing.Point(6, 38);
            this.dataSeriesList.Name = "dataSeriesList";
            this.dataSeriesList.Size = new System.Drawing.Size(214, 364);
            this.dataSeriesList.TabIndex = 8;
            this.dataSeriesList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.dataSeriesList_ItemCheck);
            //
            // label1
            //
            this.label1.Location = new System.Drawing.Point(8, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(198, 12);
            this.label1.TabIndex = 9;
            this.label1.Text = "Select dataseries to export:";
            //
            // ExportDataSeriesForm
            //
            this.AcceptButton = this.buttonExport;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(598, 448);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.label1,
                                                                          this.dataSeriesList,
                                                                          this.selectGroup,
                                                                          this.cancelButton,
                                                                          this.buttonExport,
                                                                          this.groupBox1});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExportDataSeriesForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Export Settings";
            this.groupBox1.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.selectGroup.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// The interval edit is usable only while resampling is chosen; it starts disabled,
        /// matching the default "Use all source times".
        /// </summary>
        private void radioTimeDelta_CheckedChanged(object sender, System.EventArgs e)
        {
            bool rtdChecked = radioTimeDelta.Checked;
            editDeltaTime.Enabled = rtdChecked;
        }

        private void buttonExport_Click(object sender, System.EventArgs e)
        {
            export();
        }

        private string fileName;

        /// <summary>
        /// SingleColumn entries in the order their tables and columns were visited; export adds the
        /// checked ones to the merger in that order.
        /// </summary>
        private System.Collections.ArrayList singleColumns = new System.Collections.ArrayList();

        /// <summary>
        /// ItemCheck is raised before the item's state changes, so the clicked item is read from
        /// e.NewValue and the others from the list. The checked series are collected in list order
        /// and the column panel is rebuilt.
        /// </summary>
        private void dataSeriesList_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
        {
            if(updatingDataSeries) return;
            
            ArrayList checkedList = new ArrayList();
            for(int i = 0; i < dataSeriesList.Items.Count; i++)
            {
                bool isChecked;
                if(e.Index == i)
                {
                    isChecked = e.NewValue == CheckState.Checked;
                }
                else
                {
                    isChecked = dataSeriesList.GetItemChecked(i);
                }
                if(isChecked)
                    checkedList.Add(dataSeriesList.Items[i]);
            }

            selectedDataSeries = new ListEntry[checkedList.Count];
            checkedList.CopyTo(selectedDataSeries,0);

            UpdateSelectPanel();
        }

        private ListEntry[] selectedDataSeries;

        private System.Windows.Forms.CheckedListBox dataSeriesList;
        private GaltaVan.DataSets.DataSet dataSeries;
        /// <summary>
        /// Stays 0 in this form; it is passed to PlainExporter and to resampling as the time
        /// reference.
        /// </summary>
        private double timeOrigin;
        private int filterIndex;

        private bool updatingDataSeries;
    }
}
