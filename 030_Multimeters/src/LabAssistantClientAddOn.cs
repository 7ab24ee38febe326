/*
 * Entry point of the multimeter add-on. Initialize first runs the shared HP add-on setup, then
 * registers the ChannelControllerRPC client class, the HP34970 forms and icon, and
 * HP34970DeviceCache as the cache class, keyed by the full name of HP34970Device. Start and
 * ShutDown have empty bodies.
 */
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a;
using GaltaVan.UI;

/// <summary>
/// Summary description for LabAssistantClientAddOn.
/// </summary>
public class LabAssistantClientAddOn
{
	const int PID_SCPI_CHANNEL_CONTROLLER = 12289;
	public static void Initialize()
	{
		// The shared HP setup runs before any registration made here.
		HPCommonAddOn.Initialize();

		RPCDatabase.registerRPCClientClass(typeof(ChannelControllerRPC), PID_SCPI_CHANNEL_CONTROLLER);

		DeviceUIManager.RegisterDeviceInfo(typeof(HP34970Device).ToString(), new DeviceUIInfo(
			typeof(HP34970ControlForm),
			typeof(HP34970MiniForm),
			global::GaltaVan.UI.ImageLoader.loadBitmapFromResource(typeof(HP34970ControlForm),"hpmm_sm.bmp",true)));

		// Links the device type name to HP34970DeviceCache, so the cache manager can look up the
		// cache class for that type.
		DeviceCacheManager.RegisterDeviceCache(typeof(HP34970Device).ToString(), typeof(HP34970DeviceCache));
		RPCDatabase.registerRPCClientClass(typeof(ChannelControllerRPC), PID_SCPI_CHANNEL_CONTROLLER);
	}

	public static void Start(string[] args)
	{
	}

	public static  void ShutDown()
	{
	}


}
