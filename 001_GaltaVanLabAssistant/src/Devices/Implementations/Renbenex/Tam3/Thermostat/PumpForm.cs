/*
 * Builds a pump speed form with two radio-button groups, Low, High and Automatic, bound to the
 * same pumpMode data set key; the arrow button calls TransferToDataSet on the left group.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI ;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
	public class PumpForm : System.Windows.Forms.Form {
		private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup2;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton34;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton10;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton33;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton32;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
		private System.Windows.Forms.Button bnSetPumpMode;
		/// <summary>
		/// Left-hand editable group; its button tags (Low 1, High 3, Automatic 2) match those in
		/// subscriberGroup2.
		/// </summary>
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupPumpMode;

		private System.ComponentModel.Container components;
		protected TAM3ThermostatDevice device;

		public PumpForm(TAM3ThermostatDevice device)
		{
			this.device = device;
			InitializeComponent();
		}
		protected override void Dispose( bool disposing ) {
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Only groupPumpMode is transferred; subscriberGroup2 shares the key but is never
		/// transferred here.
		/// </summary>
		private void bnSetPumpMode_Click(object sender, System.EventArgs e) {
			groupPumpMode.TransferToDataSet();
		}
		private void InitializeComponent() {
			this.bnSetPumpMode = new System.Windows.Forms.Button();
			this.subscriberGroup2 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton34 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton10 = new GaltaVan.UI.TaggedRadioButton();
			this.groupPumpMode = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton33 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton32 = new GaltaVan.UI.TaggedRadioButton();
			this.subscriberGroup2.SuspendLayout();
			this.groupPumpMode.SuspendLayout();
			this.SuspendLayout();
			// 
			// bnSetPumpMode
			// 
			this.bnSetPumpMode.Location = new System.Drawing.Point(146, 42);
			this.bnSetPumpMode.Name = "bnSetPumpMode";
			this.bnSetPumpMode.Size = new System.Drawing.Size(34, 26);
			this.bnSetPumpMode.TabIndex = 7;
			this.bnSetPumpMode.Text = "->";
			this.bnSetPumpMode.Click += new System.EventHandler(this.bnSetPumpMode_Click);
			// 
			// subscriberGroup2
			// 
			this.subscriberGroup2.Controls.Add(this.taggedRadioButton2);
			this.subscriberGroup2.Controls.Add(this.taggedRadioButton34);
			this.subscriberGroup2.Controls.Add(this.taggedRadioButton10);
			this.subscriberGroup2.DataSetKey = "persistentData.publicData.pumpMode";
			this.subscriberGroup2.Location = new System.Drawing.Point(192, 10);
			this.subscriberGroup2.Name = "subscriberGroup2";
			this.subscriberGroup2.ReadOnlyDefault = false;
			this.subscriberGroup2.Size = new System.Drawing.Size(130, 88);
			this.subscriberGroup2.Subscribe = true;
			this.subscriberGroup2.TabIndex = 5;
			this.subscriberGroup2.TabStop = false;
			this.subscriberGroup2.Text = "Current pump speed";
			this.subscriberGroup2.Undefined = false;
			this.subscriberGroup2.Value = 0;
			// 
			// taggedRadioButton2
			// 
			this.taggedRadioButton2.AutoCheck = false;
			this.taggedRadioButton2.Location = new System.Drawing.Point(10, 62);
			this.taggedRadioButton2.Name = "taggedRadioButton2";
			this.taggedRadioButton2.Readonly = false;
			this.taggedRadioButton2.Size = new System.Drawing.Size(78, 16);
			this.taggedRadioButton2.TabIndex = 2;
			this.taggedRadioButton2.Tag = 2;
			this.taggedRadioButton2.Text = "Automatic";
			// 
			// taggedRadioButton34
			// 
			this.taggedRadioButton34.AutoCheck = false;
			this.taggedRadioButton34.Location = new System.Drawing.Point(10, 18);
			this.taggedRadioButton34.Name = "taggedRadioButton34";
			this.taggedRadioButton34.Readonly = false;
			this.taggedRadioButton34.Size = new System.Drawing.Size(90, 16);
			this.taggedRadioButton34.TabIndex = 0;
			this.taggedRadioButton34.Tag = 1;
			this.taggedRadioButton34.Text = "Low";
			// 
			// taggedRadioButton10
			// 
			this.taggedRadioButton10.AutoCheck = false;
			this.taggedRadioButton10.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton10.Name = "taggedRadioButton10";
			this.taggedRadioButton10.Readonly = false;
			this.taggedRadioButton10.Size = new System.Drawing.Size(68, 16);
			this.taggedRadioButton10.TabIndex = 1;
			this.taggedRadioButton10.Tag = 3;
			this.taggedRadioButton10.Text = "High";
			// 
			// groupPumpMode
			// 
			this.groupPumpMode.Controls.Add(this.taggedRadioButton1);
			this.groupPumpMode.Controls.Add(this.taggedRadioButton33);
			this.groupPumpMode.Controls.Add(this.taggedRadioButton32);
			this.groupPumpMode.DataSetKey = "persistentData.publicData.pumpMode";
			this.groupPumpMode.Location = new System.Drawing.Point(6, 10);
			this.groupPumpMode.Name = "groupPumpMode";
			this.groupPumpMode.ReadOnlyDefault = false;
			this.groupPumpMode.Size = new System.Drawing.Size(130, 88);
			this.groupPumpMode.Subscribe = true;
			this.groupPumpMode.TabIndex = 6;
			this.groupPumpMode.TabStop = false;
			this.groupPumpMode.Text = "Set pump speed";
			this.groupPumpMode.Undefined = false;
			this.groupPumpMode.Value = 0;
			// 
			// taggedRadioButton1
			// 
			this.taggedRadioButton1.AutoCheck = false;
			this.taggedRadioButton1.Location = new System.Drawing.Point(10, 62);
			this.taggedRadioButton1.Name = "taggedRadioButton1";
			this.taggedRadioButton1.Readonly = false;
			this.taggedRadioButton1.Size = new System.Drawing.Size(96, 16);
			this.taggedRadioButton1.TabIndex = 2;
			this.taggedRadioButton1.Tag = 2;
			this.taggedRadioButton1.Text = "Automatic";
			// 
			// taggedRadioButton33
			// 
			this.taggedRadioButton33.AutoCheck = false;
			this.taggedRadioButton33.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton33.Name = "taggedRadioButton33";
			this.taggedRadioButton33.Readonly = false;
			this.taggedRadioButton33.Size = new System.Drawing.Size(90, 16);
			this.taggedRadioButton33.TabIndex = 1;
			this.taggedRadioButton33.Tag = 3;
			this.taggedRadioButton33.Text = "High";
			// 
			// taggedRadioButton32
			// 
			this.taggedRadioButton32.AutoCheck = false;
			this.taggedRadioButton32.Location = new System.Drawing.Point(10, 18);
			this.taggedRadioButton32.Name = "taggedRadioButton32";
			this.taggedRadioButton32.Readonly = false;
			this.taggedRadioButton32.Size = new System.Drawing.Size(90, 16);
			this.taggedRadioButton32.TabIndex = 0;
			this.taggedRadioButton32.Tag = 1;
			this.taggedRadioButton32.Text = "Low";
			// 
			// PumpForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(404, 285);
			this.Controls.Add(this.bnSetPumpMode);
			this.Controls.Add(this.subscriberGroup2);
			this.Controls.Add(this.groupPumpMode);
			this.Name = "PumpForm";
			this.Text = "PumpForm";
			this.subscriberGroup2.ResumeLayout(false);
			this.groupPumpMode.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	}
}
