/*
 * User control for an ampoule sample's name, total mass and two components' mass, physical shape,
 * preparation, name and id. Each subscriber field reads its value from a data set key under
 * samples.sample, using components[0] or components[1] for component fields. The two component
 * groups and a panel saying only two components can be edited here occupy the same region below
 * the sample fields.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule 
{
	public class AmpouleSampleInfoControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Starts at 1, because the decimal built from {1,0,0,0} (low, mid and high bits, then sign
		/// and scale) equals 1.
		/// </summary>
		private System.Windows.Forms.NumericUpDown numComponentsUpDown;
		private System.Windows.Forms.GroupBox secondComponentGroup;
		private SubscriberTextEdit subscriberTextEdit6;
		private SubscriberTextEdit subscriberTextEdit5;
		private SubscriberTextEdit subscriberTextEdit7;
		/// <summary>
		/// Like the other mass edits, this one has AllowFocus and TabStop off, so it can't be
		/// tabbed into. Only the total-mass edit sets a default prefix, "m".
		/// </summary>
		private SubscriberEdit subscriberEdit2;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label10;
		private SubscriberComboBox subscriberComboBox1;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.GroupBox firstComponentGroup;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Unlike subscriberComboBox1, this combo is also given Undefined false and Value "-1".
		/// </summary>
		private SubscriberComboBox comboBox1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private SubscriberEdit subscriberEdit1;
		private SubscriberTextEdit subscriberTextEdit2;
		private SubscriberTextEdit subscriberTextEdit3;
		private SubscriberTextEdit subscriberTextEdit4;
		private SubscriberEdit subscriberEdit4;
		private System.Windows.Forms.Label label15;
		private SubscriberTextEdit subscriberTextEdit1;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Label label7;
		/// <summary>
		/// Added last to the control collection, so it lies behind both component groups in
		/// z-order. It spans 584 pixels, the full width of both groups.
		/// </summary>
		private System.Windows.Forms.Panel noComponentEditPanel;
		private GaltaVan.UI.RichTextLabel richTextLabel13;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AmpouleSampleInfoControl()
		{
			// required for Windows Form Designer support
			InitializeComponent();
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


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.numComponentsUpDown = new System.Windows.Forms.NumericUpDown();
			this.secondComponentGroup = new System.Windows.Forms.GroupBox();
			this.subscriberTextEdit6 = new SubscriberTextEdit();
			this.subscriberTextEdit5 = new SubscriberTextEdit();
			this.subscriberTextEdit7 = new SubscriberTextEdit();
			this.subscriberEdit2 = new SubscriberEdit();
			this.label13 = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.subscriberComboBox1 = new SubscriberComboBox();
			this.label9 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.firstComponentGroup = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.comboBox1 = new SubscriberComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.subscriberEdit1 = new SubscriberEdit();
			this.subscriberTextEdit2 = new SubscriberTextEdit();
			this.subscriberTextEdit3 = new SubscriberTextEdit();
			this.subscriberTextEdit4 = new SubscriberTextEdit();
			this.subscriberEdit4 = new SubscriberEdit();
			this.label15 = new System.Windows.Forms.Label();
			this.subscriberTextEdit1 = new SubscriberTextEdit();
			this.label14 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.noComponentEditPanel = new System.Windows.Forms.Panel();
			this.richTextLabel13 = new GaltaVan.UI.RichTextLabel();
			((System.ComponentModel.ISupportInitialize)(this.numComponentsUpDown)).BeginInit();
			this.secondComponentGroup.SuspendLayout();
			this.firstComponentGroup.SuspendLayout();
			this.noComponentEditPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// numComponentsUpDown
			// 
			this.numComponentsUpDown.Location = new System.Drawing.Point(200, 0);
			this.numComponentsUpDown.Name = "numComponentsUpDown";
			this.numComponentsUpDown.Size = new System.Drawing.Size(78, 20);
			this.numComponentsUpDown.TabIndex = 9;
			this.numComponentsUpDown.Value = new decimal(new int[] {
																	   1,
																	   0,
																	   0,
																	   0});

			// 
			// secondComponentGroup
			// 
			this.secondComponentGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																								this.subscriberTextEdit6,
																								this.subscriberTextEdit5,
																								this.subscriberTextEdit7,
																								this.subscriberEdit2,
																								this.label13,
																								this.label11,
																								this.label10,
																								this.subscriberComboBox1,
																								this.label9,
																								this.label8});
			this.secondComponentGroup.Location = new System.Drawing.Point(294, 74);
			this.secondComponentGroup.Name = "secondComponentGroup";
			this.secondComponentGroup.Size = new System.Drawing.Size(284, 152);
			this.secondComponentGroup.TabIndex = 16;
			this.secondComponentGroup.TabStop = false;
			this.secondComponentGroup.Text = "Second component";
			// 
			// subscriberTextEdit6
			// 
			this.subscriberTextEdit6.DataSetKey = "samples.sample.components[1].id";
			this.subscriberTextEdit6.Location = new System.Drawing.Point(108, 118);
			this.subscriberTextEdit6.Name = "subscriberTextEdit6";
			this.subscriberTextEdit6.Size = new System.Drawing.Size(170, 20);
			this.subscriberTextEdit6.Subscribe = true;
			this.subscriberTextEdit6.TabIndex = 9;
			this.subscriberTextEdit6.Text = "";
			this.subscriberTextEdit6.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// subscriberTextEdit5
			// 
			this.subscriberTextEdit5.DataSetKey = "samples.sample.components[1].name";
			this.subscriberTextEdit5.Location = new System.Drawing.Point(108, 94);
			this.subscriberTextEdit5.Name = "subscriberTextEdit5";
			this.subscriberTextEdit5.Size = new System.Drawing.Size(170, 20);
			this.subscriberTextEdit5.Subscribe = true;
			this.subscriberTextEdit5.TabIndex = 7;
			this.subscriberTextEdit5.Text = "";
			this.subscriberTextEdit5.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// subscriberTextEdit7
			// 
			this.subscriberTextEdit7.DataSetKey = "samples.sample.components[1].preparation";
			this.subscriberTextEdit7.Location = new System.Drawing.Point(108, 70);
			this.subscriberTextEdit7.Name = "subscriberTextEdit7";
			this.subscriberTextEdit7.Size = new System.Drawing.Size(170, 20);
			this.subscriberTextEdit7.Subscribe = true;
			this.subscriberTextEdit7.TabIndex = 5;
			this.subscriberTextEdit7.Text = "";
			this.subscriberTextEdit7.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// subscriberEdit2
			// 
			this.subscriberEdit2.AllowFocus = false;
			this.subscriberEdit2.DataSetKey = "samples.sample.components[1].mass";
			this.subscriberEdit2.Format = "000##.";
			this.subscriberEdit2.Location = new System.Drawing.Point(108, 20);
			this.subscriberEdit2.Name = "subscriberEdit2";
			this.subscriberEdit2.Size = new System.Drawing.Size(64, 20);
			this.subscriberEdit2.Subscribe = true;
			this.subscriberEdit2.TabIndex = 1;
			this.subscriberEdit2.TabStop = false;
			this.subscriberEdit2.Text = "0";
			this.subscriberEdit2.UsePrefix = true;
			this.subscriberEdit2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(8, 122);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(100, 16);
			this.label13.TabIndex = 8;
			this.label13.Text = "Id:";
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(8, 98);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(78, 18);
			this.label11.TabIndex = 6;
			this.label11.Text = "Name:";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(8, 72);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(100, 16);
			this.label10.TabIndex = 4;
			this.label10.Text = "Preparation:";
			// 
			// subscriberComboBox1
			// 
			this.subscriberComboBox1.DataSetKey = "samples.sample.components[1].physicalShape";
			this.subscriberComboBox1.DropDownWidth = 170;
			this.subscriberComboBox1.IntValue = -1;
			this.subscriberComboBox1.Location = new System.Drawing.Point(108, 44);
			this.subscriberComboBox1.Name = "subscriberComboBox1";
			this.subscriberComboBox1.Size = new System.Drawing.Size(170, 21);
			this.subscriberComboBox1.Subscribe = true;
			this.subscriberComboBox1.TabIndex = 3;
			this.subscriberComboBox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			this.subscriberComboBox1.WantReturn = false;
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(8, 48);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(92, 16);
			this.label9.TabIndex = 2;
			this.label9.Text = "Physical shape:";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(8, 22);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(46, 16);
			this.label8.TabIndex = 0;
			this.label8.Text = "Mass:";
			// 
			// firstComponentGroup
			// 
			this.firstComponentGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																							   this.label1,
																							   this.label2,
																							   this.comboBox1,
																							   this.label4,
																							   this.label5,
																							   this.label6,
																							   this.subscriberEdit1,
																							   this.subscriberTextEdit2,
																							   this.subscriberTextEdit3,
																							   this.subscriberTextEdit4});
			this.firstComponentGroup.Location = new System.Drawing.Point(0, 76);
			this.firstComponentGroup.Name = "firstComponentGroup";
			this.firstComponentGroup.Size = new System.Drawing.Size(284, 152);
			this.firstComponentGroup.TabIndex = 15;
			this.firstComponentGroup.TabStop = false;
			this.firstComponentGroup.Text = "First component";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 22);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(46, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "Mass:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 48);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(86, 16);
			this.label2.TabIndex = 2;
			this.label2.Text = "Physical shape:";
			// 
			// comboBox1
			// 
			this.comboBox1.DataSetKey = "samples.sample.components[0].physicalShape";
			this.comboBox1.DropDownWidth = 170;
			this.comboBox1.IntValue = -1;
			this.comboBox1.Location = new System.Drawing.Point(108, 44);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new System.Drawing.Size(170, 21);
			this.comboBox1.Subscribe = true;
			this.comboBox1.TabIndex = 3;
			this.comboBox1.Undefined = false;
			this.comboBox1.Value = "-1";
			this.comboBox1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			this.comboBox1.WantReturn = false;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 72);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 4;
			this.label4.Text = "Preparation:";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 98);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(78, 18);
			this.label5.TabIndex = 6;
			this.label5.Text = "Name:";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(8, 122);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(100, 16);
			this.label6.TabIndex = 8;
			this.label6.Text = "Id:";
			// 
			// subscriberEdit1
			// 
			this.subscriberEdit1.AllowFocus = false;
			this.subscriberEdit1.DataSetKey = "samples.sample.components[0].mass";
			this.subscriberEdit1.Format = "000##.";
			this.subscriberEdit1.Location = new System.Drawing.Point(108, 20);
			this.subscriberEdit1.Name = "subscriberEdit1";
			this.subscriberEdit1.Size = new System.Drawing.Size(64, 20);
			this.subscriberEdit1.Subscribe = true;
			this.subscriberEdit1.TabIndex = 1;
			this.subscriberEdit1.TabStop = false;
			this.subscriberEdit1.Text = "0";
			this.subscriberEdit1.UsePrefix = true;
			this.subscriberEdit1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// subscriberTextEdit2
			// 
			this.subscriberTextEdit2.DataSetKey = "samples.sample.components[0].preparation";
			this.subscriberTextEdit2.Location = new System.Drawing.Point(108, 70);
			this.subscriberTextEdit2.Name = "subscriberTextEdit2";
			this.subscriberTextEdit2.Size = new System.Drawing.Size(170, 20);
			this.subscriberTextEdit2.Subscribe = true;
			this.subscriberTextEdit2.TabIndex = 5;
			this.subscriberTextEdit2.Text = "";
			this.subscriberTextEdit2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// subscriberTextEdit3
			// 
			this.subscriberTextEdit3.DataSetKey = "samples.sample.components[0].name";
			this.subscriberTextEdit3.Location = new System.Drawing.Point(108, 94);
			this.subscriberTextEdit3.Name = "subscriberTextEdit3";
			this.subscriberTextEdit3.Size = new System.Drawing.Size(170, 20);
			this.subscriberTextEdit3.Subscribe = true;
			this.subscriberTextEdit3.TabIndex = 7;
			this.subscriberTextEdit3.Text = "";
			this.subscriberTextEdit3.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// subscriberTextEdit4
			// 
			this.subscriberTextEdit4.DataSetKey = "samples.sample.components[0].id";
			this.subscriberTextEdit4.Location = new System.Drawing.Point(108, 118);
			this.subscriberTextEdit4.Name = "subscriberTextEdit4";
			this.subscriberTextEdit4.Size = new System.Drawing.Size(170, 20);
			this.subscriberTextEdit4.Subscribe = true;
			this.subscriberTextEdit4.TabIndex = 9;
			this.subscriberTextEdit4.Text = "";
			this.subscriberTextEdit4.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// subscriberEdit4
			// 
			this.subscriberEdit4.AllowFocus = false;
			this.subscriberEdit4.DataSetKey = "samples.sample.mass";
			this.subscriberEdit4.DefaultPrefix = "m";
			this.subscriberEdit4.Format = "000##.";
			this.subscriberEdit4.Location = new System.Drawing.Point(104, 52);
			this.subscriberEdit4.Name = "subscriberEdit4";
			this.subscriberEdit4.Size = new System.Drawing.Size(64, 20);
			this.subscriberEdit4.Subscribe = true;
			this.subscriberEdit4.TabIndex = 14;
			this.subscriberEdit4.TabStop = false;
			this.subscriberEdit4.Text = "0";
			this.subscriberEdit4.UsePrefix = true;
			this.subscriberEdit4.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(0, 54);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(104, 16);
			this.label15.TabIndex = 13;
			this.label15.Text = "Total sample mass:";
			// 
			// subscriberTextEdit1
			// 
			this.subscriberTextEdit1.DataSetKey = "samples.sample.name";
			this.subscriberTextEdit1.Location = new System.Drawing.Point(104, 26);
			this.subscriberTextEdit1.Name = "subscriberTextEdit1";
			this.subscriberTextEdit1.Size = new System.Drawing.Size(172, 20);
			this.subscriberTextEdit1.Subscribe = true;
			this.subscriberTextEdit1.TabIndex = 12;
			this.subscriberTextEdit1.Text = "";
			this.subscriberTextEdit1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.GetFromDataSet;
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(0, 30);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(84, 14);
			this.label14.TabIndex = 10;
			this.label14.Text = "Sample name:";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(-2, 4);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(182, 14);
			this.label7.TabIndex = 8;
			this.label7.Text = "Number of components in sample:";
			// 
			// noComponentEditPanel
			// 
			this.noComponentEditPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																								this.richTextLabel13});
			this.noComponentEditPanel.Location = new System.Drawing.Point(0, 76);
			this.noComponentEditPanel.Name = "noComponentEditPanel";
			this.noComponentEditPanel.Size = new System.Drawing.Size(584, 156);
			this.noComponentEditPanel.TabIndex = 11;
			this.noComponentEditPanel.Text = "panel1";
			// 
			// richTextLabel13
			// 
			this.richTextLabel13.Location = new System.Drawing.Point(4, 10);
			this.richTextLabel13.Name = "richTextLabel13";
			this.richTextLabel13.RTF = "This page cannot be used to edit more than two components. \\line\r\nTo enter information for the components use the fields \r\nunder the \"Sample\" tab";
			this.richTextLabel13.Size = new System.Drawing.Size(368, 42);
			this.richTextLabel13.TabIndex = 0;
			this.richTextLabel13.WordWrap = true;
			// 
			// AmpouleSampleInfoControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.numComponentsUpDown,
																		  this.subscriberEdit4,
																		  this.label15,
																		  this.subscriberTextEdit1,
																		  this.label14,
																		  this.label7,
																		  this.secondComponentGroup,
																		  this.firstComponentGroup,
																		  this.noComponentEditPanel});
			this.Name = "AmpouleSampleInfoControl";
			this.Size = new System.Drawing.Size(584, 232);
			((System.ComponentModel.ISupportInitialize)(this.numComponentsUpDown)).EndInit();
			this.secondComponentGroup.ResumeLayout(false);
			this.firstComponentGroup.ResumeLayout(false);
			this.noComponentEditPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
