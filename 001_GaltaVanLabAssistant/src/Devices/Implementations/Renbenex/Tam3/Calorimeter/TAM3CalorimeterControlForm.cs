/*
 * Builds and runs a window for one calorimeter device: a live plot of its signal (plus pressure
 * channels when the device has those sensors), heater-pulse controls, measurement-principle
 * selection, gain and dynamic calibration buttons, and gain-selection settings. The constructor
 * lays out the controls, builds the plot, reads the device's state flags and fills the heater
 * list. OnShow and OnHide attach and detach the flag subscriptions, the one-second timer and the
 * main-thread marshaller, so the form follows the device only while it is shown. A change on any
 * state flag goes through CalibrationListener into updateSettingsButtons. That method relabels
 * buttons between start and abort and stores what each button means in boolean fields, which the
 * click handlers read. UpdateSecurityUI adds or removes the advanced and command-interface tab
 * pages whenever the user level or the cache permissions change.
 */
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using System;
using System.Collections;
using System.Reflection;
using CalorimeterMeasurementType = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.TAM3CalorimeterMeasurementType;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {

    /// <summary>
    /// The form is the IValueProvider, display-state listener and UI-command listener for one
    /// device. Most controls are bound to device data by dotted DataSetKey paths set in
    /// InitializeComponent. The code here adds lifecycle handling, state-driven enabling and the
    /// actions behind the buttons.
    /// </summary>
    public class TAM3CalorimeterControlForm : System.Windows.Forms.Form, GaltaVan.DataSets.IValueProvider, GaltaVan.UI.IDisplayStateListener, GaltaVan.UI.IUICommandListener {
        /// <summary>
        /// Holds the tab pages that UpdateSecurityUI adds for expert users, so it can dispose all
        /// of them together and clear the list when that access is withdrawn.
        /// </summary>
        private System.Collections.ArrayList advancedPages = new System.Collections.ArrayList();
        /// <summary>
        /// Default length of the time-axis range. The constructor converts it to DoubleEx and hands
        /// it to the plotter.
        /// </summary>
        private const double TIME_AXIS_RANGE = 3600;
        
        private TAM3CalorimeterDevice device;
        /// <summary>
        /// Cached view of the device. It supplies the permission and Peltier events, the Peltier
        /// state, the localized history names and the values that GetValue and calibrateGainClick
        /// look up.
        /// </summary>
        private CalorimeterDeviceCache deviceCache;
        private GaltaVan.LabAssistant.UI.Plots.TablePlotter infoPlotter;
        private System.Windows.Forms.TabPage commandInterfacePage;
        private System.Windows.Forms.TabPage supervisorCommandPage;

        /// <summary>
        /// Records whether the additional-data and advanced-settings pages are currently in the tab
        /// control. Checking it keeps repeated UpdateSecurityUI calls from adding a second copy or
        /// disposing pages twice.
        /// </summary>
        private bool m_isShowingAdvancedPages = false;
        
        /// <summary>
        /// Created with an interval of 1000 and updateTimer_Tick as its handler. It is enabled only
        /// between OnShow and OnHide, and switched off again in Dispose.
        /// </summary>
        private GaltaVan.Util.ITimer updateTimer;
        /// <summary>
        /// The tick handler reads and writes label properties only through this marshaller. While
        /// it is disabled, those calls raise MainThreadMarshallerDisabledException, which the tick
        /// handler swallows.
        /// </summary>
        private GaltaVan.LabAssistant.UI.MainThreadMarshaller mainThreadMarshaller;

        /// <summary>
        /// Device state flags, each fetched once by path in the constructor. While the form is
        /// shown, the first six are watched through calibrationListener and the short-circuit flag
        /// through its own ValueChanged handler.
        /// </summary>
        private GaltaVan.DataSets.BooleanValue isPerformingHeaterPulseValue;
        private GaltaVan.DataSets.BooleanValue isCalibratingGainValue;
        private GaltaVan.DataSets.BooleanValue isCalibratingRawDynValue;
        private GaltaVan.DataSets.BooleanValue isCalibratingHeaterValue;
        private GaltaVan.DataSets.BooleanValue isCalibratingGainRatioValue;
        private GaltaVan.DataSets.BooleanValue isVacantValue;
        private GaltaVan.DataSets.BooleanValue isPerformingShortCircuit;
        
        /// <summary>
        /// True while the pulse button is in stop mode. setPulseButton writes it and
        /// startCalibration_click reads it to choose between aborting and starting.
        /// </summary>
        private bool buttonMeansStopHeaterPulse = false;
        
        /// <summary>
        /// One listener instance serves all six watched flags. OnHide passes this same instance to
        /// unSubscribe.
        /// </summary>
        private CalibrationListener calibrationListener;

        private GaltaVan.UI.Plots.PlotControl infoPlot;

        /// <summary>
        /// Combines the info plot with ManualGainAndOffsetCalculator for interactive offset and
        /// gain definition. It is started in OnShow and stopped in OnHide.
        /// </summary>
        private InteractiveGainAndOffsetCalculator gainAndOffsetCalculator;

        private System.Windows.Forms.Label label3;
        private SubscriberComboBox comboCalibrationHeater;
        private System.Windows.Forms.GroupBox groupBox2;
        private SubscriberEdit subscriberEdit2;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label10;
        private SubscriberDateTimeLabel subscriberDateTimeLabel3;
        private System.Windows.Forms.Label label11;
        private SubscriberEdit subscriberEdit5;
        private System.Windows.Forms.Panel panelHeatflow;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label2;
        private SubscriberDateTimeLabel subscriberDateTimeLabel1;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.GroupBox groupBox4;
        private SubscriberEdit subscriberEdit3;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label17;
        private SubscriberDateTimeLabel subscriberDateTimeLabel4;
        private System.Windows.Forms.Label label18;
        private SubscriberEdit subscriberEdit4;
        private System.Windows.Forms.Button buttonCalibrateGainHeatflow;
        private System.Windows.Forms.Button buttonCalibrateFullDynamics;
        private System.Windows.Forms.Button buttonCalibrateTimeConstants;
        private System.Windows.Forms.Button buttonCalibrateGainFeedback;
        /// <summary>
        /// Set and cleared by OnShow and OnHide. Testing it first means a repeated show or hide
        /// call does nothing.
        /// </summary>
        private bool isShown;
        /// <summary>
        /// Shared by both dynamic-calibration buttons. While a raw dynamics calibration runs,
        /// either button aborts it.
        /// </summary>
        private bool calibrateDynamicsButtonMeansAbort = false;
        private FormattedEdit editWouldBePower;
        private System.Windows.Forms.TabPage tabPage1;
        private SubscriberGroup subscriberGroup3;
        private TaggedRadioButton taggedRadioButton12;
        private TaggedRadioButton taggedRadioButton11;
        private System.Windows.Forms.Button buttonSetGainSelector;
        private SubscriberGroup groupGainSelector;
        private TaggedRadioButton taggedRadioButton7;
        private TaggedRadioButton taggedRadioButton4;
        private System.Windows.Forms.Button buttonToggleActiveHeatsinkControl;
        /// <summary>
        /// True while a gain calibration is running, so calibrateGainClick aborts the calibration
        /// instead of starting one.
        /// </summary>
        private bool calibrateGainButtonMeansAbort = false;
        private TaggedRadioButton taggedRadioButton22;
        private System.Windows.Forms.Label label19;
        private SubscriberGroup subscriberGroup6;
        private System.Windows.Forms.Label label20;
        private TaggedRadioButton taggedRadioButton20;
        private System.Windows.Forms.Button buttonSetGainCalibrationSettings;
        private TaggedRadioButton radioUsePulseCurrent;
        private TaggedRadioButton radioUsePulseSet;
        private SubscriberEdit editGainCalibrationPowerCurrent;
        private SubscriberEdit editGainCalibrationPowerSet;
        private SubscriberGroup groupGainCalibrationSettingsSet;
        private System.Windows.Forms.Label labelGainCalTimeRemaining;
        private System.Windows.Forms.Label labelGainCalTimeRemainingLabel;
        private System.Windows.Forms.Label labelPulseTimeRemaining;
        private System.Windows.Forms.Label labelPulseTimeRemainingLabel;
        private System.Windows.Forms.Panel panelShortCircuit;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Button buttonEditDynCorrTimeConstants;
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage infoPage;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel infoPanel;
        private CalorimeterSignalControl calorimeterSignalControl;
        private SubscriberGroup measurementType;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Button startCalibration;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label12;
        private SubscriberEdit power;
        private SubscriberEdit duration;
        private System.Windows.Forms.Panel panelDynamicCorrection;
        private System.Windows.Forms.Panel panelFeedback;
        private System.Windows.Forms.GroupBox groupBox3;
        private RichTextLabel richTextLabel4;
        private TaggedRadioButton radioCurrHeatFlow;
        private TaggedRadioButton radioHeatFlow;
        private SubscriberEdit subscriberEdit7;
        private System.Windows.Forms.Label label41;
        private RichTextLabel richTextLabel2;
        private SubscriberGroup subscriberGroup2;
        private TaggedRadioButton radioDynCorr;
        private SubscriberGroup subscriberGroup4;
        private SubscriberEdit counterPower;
        private System.Windows.Forms.Label label44;
        private SubscriberEdit subscriberEdit6;
        private TaggedRadioButton radioFeedback;
        private System.Windows.Forms.Button setCounterPowerButton;
        private System.Windows.Forms.Button setMeasurementType;
        private SubscriberGroup currentMeasurementType;
        private TaggedRadioButton radioCurrFeedback;
        private TaggedRadioButton radioCurrDynCorr;
        private System.Windows.Forms.Label label5;
        private SubscriberDateTimeLabel subscriberDateTimeLabel2;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private SubscriberEdit subscriberEdit8;
        private SubscriberEdit subscriberEdit9;
        private SubscriberEdit subscriberEdit10;

        /// <summary>
        /// Order matters here. InitializeComponent must run first because every later step uses its
        /// controls, and the device and cache casts fail with InvalidCastException if a different
        /// device or cache type is passed in. The timer is created but not enabled; OnShow does
        /// that.
        /// </summary>
        public TAM3CalorimeterControlForm(GaltaVan.LabAssistant.Devices.Device device) {
            this.InitializeComponent();

            this.device = (TAM3CalorimeterDevice)device;

            this.deviceCache = (CalorimeterDeviceCache)GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(this.device);

            // Replaces the radio tags from the layout code with the measurement-type enum values.
            // A group's Value then equals a TAM3CalorimeterMeasurementType, which
            // setMeasurementType_click casts directly. Each chained assignment gives the set-radio
            // and the current-radio the same tag.
            this.radioFeedback.Tag = this.radioCurrFeedback.Tag = (int)CalorimeterMeasurementType.Feedback;
            this.radioDynCorr.Tag = this.radioCurrDynCorr.Tag = (int)CalorimeterMeasurementType.DynamicCorrection;
            this.radioHeatFlow.Tag = this.radioCurrHeatFlow.Tag = (int)CalorimeterMeasurementType.HeatFlow;

            this.updateTimer = new GaltaVan.Util.VanillaTimer(new EventHandler(updateTimer_Tick), 1000);
            this.mainThreadMarshaller = new GaltaVan.LabAssistant.UI.MainThreadMarshaller();

            this.calibrationListener = new CalibrationListener(this);

            // The window title comes from the device passed in, read through the parameter rather
            // than the cast field.
            this.Text = device.Name;

            bool hasPressureSensor = this.device.HasPressureSensor;
            bool hasAmpouleSensor = this.device.HasAmpoulePressureSensor;
            bool hasAnySensor = hasPressureSensor || hasAmpouleSensor;

            // The info panel holding the current-signal readout goes to the plotter only when at
            // least one pressure sensor exists; otherwise null is passed.
            System.Windows.Forms.Control infoPanelToInclude = null;
            if (hasAnySensor) {
                infoPanelToInclude = this.infoPanel;
            }

            // The plotter draws into infoPlot on the Overview page, with chart, zoom, scale,
            // snapshot and gain-command options combined as flags.
            infoPlotter = new GaltaVan.LabAssistant.UI.Plots.TablePlotter(
                infoPlot, this.infoPage, infoPanelToInclude,
                (GaltaVan.LabAssistant.UI.Plots.PlotterOptions.ChartMenu
                | GaltaVan.LabAssistant.UI.Plots.PlotterOptions.SimpleZoom
                | GaltaVan.LabAssistant.UI.Plots.PlotterOptions.ScalesMenu
                | GaltaVan.LabAssistant.UI.Plots.PlotterOptions.SnapshotMenuItem
                | GaltaVan.LabAssistant.UI.Plots.PlotterOptions.AddGainCommands),
                GaltaVan.LabAssistant.UI.Plots.TablePlotter.DeviceViewerState);

            GaltaVan.UI.UICommand[] infoCmds = new GaltaVan.UI.UICommand[] {
                GaltaVan.LabAssistant.UI.LabAssistantCommand.SUBTRACT_OFFSET,
                GaltaVan.LabAssistant.UI.LabAssistantCommand.DEFINE_GAIN };
            // Adds a control bar to the Overview page that offers only the subtract-offset and
            // define-gain commands.
            GaltaVan.UI.UICommandManager.AddControlBar(this.infoPage, new GaltaVan.UI.StaticCommandSet(infoCmds));
            
            infoPlotter.DefaultTimeAxisRangeLength = (GaltaVan.Util.DoubleEx)TIME_AXIS_RANGE;

            try {
                GaltaVan.LabAssistant.Devices.DeviceRootReference rootRef
                    = GaltaVan.LabAssistant.Devices.DeviceRootReference.GetRootReference(device);

                // Each plot entry is a RootedValue: the device root reference plus a history key,
                // labelled with the cache's localized name for that key. The signal entry is
                // always attempted first.
                string dataSetKey = "signal";
                string name = this.deviceCache.GetHistoryLocalizedName(dataSetKey);
                GaltaVan.DataSets.RootedValue signal
                    = new GaltaVan.DataSets.RootedValue(rootRef, dataSetKey, name);

                GaltaVan.LabAssistant.UI.Plots.TablePlotter.TablePlotEntry signalEntry
                    = GaltaVan.LabAssistant.UI.Plots.TablePlotter.ExtractDefaultTablePlot(
                    signal, name);
                infoPlotter.AddEntry(signalEntry);

                if (hasPressureSensor) {
                    dataSetKey = "pressure";
                    name = this.deviceCache.GetHistoryLocalizedName(dataSetKey);
                    GaltaVan.DataSets.RootedValue pressure
                        = new GaltaVan.DataSets.RootedValue(rootRef, dataSetKey, name);

                    GaltaVan.LabAssistant.UI.Plots.TablePlotter.TablePlotEntry pressureEntry
                        = GaltaVan.LabAssistant.UI.Plots.TablePlotter.ExtractDefaultTablePlot(
                        pressure, name);
                    // Pressure entries are added deselected, so only the signal entry starts out
                    // selected.
                    pressureEntry.Selected = false;
                    infoPlotter.AddEntry(pressureEntry);
                }

                if (hasAmpouleSensor) {
                    dataSetKey = "ampoulePressure";
                    name = this.deviceCache.GetHistoryLocalizedName(dataSetKey);
                    GaltaVan.DataSets.RootedValue pressure
                        = new GaltaVan.DataSets.RootedValue(rootRef, dataSetKey, name);

                    GaltaVan.LabAssistant.UI.Plots.TablePlotter.TablePlotEntry pressureEntry
                        = GaltaVan.LabAssistant.UI.Plots.TablePlotter.ExtractDefaultTablePlot(
                        pressure, name);
                    // Same handling as the chamber pressure entry, for the ampoule pressure key.
                    pressureEntry.Selected = false;
                    infoPlotter.AddEntry(pressureEntry);
                }
            } catch (GaltaVan.DataSets.DataSetException) {
                // This means that the data set could not be found. Should probably not
                // happen, but anyway, if it does, the remaining entries are simply not plotted.
            }

            this.calorimeterSignalControl.Device = this.device;
            this.calorimeterSignalControl.IndicateSignalStability = SignalConditionsLevel.Good;

            // These two subscriptions last for the form's lifetime and are removed in Dispose,
            // unlike the show-time subscriptions.
            this.deviceCache.PermissionsChanged += new EventHandler(this.deviceCache_PermissionsChanged);
            LabAssistantSettings.UserLevelChanged += new System.EventHandler(this.LabAssistantSettings_UserLevelChanged);
            UpdateSecurityUI();

            // Each flag path must exist in the device data. A DataSetException stops the sequence
            // at the first missing path and is reported through Unexpected.exception.
            try {
                this.isPerformingHeaterPulseValue = (GaltaVan.DataSets.BooleanValue)this.device.GetValue(
                    "volatileData.publicData.stateData.isPerformingHeaterPulse");
                this.isCalibratingGainValue = (GaltaVan.DataSets.BooleanValue)this.device.GetValue(
                    "volatileData.publicData.stateData.isCalibratingGain");
                this.isCalibratingRawDynValue = (GaltaVan.DataSets.BooleanValue)this.device.GetValue(
                    "volatileData.publicData.stateData.isCalibratingRawDyn");
                this.isCalibratingHeaterValue = (GaltaVan.DataSets.BooleanValue)this.device.GetValue(
                    "volatileData.publicData.stateData.isCalibratingHeater");
                this.isCalibratingGainRatioValue = (GaltaVan.DataSets.BooleanValue)this.device.GetValue(
                    "volatileData.publicData.stateData.isCalibratingGainRatio");
                this.isVacantValue = (GaltaVan.DataSets.BooleanValue)this.device.GetValue(
                    "volatileData.publicData.stateData.isVacant");
                this.isPerformingShortCircuit = (GaltaVan.DataSets.BooleanValue)this.device.GetValue(
                    "volatileData.publicData.stateData.isPerformingInitialShortCircuit");
            } catch (GaltaVan.DataSets.DataSetException e) {
                GaltaVan.Util.Unexpected.exception(e);
            }

            // Heater choices are ids 0, 2 and 4 for every user, with 1 and 3 added only at TEXPERT
            // level or above. UpdateWouldBePower and startCalibration_click cast the selected id
            // to HeaterId. The list is built once here, so a later change of user level does not
            // rebuild it.
            System.Collections.ArrayList comboList = new System.Collections.ArrayList();
            comboList.Add(new GaltaVan.DataSets.EnumConstant(0, "A"));
            if (LabAssistantSettings.UserLevel >= LabAssistantSettings.TEXPERT)
                comboList.Add(new GaltaVan.DataSets.EnumConstant(1, "A External"));
            comboList.Add(new GaltaVan.DataSets.EnumConstant(2, "B"));
            if (LabAssistantSettings.UserLevel >= LabAssistantSettings.TEXPERT)
                comboList.Add(new GaltaVan.DataSets.EnumConstant(3, "B External"));
            comboList.Add(new GaltaVan.DataSets.EnumConstant(4, "External"));
            this.comboCalibrationHeater.setEnumConstants(
                (GaltaVan.DataSets.EnumConstant[])comboList.ToArray(typeof(GaltaVan.DataSets.EnumConstant)));

            // The manual calculator lets the interactive calculator call the device's offset, gain
            // and heater-output methods through this form.
            IManualGainAndOffsetCalculator manualCalc
                = new ManualGainAndOffsetCalculator(this);
            this.gainAndOffsetCalculator = new InteractiveGainAndOffsetCalculator(this.infoPlotter, manualCalc);

            // Button and panel state is set from the flags fetched above before the form is first
            // shown. OnShow repeats these calls.
            this.updateSettingsButtons();
            updateSettingsForm();

            // On a flow calorimeter, the heat-flow option is enabled and checked, and the heatsink
            // toggle is hidden.
            bool isFlowCal = (this.device.CalorimeterType == CalorimeterType.FlowCalorimeter);

            if (isFlowCal) {
                this.radioHeatFlow.Enabled = true;
                this.radioHeatFlow.Checked = true;
                
                this.buttonToggleActiveHeatsinkControl.Hide();
            }

            // The read-only current-type radios copy the enabled state of the matching set-type
            // radios.
            this.radioCurrDynCorr.Enabled = this.radioDynCorr.Enabled;
            this.radioCurrFeedback.Enabled = this.radioFeedback.Enabled;
        }

        internal System.ComponentModel.IContainer Components {
            get {
                return components;
            }
        }

        internal bool IsShown {
            get {
                return isShown;
            }
        }

        /// <summary>
        /// Two separate gates apply. A TEXPERT user with advanced-settings permission gets the
        /// additional-data and advanced-settings pages. Advanced-settings permission together with
        /// command-interface access gives the two RPC command pages. Each branch creates pages only
        /// when they are absent and disposes them only when present, so calling it again after any
        /// change is harmless.
        /// </summary>
        private void UpdateSecurityUI()
        {
          if ((LabAssistantSettings.UserLevel >= LabAssistantSettings.TEXPERT) &&
            deviceCache.CanChangeAdvancedSettings())
          {
            if (!m_isShowingAdvancedPages)
            {
              GaltaVan.LabAssistant.Devices.AdditionalDataForm addDataForm = 
                new GaltaVan.LabAssistant.Devices.AdditionalDataForm(
                GaltaVan.LabAssistant.Devices.DeviceRootReference.GetRootReference(this.device));
              // Each call registers one history table for the Additional data page. This list
              // decides which device channels the page offers.
              addDataForm.addTable("signal", "signal");
              addDataForm.addTable("rawAD", "rawAD");
              addDataForm.addTable("rawP", "rawSignal");
              addDataForm.addTable("filtP", "filteredP");
              addDataForm.addTable("corrP", "corrP");
              addDataForm.addTable("filtCorrP", "filtCorrP");
              addDataForm.addTable("rawA", "rawSignalSideA");
              addDataForm.addTable("rawB", "rawSignalSideB");
              addDataForm.addTable("uB", "uRawSideB");
              addDataForm.addTable("heater", "heater");
              addDataForm.addTable("P_A", "heaterA");
              addDataForm.addTable("P_B", "heaterB");
              addDataForm.addTable("DA_A", "heaterADA");
              addDataForm.addTable("DA_B", "heaterBDA");
              addDataForm.addTable("targetP", "targetP");
              addDataForm.addTable("feedback", "feedbackSignal");
              addDataForm.addTable("filtFeedback", "filteredFeedback");
              addDataForm.addTable("regQualMean", "regulationQualityMean");
              addDataForm.addTable("regQualStdDev", "regulationQualityStdDev");
              addDataForm.addTable("dynCorrFeed", "dynamicallyCorrectedFeedback");
              addDataForm.addTable("filtDynCorrFeed", "filteredDynamicallyCorrectedFeedback");
              addDataForm.addTable("uAInternal", "heaterFeedbackUAInternal");
              addDataForm.addTable("uAExternal", "heaterFeedbackUAExternal");
              addDataForm.addTable("uBInternal", "heaterFeedbackUBInternal");
              addDataForm.addTable("uBExternal", "heaterFeedbackUBExternal");
              addDataForm.addTable("uX", "heaterFeedbackUX");
              addDataForm.addTable("iRefA", "heaterFeedbackIRefA");
              addDataForm.addTable("iRefB", "heaterFeedbackIRefB");
              addDataForm.addTable("iRefX", "heaterFeedbackIRefX");
              addDataForm.addTable("uRef", "heaterFeedbackURef");
              addDataForm.addTable("uPeltier", "uPeltier");
              addDataForm.addTable("peltierDT", "peltierDT");
              addDataForm.addTable("peltierT", "peltierHeatsinkT");
              addDataForm.addTable("slackerT", "slackerT");
              addDataForm.addTable("daPeltier", "daPeltier");
              addDataForm.addTable("twitch", "twitchyness");
              addDataForm.addTable("uPressure", "uPressureSensor");
              addDataForm.addTable("pressure", "pressure");
              addDataForm.addTable("uAmPressure", "uAmpoulePressureSensor");
              addDataForm.addTable("amPressure", "ampoulePressure");
              addDataForm.addTable("heatsink", "heatsinkTemperature");
              addDataForm.addTable("tempA", "ampouleATemperature");
              addDataForm.addTable("tempB", "ampouleBTemperature");
              System.Windows.Forms.TabPage tabPage = new System.Windows.Forms.TabPage("Additional data");
              tabPage.Controls.Add(addDataForm);
              this.tabControl.Controls.Add(tabPage);
              // The page is added and visible right away, and remembered in advancedPages so it
              // can be disposed later.
              addDataForm.Visible = true;
              advancedPages.Add(tabPage);

              AdvancedAccessSelectorPage accessSelectorPage =
                new AdvancedAccessSelectorPage(device);
              System.Windows.Forms.TabPage accessTabPage = new System.Windows.Forms.TabPage("Advanced settings");
              accessTabPage.Controls.Add(accessSelectorPage);
              this.tabControl.Controls.Add(accessTabPage);
              accessSelectorPage.Visible = true;
              advancedPages.Add(accessTabPage);

              m_isShowingAdvancedPages = true;
            }
          }
          else
          {
            if (m_isShowingAdvancedPages)
            {
              // Disposing a TabPage also removes it from the tab control, so no separate Remove
              // call is made.
              foreach (System.Windows.Forms.TabPage tabPage in advancedPages)
                tabPage.Dispose();
              advancedPages.Clear();
              m_isShowingAdvancedPages = false;
            }
          }

          if (deviceCache.CanChangeAdvancedSettings() &&
            GaltaVan.LabAssistant.Devices.CommandInterfaceForm.doesUserHaveAccess())
          {
            // Each command page is stored in a field so later calls can tell whether it exists and
            // dispose it when access ends.
            if (this.commandInterfacePage == null)
            {
              this.commandInterfacePage =
                GaltaVan.LabAssistant.Devices.CommandInterfaceForm.AddTabPage(
                this.tabControl,
                this.device.GetCalorimeterRPCCommander(),
                GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                "commandInterface"));
            }
            if (this.supervisorCommandPage == null)
            {
              this.supervisorCommandPage =
                GaltaVan.LabAssistant.Devices.CommandInterfaceForm.AddTabPage(
                this.tabControl,
                this.device.GetSupervisorRPCCommander(),
                GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                "supervisorCommandInterface"));
            }
          }
          else
          {
            if (this.commandInterfacePage != null)
            {
              this.commandInterfacePage.Dispose();
              this.commandInterfacePage = null;
            }
            if (this.supervisorCommandPage != null)
            {
              this.supervisorCommandPage.Dispose();
              this.supervisorCommandPage = null;
            }
          }

          // The edit button for dynamic-correction time constants uses the same condition as the
          // advanced pages.
          this.buttonEditDynCorrTimeConstants.Visible = (LabAssistantSettings.UserLevel >= LabAssistantSettings.TEXPERT) &&
            deviceCache.CanChangeAdvancedSettings();
        }

        /// <summary>
        /// Returns null, instead of throwing, for a path the cache does not hold.
        /// </summary>
        public GaltaVan.DataSets.Value GetValue(string path) {
            if (this.deviceCache.HasValue(path)) {
                return this.deviceCache.GetValue(path);
            } else {
                return null;
            }
        }

        /// <summary>
        /// isShown is set first, so a failure part-way through is reported once and a second OnShow
        /// does not repeat the work. The marshaller is enabled before the timer because the tick
        /// handler needs it. Flag callbacks are wrapped in MainThreadListener so
        /// updateSettingsButtons runs on the UI thread. All derived UI is then refreshed, and one
        /// tick runs at once so the remaining-time labels are filled without waiting for the timer.
        /// </summary>
        void GaltaVan.UI.IDisplayStateListener.OnShow() {
            try {
                if (!this.isShown) {
                    this.isShown = true;

                    this.infoPlotter.Start();
                    this.mainThreadMarshaller.Enabled = true;
                    this.updateTimer.Enabled = true;

                    this.isPerformingHeaterPulseValue.subscribe(new GaltaVan.Util.Event.MainThreadListener(this.calibrationListener));
                    this.isCalibratingRawDynValue.subscribe(new GaltaVan.Util.Event.MainThreadListener(this.calibrationListener));
                    this.isCalibratingGainValue.subscribe(new GaltaVan.Util.Event.MainThreadListener(this.calibrationListener));
                    this.isCalibratingHeaterValue.subscribe(new GaltaVan.Util.Event.MainThreadListener(this.calibrationListener));
                    this.isCalibratingGainRatioValue.subscribe(new GaltaVan.Util.Event.MainThreadListener(this.calibrationListener));
                    this.isVacantValue.subscribe(new GaltaVan.Util.Event.MainThreadListener(this.calibrationListener));
                    // The short-circuit flag uses its own ValueChanged handler rather than
                    // calibrationListener, because it drives the short-circuit panel and not the
                    // buttons.
                    this.isPerformingShortCircuit.ValueChanged.AddMainThread(new GaltaVan.DataSets.ValueChangedEventHandler(device_isPerformingInitialShortCircuit_ValueChanged));

                    deviceCache.PeltierRegulatorEnabledChanged += new EventHandler(DeviceCache_PeltierRegulatorEnabledChanged);
                    deviceCache.PeltierModeChanged += new EventHandler(DeviceCache_PeltierModeChanged);

                    this.updateSettingsButtons();
                    updateSettingsForm();
                    UpdateWouldBePower();

                    UpdateHeatsinkControlToggle();
                    UpdateGainCalibrationSettings();

                    gainAndOffsetCalculator.Start();

                    UpdateShortCircuit();

                    updateTimer_Tick(null, EventArgs.Empty);

                    // In embedded mode, the device's green front-panel LED is lit while this form
                    // is shown.
                    if (LabAssistantCore.IsEmbedded) {
                        this.device.GreenFrontpanelLedLit = true;
                    }

                    // The flash background check is queued only once per form, on the first
                    // application idle after the first show.
                    if (!hasCheckedFlash) {
                      hasCheckedFlash = true;
                      GaltaVan.UI.SafeApplication.Idle += new System.EventHandler(ApplicationIdle_CheckFlash);
                    }
                }
            } catch (Exception e) {
                GaltaVan.LabAssistant.Devices.DeviceExceptionManager.OnShowFailed(e);
            }
        }

        private bool hasCheckedFlash = false;

        /// <summary>
        /// Reverses OnShow: stops the timer and marshaller, stops the calculator, detaches the
        /// Peltier events, unsubscribes the flag listeners and stops the plotter. In embedded mode
        /// it also turns off the green LED.
        /// </summary>
        void GaltaVan.UI.IDisplayStateListener.OnHide() {
            try {
                if (this.isShown) {
                    this.isShown = false;


                    this.mainThreadMarshaller.Enabled = false;
                    this.updateTimer.Enabled = false;

                    gainAndOffsetCalculator.Stop();

                    deviceCache.PeltierRegulatorEnabledChanged -= new EventHandler(DeviceCache_PeltierRegulatorEnabledChanged);
                    deviceCache.PeltierModeChanged -= new EventHandler(DeviceCache_PeltierModeChanged);

                    this.isPerformingHeaterPulseValue.unSubscribe(this.calibrationListener);
                    this.isCalibratingRawDynValue.unSubscribe(this.calibrationListener);
                    this.isCalibratingGainValue.unSubscribe(this.calibrationListener);
                    this.isCalibratingHeaterValue.unSubscribe(this.calibrationListener);
                    this.isCalibratingGainRatioValue.unSubscribe(this.calibrationListener);
                    this.isVacantValue.unSubscribe(this.calibrationListener);
                    this.isPerformingShortCircuit.ValueChanged.Remove(new GaltaVan.DataSets.ValueChangedEventHandler(device_isPerformingInitialShortCircuit_ValueChanged));

                    this.infoPlotter.Stop();

                    if (LabAssistantCore.IsEmbedded) {
                        this.device.GreenFrontpanelLedLit = false;
                    }
                }
            } catch (Exception e) {
                GaltaVan.LabAssistant.Devices.DeviceExceptionManager.OnHideFailed(e);
            }
        }

        /// <summary>
        /// The controls are copied into an array first because adding a control to a new parent
        /// removes it from the source collection. Moving pages while enumerating that collection
        /// would otherwise change it mid-iteration.
        /// </summary>
        private static void addTabPages(System.Windows.Forms.TabControl target,
                                        System.Windows.Forms.TabControl source) {
            System.Windows.Forms.Control[] pages =
                new System.Windows.Forms.Control[source.Controls.Count];
            source.Controls.CopyTo(pages, 0);
            target.Controls.AddRange(pages);
        }

        /// <summary>
        /// Turns off the timer and marshaller, then detaches from the static UserLevelChanged
        /// event. A static event keeps a reference to its subscribers, so without this the form
        /// would stay reachable after disposal.
        /// </summary>
        protected override void Dispose(bool disposing) {
            try {
                if (disposing) {
                    this.mainThreadMarshaller.Enabled = false;
                    this.updateTimer.Enabled = false;

                    LabAssistantSettings.UserLevelChanged -= new EventHandler(this.LabAssistantSettings_UserLevelChanged);
                    this.deviceCache.PermissionsChanged -= new EventHandler(this.deviceCache_PermissionsChanged);

                    if (components != null) {
                        components.Dispose();
                    }
                }
            } catch (Exception ex) {
                DeviceExceptionManager.DisposeFailed(ex);
                                        
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The handler removes itself before doing any work, so the flash check starts at most once
        /// even if it throws.
        /// </summary>
        void ApplicationIdle_CheckFlash(object sender, EventArgs e) {
            GaltaVan.UI.SafeApplication.Idle -= new System.EventHandler(ApplicationIdle_CheckFlash);
            try {
                FlashTransferForm.InitiateFlashBackgroundCheck(this.device, this);
            } catch (System.Exception ex) {
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }

        private System.Windows.Forms.Button buttonResetInitialShort;
        /// <summary>
        /// The short-circuit panel, with its reset button, is visible only while the device reports
        /// the initial short circuit in progress.
        /// </summary>
        private void UpdateShortCircuit() {
            bool performing = isPerformingShortCircuit.GetRaw();
            this.panelShortCircuit.Visible = performing;
        }

        private bool heatsinkToggleMeansActivate;
        /// <summary>
        /// The button text shows the action the next click will take. heatsinkToggleMeansActivate
        /// stores that action for the click handler. The button is enabled only in the two Three_*
        /// Peltier modes.
        /// </summary>
        private void UpdateHeatsinkControlToggle() {
            bool peltierEnabled = deviceCache.PeltierRegulatorEnabled;

            heatsinkToggleMeansActivate = !peltierEnabled;
            string buttonDesc = heatsinkToggleMeansActivate ? "Activate Heatsink Control" : "Deactivate Heatsink Control";

            buttonToggleActiveHeatsinkControl.Text = buttonDesc;
            PeltierMode mode = deviceCache.PeltierMode;
            bool atLeastThreeActive = mode == PeltierMode.Three_A_B ||
                           mode == PeltierMode.Three_B_A;
            buttonToggleActiveHeatsinkControl.Enabled = atLeastThreeActive;
        }
        private void DeviceCache_PeltierRegulatorEnabledChanged(object source, EventArgs e) {
            try {
                UpdateHeatsinkControlToggle();
            } catch (System.Exception ex) {
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }
        private void DeviceCache_PeltierModeChanged(object source, EventArgs e) {
            try {
                UpdateHeatsinkControlToggle();
            } catch (System.Exception ex) {
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }

        /// <summary>
        /// Shows the heater output predicted for the entered power. Example: the combo has no
        /// selection (-1) and the cached heater value is 2, so heater 2 is used with the power
        /// edit's value. Any missing input, an invalid prediction or an exception falls through to
        /// the final line, which leaves the field Undefined.
        /// </summary>
        private void UpdateWouldBePower() {
            try {
                if (!this.power.Undefined && !this.comboCalibrationHeater.Undefined) {
                    int heaterIdInt = this.comboCalibrationHeater.IntValue;
                    if (heaterIdInt < 0) {
                        // No heater selected in the combo box; fall back to the value held by the device.
                        GaltaVan.DataSets.IntegerValue value =
                            this.deviceCache.GetValue(this.comboCalibrationHeater.DataSetKey) as GaltaVan.DataSets.IntegerValue;
                        if (value != null && value.Get() != null) {
                            heaterIdInt = value.Get().intValue();
                        }
                    }
                    if (heaterIdInt >= 0) {
                        HeaterId heaterId = (HeaterId)heaterIdInt;
                        double power = this.power.Value;
                        GaltaVan.Util.DoubleEx predictedValue = this.device.PredictHeaterPulseOutput(heaterId, power);
                        if (predictedValue.Valid) {
                            this.editWouldBePower.Value = predictedValue.Value;
                            return;
                        }
                    }
                }
            } catch (System.Exception ex) {
                DeviceExceptionManager.UpdateFailed(ex);
            }
            this.editWouldBePower.Undefined = true;
        }

        /// <summary>
        /// Shows the panel that matches the device's measurement type: feedback for either feedback
        /// type, dynamic correction for the dynamically corrected type, and heat flow for the
        /// unregulated type. Since only one type is set, at most one panel is visible; any other
        /// type hides all three.
        /// </summary>
        private void updateSettingsForm() {
            try {
                GaltaVan.DataSets.IntegerValue measurementType =
                    (GaltaVan.DataSets.IntegerValue)this.device.GetValue(
                    "persistentData.publicData.measurementType");
                int measType = measurementType.GetRaw();

                this.panelFeedback.Visible =
                    (measType == (int)TAM3CalorimeterMeasurementType.AmplifiedFeedback) ||
                    (measType == (int)TAM3CalorimeterMeasurementType.PreAmplifiedFeedback);

                this.panelDynamicCorrection.Visible =
                    measType == (int)TAM3CalorimeterMeasurementType.DynamicallyCorrectedFeedback;

                this.panelHeatflow.Visible =
                    measType == (int)TAM3CalorimeterMeasurementType.Unregulated;
            } catch (System.Exception ex) {
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }

        /// <summary>
        /// true puts the pulse controls in idle mode (inputs editable, button starts a pulse).
        /// false locks the inputs and turns the button into a stop button.
        /// </summary>
        private void setPulseButton(bool startPulse) {
            this.comboCalibrationHeater.Enabled = startPulse;
            this.power.Enabled = startPulse;
            this.duration.Enabled = startPulse;

            this.startCalibration.Text = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                startPulse ? "tam3CalStartPulse" : "tam3CalStopPulse");
            this.buttonMeansStopHeaterPulse = !startPulse;
        }
        
        /// <summary>
        /// The pulse button stops a running pulse only when no calibration is running. For example,
        /// a pulse during a gain calibration leaves the button in start mode. Start actions also
        /// need the device vacant (isVacant true). The pulse also needs a defined power and a
        /// duration that is either defined or empty. The dynamic and gain buttons switch to abort
        /// mode while their calibration runs, and abort is never blocked by occupancy.
        /// </summary>
        private void updateSettingsButtons() {
            bool performingPulse = this.isPerformingHeaterPulseValue.GetRaw();
            bool performingRawDynCal = this.isCalibratingRawDynValue.GetRaw();
            bool performingGainCal = this.isCalibratingGainValue.GetRaw();
            bool performingHeaterCal = this.isCalibratingHeaterValue.GetRaw();
            bool performingGainRatioCal = this.isCalibratingGainRatioValue.GetRaw();
            bool isVacant = this.isVacantValue.GetRaw();
            bool userMisbehaving = !isVacant;

            // Any of the four calibration flags blocks treating the pulse button as a stop button.
            bool newCalPulsePossible = !(performingRawDynCal || performingGainCal || performingHeaterCal || performingGainRatioCal);

            bool heaterPulseButtonEnabled = false;
            if (performingPulse && newCalPulsePossible) {
                this.setPulseButton(false);
                this.startCalibration.Enabled = true;
                heaterPulseButtonEnabled = true;
            } else {
                this.setPulseButton(true);
                bool startPulseEnabled = !this.power.Undefined;
                startPulseEnabled &= !userMisbehaving;
                // An empty duration text is accepted; only non-empty text that does not parse
                // blocks the start.
                startPulseEnabled &= !this.duration.Undefined || this.duration.Text.Length == 0;
                this.startCalibration.Enabled = startPulseEnabled;
            }

            bool counterSettable = !this.counterPower.Undefined;
            this.setCounterPowerButton.Enabled = counterSettable && !userMisbehaving;

            if (performingRawDynCal) {
                this.buttonCalibrateFullDynamics.Text = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                    "tam3CalAbortCalibration");
                this.buttonCalibrateTimeConstants.Text = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                    "tam3CalAbortCalibration");
                this.calibrateDynamicsButtonMeansAbort = true;
                this.buttonCalibrateFullDynamics.Enabled = true;
                this.buttonCalibrateTimeConstants.Enabled = true;
            }
            else {
                this.buttonCalibrateFullDynamics.Text = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                    "tam3CalStartFullDynamicCal");
                this.buttonCalibrateTimeConstants.Text = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                    "tam3CalStartTimeConstCal");
                this.calibrateDynamicsButtonMeansAbort = false;
                this.buttonCalibrateFullDynamics.Enabled = !userMisbehaving;
                this.buttonCalibrateTimeConstants.Enabled = !userMisbehaving;
            }

            bool calibratingGain = false;
            if (performingGainCal) {
                this.buttonCalibrateGainHeatflow.Text = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                    "tam3CalAbortGainCalibration");
                this.calibrateGainButtonMeansAbort = true;
                this.buttonCalibrateGainHeatflow.Enabled = true;
                calibratingGain = true;
            }
            else {
                this.buttonCalibrateGainHeatflow.Text = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString(
                    "tam3CalStartGainCalibration");
                this.calibrateGainButtonMeansAbort = false;
                this.buttonCalibrateGainHeatflow.Enabled = !userMisbehaving;
            }

            // The feedback gain-calibration button stays disabled whatever the state.
            this.buttonCalibrateGainFeedback.Enabled = false;

            // When a countdown label is about to appear, its old text is cleared so a stale value
            // is not shown before the next tick fills it.
            if (calibratingGain && !this.labelGainCalTimeRemaining.Visible) {
                this.labelGainCalTimeRemaining.Text = "";
            }
            this.labelGainCalTimeRemainingLabel.Visible = calibratingGain;
            this.labelGainCalTimeRemaining.Visible = calibratingGain;

            if (heaterPulseButtonEnabled && !this.labelPulseTimeRemaining.Visible) {
                this.labelPulseTimeRemaining.Text = "";
            }
            this.labelPulseTimeRemainingLabel.Visible = heaterPulseButtonEnabled;
            this.labelPulseTimeRemaining.Visible = heaterPulseButtonEnabled;
        }

        /// <summary>
        /// Selects which stored power the gain-calibration edits show: the pulse power or the
        /// steady-state power.
        /// </summary>
        private string GetGainPowerPath(bool usePulse) {
            if (usePulse) {
                return "persistentData.publicData.gainCalibrationData.pulsePower";
            } else {
                return "persistentData.publicData.gainCalibrationData.steadyStatePower";
            }
        }

        /// <summary>
        /// Rebinds each gain-power edit to the path that matches its own group's pulse radio. The
        /// editable "set" side and the read-only "current" side can therefore show different
        /// powers.
        /// </summary>
        private void UpdateGainCalibrationSettings() {
            bool usePulse;
            
            usePulse = this.radioUsePulseSet.Checked;
            this.editGainCalibrationPowerSet.DataSetKey = GetGainPowerPath(usePulse);

            usePulse = this.radioUsePulseCurrent.Checked;
            this.editGainCalibrationPowerCurrent.DataSetKey = GetGainPowerPath(usePulse);
        }

        /// <summary>
        /// startCalibration_click
        /// </summary>
        private void startCalibration_click(object source, System.EventArgs _event) {
            try {
                if (this.buttonMeansStopHeaterPulse) {
                    this.device.AbortHeaterPulse();
                }
                else {
                    // Returns without action when the power is undefined or no heater is selected
                    // (-1).
                    if (this.power.Undefined || this.comboCalibrationHeater.IntValue < 0) {
                        return;
                    }
                    // The enable logic does not check for the unselected value -1, so it is
                    // rejected above before the combo value is cast to HeaterId.
                    HeaterId heater = (HeaterId)
                            this.comboCalibrationHeater.IntValue;
                    double targetPower = this.power.Value;
                    // The pulse is always started with thermopile set to true and a null last
                    // argument. The duration is passed as DoubleEx, so an empty duration edit
                    // reaches the device as its ValueEx.
                    bool thermopile = true;

                    GaltaVan.Util.DoubleEx duration = this.duration.ValueEx;
                    this.device.StartHeaterPulse(heater, targetPower,
                        duration, thermopile, null);
                    // Switches to stop mode at once instead of waiting for the device's pulse flag
                    // to change.
                    this.setPulseButton(false);
                }

            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Writes the edited counter power straight into the device's counterPower data value; the
        /// click does nothing while the edit is undefined.
        /// </summary>
        private void setCounterPowerButton_click(object source, System.EventArgs e) {
            try {
                if (!this.counterPower.Undefined) {
                    GaltaVan.DataSets.FloatValue counterPowerValue =
                        (GaltaVan.DataSets.FloatValue)this.device.GetValue(
                        "persistentData.publicData.heaterData.counterPower");

                    counterPowerValue.Set((GaltaVan.Util.DoubleEx)this.counterPower.Value);
                }
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Works because the constructor set the radio tags to the enum values, so the group's
        /// Value casts directly to a measurement type.
        /// </summary>
        private void setMeasurementType_click(object source, System.EventArgs e) {
            try {
                TAM3CalorimeterMeasurementType measType = (TAM3CalorimeterMeasurementType)
                    this.measurementType.Value;

                this.device.SetMeasurementType(measType);
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Wired to TextChanged of the power, duration and counter-power edits, so the enabled
        /// state of the buttons and the predicted output follow every keystroke.
        /// </summary>
        private void updateSettings(object source, System.EventArgs e) {
            this.updateSettingsButtons();
            UpdateWouldBePower();
        }

        private void subscriberGroup1_checkedChanged(object source, System.EventArgs e) {

        }

        /// <summary>
        /// A change of the device's current measurement type switches the visible panel and
        /// refreshes the predicted output.
        /// </summary>
        private void currentMeasurementType_checkedChanged(object source, System.EventArgs e) {
            updateSettingsForm();
            UpdateWouldBePower();
        }

        /// <summary>
        /// The radio tags are 1 for automatic and 0 for low gain always, so any nonzero group value
        /// turns the gain selector on.
        /// </summary>
        private void buttonSetGainSelector_click(object source, System.EventArgs e) {
            try {
                bool enable = this.groupGainSelector.Value != 0;
                device.GainSelectorEnabled = enable;
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// The pulse-or-steady-state choice is read from the device cache when the button is
        /// clicked, not from the radios on the Settings page. Settings the user has not yet sent
        /// with the arrow button do not apply.
        /// </summary>
        private void calibrateGainClick(object source, System.EventArgs e) {
            try {
                if (this.calibrateGainButtonMeansAbort) {
                    device.AbortGainCalibration();
                } else {
                    GaltaVan.DataSets.BooleanValue usePulseValue = (GaltaVan.DataSets.BooleanValue)
                        deviceCache.GetValue("persistentData.publicData.gainCalibrationData.usePulseCalibration");
                    bool usePulse = usePulseValue.GetRaw();

                    device.StartGainCalibration(true, usePulse);
                }
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Returns the only X axis of the info plot. It returns null when there is none or more
        /// than one, and the cast throws if that axis is not a ScalarAxis.
        /// </summary>
        private GaltaVan.UI.Plots.ScalarAxis getXAxis() {
            // Determine which axis is the x axis
            GaltaVan.UI.Plots.Axis[] axes = this.infoPlot.getAxes();
            GaltaVan.UI.Plots.ScalarAxis xAxis = null;
            for (int i = 0; i < axes.Length; i++) {
                if (axes[i].AxisType == GaltaVan.UI.Plots.AxisType.X) {
                    if (xAxis != null) {
                        // More than one X-axis! Not supported by this application.
                        return null;
                    } else {
                        xAxis = (GaltaVan.UI.Plots.ScalarAxis)axes[i];
                    }
                }
            }
            return xAxis;
        }

        /// <summary>
        /// Returns false for every command, which tells the caller this form handled nothing.
        /// </summary>
        public bool processCommand(GaltaVan.UI.UICommand cmd,
            GaltaVan.UI.CommandState cmdState) {
            bool processed = false;
            return processed;
        }

        /// <summary>
        /// Returns false for every command, so this form never updates command state.
        /// </summary>
        public bool updateCommand(GaltaVan.UI.UICommand cmd, GaltaVan.UI.CommandUpdater cu) {
            bool updated = false;
            return updated;
        }

        /// <summary>
        /// Layout code for all controls. The heat-flow, feedback and dynamic-correction panels
        /// share one location, so updateSettingsForm's visibility choice decides which one the user
        /// sees. Several edits on different panels bind the same data key and show the same value.
        /// </summary>
        private void InitializeComponent() {
            this.radioHeatFlow = new TaggedRadioButton();
            this.subscriberEdit8 = new SubscriberEdit();
            this.subscriberEdit9 = new SubscriberEdit();
            this.radioCurrHeatFlow = new TaggedRadioButton();
            this.radioCurrFeedback = new TaggedRadioButton();
            this.setMeasurementType = new System.Windows.Forms.Button();
            this.subscriberEdit6 = new SubscriberEdit();
            this.subscriberEdit7 = new SubscriberEdit();
            this.calorimeterSignalControl = new CalorimeterSignalControl();
            this.infoPanel = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.counterPower = new SubscriberEdit();
            this.panelFeedback = new System.Windows.Forms.Panel();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.buttonCalibrateGainFeedback = new System.Windows.Forms.Button();
            this.subscriberEdit3 = new SubscriberEdit();
            this.label15 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.subscriberDateTimeLabel4 = new SubscriberDateTimeLabel();
            this.label18 = new System.Windows.Forms.Label();
            this.subscriberEdit4 = new SubscriberEdit();
            this.setCounterPowerButton = new System.Windows.Forms.Button();
            this.subscriberGroup4 = new SubscriberGroup();
            this.label44 = new System.Windows.Forms.Label();
            this.subscriberGroup2 = new SubscriberGroup();
            this.label41 = new System.Windows.Forms.Label();
            this.duration = new SubscriberEdit();
            this.richTextLabel2 = new RichTextLabel();
            this.richTextLabel4 = new RichTextLabel();
            this.label14 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.subscriberDateTimeLabel2 = new SubscriberDateTimeLabel();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.infoPage = new System.Windows.Forms.TabPage();
            this.infoPlot = new GaltaVan.UI.Plots.PlotControl();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.buttonToggleActiveHeatsinkControl = new System.Windows.Forms.Button();
            this.currentMeasurementType = new SubscriberGroup();
            this.radioCurrDynCorr = new TaggedRadioButton();
            this.measurementType = new SubscriberGroup();
            this.radioFeedback = new TaggedRadioButton();
            this.radioDynCorr = new TaggedRadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labelPulseTimeRemaining = new System.Windows.Forms.Label();
            this.editWouldBePower = new FormattedEdit();
            this.comboCalibrationHeater = new SubscriberComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.power = new SubscriberEdit();
            this.startCalibration = new System.Windows.Forms.Button();
            this.labelPulseTimeRemainingLabel = new System.Windows.Forms.Label();
            this.panelDynamicCorrection = new System.Windows.Forms.Panel();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.buttonEditDynCorrTimeConstants = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.subscriberDateTimeLabel1 = new SubscriberDateTimeLabel();
            this.label13 = new System.Windows.Forms.Label();
            this.buttonCalibrateFullDynamics = new System.Windows.Forms.Button();
            this.buttonCalibrateTimeConstants = new System.Windows.Forms.Button();
            this.subscriberEdit10 = new SubscriberEdit();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.panelHeatflow = new System.Windows.Forms.Panel();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.labelGainCalTimeRemaining = new System.Windows.Forms.Label();
            this.buttonCalibrateGainHeatflow = new System.Windows.Forms.Button();
            this.subscriberEdit2 = new SubscriberEdit();
            this.label4 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.subscriberDateTimeLabel3 = new SubscriberDateTimeLabel();
            this.label11 = new System.Windows.Forms.Label();
            this.subscriberEdit5 = new SubscriberEdit();
            this.labelGainCalTimeRemainingLabel = new System.Windows.Forms.Label();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.panelShortCircuit = new System.Windows.Forms.Panel();
            this.label21 = new System.Windows.Forms.Label();
            this.buttonResetInitialShort = new System.Windows.Forms.Button();
            this.subscriberGroup6 = new SubscriberGroup();
            this.label20 = new System.Windows.Forms.Label();
            this.editGainCalibrationPowerCurrent = new SubscriberEdit();
            this.radioUsePulseCurrent = new TaggedRadioButton();
            this.taggedRadioButton20 = new TaggedRadioButton();
            this.buttonSetGainCalibrationSettings = new System.Windows.Forms.Button();
            this.groupGainCalibrationSettingsSet = new SubscriberGroup();
            this.label19 = new System.Windows.Forms.Label();
            this.editGainCalibrationPowerSet = new SubscriberEdit();
            this.radioUsePulseSet = new TaggedRadioButton();
            this.taggedRadioButton22 = new TaggedRadioButton();
            this.subscriberGroup3 = new SubscriberGroup();
            this.taggedRadioButton12 = new TaggedRadioButton();
            this.taggedRadioButton11 = new TaggedRadioButton();
            this.buttonSetGainSelector = new System.Windows.Forms.Button();
            this.groupGainSelector = new SubscriberGroup();
            this.taggedRadioButton7 = new TaggedRadioButton();
            this.taggedRadioButton4 = new TaggedRadioButton();
            this.infoPanel.SuspendLayout();
            this.panelFeedback.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.subscriberGroup4.SuspendLayout();
            this.subscriberGroup2.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.infoPage.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.currentMeasurementType.SuspendLayout();
            this.measurementType.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.panelDynamicCorrection.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.panelHeatflow.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.panelShortCircuit.SuspendLayout();
            this.subscriberGroup6.SuspendLayout();
            this.groupGainCalibrationSettingsSet.SuspendLayout();
            this.subscriberGroup3.SuspendLayout();
            this.groupGainSelector.SuspendLayout();
            this.SuspendLayout();
            // 
            // radioHeatFlow
            // 
            this.radioHeatFlow.AutoCheck = false;
            this.radioHeatFlow.Checked = true;
            this.radioHeatFlow.Location = new System.Drawing.Point(10, 18);
            this.radioHeatFlow.Name = "radioHeatFlow";
            this.radioHeatFlow.Readonly = false;
            this.radioHeatFlow.Size = new System.Drawing.Size(76, 16);
            this.radioHeatFlow.TabIndex = 0;
            this.radioHeatFlow.TabStop = true;
            this.radioHeatFlow.Tag = 0;
            this.radioHeatFlow.Text = "Heat flow";
            // 
            // subscriberEdit8
            // 
            this.subscriberEdit8.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit8.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1PlusTau2";
            this.subscriberEdit8.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit8.Format = "##.00";
            this.subscriberEdit8.Location = new System.Drawing.Point(90, 130);
            this.subscriberEdit8.Name = "subscriberEdit8";
            this.subscriberEdit8.ParsePrefix = false;
            this.subscriberEdit8.ReadOnlyDefault = true;
            this.subscriberEdit8.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit8.Subscribe = true;
            this.subscriberEdit8.TabIndex = 9;
            this.subscriberEdit8.TabStop = false;
            // 
            // subscriberEdit9
            // 
            this.subscriberEdit9.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit9.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1MulTau2";
            this.subscriberEdit9.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit9.Format = "##.00";
            this.subscriberEdit9.Location = new System.Drawing.Point(246, 130);
            this.subscriberEdit9.Name = "subscriberEdit9";
            this.subscriberEdit9.ParsePrefix = false;
            this.subscriberEdit9.ReadOnlyDefault = true;
            this.subscriberEdit9.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit9.Subscribe = true;
            this.subscriberEdit9.TabIndex = 8;
            this.subscriberEdit9.TabStop = false;
            // 
            // radioCurrHeatFlow
            // 
            this.radioCurrHeatFlow.AutoCheck = false;
            this.radioCurrHeatFlow.Checked = true;
            this.radioCurrHeatFlow.Location = new System.Drawing.Point(10, 18);
            this.radioCurrHeatFlow.Name = "radioCurrHeatFlow";
            this.radioCurrHeatFlow.Readonly = false;
            this.radioCurrHeatFlow.Size = new System.Drawing.Size(76, 16);
            this.radioCurrHeatFlow.TabIndex = 0;
            this.radioCurrHeatFlow.TabStop = true;
            this.radioCurrHeatFlow.Tag = 0;
            this.radioCurrHeatFlow.Text = "Heat flow";
            // 
            // radioCurrFeedback
            // 
            this.radioCurrFeedback.AutoCheck = false;
            this.radioCurrFeedback.Location = new System.Drawing.Point(10, 62);
            this.radioCurrFeedback.Name = "radioCurrFeedback";
            this.radioCurrFeedback.Readonly = false;
            this.radioCurrFeedback.Size = new System.Drawing.Size(76, 16);
            this.radioCurrFeedback.TabIndex = 2;
            this.radioCurrFeedback.Tag = 2;
            this.radioCurrFeedback.Text = "Feedback";
            // 
            // setMeasurementType
            // 
            this.setMeasurementType.Location = new System.Drawing.Point(218, 184);
            this.setMeasurementType.Name = "setMeasurementType";
            this.setMeasurementType.Size = new System.Drawing.Size(38, 26);
            this.setMeasurementType.TabIndex = 7;
            this.setMeasurementType.Text = "->";
            this.setMeasurementType.Click += new System.EventHandler(this.setMeasurementType_click);
            // 
            // subscriberEdit6
            // 
            this.subscriberEdit6.AllowFocus = false;
            this.subscriberEdit6.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit6.DataSetKey = "persistentData.publicData.heaterData.counterPower";
            this.subscriberEdit6.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit6.Format = "0.000##";
            this.subscriberEdit6.Location = new System.Drawing.Point(64, 18);
            this.subscriberEdit6.Name = "subscriberEdit6";
            this.subscriberEdit6.ReadOnlyDefault = true;
            this.subscriberEdit6.Size = new System.Drawing.Size(68, 20);
            this.subscriberEdit6.Subscribe = true;
            this.subscriberEdit6.TabIndex = 2;
            this.subscriberEdit6.TabStop = false;
            this.subscriberEdit6.UsePrefix = true;
            this.subscriberEdit6.WantedUnit = "W";
            // 
            // subscriberEdit7
            // 
            this.subscriberEdit7.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit7.DataSetKey = "persistentData.publicData.linTransformData.gain";
            this.subscriberEdit7.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit7.Format = "0.####";
            this.subscriberEdit7.Location = new System.Drawing.Point(90, 64);
            this.subscriberEdit7.Name = "subscriberEdit7";
            this.subscriberEdit7.ParsePrefix = false;
            this.subscriberEdit7.ReadOnlyDefault = true;
            this.subscriberEdit7.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit7.Subscribe = true;
            this.subscriberEdit7.TabIndex = 10;
            this.subscriberEdit7.TabStop = false;
            // 
            // calorimeterSignalControl
            // 
            this.calorimeterSignalControl.BackColor = System.Drawing.SystemColors.Info;
            this.calorimeterSignalControl.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.calorimeterSignalControl.DataSetKey = null;
            this.calorimeterSignalControl.DefaultPrefix = "";
            this.calorimeterSignalControl.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.calorimeterSignalControl.Format = "000000. p";
            this.calorimeterSignalControl.Location = new System.Drawing.Point(110, 8);
            this.calorimeterSignalControl.MaxPrecision = 9;
            this.calorimeterSignalControl.Name = "calorimeterSignalControl";
            this.calorimeterSignalControl.Size = new System.Drawing.Size(80, 20);
            this.calorimeterSignalControl.Subscribe = true;
            this.calorimeterSignalControl.TabIndex = 0;
            this.calorimeterSignalControl.Text = "123.457 W";
            this.calorimeterSignalControl.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.calorimeterSignalControl.Undefined = false;
            this.calorimeterSignalControl.Value = 0.000123456789;
            this.calorimeterSignalControl.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.All;
            this.calorimeterSignalControl.WantedUnit = "W";
            // 
            // infoPanel
            // 
            this.infoPanel.Controls.Add(this.calorimeterSignalControl);
            this.infoPanel.Controls.Add(this.label1);
            this.infoPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.infoPanel.Location = new System.Drawing.Point(0, 0);
            this.infoPanel.Name = "infoPanel";
            this.infoPanel.Size = new System.Drawing.Size(764, 38);
            this.infoPanel.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(76, 14);
            this.label1.TabIndex = 1;
            this.label1.Text = "Current signal";
            // 
            // counterPower
            // 
            this.counterPower.AllowFocus = false;
            this.counterPower.BackColor = System.Drawing.Color.Transparent;
            this.counterPower.DataSetKey = "persistentData.publicData.heaterData.counterPower";
            this.counterPower.EditColor = System.Drawing.SystemColors.Window;
            this.counterPower.Format = "0.000##";
            this.counterPower.Location = new System.Drawing.Point(64, 18);
            this.counterPower.Name = "counterPower";
            this.counterPower.ReadOnlyDefault = false;
            this.counterPower.Size = new System.Drawing.Size(70, 20);
            this.counterPower.Subscribe = true;
            this.counterPower.TabIndex = 1;
            this.counterPower.TabStop = false;
            this.counterPower.UsePrefix = true;
            this.counterPower.WantedUnit = "W";
            this.counterPower.TextChanged += new System.EventHandler(this.updateSettings);
            // 
            // panelFeedback
            // 
            this.panelFeedback.Controls.Add(this.groupBox4);
            this.panelFeedback.Controls.Add(this.setCounterPowerButton);
            this.panelFeedback.Controls.Add(this.subscriberGroup4);
            this.panelFeedback.Controls.Add(this.subscriberGroup2);
            this.panelFeedback.Location = new System.Drawing.Point(6, 242);
            this.panelFeedback.Name = "panelFeedback";
            this.panelFeedback.Size = new System.Drawing.Size(462, 244);
            this.panelFeedback.TabIndex = 9;
            this.panelFeedback.Text = "panel1";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.buttonCalibrateGainFeedback);
            this.groupBox4.Controls.Add(this.subscriberEdit3);
            this.groupBox4.Controls.Add(this.label15);
            this.groupBox4.Controls.Add(this.label16);
            this.groupBox4.Controls.Add(this.label17);
            this.groupBox4.Controls.Add(this.subscriberDateTimeLabel4);
            this.groupBox4.Controls.Add(this.label18);
            this.groupBox4.Controls.Add(this.subscriberEdit4);
            this.groupBox4.Location = new System.Drawing.Point(6, 4);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(448, 132);
            this.groupBox4.TabIndex = 3;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Feedback calibration";
            // 
            // buttonCalibrateGainFeedback
            // 
            this.buttonCalibrateGainFeedback.Enabled = false;
            this.buttonCalibrateGainFeedback.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.buttonCalibrateGainFeedback.Location = new System.Drawing.Point(44, 94);
            this.buttonCalibrateGainFeedback.Name = "buttonCalibrateGainFeedback";
            this.buttonCalibrateGainFeedback.Size = new System.Drawing.Size(160, 23);
            this.buttonCalibrateGainFeedback.TabIndex = 11;
            this.buttonCalibrateGainFeedback.Text = "Perform gain calibration";
            // 
            // subscriberEdit3
            // 
            this.subscriberEdit3.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit3.DataSetKey = "persistentData.publicData.linTransformData.unregulated.offset";
            this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit3.Format = "0.000##";
            this.subscriberEdit3.Location = new System.Drawing.Point(246, 64);
            this.subscriberEdit3.Name = "subscriberEdit3";
            this.subscriberEdit3.ReadOnlyDefault = true;
            this.subscriberEdit3.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit3.Subscribe = true;
            this.subscriberEdit3.TabIndex = 7;
            this.subscriberEdit3.TabStop = false;
            this.subscriberEdit3.UsePrefix = true;
            this.subscriberEdit3.WantedUnit = "W";
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(186, 66);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(48, 18);
            this.label15.TabIndex = 5;
            this.label15.Text = "Offset:";
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(30, 66);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(48, 14);
            this.label16.TabIndex = 6;
            this.label16.Text = "Gain:";
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(10, 44);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(310, 18);
            this.label17.TabIndex = 0;
            this.label17.Text = "Calibration results:";
            // 
            // subscriberDateTimeLabel4
            // 
            this.subscriberDateTimeLabel4.DataSetKey = "persistentData.publicData.linTransformData.timeLastCalibration";
            this.subscriberDateTimeLabel4.DefaultPrefix = null;
            this.subscriberDateTimeLabel4.Location = new System.Drawing.Point(232, 24);
            this.subscriberDateTimeLabel4.Name = "subscriberDateTimeLabel4";
            this.subscriberDateTimeLabel4.Size = new System.Drawing.Size(174, 18);
            this.subscriberDateTimeLabel4.Subscribe = true;
            this.subscriberDateTimeLabel4.TabIndex = 4;
            this.subscriberDateTimeLabel4.Text = "Jan 01, 1970 1:02:03";
            this.subscriberDateTimeLabel4.Undefined = false;
            this.subscriberDateTimeLabel4.Value = 123.456789;
            this.subscriberDateTimeLabel4.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.All;
            // 
            // label18
            // 
            this.label18.Location = new System.Drawing.Point(10, 24);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(190, 16);
            this.label18.TabIndex = 1;
            this.label18.Text = "Last gain calibration performed:";
            // 
            // subscriberEdit4
            // 
            this.subscriberEdit4.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit4.DataSetKey = "persistentData.publicData.linTransformData.gain";
            this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit4.Format = "0.####";
            this.subscriberEdit4.Location = new System.Drawing.Point(90, 64);
            this.subscriberEdit4.Name = "subscriberEdit4";
            this.subscriberEdit4.ParsePrefix = false;
            this.subscriberEdit4.ReadOnlyDefault = true;
            this.subscriberEdit4.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit4.Subscribe = true;
            this.subscriberEdit4.TabIndex = 10;
            this.subscriberEdit4.TabStop = false;
            // 
            // setCounterPowerButton
            // 
            this.setCounterPowerButton.Location = new System.Drawing.Point(210, 156);
            this.setCounterPowerButton.Name = "setCounterPowerButton";
            this.setCounterPowerButton.Size = new System.Drawing.Size(40, 24);
            this.setCounterPowerButton.TabIndex = 2;
            this.setCounterPowerButton.Text = "->";
            this.setCounterPowerButton.Click += new System.EventHandler(this.setCounterPowerButton_click);
            // 
            // subscriberGroup4
            // 
            this.subscriberGroup4.Controls.Add(this.subscriberEdit6);
            this.subscriberGroup4.Controls.Add(this.label44);
            this.subscriberGroup4.DataSetKey = "persistentData.publicData.measurementType";
            this.subscriberGroup4.Location = new System.Drawing.Point(264, 140);
            this.subscriberGroup4.Name = "subscriberGroup4";
            this.subscriberGroup4.ReadOnlyDefault = false;
            this.subscriberGroup4.Size = new System.Drawing.Size(190, 50);
            this.subscriberGroup4.TabIndex = 1;
            this.subscriberGroup4.TabStop = false;
            this.subscriberGroup4.Text = "Current counter power";
            this.subscriberGroup4.Undefined = false;
            this.subscriberGroup4.Value = 0;
            // 
            // label44
            // 
            this.label44.Location = new System.Drawing.Point(10, 20);
            this.label44.Name = "label44";
            this.label44.Size = new System.Drawing.Size(70, 14);
            this.label44.TabIndex = 0;
            this.label44.Text = "Heat flow";
            // 
            // subscriberGroup2
            // 
            this.subscriberGroup2.Controls.Add(this.counterPower);
            this.subscriberGroup2.Controls.Add(this.label41);
            this.subscriberGroup2.DataSetKey = "persistentData.publicData.measurementType";
            this.subscriberGroup2.Location = new System.Drawing.Point(6, 140);
            this.subscriberGroup2.Name = "subscriberGroup2";
            this.subscriberGroup2.ReadOnlyDefault = false;
            this.subscriberGroup2.Size = new System.Drawing.Size(192, 48);
            this.subscriberGroup2.TabIndex = 0;
            this.subscriberGroup2.TabStop = false;
            this.subscriberGroup2.Text = "Set counter power";
            this.subscriberGroup2.Undefined = false;
            this.subscriberGroup2.Value = 0;
            // 
            // label41
            // 
            this.label41.Location = new System.Drawing.Point(10, 20);
            this.label41.Name = "label41";
            this.label41.Size = new System.Drawing.Size(56, 14);
            this.label41.TabIndex = 0;
            this.label41.Text = "Heat flow";
            // 
            // duration
            // 
            this.duration.AllowFocus = false;
            this.duration.BackColor = System.Drawing.Color.Transparent;
            this.duration.DataSetKey = "persistentData.publicData.calibrationData.duration";
            this.duration.EditColor = System.Drawing.SystemColors.Window;
            this.duration.Format = "##h##m##s";
            this.duration.Location = new System.Drawing.Point(72, 66);
            this.duration.Name = "duration";
            this.duration.ParsePrefix = false;
            this.duration.ParseRelativeTime = true;
            this.duration.ReadOnlyDefault = false;
            this.duration.Size = new System.Drawing.Size(72, 20);
            this.duration.TabIndex = 4;
            this.duration.TabStop = false;
            this.duration.TextChanged += new System.EventHandler(this.updateSettings);
            // 
            // richTextLabel2
            // 
            this.richTextLabel2.Location = new System.Drawing.Point(186, 130);
            this.richTextLabel2.Name = "richTextLabel2";
            this.richTextLabel2.RTF = "{\\f1 t}{\\sub 1}{\\f1 t}{\\sub 2}:";
            this.richTextLabel2.Size = new System.Drawing.Size(40, 16);
            this.richTextLabel2.TabIndex = 3;
            // 
            // richTextLabel4
            // 
            this.richTextLabel4.Location = new System.Drawing.Point(32, 130);
            this.richTextLabel4.Name = "richTextLabel4";
            this.richTextLabel4.RTF = "{\\f1 t}{\\sub 1}+{\\f1 t}{\\sub 2}:";
            this.richTextLabel4.Size = new System.Drawing.Size(40, 16);
            this.richTextLabel4.TabIndex = 2;
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(10, 68);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(58, 14);
            this.label14.TabIndex = 1;
            this.label14.Text = "Duration:";
            // 
            // label12
            // 
            this.label12.Location = new System.Drawing.Point(10, 44);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(56, 14);
            this.label12.TabIndex = 0;
            this.label12.Text = "Heat flow:";
            // 
            // subscriberDateTimeLabel2
            // 
            this.subscriberDateTimeLabel2.DataSetKey = "persistentData.publicData.dynamicCorrection.timeLastCalibration";
            this.subscriberDateTimeLabel2.DefaultPrefix = null;
            this.subscriberDateTimeLabel2.Location = new System.Drawing.Point(232, 88);
            this.subscriberDateTimeLabel2.Name = "subscriberDateTimeLabel2";
            this.subscriberDateTimeLabel2.Size = new System.Drawing.Size(204, 18);
            this.subscriberDateTimeLabel2.Subscribe = true;
            this.subscriberDateTimeLabel2.TabIndex = 4;
            this.subscriberDateTimeLabel2.Text = "Jan 01, 1970 1:02:03";
            this.subscriberDateTimeLabel2.Undefined = false;
            this.subscriberDateTimeLabel2.Value = 123.456789;
            this.subscriberDateTimeLabel2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.All;
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(30, 66);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(48, 14);
            this.label8.TabIndex = 6;
            this.label8.Text = "Gain:";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(186, 66);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(48, 18);
            this.label9.TabIndex = 5;
            this.label9.Text = "Offset:";
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.infoPage);
            this.tabControl.Controls.Add(this.tabPage2);
            this.tabControl.Controls.Add(this.tabPage1);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Multiline = true;
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(772, 536);
            this.tabControl.SizeMode = System.Windows.Forms.TabSizeMode.FillToRight;
            this.tabControl.TabIndex = 0;
            // 
            // infoPage
            // 
            this.infoPage.Controls.Add(this.infoPlot);
            this.infoPage.Controls.Add(this.infoPanel);
            this.infoPage.Location = new System.Drawing.Point(4, 22);
            this.infoPage.Name = "infoPage";
            this.infoPage.Size = new System.Drawing.Size(764, 510);
            this.infoPage.TabIndex = 0;
            this.infoPage.Text = "Overview";
            // 
            // infoPlot
            // 
            this.infoPlot.AutoScaleX = false;
            this.infoPlot.AutoScaleY = false;
            this.infoPlot.BackColor = System.Drawing.Color.Black;
            this.infoPlot.BoundingRectColor = System.Drawing.Color.White;
            this.infoPlot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.infoPlot.HasHorizontalScroller = true;
            this.infoPlot.HasVerticalScroller = true;
            this.infoPlot.Location = new System.Drawing.Point(0, 38);
            this.infoPlot.MajorGridLineColor = System.Drawing.Color.Green;
            this.infoPlot.MajorTickColor = System.Drawing.Color.White;
            this.infoPlot.MinorGridLineColor = System.Drawing.Color.Green;
            this.infoPlot.MinorTickColor = System.Drawing.Color.White;
            this.infoPlot.Name = "infoPlot";
            this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Zoom;
            this.infoPlot.Size = new System.Drawing.Size(764, 472);
            this.infoPlot.TabIndex = 1;
            this.infoPlot.TickTextColor = System.Drawing.Color.White;
            this.infoPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
            this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.buttonToggleActiveHeatsinkControl);
            this.tabPage2.Controls.Add(this.currentMeasurementType);
            this.tabPage2.Controls.Add(this.setMeasurementType);
            this.tabPage2.Controls.Add(this.measurementType);
            this.tabPage2.Controls.Add(this.groupBox1);
            this.tabPage2.Controls.Add(this.panelDynamicCorrection);
            this.tabPage2.Controls.Add(this.panelFeedback);
            this.tabPage2.Controls.Add(this.panelHeatflow);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new System.Drawing.Size(764, 510);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Control";
            // 
            // buttonToggleActiveHeatsinkControl
            // 
            this.buttonToggleActiveHeatsinkControl.Location = new System.Drawing.Point(296, 18);
            this.buttonToggleActiveHeatsinkControl.Name = "buttonToggleActiveHeatsinkControl";
            this.buttonToggleActiveHeatsinkControl.Size = new System.Drawing.Size(152, 23);
            this.buttonToggleActiveHeatsinkControl.TabIndex = 11;
            this.buttonToggleActiveHeatsinkControl.Text = "Activate Heatsink Control";
            this.buttonToggleActiveHeatsinkControl.Click += new System.EventHandler(this.buttonToggleActiveHeatsinkControl_Click);
            // 
            // currentMeasurementType
            // 
            this.currentMeasurementType.Controls.Add(this.radioCurrHeatFlow);
            this.currentMeasurementType.Controls.Add(this.radioCurrFeedback);
            this.currentMeasurementType.Controls.Add(this.radioCurrDynCorr);
            this.currentMeasurementType.DataSetKey = "persistentData.publicData.measurementType";
            this.currentMeasurementType.Location = new System.Drawing.Point(268, 152);
            this.currentMeasurementType.Name = "currentMeasurementType";
            this.currentMeasurementType.ReadOnlyDefault = false;
            this.currentMeasurementType.Size = new System.Drawing.Size(192, 86);
            this.currentMeasurementType.Subscribe = true;
            this.currentMeasurementType.TabIndex = 3;
            this.currentMeasurementType.TabStop = false;
            this.currentMeasurementType.Text = "Current measurement principle";
            this.currentMeasurementType.Undefined = false;
            this.currentMeasurementType.Value = 0;
            this.currentMeasurementType.CheckedChanged += new System.EventHandler(this.currentMeasurementType_checkedChanged);
            // 
            // radioCurrDynCorr
            // 
            this.radioCurrDynCorr.AutoCheck = false;
            this.radioCurrDynCorr.Location = new System.Drawing.Point(10, 40);
            this.radioCurrDynCorr.Name = "radioCurrDynCorr";
            this.radioCurrDynCorr.Readonly = false;
            this.radioCurrDynCorr.Size = new System.Drawing.Size(124, 16);
            this.radioCurrDynCorr.TabIndex = 1;
            this.radioCurrDynCorr.Tag = 1;
            this.radioCurrDynCorr.Text = "Dynamic correction";
            // 
            // measurementType
            // 
            this.measurementType.Controls.Add(this.radioHeatFlow);
            this.measurementType.Controls.Add(this.radioFeedback);
            this.measurementType.Controls.Add(this.radioDynCorr);
            this.measurementType.DataSetKey = "persistentData.publicData.measurementType";
            this.measurementType.Location = new System.Drawing.Point(12, 150);
            this.measurementType.Name = "measurementType";
            this.measurementType.ReadOnlyDefault = false;
            this.measurementType.Size = new System.Drawing.Size(192, 88);
            this.measurementType.Subscribe = true;
            this.measurementType.TabIndex = 6;
            this.measurementType.TabStop = false;
            this.measurementType.Text = "Set measurement principle";
            this.measurementType.Undefined = false;
            this.measurementType.Value = 0;
            // 
            // radioFeedback
            // 
            this.radioFeedback.AutoCheck = false;
            this.radioFeedback.Location = new System.Drawing.Point(10, 62);
            this.radioFeedback.Name = "radioFeedback";
            this.radioFeedback.Readonly = false;
            this.radioFeedback.Size = new System.Drawing.Size(76, 16);
            this.radioFeedback.TabIndex = 2;
            this.radioFeedback.Tag = 2;
            this.radioFeedback.Text = "Feedback";
            // 
            // radioDynCorr
            // 
            this.radioDynCorr.AutoCheck = false;
            this.radioDynCorr.Location = new System.Drawing.Point(10, 40);
            this.radioDynCorr.Name = "radioDynCorr";
            this.radioDynCorr.Readonly = false;
            this.radioDynCorr.Size = new System.Drawing.Size(120, 16);
            this.radioDynCorr.TabIndex = 1;
            this.radioDynCorr.Tag = 1;
            this.radioDynCorr.Text = "Dynamic correction";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labelPulseTimeRemaining);
            this.groupBox1.Controls.Add(this.editWouldBePower);
            this.groupBox1.Controls.Add(this.comboCalibrationHeater);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Controls.Add(this.power);
            this.groupBox1.Controls.Add(this.duration);
            this.groupBox1.Controls.Add(this.label14);
            this.groupBox1.Controls.Add(this.startCalibration);
            this.groupBox1.Controls.Add(this.labelPulseTimeRemainingLabel);
            this.groupBox1.Location = new System.Drawing.Point(12, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(272, 136);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Heater pulse";
            // 
            // labelPulseTimeRemaining
            // 
            this.labelPulseTimeRemaining.Location = new System.Drawing.Point(186, 104);
            this.labelPulseTimeRemaining.Name = "labelPulseTimeRemaining";
            this.labelPulseTimeRemaining.Size = new System.Drawing.Size(76, 16);
            this.labelPulseTimeRemaining.TabIndex = 20;
            this.labelPulseTimeRemaining.Text = "00h00m00s";
            // 
            // editWouldBePower
            // 
            this.editWouldBePower.BackColor = System.Drawing.Color.Transparent;
            this.editWouldBePower.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.editWouldBePower.EditColor = System.Drawing.SystemColors.Control;
            this.editWouldBePower.Format = "(#.###00)";
            this.editWouldBePower.Location = new System.Drawing.Point(180, 48);
            this.editWouldBePower.Name = "editWouldBePower";
            this.editWouldBePower.ReadOnly = true;
            this.editWouldBePower.Size = new System.Drawing.Size(60, 13);
            this.editWouldBePower.TabIndex = 18;
            this.editWouldBePower.UsePrefix = true;
            this.editWouldBePower.WantedUnit = "W";
            // 
            // comboCalibrationHeater
            // 
            this.comboCalibrationHeater.DataSetKey = "persistentData.publicData.calibrationData.heater";
            this.comboCalibrationHeater.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboCalibrationHeater.IntValue = -1;
            this.comboCalibrationHeater.Location = new System.Drawing.Point(72, 18);
            this.comboCalibrationHeater.Name = "comboCalibrationHeater";
            this.comboCalibrationHeater.ReadOnlyDefault = false;
            this.comboCalibrationHeater.Size = new System.Drawing.Size(72, 21);
            this.comboCalibrationHeater.TabIndex = 17;
            this.comboCalibrationHeater.Undefined = false;
            this.comboCalibrationHeater.Value = "-1";
            this.comboCalibrationHeater.WantReturn = false;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 22);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(48, 18);
            this.label3.TabIndex = 6;
            this.label3.Text = "Heater:";
            // 
            // power
            // 
            this.power.AllowFocus = false;
            this.power.BackColor = System.Drawing.Color.Transparent;
            this.power.DataSetKey = "persistentData.publicData.calibrationData.power";
            this.power.EditColor = System.Drawing.SystemColors.Window;
            this.power.Format = "0.000##";
            this.power.Location = new System.Drawing.Point(72, 42);
            this.power.Name = "power";
            this.power.ReadOnlyDefault = false;
            this.power.Size = new System.Drawing.Size(72, 20);
            this.power.TabIndex = 2;
            this.power.TabStop = false;
            this.power.UsePrefix = true;
            this.power.WantedUnit = "W";
            this.power.TextChanged += new System.EventHandler(this.updateSettings);
            // 
            // startCalibration
            // 
            this.startCalibration.Location = new System.Drawing.Point(12, 98);
            this.startCalibration.Name = "startCalibration";
            this.startCalibration.Size = new System.Drawing.Size(82, 26);
            this.startCalibration.TabIndex = 5;
            this.startCalibration.Text = "Start pulse";
            this.startCalibration.Click += new System.EventHandler(this.startCalibration_click);
            // 
            // labelPulseTimeRemainingLabel
            // 
            this.labelPulseTimeRemainingLabel.Location = new System.Drawing.Point(104, 104);
            this.labelPulseTimeRemainingLabel.Name = "labelPulseTimeRemainingLabel";
            this.labelPulseTimeRemainingLabel.Size = new System.Drawing.Size(86, 16);
            this.labelPulseTimeRemainingLabel.TabIndex = 19;
            this.labelPulseTimeRemainingLabel.Text = "Time remaining:";
            // 
            // panelDynamicCorrection
            // 
            this.panelDynamicCorrection.Controls.Add(this.groupBox3);
            this.panelDynamicCorrection.Location = new System.Drawing.Point(6, 242);
            this.panelDynamicCorrection.Name = "panelDynamicCorrection";
            this.panelDynamicCorrection.Size = new System.Drawing.Size(462, 244);
            this.panelDynamicCorrection.TabIndex = 8;
            this.panelDynamicCorrection.Text = "panel1";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.buttonEditDynCorrTimeConstants);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Controls.Add(this.subscriberDateTimeLabel1);
            this.groupBox3.Controls.Add(this.label13);
            this.groupBox3.Controls.Add(this.buttonCalibrateFullDynamics);
            this.groupBox3.Controls.Add(this.buttonCalibrateTimeConstants);
            this.groupBox3.Controls.Add(this.subscriberEdit10);
            this.groupBox3.Controls.Add(this.subscriberEdit9);
            this.groupBox3.Controls.Add(this.subscriberEdit8);
            this.groupBox3.Controls.Add(this.label9);
            this.groupBox3.Controls.Add(this.label8);
            this.groupBox3.Controls.Add(this.label6);
            this.groupBox3.Controls.Add(this.subscriberDateTimeLabel2);
            this.groupBox3.Controls.Add(this.label5);
            this.groupBox3.Controls.Add(this.subscriberEdit7);
            this.groupBox3.Controls.Add(this.richTextLabel4);
            this.groupBox3.Controls.Add(this.richTextLabel2);
            this.groupBox3.Location = new System.Drawing.Point(6, 4);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(448, 224);
            this.groupBox3.TabIndex = 0;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Dynamic calibration";
            // 
            // buttonEditDynCorrTimeConstants
            // 
            this.buttonEditDynCorrTimeConstants.Location = new System.Drawing.Point(345, 127);
            this.buttonEditDynCorrTimeConstants.Name = "buttonEditDynCorrTimeConstants";
            this.buttonEditDynCorrTimeConstants.Size = new System.Drawing.Size(61, 23);
            this.buttonEditDynCorrTimeConstants.TabIndex = 16;
            this.buttonEditDynCorrTimeConstants.Text = "Edit...";
            this.buttonEditDynCorrTimeConstants.UseVisualStyleBackColor = true;
            this.buttonEditDynCorrTimeConstants.Click += new System.EventHandler(this.buttonEditDynCorrTimeConstants_Click);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 44);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(310, 18);
            this.label2.TabIndex = 13;
            this.label2.Text = "Calibration results:";
            // 
            // subscriberDateTimeLabel1
            // 
            this.subscriberDateTimeLabel1.DataSetKey = "persistentData.publicData.linTransformData.timeLastCalibration";
            this.subscriberDateTimeLabel1.DefaultPrefix = null;
            this.subscriberDateTimeLabel1.Location = new System.Drawing.Point(232, 24);
            this.subscriberDateTimeLabel1.Name = "subscriberDateTimeLabel1";
            this.subscriberDateTimeLabel1.Size = new System.Drawing.Size(200, 18);
            this.subscriberDateTimeLabel1.Subscribe = true;
            this.subscriberDateTimeLabel1.TabIndex = 15;
            this.subscriberDateTimeLabel1.Text = "Jan 01, 1970 1:02:03";
            this.subscriberDateTimeLabel1.Undefined = false;
            this.subscriberDateTimeLabel1.Value = 123.456789;
            this.subscriberDateTimeLabel1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.All;
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(10, 24);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(190, 16);
            this.label13.TabIndex = 14;
            this.label13.Text = "Last gain calibration performed:";
            // 
            // buttonCalibrateFullDynamics
            // 
            this.buttonCalibrateFullDynamics.Location = new System.Drawing.Point(44, 188);
            this.buttonCalibrateFullDynamics.Name = "buttonCalibrateFullDynamics";
            this.buttonCalibrateFullDynamics.Size = new System.Drawing.Size(228, 23);
            this.buttonCalibrateFullDynamics.TabIndex = 12;
            this.buttonCalibrateFullDynamics.Text = "Perform full dynamic calibration";
            this.buttonCalibrateFullDynamics.Click += new System.EventHandler(this.buttonCalibrateFullDynamics_Click);
            // 
            // buttonCalibrateTimeConstants
            // 
            this.buttonCalibrateTimeConstants.Location = new System.Drawing.Point(44, 158);
            this.buttonCalibrateTimeConstants.Name = "buttonCalibrateTimeConstants";
            this.buttonCalibrateTimeConstants.Size = new System.Drawing.Size(228, 23);
            this.buttonCalibrateTimeConstants.TabIndex = 11;
            this.buttonCalibrateTimeConstants.Text = "Perform time-constant calibration (quicker)";
            this.buttonCalibrateTimeConstants.Click += new System.EventHandler(this.buttonCalibrateTimeConstants_Click);
            // 
            // subscriberEdit10
            // 
            this.subscriberEdit10.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit10.DataSetKey = "persistentData.publicData.linTransformData.unregulated.offset";
            this.subscriberEdit10.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit10.Format = "0.000##";
            this.subscriberEdit10.Location = new System.Drawing.Point(246, 64);
            this.subscriberEdit10.Name = "subscriberEdit10";
            this.subscriberEdit10.ReadOnlyDefault = true;
            this.subscriberEdit10.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit10.Subscribe = true;
            this.subscriberEdit10.TabIndex = 7;
            this.subscriberEdit10.TabStop = false;
            this.subscriberEdit10.UsePrefix = true;
            this.subscriberEdit10.WantedUnit = "W";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(10, 108);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(310, 18);
            this.label6.TabIndex = 0;
            this.label6.Text = "Calibration results (used when correcting dynamically):";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(10, 88);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(190, 16);
            this.label5.TabIndex = 1;
            this.label5.Text = "Last dynamic calibration performed:";
            // 
            // panelHeatflow
            // 
            this.panelHeatflow.Controls.Add(this.groupBox2);
            this.panelHeatflow.Location = new System.Drawing.Point(6, 242);
            this.panelHeatflow.Name = "panelHeatflow";
            this.panelHeatflow.Size = new System.Drawing.Size(462, 244);
            this.panelHeatflow.TabIndex = 10;
            this.panelHeatflow.Text = "panel1";
            this.panelHeatflow.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.labelGainCalTimeRemaining);
            this.groupBox2.Controls.Add(this.buttonCalibrateGainHeatflow);
            this.groupBox2.Controls.Add(this.subscriberEdit2);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.label10);
            this.groupBox2.Controls.Add(this.subscriberDateTimeLabel3);
            this.groupBox2.Controls.Add(this.label11);
            this.groupBox2.Controls.Add(this.subscriberEdit5);
            this.groupBox2.Controls.Add(this.labelGainCalTimeRemainingLabel);
            this.groupBox2.Location = new System.Drawing.Point(6, 4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(448, 132);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Heatflow calibration";
            // 
            // labelGainCalTimeRemaining
            // 
            this.labelGainCalTimeRemaining.Location = new System.Drawing.Point(314, 98);
            this.labelGainCalTimeRemaining.Name = "labelGainCalTimeRemaining";
            this.labelGainCalTimeRemaining.Size = new System.Drawing.Size(76, 16);
            this.labelGainCalTimeRemaining.TabIndex = 15;
            this.labelGainCalTimeRemaining.Text = "00h00m00s";
            // 
            // buttonCalibrateGainHeatflow
            // 
            this.buttonCalibrateGainHeatflow.Location = new System.Drawing.Point(44, 94);
            this.buttonCalibrateGainHeatflow.Name = "buttonCalibrateGainHeatflow";
            this.buttonCalibrateGainHeatflow.Size = new System.Drawing.Size(160, 23);
            this.buttonCalibrateGainHeatflow.TabIndex = 11;
            this.buttonCalibrateGainHeatflow.Text = "Perform gain calibration";
            this.buttonCalibrateGainHeatflow.Click += new System.EventHandler(this.calibrateGainClick);
            // 
            // subscriberEdit2
            // 
            this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit2.DataSetKey = "persistentData.publicData.linTransformData.unregulated.offset";
            this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit2.Format = "0.000##";
            this.subscriberEdit2.Location = new System.Drawing.Point(246, 64);
            this.subscriberEdit2.Name = "subscriberEdit2";
            this.subscriberEdit2.ReadOnlyDefault = true;
            this.subscriberEdit2.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit2.Subscribe = true;
            this.subscriberEdit2.TabIndex = 7;
            this.subscriberEdit2.TabStop = false;
            this.subscriberEdit2.UsePrefix = true;
            this.subscriberEdit2.WantedUnit = "W";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(186, 66);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(48, 18);
            this.label4.TabIndex = 5;
            this.label4.Text = "Offset:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(30, 66);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(48, 14);
            this.label7.TabIndex = 6;
            this.label7.Text = "Gain:";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(10, 44);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(310, 18);
            this.label10.TabIndex = 0;
            this.label10.Text = "Calibration results:";
            // 
            // subscriberDateTimeLabel3
            // 
            this.subscriberDateTimeLabel3.DataSetKey = "persistentData.publicData.linTransformData.timeLastCalibration";
            this.subscriberDateTimeLabel3.DefaultPrefix = null;
            this.subscriberDateTimeLabel3.Location = new System.Drawing.Point(232, 24);
            this.subscriberDateTimeLabel3.Name = "subscriberDateTimeLabel3";
            this.subscriberDateTimeLabel3.Size = new System.Drawing.Size(174, 18);
            this.subscriberDateTimeLabel3.Subscribe = true;
            this.subscriberDateTimeLabel3.TabIndex = 4;
            this.subscriberDateTimeLabel3.Text = "Jan 01, 1970 1:02:03";
            this.subscriberDateTimeLabel3.Undefined = false;
            this.subscriberDateTimeLabel3.Value = 123.456789;
            this.subscriberDateTimeLabel3.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.All;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(10, 24);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(190, 16);
            this.label11.TabIndex = 1;
            this.label11.Text = "Last gain calibration performed:";
            // 
            // subscriberEdit5
            // 
            this.subscriberEdit5.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit5.DataSetKey = "persistentData.publicData.linTransformData.gain";
            this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit5.Format = "0.####";
            this.subscriberEdit5.Location = new System.Drawing.Point(90, 64);
            this.subscriberEdit5.Name = "subscriberEdit5";
            this.subscriberEdit5.ParsePrefix = false;
            this.subscriberEdit5.ReadOnlyDefault = true;
            this.subscriberEdit5.Size = new System.Drawing.Size(62, 20);
            this.subscriberEdit5.Subscribe = true;
            this.subscriberEdit5.TabIndex = 10;
            this.subscriberEdit5.TabStop = false;
            // 
            // labelGainCalTimeRemainingLabel
            // 
            this.labelGainCalTimeRemainingLabel.Location = new System.Drawing.Point(232, 98);
            this.labelGainCalTimeRemainingLabel.Name = "labelGainCalTimeRemainingLabel";
            this.labelGainCalTimeRemainingLabel.Size = new System.Drawing.Size(86, 16);
            this.labelGainCalTimeRemainingLabel.TabIndex = 14;
            this.labelGainCalTimeRemainingLabel.Text = "Time remaining:";
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.panelShortCircuit);
            this.tabPage1.Controls.Add(this.subscriberGroup6);
            this.tabPage1.Controls.Add(this.buttonSetGainCalibrationSettings);
            this.tabPage1.Controls.Add(this.groupGainCalibrationSettingsSet);
            this.tabPage1.Controls.Add(this.subscriberGroup3);
            this.tabPage1.Controls.Add(this.buttonSetGainSelector);
            this.tabPage1.Controls.Add(this.groupGainSelector);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(764, 510);
            this.tabPage1.TabIndex = 2;
            this.tabPage1.Text = "Settings";
            // 
            // panelShortCircuit
            // 
            this.panelShortCircuit.Controls.Add(this.label21);
            this.panelShortCircuit.Controls.Add(this.buttonResetInitialShort);
            this.panelShortCircuit.Location = new System.Drawing.Point(10, 12);
            this.panelShortCircuit.Name = "panelShortCircuit";
            this.panelShortCircuit.Size = new System.Drawing.Size(504, 68);
            this.panelShortCircuit.TabIndex = 56;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(7, 4);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(200, 13);
            this.label21.TabIndex = 1;
            this.label21.Text = "Amplifier is currently being short circuited.";
            // 
            // buttonResetInitialShort
            // 
            this.buttonResetInitialShort.Location = new System.Drawing.Point(10, 27);
            this.buttonResetInitialShort.Name = "buttonResetInitialShort";
            this.buttonResetInitialShort.Size = new System.Drawing.Size(138, 23);
            this.buttonResetInitialShort.TabIndex = 0;
            this.buttonResetInitialShort.Text = "Reset initial short circuit";
            this.buttonResetInitialShort.UseVisualStyleBackColor = true;
            this.buttonResetInitialShort.Click += new System.EventHandler(this.buttonResetInitialShort_Click);
            // 
            // subscriberGroup6
            // 
            this.subscriberGroup6.Controls.Add(this.label20);
            this.subscriberGroup6.Controls.Add(this.editGainCalibrationPowerCurrent);
            this.subscriberGroup6.Controls.Add(this.radioUsePulseCurrent);
            this.subscriberGroup6.Controls.Add(this.taggedRadioButton20);
            this.subscriberGroup6.DataSetKey = "persistentData.publicData.gainCalibrationData.usePulseCalibration";
            this.subscriberGroup6.Location = new System.Drawing.Point(266, 86);
            this.subscriberGroup6.Name = "subscriberGroup6";
            this.subscriberGroup6.ReadOnlyDefault = true;
            this.subscriberGroup6.Size = new System.Drawing.Size(213, 120);
            this.subscriberGroup6.Subscribe = true;
            this.subscriberGroup6.TabIndex = 55;
            this.subscriberGroup6.TabStop = false;
            this.subscriberGroup6.Text = "Current gain calibration settings";
            this.subscriberGroup6.Undefined = false;
            this.subscriberGroup6.Value = 0;
            // 
            // label20
            // 
            this.label20.Location = new System.Drawing.Point(12, 90);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(42, 18);
            this.label20.TabIndex = 54;
            this.label20.Text = "Power:";
            // 
            // editGainCalibrationPowerCurrent
            // 
            this.editGainCalibrationPowerCurrent.BackColor = System.Drawing.Color.Transparent;
            this.editGainCalibrationPowerCurrent.DataSetKey = null;
            this.editGainCalibrationPowerCurrent.EditColor = System.Drawing.SystemColors.Window;
            this.editGainCalibrationPowerCurrent.Format = "###.";
            this.editGainCalibrationPowerCurrent.Location = new System.Drawing.Point(78, 88);
            this.editGainCalibrationPowerCurrent.Name = "editGainCalibrationPowerCurrent";
            this.editGainCalibrationPowerCurrent.ReadOnlyDefault = true;
            this.editGainCalibrationPowerCurrent.Size = new System.Drawing.Size(70, 20);
            this.editGainCalibrationPowerCurrent.Subscribe = true;
            this.editGainCalibrationPowerCurrent.TabIndex = 53;
            this.editGainCalibrationPowerCurrent.TabStop = false;
            this.editGainCalibrationPowerCurrent.UsePrefix = true;
            this.editGainCalibrationPowerCurrent.WantedUnit = "W";
            // 
            // radioUsePulseCurrent
            // 
            this.radioUsePulseCurrent.AutoCheck = false;
            this.radioUsePulseCurrent.Location = new System.Drawing.Point(10, 48);
            this.radioUsePulseCurrent.Name = "radioUsePulseCurrent";
            this.radioUsePulseCurrent.Readonly = false;
            this.radioUsePulseCurrent.Size = new System.Drawing.Size(168, 34);
            this.radioUsePulseCurrent.TabIndex = 1;
            this.radioUsePulseCurrent.Tag = 1;
            this.radioUsePulseCurrent.Text = "Calibrate to integral of pulse (duration approx. 20 min)";
            this.radioUsePulseCurrent.CheckedChanged += new System.EventHandler(this.CurrentGainCalibrationSettings_CheckedChanged);
            // 
            // taggedRadioButton20
            // 
            this.taggedRadioButton20.AutoCheck = false;
            this.taggedRadioButton20.Checked = true;
            this.taggedRadioButton20.Location = new System.Drawing.Point(10, 16);
            this.taggedRadioButton20.Name = "taggedRadioButton20";
            this.taggedRadioButton20.Readonly = false;
            this.taggedRadioButton20.Size = new System.Drawing.Size(154, 34);
            this.taggedRadioButton20.TabIndex = 0;
            this.taggedRadioButton20.TabStop = true;
            this.taggedRadioButton20.Tag = 0;
            this.taggedRadioButton20.Text = "Calibrate to steady state (duration approx. 2 hours)";
            this.taggedRadioButton20.CheckedChanged += new System.EventHandler(this.CurrentGainCalibrationSettings_CheckedChanged);
            // 
            // buttonSetGainCalibrationSettings
            // 
            this.buttonSetGainCalibrationSettings.Location = new System.Drawing.Point(216, 130);
            this.buttonSetGainCalibrationSettings.Name = "buttonSetGainCalibrationSettings";
            this.buttonSetGainCalibrationSettings.Size = new System.Drawing.Size(36, 26);
            this.buttonSetGainCalibrationSettings.TabIndex = 54;
            this.buttonSetGainCalibrationSettings.Text = "->";
            this.buttonSetGainCalibrationSettings.Click += new System.EventHandler(this.buttonSetGainCalibrationSettings_Click);
            // 
            // groupGainCalibrationSettingsSet
            // 
            this.groupGainCalibrationSettingsSet.Controls.Add(this.label19);
            this.groupGainCalibrationSettingsSet.Controls.Add(this.editGainCalibrationPowerSet);
            this.groupGainCalibrationSettingsSet.Controls.Add(this.radioUsePulseSet);
            this.groupGainCalibrationSettingsSet.Controls.Add(this.taggedRadioButton22);
            this.groupGainCalibrationSettingsSet.DataSetKey = "persistentData.publicData.gainCalibrationData.usePulseCalibration";
            this.groupGainCalibrationSettingsSet.Location = new System.Drawing.Point(10, 86);
            this.groupGainCalibrationSettingsSet.Name = "groupGainCalibrationSettingsSet";
            this.groupGainCalibrationSettingsSet.ReadOnlyDefault = false;
            this.groupGainCalibrationSettingsSet.Size = new System.Drawing.Size(192, 120);
            this.groupGainCalibrationSettingsSet.TabIndex = 53;
            this.groupGainCalibrationSettingsSet.TabStop = false;
            this.groupGainCalibrationSettingsSet.Text = "Set gain calibration settings";
            this.groupGainCalibrationSettingsSet.Undefined = false;
            this.groupGainCalibrationSettingsSet.Value = 0;
            // 
            // label19
            // 
            this.label19.Location = new System.Drawing.Point(12, 90);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(42, 18);
            this.label19.TabIndex = 54;
            this.label19.Text = "Power:";
            // 
            // editGainCalibrationPowerSet
            // 
            this.editGainCalibrationPowerSet.BackColor = System.Drawing.Color.Transparent;
            this.editGainCalibrationPowerSet.DataSetKey = null;
            this.editGainCalibrationPowerSet.EditColor = System.Drawing.SystemColors.Window;
            this.editGainCalibrationPowerSet.Format = "###.";
            this.editGainCalibrationPowerSet.Location = new System.Drawing.Point(78, 88);
            this.editGainCalibrationPowerSet.Name = "editGainCalibrationPowerSet";
            this.editGainCalibrationPowerSet.ReadOnlyDefault = false;
            this.editGainCalibrationPowerSet.Size = new System.Drawing.Size(70, 20);
            this.editGainCalibrationPowerSet.TabIndex = 53;
            this.editGainCalibrationPowerSet.TabStop = false;
            this.editGainCalibrationPowerSet.UsePrefix = true;
            this.editGainCalibrationPowerSet.WantedUnit = "W";
            // 
            // radioUsePulseSet
            // 
            this.radioUsePulseSet.AutoCheck = false;
            this.radioUsePulseSet.Location = new System.Drawing.Point(10, 48);
            this.radioUsePulseSet.Name = "radioUsePulseSet";
            this.radioUsePulseSet.Readonly = false;
            this.radioUsePulseSet.Size = new System.Drawing.Size(168, 34);
            this.radioUsePulseSet.TabIndex = 1;
            this.radioUsePulseSet.Tag = 1;
            this.radioUsePulseSet.Text = "Calibrate to integral of pulse (duration approx. 20 min)";
            this.radioUsePulseSet.CheckedChanged += new System.EventHandler(this.SetGainCalibrationSettings_CheckedChanged);
            // 
            // taggedRadioButton22
            // 
            this.taggedRadioButton22.AutoCheck = false;
            this.taggedRadioButton22.Checked = true;
            this.taggedRadioButton22.Location = new System.Drawing.Point(10, 16);
            this.taggedRadioButton22.Name = "taggedRadioButton22";
            this.taggedRadioButton22.Readonly = false;
            this.taggedRadioButton22.Size = new System.Drawing.Size(154, 34);
            this.taggedRadioButton22.TabIndex = 0;
            this.taggedRadioButton22.TabStop = true;
            this.taggedRadioButton22.Tag = 0;
            this.taggedRadioButton22.Text = "Calibrate to steady state (duration approx. 2 hours)";
            this.taggedRadioButton22.CheckedChanged += new System.EventHandler(this.SetGainCalibrationSettings_CheckedChanged);
            // 
            // subscriberGroup3
            // 
            this.subscriberGroup3.Controls.Add(this.taggedRadioButton12);
            this.subscriberGroup3.Controls.Add(this.taggedRadioButton11);
            this.subscriberGroup3.DataSetKey = "persistentData.publicData.gainSelectorEnabled";
            this.subscriberGroup3.Location = new System.Drawing.Point(266, 14);
            this.subscriberGroup3.Name = "subscriberGroup3";
            this.subscriberGroup3.ReadOnlyDefault = false;
            this.subscriberGroup3.Size = new System.Drawing.Size(213, 66);
            this.subscriberGroup3.Subscribe = true;
            this.subscriberGroup3.TabIndex = 46;
            this.subscriberGroup3.TabStop = false;
            this.subscriberGroup3.Text = "Current gain selection";
            this.subscriberGroup3.Undefined = false;
            this.subscriberGroup3.Value = 0;
            // 
            // taggedRadioButton12
            // 
            this.taggedRadioButton12.AutoCheck = false;
            this.taggedRadioButton12.Checked = true;
            this.taggedRadioButton12.Location = new System.Drawing.Point(10, 42);
            this.taggedRadioButton12.Name = "taggedRadioButton12";
            this.taggedRadioButton12.Readonly = false;
            this.taggedRadioButton12.Size = new System.Drawing.Size(124, 16);
            this.taggedRadioButton12.TabIndex = 1;
            this.taggedRadioButton12.TabStop = true;
            this.taggedRadioButton12.Tag = 0;
            this.taggedRadioButton12.Text = "Low gain always";
            // 
            // taggedRadioButton11
            // 
            this.taggedRadioButton11.AutoCheck = false;
            this.taggedRadioButton11.Location = new System.Drawing.Point(10, 20);
            this.taggedRadioButton11.Name = "taggedRadioButton11";
            this.taggedRadioButton11.Readonly = false;
            this.taggedRadioButton11.Size = new System.Drawing.Size(170, 16);
            this.taggedRadioButton11.TabIndex = 0;
            this.taggedRadioButton11.Tag = 1;
            this.taggedRadioButton11.Text = "Automatic gain selection";
            // 
            // buttonSetGainSelector
            // 
            this.buttonSetGainSelector.Location = new System.Drawing.Point(216, 36);
            this.buttonSetGainSelector.Name = "buttonSetGainSelector";
            this.buttonSetGainSelector.Size = new System.Drawing.Size(38, 26);
            this.buttonSetGainSelector.TabIndex = 48;
            this.buttonSetGainSelector.Text = "->";
            this.buttonSetGainSelector.Click += new System.EventHandler(this.buttonSetGainSelector_click);
            // 
            // groupGainSelector
            // 
            this.groupGainSelector.Controls.Add(this.taggedRadioButton7);
            this.groupGainSelector.Controls.Add(this.taggedRadioButton4);
            this.groupGainSelector.DataSetKey = "persistentData.publicData.gainSelectorEnabled";
            this.groupGainSelector.Location = new System.Drawing.Point(10, 12);
            this.groupGainSelector.Name = "groupGainSelector";
            this.groupGainSelector.ReadOnlyDefault = false;
            this.groupGainSelector.Size = new System.Drawing.Size(192, 66);
            this.groupGainSelector.Subscribe = true;
            this.groupGainSelector.TabIndex = 47;
            this.groupGainSelector.TabStop = false;
            this.groupGainSelector.Text = "Set gain selection";
            this.groupGainSelector.Undefined = false;
            this.groupGainSelector.Value = 0;
            // 
            // taggedRadioButton7
            // 
            this.taggedRadioButton7.AutoCheck = false;
            this.taggedRadioButton7.Checked = true;
            this.taggedRadioButton7.Location = new System.Drawing.Point(10, 42);
            this.taggedRadioButton7.Name = "taggedRadioButton7";
            this.taggedRadioButton7.Readonly = false;
            this.taggedRadioButton7.Size = new System.Drawing.Size(120, 16);
            this.taggedRadioButton7.TabIndex = 1;
            this.taggedRadioButton7.TabStop = true;
            this.taggedRadioButton7.Tag = 0;
            this.taggedRadioButton7.Text = "Low gain always";
            // 
            // taggedRadioButton4
            // 
            this.taggedRadioButton4.AutoCheck = false;
            this.taggedRadioButton4.Location = new System.Drawing.Point(10, 20);
            this.taggedRadioButton4.Name = "taggedRadioButton4";
            this.taggedRadioButton4.Readonly = false;
            this.taggedRadioButton4.Size = new System.Drawing.Size(152, 16);
            this.taggedRadioButton4.TabIndex = 0;
            this.taggedRadioButton4.Tag = 1;
            this.taggedRadioButton4.Text = "Automatic gain selection";
            // 
            // TAM3CalorimeterControlForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(772, 536);
            this.Controls.Add(this.tabControl);
            this.MinimizeBox = false;
            this.Name = "TAM3CalorimeterControlForm";
            this.Text = "TAM2CalorimeterControlForm";
            this.infoPanel.ResumeLayout(false);
            this.panelFeedback.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.subscriberGroup4.ResumeLayout(false);
            this.subscriberGroup2.ResumeLayout(false);
            this.tabControl.ResumeLayout(false);
            this.infoPage.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.currentMeasurementType.ResumeLayout(false);
            this.measurementType.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.panelDynamicCorrection.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.panelHeatflow.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.panelShortCircuit.ResumeLayout(false);
            this.panelShortCircuit.PerformLayout();
            this.subscriberGroup6.ResumeLayout(false);
            this.groupGainCalibrationSettingsSet.ResumeLayout(false);
            this.subscriberGroup3.ResumeLayout(false);
            this.groupGainSelector.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// Permission changes in the device cache re-run the page and button gating.
        /// </summary>
        private void deviceCache_PermissionsChanged(object sender, EventArgs e) {
            this.UpdateSecurityUI();
        }

        /// <summary>
        /// A change of the global user level re-runs the same gating.
        /// </summary>
        private void LabAssistantSettings_UserLevelChanged(object sender, System.EventArgs e) {
            this.UpdateSecurityUI();
        }

        /// <summary>
        /// Reads label visibility and writes label text only through the marshaller. A countdown is
        /// fetched only for a label that updateSettingsButtons has made visible. An invalid
        /// duration is shown as "Not specified". Marshaller-disabled and unauthorized-access errors
        /// are ignored, communication errors are swallowed, and every other exception is rethrown.
        /// </summary>
        private void updateTimer_Tick(object sender, System.EventArgs e) {
            try {
                string gainTimeStr = null;
                string pulseTimeStr = null;

                if ((bool)this.mainThreadMarshaller.GetProperty(this.labelGainCalTimeRemainingLabel, "Visible")) {
                    GaltaVan.Util.DoubleEx gainTime = device.GetRemainingDurationCalibration();
                    if (gainTime.Valid) {
                        gainTimeStr = TimeLeftToString(gainTime.Value);
                    } else {
                        gainTimeStr = "Not specified";
                    }
                }

                if ((bool)this.mainThreadMarshaller.GetProperty(this.labelPulseTimeRemainingLabel, "Visible")) {
                    GaltaVan.Util.DoubleEx pulseTime = device.GetRemainingDurationCalibration();
                    if (pulseTime.Valid) {
                        pulseTimeStr = TimeLeftToString(pulseTime.Value);
                    } else {
                        pulseTimeStr = "Not specified";
                    }
                }

                if (gainTimeStr != null) {
                    this.mainThreadMarshaller.SetProperty(labelGainCalTimeRemaining, "Text", gainTimeStr);
                }

                if (pulseTimeStr != null) {
                    this.mainThreadMarshaller.SetProperty(labelPulseTimeRemaining, "Text", pulseTimeStr);
                }

            } catch (MainThreadMarshallerDisabledException) {
                // Nothing to do
            } catch (System.UnauthorizedAccessException) {
                // Occurs while the device is not yet online; nothing to do.
            } catch (Exception ex) {
                if (!GaltaVan.Util.ExceptionManager.IsCommunicationException(ex)) {
                    throw;
                }
            }
        }

        /// <summary>
        /// An infinite duration counts as unknown and gives "Not specified". Any other value is
        /// formatted with the same hours-minutes-seconds pattern the duration edit uses.
        /// </summary>
        private string TimeLeftToString(double timeLeft) {
            if (Double.IsInfinity(timeLeft)) {
                return "Not specified";
            } else {
                return GaltaVan.Util.NumberConvert.DoubleToString(timeLeft, "##h##m##s");
            }
        }

        private void panel1_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {

        }

        /// <summary>
        /// The quick time-constant calibration starts raw dynamics calibration with true. The full
        /// calibration handler below passes false, and both share one abort path.
        /// </summary>
        private void buttonCalibrateTimeConstants_Click(object sender, EventArgs e) {
            try {
                if (this.calibrateDynamicsButtonMeansAbort) {
                    device.AbortRawDynamicsCalibration();
                } else {
                    device.StartRawDynamicsCalibration(true);
                }
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Same abort logic as the time-constant button; a start passes false for the full dynamic
        /// calibration.
        /// </summary>
        private void buttonCalibrateFullDynamics_Click(object sender, EventArgs e) {
            try {
                if (this.calibrateDynamicsButtonMeansAbort) {
                    device.AbortRawDynamicsCalibration();
                } else {
                    device.StartRawDynamicsCalibration(false);
                }
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// heatsinkToggleMeansActivate was set from the Peltier regulator state the last time
        /// UpdateHeatsinkControlToggle ran.
        /// </summary>
        private void buttonToggleActiveHeatsinkControl_Click(object sender, EventArgs e) {
            try {
                if (this.heatsinkToggleMeansActivate) {
                    device.ActivatePeltierRegulator();
                } else {
                    device.DeactivatePeltierRegulator();
                }
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Either radio in the set group rebinds the power edits, so the editable power matches the
        /// chosen calibration kind.
        /// </summary>
        private void SetGainCalibrationSettings_CheckedChanged(object sender, EventArgs e) {
            UpdateGainCalibrationSettings();
        }

        private void CurrentGainCalibrationSettings_CheckedChanged(object sender, EventArgs e) {
            UpdateGainCalibrationSettings();
        }

        /// <summary>
        /// Does nothing while the power edit is undefined. Otherwise it sends the pulse choice
        /// first and then the power, which by then is bound to the matching path.
        /// </summary>
        private void buttonSetGainCalibrationSettings_Click(object sender, EventArgs e) {
            if (this.editGainCalibrationPowerSet.Undefined) {
                return;
            }
            this.groupGainCalibrationSettingsSet.TransferToDataSet();
            this.editGainCalibrationPowerSet.TransferToDataSet();
        }

        /// <summary>
        /// Asks the device to reset its initial short circuit. The panel hides once the device
        /// clears the flag and UpdateShortCircuit runs.
        /// </summary>
        private void buttonResetInitialShort_Click(object sender, EventArgs e) {
            try {
                device.ResetInitialShortCircuit();
            } catch (Exception ex) {
                GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Registered with AddMainThread in OnShow, so the panel visibility changes on the UI
        /// thread.
        /// </summary>
        private void device_isPerformingInitialShortCircuit_ValueChanged(object sender, GaltaVan.DataSets.ValueChangedEventArgs e) {
            UpdateShortCircuit();
        }

        /// <summary>
        /// The dialog is disposed by the using block. The dynamic model is set only after OK, and
        /// only when both time-constant values parse as valid.
        /// </summary>
        private void buttonEditDynCorrTimeConstants_Click(object sender, EventArgs e) {
            try {
                using (DynCorrTimeConstantsDialog d = new DynCorrTimeConstantsDialog(device)) {
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        GaltaVan.Util.DoubleEx tau1PlusTau2 = d.editTau1PlusTau2.ValueEx;
                        GaltaVan.Util.DoubleEx tau1MulTau2 = d.editTau1MulTau2.ValueEx;
                        if (tau1PlusTau2.Valid && tau1MulTau2.Valid) {
                            device.SetDynamicModel(tau1PlusTau2.Value, tau1MulTau2.Value);
                        }
                    }
                }
            } catch (Exception ex) {
                GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Adapter that lets the interactive calculator act on this form's device. The plot's
        /// double times are converted to AbsTime, and action errors are reported rather than
        /// thrown.
        /// </summary>
        private sealed class ManualGainAndOffsetCalculator : IManualGainAndOffsetCalculator {
            TAM3CalorimeterControlForm owner;

            internal ManualGainAndOffsetCalculator(TAM3CalorimeterControlForm owner) {
                this.owner = owner;
            }
            
            public void CalculateAndSetOffset(double from, double to) {
                try {
                    GaltaVan.Util.AbsTime fromAbs = GaltaVan.Util.AbsTime.FromDouble(from);
                    GaltaVan.Util.AbsTime toAbs = GaltaVan.Util.AbsTime.FromDouble(to);
                    owner.device.CalculateAndSetOffset(fromAbs, toAbs);
                } catch (Exception ex) {
                    DeviceExceptionManager.ActionFailed(ex);
                }
            }

            public void CalculateAndSetGain(double from, double to, double expectedSignal) {
                try {
                    GaltaVan.Util.AbsTime fromAbs = GaltaVan.Util.AbsTime.FromDouble(from);
                    GaltaVan.Util.AbsTime toAbs = GaltaVan.Util.AbsTime.FromDouble(to);
                    owner.device.CalculateAndDefineGain(fromAbs, toAbs, expectedSignal);
                } catch (Exception ex) {
                    DeviceExceptionManager.ActionFailed(ex);
                }
            }

            /// <summary>
            /// Unauthorized-access and communication errors, which occur while the device is
            /// unreachable or not yet online, give Undefined instead of an exception. Any other
            /// error is rethrown.
            /// </summary>
            public GaltaVan.Util.DoubleEx GetCommonOutputPower() {
                try {
                    return owner.device.GetCurrentHeaterOutput();
                } catch (Exception ex) {
                    if ((ex is UnauthorizedAccessException) ||
                        GaltaVan.Util.ExceptionManager.IsCommunicationException(ex)) {

                        return GaltaVan.Util.DoubleEx.Undefined;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// A change on any of the six watched flags recomputes every button and countdown label.
        /// The subscription wraps it in MainThreadListener, so it runs on the UI thread.
        /// </summary>
        private class CalibrationListener : GaltaVan.DataSets.ValueSubscriberAdapter {
            TAM3CalorimeterControlForm owner;

            internal CalibrationListener(TAM3CalorimeterControlForm owner) {
                this.owner = owner;
            }

            public override void valueChanged(GaltaVan.DataSets.Value value, GaltaVan.DataSets.ValueChange change, GaltaVan.Util.AbsTime time) {
                owner.updateSettingsButtons();
            }
        }
    }
}
