/*
 * Lets the user pick export settings and columns for a TableValue, then writes the table through
 * PlainExporter. The constructor asks a PlainExporter for the table's column selection and adds
 * one checkbox per column to selectPanel, with the column key in each checkbox's Tag. export asks
 * a second exporter for the same selection and excludes every column whose checkbox is unchecked,
 * matching by key. It then optionally subtracts the baseline and writes tab-separated output.
 * Nothing is written until export is called with a destination file name.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Data;
using GaltaVan.IO;
using GaltaVan.Mathematics;
using GaltaVan.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.UI.Layouts;

using GaltaVan.SimObjects;
using GaltaVan.DataSets;


namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Form for exporting tables of experimental results.
	/// </summary>
	public class ExportTableForm : GaltaVan.UI.TopLevelForm
	{
		TableValue table;
		double timeOrigin = 0;

		CheckBox[] columnCheckboxes;


		public ExportTableForm(TableValue table)
		{
			this.table = table;

			InitializeComponent();

			selectPanel.SuspendLayout();
			// timeOrigin stays 0 and is also used by export, so both exporters are built the same
			// way.
			PlainExporter exp = new PlainExporter(timeOrigin);
			PlainExporter.ColumnSelection[] cols = exp.getColumnSelection(table);
			columnCheckboxes = new CheckBox[cols.Length];
			for (int i=0; i<cols.Length; i++) {
				CheckBox cb = new CheckBox();
				PlainExporter.ColumnSelection cs = cols[i];
				cb.Text = cs.name;
				// export maps a checkbox back to its column through this key, never through the
				// label text.
				cb.Tag = cs.key;
				cb.Checked = cs.include;
				cb.Height = 18;
				// Leaves 32 pixels of the panel free; a 358-wide panel gives 326-wide checkboxes.
				// gridFlowLayout1 places them in one vertical column inside selectPanel.
				cb.Width = selectPanel.Width-32;
				columnCheckboxes[i] = cb;
			}
			selectPanel.Controls.AddRange(columnCheckboxes);
			selectPanel.ResumeLayout();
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

		#region Windows Form Designer generated code
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.CheckBox checkBoxIncludeHeader;
		private System.Windows.Forms.CheckBox checkBoxIncludeUndefined;
		private System.Windows.Forms.CheckBox checkBoxSubtractBaseline;
		private System.Windows.Forms.Button buttonExport;
		private System.Windows.Forms.GroupBox selectGroup;
		private System.Windows.Forms.Panel selectPanel;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.RadioButton radioButtonConnectColumn;
		private System.Windows.Forms.RadioButton radioButtonEmptyGaps;
		private System.Windows.Forms.RadioButton radioButtonIgnoreGaps;
		private GaltaVan.UI.Layouts.GridFlowLayout gridFlowLayout1;

		/// <summary>
		///  Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.radioButtonConnectColumn = new System.Windows.Forms.RadioButton();
			this.radioButtonEmptyGaps = new System.Windows.Forms.RadioButton();
			this.radioButtonIgnoreGaps = new System.Windows.Forms.RadioButton();
			this.checkBoxSubtractBaseline = new System.Windows.Forms.CheckBox();
			this.checkBoxIncludeUndefined = new System.Windows.Forms.CheckBox();
			this.checkBoxIncludeHeader = new System.Windows.Forms.CheckBox();
			this.buttonExport = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.selectGroup = new System.Windows.Forms.GroupBox();
			this.selectPanel = new System.Windows.Forms.Panel();
			this.gridFlowLayout1 = new GaltaVan.UI.Layouts.GridFlowLayout();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.selectGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.groupBox2,
																					this.checkBoxSubtractBaseline,
																					this.checkBoxIncludeUndefined,
																					this.checkBoxIncludeHeader});
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(364, 164);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Settings";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.radioButtonConnectColumn,
																					this.radioButtonEmptyGaps,
																					this.radioButtonIgnoreGaps});
			this.groupBox2.Location = new System.Drawing.Point(12, 76);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(340, 78);
			this.groupBox2.TabIndex = 4;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Gaps";
			// 
			// radioButtonConnectColumn
			// 
			this.radioButtonConnectColumn.Location = new System.Drawing.Point(12, 54);
			this.radioButtonConnectColumn.Name = "radioButtonConnectColumn";
			this.radioButtonConnectColumn.Size = new System.Drawing.Size(240, 18);
			this.radioButtonConnectColumn.TabIndex = 10;
			this.radioButtonConnectColumn.Text = "Include a connect-column";
			// 
			// radioButtonEmptyGaps
			// 
			this.radioButtonEmptyGaps.Location = new System.Drawing.Point(12, 34);
			this.radioButtonEmptyGaps.Name = "radioButtonEmptyGaps";
			this.radioButtonEmptyGaps.Size = new System.Drawing.Size(256, 20);
			this.radioButtonEmptyGaps.TabIndex = 9;
			this.radioButtonEmptyGaps.Text = "Indicate gaps by an empty line";
			// 
			// radioButtonIgnoreGaps
			// 
			this.radioButtonIgnoreGaps.Checked = true;
			this.radioButtonIgnoreGaps.Location = new System.Drawing.Point(12, 16);
			this.radioButtonIgnoreGaps.Name = "radioButtonIgnoreGaps";
			this.radioButtonIgnoreGaps.Size = new System.Drawing.Size(244, 16);
			this.radioButtonIgnoreGaps.TabIndex = 8;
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
			this.checkBoxSubtractBaseline.TabIndex = 3;
			this.checkBoxSubtractBaseline.Text = "Subtract baseline";
			// 
			// checkBoxIncludeUndefined
			// 
			this.checkBoxIncludeUndefined.Location = new System.Drawing.Point(14, 34);
			this.checkBoxIncludeUndefined.Name = "checkBoxIncludeUndefined";
			this.checkBoxIncludeUndefined.Size = new System.Drawing.Size(264, 24);
			this.checkBoxIncludeUndefined.TabIndex = 2;
			this.checkBoxIncludeUndefined.Text = "Include undefined values as \'NaN\'";
			// 
			// checkBoxIncludeHeader
			// 
			this.checkBoxIncludeHeader.Checked = true;
			this.checkBoxIncludeHeader.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxIncludeHeader.Location = new System.Drawing.Point(14, 20);
			this.checkBoxIncludeHeader.Name = "checkBoxIncludeHeader";
			this.checkBoxIncludeHeader.Size = new System.Drawing.Size(104, 14);
			this.checkBoxIncludeHeader.TabIndex = 1;
			this.checkBoxIncludeHeader.Text = "Include header";
			// 
			// buttonExport
			// 
			this.buttonExport.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonExport.Location = new System.Drawing.Point(212, 322);
			this.buttonExport.Name = "buttonExport";
			this.buttonExport.TabIndex = 2;
			this.buttonExport.Text = "Export as...";
			this.buttonExport.Click += new System.EventHandler(this.buttonExport_Click);
			// 
			// button2
			// 
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(294, 322);
			this.button2.Name = "button2";
			this.button2.TabIndex = 3;
			this.button2.Text = "Cancel";
			// 
			// selectGroup
			// 
			this.selectGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.selectPanel});
			this.selectGroup.Location = new System.Drawing.Point(8, 178);
			this.selectGroup.Name = "selectGroup";
			this.selectGroup.Size = new System.Drawing.Size(364, 136);
			this.selectGroup.TabIndex = 4;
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
			// gridFlowLayout1
			// 
			this.gridFlowLayout1.BottomMargin = 8;
			this.gridFlowLayout1.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
			this.gridFlowLayout1.FillColumns = false;
			this.gridFlowLayout1.FillRows = false;
			this.gridFlowLayout1.FixedHeight = false;
			this.gridFlowLayout1.FixedWidth = false;
			this.gridFlowLayout1.FlowDirection = GaltaVan.UI.FlowDirection.Vertical;
			this.gridFlowLayout1.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
			this.gridFlowLayout1.HorizontalGap = 4;
			this.gridFlowLayout1.HorizontalMargin = 8;
			this.gridFlowLayout1.MaxColumns = 1;
			this.gridFlowLayout1.MaxRows = 0;
			this.gridFlowLayout1.MinColumns = 1;
			this.gridFlowLayout1.MinRows = 1;
			this.gridFlowLayout1.Rows = new GaltaVan.UI.Layouts.GridRow[0];
			this.gridFlowLayout1.Target = this.selectPanel;
			this.gridFlowLayout1.TopMargin = 8;
			this.gridFlowLayout1.TrimChildren = false;
			this.gridFlowLayout1.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Top;
			this.gridFlowLayout1.VerticalGap = 4;
			// 
			// ExportTableForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(378, 353);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		   this.selectGroup,
																		   this.button2,
																		   this.buttonExport,
																		   this.groupBox1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ExportTableForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Export Table";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.selectGroup.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	

		
		internal void export(string destFilename)
		{
			bool incHeader = checkBoxIncludeHeader.Checked;
			bool incUndef = checkBoxIncludeUndefined.Checked;
			bool subtrBase = checkBoxSubtractBaseline.Checked;

			// The radio buttons share groupBox2, so at most one of the two checks below replaces
			// this IGNORE default.
			PlainExporter.ConnectExport connect = PlainExporter.ConnectExport.IGNORE;

			if ( radioButtonEmptyGaps.Checked )
			{
				connect = PlainExporter.ConnectExport.INSERT_EMPTY;
			}
			if ( radioButtonConnectColumn.Checked )
			{
				connect = PlainExporter.ConnectExport.CONNECT_COLUMN;
			}

			
			PlainExporter exp = new PlainExporter(timeOrigin);

			PlainExporter.ColumnSelection[] cols = exp.getColumnSelection(table);

			// Only unchecked boxes change cols; a checked box keeps the include value the exporter
			// returned.
			for (int i=0; i<columnCheckboxes.Length; i++) {
				if (!columnCheckboxes[i].Checked) {
					string key = (string)columnCheckboxes[i].Tag;
					for (int k=0; k<cols.Length; k++) {
						if (key.Equals(cols[k].key))
							cols[k].include = false;
					}
				}
			}

			if (subtrBase)
			{
				table = Analysis.BaselineSubtractor.SubtractBaseline(table, "time", false);
			}

			// The undefined-values flag is passed negated.
			exp.exportTableRaw(table, destFilename, incHeader, connect, !incUndef, cols, "\t", true);
		}

		/// <summary>
		/// The button's DialogResult of OK is what closes the dialog.
		/// </summary>
		private void buttonExport_Click(object sender, EventArgs e)
		{
		}
	}
}
