/*
 * Registers the device server products and the two pre-thermostat port handlers at initialization.
 * Start makes sure system control exists in the router role, clears the warning LED and beep,
 * switches on electronics and pump power and reports the router as started. ShutDown kills the
 * thermostat watchdog process and then cleans up with a power-down action; it dereferences
 * SystemControl.Current, so it needs Start, or the other add-on, to have created it.
 */
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.Grant;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.Haake;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.WatchDog;
using CalorimeterServerProduct = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter.CalorimeterServerProduct;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;

public class LabAssistantServerAddOn
{
  public static void Initialize()
  {
    LabAssistantCore.StandardLogger.Info("Initializing TAM3");

    Tam3CommonAddOn.Initialize();

    RemoteDeviceManager.addSubscriber(new MultiCalorimeterServerProduct());
    RemoteDeviceManager.addSubscriber(new CalorimeterServerProduct());
    RemoteDeviceManager.addSubscriber(new ThermostatServerProduct());
    PortHandlerManager.GrantPrethermostatPortHandler = new GrantBathControlPortHandler();
    PortHandlerManager.HaakePrethermostatPortHandler = new HaakePreThermostatPortHandler();
  }


  public static void Start(string[] args)
  {
    LabAssistantCore.StandardLogger.Info("Starting TAM3");

    // The router role must be set before Current is used by the power calls below.
    // The TAM4 add-on, in the same server, may have registered it already.
    if (SystemControl.Current == null)
      SystemControl.Init(ClientType.Router);
    // The warning indicators are reset before power is switched on, and the router is reported as
    // started only after both power calls.
    SystemControl.Current.setWarningLed(false);
    SystemControl.Current.stopBeep();

    SystemControl.Current.setElectronicsPower(true);
    SystemControl.Current.setPumpPower(true);
    SystemControl.Current.ReportRouterStarted();
  }

  public static void ShutDown()
  {
    ThermostatWatchdog.killProcess();
    SystemControl.Current.CleanUp(ShutDownAction.PowerDown);
  }
}
