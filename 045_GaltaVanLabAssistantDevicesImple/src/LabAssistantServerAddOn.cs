using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Protocols.RS485;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;

/// <summary>
/// Defines ServerDeviceAddOns used in the current application. 
/// The ServerDeviceAddon defines drivers for devices used with LabAssistant.
/// </summary>
public class LabAssistantServerAddOn
{
	/// Initialize with all addon Initialize methods
	/// each ServerDeviceAddon should inplement an Initialize method
	public static void Initialize() 
	{
		LabAssistantCore.StandardLogger.Info("Initializing TAM4");

		// Common TAM4 support is initialized before the USB device type is registered and the bus
		// is started.
		Tam4CommonAddOn.Initialize();

		//RegisterAddOn
		USBBusManager.RegisterDeviceType( "90426148-5B58-4a3d-8111-2A0FF5B37724", typeof(TAM4ThermostatServerDevice));
		// The same identifier must be used as for the device type registered above.
		USBBusManager.RegisterComponent( "90426148-5B58-4a3d-8111-2A0FF5B37724");
		USBBusManager.Start();

		// The multi-calorimeters on the RS485 bus (the emulation's too) are TAM4 products.
		RemoteDeviceManager.addSubscriber(new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.MultiCalorimeterServerProduct());

		// Assigned after the USB bus has been started.
		PortHandlerManager.UsbPortHandler = new USBPortHandler();
	}

	public static void Start(string[] args)
	{
		LabAssistantCore.StandardLogger.Info("Starting TAM4");

		// Start registers this process with the supervision system as a worker client.
		// The TAM3 add-on, in the same server, may have registered it already.
		if (GaltaVan.LabAssistant.WatchDog.SystemControl.Current == null)
			GaltaVan.LabAssistant.WatchDog.SystemControl.Init(GaltaVan.LabAssistant.WatchDog.ClientType.Worker);
	}

	public static void ShutDown()
	{
		//No shut down code needed.
	}
}
