/*
 * Registers PeristalticRPC as the client class for a product id in a static constructor. Each
 * connecting client of that type is wrapped in a unit and a server device, and other client types
 * are ignored. RPC errors are swallowed and data set errors are reported as unexpected.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Unsorted;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
	public class PeristalticServerProduct: ServerRPCProduct {
		static PeristalticServerProduct() {
			RPCDatabase.registerRPCClientClass(typeof(PeristalticRPC), RPCIds.PID_TAM2_TRIPLE_PERISTALTIC);
		}
		
		public override void rpcClientConnected(RPCClient rpcClient) {
			try {
			if (!(rpcClient is PeristalticRPC))
				return;
			
			PeristalticRPC rpc = (PeristalticRPC)rpcClient;
			PeristalticRPCUnit unit = new PeristalticRPCUnit(rpc);
			new PeristalticServerDevice(unit);
			}
			catch (RPCException) {
			}
			catch (DataSetException e) {
				Unexpected.exception(e);
			}
		}
	}
}
