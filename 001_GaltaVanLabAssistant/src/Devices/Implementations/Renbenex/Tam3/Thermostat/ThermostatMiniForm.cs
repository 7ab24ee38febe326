/*
 * Small borderless panel for a thermostat device, showing a status light, the current temperature
 * and a red plot of the temperature history. When the device cache allows viewing, the constructor
 * binds the label, builds the plotter and hooks the scanning and stability values so
 * UpdateStatusLight reruns on each change. The show/hide callbacks start and stop the plotter. A
 * five-second timer calls the pre-thermostat checker, and Dispose detaches the handlers and
 * disposes that checker.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Threading;

using GaltaVan.ErrorHandling;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
    public class ThermostatMiniForm : System.Windows.Forms.Form, IValueProvider, IDisplayStateListener {

        private TAM3ThermostatDevice device;
        private ThermostatDeviceCache deviceCache;
        private System.Windows.Forms.PictureBox pictureBox;
        private BooleanValue isScanning;
        private BooleanValue isStable;
        private TablePlotter plotter;
        /// <summary>
        /// Visible time span of the plot in seconds, so one hour of history is shown.
        /// </summary>
        private double TIME_AXIS_RANGE = 3600;//s
        private System.Windows.Forms.Timer timerPrethermostatMonitor;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private GaltaVan.LabAssistant.UI.SubscriberLabel signalLabel;
        private GaltaVan.UI.Plots.PlotControl plotControl;
		private System.Windows.Forms.Label label1;
        /// <summary>
        /// Loaded once for the type and shared by every instance; UpdateStatusLight only switches
        /// between these three.
        /// </summary>
        static readonly System.Drawing.Bitmap RedLight =
			ImageLoader.loadBitmapFromResource(typeof(ThermostatMiniForm),"RedLight.bmp",true);
        static readonly System.Drawing.Bitmap YellowLight =
			ImageLoader.loadBitmapFromResource(typeof(ThermostatMiniForm),"YellowLight.bmp",true);
        static readonly System.Drawing.Bitmap GreenLight =
			ImageLoader.loadBitmapFromResource(typeof(ThermostatMiniForm), "GreenLight.bmp", true);
		PreThermostatAlarmForm.Checker prethermostatChecker;


        public ThermostatMiniForm(LabAssistant.Devices.Device device)
        {
            // Requried for Windows Form Designer support
            this.device = (TAM3ThermostatDevice) device;
            
            this.deviceCache = (ThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);

            InitializeComponent();

           // When the cache denies viewing, the label, plotter, status values and checker are left
           // unset, so plotter and prethermostatChecker stay null.
           if (deviceCache.CanViewDevice())
            {
                try
                {
                    this.signalLabel.SetDataSetValue(this.device.GetCurrentTemperatureValue());
                    this.signalLabel.ResetBackColor();

                    this.plotter = new TablePlotter(
                        plotControl, PlotterOptions.None, TablePlotter.MiniPlotState);
                    this.plotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE;
                    try
                    {
                        // Plots the cache's temperature history with time on x and temperature on
                        // y; a DataSetException here is reported and the rest of the setup still
                        // runs.
                        TablePlotter.TablePlotEntry entry = new TablePlotter.TablePlotEntry(
                            deviceCache.GetHistory("temperature"),
                            "time", "temperature");
                        entry.Color = Color.Red;
                        this.plotter.AddEntry(entry);
                    }
                    catch (DataSetException e)
                    {
                        Unexpected.exception(e);
                    }

                    isStable = this.device.GetIsTemperatureStableValue();
                    isScanning = this.device.GetIsStillScanningValue();

                    // Both values share one handler, since the light depends on both of them.
                    isScanning.ValueChanged.AddMainThread(
                        new ValueChangedEventHandler(Value_ValueChanged));
                    isStable.ValueChanged.AddMainThread(
                        new ValueChangedEventHandler(Value_ValueChanged));

                    UpdateStatusLight();

                    prethermostatChecker = PreThermostatAlarmForm.CreateChecker(this.device,this);
                }
                catch (Exception e) {
                    // Communication failures are swallowed so the form still opens with whatever
                    // was set up before the failure; any other exception propagates out of the
                    // constructor.
                    if (!ExceptionManager.IsCommunicationException(e)) {
                        throw;
                    }
                }
            }

            // Enabled even when viewing was denied or setup failed, because the tick handler
            // tolerates a null checker.
            this.timerPrethermostatMonitor.Enabled = true;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        ///
        protected override void Dispose(bool disposing) {
            if (disposing) {
                // A failure anywhere in this block goes to DisposeFailed, and components are still
                // disposed afterwards.
                try {
                    timerPrethermostatMonitor.Enabled = false;
                    isScanning.ValueChanged.Remove(
                        new ValueChangedEventHandler(Value_ValueChanged));
                    isStable.ValueChanged.Remove(
                        new ValueChangedEventHandler(Value_ValueChanged));

                    prethermostatChecker.Dispose();
                }
                catch (Exception e) {
                    DeviceExceptionManager.DisposeFailed(e);
                }

                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        private void UpdateStatusLight() {
            // Scanning outranks stability: scanning and stable together show yellow, stable alone
            // shows green, and neither shows red.
            if (isScanning.Get().booleanValue()) {
                this.pictureBox.Image = YellowLight;
            }
            else if (isStable.Get().booleanValue()) {
                this.pictureBox.Image = GreenLight;
            }
            else {
                this.pictureBox.Image = RedLight;
            }
        }

        /// <summary>
        /// Returns null for any path the device cache has no value for.
        /// </summary>
        public Value GetValue(string path) {
            return deviceCache.HasValue(path) ?
                deviceCache.GetValue(path) : null;
        }

        /// <summary>
        /// plotter is null when viewing was denied or setup stopped before it was created, so show
        /// and hide then do nothing.
        /// </summary>
        void IDisplayStateListener.OnShow() {
            if (plotter != null) {
                plotter.Start();
            }
        }

        void IDisplayStateListener.OnHide() {
            if (plotter != null) {
                plotter.Stop();
            }
        }

        private void Value_ValueChanged(object source, ValueChangedEventArgs e) {
            UpdateStatusLight();
        }
        
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.plotControl = new GaltaVan.UI.Plots.PlotControl();
            this.signalLabel = new GaltaVan.LabAssistant.UI.SubscriberLabel();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.timerPrethermostatMonitor = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // plotControl
            // 
            this.plotControl.BackColor = System.Drawing.Color.Black;
            this.plotControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
            this.plotControl.BoundingRectColor = System.Drawing.Color.White;
            this.plotControl.Cursor = System.Windows.Forms.Cursors.Cross;
            this.plotControl.DrawAxisTexts = false;
            this.plotControl.DrawBoundingRect = false;
            this.plotControl.DrawTickTexts = false;
            this.plotControl.Location = new System.Drawing.Point(2, 18);
            this.plotControl.MajorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MajorTickColor = System.Drawing.Color.White;
            this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MinorTickColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(64)), ((byte)(64)));
            this.plotControl.Name = "plotControl";
            this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Cursor;
            this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(64)), ((byte)(64)));
            this.plotControl.Size = new System.Drawing.Size(124, 60);
            this.plotControl.TabIndex = 1;
            this.plotControl.TickTextColor = System.Drawing.Color.White;
            this.plotControl.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
            this.plotControl.ZoomRectColor = System.Drawing.Color.White;
            // 
            // signalLabel
            // 
            this.signalLabel.DataSetKey = "volatileData.currentTemperature";
            this.signalLabel.DefaultPrefix = null;
            this.signalLabel.Format = "#.00000 ";
            this.signalLabel.Location = new System.Drawing.Point(58, 2);
            this.signalLabel.Name = "signalLabel";
            this.signalLabel.Size = new System.Drawing.Size(68, 14);
            this.signalLabel.Subscribe = true;
            this.signalLabel.TabIndex = 2;
            this.signalLabel.Text = "123.45679 ";
            this.signalLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.signalLabel.Undefined = false;
            this.signalLabel.Value = 123.456789;
            this.signalLabel.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(18, 2);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(50, 14);
            this.label1.TabIndex = 0;
            this.label1.Text = "Temp:";
            // 
            // pictureBox
            // 
            this.pictureBox.Location = new System.Drawing.Point(2, 2);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(14, 14);
            this.pictureBox.TabIndex = 3;
            this.pictureBox.TabStop = false;
            // 
            // timerPrethermostatMonitor
            // 
            this.timerPrethermostatMonitor.Interval = 5000;
            this.timerPrethermostatMonitor.Tick += new System.EventHandler(this.timerPrethermostatMonitor_Tick);
            // 
            // ThermostatMiniForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(128, 80);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.signalLabel);
            this.Controls.Add(this.plotControl);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ThermostatMiniForm";
            this.ShowInTaskbar = false;
            this.Text = "ThermostatMiniForm";
            this.Load += new System.EventHandler(this.ThermostatMiniForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private void ThermostatMiniForm_Load(object sender, System.EventArgs e) {
        
        }

        private void timerPrethermostatMonitor_Tick(object sender, System.EventArgs e) {
			// Null when the constructor did not reach CreateChecker.
			if (prethermostatChecker != null) {
				prethermostatChecker.Check();
			}
        }
    }
}
