/*
 * Event data holding one ExtendedTcpServerConnectionInfo; PingWorker builds one for each port
 * listed in a pong packet and passes it to ServerConnectionFound subscribers.
 */
using System;

namespace GaltaVan.LabAssistant.Security
{
    class ExtendedTcpServerConnectionInfoEventArgs : EventArgs
    {
        ExtendedTcpServerConnectionInfo serverConnectionInfo;

        internal ExtendedTcpServerConnectionInfoEventArgs( ExtendedTcpServerConnectionInfo serverConnectionInfo)
        {
            this.serverConnectionInfo = serverConnectionInfo;
        }

        internal ExtendedTcpServerConnectionInfo ServerConnectionInfo
        {
            get
            {
                return serverConnectionInfo;
            }
        }
    }
}
