using System.Collections;
using GaltaVan.LabAssistant.Devices.Implementations.Calorimetry;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
using GaltaVan.LabAssistant.Devices.Com.Rpc ; 
using MultiCalConfiguratorImpl = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator.MultiCalConfiguratorImpl;
using TAM3MultiCalorimeterRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.TAM4MultiCalorimeterRPC;
using TAM3MultiCalorimeterSupervisorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.TAM4MultiCalorimeterSupervisorRPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
#pragma warning disable 1591

	// The MultiCal product
	public class MultiCalorimeterServerProduct : GaltaVan.LabAssistant.Server.Device.ServerRPCProduct
    {
        static MultiCalorimeterServerProduct()
        {
		    // The static constructor registers both client types with their numeric identifiers
		    // before any instance exists, so connecting clients can be matched to these classes.
		    RPCDatabase.registerRPCClientClass(typeof(TAM3MultiCalorimeterRPC), RPCIds.PID_TAM2_MULTICALORIMETER);
            RPCDatabase.registerRPCClientClass(typeof(TAM3MultiCalorimeterSupervisorRPC), RPCIds.PID_TAM2_MULTICALORIMETER_SUPERVISOR);
        }

        private ArrayList pendingDevices = new ArrayList();

        public override void rpcClientConnected(RPCClient rpcClient)
        {
			try
			{
				// Only multicalorimeter clients are handed on; supervisor clients, though
				// registered, return here without further handling. The TAM3 client class is the
				// TAM4 one here, so a TAM3 unit is told by its product id: the TAM4 product hands on
				// the others, and a unit handed on twice would stand twice in the configurator.
				if (!(rpcClient is TAM3MultiCalorimeterRPC) || rpcClient.getExtensiveRPCInfo().idProduct != RPCIds.PID_TAM2_MULTICALORIMETER)
					return;

				TAM3MultiCalorimeterRPC MultiCalRpcClient = (TAM3MultiCalorimeterRPC) rpcClient ;

					MultiCalConfiguratorImpl.Instance.ProcessRPC(MultiCalRpcClient);
			}
			catch (RPCException)
			{ }
            catch (GaltaVan.DataSets.DataSetException dExc)
            {
				GaltaVan.Util.Unexpected.exception(dExc);
            }
        }
    }
#pragma warning restore 1591

}
