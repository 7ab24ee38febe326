/*
 * Connects an AccBoxStreamBusMonitor to socket-style receivers. The constructor registers a
 * Snooper with the monitor. Packets the monitor hands back to that snooper go to SnoopedPacket,
 * which relays each one to every open sub-socket listening on the packet's port. In the other
 * direction, a packet forwarded into a sub-socket is sent through the monitor to that socket's
 * fixed target address. A datagram socket has no fixed target, so it uses the target that comes
 * with the packet.
 */
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.ServerCore;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
    public class SocketStreamBusServer : SocketBusInterface
    {
        private AccBoxStreamBusMonitor streamBusMonitor;
        private Snooper snooper;
        /// <summary>
        /// Starts empty so SnoopedPacket can loop safely before any socket is created. Each create
        /// call replaces the array with the result of ArrayUtilities.Add.
        /// </summary>
        private SubSocket[] receiverSockets = new SubSocket[0];

        public SocketStreamBusServer(AccBoxStreamBusMonitor streamBusMonitor)
        {
            this.streamBusMonitor = streamBusMonitor;
            snooper = new Snooper(this);
            streamBusMonitor.addSnooper(snooper);
        }

        /// <summary>
        /// Binds the socket to trgAddress, so forwarded packets ignore the target they carry. If
        /// trgAddress is negative, the socket behaves like a datagram socket.
        /// </summary>
        public ReceiverSocket createSocket(int trgAddress, int port)
        {
            SubSocket socket = new SubSocket(this, trgAddress, port);
            receiverSockets = ArrayUtilities.Add(receiverSockets, socket);
            return socket;
        }

        /// <summary>
        /// Leaves targetAddress at -1, so each forwarded packet is sent to the target it carries.
        /// </summary>
        public ReceiverSocket createDatagramSocket(int port)
        {
            SubSocket socket = new SubSocket(this, port);
            receiverSockets = ArrayUtilities.Add(receiverSockets, socket);
            return socket;
        }

        public void NotifyProblems()
        {

        }

        /// <summary>
        /// Several sockets may share one port, and each open one gets the same packet. A closed
        /// socket on that port is skipped, and the packet is dropped for it.
        /// </summary>
        private void SnoopedPacket(Packet packet, int port)
        {
            for (int i = 0; i < receiverSockets.Length; i++)
            {
                if (receiverSockets[i].listenPort == port &&
                    receiverSockets[i].isReceiverOpen())
                {
                    receiverSockets[i].relayBackwardPacket(packet, 0);
                }
            }
        }

        private class SubSocket : ReceiverSocket
        {
            private SocketStreamBusServer owner;
            internal int listenPort;
            /// <summary>
            /// -1 marks a datagram socket. Any negative value takes the per-packet target branch in
            /// receiveForwardPacket.
            /// </summary>
            internal int targetAddress = -1;

            internal SubSocket(SocketStreamBusServer owner, int targetAddress, int listenPort)
            {
                this.owner = owner;
                this.listenPort = listenPort;
                this.targetAddress = targetAddress;
            }

            internal SubSocket(SocketStreamBusServer owner, int listenPort)
            {
                this.owner = owner;
                this.listenPort = listenPort;
            }

            public override void ReceiverOpen(bool open)
            {
                base.ReceiverOpen(open);
            }

            public override void receiveForwardPacket(Packet packet, int hTarget)
            {
                // For example, with targetAddress -1 and hTarget 5, the packet goes to address 5
                // on listenPort. With targetAddress 3, it goes to 3 whatever hTarget is.
                if (targetAddress < 0)
                {
                    int target = hTarget;
                    owner.streamBusMonitor.sendPacket(packet, target, listenPort);
                }
                else
                    owner.streamBusMonitor.sendPacket(packet, targetAddress, listenPort);
            }

            /// <summary>
            /// Reports success unconditionally, without consulting the monitor.
            /// </summary>
            public override bool isSuccessfullyConnected()
            {
                return true;
            }
        }

        /// <summary>
        /// Receives the monitor's backward traffic and hands it straight to the owner. Sender
        /// failures are ignored.
        /// </summary>
        private class Snooper : SenderSocket
        {
            private SocketStreamBusServer owner;

            internal Snooper(SocketStreamBusServer owner)
            {
                this.owner = owner;
            }

            public override void senderFailed()
            {
            }

            public override void receiveBackwardPacket(Packet packet, int port)
            {
                owner.SnoopedPacket(packet, port);
            }
        }
    }
}
