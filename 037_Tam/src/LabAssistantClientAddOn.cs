/*
 * Registers the calorimeter's control form, mini form, small bitmap and cache class with the UI
 * and cache managers, keyed by the device type's full name; Start and ShutDown do nothing.
 */
using System.Drawing;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.UI;

public class LabAssistantClientAddOn
{
    public static void Initialize()
    {
        // Runs the shared TAM add-on setup before the calorimeter registrations.
        TamCommonAddOn.Initialize();

        DeviceUIManager.RegisterDeviceInfo(typeof(TamCalorimeterDevice).ToString(), 
            new DeviceUIInfo(typeof(TamCalorimeterControlForm), 
            typeof(TamCalorimeterMiniForm), 
            ImageLoader.loadBitmapFromResource(typeof (TamCalorimeterControlForm), "calorimeter_sm.bmp", true)));

        DeviceCacheManager.RegisterDeviceCache(typeof(TamCalorimeterDevice).ToString(), typeof(GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam.CalorimeterDeviceCache));
    }

    public static void Start(string[] args)
    {
    }

    public static void ShutDown ()
    {
    }
}
