/*
 * Shows a thermostat's current temperature, a temperature history plot and a status light. The
 * constructor creates the pre-thermostat alarm checker and starts its timer, which calls the
 * checker every 5000 ms. Once the window handle exists, OnHandleCreated starts a
 * below-normal-priority thread that fetches the device's value objects, then posts
 * DeviceDataRetrieved to the UI thread with BeginInvoke. That method binds the label, builds the
 * plotter and subscribes the status light to the scanning and stable values. Dispose stops the
 * timer and removes those subscriptions.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using GaltaVan.Util ;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;

namespace GaltaVan.LabAssistant.Embedded {
    /// <summary> A control for display the status of the thermostat. </summary>
    public class ThermostatStatusControl : System.Windows.Forms.UserControl
    {
        private System.Windows.Forms.Label label7;
        private GaltaVan.LabAssistant.UI.SubscriberLabel temperatureLabel;
        private GaltaVan.UI.Plots.PlotControl plotControl;
        private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.Timer timerPreThermostatMonitor;

        /// <summary>
        /// Each bitmap is loaded once per type from ThermostatMiniForm's resources, and all
        /// instances share it.
        /// </summary>
        static readonly System.Drawing.Bitmap RedLight = GaltaVan.UI.ImageLoader.loadBitmapFromResource (typeof(ThermostatMiniForm), "RedLight.bmp", true);
        static readonly System.Drawing.Bitmap YellowLight = GaltaVan.UI.ImageLoader.loadBitmapFromResource (typeof(ThermostatMiniForm), "YellowLight.bmp", true);
        static readonly System.Drawing.Bitmap GreenLight = GaltaVan.UI.ImageLoader.loadBitmapFromResource (typeof(ThermostatMiniForm), "GreenLight.bmp", true);

        private System.ComponentModel.IContainer components;
        private TablePlotter plotter ;

        private TAM3ThermostatDevice device;
        /// <summary>
        /// These four fields are written by the background thread and stay null until
        /// RetrieveDeviceData succeeds. They are read only in DeviceDataRetrieved, which is posted
        /// after all four are set.
        /// </summary>
        private GaltaVan.DataSets.FloatValue currentTempValue ;
        private GaltaVan.DataSets.TableValue tempTable ;
        private GaltaVan.DataSets.BooleanValue isScanning ;
        private GaltaVan.DataSets.BooleanValue isStable ;
        private PreThermostatAlarmForm.Checker prethermostatChecker ;

        /// <summary> Constructs the status control.</summary>
        /// <param name="device">The TAM III thermostat device.</param>
        public ThermostatStatusControl (TAM3ThermostatDevice device) {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            this.device = device;
            // The checker is created before the timer is enabled, so every Tick has a checker to
            // call.
            prethermostatChecker = PreThermostatAlarmForm.CreateChecker (device, this) ;
            timerPreThermostatMonitor.Enabled = true ;
        }

        /// <summary> Called when the control handle is first created. </summary>
        /// <remarks> The device data is retrieved in a background thread. </remarks>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated (e);
            // Device calls run off the UI thread here. BeginInvoke inside the thread needs a
            // window handle, which is guaranteed once this override runs.
            new ThreadEx (new System.Threading.ThreadStart (RetrieveDeviceData)) {
                Priority = System.Threading.ThreadPriority.BelowNormal
            }.Start();
        }

        /// <summary> Called when the device data has been retrieved. </summary>
        private void DeviceDataRetrieved() {
            // The control can be disposed between the post and its execution; in that case the
            // data is ignored.
            if (!IsDisposed){
                try {
                    temperatureLabel.SetDataSetValue (currentTempValue) ;
                    temperatureLabel.ResetBackColor();
                    plotter = new TablePlotter (plotControl,
                        PlotterOptions.ZoomingDisabled, TablePlotter.MiniPlotState);
                    plotter.DefaultTimeAxisRangeLength = 3600;
                    // Plots the "temperature" column against the "time" column of the device's
                    // "temperature" history table, drawn in red.
                    TablePlotter.TablePlotEntry pe = new TablePlotter.TablePlotEntry (tempTable, "time", "temperature");
                    pe.Color = Color.Red ;
                    plotter.AddEntry (pe) ;
                    
                    // Both values share one handler, so a change to either recomputes the light
                    // from both.
                    this.isScanning.ValueChanged.AddMainThread (new GaltaVan.DataSets.ValueChangedEventHandler (Value_ValueChanged)) ;
                    this.isStable.ValueChanged.AddMainThread (new GaltaVan.DataSets.ValueChangedEventHandler (Value_ValueChanged)) ;

                    // Sets the light for the values as they stand now; the handlers only react to
                    // later changes.
                    this.UpdateStatusLight() ;

                } catch (Exception ex) {
                    // Communication exceptions are dropped silently, while any other exception is
                    // reported.
                    if (!ExceptionManager.IsCommunicationException (ex))
                        ExceptionManager.UnexpectedException (ex);
                }
            }
        }

        /// <summary> Retrieves the device data; runs in a background thread. </summary>
        private void RetrieveDeviceData() {
            try {
                currentTempValue = device.GetCurrentTemperatureValue () ;
                tempTable = device.GetHistory ("temperature");
                isStable = device.GetIsTemperatureStableValue();
                isScanning = device.GetIsStillScanningValue();
                // BeginInvoke throws InvalidOperationException if the handle is gone by now; the
                // catch below treats that as the control having been destroyed.
                this.BeginInvoke (new System.Windows.Forms.MethodInvoker (DeviceDataRetrieved)) ;
            } catch (System.InvalidOperationException ) {
                // Control has been destroyed
            } catch (Exception ex) {
                if (!ExceptionManager.IsCommunicationException (ex))
                    ExceptionManager.UnexpectedException (ex);
            }
        }

        /// <summary> Updates the status light. </summary>
        private void UpdateStatusLight() {
            // Scanning takes precedence over stability. Scanning gives yellow whatever the stable
            // flag is, not scanning but stable gives green, and neither gives red.
            if (this.isScanning.Get().booleanValue())
                this.pictureBox.Image = YellowLight ;
            else if (isStable.Get().booleanValue())
                this.pictureBox.Image = GreenLight ;
            else
                this.pictureBox.Image = RedLight ;
        }

        void Value_ValueChanged (object source, GaltaVan.DataSets.ValueChangedEventArgs e) {
            this.UpdateStatusLight();
        }

        /// <summary> Periodically checks the pre-thermostat alarm. </summary>
        private void timerPreThermostatMonitor_Tick (object sender, System.EventArgs e) {
            // Runs on the UI thread at the timer's 5000 ms interval.
            prethermostatChecker.Check();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                // Stopping the timer first keeps a Tick from calling the checker during teardown.
                timerPreThermostatMonitor.Enabled = false;
                // The device's state values outlive the control, so the light's handlers leave
                // with it.
                try {
                    // These values are null if disposal comes before the background thread has
                    // finished, and then nothing was subscribed.
                    if (isScanning != null)
                        isScanning.ValueChanged.Remove (new GaltaVan.DataSets.ValueChangedEventHandler (Value_ValueChanged)) ;
                    if (isStable != null)
                        isStable.ValueChanged.Remove (new GaltaVan.DataSets.ValueChangedEventHandler (Value_ValueChanged)) ;
                } catch (Exception ex) {
                    if (!ExceptionManager.IsCommunicationException (ex))
                        ExceptionManager.UnexpectedException (ex);
                }
                if(components != null) {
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
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.plotControl = new GaltaVan.UI.Plots.PlotControl();
            this.temperatureLabel = new GaltaVan.LabAssistant.UI.SubscriberLabel();
            this.label7 = new System.Windows.Forms.Label();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.timerPreThermostatMonitor = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // plotControl
            // 
            this.plotControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.plotControl.AxisLineWidth = 1;
            this.plotControl.AxisTextFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.plotControl.BackColor = System.Drawing.Color.LightSteelBlue;
            this.plotControl.BoundingRectColor = System.Drawing.Color.SteelBlue;
            this.plotControl.Location = new System.Drawing.Point(0, 32);
            this.plotControl.MajorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MajorTickColor = System.Drawing.Color.White;
            this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MinorTickColor = System.Drawing.Color.White;
            this.plotControl.Name = "plotControl";
            this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.DisplayAll;
            this.plotControl.PlotPartBackColor = System.Drawing.Color.SteelBlue;
            this.plotControl.Size = new System.Drawing.Size(320, 158);
            this.plotControl.TabIndex = 79;
            this.plotControl.TickFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.plotControl.TickTextColor = System.Drawing.SystemColors.WindowText;
            this.plotControl.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.BothWhenColours;
            this.plotControl.ZoomRectColor = System.Drawing.Color.White;
            // 
            // temperatureLabel
            // 
            this.temperatureLabel.DataSetKey = null;
            this.temperatureLabel.DefaultPrefix = null;
            this.temperatureLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.temperatureLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.temperatureLabel.Format = "0.000000";
            this.temperatureLabel.Location = new System.Drawing.Point(152, 0);
            this.temperatureLabel.Name = "temperatureLabel";
            this.temperatureLabel.Size = new System.Drawing.Size(138, 24);
            this.temperatureLabel.Subscribe = true;
            this.temperatureLabel.TabIndex = 78;
            this.temperatureLabel.Text = "123.456789°C";
            this.temperatureLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.temperatureLabel.Undefined = false;
            this.temperatureLabel.Value = 123.45678900000001;
            this.temperatureLabel.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
            this.temperatureLabel.WantedUnit = "°C";
            // 
            // label7
            // 
            this.label7.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label7.Location = new System.Drawing.Point(20, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(118, 24);
            this.label7.TabIndex = 77;
            this.label7.Text = "Temperature:";
            // 
            // pictureBox
            // 
            this.pictureBox.Location = new System.Drawing.Point(2, 2);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(14, 14);
            this.pictureBox.TabIndex = 3;
            this.pictureBox.TabStop = false;
            // 
            // timerPreThermostatMonitor
            // 
            this.timerPreThermostatMonitor.Interval = 5000;
            this.timerPreThermostatMonitor.Tick += new System.EventHandler(this.timerPreThermostatMonitor_Tick);
            // 
            // ThermostatStatusControl
            // 
            this.Controls.Add(this.plotControl);
            this.Controls.Add(this.temperatureLabel);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.label7);
            this.Name = "ThermostatStatusControl";
            this.Size = new System.Drawing.Size(320, 190);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
