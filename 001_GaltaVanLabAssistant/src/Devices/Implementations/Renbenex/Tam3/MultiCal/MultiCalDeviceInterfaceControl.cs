/*
 * Drives several calorimeter device interfaces as one unit, with one signal plot, one
 * current-signals display and shared heater-pulse and gain-calibration buttons. The constructor
 * gathers each device's signal table into a shared plotter, subscribes to each device's heater and
 * calibration flag values, and builds one data set per device for the form's bound edit fields. A
 * value change only raises a flag; the idle handler then recomputes the combined state, so each
 * button starts, aborts or is disabled according to all devices together. Showing and hiding the
 * control starts and stops the plotter and the interactive gain/offset tool. On resize, the
 * signals area gains or drops columns to fit the free width.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.UI;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;

using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analysis;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
    public class MultiCalDeviceInterfaceControl : System.Windows.Forms.UserControl, IDisplayStateListener, IMultiDataSetProvider
    {
        /// <summary>
        /// Fewest columns the current-signals area keeps; the shrinking loop in UpdateSignalSize
        /// stops at this count.
        /// </summary>
        private const int MinSignalColumns = 2;  
        
        private LabAssistant.UI.SubscriberEdit editOffset;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label10;
        private LabAssistant.UI.SubscriberEdit editGain;
        private LabAssistant.UI.SubscriberGroup groupHeaterPulse;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
        private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
        private System.Windows.Forms.Label label5;
        private LabAssistant.UI.SubscriberEdit pulseDuration;
        private System.Windows.Forms.Label label2;
        private LabAssistant.UI.SubscriberEdit pulsePower;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel plotPanel;
        private GaltaVan.UI.Plots.PlotControl infoPlot;
        private System.Windows.Forms.Label label27;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;
        private GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.CurrentSignalsControl currentSignalsControl;
        private System.Windows.Forms.GroupBox groupCalibration;
        private System.Windows.Forms.GroupBox groupSignals;
        /// <summary>
        /// Starts empty so a control built with the parameterless constructor can still run
        /// UpdateSignalSize and Dispose; their loops then simply do nothing.
        /// </summary>
        private DeviceInterface[] deviceInterfaces = new DeviceInterface[0];
        private InteractiveGainAndOffsetCalculator interactiveGainAndOffsetCalculator;
        private GaltaVan.LabAssistant.UI.Plots.TablePlotter plotter;
        /// <summary>
        /// One DataSet per device holding its "heaterPulseData" and "heatFlowGainCalibrationData"
        /// sets under those keys, which the edits' DataSetKey paths such as "heaterPulseData.power"
        /// refer to. Stays null with the parameterless constructor.
        /// </summary>
        private DataSet[] formDataSets;
        /// <summary>
        /// Number of device columns currently shown; UpdateSignalSize keeps it between
        /// MinSignalColumns and the device count.
        /// </summary>
        private int nSignalColumns = MinSignalColumns;
        /// <summary>
        /// Free width to keep to the right of the calibration group, measured once after
        /// InitializeComponent. While it is still zero, OnResize skips resizing.
        /// </summary>
        private int groupsRightMargin;
        /// <summary>
        /// Parallel arrays indexed like deviceInterfaces, filled and subscribed in the constructor
        /// and unsubscribed in Dispose.
        /// </summary>
        private BooleanValue[] allowHeaterPulseValues, heaterRunningValues;
        private BooleanValue[] allowHeatFlowCalibValues, calibRunningValues;
        private TableValue[] signalTables;
        /// <summary>
        /// Combined states written by UpdateHeaterAndCalibrationButtons and read by the click
        /// handlers. They can lag the devices by one idle pass.
        /// </summary>
        private bool allowStartHeater;
        private bool allHeatersRunning;
        private bool allowStartCalibration;
        private System.Windows.Forms.Button bnCalibrateGain;
        private System.Windows.Forms.Button bnHeaterPulse;
        private bool allCalibrationsRunning;
        /// <summary>
        /// Makes OnShow and OnHide idempotent, so the plotter and calculator are started and
        /// stopped only once per visibility change.
        /// </summary>
        private bool isShown = false;
        private Subscriber subscriber;
        /// <summary>
        /// Set by subscriber callbacks and cleared by the idle handler, so a burst of value changes
        /// causes a single button refresh.
        /// </summary>
        private bool shouldUpdateHeaterAndCalibrationButtons;
        private System.Windows.Forms.ComboBox signalStabilityCombo;

        public MultiCalDeviceInterfaceControl()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // With the designer layout this is 670 - (484 + 180) = 6 pixels.
            this.groupsRightMargin = this.ClientSize.Width - this.groupCalibration.Right;
        }

        /// <summary>
        /// extractedHistoriesProviders may be null or hold null entries, but if given it must be at
        /// least as long as deviceInterfaces. Each device must supply a "signal" history and a
        /// "currentSignal" value. It must also supply "heaterPulseData" and
        /// "heatFlowGainCalibrationData" sets, each holding "allowStart" and "running".
        /// </summary>
        public MultiCalDeviceInterfaceControl(DeviceInterface[] deviceInterfaces, IExtractedHistoriesProvider[] extractedHistoriesProviders) : this()
        {
            this.deviceInterfaces = deviceInterfaces;

            String[] names = new String[deviceInterfaces.Length];
            signalTables = new TableValue[deviceInterfaces.Length];
            FloatValue[] currentSignals = new FloatValue[deviceInterfaces.Length];

            formDataSets = new DataSet[deviceInterfaces.Length];
            allowHeaterPulseValues = new BooleanValue[deviceInterfaces.Length];
            allowHeatFlowCalibValues = new BooleanValue[deviceInterfaces.Length];
            heaterRunningValues = new BooleanValue[deviceInterfaces.Length];
            calibRunningValues = new BooleanValue[deviceInterfaces.Length];

            subscriber = new Subscriber(this);

            plotter = new GaltaVan.LabAssistant.UI.Plots.TablePlotter(infoPlot, plotPanel, null, PlotterOptions.ClickableLegend | PlotterOptions.ShowLegend, TablePlotter.ExperimentState);
            UICommandManager.AddControlBar(plotPanel, new StaticCommandSet(new UICommand[] { LabAssistantCommand.SUBTRACT_OFFSET, LabAssistantCommand.DEFINE_GAIN }));
            // Suspended while entries are added and resumed once the loop has finished.
            plotter.suspend();

            for (int i = 0; i < deviceInterfaces.Length; i++)
            {
                names[i] = deviceInterfaces[i].ShortName;
                TableValue signalTable = null;
                // An extracted "signal" history, when one exists, takes precedence over the
                // device's own history.
                if ((extractedHistoriesProviders != null) && (extractedHistoriesProviders[i] != null))
                {
                    ExtractedHistory extractedHistory = extractedHistoriesProviders[i].GetExtractedHistory("signal");
                    if (extractedHistory != null)
                    {
                        signalTable = (TableValue) extractedHistory.HistoryValue;
                    }
                }

                if (signalTable == null)
                {
                    signalTable = (TableValue) deviceInterfaces[i].getHistory("signal");
                }
                
                signalTables[i] = signalTable;

                currentSignals[i] = (FloatValue) deviceInterfaces[i].getValue("currentSignal");

                // Each plot entry is labelled with the device's short name.
                TablePlotter.TablePlotEntry signalEntry = TablePlotter.ExtractSectionizedDefaultTablePlot(signalTable, names[i]);

                
                plotter.AddEntry(signalEntry);

                //
                // Form specific values
                //

                formDataSets[i] = new DataSet();
                DataSet heaterData = (DataSet) deviceInterfaces[i].getValue("heaterPulseData");
                allowHeaterPulseValues[i] = (BooleanValue) heaterData.getValue("allowStart");
                heaterRunningValues[i] = (BooleanValue) heaterData.getValue("running");
                // These subscriptions route every flag change to the shared Subscriber and are
                // removed again in Dispose.
                allowHeaterPulseValues[i].subscribe(subscriber);
                heaterRunningValues[i].subscribe(subscriber);

                DataSet heatFlowCalibData = (DataSet) deviceInterfaces[i].getValue("heatFlowGainCalibrationData");
                allowHeatFlowCalibValues[i] = (BooleanValue) heatFlowCalibData.getValue("allowStart");
                calibRunningValues[i] = (BooleanValue) heatFlowCalibData.getValue("running");
                allowHeatFlowCalibValues[i].subscribe(subscriber);
                calibRunningValues[i].subscribe(subscriber);

                formDataSets[i].addValue(heaterData, "heaterPulseData");
                formDataSets[i].addValue(heatFlowCalibData, "heatFlowGainCalibrationData");
            }

            plotter.resume();

            currentSignalsControl.SetSignalData(names, currentSignals, null, null);

            // The calculator keeps this control as its owner so it can read deviceInterfaces and
            // signalTables when the user picks a range.
            ManualGainAndOffsetCalculator gainAndOffsetCalculator = new ManualGainAndOffsetCalculator(this);

            interactiveGainAndOffsetCalculator = new InteractiveGainAndOffsetCalculator(plotter, gainAndOffsetCalculator);
            
            // Removed in Dispose. Button updates wait for idle rather than running inside value
            // callbacks.
            SafeApplication.Idle += new EventHandler(this.Application_Idle);
            // Sets the buttons right away instead of waiting for the first value change.
            this.UpdateHeaterAndCalibrationButtons();
            
            // Three stability levels plus a plain "none" string; the selection handler tells them
            // apart by type.
            signalStabilityCombo.Items.AddRange(new object[] {
                                                             new StabilityEntry(SignalConditionsLevel.Loose),
                                                             new StabilityEntry(SignalConditionsLevel.Medium),
                                                             new StabilityEntry(SignalConditionsLevel.Tight),
                                                             LabAssistantResources.GetDefaultString("none")
                                                         });
            // Index 1 is the Medium entry. Changing the selection raises SelectedIndexChanged, so
            // the Medium settings are pushed to the signals control straight away.
            signalStabilityCombo.SelectedIndex = 1;
            
            // Fits the column count to the device count and the current width.
            this.UpdateSignalSize();
        }

        /// <summary>
        /// Start is allowed only if every device allows it and none is running. "All running" needs
        /// every device running. For example, if only one of two heaters is running, the button
        /// shows the start text but is disabled. If both are running, it shows stop and is enabled.
        /// With no devices, all four flags stay true, so start is enabled.
        /// </summary>
        void UpdateHeaterAndCalibrationButtons()
        {
            allowStartHeater = true;
            allHeatersRunning = true;
            allowStartCalibration = true;
            allCalibrationsRunning = true;
            for (int i = 0; i < allowHeaterPulseValues.Length; i++)
            {
                // Once cleared, the flag stays false for the rest of the loop.
                if (allowStartHeater && !allowHeaterPulseValues[i].GetRaw())
                    allowStartHeater = false;

                if (!heaterRunningValues[i].GetRaw())
                {
                    allHeatersRunning = false;
                }
                else
                {
                    // Any running heater blocks a new start, even if that device still reports
                    // allowStart.
                    allowStartHeater = false;
                }


                if (allowStartCalibration && !allowHeatFlowCalibValues[i].GetRaw())
                    allowStartCalibration = false;

                if (!calibRunningValues[i].GetRaw())
                {
                    allCalibrationsRunning = false;
                }
                else
                {
                    allowStartCalibration = false;
                }
            }

            // Start wins when it is allowed. Otherwise stop is offered only when every device is
            // running, and mixed states leave the button disabled.
            if (allowStartHeater)
            {
                bnHeaterPulse.Text = LabAssistantResources.GetDefaultString("startHeaterPulse");
                bnHeaterPulse.Enabled = true;
            }
            else
            {
                if (allHeatersRunning)
                {
                    bnHeaterPulse.Text = LabAssistantResources.GetDefaultString("stopHeaterPulse");
                    bnHeaterPulse.Enabled = true;
                }
                else
                {
                    bnHeaterPulse.Text = LabAssistantResources.GetDefaultString("startHeaterPulse");
                    bnHeaterPulse.Enabled = false;
                }
            }

            if (allowStartCalibration)
            {
                bnCalibrateGain.Text = LabAssistantResources.GetDefaultString("performGainCalibration");
                bnCalibrateGain.Enabled = true;
            }
            else
            {
                if (allCalibrationsRunning)
                {
                    bnCalibrateGain.Text = LabAssistantResources.GetDefaultString("abortGainCalibration");
                    bnCalibrateGain.Enabled = true;
                }
                else
                {
                    bnCalibrateGain.Text = LabAssistantResources.GetDefaultString("performGainCalibration");
                    bnCalibrateGain.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Applies at most one button refresh per idle pass, however many subscribed values changed
        /// in between.
        /// </summary>
        void Application_Idle(object source, EventArgs e)
        {
            if (shouldUpdateHeaterAndCalibrationButtons)
            {
                shouldUpdateHeaterAndCalibrationButtons = false;
                UpdateHeaterAndCalibrationButtons();
            }
        }

        /// <summary>
        /// Repeated OnShow calls without an OnHide have no effect.
        /// </summary>
        void IDisplayStateListener.OnShow() 
        {
            if (!isShown)
            {
                isShown = true;
                plotter.Start();
                interactiveGainAndOffsetCalculator.Start();
            }
        }

        void IDisplayStateListener.OnHide() 
        {
            if (isShown)
            {
                isShown = false;
                // Stops in the reverse order of OnShow.
                interactiveGainAndOffsetCalculator.Stop();
                plotter.Stop();
            }
        }

        #region IMultiDataSetProvider Members

        /// <summary>
        /// Returns the per-device sets built in the constructor, or null for a control made with
        /// the parameterless constructor.
        /// </summary>
        DataSet[] IMultiDataSetProvider.GetDataSets()
        {
            return formDataSets;
        }

        #endregion

        /// <summary>
        /// Free width is the space to the right of the calibration group. The method shrinks or
        /// grows the signals control one ColumnWidth at a time, then moves the two right-hand
        /// groups by the net change. For example, with ColumnWidth 80, margin 6, four devices, two
        /// columns and 180 free pixels, it grows to three columns (100 left) and then four (20
        /// left). It then stops at the device count, widening groupSignals by 160 and shifting both
        /// groups right by 160.
        /// </summary>
        void UpdateSignalSize()
        {

            int loosedWidth = this.ClientSize.Width - groupCalibration.Right;

            int oldSignalWidth = this.currentSignalsControl.Width;
            // Shrinks while above the minimum and either the margin is not met or there are more
            // columns than devices.
            while (nSignalColumns > MinSignalColumns && ((loosedWidth < this.groupsRightMargin) || (nSignalColumns > deviceInterfaces.Length)))
            {
                int prevWidth = currentSignalsControl.Width;
                currentSignalsControl.Width -= currentSignalsControl.ColumnWidth;

                // If the control refused to get narrower, the loop breaks instead of spinning
                // forever.
                if (prevWidth > currentSignalsControl.Width)
                {
                    loosedWidth += prevWidth - currentSignalsControl.Width;

                    nSignalColumns--;
                }
                else
                    break;
            }

            // Grows only while a whole column plus the margin still fits and more devices remain
            // than columns.
            while ((loosedWidth >= this.groupsRightMargin + currentSignalsControl.ColumnWidth) && (nSignalColumns < deviceInterfaces.Length))
            {
                currentSignalsControl.Width += currentSignalsControl.ColumnWidth;
                loosedWidth -= currentSignalsControl.ColumnWidth;
                nSignalColumns++;
            }

            int signalWidthChange = currentSignalsControl.Width - oldSignalWidth;

            groupSignals.Width += signalWidthChange;

            // Keeps the calibration and heater groups just to the right of the resized signals
            // group.
            groupCalibration.Left += signalWidthChange;
            groupHeaterPulse.Left += signalWidthChange;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Skips resizing while InitializeComponent sets the size, before the margin has been
            // measured.
            if (this.groupsRightMargin != 0)
                UpdateSignalSize();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try {
                if (disposing)
                {
                    if (deviceInterfaces != null)
                    {
                        // A new delegate for the same method and target removes the earlier
                        // subscription, because delegate equality compares target and method.
                        SafeApplication.Idle -= new EventHandler(this.Application_Idle);
                        for (int i = 0; i < deviceInterfaces.Length; i++)
                        {
                            allowHeaterPulseValues[i].unSubscribe(subscriber);
                            allowHeatFlowCalibValues[i].unSubscribe(subscriber);
                            heaterRunningValues[i].unSubscribe(subscriber);
                            calibRunningValues[i].unSubscribe(subscriber);
                        }
                    }
                    if(components != null)
                    {
                        components.Dispose();
                    }
                }
            } catch (Exception ex) {
               // Cleanup failures are reported rather than thrown, so base.Dispose still runs.
               GaltaVan.LabAssistant.Devices.DeviceExceptionManager.DisposeFailed(ex);
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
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

            this.taggedRadioButton2.Text = "B";
            this.taggedRadioButton2.Tag = (int)1;
            // 
            // taggedRadioButton1
            // 
            this.taggedRadioButton1.Checked = true;
            this.taggedRadioButton1.Location = new System.Drawing.Point(80, 64);
            this.taggedRadioButton1.Name = "taggedRadioButton1";
            this.taggedRadioButton1.Size = new System.Drawing.Size(50, 16);
            this.taggedRadioButton1.TabIndex = 6;

            this.taggedRadioButton1.TabStop = true;
            this.taggedRadioButton1.Text = "A";
            this.taggedRadioButton1.Tag = (int)0;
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
            this.currentSignalsControl.TabIndex = 0x1c;
            // 
            // signalStabilityCombo
            // 
            this.signalStabilityCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.signalStabilityCombo.Location = new System.Drawing.Point(140, 16);
            this.signalStabilityCombo.Name = "signalStabilityCombo";
            this.signalStabilityCombo.Size = new System.Drawing.Size(121, 21);
            this.signalStabilityCombo.TabIndex = 0x1b;
            this.signalStabilityCombo.SelectedIndexChanged += new System.EventHandler(this.signalStabilityCombo_SelectedIndexChanged);
            // 
            // label27
            // 
            this.label27.Location = new System.Drawing.Point(10, 20);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(126, 23);
            this.label27.TabIndex = 0x1a;
            this.label27.Text = "Indicate signal stability:";
            // 
            // plotPanel
            // 
            this.plotPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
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
            this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Xt;
            this.infoPlot.Size = new System.Drawing.Size(654, 294);
            this.infoPlot.TabIndex = 8;
            this.infoPlot.TickTextColor = System.Drawing.Color.White;
            this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
            // 
            // MultiCalDeviceInterfaceControl
            // 
            this.Controls.Add(this.plotPanel);
            this.Controls.Add(this.groupSignals);
            this.Controls.Add(this.groupCalibration);
            this.Controls.Add(this.groupHeaterPulse);
            this.Name = "MultiCalDeviceInterfaceControl";
            this.Size = new System.Drawing.Size(670, 452);
            this.groupCalibration.ResumeLayout(false);
            this.groupHeaterPulse.ResumeLayout(false);
            this.groupSignals.ResumeLayout(false);
            this.plotPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Uses the combined flags from the last idle refresh. When every heater is running, the
        /// click aborts all of them. Otherwise it starts a pulse on each device, but only if
        /// starting is allowed and power, duration and side are all defined.
        /// </summary>
        private void bnStaticCalibration_Click(object sender, System.EventArgs e)
        {
            if (!allHeatersRunning)
            {
                // The side comes from the radio group's value, whose radio buttons carry tags 0
                // and 1, and is cast to CalibrationHeater.
                if (allowStartHeater && !groupHeaterPulse.Undefined && !pulsePower.Undefined && !pulseDuration.Undefined)
                {
                    for (int i = 0; i < deviceInterfaces.Length; i++)
                    {
                        ((IHeaterPulseInterface)deviceInterfaces[i]).StartHeaterPulse(pulsePower.Value, pulseDuration.Value, (CalibrationHeater) groupHeaterPulse.Value, null);
                    }
                }
            }
            else
            {
                // Only reached when every heater is running, which is the same case where the
                // button shows the stop text.
                for (int j = 0; j < deviceInterfaces.Length; j++)
                {
                    ((IHeaterPulseInterface)deviceInterfaces[j]).AbortHeaterPulse();
                }
            }
        }

        /// <summary>
        /// Same pattern as the heater button: aborts on every device when all calibrations are
        /// running, and otherwise starts on every device only if all allow it and none is running.
        /// </summary>
        private void bnCalibrateGain_Click(object sender, System.EventArgs e)
        {
            if (!allCalibrationsRunning)
            {
                if (allowStartCalibration)
                {
                    for (int i = 0; i < deviceInterfaces.Length; i++)
                    {
                        ((IHeatFlowGainCalibrationInterface)deviceInterfaces[i]).StartHeatFlowGainCalibration();
                    }
                }
            }
            else
            {
                for (int j = 0; j < deviceInterfaces.Length; j++)
                {
                    ((IHeatFlowGainCalibrationInterface)deviceInterfaces[j]).AbortHeatFlowGainCalibration();
                }
            }
        }

        /// <summary>
        /// Merges each device's settings for the chosen level. A field keeps the first device's
        /// value only if every device agrees; otherwise it becomes Undefined and stays so. For
        /// example, MaxSlope values of 0.5, 0.5 and 0.7 give Undefined, while 0.5 on all three
        /// gives 0.5. Choosing "none" clears the conditions data.
        /// </summary>
        private void signalStabilityCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (signalStabilityCombo.SelectedItem is StabilityEntry)
            {
                SignalConditionsLevel level = ((StabilityEntry) signalStabilityCombo.SelectedItem).Level;
                DoubleEx maxStdDevSelected = DoubleEx.Undefined;
                DoubleEx initialMaxSlopeSelected = DoubleEx.Undefined;
                DoubleEx maxSlopeSelected = DoubleEx.Undefined;
                DoubleEx fitWindowLengthSelected = DoubleEx.Undefined;

                for (int i = 0; i < deviceInterfaces.Length; i++)
                {
                    DeviceInterface deviceInterface = deviceInterfaces[i];
                    SignalConditionsSettings settings = ((ISignalConditionsProvider)deviceInterface).GetSignalConditionsSettings(level);
                    if (i == 0)
                    {
                        maxStdDevSelected = settings.MaxStdDeviation;
                        initialMaxSlopeSelected = settings.InitialMaxSlope;
                        maxSlopeSelected = settings.MaxSlope;
                        fitWindowLengthSelected = settings.FitWindowLength;
                    }
                    else
                    {
                        // An already Undefined field is not Valid, so later devices cannot bring
                        // it back.
                        if (maxStdDevSelected.Valid && maxStdDevSelected != settings.MaxStdDeviation)
                            maxStdDevSelected = DoubleEx.Undefined;
                        
                        if (initialMaxSlopeSelected.Valid && initialMaxSlopeSelected != settings.InitialMaxSlope)
                            initialMaxSlopeSelected = DoubleEx.Undefined;
                        
                        if (maxSlopeSelected.Valid && maxSlopeSelected != settings.MaxSlope)
                            maxSlopeSelected = DoubleEx.Undefined;
                        
                        if (fitWindowLengthSelected.Valid && fitWindowLengthSelected != settings.FitWindowLength)
                            fitWindowLengthSelected = DoubleEx.Undefined;
                    }
                }

                SignalConditionsSettings signalConditionsSettingsSelected = new SignalConditionsSettings(initialMaxSlopeSelected, maxSlopeSelected, maxStdDevSelected, fitWindowLengthSelected);
                currentSignalsControl.SetSignalConditionsData(signalTables, signalConditionsSettingsSelected);
            }
            else
            {
                currentSignalsControl.SetSignalConditionsData(null, null);
            }
        }

        #region Private classes

        /// <summary>
        /// Combo item for one stability level; ToString supplies the localized text the combo
        /// displays.
        /// </summary>
        class StabilityEntry
        {
            SignalConditionsLevel level;
            internal StabilityEntry(SignalConditionsLevel level)
            {
                this.level = level;
            }

            internal SignalConditionsLevel Level
            {
                get {return level;}
            }

            public override string ToString()
            {
                switch (level)
                {
                    case SignalConditionsLevel.Loose:
                        return LabAssistantResources.GetDefaultString("loose");
                    case SignalConditionsLevel.Medium:
                        return LabAssistantResources.GetDefaultString("medium");
                    case SignalConditionsLevel.Tight:
                        return LabAssistantResources.GetDefaultString("tight");
                    default:
                        // Only the three levels added to the combo can be displayed; any other
                        // level throws.
                        throw new InvalidOperationException("Illegal level in StabilityEntry");
                }
            }
        }
        
        /// <summary>
        /// Receives the flag value changes; only valueChanged acts, by asking for a button refresh
        /// on the next idle pass.
        /// </summary>
        class Subscriber : ValueSubscriber, IEventListener
        {
            MultiCalDeviceInterfaceControl owner;

            internal Subscriber(MultiCalDeviceInterfaceControl owner)
            {
                this.owner = owner;
                
            }

            public void initialValue(Value value)
            {
                
            }

            public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time)
            {
                
            }

            public void valueChanged(Value value, ValueChange change, AbsTime time)
            {
                // Only raises the flag; UpdateHeaterAndCalibrationButtons runs later from
                // Application_Idle.
                owner.shouldUpdateHeaterAndCalibrationButtons = true;
            }
        }



        /// <summary>
        /// Callback target for the interactive gain/offset tool. It applies each user-selected time
        /// range to every device through the owner's arrays.
        /// </summary>
        class ManualGainAndOffsetCalculator : IManualGainAndOffsetCalculator
        {
            MultiCalDeviceInterfaceControl owner;

            internal ManualGainAndOffsetCalculator(MultiCalDeviceInterfaceControl owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// For each device, averages the "heatFlow" column of its signal table over "time" from
            /// `from` to `to` and sets that average as the device's offset. A device whose average
            /// fails is skipped without affecting the others.
            /// </summary>
            public void CalculateAndSetOffset(double from, double to)
            {
                for (int i = 0; i < owner.deviceInterfaces.Length; i++)
                {
                    TableValue signal = owner.signalTables[i];
                    GaltaVan.LabAssistant.Analysis.Integrator integrator = new GaltaVan.LabAssistant.Analysis.Integrator(signal, "heatFlow", "time");

                    try
                    {
                        double avg = integrator.calculateAverage(from, to);

                        ((IDefineOffsetInterface) owner.deviceInterfaces[i]).setOffset(avg, true);
                    }
                    catch (StdMath.CalculationFailedException) {}
                }

                
            }

            /// <summary>
            /// Like CalculateAndSetOffset, but passes each device's average together with the
            /// expected signal to defineGain.
            /// </summary>
            public void CalculateAndSetGain(double from, double to, double expectedSignal)
            {
                for (int i = 0; i < owner.deviceInterfaces.Length; i++)
                {
                    TableValue signal = owner.signalTables[i];
                    GaltaVan.LabAssistant.Analysis.Integrator integrator = new GaltaVan.LabAssistant.Analysis.Integrator(signal, "heatFlow", "time");

                    try
                    {
                        double avg = integrator.calculateAverage(from, to);

                        ((IDefineGainInterface) owner.deviceInterfaces[i]).defineGain(avg, expectedSignal);
                    }
                    catch (StdMath.CalculationFailedException) {}
                }
            }

            /// <summary>
            /// Returns the heater output only if every device reports the same value, and Undefined
            /// otherwise. For example, 10, 10 and 12 give Undefined. Requires at least one device,
            /// since it reads index 0 first.
            /// </summary>
            public DoubleEx GetCommonOutputPower()
            {
                DoubleEx outputPower = ((IHeaterPulseInterface) owner.deviceInterfaces[0]).GetCurrentHeaterOutput();

                // Stops early once the result is Undefined, because no later device can change it.
                for (int i = 1; (i < owner.deviceInterfaces.Length) && outputPower.Valid; i++)
                {
                    DoubleEx otherOutputPower = ((IHeaterPulseInterface) owner.deviceInterfaces[i]).GetCurrentHeaterOutput();
                    if (otherOutputPower != outputPower)
                        outputPower = DoubleEx.Undefined;
                }

                return outputPower;
            }
        }
        #endregion
    }
}
