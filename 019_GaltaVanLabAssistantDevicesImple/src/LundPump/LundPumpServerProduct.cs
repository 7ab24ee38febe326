using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Datasets;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    /**
        @ingroup renbenex
    */
	public class LundPumpServerProduct : ServerRPCProduct
	{
        // All RPCClients are registrated
        static LundPumpServerProduct()
        {
            // Id 5201 ties incoming RPC clients to LundPumpRPC.
            RPCDatabase.registerRPCClientClass(typeof(LundPumpRPC), RPCIds.PID_TAM2_LUNDPUMP);
        }
        /* For getting the newly connected RPCClient and connecting it to an instance
         * of LundPumpUnit.*/
        public override void rpcClientConnected(RPCClient rpcClient)
        {
            try {
                //Check wich subclass RPCClient was connected
                if (!(rpcClient is LundPumpRPC))
                    return;

                //Insert RPCClient subclass |LundPumpRPC| in a cast.
                LundPumpRPC lundPumpRPC = (LundPumpRPC)rpcClient;
                System.Console.WriteLine("Was lundpump");

                //Create an instance of LundPumpRPCUnit using the RPC client:
                LundPumpRPCUnit pump = new LundPumpRPCUnit(lundPumpRPC);

                //Finally start a LundPumpServerDevice which will connect the pump to the
                //GUI of lundpumpgui.
                new LundPumpServerDevice(pump);
            }
            catch (RPCException) {
            }
            catch (DataSetException e) {
                Unexpected.exception(e);

            }
        }
	}
}
