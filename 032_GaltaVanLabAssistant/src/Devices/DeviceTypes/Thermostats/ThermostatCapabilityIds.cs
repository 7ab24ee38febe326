/*
 * Supplies four shared DeviceCapabilityId values, each built once from a fixed GUID string, that
 * identify thermostat abilities. They cover reading the current temperature, scanning temperature,
 * setting the target temperature and reading it back. Callers use the static fields, so the empty
 * constructor is never needed.
 */
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
	public class ThermostatCapabilityIds
	{
		public ThermostatCapabilityIds()
		{		
		}
		public static readonly DeviceCapabilityId ReadCurrentTemperature = new DeviceCapabilityId("{E8BE7AE3-676C-4e48-BD26-0F59AC94A760}");
        public static readonly DeviceCapabilityId ScanTemperature = new DeviceCapabilityId("{0E8E011E-F77A-4410-A3D6-664437B2AB28}");
        public static readonly DeviceCapabilityId SetTargetTemperature = new DeviceCapabilityId("{CCAB1341-1C75-4873-8582-127BC14F9CB7}");
        public static readonly DeviceCapabilityId ReadTargetTemperature = new DeviceCapabilityId("{637E7834-1C89-41ce-89FA-477BC17FE5C6}");
	}
}
