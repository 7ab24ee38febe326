/*
 * Registers the two Lund pump factories and the mass-flow and peristaltic flow factories with
 * DeviceInterfaceManager by type, so interfaces for these accessories can be created once
 * Initialize has run.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
    public class TamAccessoriesCommonAddOn
    {
        public static void Initialize()
        {
            DeviceInterfaceManager.addInterfaceFactory(typeof(LundPump.LundPumpInterfaceFactory));
            DeviceInterfaceManager.addInterfaceFactory(typeof(LundPump.LundPumpStirrerInterfaceFactory));
            DeviceInterfaceManager.addInterfaceFactory(typeof(Flow.MassFlow3811.MassFlowInterfaceFactory));
            DeviceInterfaceManager.addInterfaceFactory(typeof(Flow.Peristaltic3814.PeristalticInterfaceFactory));
        }
    }
}
