/*
 * Registers the TAMAir thermostat interface factory with the interface manager when Initialize is
 * called.
 */
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat;

public class TAMAirCommonAddOn
{
	public static void Initialize()
	{
		DeviceInterfaceManager.addInterfaceFactory(typeof(TAMAirThermostatInterfaceFactory));
	}
}
