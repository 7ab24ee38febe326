/*
 * Sets up the add-on: Initialize runs the common setup, maps several CompoWay model strings to the
 * thermostat device type, installs the RS-485 and PicoADC16 port handlers, and starts the HRDL
 * manager. ShutDown stops that manager again, and Start does nothing.
 */
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Protocols.RS485;
using GaltaVan.LabAssistant.Devices.Protocols.PicoADC16;
using GaltaVan.LabAssistant.Server.Device;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat;
using GaltaVan.LabAssistant.Devices.Protocols.HRDL;

/// <summary>
/// Special initialization for this add-on
/// </summary>
public class LabAssistantServerAddOn {
	public static void Initialize() {
		LabAssistantCore.StandardLogger.Info("Initializing TAMAir");
		TAMAirCommonAddOn.Initialize();
		CompoWayBusManager.RegisterDeviceType("E5GN-R03TC", typeof(TAMAirThermostatServerDevice));
		CompoWayBusManager.RegisterDeviceType("E5GN-Q03TC", typeof(TAMAirThermostatServerDevice));
		// These two strings differ only in their last character, a space or a hyphen, and both map
		// to the same thermostat type.
		CompoWayBusManager.RegisterDeviceType("E5CN-Q2ML ", typeof(TAMAirThermostatServerDevice));
		CompoWayBusManager.RegisterDeviceType("E5CN-Q2ML-", typeof(TAMAirThermostatServerDevice));
		PortHandlerManager.CompoWay485PortHandler = new CompoWay485PortHandler();
		PortHandlerManager.PicoADC16PortHandler = new PicoADC16PortHandler();
		HRDLManager.Start();
	}

	public static void Start(string[] args) {
	}

	public static void ShutDown() {
		// This only undoes the HRDLManager.Start call made in Initialize.
		HRDLManager.Stop();
	}
}
