/*
 * Drives a TAM Air control window with two tabs: an Overview that plots one signal history per
 * calorimeter, and a Control page that shows and changes gain, offset, dynamic-correction results
 * and measurement type for the calorimeters picked in a selector. The two calorimeter selectors
 * mirror each other's selection, and the Overview selection is saved in the device's plot
 * settings. Display state drives the work: OnShow starts the plotter, the state tracker, the
 * device event, the marshaller and the one-second timer, and OnHide stops them again.
 * UpdateControlPage is the common refresh path: it rebinds the edit fields to the data sets of the
 * selected calorimeters, chooses the heat-flow or dynamic panel, then enables buttons from the
 * combined calorimeter state. Button handlers call the device directly and send failures to
 * DeviceExceptionManager.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;

using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    /// <summary>
    /// The main form for the TAMAirController.
    /// </summary>
    public partial class TAMAirControlForm : System.Windows.Forms.Form, IDisplayStateListener, IValueProvider
    {
        /// <summary>
        /// Links one overview plot entry to one calorimeter index, so the plotter sees an entry as
        /// selected exactly when that index is ticked in the Overview selector, read live on every
        /// query.
        /// </summary>
        private class SelectableCalorimeter : ISelectableObject
        {
            TAMAirControlForm owner;
            int index;

            public SelectableCalorimeter(TAMAirControlForm owner, int index)
            {
                this.owner = owner;
                this.index = index;
            }

            public bool Selected
            {
                get
                {
                    return owner.calorimeterSelectorOverview.getSelected(index);
                }
            }
        }

        /// <summary>
        /// A manual gain and offset calculator that will use its containing form to perform
        /// the actions.
        /// </summary>
        ///
        private sealed class ManualGainAndOffsetCalculator :
            IManualGainAndOffsetCalculator
        {
            /// <summary>
            /// Parent form; both calculations read its Overview selection and call its device.
            /// </summary>
            private TAMAirControlForm owner;

            /// <summary>
            /// Constructs a gain and offset calculator
            /// </summary>
            ///
            public ManualGainAndOffsetCalculator(TAMAirControlForm owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Calculates and sets the offset.
            /// </summary>
            public void CalculateAndSetOffset(double from, double to)
            {
                try
                {
                    // The offset is computed and set for the calorimeters selected on the Overview
                    // tab, not the Control tab.
                    owner.m_device.CalculateAndSetOffset( owner.SelectedOverviewIndices, from, to);
                }
                catch (Exception e)
                {
                    DeviceExceptionManager.ActionFailed(e);
                }
            }

            /// <summary>
            /// Calculates and sets the gain.
            /// </summary>
            ///
            public void CalculateAndSetGain(double from, double to, double expectedSignal)
            {
                try
                {
                    // Spreads the single expected signal over every selected calorimeter: with
                    // indices {0, 2, 5} and expectedSignal 2.0 the device gets {2.0, 2.0, 2.0}. An
                    // empty selection passes two empty arrays.
                    int[] selectedIndices = owner.SelectedOverviewIndices;

                    double[] expectedSignals = new double[selectedIndices.Length];
                    for (int i = 0; i < expectedSignals.Length; i++)
                    {
                        expectedSignals[i] = expectedSignal;
                    }

                    owner.m_device.CalculateAndDefineGain(selectedIndices, from, to, expectedSignals);
                }
                catch (Exception e)
                {
                    DeviceExceptionManager.ActionFailed(e);
                }
            }

        /// <summary>
        /// Returns the typical heater output, but a valid reading of exactly zero becomes
        /// Undefined. Missing permission and communication errors also give Undefined instead of an
        /// exception, and any other exception is rethrown to the caller.
        /// </summary>
        public DoubleEx GetCommonOutputPower()
            {
                try {
                    DoubleEx result =  owner.m_device.GetTypicalCurrentHeaterOutput();
                    if ( result.Valid && result.Value == 0)
                        return DoubleEx.Undefined;
                    else
                        return result;
                } catch (Exception ex) {
                    if ( ex is System.UnauthorizedAccessException || ExceptionManager.IsCommunicationException(ex))
                        return DoubleEx.Undefined;
                    throw;
                }
            }
        }

        /// <summary>
        /// Tab pages added by UpdateSecurityUI; they are disposed together when advanced access is
        /// lost.
        /// </summary>
        private System.Collections.Generic.List<TabPage> m_advancedPages = new System.Collections.Generic.List<TabPage>();

        /// <summary>
        /// Constant describing the time axis range if the time axis is AutoRange.
        /// </summary>
        private const double TimeAxisRange = 3600;

        /// <summary>
        /// Device being controlled, and its cache, which supplies data-set values, permissions and
        /// the calorimeter count.
        /// </summary>
        private TAMAirDevice m_device;
        private TAMAirDeviceCache m_deviceCache;

        /// <summary>
        /// Fires updateTimer_Tick every 1000 timer units to refresh the remaining calibration time;
        /// it runs only while the form is shown.
        /// </summary>
        private GaltaVan.Util.ITimer m_updateTimer;
        /// <summary>
        /// Lets updateTimer_Tick read and set control properties through the UI thread; once it is
        /// disabled, those calls throw MainThreadMarshallerDisabledException, which the tick
        /// ignores.
        /// </summary>
        private GaltaVan.LabAssistant.UI.MainThreadMarshaller m_mainThreadMarshaller;
        private TablePlotter m_infoPlotter;
        private InteractiveGainAndOffsetCalculator m_gainAndOffsetCalculator;
        /// <summary>
        /// One entry per calorimeter, with the array position equal to the calorimeter index;
        /// SelectedOverviewIndices depends on that.
        /// </summary>
        private TablePlotter.TablePlotEntry[] m_plotChannelEntries;

        /// <summary>
        /// Combines the states of the calorimeters selected in calorimeterSelectorControl into one
        /// bit set for UpdateButtons, and raises StateChanged when it changes.
        /// </summary>
        private CalorimeterStateTracker m_stateTracker = null;
        private bool m_isShown = false;
        /// <summary>
        /// Set by UpdateButtons from the current state and read by the click handlers, so the same
        /// button either starts or stops the heater or calibration.
        /// </summary>
        private bool m_bnHeaterMeansDisable = false;
        private bool m_bnCalibrateMeansAbort = false;
        private bool m_isRawDynCalibrateAbort = false;
        /// <summary>
        /// Set while one selector copies its selection into the other, so the two SelectionChanged
        /// handlers do not keep feeding each other.
        /// </summary>
        private bool m_settingIndices = false;
        private bool m_isShowingAdvancedPages = false;

        /// <summary>
        /// Selection used in the last UpdateMeasurementType pass, plus a flag forcing the next
        /// pass; both let it skip rebinding when nothing changed.
        /// </summary>
        private int[] m_lastSelectedIndices_mt = null;
        private bool m_measurementTypeChanged_mt = false;


        /// <summary>
        /// Constructs an TAMAirControlForm
        /// </summary>
        ///
        public TAMAirControlForm(global::GaltaVan.LabAssistant.Devices.Device device)
        {
            // The designer controls must exist before the tags, tracker and plotter below refer to
            // them.
            InitializeComponent();

            m_device = (TAMAirDevice)device;
            m_deviceCache = (TAMAirDeviceCache)DeviceCacheManager.GetDeviceCache( device);

            // The radio buttons carry the MeasurementType values as int tags, so Value on the
            // surrounding groups can be cast directly to MeasurementType.
            radioCurrHeatFlow.Tag = radioSetHeatFlow.Tag = (int)MeasurementType.HeatFlow;
            radioCurrDynCorr.Tag = radioSetDynCorr.Tag = (int)MeasurementType.DynamicCorrection;

            m_stateTracker = new CalorimeterStateTracker(m_device, calorimeterSelectorControl, TAMAirCalStateBits.BitScanning | TAMAirCalStateBits.BitReadonly | TAMAirCalStateBits.BitEnabled );
            m_updateTimer = new VanillaTimer(new EventHandler(updateTimer_Tick), 1000);
            m_mainThreadMarshaller = new GaltaVan.LabAssistant.UI.MainThreadMarshaller();

            // The plotter must be built before InitControlPage: restoring the Overview selection
            // raises a SelectionChanged that calls m_infoPlotter.UpdatePlot.
            m_infoPlotter = new TablePlotter(plotControlOverview, tabPageOverview, null,
                                                        PlotterOptions.AllowAutoYAxis |
                                                        PlotterOptions.FreezeAllowed |
                                                        PlotterOptions.AutoHighlightOnOver |
                                                        PlotterOptions.ShowTablePlotEntryMenu, TablePlotter.DeviceViewerState);

            {
                UICommandManager.AddControlBar(tabPageOverview,
                    new StaticCommandSet(LabAssistantCommand.SUBTRACT_OFFSET,
                    LabAssistantCommand.DEFINE_GAIN));

                m_infoPlotter.DefaultTimeAxisRangeLength = TimeAxisRange;
                // Selectors get the device and the saved Overview selection before AddCurves
                // creates entries whose selection reads from that selector.
                InitControlPage();

                AddCurves();

                ManualGainAndOffsetCalculator manualGainAndOffsetCalculator = new ManualGainAndOffsetCalculator(this);
                // Wraps the manual calculator so that interactive offset and gain actions on the
                // overview plot end in device calls for the selected calorimeters.
                m_gainAndOffsetCalculator = new InteractiveGainAndOffsetCalculator(m_infoPlotter, manualGainAndOffsetCalculator);

                LabAssistantSettings.UserLevelChanged += new EventHandler(LabAssistantSettings_UserLevelChanged);
                m_deviceCache.PermissionsChanged += new System.EventHandler(deviceCache_PermissionsChanged);

                UpdateSecurityUI();


                // Unlike the Advanced settings page, the additional data page and the Edit button
                // are decided only here; later user-level or permission changes do not add or
                // remove them.
                if (LabAssistantSettings.UserLevel >= UserLevel.Master && m_deviceCache.CanChangeAdvancedSettings())
                {
                    AdditionalDataPage additionalDataControl = new AdditionalDataPage(m_device);
                    // Moves the first tab of the additional data page into this tab control at
                    // position 2, after Overview and Control.
                    UIUtil.TransferTabPage(tabControl, 2, additionalDataControl.tabControlAdditionalData, 0);
                    ExtractedControlsTracker.controlsExtracted(additionalDataControl, this);
                }
                buttonEditGainAndOffset.Visible = LabAssistantSettings.UserLevel >= UserLevel.Master && m_deviceCache.CanChangeAdvancedSettings();
            }
        }

        /// <summary>
        /// Create or remove security dependent UI elements, dependent on permissions
        /// </summary>
        ///
        void UpdateSecurityUI()
        {
            // Needs both Master user level and cache permission for advanced settings; losing
            // either removes the page again. The flag keeps repeated calls from adding a second
            // page.
            if (LabAssistantSettings.UserLevel >= UserLevel.Master && m_deviceCache.CanChangeAdvancedSettings())
            {
                if (!m_isShowingAdvancedPages)
                {
                    AdvancedAccessSelectorPage advControl = new AdvancedAccessSelectorPage(m_device);
                    TabPage page = new TabPage("Advanced settings");
                    page.Controls.Add(advControl);
                    this.tabControl.Controls.Add(page);
                    advControl.Visible = true;
                    m_advancedPages.Add(page);

                    m_isShowingAdvancedPages = true;
                }
            }
            else
            {
                if (m_isShowingAdvancedPages)
                {
                    // Disposing each page also takes it out of the tab control, so no separate
                    // removal step is needed.
                    foreach (TabPage page in m_advancedPages)
                        page.Dispose();
                    m_advancedPages.Clear();
                    m_isShowingAdvancedPages = false;
                }
            }
        }

        #region IValueProvider Members

        /// <summary>
        /// Returns null for paths the device cache does not hold, instead of asking the cache for
        /// them.
        /// </summary>
        public Value GetValue(string path)
        {
            if (!m_deviceCache.HasValue(path))
                return null;
            return m_deviceCache.GetValue(path);
        }

        #endregion

        #region IDisplayListener Members

        /// <summary>
        /// Called when the devicecontrol is shown. Starts the stateTracker and
        /// plotting of curves.
        /// </summary>
        ///
        void IDisplayStateListener.OnShow()
        {
            try
            {
                // Guards against a second OnShow without an OnHide between them, which would
                // subscribe handlers and start the plotter twice.
                if (!m_isShown)
                {
                    m_isShown = true;

                    m_infoPlotter.Start();
                    m_gainAndOffsetCalculator.Start();

                    m_stateTracker.StateChanged += new EventHandler(stateTracker_StateChanged);
                    m_stateTracker.Enabled = true;

                    // The device event is delivered on the main thread, so its handler can update
                    // buttons directly.
                    m_device.CalibrationPowerEnabledChanged.AddMainThread(new EventHandler(device_CalibrationPowerEnabledChanged));

                    UpdateHeatflowCorrectionData();
                    UpdateControlPage();

                    // The marshaller is enabled before the timer, because each tick reads and
                    // writes controls through it. The direct tick fills the time-remaining labels
                    // without waiting for the first interval.
                    m_mainThreadMarshaller.Enabled = true;
                    m_updateTimer.Enabled = true;
                    updateTimer_Tick(null, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                DeviceExceptionManager.OnShowFailed(e);
            }
        }

        /// <summary>
        /// Called when the device is hidden. Stops the plotters.
        /// </summary>
        ///
        void IDisplayStateListener.OnHide()
        {
            try
            {
                if (m_isShown)
                {
                    // Undoes OnShow; the marshaller and timer are stopped before the tracker so no
                    // tick or state event refreshes controls of a hidden form.
                    m_isShown = false;

                    m_infoPlotter.Stop();

                    m_gainAndOffsetCalculator.Stop();

                    m_mainThreadMarshaller.Enabled = false;
                    m_updateTimer.Enabled = false;

                    m_stateTracker.Enabled = false;
                    m_stateTracker.StateChanged -= new EventHandler(stateTracker_StateChanged);

                    m_device.CalibrationPowerEnabledChanged.Remove(new EventHandler(device_CalibrationPowerEnabledChanged));
                }
            }
            catch (Exception e)
            {
                DeviceExceptionManager.OnHideFailed(e);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The marshaller and timer are stopped first, so a late tick hits the ignored
                    // MainThreadMarshallerDisabledException instead of controls being disposed.
                    // Cleanup errors are reported and do not stop base disposal.
                    m_mainThreadMarshaller.Enabled = false;
                    m_updateTimer.Enabled = false;

                    if (m_stateTracker!=null)
                    {
                        m_stateTracker.Dispose();
                        m_stateTracker = null;
                    }

                    LabAssistantSettings.UserLevelChanged -= new EventHandler(LabAssistantSettings_UserLevelChanged);
                    m_deviceCache.PermissionsChanged -= new EventHandler(deviceCache_PermissionsChanged);
                }
                catch (Exception e)
                {
                    DeviceExceptionManager.DisposeFailed(e);
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        private void UpdateMeasurementTypePanel()
        {
            try
            {
            // An undefined or mixed current measurement type stays as -1, which matches neither
            // case below and so hides both panels.
            MeasurementType measurementType = (MeasurementType) (-1);
            if (!currentMeasurementType.Undefined)
                    measurementType = (MeasurementType) currentMeasurementType.Value;

            //HeatFlowCorrection
            panelHeatflow.Visible = ( measurementType == MeasurementType.HeatFlow );
            // Both panels sit at the same place on panelControl, so at most one is visible at a
            // time.
            panelDynCorr.Visible  = ( measurementType == MeasurementType.DynamicCorrection );
        }
            catch (Exception e)
            {
                DeviceExceptionManager.UpdateFailed(e);
            }
        }

        /// <summary>
        /// Element-wise comparison of two index arrays; a different length or order counts as
        /// different, so {1,2} and {2,1} are not equal. Both arrays must be non-null.
        /// </summary>
        private static bool Equals( int[] array1, int[] array2)
        {
            if ( array1.Length != array2.Length)
                return false;

            for (int i = 0; i < array1.Length; i++)
                if (array1[i] != array2[i])
                    return false;

            return true;
        }

        private void UpdateMeasurementType()
        {
            // Rebinds the two measurement-type groups to the "measurementType" setting of each
            // selected calorimeter. It returns early when the selection equals the last one and
            // currentMeasurementType_CheckedChanged has not set the change flag.
            int maxIndex = m_deviceCache.GetNumCalorimeters() - 1;
            int[] selectedIndices = SelectedControlIndices;
            if ( m_lastSelectedIndices_mt != null &&
                 Equals(selectedIndices, m_lastSelectedIndices_mt) &&
                 !m_measurementTypeChanged_mt)
                return;

            // Keeps a copy, not the selector's own array, so the next comparison sees the
            // selection as it was now.
            m_lastSelectedIndices_mt = (int[])selectedIndices.Clone();
            m_measurementTypeChanged_mt = false;

            int length = selectedIndices.Length;
            IntegerValue[] values = new IntegerValue[length];
            int c = 0;
            try
            {
                for (int i = 0; i < selectedIndices.Length; i++)
                {
                    int index = selectedIndices[i];
                    // Indices outside 0..count-1 are skipped. With 4 calorimeters (maxIndex 3) and
                    // selection {1, 5}, only index 1 is kept, c ends at 1 and the array is shrunk
                    // to one value.
                    if (0<=index && index<=maxIndex)
                    {
                        DataSet ds = (DataSet)m_deviceCache.GetValue("persistentData.publicData.settings["+index+"]" );
                        IntegerValue value = (IntegerValue) ds.getValue("measurementType");
                        values[c] = value;
                        // Reads the value once, so a DataSetException raised while reading it goes
                        // to the catch below before any group is rebound.
                        value.Get().intValue();
                        c++;
                    }
                }

                if ( length != c)
                    values = MemUtilities.realloc(values, c);

                // The set group and the read-only current group use the same values; only then is
                // the panel chosen from the current type.
                measurementType.SetDataSetValues( values);
                currentMeasurementType.SetDataSetValues( values);
                UpdateMeasurementTypePanel();
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
            }
        }

        private void UpdateButtons()
        {
            // The heater button text follows the device flag, and the click handler reads
            // m_bnHeaterMeansDisable to decide whether to turn the heater on or off.
            bool heaterEnabled = m_device.CalibrationPowerEnabled;
            m_bnHeaterMeansDisable = heaterEnabled;
            buttonToggleHeater.Text = (m_bnHeaterMeansDisable ? "Turn off calibration heater" : "Turn on calibration heater");

            int numChannels = SelectedControlIndices.Length;

            bool readonlyMode, heaterActive, calibrationActive, rawDynCalibrationActive;

            bool showGainTimeRemaining = false;
            bool showRawDynTimeRemaining = false;

            // With no calorimeter selected, everything is treated as read-only, so all controls in
            // panelControl are disabled.
            if ( numChannels > 0)
            {
                string mode;
                TAMAirCalStateBits state = m_stateTracker.GetCalorimeterSetState(out mode);

                readonlyMode = (state & TAMAirCalStateBits.BitReadonly) != 0;
                heaterActive = true;

                // While a gain calibration runs, the button becomes Abort. It stays enabled and
                // shows the time left only if, apart from the read-only bit, the combined state is
                // exactly "calibrating gain". Example: gain calibration plus raw-dynamics
                // calibration gives Abort text but a disabled button.
                if ((state & TAMAirCalStateBits.BitCalibratingGain) != 0)
                {
                    buttonCalibrateGainHeatflow.Text = LabAssistantResources.GetDefaultString("tam3CalAbortGainCalibration");
                    m_bnCalibrateMeansAbort = true;
                    calibrationActive = ((state & ~(TAMAirCalStateBits.BitReadonly)) == TAMAirCalStateBits.BitCalibratingGain);
                    showGainTimeRemaining = ((state & ~(TAMAirCalStateBits.BitReadonly)) == TAMAirCalStateBits.BitCalibratingGain);
                }
                else
                {
                    buttonCalibrateGainHeatflow.Text = LabAssistantResources.GetDefaultString("tam3CalStartGainCalibration");
                    m_bnCalibrateMeansAbort = false;
                    // Starting is allowed only when the combined state has no bits at all.
                    calibrationActive = (state == TAMAirCalStateBits.None);
                }

                // Same rule as the gain block above; the full and time-constant buttons share one
                // abort flag, so either can abort a running raw-dynamics calibration.
                if ((state & TAMAirCalStateBits.BitCalibratingRawDyn) != 0)
                {
                    buttonCalibrateFullDynamics.Text = LabAssistantResources.GetDefaultString("tam3MultiCalAbortCalibration");
                    buttonCalibrateTimeConstants.Text = LabAssistantResources.GetDefaultString("tam3MultiCalAbortCalibration");
                    m_isRawDynCalibrateAbort = true;
                    rawDynCalibrationActive = ((state & ~(TAMAirCalStateBits.BitReadonly)) == TAMAirCalStateBits.BitCalibratingRawDyn);
                    showRawDynTimeRemaining = ((state & ~(TAMAirCalStateBits.BitReadonly)) == TAMAirCalStateBits.BitCalibratingRawDyn);
                }
                else
                {
                    buttonCalibrateFullDynamics.Text = LabAssistantResources.GetDefaultString("tam3MultiCalStartFullDynamicCal");
                    buttonCalibrateTimeConstants.Text = LabAssistantResources.GetDefaultString("tam3MultiCalStartTimeConstCal");
                    m_isRawDynCalibrateAbort = false;
                    rawDynCalibrationActive = (state == TAMAirCalStateBits.None);
                }
            }
            else
            {
                heaterActive = false;
                calibrationActive = false;
                rawDynCalibrationActive = false;
                readonlyMode = true;
            }

            // The heater and calibration buttons are set after the recursive enable, so the
            // specific rules above take priority.
            if ( !readonlyMode )
            {
                UIUtil.setEnabledRecursive( panelControl, true);

                buttonToggleHeater.Enabled = heaterActive;
                buttonCalibrateGainHeatflow.Enabled = calibrationActive;
                buttonCalibrateFullDynamics.Enabled = rawDynCalibrationActive;
                buttonCalibrateTimeConstants.Enabled = rawDynCalibrationActive;
            }
            else
            {
                // Disables every child, then re-enables panelControl itself while its children
                // stay disabled.
                UIUtil.setEnabledRecursive( panelControl, false);
                panelControl.Enabled = true;
            }

            // Clears the previous countdown when the label first appears, so old text is not shown
            // until the next timer tick writes a new value.
            if ( showGainTimeRemaining && !labelGainCalTimeRemaining.Visible)
                labelGainCalTimeRemaining.Text = "";
            labelGainCalTimeRemainingLabel.Visible = showGainTimeRemaining;
            labelGainCalTimeRemaining.Visible = showGainTimeRemaining;

            if ( showRawDynTimeRemaining && !labelRawDynCalTimeRemaining.Visible)
                labelRawDynCalTimeRemaining.Text = "";
            labelRawDynCalTimeRemainingLabel.Visible = showRawDynTimeRemaining;
            labelRawDynCalTimeRemaining.Visible = showRawDynTimeRemaining;
        }

        private void stateTracker_StateChanged(object sender, EventArgs e)
        {
            UpdateControlPage();
        }

        #region Information about the selected parts

        /// <summary>
        /// Selection of the Control tab selector; buttons and edit fields on the Control page use
        /// it.
        /// </summary>
        private int[] SelectedControlIndices
        {
            get
            {
                return calorimeterSelectorControl.SelectedIndices;
            }
        }

        /// <summary>
        /// Indices of the plot entries whose calorimeter is ticked in the Overview selector.
        /// Because entry i belongs to calorimeter i, these are calorimeter indices; AddCurves must
        /// have run first.
        /// </summary>
        private int[] SelectedOverviewIndices
        {
            get
            {
                List<int> list = new List<int>();

                for (int i =0; i < m_plotChannelEntries.Length; i++)
                {
                    if (m_plotChannelEntries[i].SelectableObject.Selected) {
                        list.Add(i);
                    }
                }
                return list.ToArray();
            }
        }

        #endregion

        #region Initializing plotting

        private void InitControlPage()
        {
            calorimeterSelectorControl.TAMAirDevice = m_device;

            calorimeterSelectorOverview.TAMAirDevice = m_device;
            // Restores the Overview selection saved in the plot settings;
            // calorimeterSelectorOverview_SelectionChanged copies it to the Control selector.
            calorimeterSelectorOverview.setSelectedIndices( TAMAirPlotSettings.GetPlotSettings(m_device).getShowPlots());
        }

        private void AddCurves()
        {
            try
            {
                DeviceRootReference rootRef = DeviceRootReference.GetRootReference( m_device);

                int numCalorimeters = m_device.NumCalorimeters;

                TablePlotter.TablePlotEntry[] entries = new TablePlotter.TablePlotEntry[numCalorimeters];

                for (int i = 0; i < numCalorimeters; i++)
                {
                    string signalName = "signal";
                    // Each curve plots the "signal" history of channels[i]. GetHistory is called
                    // for the path before its localized name is looked up and the entry is built.
                    string completePath = "channels[" + i + "]." + signalName;
                    m_device.GetHistory( completePath);
                    string localizedPath = m_device.GetHistoryLocalizedName(completePath);

                    RootedValue hist = new RootedValue(rootRef, completePath, localizedPath);
                    SelectableCalorimeter selectable = new SelectableCalorimeter(
                        this, i);
                    TablePlotter.TablePlotEntry entry = TablePlotter.ExtractDefaultTablePlot(
                        hist, null);
                    entry.SelectableObject = selectable;
                    entries[i] = entry;

                    m_infoPlotter.AddEntry( entry);
                }

                // Assigned only after every entry is built, so a DataSetException part way through
                // leaves the field unchanged.
                m_plotChannelEntries = entries;
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
            }
        }

        #endregion

        private void UpdateHeatflowCorrectionData( )
        {
            // Collects, for each selected calorimeter in order, the gain, offset, last calibration
            // time and both time constants. Each list therefore has one element per selected
            // index.
            int[] selectedIndices = SelectedControlIndices;

            List<FloatValue> gainValues = new List<FloatValue>();
            List<FloatValue> offsetValues = new List<FloatValue>();
            List<TimeValue> timeLastGainCalibration = new List<TimeValue>();

            List<FloatValue> tau1Plustau2 = new List<FloatValue>();
            List<FloatValue> tau1MulTau2 = new List<FloatValue>();

            try
            {
                for (int i = 0; i < selectedIndices.Length; i++)
                {
                    int index = selectedIndices[i];

                    string subDataSetName = "persistentData.publicData.calorimeterHardwareDatas["+index+"]";

                    // Heatflow
                    DataSet linData = (DataSet)m_deviceCache.GetValue( subDataSetName + ".linTransformData");
                    gainValues.Add( (FloatValue) linData.getValue( "gain"));
                    offsetValues.Add( (FloatValue) linData.getValue( "offset"));
                    timeLastGainCalibration.Add( (TimeValue) linData.getValue( "timeLastCalibration"));

                    //DynCorr
                    DataSet dynData =  (DataSet) m_deviceCache.GetValue( subDataSetName + ".dynamicCorrection");
                    tau1Plustau2.Add(  (FloatValue)dynData.getValue( "tau1PlusTau2"));
                    tau1MulTau2.Add(  (FloatValue)dynData.getValue( "tau1MulTau2"));
                }

                FloatValue[] gainValuesA = gainValues.ToArray();
                FloatValue[] offsetValuesA = offsetValues.ToArray();
                TimeValue[] timeLastGainCalibrationA = timeLastGainCalibration.ToArray();

                FloatValue[] tau1Plustau2A = tau1Plustau2.ToArray();
                FloatValue[] tau1MulTau2A = tau1MulTau2.ToArray();

                //HeatFlowCorrection
                editGain.SetDataSetValues( gainValuesA);
                // The heat-flow and dynamic panels share the same gain, offset and time arrays, so
                // both show the same values whichever panel is visible.
                editGainDynCorr.SetDataSetValues( gainValuesA);
                editOffset.SetDataSetValues( offsetValuesA);
                editOffsetDynCorr.SetDataSetValues( offsetValuesA);
                dateTimeLabelLastGainCalibration.SetDataSetValues( timeLastGainCalibrationA);
                dateTimeLastGainCalibrationDynCorr.SetDataSetValues( timeLastGainCalibrationA);

                editTau1PlusTau2.SetDataSetValues( tau1Plustau2A);
                editTau1MulTau2.SetDataSetValues( tau1MulTau2A);
            }
            catch (DataSetException e)
            {
                Unexpected.exception( e);
            }
        }

        /// <summary>
        /// Order matters: data bindings first, then UpdateMeasurementType picks the visible panel,
        /// then UpdateButtons enables controls from the tracker state.
        /// </summary>
        private void UpdateControlPage( )
        {
            UpdateHeatflowCorrectionData();
            UpdateMeasurementType();
            UpdateButtons();
        }

        private void deviceCache_PermissionsChanged(object sender, EventArgs e)
        {
            UpdateSecurityUI();
        }

        private void LabAssistantSettings_UserLevelChanged(object sender, EventArgs e)
        {
            UpdateSecurityUI();
        }

        private void checkBoxSelectedCalorimeter_CheckedChanged(object sender, EventArgs e)
        {
            UpdateControlPage();
        }

        private void buttonToggleHeater_Click(object sender, EventArgs e)
        {
            // Uses the state from the last UpdateButtons call; the button text changes only when
            // the device raises CalibrationPowerEnabledChanged.
            if (m_bnHeaterMeansDisable)
                m_device.CalibrationPowerEnabled = false;
            else
                m_device.CalibrationPowerEnabled = true;
        }

        private void device_CalibrationPowerEnabledChanged(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        private void calorimeterSelector_selectionChanged( object source, EventArgs e)
        {
        }

        private void calorimeterSelectorControl_SelectionChanged(object sender, EventArgs e)
        {
            // Refreshes the Control page, then copies the selection to the Overview selector
            // unless this change was itself copied from there.
            UpdateControlPage();
            if (!m_settingIndices)
            {
                m_settingIndices = true;
                calorimeterSelectorOverview.setSelectedIndices(calorimeterSelectorControl.getSelectedIndices());
                m_settingIndices = false;
            }
        }

        private void calorimeterSelectorOverview_SelectionChanged(object sender, EventArgs e)
        {
            // Null until the constructor builds the plotter, so selection changes raised before
            // that only copy and save the selection.
            if (m_infoPlotter!=null) {
                m_infoPlotter.UpdatePlot();
            }
            // Saves the Overview selection in the device's plot settings, which InitControlPage
            // reads back when the form is built again.
            TAMAirPlotSettings.GetPlotSettings(m_device).setShowPlots(calorimeterSelectorOverview.getSelectedIndices());
            if ( !m_settingIndices)
            {
                m_settingIndices = true;
                calorimeterSelectorControl.setSelectedIndices(calorimeterSelectorOverview.getSelectedIndices());
                m_settingIndices = false;
            }
        }

        private void buttonCalibrateGainHeatflow_Click(object sender, EventArgs e)
        {
            int[] indices = SelectedControlIndices;
            try
            {
                // Whether the button means Abort comes from the last UpdateButtons call; abort has
                // no index argument.
                if ( m_bnCalibrateMeansAbort)
                    m_device.StopHeatFlowGainCalibration();
                else
                    m_device.StartHeatFlowGainCalibration(indices , true);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void buttonEditGainAndOffset_Click(object sender, EventArgs e)
        {
            try
            {
                int[] indices = SelectedControlIndices;
                if (indices.Length == 0)
                    return;
                // Starts the dialog from the values shown in the edit fields, which combine all
                // selected calorimeters.
                DoubleEx old_gain = editGain.ValueEx;
                DoubleEx old_offset = editOffset.ValueEx;

                using (GainAndOffsetDialog dialog =
                    new GainAndOffsetDialog(m_device, old_gain, old_offset))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        DoubleEx new_gain = dialog.editGain.ValueEx;
                        DoubleEx new_offset = dialog.editOffset.ValueEx;

                        // Each value is applied to every selected calorimeter only if it is valid;
                        // an invalid entry leaves that quantity unchanged while the other may
                        // still be set.
                        if (new_gain.Valid)
                            for (int i = 0; i < indices.Length; i++)
                                m_device.SetGain(indices[i], new_gain.Value);
                        if (new_offset.Valid)
                            for (int i = 0; i < indices.Length; i++)
                                m_device.SetOffset(indices[i], new_offset.Value, false);
                    }
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private string TimeLeftToString(double timeLeft)
        {
            // An infinite remaining time is shown as "Not specified"; any other value is formatted
            // with the "##h##m##s" pattern.
            if (double.IsInfinity(timeLeft))
                return "Not specified";

            return NumberConvert.DoubleToString(timeLeft, "##h##m##s");
        }

        private void updateTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                string gainText = null;
                string rawDynText = null;

                int[] indices = null;

                // Runs on the timer and once from OnShow, so control properties are read through
                // the marshaller. The device is asked only while a time-remaining label is
                // visible, and both labels use the same selected indices.
                if ( (bool)m_mainThreadMarshaller.GetProperty( labelGainCalTimeRemainingLabel, "Visible"))
                {
                    indices = (int[])m_mainThreadMarshaller.GetProperty( calorimeterSelectorControl, "SelectedIndices");
                    // No selection reported means nothing is written to either label during this
                    // tick.
                    if (indices == null)
                        return;

                    double timeLeft = m_device.GetRemainingDurationCalibration(indices);
                    gainText = TimeLeftToString(timeLeft);
                }

                if ((bool)m_mainThreadMarshaller.GetProperty(labelRawDynCalTimeRemainingLabel, "Visible"))
                {
                    if (indices == null)
                        indices = (int[])m_mainThreadMarshaller.GetProperty(calorimeterSelectorControl, "SelectedIndices");
                    if (indices == null)
                        return;

                    double timeLeft = m_device.GetRemainingDurationCalibration(indices);
                    rawDynText = TimeLeftToString(timeLeft);
                }

                // Labels are written only after both queries succeed, so a failing query leaves
                // both labels as they were.
                if (gainText != null)
                    m_mainThreadMarshaller.SetProperty(labelGainCalTimeRemaining, "Text", gainText);

                if (rawDynText != null)
                    m_mainThreadMarshaller.SetProperty(labelRawDynCalTimeRemaining, "Text", rawDynText);
            }
            catch (MainThreadMarshallerDisabledException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                // Communication errors are ignored so a lost connection does not stop the timer;
                // other exceptions are rethrown.
                if (!ExceptionManager.IsCommunicationException(ex))
                {
                    throw;
                }
            }
        }

        private void currentMeasurementType_CheckedChanged(object sender, EventArgs e)
        {
            // Forces the next UpdateMeasurementType to run even with an unchanged selection.
            // BeginInvoke defers it until the current event has finished, and only while the form
            // is shown.
            m_measurementTypeChanged_mt = true;
            if (m_isShown)
                this.BeginInvoke(new System.Windows.Forms.MethodInvoker(UpdateMeasurementType));
        }

        private void setMeasurementType_Click(object sender, EventArgs e)
        {
            try
            {
                // Nothing is sent when the set group has no defined value; otherwise the chosen
                // type is sent to each selected calorimeter one at a time.
                if ( measurementType.Undefined)
                    return;

                MeasurementType mt = (MeasurementType)measurementType.Value;
                int[] selectedIndices = SelectedControlIndices;
                if ( selectedIndices == null)
                    return;

                for( int i = 0; i < selectedIndices.Length; i++)
                {
                    m_device.SetMeasurementType( selectedIndices[i], mt);
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void buttonCalibrateTimeConstants_Click(object sender, EventArgs e)
        {
            int[] indices = SelectedControlIndices;
            try
            {
                if (m_isRawDynCalibrateAbort)
                {
                    m_device.AbortRawDynamicsCalibration();
                }
                else
                {
                    // The second argument is the only difference from the full dynamic
                    // calibration: true here, false in buttonCalibrateFullDynamics_Click.
                    m_device.StartRawDynamicsCalibration(indices, true);
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void buttonCalibrateFullDynamics_Click(object sender, EventArgs e)
        {
            int[] indices = SelectedControlIndices;
            try
            {

                if (m_isRawDynCalibrateAbort)
                {
                    m_device.AbortRawDynamicsCalibration();
                }
                else
                {
                    // Shares m_isRawDynCalibrateAbort with the time-constant button, so during a
                    // raw-dynamics calibration either button sends the same abort.
                    m_device.StartRawDynamicsCalibration(indices, false);
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }
    }
}
