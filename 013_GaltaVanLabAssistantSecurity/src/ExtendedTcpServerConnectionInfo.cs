/*
 * Adds the textual IP address of the sender to a TCP connection description; PingWorker fills it
 * from the source address of a pong packet, while the base keeps name, id, host and port.
 */
namespace GaltaVan.LabAssistant.Security
{
    class ExtendedTcpServerConnectionInfo : TcpServerConnectionInfo
    {
        string ipAddress;

        public ExtendedTcpServerConnectionInfo(string displayName, ServerId serverId, string hostName, string ipAddress, int remotingPort)
            : base(displayName, serverId, hostName, remotingPort)
        {
            this.ipAddress = ipAddress;
        }

        public string IpAddress
        {
            get
            {
                return ipAddress;
            }
        }
    }
}
