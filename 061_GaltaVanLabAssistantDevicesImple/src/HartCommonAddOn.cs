namespace GaltaVan.LabAssistant.Devices.Implementations.Hart {

    using GaltaVan.LabAssistant.Devices.DeviceTypes;
	using GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522;
	using GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Fluke1523;

	/// <summary>
	/// Hart Common AddOn (DLL) must be included at both server and client.
	/// </summary>
	public class HartCommonAddOn {

        /// <summary>
        /// Initializes the add-on. Call from both server and client.
        /// </summary>
        public static void Initialize() {

            // Register device interfaces
            DeviceInterfaceManager.addInterfaceFactory(typeof(Hart1522InterfaceFactory));
            // Both factories are registered from here, so server and client resolve the same
            // interface ids.
            DeviceInterfaceManager.addInterfaceFactory(typeof(Fluke1523InterfaceFactory));

        }
    }
}
