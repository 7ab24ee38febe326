/*
 * Registers the screens, preview image, cache type and interface selector for the TAMAir and
 * TAMAirThermostat device types with the shared managers, after first running
 * TAMAirCommonAddOn.Initialize. Each registration is keyed by the device type's full name from
 * ToString. Start and ShutDown do nothing.
 */
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat;

public class LabAssistantClientAddOn
{
	public static void Initialize()
	{
		TAMAirCommonAddOn.Initialize();
		// A device's full type name maps to its control form, mini form and small bitmap, which is
		// read from resources stored beside the control form type.
		DeviceUIManager.RegisterDeviceInfo(
			typeof(TAMAirDevice).ToString(),
			new DeviceUIInfo(
			typeof(TAMAirControlForm),
			typeof(TAMAirMiniForm),
			ImageLoader.loadBitmapFromResource(typeof(TAMAirControlForm), "tamaircal_sm.bmp", true)
			));
		
		DeviceUIManager.RegisterDeviceInfo(
			typeof(TAMAirThermostatDevice).ToString(),
			new DeviceUIInfo(
			typeof(TAMAirThermostatControlForm),
			typeof(TAMAirThermostatMiniForm),
			ImageLoader.loadBitmapFromResource(typeof(TAMAirThermostatControlForm), "tamair_sm.bmp", true)
			));
		// CalorimeterTypePage casts the cache it gets for a TAMAirDevice to TAMAirDeviceCache, so
		// this pairing must stay in step with that cast.
		DeviceCacheManager.RegisterDeviceCache(typeof(TAMAirDevice).ToString(), typeof(TAMAirDeviceCache));
		DeviceCacheManager.RegisterDeviceCache(typeof(TAMAirThermostatDevice).ToString(), typeof(TAMAirThermostatDeviceCache));
		DeviceInterfaceUIManager.addInterfaceSelectorFactory(typeof(TAMAirCalorimeterInterfaceSelectorFactory));
	}

	public static void Start(string[] args)
	{
	}

	public static void ShutDown()
	{
	}
}
