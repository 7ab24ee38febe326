/*
 * Holds the state shared by TAMAir thermostat device implementations, while subclasses supply
 * calibration, temperature limits and setting the target. All values live in one data set
 * addressed by dotted paths under persistentData, volatileData and histories, and each read first
 * demands view permission. The contained device is looked up from two stored strings and cached
 * until it is changed. Interfaces register here while active, and the report methods send events
 * to a snapshot of them, dropping any whose handler throws. Two calibration point structs with
 * value equality and an optional-value struct complete the file.
 */
using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	public abstract class TAMAirThermostatDevice : ServedDevice, ContainerDevice
	{
		public abstract void CalibratePtToMeasuredTemperature(double measuredTemperature);
		public abstract TemperatureCalibrationPoint[] GetTemperatureCalibrationPoints();
		public abstract void RemoveTemperatureCalibrationPoint(TemperatureCalibrationPoint calibrationPoint);
		public abstract void RemoveAllTemperatureCalibrationPoints();
		public abstract void AddTemperatureCalibrationPoint(double	measuredTemperature, AbsTime time, double uSensor);
		public abstract void TrigTransformUpdate();
		public abstract bool UseNonLinearTemperatureCorrection
		{
			get;
			set;
		}
		public abstract ScheduledSystemCalibrationPoint[] GetTemperatureRangeCalibrationSchedule();
		public abstract void EnqueueTemperatureCalibration(ScheduledSystemCalibrationPoint pt);
		public abstract void RemoveTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint pt);
		public abstract void ModifyTemperatureCalibration(int indexPoint, ScheduledSystemCalibrationPoint oldPt, ScheduledSystemCalibrationPoint modifiedPt);
		public abstract void StartTemperatureRangeCalibration(string[] idCalibratees);
		public abstract void StopTemperatureRangeCalibration();

		/// <summary>
		/// Guarded by its own lock and read only through the DeviceInterfaces snapshot.
		/// </summary>
		private List<TAMAirThermostatInterface> devInterfaces = new List<TAMAirThermostatInterface>();
		private DeviceSetEventDispatcher containedDeviceSetChanged = new DeviceSetEventDispatcher();
		protected EventDispatcher useNonLinearTemperatureCorrectionChanged = new EventDispatcher();
		protected readonly EventDispatcher temperatureRangeCalibrationScheduleChanged = new EventDispatcher();
		private GaltaVan.DataSets.DataSet thermostatData;
		/// <summary>
		/// Guarded by lock(this). Undefined means not looked up yet; a null lookup result is not
		/// cached, so lookups repeat until the device is found.
		/// </summary>
		private Ex<Device> cachedContainedDevice;

		public abstract double MinSettableTemperature
		{
			get;
		}

		public abstract double MaxSettableTemperature
		{
			get;
		}

		public abstract void SetTargetTemperature(double temperature);

		protected TAMAirThermostatDevice(IServerDeviceBase serverDevice, DataSet thermostatData) : base(serverDevice)
		{
			this.thermostatData = thermostatData;
		}

		public override string IdDeviceType
		{
			get
			{
				// Uses the base type, so every subclass reports the same type id, the full name of
				// TAMAirThermostatDevice.
				return typeof(TAMAirThermostatDevice).ToString();
			}
		}

		public override DeviceCategory Category
		{
			get
			{
				return DeviceCategory.Calorimeter;
			}
		}

		protected DataSet ThermostatData
		{
			get
			{
				return thermostatData;
			}
		}

		/// <summary>
		/// Only the histories subtree is exposed as public data.
		/// </summary>
		protected override DataSet PublicData
		{
			get {return ThermostatData.getDataSet("histories");}
		}

		/// <summary>
		/// The lock covers only the cache check. The lookup by id and serial number runs outside
		/// it, so two threads may both look up and the later store wins.
		/// </summary>
		public Device GetContainedDevice()
		{
			lock(this)
			{
				if(cachedContainedDevice.HasValue)
					return cachedContainedDevice.Value;
			}

			string idDevice = ThermostatData.getString("persistentData.publicData.containedDevice");
			string serialNumber = ThermostatData.getString("persistentData.publicData.serialNumber");

			Device containedDevice = DeviceManager.Local.GetDeviceWithId(idDevice, serialNumber);

			// The implicit conversion to Ex<Device> marks the cache as set.
			if(containedDevice != null)
				cachedContainedDevice = containedDevice;
			
			return containedDevice;
		}

		/// <summary>
		/// Always one element, which is null when the contained device is not found.
		/// </summary>
		public Device[] getContainedDevices()
		{
			Device[] devices = new Device[1];
			devices[0] = GetContainedDevice();
			return devices;
		}

		public DeviceSetEventHandlerCollection ContainedDeviceSetChanged
		{
			get
			{
				return containedDeviceSetChanged.Collection;
			}
		}

		/// <summary>
		/// Clears the cache before reading so the event carries a fresh lookup rather than the
		/// previous device.
		/// </summary>
		protected virtual void OnContainedDeviceSetChanged()
		{
			lock(this)
			{
				cachedContainedDevice = Ex<Device>.Undefined;
			}
			
			Device containedDevice = GetContainedDevice();
			containedDeviceSetChanged.Invoke(this, new DeviceSetEventArgs(new Device[]{containedDevice}));
		}

		/// <summary>
		/// Demands advanced-settings permission before anything changes. A null device stores null
		/// for both id and serial number, which clears the link; clearing the cache makes the next
		/// GetContainedDevice read the new strings.
		/// </summary>
		public void SetContainedDevice(Device device)
		{
			DemandChangeAdvancedSettings();
			lock(this)
			{
				cachedContainedDevice = Ex<Device>.Undefined;
			}

			string	idDevice = device != null ? device.IdDevice : null;
			string	serialNumber = device != null ? device.SerialNumber : null;

			ThermostatData.setString("persistentData.publicData.containedDevice", idDevice);
			ThermostatData.setString("persistentData.publicData.serialNumber", serialNumber);
		}

		/// <summary>
		/// Same as the Device overload but takes the strings directly, and saves the settings at
		/// once afterwards.
		/// </summary>
		public override void SetContainedDevice(string	idDevice, string serialNumber)
		{
			DemandChangeAdvancedSettings();
			lock(this)
			{
				cachedContainedDevice = Ex<Device>.Undefined;
			}

			ThermostatData.setString("persistentData.publicData.containedDevice", idDevice);
			ThermostatData.setString("persistentData.publicData.serialNumber", serialNumber);

			SaveSettingsNow();
		}

		public EventHandlerCollection UseNonLinearTemperatureCorrectionChanged
		{
			get {return useNonLinearTemperatureCorrectionChanged.Collection;}
		}

		public EventHandlerCollection TemperatureRangeCalibrationScheduleChanged
		{
			get {return temperatureRangeCalibrationScheduleChanged.Collection;}
		}

		/// <summary>
		/// These accessors prepend the data set root to the name after a view permission check, so
		/// GetHistory("uSensor") reads histories.uSensor.
		/// </summary>
		public TableValue GetHistory(string historyName)
		{
			DemandViewDevice();
			return ThermostatData.getTable("histories." + historyName);
		}


		public string GetHistoryLocalizedName(string historyName)
		{
			DemandViewDevice();
			return ThermostatData.getLocalizedName("histories." + historyName);
		}

		public bool HasValue(string path)
		{
			DemandViewDevice();
			return ThermostatData.exists(path);
		}

		public Value GetValue(string path)
		{
			DemandViewDevice();
			return ThermostatData.getValue(path);
		}


		public void AddInterface(TAMAirThermostatInterface devInterface)
		{
			lock(devInterfaces)
			{
				devInterfaces.Add(devInterface);
			}
		}

		/// <summary>
		/// Walks backward so RemoveAt does not shift entries still to be checked; every occurrence
		/// of the same reference is removed.
		/// </summary>
		public void RemoveInterface(TAMAirThermostatInterface devInterface)
		{
			lock(devInterfaces)
			{
				int index = devInterfaces.Count;
				while (--index >= 0)
				{
					if(devInterfaces[index] == devInterface)
					{
						devInterfaces.RemoveAt(index);
					}
				}
			}
		}

		/// <summary>
		/// A copy taken under the lock, so callers can iterate while interfaces are added or
		/// removed.
		/// </summary>
		protected TAMAirThermostatInterface[] DeviceInterfaces
		{
			get
			{
				lock(devInterfaces)
				{
					return devInterfaces.ToArray();
				}
			}
		}

		/// <summary>
		/// Each interface gets its own event args. An interface whose handler throws is removed and
		/// the loop goes on with the rest.
		/// </summary>
		protected void DoReportTargetTemperatureSet(AbsTime time, double temperature)
		{
			TAMAirThermostatInterface[] interfaces = DeviceInterfaces;
			for (int i = 0; i < interfaces.Length; i++)
			{
				try
				{
					interfaces[i].OnTargetTemperatureSet(new TemperatureSetEventArgs(temperature, time));
				}
				catch (Exception)
				{
					RemoveInterface(interfaces[i]);
				}
			}
		}

		protected void DoReportTargetTemperatureReached(AbsTime time, double temperature)
		{
			TAMAirThermostatInterface[] interfaces = DeviceInterfaces;
			for (int i = 0; i < interfaces.Length; i++)
			{
				try
				{
					interfaces[i].OnTargetTemperatureReached(new TemperatureSetEventArgs(temperature, time));
				}
				catch (Exception)
				{
					RemoveInterface(interfaces[i]);
				}
			}
		}

		/// <summary>
		/// Defaults for subclasses without calibrated heater values: the getters return 0 and the
		/// setters do nothing.
		/// </summary>
		public virtual double GetCalibratedVoltage()
		{
			return 0.0;
		}

		public virtual double GetCalibratedResistance()
		{
			return 0.0;
		}

		public virtual void SetCalibratedVoltage(double uHeaters)
		{}

		public virtual void SetCalibratedResistance(double rRef)
		{}
	}

	/// <summary>
	/// Compared by exact double equality of both fields.
	/// </summary>
	[Serializable]
	public struct TemperatureCalibrationPoint
	{
		public readonly double	Temperature;
		public readonly double	USensor;

		public TemperatureCalibrationPoint(double temperature, double uSensor)
		{
			Temperature		= temperature;
			USensor			= uSensor;
		}

		public static bool operator ==(TemperatureCalibrationPoint op1, TemperatureCalibrationPoint op2)
		{
			if(op1.Temperature	!= op2.Temperature)
				return false;
			if(op1.USensor		!= op2.USensor)
				return false;

			return true;
		}

		public static bool operator !=(TemperatureCalibrationPoint op1, TemperatureCalibrationPoint op2)
		{
			return !(op1 == op2);
		}

		public override bool Equals(object obj)
		{
			if(obj == null || obj.GetType() != this.GetType())
				return false;

			return (TemperatureCalibrationPoint)obj == this;
		}

		/// <summary>
		/// Hashes USensor alone; equal points share USensor, so equal points hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return USensor.GetHashCode();
		}
	}

	[Serializable]
	public struct ScheduledSystemCalibrationPoint
	{
		private double	temperature;
		private bool	calibrateTemperature;

		public ScheduledSystemCalibrationPoint(double temperature, bool calibrateTemperature)
		{
			this.temperature			= temperature;
			this.calibrateTemperature	= calibrateTemperature;
		}

		public double Temperature
		{
			get {return temperature;}
		}

		public bool CalibrateTemperature
		{
			get {return calibrateTemperature;}
		}

		public static bool operator ==(ScheduledSystemCalibrationPoint op1, ScheduledSystemCalibrationPoint op2)
		{
			if(op1.temperature			!= op2.temperature)
				return false;
			if(op1.calibrateTemperature	!= op2.calibrateTemperature)
				return false;

			return true;
		}

		public static bool operator !=(ScheduledSystemCalibrationPoint op1, ScheduledSystemCalibrationPoint op2)
		{
			return !(op1 == op2);
		}

		public override bool Equals(object obj)
		{
			if(obj == null || obj.GetType() != this.GetType())
				return false;

			return (ScheduledSystemCalibrationPoint)obj == this;
		}

		public override int GetHashCode()
		{
			// Hashes temperature alone, which equal points share.
			return temperature.GetHashCode();
		}
	}
}

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	/// <summary>
	/// Used to represent a value of type T that may be undefined.
	/// </summary>
	public struct Ex<T>
	{
		/// <summary>
		/// The default struct value, with HasValue false.
		/// </summary>
		public static readonly Ex<T> Undefined = new Ex<T>();
		T m_val;
		/// <summary>
		/// Set only by the constructor that takes a value, so a stored null still counts as
		/// present.
		/// </summary>
		public readonly bool HasValue;

		public Ex(T val)
		{
			this.m_val = val;
			HasValue = true;
		}

		public T Value
		{
			get
			{
				if (!HasValue)
					throw new InvalidOperationException("Cannot get an unassigned value");
				else
					return m_val;
			}
		}

		/// <summary>
		/// Lets a plain T be assigned where Ex&lt;T&gt; is expected, as in cachedContainedDevice =
		/// containedDevice.
		/// </summary>
		public static implicit operator Ex<T>(T val)
		{
			return new Ex<T>(val);
		}
	}
}
