/*
 * Shows live calorimeter signals, a shared plot, and heater-pulse and gain-calibration controls
 * for a set of device interfaces, and runs those actions on every device together. The main
 * constructor collects each device's signal table and its heater-pulse and calibration data sets,
 * subscribes to their allowStart and running flags, and builds the plotter and gain/offset
 * calculators. A flag change only sets a dirty bit. The next application idle pass then recomputes
 * four aggregate flags, which both the button captions and the click handlers read. The plotter
 * and interactive calculator are started in OnShow and stopped in OnHide, and resizing
 * redistributes width between the signals column view and the groups to its right.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;

using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analysis;

using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
    public class CalorimeterDeviceInterfaceControl : System.Windows.Forms.UserControl, IDisplayStateListener, IMultiDataSetProvider {
        /// <summary>
        /// Number of device columns the current signals control is sized for; UpdateSignalSize
        /// moves it one column at a time and never shrinks it below MinSignalColumns.
        /// </summary>
        private int nSignalColumns = MinSignalColumns;
        private const int MinSignalColumns = 2;

        private SubscriberEdit editOffset;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label10;
        private SubscriberEdit editGain;
        private GaltaVan.LabAssistant.UI.SubscriberGroup groupHeaterPulse;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
        private System.Windows.Forms.Button bnHeaterPulse;
        private System.Windows.Forms.Label label5;
        private SubscriberEdit pulseDuration;
        private System.Windows.Forms.Label label2;
        private SubscriberEdit pulsePower;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel plotPanel;
        private GaltaVan.UI.Plots.PlotControl infoPlot;
        private System.Windows.Forms.Label label27;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        
        private GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.CurrentSignalsControl currentSignalsControl;
        private System.Windows.Forms.GroupBox groupCalibration;
        private System.Windows.Forms.GroupBox groupSignals;
        private InteractiveGainAndOffsetCalculator interactiveGainAndOffsetCalculator;
        private GaltaVan.LabAssistant.UI.Plots.TablePlotter plotter;

        /// <summary>
        /// Empty rather than null, so Dispose and UpdateSignalSize still work on a control built
        /// with the parameterless constructor alone.
        /// </summary>
        private DeviceInterface[] deviceInterfaces = new DeviceInterface[0];

        /// <summary>
        /// One data set per device holding its heaterPulseData and heatFlowGainCalibrationData;
        /// returned by GetDataSets, and the edit controls' DataSetKey paths start with these same
        /// names.
        /// </summary>
        private DataSet[] formDataSets;
        /// <summary>
        /// Gap between the calibration group and the control's right edge as laid out by
        /// InitializeComponent; UpdateSignalSize tries to keep at least this gap.
        /// </summary>
        private int groupsRightMargin = 0;
        /// <summary>
        /// These four flag arrays run parallel to deviceInterfaces, one entry per device at the
        /// same index.
        /// </summary>
        private GaltaVan.DataSets.BooleanValue[] allowHeaterPulseValues;
        private GaltaVan.DataSets.BooleanValue[] heaterRunningValues;

        private GaltaVan.DataSets.BooleanValue[] allowHeatFlowCalibValues;
        private GaltaVan.DataSets.BooleanValue[] calibRunningValues;

        /// <summary>
        /// Per-device signal history, read by the stability combo handler and by the nested
        /// gain/offset calculator.
        /// </summary>
        private GaltaVan.DataSets.TableValue[] signalTables;
        /// <summary>
        /// Aggregates recomputed by UpdateHeaterAndCalibrationButtons and read by the click
        /// handlers, so they reflect the last idle pass rather than the live device state.
        /// </summary>
        private bool allowStartHeater;
        private bool allHeatersRunning;
        private bool allowStartCalibration;
        private System.Windows.Forms.Button bnCalibrateGain;
        private bool allCalibrationsRunning;

        private bool isShown = false;
        private CalorimeterDeviceInterfaceControl.Subscriber subscriber;
        /// <summary>
        /// Set by Subscriber on any flag change and cleared by Application_Idle, so a burst of
        /// changes causes only one button update.
        /// </summary>
        private bool shouldUpdateHeaterAndCalibrationButtons = false;
        private System.Windows.Forms.ComboBox signalStabilityCombo;

        /// <summary>
        /// Used on its own this leaves deviceInterfaces empty and the flag arrays null; the device
        /// constructor chains through it.
        /// </summary>
        public CalorimeterDeviceInterfaceControl() {
            InitializeComponent();
            // Measured here, before any device is added, so it reflects the designer layout; until
            // this point it is 0, which OnResize uses to skip resizes raised during
            // InitializeComponent.
            groupsRightMargin = this.ClientSize.Width - groupCalibration.Right;
        }

        /// <summary>
        /// extractedHistoriesProviders may be null and any entry may be null; when given, it is
        /// indexed in step with deviceInterfaces, so it must be at least as long.
        /// </summary>
        public CalorimeterDeviceInterfaceControl( DeviceInterface[] deviceInterfaces,
            IExtractedHistoriesProvider[] extractedHistoriesProviders) : this() {
            this.deviceInterfaces = deviceInterfaces;

            string[] deviceNames = new string[deviceInterfaces.Length];
            signalTables = new GaltaVan.DataSets.TableValue[deviceInterfaces.Length];

            GaltaVan.DataSets.FloatValue[] signalValues = new GaltaVan.DataSets.FloatValue[deviceInterfaces.Length];
            formDataSets = new DataSet[deviceInterfaces.Length];

            allowHeaterPulseValues = new BooleanValue[deviceInterfaces.Length];
            allowHeatFlowCalibValues = new BooleanValue[deviceInterfaces.Length];
            heaterRunningValues = new BooleanValue[deviceInterfaces.Length];
            calibRunningValues = new BooleanValue[deviceInterfaces.Length];

            subscriber = new Subscriber(this);

            plotter = new TablePlotter(infoPlot, plotPanel, null, PlotterOptions.Clear | PlotterOptions.Pause,
                TablePlotter.ExperimentState);
            UICommandManager.AddControlBar(plotPanel,
                new StaticCommandSet(LabAssistantCommand.SUBTRACT_OFFSET, LabAssistantCommand.DEFINE_GAIN));

            // Make plot entries and set the form up
            for (int i = 0; i < deviceInterfaces.Length; i++) {
                deviceNames[i] = deviceInterfaces[i].ShortName;

                GaltaVan.DataSets.TableValue t = null;
                // An extracted "signal" history takes precedence; the device's own history is used
                // when there is no provider or the provider returns no history.
                if (extractedHistoriesProviders != null && extractedHistoriesProviders[i] != null) {
                    ExtractedHistory extractedHistory = extractedHistoriesProviders[i].GetExtractedHistory("signal");
                    if (extractedHistory != null)
                        t = (GaltaVan.DataSets.TableValue)extractedHistory.HistoryValue;
                }

                if (t == null)
                    t = (GaltaVan.DataSets.TableValue)deviceInterfaces[i].getHistory("signal");

                // This table feeds the plot entry, the stability settings and the gain/offset
                // averaging, so all three see the same data.
                signalTables[i] = t;
                signalValues[i] = (GaltaVan.DataSets.FloatValue)deviceInterfaces[i].getValue("currentSignal");

                // Make a plot entry for the current device
                TablePlotter.TablePlotEntry entry =
                    TablePlotter.ExtractSectionizedDefaultTablePlot(t, deviceNames[i]);

                plotter.AddEntry(entry);

                formDataSets[i] = new DataSet();

                // Each device must expose these data sets with BooleanValue entries named
                // allowStart and running, or the casts throw; all four flags are subscribed so the
                // buttons follow them.
                DataSet heaterPulseDataSet = (DataSet) deviceInterfaces[i].getValue("heaterPulseData");
                allowHeaterPulseValues[i] = (GaltaVan.DataSets.BooleanValue)(
                    heaterPulseDataSet.getValue("allowStart"));
                heaterRunningValues[i] = (GaltaVan.DataSets.BooleanValue) (
                    heaterPulseDataSet.getValue("running"));

                allowHeaterPulseValues[i].subscribe(subscriber);
                heaterRunningValues[i].subscribe(subscriber);

                DataSet heatFlowCalibDataSet = (DataSet) deviceInterfaces[i].getValue("heatFlowGainCalibrationData");
                allowHeatFlowCalibValues[i] = (GaltaVan.DataSets.BooleanValue)(
                    heatFlowCalibDataSet.getValue("allowStart"));
                calibRunningValues[i] = (GaltaVan.DataSets.BooleanValue)(
                    heatFlowCalibDataSet.getValue("running"));

                allowHeatFlowCalibValues[i].subscribe(subscriber);
                calibRunningValues[i].subscribe(subscriber);
                
                // Registered under the names the edit controls' DataSetKey paths begin with, e.g.
                // heaterPulseData.power.
                formDataSets[i].addValue(heaterPulseDataSet, "heaterPulseData");
                formDataSets[i].addValue(heatFlowCalibDataSet, "heatFlowGainCalibrationData");
            }

            currentSignalsControl.SetSignalData(deviceNames, signalValues, null, null);

            ManualGainAndOffsetCalculator manualGainAndOffsetCalculator =
                new ManualGainAndOffsetCalculator(this);
            // The interactive calculator works on the plotter and calls back into the manual
            // calculator, which reads this control's devices and signal tables.
            interactiveGainAndOffsetCalculator =
                new InteractiveGainAndOffsetCalculator(plotter, manualGainAndOffsetCalculator);

            // Detached again in Dispose; the removal matches because delegates to the same method
            // on the same instance compare equal.
            SafeApplication.Idle += new EventHandler(Application_Idle);

            // Run once directly so the buttons are correct before the first idle pass.
            UpdateHeaterAndCalibrationButtons();

            // The trailing "none" item is a plain string, so selecting it gives a null
            // StabilityEntry and clears the stability indication.
            object[] coll = new object[] {
                new StabilityEntry(SignalConditionsLevel.TightSignalConditions),
                new StabilityEntry(SignalConditionsLevel.MediumSignalConditions),
                new StabilityEntry(SignalConditionsLevel.LooseSignalConditions),
                LabAssistantResources.GetDefaultString("none") };

            signalStabilityCombo.Items.AddRange(coll);
            // Moving from no selection to index 1 raises SelectedIndexChanged and applies the
            // medium settings; this relies on signalTables being filled above.
            signalStabilityCombo.SelectedIndex = 1;

            UpdateSignalSize();
        }

        /// <summary>
        /// Start is allowed only when each device allows start and none is running; abort is
        /// offered only when every device is running. Example with two devices where only the first
        /// heater runs: allowStartHeater becomes false from the running one and allHeatersRunning
        /// false from the idle one, so the button shows the start text disabled. With no devices
        /// all four flags stay true and both buttons show start, enabled.
        /// </summary>
        private void UpdateHeaterAndCalibrationButtons() {
            allowStartHeater = true;
            allHeatersRunning = true;
            allowStartCalibration = true;
            allCalibrationsRunning = true;

            for (int i = 0; i < allowHeaterPulseValues.Length; i++) {
                if (allowStartHeater && !allowHeaterPulseValues[i].GetRaw())
                    allowStartHeater = false;

                // A running device forbids starting even if its own allowStart flag is set.
                if (!heaterRunningValues[i].GetRaw())
                    allHeatersRunning = false;
                else
                    allowStartHeater = false;

                if (allowStartCalibration && !allowHeatFlowCalibValues[i].GetRaw())
                    allowStartCalibration = false;

                if (!calibRunningValues[i].GetRaw())
                    allCalibrationsRunning = false;
                else
                    allowStartCalibration = false;
            }

            if (allowStartHeater) {
                bnHeaterPulse.Text = LabAssistantResources.GetDefaultString("startHeaterPulse");
                bnHeaterPulse.Enabled = true;
            } else if (allHeatersRunning) {
                bnHeaterPulse.Text = LabAssistantResources.GetDefaultString("stopHeaterPulse");
                bnHeaterPulse.Enabled = true;
            } else {
                bnHeaterPulse.Text = LabAssistantResources.GetDefaultString("startHeaterPulse");
                bnHeaterPulse.Enabled = false;
            }

            if (allowStartCalibration) {
                bnCalibrateGain.Text = LabAssistantResources.GetDefaultString("performGainCalibration");
                bnCalibrateGain.Enabled = true;
            } else if (allCalibrationsRunning) {
                bnCalibrateGain.Text = LabAssistantResources.GetDefaultString("abortGainCalibration");
                bnCalibrateGain.Enabled = true;
            } else {
                bnCalibrateGain.Text = LabAssistantResources.GetDefaultString("performGainCalibration");
                bnCalibrateGain.Enabled = false;
            }
        }

        /// <summary>
        /// Applies the update deferred by Subscriber; the flag is cleared before updating so a
        /// change reported during the update is not lost and triggers another pass.
        /// </summary>
        private void Application_Idle(object source, EventArgs e) {
            if (shouldUpdateHeaterAndCalibrationButtons) {
                shouldUpdateHeaterAndCalibrationButtons = false;
                UpdateHeaterAndCalibrationButtons();
            }
        }

        /// <summary>
        /// isShown makes repeated show or hide notifications harmless; hiding stops the two parts
        /// in the reverse order of starting them.
        /// </summary>
        void IDisplayStateListener.OnShow() {
            if (!isShown) {
                isShown = true;
                plotter.Start();
                interactiveGainAndOffsetCalculator.Start();
            }
        }
        
        void IDisplayStateListener.OnHide() {
            if (isShown) {
                isShown = false;
                interactiveGainAndOffsetCalculator.Stop();
                plotter.Stop();
            }
        }

        DataSet[] IMultiDataSetProvider.GetDataSets() {
            return formDataSets;
        }

        /// <summary>
        /// The first loop removes columns while the right gap is below the designer margin or there
        /// are more columns than devices, stopping at MinSignalColumns or when the control will not
        /// shrink. The second adds columns while one more fits beside the margin and devices
        /// remain. Example with column width 60, margin 6, four devices, two columns and 130 spare
        /// pixels: the first loop does nothing, the second adds two columns leaving 10 pixels, and
        /// the groups to the right move 120 pixels.
        /// </summary>
        private void UpdateSignalSize() {
            // Current gap to the right of the calibration group, compared against the designer gap
            // in both loops.
            int availableWidth = ClientSize.Width - groupCalibration.Right;
            int initialSignalWidth = currentSignalsControl.Width;

            // Tighten the current signals control so it fits the available width
            while (availableWidth < groupsRightMargin || nSignalColumns > deviceInterfaces.Length) {
                if (nSignalColumns > MinSignalColumns) {
                    int oldWidth = currentSignalsControl.Width;
                    currentSignalsControl.Width -= currentSignalsControl.ColumnWidth;

                    // The control may clamp its width, so only the actual change is counted; if
                    // nothing shrank, the loop stops instead of spinning.
                    if (oldWidth > currentSignalsControl.Width) {
                        availableWidth +=
                            oldWidth - currentSignalsControl.Width;
                        nSignalColumns--;
                    } else
                        break;
                } else
                    break;
            }

            // Tighten the signal control so that there isn't place for one more signal
            while (availableWidth >= groupsRightMargin + currentSignalsControl.ColumnWidth && 
                nSignalColumns < deviceInterfaces.Length) {
                    currentSignalsControl.Width += currentSignalsControl.ColumnWidth;
                    availableWidth -= currentSignalsControl.ColumnWidth;
                    nSignalColumns++;
            }

            // Net change from both loops, applied to the enclosing group and to the two groups to
            // its right so their spacing is kept.
            int widthDiff = currentSignalsControl.Width -initialSignalWidth;

            // Adjust group positions
            groupSignals.Width += widthDiff;
            groupCalibration.Left += widthDiff;
            groupHeaterPulse.Left += widthDiff;
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            if (groupsRightMargin != 0)
                UpdateSignalSize();
        }

        /// <summary>
        /// Unsubscribes from every flag the constructor subscribed to and leaves the idle event;
        /// any exception goes to DeviceExceptionManager and base.Dispose still runs. With only the
        /// parameterless constructor the device array is empty, so the null flag arrays are never
        /// touched.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            try {
                if(disposing) {
                    if (deviceInterfaces != null) {

                        SafeApplication.Idle -= new EventHandler(Application_Idle);
                        
                        for (int i = 0; i < deviceInterfaces.Length; i++) {
                            allowHeaterPulseValues[i].unSubscribe(subscriber);
                            allowHeatFlowCalibValues[i].unSubscribe(subscriber);

                            heaterRunningValues[i].unSubscribe(subscriber);
                            calibRunningValues[i].unSubscribe(subscriber);
                        }
                    }

                    if(components != null)
                        components.Dispose();
                }
            }
            catch ( Exception e ) {
                DeviceExceptionManager.DisposeFailed( e );
            }


            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.groupCalibration = new System.Windows.Forms.GroupBox();
            this.bnCalibrateGain = new System.Windows.Forms.Button();
            this.editOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.editGain = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.groupHeaterPulse = new GaltaVan.LabAssistant.UI.SubscriberGroup();
            this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
            this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
            this.bnHeaterPulse = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.pulseDuration = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label2 = new System.Windows.Forms.Label();
            this.pulsePower = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label1 = new System.Windows.Forms.Label();
            this.groupSignals = new System.Windows.Forms.GroupBox();
            this.currentSignalsControl = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.CurrentSignalsControl();
            this.signalStabilityCombo = new System.Windows.Forms.ComboBox();
            this.label27 = new System.Windows.Forms.Label();
            this.plotPanel = new System.Windows.Forms.Panel();
            this.infoPlot = new GaltaVan.UI.Plots.PlotControl();
            this.groupCalibration.SuspendLayout();
            this.groupHeaterPulse.SuspendLayout();
            this.groupSignals.SuspendLayout();
            this.plotPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupCalibration
            // 
            this.groupCalibration.Controls.Add(this.bnCalibrateGain);
            this.groupCalibration.Controls.Add(this.editOffset);
            this.groupCalibration.Controls.Add(this.label6);
            this.groupCalibration.Controls.Add(this.label7);
            this.groupCalibration.Controls.Add(this.label10);
            this.groupCalibration.Controls.Add(this.editGain);
            this.groupCalibration.Location = new System.Drawing.Point(484, 12);
            this.groupCalibration.Name = "groupCalibration";
            this.groupCalibration.Size = new System.Drawing.Size(180, 140);
            this.groupCalibration.TabIndex = 4;
            this.groupCalibration.TabStop = false;
            this.groupCalibration.Text = "Heatflow gain calibration";
            // 
            // bnCalibrateGain
            // 
            this.bnCalibrateGain.Location = new System.Drawing.Point(10, 106);
            this.bnCalibrateGain.Name = "bnCalibrateGain";
            this.bnCalibrateGain.Size = new System.Drawing.Size(160, 23);
            this.bnCalibrateGain.TabIndex = 11;
            this.bnCalibrateGain.Text = "Perform gain calibration";
            this.bnCalibrateGain.Click += new System.EventHandler(this.bnCalibrateGain_Click);
            // 
            // editOffset
            // 
            this.editOffset.EditColor = System.Drawing.SystemColors.Control;
            this.editOffset.DataSetKey = "heatFlowGainCalibrationData.offset";
            this.editOffset.Format = "0.000##";
            this.editOffset.Location = new System.Drawing.Point(82, 64);
            this.editOffset.Name = "editOffset";
            this.editOffset.ReadOnly = true;
            this.editOffset.Size = new System.Drawing.Size(62, 20);
            this.editOffset.Subscribe = true;
            this.editOffset.TabIndex = 7;
            this.editOffset.TabStop = false;
            this.editOffset.UsePrefix = true;
            this.editOffset.WantedUnit = "W";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(22, 66);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(48, 18);
            this.label6.TabIndex = 5;
            this.label6.Text = "Offset:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(22, 42);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(48, 14);
            this.label7.TabIndex = 6;
            this.label7.Text = "Gain:";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(8, 18);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(98, 14);
            this.label10.TabIndex = 0;
            this.label10.Text = "Calibration results:";
            // 
            // editGain
            // 
            this.editGain.EditColor = System.Drawing.SystemColors.Control;
            this.editGain.DataSetKey = "heatFlowGainCalibrationData.gain";
            this.editGain.Format = "0.####";
            this.editGain.Location = new System.Drawing.Point(82, 40);
            this.editGain.Name = "editGain";
            this.editGain.ParsePrefix = false;
            this.editGain.ReadOnly = true;
            this.editGain.Size = new System.Drawing.Size(62, 20);
            this.editGain.Subscribe = true;
            this.editGain.TabIndex = 10;
            this.editGain.TabStop = false;
            // 
            // groupHeaterPulse
            // 
            this.groupHeaterPulse.Controls.Add(this.taggedRadioButton2);
            this.groupHeaterPulse.Controls.Add(this.taggedRadioButton1);
            this.groupHeaterPulse.Controls.Add(this.bnHeaterPulse);
            this.groupHeaterPulse.Controls.Add(this.label5);
            this.groupHeaterPulse.Controls.Add(this.pulseDuration);
            this.groupHeaterPulse.Controls.Add(this.label2);
            this.groupHeaterPulse.Controls.Add(this.pulsePower);
            this.groupHeaterPulse.Controls.Add(this.label1);
            this.groupHeaterPulse.DataSetKey = "heaterPulseData.side";
            this.groupHeaterPulse.Location = new System.Drawing.Point(308, 12);
            this.groupHeaterPulse.Name = "groupHeaterPulse";
            this.groupHeaterPulse.Size = new System.Drawing.Size(172, 140);
            this.groupHeaterPulse.TabIndex = 3;
            this.groupHeaterPulse.TabStop = false;
            this.groupHeaterPulse.Text = "Heater pulse";
            this.groupHeaterPulse.Undefined = false;
            this.groupHeaterPulse.Value = 0;
            // 
            // taggedRadioButton2
            // 
            this.taggedRadioButton2.Location = new System.Drawing.Point(80, 84);
            this.taggedRadioButton2.Name = "taggedRadioButton2";
            this.taggedRadioButton2.Size = new System.Drawing.Size(34, 16);
            this.taggedRadioButton2.TabIndex = 7;
            this.taggedRadioButton2.Tag = 1;
            this.taggedRadioButton2.Text = "B";
            // 
            // taggedRadioButton1
            // 
            this.taggedRadioButton1.Checked = true;
            this.taggedRadioButton1.Location = new System.Drawing.Point(80, 64);
            this.taggedRadioButton1.Name = "taggedRadioButton1";
            this.taggedRadioButton1.Size = new System.Drawing.Size(50, 16);
            this.taggedRadioButton1.TabIndex = 6;
            this.taggedRadioButton1.TabStop = true;
            this.taggedRadioButton1.Tag = 0;
            this.taggedRadioButton1.Text = "A";
            // 
            // bnHeaterPulse
            // 
            this.bnHeaterPulse.Location = new System.Drawing.Point(20, 106);
            this.bnHeaterPulse.Name = "bnHeaterPulse";
            this.bnHeaterPulse.Size = new System.Drawing.Size(132, 23);
            this.bnHeaterPulse.TabIndex = 0;
            this.bnHeaterPulse.Text = "Start heater pulse";
            this.bnHeaterPulse.Click += new System.EventHandler(this.bnStaticCalibration_Click);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(10, 64);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(50, 14);
            this.label5.TabIndex = 4;
            this.label5.Text = "Side:";
            // 
            // pulseDuration
            // 
            this.pulseDuration.AllowFocus = false;
            this.pulseDuration.DataSetKey = "heaterPulseData.duration";
            this.pulseDuration.EditFormat = "##m##s";
            this.pulseDuration.ExtractValueUnit = false;
            this.pulseDuration.Format = "##m##s";
            this.pulseDuration.Location = new System.Drawing.Point(80, 40);
            this.pulseDuration.Name = "pulseDuration";
            this.pulseDuration.ParsePrefix = false;
            this.pulseDuration.ParseRelativeTime = true;
            this.pulseDuration.Size = new System.Drawing.Size(60, 20);
            this.pulseDuration.TabIndex = 5;
            this.pulseDuration.TabStop = false;
            this.pulseDuration.WantedUnit = "s";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 42);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(50, 14);
            this.label2.TabIndex = 3;
            this.label2.Text = "Duration:";
            // 
            // pulsePower
            // 
            this.pulsePower.AllowFocus = false;
            this.pulsePower.DataSetKey = "heaterPulseData.power";
            this.pulsePower.Format = "#.###00";
            this.pulsePower.Location = new System.Drawing.Point(80, 16);
            this.pulsePower.Name = "pulsePower";
            this.pulsePower.Size = new System.Drawing.Size(60, 20);
            this.pulsePower.TabIndex = 2;
            this.pulsePower.TabStop = false;
            this.pulsePower.UsePrefix = true;
            this.pulsePower.WantedUnit = "W";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(42, 14);
            this.label1.TabIndex = 1;
            this.label1.Text = "Power:";
            // 
            // groupSignals
            // 
            this.groupSignals.Controls.Add(this.currentSignalsControl);
            this.groupSignals.Controls.Add(this.signalStabilityCombo);
            this.groupSignals.Controls.Add(this.label27);
            this.groupSignals.Location = new System.Drawing.Point(6, 12);
            this.groupSignals.Name = "groupSignals";
            this.groupSignals.Size = new System.Drawing.Size(298, 140);
            this.groupSignals.TabIndex = 5;
            this.groupSignals.TabStop = false;
            this.groupSignals.Text = "Current signals";
            // 
            // currentSignalsControl
            // 
            this.currentSignalsControl.AutoScroll = true;
            this.currentSignalsControl.Location = new System.Drawing.Point(10, 40);
            this.currentSignalsControl.Name = "currentSignalsControl";
            this.currentSignalsControl.Size = new System.Drawing.Size(279, 88);
            this.currentSignalsControl.TabIndex = 28;
            // 
            // signalStabilityCombo
            // 
            this.signalStabilityCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.signalStabilityCombo.Location = new System.Drawing.Point(140, 16);
            this.signalStabilityCombo.Name = "signalStabilityCombo";
            this.signalStabilityCombo.Size = new System.Drawing.Size(121, 21);
            this.signalStabilityCombo.TabIndex = 27;
            this.signalStabilityCombo.SelectedIndexChanged += new System.EventHandler(this.signalStabilityCombo_SelectedIndexChanged);
            // 
            // label27
            // 
            this.label27.Location = new System.Drawing.Point(10, 20);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(126, 23);
            this.label27.TabIndex = 26;
            this.label27.Text = "Indicate signal stability:";
            // 
            // plotPanel
            // 
            this.plotPanel.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.plotPanel.Controls.Add(this.infoPlot);
            this.plotPanel.Location = new System.Drawing.Point(8, 152);
            this.plotPanel.Name = "plotPanel";
            this.plotPanel.Size = new System.Drawing.Size(654, 294);
            this.plotPanel.TabIndex = 6;
            // 
            // infoPlot
            // 
            this.infoPlot.AutoScaleX = false;
            this.infoPlot.AutoScaleY = false;
            this.infoPlot.BackColor = System.Drawing.Color.Black;
            this.infoPlot.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
            this.infoPlot.BoundingRectColor = System.Drawing.Color.White;
            this.infoPlot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.infoPlot.HasHorizontalScroller = true;
            this.infoPlot.HasVerticalScroller = true;
            this.infoPlot.Location = new System.Drawing.Point(0, 0);
            this.infoPlot.MajorGridLineColor = System.Drawing.Color.Green;
            this.infoPlot.MajorTickColor = System.Drawing.Color.White;
            this.infoPlot.MinorGridLineColor = System.Drawing.Color.Green;
            this.infoPlot.MinorTickColor = System.Drawing.Color.White;
            this.infoPlot.Name = "infoPlot";
            this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.BelowOrLeftOfAveragedLine;
            this.infoPlot.Size = new System.Drawing.Size(654, 294);
            this.infoPlot.TabIndex = 8;
            this.infoPlot.TickTextColor = System.Drawing.Color.White;
            this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
            // 
            // CalorimeterDeviceInterfaceControl
            // 
            this.Controls.Add(this.plotPanel);
            this.Controls.Add(this.groupSignals);
            this.Controls.Add(this.groupCalibration);
            this.Controls.Add(this.groupHeaterPulse);
            this.Name = "CalorimeterDeviceInterfaceControl";
            this.Size = new System.Drawing.Size(670, 452);
            this.groupCalibration.ResumeLayout(false);
            this.groupHeaterPulse.ResumeLayout(false);
            this.groupSignals.ResumeLayout(false);
            this.plotPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void label4_Click(object sender, System.EventArgs e) {
        
        }

        /// <summary>
        /// When the last update found every heater running, aborts the pulse on all devices.
        /// Otherwise starts a pulse on each device only if starting is allowed and power, duration
        /// and side are all defined. Every device must implement IHeaterPulseInterface, and the
        /// side is the group's value taken from the radio button tags 0 or 1.
        /// </summary>
        private void bnStaticCalibration_Click(object sender, System.EventArgs e) {
            if (!allHeatersRunning) {
                if (allowStartHeater && !groupHeaterPulse.Undefined &&
                    !pulsePower.Undefined && 
                    !pulseDuration.Undefined) {
                    for (int i=0; i<deviceInterfaces.Length; i++)
                        ((IHeaterPulseInterface) deviceInterfaces[i]).StartHeaterPulse(
                            pulsePower.Value, pulseDuration.Value,
                            (CalibrationHeater) groupHeaterPulse.Value, null);
                }
            } else {
                for (int i=0; i<deviceInterfaces.Length; i++)
                    ((IHeaterPulseInterface) deviceInterfaces[i]).AbortHeaterPulse();
            }
        }

        /// <summary>
        /// Same start/abort pattern as the heater button, driven by the calibration flags; every
        /// device must implement IHeatFlowGainCalibrationInterface.
        /// </summary>
        private void bnCalibrateGain_Click(object sender, System.EventArgs e) {
            if (!allCalibrationsRunning) {
                if (allowStartCalibration) {
                    for (int i=0; i<deviceInterfaces.Length; i++)
                        ((IHeatFlowGainCalibrationInterface) deviceInterfaces[i]).StartHeatFlowGainCalibration();
                }
            } else {
                for (int i=0; i<deviceInterfaces.Length; i++)
                    ((IHeatFlowGainCalibrationInterface) deviceInterfaces[i]).AbortHeatFlowGainCalibration();
            }
        }

        /// <summary>
        /// Merges each device's settings for the chosen level into one set. Each field keeps the
        /// first device's value only while every later device matches it. Example: maxSlope 0.1 on
        /// one device and 0.2 on another becomes Undefined, while equal standard deviations
        /// survive. Each device must implement ISignalConditionsProvider, and with no devices every
        /// field stays Undefined.
        /// </summary>
        private void signalStabilityCombo_SelectedIndexChanged(object sender, System.EventArgs e) {
            StabilityEntry entry = signalStabilityCombo.SelectedItem as StabilityEntry;
            SignalConditionsSettings newSettings;

            if( entry != null ) {
                SignalConditionsLevel newLevel = entry.Level;

                DoubleEx maxStdDev = DoubleEx.Undefined,
                    maxSlope = DoubleEx.Undefined,
                    initialMaxSlope = DoubleEx.Undefined,
                    fitWindowLength = DoubleEx.Undefined;

                for (int i = 0; i < deviceInterfaces.Length; i++) {
                    DeviceInterface di = deviceInterfaces[i];
                    SignalConditionsSettings newDevSettings =
                        ((ISignalConditionsProvider)di).GetSignalConditionsSettings(newLevel);

                    if (i == 0) {
                        maxStdDev = newDevSettings.MaxStdDeviation;
                        maxSlope = newDevSettings.MaxSlope;
                        initialMaxSlope = newDevSettings.InitialMaxSlope;
                        fitWindowLength = newDevSettings.FitWindowLength;
                    } else {
                        // Once a field is Undefined it stays so, because the Valid check skips
                        // further comparisons.
                        if (maxStdDev.Valid &&
                            maxStdDev != newDevSettings.MaxStdDeviation)
                            maxStdDev = DoubleEx.Undefined;

                        if (initialMaxSlope.Valid &&
                            initialMaxSlope != newDevSettings.InitialMaxSlope)
                            initialMaxSlope = DoubleEx.Undefined;

                        if (maxSlope.Valid &&
                            maxSlope != newDevSettings.MaxSlope)
                            maxSlope = DoubleEx.Undefined;

                        if (fitWindowLength.Valid &&
                            fitWindowLength != newDevSettings.FitWindowLength)
                            fitWindowLength = DoubleEx.Undefined;
                    }
                }

                newSettings = new SignalConditionsSettings(
                    initialMaxSlope, maxSlope, maxStdDev, fitWindowLength);

                currentSignalsControl.SetSignalConditionsData(signalTables, newSettings);
            } else
                currentSignalsControl.SetSignalConditionsData(null, null);
        }

        #region Private classes
        /// <summary>
        /// Carries out gain and offset requests from the interactive calculator on all devices at
        /// once, using each device's signal table.
        /// </summary>
        private sealed class ManualGainAndOffsetCalculator : IManualGainAndOffsetCalculator {
            private CalorimeterDeviceInterfaceControl owner;

            internal ManualGainAndOffsetCalculator(CalorimeterDeviceInterfaceControl owner) {
                this.owner = owner;
            }

            /// <summary>
            /// Averages the heatFlow column over the time range from..to for each device and sets
            /// that as its offset. A device whose average cannot be calculated is skipped and the
            /// rest still get theirs.
            /// </summary>
            public void CalculateAndSetOffset(double from, double to) {
                for (int i=0; i<owner.deviceInterfaces.Length; i++) {
                    TableValue values = owner.signalTables[i];
                    Integrator integrator =
                        new Integrator(values, "heatFlow", "time");

                    try {
                        double average = integrator.calculateAverage(from, to);
                        ((IDefineOffsetInterface) owner.deviceInterfaces[i]).setOffset(average, true);
                    } catch (StdMath.CalculationFailedException) {}
                }
            }

            /// <summary>
            /// Same averaging, then each device defines its gain from the measured average and the
            /// expected signal; a calculation failure skips only that device.
            /// </summary>
            public void CalculateAndSetGain(double from, double to, double expectedSignal) {
                for (int i=0; i<owner.deviceInterfaces.Length; i++) {
                    TableValue values = owner.signalTables[i];
                    Integrator integrator =
                        new Integrator(values, "heatFlow", "time");

                    try {
                        double average = integrator.calculateAverage(from, to);
                        ((IDefineGainInterface) owner.deviceInterfaces[i]).defineGain(average, expectedSignal);
                    } catch (StdMath.CalculationFailedException) {}
                }
            }

            /// <summary>
            /// Returns the heater output when all devices report the same value, else Undefined. It
            /// reads device 0 first, so at least one device is required, and stops comparing after
            /// the first mismatch.
            /// </summary>
            public DoubleEx GetCommonOutputPower() {
                DoubleEx commonPower = ((IHeaterPulseInterface) owner.deviceInterfaces[0]).
                    GetCurrentHeaterOutput();

                for (int i=1; i<owner.deviceInterfaces.Length && commonPower.Valid; i++) {
                    DoubleEx newPower = ((IHeaterPulseInterface) owner.deviceInterfaces[i]).
                        GetCurrentHeaterOutput();

                    if (newPower != commonPower)
                        commonPower = DoubleEx.Undefined;
                }

                return commonPower;
            }
        }

        /// <summary>
        /// Only valueChanged acts; it just sets the owner's dirty flag so the button update happens
        /// on the idle pass.
        /// </summary>
        private sealed class Subscriber : ValueSubscriber {
            private CalorimeterDeviceInterfaceControl owner;

            internal Subscriber(CalorimeterDeviceInterfaceControl owner) {
                this.owner = owner;
            }

            public void initialValue(Value value) {}
            public void valueChangedWriteLocked(
                Value value, ValueChange change, AbsTime time) {}

            public void valueChanged(Value value, ValueChange change, AbsTime time) {
                owner.shouldUpdateHeaterAndCalibrationButtons = true;
            }
        }

        /// <summary>
        /// Combo item holding a signal-conditions level; ToString supplies the displayed text and
        /// throws for any level other than the three handled, so only those may be stored.
        /// </summary>
        private sealed class StabilityEntry {
            private SignalConditionsLevel level;

            internal StabilityEntry(SignalConditionsLevel level) {
                this.level = level;
            }

            internal SignalConditionsLevel Level {
                get {return level;}
            }

            public override string ToString() {
                switch (level) {
                    case SignalConditionsLevel.TightSignalConditions:
                        return LabAssistantResources.GetDefaultString("tight");

                    case SignalConditionsLevel.MediumSignalConditions:
                        return LabAssistantResources.GetDefaultString("medium");

                    case SignalConditionsLevel.LooseSignalConditions:
                        return LabAssistantResources.GetDefaultString("loose");

                    default:
                        throw new InvalidOperationException(
                            "Illegal level in StabilityEntry");
                }
            }
        }
        #endregion
    }
}
