/*
 * Backs an embedded settings page where the user sets output override bits, the default
 * calorimeter range and the roving sensor location, and starts or aborts a gain calibration, while
 * the "current" controls mirror the device's state. The constructor reads the device and its cache
 * and fills the range lists. OnShow subscribes to override and calibration-state changes and
 * refreshes every display. OnHide removes those handlers. The flag bnCalibrateGainMeansAbort links
 * the button's label, set by UpdateButtons, to the action its click handler takes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using GaltaVan.Threading;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.DataSets;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// This class is responsible for handling a form used by TAM Air.
	/// </summary>
	internal partial class AdvancedSettingsPage : Form, IValueProvider, IDisplayStateListener
	{

		/// <summary>
		/// Constructor.
		/// </summary>
		internal AdvancedSettingsPage(TAMAirDevice device) {

			this.device = device;
			this.deviceCache = (TAMAirDeviceCache) DeviceCacheManager.GetDeviceCache(device);

			this.isCalibratingGainValue = (BooleanValue)deviceCache.GetValue("volatileData.publicData.stateData.isCalibratingGain");

			InitializeComponent();

			// The device is assigned before the first calorimeter is selected.
			calorimeterSelectorAdvanced.TAMAirDevice = this.device;
			calorimeterSelectorAdvanced.SelectedIndex = 0;

			// Each constant's number is the range index that a combo's IntValue returns and that
			// is sent as DefaultCalorimeterRange.
			EnumConstant[] ranges250mW =
				new EnumConstant[] {
					new EnumConstant(0, "2.5V (~17W)"),
					new EnumConstant(1, "1.25V (~8W)"),
					new EnumConstant(2, "625mV (~4W)"),
					new EnumConstant(3, "313mV (~2W)"),
					new EnumConstant(4, "156mV (~1W)"),
					new EnumConstant(5, "78mV (~540mW)"),
					new EnumConstant(6, "39mV (~270mW)"),
				};

			EnumConstant[] ranges1W =
				new EnumConstant[] {
					new EnumConstant(0, "2.5V (~40W)"),
					new EnumConstant(1, "1.25V (~20W)"),
					new EnumConstant(2, "625mV (~10W)"),
					new EnumConstant(3, "313mV (~5W)"),
					new EnumConstant(4, "156mV (~2.5W)"),
					new EnumConstant(5, "78mV (~1.2mW)"),
					new EnumConstant(6, "39mV (~.6mW)"),
				};

			// Conduction calorimeters get the 250mW labels; every other type gets the 1W labels.
			// Both combos share one list, so the same index reads the same in each.
			this.comboSetDefaultCalorimeterRange.setEnumConstants
				(device.GetCalorimeterType() == CalorimeterType.ConductionCalorimeter ? ranges250mW : ranges1W);
			this.comboCurrentDefaultCalorimeterRange.setEnumConstants
				(device.GetCalorimeterType() == CalorimeterType.ConductionCalorimeter ? ranges250mW : ranges1W);
			// These assignments replace the designer's Tag of 1 on all four radios, so each
			// location's radio carries its own RovingSensorLocation value.
			this.radioRovingSensorHeatsinkTop.Tag = this.radioRovingSensorCurrHeatsinkTop.Tag = (int)RovingSensorLocation.HeatsinkTop;
			this.radioRovingSensorRoomTemperature.Tag = this.radioRovingSensorCurrRoomTemperature.Tag = (int)RovingSensorLocation.RoomTemperatureSensor;

			// A non-top-level form can be added as a child control of another container.
			this.TopLevel = false;
		}

		#region IValueProvider Members

		/// <summary>
		/// Unknown paths return null instead of being passed on to the cache.
		/// </summary>
		public Value GetValue(String path) {
			if (deviceCache.HasValue(path))
				return deviceCache.GetValue(path);
			else
				return null;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Bit values 1, 2 and 4 map to Bit1, Bit2 and Bit3. For example, bits = 5 checks Bit1 and
		/// Bit3. Failures are reported rather than thrown.
		/// </summary>
		private void UpdateOutputOverrideState() {
			try {
				int bits = device.OutputOverrideBits;
				checkBoxCurrBit1.Checked = (bits & 1) != 0;
				checkBoxCurrBit2.Checked = (bits & 2) != 0;
				checkBoxCurrBit3.Checked = (bits & 4) != 0;
			} catch (Exception ex) {
				DeviceExceptionManager.UpdateFailed(ex);
			}
		}

		/// <summary>
		/// Builds one uToP and one offset value per selected calorimeter. For example, index 2
		/// reads "...calorimeterHardwareDatas[2].adData.uToP". An empty selection passes empty
		/// arrays.
		/// </summary>
		private void UpdateDetectorData() {
			try {
				int[] indices = calorimeterSelectorAdvanced.SelectedIndices;

				Value[] uToPValues = new Value[indices.Length];
				Value[] offsetValues = new Value[indices.Length];

				for (int i = 0; i < indices.Length; i++) {
					int index = indices[i];
					uToPValues[i] = deviceCache.GetValue(
						"persistentData.publicData.calorimeterHardwareDatas[" + index + "].adData.uToP");
					offsetValues[i] = deviceCache.GetValue(
						"persistentData.publicData.calorimeterHardwareDatas[" + index + "].adData.offset");
				}
				editUToP.SetDataSetValues(uToPValues);
				editOffset.SetDataSetValues(offsetValues);
			} catch (Exception ex) {
				DeviceExceptionManager.UpdateFailed(ex);
			}
		}

		/// <summary>
		/// Label and flag are set together, so a click always does what the button currently says.
		/// </summary>
		private void UpdateButtons() {
			bool calibrating = isCalibratingGainValue.GetRaw();
			if (calibrating) {
				bnPerformSystemGainCalibration.Text = "Abort gain calibration";
				bnCalibrateGainMeansAbort = true;
			} else {
				bnPerformSystemGainCalibration.Text = "Perform system gain calibration";
				bnCalibrateGainMeansAbort = false;
			}
		}

		#endregion

		#region IDisplayStateListener Members

		public void OnShow() {
			// The "set" checkboxes are seeded from the device only on the first show, so later
			// shows keep the user's unsent choices.
			if (!hasFetchedInitialOverrides) {
				hasFetchedInitialOverrides = true;

				int outputOverrideBits = device.OutputOverrideBits;
				this.checkBoxSetBit1.Checked = (outputOverrideBits & 1) != 0;
				this.checkBoxSetBit2.Checked = (outputOverrideBits & 2) != 0;
				this.checkBoxSetBit3.Checked = (outputOverrideBits & 4) != 0;
			}

			// Handlers are added on every show and removed in OnHide, so shows and hides must
			// alternate to avoid duplicate handlers.
			this.device.OutputOverrideBitsChanged.AddMainThread(
				new EventHandler(device_OutputOverrideBitsChanged));
			this.isCalibratingGainValue.ValueChanged.AddMainThread(
				new ValueChangedEventHandler(isCalibratingGainValue_ValueChanged));

			UpdateOutputOverrideState();
			UpdateDetectorData();
			UpdateButtons();
		}

		public void OnHide() {
			this.device.OutputOverrideBitsChanged.Remove(new EventHandler(device_OutputOverrideBitsChanged));
			this.isCalibratingGainValue.ValueChanged.Remove(new ValueChangedEventHandler(isCalibratingGainValue_ValueChanged));
		}

		#endregion

		private TAMAirDevice device;
		private TAMAirDeviceCache deviceCache;
		private BooleanValue isCalibratingGainValue;
		private bool hasFetchedInitialOverrides = false;
		private bool bnCalibrateGainMeansAbort = false;

		private void buttonSetOutputOverrides_Click(object sender, EventArgs e) {
			try {
				// Inverse of UpdateOutputOverrideState: Bit1 and Bit3 checked gives 1 + 4 = 5.
				int overrideBits =
					(checkBoxSetBit1.Checked ? 1 : 0) +
					(checkBoxSetBit2.Checked ? 2 : 0) +
					(checkBoxSetBit3.Checked ? 4 : 0);
				device.OutputOverrideBits = overrideBits;
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void device_OutputOverrideBitsChanged(object sender, EventArgs e) {
			UpdateOutputOverrideState();
		}

		private void isCalibratingGainValue_ValueChanged(object sender, ValueChangedEventArgs e) {
			UpdateButtons();
		}

		private void buttonSetDefaultCalorimeterRange_Click(object sender, EventArgs e) {
			try {
				int intValue = comboSetDefaultCalorimeterRange.IntValue;
				device.DefaultCalorimeterRange = intValue;
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void calorimeterSelectorAdvanced_SelectionChanged(object sender, EventArgs e) {
			UpdateDetectorData();
		}

		private void bnPerformSystemGainCalibration_Click(object sender, EventArgs e) {
			try {
				// Starting calibrates every calorimeter. With NumCalorimeters = 4, the indices are
				// {0, 1, 2, 3}.
				if (bnCalibrateGainMeansAbort) {
					device.StopHeatFlowGainCalibration();
				} else {
					int[] indices = new int[device.NumCalorimeters];
					for (int i = 0; i < indices.Length; i++) {
						indices[i] = i;
					}
					device.StartHeatFlowGainCalibration(indices, false);
				}
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void buttonSetRovingSensor_Click(object sender, EventArgs e) {
			// Heat sink top is used unless the room temperature radio is checked.
			RovingSensorLocation location = RovingSensorLocation.HeatsinkTop;
			if (radioRovingSensorRoomTemperature.Checked) {
				location = RovingSensorLocation.RoomTemperatureSensor;
			}
			try {
				device.RovingSensorLocation = location;
			} catch (Exception ex) {
				DeviceExceptionManager.ActionFailed(ex);
			}
		}
	}
}
