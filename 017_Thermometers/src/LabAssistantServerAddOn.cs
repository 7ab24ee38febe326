/*
 * Registers the thermometer server device classes with SCPIServerDeviceManager under
 * identification keys. Hart1522ServerDevice serves the three Hart keys and Fluke1523ServerDevice
 * serves the Fluke key. Start and ShutDown do nothing.
 */
using System;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Hart;
using GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522;
using GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Fluke1523;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;

public class LabAssistantServerAddOn
{
	public static void Initialize()
	{
		// The shared Hart add-on is initialized before any of these devices are registered.
		HartCommonAddOn.Initialize();

		SCPIServerDeviceManager.registerDevice("Hart,1502A", typeof(Hart1522ServerDevice));

		// Also register all 1522 models.
		SCPIServerDeviceManager.registerDevice("Hart,1521", typeof(Hart1522ServerDevice));
		SCPIServerDeviceManager.registerDevice("Hart,1522", typeof(Hart1522ServerDevice));

        // Register Fluke 1523
        SCPIServerDeviceManager.registerDevice("Fluke,1523", typeof(Fluke1523ServerDevice));
	}

	/// <summary>
	/// Empty: no start or shutdown work is needed beyond the registration in Initialize.
	/// </summary>
	public static void Start( String[] args )
	{
	}

	public static void ShutDown()
	{
	}
}
