/*
 * Shows per-section statistics for one chosen numeric column of a table, in a grid bound to an
 * info table that a ColumnInfoTracker fills. The constructor lists the table's float columns in a
 * combo box, but only when the table has a time column. If no usable column is found, the
 * constructor disables the controls. Tracking starts when the form is shown, on each combo or
 * radio-button change, and stops when it is hidden.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Constraints;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.UI.DataSets
{
	public class TableInfoForm : System.Windows.Forms.Form, IDisplayStateListener
	{
		/// <summary>
		/// Stays null unless the table has a time column and at least one float column; while null,
		/// every tracking call does nothing.
		/// </summary>
		private ColumnInfoTracker colTracker;
		private TableInfoDistiller.ColumnInfo[] yInfos;

		/// <summary>
		/// Raw column names kept in step with the combo items, so combo index i maps to
		/// columnKeys[i].
		/// </summary>
		private System.Collections.ArrayList columnKeys =
			new System.Collections.ArrayList();

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.GroupBox columnInfoGroup;
		private GaltaVan.UI.GridControl columnInfoGrid;
		private System.Windows.Forms.RadioButton showAllSections;
		private System.Windows.Forms.RadioButton showBaselineSections;
		private System.Windows.Forms.RadioButton showMainSections;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox edit1;
		private System.Windows.Forms.ComboBox columnList;
		private System.Windows.Forms.Button button1;

		public TableInfoForm(RootedValue rootedValue)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Throws InvalidCastException if the rooted value is not a TableValue.
			TableValue table = (TableValue)rootedValue.Value;

			if (TableInfoDistiller.hasTimeColumn(table))
			{
				yInfos = TableInfoDistiller.findFloatColumns(table);

				if (yInfos!=null && yInfos.Length>0)
				{
					for (int i=0; i<yInfos.Length; i++)
					{
						try
						{
							// A column whose name lookup returns null or throws DataSetException
							// is skipped, so combo indices can differ from yInfos indices.
							string name = table.getLocalizedName(yInfos[i].name);

							if (name!=null)
							{
								columnList.Items.Add(name);
								columnKeys.Add(yInfos[i].name);
							}
						}
						catch (DataSetException)
						{
						}
					}

					// Not set if every column was skipped, since index 0 then does not exist.
					// Setting it raises SelectedIndexChanged before colTracker exists, so that
					// first update does nothing.
					if (columnList.Items.Count>0)
						columnList.SelectedIndex = 0;

					colTracker = new ColumnInfoTracker(table);

					TableMatrix matrix = new TableMatrix();

					columnInfoGrid.setMatrix(matrix);
					columnInfoGrid.setFormatProvider(colTracker.getFormatProvider(
						matrix));
					try 
					{ 
						// A failure here is reported, but colTracker stays set, so the controls
						// remain enabled.
						TableValue infoTable = colTracker.getInfoTable();
						matrix.addColumn(infoTable,"name",true);
						matrix.addColumn(infoTable,"numData",true);
						matrix.addColumn(infoTable,"duration",true);
						matrix.addColumn(infoTable,"mean",true);
						matrix.addColumn(infoTable,"slope",true);
						matrix.addColumn(infoTable,"integral",true);
						matrix.addColumn(infoTable,"peakArea",true);
					} 
					catch (DataSetException ex) 
					{
						Unexpected.exception(ex);
					}
				}
			}

			if (colTracker==null)
			{
				UIUtil.setEnabledRecursive(columnInfoGroup,false);
				columnList.Enabled = false;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void updateColumnTracker()
		{
			if (colTracker!=null)
			{
				int index = columnList.SelectedIndex;

				// SelectedIndex is -1 when the combo has no selection, for example when it is
				// empty.
				if (index >= 0)
				{
					string colKey = (string)columnKeys[index];
					int sectMode;

					// With "Show main sections" checked, sectMode is 2; baseline is the fallback
					// and gives 1.
					if (showAllSections.Checked)
						sectMode = 3;
					else if (showMainSections.Checked)
						sectMode = 2;
					else
						sectMode = 1;

					colTracker.startTrack(colKey,sectMode);
				}
			}
		}

		void IDisplayStateListener.OnShow()
		{
			updateColumnTracker();
		}

		void IDisplayStateListener.OnHide()
		{
			// Null only when the constructor found no trackable column.
			if (colTracker!=null)
				colTracker.stopTrack();
		}

		private void showSections_checkedChanged(object source, EventArgs e)
		{
			updateColumnTracker();
		}

		private void columnList_selectedIndexChanged(object source, EventArgs e)
		{
			updateColumnTracker();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.columnInfoGroup = new System.Windows.Forms.GroupBox();
			this.columnInfoGrid = new GaltaVan.UI.GridControl();
			this.showMainSections = new System.Windows.Forms.RadioButton();
			this.showBaselineSections = new System.Windows.Forms.RadioButton();
			this.showAllSections = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			this.edit1 = new System.Windows.Forms.TextBox();
			this.columnList = new System.Windows.Forms.ComboBox();
			this.button1 = new System.Windows.Forms.Button();
			this.columnInfoGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// columnInfoGroup
			// 
			this.columnInfoGroup.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.columnInfoGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																						   this.columnInfoGrid,
																						   this.showMainSections,
																						   this.showBaselineSections,
																						   this.showAllSections});
			this.columnInfoGroup.Location = new System.Drawing.Point(12, 42);
			this.columnInfoGroup.Name = "columnInfoGroup";
			this.columnInfoGroup.Size = new System.Drawing.Size(520, 264);
			this.columnInfoGroup.TabIndex = 0;
			this.columnInfoGroup.TabStop = false;
			this.columnInfoGroup.Text = "Section information for";
			// 
			// columnInfoGrid
			// 
			this.columnInfoGrid.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.columnInfoGrid.Location = new System.Drawing.Point(20, 48);
			this.columnInfoGrid.Name = "columnInfoGrid";
			this.columnInfoGrid.Size = new System.Drawing.Size(484, 203);
			this.columnInfoGrid.TabIndex = 3;
			// 
			// showMainSections
			// 
			this.showMainSections.Enabled = false;
			this.showMainSections.Location = new System.Drawing.Point(140, 22);
			this.showMainSections.Name = "showMainSections";
			this.showMainSections.Size = new System.Drawing.Size(127, 23);
			this.showMainSections.TabIndex = 0;
			this.showMainSections.Text = "Show main sections";
			this.showMainSections.CheckedChanged += new System.EventHandler(showSections_checkedChanged);
			// 
			// showBaselineSections
			// 
			this.showBaselineSections.Enabled = false;
			this.showBaselineSections.Location = new System.Drawing.Point(272, 22);
			this.showBaselineSections.Name = "showBaselineSections";
			this.showBaselineSections.Size = new System.Drawing.Size(156, 23);
			this.showBaselineSections.TabIndex = 1;
			this.showBaselineSections.Text = "Show baseline sections";
			this.showBaselineSections.CheckedChanged += new System.EventHandler(showSections_checkedChanged);
			// 
			// showAllSections
			// 
			this.showAllSections.Checked = true;
			this.showAllSections.Location = new System.Drawing.Point(20, 22);
			this.showAllSections.Name = "showAllSections";
			this.showAllSections.Size = new System.Drawing.Size(114, 23);
			this.showAllSections.TabIndex = 2;
			this.showAllSections.TabStop = true;
			this.showAllSections.Text = "Show all sections";
			this.showAllSections.CheckedChanged += new System.EventHandler(showSections_checkedChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(18, 14);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "Number of data";
			
			// 
			// edit1
			// 
			this.edit1.BackColor = System.Drawing.SystemColors.Control;
			this.edit1.Location = new System.Drawing.Point(98, 12);
			this.edit1.Name = "edit1";
			this.edit1.ReadOnly = true;
			this.edit1.Size = new System.Drawing.Size(62, 20);
			this.edit1.TabIndex = 2;
			this.edit1.Text = "";
			

			// 
			// columnList
			// 
			this.columnList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.columnList.Location = new System.Drawing.Point(138, 38);
			this.columnList.Name = "columnList";
			this.columnList.Size = new System.Drawing.Size(121, 21);
			this.columnList.TabIndex = 3;
			this.columnList.SelectedIndexChanged += new System.EventHandler(columnList_selectedIndexChanged);
			// 
			// button1
			// 
			this.button1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.button1.Location = new System.Drawing.Point(32, 315);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(200, 23);
			this.button1.TabIndex = 4;
			this.button1.Text = "Choose column/section data...";
			// 
			// TableInfoForm
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(541, 348);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.columnList,
																		  this.button1,
																		  this.edit1,
																		  this.label1,
																		  this.columnInfoGroup});
			this.Name = "TableInfoForm";
			this.Text = "TableInfoForm";
			this.columnInfoGroup.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
