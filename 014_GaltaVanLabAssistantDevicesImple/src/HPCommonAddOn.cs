/*
 * Initialize registers the HP34970 interface factory type with the shared device interface
 * manager.
 */
using GaltaVan.LabAssistant.Devices;

public class HPCommonAddOn
{
	public static void Initialize()
	{
		DeviceInterfaceManager.addInterfaceFactory(typeof(GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a.HP34970InterfaceFactory));
	}
}
