/*
 * Serves the TAM4 multi-calorimeter over RPC. Its static constructor registers the
 * multi-calorimeter and supervisor RPC client classes with the RPC database before the class is
 * first used. Each connecting client of the multi-calorimeter type is then passed to the
 * configurator singleton, which processes it on the connecting call.
 */
using System.Collections;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.BasicRPCClasses;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.BoardUtil;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.EmulationOutput;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.BoardUtil.AD;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator;
using GaltaVan.LabAssistant.Server.Device;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
        public class MultiCalorimeterServerProduct : ServerRPCProduct
        {
                private ArrayList pendingDevices = new ArrayList();

                /// <summary>
                /// Runs once, before the first instance or static member access, so the
                /// registration is in place before any connection is handled here.
                /// </summary>
                static MultiCalorimeterServerProduct()
                {
                        RPCDatabase.registerRPCClientClass(typeof(TAM4MultiCalorimeterRPC), 9280);
                        RPCDatabase.registerRPCClientClass(typeof(TAM4MultiCalorimeterSupervisorRPC), 9281);
                }

                public override void rpcClientConnected(RPCClient rpcClient)
                {
                        try
                        {
                                // Supervisor clients and any other client types are ignored by
                                // this method.
                                if (!(rpcClient is TAM4MultiCalorimeterRPC))
                                {
                                        return;
                                }
                                TAM4MultiCalorimeterRPC multiCalRPC = (TAM4MultiCalorimeterRPC)rpcClient;
                                // Processing happens on this call. An RPCException from a client
                                // disconnecting midway is swallowed, a DataSetException is
                                // reported as unexpected, and any other exception propagates to
                                // the caller.
                                MultiCalConfiguratorImpl.Instance.ProcessRPC(multiCalRPC);
                        }
                        catch (RPCException)
                        {
                                ; // Exceptions means that client has disconnected in the middle of something
                        }
                        catch (DataSetException ex)
                        {
                                Unexpected.exception(ex);
                        }
                }
        }

}
