/*
 * Gives RPCSubscriber an implementation whose callbacks are empty virtual methods, so a subclass
 * overrides only the events it cares about and ignores the rest.
 */
using GaltaVan.Diagnostics;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Server.Device
{
    /// <summary>
    /// Every callback does nothing by default.
    /// </summary>
    public class RPCSubscriberAdapter : RPCSubscriber
    {
        #region RemoteDeviceSubscriber Members

        public virtual void rpcServerFound(ExtensiveRPCInfo rpcServerInfo)
        {
        }

        public virtual void connectionLost()
        {
        }

        public virtual void clientConnected(RemoteDeviceComponent client)
        {
        }

        public virtual void clientDisconnected(RemoteDeviceComponent client)
        {
        }

        public virtual void startupComplete()
        {
        }

        #endregion
    }
}
