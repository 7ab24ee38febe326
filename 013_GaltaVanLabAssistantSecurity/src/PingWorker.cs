/*
 * Finds servers on the local network by UDP broadcast. Start binds a broadcast-enabled datagram
 * socket, starts a background listener thread and a timer that resends a fixed greeting, and sends
 * the first greeting at once. The listener parses each reply, and every pong with the expected
 * signature raises ServerConnectionFound once per advertised port, on the listener thread. Stop
 * clears the started flag, closes the socket to end the blocking receive, and waits until the
 * listener signals that it has exited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
    class PingWorker
    {
        #region ServerConnectionInfo event

        event ExtendedTcpServerConnectionInfoEventHandler serverConnectionFound;
        public event ExtendedTcpServerConnectionInfoEventHandler ServerConnectionFound
        {
            // Lock-free subscribe: combine with a snapshot of the delegate and publish it with
            // CompareExchange, retrying whenever another thread changed the field in between, so
            // no concurrent subscription is lost.
            add
            {
                for (;; )
                {
                    ExtendedTcpServerConnectionInfoEventHandler oldInstance = serverConnectionFound;
                    ExtendedTcpServerConnectionInfoEventHandler newInstance = (ExtendedTcpServerConnectionInfoEventHandler)System.Delegate.Combine(oldInstance, value);
                    if (System.Threading.Interlocked.CompareExchange<ExtendedTcpServerConnectionInfoEventHandler>(ref serverConnectionFound, newInstance, oldInstance) == oldInstance)
                        break;
                }
            }
            remove
            {
                for (;; )
                {
                    ExtendedTcpServerConnectionInfoEventHandler oldInstance = serverConnectionFound;
                    ExtendedTcpServerConnectionInfoEventHandler newInstance = (ExtendedTcpServerConnectionInfoEventHandler)System.Delegate.Remove(oldInstance, value);
                    if (System.Threading.Interlocked.CompareExchange<ExtendedTcpServerConnectionInfoEventHandler>(ref serverConnectionFound, newInstance, oldInstance) == oldInstance)
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Written first in every greeting and compared with the first string of each reply;
        /// replies without it are dropped.
        /// </summary>
        const string SIGNATURE = "LabAssistant PingPong UDP";
        const int PROTOCOL_VERSION = 65537;
        const byte MSG_GREETING = 1;
        const int MSG_PONG = 2;
        const int CAPABILITIES = 0;

        int port;

        /// <summary>
        /// True binds the socket to a system-chosen port and only sends to the shared port; false
        /// binds the shared port itself with address reuse.
        /// </summary>
        bool dynamicClientPort = true;

        bool isStarted = false;

        ITimer pingTimer;

        Socket s;
        IPEndPoint broadcastEndPoint;
        static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(PingWorker));
        byte[] greeting;
		/// <summary>
		/// Set after a failed send so that only the first failure in a row is logged; a successful
		/// send clears it.
		/// </summary>
		bool loggedFailure;

        /// <summary>
        /// Signalled by the listener thread when it ends, for any reason; Stop waits on it.
        /// </summary>
        GaltaVan.Util.EventSemaphore eventListenerExited = new GaltaVan.Util.EventSemaphore();

        /// <summary>
        /// Greeting layout: signature string, Int32 protocol version, message-type byte, Int32
        /// capabilities. Built once per instance and resent unchanged on every ping.
        /// </summary>
        static byte[] CreateGreeting()
        {
            GaltaVan.Com.BuildBuffer bc = new GaltaVan.Com.BuildBuffer();
            bc.appendString(SIGNATURE);
            bc.appendInt32(PROTOCOL_VERSION);
            bc.appendByte(MSG_GREETING);
            bc.appendInt32(CAPABILITIES);
            return bc.copyByteArrayAndFlush();
        }

        internal PingWorker(int port)
        {
            this.port = port;
            this.greeting = CreateGreeting();
        }

        void CreateSocket()
        {
            s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            if (!dynamicClientPort)
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

            broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, port);

            s.Bind(new IPEndPoint(IPAddress.Any, dynamicClientPort ? 0 : port));
        }

        internal void Start()
        {
            // Repeated calls are ignored while started. The socket is created before the listener
            // thread starts because ListenerRun reads it at once.
            lock (this)
            {
                if (isStarted)
                    return;
                isStarted = true;

                CreateSocket();

                GaltaVan.Util.ThreadEx listenerThread = new GaltaVan.Util.ThreadEx(new ThreadStart(this.ListenerRun));
                listenerThread.Name = "PingWorker Listener";
                listenerThread.IsBackground = true;
                listenerThread.Start();

                pingTimer = new VanillaTimer(new EventHandler(pingTimer_Tick), 1000);
                pingTimer.Enabled = true;

                Ping();
            }
        }

        internal void Stop()
        {
            // Clearing the flag under the lock means no timer tick sends after this point, and the
            // listener loop stops at its next check.
            lock (this)
            {
                if (!isStarted)
                    return;
                isStarted = false;
            }

            pingTimer.Enabled = false;

            try
            {
                // Closing makes the blocked ReceiveFrom throw, which ListenerRun logs only at info
                // level because the flag is already cleared; errors from Close are ignored.
                s.Close();
                s = null;
            }
            catch (Exception)
            {
            }

            // Waits for the signal set in ListenerRun's finally block.
            eventListenerExited.@await();
        }

        /// <summary>
        /// lock is reentrant, so calls from Start and pingTimer_Tick, which already hold it, go
        /// ahead; a send error is caught and logged once per run of failures.
        /// </summary>
        void Ping()
        {
            try
            {
                lock (this)
                {
                    s.SendTo(greeting, broadcastEndPoint);
                }
                this.loggedFailure = false;
            }
            catch (Exception ex)
            {
                if (!loggedFailure)
                {
                    this.loggedFailure = true;
                    dbgLogger.Error("Failed to ping", ex);
                }
            }
        }

        void pingTimer_Tick(object source, EventArgs e)
        {
            lock (this)
            {
                if (!isStarted)
                    return;
                Ping();
            }
        }

        /// <summary>
        /// Pong layout after signature and Int32 version: type byte, server name string, Int16 port
        /// count, then for each port an Int32 remoting port, server id string and service URL
        /// string. The service URL becomes the display name, and the IP address comes from the
        /// sender, not from the advertised name.
        /// </summary>
        void ProcessIncomingPacket(IPEndPoint epServer, GaltaVan.Com.ExtractBuffer extractBuffer)
        {
            // A truncated or malformed packet, or a handler that throws, silently ends this
            // packet; events already raised for earlier ports stay delivered.
            try
            {
                string sig = extractBuffer.readString();
                int ver = extractBuffer.readInt32();
                if (string.Equals(sig, SIGNATURE))
                {
                    int messageType = extractBuffer.readByte();
                    switch (messageType)
                    {
                        case MSG_PONG:
                            {
                                string serverName = extractBuffer.readString();
                                string ipAddress = epServer.Address.ToString();

                                Int16 numberOfPorts = (Int16)extractBuffer.readInt16();
                                for (int n = 0; n < numberOfPorts; n++)
                                {
                                    int remotingPort = extractBuffer.readInt32();
                                    string serverIdAsString = extractBuffer.readString();
                                    string serviceUrl = extractBuffer.readString();

                                    ServerId serverId = new ServerId(serverIdAsString);

                                    ExtendedTcpServerConnectionInfo connInfo = new ExtendedTcpServerConnectionInfo(serviceUrl, serverId, serverName, ipAddress, remotingPort);

                                    // Copy the delegate so that a concurrent unsubscribe cannot
                                    // make it null between the check and the call.
                                    ExtendedTcpServerConnectionInfoEventHandler handlers =
                                        serverConnectionFound;

                                    if (handlers != null)
                                        handlers(this, new ExtendedTcpServerConnectionInfoEventArgs(connInfo));
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        void ListenerRun()
        {
            byte[] storageForRemoteIp = new byte[1024];
            IPEndPoint ipep = new IPEndPoint(IPAddress.Any, dynamicClientPort ? 0 : port);

            GaltaVan.Com.ExtractBuffer extractBuffer = new GaltaVan.Com.ExtractBuffer();

            try
            {
                while (isStarted)
                {
                    // ReceiveFrom overwrites the endpoint with the sender's, so it is reset from
                    // ipep on each pass; ipep only fixes the address family.
                    EndPoint destReq = ipep;
                    int receivedBytes = s.ReceiveFrom(storageForRemoteIp, ref destReq);
                    // Datagrams shorter than the signature's character count are skipped without
                    // parsing.
                    if (receivedBytes >= SIGNATURE.Length)
                    {
                        if (destReq is IPEndPoint)
                        {
                            IPEndPoint epServer = (IPEndPoint)destReq;

                            extractBuffer.setInput(storageForRemoteIp, receivedBytes);
                            ProcessIncomingPacket(epServer, extractBuffer); // also discards the extracted data from writeStream
                        }
                    }
                }
            }
            catch (SocketException e)
            {
                if (isStarted)
                    dbgLogger.Error("SocketException caught in ListenerRun. ErrorCode=" + e.ErrorCode, e);
                else
                    dbgLogger.Info("SocketException caught after stop in ListenerRun. ErrorCode=" + e.ErrorCode);
            }
            catch (Exception e)
            {
                dbgLogger.Error("Exception in ListenerRun", e);
            }
            finally
            {
                this.eventListenerExited.SetLasting();
            }
        }
    }
}
