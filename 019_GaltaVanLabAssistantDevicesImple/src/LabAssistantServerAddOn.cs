/*
 * Sets up the server-side add-on. Initialize logs, runs the common accessory setup, maps tag
 * characters to unit-opener types in AccBoxMonitor, subscribes three server products with
 * RemoteDeviceManager and installs the port handler. Start and ShutDown do nothing.
 */
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump;
using GaltaVan.LabAssistant.Server.Device;

using GaltaVan.Diagnostics;

public class LabAssistantServerAddOn
{
    public static void Initialize()
    {
        LabAssistantCore.StandardLogger.Info("Initializing TAM Accessories");
    	
        TamAccessoriesCommonAddOn.Initialize();
        
        // Both '!' and '@' map to LundPumpUnitOpener, so either tag opens the same unit type.
        AccBoxMonitor.registerTypeIdentifier('!',typeof(LundPumpUnitOpener));
        AccBoxMonitor.registerTypeIdentifier('@',typeof(LundPumpUnitOpener));
        AccBoxMonitor.registerTypeIdentifier('#',typeof(GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811.MassFlowUnitOpener));
        AccBoxMonitor.registerTypeIdentifier('/',typeof(PeristalticUnitOpener));

        RemoteDeviceManager.addSubscriber(new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811.MassFlowServerProduct());
        RemoteDeviceManager.addSubscriber(new PeristalticServerProduct());
        RemoteDeviceManager.addSubscriber(new LundPumpServerProduct());
        // Replaces whatever AccBoxPortHandler was set before with a new instance.
        PortHandlerManager.AccBoxPortHandler = new AccBoxPortHandler();        
    }

    public static void Start(string[] args)
    {
    }

    public static void ShutDown()
    {
    }
}
