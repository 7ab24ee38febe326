/*
 * Turns each connecting mass-flow RPC client into a server device. Clients of any other type are
 * ignored, and a MassFlowRPC is wrapped in a MassFlowRPCUnit that a new MassFlowServerDevice
 * takes.
 */
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Accessories.Flow.MassFlow;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811 {
	public class MassFlowServerProduct : ServerRPCProduct {
		static MassFlowServerProduct() {
			RPCDatabase.registerRPCClientClass(typeof(MassFlowRPC), RPCIds.PID_TAM2_FLOWCONTROLLER);
		}

		public override void rpcClientConnected( RPCClient rpcClient ) {
			try {
				if ( !( rpcClient is MassFlowRPC ) )
					return;
				bool compatible = true;
				if ( !compatible )
					return;
				MassFlowRPC massFlowRPC = (MassFlowRPC)rpcClient;
				MassFlowRPCUnit massFlowRPCUnit = new MassFlowRPCUnit( massFlowRPC );
				new MassFlowServerDevice( massFlowRPCUnit );
			} catch ( RPCException ) {
			} catch ( DataSetException e ) {
				Unexpected.exception( e );
			}
		}
	}
}
