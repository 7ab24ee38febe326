using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class TAM3ThermostatInterface : DeviceInterface, IScanTemperatureInterface, ISetTargetTemperatureInterface, IReadTargetTemperatureInterface, ISetCriticalTemperatureRangeInterface, IWatchdogControlInterface
	{

        #region Events

        private EventDispatcher<TemperatureSetEventArgs> m_targetTemperatureSet =
            new EventDispatcher<TemperatureSetEventArgs>();
        /// <summary>
        /// Event triggered when the target temperature was set
        /// </summary>
        public EventHandlerCollection<TemperatureSetEventArgs> TargetTemperatureSet
        {
            get { return m_targetTemperatureSet.Collection; }
        }
        
        private EventDispatcher<TemperatureSetEventArgs> m_targetTemperatureReached =
            new EventDispatcher<TemperatureSetEventArgs>();
        /// <summary>
        /// Event triggered when the target temperature was reached
        /// </summary>
        public EventHandlerCollection<TemperatureSetEventArgs> TargetTemperatureReached
        {
            get { return m_targetTemperatureReached.Collection; }
        }
        
        private EventDispatcher<ScanEventArgs> m_scanStarted =
            new EventDispatcher<ScanEventArgs>();
        /// <summary>
        /// Event triggered when one of the scans was started
        /// </summary>
        public EventHandlerCollection<ScanEventArgs> ScanStarted
        {
            get { return m_scanStarted.Collection; }
        }
        
        private EventDispatcher<ScanEventArgs> m_scanEnded =
            new EventDispatcher<ScanEventArgs>();
        /// <summary>
        /// Event triggered when one of the scans was ended
        /// </summary>
        public EventHandlerCollection<ScanEventArgs> ScanEnded
        {
            get { return m_scanEnded.Collection; }
        }
        
        private EventDispatcher m_scanAborted =
            new EventDispatcher();
        /// <summary>
        /// Event triggered when one of the scans was aborted
        /// </summary>
        public EventHandlerCollection ScanAborted
        {
            get { return m_scanAborted.Collection; }
        }

        #endregion

        private TAM3ThermostatDevice device;
		private bool isListening;

			internal static readonly DeviceCapabilityCollection DefaultCapabilities = new DeviceCapabilityCollection(new DeviceCapabilityId[] {
				ThermostatCapabilityIds.ReadTargetTemperature,
				ThermostatCapabilityIds.SetTargetTemperature,
				ThermostatCapabilityIds.ScanTemperature,
				ThermostatCapabilityIds.ReadCurrentTemperature });

			/// <summary>
			/// Used when the device object is already at hand; both constructors must end in Init
			/// so all dispatchers are registered.
			/// </summary>
			public TAM3ThermostatInterface(ServerConnection connection, TAM3ThermostatDevice device) : base(connection)
			{
				this.device = device;
				Init();
			}

			public TAM3ThermostatInterface(ServerConnection connection, DeviceManager deviceManager, Value recreationData) : base(connection)
			{
				// Recreation data is the device id string written by GetRecreationDataImpl; any
				// other value type fails the cast.
				string deviceId = ((StringValue) recreationData).Get();

				// Get the device for the interface.
				Device device = deviceManager.GetDeviceWithId(deviceId);
				// A pending device is treated as absent so the interface never binds to a
				// half-created device.
				if (device == null || device is PendingDevice)
				{
					throw new DeviceNotFoundException(deviceId);
				}
				this.device = (TAM3ThermostatDevice) device;
				Init();
			}

			private void Init()
			{
                // register events to be disposed when the interface is disconnected from the
                // server
                AddActivationDispatcher(this.m_targetTemperatureSet);
                AddActivationDispatcher(this.m_targetTemperatureReached);
                AddActivationDispatcher(this.m_scanStarted);
                AddActivationDispatcher(this.m_scanEnded);
                AddActivationDispatcher(this.m_scanAborted);
			}

			/// <summary>
			/// Registers with the device so it can raise events here, and adds a sponsor so the
			/// remote object lease stays alive while active.
			/// </summary>
			protected override void OnActivated()
			{
				device.AddInterface(this);
                ServerSponsoredMbrObject.AddSponsorTo(this);
			}

			/// <summary>
			/// Must mirror OnActivated, or the device keeps calling a deactivated interface and the
			/// lease stays sponsored.
			/// </summary>
			protected override void OnDeactivated()
			{
				device.RemoveInterface(this);
                ServerSponsoredMbrObject.RemoveSponsorFrom(this);
            }

			public override DeviceCapabilityCollection Capabilities
			{
				get
				{
					return DefaultCapabilities;
				}
			}

			/// <summary>
			/// Looks up persistent data before volatile data, so a name present in both returns the
			/// persistent value; unknown names return null.
			/// </summary>
			public override Value getValue(string name)
			{
				// currentTemperature is not stored under publicData, so it is read from the device
				// directly.
				if (name.Equals("currentTemperature")) {
					return device.GetCurrentTemperatureValue();
				}
				if (device.HasValue("persistentData.publicData." + name)) {
					return device.GetValue("persistentData.publicData." + name);
				}
				if (device.HasValue("volatileData.publicData." + name)) {
					return device.GetValue("volatileData.publicData." + name);
				}
				return null;
			}

			/// <summary>
			/// The public name currentTemperature maps to the stored history named temperature.
			/// </summary>
			public override Value getHistory(string name)
			{
				if (name.Equals("currentTemperature"))
				{
					return device.GetValue("histories.temperature");
				}
				else
				{
					return device.GetValue("histories." + name);
				}
			}

			/// <summary>
			/// Falls back to the raw key when the data set lookup fails, so callers always get a
			/// display name.
			/// </summary>
			public override string getLocalizedHistoryName(string key)
			{
				try
				{
					if (key.Equals("currentTemperature")) 
					{
						return LabAssistantResources.GetDefaultString("temperature");
					}
					return device.GetHistoryLocalizedName(key);
				}
				catch (DataSetException)
				{
					return key;
				}
			}

			public override string GetHistoryHeritage(string key)
			{
				return null;
			}

			/// <summary>
			/// Two interfaces are the same only if they share the exact runtime type and the same
			/// device instance.
			/// </summary>
			public override bool IsSameInterface(DeviceInterface other)
			{
				return other.GetType() == this.GetType() && ((TAM3ThermostatInterface) other).device == device;
			}

			public override string[] getHistories()
			{
				// The first entry is the alias handled specially in getHistory and
				// getLocalizedHistoryName.
				return new string[] {
					"currentTemperature",
					"rtT",
					"postDetectorRtAD",
					"postDetectorADTarget",
					"ptAD",
					"ptT",
					"filtPtT",
					"bathTAverage",
					"fineHeatDA",
					"peltierDA",
					"additionalHeaterDA",
					"peltierFanDA",
					"peltierFan1Rate",
					"peltierFan2Rate",
					"ptRawAD",
					"ptRef1AD",
					"ptRef2AD",
					"rtUOffset",
					"cpuTemperature",
					"filtCpuTemperature",
					"stdDevRtT",
					"stdDevBathT",
					"boxNtcAD",
					"boxHeaterDA",
					"secPtAD",
					"secPtTemperature",
					"roomTemperature",
					"pcbTemperature",
					"rRefOvenTemperature",
					"roomPressure",
					"preThTrgTemperature",
					"preThTemperature"
				};
			}

			public override string[] getInterestingHistories()
			{
				return new string[] {
				"currentTemperature"
			};
			}

			public override string getTypeIdentifier()
			{
				return "thermostat.tam3";
			}

			public override string Name
			{
				get { return device.Name; }
			}

			public override string ShortName
			{
				get { return device.ShortName; }
			}

			protected override Value GetRecreationDataImpl()
			{
				return new StringValue(device.IdDevice);
			}

			public override Device[] getDevices()
			{
				return new Device[] { device };
			}

			/// <summary>
			/// Resume the temperature scan at a specific point of time.
			/// 
			/// Intended for instrument supervisor to resume a saved experiment
			/// it will set start time of experiment, temperature range and duration of experiment
			/// </summary>
			/// <param name="timeStartScan">time when scan was started</param>
			/// <param name="startTemperature">temperature at start of experiment</param>
			/// <param name="endTemperature">temperature at end of experiment</param>
			/// <param name="duration">duration of experiment</param>
			public void ResumeTemperatureScan(AbsTime timeStartScan, double startTemperature, double endTemperature, double duration)
			{
				using (SessionTracker.BeginSession(SessionId, ContextId))
				{
					device.ResumeTemperatureScan(timeStartScan, startTemperature, endTemperature, duration);
				}
			}
            /// <summary>
            /// Get current target temperature of thermostat
            /// </summary>
            public double getTargetTemperature()
            {
                // Throws if finalTemperature is missing or not a FloatValue.
                FloatValue targetTemperature = (FloatValue)device.GetValue("persistentData.publicData.finalTemperature");
                return targetTemperature.GetRaw();
            }

            public void SetTargetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks)
            {
                device.SetTemperature(temperature, coaxCalorimeters, idHeatsinks);
            }


            public bool CanCoaxCalorimeters
            {
                get
                {
                    return device.IsHeatsinkActivationUseful;
                }
            }

            public void ScanToTemperature(double temperature, double duration, bool activateHeatsinkRegulators, HeatsinkId[] idHeatsinks)
			{
				device.StartTemperatureScan(temperature, duration, activateHeatsinkRegulators, idHeatsinks);
            }

            /// <summary>
            /// At 2 K per hour a 25 to 35 degree scan gives 10 / 2 * 3600 = 18000 seconds; the
            /// direction of the scan does not matter.
            /// </summary>
            public double ApproximateShortestScanDuration(double startTemperature, double endTemperature)
            {
                // we use 2K per hour as fastest scan speed possible
                return (Math.Abs(endTemperature - startTemperature)/2.0)*3600;
            }

            /// <summary>
            /// the current scan 
            /// </summary>
            public ScanData CurrentScan
            {
                get
                {
                    return device.CurrentScan;
                }
            }

            /// <summary>
            /// At 5 K per hour a 10 K change gives 10 / 5 * 3600 = 7200 seconds.
            /// </summary>
            public double ApproximateShortestTransition(double startTemperature, double endTemperature)
            {
                // we use 5K per hour
                return (Math.Abs(endTemperature - startTemperature) / 5.0) * 3600;
            }

			public double ApproximateDurationUntilTargetTempReached()
			{
                return device.ApproximateDurationUntilTargetTemperatureReached();
            }

          /// <summary>
          /// Falls back to 150 when the device reports no valid upper bound.
          /// </summary>
          public double MaxTemperature
		  {
			  get { 
				  DoubleEx val = device.ValidTemperatureRange.High;
                  if (val.Valid)
                      return val.Value;
                  return 150.0;
			  }
		  }

          /// <summary>
          /// Falls back to 10 when the device reports no valid lower bound.
          /// </summary>
          public double MinTemperature
		  {
			  get {
                  DoubleEx val = device.ValidTemperatureRange.Low;
                  if (val.Valid)
                      return val.Value;
                  return 10.0;
			  }
		  }

			public PersistentHandle AddCriticalTemperatureRangeOverride(RangeEx range)
			{
				return device.AddCriticalTemperatureRangeOverride(range);
			}

            #region Event Accessor Methods

            /// <summary>
            /// Event supplier Method used by the base object instance when a ScanStarted
            /// event is to be raised.
            /// </summary>
            /// <param name="e">The <see cref="ScanEventArgs"/> that holds the
            /// event data.</param>
            public void OnScanStarted(ScanEventArgs e)
            {
                m_scanStarted.Invoke(this, e);
            }

            /// <summary>
            /// Event supplier Method used by the base object instance when a ScanEnded
            /// event is to be raised.
            /// </summary>
            /// <param name="e">The <see cref="ScanEventArgs"/> that holds the
            /// event data.</param>
            public void OnScanEnded(ScanEventArgs e)
            {
                m_scanEnded.Invoke(this, e);
            }

            /// <summary>
            /// Event supplier Method used by the base object instance when a ScanAborted
            /// event is to be raised.
            /// </summary>

            public void OnScanAborted()
            {
                m_scanAborted.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Event supplier Method used by the base object instance when a TargetTemperatureSet
            /// event is to be raised.
            /// </summary>
            /// <param name="e">The <see cref="TemperatureSetEventArgs"/> that holds the
            /// event data.</param>
            public void OnTargetTemperatureSet(TemperatureSetEventArgs e)
            {
                m_targetTemperatureSet.Invoke(this, e);
            }

            /// <summary>
            /// Event supplier Method used by the base object instance when a TargetTemperatureReached
            /// event is to be raised.
            /// </summary>
            /// <param name="e">The <see cref="TemperatureSetEventArgs"/> that holds the
            /// event data.</param>
            public void OnTargetTemperatureReached(TemperatureSetEventArgs e)
            {
                m_targetTemperatureReached.Invoke(this, e);
            }

            #endregion

            /// <summary>
            /// Each call suspends the isothermal watchdog for 60, measured in whatever unit the
            /// device expects.
            /// </summary>
            public void InhibitWatchdog()
            {
                device.AddIsothermalWatchdogSuspension(60);
            }

    }
}
