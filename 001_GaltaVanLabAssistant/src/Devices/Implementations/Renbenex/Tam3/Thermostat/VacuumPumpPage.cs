/*
 * Lets the user set whether a vacuum pump is installed on the thermostat, using two radio groups
 * bound to the same data set key. The right-hand group shows the stored value. The left-hand group
 * holds the user's choice until the arrow button copies it into the data set. Each radio button's
 * Tag stands for its group's value: 0 for not installed and 1 for installed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Summary description for PumpForm.
	/// </summary>
	public class VacuumPumpPage : System.Windows.Forms.Form
	{
        private SubscriberGroup subscriberGroup2;
        private TaggedRadioButton taggedRadioButton34;
        private TaggedRadioButton taggedRadioButton10;
        private TaggedRadioButton taggedRadioButton33;
        private TaggedRadioButton taggedRadioButton32;
        private Button bnSetPumpMode;
        private SubscriberGroup groupSetVacuumPump;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        private TAM3ThermostatDevice device;
		private ThermostatDeviceCache deviceCache;
        
		public VacuumPumpPage(TAM3ThermostatDevice device) {
			this.device = device;
            // The cast assumes the cache manager returns a thermostat cache for this device.
            this.deviceCache = (ThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Methods
        /// <summary>
        /// Writes the Tag value of the left group's checked button into the data set under the
        /// shared key; the right-hand group shows the stored value through its own subscription.
        /// </summary>
        private void bnSetPumpMode_Click(object sender, System.EventArgs e) {
            this.groupSetVacuumPump.TransferToDataSet();
        }

		#endregion	

      

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.bnSetPumpMode = new System.Windows.Forms.Button();
            this.subscriberGroup2 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton34 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton10 = new GaltaVan.UI.TaggedRadioButton();
            this.groupSetVacuumPump = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton33 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton32 = new GaltaVan.UI.TaggedRadioButton();
            this.subscriberGroup2.SuspendLayout();
            this.groupSetVacuumPump.SuspendLayout();
            this.SuspendLayout();
            // 
            // bnSetPumpMode
            // 
            this.bnSetPumpMode.Location = new System.Drawing.Point(149, 35);
            this.bnSetPumpMode.Name = "bnSetPumpMode";
            this.bnSetPumpMode.Size = new System.Drawing.Size(34, 26);
            this.bnSetPumpMode.TabIndex = 7;
            this.bnSetPumpMode.Text = "->";
            this.bnSetPumpMode.Click += new System.EventHandler(this.bnSetPumpMode_Click);
            // 
            // subscriberGroup2
            // 
            this.subscriberGroup2.Controls.Add(this.taggedRadioButton34);
            this.subscriberGroup2.Controls.Add(this.taggedRadioButton10);
            this.subscriberGroup2.DataSetKey = "persistentData.publicData.vacuumPump.hasPump";
            this.subscriberGroup2.Location = new System.Drawing.Point(192, 10);
            this.subscriberGroup2.Name = "subscriberGroup2";
            this.subscriberGroup2.ReadOnlyDefault = false;
            this.subscriberGroup2.Size = new System.Drawing.Size(130, 69);
            this.subscriberGroup2.Subscribe = true;
            this.subscriberGroup2.TabIndex = 5;
            this.subscriberGroup2.TabStop = false;
            this.subscriberGroup2.Text = "Vacuum pump";
            this.subscriberGroup2.Undefined = false;
            this.subscriberGroup2.Value = 0;
            // 
            // taggedRadioButton34
            // 
            this.taggedRadioButton34.AutoCheck = false;
            this.taggedRadioButton34.Checked = true;
            this.taggedRadioButton34.Location = new System.Drawing.Point(10, 18);
            this.taggedRadioButton34.Name = "taggedRadioButton34";
            this.taggedRadioButton34.Readonly = false;
            this.taggedRadioButton34.Size = new System.Drawing.Size(90, 16);
            this.taggedRadioButton34.TabIndex = 0;
            this.taggedRadioButton34.Tag = 0;
            this.taggedRadioButton34.Text = "Not installed";
            // 
            // taggedRadioButton10
            // 
            this.taggedRadioButton10.AutoCheck = false;
            this.taggedRadioButton10.Location = new System.Drawing.Point(10, 40);
            this.taggedRadioButton10.Name = "taggedRadioButton10";
            this.taggedRadioButton10.Readonly = false;
            this.taggedRadioButton10.Size = new System.Drawing.Size(68, 16);
            this.taggedRadioButton10.TabIndex = 1;
            this.taggedRadioButton10.Tag = 1;
            this.taggedRadioButton10.Text = "Installed";
            // 
            // groupSetVacuumPump
            // 
            this.groupSetVacuumPump.Controls.Add(this.taggedRadioButton33);
            this.groupSetVacuumPump.Controls.Add(this.taggedRadioButton32);
            this.groupSetVacuumPump.DataSetKey = "persistentData.publicData.vacuumPump.hasPump";
            this.groupSetVacuumPump.Location = new System.Drawing.Point(6, 10);
            this.groupSetVacuumPump.Name = "groupSetVacuumPump";
            this.groupSetVacuumPump.ReadOnlyDefault = false;
            this.groupSetVacuumPump.Size = new System.Drawing.Size(130, 69);
            this.groupSetVacuumPump.Subscribe = true;
            this.groupSetVacuumPump.TabIndex = 6;
            this.groupSetVacuumPump.TabStop = false;
            this.groupSetVacuumPump.Text = "Set vacuum pump";
            this.groupSetVacuumPump.Undefined = false;
            this.groupSetVacuumPump.Value = 0;
            // 
            // taggedRadioButton33
            // 
            this.taggedRadioButton33.AutoCheck = false;
            this.taggedRadioButton33.Location = new System.Drawing.Point(10, 40);
            this.taggedRadioButton33.Name = "taggedRadioButton33";
            this.taggedRadioButton33.Readonly = false;
            this.taggedRadioButton33.Size = new System.Drawing.Size(90, 16);
            this.taggedRadioButton33.TabIndex = 1;
            this.taggedRadioButton33.Tag = 1;
            this.taggedRadioButton33.Text = "Installed";
            // 
            // taggedRadioButton32
            // 
            this.taggedRadioButton32.AutoCheck = false;
            this.taggedRadioButton32.Checked = true;
            this.taggedRadioButton32.Location = new System.Drawing.Point(10, 18);
            this.taggedRadioButton32.Name = "taggedRadioButton32";
            this.taggedRadioButton32.Readonly = false;
            this.taggedRadioButton32.Size = new System.Drawing.Size(90, 16);
            this.taggedRadioButton32.TabIndex = 0;
            this.taggedRadioButton32.Tag = 0;
            this.taggedRadioButton32.Text = "Not installed";
            // 
            // VacuumPumpPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(404, 285);
            this.Controls.Add(this.bnSetPumpMode);
            this.Controls.Add(this.subscriberGroup2);
            this.Controls.Add(this.groupSetVacuumPump);
            this.Name = "VacuumPumpPage";
            this.Text = "PumpForm";
            this.subscriberGroup2.ResumeLayout(false);
            this.groupSetVacuumPump.ResumeLayout(false);
            this.ResumeLayout(false);

		}
	}
}
