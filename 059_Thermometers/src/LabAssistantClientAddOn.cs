using System;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.Devices.Implementations.Hart;
using GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522;
using GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Fluke1523;

using HartCommon = GaltaVan.LabAssistant.Devices.Implementations.Hart.HartCommonAddOn; 

/// <summary>
///   Provides initialization methods for this add-on
///   to the LabAssistant UI.
/// </summary>
public class LabAssistantClientAddOn {
   /// <summary>
   ///   Called when the LabAssistant UI is setting up to run. Use this
   ///   place to register add-on specific devices.
   /// </summary>
   public static void Initialize() {

      // Registers the shared Hart add-on first, so its setup is in place before the thermometer
      // models below are registered against it.
      HartCommon.Initialize(); 
      
      // Keys are the full type name from ToString(), so the device, UI and cache registrations for
      // one model must all use the same Device type.
      DeviceUIManager.RegisterDeviceInfo(typeof(Hart1522Device).ToString(),
                                         new DeviceUIInfo(
                                                 typeof(Hart1522ControlForm),
                                                 typeof(Hart1522MiniForm),
                                                 ImageLoader.loadBitmapFromResource(typeof(Hart1522ControlForm),
                                                                                    "thermometer_sm.bmp",
                                                                                    true)));
      // The compact form casts the result of GetDeviceCache to Hart1522DeviceCache, so this
      // registration must name that cache type or the cast fails.
      DeviceCacheManager.RegisterDeviceCache(typeof(Hart1522Device).ToString(),
                                             typeof(Hart1522DeviceCache));
      
      // Same three registrations as for the 1522, with the same bitmap name, loaded relative to
      // the Fluke1523ControlForm type.
      DeviceUIManager.RegisterDeviceInfo(typeof(Fluke1523Device).ToString(), 
                                         new DeviceUIInfo(
                                                 typeof(Fluke1523ControlForm),
                                                 typeof(Fluke1523MiniForm),
                                                 ImageLoader.loadBitmapFromResource(typeof(Fluke1523ControlForm),
                                                                                    "thermometer_sm.bmp", 
                                                                                    true)));
      // Must pair with the Fluke1523Device key above so its forms find this cache.
      DeviceCacheManager.RegisterDeviceCache(typeof(Fluke1523Device).ToString(), 
                                             typeof(Fluke1523DeviceCache));
   }            
   /// <summary>
   ///   Called when the LabAssistant UI is ready to run.
   /// </summary>
   public static void Start(String[] args) {
   }        

   /// <summary>
   ///   Called when the LabAssistant UI is shutting down. Use this method
   ///   to free up any resources you may have allocated in Initialize or
   ///   Start.
   /// </summary>
   public static void ShutDown() {
   }    

}
