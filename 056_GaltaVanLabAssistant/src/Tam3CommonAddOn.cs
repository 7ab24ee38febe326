/*
 * Registers the TAM3 thermostat and calorimeter interface factories with DeviceInterfaceManager by
 * type, not instance, in one static Initialize call.
 */
using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;


public class Tam3CommonAddOn
{
    public static void Initialize()
    {
        DeviceInterfaceManager.addInterfaceFactory(typeof(Tam3ThermostatInterfaceFactory));
        DeviceInterfaceManager.addInterfaceFactory(typeof(Tam3CalorimeterInterfaceFactory));    
    }

}
