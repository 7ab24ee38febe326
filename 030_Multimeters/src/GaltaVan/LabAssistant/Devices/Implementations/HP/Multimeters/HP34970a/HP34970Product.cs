/*
 * Registers the HP34970 device type with the client: ChannelControllerRPC under the RPC product
 * id, and the device's control form, mini form and small bitmap with the UI manager. Register is
 * static, holds no state, and repeats both registrations on each call.
 */
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Implementations.HP;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	/// <summary>
	/// Summary description for HP34970Product.
	/// </summary>
	public class HP34970Product
	{
		/// <summary>
		/// The product id under which ChannelControllerRPC is registered; LabAssistantClientAddOn
		/// uses the same value.
		/// </summary>
		private const int PID_SCPI_CHANNEL_CONTROLLER = 12289;

		public static void Register()
		{
			RPCDatabase.registerRPCClientClass(typeof(ChannelControllerRPC), PID_SCPI_CHANNEL_CONTROLLER);

			DeviceUIManager.RegisterDeviceInfo(typeof(HP34970Device).ToString(), new DeviceUIInfo(
														typeof(HP34970ControlForm),
														typeof(HP34970MiniForm),
														global::GaltaVan.UI.ImageLoader.loadBitmapFromResource( typeof(HP34970Device),"hpmm_sm.bmp",true)));
		}
	}
}
