/*
 * Lets the user enter PID values for the box NTC regulation of a TAM3 thermostat and send them to
 * the device. The Set PID group holds editable fields bound to the PID p, i and d keys. The
 * Current PID group shows the same keys read-only, with subscription on. The arrow button copies
 * the entered values into the device's PID data set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Summary description for BoxNtcSettingsForm.
	/// </summary>
	public class BoxNtcSettingsForm : GaltaVan.UI.TopLevelForm
	{
		private GaltaVan.LabAssistant.UI.SubscriberEdit d;
		private GaltaVan.LabAssistant.UI.SubscriberEdit i;
		private GaltaVan.LabAssistant.UI.SubscriberEdit p;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;

		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit6;
		private System.Windows.Forms.Label label10;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit5;
		private System.Windows.Forms.Label label9;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit4;
		private System.Windows.Forms.Label label8;

		private TAM3ThermostatDevice device;

		private System.Windows.Forms.GroupBox groupBox2;

		private System.Windows.Forms.Button setBoxNtcPID;
		private System.Windows.Forms.GroupBox groupBox1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        public BoxNtcSettingsForm(TAM3ThermostatDevice device)
        {
            this.device = device;
            InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.setBoxNtcPID = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.subscriberEdit6 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label10 = new System.Windows.Forms.Label();
			this.subscriberEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label9 = new System.Windows.Forms.Label();
			this.subscriberEdit4 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label8 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.d = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.i = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.p = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// setBoxNtcPID
			// 
			this.setBoxNtcPID.Location = new System.Drawing.Point(164, 56);
			this.setBoxNtcPID.Name = "setBoxNtcPID";
			this.setBoxNtcPID.Size = new System.Drawing.Size(42, 26);
			this.setBoxNtcPID.TabIndex = 5;
			this.setBoxNtcPID.Text = "->";
			this.setBoxNtcPID.Click += new System.EventHandler(this.setBoxNtcPID_Click);
			// 
			// groupBox2
			// 
            this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.subscriberEdit6,
                                                                                    this.label10,
                                                                                    this.subscriberEdit5,
                                                                                    this.label9,
                                                                                    this.subscriberEdit4,
                                                                                    this.label8});
			this.groupBox2.Location = new System.Drawing.Point(222, 12);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(134, 104);
			this.groupBox2.TabIndex = 3;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Current PID";
			// 
			// subscriberEdit6
			// 
			this.subscriberEdit6.AllowFocus = false;
			this.subscriberEdit6.DataSetKey = "persistentData.publicData.boxNtcRegulation.PID.d";
			this.subscriberEdit6.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit6.Location = new System.Drawing.Point(38, 74);
			this.subscriberEdit6.Name = "subscriberEdit6";
			this.subscriberEdit6.ParsePrefix = false;
			this.subscriberEdit6.ReadOnly = true;
			this.subscriberEdit6.Size = new System.Drawing.Size(80, 20);
			this.subscriberEdit6.Subscribe = true;
			this.subscriberEdit6.TabIndex = 5;
			this.subscriberEdit6.TabStop = false;
			this.subscriberEdit6.Text = "0";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(8, 78);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(20, 14);
			this.label10.TabIndex = 4;
			this.label10.Text = "D";
			// 
			// subscriberEdit5
			// 
			this.subscriberEdit5.AllowFocus = false;
			this.subscriberEdit5.DataSetKey = "persistentData.publicData.boxNtcRegulation.PID.i";
			this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit5.Location = new System.Drawing.Point(38, 52);
			this.subscriberEdit5.Name = "subscriberEdit5";
			this.subscriberEdit5.ParsePrefix = false;
			this.subscriberEdit5.ReadOnly = true;
			this.subscriberEdit5.Size = new System.Drawing.Size(80, 20);
			this.subscriberEdit5.Subscribe = true;
			this.subscriberEdit5.TabIndex = 3;
			this.subscriberEdit5.TabStop = false;
			this.subscriberEdit5.Text = "0";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(10, 54);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(18, 14);
			this.label9.TabIndex = 0;
			this.label9.Text = "I";
			// 
			// subscriberEdit4
			// 
			this.subscriberEdit4.AllowFocus = false;
			this.subscriberEdit4.DataSetKey = "persistentData.publicData.boxNtcRegulation.PID.p";
			this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit4.Location = new System.Drawing.Point(38, 30);
			this.subscriberEdit4.Name = "subscriberEdit4";
			this.subscriberEdit4.ParsePrefix = false;
			this.subscriberEdit4.ReadOnly = true;
			this.subscriberEdit4.Size = new System.Drawing.Size(80, 20);
			this.subscriberEdit4.Subscribe = true;
			this.subscriberEdit4.TabIndex = 2;
			this.subscriberEdit4.TabStop = false;
			this.subscriberEdit4.Text = "0";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(10, 32);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(18, 14);
			this.label8.TabIndex = 1;
			this.label8.Text = "P";
			// 
			// groupBox1
			// 
            this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.d,
                                                                                    this.i,
                                                                                    this.p,
                                                                                    this.label3,
                                                                                    this.label2,
                                                                                    this.label1});
			this.groupBox1.Location = new System.Drawing.Point(12, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(134, 104);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Set PID";
			// 
			// d
			// 
			this.d.AllowFocus = false;
			this.d.DataSetKey = "persistentData.publicData.boxNtcRegulation.PID.d";
			this.d.Location = new System.Drawing.Point(38, 74);
			this.d.Name = "d";
			this.d.ParsePrefix = false;
			this.d.Size = new System.Drawing.Size(80, 20);
			this.d.TabIndex = 5;
			this.d.TabStop = false;
			this.d.Text = "0";
			// 
			// i
			// 
			this.i.AllowFocus = false;
			this.i.DataSetKey = "persistentData.publicData.boxNtcRegulation.PID.i";
			this.i.Location = new System.Drawing.Point(38, 52);
			this.i.Name = "i";
			this.i.ParsePrefix = false;
			this.i.Size = new System.Drawing.Size(80, 20);
			this.i.TabIndex = 4;
			this.i.TabStop = false;
			this.i.Text = "0";
			// 
			// p
			// 
			this.p.AllowFocus = false;
			this.p.DataSetKey = "persistentData.publicData.boxNtcRegulation.PID.p";
			this.p.Location = new System.Drawing.Point(38, 30);
			this.p.Name = "p";
			this.p.ParsePrefix = false;
			this.p.Size = new System.Drawing.Size(80, 20);
			this.p.TabIndex = 3;
			this.p.TabStop = false;
			this.p.Text = "0";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 78);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(20, 14);
			this.label3.TabIndex = 2;
			this.label3.Text = "D";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 54);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(18, 14);
			this.label2.TabIndex = 0;
			this.label2.Text = "I";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(18, 14);
			this.label1.TabIndex = 1;
			this.label1.Text = "P";
			// 
			// BoxNtcSettingsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(416, 253);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.setBoxNtcPID,
                                                                          this.groupBox2,
                                                                          this.groupBox1});
			this.Name = "BoxNtcSettingsForm";
			this.Text = "BoxNtcSettingsForm";
			this.groupBox2.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void setBoxNtcPID_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Nothing is written unless all three fields are defined, so a partial PID set
				// never reaches the device.
				if (!p.Undefined && !i.Undefined && !d.Undefined)
				{
					GaltaVan.DataSets.DataSet pidDataSet = (GaltaVan.DataSets.DataSet)device.GetValue("persistentData.publicData.boxNtcRegulation.PID");

					// Holding one write lock on the PID data set across all three transfers groups
					// them into a single update instead of three separate writes.
					using (pidDataSet.Lock(GaltaVan.DataSets.LockType.WRITE))
					{
						p.TransferToDataSet();
						i.TransferToDataSet();
						d.TransferToDataSet();
					}
				}
			}
			catch (GaltaVan.DataSets.DataSetException ex)
			{
				// Data-set errors from the lookup or the transfers are reported here and are not
				// thrown out of the click handler.
				GaltaVan.Util.Unexpected.exception(ex);
			}
		}
	}

}
