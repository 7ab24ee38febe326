using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimetry;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// TAM3 Thermostat device implementation.
	/// </summary>
	public class TAM3ThermostatDeviceImpl : TAM3ThermostatDevice
	{
		private ThermostatServerDevice serverDevice;
		private FloatValue bathTemperatureValue;
		private Random rnd = new Random();

		/// <summary>
		/// Instantiates a device implementation.
		/// </summary>
		public TAM3ThermostatDeviceImpl(ThermostatServerDevice serverDevice) :
			base(serverDevice, serverDevice.ThermostatData)
		{
			this.serverDevice = serverDevice;
		}

		/// <summary>
		/// The server device. For internal use only.
		/// </summary>
		protected ThermostatServerDevice ServerDevice
		{
			get { return serverDevice; }
		}

		/// <summary>
		/// Returns UserId.Empty when the current session has no access token instead of throwing.
		/// </summary>
		internal static UserId IdCurrentUser
		{
			get
			{
				AccessToken token = UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession);
                if (token == null)
                {
                    return UserId.Empty;
                }
                else
                {
                    return token.UserId;
                }
			}
		}

		/// <summary>
		/// Gets the container devices of this device.
		/// </summary>
		public override Device[] GetContainerDevices()
		{
			return ServerSideDevice.GetContainerDevices(ServerDevice);
		}

		internal void ReportNameChanged(string name, string shortName)
		{
			OnNameChanged(name, shortName);
		}

		/// <summary>
		/// Copies a value out of the persistent public or private data into dst under the same key,
		/// so the returned info never shares the live value.
		/// </summary>
		private void CopyPersistent(DataSet dst, string key, string localizedName, bool isPublic)
		{
			string prefix = isPublic ? "persistentData.publicData" : "persistentData.privateData";
			Value cpy = (Value)ThermostatData.getValue(prefix + "." + key).Clone();
			dst.addValue(cpy, key, localizedName);
		}

		/// <summary>
		/// Builds a device info data set for clients; requires view permission.
		/// </summary>
		public override SerializableValue GetDeviceInformation()
		{
			DemandViewDevice();

			DataSet info = new DataSet();
			info.Heritage = new Heritage("TAM3ThermostatInfo:RenbenexTAM3DeviceInfo:DeviceInfo");

			info.setString("idDevice", "Device id", IdDevice);
			info.SetIntEx("sn", "Unit s/n", ServerDevice.UnitSN);
			info.setString("promVer", "PROM version", RPCVersion.ToString("x"));
			info.setInteger("slot", "Slot", Slot);
			AcoId idAco = GetDeviceAcoId(null);
			info.setString("acoId", idAco.ToGuid().ToString());

			// The platinum sub-dataset is added before the keys with the "platinum." prefix are
			// copied into it.
			info.addDataSet(null, "platinum", "Platinum");
			CopyPersistent(info, "platinum.calibrationPolynomDegree", "Polynomial degree", true);
			CopyPersistent(info, "platinum.calibrationPoints", "Calibration points", false);

			return new SerializableValue(info, false);
		}

		/// <summary>
		/// Valid needs both the bath temperature calibration vector and the Pt calibration points
		/// to be non-empty; Partial needs only one; None means both are empty.
		/// </summary>
		public override CalibrationState CalibrationState
		{
			get
			{
				bool someCalibated = false, allCalibrated = true;

				// Check bath temperature calibration.
				VectorValue tempCal = ThermostatData.getVector("persistentData.privateData.temperatureCalibrationVector");
				if (tempCal.Count > 0)
				{
					someCalibated = true;
				}
				else
				{
					allCalibrated = false;
				}

				// Check Pt calibration.
				VectorValue ptCal = ThermostatData.getVector("persistentData.privateData.platinum.calibrationPoints");
				if (ptCal.Count > 0)
				{
					someCalibated = true;
				}
				else
				{
					allCalibrated = false;
				}

				if (allCalibrated)
				{
					return CalibrationState.Valid;
				}
				else if (someCalibated)
				{
					return CalibrationState.Partial;
				}
				else
				{
					return CalibrationState.None;
				}
			}
		}

		/// <summary>
		/// Indicates whether the device supports the <see cref="SetHeatsinkActivation"/> method.
		/// </summary>
		public override bool IsHeatsinkActivationUseful
		{
			// Forwards the supervisor's answer; no permission check.
			get { return serverDevice.SupervisorServer.IsHeatsinkActivationUseful; }
		}

		public override void SetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks)
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.SetTargetTemperature(temperature, coaxCalorimeters, idHeatsinks);
		}

		/// <summary>
		/// Starts a temperature scan.
		/// </summary>
		/// <param name="end">[K]Temperature at end of scan.</param>
		/// <param name="duration">[s] The duration of the scan</param>
		/// <param name="activateHeatsinkRegulators">Specifies whether to activate the heatsink regulators (true) or to 
		/// deactivate the heatsink regulators (false).</param>
		/// <param name="idHeatsinks">A subset of this device's heatsinks. If null, use all.</param>
		public override void StartTemperatureScan(double end, double duration, bool activateHeatsinkRegulators, HeatsinkId[] idHeatsinks)
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.StartLinearScan(end, duration, activateHeatsinkRegulators, idHeatsinks);
		}

		/// <summary>
		/// Sets linear scan.
		/// </summary>
		/// <param name="timeStartScan"></param>
		/// <param name="startTemperature">[K]</param>
		/// <param name="endTemperature">[K]</param>
		/// <param name="duration">[s]</param>
		public override void ResumeTemperatureScan(AbsTime timeStartScan, double startTemperature, double endTemperature, double duration)
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.ContinueLinearScan(timeStartScan, startTemperature, endTemperature, duration);
		}

		/// <summary>
		/// No permission check; validity is decided by the supervisor.
		/// </summary>
		public override bool IsTemperatureValid(double temperature)
		{
			return serverDevice.SupervisorServer.IsTemperatureValid(temperature);
		}

		public override DoubleRange ValidTemperatureRange
		{
			get { return serverDevice.SupervisorServer.ValidTemperatureRange; }
		}

		/// <summary>
		/// Calculates how long it will take until the current temperature reaches its target value.
		/// </summary>
		/// <returns>[s] The duration at which the target temp will reach its value given the steady state assumption, or NaN if the target temperature will never be reached.</returns>
		public override double ApproximateDurationUntilTargetTemperatureReached()
		{
			DemandViewDevice();
			return serverDevice.SupervisorServer.StabilityMonitor.ApproximateDurationUntilTargetTemperatureReached();
		}

		protected internal virtual void ReportContainedDeviceSetChanged()
		{
			serverDevice.AdvancedLogger.Debug(
				"TAM3ThermostatDeviceImpl.ReportContainedDeviceSetChanged()");
			OnContainedDeviceSetChanged();
		}

		/// <summary>
		/// Returns the stored final set point, not the current bath temperature.
		/// </summary>
		public override double readTargetTemperature()
		{
			DemandViewDevice();
			return ThermostatData.getRawFloat("persistentData.publicData.finalTemperature");
		}

		public override double ReadCurrentTemperature()
		{
			DemandViewDevice();
			// The value object is looked up once and cached; later calls read it through this
			// reference.
			if (bathTemperatureValue == null)
			{
				bathTemperatureValue = (FloatValue)ThermostatData.getValue("volatileData.publicData.stateData.bathTemperature");
			}
			DoubleEx ret = bathTemperatureValue.Get();
			// An invalid reading is turned into NaN so callers get a plain double.
			if (!ret.Valid)
			{
				return double.NaN;
			}
			else
			{
				return ret.Value;
			}
		}

		public override DoubleEx GetAverageTemperature(double windowWidth)
		{
			DemandViewDevice();
			
			// Average current bath temp over the desired window.
			TableValue ts = GetHistory("bathTAverage");
			double tMax;
			// The read lock covers only the emptiness and window checks; the integrator reads the
			// table after the lock is released.
			using (ts.lockNonRecursive(LockType.READ))
			{
				int count = ts.getHeight();
				// An empty history has no last time to anchor the window, so no average can be
				// formed.
				if (count == 0)
				{
					return DoubleEx.Undefined;
				}
				IDoubleVector time = ts.getTimeColumn("time");
				// The window ends at the newest sample, not at the current time, so a stalled
				// history still yields an average of old data.
				tMax = time[count - 1];
				// The history must span the whole window, or the average would cover less time
				// than asked. Example: samples from t=100 to t=700 with windowWidth 600 give start
				// 100, accepted; windowWidth 601 gives start 99, earlier than the first sample, so
				// Undefined.
				if (time[0] > tMax - windowWidth)
				{
					return DoubleEx.Undefined;
				}
			}

			Integrator temperatureIntegrator =
			new Integrator(ts, "temperature", "time");
			double average =
			temperatureIntegrator.calculateAverage(tMax - windowWidth, tMax);
			// The integrator may return NaN or infinity; those are reported as Undefined rather
			// than passed through as numbers.
			if (DoubleUtilities.IsValid(average))
			{
				return average;
			}

			return DoubleEx.Undefined;
		}

		public override bool EnableHardwareDefaultPtRangeCheck
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck.enableHardwareDefault");
			}
			set
			{
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck.enableHardwareDefault", value);
				serverDevice.AdvancedActionSuccess("Changed EnableHardwareDefaultPtRangeCheck to " + value);
			}
		}

		public override bool EnableSoftwareDefaultPtRangeCheck
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck.enableSoftwareDefault");
			}
			set
			{
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck.enableSoftwareDefault", value);
				serverDevice.AdvancedActionSuccess("Changed EnableSoftwareDefaultPtRangeCheck to " + value);
			}
		}

		public override bool EnableTankTopPtRangeCheck
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck.enableSecondaryPtWatchdog");
			}
			set
			{
				// Unlike the other range-check setters, this one does not log the change.
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck.enableSecondaryPtWatchdog", value);
			}
		}

		public override bool EnableTankTopPtDiscrepancyCheck
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck.enableSecondaryPtDiscrepancyWatchdog");
			}
			set
			{
				// This setter also does not log the change.
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck.enableSecondaryPtDiscrepancyWatchdog", value);
			}
		}

		public override void SetPtWatchdogRange(double minTemperature, double maxTemperature)
		{
			DemandChangeAdvancedSettings();

			serverDevice.SupervisorServer.SetPtWatchdogRange(minTemperature, maxTemperature);
		}

		/// <summary>
		/// Sets the override range for the critical Pt check, or clears the range. It is units
		/// are Kelvin, unless specified otherwise in the EnableAndSetPlatinumCheckRangeAction.
		/// </summary>
		/// <param name="minTemperature">The lower limit for the critical range.
		/// Null means 'no lower limit'</param>
		/// <param name="maxTemperature">The upper limit for the critical range.</param>
		public override void SetPtCheckOverrideRange(double? minTemperature, double maxTemperature)
		{
			DemandChangeAdvancedSettings();
			DataSet rangeCheck = ThermostatData.getDataSet(
				"persistentData.publicData.platinum.rangeCheck");
			// Both limits are written under one write lock so readers never see a new low limit
			// paired with an old high limit.
			using (rangeCheck.Lock(LockType.WRITE))
			{
				// A null minimum is stored as an undefined value, meaning no lower limit.
				rangeCheck.setFloat("lowOverride",
					DoubleEx.FromNullable(minTemperature));
				rangeCheck.setFloat("highOverride", maxTemperature);
			}
			serverDevice.AdvancedActionSuccess(string.Format("Changed PtCheckOverrideRange to ({0}, {1})",
				minTemperature, maxTemperature));
		}

		public override bool EnablePtRangeCheckOverride
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.platinum.rangeCheck.enableOverride");
			}
			set
			{
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.platinum.rangeCheck.enableOverride", value);
				serverDevice.AdvancedActionSuccess("Changed EnablePtRangeCheckOverride to " + value);
				// The client assumes that what gets sent when the range changes is the current set point,
				// so that needs to be updated.
				ServerDevice.SupervisorServer.TrigSendPtData();
			}
		}

		public override PersistentHandle AddCriticalTemperatureRangeOverride(RangeEx range)
		{
			DemandChangeSettings();
			return ServerDevice.SupervisorServer.AddCriticalTemperatureRangeOverride(range);
		}

		public override double MaxIsothermalStdDev
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawFloat("persistentData.publicData.platinum.maxIsothermalStdDev");
			}
			set
			{
				DemandChangeAdvancedSettings();

				// Validation errors are caught below and only logged as a failed action, so an
				// out-of-range value leaves the stored setting unchanged without throwing to the
				// caller.
				try
				{
					if (!DoubleUtilities.IsValid(value))
					{
						throw new ArgumentException();
					}
					// The accepted range is (0, 1] K; exactly 1.0 passes even though the message
					// says "less than 1".
					if (value > 1.0)
					{
						throw new ArgumentException("Max standard deviation must be less than 1");
					}
					if (value <= 0.0)
					{
						throw new ArgumentException("Max standard deviation must be greater than 0");
					}

					ThermostatData.setFloat("persistentData.publicData.platinum.maxIsothermalStdDev", value);

					serverDevice.AdvancedActionSuccess(String.Format("Set the max isothermal standard deviation to {0}K", value));
				}
				catch (Exception ex)
				{
					serverDevice.AdvancedActionFailure(String.Format("Failed to set the max isothermal standard deviation to {0}K", value), ex);
				}
			}
		}

		public override bool EnableIsothermalStdDevWatchdog
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.platinum.enableIsothermalStdDevWatchdog");
			}
			set
			{
				DemandChangeAdvancedSettings();

				ThermostatData.setBoolean("persistentData.publicData.platinum.enableIsothermalStdDevWatchdog", value);
				serverDevice.AdvancedActionSuccess("Changed EnableIsothermalStdDevWatchdog to " + value);
			}
		}

		/// <summary>
		/// Reading and changing the suspension need only the ordinary view and change permissions,
		/// not the advanced ones.
		/// </summary>
		public override double IsothermalWatchdogSuspension
		{
			get
			{
				DemandViewDevice();
				return serverDevice.SupervisorServer.Watchdog.IsothermalSuspension;
			}
			set
			{
				DemandChangeSettings();
				serverDevice.SupervisorServer.Watchdog.IsothermalSuspension = value;
			}
		}

		public override void AddIsothermalWatchdogSuspension(double duration)
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.Watchdog.AddIsothermalSuspension(duration);
		}

		public override bool EnableFuseCheck
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.fuseSettings.enableFuseWatchdog");
			}
			set
			{
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.fuseSettings.enableFuseWatchdog", value);
				serverDevice.AdvancedActionSuccess("Changed EnableFuseCheck to " + value);
			}
		}

		public override bool EnableFanCheck
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.fanSettings.enableFanWatchdog");
			}
			set
			{
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.fanSettings.enableFanWatchdog", value);
				serverDevice.AdvancedActionSuccess("Changed EnableFanCheck to " + value);
			}
		}

		public override bool EnableElectronicsTemperatureCheck
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.enableElectronicsTemperatureWatchdog");
			}
			set
			{
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.enableElectronicsTemperatureWatchdog", value);
				serverDevice.AdvancedActionSuccess("Changed EnableElectronicsTemperatureCheck to " + value);
			}
		}

		public override bool EnableHardwareMonitor
		{
			get
			{
				DemandViewAdvancedSettings();
				return ThermostatData.getRawBoolean("persistentData.publicData.enableHardwareMonitor");
			}
			set
			{
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.enableHardwareMonitor", value);
				serverDevice.AdvancedActionSuccess("Changed EnableHardwareMonitorCheck to " + value);
			}
		}

		/// <summary>
		/// Serializes a value to text under a lock; a null value gives null rather than an empty
		/// string.
		/// </summary>
		private String ValueToString(Value val)
		{
			if (val == null)
			{
				return null;
			}
			StringDatasetOutputStream result = new StringDatasetOutputStream();
			using (val.Lock(LockType.WRITE))
			{
				val.write(result, PlainWriteContext.WriteContext, "root", null);
			}
			return result.ToString();
		}

		public override string GetTemperatureCalibrationDataString()
		{
			DemandViewAdvancedSettings();
			GaltaVan.DataSets.VectorValue vect = ServerDevice.ThermostatData.getVector(
				"persistentData.privateData.temperatureCalibrationVector");
			return ValueToString(vect);
		}

		/// <summary>
		/// Reading board data needs change permission for advanced settings, not just view
		/// permission.
		/// </summary>
		public override string ReadInfo(int board)
		{
			DemandChangeAdvancedSettings();
			return ServerDevice.BathRegulatorRPC.readInfo(board);
		}

		public override void WriteInfo(int board, string info)
		{
			DemandChangeAdvancedSettings();
			try
			{
				ServerDevice.BathRegulatorRPC.writeInfo(board, info);
				ServerDevice.AdvancedActionSuccess(String.Format(
					"Info written to board no. {0}: {1}", board, info));
			}
			catch (Exception)
			{
				ServerDevice.AdvancedActionFailure(String.Format(
					"Failed to write info to board no. {0}", board));
			}
		}

		public override string ReadType(int board)
		{
			DemandChangeAdvancedSettings();
			return ServerDevice.BathRegulatorRPC.readType(board);
		}

		public override void WriteType(int board, string type)
		{
			DemandChangeAdvancedSettings();
			try
			{
				ServerDevice.BathRegulatorRPC.writeType(board, type);
				ServerDevice.AdvancedActionSuccess(String.Format(
					"Type written to board no. {0}: {1}", board, type));
			}
			catch (Exception ex)
			{
				ServerDevice.AdvancedActionFailure(String.Format(
					"Failed to write type to board no. {0}", board), ex);
			}
		}

		/// <summary>
		/// Queries the regulator over RPC on each access; no permission check is made.
		/// </summary>
		public override int RPCVersion
		{
			get
			{
				ExtensiveRPCInfo info = ServerDevice.BathRegulatorRPC.getExtensiveRPCInfo();
				return info.version;
			}
		}

		/// <summary>
		/// Also queried over RPC on each access, without a permission check.
		/// </summary>
		public override int Slot
		{
			get
			{
				ExtensiveRPCInfo info = ServerDevice.BathRegulatorRPC.getExtensiveRPCInfo();
				return info.slot;
			}
		}

		public override double CouplerTau
		{
			get
			{
				DemandViewAdvancedSettings();
				return ServerDevice.SupervisorServer.CouplerTau;
			}
			set
			{
				DemandChangeAdvancedSettings();
				ServerDevice.SupervisorServer.CouplerTau = value;
			}
		}

		/// <summary>
		/// Calibrate the platinum temperature to the measured value.
		/// </summary>
		/// <param name="measuredTemperature">Measured temperature.</param>
		public override void CalibratePtToMeasuredTemperature(double measuredTemperature)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.calibrateToMeasuredTemperature(measuredTemperature);
		}

		/// <summary>
		/// Get all calibration points of the Pt sensor.
		/// </summary>
		public override FullPtCalibrationPoint[] GetPtCalibrationPoints(
			bool approximateTemperature)
		{
			DemandViewAdvancedSettings();
			return ServerDevice.SupervisorServer.GetPtCalibrationPoints(approximateTemperature);
		}

		/// <summary>
		/// Remove the specified calibration point of the Pt sensor.
		/// </summary>
		public override void RemovePtCalibrationPoint(FullPtCalibrationPoint calibrationPoint)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.RemovePtCalibrationPoint(calibrationPoint);
		}

		internal void ReportHeatflowCalibrationPointSetChanged()
		{
			// Raises the event directly on this instance as sender.
			heatflowCalibrationPointSetChanged.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Sample the measured temperature (calorimeters have to be active) and calculate
		/// heat flow from the bath temperature.
		/// </summary>
		/// <param name="sampleType">Indicates whether sampling occured during 
		/// temperature scan or when the bath temperature is stable.</param>
		public override void SampleAndAddHeatflowCalibrationPoint(HeatflowSampleType sampleType)
		{
			DemandChangeAdvancedSettings();
			try
			{
				bool isothermal;
				switch (sampleType)
				{
					case HeatflowSampleType.FixedBathTemperature:
						isothermal = true;
						break;
					case HeatflowSampleType.ThermalScan:
						isothermal = false;
						break;
					// Any sample type other than the two explicit ones is decided from the live
					// state: the set point and the measured bath temperature must either be within
					// 1 K with no scan running and a stable bath (isothermal) or differ by 1 K or
					// more (sloped).
					default:
						bool scanning = ServerDevice.SupervisorServer.AbsoluteBathRegulator.IsScanActive;
						double set = ThermostatData.getRawFloat("persistentData.publicData.finalTemperature");
						double neww = ServerDevice.SupervisorServer.BathMeasurer.getBathTemperature(AbsTime.Undefined);
						// Example: set point 298.15 K and measured 297.60 K give diff 0.55, so the
						// point counts as isothermal only if no scan is active and the bath is
						// stable; measured 296.00 K gives diff 2.15 and counts as sloped.
						double diff = Math.Abs(set - neww);
						if (diff < 1)
						{
							// A scan running while the bath is still near the set point is
							// ambiguous, so the sample is refused instead of being classified.
							if (scanning)
							{
								throw new ArgumentException("State must be either clearly isothermal or clearly sloped");
							}

							bool stable = ThermostatData.getRawBoolean(
								"volatileData.publicData.stateData.isStable");
							if (!stable)
							{
								throw new ArgumentException("Temperature is not stable");
							}
							isothermal = true;
						}
						else
						{
							isothermal = false;
						}
						break;
				}

				AbsTime timeNow = AbsTime.Now;
				// The calibration point covers the last 600 s up to now. Example: if now is 10000
				// s, the interval is 9400 to 10000.
				AbsTime timeStart = new AbsTime(timeNow.ToDouble() - 600);
				ServerDevice.SupervisorServer.SampleAndAddHeatflowCalibrationPoint(
					timeStart, timeNow, DoubleEx.Undefined, isothermal, null);
			}
			catch (Exception ex)
			{
				ServerDevice.AdvancedActionFailure("Failed to calibrate thermostat heat flow.", ex);
			}
		}

		/// <summary>
		/// Get all heat flow calibration points.
		/// </summary>
		public override HeatflowCalibrationPoint[] GetHeatflowCalibrationPoints()
		{
			DemandViewAdvancedSettings();
			return ServerDevice.SupervisorServer.GetHeatflowCalibrationPoints();
		}

		/// <summary>
		/// Remove the specified heat flow calibration point.
		/// </summary>
		public override void RemoveHeatflowCalibrationPoint(HeatflowCalibrationPoint calibrationPoint)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.RemoveHeatflowCalibrationPoint(calibrationPoint);
		}

		/// <summary>
		/// Calculate a new set of heat flow calibration parameters and view debug info. This method declines if the bold channel it not supposed to be calibrated.
		/// </summary>
		/// <returns>Parameters for curves during calibration</returns>
		public override ParameterSet PreviewHeatflowCalibration(bool bold)
		{
			DemandViewAdvancedSettings();
			return ServerDevice.SupervisorServer.PreviewHeatflowCalibration(bold);
		}

		/// <summary>
		/// Commits a new set of heat flow calibration parameters created by Preview. This method declines if the bold channel it not supposed to be calibrated.
		/// </summary>
		/// <param name="bold">Channel calibrated (bold or plain)</param>
		/// <param name="parameterSet">Parameters for curvefit to apply</param>
		public override void CommitHeatflowCalibration(bool bold, ParameterSet parameterSet)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.CommitHeatflowCalibration(bold, parameterSet);
		}

		/// <summary>
		/// Calibrates the heat flow. This method declines if the bold channel it not supposed to be calibrated.
		/// </summary>
		public override void PerformHeatflowCalibration(bool bold)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.PerformHeatflowCalibration(bold);
		}

		/// <summary>
		/// Restore parameters of heat flow calibration curves.
		/// </summary>
		public override void RestoreDefaultCoolerParameters()
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.RestoreDefaultCoolerParameters();
		}

		/// <summary>
		/// Restore parameters of absolute bath regulation curve.
		/// </summary>
		public override void RestoreDefaultAbsoluteBathRegulationParameters()
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.RestoreDefaultAbsoluteBathRegulationParameters();
		}

		/// <summary>
		/// Start sinusoidal temperature oscillation with the given period and amplitude.
		/// </summary>
		public override void StartHarmonicOscillation(double period, double amplitude)
		{
			DemandChangeSettings();
			serverDevice.SupervisorServer.startHarmonicOscillation(period, amplitude);
		}

		internal void ReportTemperatureRangeCalibrationScheduleChanged()
		{
			// Raises the event directly on this instance as sender.
			temperatureRangeCalibrationScheduleChanged.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Initiates the temperature range calibration sequence.
		/// </summary>
		/// <param name="temperatures">List of temperatures, in Kelvin</param>
		/// <param name="append">Specifies whether the command appends the
		/// provided points to the existing list, or creates a new one.</param>
		public override void PerformTemperatureRangeCalibration(double[] temperatures, bool append)
		{
			DemandChangeAdvancedSettings();
			if (append)
			{
				ServerDevice.SupervisorServer.rangeCalAppendBeginDescription();
			}
			else
			{
				ServerDevice.SupervisorServer.rangeCalBeginDescription();
			}

			// temperatures must not be null; its Length is read directly.
			for (int idx = 0; idx < temperatures.Length; ++idx)
			{
				ServerDevice.SupervisorServer.rangeCalAddTemperature(
					temperatures[idx]);
			}

			ServerDevice.SupervisorServer.rangeCalEndDescriptionAndExecute();
		}

		/// <summary>
		/// Gets a vector of device IDs of the candidates for temperature range calibration.
		/// </summary>
		/// <returns></returns>
		public override string[] GetTemperatureRangeCalibrateeCandidates()
		{
			return ServerDevice.SupervisorServer.GetTemperatureRangeIdCalibrateeCandidates();
		}

		/// <summary>
		/// Gets the scheduled system calibrations.
		/// </summary>
		/// <returns></returns>
		public override ScheduledSystemCalibrationPoint[] GetTemperatureRangeCalibrationSchedule()
		{
			return ServerDevice.SupervisorServer.GetTemperatureRangeCalibrationSchedule();
		}

		/// <summary>
		/// Adds a calibration point to the list of scheduled system calibrations.
		/// </summary>
		/// <param name="pt"></param>
		public override void EnqueueTemperatureCalibration(ScheduledSystemCalibrationPoint pt)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.EnqueueTemperatureCalibration(pt);
		}

		/// <summary>
		/// Removes an entry from the list of scheduled system calibrations.
		/// </summary>
		/// <param name="indexPoint"></param>
		/// <param name="pt"></param>
		public override void RemoveTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint pt)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.RemoveTemperatureCalibration(indexPoint, pt);
		}

		/// <summary>
		/// Replaces the scheduled system calibration at a specified index with another entry.
		/// </summary>
		/// <param name="indexPoint"></param>
		/// <param name="oldPt"></param>
		/// <param name="modifiedPt"></param>
		public override void ModifyTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint oldPt, ScheduledSystemCalibrationPoint modifiedPt)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.ModifyTemperatureCalibration(indexPoint, oldPt, modifiedPt);
		}

		/// <summary>
		/// Starts the temperature range calibration process.
		/// </summary>
		/// <param name="idCalibratees"></param>
		/// <param name="append">Specifies whether the command appends the
		/// provided points to the existing list, or creates a new one.</param>
		public override void StartTemperatureRangeCalibration(string[] idCalibratees, bool append)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.StartTemperatureRangeCalibration(idCalibratees, append);
		}

		/// <summary>
		/// Stops the temperature range calibration process.
		/// </summary>
		public override void StopTemperatureRangeCalibration()
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.stopTemperatureRangeCalibration();
		}

		/// <summary>
		/// Whether the overflow pump is always active.
		/// </summary>
		public override bool OverflowPumpOverride
		{
			get
			{
				DemandViewAdvancedSettings();
				return ServerDevice.SupervisorServer.OverflowPumpOverride;
			}
			set
			{
				DemandChangeAdvancedSettings();
				ServerDevice.SupervisorServer.OverflowPumpOverride = value;
			}
		}

		/// <summary>
		/// Reset overflow pump.
		/// </summary>
		public override void ResetOverflowPump()
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.ResetOverflowPump();
		}

		/// <summary>
		/// Indicates whether the device implements a vacuum pump
		/// </summary>
		public override bool ImplementsVacuumPump
		{
			get
			{
				return ServerDevice.SupervisorServer.ImplementsVacuumPump;
			}
		}

		internal void ReportVacuumPumpActiveChanged()
		{
			OnVacuumPumpActiveChanged();
		}

		/// <summary>
		/// Gets and sets a value specifying whether the vacuum pump is active.
		/// </summary>
		public override bool VacuumPumpActive
		{
			get
			{
				DemandViewDevice();
				return ServerDevice.SupervisorServer.VacuumPumpActive;
			}
			set
			{
				DemandChangeSettings();
				ServerDevice.SupervisorServer.VacuumPumpActive = value;
			}
		}

		/// <summary>
		/// Specifies whether drift regulation should be enabled.
		/// </summary>
		public override bool DriftModeOverride
		{
			get
			{
				DemandViewAdvancedSettings();
				return ServerDevice.SupervisorServer.DriftModeEnable;
			}
			set
			{
				DemandChangeAdvancedSettings();
				ServerDevice.SupervisorServer.DriftModeEnable = value;
			}
		}

		/// <summary>
		/// Specifies whether checkpoint, u-offset, rt, or target temp values
		/// should be calculated for drift mode operation once the thermostat
		/// reaches a stable state.
		/// </summary>
		/// <param name="checkpoint">whether a checkpoint temp should be taken</param>
		/// <param name="calculateUOffset">whether u-offset should be recalculated</param>
		/// <param name="setRT">whether RT value should be set</param>
		/// <param name="setSetPoint">whether set point should be goverened by the drift regulator</param>
		public override void CheckDrift(bool checkpoint, bool calculateUOffset, bool setRT, bool setSetPoint)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.checkDrift(checkpoint,
				calculateUOffset, setRT, setSetPoint);
		}

		public override void SetDriftModeConstants(double seebeck, double tau)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.setDriftConstants(seebeck, tau);
		}

		/// <summary>
		/// Sets the u-offset used for drift mode operation.
		/// </summary>
		/// <param name="uOffset">The u-offset to use.</param>
		/// <param name="updateCheckpoint">whether a checkpoint should be updated</param>
		/// <param name="setRT">whether RT value should be set</param>
		/// <param name="setSetPoint">whether set point should be goverened by the drift regulator</param>
		public override void SetDriftModeUOffset(double uOffset,
			bool updateCheckpoint, bool setRT, bool setSetPoint)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.setDriftUOffset(uOffset,
				updateCheckpoint, setRT, setSetPoint);
		}

		public override void SetDriftModeCouplerTau(double tau)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.setDriftDiffCouplerTau(tau);
		}

		/// <summary>
		/// Whether the diff coupler is used during active drift regulation. Regulation
		/// will be normal, while drift calculations will be affected.
		/// </summary>
		public override bool DriftModeDiffCouplerEnable
		{
			get
			{
				DemandViewAdvancedSettings();
				return ServerDevice.SupervisorServer.DriftModeDiffCouplerEnable;
			}
			set
			{
				DemandChangeAdvancedSettings();
				ServerDevice.SupervisorServer.DriftModeDiffCouplerEnable = value;
			}
		}

		/// <summary>
		/// Sets a separate target temperature to be used with the thermostat's coil,
		/// used to bring it up close to the bath temperature, after the bath temp
		/// has been set manually. This is used during drift mode regulation, when the
		/// coil is held to the temperature the sensor reads.
		/// </summary>
		/// <param name="temperature"></param>
		public override void SetPreThermostatTargetTemperature(double temperature)
		{
			DemandChangeAdvancedSettings();
			ServerDevice.SupervisorServer.SetPreThermostatTargetTemperature(temperature);
		}

		/// <summary>
		/// Enables or disables the prethermostat.
		/// </summary>
		public override bool EnablePrethermostatRegulation
		{
			get
			{
				DemandViewAdvancedSettings();
				return ServerDevice.SupervisorServer.EnablePrethermostatRegulation;
			}
			set
			{
				DemandChangeAdvancedSettings();
				ServerDevice.SupervisorServer.EnablePrethermostatRegulation = value;
			}
		}

		/// <summary>
		/// If the bath is stable, but the prethermostat target temp doesn't match the
		/// sensor temp, you can call this method to calculate drift and update the
		/// target prethermostat temp.
		/// </summary>
		public override void ResetPreThermostat()
		{
			// Needs only ordinary change permission, unlike the other pre-thermostat settings.
			DemandChangeSettings();
			ServerDevice.SupervisorServer.ResetPreThermostat();
		}

		/// <summary>
		/// get the most recent scan, doesn't automatically
		/// read whether a scan is in progress or not
		/// </summary>
		public override ScanData CurrentScan
		{
			// No permission check is made; the value is whatever scan the supervisor last
			// recorded.
			get { return serverDevice.SupervisorServer.CurrentScan; }
		}

		/// <summary>
		/// Gets an RPCCommander object connected to this device.
		/// </summary>
		public override RPCCommander GetThermostatRPCCommander()
		{
			// Each call creates a new commander on the bath regulator RPC channel; advanced change
			// permission is required because it allows raw commands.
			DemandChangeAdvancedSettings();
			return new RPCCommander(serverDevice.BathRegulatorRPC);
		}

		/// <summary>
		/// Gets an RPCCommander object connected to this device's companion supervisor.
		/// </summary>
		public override RPCCommander GetSupervisorRPCCommander()
		{
			// Like the thermostat commander, but on the supervisor RPC channel.
			DemandChangeAdvancedSettings();
			return new RPCCommander(serverDevice.SupervisorRPC);
		}

		internal void ReportScanStarted(ScanData scanData)
		{
			DoReportScanStarted(scanData);
		}

		internal void ReportScanEnded(ScanData scanData)
		{
			DoReportScanEnded(scanData);
		}

		internal void ReportScanAborted()
		{
			DoReportScanAborted();
		}

		internal void ReportTargetTemperatureSet(AbsTime time, double temperature)
		{
			DoReportTargetTemperatureSet(time, temperature);
		}

		internal void ReportTargetTemperatureReached(AbsTime time, double temperature)
		{
			DoReportTargetTemperatureReached(time, temperature);
		}
	}
}
