/*
 * Registers three TAM3 device kinds (thermostat, calorimeter and multi-calorimeter) with the lab
 * assistant UI, giving each a control form, a mini form, an icon bitmap and a device cache class,
 * all keyed by the device type's full name. Initialize does all of the work in a fixed order:
 * common TAM3 setup first, then the per-device registrations, then the interface selector and
 * control factories, and the version checker last. Start and ShutDown do nothing.
 */
using System;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.WatchDog.Updater;

using GaltaVan.UI;


public class LabAssistantClientAddOn {
		public static void Initialize () {
			Tam3CommonAddOn.Initialize();
			
			// Register TAM3 thermostat first
			DeviceUIManager.RegisterDeviceInfo(typeof(TAM3ThermostatDevice).ToString(),
        new DeviceUIInfo(typeof(TAM3ThermostatControlForm),
                                     typeof(ThermostatMiniForm),
                                     ImageLoader.loadBitmapFromResource(typeof(TAM3ThermostatControlForm), "tam3_sm.bmp", true)));
      // The cache is registered under the same Type.ToString() key as the UI info, so both
      // registries resolve the same device name string.
      DeviceCacheManager.RegisterDeviceCache(typeof(TAM3ThermostatDevice).ToString(), typeof(ThermostatDeviceCache));

			// Register Calorimeter
      DeviceUIManager.RegisterDeviceInfo(typeof(TAM3CalorimeterDevice).ToString(),
        new DeviceUIInfo(typeof(TAM3CalorimeterControlForm),
                                     typeof(TAM3CalorimeterMiniForm),
                                     ImageLoader.loadBitmapFromResource(typeof(TAM3CalorimeterControlForm), "calorimeter_sm.bmp", true)));
      DeviceCacheManager.RegisterDeviceCache(typeof(TAM3CalorimeterDevice).ToString(), typeof(CalorimeterDeviceCache));
      DeviceInterfaceUIManager.RegisterDeviceInterfaceControlFactory(typeof(CalorimeterDeviceInterfaceControlFactory));


			// Register MultiCal
      DeviceUIManager.RegisterDeviceInfo(typeof(MultiCalorimeterDevice).ToString(),
        new DeviceUIInfo(typeof(MultiCalorimeterControlForm),
                                     typeof(TAM3MultiCalorimeterMiniForm),
                                     ImageLoader.loadBitmapFromResource(typeof(MultiCalorimeterControlForm), "multical_sm.bmp", true)));
      DeviceCacheManager.RegisterDeviceCache(typeof(MultiCalorimeterDevice).ToString(), typeof(MultiCalorimeterDeviceCache));


      // Selector factories are added by type alone, with no device key, unlike the per-device
      // registrations above.
      DeviceInterfaceUIManager.addInterfaceSelectorFactory(typeof(Tam3ChannelSelectorFactory));
      DeviceInterfaceUIManager.addInterfaceSelectorFactory(typeof(MultiCalorimeterInterfaceSelectorFactory));

      DeviceInterfaceUIManager.RegisterDeviceInterfaceControlFactory(typeof(MultiCalDeviceInterfaceControlFactory));


			// Runs only after every TAM3 device type above has been registered.
			Tam3VersionsChecker.Initialize();
    }

		/// <summary>
		/// Accepts the command-line arguments but does nothing with them.
		/// </summary>
		public static void Start (String[] args) {
    }

		public static void ShutDown () {
    }
}
