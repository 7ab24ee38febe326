/*
 * A Windows Forms page that shows a calorimeter's stored calibration results and lets the user
 * start or abort three calibrations: heater AD, heater and gain ratio. The results are read-only
 * subscriber controls bound by data-set key. The constructor looks up seven boolean state values
 * on the device. OnShow subscribes one listener to all seven through MainThreadListener wrappers,
 * and OnHide unsubscribes it. Each change calls UpdateCalibrateButtons, which relabels each button
 * and records whether its next click means abort; the click handlers read those flags to pick the
 * device's start or abort call.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Calorimetry;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.Util.Event;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	public class CalibrationPage : Form, IValueProvider, IDisplayStateListener
	{
        TAM3CalorimeterDevice device;
        CalorimeterDeviceCache deviceCache;
	    CalibrationListener calibrationListener;
        /// <summary>
        /// Device state flags looked up once in the constructor. All seven are subscribed in
        /// OnShow, so a change in any of them refreshes the buttons.
        /// </summary>
        BooleanValue isPerformingHeaterPulseValue;
        BooleanValue isCalibratingHeaterADValue;
        BooleanValue isCalibratingGainValue;
        BooleanValue isCalibratingRawDynValue;
        BooleanValue isCalibratingHeaterValue;
        BooleanValue isCalibratingGainRatioValue;
        BooleanValue isVacantValue; 
	    /// <summary>
	    /// Written only by UpdateCalibrateButtons: true while the matching calibration runs, so the
	    /// next click of that button aborts instead of starting.
	    /// </summary>
	    bool calibrateHeaterButtonMeansAbort;
	    bool calibrateHeaterADButtonMeansAbort;
        bool calibrateGainRatioButtonMeansAbort;

		public CalibrationPage(TAM3CalorimeterDevice device)
		{
		    this.device = device;
            // GetValue answers lookups from this cache; the cast throws InvalidCastException if
            // the manager returns a cache of another type.
            this.deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			// Must run before the UpdateCalibrateButtons call below, which writes to the buttons
			// this creates.
			InitializeComponent();

		    // One listener instance is shared by all seven state values and is the object OnHide
		    // passes to unSubscribe.
		    calibrationListener = new CalibrationListener(this);
            
            
            // A DataSetException from any lookup is handed to Unexpected.exception, and
            // construction then continues.
            try {
                isPerformingHeaterPulseValue 
                    = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isPerformingHeaterPulse");
                isCalibratingHeaterADValue
                    = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isCalibratingHeaterAD");
                isCalibratingGainValue
                    = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isCalibratingGain");
                isCalibratingRawDynValue
                    = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isCalibratingRawDyn");
                isCalibratingHeaterValue
                    = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isCalibratingHeater");
                isCalibratingGainRatioValue
                    = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isCalibratingGainRatio");
                isVacantValue = (BooleanValue)device.GetValue("volatileData.publicData.stateData.isVacant");
            } catch (DataSetException e) {
                Unexpected.exception(e);
            }
            // Sets the buttons from the current state before any subscription exists, so they are
            // labelled correctly even before OnShow.
            UpdateCalibrateButtons();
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

        /// <summary>
        /// For each calibration: if it is running, the button shows the abort text, is enabled and
        /// its flag is set. Otherwise it shows the start text and is enabled only when the device
        /// is vacant. Example: vacant false, heater calibrating true, others false gives an enabled
        /// abort heater button and two disabled start buttons.
        /// </summary>
        private void UpdateCalibrateButtons() {
            isPerformingHeaterPulseValue.Get().booleanValue();
            bool calibratingHeaterAD = isCalibratingHeaterADValue.GetRaw();
            isCalibratingRawDynValue.Get().booleanValue();
            isCalibratingGainValue.Get().booleanValue();
            bool calibratingHeater = isCalibratingHeaterValue.Get().booleanValue();
            bool calibratingGainRatio = isCalibratingGainRatioValue.Get().booleanValue();
            bool vacant = isVacantValue.GetRaw();
            // Vacancy gates only starting; an abort button is enabled whatever this value is.
            bool disableStart = !vacant;
            if (calibratingHeater) {
                buttonCalibrateHeater.Text 
                    = LabAssistantResources.GetDefaultString("tam3CalAbortCalibration");
                calibrateHeaterButtonMeansAbort = true;
                buttonCalibrateHeater.Enabled = true;  
            } else {
                buttonCalibrateHeater.Text
                    = LabAssistantResources.GetDefaultString("tam3CalStartHeaterCalibration");
                calibrateHeaterButtonMeansAbort = false;
                buttonCalibrateHeater.Enabled = !disableStart;  
            }
            if (calibratingGainRatio) {
                buttonCalibrateGainRatio.Text 
                    = LabAssistantResources.GetDefaultString("tam3CalAbortCalibration");
                calibrateGainRatioButtonMeansAbort = true;
                buttonCalibrateGainRatio.Enabled = true;  
            } else {
                buttonCalibrateGainRatio.Text
                    = LabAssistantResources.GetDefaultString("tam3CalStartGainRatioCalibration");
                calibrateGainRatioButtonMeansAbort = false;
                buttonCalibrateGainRatio.Enabled = !disableStart;  
            }
            if (calibratingHeaterAD) {
                buttonStartHeaterADCalibration.Text 
                    = LabAssistantResources.GetDefaultString("tam3CalAbortHeaterADCalibration");
                calibrateHeaterADButtonMeansAbort = true;
                buttonStartHeaterADCalibration.Enabled = true;  
            } else {
                buttonStartHeaterADCalibration.Text
                    = LabAssistantResources.GetDefaultString("tam3CalStartHeaterADCalibration");
                calibrateHeaterADButtonMeansAbort = false;
                buttonStartHeaterADCalibration.Enabled = !disableStart;  
            }
        }

        /// <summary>
        /// Returns null for a path the device cache lacks instead of asking the cache for it.
        /// </summary>
        public Value GetValue(string path) {
            if (!(deviceCache.HasValue(path)))
                return null;
            return deviceCache.GetValue(path);
        }

        /// <summary>
        /// Each value gets its own MainThreadListener wrapper around the shared listener. The
        /// refresh at the end picks up state changes made while the page was hidden. A failure goes
        /// to OnShowFailed, and subscriptions made before it stay in place.
        /// </summary>
        public void OnShow()
        {
            try {
                isPerformingHeaterPulseValue.subscribe(new MainThreadListener(calibrationListener));
                isCalibratingHeaterADValue.subscribe(new MainThreadListener(calibrationListener));
                isCalibratingRawDynValue.subscribe(new MainThreadListener(calibrationListener));
                isCalibratingGainValue.subscribe(new MainThreadListener(calibrationListener));
                isCalibratingHeaterValue.subscribe(new MainThreadListener(calibrationListener));
                isCalibratingGainRatioValue.subscribe(new MainThreadListener(calibrationListener));
                isVacantValue.subscribe(new MainThreadListener(calibrationListener));
                UpdateCalibrateButtons();
            } catch (Exception e) {
                DeviceExceptionManager.OnShowFailed(e);
            }
        }

        /// <summary>
        /// Reverses OnShow over the same seven values. A failure goes to OnHideFailed, and values
        /// after the failing one stay subscribed.
        /// </summary>
        public void OnHide()
        {
            try {
                isPerformingHeaterPulseValue.unSubscribe(calibrationListener);
                isCalibratingHeaterADValue.unSubscribe(calibrationListener);
                isCalibratingRawDynValue.unSubscribe(calibrationListener);
                isCalibratingGainValue.unSubscribe(calibrationListener);
                isCalibratingHeaterValue.unSubscribe(calibrationListener);
                isCalibratingGainRatioValue.unSubscribe(calibrationListener);
                isVacantValue.unSubscribe(calibrationListener);
            } catch (Exception e) {
                DeviceExceptionManager.OnHideFailed(e);
            }
        }

		/// <summary>
		/// Builds three group boxes: heater AD (sides A, B and external), heater (sides A and B)
		/// and gain ratio (low-gain data). Every display is a read-only subscriber control bound by
		/// DataSetKey, and only the three calibration buttons get click handlers. The heater's
		/// last-calibration time is taken from side A only.
		/// </summary>
		private void InitializeComponent()
		{
            this.groupBox39 = new System.Windows.Forms.GroupBox();
            this.groupBox42 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit49 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.richTextLabel11 = new GaltaVan.UI.RichTextLabel();
            this.subscriberEdit50 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.richTextLabel12 = new GaltaVan.UI.RichTextLabel();
            this.groupBox41 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit45 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.richTextLabel9 = new GaltaVan.UI.RichTextLabel();
            this.subscriberEdit46 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.richTextLabel10 = new GaltaVan.UI.RichTextLabel();
            this.buttonStartHeaterADCalibration = new System.Windows.Forms.Button();
            this.subscriberDateTimeLabel3 = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
            this.label109 = new System.Windows.Forms.Label();
            this.groupBox40 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit41 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.richTextLabel7 = new GaltaVan.UI.RichTextLabel();
            this.subscriberEdit44 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.richTextLabel5 = new GaltaVan.UI.RichTextLabel();
            this.groupBox22 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit32 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label50 = new System.Windows.Forms.Label();
            this.subscriberEdit31 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label49 = new System.Windows.Forms.Label();
            this.label44 = new System.Windows.Forms.Label();
            this.subscriberDateTimeLabel1 = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
            this.buttonCalibrateGainRatio = new System.Windows.Forms.Button();
            this.groupBox21 = new System.Windows.Forms.GroupBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit13 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label15 = new System.Windows.Forms.Label();
            this.subscriberEdit14 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label16 = new System.Windows.Forms.Label();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit29 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label20 = new System.Windows.Forms.Label();
            this.subscriberEdit30 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label21 = new System.Windows.Forms.Label();
            this.buttonCalibrateHeater = new System.Windows.Forms.Button();
            this.subscriberDateTimeLabel2 = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
            this.label43 = new System.Windows.Forms.Label();
            this.groupBox39.SuspendLayout();
            this.groupBox42.SuspendLayout();
            this.groupBox41.SuspendLayout();
            this.groupBox40.SuspendLayout();
            this.groupBox22.SuspendLayout();
            this.groupBox21.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox39
            // 
            this.groupBox39.Controls.Add(this.groupBox42);
            this.groupBox39.Controls.Add(this.groupBox41);
            this.groupBox39.Controls.Add(this.buttonStartHeaterADCalibration);
            this.groupBox39.Controls.Add(this.subscriberDateTimeLabel3);
            this.groupBox39.Controls.Add(this.label109);
            this.groupBox39.Controls.Add(this.groupBox40);
            this.groupBox39.Location = new System.Drawing.Point(10, 10);
            this.groupBox39.Name = "groupBox39";
            this.groupBox39.Size = new System.Drawing.Size(518, 170);
            this.groupBox39.TabIndex = 8;
            this.groupBox39.TabStop = false;
            this.groupBox39.Text = "Heater AD calibration";
            // 
            // groupBox42
            // 
            this.groupBox42.Controls.Add(this.subscriberEdit49);
            this.groupBox42.Controls.Add(this.richTextLabel11);
            this.groupBox42.Controls.Add(this.subscriberEdit50);
            this.groupBox42.Controls.Add(this.richTextLabel12);
            this.groupBox42.Location = new System.Drawing.Point(338, 20);
            this.groupBox42.Name = "groupBox42";
            this.groupBox42.Size = new System.Drawing.Size(156, 74);
            this.groupBox42.TabIndex = 19;
            this.groupBox42.TabStop = false;
            this.groupBox42.Text = "AD External";
            // 
            // subscriberEdit49
            // 
            this.subscriberEdit49.AllowFocus = false;
            this.subscriberEdit49.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit49.DataSetKey = "persistentData.publicData.heaterAdData.external.rRef";
            this.subscriberEdit49.Format = "#.####";
            this.subscriberEdit49.Location = new System.Drawing.Point(54, 42);
            this.subscriberEdit49.Name = "subscriberEdit49";
            this.subscriberEdit49.ParsePrefix = false;
            this.subscriberEdit49.ReadOnly = true;
            this.subscriberEdit49.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit49.Subscribe = true;
            this.subscriberEdit49.TabIndex = 17;
            this.subscriberEdit49.TabStop = false;
            this.subscriberEdit49.WantedUnit = "ohm";
            // 
            // richTextLabel11
            // 
            this.richTextLabel11.Location = new System.Drawing.Point(12, 44);
            this.richTextLabel11.Name = "richTextLabel11";
            this.richTextLabel11.RTF = "R{\\sub ref}:";
            this.richTextLabel11.Size = new System.Drawing.Size(34, 16);
            this.richTextLabel11.TabIndex = 19;
            // 
            // subscriberEdit50
            // 
            this.subscriberEdit50.AllowFocus = false;
            this.subscriberEdit50.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit50.DataSetKey = "persistentData.publicData.heaterAdData.external.uRef";
            this.subscriberEdit50.Format = "#.####";
            this.subscriberEdit50.Location = new System.Drawing.Point(54, 18);
            this.subscriberEdit50.Name = "subscriberEdit50";
            this.subscriberEdit50.ReadOnly = true;
            this.subscriberEdit50.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit50.Subscribe = true;
            this.subscriberEdit50.TabIndex = 15;
            this.subscriberEdit50.TabStop = false;
            this.subscriberEdit50.UsePrefix = true;
            this.subscriberEdit50.WantedUnit = "V";
            // 
            // richTextLabel12
            // 
            this.richTextLabel12.Location = new System.Drawing.Point(12, 20);
            this.richTextLabel12.Name = "richTextLabel12";
            this.richTextLabel12.RTF = "U{\\sub ref}:";
            this.richTextLabel12.Size = new System.Drawing.Size(32, 18);
            this.richTextLabel12.TabIndex = 18;
            // 
            // groupBox41
            // 
            this.groupBox41.Controls.Add(this.subscriberEdit45);
            this.groupBox41.Controls.Add(this.richTextLabel9);
            this.groupBox41.Controls.Add(this.subscriberEdit46);
            this.groupBox41.Controls.Add(this.richTextLabel10);
            this.groupBox41.Location = new System.Drawing.Point(176, 20);
            this.groupBox41.Name = "groupBox41";
            this.groupBox41.Size = new System.Drawing.Size(156, 74);
            this.groupBox41.TabIndex = 18;
            this.groupBox41.TabStop = false;
            this.groupBox41.Text = "AD side B";
            // 
            // subscriberEdit45
            // 
            this.subscriberEdit45.AllowFocus = false;
            this.subscriberEdit45.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit45.DataSetKey = "persistentData.publicData.heaterAdData.B.rRef";
            this.subscriberEdit45.Format = "#.####";
            this.subscriberEdit45.Location = new System.Drawing.Point(54, 42);
            this.subscriberEdit45.Name = "subscriberEdit45";
            this.subscriberEdit45.ParsePrefix = false;
            this.subscriberEdit45.ReadOnly = true;
            this.subscriberEdit45.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit45.Subscribe = true;
            this.subscriberEdit45.TabIndex = 17;
            this.subscriberEdit45.TabStop = false;
            this.subscriberEdit45.WantedUnit = "ohm";
            // 
            // richTextLabel9
            // 
            this.richTextLabel9.Location = new System.Drawing.Point(12, 44);
            this.richTextLabel9.Name = "richTextLabel9";
            this.richTextLabel9.RTF = "R{\\sub ref}:";
            this.richTextLabel9.Size = new System.Drawing.Size(34, 16);
            this.richTextLabel9.TabIndex = 19;
            // 
            // subscriberEdit46
            // 
            this.subscriberEdit46.AllowFocus = false;
            this.subscriberEdit46.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit46.DataSetKey = "persistentData.publicData.heaterAdData.B.uRef";
            this.subscriberEdit46.Format = "#.####";
            this.subscriberEdit46.Location = new System.Drawing.Point(54, 18);
            this.subscriberEdit46.Name = "subscriberEdit46";
            this.subscriberEdit46.ReadOnly = true;
            this.subscriberEdit46.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit46.Subscribe = true;
            this.subscriberEdit46.TabIndex = 15;
            this.subscriberEdit46.TabStop = false;
            this.subscriberEdit46.UsePrefix = true;
            this.subscriberEdit46.WantedUnit = "V";
            // 
            // richTextLabel10
            // 
            this.richTextLabel10.Location = new System.Drawing.Point(12, 20);
            this.richTextLabel10.Name = "richTextLabel10";
            this.richTextLabel10.RTF = "U{\\sub ref}:";
            this.richTextLabel10.Size = new System.Drawing.Size(32, 18);
            this.richTextLabel10.TabIndex = 18;
            // 
            // buttonStartHeaterADCalibration
            // 
            this.buttonStartHeaterADCalibration.Location = new System.Drawing.Point(20, 130);
            this.buttonStartHeaterADCalibration.Name = "buttonStartHeaterADCalibration";
            this.buttonStartHeaterADCalibration.Size = new System.Drawing.Size(166, 23);
            this.buttonStartHeaterADCalibration.TabIndex = 4;
            this.buttonStartHeaterADCalibration.Text = "Perform heater AD Calibration";
            this.buttonStartHeaterADCalibration.Click += new System.EventHandler(this.buttonStartHeaterADCalibration_Click);
            // 
            // subscriberDateTimeLabel3
            // 
            this.subscriberDateTimeLabel3.DataSetKey = "persistentData.publicData.heaterAdData.timeLastCalibration";
            this.subscriberDateTimeLabel3.DefaultPrefix = null;
            this.subscriberDateTimeLabel3.Location = new System.Drawing.Point(184, 104);
            this.subscriberDateTimeLabel3.Name = "subscriberDateTimeLabel3";
            this.subscriberDateTimeLabel3.Size = new System.Drawing.Size(298, 18);
            this.subscriberDateTimeLabel3.Subscribe = true;
            this.subscriberDateTimeLabel3.TabIndex = 3;
            this.subscriberDateTimeLabel3.Text = "Jan 01, 1970 1:02:03";
            this.subscriberDateTimeLabel3.Undefined = false;
            this.subscriberDateTimeLabel3.Value = 123.456789;
            this.subscriberDateTimeLabel3.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
            // 
            // label109
            // 
            this.label109.Location = new System.Drawing.Point(10, 104);
            this.label109.Name = "label109";
            this.label109.Size = new System.Drawing.Size(140, 16);
            this.label109.TabIndex = 2;
            this.label109.Text = "Last calibration performed:";
            // 
            // groupBox40
            // 
            this.groupBox40.Controls.Add(this.subscriberEdit41);
            this.groupBox40.Controls.Add(this.richTextLabel7);
            this.groupBox40.Controls.Add(this.subscriberEdit44);
            this.groupBox40.Controls.Add(this.richTextLabel5);
            this.groupBox40.Location = new System.Drawing.Point(14, 21);
            this.groupBox40.Name = "groupBox40";
            this.groupBox40.Size = new System.Drawing.Size(156, 74);
            this.groupBox40.TabIndex = 17;
            this.groupBox40.TabStop = false;
            this.groupBox40.Text = "AD side A";
            // 
            // subscriberEdit41
            // 
            this.subscriberEdit41.AllowFocus = false;
            this.subscriberEdit41.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit41.DataSetKey = "persistentData.publicData.heaterAdData.A.rRef";
            this.subscriberEdit41.Format = "#.####";
            this.subscriberEdit41.Location = new System.Drawing.Point(54, 42);
            this.subscriberEdit41.Name = "subscriberEdit41";
            this.subscriberEdit41.ParsePrefix = false;
            this.subscriberEdit41.ReadOnly = true;
            this.subscriberEdit41.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit41.Subscribe = true;
            this.subscriberEdit41.TabIndex = 17;
            this.subscriberEdit41.TabStop = false;
            this.subscriberEdit41.WantedUnit = "ohm";
            // 
            // richTextLabel7
            // 
            this.richTextLabel7.Location = new System.Drawing.Point(12, 44);
            this.richTextLabel7.Name = "richTextLabel7";
            this.richTextLabel7.RTF = "R{\\sub ref}:";
            this.richTextLabel7.Size = new System.Drawing.Size(34, 16);
            this.richTextLabel7.TabIndex = 19;
            // 
            // subscriberEdit44
            // 
            this.subscriberEdit44.AllowFocus = false;
            this.subscriberEdit44.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit44.DataSetKey = "persistentData.publicData.heaterAdData.A.uRef";
            this.subscriberEdit44.Format = "#.####";
            this.subscriberEdit44.Location = new System.Drawing.Point(54, 18);
            this.subscriberEdit44.Name = "subscriberEdit44";
            this.subscriberEdit44.ReadOnly = true;
            this.subscriberEdit44.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit44.Subscribe = true;
            this.subscriberEdit44.TabIndex = 15;
            this.subscriberEdit44.TabStop = false;
            this.subscriberEdit44.UsePrefix = true;
            this.subscriberEdit44.WantedUnit = "V";
            // 
            // richTextLabel5
            // 
            this.richTextLabel5.Location = new System.Drawing.Point(12, 20);
            this.richTextLabel5.Name = "richTextLabel5";
            this.richTextLabel5.RTF = "U{\\sub ref}:";
            this.richTextLabel5.Size = new System.Drawing.Size(32, 18);
            this.richTextLabel5.TabIndex = 18;
            // 
            // groupBox22
            // 
            this.groupBox22.Controls.Add(this.subscriberEdit32);
            this.groupBox22.Controls.Add(this.label50);
            this.groupBox22.Controls.Add(this.subscriberEdit31);
            this.groupBox22.Controls.Add(this.label49);
            this.groupBox22.Controls.Add(this.label44);
            this.groupBox22.Controls.Add(this.subscriberDateTimeLabel1);
            this.groupBox22.Controls.Add(this.buttonCalibrateGainRatio);
            this.groupBox22.Location = new System.Drawing.Point(10, 350);
            this.groupBox22.Name = "groupBox22";
            this.groupBox22.Size = new System.Drawing.Size(368, 136);
            this.groupBox22.TabIndex = 6;
            this.groupBox22.TabStop = false;
            this.groupBox22.Text = "Gain ratio calibration";
            // 
            // subscriberEdit32
            // 
            this.subscriberEdit32.AllowFocus = false;
            this.subscriberEdit32.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit32.DataSetKey = "persistentData.publicData.adCoefficients.loGainData.adAdditionalOffset";
            this.subscriberEdit32.Format = "#####.";
            this.subscriberEdit32.Location = new System.Drawing.Point(124, 44);
            this.subscriberEdit32.Name = "subscriberEdit32";
            this.subscriberEdit32.ParsePrefix = false;
            this.subscriberEdit32.ReadOnly = true;
            this.subscriberEdit32.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit32.Subscribe = true;
            this.subscriberEdit32.TabIndex = 12;
            this.subscriberEdit32.TabStop = false;
            // 
            // label50
            // 
            this.label50.Location = new System.Drawing.Point(10, 46);
            this.label50.Name = "label50";
            this.label50.Size = new System.Drawing.Size(110, 14);
            this.label50.TabIndex = 11;
            this.label50.Text = "Additional AD offset:";
            // 
            // subscriberEdit31
            // 
            this.subscriberEdit31.AllowFocus = false;
            this.subscriberEdit31.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit31.DataSetKey = "persistentData.publicData.adCoefficients.loGainData.gain";
            this.subscriberEdit31.Format = "#.####";
            this.subscriberEdit31.Location = new System.Drawing.Point(124, 20);
            this.subscriberEdit31.Name = "subscriberEdit31";
            this.subscriberEdit31.ParsePrefix = false;
            this.subscriberEdit31.ReadOnly = true;
            this.subscriberEdit31.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit31.Subscribe = true;
            this.subscriberEdit31.TabIndex = 10;
            this.subscriberEdit31.TabStop = false;
            // 
            // label49
            // 
            this.label49.Location = new System.Drawing.Point(10, 23);
            this.label49.Name = "label49";
            this.label49.Size = new System.Drawing.Size(64, 14);
            this.label49.TabIndex = 9;
            this.label49.Text = "Gain:";
            // 
            // label44
            // 
            this.label44.Location = new System.Drawing.Point(10, 76);
            this.label44.Name = "label44";
            this.label44.Size = new System.Drawing.Size(140, 16);
            this.label44.TabIndex = 0;
            this.label44.Text = "Last calibration performed:";
            // 
            // subscriberDateTimeLabel1
            // 
            this.subscriberDateTimeLabel1.DataSetKey = "persistentData.publicData.adCoefficients.loGainData.timeLastCalibration";
            this.subscriberDateTimeLabel1.DefaultPrefix = null;
            this.subscriberDateTimeLabel1.Location = new System.Drawing.Point(184, 76);
            this.subscriberDateTimeLabel1.Name = "subscriberDateTimeLabel1";
            this.subscriberDateTimeLabel1.Size = new System.Drawing.Size(170, 18);
            this.subscriberDateTimeLabel1.Subscribe = true;
            this.subscriberDateTimeLabel1.TabIndex = 1;
            this.subscriberDateTimeLabel1.Text = "Jan 01, 1970 1:02:03";
            this.subscriberDateTimeLabel1.Undefined = false;
            this.subscriberDateTimeLabel1.Value = 123.456789;
            this.subscriberDateTimeLabel1.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
            // 
            // buttonCalibrateGainRatio
            // 
            this.buttonCalibrateGainRatio.Location = new System.Drawing.Point(22, 100);
            this.buttonCalibrateGainRatio.Name = "buttonCalibrateGainRatio";
            this.buttonCalibrateGainRatio.Size = new System.Drawing.Size(160, 23);
            this.buttonCalibrateGainRatio.TabIndex = 2;
            this.buttonCalibrateGainRatio.Text = "Perform gain ratio calibration";
            this.buttonCalibrateGainRatio.Click += new System.EventHandler(this.buttonCalibrateGainRatio_Click);
            // 
            // groupBox21
            // 
            this.groupBox21.Controls.Add(this.groupBox4);
            this.groupBox21.Controls.Add(this.groupBox6);
            this.groupBox21.Controls.Add(this.buttonCalibrateHeater);
            this.groupBox21.Controls.Add(this.subscriberDateTimeLabel2);
            this.groupBox21.Controls.Add(this.label43);
            this.groupBox21.Location = new System.Drawing.Point(10, 186);
            this.groupBox21.Name = "groupBox21";
            this.groupBox21.Size = new System.Drawing.Size(414, 160);
            this.groupBox21.TabIndex = 7;
            this.groupBox21.TabStop = false;
            this.groupBox21.Text = "Heater calibration";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.subscriberEdit13);
            this.groupBox4.Controls.Add(this.label15);
            this.groupBox4.Controls.Add(this.subscriberEdit14);
            this.groupBox4.Controls.Add(this.label16);
            this.groupBox4.Location = new System.Drawing.Point(198, 20);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(180, 74);
            this.groupBox4.TabIndex = 17;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Heater side B";
            // 
            // subscriberEdit13
            // 
            this.subscriberEdit13.AllowFocus = false;
            this.subscriberEdit13.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit13.DataSetKey = "persistentData.publicData.heaterData.B.resistance";
            this.subscriberEdit13.Format = "#.####";
            this.subscriberEdit13.Location = new System.Drawing.Point(78, 42);
            this.subscriberEdit13.Name = "subscriberEdit13";
            this.subscriberEdit13.ParsePrefix = false;
            this.subscriberEdit13.ReadOnly = true;
            this.subscriberEdit13.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit13.Subscribe = true;
            this.subscriberEdit13.TabIndex = 17;
            this.subscriberEdit13.TabStop = false;
            this.subscriberEdit13.WantedUnit = "ohm";
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(10, 46);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(72, 14);
            this.label15.TabIndex = 16;
            this.label15.Text = "Resistance:";
            // 
            // subscriberEdit14
            // 
            this.subscriberEdit14.AllowFocus = false;
            this.subscriberEdit14.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit14.DataSetKey = "persistentData.publicData.heaterData.B.currentReference";
            this.subscriberEdit14.Format = "#.####";
            this.subscriberEdit14.Location = new System.Drawing.Point(78, 18);
            this.subscriberEdit14.Name = "subscriberEdit14";
            this.subscriberEdit14.ReadOnly = true;
            this.subscriberEdit14.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit14.Subscribe = true;
            this.subscriberEdit14.TabIndex = 15;
            this.subscriberEdit14.TabStop = false;
            this.subscriberEdit14.UsePrefix = true;
            this.subscriberEdit14.WantedUnit = "A";
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(10, 21);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(72, 14);
            this.label16.TabIndex = 14;
            this.label16.Text = "DA span:";
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.subscriberEdit29);
            this.groupBox6.Controls.Add(this.label20);
            this.groupBox6.Controls.Add(this.subscriberEdit30);
            this.groupBox6.Controls.Add(this.label21);
            this.groupBox6.Location = new System.Drawing.Point(10, 20);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(180, 74);
            this.groupBox6.TabIndex = 16;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Heater side A";
            // 
            // subscriberEdit29
            // 
            this.subscriberEdit29.AllowFocus = false;
            this.subscriberEdit29.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit29.DataSetKey = "persistentData.publicData.heaterData.A.resistance";
            this.subscriberEdit29.Format = "#.####";
            this.subscriberEdit29.Location = new System.Drawing.Point(78, 42);
            this.subscriberEdit29.Name = "subscriberEdit29";
            this.subscriberEdit29.ParsePrefix = false;
            this.subscriberEdit29.ReadOnly = true;
            this.subscriberEdit29.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit29.Subscribe = true;
            this.subscriberEdit29.TabIndex = 17;
            this.subscriberEdit29.TabStop = false;
            this.subscriberEdit29.WantedUnit = "ohm";
            // 
            // label20
            // 
            this.label20.Location = new System.Drawing.Point(10, 46);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(72, 14);
            this.label20.TabIndex = 16;
            this.label20.Text = "Resistance:";
            // 
            // subscriberEdit30
            // 
            this.subscriberEdit30.AllowFocus = false;
            this.subscriberEdit30.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit30.DataSetKey = "persistentData.publicData.heaterData.A.currentReference";
            this.subscriberEdit30.Format = "#.####";
            this.subscriberEdit30.Location = new System.Drawing.Point(78, 18);
            this.subscriberEdit30.Name = "subscriberEdit30";
            this.subscriberEdit30.ReadOnly = true;
            this.subscriberEdit30.Size = new System.Drawing.Size(60, 20);
            this.subscriberEdit30.Subscribe = true;
            this.subscriberEdit30.TabIndex = 15;
            this.subscriberEdit30.TabStop = false;
            this.subscriberEdit30.UsePrefix = true;
            this.subscriberEdit30.WantedUnit = "A";
            // 
            // label21
            // 
            this.label21.Location = new System.Drawing.Point(10, 21);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(72, 14);
            this.label21.TabIndex = 14;
            this.label21.Text = "DA span:";
            // 
            // buttonCalibrateHeater
            // 
            this.buttonCalibrateHeater.Location = new System.Drawing.Point(22, 126);
            this.buttonCalibrateHeater.Name = "buttonCalibrateHeater";
            this.buttonCalibrateHeater.Size = new System.Drawing.Size(160, 23);
            this.buttonCalibrateHeater.TabIndex = 2;
            this.buttonCalibrateHeater.Text = "Perform heater calibration";
            this.buttonCalibrateHeater.Click += new System.EventHandler(this.buttonCalibrateHeater_Click);
            // 
            // subscriberDateTimeLabel2
            // 
            this.subscriberDateTimeLabel2.DataSetKey = "persistentData.publicData.heaterData.A.timeLastCalibration";
            this.subscriberDateTimeLabel2.DefaultPrefix = null;
            this.subscriberDateTimeLabel2.Location = new System.Drawing.Point(184, 100);
            this.subscriberDateTimeLabel2.Name = "subscriberDateTimeLabel2";
            this.subscriberDateTimeLabel2.Size = new System.Drawing.Size(192, 18);
            this.subscriberDateTimeLabel2.Subscribe = true;
            this.subscriberDateTimeLabel2.TabIndex = 1;
            this.subscriberDateTimeLabel2.Text = "Jan 01, 1970 1:02:03";
            this.subscriberDateTimeLabel2.Undefined = false;
            this.subscriberDateTimeLabel2.Value = 123.456789;
            this.subscriberDateTimeLabel2.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
            // 
            // label43
            // 
            this.label43.Location = new System.Drawing.Point(10, 100);
            this.label43.Name = "label43";
            this.label43.Size = new System.Drawing.Size(140, 16);
            this.label43.TabIndex = 0;
            this.label43.Text = "Last calibration performed:";
            // 
            // CalibrationPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(660, 534);
            this.Controls.Add(this.groupBox39);
            this.Controls.Add(this.groupBox22);
            this.Controls.Add(this.groupBox21);
            this.Name = "CalibrationPage";
            this.Text = "CalibrationPage";
            this.groupBox39.ResumeLayout(false);
            this.groupBox42.ResumeLayout(false);
            this.groupBox41.ResumeLayout(false);
            this.groupBox40.ResumeLayout(false);
            this.groupBox22.ResumeLayout(false);
            this.groupBox21.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.ResumeLayout(false);

		}

        private System.Windows.Forms.GroupBox groupBox39;
        private System.Windows.Forms.GroupBox groupBox42;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit49;
        private GaltaVan.UI.RichTextLabel richTextLabel11;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit50;
        private GaltaVan.UI.RichTextLabel richTextLabel12;
        private System.Windows.Forms.GroupBox groupBox41;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit45;
        private GaltaVan.UI.RichTextLabel richTextLabel9;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit46;
        private GaltaVan.UI.RichTextLabel richTextLabel10;
        private System.Windows.Forms.Button buttonStartHeaterADCalibration;
        private GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel subscriberDateTimeLabel3;
        private System.Windows.Forms.Label label109;
        private System.Windows.Forms.GroupBox groupBox40;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit41;
        private GaltaVan.UI.RichTextLabel richTextLabel7;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit44;
        private GaltaVan.UI.RichTextLabel richTextLabel5;
        private System.Windows.Forms.GroupBox groupBox22;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit32;
        private System.Windows.Forms.Label label50;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit31;
        private System.Windows.Forms.Label label49;
        private System.Windows.Forms.Label label44;
        private GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel subscriberDateTimeLabel1;
        private System.Windows.Forms.Button buttonCalibrateGainRatio;
        private System.Windows.Forms.GroupBox groupBox21;
        private System.Windows.Forms.GroupBox groupBox4;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit13;
        private System.Windows.Forms.Label label15;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit14;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.GroupBox groupBox6;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit29;
        private System.Windows.Forms.Label label20;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit30;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Button buttonCalibrateHeater;
        private GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel subscriberDateTimeLabel2;
        private System.Windows.Forms.Label label43;
        /// <summary>
        /// InitializeComponent never assigns this, so the null check in Dispose skips it.
        /// </summary>
        private System.ComponentModel.Container components = null;




        /// <summary>
        /// Ignores the value, change and time it receives and recomputes all three buttons from the
        /// current state. Every subscribed value therefore triggers the same full refresh.
        /// </summary>
        private class CalibrationListener : ValueSubscriberAdapter {
            CalibrationPage owner;
            internal CalibrationListener(CalibrationPage owner) {
                this.owner = owner;
            }
            public override void valueChanged(Value value,
                          ValueChange change,
                          AbsTime time) {
                owner.UpdateCalibrateButtons();
            }
        }
        /// <summary>
        /// Aborts when the flag says so. Otherwise it asks for three reference resistances in a
        /// modal dialog and starts calibration only if the user confirms with OK; cancelling does
        /// nothing. The button itself changes only when the device's state values change and the
        /// listener fires.
        /// </summary>
        private void buttonStartHeaterADCalibration_Click(object sender, System.EventArgs e)
        {
            try {
                if (calibrateHeaterADButtonMeansAbort) {
                    device.AbortHeaterADCalibration();
                } else {
                    // The using block disposes the dialog after its values are read, whatever the
                    // result.
                    using (HeaterADCalibrationForm dialog = new HeaterADCalibrationForm()) {
                        DialogResult result = BaseUIProvider.ShowDialog(dialog);
                        if (result == DialogResult.OK) {
                            double refResA = dialog.RefResA;
                            double refResB = dialog.RefResB;
                            double refResX = dialog.RefResX;
                            device.StartHeaterADCalibration(refResA, refResB, refResX);
                        }
                    }
                }
            } catch (Exception ex) {
                // Any error from the dialog, start or abort is reported here rather than
                // propagated to the click event.
                DeviceExceptionManager.ActionFailed(ex);
            }
        }


        /// <summary>
        /// Same start/abort choice as the other buttons, but the heater calibration start takes no
        /// parameters.
        /// </summary>
        private void buttonCalibrateHeater_Click(object sender, System.EventArgs e)
        {
            try {
                if (calibrateHeaterButtonMeansAbort) {
                    device.AbortHeaterCalibration();
                } else {
                    device.StartHeaterCalibration();
                }
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Start/abort choice driven by the gain ratio flag set in UpdateCalibrateButtons.
        /// </summary>
        private void buttonCalibrateGainRatio_Click(object sender, System.EventArgs e) {
            try {
                if (calibrateGainRatioButtonMeansAbort) {
                    device.AbortGainRatioCalibration();
                } else {
                    device.StartGainRatioCalibration();
                }
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Fetches the device's temperature calibration data as text and shows it in a viewer owned
        /// by this form. Errors go to ActionFailed.
        /// </summary>
        private void bnViewTemperatureCalibrationData_Click(object sender, System.EventArgs e) {
            try {
                string temperatureCalibrationData = device.GetTemperatureCalibrationDataString();
                Implementations.Renbenex.TextViewerForm.Show(this, temperatureCalibrationData);
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

    }
}
