/*
 * Builds the operator window for a thermostat device. It plots temperature history, sets a target
 * temperature either directly or as a timed scan, toggles a vacuum pump, sets a critical-range
 * override and suspends an isothermal watchdog through a trackbar. Device state is read from a
 * device cache. A periodic timer and value-changed handlers refresh the status labels; OnShow
 * attaches them and OnHide detaches them, with isShown keeping both calls idempotent.
 * UpdateSecurityUI runs at construction and again on every permission or user-level change, adding
 * or disposing the advanced and command-interface tab pages. The scan duration and scan speed
 * edits derive each other, so whichever field the user typed last is the input.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.ApplicationFramework;
using GaltaVan.DataSets;
using GaltaVan.Drawing;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {

	public class TAM3ThermostatControlForm : Form, IValueProvider, IDisplayStateListener {
		
		/// <summary>
		/// Serves as the plot's default time-axis length and as the seconds-per-hour divisor when
		/// converting between scan duration and a speed in °C/h.
		/// </summary>
		const double TIME_AXIS_RANGE = 3600;
		/// <summary>
		/// 40 × 60 = 2400 seconds, the suspension reached at trackbar position 0; the mapping is
		/// linear down to 0 seconds at position 1000.
		/// </summary>
		const double MaxIsothermalSuspend = 40*60;

		protected TAM3ThermostatDevice device;
		
		ThermostatDeviceCache deviceCache;
		TablePlotter infoPlotter;
		AdditionalDataForm additionalDataForm;
		TAM3ThermostatAdvControlForm advancedAccessForm;

		/// <summary>
		/// Holds every page added for advanced access: the advanced form's pages and the
		/// "Additional data" page. Revoking access disposes them together.
		/// </summary>
		ArrayList advancedPages = new ArrayList();
		TabPage commandInterfacePage;

        TabPage supervisorCommandInterfacePage;

        /// <summary>
        /// True between OnShow and OnHide. UpdateSecurityUI also reads it to decide whether a newly
        /// created advanced form must be told at once that it is visible.
        /// </summary>
        bool isShown;
        BooleanValue isScanningValue;
        BooleanValue isStableValue;
        FloatValue scanSpeedValue;
        bool hasCoaxableCalorimeters;
        /// <summary>
        /// Written only by UpdateVaccumPumpToggle from the cache's pump state and read by the
        /// button click, so the click always does the opposite of the last known state.
        /// </summary>
        bool vacuumPumpToggleMeansActivate;
        MainThreadMarshaller mainThreadMarshaller;
        /// <summary>
        /// Unit used only to format the device's current scan speed in UpdateCurrentScanSpeed.
        /// </summary>
        Unit scanSpeedUnit = Unit.DivideUnits(Unit.CELCIUS, Unit.HOUR, UnitTransform.None);

        public TAM3ThermostatControlForm(Device device) {
			this.device = (TAM3ThermostatDevice)device;
            deviceCache = (ThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);
            // The tick handler is bound here, but the timer is enabled only in OnShow and disabled
            // in OnHide and Dispose.
            updateTimer = new VanillaTimer(new EventHandler(updateTimer_Tick), UPDATE_TIMER_INTERVAL_DEFAULT);
            mainThreadMarshaller = new MainThreadMarshaller();

            // Cached so each timer tick can Invoke the same delegate to move the trackbar on the
            // form's thread.
            m_UpdateIsothermalSuspensionHandler = new EventHandler(UpdateIsothermalSuspension);
			
			InitializeComponent();
      	
			// The plotter draws on infoPlot inside tabPage1 and puts its series checkboxes in
			// historyCheckboxesOwner; the bitmask drops only the ContextMenu option from the
			// defaults.
			infoPlotter = new TablePlotter(
				infoPlot,
				tabPage1,
				historyCheckboxesOwner,
				PlotterOptions.Default & ~(PlotterOptions.ContextMenu),
				TablePlotter.DeviceViewerState);
			
			infoPlotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE;

            try {

                DeviceRootReference deviceReference = DeviceRootReference.GetRootReference(device);

				// ------ Default values for the plotter ------

				{
                    // Each block adds one history series to the overview plot. The localized
                    // history name labels both the rooted value and the plot entry.
                    string key = "temperature";
                    string historyName = deviceCache.GetHistoryLocalizedName(key);
                    RootedValue infoPath = new RootedValue(deviceReference, key, historyName);

                    TablePlotter.TablePlotEntry tableEntry =
                        TablePlotter.ExtractDefaultTablePlot(infoPath, historyName);

                    infoPlotter.AddEntry(tableEntry);
                }

                {
					string key = "filtPtT";
					string historyName = deviceCache.GetHistoryLocalizedName(key);
					RootedValue infoPath = new RootedValue(deviceReference, key, historyName);
					TablePlotter.TablePlotEntry tableEntry =
						TablePlotter.ExtractDefaultTablePlot(infoPath, historyName);
					infoPlotter.AddEntry(tableEntry);
				}
                
                // These three cached values get change handlers in OnShow; a DataSetException on
                // any lookup is reported instead of aborting construction.
                isScanningValue = (BooleanValue)deviceCache.GetValue("volatileData.publicData.stateData.isScanning");
                isStableValue = (BooleanValue)deviceCache.GetValue("volatileData.publicData.stateData.isStable");
                scanSpeedValue = (FloatValue)deviceCache.GetValue("volatileData.publicData.activeTemperatureScan.speed");
            }
            catch (DataSetException dse) {
                ExceptionManager.UnexpectedException(dse, true);
            }

            // Both events rebuild the permission-dependent UI and are unsubscribed in Dispose.
            deviceCache.PermissionsChanged += new EventHandler(deviceCache_PermissionsChanged);
            LabAssistantSettings.UserLevelChanged += new EventHandler(LabAssistantSettings_UserLevelChanged);

            buttonToggleVacuumPump.Visible = this.device.ImplementsVacuumPump;

            // Brings the tabs, enable states, derived scan speed and critical-range groups in line
            // with the current permissions and edit contents before the form is first shown.
            UpdateSecurityUI();
            updateScanSpeed();
            UpdateCriticalRangeEnable();
        }


		/// <summary>
		/// Safe to call repeatedly. The null checks add each page set only once while access holds
		/// and remove it only once when access ends. Layout stays suspended from the first step
		/// until ResumeLayout at the end, so pages added or removed here show up in a single
		/// relayout.
		/// </summary>
		private void UpdateSecurityUI() {

			tabControl.SuspendLayout();
			
			// Advanced pages need both an administrator user level and the cache's
			// advanced-settings permission; losing either one takes the removal branch.
			if(LabAssistantSettings.UserLevel >= UserLevel.Administrator && deviceCache.CanChangeAdvancedSettings()) {

				if(advancedAccessForm == null) {
					advancedAccessForm = new TAM3ThermostatAdvControlForm(this.device);

					// Add tab pages from form and notify it about future "display state"  changes

					advancedPages.AddRange(advancedAccessForm.tabControl.TabPages);
					UIUtil.addTabPages(tabControl, advancedAccessForm.tabControl);

					// Registers the form for future display-state changes. If this form is already
					// visible, no change event would arrive until the next hide, so a "shown"
					// event is sent directly.
					DisplayStateTracker.AddOnDisplayStateChanged(this, new DisplayStateEventHandler(advancedAccessForm.DisplayStateChanged));
					if(isShown)	advancedAccessForm.DisplayStateChanged(this, new DisplayStateEventArgs(this, true));

					// Add "Additional data" tab page and let it be notified about future "display state" changes

					additionalDataForm = new AdditionalDataForm(
						DeviceRootReference.GetRootReference(device));

					additionalDataForm.addTable("ptAD", "ptAD");
					additionalDataForm.addTable("ptT", "ptT");
					additionalDataForm.addTable("ptRawAD", "ptRawAD");
					additionalDataForm.addTable("ptRef1AD", "ptRef1AD");
					additionalDataForm.addTable("ptRef2AD", "ptRef2AD");
					additionalDataForm.addTable("peltDA", "peltierDA");
					additionalDataForm.addTable("addHeatDA", "additionalHeaterDA");
					additionalDataForm.addTable("peltFanDA", "peltierFanDA");
                    additionalDataForm.addTable("peltFan1Rate", "peltierFan1Rate");
                    additionalDataForm.addTable("peltFan2Rate", "peltierFan2Rate");
					additionalDataForm.addTable("postDetectAD", "postDetectorRtAD");
					additionalDataForm.addTable("postDetectU", "postDetectorRtU");
					additionalDataForm.addTable("fineHeatDA", "fineHeatDA");
					additionalDataForm.addTable("ADTrg", "postDetectorADTarget");
					additionalDataForm.addTable("boxNtcAD", "boxNtcAD");
					additionalDataForm.addTable("boxHeaterDA", "boxHeaterDA");
					additionalDataForm.addTable("cpuT", "cpuTemperature");
					additionalDataForm.addTable("filtCpuT", "filtCpuTemperature");
					additionalDataForm.addTable("secPtAD", "secPtAD");
					additionalDataForm.addTable("secPtT", "secPtTemperature");
					additionalDataForm.addTable("roomT", "roomTemperature");
                    additionalDataForm.addTable("pcbT", "pcbTemperature");
                    // The table set depends on the hardware: with a room pressure sensor, two
                    // pressure tables take the place of the rRefOvenT table.
                    if(device.HasRoomPressureSensor) {
                        additionalDataForm.addTable("uRoomPress", "uRoomPressure");
                        additionalDataForm.addTable("roomPressure", "roomPressure");
                    } else {
                        additionalDataForm.addTable("rRefOvenT", "rRefOvenTemperature");
                    }
					additionalDataForm.addTable("rtT", "rtT");
					additionalDataForm.addTable("bathT", "bathTAverage");
					additionalDataForm.addTable("filtPtT", "filtPtT");
					additionalDataForm.addTable("stdDevRt", "stdDevRtT");
					additionalDataForm.addTable("stdDevBath", "stdDevBathT");
					additionalDataForm.addTable("rtUOffs", "rtUOffset");
					additionalDataForm.addTable("couplerTau", "couplerTau");
					additionalDataForm.addTable("preThTrg", "preThTrgTemperature");
					additionalDataForm.addTable("preThT", "preThTemperature");

					TabPage tabPage = new TabPage("Additional data");
					tabPage.Controls.Add(additionalDataForm);
					tabControl.Controls.Add(tabPage);
					additionalDataForm.Visible = true;
					
					// Recording the page here lets the revoke branch dispose it together with the
					// advanced form's pages.
					advancedPages.Add(tabPage);
				}
			} else {

				if(advancedAccessForm != null) {
					
					// Let it be notified about the "display state" change

					DisplayStateTracker.RemoveOnDisplayStateChanged(this, new DisplayStateEventHandler(advancedAccessForm.DisplayStateChanged));
					// Mirrors the grant path: a visible form gets a "hidden" event so it can stop
					// before it is disposed.
					if(isShown)	advancedAccessForm.DisplayStateChanged(this, new DisplayStateEventArgs(this, false));

					// Remove tab pages

					advancedAccessForm.Dispose();

					Debug.Assert(advancedPages != null);
					
					foreach(TabPage tabPage in advancedPages)
						tabPage.Dispose();
					
					advancedAccessForm = null;
					// Clearing the list lets a later grant rebuild the pages from an empty list.
					advancedPages.Clear();
				}
			}
			
			// Each command-interface page is created once while the user has access, then disposed
			// and nulled when access is lost, so a later grant creates a fresh page.
			if(deviceCache.CanChangeAdvancedSettings() && CommandInterfaceForm.doesUserHaveAccess()) {
				if(commandInterfacePage == null) {
					commandInterfacePage = CommandInterfaceForm.AddTabPage(tabControl, device.GetThermostatRPCCommander(), 
						LabAssistantResources.GetDefaultString("commandInterface"));
				}
				if(supervisorCommandInterfacePage == null) {
					supervisorCommandInterfacePage = CommandInterfaceForm.AddTabPage(tabControl, device.GetSupervisorRPCCommander(), 
						LabAssistantResources.GetDefaultString("supervisorCommandInterface"));
				}
			}
			else {
				if (commandInterfacePage != null) {
					commandInterfacePage.Dispose();
					commandInterfacePage = null;
				}
                if (supervisorCommandInterfacePage != null) {
                    supervisorCommandInterfacePage.Dispose();
                    supervisorCommandInterfacePage = null;
                }
            }

            {
                bool readWrite = deviceCache.CanChangeSettings();
            
                enableContainer(groupTargetTemperature, readWrite);
                // Without write permission, the whole target group, scanGroup included, was just
                // disabled recursively. With permission, the scan inputs are enabled only when
                // scanning is chosen.
                if (readWrite) enableContainer(scanGroup, scanToTarget.Checked);
                setIsothermalTemp.Enabled = readWrite;
            
                tabControl.ResumeLayout(true);
            }

        }

        /// <summary>
        /// The button offers the opposite of the cache's current pump state: an active pump shows
        /// "Deactivate Vacuum Pump".
        /// </summary>
        private void UpdateVaccumPumpToggle()
        {
            bool vacuumPumpActive = deviceCache.VacuumPumpActive;
            vacuumPumpToggleMeansActivate = !vacuumPumpActive;

            string text = vacuumPumpToggleMeansActivate ? "Activate Vacuum Pump" : "Deactivate Vacuum Pump";
            buttonToggleVacuumPump.Text = text;
        }

        private void UpdateScanGroupEnable() {
            enableContainer(scanGroup, scanToTarget.Checked);


            // The Coax button shows only for a direct set (scan box unchecked) and only when
            // OnShow found heatsink activation useful on this device.
            bool visible = !scanToTarget.Checked;
            visible &= hasCoaxableCalorimeters;
            buttonCoax.Visible = visible;
        }

        /// <summary>
        /// activateHeatsinkRegulator is true from the Coax button and false from the arrow button.
        /// An undefined target, or an undefined duration in scan mode, returns silently. An
        /// out-of-range target shows the device's valid range and sends nothing. Any device
        /// exception goes to ActionFailed.
        /// </summary>
        private void ExecuteTemperature(bool activateHeatsinkRegulator)
        {
            try
            {
                if (targetTemp.Undefined)
                    return;

                double temperature = (double)targetTemp.Value;
                if (!deviceCache.IsTemperatureValid(temperature))
                {
                    DoubleRange tempRange = device.ValidTemperatureRange;

                    LabAssistantMessage.Show(BaseUIProvider.MainForm,
                        "tam3ThermostatInvalidTemperature",
                        new string[] {
                            DoubleUtilities.toString(tempRange.Low.Value),
                            DoubleUtilities.toString(tempRange.High.Value) },
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1);
                    return;
                }

                if (scanToTarget.Checked)
                {
                    if (scanDuration.Undefined) return;
                    device.StartTemperatureScan(
                        (double)targetTemp.Value,
                        (double)scanDuration.Value,
                        activateHeatsinkRegulator,
                        null);
                }
                else
                {
                    device.SetTemperature((double)targetTemp.Value, activateHeatsinkRegulator, null);
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void setIsothermalTemp_click(object sender, EventArgs e)
        {
            ExecuteTemperature(false);
        }

        /// <summary>
        /// Controls both send buttons. In direct mode a defined target is enough. In scan mode the
        /// current target must also be known and differ from the new one, and the duration must be
        /// above zero; for example current 25 and target 25 keeps both buttons disabled.
        /// </summary>
        private void updateSetTempEnable()
        {
            bool enable = false;
            if(!targetTemp.Undefined)
            {
                if (scanToTarget.Checked)
                {
                    if (!currentTargetTemperature.Undefined)
                    {
                        double currentTemp = (double)currentTargetTemperature.Value;
                        double targetTemperatureValue = (double)targetTemp.Value;
                        if (currentTemp != targetTemperatureValue)
                        {
                            if (!scanDuration.Undefined && (double)scanDuration.Value > 0.0)
                            {
                                enable = true;
                            }
                        }
                    }
                }
                else
                {
                    enable = true;
                }
            }
            setIsothermalTemp.Enabled = enable;
            buttonCoax.Enabled = enable;
        }

        /// <summary>
        /// Returns null instead of throwing for a path the cache does not hold.
        /// </summary>
        public Value GetValue(string path)
        {
            if (!deviceCache.HasValue(path))
                return null;

            return deviceCache.GetValue(path);
        }

        void IDisplayStateListener.OnShow()
        {
            try
            {
                // Repeated OnShow calls are ignored, so handlers are never attached twice.
                if (!isShown)
                {
                    isShown = true;
                    mainThreadMarshaller.Enabled = true;
                    updateTimer.Enabled = true;
                    isScanningValue.ValueChanged.AddMainThread(new ValueChangedEventHandler(isScanning_ValueChanged));
                    isStableValue.ValueChanged.AddMainThread(new ValueChangedEventHandler(isStable_ValueChanged));
                    scanSpeedValue.ValueChanged.AddMainThread(new ValueChangedEventHandler(scanSpeed_ValueChanged));
                    
                    deviceCache.VacuumPumpActiveChanged += DeviceCache_VacuumPumpActiveChanged;

                    try
                    {
                        // If this query throws, the flag keeps its previous value (false before
                        // any success), which keeps the Coax button hidden.
                        hasCoaxableCalorimeters = device.IsHeatsinkActivationUseful;
                    }
                    catch (Exception)
                    {
                        // Don't show coax button on error
                    }

                    UpdateScanGroupEnable();
                    // Runs one tick at once so the status panels and labels are filled before the
                    // first timer interval passes.
                    updateTimer_Tick(null, EventArgs.Empty);
                    updateScanSpeed();
                    UpdateCurrentScanSpeed();
                    UpdateVaccumPumpToggle();
                    infoPlotter.Start();
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnShowFailed(ex);
            }
        }

        void IDisplayStateListener.OnHide()
        {
            try
            {
                // Detaches exactly what OnShow attached and stops the plotter; a second OnHide
                // does nothing.
                if (isShown)
                {
                    isShown = false;
                    mainThreadMarshaller.Enabled = false;
                    updateTimer.Enabled = false;
                    isScanningValue.ValueChanged.Remove(new ValueChangedEventHandler(isScanning_ValueChanged));
                    isStableValue.ValueChanged.Remove(new ValueChangedEventHandler(isStable_ValueChanged));
                    scanSpeedValue.ValueChanged.Remove(new ValueChangedEventHandler(scanSpeed_ValueChanged));
                    
                    deviceCache.VacuumPumpActiveChanged -= DeviceCache_VacuumPumpActiveChanged;

                    infoPlotter.Stop();
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnHideFailed(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The marshaller and timer are stopped before the handlers are removed, so no tick
                // runs against a form that is being torn down.
                mainThreadMarshaller.Enabled = false;
                updateTimer.Enabled = false;
                try
                {
                    LabAssistantSettings.UserLevelChanged -= new EventHandler(LabAssistantSettings_UserLevelChanged);
                    deviceCache.PermissionsChanged -= new EventHandler(deviceCache_PermissionsChanged);
                    if (advancedAccessForm != null) advancedAccessForm.Dispose();
                }
                catch (Exception ex)
                {
                    DeviceExceptionManager.DisposeFailed(ex);
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the enabled state on the control and then on every descendant, depth first.
        /// </summary>
        private void enableContainer(Control ctrl, bool enable)
        {
            ctrl.Enabled = enable;
            for (int i = 0; i < ctrl.Controls.Count; i++)
            {
                enableContainer(ctrl.Controls[i], enable);
            }
        }

        /// <summary>
        /// Speed = (target − current) ÷ (duration ÷ 3600), in °C/h. For example target 60, current
        /// 30 and 7200 s gives 30 ÷ 2 = 15 °C/h; cooling gives a negative speed. Any undefined
        /// input, or a duration of zero or less, leaves the speed undefined.
        /// </summary>
        private void updateScanSpeed()
        {
            updateSetTempEnable();
            if (!targetTemp.Undefined && !scanDuration.Undefined && !currentTargetTemperature.Undefined)
            {
                double diffTemp = (double)targetTemp.Value - (double)currentTargetTemperature.Value;
                double scanTime = (double)scanDuration.Value;
                if (scanTime > 0.0)
                {
                    double scanVel = diffTemp / (scanTime / TIME_AXIS_RANGE);
                    scanSpeed.Value = scanVel;
                    return;
                }
            }
            scanSpeed.Undefined = true;
        }
        /// <summary>
        /// Duration = |(target − current) ÷ (speed ÷ 3600)| seconds. For example a difference of
        /// −10 at 20 °C/h gives |−10 ÷ 0.00556| = 1800 s. Zero speed or any undefined input makes
        /// the duration undefined, and the speed's sign is ignored.
        /// </summary>
        private void updateScanDuration()
        {
            DoubleEx dbl = DoubleEx.Undefined;
            if (!targetTemp.Undefined && !scanSpeed.Undefined && !currentTargetTemperature.Undefined)
            {
                double diffTemp = (double)targetTemp.Value - (double)currentTargetTemperature.Value;
                double scanVel = scanSpeed.Value / TIME_AXIS_RANGE;
                if (scanVel != 0.0)
                {
                    dbl = Math.Abs(diffTemp / scanVel);
                }
            }
            scanDuration.ValueEx = dbl;
            updateSetTempEnable();
        }

        /// <summary>
        /// Records which of the two scan fields the user edited last. It starts true, so the
        /// duration drives the speed until the user types a speed.
        /// </summary>
        private bool isDurationEntered = true;
        private void scanDuration_textChanged(object source, EventArgs e)
        {
            isDurationEntered = true;
            updateScanSpeed();
        }

        /// <summary>
        /// When the target or current target changes, the field the user did not type is
        /// recalculated and the one they typed is kept.
        /// </summary>
        private void updateNotEnteredValue()
        {
            if (isDurationEntered)
                updateScanSpeed();
            else
                updateScanDuration();
        }

        private void targetTemp_textChanged(object source, EventArgs e)
        {
            updateNotEnteredValue();
        }

        private void currentTargetTemperature_textChanged(object source, EventArgs e)
        {
            updateNotEnteredValue();
        }

        private void scanSpeed_TextChanged(object sender, EventArgs e)
        {
            isDurationEntered = false;
            updateScanDuration();
        }

        private void scanToTarget_click(object source, EventArgs e)
        {
            UpdateScanGroupEnable();
        }

        private void scanTimeLeft_textChanged(object source, EventArgs e)
        {
        }

        /// <summary>
        /// Both checkboxes are bound to the same enableOverride key; the left one is editable and
        /// the right one is read-only and subscribed. Each enables its own range group. For a
        /// three-state CheckBox, Checked is also true in the Indeterminate state, so that state
        /// enables the group too.
        /// </summary>
        void UpdateCriticalRangeEnable() {
            bool currentOverride = checkboxEnableRangeCheckOverride.Checked;
            UIUtil.setEnabledRecursive(groupBoxSetCriticalRange, currentOverride);

            bool currentCurrEnabledRangeCheckOverride = checkboxCurrEnableRangeCheckOverride.Checked;
            UIUtil.setEnabledRecursive(groupBoxCurrentCriticalRange, currentCurrEnabledRangeCheckOverride);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Only currentTargetTemperature sets Subscribe, although it and targetTemp share the
        /// finalTemperature key. The trackbar runs from 0 to 1000 with a tick every 125.
        /// </summary>
        void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TAM3ThermostatControlForm));
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.currentTargetTemperature = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label4 = new System.Windows.Forms.Label();
			this.label13 = new System.Windows.Forms.Label();
			this.panelCurrentScan = new System.Windows.Forms.Panel();
			this.label15 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.labelScanSpeed = new System.Windows.Forms.Label();
			this.labelScanTimeLeft = new System.Windows.Forms.Label();
			this.panelSettingTemperature = new System.Windows.Forms.Panel();
			this.label7 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.labelSettingTimeRemaining = new System.Windows.Forms.Label();
			this.setIsothermalTemp = new System.Windows.Forms.Button();
			this.groupTargetTemperature = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.targetTemp = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label12 = new System.Windows.Forms.Label();
			this.scanGroup = new System.Windows.Forms.GroupBox();
			this.scanSpeed = new GaltaVan.UI.FormattedEdit();
			this.label10 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.scanDuration = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.scanToTarget = new System.Windows.Forms.CheckBox();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.infoPlot = new GaltaVan.UI.Plots.PlotControl();
			this.historyCheckboxesOwner = new System.Windows.Forms.Panel();
			this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label17 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.buttonToggleVacuumPump = new System.Windows.Forms.Button();
			this.buttonCoax = new System.Windows.Forms.Button();
			this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label2 = new System.Windows.Forms.Label();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.checkboxCurrEnableRangeCheckOverride = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.buttonSetPtRangeCheck = new System.Windows.Forms.Button();
			this.checkboxEnableRangeCheckOverride = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
			this.groupBoxCurrentCriticalRange = new System.Windows.Forms.GroupBox();
			this.subscriberEdit4 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label8 = new System.Windows.Forms.Label();
			this.label20 = new System.Windows.Forms.Label();
			this.groupBoxSetCriticalRange = new System.Windows.Forms.GroupBox();
			this.editRangeCheckMax = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label16 = new System.Windows.Forms.Label();
			this.label19 = new System.Windows.Forms.Label();
			this.label24 = new System.Windows.Forms.Label();
			this.label23 = new System.Windows.Forms.Label();
			this.labelIsothermalSuspension = new System.Windows.Forms.Label();
			this.label21 = new System.Windows.Forms.Label();
			this.trackBarSuspendIsothermalWatchdog = new System.Windows.Forms.TrackBar();
			this.groupBox3.SuspendLayout();
			this.panelCurrentScan.SuspendLayout();
			this.panelSettingTemperature.SuspendLayout();
			this.groupTargetTemperature.SuspendLayout();
			this.scanGroup.SuspendLayout();
			this.tabControl.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.historyCheckboxesOwner.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.tabPage3.SuspendLayout();
			this.groupBoxCurrentCriticalRange.SuspendLayout();
			this.groupBoxSetCriticalRange.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackBarSuspendIsothermalWatchdog)).BeginInit();
			this.SuspendLayout();
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.label13);
			this.groupBox3.Controls.Add(this.label4);
			this.groupBox3.Controls.Add(this.currentTargetTemperature);
			this.groupBox3.Controls.Add(this.panelCurrentScan);
			this.groupBox3.Controls.Add(this.panelSettingTemperature);
			this.groupBox3.Location = new System.Drawing.Point(300, 46);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(228, 128);
			this.groupBox3.TabIndex = 0;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Current target temperature";
			// 
			// currentTargetTemperature
			// 
			this.currentTargetTemperature.AllowFocus = false;
			this.currentTargetTemperature.BackColor = System.Drawing.Color.Transparent;
			this.currentTargetTemperature.DataSetKey = "persistentData.publicData.finalTemperature";
			this.currentTargetTemperature.EditColor = System.Drawing.SystemColors.Control;
			this.currentTargetTemperature.Format = "#.00###";
			this.currentTargetTemperature.Location = new System.Drawing.Point(94, 22);
			this.currentTargetTemperature.Name = "currentTargetTemperature";
			this.currentTargetTemperature.ParsePrefix = false;
			this.currentTargetTemperature.ReadOnlyDefault = false;
			this.currentTargetTemperature.Size = new System.Drawing.Size(80, 20);
			this.currentTargetTemperature.Subscribe = true;
			this.currentTargetTemperature.TabIndex = 0;
			this.currentTargetTemperature.TabStop = false;
			this.currentTargetTemperature.TextChanged += new System.EventHandler(this.currentTargetTemperature_textChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(182, 24);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(24, 14);
			this.label4.TabIndex = 1;
			this.label4.Text = "°C";
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(16, 24);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(76, 16);
			this.label13.TabIndex = 2;
			this.label13.Text = "Temperature:";
			// 
			// panelCurrentScan
			// 
			this.panelCurrentScan.Controls.Add(this.labelScanSpeed);
			this.panelCurrentScan.Controls.Add(this.labelScanTimeLeft);
			this.panelCurrentScan.Controls.Add(this.label5);
			this.panelCurrentScan.Controls.Add(this.label14);
			this.panelCurrentScan.Controls.Add(this.label15);
			this.panelCurrentScan.Location = new System.Drawing.Point(8, 50);
			this.panelCurrentScan.Name = "panelCurrentScan";
			this.panelCurrentScan.Size = new System.Drawing.Size(210, 68);
			this.panelCurrentScan.TabIndex = 4;
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(14, 50);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(68, 16);
			this.label15.TabIndex = 1;
			this.label15.Text = "Scan speed:";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(14, 26);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(60, 16);
			this.label14.TabIndex = 0;
			this.label14.Text = "Time left:";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(6, 6);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(100, 16);
			this.label5.TabIndex = 0;
			this.label5.Text = "Scanning";
			// 
			// labelScanSpeed
			// 
			this.labelScanSpeed.Location = new System.Drawing.Point(92, 50);
			this.labelScanSpeed.Name = "labelScanSpeed";
			this.labelScanSpeed.Size = new System.Drawing.Size(100, 16);
			this.labelScanSpeed.TabIndex = 4;
			this.labelScanSpeed.Text = "label8";
			// 
			// labelScanTimeLeft
			// 
			this.labelScanTimeLeft.Location = new System.Drawing.Point(92, 26);
			this.labelScanTimeLeft.Name = "labelScanTimeLeft";
			this.labelScanTimeLeft.Size = new System.Drawing.Size(100, 16);
			this.labelScanTimeLeft.TabIndex = 3;
			this.labelScanTimeLeft.Text = "label8";
			// 
			// panelSettingTemperature
			// 
			this.panelSettingTemperature.Controls.Add(this.labelSettingTimeRemaining);
			this.panelSettingTemperature.Controls.Add(this.label6);
			this.panelSettingTemperature.Controls.Add(this.label7);
			this.panelSettingTemperature.Location = new System.Drawing.Point(8, 50);
			this.panelSettingTemperature.Name = "panelSettingTemperature";
			this.panelSettingTemperature.Size = new System.Drawing.Size(210, 72);
			this.panelSettingTemperature.TabIndex = 5;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(14, 26);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(64, 16);
			this.label7.TabIndex = 0;
			this.label7.Text = "Time left:";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(6, 6);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(112, 16);
			this.label6.TabIndex = 0;
			this.label6.Text = "Setting temperature";
			// 
			// labelSettingTimeRemaining
			// 
			this.labelSettingTimeRemaining.Location = new System.Drawing.Point(88, 26);
			this.labelSettingTimeRemaining.Name = "labelSettingTimeRemaining";
			this.labelSettingTimeRemaining.Size = new System.Drawing.Size(100, 16);
			this.labelSettingTimeRemaining.TabIndex = 1;
			this.labelSettingTimeRemaining.Text = "label8";
			// 
			// setIsothermalTemp
			// 
			this.setIsothermalTemp.Location = new System.Drawing.Point(248, 80);
			this.setIsothermalTemp.Name = "setIsothermalTemp";
			this.setIsothermalTemp.Size = new System.Drawing.Size(44, 26);
			this.setIsothermalTemp.TabIndex = 2;
			this.setIsothermalTemp.Text = "->";
			this.setIsothermalTemp.Click += new System.EventHandler(this.setIsothermalTemp_click);
			// 
			// groupTargetTemperature
			// 
			this.groupTargetTemperature.Controls.Add(this.label12);
			this.groupTargetTemperature.Controls.Add(this.scanToTarget);
			this.groupTargetTemperature.Controls.Add(this.scanGroup);
			this.groupTargetTemperature.Controls.Add(this.label3);
			this.groupTargetTemperature.Controls.Add(this.targetTemp);
			this.groupTargetTemperature.Location = new System.Drawing.Point(14, 46);
			this.groupTargetTemperature.Name = "groupTargetTemperature";
			this.groupTargetTemperature.Size = new System.Drawing.Size(226, 128);
			this.groupTargetTemperature.TabIndex = 1;
			this.groupTargetTemperature.TabStop = false;
			this.groupTargetTemperature.Text = "Set target temperature";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(180, 26);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(30, 14);
			this.label3.TabIndex = 1;
			this.label3.Text = "°C";
			// 
			// targetTemp
			// 
			this.targetTemp.AllowFocus = false;
			this.targetTemp.BackColor = System.Drawing.Color.Transparent;
			this.targetTemp.DataSetKey = "persistentData.publicData.finalTemperature";
			this.targetTemp.EditColor = System.Drawing.SystemColors.Window;
			this.targetTemp.Format = "#.00###";
			this.targetTemp.Location = new System.Drawing.Point(102, 22);
			this.targetTemp.Name = "targetTemp";
			this.targetTemp.ParsePrefix = false;
			this.targetTemp.ReadOnlyDefault = false;
			this.targetTemp.Size = new System.Drawing.Size(74, 20);
			this.targetTemp.TabIndex = 0;
			this.targetTemp.TabStop = false;
			this.targetTemp.TextChanged += new System.EventHandler(this.targetTemp_textChanged);
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(16, 24);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(72, 16);
			this.label12.TabIndex = 4;
			this.label12.Text = "Temperature:";
			// 
			// scanGroup
			// 
			this.scanGroup.Controls.Add(this.scanSpeed);
			this.scanGroup.Controls.Add(this.label10);
			this.scanGroup.Controls.Add(this.label9);
			this.scanGroup.Controls.Add(this.scanDuration);
			this.scanGroup.Location = new System.Drawing.Point(8, 48);
			this.scanGroup.Name = "scanGroup";
			this.scanGroup.Size = new System.Drawing.Size(208, 72);
			this.scanGroup.TabIndex = 2;
			this.scanGroup.TabStop = false;
			// 
			// scanSpeed
			// 
			this.scanSpeed.BackColor = System.Drawing.Color.Transparent;
			this.scanSpeed.EditColor = System.Drawing.SystemColors.Window;
			this.scanSpeed.Format = "###.";
			this.scanSpeed.Location = new System.Drawing.Point(92, 48);
			this.scanSpeed.Name = "scanSpeed";
			this.scanSpeed.Size = new System.Drawing.Size(48, 20);
			this.scanSpeed.TabIndex = 3;
			this.scanSpeed.UsePrefix = true;
			this.scanSpeed.Value = 0;
			this.scanSpeed.WantedUnit = "°C/h";
			this.scanSpeed.TextChanged += new System.EventHandler(this.scanSpeed_TextChanged);
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(8, 50);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(72, 16);
			this.label10.TabIndex = 2;
			this.label10.Text = "Scan speed:";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(8, 24);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(78, 16);
			this.label9.TabIndex = 0;
			this.label9.Text = "Scan duration:";
			// 
			// scanDuration
			// 
			this.scanDuration.BackColor = System.Drawing.Color.Transparent;
			this.scanDuration.DataSetKey = "volatileData.publicData.temperatureScan.duration";
			this.scanDuration.EditColor = System.Drawing.SystemColors.Window;
			this.scanDuration.Format = "##d##h00m##s";
			this.scanDuration.Location = new System.Drawing.Point(92, 22);
			this.scanDuration.Name = "scanDuration";
			this.scanDuration.ParsePrefix = false;
			this.scanDuration.ParseRelativeTime = true;
			this.scanDuration.ReadOnlyDefault = false;
			this.scanDuration.Size = new System.Drawing.Size(76, 20);
			this.scanDuration.TabIndex = 1;
			this.scanDuration.TabStop = false;
			this.scanDuration.TextChanged += new System.EventHandler(this.scanDuration_textChanged);
			// 
			// scanToTarget
			// 
			this.scanToTarget.Location = new System.Drawing.Point(16, 48);
			this.scanToTarget.Name = "scanToTarget";
			this.scanToTarget.Size = new System.Drawing.Size(94, 16);
			this.scanToTarget.TabIndex = 3;
			this.scanToTarget.Text = "Scan to target";
			this.scanToTarget.Click += new System.EventHandler(this.scanToTarget_click);
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.tabPage1);
			this.tabControl.Controls.Add(this.tabPage2);
			this.tabControl.Controls.Add(this.tabPage3);
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Multiline = true;
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(808, 529);
			this.tabControl.TabIndex = 0;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.infoPlot);
			this.tabPage1.Controls.Add(this.historyCheckboxesOwner);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(800, 503);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Overview";
			this.tabPage1.UseVisualStyleBackColor = true;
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
			this.infoPlot.Location = new System.Drawing.Point(0, 36);
			this.infoPlot.MajorGridLineColor = System.Drawing.Color.Green;
			this.infoPlot.MajorTickColor = System.Drawing.Color.White;
			this.infoPlot.MinorGridLineColor = System.Drawing.Color.Green;
			this.infoPlot.MinorTickColor = System.Drawing.Color.White;
			this.infoPlot.Name = "infoPlot";
			this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Simple;
			this.infoPlot.Size = new System.Drawing.Size(800, 467);
			this.infoPlot.TabIndex = 0;
			this.infoPlot.TickTextColor = System.Drawing.Color.White;
			this.infoPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// historyCheckboxesOwner
			// 
			this.historyCheckboxesOwner.Controls.Add(this.label17);
			this.historyCheckboxesOwner.Controls.Add(this.subscriberEdit1);
			this.historyCheckboxesOwner.Controls.Add(this.label1);
			this.historyCheckboxesOwner.Dock = System.Windows.Forms.DockStyle.Top;
			this.historyCheckboxesOwner.Location = new System.Drawing.Point(0, 0);
			this.historyCheckboxesOwner.Name = "historyCheckboxesOwner";
			this.historyCheckboxesOwner.Size = new System.Drawing.Size(800, 36);
			this.historyCheckboxesOwner.TabIndex = 1;
			// 
			// subscriberEdit1
			// 
			this.subscriberEdit1.AllowFocus = false;
			this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit1.DataSetKey = "volatileData.publicData.stateData.bathTemperature";
			this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit1.Format = "#.00000";
			this.subscriberEdit1.Location = new System.Drawing.Point(124, 8);
			this.subscriberEdit1.Name = "subscriberEdit1";
			this.subscriberEdit1.ParsePrefix = false;
			this.subscriberEdit1.ReadOnlyDefault = false;
			this.subscriberEdit1.Size = new System.Drawing.Size(100, 20);
			this.subscriberEdit1.Subscribe = true;
			this.subscriberEdit1.TabIndex = 0;
			this.subscriberEdit1.TabStop = false;
			this.subscriberEdit1.WantReturn = true;
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(230, 12);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(20, 16);
			this.label17.TabIndex = 2;
			this.label17.Text = "°C";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(110, 14);
			this.label1.TabIndex = 1;
			this.label1.Text = "Current temperature:";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.buttonToggleVacuumPump);
			this.tabPage2.Controls.Add(this.buttonCoax);
			this.tabPage2.Controls.Add(this.subscriberEdit2);
			this.tabPage2.Controls.Add(this.label2);
			this.tabPage2.Controls.Add(this.groupBox3);
			this.tabPage2.Controls.Add(this.groupTargetTemperature);
			this.tabPage2.Controls.Add(this.setIsothermalTemp);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(800, 503);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Control";
			this.tabPage2.UseVisualStyleBackColor = true;
			// 
			// buttonToggleVacuumPump
			// 
			this.buttonToggleVacuumPump.Location = new System.Drawing.Point(14, 180);
			this.buttonToggleVacuumPump.Name = "buttonToggleVacuumPump";
			this.buttonToggleVacuumPump.Size = new System.Drawing.Size(160, 23);
			this.buttonToggleVacuumPump.TabIndex = 5;
			this.buttonToggleVacuumPump.Text = "Activate Vacuum Pump";
			this.buttonToggleVacuumPump.UseVisualStyleBackColor = true;
			this.buttonToggleVacuumPump.Click += new System.EventHandler(this.buttonVacuumPump_Click);
			// 
			// buttonCoax
			// 
			this.buttonCoax.Location = new System.Drawing.Point(248, 114);
			this.buttonCoax.Name = "buttonCoax";
			this.buttonCoax.Size = new System.Drawing.Size(44, 26);
			this.buttonCoax.TabIndex = 4;
			this.buttonCoax.Text = "Coax";
			this.buttonCoax.Click += new System.EventHandler(this.buttonCoax_Click);
			// 
			// subscriberEdit2
			// 
			this.subscriberEdit2.AllowFocus = false;
			this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit2.DataSetKey = "volatileData.publicData.stateData.bathTemperature";
			this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit2.Format = "#.00000";
			this.subscriberEdit2.Location = new System.Drawing.Point(130, 18);
			this.subscriberEdit2.Name = "subscriberEdit2";
			this.subscriberEdit2.ParsePrefix = false;
			this.subscriberEdit2.ReadOnlyDefault = false;
			this.subscriberEdit2.Size = new System.Drawing.Size(100, 20);
			this.subscriberEdit2.Subscribe = true;
			this.subscriberEdit2.TabIndex = 0;
			this.subscriberEdit2.TabStop = false;
			this.subscriberEdit2.WantReturn = true;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(14, 20);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(112, 14);
			this.label2.TabIndex = 2;
			this.label2.Text = "Current temperature:";
			// 
			// tabPage3
			// 
			this.tabPage3.Controls.Add(this.label24);
			this.tabPage3.Controls.Add(this.label23);
			this.tabPage3.Controls.Add(this.labelIsothermalSuspension);
			this.tabPage3.Controls.Add(this.label21);
			this.tabPage3.Controls.Add(this.trackBarSuspendIsothermalWatchdog);
			this.tabPage3.Controls.Add(this.checkboxCurrEnableRangeCheckOverride);
			this.tabPage3.Controls.Add(this.buttonSetPtRangeCheck);
			this.tabPage3.Controls.Add(this.checkboxEnableRangeCheckOverride);
			this.tabPage3.Controls.Add(this.groupBoxCurrentCriticalRange);
			this.tabPage3.Controls.Add(this.groupBoxSetCriticalRange);
			this.tabPage3.Location = new System.Drawing.Point(4, 22);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Size = new System.Drawing.Size(800, 503);
			this.tabPage3.TabIndex = 2;
			this.tabPage3.Text = "Settings";
			this.tabPage3.UseVisualStyleBackColor = true;
			this.tabPage3.Click += new System.EventHandler(this.tabPage3_Click);
			// 
			// checkboxCurrEnableRangeCheckOverride
			// 
			this.checkboxCurrEnableRangeCheckOverride.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableOverride";
			this.checkboxCurrEnableRangeCheckOverride.Location = new System.Drawing.Point(292, 12);
			this.checkboxCurrEnableRangeCheckOverride.Name = "checkboxCurrEnableRangeCheckOverride";
			this.checkboxCurrEnableRangeCheckOverride.ReadOnlyDefault = true;
			this.checkboxCurrEnableRangeCheckOverride.Size = new System.Drawing.Size(190, 22);
			this.checkboxCurrEnableRangeCheckOverride.Subscribe = true;
			this.checkboxCurrEnableRangeCheckOverride.TabIndex = 9;
			this.checkboxCurrEnableRangeCheckOverride.Text = "Enable critical range watchdog";
			this.checkboxCurrEnableRangeCheckOverride.ThreeState = true;
			this.checkboxCurrEnableRangeCheckOverride.CheckedChanged += new System.EventHandler(this.subscriberCheckbox4_CheckedChanged);
			// 
			// buttonSetPtRangeCheck
			// 
			this.buttonSetPtRangeCheck.Location = new System.Drawing.Point(239, 59);
			this.buttonSetPtRangeCheck.Name = "buttonSetPtRangeCheck";
			this.buttonSetPtRangeCheck.Size = new System.Drawing.Size(36, 26);
			this.buttonSetPtRangeCheck.TabIndex = 14;
			this.buttonSetPtRangeCheck.Text = "->";
			this.buttonSetPtRangeCheck.Click += new System.EventHandler(this.buttonSetPtRangeCheck_Click);
			// 
			// checkboxEnableRangeCheckOverride
			// 
			this.checkboxEnableRangeCheckOverride.DataSetKey = "persistentData.publicData.platinum.rangeCheck.enableOverride";
			this.checkboxEnableRangeCheckOverride.Location = new System.Drawing.Point(16, 11);
			this.checkboxEnableRangeCheckOverride.Name = "checkboxEnableRangeCheckOverride";
			this.checkboxEnableRangeCheckOverride.ReadOnlyDefault = false;
			this.checkboxEnableRangeCheckOverride.Size = new System.Drawing.Size(188, 22);
			this.checkboxEnableRangeCheckOverride.TabIndex = 9;
			this.checkboxEnableRangeCheckOverride.Text = "Enable critical range watchdog";
			this.checkboxEnableRangeCheckOverride.ThreeState = true;
			this.checkboxEnableRangeCheckOverride.CheckedChanged += new System.EventHandler(this.checkboxEnableRangeCheckOverride_CheckedChanged);
			// 
			// groupBoxCurrentCriticalRange
			// 
			this.groupBoxCurrentCriticalRange.Controls.Add(this.subscriberEdit4);
			this.groupBoxCurrentCriticalRange.Controls.Add(this.label8);
			this.groupBoxCurrentCriticalRange.Controls.Add(this.label20);
			this.groupBoxCurrentCriticalRange.Location = new System.Drawing.Point(284, 17);
			this.groupBoxCurrentCriticalRange.Name = "groupBoxCurrentCriticalRange";
			this.groupBoxCurrentCriticalRange.Size = new System.Drawing.Size(222, 106);
			this.groupBoxCurrentCriticalRange.TabIndex = 13;
			this.groupBoxCurrentCriticalRange.TabStop = false;
			// 
			// subscriberEdit4
			// 
			this.subscriberEdit4.AllowFocus = false;
			this.subscriberEdit4.BackColor = System.Drawing.Color.Transparent;
			this.subscriberEdit4.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.subscriberEdit4.DataSetKey = "persistentData.publicData.platinum.rangeCheck.highOverride";
			this.subscriberEdit4.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit4.Format = "#";
			this.subscriberEdit4.Location = new System.Drawing.Point(110, 69);
			this.subscriberEdit4.Name = "subscriberEdit4";
			this.subscriberEdit4.ParsePrefix = false;
			this.subscriberEdit4.ReadOnlyDefault = true;
			this.subscriberEdit4.Size = new System.Drawing.Size(74, 20);
			this.subscriberEdit4.Subscribe = true;
			this.subscriberEdit4.TabIndex = 14;
			this.subscriberEdit4.TabStop = false;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(12, 73);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(68, 12);
			this.label8.TabIndex = 12;
			this.label8.Text = "Max:";
			// 
			// label20
			// 
			this.label20.Location = new System.Drawing.Point(10, 16);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(200, 54);
			this.label20.TabIndex = 10;
			this.label20.Text = "When enabled, the system will immediately shut down if the temperature goes above" +
	" the specified maximum.";
			// 
			// groupBoxSetCriticalRange
			// 
			this.groupBoxSetCriticalRange.Controls.Add(this.editRangeCheckMax);
			this.groupBoxSetCriticalRange.Controls.Add(this.label16);
			this.groupBoxSetCriticalRange.Controls.Add(this.label19);
			this.groupBoxSetCriticalRange.Location = new System.Drawing.Point(8, 15);
			this.groupBoxSetCriticalRange.Name = "groupBoxSetCriticalRange";
			this.groupBoxSetCriticalRange.Size = new System.Drawing.Size(222, 108);
			this.groupBoxSetCriticalRange.TabIndex = 12;
			this.groupBoxSetCriticalRange.TabStop = false;
			// 
			// editRangeCheckMax
			// 
			this.editRangeCheckMax.AllowFocus = false;
			this.editRangeCheckMax.BackColor = System.Drawing.Color.Transparent;
			this.editRangeCheckMax.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.editRangeCheckMax.DataSetKey = "persistentData.publicData.platinum.rangeCheck.highOverride";
			this.editRangeCheckMax.EditColor = System.Drawing.SystemColors.Window;
			this.editRangeCheckMax.Format = "#";
			this.editRangeCheckMax.Location = new System.Drawing.Point(110, 69);
			this.editRangeCheckMax.Name = "editRangeCheckMax";
			this.editRangeCheckMax.ParsePrefix = false;
			this.editRangeCheckMax.ReadOnlyDefault = false;
			this.editRangeCheckMax.Size = new System.Drawing.Size(74, 20);
			this.editRangeCheckMax.TabIndex = 14;
			this.editRangeCheckMax.TabStop = false;
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(12, 73);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(68, 12);
			this.label16.TabIndex = 12;
			this.label16.Text = "Max:";
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(10, 16);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(200, 54);
			this.label19.TabIndex = 10;
			this.label19.Text = "When enabled, the system will immediately shut down if the temperature goes above" +
	" the specified maximum.";
			// 
			// label24
			// 
			this.label24.AutoSize = true;
			this.label24.Location = new System.Drawing.Point(249, 229);
			this.label24.Name = "label24";
			this.label24.Size = new System.Drawing.Size(38, 13);
			this.label24.TabIndex = 19;
			this.label24.Text = "10 min";
			// 
			// label23
			// 
			this.label23.AutoSize = true;
			this.label23.Location = new System.Drawing.Point(11, 229);
			this.label23.Name = "label23";
			this.label23.Size = new System.Drawing.Size(38, 13);
			this.label23.TabIndex = 18;
			this.label23.Text = "40 min";
			// 
			// labelIsothermalSuspension
			// 
			this.labelIsothermalSuspension.AutoSize = true;
			this.labelIsothermalSuspension.Location = new System.Drawing.Point(13, 176);
			this.labelIsothermalSuspension.Name = "labelIsothermalSuspension";
			this.labelIsothermalSuspension.Size = new System.Drawing.Size(50, 13);
			this.labelIsothermalSuspension.TabIndex = 17;
			this.labelIsothermalSuspension.Text = "Time left:";
			// 
			// label21
			// 
			this.label21.Location = new System.Drawing.Point(5, 134);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size(501, 42);
			this.label21.TabIndex = 16;
			this.label21.Text = resources.GetString("label21.Text");
			// 
			// trackBarSuspendIsothermalWatchdog
			// 
			this.trackBarSuspendIsothermalWatchdog.Location = new System.Drawing.Point(16, 199);
			this.trackBarSuspendIsothermalWatchdog.Maximum = 1000;
			this.trackBarSuspendIsothermalWatchdog.Name = "trackBarSuspendIsothermalWatchdog";
			this.trackBarSuspendIsothermalWatchdog.Size = new System.Drawing.Size(343, 45);
			this.trackBarSuspendIsothermalWatchdog.TabIndex = 15;
			this.trackBarSuspendIsothermalWatchdog.TickFrequency = 125;
			this.trackBarSuspendIsothermalWatchdog.ValueChanged += new System.EventHandler(this.trackBarSuspendIsothermalWatchdog_ValueChanged);
			// 
			// TAM3ThermostatControlForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(808, 529);
			this.Controls.Add(this.tabControl);
			this.Name = "TAM3ThermostatControlForm";
			this.ShowInTaskbar = false;
			this.Text = "TAM3 Thermostat";
			this.groupBox3.ResumeLayout(false);
			this.panelCurrentScan.ResumeLayout(false);
			this.panelSettingTemperature.ResumeLayout(false);
			this.groupTargetTemperature.ResumeLayout(false);
			this.scanGroup.ResumeLayout(false);
			this.tabControl.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.historyCheckboxesOwner.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			this.tabPage3.PerformLayout();
			this.groupBoxCurrentCriticalRange.ResumeLayout(false);
			this.groupBoxSetCriticalRange.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.trackBarSuspendIsothermalWatchdog)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// A permission change can add or remove tab pages and edit access, so the security UI is
        /// rebuilt.
        /// </summary>
        private void deviceCache_PermissionsChanged(object sender, EventArgs e)
        {
            UpdateSecurityUI();
        }

        /// <summary>
        /// Same path as the arrow button, but asks the device to activate the heatsink regulator.
        /// </summary>
        private void buttonCoax_Click(object sender, EventArgs e)
        {

            ExecuteTemperature(true);

        }

        /// <summary>
        /// Infinite estimates are shown as "Unknown"; finite ones use an hours-minutes-seconds
        /// format.
        /// </summary>
        private string TimeLeftToString(double timeLeft)
        {
            if (double.IsInfinity(timeLeft))
            {
                return "Unknown";
            }

            return NumberConvert.DoubleToString(timeLeft, "##h##m##s");
        }

        /// <summary>
        /// Shows the device's active scan speed with the °C/h symbol, or clears the label when the
        /// cached value is not valid.
        /// </summary>
        private void UpdateCurrentScanSpeed()
        {
            DoubleEx scanSpeed = scanSpeedValue.Get();
            if (scanSpeed.Valid)
            {
                string scanSpeedString = NumberConvert.DoubleToString(scanSpeed.Value, "###. p", scanSpeedUnit) + scanSpeedUnit.GetSymbolString(false);
                labelScanSpeed.Text = scanSpeedString;
            }
            else
            {
                labelScanSpeed.Text = "";
            }
        }


        const int UPDATE_TIMER_INTERVAL_DEFAULT = 1000;

        /// <summary>
        /// Seconds of watchdog suspension last read by the timer tick; UpdateIsothermalSuspension
        /// turns it into a trackbar position.
        /// </summary>
        double m_lastRetrievedIsothermalSuspension = 0;

        /// <summary>
        /// Set to true when changing suspension in code.
        /// </summary>
        bool m_isSettingIsothermalSuspend = false;
        bool m_isDraggingSettingIsothermalSuspend = false;
        EventHandler m_UpdateIsothermalSuspensionHandler;
        ITimer updateTimer;
        private Panel panelCurrentScan;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label labelSettingTimeRemaining;
        private Panel panelSettingTemperature;
        private Label labelScanTimeLeft;
        private Button buttonToggleVacuumPump;
        private TabPage tabPage3;
        private GroupBox groupBoxCurrentCriticalRange;
        private SubscriberEdit subscriberEdit4;
        private Label label8;
        private Label label20;
        private SubscriberCheckbox checkboxCurrEnableRangeCheckOverride;
        private GroupBox groupBoxSetCriticalRange;
        private SubscriberEdit editRangeCheckMax;
        private Label label16;
        private Label label19;
        private SubscriberCheckbox checkboxEnableRangeCheckOverride;
        private Button buttonSetPtRangeCheck;
        private TrackBar trackBarSuspendIsothermalWatchdog;
        private Label label23;
        private Label labelIsothermalSuspension;
        private Label label21;
        private Label label24;
        private Label labelScanSpeed;
        private System.ComponentModel.Container components;
        private PlotControl infoPlot;
        private GroupBox groupTargetTemperature;
        private Button buttonCoax;
        private TabPage tabPage1;
        private TabControl tabControl;
        private TabPage tabPage2;
        private Panel historyCheckboxesOwner;
        private SubscriberEdit subscriberEdit1;
        private Label label1;
        private Label label2;
        private SubscriberEdit subscriberEdit2;
        private SubscriberEdit targetTemp;
        private Label label3;
        private Button setIsothermalTemp;
        private GroupBox groupBox3;
        private Label label4;
        private SubscriberEdit currentTargetTemperature;
        private GroupBox scanGroup;
        private Label label9;
        private CheckBox scanToTarget;
        private SubscriberEdit scanDuration;
        private Label label10;
        private FormattedEdit scanSpeed;
        private Label label12;
        private Label label13;
        private Label label14;
        private Label label15;
        private Label label17;

        /// <summary>
        /// Called by the timer and by the isScanning and isStable change handlers. Label and panel
        /// changes go through the marshaller. The scan panel and the setting panel share one
        /// location, and the logic below never makes both visible at once.
        /// </summary>
        private void updateTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                bool isScanningRaw = isScanningValue.GetRaw();

                bool showTempScan = false;
                bool isotempWait = false;

                if (isScanningRaw)
                {
                    double timeLeft = device.ApproximateDurationUntilTargetTemperatureReached();
                    if (timeLeft > 0)
                    {
                        string timeLeftString = TimeLeftToString(timeLeft);
                        mainThreadMarshaller.SetProperty(labelScanTimeLeft, "Text", timeLeftString);
                        showTempScan = true;
                    }
                }

                // The settling estimate is requested only when the scan panel is not shown and the
                // device reports itself unstable; a zero or negative estimate hides both panels.
                if (!showTempScan && !isStableValue.GetRaw())
                {
                    double timeLeft = device.ApproximateDurationUntilTargetTemperatureReached();
                    if (timeLeft > 0)
                    {
                        string timeLeftString = TimeLeftToString(timeLeft);
                        mainThreadMarshaller.SetProperty(labelSettingTimeRemaining, "Text", timeLeftString);
                        isotempWait = true;
                    }
                }

                mainThreadMarshaller.SetProperty(panelSettingTemperature, "Visible", isotempWait);
                mainThreadMarshaller.SetProperty(panelCurrentScan, "Visible", showTempScan);

                // Isothermal suspension
                double isothermalWatchdogSuspension = device.IsothermalWatchdogSuspension;
                m_lastRetrievedIsothermalSuspension = isothermalWatchdogSuspension;
                string suspendIsoThermalString;
                // A positive suspension shows the time remaining; zero or less means the watchdog
                // is running again.
                if (isothermalWatchdogSuspension > 0)
                {
                    string timeLeftString = TimeLeftToString(isothermalWatchdogSuspension);
                    suspendIsoThermalString = "Time left: " + timeLeftString;
                }
                else
                {
                    suspendIsoThermalString = "Watchdog is enabled";
                }
                mainThreadMarshaller.SetProperty(labelIsothermalSuspension, "Text", suspendIsoThermalString);
                try
                {
                    // Moves the trackbar through Invoke; any exception from it is ignored so the
                    // label updates above still apply.
                    Invoke(m_UpdateIsothermalSuspensionHandler);
                }
                catch (Exception)
                {
                    // Ignore windows errors.
                }
            }
            catch (MainThreadMarshallerDisabledException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                if (!ExceptionManager.IsCommunicationException(ex))
                    throw;
            }
        }
        
        /// <summary>
        /// Refreshes the status panels as soon as the scanning state changes instead of waiting for
        /// the next tick.
        /// </summary>
        private void isScanning_ValueChanged(object source, ValueChangedEventArgs e)
        {
            updateTimer_Tick(null, EventArgs.Empty);
        }

        /// <summary>
        /// Refreshes the status panels as soon as the stable flag changes instead of waiting for
        /// the next tick.
        /// </summary>
        private void isStable_ValueChanged(object source, ValueChangedEventArgs e)
        {
            updateTimer_Tick(null, EventArgs.Empty);
        }
        
        private void scanSpeed_ValueChanged(object source, ValueChangedEventArgs e)
        {
            UpdateCurrentScanSpeed();
        }

        private void LabAssistantSettings_UserLevelChanged(object sender, EventArgs e)
        {
            UpdateSecurityUI();
        }

        private void DeviceCache_VacuumPumpActiveChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateVaccumPumpToggle();
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }

        private void buttonVacuumPump_Click(object sender, EventArgs e)
        {
            try
            {
                if (vacuumPumpToggleMeansActivate)
                {
                    device.ActivateVacuumPump();
                }
                else
                {
                    device.DeactivateVacuumPump();
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// The order matters. An unchecked override is turned off before anything is written. A
        /// defined maximum is then sent with no lower limit. A checked override is enabled only if
        /// a maximum was sent, so a checked box with an empty max edit disables the override.
        /// </summary>
        private void buttonSetPtRangeCheck_Click(object sender, EventArgs e) {
            try {
                if (!checkboxEnableRangeCheckOverride.Checked) {
                    device.EnablePtRangeCheckOverride = false;
                }

                bool changedValue = false;
                if (!editRangeCheckMax.Undefined) {
                    changedValue = true;
                    double editMax = editRangeCheckMax.Value;
                    device.SetPtCheckOverrideRange(null, editMax);
                }
                if (checkboxEnableRangeCheckOverride.Checked) {
                    device.EnablePtRangeCheckOverride = changedValue;
                }
            } catch (Exception ex) {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void checkboxEnableRangeCheckOverride_CheckedChanged(object sender, EventArgs e) {
            UpdateCriticalRangeEnable();
        }

        private void subscriberCheckbox4_CheckedChanged(object sender, EventArgs e) {
            UpdateCriticalRangeEnable();
        }

        private void tabPage3_Click(object sender, EventArgs e) {

        }

        /// <summary>
        /// Position p maps to (1000 − p) × 2400 ÷ 1000 seconds. For example 0 gives 2400 s, 500
        /// gives 1200 s and 1000 gives 0. Changes made in code are skipped through the flag, so
        /// device values are not written back to the device.
        /// </summary>
        private void trackBarSuspendIsothermalWatchdog_ValueChanged(object sender, EventArgs e)
        {
            if (m_isSettingIsothermalSuspend)
            {
                return;
            }

            int value = trackBarSuspendIsothermalWatchdog.Value;
            double seconds = (1000 - value) * MaxIsothermalSuspend / 1000.0;

            try
            {
                device.IsothermalWatchdogSuspension = seconds;
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// Inverse of the trackbar mapping, clamped to 0–1000. For example 600 s gives 1000 − 600 ×
        /// 1000 ÷ 2400 = 750.
        /// </summary>
        private void UpdateIsothermalSuspension(object sender, EventArgs e)
        {
            // Only update if we're not capturing (dragging)
            if (trackBarSuspendIsothermalWatchdog.Capture)
            {
                return;
            }

            int value = (int)DoubleUtilities.clamp(1000.0 - m_lastRetrievedIsothermalSuspension * 1000.0 / MaxIsothermalSuspend, 0, 1000.0);
            // The flag stops the ValueChanged handler from sending this programmatic position back
            // to the device.
            m_isSettingIsothermalSuspend = true;
            trackBarSuspendIsothermalWatchdog.Value = value;
            m_isSettingIsothermalSuspend = false;
        }
    }
}
