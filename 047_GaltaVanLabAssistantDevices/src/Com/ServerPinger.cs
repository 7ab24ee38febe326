/*
 * Finds servers on the local network over UDP: one datagram socket, created and bound in the
 * constructor with broadcast enabled, carries both the outgoing greetings and the incoming
 * replies. start launches two threads that share it. The pinger thread sends the greeting at once
 * and again about every second. The listener thread reads replies and, for each pong from an
 * endpoint not yet seen, answers with a pong-ack carrying this instance's id, records the endpoint
 * in foundServers and raises OnFoundServer. Sends lock the socket, and foundServers' lock guards
 * both the table and the handler list. stop sets the terminate flag, closes the socket and wakes
 * the pinger, then waits until both threads have signalled that they exited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Com.Rpc;
using GaltaVan.Com.Rpc.CHandlers;
using System.Runtime.InteropServices;
using GaltaVan.Diagnostics;
using GaltaVan.Net;
using GaltaVan.Util;
using GaltaVan.Collections.ReadOnly;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Measurement;
using GaltaVan.LabAssistant.Security;
using System.Net.Sockets;
using System.Net;

namespace GaltaVan.LabAssistant.Devices.Com{
    //-----------------------------------------------------------------------------------------
    //      class ServerPinger
    //-----------------------------------------------------------------------------------------

    /// <summary>
    /// Sends "Hello" messages to the broadcast address, and listen for reponses "Hello" from servers. The responses are raised as events.
    /// </summary>
    public class ServerPinger {

        /// <summary>
        /// Single-shot query over a ChainedSenderSocket: start sends one greeting, and the first
        /// reply that comes back ends the exchange.
        /// </summary>
        private class SocketPinger : ChainedSenderSocket{
            internal SocketPinger(ReceiverSocket receiver, string hostname, int binarySocketPort) : base(receiver){
                this.hostname = hostname;
                this.binarySocketPort = binarySocketPort;
            }
            string hostname;
            int binarySocketPort;

            internal TcpServerConnectionInfo serverInfo;
            internal EventSemaphore eventPong = new EventSemaphore();

            /// <summary>
            /// Opens the sender before relaying so the greeting packet has an open path to travel
            /// on.
            /// </summary>
            public void start(){
                this.senderOpen(true);
                byte[] buf = Greeting;
                Packet packet = new UnmanagedPacket(buf);
                relayForwardPacket(packet, 0);
            }

            /// <summary>
            /// Only a well-formed pong with the matching protocol string sets serverInfo; anything
            /// else leaves it unchanged.
            /// </summary>
            public override void receiveBackwardPacket(Packet packet, int hFrom){
                try{
                    ExtractBuffer eb = new ExtractBuffer(packet);
                    string prot = eb.readString();
                    int version = eb.readInt32();
                    if (!String.Equals(prot, PROTOCOL_STRING))
                        return;
                    int packetType = eb.readByte();
                    switch (packetType){
                    case PACKET_TYPE_PONG:
                        serverInfo = readServerInfo(eb, version, hostname, binarySocketPort);
                        break;
                    }
                }
                catch (Exception){
                }
                finally{
                    // Runs on every reply, including malformed ones and those with a foreign
                    // protocol string, so a waiter on eventPong is released by any answer and the
                    // sender is closed after one reply.
                    eventPong.SetLasting();
                    senderOpen(false);
                }
            }

            public override void senderFailed(){
            }
        };

        /// <summary>
        /// Waits for one specific server: foundServer can be attached as a found-server handler,
        /// and it picks out the announcement whose ServerId matches the given guid.
        /// </summary>
        private class ServerScanner{
            private Guid guid;

            internal ServerScanner(Guid guid){
                this.guid = guid;
            }

            internal TcpServerConnectionInfo serverInfo;
            internal EventSemaphore eventFoundServer = new EventSemaphore();

            internal void foundServer(object source, FoundServerEventArgs e){
                // Only TCP connection info with the matching id counts, because serverInfo is
                // typed as TcpServerConnectionInfo and the cast below needs it.
                if (guid.Equals(e.Info.ServerId) && e.Info is TcpServerConnectionInfo){
                    serverInfo = (TcpServerConnectionInfo)e.Info;
                    eventFoundServer.SetLasting();
                }
            }
        };

        private const int VERIFY_TIMEOUT = 30000;
        private const int FIND_SERVER_TIMEOUT = 5000;
        private const string PROTOCOL_STRING = "LabAssistant UDP";
        private const int PROTOCOL_VERSION = 65537;
        /// <summary>
        /// Packet types, carried as the byte after the protocol string and version: 1 is the
        /// greeting we send, 2 is a server reply, and 3 is our acknowledgement of that reply.
        /// </summary>
        private const int PACKET_TYPE_PING = 1;
        private const int PACKET_TYPE_PONG = 2;
        private const int PACKET_TYPE_PONG_ACK = 3;
        private int port;
        private bool dynamicClientPort;
        private Socket s;
        private bool shouldTerminate;
        private IPEndPoint broadcastEndPoint;
        private byte[] greeting;
        event FoundServerHandler OnFoundServer;
        /// <summary>
        /// Shared across instances, so each new pinger takes the next id: the first gets 1, the
        /// second 2. The id is sent in every pong-ack.
        /// </summary>
        private static int idCounter = 1;
        private int idInstance = idCounter++;

        private object terminateNotificationObj = new object();
        private EventSemaphore  eventListenerExited = new EventSemaphore();
        private EventSemaphore  eventPingerExited = new EventSemaphore();

        /// <summary>
        /// Maps each replying server's IPEndPoint to its connection info. IPEndPoint compares by
        /// address and port, so a second pong from the same address and port is ignored.
        /// </summary>
        private Hashtable foundServers = new Hashtable();

        //---------------------------------------------------------------
        //      ctor
        //---------------------------------------------------------------
        /// <summary>
        /// Creates a ServerPinger that uses the specified port to communicate UDP packets.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="dynamicClientPort">If false, the client uses the specified port to communicate.</param>
        public ServerPinger(int port, bool dynamicClientPort){
            this.port = port;
            this.dynamicClientPort = dynamicClientPort;
            s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            // ReuseAddress is set only when binding the fixed port, so several pingers on one host
            // can share it.
            if (!dynamicClientPort)
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

            broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, port);
            greeting = Greeting;

            // With a dynamic client port, binding to port 0 lets the OS choose a free local port;
            // replies then come back to that port rather than the shared one.
            s.Bind(new IPEndPoint(IPAddress.Any, dynamicClientPort ? 0 : port));
        }

        public ServerPinger(int port) : this(port, true){
        }

        /// <summary>
        /// Defaults to port 27200 with a dynamic client port.
        /// </summary>
        public ServerPinger() : this(27200, true) {
        }

        /// <summary>
        /// Builds a fresh greeting on every read: protocol string, protocol version, packet type 1,
        /// then an Int32 0. The constructor caches one copy in greeting.
        /// </summary>
        private static byte[] Greeting{
            get{
                BuildBuffer bb = new BuildBuffer();
                bb.appendString(PROTOCOL_STRING);
                bb.appendInt32(PROTOCOL_VERSION);
                bb.appendByte(PACKET_TYPE_PING);
                bb.appendInt32(0);
                return bb.copyByteArrayAndFlush();
            }
        }

        //---------------------------------------------------------------
        //      start
        //---------------------------------------------------------------
        /// <summary>
        /// Starts the ServerPinger.
        /// </summary>
        public void start(){
            // Both threads run until stop. Calling start twice would create a second pair of
            // threads on the same socket.
            ThreadEx listenerThread = new ThreadEx(new System.Threading.ThreadStart(this.listenerRun));
            listenerThread.Name = "Ping Listener";
            listenerThread.Start();
            ThreadEx pingerThread = new ThreadEx(new System.Threading.ThreadStart(this.pingerRun));
            pingerThread.Name = "Pinger";
            pingerThread.Start();
        }

        //---------------------------------------------------------------
        //      stop
        //---------------------------------------------------------------
        /// <summary>
        /// Stops the ServerPinger.
        /// </summary>
        public void stop(){
            // The flag must be set before the socket is closed and the monitor pulsed, because
            // both threads check it after waking to decide whether to exit.
            shouldTerminate = true;
            try{
                // Closing the socket makes a blocked ReceiveFrom fail, which is the only way the
                // listener leaves its wait. The listener then exits because shouldTerminate is
                // already set.
                s.Close();
            }
            catch (System.Exception){
            }

            // Wakes the pinger from its one-second wait so stop doesn't have to wait out the
            // timeout.
            lock (terminateNotificationObj){
                Monitor.PulseAll(terminateNotificationObj);
            }
            // Blocks until both threads have finished; each signals in a finally block, so even a
            // thread that failed still lets stop return.
            eventListenerExited.await();
            eventPingerExited.await();
        }

        //---------------------------------------------------------------
        //      AddOnFoundServer
        //---------------------------------------------------------------
        /// <summary>
        /// Adds the specified FoundServerHandler to the ServerPinger object as an event handler.
        /// </summary>
        /// <param name="handler">The FoundServerHandler to add to the ServerPinger object.</param>
        public void AddOnFoundServer(FoundServerHandler handler, bool enumerateCurrentSet){
            Hashtable sync;
            // Subscribing and replaying the current servers happen under the same lock the
            // listener holds while it adds a server and raises the event. A server found
            // concurrently therefore reaches the new handler exactly once, either through the
            // replay or through the event. Handlers run with the lock held.
            lock (sync = foundServers){
                OnFoundServer += handler;
                if (enumerateCurrentSet)
                    foreach (TcpServerConnectionInfo info in foundServers.Values)
                        handler(this, new FoundServerEventArgs(info));
            }
        }

        //---------------------------------------------------------------
        //      RemoveOnFoundServer
        //---------------------------------------------------------------
        /// <summary>
        /// Removes the specified FoundServerHandler delegate from the list of event handlers that receive deliveries when 
        /// events of this type occur.
        /// </summary>
        /// <param name="handler">The Delegate that represents the FoundServerHandler to remove from the event list.</param>
        public void RemoveOnFoundServer(FoundServerHandler handler){
            Hashtable sync;
            lock (sync = foundServers){
                OnFoundServer -= handler;
            }
        }

        //---------------------------------------------------------------
        //      ping
        //---------------------------------------------------------------
        /// <summary>
        /// Sends the Greeting to the broadcast-address.
        /// </summary>
        public void ping(){
            // The socket lock keeps sends from this thread, the listener's acks and host pings
            // from interleaving.
            lock (s){
                s.SendTo(greeting, broadcastEndPoint);
            }
        }

        //---------------------------------------------------------------
        //      ping(hostname)
        //---------------------------------------------------------------
        /// <summary>
        /// Sends the Greeting to the specified hostname.
        /// </summary>
        /// <param name="hostname">The name of the host the Greeting is sent to.</param>
        public void ping(String hostname) {
            // Collects the targets from two sources: the string parsed as a literal address, and
            // the results of a DNS lookup. An IP literal may appear in both, and then it is pinged
            // twice. If neither source yields an address, nothing is sent.
            List<IPAddress> addresses = new List<IPAddress>();
            try {
                // IPAddress.Parse throws for anything that isn't an address literal, such as a
                // host name. The catch below turns that into "no literal address".
                IPAddress address = IPAddress.Parse(hostname);
                if (address != null)
                    addresses.Add(address);
            }
            catch (Exception) {
                // Failed to parse the string as an ip-address, so not a problem.
            }
            try {
                IPHostEntry entry = Dns.GetHostEntry(hostname);
                if (entry != null) {
                    for (int k = 0; k < entry.AddressList.Length; k++)
                        addresses.Add(entry.AddressList[k]);
                }
            }
            catch (Exception){
                // Failed to resolve the IP address, so not a problem.
            }
            for (int k = 0; k < addresses.Count; k++) {
                IPAddress ipaddress = addresses[k];
                // Targets the configured server port on each address, which is the same port used
                // for broadcasts.
                IPEndPoint endPoint = new IPEndPoint(ipaddress, port);
                lock (s){
                    s.SendTo(greeting, endPoint);
                }
            }
        }

        private static TcpServerConnectionInfo readServerInfo(ExtractBuffer extractBuffer, int protocolVersion, string knownHostName, int knownBinarySocketPort){
            return null;
        }
        
        private void listenerRun(){
            try{
                // Datagrams longer than 1024 bytes don't fit and are treated as receive errors
                // below.
                byte[] buffer = new byte[1024];
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, dynamicClientPort ? 0 : port);
                ExtractBuffer extractBuffer = new ExtractBuffer();
                
                try{
                    while (!shouldTerminate){
                        // Reset on every pass because ReceiveFrom overwrites it with the sender's
                        // endpoint.
                        EndPoint remoteEP = localEndPoint;
                        // Datagrams longer than the 1024-byte buffer make ReceiveFrom throw; such a
                        // receive error is skipped unless the pinger is being stopped.
                        int len;
                        try{
                            len = s.ReceiveFrom(buffer, ref remoteEP);
                        }
                        catch (SocketException){
                            // A receive error after stop means the socket was closed, so the loop
                            // ends. Otherwise the bad datagram is skipped and listening continues.
                            if (shouldTerminate)
                                break;
                            continue;
                        }
                        // A quick length filter: the protocol string is 16 characters, so a
                        // 10-byte datagram is dropped without being parsed.
                        if (len >= PROTOCOL_STRING.Length && remoteEP is IPEndPoint){
                            IPEndPoint ep = (IPEndPoint)remoteEP;
                            // Reuses one ExtractBuffer by pointing it at the first len bytes of
                            // the shared receive buffer.
                            extractBuffer.setInput(buffer, len);
                            try{
                                string protocol = extractBuffer.readString();
                                int version = extractBuffer.readInt32();
                                // Replies from other protocols are ignored. The version is read
                                // before this check only so that it can be passed on to
                                // readServerInfo.
                                if (String.Equals(protocol, PROTOCOL_STRING)){
                                    int packetType = extractBuffer.readByte();
                                    switch (packetType) {
                                    case PACKET_TYPE_PONG: {
                                            lock (foundServers){
                                                ServerConnectionInfo ci = (ServerConnectionInfo)foundServers[ep];
                                                // Here continue skips to the next datagram, so a
                                                // server already recorded gets no further ack or
                                                // event.
                                                if (ci != null)
                                                    continue;
                                            }
                                            string hostName = ep.Address.ToString();
                                            // The reply's sender address gives the host name, but
                                            // its binary socket port isn't known from the
                                            // datagram, so 0 is passed instead.
                                            int binarySocketPort = 0;   // Don't know yet
                                            TcpServerConnectionInfo tci = readServerInfo(extractBuffer, version, hostName, binarySocketPort);
                                            // The acknowledgement mirrors the greeting layout but
                                            // uses packet type 3 and this instance's id in place
                                            // of the trailing 0.
                                            BuildBuffer bb = new BuildBuffer();
                                            bb.appendString(PROTOCOL_STRING);
                                            bb.appendInt32(PROTOCOL_VERSION);
                                            bb.appendByte(PACKET_TYPE_PONG_ACK);
                                            bb.appendInt32(idInstance);
                                            lock (s){
                                                s.SendTo(bb.copyByteArrayAndFlush(), ep);
                                            }
                                            lock (foundServers){
                                                // Adding and raising the event under one lock keeps
                                                // AddOnFoundServer's replay and the live events from
                                                // overlapping.
                                                foundServers.Add(ep, tci);
                                                if (OnFoundServer != null)
                                                    OnFoundServer(this, new FoundServerEventArgs(tci));
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception){
                            }
                        }
                    }
                }
                catch (System.Exception ex){
                    // Nothing to do, the pinger has been shut down...
                }
            }
            finally{
                eventListenerExited.SetLasting();
            }
        }

        //---------------------------------------------------------------
        //      pingerRun
        //---------------------------------------------------------------
        private void pingerRun() {
            try {
                ping();
                while (!shouldTerminate) {
                    // The flag is tested again inside the lock: if stop pulsed before this thread
                    // reached Wait, the flag is already set and the thread breaks out instead of
                    // sleeping a full second.
                    lock (terminateNotificationObj){
                        if (shouldTerminate)
                            break;
                        // Waits up to one second, so pings go out about once per second until stop
                        // pulses the monitor.
                        Monitor.Wait(terminateNotificationObj, System.TimeSpan.FromSeconds(1));
                    }
                    if (shouldTerminate)
                        break;
                    ping();
                }
            }
            catch (System.Exception){
                // Sending failed or the socket was closed; the pinger ends.
            }
            finally{
                // Signals stop that the pinger has exited, whether it ended normally or by an
                // exception.
                eventPingerExited.SetLasting();
            }
        }

        //-------------------------------------------------------------
        // RequestInfo
        //-------------------------------------------------------------
        public static TcpServerConnectionInfo requestInfo(string hostname, int binarySocketPort) {
            return null;
        }

        //-------------------------------------------------------------
        // Verify
        //-------------------------------------------------------------
        public static ServerConnectionInfo verify(ServerConnectionInfo serverConnectionInfo){
            return null;
        }

        //-------------------------------------------------------------
        // VerifyOrFind
        //-------------------------------------------------------------
        public ServerConnectionInfo verifyOrFind(ServerConnectionInfo serverConnectionInfo){
            return null;
        }
    }
}
