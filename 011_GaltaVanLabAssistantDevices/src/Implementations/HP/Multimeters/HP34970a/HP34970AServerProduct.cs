/*
 * Registers the ChannelControllerRPC client class with the RPC database under a fixed ID, from a
 * static constructor that runs once, before this product type is first used.
 */
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
    /// <summary>
    /// The product that creates Agilent 34970A Scanner devices.
    /// </summary>
    public class HP34970AServerProduct : ServerProduct
    {
        /// <summary>
        /// Reading this const does not trigger the registration, since consts are inlined at
        /// compile time.
        /// </summary>
        internal const int PID_SCPI_CHANNEL_CONTROLLER = 12289;
        static HP34970AServerProduct()
        {
            RPCDatabase.registerRPCClientClass(typeof(ChannelControllerRPC), PID_SCPI_CHANNEL_CONTROLLER);
        }
    }
}
