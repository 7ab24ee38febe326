/*
 * Designer-built panel of line options: a checkbox for joining datapoints, colour pickers bound by
 * DataSetKey strings, a thickness picker and choices for how ignored data is drawn. The colour
 * pickers have ValueTransfer set to ToGui and the thickness picker to FromGui. The control exposes
 * whatever data set it was given through IDataSetProvider.
 */
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.ComponentModel;
using GaltaVan.Threading;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Drawing.ColorConversion;

using GaltaVan.BusinessUI;
using GaltaVan.DataSets;
using GaltaVan.DataSets.BusinessUI;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class NonSectionizedLinePropertiesControl : System.Windows.Forms.UserControl, IDataSetProvider 
	{
		/// <summary>
		/// Stored exactly as passed to setDataSet, null included, and handed back unchanged by
		/// getDataSet; this class does nothing else with it.
		/// </summary>
		private GaltaVan.DataSets.DataSet dataSet;
		private System.Windows.Forms.Panel panel5;
		private System.Windows.Forms.GroupBox groupBox36;
		private GaltaVan.LabAssistant.UI.SubscriberColorPicker subscriberColorPicker1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox comboBox63;
		private System.Windows.Forms.Label label25;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label54;
		private System.Windows.Forms.ComboBox comboBox64;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox checkBox1;
		private GaltaVan.LabAssistant.UI.LineWidthPicker lineWidthPicker1;
		private System.Windows.Forms.ComboBox comboBox1;
		private GaltaVan.LabAssistant.UI.SubscriberColorPicker subscriberColorPicker4;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();

		public NonSectionizedLinePropertiesControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// These two methods are the IDataSetProvider members. The setter only replaces the
		/// reference and does not refresh the child controls.
		/// </summary>
		public void setDataSet(DataSet dataSet)
		{
			this.dataSet = dataSet;
		}
        
		public DataSet getDataSet()
		{
			return dataSet;
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.panel5 = new System.Windows.Forms.Panel();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.groupBox36 = new System.Windows.Forms.GroupBox();
            this.subscriberColorPicker1 = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
            this.label4 = new System.Windows.Forms.Label();
            this.subscriberColorPicker4 = new GaltaVan.LabAssistant.UI.SubscriberColorPicker();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lineWidthPicker1 = new GaltaVan.LabAssistant.UI.LineWidthPicker();
            this.label54 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.comboBox63 = new System.Windows.Forms.ComboBox();
            this.comboBox64 = new System.Windows.Forms.ComboBox();
            this.panel5.SuspendLayout();
            this.groupBox36.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel5
            // 
            this.panel5.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.checkBox1,
            this.groupBox36});
            this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(504, 250);
            this.panel5.TabIndex = 0;
            this.panel5.Text = "panel5";
            // 
            // checkBox1
            // 
            this.checkBox1.Location = new System.Drawing.Point(20, 8);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(180, 18);
            this.checkBox1.TabIndex = 1;
            this.checkBox1.Text = "Draw lines between datapoints";
            // 
            // groupBox36
            // 
            this.groupBox36.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.subscriberColorPicker1,
            this.label4,
            this.subscriberColorPicker4,
            this.label2,
            this.comboBox1,
            this.label1,
            this.lineWidthPicker1,
            this.label54,
            this.label25,
            this.comboBox63,
            this.comboBox64});
            this.groupBox36.Location = new System.Drawing.Point(10, 10);
            this.groupBox36.Name = "groupBox36";
            this.groupBox36.Size = new System.Drawing.Size(484, 140);
            this.groupBox36.TabIndex = 0;
            this.groupBox36.TabStop = false;
            // 
            // subscriberColorPicker1
            // 
            this.subscriberColorPicker1.BackColor = System.Drawing.SystemColors.Window;
            this.subscriberColorPicker1.BorderStyle = GaltaVan.UI.ControlBorderStyle.Flat;
            this.subscriberColorPicker1.Color = System.Drawing.Color.LightGray;
            this.subscriberColorPicker1.DataSetKey = "majorTicks.tickInPen.color";
            this.subscriberColorPicker1.Location = new System.Drawing.Point(304, 98);
            this.subscriberColorPicker1.Name = "subscriberColorPicker1";
            this.subscriberColorPicker1.Size = new System.Drawing.Size(128, 21);
            this.subscriberColorPicker1.TabIndex = 0;
            this.subscriberColorPicker1.Text = "subscriberColorPicker3";
            this.subscriberColorPicker1.Undefined = false;
            this.subscriberColorPicker1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToGui;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(10, 101);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(70, 14);
            this.label4.TabIndex = 4;
            this.label4.Text = "Ignored data:";
            // 
            // subscriberColorPicker4
            // 
            this.subscriberColorPicker4.BackColor = System.Drawing.SystemColors.Window;
            this.subscriberColorPicker4.BorderStyle = GaltaVan.UI.ControlBorderStyle.Flat;
            this.subscriberColorPicker4.Color = System.Drawing.Color.Red;
            this.subscriberColorPicker4.DataSetKey = "appearance.color";
            this.subscriberColorPicker4.Location = new System.Drawing.Point(92, 70);
            this.subscriberColorPicker4.Name = "subscriberColorPicker4";
            this.subscriberColorPicker4.Size = new System.Drawing.Size(114, 21);
            this.subscriberColorPicker4.TabIndex = 7;
            this.subscriberColorPicker4.Text = "subscriberColorPicker3";
            this.subscriberColorPicker4.Undefined = false;
            this.subscriberColorPicker4.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ToGui;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 73);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(54, 14);
            this.label2.TabIndex = 5;
            this.label2.Text = "Color:";
            // 
            // comboBox1
            // 
            this.comboBox1.Items.AddRange(new object[] {
            "Draw as normal data",
            "Draw using different color(s)",
            "Skip and leave gap in line",
            "Skip and connect line"});
            this.comboBox1.Location = new System.Drawing.Point(92, 98);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(192, 21);
            this.comboBox1.TabIndex = 3;
            this.comboBox1.Text = "Draw using different color";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(70, 14);
            this.label1.TabIndex = 9;
            this.label1.Text = "Connection:";
            // 
            // lineWidthPicker1
            // 
            this.lineWidthPicker1.DataSetKey = null;
            this.lineWidthPicker1.Location = new System.Drawing.Point(304, 44);
            this.lineWidthPicker1.Name = "lineWidthPicker1";
            this.lineWidthPicker1.Size = new System.Drawing.Size(128, 21);
            this.lineWidthPicker1.Subscribe = false;
            this.lineWidthPicker1.TabIndex = 10;
            this.lineWidthPicker1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.FromGui;
            // 
            // label54
            // 
            this.label54.Enabled = false;
            this.label54.Location = new System.Drawing.Point(242, 23);
            this.label54.Name = "label54";
            this.label54.Size = new System.Drawing.Size(38, 14);
            this.label54.TabIndex = 1;
            this.label54.Text = "Style:";
            // 
            // label25
            // 
            this.label25.Location = new System.Drawing.Point(242, 47);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(60, 14);
            this.label25.TabIndex = 8;
            this.label25.Text = "Thickness:";
            // 
            // comboBox63
            // 
            this.comboBox63.Enabled = false;
            this.comboBox63.Location = new System.Drawing.Point(304, 20);
            this.comboBox63.Name = "comboBox63";
            this.comboBox63.Size = new System.Drawing.Size(128, 21);
            this.comboBox63.TabIndex = 6;
            this.comboBox63.Text = "(not implemented)";
            // 
            // comboBox64
            // 
            this.comboBox64.Enabled = false;
            this.comboBox64.Items.AddRange(new object[] {
            "None",
            "Straight",
            "Spline",
            "etc."});
            this.comboBox64.Location = new System.Drawing.Point(90, 20);
            this.comboBox64.Name = "comboBox64";
            this.comboBox64.Size = new System.Drawing.Size(118, 21);
            this.comboBox64.TabIndex = 2;
            this.comboBox64.Text = "Straight";
            // 
            // NonSectionizedLinePropertiesControl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.panel5});
            this.Name = "NonSectionizedLinePropertiesControl";
            this.Size = new System.Drawing.Size(504, 250);
            this.panel5.ResumeLayout(false);
            this.groupBox36.ResumeLayout(false);
            this.ResumeLayout(false);
        }
		#endregion Component Designer generated code

	}
}
