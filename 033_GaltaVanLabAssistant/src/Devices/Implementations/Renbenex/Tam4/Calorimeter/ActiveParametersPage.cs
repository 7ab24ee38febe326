/*
 * Shows a calorimeter device's AD and heater parameters in read-only edits and refreshes them from
 * the device while the page is visible. OnShow reads both data sets, then enables the main-thread
 * marshaller and the update timer. Each timer tick repeats the same two reads. OnHide and Dispose
 * turn both off again. All writes to controls go through the marshaller. The update methods catch
 * the exception it throws when disabled, so a late tick has no effect. GetValue answers value
 * subscriptions from the device cache instead of from the device.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
    /// <summary>
    /// Displays the TAM 4 calorimeter's AD and heater parameters,
    /// updated periodically while the page is shown.
    /// </summary>
    public class ActiveParametersPage : System.Windows.Forms.Form, IValueProvider, IDisplayStateListener {
        /// <summary>
        /// Source of the AD and heater readings; the update methods query it on every refresh.
        /// </summary>
        private TAM4CalorimeterDevice device;
        /// <summary>
        /// Used only by GetValue; the constructor's cast throws InvalidCastException if the manager
        /// returns a different cache type.
        /// </summary>
        private CalorimeterDeviceCache deviceCache; // device settings for various TAM 4 modes
        /// <summary>
        /// Every control update goes through SetProperty on this object. When it is disabled, the
        /// update methods catch and ignore the MainThreadMarshallerDisabledException it raises.
        /// </summary>
        private MainThreadMarshaller mainThreadMarshaller = new MainThreadMarshaller(); // for updating data directly

        private ITimer updateTimer;

        private System.Windows.Forms.GroupBox groupBox31;
        private System.Windows.Forms.Label label51;
        private System.Windows.Forms.Label label53;
        private System.Windows.Forms.GroupBox groupBox32;
        private System.Windows.Forms.Label label58;
        private System.Windows.Forms.Label label62;
        private System.Windows.Forms.Label label63;
        private System.Windows.Forms.Label label64;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editUToP;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editADOffset;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editResistanceB;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editCurrentRefB;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editResistanceA;
        private GaltaVan.LabAssistant.UI.SubscriberEdit editCurrentRefA;

        private System.ComponentModel.Container components = null;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="device">device handle</param>
        public ActiveParametersPage (TAM4CalorimeterDevice device) {
            this.device = device;
            this.deviceCache = (CalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache (device);
            // required for Windows form designer support
            InitializeComponent ();

            // Created with the tick handler and an interval argument of 1000; OnShow and OnHide
            // switch it on and off.
            updateTimer = new VanillaTimer (new EventHandler (updateTimer_Tick), 1000);
        }

        protected override void Dispose (bool disposing) {
            if (disposing) {
                // The marshaller and timer are switched off before the controls are disposed, so
                // no further refresh is pushed into them.
                mainThreadMarshaller.Enabled = false;
                updateTimer.Enabled = false;

                if (components != null) {
                    components.Dispose ();
                }
            }
            base.Dispose (disposing);
        }

        // IDisplayStateListener implementation
        public void OnShow () {
            UpdateADData ();
            UpdateHeaterData ();
            mainThreadMarshaller.Enabled = true;
            updateTimer.Enabled = true;
        }

        /// <summary>
        /// Stops polling the device while the page is hidden; OnShow turns both back on.
        /// </summary>
        public void OnHide () {
            mainThreadMarshaller.Enabled = false;
            updateTimer.Enabled = false;
        }

        /// <summary>
        /// Reads the current AD data and pushes ADOffset and UToP into their edits through the
        /// marshaller. Only the disabled-marshaller exception is swallowed; errors from
        /// GetCurrentADData reach the caller.
        /// </summary>
        private void UpdateADData () {
            try {
                CalorimeterADData adData = device.GetCurrentADData ();

                mainThreadMarshaller.SetProperty (editADOffset, "Value", adData.ADOffset);
                mainThreadMarshaller.SetProperty (editUToP, "Value", adData.UToP);
            } catch (MainThreadMarshallerDisabledException) {
                // OK, just ignore it
            }
        }

        /// <summary>
        /// Same pattern as UpdateADData for the two heater sides: side A values go to the A edits
        /// and side B values to the B edits.
        /// </summary>
        private void UpdateHeaterData () {
            try {
                CalorimeterHeaterData heaterData = device.GetCurrentHeaterData ();

                mainThreadMarshaller.SetProperty (editCurrentRefA, "Value", heaterData.A.CurrentReference);
                mainThreadMarshaller.SetProperty (editResistanceA, "Value", heaterData.A.Resistance);

                mainThreadMarshaller.SetProperty (editCurrentRefB, "Value", heaterData.B.CurrentReference);
                mainThreadMarshaller.SetProperty (editResistanceB, "Value", heaterData.B.Resistance);
            } catch (MainThreadMarshallerDisabledException) {
                // OK, just ignore it
            }
        }

        /// <summary>
        /// AD data is refreshed first, then heater data. An exception from the AD read propagates
        /// out of the handler before the heater read runs.
        /// </summary>
        private void updateTimer_Tick (object source, EventArgs e) {
            UpdateADData ();
            UpdateHeaterData ();
        }

        // IValueProvider implementation
        public Value GetValue (string path) {
            // Hack to fix weird behaviour when trying to subscribe to a not defined value
            if (!deviceCache.HasValue (path))
                return null;

            // Reached only for paths the cache reports through HasValue; any other path yields
            // null instead of a cache lookup.
            return deviceCache.GetValue (path);
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.groupBox31 = new System.Windows.Forms.GroupBox();
			this.editResistanceB = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label51 = new System.Windows.Forms.Label();
			this.editCurrentRefB = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label53 = new System.Windows.Forms.Label();
			this.groupBox32 = new System.Windows.Forms.GroupBox();
			this.editResistanceA = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label58 = new System.Windows.Forms.Label();
			this.editCurrentRefA = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label62 = new System.Windows.Forms.Label();
			this.label63 = new System.Windows.Forms.Label();
			this.editUToP = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editADOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label64 = new System.Windows.Forms.Label();
			this.groupBox31.SuspendLayout();
			this.groupBox32.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox31
			// 
			this.groupBox31.Controls.Add(this.editResistanceB);
			this.groupBox31.Controls.Add(this.label51);
			this.groupBox31.Controls.Add(this.editCurrentRefB);
			this.groupBox31.Controls.Add(this.label53);
			this.groupBox31.Location = new System.Drawing.Point(200, 56);
			this.groupBox31.Name = "groupBox31";
			this.groupBox31.Size = new System.Drawing.Size(180, 74);
			this.groupBox31.TabIndex = 27;
			this.groupBox31.TabStop = false;
			this.groupBox31.Text = "Heater side B";
			// 
			// editResistanceB
			// 
            this.editResistanceB.AllowFocus = false;
            this.editResistanceB.EditColor = System.Drawing.SystemColors.Control;
			this.editResistanceB.Format = "#.####";
			this.editResistanceB.Location = new System.Drawing.Point(78, 42);
			this.editResistanceB.Name = "editResistanceB";
			this.editResistanceB.ParsePrefix = false;
			this.editResistanceB.ReadOnly = true;
			this.editResistanceB.Size = new System.Drawing.Size(60, 20);
			this.editResistanceB.Subscribe = true;
			this.editResistanceB.TabIndex = 17;
			this.editResistanceB.TabStop = false;
			this.editResistanceB.WantedUnit = "ohm";
			// 
			// label51
			// 
			this.label51.Location = new System.Drawing.Point(10, 46);
			this.label51.Name = "label51";
			this.label51.Size = new System.Drawing.Size(72, 14);
			this.label51.TabIndex = 16;
			this.label51.Text = "Resistance:";
			// 
			// editCurrentRefB
			// 
            this.editCurrentRefB.AllowFocus = false;
            this.editCurrentRefB.EditColor = System.Drawing.SystemColors.Control;
			this.editCurrentRefB.Format = "#.####";
			this.editCurrentRefB.Location = new System.Drawing.Point(78, 18);
			this.editCurrentRefB.Name = "editCurrentRefB";
			this.editCurrentRefB.ReadOnly = true;
			this.editCurrentRefB.Size = new System.Drawing.Size(60, 20);
			this.editCurrentRefB.Subscribe = true;
			this.editCurrentRefB.TabIndex = 15;
			this.editCurrentRefB.TabStop = false;
			this.editCurrentRefB.UsePrefix = true;
			this.editCurrentRefB.WantedUnit = "A";
			// 
			// label53
			// 
			this.label53.Location = new System.Drawing.Point(10, 22);
			this.label53.Name = "label53";
			this.label53.Size = new System.Drawing.Size(72, 14);
			this.label53.TabIndex = 14;
			this.label53.Text = "DA span:";
			// 
			// groupBox32
			// 
			this.groupBox32.Controls.Add(this.editResistanceA);
			this.groupBox32.Controls.Add(this.label58);
			this.groupBox32.Controls.Add(this.editCurrentRefA);
			this.groupBox32.Controls.Add(this.label62);
			this.groupBox32.Location = new System.Drawing.Point(12, 56);
			this.groupBox32.Name = "groupBox32";
			this.groupBox32.Size = new System.Drawing.Size(180, 74);
			this.groupBox32.TabIndex = 26;
			this.groupBox32.TabStop = false;
			this.groupBox32.Text = "Heater side A";
			// 
			// editResistanceA
			// 
            this.editResistanceA.AllowFocus = false;
            this.editResistanceA.EditColor = System.Drawing.SystemColors.Control;
			this.editResistanceA.Format = "#.####";
			this.editResistanceA.Location = new System.Drawing.Point(78, 42);
			this.editResistanceA.Name = "editResistanceA";
			this.editResistanceA.ParsePrefix = false;
			this.editResistanceA.ReadOnly = true;
			this.editResistanceA.Size = new System.Drawing.Size(60, 20);
			this.editResistanceA.Subscribe = true;
			this.editResistanceA.TabIndex = 17;
			this.editResistanceA.TabStop = false;
			this.editResistanceA.WantedUnit = "ohm";
			// 
			// label58
			// 
			this.label58.Location = new System.Drawing.Point(10, 46);
			this.label58.Name = "label58";
			this.label58.Size = new System.Drawing.Size(72, 14);
			this.label58.TabIndex = 16;
			this.label58.Text = "Resistance:";
			// 
			// editCurrentRefA
			// 
            this.editCurrentRefA.AllowFocus = false;
            this.editCurrentRefA.EditColor = System.Drawing.SystemColors.Control;
			this.editCurrentRefA.Format = "#.####";
			this.editCurrentRefA.Location = new System.Drawing.Point(78, 18);
			this.editCurrentRefA.Name = "editCurrentRefA";
			this.editCurrentRefA.ReadOnly = true;
			this.editCurrentRefA.Size = new System.Drawing.Size(60, 20);
			this.editCurrentRefA.Subscribe = true;
			this.editCurrentRefA.TabIndex = 15;
			this.editCurrentRefA.TabStop = false;
			this.editCurrentRefA.UsePrefix = true;
			this.editCurrentRefA.WantedUnit = "A";
			// 
			// label62
			// 
			this.label62.Location = new System.Drawing.Point(10, 22);
			this.label62.Name = "label62";
			this.label62.Size = new System.Drawing.Size(72, 14);
			this.label62.TabIndex = 14;
			this.label62.Text = "DA span:";
			// 
			// label63
			// 
			this.label63.Location = new System.Drawing.Point(12, 34);
			this.label63.Name = "label63";
			this.label63.Size = new System.Drawing.Size(74, 14);
			this.label63.TabIndex = 25;
			this.label63.Text = "AD Offset:";
			// 
			// editUToP
			// 
            this.editUToP.AllowFocus = false;
            this.editUToP.EditColor = System.Drawing.SystemColors.Control; 
			this.editUToP.DataSetKey = null;
			this.editUToP.Format = "#.####";
			this.editUToP.Location = new System.Drawing.Point(100, 8);
			this.editUToP.Name = "editUToP";
			this.editUToP.ParsePrefix = false;
			this.editUToP.ReadOnly = true;
			this.editUToP.Size = new System.Drawing.Size(60, 20);
			this.editUToP.Subscribe = true;
			this.editUToP.TabIndex = 24;
			this.editUToP.TabStop = false;
			this.editUToP.WantedUnit = "W/V";
			// 
			// editADOffset
			// 
            this.editADOffset.AllowFocus = false;
            this.editADOffset.EditColor = System.Drawing.SystemColors.Control;
			this.editADOffset.DataSetKey = null;
			this.editADOffset.Format = "#####.";
			this.editADOffset.Location = new System.Drawing.Point(100, 32);
			this.editADOffset.Name = "editADOffset";
			this.editADOffset.ParsePrefix = false;
			this.editADOffset.ReadOnly = true;
			this.editADOffset.Size = new System.Drawing.Size(60, 20);
			this.editADOffset.Subscribe = true;
			this.editADOffset.TabIndex = 23;
			this.editADOffset.TabStop = false;
			// 
			// label64
			// 
			this.label64.Location = new System.Drawing.Point(12, 12);
			this.label64.Name = "label64";
			this.label64.Size = new System.Drawing.Size(52, 14);
			this.label64.TabIndex = 22;
			this.label64.Text = "U to P:";
			// 
			// ActiveParametersPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(638, 438);
			this.Controls.Add(this.groupBox31);
			this.Controls.Add(this.groupBox32);
			this.Controls.Add(this.label63);
			this.Controls.Add(this.editUToP);
			this.Controls.Add(this.editADOffset);
			this.Controls.Add(this.label64);
			this.Name = "ActiveParametersPage";
			this.Text = "ActiveParametersPage";
			this.groupBox31.ResumeLayout(false);
			this.groupBox32.ResumeLayout(false);
			this.ResumeLayout(false);

        }
        #endregion
    }
}
