/*
 * Exposes the TAM Air thermostat by checking the caller's permissions through the base class
 * Demand methods and then delegating to TAMAirThermostatServerDevice, which owns the
 * ThermostatData dataset and the temperature calibration work. It holds the calibrated heater
 * voltage and reference resistance that the calorimeter reads for its pulse power. It also manages
 * single temperature calibration points and a scheduled temperature range calibration, and it sets
 * the target temperature. Server-side code calls the internal Report methods to raise the base
 * class events.
 */
using System;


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

using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat {
	internal class TAMAirThermostatDeviceImpl : TAMAirThermostatDevice {

		/// <summary>
		/// Hands the server device's ThermostatData to the base class, and CalibrationState reads
		/// from it by path.
		/// </summary>
		internal TAMAirThermostatDeviceImpl(
			TAMAirThermostatServerDevice serverDevice
		) : base (
			serverDevice, 
			serverDevice.ThermostatData
		) {
			this.serverDevice = serverDevice;
		}


		private TAMAirThermostatServerDevice serverDevice;

		private TAMAirThermostatServerDevice ServerDevice {
			get {
				return serverDevice;
			}
		}


		/// <summary>
		/// Yields UserId.Empty when the current session has no access token.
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

		/// <summary>
		/// These getters check no permission, while the setters below require advanced-settings
		/// change permission.
		/// </summary>
		public override double GetCalibratedVoltage() {
			return ServerDevice.GetCalibratedVoltage();
		}

		public override double GetCalibratedResistance() {
			return ServerDevice.GetCalibratedResistance();
		}

		public override void SetCalibratedVoltage(double uHeaters) {
			DemandChangeAdvancedSettings();
			ServerDevice.SetCalibratedVoltage(uHeaters);
		}

		public override void SetCalibratedResistance(double rRef) {
			DemandChangeAdvancedSettings();
			ServerDevice.SetCalibratedResistance(rRef);
		}        

		public override SerializableValue GetDeviceInformation() {
			DemandViewDevice();

			DataSet dataSet = new DataSet();    
			dataSet.Heritage = new Heritage("TAMAirThermostatInfo:DeviceInfo");
			dataSet.setString("idDevice", "Device id", IdDevice);

			// Passes a null key to get the ACO id of the device as a whole, whereas the
			// calorimeter uses a per-channel index string.
			AcoId deviceAcoId = GetDeviceAcoId(null);
			dataSet.setString("acoId", deviceAcoId.ToGuid().ToString());

			return new SerializableValue(
				dataSet,
				false
			);
		}

		public override CalibrationState CalibrationState {
			get {
				bool someCalibrated = false;
				bool allCalibrated = true;

				// Only one test is made, so the result is Calibrated when at least one calibration
				// point exists and NotCalibrated when none exist; PartlyCalibrated is never
				// returned.
				VectorValue tempCalibrationPoints = ThermostatData.getVector(
					"persistentData.privateData.temperatureCalibration.calibrationPoints"
				);

				if (tempCalibrationPoints.Count > 0) {
					someCalibrated = true;
				} else {
					allCalibrated = false;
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

		public override Device[] GetContainerDevices() {
			return ServerSideDevice.GetContainerDevices(ServerDevice);
		}

		public override void CalibratePtToMeasuredTemperature(double measuredTemperature) {
			DemandChangeAdvancedSettings();
			ServerDevice.CalibrateToMeasuredTemperature(measuredTemperature);
		}

		public override TemperatureCalibrationPoint[] GetTemperatureCalibrationPoints() {
			DemandViewAdvancedSettings();
			return ServerDevice.GetTemperatureCalibrationPoints();
		}

		public override void RemoveTemperatureCalibrationPoint(
			TemperatureCalibrationPoint calibrationPoint
		) {
			DemandChangeAdvancedSettings();
			ServerDevice.RemoveTemperatureCalibrationPoint(calibrationPoint);
		}

		public override void RemoveAllTemperatureCalibrationPoints() {
			DemandChangeAdvancedSettings();
			ServerDevice.RemoveAllTemperatureCalibrationPoints();
		}

		public override void AddTemperatureCalibrationPoint(
			double measuredTemperature, AbsTime time, double uSensor
		) {
			DemandChangeAdvancedSettings();
			// A point pairs an externally measured temperature with its time and the sensor
			// voltage uSensor.
			ServerDevice.AddTemperatureCalibrationPoint(measuredTemperature, time, uSensor);
		}

		public override void TrigTransformUpdate() {
			DemandChangeAdvancedSettings();
			ServerDevice.TrigTransformUpdate();
		}

		internal void ReportTemperatureRangeCalibrationScheduleChanged() {
			temperatureRangeCalibrationScheduleChanged.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The schedule is returned without a permission check, while changes to it require
		/// advanced-settings permission and are announced through
		/// ReportTemperatureRangeCalibrationScheduleChanged.
		/// </summary>
		public override ScheduledSystemCalibrationPoint[] GetTemperatureRangeCalibrationSchedule() {
			return serverDevice.GetTemperatureRangeCalibrationSchedule();
		}

		public override void EnqueueTemperatureCalibration(ScheduledSystemCalibrationPoint pt) {
			DemandChangeAdvancedSettings();
			serverDevice.EnqueueTemperatureCalibration(pt);
		}


		/// <summary>
		/// Removal and modification pass both the index and the caller's copy of the point to the
		/// server device.
		/// </summary>
		public override void RemoveTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint pt) {
			DemandChangeAdvancedSettings();
			serverDevice.RemoveTemperatureCalibration(indexPoint, pt);
		}

		public override void ModifyTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint oldPt, ScheduledSystemCalibrationPoint modifiedPt) {
			DemandChangeAdvancedSettings();
			serverDevice.ModifyTemperatureCalibration(indexPoint, oldPt, modifiedPt);
		}

		public override void StartTemperatureRangeCalibration(string[] idCalibratees) {
			DemandChangeAdvancedSettings();
			serverDevice.StartTemperatureRangeCalibration(idCalibratees);
		}        

		public override void StopTemperatureRangeCalibration() {
			DemandChangeAdvancedSettings();
			serverDevice.StopTemperatureRangeCalibration();
		}

		public override double MinSettableTemperature {
			get {
				// These are fixed bounds that do not depend on the device, and
				// SetTargetTemperature passes its value to the server device as given.
				return 0;
			}
		}

		public override double MaxSettableTemperature {
			get {
				return 90;
			}
		}

		public override void SetTargetTemperature(double temperature) {
			DemandChangeSettings();
			ServerDevice.SetTargetTemperature(temperature);
		}

		internal void ReportUseNonLinearTemperatureCorrectionChanged() {
			useNonLinearTemperatureCorrectionChanged.Invoke(this, EventArgs.Empty);
		}

		public override bool UseNonLinearTemperatureCorrection {
			get { 
				DemandViewAdvancedSettings();
				return serverDevice.UseNonLinearTemperatureCorrection;
			}
			set { 
				DemandChangeAdvancedSettings();
				serverDevice.UseNonLinearTemperatureCorrection = value;
			}
		}

		internal void ReportContainedDeviceSetChanged() {
			// Writes a debug entry before raising the contained-device event, so the entry comes
			// before any handler runs.
			serverDevice.AdvancedLogger.Debug(
				"TAMAirThermostatDeviceImpl.ReportContainedDeviceSetChanged()"
			);
			
			OnContainedDeviceSetChanged();
		}

		internal void ReportNameChanged(string name, string shortName) {
			OnNameChanged(name, shortName);
		}

		internal void ReportTargetTemperatureSet(AbsTime time, double temperature) {
			DoReportTargetTemperatureSet(time, temperature);
		}

		internal void ReportTargetTemperatureReached(AbsTime time, double temperature) {
			DoReportTargetTemperatureReached(time, temperature);
		}

	}
}
