/*
 * Provides the property dialog for function plots: one "Line" tab whose color picker and line
 * width picker are bound through their DataSetKey to "appearance.color" and
 * "appearance.thickness", the keys that FunctionPlotType reads. The style combo box is disabled.
 * The form only stores the data sets it is given and returns them from GetDataSets, and it does
 * nothing with the root reference.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.AnalysisCore;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Report;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Property dialog for function plots.
	/// </summary>
	public class FunctionPropertiesForm : Form, SubPropertiesEditor, IMultiDataSetProvider
	{
		private System.Windows.Forms.TabPage appearancePage;
		private GaltaVan.LabAssistant.UI.SubscriberColorPicker subscriberColorPicker5;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label label2;
		private GaltaVan.LabAssistant.UI.LineWidthPicker lineWidthPicker;
		private System.Windows.Forms.Label label54;
		private System.Windows.Forms.Label thicknessLabel;
		private System.Windows.Forms.ComboBox comboBox63;
		private GaltaVan.LabAssistant.Report.Graph.GraphManipulator graphManipulator;
		GaltaVan.DataSets.DataSet[] dataSets;

		private System.Windows.Forms.TabControl tabControl;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();

		public FunctionPropertiesForm()
		{
			//
			// Required for Win Form Designer support
			//
			InitializeComponent();
		}

		public void setDataSet(GaltaVan.DataSets.DataSet[] data, string[] ids)
		{
			// Keeps the caller's array itself; GetDataSets hands back this same reference.
			dataSets = data;
		}

		public void setGraphManipulator(GraphManipulator graphManipulator)
		{
			this.graphManipulator = graphManipulator;
		}

		public DataSet[] GetDataSets()
		{
			return dataSets;
		}

		public void setInternalRootReference(RootReference internalReference)
		{
			
		}

		/// <summary>
		/// The form has a single tab, so sub-properties 0 and 1 both map to tab 0; any other code
		/// gives -1.
		/// </summary>
		public int getSubPropertiesIndex(int subProperties)
		{
			switch (subProperties)
			{
				case 0:
					return 0;
				case 1:
					return 0;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the container only on an explicit Dispose, not during finalization; the
			// base class then releases the form itself.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		private void tabControl_selectedIndexChanged(object source, EventArgs e)
		{
		}

		private void linePropertiesControl1_click(object source, EventArgs e)
		{
		}

		private void nonSectionizedLinePropertiesControl1_click(object source, EventArgs e)
		{
		}

		private void InitializeComponent()
		{
			this.tabControl = new System.Windows.Forms.TabControl();
			this.appearancePage = new System.Windows.Forms.TabPage();
			this.subscriberColorPicker5 = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
			this.label10 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.lineWidthPicker = new GaltaVan.LabAssistant.UI.LineWidthPicker();
			this.label54 = new System.Windows.Forms.Label();
			this.thicknessLabel = new System.Windows.Forms.Label();
			this.comboBox63 = new System.Windows.Forms.ComboBox();
			this.tabControl.SuspendLayout();
			this.appearancePage.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.appearancePage);
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 2;
			this.tabControl.Size = new System.Drawing.Size(512, 322);
			this.tabControl.TabIndex = 0;
			this.tabControl.Text = "tabControl1";
			this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_selectedIndexChanged);
			// 
			// appearancePage
			// 
			this.appearancePage.Controls.Add(this.lineWidthPicker);
			this.appearancePage.Controls.Add(this.label54);
			this.appearancePage.Controls.Add(this.thicknessLabel);
			this.appearancePage.Controls.Add(this.comboBox63);
			this.appearancePage.Controls.Add(this.subscriberColorPicker5);
			this.appearancePage.Controls.Add(this.label10);
			this.appearancePage.Location = new System.Drawing.Point(4, 22);
			this.appearancePage.Name = "appearancePage";
			this.appearancePage.Size = new System.Drawing.Size(504, 296);
			this.appearancePage.TabIndex = 0;
			this.appearancePage.Text = "Line";
			// 
			// subscriberColorPicker5
			// 
			this.subscriberColorPicker5.BackColor = System.Drawing.SystemColors.Window;
			this.subscriberColorPicker5.BorderStyle = GaltaVan.UI.ControlBorderStyle.Sunken;
			this.subscriberColorPicker5.Color = System.Drawing.Color.Red;
			this.subscriberColorPicker5.DataSetKey = "appearance.color";
			this.subscriberColorPicker5.Location = new System.Drawing.Point(78, 10);
			this.subscriberColorPicker5.Name = "subscriberColorPicker5";
			this.subscriberColorPicker5.Size = new System.Drawing.Size(128, 21);
			this.subscriberColorPicker5.TabIndex = 3;
			this.subscriberColorPicker5.Text = "subscriberColorPicker1";
			this.subscriberColorPicker5.Undefined = false;
			this.subscriberColorPicker5.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Subscribe;
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(10, 14);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(44, 14);
			this.label10.TabIndex = 2;
			this.label10.Text = "Color:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(20, 50);
			this.label2.Name = "label2";
			this.label2.TabIndex = 0;
			this.label2.Text = "Dsdfsdfsdf";
			// 
			// lineWidthPicker
			// 
			this.lineWidthPicker.DataSetKey = "appearance.thickness";
			this.lineWidthPicker.Location = new System.Drawing.Point(78, 62);
			this.lineWidthPicker.Name = "lineWidthPicker";
			this.lineWidthPicker.Size = new System.Drawing.Size(128, 21);
			this.lineWidthPicker.Subscribe = false;
			this.lineWidthPicker.TabIndex = 9;
			this.lineWidthPicker.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Copy;
			this.lineWidthPicker.WidthDataUnit = GaltaVan.LabAssistant.UI.LengthUnit.Points;
			// 
			// label54
			// 
			this.label54.Enabled = false;
			this.label54.Location = new System.Drawing.Point(10, 40);
			this.label54.Name = "label54";
			this.label54.Size = new System.Drawing.Size(42, 14);
			this.label54.TabIndex = 6;
			this.label54.Text = "Style:";
			// 
			// thicknessLabel
			// 
			this.thicknessLabel.Location = new System.Drawing.Point(10, 66);
			this.thicknessLabel.Name = "thicknessLabel";
			this.thicknessLabel.Size = new System.Drawing.Size(60, 14);
			this.thicknessLabel.TabIndex = 8;
			this.thicknessLabel.Text = "Thickness:";
			// 
			// comboBox63
			// 
			this.comboBox63.Enabled = false;
			this.comboBox63.Location = new System.Drawing.Point(78, 36);
			this.comboBox63.Name = "comboBox63";
			this.comboBox63.Size = new System.Drawing.Size(128, 21);
			this.comboBox63.TabIndex = 7;
			this.comboBox63.Text = "(not implemented)";
			// 
			// FunctionPropertiesForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(512, 322);
			this.Controls.Add(this.tabControl);
			this.Name = "FunctionPropertiesForm";
			this.Text = "LineScatterPropertiesForm";
			this.tabControl.ResumeLayout(false);
			this.appearancePage.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
