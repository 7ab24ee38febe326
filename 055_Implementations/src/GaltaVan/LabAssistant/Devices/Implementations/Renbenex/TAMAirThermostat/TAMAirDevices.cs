/*
 * Exposes a TAMAir thermostat device to clients as a thermostat interface. The factory decides
 * whether an interface with id "thermostat" or "thermostat.tamAir" may be offered for a device. It
 * weighs capabilities, permissions, existing interfaces and lock state, then builds the interface
 * or returns its id, which is the device id. Each interface wraps one TAMAirThermostatDevice,
 * reads values and histories from its data set by path, and passes target temperature changes to
 * it. On activation the interface registers with the device, which then raises target-set and
 * target-reached events through it.
 */
using System;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	public class TAMAirThermostatInterfaceFactory : DeviceInterfaceFactoryBase
	{
		/// <summary>
		/// Checks run in order: id, device type, capabilities, view permission, and for an
		/// exclusive lock the change permission; any failure yields Empty. An interface in
		/// excludeInterfaces that is already bound to this device also yields Empty, so at most one
		/// is offered per device.
		/// </summary>
		public override SubIdDeviceInterfaceCollection CanCreateInterface(Device device, string interfaceId, DeviceCapabilityId[] capabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock)
		{
			if (interfaceId.Equals("thermostat") || interfaceId.Equals("thermostat.tamAir"))
			{
				if (device is TAMAirThermostatDevice)
				{
					if (TAMAirThermostatInterface.DefaultCapabilities.HasCapabilities(capabilities))
					{
						if (device.CanViewDevice())
						{
							if (wantedLock != DeviceInterfaceLockType.Exclusive || device.CanChangeSettings())
							{
								// Check if another interface already exists
								for (int i = 0; i < excludeInterfaces.Length; i++)
								{
									if (excludeInterfaces[i] is TAMAirThermostatInterface)
									{
										// getDevices returns a one-element array holding the
										// wrapped device, so index 0 is that device.
										if(((TAMAirThermostatInterface)excludeInterfaces[i]).getDevices()[0] == device)
										{
											// Don't create another one
											return SubIdDeviceInterfaceCollection.Empty;
										}
									}
								}
							}
							else
							{
								return SubIdDeviceInterfaceCollection.Empty;
							}
						}
						else
						{
							return SubIdDeviceInterfaceCollection.Empty;
						}

						// With no wanted lock, or an unlocked device, the single primary id is
						// returned. A locked device refuses an exclusive request, and refuses a
						// shared request only when its current lock is exclusive.
						if (wantedLock != DeviceInterfaceLockType.None)
						{
							DeviceLockState currentLock = device.LockState;
							if (currentLock != DeviceLockState.None)
							{
								if (wantedLock == DeviceInterfaceLockType.Exclusive)
								{
									return SubIdDeviceInterfaceCollection.Empty;
								}
								else if (currentLock == DeviceLockState.Exclusive)
								{
									return SubIdDeviceInterfaceCollection.Empty;
								}
								else
								{
									return IdPrimaryDeviceInterface.IdCollection;
								}
							}
						}
						return IdPrimaryDeviceInterface.IdCollection;
					}
				}
			}
			return SubIdDeviceInterfaceCollection.Empty;
		}

		/// <summary>
		/// Builds a fresh interface for the same ids and device type that CanCreateInterface
		/// accepts; any other combination gives null.
		/// </summary>
		public override DeviceInterface GetInterface(ServerConnection connection, Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
		{
			if ((interfaceTypeId.Equals("thermostat") || interfaceTypeId.Equals("thermostat.tamAir")) && device is TAMAirThermostatDevice)
				return new TAMAirThermostatInterface(connection, (TAMAirThermostatDevice)device);
			return null;
		}

		/// <summary>
		/// The interface id equals the device id, so one device maps to one thermostat interface
		/// id.
		/// </summary>
		public override string GetInterfaceId(Device device, ISubIdDeviceInterface subId, string interfaceTypeId)
		{
			if ((interfaceTypeId.Equals("thermostat") || interfaceTypeId.Equals("thermostat.tamAir")) && device is TAMAirThermostatDevice)
				return device.IdDevice;
			return null;
		}
	}

	public class TAMAirThermostatInterface : DeviceInterface, ISetTargetTemperatureInterface, IReadTargetTemperatureInterface
	{
		public EventHandlerCollection<TemperatureSetEventArgs> TargetTemperatureSet
		{
			get {return m_targetTemperatureSet.Collection;}
		}

		public EventHandlerCollection<TemperatureSetEventArgs> TargetTemperatureReached
		{
			get {return m_targetTemperatureReached.Collection;}
		}

		private EventDispatcher<TemperatureSetEventArgs> m_targetTemperatureSet = new EventDispatcher<TemperatureSetEventArgs>();
		private EventDispatcher<TemperatureSetEventArgs> m_targetTemperatureReached = new EventDispatcher<TemperatureSetEventArgs>();
		private TAMAirThermostatDevice device;
		private bool isListening;

		internal static readonly DeviceCapabilityCollection DefaultCapabilities = new DeviceCapabilityCollection
			(
				// NOTE: Must add when changing Capabilities
				new DeviceCapabilityId[]
				{
					ThermostatCapabilityIds.ReadTargetTemperature,
					ThermostatCapabilityIds.SetTargetTemperature
				}
			);

		public TAMAirThermostatInterface(ServerConnection connection, TAMAirThermostatDevice device) : base(connection)
		{
			this.device = device;
			Init();
		}

		/// <summary>
		/// Rebuilds an interface from the data written by GetRecreationDataImpl, a StringValue
		/// holding the device id. A missing device, or one still pending, throws
		/// DeviceNotFoundException; a device of another type fails the cast.
		/// </summary>
		public TAMAirThermostatInterface(ServerConnection connection, DeviceManager deviceManager, Value recreationData)
			: base(connection)
		{
			string idDevice = ((StringValue)recreationData).Get();
			Device device = deviceManager.GetDeviceWithId(idDevice);
			if (device == null || device is PendingDevice)
			{
				throw new DeviceNotFoundException(idDevice);
			}
			this.device = (TAMAirThermostatDevice) device;

			Init();
		}

		/// <summary>
		/// Both constructors call this so that the two event dispatchers are tied to activation of
		/// the interface.
		/// </summary>
		private void Init()
		{
			AddActivationDispatcher(m_targetTemperatureSet);
			AddActivationDispatcher(m_targetTemperatureReached);
		}

		/// <summary>
		/// Registering with the device puts this interface in the list that the device's report
		/// methods walk; deactivation undoes both steps.
		/// </summary>
		protected override void OnActivated()
		{
			device.AddInterface(this);
			ServerSponsoredMbrObject.AddSponsorTo(this);
		}

		protected override void OnDeactivated()
		{
			device.RemoveInterface(this);
			ServerSponsoredMbrObject.RemoveSponsorFrom(this);
		}

		public override DeviceCapabilityCollection Capabilities
		{
			get { return DefaultCapabilities; }
		}

		/// <summary>
		/// currentTemperature maps to the volatile state temperature. Otherwise persistent public
		/// data wins over volatile public data when both hold the name, and null means neither
		/// does. Each lookup passes the device's view permission check.
		/// </summary>
		public override Value getValue(string name)
		{
			if (name.Equals("currentTemperature"))
			{
				return device.GetValue("volatileData.publicData.stateData.temperature");
			}
			else if (device.HasValue("persistentData.publicData." + name))
			{
				return device.GetValue("persistentData.publicData." + name);
			}
			else if (device.HasValue("volatileData.publicData." + name))
			{
				return device.GetValue("volatileData.publicData." + name);
			}

			return null;
		}

		/// <summary>
		/// Uses the same alias as getValue: currentTemperature reads histories.temperature, and any
		/// other name is looked up under histories unchanged.
		/// </summary>
		public override Value getHistory(string name)
		{
			if(name.Equals("currentTemperature"))
			{
				return device.GetValue("histories.temperature");
			}
			return device.GetValue("histories." + name);
		}

		/// <summary>
		/// A DataSetException from the lookup falls back to the raw key, so an unknown key "foo"
		/// returns "foo".
		/// </summary>
		public override string getLocalizedHistoryName(string key)
		{
			try
			{
				if(key.Equals("currentTemperature"))
				{
					return LabAssistantResources.GetDefaultString("temperature");
				}
				else
				{
					return device.GetHistoryLocalizedName(key);
				}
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
		/// Requires the exact runtime type, not a subclass, and the same device instance.
		/// </summary>
		public override bool IsSameInterface(DeviceInterface other)
		{
			return other.GetType() == GetType() && ((TAMAirThermostatInterface)other).device == this.device;
		}

		public override string[] getHistories()
		{
			return new string[]
				{
					"currentTemperature",
					"uSensor",
					"linTemperature",
					"corrTemperature"
				};
		}

		public override string[] getInterestingHistories()
		{
			return new string[]
				{
					"currentTemperature"
				};
		}

		public override string getTypeIdentifier()
		{
			return "thermostat.tamAir";
		}

		public override string Name
		{
			get
			{
				return device.Name;
			}
		}

		public override string ShortName
		{
			get
			{
				return device.ShortName;
			}
		}

		/// <summary>
		/// Only the device id is stored; the recreation constructor looks the device up again from
		/// it.
		/// </summary>
		protected override Value GetRecreationDataImpl()
		{
			return new StringValue(device.IdDevice);
		}

		public override Device[] getDevices()
		{
			return new Device[]{device};
		}

		#region Temperature control and read facilities

		public double getTargetTemperature()
		{
			// The stored value must be a FloatValue, otherwise the cast throws.
			FloatValue temperature = (FloatValue)device.GetValue("persistentData.publicData.targetTemperature");

			return temperature.GetRaw();
		}

		/// <summary>
		/// Only the temperature is passed to the device, matching CanCoaxCalorimeters reporting
		/// false.
		/// </summary>
		public void SetTargetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks)
		{
			device.SetTargetTemperature(temperature);
		}

		public bool CanCoaxCalorimeters
		{
			get
			{
				return false;
			}
		}

		public double ApproximateShortestScanDuration(double startTemperature, double endTemperature)
		{
			// Assumes 2 degrees per hour and converts hours to seconds: 20 to 30 gives 10 / 2 *
			// 3600 = 18000. The sign of the span is ignored, so heating and cooling give the same
			// figure.
			return Math.Abs(endTemperature - startTemperature) / 2 * 3600; // At [temp/h]
		}

		public double ApproximateShortestTransition(double startTemperature, double endTemperature)
		{
			// Same formula at 5 degrees per hour: 20 to 30 gives 10 / 5 * 3600 = 7200.
			return Math.Abs(endTemperature - startTemperature) / 5 * 3600;	//At [temp/h]
		}

		public double ApproximateDurationUntilTargetTempReached()
		{
			return 0;
		}

		public double MaxTemperature
		{
			get
			{
				return device.MaxSettableTemperature;
			}
		}
	
		public double MinTemperature
		{
			get
			{
				return device.MinSettableTemperature;
			}
		}

		#endregion

		/// <summary>
		/// Called by the device's report methods; an exception thrown here makes the device drop
		/// this interface.
		/// </summary>
		public void OnTargetTemperatureSet(TemperatureSetEventArgs e)
		{
			m_targetTemperatureSet.Invoke(this, e);
		}

		public void OnTargetTemperatureReached(TemperatureSetEventArgs e)
		{
			m_targetTemperatureReached.Invoke(this, e);
		}
	}
}
