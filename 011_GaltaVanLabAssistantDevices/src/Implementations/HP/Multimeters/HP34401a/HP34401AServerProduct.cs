/*
 * Registers ChannelControllerRPC as the RPC client class for this product's controller id whenever
 * the product is constructed.
 */
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a {
public class HP34401AServerProduct : ServerProduct {
	internal const int PID_SCPI_CHANNEL_CONTROLLER = 0x3001;

	public HP34401AServerProduct()
	{
	    // ChannelServer.getRPCInfo reports this same id as its idProduct.
	    RPCDatabase.registerRPCClientClass(typeof(ChannelControllerRPC) ,PID_SCPI_CHANNEL_CONTROLLER);
	}
}
}
