/*
 * Exposes a TAM Air calorimeter to clients by checking the caller's permissions through the base
 * class Demand methods and then delegating to the shared TAMAirServerDevice, which owns the
 * hardware, the HRDL interface and the per-channel datasets. Channels are addressed by a
 * zero-based calorimeter index, and that index, formatted with the invariant culture, also keys
 * each channel's ACO id. Commands flow inward to the server device, while server-side code calls
 * the internal Report methods to raise the base class events outward. Gain calibration and heater
 * pulses share one computed pulse power derived from the calibrated heater voltage and reference
 * resistance.
 */
using System;
using System.Collections.Generic;

using System.Globalization;

using GaltaVan.Diagnostics;

using GaltaVan;
using GaltaVan.Text;
using GaltaVan.Threading;
using GaltaVan.Util;

using GaltaVan.Signals;
using GaltaVan.DataSets;
using GaltaVan.Rpc;
using GaltaVan.Xml;

using GaltaVan.Calorimetry;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;

using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir {
	internal class TAMAirDeviceImpl : TAMAirDevice {

		/// <summary>
		/// Hands the server device's TAMAirData dataset to the base class, and the data accessors
		/// below read from it by path; the same server device is kept for all delegation.
		/// </summary>
		internal TAMAirDeviceImpl(
			TAMAirServerDevice serverDevice
		) : base (
			serverDevice,
			serverDevice.TAMAirData
		) {

			this.serverDevice = serverDevice;
		}

		private TAMAirServerDevice serverDevice;

		/// <summary>
		/// Every public override below routes its hardware work through this one server device
		/// instance.
		/// </summary>
		protected TAMAirServerDevice ServerDevice {
			get {
				return serverDevice;
			}
		}


		public override void Disconnect() {
			ServerDevice.Disconnect();
		}

		public override Device[] GetContainerDevices() {
			return ServerSideDevice.GetContainerDevices(ServerDevice);
		}


		/// <summary>
		/// Resolves the user of the current session so gain and calibration changes can be
		/// attributed; with no access token it yields UserId.Empty instead of failing.
		/// </summary>
		internal static UserId IdCurrentUser {
			get {
				AccessToken accessToken = UserManagerProxy.Current.GetAccessToken(
					SessionTracker.CurrentSession
				);
				if (accessToken == null) {
					return UserId.Empty;
				} else {
					return accessToken.UserId;
				}
			}
		}


		internal void ReportNameChanged(string name, string shortName) {
			OnNameChanged(name, shortName);
		}

		// reimplemented here in order to soup up opaque heritage:

		public override SerializableValue GetDeviceInformation(int indexCalorimeter) {
			// Builds a per-channel info set from the device id and type, the HRDL interface
			// details, the channel's ACO id and the hardware dataset's adData and
			// linTransformData. Those two values are cloned so the returned set holds its own
			// copies rather than the hardware dataset's objects.
			DemandViewDevice();
			DataSet dataSet = new DataSet();    
			dataSet.Heritage = new Heritage("TAMAirCalorimeterInfo:DeviceInfo");
			dataSet.setString("idDevice", "Device id", IdDevice);
			dataSet.setInteger("indexCalorimeter", "Calorimeter index", indexCalorimeter);
			dataSet.setInteger("calorimeterType", (int) GetCalorimeterType());

			Protocols.HRDL.HRDLInterface hrdlInterface = 
				ServerDevice.HRDLInterface;

			dataSet.setString("batchAndSerial", hrdlInterface.BatchAndSerial);
			dataSet.setString("driverVersion", hrdlInterface.DriverVersion);
			dataSet.setString("hardwareBersion", hrdlInterface.HardwareVersion);
			dataSet.setString("kernelDriverVersion", hrdlInterface.KernelDriverVersion);
			dataSet.setString("usbVersion", hrdlInterface.USBVersion);
			dataSet.setInteger("variant", (int) hrdlInterface.Variant);
			dataSet.setInteger("nChannels", hrdlInterface.NumChannels);

			// The ACO id key is the index as an invariant-culture string, so calorimeter 0 becomes
			// "0", which matches the keys GetChannelAcoIds uses.
			AcoId instrumentAcoId =
				GetDeviceAcoId(indexCalorimeter.ToString(CultureInfo.InvariantCulture));
			dataSet.setString("acoId", instrumentAcoId.ToGuid().ToString());

			DataSet hardwareDataset;

			hardwareDataset = ServerDevice.GetHardwareDataset(indexCalorimeter);
			DataSet privateDataset = ServerDevice.GetPrivateHardwareDataset(indexCalorimeter);

			dataSet.addValue(
				(Value) hardwareDataset.getValue("adData").Clone(),
				"adData", "AD data"
			);
			dataSet.addValue(
				(Value) hardwareDataset.getValue("linTransformData").Clone(),
				"linTransformData", "Linear transformation"
			);

			return new SerializableValue(
				dataSet,
				false
			);
		}

		/// <summary>
		/// Device-level variant without any per-channel fields: it has no calorimeter index, ACO id
		/// or hardware data, and it uses a different heritage name.
		/// </summary>
		private SerializableValue GetDeviceInformation() {
			DemandViewDevice();
			DataSet dataSet = new DataSet();    
			dataSet.Heritage = new Heritage("TAMAirCalorimeterDeviceInfo:DeviceInfo");
			dataSet.setString("idDevice", "Device id", IdDevice);

			dataSet.setInteger("calorimeterType", (int) GetCalorimeterType());

			Protocols.HRDL.HRDLInterface hrdlInterface = 
				ServerDevice.HRDLInterface;

			dataSet.setString("batchAndSerial", hrdlInterface.BatchAndSerial);
			dataSet.setString("driverVersion", hrdlInterface.DriverVersion);
			dataSet.setString("hardwareBersion", hrdlInterface.HardwareVersion);
			dataSet.setString("kernelDriverVersion", hrdlInterface.KernelDriverVersion);
			dataSet.setString("usbVersion", hrdlInterface.USBVersion);
			dataSet.setInteger("variant", (int) hrdlInterface.Variant);
			dataSet.setInteger("nChannels", hrdlInterface.NumChannels);

			return new SerializableValue(
				dataSet,
				false
			);
		}

		/// <summary>
		/// Classifies the device from every channel's adData. All channels calibrated gives
		/// Calibrated, at least one gives PartlyCalibrated, and none gives NotCalibrated; for
		/// example, four channels with only 0 and 2 calibrated return PartlyCalibrated. With zero
		/// calorimeters the loop never runs, allCalibrated stays true and the result is Calibrated.
		/// </summary>
		public override CalibrationState CalibrationState {
			get {
				bool someCalibrated = false;
				bool allCalibrated = true;

				for (int indexCalorimeter = 0;
					indexCalorimeter < NumCalorimeters;
					indexCalorimeter ++
				) {
					DataSet hardwareDataset =
						ServerDevice.GetHardwareDataset(indexCalorimeter);
					DataSet privateHardwareDataset =
						ServerDevice.GetPrivateHardwareDataset(indexCalorimeter);

					if (IsCalibrated(hardwareDataset.getDataSet("adData"))) {
						someCalibrated = true;
					} else {
						allCalibrated = false;
					}
				}

				if (allCalibrated) {
					return CalibrationState.Calibrated;
				} else if (someCalibrated) {
					return CalibrationState.PartlyCalibrated;
				} else {
					return CalibrationState.NotCalibrated;
				}
			}
		}

		/// <summary>
		/// Returns one summary per channel, labelled one-based so index 0 becomes "Ch 1", with the
		/// ACO id at the same index. This relies on GetChannelAcoIds returning exactly
		/// NumCalorimeters entries, and each channel's info goes through the DemandViewDevice
		/// check.
		/// </summary>
		public override SubDeviceInfoSummary[] GetSubDeviceInfoSummaries() {
			List<SubDeviceInfoSummary> subDeviceInfoSummaries =
				new List<SubDeviceInfoSummary>();

			AcoId[] acoIds = GetChannelAcoIds();

			for (int indexCalorimeter = 0;
				indexCalorimeter < NumCalorimeters;
				indexCalorimeter ++
			) {
				SerializableValue dataSet = GetDeviceInformation(indexCalorimeter);
				subDeviceInfoSummaries.Add(new SubDeviceInfoSummary(
					"Ch " + (indexCalorimeter + 1),
					acoIds[indexCalorimeter],
					dataSet
				));
			}

			return subDeviceInfoSummaries.ToArray();
		}

		// roving sensor position

		public override RovingSensorLocation RovingSensorLocation {
			get { 
				// Reading needs view permission on advanced settings, while writing needs change
				// permission on them.
				DemandViewAdvancedSettings();
				return ServerDevice.RovingSensorLocation;
			}
			set { 
				DemandChangeAdvancedSettings();
				ServerDevice.RovingSensorLocation = value;
			}
		}

		public override void StartHeatFlowGainCalibration(
			int[] indexCalorimeters, bool tweak
		) {
			// A tweak run needs only channel-settings permission, while a full run needs advanced
			// channel-settings permission; every listed channel is checked before anything is sent
			// to the device.
			if (tweak) {
				foreach (int indexCalorimeter in indexCalorimeters) {
					DemandChangeChannelSettings(indexCalorimeter);
				}
			} else {
				foreach (int indexCalorimeter in indexCalorimeters) {
					DemandChangeAdvancedChannelSettings(indexCalorimeter);
				}
			}

			UserId idCurrentUser = IdCurrentUser;

			// transfer readback to device
			ServerDevice.TransferOldVoltageAndResistanceCalibrationValuesToThermostat();

			// The start call follows the transfer of the stored voltage and resistance values, and
			// it carries the caller's user id.
			ServerDevice.StartGainCalibration(indexCalorimeters, tweak, idCurrentUser, null);
		}

		public override void StopHeatFlowGainCalibration() {
			DemandChangeSettings();
			ServerDevice.AbortGainCalibration();
		}

		public override void StopHeatFlowGainCalibration(int indexChannel) {
			DemandChangeSettings();
		}

		public override double GetRemainingDurationCalibration(int[] indexCalorimeters) {
			return serverDevice.GetRemainingDurationCalibration(indexCalorimeters);
		}

		// gain calibration related

		public override double GainCalibrationTimeBeforeSample {
			// Fixed timing values that are not read from the device; the pulse and trail durations
			// further down come from IntegralUtoPCalibrator defaults instead.
			get { 
				return 3600.0;
			}
		}

		public override double GainCalibrationSampleDuration {
			get { 
				return 120.0;
			}
		}

		public override double GainCalibrationOutputPower {
			get {
				// Output power for gain calibration is always the same computed integral pulse
				// power, so the two properties cannot disagree.
				return GainCalibrationIntegralPulsePower;
			}
		}

		public override double GainCalibrationIntegralPulseDuration {
			get {
				return IntegralUtoPCalibrator.DefaultPulseDuration;
			}
		}

		public override double GainCalibrationIntegralPulsePower {
			get {
				double uHeaters = ServerDevice.GetCalibratedVoltage();
				double rRef = ServerDevice.GetCalibratedResistance();
				double r_singleHeater = 100.0;
				double r_specimen = 8.0 * r_singleHeater;
				double rSeries = rRef + r_specimen;

				double currentTam =
					uHeaters / rSeries;

				double p1Tam = currentTam * currentTam * r_singleHeater;

				return p1Tam;
			}
		}

		public override double GainCalibrationIntegralTrailDuration {
			get {
				return IntegralUtoPCalibrator.DefaultIntegralDuration;
			}
		}

		public override void TransferNewVoltageAndResistanceCalibrationValuesToCalorimeter(
			double uHeaters, double rRef
		) {
			ServerDevice.TransferNewVoltageAndResistanceCalibrationValuesToCalorimeter(
				uHeaters, rRef
			);
		}

		public override double StartHeaterPulse(
			double duration, HeaterPulseCompletedListener completionListener
		) {
			// Returns the computed pulse power rather than a value measured during the pulse, and
			// hands the completion listener to the server device.
			DemandChangeSettings();
			serverDevice.StartHeaterPulse(duration, completionListener);

			return GainCalibrationIntegralPulsePower;
		}

		public override void StopHeaterPulse() {
			DemandChangeSettings();
			serverDevice.AbortHeaterPulse();
		}

		public override void SetOffset(int index, double offset, bool relative) {
			DemandChangeChannelSettings(index);
			ServerDevice.SetOffset(index, offset, relative);
		}

		public override void CalculateAndSetOffset(
			int[] indices, double from, double to
		) {
			// Permission is checked for every index before the server device is called.
			foreach (int index in indices) {
				DemandChangeChannelSettings(index);
			}
			ServerDevice.CalculateAndSetOffset(indices, from, to);
		}

		public override void SetGain(int index, double gain) {
			DemandChangeChannelSettings(index);
			// SetGain, DefineGain and CalculateAndDefineGain pass the current user to the server
			// device along with the gain change, while the offset setters pass no user.
			UserId idCurrentUser = IdCurrentUser;
			ServerDevice.SetGain(index, gain, idCurrentUser);
		}

		public override void DefineGain(int index, double measuredSignal, double output) {
			DemandChangeChannelSettings(index);
			UserId idCurrentUser = IdCurrentUser;
			ServerDevice.DefineGain(index, measuredSignal, output, idCurrentUser);
		}

		public override void CalculateAndDefineGain(
			int[] indices, double from, double to, double[] outputs
		) {
			foreach (int index in indices) {
				DemandChangeChannelSettings(index);
			}
			UserId idCurrentUser = IdCurrentUser;
			ServerDevice.CalculateAndDefineGain(indices, from, to, outputs, idCurrentUser);
		}

		public override void StartRawDynamicsCalibration(int[] indexCalorimeters, bool timeConstantsOnly) {
			foreach (int indexCalorimeter in indexCalorimeters) {
				DemandChangeChannelSettings(indexCalorimeter);
			}
			UserId idCurrentUser = IdCurrentUser;
			// Raw dynamics calibration needs only channel-settings permission per channel, unlike
			// a full gain calibration.
			ServerDevice.StartRawDynamicsCalibration(indexCalorimeters, timeConstantsOnly, idCurrentUser, null);
		}

		public override void AbortRawDynamicsCalibration() {
			DemandChangeSettings();
			ServerDevice.AbortRawDynamicsCalibration();
		}

		public override DoubleEx GetTypicalCurrentHeaterOutput() {
			return ServerDevice.GetApproximateCurrentAmpouleHeaterOutput();
		}

		public override Device ThermostatDevice {
			get {
				// This calorimeter does not expose a thermostat through this property, so any read
				// throws NotSupportedException.
				throw new NotSupportedException();
			}
		}

		/** Return the list of device ACOs... */
		public override AcoId[] GetChannelAcoIds() {
			// Reads NumCalorimeters once under SyncRoot so the array size and the ids come from
			// one count, and keys each id by the invariant-culture index string. Every loop pass
			// fills one slot, so j ends equal to numDevices and the copy returns the whole array.
			lock (SyncRoot) {
				int numDevices = NumCalorimeters;
				AcoId[] acoIDs = new AcoId[numDevices];
				int j = 0;
				for (int i = 0; i < numDevices; i++) {
					acoIDs[j++] = serverDevice.GetDeviceAcoId(i.ToString(
						CultureInfo.InvariantCulture
					));
				}
				AcoId[] result = new AcoId[j];
				Array.Copy(acoIDs, 0, result, 0, j);
				return result;
			}
		}

		public override int NumCalorimeters {
			get {
				return serverDevice.NumCalorimeters;
			}
		}

		public override MeasurementType GetMeasurementType(int indexCalorimeter) {
			// Reading a channel's measurement type needs view permission on that channel, while
			// changing it needs channel-settings permission.
			DemandViewChannel(indexCalorimeter);
			return ServerDevice.GetMeasurementType(indexCalorimeter);
		}

		public override void SetMeasurementType(
			int indexCalorimeter,
			MeasurementType measurementType
		) {
			DemandChangeChannelSettings(indexCalorimeter);

			ServerDevice.SetMeasurementType(indexCalorimeter, measurementType);
		}

		public override DataSet GetHeatFlowGainCalibrationData(int indexCalorimeter) {
			DemandViewChannel(indexCalorimeter);
			// Builds the dataset path from the index and reads it from TAMAirData after a view
			// check on that channel; index 2, for example, gives
			// volatileData.publicData.uiAssemblies.calorimeters[2].heatFlowGainCalData.
			string bcl = 
				"volatileData.publicData.uiAssemblies.calorimeters[" +
				indexCalorimeter +
				"].heatFlowGainCalData"
			;
			return TAMAirData.getDataSet(bcl);
		}

		public override DataSet GetHeaterPulseData(int indexCalorimeter) {
			DemandViewChannel(indexCalorimeter);
			// Uses the same path scheme as the gain calibration data, ending in heaterPulse.
			string bcl = 
				"volatileData.publicData.uiAssemblies.calorimeters[" +
				indexCalorimeter +
				"].heaterPulse"
			;
			return TAMAirData.getDataSet(bcl);
		}

		public override bool CalibrationPowerEnabled {
			get {
				return serverDevice.CalibrationPowerEnabled;
			}
			set {
				serverDevice.CalibrationPowerEnabled = value;
			}
		}

		public override int OutputOverrideBits {
			get {
				return serverDevice.OutputOverrideBits;
			}
			set {
				serverDevice.OutputOverrideBits = value;
			}
		}

		public override int DefaultCalorimeterRange {
			get {
				// Exposes the HRDL range enum as an int by casting in both directions, so the
				// integer values are those of HRDLRange.
				return (int) serverDevice.DefaultCalorimeterRange;
			}
			set {
				serverDevice.DefaultCalorimeterRange = (Protocols.HRDL.HRDLRange) value;
			}
		}		

		/// <summary>
		/// The server device calls these Report methods to raise this device's events, and they
		/// pass their arguments to the base class Do methods unchanged.
		/// </summary>
		internal void ReportOffsetSet(int indexChannel, AbsTime absTime,
			double newOffset, double oldOffset
		) {
			DoReportOffsetSet(indexChannel, absTime, newOffset, oldOffset);
		}

		internal void ReportGainAndOffsetSet(int indexChannel, AbsTime absTime,
			double newGain, double newOffset,
			double oldGain, double oldOffset
		) {
			DoReportGainAndOffsetSet(indexChannel, absTime, newGain, newOffset, oldGain, oldOffset);
		}

		internal void ReportCalibrationPowerEnabledChanged(bool newState) {
			// Listeners receive EventArgs.Empty, so they must read CalibrationPowerEnabled again
			// to learn the new state.
			calibrationPowerEnabled.Invoke(this, EventArgs.Empty);
		}

		internal void ReportOutputOverrideBitsChanged(int newState) {
			outputOverrideBitsChanged.Invoke(this, EventArgs.Empty);
		}

		internal void ReportRawDynamicsCalibrationStarted(int indexChannel, AbsTime absTime) {
			DoReportRawDynamicsCalibrationStarted(indexChannel, absTime);
		}

		internal void ReportRawDynamicsCalibrationDone(int indexChannel, AbsTime absTime) {
			DoReportRawDynamicsCalibrationDone(indexChannel, absTime);
		}

		internal void ReportRawDynamicsCalibrationAborted(int indexChannel, AbsTime absTime) {
			DoReportRawDynamicsCalibrationAborted(indexChannel, absTime);
		}
	}
}
