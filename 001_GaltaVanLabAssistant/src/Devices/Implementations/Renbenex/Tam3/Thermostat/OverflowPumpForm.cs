/*
 * A Windows Forms panel for a thermostat device's overflow pump. It switches the pump override on
 * and off, resets the pump, chooses the low or high capacity pump type, and writes edited pump
 * settings into the device's data set. The constructor looks up the overflow-active flag and sets
 * the toggle caption. OnShow subscribes to changes of that flag so the caption follows the device,
 * and OnHide removes the subscription. Each settings group pairs four edit fields with four
 * subscribed fields on the same data-set keys. Its arrow button writes the four edits together
 * under one write lock.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
	public class OverflowPumpForm : Form, IDisplayStateListener {
		private Button bnOverflowPump;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container components;
    
		protected TAM3ThermostatDevice device;
		/// <summary>
		/// Stays null when the lookup in the constructor fails. Every method that uses it checks
		/// for null first and then does nothing.
		/// </summary>
		private BooleanValue overflowBoolValue;
		private Button bnResetOverflowPump;
		private GroupBox groupBoxLow;
		private Label labelLowPumpVolumePerTime;
		private Label labelLowMinimumPumpOnTime;
		private Label labelLowPwmMaxCountMultiplier;
		private Label labelLowPwmCycleTime;
		private SubscriberEdit subscriberEditLowPumpVolumePerTimeCurrent;
		private SubscriberEdit subscriberEditLowMinimumPumpOnTimeCurrent;
		private SubscriberEdit subscriberEditLowPwmMaxCountMultiplierCurrent;
		private SubscriberEdit subscriberEditLowPwmCycleTimeCurrent;
		private SubscriberEdit subscriberEditLowPumpVolumePerTime;
		private SubscriberEdit subscriberEditLowMinimumPumpOnTime;
		private SubscriberEdit subscriberEditLowPwmMaxCountMultiplier;
		private SubscriberEdit subscriberEditLowPwmCycleTime;
		private Button buttonSetLowPump;
    private GroupBox groupBoxHigh;
    private Button buttonSetHighPump;
    private SubscriberEdit subscriberEditHighPumpVolumePerTimeCurrent;
    private SubscriberEdit subscriberEditHighMinimumPumpOnTimeCurrent;
    private SubscriberEdit subscriberEditHighPwmMaxCountMultiplierCurrent;
    private SubscriberEdit subscriberEditHighPwmCycleTimeCurrent;
    private SubscriberEdit subscriberEditHighPumpVolumePerTime;
    private SubscriberEdit subscriberEditHighMinimumPumpOnTime;
    private SubscriberEdit subscriberEditHighPwmMaxCountMultiplier;
    private SubscriberEdit subscriberEditHighPwmCycleTime;
    private Label labelHighPumpVolumePerTime;
    private Label labelHighMinimumPumpOnTime;
    private Label labelHighPwmMaxCountMultiplier;
    private Label labelHighPwmCycleTime;
    private SubscriberComboBox subscriberComboBoxPumpType;
    private Label label11;
		/// <summary>
		/// Guards OnShow and OnHide, so the change handler is added at most once and is removed
		/// only after it has been added.
		/// </summary>
		private bool isShown = false;

		public OverflowPumpForm(TAM3ThermostatDevice device) {
			this.device = device;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
      
			try {
				// A DataSetException here is reported rather than thrown, so the form still opens
				// without the toggle behaviour.
				overflowBoolValue = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isOverflowPumpActive");
			}
			catch (DataSetException e) {
				Unexpected.exception(e);
			}

			// Gives the caption its first value, before any change subscription exists.
			updateOverflow();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}
    
		void IDisplayStateListener.OnShow() {
			try {
				if (!isShown) {
					isShown = true;

					if (overflowBoolValue != null)
						overflowBoolValue.ValueChanged.AddMainThread(new ValueChangedEventHandler(this.overflowChanged));

					// Refreshes the caption because the flag may have changed while the form was
					// hidden and unsubscribed.
					updateOverflow();
				}
			}
			catch (Exception e) {
				DeviceExceptionManager.OnShowFailed(e);
			}
		}


		void IDisplayStateListener.OnHide() {
			try {
				if (isShown) {
					if (overflowBoolValue != null)
						overflowBoolValue.ValueChanged.Remove(new ValueChangedEventHandler(this.overflowChanged));

					isShown = false;
				}
			}
			catch (Exception e) {
				DeviceExceptionManager.OnHideFailed(e);
			}

		}


		private void updateOverflow() {
			if (overflowBoolValue == null)
				return;

			// For example, true shows "Stop overflow pump" and false shows "Start overflow pump".
			bool ov = overflowBoolValue.GetRaw();
			this.bnOverflowPump.Text = (ov ? "Stop overflow pump" : "Start overflow pump");
		}

    private void InitializeComponent()
    {
      this.bnOverflowPump = new System.Windows.Forms.Button();
      this.bnResetOverflowPump = new System.Windows.Forms.Button();
      this.groupBoxLow = new System.Windows.Forms.GroupBox();
      this.buttonSetLowPump = new System.Windows.Forms.Button();
      this.subscriberEditLowPumpVolumePerTimeCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditLowMinimumPumpOnTimeCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditLowPwmMaxCountMultiplierCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditLowPwmCycleTimeCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditLowPumpVolumePerTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditLowMinimumPumpOnTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditLowPwmMaxCountMultiplier = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditLowPwmCycleTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.labelLowPumpVolumePerTime = new System.Windows.Forms.Label();
      this.labelLowMinimumPumpOnTime = new System.Windows.Forms.Label();
      this.labelLowPwmMaxCountMultiplier = new System.Windows.Forms.Label();
      this.labelLowPwmCycleTime = new System.Windows.Forms.Label();
      this.groupBoxHigh = new System.Windows.Forms.GroupBox();
      this.buttonSetHighPump = new System.Windows.Forms.Button();
      this.subscriberEditHighPumpVolumePerTimeCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditHighMinimumPumpOnTimeCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditHighPwmMaxCountMultiplierCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditHighPwmCycleTimeCurrent = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditHighPumpVolumePerTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditHighMinimumPumpOnTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditHighPwmMaxCountMultiplier = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.subscriberEditHighPwmCycleTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
      this.labelHighPumpVolumePerTime = new System.Windows.Forms.Label();
      this.labelHighMinimumPumpOnTime = new System.Windows.Forms.Label();
      this.labelHighPwmMaxCountMultiplier = new System.Windows.Forms.Label();
      this.labelHighPwmCycleTime = new System.Windows.Forms.Label();
      this.subscriberComboBoxPumpType = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
      this.label11 = new System.Windows.Forms.Label();
      this.groupBoxLow.SuspendLayout();
      this.groupBoxHigh.SuspendLayout();
      this.SuspendLayout();
      // 
      // bnOverflowPump
      // 
      this.bnOverflowPump.Location = new System.Drawing.Point(10, 10);
      this.bnOverflowPump.Name = "bnOverflowPump";
      this.bnOverflowPump.Size = new System.Drawing.Size(122, 23);
      this.bnOverflowPump.TabIndex = 0;
      this.bnOverflowPump.Text = "Start overflow pump";
      this.bnOverflowPump.Click += new System.EventHandler(this.bnOverflowPump_Click);
      // 
      // bnResetOverflowPump
      // 
      this.bnResetOverflowPump.Location = new System.Drawing.Point(10, 40);
      this.bnResetOverflowPump.Name = "bnResetOverflowPump";
      this.bnResetOverflowPump.Size = new System.Drawing.Size(122, 23);
      this.bnResetOverflowPump.TabIndex = 1;
      this.bnResetOverflowPump.Text = "Reset overflow pump";
      this.bnResetOverflowPump.Click += new System.EventHandler(this.bnResetOverflowPump_Click);
      // 
      // groupBoxLow
      // 
      this.groupBoxLow.Controls.Add(this.buttonSetLowPump);
      this.groupBoxLow.Controls.Add(this.subscriberEditLowPumpVolumePerTimeCurrent);
      this.groupBoxLow.Controls.Add(this.subscriberEditLowMinimumPumpOnTimeCurrent);
      this.groupBoxLow.Controls.Add(this.subscriberEditLowPwmMaxCountMultiplierCurrent);
      this.groupBoxLow.Controls.Add(this.subscriberEditLowPwmCycleTimeCurrent);
      this.groupBoxLow.Controls.Add(this.subscriberEditLowPumpVolumePerTime);
      this.groupBoxLow.Controls.Add(this.subscriberEditLowMinimumPumpOnTime);
      this.groupBoxLow.Controls.Add(this.subscriberEditLowPwmMaxCountMultiplier);
      this.groupBoxLow.Controls.Add(this.subscriberEditLowPwmCycleTime);
      this.groupBoxLow.Controls.Add(this.labelLowPumpVolumePerTime);
      this.groupBoxLow.Controls.Add(this.labelLowMinimumPumpOnTime);
      this.groupBoxLow.Controls.Add(this.labelLowPwmMaxCountMultiplier);
      this.groupBoxLow.Controls.Add(this.labelLowPwmCycleTime);
      this.groupBoxLow.Location = new System.Drawing.Point(46, 139);
      this.groupBoxLow.Name = "groupBoxLow";
      this.groupBoxLow.Size = new System.Drawing.Size(364, 129);
      this.groupBoxLow.TabIndex = 4;
      this.groupBoxLow.TabStop = false;
      this.groupBoxLow.Text = "Low capacity pump settings";
      // 
      // buttonSetLowPump
      // 
      this.buttonSetLowPump.Location = new System.Drawing.Point(238, 70);
      this.buttonSetLowPump.Name = "buttonSetLowPump";
      this.buttonSetLowPump.Size = new System.Drawing.Size(36, 26);
      this.buttonSetLowPump.TabIndex = 15;
      this.buttonSetLowPump.Text = "->";
      this.buttonSetLowPump.Click += new System.EventHandler(this.buttonSetLowPump_Click);
      // 
      // subscriberEditLowPumpVolumePerTimeCurrent
      // 
      this.subscriberEditLowPumpVolumePerTimeCurrent.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditLowPumpVolumePerTimeCurrent.DataSetKey = "persistentData.publicData.overflowPump.lowPumpVolumePerTime";
      this.subscriberEditLowPumpVolumePerTimeCurrent.EditColor = System.Drawing.SystemColors.Control;
      this.subscriberEditLowPumpVolumePerTimeCurrent.Location = new System.Drawing.Point(293, 95);
      this.subscriberEditLowPumpVolumePerTimeCurrent.Name = "subscriberEditLowPumpVolumePerTimeCurrent";
      this.subscriberEditLowPumpVolumePerTimeCurrent.ParsePrefix = false;
      this.subscriberEditLowPumpVolumePerTimeCurrent.ReadOnlyDefault = false;
      this.subscriberEditLowPumpVolumePerTimeCurrent.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditLowPumpVolumePerTimeCurrent.Subscribe = true;
      this.subscriberEditLowPumpVolumePerTimeCurrent.TabIndex = 14;
      this.subscriberEditLowPumpVolumePerTimeCurrent.TabStop = false;
      // 
      // subscriberEditLowMinimumPumpOnTimeCurrent
      // 
      this.subscriberEditLowMinimumPumpOnTimeCurrent.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditLowMinimumPumpOnTimeCurrent.DataSetKey = "persistentData.publicData.overflowPump.lowMinimumPumpOnTime";
      this.subscriberEditLowMinimumPumpOnTimeCurrent.EditColor = System.Drawing.SystemColors.Control;
      this.subscriberEditLowMinimumPumpOnTimeCurrent.Location = new System.Drawing.Point(293, 71);
      this.subscriberEditLowMinimumPumpOnTimeCurrent.Name = "subscriberEditLowMinimumPumpOnTimeCurrent";
      this.subscriberEditLowMinimumPumpOnTimeCurrent.ParsePrefix = false;
      this.subscriberEditLowMinimumPumpOnTimeCurrent.ReadOnlyDefault = false;
      this.subscriberEditLowMinimumPumpOnTimeCurrent.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditLowMinimumPumpOnTimeCurrent.Subscribe = true;
      this.subscriberEditLowMinimumPumpOnTimeCurrent.TabIndex = 12;
      this.subscriberEditLowMinimumPumpOnTimeCurrent.TabStop = false;
      // 
      // subscriberEditLowPwmMaxCountMultiplierCurrent
      // 
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.DataSetKey = "persistentData.publicData.overflowPump.lowPwmMaxCountMultiplier";
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.EditColor = System.Drawing.SystemColors.Control;
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.Location = new System.Drawing.Point(293, 47);
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.Name = "subscriberEditLowPwmMaxCountMultiplierCurrent";
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.ParsePrefix = false;
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.ReadOnlyDefault = false;
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.Subscribe = true;
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.TabIndex = 11;
      this.subscriberEditLowPwmMaxCountMultiplierCurrent.TabStop = false;
      // 
      // subscriberEditLowPwmCycleTimeCurrent
      // 
      this.subscriberEditLowPwmCycleTimeCurrent.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditLowPwmCycleTimeCurrent.DataSetKey = "persistentData.publicData.overflowPump.lowPwmCycleTime";
      this.subscriberEditLowPwmCycleTimeCurrent.EditColor = System.Drawing.SystemColors.Control;
      this.subscriberEditLowPwmCycleTimeCurrent.Location = new System.Drawing.Point(293, 24);
      this.subscriberEditLowPwmCycleTimeCurrent.Name = "subscriberEditLowPwmCycleTimeCurrent";
      this.subscriberEditLowPwmCycleTimeCurrent.ParsePrefix = false;
      this.subscriberEditLowPwmCycleTimeCurrent.ReadOnlyDefault = false;
      this.subscriberEditLowPwmCycleTimeCurrent.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditLowPwmCycleTimeCurrent.Subscribe = true;
      this.subscriberEditLowPwmCycleTimeCurrent.TabIndex = 10;
      this.subscriberEditLowPwmCycleTimeCurrent.TabStop = false;
      // 
      // subscriberEditLowPumpVolumePerTime
      // 
      this.subscriberEditLowPumpVolumePerTime.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditLowPumpVolumePerTime.DataSetKey = "persistentData.publicData.overflowPump.lowPumpVolumePerTime";
      this.subscriberEditLowPumpVolumePerTime.EditColor = System.Drawing.SystemColors.Window;
      this.subscriberEditLowPumpVolumePerTime.Location = new System.Drawing.Point(175, 95);
      this.subscriberEditLowPumpVolumePerTime.Name = "subscriberEditLowPumpVolumePerTime";
      this.subscriberEditLowPumpVolumePerTime.ParsePrefix = false;
      this.subscriberEditLowPumpVolumePerTime.ReadOnlyDefault = false;
      this.subscriberEditLowPumpVolumePerTime.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditLowPumpVolumePerTime.TabIndex = 9;
      this.subscriberEditLowPumpVolumePerTime.TabStop = false;
      // 
      // subscriberEditLowMinimumPumpOnTime
      // 
      this.subscriberEditLowMinimumPumpOnTime.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditLowMinimumPumpOnTime.DataSetKey = "persistentData.publicData.overflowPump.lowMinimumPumpOnTime";
      this.subscriberEditLowMinimumPumpOnTime.EditColor = System.Drawing.SystemColors.Window;
      this.subscriberEditLowMinimumPumpOnTime.Location = new System.Drawing.Point(175, 71);
      this.subscriberEditLowMinimumPumpOnTime.Name = "subscriberEditLowMinimumPumpOnTime";
      this.subscriberEditLowMinimumPumpOnTime.ParsePrefix = false;
      this.subscriberEditLowMinimumPumpOnTime.ReadOnlyDefault = false;
      this.subscriberEditLowMinimumPumpOnTime.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditLowMinimumPumpOnTime.TabIndex = 7;
      this.subscriberEditLowMinimumPumpOnTime.TabStop = false;
      // 
      // subscriberEditLowPwmMaxCountMultiplier
      // 
      this.subscriberEditLowPwmMaxCountMultiplier.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditLowPwmMaxCountMultiplier.DataSetKey = "persistentData.publicData.overflowPump.lowPwmMaxCountMultiplier";
      this.subscriberEditLowPwmMaxCountMultiplier.EditColor = System.Drawing.SystemColors.Window;
      this.subscriberEditLowPwmMaxCountMultiplier.Location = new System.Drawing.Point(175, 47);
      this.subscriberEditLowPwmMaxCountMultiplier.Name = "subscriberEditLowPwmMaxCountMultiplier";
      this.subscriberEditLowPwmMaxCountMultiplier.ParsePrefix = false;
      this.subscriberEditLowPwmMaxCountMultiplier.ReadOnlyDefault = false;
      this.subscriberEditLowPwmMaxCountMultiplier.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditLowPwmMaxCountMultiplier.TabIndex = 6;
      this.subscriberEditLowPwmMaxCountMultiplier.TabStop = false;
      // 
      // subscriberEditLowPwmCycleTime
      // 
      this.subscriberEditLowPwmCycleTime.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditLowPwmCycleTime.DataSetKey = "persistentData.publicData.overflowPump.lowPwmCycleTime";
      this.subscriberEditLowPwmCycleTime.EditColor = System.Drawing.SystemColors.Window;
      this.subscriberEditLowPwmCycleTime.Location = new System.Drawing.Point(175, 23);
      this.subscriberEditLowPwmCycleTime.Name = "subscriberEditLowPwmCycleTime";
      this.subscriberEditLowPwmCycleTime.ParsePrefix = false;
      this.subscriberEditLowPwmCycleTime.ReadOnlyDefault = false;
      this.subscriberEditLowPwmCycleTime.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditLowPwmCycleTime.TabIndex = 5;
      this.subscriberEditLowPwmCycleTime.TabStop = false;
      // 
      // labelLowPumpVolumePerTime
      // 
      this.labelLowPumpVolumePerTime.AutoSize = true;
      this.labelLowPumpVolumePerTime.Location = new System.Drawing.Point(23, 100);
      this.labelLowPumpVolumePerTime.Name = "labelLowPumpVolumePerTime";
      this.labelLowPumpVolumePerTime.Size = new System.Drawing.Size(107, 13);
      this.labelLowPumpVolumePerTime.TabIndex = 4;
      this.labelLowPumpVolumePerTime.Text = "pumpVolumePerTime";
      // 
      // labelLowMinimumPumpOnTime
      // 
      this.labelLowMinimumPumpOnTime.AutoSize = true;
      this.labelLowMinimumPumpOnTime.Location = new System.Drawing.Point(23, 76);
      this.labelLowMinimumPumpOnTime.Name = "labelLowMinimumPumpOnTime";
      this.labelLowMinimumPumpOnTime.Size = new System.Drawing.Size(111, 13);
      this.labelLowMinimumPumpOnTime.TabIndex = 2;
      this.labelLowMinimumPumpOnTime.Text = "minimumPumpOnTime";
      // 
      // labelLowPwmMaxCountMultiplier
      // 
      this.labelLowPwmMaxCountMultiplier.AutoSize = true;
      this.labelLowPwmMaxCountMultiplier.Location = new System.Drawing.Point(23, 51);
      this.labelLowPwmMaxCountMultiplier.Name = "labelLowPwmMaxCountMultiplier";
      this.labelLowPwmMaxCountMultiplier.Size = new System.Drawing.Size(118, 13);
      this.labelLowPwmMaxCountMultiplier.TabIndex = 1;
      this.labelLowPwmMaxCountMultiplier.Text = "pwmMaxCountMultiplier";
      // 
      // labelLowPwmCycleTime
      // 
      this.labelLowPwmCycleTime.AutoSize = true;
      this.labelLowPwmCycleTime.Location = new System.Drawing.Point(23, 28);
      this.labelLowPwmCycleTime.Name = "labelLowPwmCycleTime";
      this.labelLowPwmCycleTime.Size = new System.Drawing.Size(78, 13);
      this.labelLowPwmCycleTime.TabIndex = 0;
      this.labelLowPwmCycleTime.Text = "pwmCycleTime";
      // 
      // groupBoxHigh
      // 
      this.groupBoxHigh.Controls.Add(this.buttonSetHighPump);
      this.groupBoxHigh.Controls.Add(this.subscriberEditHighPumpVolumePerTimeCurrent);
      this.groupBoxHigh.Controls.Add(this.subscriberEditHighMinimumPumpOnTimeCurrent);
      this.groupBoxHigh.Controls.Add(this.subscriberEditHighPwmMaxCountMultiplierCurrent);
      this.groupBoxHigh.Controls.Add(this.subscriberEditHighPwmCycleTimeCurrent);
      this.groupBoxHigh.Controls.Add(this.subscriberEditHighPumpVolumePerTime);
      this.groupBoxHigh.Controls.Add(this.subscriberEditHighMinimumPumpOnTime);
      this.groupBoxHigh.Controls.Add(this.subscriberEditHighPwmMaxCountMultiplier);
      this.groupBoxHigh.Controls.Add(this.subscriberEditHighPwmCycleTime);
      this.groupBoxHigh.Controls.Add(this.labelHighPumpVolumePerTime);
      this.groupBoxHigh.Controls.Add(this.labelHighMinimumPumpOnTime);
      this.groupBoxHigh.Controls.Add(this.labelHighPwmMaxCountMultiplier);
      this.groupBoxHigh.Controls.Add(this.labelHighPwmCycleTime);
      this.groupBoxHigh.Location = new System.Drawing.Point(46, 288);
      this.groupBoxHigh.Name = "groupBoxHigh";
      this.groupBoxHigh.Size = new System.Drawing.Size(364, 130);
      this.groupBoxHigh.TabIndex = 5;
      this.groupBoxHigh.TabStop = false;
      this.groupBoxHigh.Text = "High capacity pump settings";
      // 
      // buttonSetHighPump
      // 
      this.buttonSetHighPump.Location = new System.Drawing.Point(238, 70);
      this.buttonSetHighPump.Name = "buttonSetHighPump";
      this.buttonSetHighPump.Size = new System.Drawing.Size(36, 26);
      this.buttonSetHighPump.TabIndex = 15;
      this.buttonSetHighPump.Text = "->";
      this.buttonSetHighPump.Click += new System.EventHandler(this.buttonSetHighPump_Click);
      // 
      // subscriberEditHighPumpVolumePerTimeCurrent
      // 
      this.subscriberEditHighPumpVolumePerTimeCurrent.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditHighPumpVolumePerTimeCurrent.DataSetKey = "persistentData.publicData.overflowPump.highPumpVolumePerTime";
      this.subscriberEditHighPumpVolumePerTimeCurrent.EditColor = System.Drawing.SystemColors.Control;
      this.subscriberEditHighPumpVolumePerTimeCurrent.Location = new System.Drawing.Point(293, 95);
      this.subscriberEditHighPumpVolumePerTimeCurrent.Name = "subscriberEditHighPumpVolumePerTimeCurrent";
      this.subscriberEditHighPumpVolumePerTimeCurrent.ParsePrefix = false;
      this.subscriberEditHighPumpVolumePerTimeCurrent.ReadOnlyDefault = false;
      this.subscriberEditHighPumpVolumePerTimeCurrent.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditHighPumpVolumePerTimeCurrent.Subscribe = true;
      this.subscriberEditHighPumpVolumePerTimeCurrent.TabIndex = 14;
      this.subscriberEditHighPumpVolumePerTimeCurrent.TabStop = false;
      // 
      // subscriberEditHighMinimumPumpOnTimeCurrent
      // 
      this.subscriberEditHighMinimumPumpOnTimeCurrent.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditHighMinimumPumpOnTimeCurrent.DataSetKey = "persistentData.publicData.overflowPump.highMinimumPumpOnTime";
      this.subscriberEditHighMinimumPumpOnTimeCurrent.EditColor = System.Drawing.SystemColors.Control;
      this.subscriberEditHighMinimumPumpOnTimeCurrent.Location = new System.Drawing.Point(293, 71);
      this.subscriberEditHighMinimumPumpOnTimeCurrent.Name = "subscriberEditHighMinimumPumpOnTimeCurrent";
      this.subscriberEditHighMinimumPumpOnTimeCurrent.ParsePrefix = false;
      this.subscriberEditHighMinimumPumpOnTimeCurrent.ReadOnlyDefault = false;
      this.subscriberEditHighMinimumPumpOnTimeCurrent.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditHighMinimumPumpOnTimeCurrent.Subscribe = true;
      this.subscriberEditHighMinimumPumpOnTimeCurrent.TabIndex = 12;
      this.subscriberEditHighMinimumPumpOnTimeCurrent.TabStop = false;
      // 
      // subscriberEditHighPwmMaxCountMultiplierCurrent
      // 
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.DataSetKey = "persistentData.publicData.overflowPump.highPwmMaxCountMultiplier";
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.EditColor = System.Drawing.SystemColors.Control;
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.Location = new System.Drawing.Point(293, 47);
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.Name = "subscriberEditHighPwmMaxCountMultiplierCurrent";
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.ParsePrefix = false;
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.ReadOnlyDefault = false;
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.Subscribe = true;
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.TabIndex = 11;
      this.subscriberEditHighPwmMaxCountMultiplierCurrent.TabStop = false;
      // 
      // subscriberEditHighPwmCycleTimeCurrent
      // 
      this.subscriberEditHighPwmCycleTimeCurrent.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditHighPwmCycleTimeCurrent.DataSetKey = "persistentData.publicData.overflowPump.highPwmCycleTime";
      this.subscriberEditHighPwmCycleTimeCurrent.EditColor = System.Drawing.SystemColors.Control;
      this.subscriberEditHighPwmCycleTimeCurrent.Location = new System.Drawing.Point(293, 24);
      this.subscriberEditHighPwmCycleTimeCurrent.Name = "subscriberEditHighPwmCycleTimeCurrent";
      this.subscriberEditHighPwmCycleTimeCurrent.ParsePrefix = false;
      this.subscriberEditHighPwmCycleTimeCurrent.ReadOnlyDefault = false;
      this.subscriberEditHighPwmCycleTimeCurrent.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditHighPwmCycleTimeCurrent.Subscribe = true;
      this.subscriberEditHighPwmCycleTimeCurrent.TabIndex = 10;
      this.subscriberEditHighPwmCycleTimeCurrent.TabStop = false;
      // 
      // subscriberEditHighPumpVolumePerTime
      // 
      this.subscriberEditHighPumpVolumePerTime.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditHighPumpVolumePerTime.DataSetKey = "persistentData.publicData.overflowPump.highPumpVolumePerTime";
      this.subscriberEditHighPumpVolumePerTime.EditColor = System.Drawing.SystemColors.Window;
      this.subscriberEditHighPumpVolumePerTime.Location = new System.Drawing.Point(175, 95);
      this.subscriberEditHighPumpVolumePerTime.Name = "subscriberEditHighPumpVolumePerTime";
      this.subscriberEditHighPumpVolumePerTime.ParsePrefix = false;
      this.subscriberEditHighPumpVolumePerTime.ReadOnlyDefault = false;
      this.subscriberEditHighPumpVolumePerTime.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditHighPumpVolumePerTime.TabIndex = 9;
      this.subscriberEditHighPumpVolumePerTime.TabStop = false;
      // 
      // subscriberEditHighMinimumPumpOnTime
      // 
      this.subscriberEditHighMinimumPumpOnTime.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditHighMinimumPumpOnTime.DataSetKey = "persistentData.publicData.overflowPump.highMinimumPumpOnTime";
      this.subscriberEditHighMinimumPumpOnTime.EditColor = System.Drawing.SystemColors.Window;
      this.subscriberEditHighMinimumPumpOnTime.Location = new System.Drawing.Point(175, 71);
      this.subscriberEditHighMinimumPumpOnTime.Name = "subscriberEditHighMinimumPumpOnTime";
      this.subscriberEditHighMinimumPumpOnTime.ParsePrefix = false;
      this.subscriberEditHighMinimumPumpOnTime.ReadOnlyDefault = false;
      this.subscriberEditHighMinimumPumpOnTime.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditHighMinimumPumpOnTime.TabIndex = 7;
      this.subscriberEditHighMinimumPumpOnTime.TabStop = false;
      // 
      // subscriberEditHighPwmMaxCountMultiplier
      // 
      this.subscriberEditHighPwmMaxCountMultiplier.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditHighPwmMaxCountMultiplier.DataSetKey = "persistentData.publicData.overflowPump.highPwmMaxCountMultiplier";
      this.subscriberEditHighPwmMaxCountMultiplier.EditColor = System.Drawing.SystemColors.Window;
      this.subscriberEditHighPwmMaxCountMultiplier.Location = new System.Drawing.Point(175, 47);
      this.subscriberEditHighPwmMaxCountMultiplier.Name = "subscriberEditHighPwmMaxCountMultiplier";
      this.subscriberEditHighPwmMaxCountMultiplier.ParsePrefix = false;
      this.subscriberEditHighPwmMaxCountMultiplier.ReadOnlyDefault = false;
      this.subscriberEditHighPwmMaxCountMultiplier.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditHighPwmMaxCountMultiplier.TabIndex = 6;
      this.subscriberEditHighPwmMaxCountMultiplier.TabStop = false;
      // 
      // subscriberEditHighPwmCycleTime
      // 
      this.subscriberEditHighPwmCycleTime.BackColor = System.Drawing.Color.Transparent;
      this.subscriberEditHighPwmCycleTime.DataSetKey = "persistentData.publicData.overflowPump.highPwmCycleTime";
      this.subscriberEditHighPwmCycleTime.EditColor = System.Drawing.SystemColors.Window;
      this.subscriberEditHighPwmCycleTime.Location = new System.Drawing.Point(175, 23);
      this.subscriberEditHighPwmCycleTime.Name = "subscriberEditHighPwmCycleTime";
      this.subscriberEditHighPwmCycleTime.ParsePrefix = false;
      this.subscriberEditHighPwmCycleTime.ReadOnlyDefault = false;
      this.subscriberEditHighPwmCycleTime.Size = new System.Drawing.Size(42, 20);
      this.subscriberEditHighPwmCycleTime.TabIndex = 5;
      this.subscriberEditHighPwmCycleTime.TabStop = false;
      // 
      // labelHighPumpVolumePerTime
      // 
      this.labelHighPumpVolumePerTime.AutoSize = true;
      this.labelHighPumpVolumePerTime.Location = new System.Drawing.Point(23, 100);
      this.labelHighPumpVolumePerTime.Name = "labelHighPumpVolumePerTime";
      this.labelHighPumpVolumePerTime.Size = new System.Drawing.Size(107, 13);
      this.labelHighPumpVolumePerTime.TabIndex = 4;
      this.labelHighPumpVolumePerTime.Text = "pumpVolumePerTime";
      // 
      // labelHighMinimumPumpOnTime
      // 
      this.labelHighMinimumPumpOnTime.AutoSize = true;
      this.labelHighMinimumPumpOnTime.Location = new System.Drawing.Point(23, 76);
      this.labelHighMinimumPumpOnTime.Name = "labelHighMinimumPumpOnTime";
      this.labelHighMinimumPumpOnTime.Size = new System.Drawing.Size(111, 13);
      this.labelHighMinimumPumpOnTime.TabIndex = 2;
      this.labelHighMinimumPumpOnTime.Text = "minimumPumpOnTime";
      // 
      // labelHighPwmMaxCountMultiplier
      // 
      this.labelHighPwmMaxCountMultiplier.AutoSize = true;
      this.labelHighPwmMaxCountMultiplier.Location = new System.Drawing.Point(23, 51);
      this.labelHighPwmMaxCountMultiplier.Name = "labelHighPwmMaxCountMultiplier";
      this.labelHighPwmMaxCountMultiplier.Size = new System.Drawing.Size(118, 13);
      this.labelHighPwmMaxCountMultiplier.TabIndex = 1;
      this.labelHighPwmMaxCountMultiplier.Text = "pwmMaxCountMultiplier";
      // 
      // labelHighPwmCycleTime
      // 
      this.labelHighPwmCycleTime.AutoSize = true;
      this.labelHighPwmCycleTime.Location = new System.Drawing.Point(23, 28);
      this.labelHighPwmCycleTime.Name = "labelHighPwmCycleTime";
      this.labelHighPwmCycleTime.Size = new System.Drawing.Size(78, 13);
      this.labelHighPwmCycleTime.TabIndex = 0;
      this.labelHighPwmCycleTime.Text = "pwmCycleTime";
      // 
      // subscriberComboBoxPumpType
      // 
      this.subscriberComboBoxPumpType.DataSetKey = "persistentData.publicData.overflowPump.overflowPumpType";
      this.subscriberComboBoxPumpType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.subscriberComboBoxPumpType.FormattingEnabled = true;
      this.subscriberComboBoxPumpType.IntValue = -1;
      this.subscriberComboBoxPumpType.Items.AddRange(new object[] {
            "Low Capacity",
            "High Capacity"});
      this.subscriberComboBoxPumpType.Location = new System.Drawing.Point(125, 88);
      this.subscriberComboBoxPumpType.MaxDropDownItems = 2;
      this.subscriberComboBoxPumpType.Name = "subscriberComboBoxPumpType";
      this.subscriberComboBoxPumpType.ReadOnlyDefault = false;
      this.subscriberComboBoxPumpType.Size = new System.Drawing.Size(198, 21);
      this.subscriberComboBoxPumpType.Subscribe = true;
      this.subscriberComboBoxPumpType.TabIndex = 3;
      this.subscriberComboBoxPumpType.WantReturn = false;
      this.subscriberComboBoxPumpType.SelectedIndexChanged += new System.EventHandler(this.subscriberComboBoxPumpType_SelectedIndexChanged);
      // 
      // label11
      // 
      this.label11.AutoSize = true;
      this.label11.Location = new System.Drawing.Point(13, 92);
      this.label11.Name = "label11";
      this.label11.Size = new System.Drawing.Size(106, 13);
      this.label11.TabIndex = 2;
      this.label11.Text = "Overflow Pump Type";
      // 
      // OverflowPumpForm
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(464, 446);
      this.Controls.Add(this.label11);
      this.Controls.Add(this.subscriberComboBoxPumpType);
      this.Controls.Add(this.groupBoxHigh);
      this.Controls.Add(this.groupBoxLow);
      this.Controls.Add(this.bnResetOverflowPump);
      this.Controls.Add(this.bnOverflowPump);
      this.Name = "OverflowPumpForm";
      this.Text = "OverflowPumpForm";
      this.groupBoxLow.ResumeLayout(false);
      this.groupBoxLow.PerformLayout();
      this.groupBoxHigh.ResumeLayout(false);
      this.groupBoxHigh.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #region Click callback handlers

		private void bnOverflowPump_Click(object sender, EventArgs e) {
			if (overflowBoolValue == null)
				return;

			// Requests the opposite of the current flag. The caption is not changed here; it
			// updates through overflowChanged once the device's flag changes, and only while the
			// form is shown.
			bool ov = overflowBoolValue.GetRaw();
			bool newOv = !ov;

			try {
				device.OverflowPumpOverride = newOv;
			}
			catch (Exception ex) {
				// Failures from the device are passed to the exception manager and not rethrown,
				// so a failed click leaves the form usable.
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void overflowChanged(object source, ValueChangedEventArgs e) {
			updateOverflow();
		}

		private void bnResetOverflowPump_Click(object sender, EventArgs e) {
			try {
				device.ResetOverflowPump();
			}
			catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void buttonSetLowPump_Click(object sender, System.EventArgs e) {
			TransferLowCapacityPumpSettings();
		}

		private void buttonSetHighPump_Click(object sender, System.EventArgs e) {
			TransferHighCapacityPumpSettings();
		}

		private void subscriberCheckboxPumpSelect_CheckedChanged(object sender, System.EventArgs e) {
			SubscriberCheckbox cb=(SubscriberCheckbox)sender;
			bool checkStatus=cb.Checked;
		}

		/// <summary>
		/// Transfers low capacity pump
		/// </summary>
		private void TransferLowCapacityPumpSettings() {
			// Do not attempt to transfer if any of the values is undefined.
			if (subscriberEditLowPwmCycleTime.Undefined ||
				subscriberEditLowPwmMaxCountMultiplier.Undefined ||
				subscriberEditLowMinimumPumpOnTime.Undefined ||
				subscriberEditLowPumpVolumePerTime.Undefined)
				return;

			// The four values are checked first, so either none is written or all four are
			// written. The write lock on the parent overflowPump data set holds while all four
			// transfers run.
			DataSet overflow=(DataSet)device.GetValue("persistentData.publicData.overflowPump");
			using (overflow.Lock(LockType.WRITE)) {
				subscriberEditLowPwmCycleTime.TransferToDataSet();
				subscriberEditLowPwmMaxCountMultiplier.TransferToDataSet();
				subscriberEditLowMinimumPumpOnTime.TransferToDataSet();
				subscriberEditLowPumpVolumePerTime.TransferToDataSet();
			}
		}

		/// <summary>
		/// Transfers high capacity pump
		/// </summary>
		private void TransferHighCapacityPumpSettings() {
			// Do not attempt to transfer if any of the values is undefined.
			if (subscriberEditHighPwmCycleTime.Undefined ||
				subscriberEditHighPwmMaxCountMultiplier.Undefined ||
				subscriberEditHighMinimumPumpOnTime.Undefined ||
				subscriberEditHighPumpVolumePerTime.Undefined)
				return;

			// Works the same way as the low capacity transfer, using the high capacity edits and
			// keys.
			DataSet overflow=(DataSet)device.GetValue("persistentData.publicData.overflowPump");
			using (overflow.Lock(LockType.WRITE)) {
				subscriberEditHighPwmCycleTime.TransferToDataSet();
				subscriberEditHighPwmMaxCountMultiplier.TransferToDataSet();
				subscriberEditHighMinimumPumpOnTime.TransferToDataSet();
				subscriberEditHighPumpVolumePerTime.TransferToDataSet();
			}
		}

		/// <summary>
		/// Handler for the SelectedIndexChanged property of the combo box that contains 
		///  the type of the Pump.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void subscriberComboBoxPumpType_SelectedIndexChanged(object sender, System.EventArgs e) {
			// Set the enabled status of the rest of the line depending on teh value of the 
			// combo box.
			SubscriberComboBox cb=(SubscriberComboBox)sender;
			// Index 0 is "Low Capacity" and 1 is "High Capacity". Any other index, such as -1 with
			// nothing selected, leaves the groups' enabled state as it is, but the value is still
			// transferred below.
			switch (cb.SelectedIndex) {
				case 0:
					EnableLow(true);
					break;
				case 1:
					EnableLow(false);
					break;
			}

			// Writes the selected pump type to its data-set key on every index change.
			cb.TransferToDataSet();
		}

		/// <summary>
		/// Enables a group of controls which contain settings for low/high capacity pump
		/// </summary>
		/// <param name="enableLow">If true, the low capacity settings are to be enabled.</param>
		private void EnableLow(bool enableLow) {
			groupBoxLow.Enabled=enableLow;

			// Each edit copies the Enabled state of its label. A WinForms control reports itself
			// disabled when its parent is disabled, so each edit follows its group. For example,
			// EnableLow(false) makes the low labels report false, which disables the low edits.
			subscriberEditLowPwmCycleTime.Enabled=labelLowPwmCycleTime.Enabled;
			subscriberEditLowPwmMaxCountMultiplier.Enabled=labelLowPwmMaxCountMultiplier.Enabled;
			subscriberEditLowMinimumPumpOnTime.Enabled=labelLowMinimumPumpOnTime.Enabled;
			subscriberEditLowPumpVolumePerTime.Enabled=labelLowPumpVolumePerTime.Enabled;

			// The current-value fields are disabled whichever pump type is chosen, so they can
			// only be read.
			subscriberEditLowPwmCycleTimeCurrent.Enabled=false;
			subscriberEditLowPwmMaxCountMultiplierCurrent.Enabled=false;
			subscriberEditLowMinimumPumpOnTimeCurrent.Enabled=false;
			subscriberEditLowPumpVolumePerTimeCurrent.Enabled=false;

			groupBoxHigh.Enabled=!enableLow;

			subscriberEditHighPwmCycleTime.Enabled=labelHighPwmCycleTime.Enabled;
			subscriberEditHighPwmMaxCountMultiplier.Enabled=labelHighPwmMaxCountMultiplier.Enabled;
			subscriberEditHighMinimumPumpOnTime.Enabled=labelHighMinimumPumpOnTime.Enabled;
			subscriberEditHighPumpVolumePerTime.Enabled=labelHighPumpVolumePerTime.Enabled;

			subscriberEditHighPwmCycleTimeCurrent.Enabled=false;
			subscriberEditHighPwmMaxCountMultiplierCurrent.Enabled=false;
			subscriberEditHighMinimumPumpOnTimeCurrent.Enabled=false;
			subscriberEditHighPumpVolumePerTimeCurrent.Enabled=false;

		}

    #endregion
  }
}
