/*
 * Ties the SCPI channel-controller product ID to ChannelControllerRPC in RPCDatabase when Register
 * runs. Nothing registers at class load, so a caller has to invoke Register explicitly.
 */
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Com.IO;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a
{
	public class HP34401Product
	{
		private const int PID_SCPI_CHANNEL_CONTROLLER = (0x3001);

		public static void Register()
		{
			GaltaVan.LabAssistant.Devices.Com.Rpc.RPCDatabase.registerRPCClientClass
				(typeof (ChannelControllerRPC), PID_SCPI_CHANNEL_CONTROLLER);
		}
	}
}
