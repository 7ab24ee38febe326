/*
 * Presents a settings form for a calorimeter device. The left-hand groups let the user pick a
 * differential-measurement mode and a short-circuit mode, while the read-only right-hand groups
 * bind to the same data-set keys and show the current values. Each "->" button reads the selected
 * tag of its left group and writes it to the matching device value, ignoring communication
 * exceptions. OnShow and OnHide must be called in pairs, so the measurement-type handler is
 * attached only while the page is shown. Value lookups are answered from the device cache.
 */
using System;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Calorimetry.Client;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Calorimetry;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	public class ADSettingsPage : System.Windows.Forms.Form, 
		GaltaVan.DataSets.IValueProvider,
		GaltaVan.UI.IDisplayStateListener
	{
		TAM3CalorimeterDevice device;
		CalorimeterDeviceCache deviceCache;
        private System.Windows.Forms.Button bnSetShortCircuit;
        private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup1;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton3;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton4;
        private GaltaVan.LabAssistant.UI.SubscriberGroup groupShortCircuit;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton5;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton6;
        private System.Windows.Forms.Button bnSetDifferentialMeasurement;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton34;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton10;
        private GaltaVan.LabAssistant.UI.SubscriberGroup groupDifferentialMeasurement;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton33;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton32;
        private GaltaVan.LabAssistant.UI.SubscriberGroup groupCurrentDifferentialMeasurement;
		private System.ComponentModel.Container components = null;

		public ADSettingsPage(TAM3CalorimeterDevice device)
		{
			this.device = device;
			deviceCache = 
				(CalorimeterDeviceCache)LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(device);
			InitializeComponent();
		}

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
        /// Refreshes the enable state at once, because changes to the measurement type made while
        /// the page was hidden raised no event here.
        /// </summary>
        public void OnShow() {
            deviceCache.MeasurementTypeChanged += new EventHandler(DeviceCache_MeasurementTypeChanged);
            UpdateEnable();
        }
		public void OnHide() {
            // Removing a newly created delegate still detaches the handler, because delegates for
            // the same target and method compare equal.
            deviceCache.MeasurementTypeChanged -= new EventHandler(DeviceCache_MeasurementTypeChanged);
        }
        private void UpdateEnable() {
            TAM3CalorimeterMeasurementType measurementType = deviceCache.MeasurementType;
            // Only these three types disable the differential controls. For example, Direct_Sum
            // gives false and greys out both differential groups and the set button, while any
            // other type enables them.
            bool enableDA = (measurementType != TAM3CalorimeterMeasurementType.Direct_Differ) && 
                (measurementType != TAM3CalorimeterMeasurementType.Direct_Sum) &&
                (measurementType != TAM3CalorimeterMeasurementType.Amb_compensated);
            UIUtil.setEnabledRecursive(groupDifferentialMeasurement, enableDA);
            UIUtil.setEnabledRecursive(groupCurrentDifferentialMeasurement, enableDA);
            bnSetDifferentialMeasurement.Enabled = enableDA;
        }

        public Value GetValue(string path) {
            // A missing path yields null instead of reaching the cache lookup.
            if (!deviceCache.HasValue(path))
                return null;
            return deviceCache.GetValue( path);
        }
        private void DeviceCache_MeasurementTypeChanged(object source, System.EventArgs e) {
            UpdateEnable();
        }

		private void InitializeComponent()
		{
            this.bnSetShortCircuit = new System.Windows.Forms.Button();
            this.subscriberGroup1 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton3 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton4 = new GaltaVan.UI.TaggedRadioButton();
            this.groupShortCircuit = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton5 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton6 = new GaltaVan.UI.TaggedRadioButton();
            this.bnSetDifferentialMeasurement = new System.Windows.Forms.Button();
            this.groupCurrentDifferentialMeasurement = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton34 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton10 = new GaltaVan.UI.TaggedRadioButton();
            this.groupDifferentialMeasurement = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton33 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton32 = new GaltaVan.UI.TaggedRadioButton();
            this.subscriberGroup1.SuspendLayout();
            this.groupShortCircuit.SuspendLayout();
            this.groupCurrentDifferentialMeasurement.SuspendLayout();
            this.groupDifferentialMeasurement.SuspendLayout();
            this.SuspendLayout();
            // 
            // bnSetShortCircuit
            // 
            this.bnSetShortCircuit.Location = new System.Drawing.Point(202, 116);
            this.bnSetShortCircuit.Name = "bnSetShortCircuit";
            this.bnSetShortCircuit.Size = new System.Drawing.Size(34, 26);
            this.bnSetShortCircuit.TabIndex = 14;
            this.bnSetShortCircuit.Text = "->";
            this.bnSetShortCircuit.Click += new System.EventHandler(this.bnSetShortCircuit_Click);
            // 
            // subscriberGroup1
            // 
            this.subscriberGroup1.Controls.Add(this.taggedRadioButton2);
            this.subscriberGroup1.Controls.Add(this.taggedRadioButton3);
            this.subscriberGroup1.Controls.Add(this.taggedRadioButton4);
            this.subscriberGroup1.DataSetKey = "persistentData.publicData.shortCircuitOverride";
            this.subscriberGroup1.Location = new System.Drawing.Point(242, 82);
            this.subscriberGroup1.Name = "subscriberGroup1";
            this.subscriberGroup1.Readonly = true;
            this.subscriberGroup1.Size = new System.Drawing.Size(182, 90);
            this.subscriberGroup1.Subscribe = true;
            this.subscriberGroup1.TabIndex = 12;
            this.subscriberGroup1.TabStop = false;
            this.subscriberGroup1.Text = "Short-circuit";
            this.subscriberGroup1.Undefined = false;
            this.subscriberGroup1.Value = 0;
            // 
            // taggedRadioButton2
            // 
            this.taggedRadioButton2.Checked = true;
            this.taggedRadioButton2.Location = new System.Drawing.Point(10, 18);
            this.taggedRadioButton2.Name = "taggedRadioButton2";
            this.taggedRadioButton2.Size = new System.Drawing.Size(140, 18);
            this.taggedRadioButton2.TabIndex = 7;
            this.taggedRadioButton2.TabStop = true;
            this.taggedRadioButton2.Tag = 0;
            this.taggedRadioButton2.Text = "Normal operation";
            // 
            // taggedRadioButton3
            // 
            this.taggedRadioButton3.Location = new System.Drawing.Point(10, 62);
            this.taggedRadioButton3.Name = "taggedRadioButton3";
            this.taggedRadioButton3.Size = new System.Drawing.Size(140, 16);
            this.taggedRadioButton3.TabIndex = 6;
            this.taggedRadioButton3.Tag = 2;
            this.taggedRadioButton3.Text = "Short-circuit externally";
            // 
            // taggedRadioButton4
            // 
            this.taggedRadioButton4.Location = new System.Drawing.Point(10, 40);
            this.taggedRadioButton4.Name = "taggedRadioButton4";
            this.taggedRadioButton4.Size = new System.Drawing.Size(140, 18);
            this.taggedRadioButton4.TabIndex = 5;
            this.taggedRadioButton4.Tag = 1;
            this.taggedRadioButton4.Text = "Short-circuit internally";
            // 
            // groupShortCircuit
            // 
            this.groupShortCircuit.Controls.Add(this.taggedRadioButton1);
            this.groupShortCircuit.Controls.Add(this.taggedRadioButton5);
            this.groupShortCircuit.Controls.Add(this.taggedRadioButton6);
            this.groupShortCircuit.DataSetKey = "persistentData.publicData.shortCircuitOverride";
            this.groupShortCircuit.Location = new System.Drawing.Point(10, 82);
            this.groupShortCircuit.Name = "groupShortCircuit";
            this.groupShortCircuit.Size = new System.Drawing.Size(182, 90);
            this.groupShortCircuit.Subscribe = true;
            this.groupShortCircuit.TabIndex = 13;
            this.groupShortCircuit.TabStop = false;
            this.groupShortCircuit.Text = "Short-circuit";
            this.groupShortCircuit.Undefined = false;
            this.groupShortCircuit.Value = 0;
            // 
            // taggedRadioButton1
            // 
            this.taggedRadioButton1.Checked = true;
            this.taggedRadioButton1.Location = new System.Drawing.Point(10, 18);
            this.taggedRadioButton1.Name = "taggedRadioButton1";
            this.taggedRadioButton1.Size = new System.Drawing.Size(140, 18);
            this.taggedRadioButton1.TabIndex = 4;
            this.taggedRadioButton1.TabStop = true;
            this.taggedRadioButton1.Tag = 0;
            this.taggedRadioButton1.Text = "Normal operation";
            // 
            // taggedRadioButton5
            // 
            this.taggedRadioButton5.Location = new System.Drawing.Point(10, 62);
            this.taggedRadioButton5.Name = "taggedRadioButton5";
            this.taggedRadioButton5.Size = new System.Drawing.Size(140, 16);
            this.taggedRadioButton5.TabIndex = 3;
            this.taggedRadioButton5.Tag = 2;
            this.taggedRadioButton5.Text = "Short-circuit externally";
            // 
            // taggedRadioButton6
            // 
            this.taggedRadioButton6.Location = new System.Drawing.Point(10, 40);
            this.taggedRadioButton6.Name = "taggedRadioButton6";
            this.taggedRadioButton6.Size = new System.Drawing.Size(140, 18);
            this.taggedRadioButton6.TabIndex = 2;
            this.taggedRadioButton6.Tag = 1;
            this.taggedRadioButton6.Text = "Short-circuit internally";
            // 
            // bnSetDifferentialMeasurement
            // 
            this.bnSetDifferentialMeasurement.Location = new System.Drawing.Point(202, 34);
            this.bnSetDifferentialMeasurement.Name = "bnSetDifferentialMeasurement";
            this.bnSetDifferentialMeasurement.Size = new System.Drawing.Size(34, 26);
            this.bnSetDifferentialMeasurement.TabIndex = 11;
            this.bnSetDifferentialMeasurement.Text = "->";
            this.bnSetDifferentialMeasurement.Click += new System.EventHandler(this.bnSetDifferentialMeasurement_Click);
            // 
            // groupCurrentDifferentialMeasurement
            // 
            this.groupCurrentDifferentialMeasurement.Controls.Add(this.taggedRadioButton34);
            this.groupCurrentDifferentialMeasurement.Controls.Add(this.taggedRadioButton10);
            this.groupCurrentDifferentialMeasurement.DataSetKey = "persistentData.publicData.differentialMeasurement";
            this.groupCurrentDifferentialMeasurement.Location = new System.Drawing.Point(242, 10);
            this.groupCurrentDifferentialMeasurement.Name = "groupCurrentDifferentialMeasurement";
            this.groupCurrentDifferentialMeasurement.Readonly = true;
            this.groupCurrentDifferentialMeasurement.Size = new System.Drawing.Size(182, 66);
            this.groupCurrentDifferentialMeasurement.Subscribe = true;
            this.groupCurrentDifferentialMeasurement.TabIndex = 9;
            this.groupCurrentDifferentialMeasurement.TabStop = false;
            this.groupCurrentDifferentialMeasurement.Text = "Differential measurement";
            this.groupCurrentDifferentialMeasurement.Undefined = false;
            this.groupCurrentDifferentialMeasurement.Value = 0;
            // 
            // taggedRadioButton34
            // 
            this.taggedRadioButton34.Location = new System.Drawing.Point(10, 18);
            this.taggedRadioButton34.Name = "taggedRadioButton34";
            this.taggedRadioButton34.Size = new System.Drawing.Size(90, 16);
            this.taggedRadioButton34.TabIndex = 0;
            this.taggedRadioButton34.Tag = 1;
            this.taggedRadioButton34.Text = "Measure A-B";
            // 
            // taggedRadioButton10
            // 
            this.taggedRadioButton10.Checked = true;
            this.taggedRadioButton10.Location = new System.Drawing.Point(10, 40);
            this.taggedRadioButton10.Name = "taggedRadioButton10";
            this.taggedRadioButton10.Size = new System.Drawing.Size(166, 16);
            this.taggedRadioButton10.TabIndex = 1;
            this.taggedRadioButton10.TabStop = true;
            this.taggedRadioButton10.Tag = 0;
            this.taggedRadioButton10.Text = "Measure A and B separately";
            // 
            // groupDifferentialMeasurement
            // 
            this.groupDifferentialMeasurement.Controls.Add(this.taggedRadioButton33);
            this.groupDifferentialMeasurement.Controls.Add(this.taggedRadioButton32);
            this.groupDifferentialMeasurement.DataSetKey = "persistentData.publicData.differentialMeasurement";
            this.groupDifferentialMeasurement.Location = new System.Drawing.Point(10, 10);
            this.groupDifferentialMeasurement.Name = "groupDifferentialMeasurement";
            this.groupDifferentialMeasurement.Size = new System.Drawing.Size(182, 64);
            this.groupDifferentialMeasurement.Subscribe = true;
            this.groupDifferentialMeasurement.TabIndex = 10;
            this.groupDifferentialMeasurement.TabStop = false;
            this.groupDifferentialMeasurement.Text = "Set differential measurement";
            this.groupDifferentialMeasurement.Undefined = false;
            this.groupDifferentialMeasurement.Value = 0;
            // 
            // taggedRadioButton33
            // 
            this.taggedRadioButton33.Checked = true;
            this.taggedRadioButton33.Location = new System.Drawing.Point(10, 40);
            this.taggedRadioButton33.Name = "taggedRadioButton33";
            this.taggedRadioButton33.Size = new System.Drawing.Size(168, 16);
            this.taggedRadioButton33.TabIndex = 1;
            this.taggedRadioButton33.TabStop = true;
            this.taggedRadioButton33.Tag = 0;
            this.taggedRadioButton33.Text = "Measure A and B separately";
            // 
            // taggedRadioButton32
            // 
            this.taggedRadioButton32.Location = new System.Drawing.Point(10, 18);
            this.taggedRadioButton32.Name = "taggedRadioButton32";
            this.taggedRadioButton32.Size = new System.Drawing.Size(90, 16);
            this.taggedRadioButton32.TabIndex = 0;
            this.taggedRadioButton32.Tag = 1;
            this.taggedRadioButton32.Text = "Measure A-B";
            // 
            // ADSettingsPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(642, 470);
            this.Controls.Add(this.bnSetShortCircuit);
            this.Controls.Add(this.subscriberGroup1);
            this.Controls.Add(this.groupShortCircuit);
            this.Controls.Add(this.bnSetDifferentialMeasurement);
            this.Controls.Add(this.groupCurrentDifferentialMeasurement);
            this.Controls.Add(this.groupDifferentialMeasurement);
            this.Name = "ADSettingsPage";
            this.Text = "ADSettingsPage";
            this.subscriberGroup1.ResumeLayout(false);
            this.groupShortCircuit.ResumeLayout(false);
            this.groupCurrentDifferentialMeasurement.ResumeLayout(false);
            this.groupDifferentialMeasurement.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        private void bnSetDifferentialMeasurement_Click(object sender, System.EventArgs e) {
            int boolValue = groupDifferentialMeasurement.Value;
            // Tag 1 ("Measure A-B") maps to true and tag 0 ("separately") maps to false; any
            // nonzero value counts as true.
            bool b = (boolValue == 0) ? false : true;

            try {
                BooleanValue diffMeas = (BooleanValue)device.GetValue("persistentData.publicData.differentialMeasurement");
                diffMeas.Set(b);

            } catch (System.Exception exc) {
                // A communication failure is dropped, so the write is lost without notice; other
                // exceptions propagate.
                if (!ExceptionManager.IsCommunicationException(exc))
                    throw exc;
            }
        }

        private void bnSetShortCircuit_Click(object sender, System.EventArgs e) {
            // The selected tag (0 normal, 1 internal or 2 external) is written unchanged.
            int value = groupShortCircuit.Value;

            try {
                IntegerValue nValue = (IntegerValue)device.GetValue("persistentData.publicData.shortCircuitOverride");
                nValue.Set(value);

            } catch (System.Exception exc) {
                if (!ExceptionManager.IsCommunicationException(exc))
                    throw exc;
            }
        }
    }
}
