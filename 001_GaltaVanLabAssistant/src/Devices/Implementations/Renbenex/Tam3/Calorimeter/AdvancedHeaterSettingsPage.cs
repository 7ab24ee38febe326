/*
 * Shows and sets the calorimeter heater gain: the left group chooses Automatic or Fixed gain, and
 * its edit holds the fixed gain. A second group beside it is bound to the same gain-mode and
 * fix-gain keys, with Subscribe set and a read-only edit. Radio-button and text changes rerun
 * UpdateHeaterButtons, which keeps the arrow button and the gain edit enabled or disabled to
 * match. The arrow button writes the chosen settings to the device.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Data;
using GaltaVan.DataSets;
using GaltaVan.ErrorHandling;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
	public class AdvancedHeaterSettingsPage : System.Windows.Forms.Form, GaltaVan.DataSets.IValueProvider {

		private TAM3CalorimeterDevice device;
		private CalorimeterDeviceCache deviceCache;

		private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup6;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton20;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton21;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit7;
		private System.Windows.Forms.Label label23;
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupHeaterGain;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton19;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton18;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editHeaterFixGain;
		private System.Windows.Forms.Label label22;
		private System.Windows.Forms.Button buttonSetHeaterGain;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AdvancedHeaterSettingsPage(TAM3CalorimeterDevice device) {
			this.device = device;
			this.deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Runs after InitializeComponent because it reads the group and edit created there, so
			// the starting enable state is set before any change event fires.
			this.UpdateHeaterButtons();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void UpdateHeaterButtons() {
			bool enableFixGain = groupHeaterGain.Value == (int)HeaterGainMode.Fixed;;
			// The button is disabled only in Fixed mode with no gain entered. For example,
			// Automatic with an empty edit still leaves it enabled, because no gain is sent in
			// that mode.
			bool enableSetButton = editHeaterFixGain.Undefined && enableFixGain ? false : true;

			this.buttonSetHeaterGain.Enabled = enableSetButton;
			this.editHeaterFixGain.Enabled = enableFixGain;
		}

		private void updateHeaterSettings(object source, EventArgs e) {
			UpdateHeaterButtons();
		}

		/// <summary>
		/// Returns null for any path the device cache has no value for.
		/// </summary>
		public Value GetValue(string path) {
			return deviceCache.HasValue(path) ?
				deviceCache.GetValue(path) : null;
		}

		private void InitializeComponent() {
			this.subscriberGroup6 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton20 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton21 = new GaltaVan.UI.TaggedRadioButton();
			this.subscriberEdit7 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label23 = new System.Windows.Forms.Label();
			this.groupHeaterGain = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton19 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton18 = new GaltaVan.UI.TaggedRadioButton();
			this.editHeaterFixGain = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label22 = new System.Windows.Forms.Label();
			this.buttonSetHeaterGain = new System.Windows.Forms.Button();
			this.subscriberGroup6.SuspendLayout();
			this.groupHeaterGain.SuspendLayout();
			this.SuspendLayout();
			// 
			// subscriberGroup6
			// 
			this.subscriberGroup6.Controls.Add(this.taggedRadioButton20);
			this.subscriberGroup6.Controls.Add(this.taggedRadioButton21);
			this.subscriberGroup6.Controls.Add(this.subscriberEdit7);
			this.subscriberGroup6.Controls.Add(this.label23);
			this.subscriberGroup6.DataSetKey = "persistentData.publicData.heaterData.gainMode";
			this.subscriberGroup6.Location = new System.Drawing.Point(236, 10);
			this.subscriberGroup6.Name = "subscriberGroup6";
			this.subscriberGroup6.Size = new System.Drawing.Size(154, 108);
			this.subscriberGroup6.Subscribe = true;
			this.subscriberGroup6.TabIndex = 13;
			this.subscriberGroup6.TabStop = false;
			this.subscriberGroup6.Text = "Set heater gain";
			this.subscriberGroup6.Undefined = false;
			this.subscriberGroup6.Value = 0;
			// 
			// taggedRadioButton20
			// 
			this.taggedRadioButton20.Location = new System.Drawing.Point(10, 46);
			this.taggedRadioButton20.Name = "taggedRadioButton20";
			this.taggedRadioButton20.Size = new System.Drawing.Size(100, 24);
			this.taggedRadioButton20.TabIndex = 8;
			this.taggedRadioButton20.Tag = (object)HeaterGainMode.Fixed;
			this.taggedRadioButton20.Text = "Fixed";
			// 
			// taggedRadioButton21
			// 
			this.taggedRadioButton21.Checked = true;
			this.taggedRadioButton21.Location = new System.Drawing.Point(10, 20);
			this.taggedRadioButton21.Name = "taggedRadioButton21";
			this.taggedRadioButton21.Size = new System.Drawing.Size(104, 22);
			this.taggedRadioButton21.TabIndex = 7;
			this.taggedRadioButton21.TabStop = true;
			this.taggedRadioButton21.Tag = (object)HeaterGainMode.Automatic;
			this.taggedRadioButton21.Text = "Automatic";

			// 
			// subscriberEdit7
			// 
			this.subscriberEdit7.AllowFocus = false;
			this.subscriberEdit7.DataSetKey = "persistentData.publicData.heaterData.fixGain";
			this.subscriberEdit7.Format = "#.####";
			this.subscriberEdit7.Location = new System.Drawing.Point(68, 70);
			this.subscriberEdit7.Name = "subscriberEdit7";
			this.subscriberEdit7.ParsePrefix = false;
			this.subscriberEdit7.ReadOnly = true;
			this.subscriberEdit7.Size = new System.Drawing.Size(70, 20);
			this.subscriberEdit7.Subscribe = true;
			this.subscriberEdit7.TabIndex = 6;
			this.subscriberEdit7.TabStop = false;
			// 
			// label23
			// 
			this.label23.Location = new System.Drawing.Point(24, 74);
			this.label23.Name = "label23";
			this.label23.Size = new System.Drawing.Size(36, 14);
			this.label23.TabIndex = 5;
			this.label23.Text = "Gain:";
			// 
			// groupHeaterGain
			// 
			this.groupHeaterGain.Controls.Add(this.taggedRadioButton19);
			this.groupHeaterGain.Controls.Add(this.taggedRadioButton18);
			this.groupHeaterGain.Controls.Add(this.editHeaterFixGain);
			this.groupHeaterGain.Controls.Add(this.label22);
			this.groupHeaterGain.DataSetKey = "persistentData.publicData.heaterData.gainMode";
			this.groupHeaterGain.Location = new System.Drawing.Point(10, 10);
			this.groupHeaterGain.Name = "groupHeaterGain";
			this.groupHeaterGain.Size = new System.Drawing.Size(154, 108);
			this.groupHeaterGain.TabIndex = 12;
			this.groupHeaterGain.TabStop = false;
			this.groupHeaterGain.Text = "Set heater gain";
			this.groupHeaterGain.Undefined = false;
			this.groupHeaterGain.Value = 0;
			// 
			// taggedRadioButton19
			// 
			this.taggedRadioButton19.Location = new System.Drawing.Point(10, 46);
			this.taggedRadioButton19.Name = "taggedRadioButton19";
			this.taggedRadioButton19.Size = new System.Drawing.Size(100, 24);
			this.taggedRadioButton19.TabIndex = 8;
			this.taggedRadioButton19.Tag = (object)HeaterGainMode.Fixed;
			this.taggedRadioButton19.Text = "Fixed";
			this.taggedRadioButton19.CheckedChanged += new System.EventHandler(this.updateHeaterSettings);
			// 
			// taggedRadioButton18
			// 
			this.taggedRadioButton18.Checked = true;
			this.taggedRadioButton18.Location = new System.Drawing.Point(10, 20);
			this.taggedRadioButton18.Name = "taggedRadioButton18";
			this.taggedRadioButton18.Size = new System.Drawing.Size(104, 22);
			this.taggedRadioButton18.TabIndex = 7;
			this.taggedRadioButton18.TabStop = true;
			this.taggedRadioButton18.Tag = (object)HeaterGainMode.Automatic;
			this.taggedRadioButton18.Text = "Automatic";
			this.taggedRadioButton18.CheckedChanged += new System.EventHandler(this.updateHeaterSettings);
			// 
			// editHeaterFixGain
			// 
			this.editHeaterFixGain.AllowFocus = false;
			this.editHeaterFixGain.DataSetKey = "persistentData.publicData.heaterData.fixGain";
			this.editHeaterFixGain.Format = "#.####";
			this.editHeaterFixGain.Location = new System.Drawing.Point(68, 70);
			this.editHeaterFixGain.Name = "editHeaterFixGain";
			this.editHeaterFixGain.ParsePrefix = false;
			this.editHeaterFixGain.Size = new System.Drawing.Size(70, 20);
			this.editHeaterFixGain.TabIndex = 6;
			this.editHeaterFixGain.TabStop = false;
			this.editHeaterFixGain.TextChanged += new System.EventHandler(this.updateHeaterSettings);
			// 
			// label22
			// 
			this.label22.Location = new System.Drawing.Point(24, 74);
			this.label22.Name = "label22";
			this.label22.Size = new System.Drawing.Size(36, 14);
			this.label22.TabIndex = 5;
			this.label22.Text = "Gain:";
			// 
			// buttonSetHeaterGain
			// 
			this.buttonSetHeaterGain.Location = new System.Drawing.Point(180, 50);
			this.buttonSetHeaterGain.Name = "buttonSetHeaterGain";
			this.buttonSetHeaterGain.Size = new System.Drawing.Size(36, 26);
			this.buttonSetHeaterGain.TabIndex = 11;
			this.buttonSetHeaterGain.Text = "->";
			this.buttonSetHeaterGain.Click += new System.EventHandler(this.buttonSetHeaterGain_Click);
			// 
			// AdvancedHeaterSettingsPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(654, 468);
			this.Controls.Add(this.subscriberGroup6);
			this.Controls.Add(this.groupHeaterGain);
			this.Controls.Add(this.buttonSetHeaterGain);
			this.Name = "AdvancedHeaterSettingsPage";
			this.Text = "AdvancedHeaterSettingsPage";
			this.subscriberGroup6.ResumeLayout(false);
			this.groupHeaterGain.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonSetHeaterGain_Click(object sender, System.EventArgs e) {
			try {
				HeaterGainMode mode = 
					(HeaterGainMode)this.groupHeaterGain.Value;

				if(mode == HeaterGainMode.Fixed) {
					if(this.editHeaterFixGain.Undefined) {
						// This is an internal error - the button should be disabled!!
						return;
					}

					double heaterFixGain = this.editHeaterFixGain.Value;

					// The fixed gain is written before the mode, so the device gets the gain
					// before it is switched to Fixed.
					device.HeaterFixGain = heaterFixGain;
				}

				device.HeaterGainMode = mode;
			}
			catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

	}
}
