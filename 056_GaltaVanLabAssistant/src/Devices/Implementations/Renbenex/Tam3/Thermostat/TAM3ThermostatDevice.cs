#region using

using System;
using System.Collections;
using System.ComponentModel;
using GaltaVan.DataSets;
using GaltaVan.DataSets.XmlIO;
using GaltaVan.RemoteExec;
using GaltaVan.RemoteExec.Impl;
using GaltaVan.LabAssistant.Data;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Comm;
using GaltaVan.Threading;
using GaltaVan.Comm.Impl;
using GaltaVan.Security;
using GaltaVan.Security.Impl;
using GaltaVan.Util;
using GaltaVan.Logging;

using GaltaVan.LabAssistant;

using GaltaVan.LabAssistant.Properties;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	/// <summary>
	/// Abstract interface class for the thermostat parts of a thermostat-type
	/// TAM3.
	/// </summary>
	public abstract class TAM3ThermostatDevice
		: ServedDevice, ContainerDevice, ITargetTemperatureReader, ICurrentTemperatureReader, IC166HardwareInterface


	{

		#region Constructors
        //-------------------------------------------------------------------------
        // TAM3ThermostatDevice:
        //-------------------------------------------------------------------------
        // Description:
        // Initialize the thermostat device.
        //
        // Arguments:
        // IServerDeviceBase serverDevice: The owning serverDevice.
        //
        // Returns:
        // -
        //
        // Errors:
        // May throw any exception during init.
        //
		protected TAM3ThermostatDevice(IServerDeviceBase serverDevice, DataSet thermostatData)
			: base(serverDevice)
		{
			// The data set is kept by reference, not copied; every getter below reads and writes
			// through this same object.
			this.thermostatData = thermostatData;
		}
		#endregion


		#region Miscellaneous
        //-------------------------------------------------------------------------
        // IdDeviceType:
        //-------------------------------------------------------------------------
        // Description:
        // See base class.
        //
        // Arguments:
        // -
        //
        // Returns:
        // See base class.
        //
        // Errors:
        // See base class.
        //
		public override string IdDeviceType
		{
			// Uses the abstract base type name rather than GetType(), so every concrete thermostat
			// subclass reports the same device type id.
			get { return typeof(TAM3ThermostatDevice).ToString(); }
		}

        //-------------------------------------------------------------------------
        // Category:
        //-------------------------------------------------------------------------
        // Description:
        // See base class.
        //
        // Arguments:
        // -
        //
        // Returns:
        // See base class.
        //
        // Errors:
        // See base class.
        //
		public override DeviceCategory Category
		{
			get { return DeviceCategory.Thermostat; }
		}

        //-------------------------------------------------------------------------
        // ThermostatData:
        //-------------------------------------------------------------------------
        // Description:
        // The owned data object.
        //
        // Arguments:
        // -
        //
        // Returns:
        // The owned data object.
        //
        // Errors:
        // -
        //
		protected DataSet ThermostatData { get { return thermostatData; } }

        //-------------------------------------------------------------------------
        // PublicData:
        //-------------------------------------------------------------------------
        // Description:
        // Get public data from the thermostat data.
        //
        // Arguments:
        // -
        //
        // Returns:
        // The public data object, which will be public in remote views of the object.
        //
        // Errors:
        // -
        //
		protected override DataSet PublicData
		{
			// Only the "histories" subtree is exposed to remote views; persistent and volatile
			// data stay reachable only through the guarded getters below.
			get { return ThermostatData.getDataSet("histories"); }
		}
		#endregion

		#region TAM3 hardware interface
		//-------------------------------------------------------------------------
        // devInterfaces:
        //-------------------------------------------------------------------------
        // Description:
        // A vector containing the thermostat device interfaces, i.e. the peers.
        //
        private ArrayList devInterfaces = new ArrayList();

		/// <summary>Adds a thermostat device interface to this instance.</summary>
		//-------------------------------------------------------------------------
        // AddInterface:
        //-------------------------------------------------------------------------
        // Description:
        // Add a thermostat device interface to this instance.
        //
        // Arguments:
        // ThermostatInterface devInterface: Device interface to be added
        //
        // Returns:
        // -
        //
        // Errors:
        // -
        //
		public void AddInterface(TAM3ThermostatInterface devInterface)
		{
			lock(devInterfaces)
			{
				devInterfaces.Add(devInterface);
			}
		}

        /// <summary>Removes a thermostat device interface from this instance.</summary>
        //-------------------------------------------------------------------------
        // RemoveInterface:
        //-------------------------------------------------------------------------
        // Description:
        // Remove a thermostat device interface from this instance.
        //
        // Arguments:
        // ThermostatInterface devInterface: Device interface to be removed
        //
        // Returns:
        // -
        //
        // Errors:
        // -
        //
		public void RemoveInterface(TAM3ThermostatInterface devInterface)
		{
			lock(devInterfaces)
			{
				int idx = devInterfaces.Count;

				// Walks backwards so RemoveAt does not shift entries not yet visited; every
				// occurrence of the interface is removed, not just the first, so duplicates added
				// twice are cleared together.
				while (--idx >= 0)
				{
					if (devInterfaces[idx] == devInterface)
					{
						devInterfaces.RemoveAt(idx);
					}
				}
			}
		}

		/// <summary>Returns an thermostat device interface array of the added device
		/// interface instances.</summary>
		//-------------------------------------------------------------------------
        // DeviceInterfaces:
        //-------------------------------------------------------------------------
        // Description:
        // Get a protected copy of the device interface array to avoid lock contention during iteration
        //
        // Returns:
        // All AddInterface()d thermostat device interface instances
        //
        // Errors:
        // -
        //

		protected TAM3ThermostatInterface[] DeviceInterfaces
		{
			get
			{
				TAM3ThermostatInterface[] devices;
				lock(devInterfaces)
				{
					// The copy is taken under the lock and returned after it is released, so
					// callers can iterate and call into peers without holding the lock, and
					// AddInterface or RemoveInterface during that iteration cannot invalidate the
					// array.
					devices = (TAM3ThermostatInterface [])(object [])ArrayUtilities.toArray(devInterfaces, typeof(TAM3ThermostatInterface));
				}
				return devices;
			}
		}
		#endregion

		#region Properties
		//-------------------------------------------------------------------------
        // GetIsTemperatureStableValue:
        //-------------------------------------------------------------------------
        // Description:
        // Returns a value which observes if the bath temperature is stable, i.e.
        // the thermostat is controlled by the temperature limits.
        //
        // Returns:
        // Value which observes whether the temperature is stable.
        //
		public BooleanValue GetIsTemperatureStableValue()
		{
			// Each value getter checks view permission first; the returned object observes the
			// live value, so later changes are seen without calling again.
			DemandViewDevice();
			BooleanValue value = (BooleanValue)
				thermostatData.getValue("volatileData.publicData.stateData.isStable");

            return value;
		}

		//-------------------------------------------------------------------------
        // GetIsScanningValue:
        //-------------------------------------------------------------------------
        // Description:
        // Returns a value which observes that the thermostat has a current scan program.
        //
        // Returns:
        // Value which observes whether the thermostat has a current scan program.
        //
		public BooleanValue GetIsScanningValue()
		{
			DemandViewDevice();
			BooleanValue value = (BooleanValue)
				thermostatData.getValue("volatileData.publicData.stateData.isScanning");;

            return value;
		}
        //-------------------------------------------------------------------------
        // GetIsStillScanningValue:
        //-------------------------------------------------------------------------
        // Description:
        // Returns a value which observes whether an existing scan program is still being run.
        //
        // Returns:
        // Value which observes whether an existing scan program is still being run.
        //
        public BooleanValue GetIsStillScanningValue()
		{
			DemandViewDevice();
			BooleanValue value = (BooleanValue)
				thermostatData.getValue("volatileData.publicData.stateData.isStillScanning");;

            return value;
		}
		
		//-------------------------------------------------------------------------
        // GetCurrentTemperatureValue:
        //-------------------------------------------------------------------------
        // Description:
        // Returns a value which observes the current temperature of the bath.
        //
        // Returns:
        // Value which observes the current temperature of the bath.
        //
        // Errors:
        // May throw a DataSetException
        //
		public FloatValue GetCurrentTemperatureValue()
		{
			DemandViewDevice();
			FloatValue value = (FloatValue)thermostatData.getValue("volatileData.publicData.stateData.bathTemperature");

			return value;
		}

		protected DataSet ContainedDevicesData
		{
			get { return ThermostatData.getDataSet("persistentData.publicData.containedDevices"); }
		}

		/// <summary>Gets the number of contained devices.</summary>
		//-------------------------------------------------------------------------
        // getNumContainedDevices:
        //-------------------------------------------------------------------------
        // Description:
        // Gets the number of contained devices.
        //
        // Returns:
        // Number of contained peripheral devices (1 or 4).
        //
        // Errors:
        // Set to 4 if not initialized.
        //
		public int getNumContainedDevices()
		{
			// The cache, once filled, wins over the stored count, so the count always matches the
			// array getContainedDevices returns.
			lock(this)
			{
				// Use cached data if available
				if (cachedContainedDevices != null)
				{
					return cachedContainedDevices.Length;
				}
			}
			try
			{
				// A missing or unreadable "numDevices" entry falls through to the default of 4
				// instead of throwing.
				return ContainedDevicesData.getRawInteger("numDevices");
			}
			catch(DataSetException)
			{
			}
			// Use default, 4 contained devices
			return DEFAULT_NUM_CONTAINED_DEVICES;
		}
		/// <summary>Sets the number of contained devices.</summary>
		//-------------------------------------------------------------------------
        // setNumContainedDevices:
        //-------------------------------------------------------------------------
        // Description:
        // Sets the number of contained devices.
        //
        // Arguments:
        // int nDevices: Number of contained peripheral devices, must be one (1) or 4
        //
		public void setNumContainedDevices(int nDevices)
		{
            DemandChangeAdvancedSettings();

			switch(nDevices)
			{
			case 1:
			// Only 1 and 4 are accepted; any other count, including 0, throws before anything is
			// written.
			case DEFAULT_NUM_CONTAINED_DEVICES:
				DataSetUtil.SetInteger(ContainedDevicesData, "numDevices", nDevices);
				lock(this)
				{
					// The cache is dropped after the write so the next read rebuilds the array
					// with the new length.
					cachedContainedDevices = null;
				}
				break;

			default:
				throw new ArgumentException("Thermostat can only contain 1 or 4 other devices");
			}
		}

		//-------------------------------------------------------------------------
        // getContainedDevices:
        //-------------------------------------------------------------------------
        // Description:
        // Gets currently configured contained devices, can be zero devices.
        //
        // Returns:
        // The contained devices (not necessarilly connected if the connection to the
        // Device Manager is broken).
        //
        // Errors:
        // May return an incorrectly sized array if user has changed config files et c.
        // while the application is running.
        //
		public Device[] getContainedDevices()
		{
			lock(this)
			{
				// Use cached data if available
				if (cachedContainedDevices != null)
				{
					return cachedContainedDevices;
				}
			}

			// The cache check above is made outside this read lock, so two callers may both
			// rebuild the array; each builds the same result and the last one to store it wins.
			using( AcquiredLock lck = ContainedDevicesData.lockNonRecursive(LockType.READ) )
			{
				try
				{
					int n = getNumContainedDevices();
                    Device[] devices = new Device[n];

                    // Contained devices becomes (by convention) null if a devices are missing,
                    // are broken, or are of incorrect type
                    bool allOK = true;
                    for (int n_i = 0; n_i < n; n_i++)
                    {
                        bool ok = true;

                        // Stored keys are 1-based: slot 0 reads "idDevice1", slot 3 reads
                        // "idDevice4".
                        string idDevice = ContainedDevicesData.getString("idDevice" + (n_i+1));
                        // An unset slot stays null in the array and still counts as OK, so an
                        // intentionally empty slot does not block caching.
                        if (idDevice != null)
                        {
                            ok = false;
                            Device device = DeviceManager.Local.GetDeviceWithId(idDevice);
                            devices[n_i] = device;
                            // Make sure it's a real reference
                            ok = device != null && !(device is PendingDevice);
                        }
                        if (!ok)
                        {
                            allOK = false;
                        }
                    }

                    // Results with unresolved devices are never cached, so every later call
                    // retries the lookup until all ids resolve.
                    if (allOK)
                    {
                        // Only cache result if all valid
                        cachedContainedDevices = devices;
                    }
                    return devices;
				}
				catch(DataSetException)
				{
				}
				// On a data set error an array of 4 nulls is returned, regardless of the
				// configured count.
				return new Device[DEFAULT_NUM_CONTAINED_DEVICES];
			}
		}

		private Device[] cachedContainedDevices;
		private DeviceSetEventDispatcher containedDeviceSetChanged = new DeviceSetEventDispatcher();
		public DeviceSetEventHandlerCollection ContainedDeviceSetChanged
		{
			get { return containedDeviceSetChanged.Collection; }
		}
		protected virtual void OnContainedDeviceSetChanged()
		{
			Device[] v;
            lock (this)
            {
                // The cache is cleared before rebuilding so listeners receive a freshly resolved
                // array rather than a stale one.
                cachedContainedDevices = null;
            }
			v = getContainedDevices();
			containedDeviceSetChanged.Invoke(this, new DeviceSetEventArgs(v));
		}

		//-------------------------------------------------------------------------
        // setContainedDevices:
        //-------------------------------------------------------------------------
        // Description:
        // Sets the contained devices.
        //
        // Arguments:
        // Device[] devices: The devices to be contained, there can be zero devices
        //
        // Errors:
        // No semantic verification is done if the i-th contained device supports
        // the i-th interface of the owning device.
        //
		public void setContainedDevices(Device[] devices)
		{
            DemandChangeAdvancedSettings();
			lock(this)
			{
				// Cleared before the write so a reader cannot keep serving the old array while the
				// ids change underneath it.
				cachedContainedDevices = null;
			}

			using( AcquiredLock lck = ContainedDevicesData.Lock(LockType.WRITE) )
			{
				int n = devices.Length;
				// Throws for any length other than 1 or 4 before any id is written, so a rejected
				// array leaves the stored ids unchanged; an empty array is rejected here too.
				setNumContainedDevices(n);
				for (int n_i = 0; n_i < n; n_i++)
				{
					// A null entry stores a null id, which getContainedDevices later reads back as
					// an empty slot.
					string idDevice = devices[n_i] != null ? devices[n_i].IdDevice : null;
					DataSetUtil.SetString(ContainedDevicesData, "idDevice" + (n_i+1), idDevice);
				}
			}
		}
        #endregion

		#region Extra devices that do not go in containee array
		public bool HasRoomPressureSensor
		{
			get
			{
				DemandViewDevice();
				return ThermostatData.getRawBoolean("persistentData.publicData.roomPressureSensor.hasSensor");
			}
			set
			{
				DemandChangeAdvancedSettings();
				ThermostatData.setBoolean("persistentData.publicData.roomPressureSensor.hasSensor", value);
			}
		}
		/// <summary>
		/// Both voltages are written separately with no lock around them, so a reader may briefly
		/// see one updated and the other not.
		/// </summary>
		public void SetRoomPressureSensorSettings(double uZeroBar, double uOneBar)
		{
            DemandChangeAdvancedSettings();
			DataSet prs = ThermostatData.getDataSet("persistentData.publicData.roomPressureSensor");
			prs.setFloat("uZeroBar", uZeroBar);
            prs.setFloat("uOneBar", uOneBar);
		}
		#endregion

        public abstract FullPtCalibrationPoint[] GetPtCalibrationPoints(bool approximateTemperature);
		public abstract void RemovePtCalibrationPoint(FullPtCalibrationPoint pt);
        public abstract void CalibratePtToMeasuredTemperature(double measuredTemperature);
		public abstract void SampleAndAddHeatflowCalibrationPoint(HeatflowSampleType sampleType);

        public abstract HeatflowCalibrationPoint[] GetHeatflowCalibrationPoints();

		public abstract void RemoveHeatflowCalibrationPoint(HeatflowCalibrationPoint calibrationPoint);
        public abstract ParameterSet PreviewHeatflowCalibration(bool bold);
        public abstract void CommitHeatflowCalibration(bool bold, ParameterSet parameterSet);
        public abstract void PerformHeatflowCalibration(bool bold);
        public abstract void RestoreDefaultCoolerParameters();
		public abstract void RestoreDefaultAbsoluteBathRegulationParameters();


		public abstract void StartHarmonicOscillation(double period, double amplitude);
		public abstract void PerformTemperatureRangeCalibration(double[] temperatures, bool append);
		public abstract string[] GetTemperatureRangeCalibrateeCandidates();
		public abstract ScheduledSystemCalibrationPoint[] GetTemperatureRangeCalibrationSchedule();
		public abstract void EnqueueTemperatureCalibration(ScheduledSystemCalibrationPoint pt);
		public abstract void RemoveTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint pt);
		public abstract void ModifyTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint oldPt, ScheduledSystemCalibrationPoint modifiedPt);
		public abstract void StartTemperatureRangeCalibration(string[] idCalibratees, bool append);
		public abstract void StopTemperatureRangeCalibration();

		#region TAM3 3.2 features
		public abstract bool OverflowPumpOverride { get; set; }
		public abstract void ResetOverflowPump();

		public abstract bool ImplementsVacuumPump { get; }
		public abstract bool VacuumPumpActive { get; set; }
		private EventDispatcher vacuumPumpActiveChanged = new EventDispatcher();
        protected readonly EventDispatcher heatflowCalibrationPointSetChanged = new EventDispatcher();
        protected readonly EventDispatcher temperatureRangeCalibrationScheduleChanged = new EventDispatcher();
        public EventHandlerCollection HeatflowCalibrationPointSetChanged { get { return heatflowCalibrationPointSetChanged.Collection; } }
        public EventHandlerCollection TemperatureRangeCalibrationScheduleChanged { get { return temperatureRangeCalibrationScheduleChanged.Collection; } }
		public EventHandlerCollection VacuumPumpActiveChanged { get { return vacuumPumpActiveChanged.Collection; } }
		protected virtual void OnVacuumPumpActiveChanged()
		{
			vacuumPumpActiveChanged.Invoke(this, EventArgs.Empty);
		}

		public void ActivateVacuumPump()
		{
			// Both helpers go through the abstract VacuumPumpActive setter, so subclasses own the
			// actual switching and any change notification.
			VacuumPumpActive = true;
		}
		public void DeactivateVacuumPump()
		{
			VacuumPumpActive = false;
		}

		public abstract bool DriftModeOverride { get; set; }
		public abstract void CheckDrift(bool checkpoint, bool calculateUOffset, bool setRT, bool setSetPoint);
		public abstract void SetDriftModeConstants(double seebeck, double tau);
		public abstract void SetDriftModeUOffset(double uOffset, bool updateCheckpoint, bool setRT, bool setSetPoint);
		public abstract void SetDriftModeCouplerTau(double tau);

		public abstract bool DriftModeDiffCouplerEnable { get; set; }
		#endregion

		#region TAM3 1.2 features (sölvkyl)
		public abstract void SetPreThermostatTargetTemperature(double temperature);
		public abstract bool EnablePrethermostatRegulation { get; set; }
		public abstract void ResetPreThermostat();
		#endregion

		public TableValue GetHistory(string historyName)
		{
			DemandViewDevice();
			// The name is appended to "histories.", so for example "temperature" reads
			// "histories.temperature", the same table GetBathTemperatureHistory returns.
			TableValue history = ThermostatData.getTable("histories." + historyName);

			return history;
		}
		public string GetHistoryLocalizedName(string historyName)
		{
			DemandViewDevice();
			return ThermostatData.getLocalizedName("histories." + historyName);
		}
		public TableValue GetBathTemperatureHistory()
		{
			DemandViewDevice();
			TableValue history = ThermostatData.getTable("histories.temperature");

			return history;
		}
		public bool HasValue(string path)
		{
			DemandViewDevice();

			// Paths here are full paths into the thermostat data, not relative to "histories" as
			// in GetHistory.
			return ThermostatData.exists(path);
		}
		public Value GetValue(string path)
		{
			DemandViewDevice();

			return ThermostatData.getValue(path);
		}

		#region Notification
		protected void DoReportScanStarted(ScanData scanData)
		{
			// Each notifier works on a snapshot copy; a peer whose callback throws for any reason
			// is dropped, so one failing or disconnected peer never stops delivery to the rest,
			// and it receives no further notifications.
			TAM3ThermostatInterface[] devices = DeviceInterfaces;
			for (int n = 0; n < devices.Length; n++)
			{
				try
				{
					devices[n].OnScanStarted(new ScanEventArgs(scanData));
				}
				catch(Exception)
				{
					RemoveInterface(devices[n]);
				}
			}
		}
		protected void DoReportScanEnded(ScanData scanData)
		{
			TAM3ThermostatInterface[] devices = DeviceInterfaces;
			for (int n = 0; n < devices.Length; n++)
			{
				try
				{
					devices[n].OnScanEnded(new ScanEventArgs(scanData));
				}
				catch(Exception)
				{
					RemoveInterface(devices[n]);
				}
			}
		}
		protected void DoReportScanAborted()
		{
			TAM3ThermostatInterface[] devices = DeviceInterfaces;
			for (int n = 0; n < devices.Length; n++)
			{
				try
				{
					devices[n].OnScanAborted();
				}
				catch(Exception)
				{
					RemoveInterface(devices[n]);
				}
			}
		}

		protected void DoReportTargetTemperatureSet(AbsTime time, double temperature)
		{
			TAM3ThermostatInterface[] devices = DeviceInterfaces;
			for (int n = 0; n < devices.Length; n++)
			{
				try
				{
					// A new event-args object is built per peer so no peer can affect what the
					// next one receives.
					devices[n].OnTargetTemperatureSet(new TemperatureSetEventArgs(temperature, time));
				}
				catch(Exception)
				{
					RemoveInterface(devices[n]);
				}
			}
		}

		protected void DoReportTargetTemperatureReached(AbsTime time, double temperature)
		{
			TAM3ThermostatInterface[] devices = DeviceInterfaces;
			for (int n = 0; n < devices.Length; n++)
			{
				try
				{
					devices[n].OnTargetTemperatureReached(new TemperatureSetEventArgs(temperature, time));
				}
				catch(Exception)
				{
					RemoveInterface(devices[n]);
				}
			}
		}
		#endregion

		#region Regulation
		public abstract bool IsHeatsinkActivationUseful { get; }
        public abstract void SetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks);
        public abstract void StartTemperatureScan(double end, double duration, bool activateHeatsinkRegulators, HeatsinkId[] idHeatsinks);
		public abstract void ResumeTemperatureScan(AbsTime timeStartScan, double startTemperature, double endTemperature, double duration);
        public abstract bool IsTemperatureValid(double temperature);
        public abstract DoubleRange ValidTemperatureRange { get; }
        public abstract double ApproximateDurationUntilTargetTemperatureReached();
        #endregion

        #region Thermostat service protocol
        public abstract string ReadInfo(int board);

		public abstract void WriteInfo(int board, string info);

        public abstract string ReadType(int board);

		public abstract void WriteType(int board, string info);

		/// <summary>Read remote system version of a remote system processor.</summary>
        public abstract int RPCVersion { get; }

        public abstract int Slot { get; }

		/// <summary>Gets or sets the coupler tau parameter which thereby determines the temperature overhead.</summary>
        public abstract double CouplerTau { get; set; }

		
        /// <summary>Current temperature in the unit.</summary>
        public abstract double ReadCurrentTemperature();

        /// <summary>Target temperature in the unit.</summary>
        public abstract double readTargetTemperature();

		/// <summary>String containing the calibration parameters.</summary>
		public abstract string GetTemperatureCalibrationDataString();

		/// <summary>Returns the average temperature over a specific window.</summary>
		public abstract DoubleEx GetAverageTemperature(double windowWidth);

		/// <summary>Enables hardware watchdog 
        /// (i.e. between microprocessor and Pt100a semiconductor).
        /// </summary>
		public abstract bool EnableHardwareDefaultPtRangeCheck { get; set; }

		/// <summary>Enables software watchdog
        /// (i.e. between firmware and hardware).
        /// </summary>
		public abstract bool EnableSoftwareDefaultPtRangeCheck { get; set; }

		/// <summary>Enables hardware tank top watchdog
        /// (i.e. between microprocessor and Pt100a semiconductor).
        /// </summary>
		public abstract bool EnableTankTopPtRangeCheck { get; set; }

		/// <summary>Enables software tank top watchdog
        /// (i.e. between firmware and hardware).
        /// </summary>
		public abstract bool EnableTankTopPtDiscrepancyCheck { get; set; }

		/// <summary>Ptw range.</summary>
		//-------------------------------------------------------------------------
        // SetPtWatchdogRange():
        //-------------------------------------------------------------------------
        // Description:
        // Set the default observed Pt sensor (bath temperature sensor) range.
        //
        // Arguments:
        // minTemperature: Min observed temperature
        // maxTemperature: Max observed temperature
        //

		public abstract void SetPtWatchdogRange( double minTemperature, double maxTemperature );

		/// <summary>Overridden Pt range.</summary>
		public abstract void SetPtCheckOverrideRange( double? minTemperature, double maxTemperature );
		
		/// <summary>Enables a temporarily range which exceeds the default range
        /// limits.
        /// </summary>
		public abstract bool EnablePtRangeCheckOverride { get; set; }

		/// <summary>Add a temporarily range which extends the overridden range
        /// limits temporarily for critical operations.
        /// </summary>
        /// <param name="range">Temperature range to accept temporarily</param>
        /// <returns>A handle which should be passed to RemoveCriticalTemperatureRangeOverride</returns>
        public abstract PersistentHandle AddCriticalTemperatureRangeOverride(RangeEx range);

		/// <summary>Enables isothermal watchdog.</summary>
		public abstract bool EnableIsothermalStdDevWatchdog { get; set; }

		/// <summary>Max isothermal std dev.</summary>
		public abstract double MaxIsothermalStdDev { get; set; }

		/// <summary>Isothermal watchdog suspension.</summary>
		public abstract double IsothermalWatchdogSuspension { get; set; }

		/// <summary>Add isothermal watchdog suspension.</summary>
		public abstract void AddIsothermalWatchdogSuspension(double duration);

		/// <summary>Enables the fuse check.</summary>
		public abstract bool EnableFuseCheck { get; set; }

		/// <summary>Enables the fan check.</summary>
		public abstract bool EnableFanCheck { get; set; }

		/// <summary>Enables the electronics temperature check.</summary>
		public abstract bool EnableElectronicsTemperatureCheck { get; set; }

		/// <summary>Enables the hardware monitor.</summary>
		public abstract bool EnableHardwareMonitor { get; set; }
		#endregion

		#region Fields
		public abstract GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.ScanData CurrentScan
		{
			get;
		}
        public abstract RPCCommander GetThermostatRPCCommander();
        public abstract RPCCommander GetSupervisorRPCCommander();

		#region Local fields
		private DataSet thermostatData;
		#endregion
		#endregion


		#region Constants
		/// <summary>Default number of contained devices when not initialized.</summary>
		private const int DEFAULT_NUM_CONTAINED_DEVICES = 4;
		#endregion
    }

    #region Temperature system calibration and range control

    /// <summary>Temperature system calibration constants.</summary>
    [Serializable]
    public struct PtCalibrationPoint
    {
        /// <summary>Initializes a new instance of the PtCalibrationPoint class.</summary>
        public PtCalibrationPoint(double temperature, double ad)
        {
            this.temperature = temperature;
            this.ad = ad;
        }

        /// <summary>Nominal temperature.</summary>
        public double Temperature
        {
            get { return this.temperature; }
        }

        /// <summary>Nominal AD value.</summary>
        public double AD
        {
            get { return this.ad; }
        }

        private double temperature;
        private double ad;
    }

    /// <summary>Full data for a Pt calibration point. (TAM3 version 2.0)</summary>
    [Serializable]
    public struct FullPtCalibrationPoint
    {
        public FullPtCalibrationPoint(DoubleEx temperature, double adPrimary, DoubleEx adSecondary)
        {
            this.temperature = temperature;
            this.adPrimary = adPrimary;
            this.adSecondary = adSecondary;
        }

        /// <summary>The temperature of the calibration point, may be null if unknown.</summary>
        public DoubleEx Temperature
        {
            get { return temperature; }
        }

        /// <summary>The primary Pt100 sensor ADC value for the calibration point.</summary>
        public double ADPrimary
        {
            get { return adPrimary; }
        }

        /// <summary>The secondary Pt100 sensor ADC value for the calibration point, or null if not available.</summary>
        public DoubleEx ADSecondary
        {
            get { return adSecondary; }
        }

        // Member operator==() and operator!=() for == and != 
        public static bool operator ==(FullPtCalibrationPoint op1, FullPtCalibrationPoint op2)
        {
            // Compares all three fields; DoubleEx equality is whatever its own != defines.
            if (op1.temperature != op2.temperature) return false;
            if (op1.adPrimary != op2.adPrimary) return false;
            if (op1.adSecondary != op2.adSecondary) return false;
            return true;
        }

        public static bool operator !=(FullPtCalibrationPoint op1, FullPtCalibrationPoint op2)
        {
            return !(op1 == op2);
        }

        // Needed because of overriding == and !=
        public override bool Equals(object obj)
        {
            // The exact type check means a boxed point of a different type is never equal, even
            // with matching fields.
            if (obj == null || obj.GetType() != GetType()) return false;
            return (FullPtCalibrationPoint)obj == this;
        }

        public override int GetHashCode()
        {
            // Hashes only the primary ADC value, which equal points always share, so the hash
            // stays consistent with ==.
            return adPrimary.GetHashCode();
        }

        private DoubleEx temperature;
        private double adPrimary;
        private DoubleEx adSecondary;
    }

    /// <summary>Something scheduled to be calibrated.</summary>
    [Serializable]
    public struct ScheduledSystemCalibrationPoint
    {
        /// <summary>Initializes a new instance of the ScheduledSystemCalibrationPoint class.</summary>
        public ScheduledSystemCalibrationPoint(double temperature,
            bool calibratePt, bool calibrateThermostat, bool calibrateCalorimeters, bool calibrateHeatflow)
        {
            this.temperature = temperature;
            this.calibratePt = calibratePt;
            this.calibrateThermostat = calibrateThermostat;
            this.calibrateCalorimeters = calibrateCalorimeters;
            this.calibrateHeatflow = calibrateHeatflow;
        }

        /// <summary>The target temperature for the calibration.</summary>
        public double Temperature
        {
            get { return this.temperature; }
        }

        /// <summary>Calibrate Pt.</summary>
        public bool CalibratePt
        {
            get { return this.calibratePt; }
        }

        /// <summary>Calibrate thermostat.</summary>
        public bool CalibrateThermostat
        {
            get { return this.calibrateThermostat; }
        }

        /// <summary>Calibrate calorimeters.</summary>
        public bool CalibrateCalorimeters
        {
            get { return this.calibrateCalorimeters; }
        }

        /// <summary>Calibrate heatflow.</summary>
        public bool CalibrateHeatflow
        {
            get { return this.calibrateHeatflow; }
        }

        // Member operator==() and operator!=() for == and != 
        public static bool operator ==(ScheduledSystemCalibrationPoint op1, ScheduledSystemCalibrationPoint op2)
        {
            if (op1.temperature != op2.temperature) return false;
            if (op1.calibratePt != op2.calibratePt) return false;
            if (op1.calibrateThermostat != op2.calibrateThermostat) return false;
            if (op1.calibrateCalorimeters != op2.calibrateCalorimeters) return false;
            if (op1.calibrateHeatflow != op2.calibrateHeatflow) return false;
            return true;
        }

        public static bool operator !=(ScheduledSystemCalibrationPoint op1, ScheduledSystemCalibrationPoint op2)
        {
            return !(op1 == op2);
        }

        // Needed because of overriding == and !=
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != GetType()) return false;
            return (ScheduledSystemCalibrationPoint)obj == this;
        }

        public override int GetHashCode()
        {
            // Hashes only the temperature; points at the same temperature with different flags
            // share a hash but are still unequal.
            return temperature.GetHashCode();
        }

        private double temperature;
        private bool calibratePt;
        private bool calibrateThermostat;
        private bool calibrateCalorimeters;
        private bool calibrateHeatflow;
    }
    #endregion
}
