/*
 * A Windows Forms window for one calorimeter device. It plots the live signal, lets the user set
 * the measurement principle, run a heater pulse, start or abort gain and dynamic calibrations, and
 * subtract an offset over an interval picked on the plot. The constructor builds the plot and, for
 * higher user levels, an extra data tab, then fetches four boolean state values and the
 * measurement type from the device. While the form is shown, a listener on those state values
 * calls updateSettingsButtons, which sets button captions, enabled states and the "means abort"
 * flags. The click handlers read those flags to choose between a start call and an abort call.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Exceptions;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.UI.Icons;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam {
	public class TamCalorimeterControlForm : System.Windows.Forms.Form, IValueProvider, IDisplayStateListener, IUICommandListener {

		/// <summary>
		/// Assigned to the plotter's DefaultTimeAxisRangeLength in the constructor.
		/// </summary>
		private const double TIME_AXIS_RANGE = 3600;

		private TamCalorimeterDevice device;
		private CalorimeterDeviceCache deviceCache;
		private TablePlotter infoPlotter;
		/// <summary>
		/// Stays null unless the user level is at least KeyOperator when the form is built.
		/// </summary>
		private AdditionalDataForm additionalDataForm = null;
		/// <summary>
		/// Created when offset selection starts; offset_intervalChosen resets it to null. While it
		/// is the plot container's current mode, the SUBTRACT_OFFSET command is shown as checked.
		/// </summary>
		private IntervalSelectMode intervalSelectMode = null;

		private IntegerValue measurementTypeVal;
		/// <summary>
		/// Fetched from the device in the constructor. updateSettingsButtons reads them, and
		/// OnShow/OnHide subscribe and unsubscribe the calibration listener on them.
		/// </summary>
		private BooleanValue isPerformingHeaterPulseValue, isCalibratingGainValue, isCalibratingRawDynValue, isVacantValue;
		/// <summary>
		/// Set only by setPulseButton; when true, clicking startCalibration aborts the running
		/// pulse instead of starting one.
		/// </summary>
		private bool buttonMeansStopHeaterPulse;
		/// <summary>
		/// Keeps repeated OnShow or OnHide calls from subscribing, starting or stopping more than
		/// once per show.
		/// </summary>
		private bool isShown = false;
		/// <summary>
		/// Set in updateSettingsButtons. The dynamics flag is shared by both dynamic-calibration
		/// buttons, so either of them aborts a running raw-dynamics calibration.
		/// </summary>
		private bool calibrateDynamicsButtonMeansAbort, calibrateGainButtonMeansAbort;

		/// <summary>
		/// One instance is created in the constructor and reused across every show and hide cycle.
		/// </summary>
		private CalibrationListener calibrationListener;

		private GaltaVan.UI.Plots.PlotControl infoPlot;
		private System.Windows.Forms.Label label3;
		private GaltaVan.LabAssistant.UI.SubscriberComboBox comboCalibrationHeater;
		private System.Windows.Forms.GroupBox groupBox2;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label10;
		private GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel subscriberDateTimeLabel3;
		private System.Windows.Forms.Label label11;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit5;
		private System.Windows.Forms.Panel panelHeatflow;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label2;
		private GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel subscriberDateTimeLabel1;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Button buttonCalibrateGainHeatflow;
		private System.Windows.Forms.Button buttonCalibrateFullDynamics;
		private System.Windows.Forms.Button buttonCalibrateTimeConstants;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage infoPage;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Panel infoPanel;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
		private GaltaVan.LabAssistant.UI.SubscriberGroup measurementType;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Button startCalibration;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label12;
		private GaltaVan.LabAssistant.UI.SubscriberEdit power;
		private GaltaVan.LabAssistant.UI.SubscriberEdit duration;
		private System.Windows.Forms.Panel panelDynamicCorrection;
		private System.Windows.Forms.GroupBox groupBox3;
		private GaltaVan.UI.RichTextLabel richTextLabel4;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit7;
		private GaltaVan.UI.RichTextLabel richTextLabel2;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton10;
		private System.Windows.Forms.Button setMeasurementType;
		private GaltaVan.LabAssistant.UI.SubscriberGroup currentMeasurementType;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton6;
		private System.Windows.Forms.Label label5;
		private GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel subscriberDateTimeLabel2;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label9;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit8;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit9;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit10;
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupGainSelector;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton4;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton7;
		private System.Windows.Forms.Button buttonSetGainSelector;
		private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup3;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton11;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton12;

		/// <summary>
		/// InitializeComponent must run first, because the code below uses designer-created
		/// controls such as infoPlot, infoPage, tabControl and comboCalibrationHeater. The cast
		/// throws if the device is not a TamCalorimeterDevice.
		/// </summary>
		public TamCalorimeterControlForm(Device device) {
			InitializeComponent();
			this.device = (TamCalorimeterDevice) device;
			this.deviceCache = (CalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache(this.device);
			this.calibrationListener = new CalibrationListener(this);
			// Setting the title of the form!
			this.Text = device.Name;

			infoPlotter = new TablePlotter(infoPlot, infoPage, null, (PlotterOptions) 156393, TablePlotter.DeviceViewerState);
			UICommandManager.AddControlBar(infoPage, new StaticCommandSet(
				new UICommand[] {
					LabAssistantCommand.SUBTRACT_OFFSET
				}));

			infoPlotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE;
			// If the device has no "signal" history, the DataSetException is swallowed and the
			// plot starts with no entry.
			try {
				RootReference root = DeviceRootReference.GetRootReference(device);

				string key = "signal";
				string name = this.deviceCache.GetHistoryLocalizedName(key);
				RootedValue value = new RootedValue(root, key, name);
				TablePlotter.TablePlotEntry entry = TablePlotter.ExtractDefaultTablePlot(value, name);
				infoPlotter.AddEntry(entry);
			} catch (DataSetException) {
			}

			// Compares the enum values as integers, so any level at or above KeyOperator gets the
			// "Additional data" tab with its four tables.
			if ((int) LabAssistantSettings.UserLevel >= (int) UserLevel.KeyOperator) {
				additionalDataForm = new AdditionalDataForm(
					DeviceRootReference.GetRootReference(device));

				additionalDataForm.addTable("signal", "signal");
				additionalDataForm.addTable("rawP", "rawP");
				additionalDataForm.addTable("corrP", "corrP");
				additionalDataForm.addTable("filtCorrP", "filtCorrP");


				TabPage page = new TabPage("Additional data");
				page.Controls.Add(additionalDataForm);
				tabControl.Controls.Add(page);
				additionalDataForm.Visible = true;
			}

			// If one GetValue call fails, the fields after it in this block stay unassigned and
			// the failure goes to Unexpected.exception.
			try {
				isPerformingHeaterPulseValue = (BooleanValue) this.device.GetValue(
					"volatileData.publicData.stateData.isPerformingHeaterPulse");
				isCalibratingGainValue = (BooleanValue) this.device.GetValue(
					"volatileData.publicData.stateData.isCalibratingGain");
				isCalibratingRawDynValue = (BooleanValue) this.device.GetValue(
					"volatileData.publicData.stateData.isCalibratingRawDyn");
				isVacantValue = (BooleanValue) this.device.GetValue(
					"volatileData.publicData.stateData.isVacant");
				this.measurementTypeVal = (IntegerValue) this.device.GetValue(
					"persistentData.publicData.measurementType");
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}

			// The integer values of the entries are the HeaterId values; startCalibration_click
			// casts comboCalibrationHeater.IntValue back to HeaterId.
			EnumConstant[] constants = new EnumConstant[] {
				new EnumConstant((int) HeaterId.A, "A"),
				new EnumConstant((int) HeaterId.B, "B"),
			};
			comboCalibrationHeater.setEnumConstants(constants);

			// Synchronises buttons and panels with the device state before the first show; OnShow
			// repeats this.
			updateSettingsButtons();
			updateSettingsForm();
		}



		/// <summary>
		/// Copies the controls into an array first, because adding a control to a new parent
		/// removes it from the source collection, which would otherwise change while being
		/// enumerated.
		/// </summary>
		private static void addTabPages(TabControl target, TabControl source) {
			Control[] controls = new Control[source.Controls.Count];
			source.Controls.CopyTo(controls, 0);
			target.Controls.AddRange(controls);
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Returns null when the cache has no value at the path, instead of asking the cache for a
		/// missing entry.
		/// </summary>
		public Value GetValue(string path) {
			if (!this.deviceCache.HasValue(path)) {
				return null;
			}
			return this.deviceCache.GetValue(path);
		}

		/// <summary>
		/// Each state value is subscribed through a MainThreadListener wrapper around the shared
		/// listener. The refresh afterwards catches state changes that happened while the form was
		/// hidden.
		/// </summary>
		void IDisplayStateListener.OnShow() {
			if (!isShown) {
				isShown = true;
				infoPlotter.Start();
				isPerformingHeaterPulseValue.subscribe(new MainThreadListener(calibrationListener));
				isCalibratingRawDynValue.subscribe(new MainThreadListener(calibrationListener));
				isCalibratingGainValue.subscribe(new MainThreadListener(calibrationListener));
				isVacantValue.subscribe(new MainThreadListener(calibrationListener));
				updateSettingsButtons();
				updateSettingsForm();
			}
		}


		/// <summary>
		/// Undoes OnShow: it unsubscribes the listener from the four state values and stops the
		/// plotter.
		/// </summary>
		void IDisplayStateListener.OnHide() {
			if (isShown) {
				isShown = false;
				isPerformingHeaterPulseValue.unSubscribe(calibrationListener);
				isCalibratingRawDynValue.unSubscribe(calibrationListener);
				isCalibratingGainValue.unSubscribe(calibrationListener);
				isVacantValue.unSubscribe(calibrationListener);
				infoPlotter.Stop();
			}
		}

		/// <summary>
		/// Both panels sit at the same position, so at most one is visible. For any other
		/// measurement type both are hidden. A DataSetException leaves their visibility as it was.
		/// </summary>
		private void updateSettingsForm() {
			try {
				TamCalorimeterMeasurementType measurementType =
					(TamCalorimeterMeasurementType) measurementTypeVal.GetRaw();
				panelDynamicCorrection.Visible = measurementType == TamCalorimeterMeasurementType.DynamicCorrection;
				panelHeatflow.Visible = measurementType == TamCalorimeterMeasurementType.HeatFlow;
			} catch (DataSetException) {
			}
		}

		/// <summary>
		/// true means idle: heater, power and duration inputs are editable and the button starts a
		/// pulse. false locks those inputs and turns the button into "stop".
		/// </summary>
		private void setPulseButton(bool startPulse) {
			comboCalibrationHeater.Enabled = startPulse;
			power.Enabled = startPulse;
			duration.Enabled = startPulse;
			startCalibration.Text = LabAssistantResources.GetDefaultString(startPulse ? "tam3CalStartPulse" : "tam3CalStopPulse");
			this.buttonMeansStopHeaterPulse = !startPulse;
		}

		/// <summary>
		/// Derives all button states from the four device flags. A running operation always leaves
		/// its abort button enabled. Starting anything needs the vacant flag to be set.
		/// </summary>
		private void updateSettingsButtons() {
			bool isPerformingHeaterPulse = isPerformingHeaterPulseValue.GetRaw();
			bool isCalibratingRawDyn = isCalibratingRawDynValue.GetRaw();
			bool isCalibratingGain = isCalibratingGainValue.GetRaw();
			bool vacant = isVacantValue.GetRaw();
			bool notVacant = !vacant;
			if (isPerformingHeaterPulse) {
				setPulseButton(false);
				startCalibration.Enabled = true;
			} else {
				setPulseButton(true);
				// This reduces to: power defined, duration defined and vacant. For example, with
				// both inputs filled in but isVacant false, canStart is false.
				bool canStart = !power.Undefined && !duration.Undefined && !notVacant;
				startCalibration.Enabled = canStart;
			}

			if (isCalibratingRawDyn) {
				this.buttonCalibrateFullDynamics.Text =
					LabAssistantResources.GetDefaultString("tam3CalAbortCalibration");
				this.buttonCalibrateTimeConstants.Text =
					LabAssistantResources.GetDefaultString("tam3CalAbortCalibration");
				this.calibrateDynamicsButtonMeansAbort = true;
                this.buttonCalibrateFullDynamics.Enabled = true;
                this.buttonCalibrateTimeConstants.Enabled = true;
            } else {
				this.buttonCalibrateFullDynamics.Text =
					LabAssistantResources.GetDefaultString("tam3CalStartFullDynamicCal");
				this.buttonCalibrateTimeConstants.Text =
					LabAssistantResources.GetDefaultString("tam3CalStartTimeConstCal");
				this.calibrateDynamicsButtonMeansAbort = false;
				this.buttonCalibrateFullDynamics.Enabled = !notVacant;
				this.buttonCalibrateTimeConstants.Enabled = !notVacant;
			}
			if (isCalibratingGain) {
				this.buttonCalibrateGainHeatflow.Text =
					LabAssistantResources.GetDefaultString("tam3CalAbortGainCalibration");
				this.calibrateGainButtonMeansAbort = true;
                this.buttonCalibrateGainHeatflow.Enabled = true;
            } else {
				this.buttonCalibrateGainHeatflow.Text =
					LabAssistantResources.GetDefaultString("tam3CalStartGainCalibration");
				this.calibrateGainButtonMeansAbort = false;
				this.buttonCalibrateGainHeatflow.Enabled = !notVacant;
			}
		}

		/// <summary>
		/// The inner catch traps every exception from StartHeaterPulse and shows it to the user, so
		/// the outer RPCException handler only sees failures from AbortHeaterPulse.
		/// </summary>
		private void startCalibration_click(object source, EventArgs _event) {
			try {
				if (this.buttonMeansStopHeaterPulse) {
					this.device.AbortHeaterPulse();
				} else {
					// Returns silently when either input is empty; the button is normally disabled
					// then anyway.
					if (power.Undefined || duration.Undefined) return;
					HeaterId heaterId = (HeaterId) comboCalibrationHeater.IntValue;
					double powerSettingMW = power.Value;
					// The cast truncates, so a duration of 90.7 becomes 90 seconds.
					int durationSeconds = (int) duration.Value;
					try {
						this.device.StartHeaterPulse(heaterId, powerSettingMW, durationSeconds);
						// Switches the button to "stop" right away after a successful call,
						// without waiting for the state listener.
						this.setPulseButton(false);
					} catch (Exception e) {
						MessageBox.Show(this,
							"Operation failed.\nCause: \"" + e.Message + "\"",
							LabAssistantCore.ApplicationName,
							MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			} catch (RPCException e) {
				Unexpected.exception(e);
			}
		}


		/// <summary>
		/// Sends the value chosen in the "Set" group. The "Current" group and the panels update
		/// through their own subscriptions. RPC failures are ignored.
		/// </summary>
		private void setMeasurementType_click(object source, EventArgs e) {
			try {
				TamCalorimeterMeasurementType measurementType =
					(TamCalorimeterMeasurementType) this.measurementType.Value;
				device.SetMeasurementType(measurementType);
			} catch (RPCException) {
			}
		}

		/// <summary>
		/// Attached to TextChanged of power and duration, so the start button becomes enabled as
		/// soon as both values are defined.
		/// </summary>
		private void updateSettings(object source, System.EventArgs e) {
			this.updateSettingsButtons();
		}

		/// <summary>
		/// Attached to CheckedChanged of both the current measurement-type group and the current
		/// gain-selection group. updateSettingsForm reads measurementTypeVal, not the group.
		/// </summary>
		private void currentMeasurementType_checkedChanged(object source, EventArgs e) {
			updateSettingsForm();
		}

		private void buttonSetGainSelector_click(object source, EventArgs e) {
		}

		/// <summary>
		/// Starts or aborts gain calibration depending on the flag from updateSettingsButtons; RPC
		/// failures are ignored.
		/// </summary>
		private void calibrateGainClick(object source, EventArgs e) {
			try {
				if (this.calibrateGainButtonMeansAbort) {
					device.AbortGainCalibration();
				} else {
					device.StartGainCalibration();
				}
			} catch (RPCException) {
			}
		}

		/// <summary>
		/// Returns the plot's only X axis. It returns null if there is no X axis or more than one;
		/// for example, with two X axes the second match returns null.
		/// </summary>
		private ScalarAxis getXAxis() {
			Axis[] axes = infoPlot.getAxes();
			ScalarAxis result = null;
			for (int i = 0; i < axes.Length; ++i) {
				if (axes[i].AxisType == AxisType.XAxis) {
					if (result != null) {
						return null;
					}
					result = (ScalarAxis) axes[i];
				}
			}
			return result;
		}

		/// <summary>
		/// Toggles interval selection. If the selection mode is current, it leaves it. Otherwise it
		/// builds a chooser on the X axis, enters the new mode and shows an optional hint. Returns
		/// true only for SUBTRACT_OFFSET, which marks the command as handled here.
		/// </summary>
		public bool processCommand(UICommand cmd, CommandState cmdState) {
			if (cmd == LabAssistantCommand.SUBTRACT_OFFSET){
				if (intervalSelectMode != null && infoPlot.getPlotContainer().getCurrentMode() == intervalSelectMode) {
					infoPlot.getPlotContainer().leaveMode();
				} else {
					ScalarAxis xAxis = getXAxis();
					AxisIntervalChooser intervalChooser = new AxisIntervalChooser(infoPlot.getPlotContainer(), xAxis);
					intervalChooser.IntervalChosen += new AxisIntervalEventHandler(offset_intervalChosen);
					intervalSelectMode = new IntervalSelectMode(infoPlot.getPlotContainer(), intervalChooser);

					infoPlot.getPlotContainer().enterMode(intervalSelectMode);
					LabAssistantMessage.ShowOptional(BaseUIProvider.MainForm, "msg_subtractOffset", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The command is always enabled. Its check state mirrors whether the selection mode is the
		/// container's current mode.
		/// </summary>
		public bool updateCommand(UICommand cmd, CommandUpdater cu) {
			if (cmd == LabAssistantCommand.SUBTRACT_OFFSET){
				cu.enable();
				cu.Checked = intervalSelectMode != null && infoPlot.getPlotContainer().getCurrentMode() == intervalSelectMode;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts the chosen axis range to AbsTime and asks the device to compute and set the
		/// offset. The selection mode is left and cleared whether or not the RPC succeeds.
		/// </summary>
		private void offset_intervalChosen(object source, AxisIntervalEventArgs e) {
			e.remove = true;
			try {
				AbsTime from = AbsTime.FromDouble(e.range.From);
				AbsTime to = AbsTime.FromDouble(e.range.To);
				this.device.CalculateAndSetOffset(from, to);
			} catch (RPCException) {
			}
			infoPlot.getPlotContainer().leaveMode();
			intervalSelectMode = null;
			
		}

		/// <summary>
		/// Ignores which value changed and recomputes every button from all four flags.
		/// </summary>
		private class CalibrationListener : ValueSubscriberAdapter {
			private TamCalorimeterControlForm owner;
			internal CalibrationListener(TamCalorimeterControlForm owner) {
				this.owner = owner;
			}

			public override void valueChanged(Value value, ValueChange change, AbsTime time) {
				owner.updateSettingsButtons();
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
			this.subscriberEdit8 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit9 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton4 = new GaltaVan.UI.TaggedRadioButton();
			this.setMeasurementType = new System.Windows.Forms.Button();
			this.subscriberEdit7 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.infoPanel = new System.Windows.Forms.Panel();
			this.label1 = new System.Windows.Forms.Label();
			this.duration = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.groupGainSelector = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton7 = new GaltaVan.UI.TaggedRadioButton();
			this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
			this.label14 = new System.Windows.Forms.Label();
			this.label12 = new System.Windows.Forms.Label();
			this.subscriberDateTimeLabel2 = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
			this.taggedRadioButton12 = new GaltaVan.UI.TaggedRadioButton();
			this.label8 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.infoPage = new System.Windows.Forms.TabPage();
			this.infoPlot = new GaltaVan.UI.Plots.PlotControl();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.subscriberGroup3 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton11 = new GaltaVan.UI.TaggedRadioButton();
			this.buttonSetGainSelector = new System.Windows.Forms.Button();
			this.currentMeasurementType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton6 = new GaltaVan.UI.TaggedRadioButton();
			this.measurementType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton10 = new GaltaVan.UI.TaggedRadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.comboCalibrationHeater = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.power = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.startCalibration = new System.Windows.Forms.Button();
			this.panelDynamicCorrection = new System.Windows.Forms.Panel();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.subscriberDateTimeLabel1 = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
			this.label13 = new System.Windows.Forms.Label();
			this.buttonCalibrateFullDynamics = new System.Windows.Forms.Button();
			this.buttonCalibrateTimeConstants = new System.Windows.Forms.Button();
			this.subscriberEdit10 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label6 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.panelHeatflow = new System.Windows.Forms.Panel();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.buttonCalibrateGainHeatflow = new System.Windows.Forms.Button();
			this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label4 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.subscriberDateTimeLabel3 = new GaltaVan.LabAssistant.UI.SubscriberDateTimeLabel();
			this.label11 = new System.Windows.Forms.Label();
			this.subscriberEdit5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.infoPanel.SuspendLayout();
			this.groupGainSelector.SuspendLayout();
			this.tabControl.SuspendLayout();
			this.infoPage.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.subscriberGroup3.SuspendLayout();
			this.currentMeasurementType.SuspendLayout();
			this.measurementType.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.panelDynamicCorrection.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.panelHeatflow.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// taggedRadioButton1
			// 
			this.taggedRadioButton1.Checked = true;
			this.taggedRadioButton1.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton1.Name = "taggedRadioButton1";
			this.taggedRadioButton1.Size = new System.Drawing.Size(76, 16);
			this.taggedRadioButton1.TabIndex = 1;
			this.taggedRadioButton1.TabStop = true;
			this.taggedRadioButton1.Tag = 0;
			this.taggedRadioButton1.Text = "Heat flow";
			// 
			// subscriberEdit8
			// 
			this.subscriberEdit8.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit8.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1PlusTau2";
			this.subscriberEdit8.Format = "##.00";
			this.subscriberEdit8.Location = new System.Drawing.Point(90, 130);
			this.subscriberEdit8.Name = "subscriberEdit8";
			this.subscriberEdit8.ParsePrefix = false;
			this.subscriberEdit8.ReadOnly = true;
			this.subscriberEdit8.Size = new System.Drawing.Size(62, 20);
			this.subscriberEdit8.Subscribe = true;
			this.subscriberEdit8.TabIndex = 9;
			this.subscriberEdit8.TabStop = false;
			// 
			// subscriberEdit9
			// 
			this.subscriberEdit9.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit9.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1MulTau2";
			this.subscriberEdit9.Format = "##.00";
			this.subscriberEdit9.Location = new System.Drawing.Point(246, 130);
			this.subscriberEdit9.Name = "subscriberEdit9";
			this.subscriberEdit9.ParsePrefix = false;
			this.subscriberEdit9.ReadOnly = true;
			this.subscriberEdit9.Size = new System.Drawing.Size(62, 20);
			this.subscriberEdit9.Subscribe = true;
			this.subscriberEdit9.TabIndex = 8;
			this.subscriberEdit9.TabStop = false;
			// 
			// taggedRadioButton2
			// 
			this.taggedRadioButton2.Checked = true;
			this.taggedRadioButton2.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton2.Name = "taggedRadioButton2";
			this.taggedRadioButton2.Size = new System.Drawing.Size(76, 16);
			this.taggedRadioButton2.TabIndex = 1;
			this.taggedRadioButton2.TabStop = true;
			this.taggedRadioButton2.Tag = 0;
			this.taggedRadioButton2.Text = "Heat flow";
			// 
			// taggedRadioButton4
			// 
			this.taggedRadioButton4.Location = new System.Drawing.Point(10, 18);
			this.taggedRadioButton4.Name = "taggedRadioButton4";
			this.taggedRadioButton4.Size = new System.Drawing.Size(152, 16);
			this.taggedRadioButton4.TabIndex = 0;
			this.taggedRadioButton4.Tag = 1;
			this.taggedRadioButton4.Text = "Automatic gain selection";
			// 
			// setMeasurementType
			// 
			this.setMeasurementType.Location = new System.Drawing.Point(218, 102);
			this.setMeasurementType.Name = "setMeasurementType";
			this.setMeasurementType.Size = new System.Drawing.Size(38, 26);
			this.setMeasurementType.TabIndex = 7;
			this.setMeasurementType.Text = "->";
			this.setMeasurementType.Click += new System.EventHandler(this.setMeasurementType_click);
			// 
			// subscriberEdit7
			// 
			this.subscriberEdit7.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit7.DataSetKey = "persistentData.publicData.linTransformData.gain";
			this.subscriberEdit7.Format = "0.####";
			this.subscriberEdit7.Location = new System.Drawing.Point(90, 64);
			this.subscriberEdit7.Name = "subscriberEdit7";
			this.subscriberEdit7.ParsePrefix = false;
			this.subscriberEdit7.ReadOnly = true;
			this.subscriberEdit7.Size = new System.Drawing.Size(62, 20);
			this.subscriberEdit7.Subscribe = true;
			this.subscriberEdit7.TabIndex = 10;
			this.subscriberEdit7.TabStop = false;
			// 
			// subscriberEdit1
			// 
			this.subscriberEdit1.AllowFocus = false;
			this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit1.DataSetKey = "volatileData.publicData.currentSignal";
			this.subscriberEdit1.Format = "#.###00";
			this.subscriberEdit1.Location = new System.Drawing.Point(110, 8);
			this.subscriberEdit1.MaxPrecision = 9;
			this.subscriberEdit1.Name = "subscriberEdit1";
			this.subscriberEdit1.ReadOnly = true;
			this.subscriberEdit1.Size = new System.Drawing.Size(80, 20);
			this.subscriberEdit1.Subscribe = true;
			this.subscriberEdit1.TabIndex = 0;
			this.subscriberEdit1.TabStop = false;
			this.subscriberEdit1.UsePrefix = true;
			// 
			// infoPanel
			// 
			this.infoPanel.Controls.Add(this.subscriberEdit1);
			this.infoPanel.Controls.Add(this.label1);
			this.infoPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.infoPanel.Location = new System.Drawing.Point(0, 0);
			this.infoPanel.Name = "infoPanel";
			this.infoPanel.Size = new System.Drawing.Size(682, 38);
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
			// duration
			// 
			this.duration.AllowFocus = false;
			this.duration.DataSetKey = "persistentData.publicData.calibrationData.duration";
			this.duration.Format = "##h##m##s";
			this.duration.Location = new System.Drawing.Point(72, 66);
			this.duration.Name = "duration";
			this.duration.ParsePrefix = false;
			this.duration.ParseRelativeTime = true;
			this.duration.Size = new System.Drawing.Size(72, 20);
			this.duration.TabIndex = 4;
			this.duration.TabStop = false;
			this.duration.TextChanged += new System.EventHandler(this.updateSettings);
			// 
			// groupGainSelector
			// 
			this.groupGainSelector.Controls.Add(this.taggedRadioButton7);
			this.groupGainSelector.Controls.Add(this.taggedRadioButton4);
			this.groupGainSelector.DataSetKey = "persistentData.publicData.gainSelectorEnabled";
			this.groupGainSelector.Location = new System.Drawing.Point(12, 10);
			this.groupGainSelector.Name = "groupGainSelector";
			this.groupGainSelector.Size = new System.Drawing.Size(192, 66);
			this.groupGainSelector.Subscribe = true;
			this.groupGainSelector.TabIndex = 4;
			this.groupGainSelector.TabStop = false;
			this.groupGainSelector.Text = "Set gain selection";
			this.groupGainSelector.Undefined = false;
			this.groupGainSelector.Value = 0;
			// 
			// taggedRadioButton7
			// 
			this.taggedRadioButton7.Checked = true;
			this.taggedRadioButton7.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton7.Name = "taggedRadioButton7";
			this.taggedRadioButton7.Size = new System.Drawing.Size(120, 16);
			this.taggedRadioButton7.TabIndex = 1;
			this.taggedRadioButton7.TabStop = true;
			this.taggedRadioButton7.Tag = 0;
			this.taggedRadioButton7.Text = "Low gain always";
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
			this.subscriberDateTimeLabel2.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Indefinite;
			// 
			// taggedRadioButton12
			// 
			this.taggedRadioButton12.Checked = true;
			this.taggedRadioButton12.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton12.Name = "taggedRadioButton12";
			this.taggedRadioButton12.Size = new System.Drawing.Size(124, 16);
			this.taggedRadioButton12.TabIndex = 1;
			this.taggedRadioButton12.TabStop = true;
			this.taggedRadioButton12.Tag = 0;
			this.taggedRadioButton12.Text = "Low gain always";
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
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Multiline = true;
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(690, 536);
			this.tabControl.SizeMode = System.Windows.Forms.TabSizeMode.FillToRight;
			this.tabControl.TabIndex = 0;
			// 
			// infoPage
			// 
			this.infoPage.Controls.Add(this.infoPlot);
			this.infoPage.Controls.Add(this.infoPanel);
			this.infoPage.Location = new System.Drawing.Point(4, 22);
			this.infoPage.Name = "infoPage";
			this.infoPage.Size = new System.Drawing.Size(682, 510);
			this.infoPage.TabIndex = 0;
			this.infoPage.Text = "Info";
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
			this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.SelectMode;
			this.infoPlot.Size = new System.Drawing.Size(682, 472);
			this.infoPlot.TabIndex = 1;
			this.infoPlot.TickTextColor = System.Drawing.Color.White;
			this.infoPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Rectangle;
			this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.subscriberGroup3);
			this.tabPage2.Controls.Add(this.buttonSetGainSelector);
			this.tabPage2.Controls.Add(this.groupGainSelector);
			this.tabPage2.Controls.Add(this.currentMeasurementType);
			this.tabPage2.Controls.Add(this.setMeasurementType);
			this.tabPage2.Controls.Add(this.measurementType);
			this.tabPage2.Controls.Add(this.groupBox1);
			this.tabPage2.Controls.Add(this.panelHeatflow);
			this.tabPage2.Controls.Add(this.panelDynamicCorrection);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(682, 510);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Settings";
			// 
			// subscriberGroup3
			// 
			this.subscriberGroup3.Controls.Add(this.taggedRadioButton12);
			this.subscriberGroup3.Controls.Add(this.taggedRadioButton11);
			this.subscriberGroup3.DataSetKey = "persistentData.publicData.gainSelectorEnabled";
			this.subscriberGroup3.Location = new System.Drawing.Point(268, 12);
			this.subscriberGroup3.Name = "subscriberGroup3";
			this.subscriberGroup3.Size = new System.Drawing.Size(192, 64);
			this.subscriberGroup3.Subscribe = true;
			this.subscriberGroup3.TabIndex = 2;
			this.subscriberGroup3.TabStop = false;
			this.subscriberGroup3.Text = "Current gain selection";
			this.subscriberGroup3.Undefined = false;
			this.subscriberGroup3.Value = 0;
			this.subscriberGroup3.CheckedChanged += new System.EventHandler(this.currentMeasurementType_checkedChanged);
			// 
			// taggedRadioButton11
			// 
			this.taggedRadioButton11.Location = new System.Drawing.Point(10, 18);
			this.taggedRadioButton11.Name = "taggedRadioButton11";
			this.taggedRadioButton11.Size = new System.Drawing.Size(170, 16);
			this.taggedRadioButton11.TabIndex = 0;
			this.taggedRadioButton11.Tag = 1;
			this.taggedRadioButton11.Text = "Automatic gain selection";
			// 
			// buttonSetGainSelector
			// 
			this.buttonSetGainSelector.Location = new System.Drawing.Point(218, 34);
			this.buttonSetGainSelector.Name = "buttonSetGainSelector";
			this.buttonSetGainSelector.Size = new System.Drawing.Size(38, 26);
			this.buttonSetGainSelector.TabIndex = 5;
			this.buttonSetGainSelector.Text = "->";
			this.buttonSetGainSelector.Click += new System.EventHandler(this.buttonSetGainSelector_click);
			// 
			// currentMeasurementType
			// 
			this.currentMeasurementType.Controls.Add(this.taggedRadioButton2);
			this.currentMeasurementType.Controls.Add(this.taggedRadioButton6);
			this.currentMeasurementType.DataSetKey = "persistentData.publicData.measurementType";
			this.currentMeasurementType.Location = new System.Drawing.Point(268, 82);
			this.currentMeasurementType.Name = "currentMeasurementType";
			this.currentMeasurementType.Size = new System.Drawing.Size(192, 64);
			this.currentMeasurementType.Subscribe = true;
			this.currentMeasurementType.TabIndex = 3;
			this.currentMeasurementType.TabStop = false;
			this.currentMeasurementType.Text = "Current measurement principle";
			this.currentMeasurementType.Undefined = false;
			this.currentMeasurementType.Value = 0;
			this.currentMeasurementType.CheckedChanged += new System.EventHandler(this.currentMeasurementType_checkedChanged);
			// 
			// taggedRadioButton6
			// 
			this.taggedRadioButton6.Location = new System.Drawing.Point(10, 16);
			this.taggedRadioButton6.Name = "taggedRadioButton6";
			this.taggedRadioButton6.Size = new System.Drawing.Size(124, 16);
			this.taggedRadioButton6.TabIndex = 2;
			this.taggedRadioButton6.Tag = 1;
			this.taggedRadioButton6.Text = "Dynamic correction";
			// 
			// measurementType
			// 
			this.measurementType.Controls.Add(this.taggedRadioButton1);
			this.measurementType.Controls.Add(this.taggedRadioButton10);
			this.measurementType.DataSetKey = "persistentData.publicData.measurementType";
			this.measurementType.Location = new System.Drawing.Point(12, 80);
			this.measurementType.Name = "measurementType";
			this.measurementType.Size = new System.Drawing.Size(192, 64);
			this.measurementType.Subscribe = true;
			this.measurementType.TabIndex = 6;
			this.measurementType.TabStop = false;
			this.measurementType.Text = "Set measurement principle";
			this.measurementType.Undefined = false;
			this.measurementType.Value = 0;
			// 
			// taggedRadioButton10
			// 
			this.taggedRadioButton10.Location = new System.Drawing.Point(10, 18);
			this.taggedRadioButton10.Name = "taggedRadioButton10";
			this.taggedRadioButton10.Size = new System.Drawing.Size(120, 16);
			this.taggedRadioButton10.TabIndex = 2;
			this.taggedRadioButton10.Tag = 1;
			this.taggedRadioButton10.Text = "Dynamic correction";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.comboCalibrationHeater);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label12);
			this.groupBox1.Controls.Add(this.power);
			this.groupBox1.Controls.Add(this.duration);
			this.groupBox1.Controls.Add(this.label14);
			this.groupBox1.Controls.Add(this.startCalibration);
			this.groupBox1.Location = new System.Drawing.Point(470, 10);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(184, 136);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Heater pulse";
			// 
			// comboCalibrationHeater
			// 
			this.comboCalibrationHeater.DataSetKey = "persistentData.publicData.calibrationData.heater";
			this.comboCalibrationHeater.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboCalibrationHeater.IntValue = -1;
			this.comboCalibrationHeater.Location = new System.Drawing.Point(72, 18);
			this.comboCalibrationHeater.Name = "comboCalibrationHeater";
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
			this.power.DataSetKey = "persistentData.publicData.calibrationData.power";
			this.power.Format = "0.000##";
			this.power.Location = new System.Drawing.Point(72, 42);
			this.power.Name = "power";
			this.power.Size = new System.Drawing.Size(72, 20);
			this.power.TabIndex = 2;
			this.power.TabStop = false;
			this.power.UsePrefix = true;
			this.power.WantedUnit = "W";
			this.power.TextChanged += new System.EventHandler(this.updateSettings);
			// 
			// startCalibration
			// 
			this.startCalibration.Location = new System.Drawing.Point(70, 98);
			this.startCalibration.Name = "startCalibration";
			this.startCalibration.Size = new System.Drawing.Size(82, 26);
			this.startCalibration.TabIndex = 5;
			this.startCalibration.Text = "Start pulse";
			this.startCalibration.Click += new System.EventHandler(this.startCalibration_click);
			// 
			// panelDynamicCorrection
			// 
			this.panelDynamicCorrection.Controls.Add(this.groupBox3);
			this.panelDynamicCorrection.Location = new System.Drawing.Point(6, 156);
			this.panelDynamicCorrection.Name = "panelDynamicCorrection";
			this.panelDynamicCorrection.Size = new System.Drawing.Size(462, 244);
			this.panelDynamicCorrection.TabIndex = 8;
			this.panelDynamicCorrection.Text = "panel1";
			// 
			// groupBox3
			// 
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
			this.subscriberDateTimeLabel1.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Indefinite;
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
			this.subscriberEdit10.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit10.DataSetKey = "persistentData.publicData.linTransformData.unregulated.offset";
			this.subscriberEdit10.Format = "0.000##";
			this.subscriberEdit10.Location = new System.Drawing.Point(246, 64);
			this.subscriberEdit10.Name = "subscriberEdit10";
			this.subscriberEdit10.ReadOnly = true;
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
			this.panelHeatflow.Location = new System.Drawing.Point(6, 156);
			this.panelHeatflow.Name = "panelHeatflow";
			this.panelHeatflow.Size = new System.Drawing.Size(462, 244);
			this.panelHeatflow.TabIndex = 10;
			this.panelHeatflow.Text = "panel1";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.buttonCalibrateGainHeatflow);
			this.groupBox2.Controls.Add(this.subscriberEdit2);
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.label7);
			this.groupBox2.Controls.Add(this.label10);
			this.groupBox2.Controls.Add(this.subscriberDateTimeLabel3);
			this.groupBox2.Controls.Add(this.label11);
			this.groupBox2.Controls.Add(this.subscriberEdit5);
			this.groupBox2.Location = new System.Drawing.Point(6, 4);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(448, 132);
			this.groupBox2.TabIndex = 0;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Heatflow calibration";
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
			this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit2.DataSetKey = "persistentData.publicData.linTransformData.unregulated.offset";
			this.subscriberEdit2.Format = "0.000##";
			this.subscriberEdit2.Location = new System.Drawing.Point(246, 64);
			this.subscriberEdit2.Name = "subscriberEdit2";
			this.subscriberEdit2.ReadOnly = true;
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
			this.subscriberDateTimeLabel3.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Indefinite;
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
			this.subscriberEdit5.EditColor = System.Drawing.SystemColors.Control;
			this.subscriberEdit5.DataSetKey = "persistentData.publicData.linTransformData.gain";
			this.subscriberEdit5.Format = "0.####";
			this.subscriberEdit5.Location = new System.Drawing.Point(90, 64);
			this.subscriberEdit5.Name = "subscriberEdit5";
			this.subscriberEdit5.ParsePrefix = false;
			this.subscriberEdit5.ReadOnly = true;
			this.subscriberEdit5.Size = new System.Drawing.Size(62, 20);
			this.subscriberEdit5.Subscribe = true;
			this.subscriberEdit5.TabIndex = 10;
			this.subscriberEdit5.TabStop = false;
			// 
			// TamCalorimeterControlForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(690, 536);
			this.Controls.Add(this.tabControl);
			this.MinimizeBox = false;
			this.Name = "TamCalorimeterControlForm";
			this.Text = "TAM2CalorimeterControlForm";
			this.infoPanel.ResumeLayout(false);
			this.groupGainSelector.ResumeLayout(false);
			this.tabControl.ResumeLayout(false);
			this.infoPage.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.subscriberGroup3.ResumeLayout(false);
			this.currentMeasurementType.ResumeLayout(false);
			this.measurementType.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.panelDynamicCorrection.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.panelHeatflow.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion


		/// <summary>
		/// Passes true for the quicker time-constant calibration. The full calibration handler
		/// passes false, and both use the same abort call.
		/// </summary>
		private void buttonCalibrateTimeConstants_Click(object sender, System.EventArgs e) {
			try {
				if (this.calibrateDynamicsButtonMeansAbort) {
					device.AbortRawDynamicsCalibration();
				} else {
					device.StartRawDynamicsCalibration(true);
				}
			} catch (RPCException) {
			}
		}

		/// <summary>
		/// Starts a full raw-dynamics calibration, or aborts whichever raw-dynamics calibration is
		/// running; RPC failures are ignored.
		/// </summary>
		private void buttonCalibrateFullDynamics_Click(object sender, System.EventArgs e) {
			try {
				if (this.calibrateDynamicsButtonMeansAbort) {
					device.AbortRawDynamicsCalibration();
				} else {
					device.StartRawDynamicsCalibration(false);
				}
			} catch (RPCException) {
			}
		}
	}
}
