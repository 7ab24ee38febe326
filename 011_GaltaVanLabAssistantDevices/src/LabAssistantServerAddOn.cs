/*
 * Registers the HP multimeter support. It initializes the shared HP add-on first, then maps each
 * IDN prefix to a server device type in SCPIServerDeviceManager. The keys have the form
 * "manufacturer,model", matching the first two comma-separated fields of a *IDN? reply. It also
 * creates one instance of each product class without keeping a reference, and installs the SCPI
 * port handler.
 */
using System;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Core;

/// <summary>
/// Used to initialize the LabAssistant server add-on.
/// </summary>
public class LabAssistantServerAddOn {
    public static void Initialize() {
        ILogger log = LabAssistantCore.StandardLogger;
        log.Info("Initializing HP");

        //Initialize dependencies
        // HP Multimeters depends on HP devices common
        HPCommonAddOn.Initialize();

        SCPIServerDeviceManager.registerDevice("HEWLETT-PACKARD,34970A",typeof(HP34970AServerDevice));
        SCPIServerDeviceManager.registerDevice("HEWLETT-PACKARD,34401A",typeof(HP34401AServerDevice));
        new HP34970AServerProduct();
        new HP34401AServerProduct();

        PortHandlerManager.SCPIPortHandler = new SCPIPortHandler() ;
    }
    public static void Start(String[] args) {
    }
    public static void ShutDown() {
    }
}
