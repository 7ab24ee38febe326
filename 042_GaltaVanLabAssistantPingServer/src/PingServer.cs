using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.PingServer;

namespace GaltaVan.LabAssistant.PingServer
{
	/// <summary>
	/// One type plays both roles: a published instance that holds the provider list, and static
	/// helpers that clients use to reach that instance through a proxy from GetPingServer.
	/// </summary>
	[Serializable]
	public class PingServer : MarshalByRefObject
	{
        #region static

        /// <summary>
        /// Guards the static flags and the registrator, and is also the lock used by the
        /// Registrator's timer and by ProviderData.Release.
        /// </summary>
        private static object staticSyncRoot = new object();

        /// <summary>
        /// The single instance this process has published through StartLocalServer, or null while
        /// it is stopped.
        /// </summary>
        private static PingServer localPingServer = null;

        /// <summary>
        /// Set only after the listening channel is registered, so InitRemotingServer does its setup
        /// at most once per process.
        /// </summary>
        private static bool isRemotingServerInited = false;

        /// <summary>
        /// Same once-only guard for the client channel set up by InitRemotingClient.
        /// </summary>
        private static bool isRemotingClientInited = false;

        /// <summary>
        /// Created lazily by PersistentlyRegisterServiceProvider and never replaced afterwards.
        /// </summary>
        private static Registrator registrator = null;

        #endregion

        #region Local server

        private VanillaTimer timer;

        /// <summary>
        /// Holds the ObjRef returned by Marshal; Stop unpublishes the object through
        /// Disconnect(this).
        /// </summary>
        private System.Runtime.Remoting.ObjRef objRefReg;

        /// <summary>
        /// Set and cleared under lock(this), so a tick that starts while an earlier tick is still
        /// running returns at once.
        /// </summary>
        private bool isInTick = false;

        /// <summary>
        /// One UDP responder per port in remotingPorts.
        /// </summary>
        private PongWorker[] pongWorkers;

        internal PingServer() : base()
		{
            // timer_Tick is the handler that verifies the providers registered so far.
            timer = new VanillaTimer(new EventHandler(timer_Tick), 60000);

            // The UDP ports that get a PongWorker; the array holds one port.
            int[] remotingPorts = new int[] { PingPongProtocol.DefaultPort1 };

            pongWorkers = new PongWorker[remotingPorts.Length];
            for (int i = 0; i < pongWorkers.Length; i++)
            {
                pongWorkers[i] = new PongWorker(this, remotingPorts[i]);
            }
		}

        private void Start()
        {
            // Server MUST be first registered in both client and server.
            objRefReg = RemotingServices.Marshal(this, "PingServer");

            // Each worker binds its UDP socket and starts a listener thread; a bind failure
            // propagates out of Start.
            for (int i = 0; i < pongWorkers.Length; i++)
            {
                pongWorkers[i].Start();
            }
        }

        private void Stop()
        {
            // Workers are stopped first, and each Stop waits for its listener thread to exit
            // before the object is unpublished and the timer stopped.
            for (int i = 0; i < pongWorkers.Length; i++)
            {
                pongWorkers[i].Stop();
            }
            RemotingServices.Disconnect(this);

            timer.Stop();
        }

        public static void StartLocalServer()
        {
            // A second call replaces the running server rather than failing.
            if (localPingServer != null)
            {
                // LocalPingServer already started.
                StopLocalServer();
            }

            lock (staticSyncRoot)
            {
                if (!isRemotingServerInited)
                {
                    // InitRemotingServer takes staticSyncRoot again; this is allowed because
                    // Monitor locks are reentrant.
                    InitRemotingServer();
                }
            }

            // Every start creates a fresh instance with an empty provider list. The Registrator
            // finds ports that are missing through HasRegisteredProvider and registers them again.
            localPingServer = new PingServer();
            localPingServer.Start();
        }

        public static void StopLocalServer()
        {
            if (localPingServer != null)
            {
                // Stop is called before the field is cleared, so workers and the published object
                // are torn down while the instance is still reachable here.
                localPingServer.Stop();
                localPingServer = null;
            }
        }

        #endregion

        #region Server logic

        /// <summary>
        /// Cached snapshot of serviceProviders; it is set to null on every change and rebuilt
        /// lazily by ServiceProviders.
        /// </summary>
        private ServiceProviderInfo[] serviceProvidersArray;

        /// <summary>
        /// Returns the same array object until the list changes and a new one after any change.
        /// PongWorker relies on comparing references to know when to rebuild its reply, so callers
        /// must not modify the array.
        /// </summary>
        internal ServiceProviderInfo[] ServiceProviders
        {
            get
            {
                ServiceProviderInfo[] serviceProviders;
                lock (this)
                {
                    if (serviceProvidersArray == null)
                    {
                        serviceProvidersArray = new ServiceProviderInfo[this.serviceProviders.Count];
                        this.serviceProviders.CopyTo(0, serviceProvidersArray, 0, serviceProvidersArray.Length);
                    }
                    serviceProviders = serviceProvidersArray;
                }
                return serviceProviders;
            }
        }

        private ArrayList serviceProviders = new ArrayList();

        /// <summary>
        /// One registered provider. It owns a RemoteResource whose release removes this entry from
        /// the owner's list.
        /// </summary>
        internal class ServiceProviderInfo
        {
            internal ServiceProviderInfo(PingServer owner, int remotingPort, ServerId serverId, string displayName)
            {
                this.owner = owner;
                this.remotingPort = remotingPort;
                this.serverId = serverId;
                this.displayName = displayName;

                // Subscribed before any handle is acquired, so a release is always seen.
                remoteResource.AcquiredChanged += new EventHandler(remoteResource_AcquiredChanged);
            }

            private PingServer owner;

            private int remotingPort;

            private ServerId serverId;

            private string displayName;

            private GaltaVan.Util.RemoteResource remoteResource = new GaltaVan.Util.RemoteResource();

            internal int RemotingPort
            {
                get
                {
                    return remotingPort;
                }
            }

            internal ServerId ServerId
            {
                get
                {
                    return serverId;
                }
            }

            internal string DisplayName
            {
                get
                {
                    return displayName;
                }
            }

            internal GaltaVan.Util.AcquiredRemoteResource AcquireResource()
            {
                return remoteResource.Acquire();
            }

            /// <summary>
            /// Fires on both acquire and release; only the change to not-acquired removes the
            /// entry.
            /// </summary>
            private void remoteResource_AcquiredChanged(object source, EventArgs e)
            {
                if (!remoteResource.IsAcquired)
                {
                    owner.RemoveServiceProvider(this);
                }
            }
        }

        /// <summary>
        /// Connects through TCP to the loopback address on the given port with ServerId.Empty and
        /// the name "Self". Any failure from ServiceProvider.GetServiceProvider reaches the caller
        /// as an exception.
        /// </summary>
        private ServiceProvider GetServiceProvider(int remotingPort)
        {
            ServerConnectionInfo serverInfo = new TcpServerConnectionInfo("Self", ServerId.Empty, "127.0.0.1", remotingPort);
            ServiceProvider serviceProvider = ServiceProvider.GetServiceProvider(serverInfo);

            return serviceProvider;
        }

        /// <summary>
        /// Called remotely by the Registrator to find out whether the server still holds an entry
        /// for the port, for example after the server restarted or a tick dropped the entry.
        /// </summary>
        public bool HasRegisteredProvider(int remotingPort)
        {
            lock (this)
            {
                for (int n = serviceProviders.Count - 1; n >= 0; --n)
                {
                    ServiceProviderInfo serverPortInfo = (ServiceProviderInfo)serviceProviders[n];
                    if (serverPortInfo.RemotingPort == remotingPort)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The provider is contacted before lock(this) is taken, so a slow or failing provider does
        /// not block other callers. A failure is returned to the remote caller as an exception, and
        /// nothing is recorded.
        /// </summary>
        public GaltaVan.Util.AcquiredRemoteResource RegisterServiceProvider(int remotingPort)
        {
            // Validate that this is a valid IP/port combination
            ServiceProvider serviceProvider = GetServiceProvider(remotingPort);

            ServerId serverId = serviceProvider.ServerId;
            string displayName = serviceProvider.DisplayName;

            lock (this)
            {
                // Scanning backwards lets RemoveAt drop every earlier entry for the port without
                // skipping any, so at most one entry per port remains.
                for (int n = serviceProviders.Count - 1; n >= 0; --n)
                {
                    ServiceProviderInfo serverPortInfo = (ServiceProviderInfo)serviceProviders[n];
                    if (serverPortInfo.RemotingPort == remotingPort)
                    {
                        // Remove if already registered
                        serviceProviders.RemoveAt(n);
                        serviceProvidersArray = null;
                    }
                }

                ServiceProviderInfo spInfo = new ServiceProviderInfo(this, remotingPort, serverId, displayName);

                serviceProviders.Add(spInfo);
                serviceProvidersArray = null;

                // The acquire happens under the lock, right after the entry is added, so the
                // returned handle always matches an entry that is in the list.
                return spInfo.AcquireResource();
            }
        }
        
        /// <summary>
        /// Matches by reference, not by port. A release of an older handle for a port that has
        /// since been registered again therefore leaves the new entry in place.
        /// </summary>
        private void RemoveServiceProvider(ServiceProviderInfo providerInfo)
        {
            lock (this)
            {
                for (int n = serviceProviders.Count - 1; n >= 0; --n)
                {
                    if (serviceProviders[n] == providerInfo)
                    {
                        serviceProviders.RemoveAt(n);
                        serviceProvidersArray = null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the provider can still be reached and reports the ServerId stored
        /// at registration. For example, a new process on the same port with a different id gives
        /// false, and any exception also gives false.
        /// </summary>
        private bool VerifyServiceProvider(ServiceProviderInfo providerInfo)
        {
            try
            {
                ServiceProvider serviceProvider = GetServiceProvider(providerInfo.RemotingPort);

                if (!serviceProvider.ServerId.Equals(providerInfo.ServerId))
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The providers are verified outside the lock because each check is a network call;
        /// removal by reference makes entries that were replaced in the meantime a no-op.
        /// </summary>
        private void timer_Tick(object source, EventArgs e)
        {
            ServiceProviderInfo[] serviceSet;
            lock (this)
            {
                if (isInTick)
                {
                    return;
                }
                isInTick = true;

                // A fresh copy is taken rather than the cached array, so the loop is unaffected by
                // concurrent changes.
                serviceSet = (ServiceProviderInfo[])serviceProviders.ToArray(typeof(ServiceProviderInfo));
            }

            try
            {
                for (int n = 0; n < serviceSet.Length; n++)
                {
                    ServiceProviderInfo spInfo = serviceSet[n];
                    if (!VerifyServiceProvider(spInfo))
                    {
                        RemoveServiceProvider(spInfo);
                    }
                }
            }
            finally
            {
                // Cleared in finally so that one failing tick does not block every later tick.
                lock (this)
                {
                    isInTick = false;
                }
            }
        }

        #endregion

        #region Client related

        /// <summary>
        /// Registers the listening shared-memory channel and then makes sure the core client side
        /// is set up. The flag is set last, so if registration throws, a later call tries again.
        /// </summary>
        private static void InitRemotingServer()
        {
            lock (staticSyncRoot)
            {
                if (isRemotingServerInited)
                {
                    return;
                }

                Hashtable localchannelProperties = new Hashtable();
                // Together with the URI given to Marshal, this forms the URL used in
                // GetPingServer.
                localchannelProperties["listen"] = "gshmem://LabAssistantPingServer";

                localchannelProperties["includeVersions"] = false;
                Belikov.GenuineChannels.GenuineSharedMemory.GenuineSharedMemoryChannel clientLocalChannel =
                    new Belikov.GenuineChannels.GenuineSharedMemory.GenuineSharedMemoryChannel(localchannelProperties, null, null);
                ChannelServices.RegisterChannel(clientLocalChannel, false);

                // Ensure that the LabAssistant client is initialized. This forces LabAssistant to use the client configuration.
                GaltaVan.LabAssistant.Core.LabAssistantCore.InitRemotingClient();

                isRemotingServerInited = true;
            }
        }

        /// <summary>
        /// Registers a shared-memory channel with no listen address, used for outgoing calls to the
        /// server, once per process.
        /// </summary>
        private static void InitRemotingClient()
        {
            lock (staticSyncRoot)
            {
                if (isRemotingClientInited)
                {
                    return;
                }

                // Create a channel to listen for the callbacks and register it. 
                Hashtable channelProperties = new Hashtable();

                // Create a client channel to listen for the callbacks and register it. 
                Belikov.GenuineChannels.GenuineSharedMemory.GenuineSharedMemoryChannel clientLocalChannel =
                    new Belikov.GenuineChannels.GenuineSharedMemory.GenuineSharedMemoryChannel(channelProperties, null, null);
                ChannelServices.RegisterChannel(clientLocalChannel, false);

                isRemotingClientInited = true;
            }
        }

        /// <summary>
        /// Activator.GetObject only builds a proxy, so a server that is not running shows up as an
        /// exception at the first remote call, not here.
        /// </summary>
        private static PingServer GetPingServer()
        {
            lock (staticSyncRoot)
            {
                if (!isRemotingClientInited)
                {
                    InitRemotingClient();
                }
            }


            string pingServerUrl = "gshmem://LabAssistantPingServer/PingServer";

            return (PingServer)Activator.GetObject(typeof(PingServer), pingServerUrl);
        }

        /// <summary>
        /// One-shot registration that returns null on failure. A communication failure is reported
        /// through Unexpected only when assertSuccess is true. Any other exception is always
        /// reported, and null is returned in both cases.
        /// </summary>
        public static GaltaVan.Util.AcquiredRemoteResource RegisterServiceProvider(int remotingPort, bool assertSuccess)
        {
            // This method should only return null if the server is not running.

            try
            {
                PingServer pingServer = GetPingServer();

                GaltaVan.Util.AcquiredRemoteResource remoteResource = pingServer.RegisterServiceProvider(remotingPort);

                // The handle is taken over by the caller here, as ProviderData.TakeResource also
                // does.
                remoteResource.TakeOwnership();

                return remoteResource;
            }
            catch (Exception ex)
            {
                if (GaltaVan.Util.ExceptionManager.IsCommunicationException(ex))
                {
                    if (assertSuccess)
                    {
                        GaltaVan.Util.Unexpected.exception(ex);
                    }

                    // Server is not running - don't do anyfing
                }
                else
                {
                    GaltaVan.Util.Unexpected.exception(ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Adds a port to the single Registrator, which keeps it registered on the server until the
        /// returned handle is released or disposed. Adding the same port twice throws
        /// ArgumentException.
        /// </summary>
        public static AcquiredResource PersistentlyRegisterServiceProvider(int remotingPort)
        {
            AcquiredResource acquiredResource;
            lock (staticSyncRoot)
            {
                if (registrator == null)
                {
                    registrator = new Registrator();
                }

                // The first registration attempt, a set of remote calls, runs while staticSyncRoot
                // is held, so other static callers wait for it.
                acquiredResource = registrator.AddServiceProvider(remotingPort);
            }
            return acquiredResource;
        }

        /// <summary>
        /// Holds the ports to keep registered. Its timer retries AttemptRegistration and is enabled
        /// only while at least one port is held.
        /// </summary>
        private class Registrator
        {
            internal Registrator()
            {
                timer = new VanillaTimer(new EventHandler(timer_Tick), 30000);
                // The timer shares the lock that guards providers and the static fields.
                timer.SyncRootObject = staticSyncRoot;
            }

            private VanillaTimer timer;

            private ArrayList providers = new ArrayList();

            /// <summary>
            /// Linear search by port; returns null when the port is absent. Callers hold
            /// staticSyncRoot.
            /// </summary>
            private ProviderData GetProvider(int remotingPort)
            {
                for (int n = 0; n < providers.Count; n++)
                {
                    ProviderData providerData = (ProviderData)providers[n];
                    if (providerData.Port == remotingPort)
                    {
                        return providerData;
                    }
                }

                return null;
            }

            /// <summary>
            /// Each provider is handled on its own. A port is registered if no handle is held, or
            /// if a handle is held but the server no longer lists the port. On failure any handle
            /// is dropped, and a warning is logged only once per run of failures: if the server is
            /// down for three ticks, one warning is written, and after a success a later failure
            /// logs again.
            /// </summary>
            private void AttemptRegistration()
            {
                lock (staticSyncRoot)
                {
                    for (int n = 0; n < providers.Count; n++)
                    {
                        ProviderData providerData = (ProviderData)providers[n];

                        try
                        {
                            PingServer pingServer = GetPingServer();

                            bool doRegister = false;

                            if (!providerData.IsRegistered)
                            {
                                doRegister = true;
                            }
                            else if (!pingServer.HasRegisteredProvider(providerData.Port))
                            {
                                doRegister = true;
                                // The stale handle is released before a new one is taken; on the
                                // server its entry is already gone, so the release changes nothing
                                // there.
                                providerData.TrashResource();
                            }

                            if (doRegister)
                            {
                                GaltaVan.Util.AcquiredRemoteResource remoteResource = pingServer.RegisterServiceProvider(providerData.Port);
                                providerData.TakeResource(remoteResource);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Server is not running - don't do anyfing
                            providerData.TrashResource();

                            if (!providerData.loggedFailure)
                            {
                                providerData.loggedFailure = true;
                                LabAssistantCore.StandardLogger.Warn("Failed to register our ServiceProvider on port " + providerData.Port.ToString(), ex);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Enables the timer only while at least one port is held, so an empty registrator does
            /// not keep retrying.
            /// </summary>
            private void UpdateTimerEnable()
            {
                // Must be called after removal or addition of providers.
                lock (staticSyncRoot)
                {
                    timer.Enabled = providers.Count > 0;
                }
            }

            /// <summary>
            /// The registration attempt runs right away, so the caller does not wait for the first
            /// tick. It covers every held port, not only the new one.
            /// </summary>
            internal AcquiredResource AddServiceProvider(int remotingPort)
            {
                ProviderData providerData;
                lock (staticSyncRoot)
                {
                    providerData = GetProvider(remotingPort);
                    if (providerData != null)
                    {
                        throw new ArgumentException("Port has already been registered");
                    }

                    providerData = new ProviderData(remotingPort);
                    providers.Add(providerData);
                }

                AttemptRegistration();
                UpdateTimerEnable();

                // The ProviderData itself is the handle; its Release removes the port from this
                // registrator.
                return providerData; 
            }

            /// <summary>
            /// Stops at the first match because AddServiceProvider keeps ports unique. The
            /// server-side handle is released before the timer is updated.
            /// </summary>
            private void RemoveServiceProvider(int remotingPort)
            {
                lock (staticSyncRoot)
                {
                    for (int n = providers.Count - 1; n >= 0; n--)
                    {
                        ProviderData providerData = (ProviderData)providers[n];
                        if (providerData.Port == remotingPort)
                        {
                            providers.RemoveAt(n);
                            providerData.TrashResource();
                            break;
                        }
                    }

                    UpdateTimerEnable();
                }
            }

            private void timer_Tick(object sender, EventArgs e)
            {
                AttemptRegistration();
            }

            /// <summary>
            /// Serves both as the per-port record and as the handle returned to the caller.
            /// </summary>
            private class ProviderData : AcquiredResource
            {
                private int port;
                /// <summary>
                /// Makes Release idempotent: only the first call removes the port.
                /// </summary>
                private bool unregistered;

                /// <summary>
                /// Suppresses repeated warnings while failures continue; it is reset by
                /// TakeResource on success.
                /// </summary>
                internal bool loggedFailure = false;

                private GaltaVan.Util.AcquiredRemoteResource remoteResource = null;

                internal ProviderData(int port)
                {
                    this.port = port;
                }

                internal int Port
                {
                    get { return port; }
                }

                /// <summary>
                /// Means only that a handle is held, not that the server still has the entry;
                /// AttemptRegistration checks that separately.
                /// </summary>
                internal bool IsRegistered
                {
                    get
                    {
                        return remoteResource != null;
                    }
                }

                internal void TakeResource(GaltaVan.Util.AcquiredRemoteResource remoteResource)
                {
                    // Any earlier handle is released first, so at most one handle is held per
                    // port.
                    TrashResource();
                    this.remoteResource = remoteResource;
                    remoteResource.TakeOwnership();

                    // Reset failure logging
                    loggedFailure = false;
                }

                /// <summary>
                /// Does nothing when no handle is held. Release exceptions are swallowed because
                /// the server may already be gone, and the field is cleared either way.
                /// </summary>
                internal void TrashResource()
                {
                    if (remoteResource == null)
                    {
                        return;
                    }

                    try
                    {
                        remoteResource.Release();
                    }
                    catch (Exception)
                    {
                        // If this failed, nothing we can do anyway
                    }

                    remoteResource = null;
                }

                /// <summary>
                /// The registrator is never null here, because a ProviderData exists only after the
                /// registrator has been created.
                /// </summary>
                public override void Release()
                {
                    lock (staticSyncRoot)
                    {
                        if (!unregistered)
                        {
                            registrator.RemoveServiceProvider(port);
                        }

                        unregistered = true;
                    }
                }
            }
        }

        /// <summary>
        /// A null lease means the published server never expires; it stays reachable until Stop
        /// disconnects it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Dispose forwards to Release, so a handle can be scoped with a using block.
    /// </summary>
    public abstract class AcquiredResource : IDisposable
    {
        public abstract void Release();

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            Release();
        }

        #endregion
    }

    /// <summary>
    /// UDP responder for one port. Start binds a socket and starts a listener thread. Stop closes
    /// the socket to interrupt the blocking receive, then waits until the thread signals that it
    /// has exited.
    /// </summary>
    internal class PongWorker
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger(typeof(PongWorker));

        private PingServer pingServer;

        private int port;

        private bool isStarted = false;

        /// <summary>
        /// Null whenever the worker is stopped or its bind failed.
        /// </summary>
        private Socket s = null;

        /// <summary>
        /// Set by the listener's finally block; Stop waits on it.
        /// </summary>
        private GaltaVan.Util.EventSemaphore eventListenerExited = new GaltaVan.Util.EventSemaphore();

        internal PongWorker(PingServer pingServer, int port)
        {
            this.pingServer = pingServer;
            this.port = port;
        }

        private void CreateSocket()
        {
            // ReuseAddress is set before Bind so the port can be shared with other sockets;
            // binding to IPAddress.Any accepts datagrams on every IPv4 interface.
            s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            s.Bind(new IPEndPoint(IPAddress.Any, this.port));
        }

        internal void Start()
        {
            lock (this)
            {
                // A second Start while running does nothing.
                if (isStarted)
                {
                    return;
                }

                isStarted = true;
            }
            // Binding happens after isStarted is set. If Bind throws, the socket is closed and the
            // worker is marked as stopped again.
            try
            {
                CreateSocket();
            }
            catch (Exception)
            {
                // The socket may already exist if its creation succeeded but Bind threw.
                if (s != null)
                {
                    s.Close();
                    s = null;
                }
                lock (this)
                {
                    isStarted = false;
                }
                throw;
            }

            // Start a new packet listener thread.
            GaltaVan.Util.ThreadEx thread = new GaltaVan.Util.ThreadEx(new ThreadStart(ListenerRun));

            thread.Name = "PongWorker";
            thread.Start();
        }

        /// <summary>
        /// Closing the socket makes the blocking ReceiveFrom throw. The loop logs the error,
        /// sleeps, sees isStarted false and exits, and only then does the await return. Errors from
        /// Close are ignored.
        /// </summary>
        internal void Stop()
        {
            lock (this)
            {
                if (!isStarted)
                {
                    return;
                }

                isStarted = false;
            }
            try
            {
                s.Close();
                s = null;
            }
            catch (Exception)
            {
            }

            eventListenerExited.@await();
        }

        /// <summary>
        /// Cached reply bytes; the array stored in responsePacketServiceProviderSet is the snapshot
        /// these bytes were built from.
        /// </summary>
        private byte[] responsePacket;

        private PingServer.ServiceProviderInfo[] responsePacketServiceProviderSet;

        /// <summary>
        /// Rebuilds the reply only when ServiceProviders returns a different array object than last
        /// time. The reply holds the header string, a fixed int32 65537, the Response code byte,
        /// the host name, an int16 count and then, for each provider, its int32 port, ServerId
        /// string and display name.
        /// </summary>
        private byte[] GetPongResponse()
        {
            PingServer.ServiceProviderInfo[] serviceSet = pingServer.ServiceProviders;

            lock (this)
            {
                if (serviceSet != responsePacketServiceProviderSet)
                {
                    GaltaVan.Com.BuildBuffer buffer = new GaltaVan.Com.BuildBuffer();

                    buffer.appendString("LabAssistant PingPong UDP");
                    buffer.appendInt32(65537);
                    buffer.appendByte((byte)ResponseCode.Response);

                    // Obtain host name
                    string hostName = Dns.GetHostName();
                    buffer.appendString(hostName);

                    buffer.appendInt16(serviceSet.Length);
                    for (int n = 0; n < serviceSet.Length; n++)
                    {
                        PingServer.ServiceProviderInfo spInfo = serviceSet[n];
                        buffer.appendInt32(spInfo.RemotingPort);
                        buffer.appendString(spInfo.ServerId.ToString());
                        buffer.appendString(spInfo.DisplayName);
                    }
                    responsePacket = buffer.copyByteArrayAndFlush();

                    responsePacketServiceProviderSet = serviceSet;
                }

                return responsePacket;
            }
        }

        /// <summary>
        /// The header string and an int32 are read before the header is checked. Only PingRequest
        /// gets a reply, after its own int32 is read. Any parse or send error is logged and the
        /// packet dropped, so one bad datagram does not stop the listener.
        /// </summary>
        private void ProcessIncomingPacket(GaltaVan.Com.ExtractBuffer extractBuffer, IPEndPoint epClient)
        {
            dbgLogger.Info("Processing incoming packet from " + epClient.ToString());
            try
            {
                String packetHeader = extractBuffer.readString();
                int version = extractBuffer.readInt32();
                if (!String.Equals(packetHeader, "LabAssistant PingPong UDP"))
                {
                    dbgLogger.Warn("Unexpected ping header");
                    return;
                }

                // The byte is cast directly, so a value with no named ResponseCode falls to the
                // default branch.
                ResponseCode responseCode = (ResponseCode)extractBuffer.readByte();
                switch (responseCode)
                {
                    case ResponseCode.PingRequest:
                        int clientVersion = extractBuffer.readInt32();

                        byte[] response = GetPongResponse();
                        // The reply goes out through the bound socket, back to the endpoint the
                        // request came from.
                        s.SendTo(response, epClient);
                        break;
                    default:
                        dbgLogger.Warn("Unexpected ping command: " + (int)responseCode);
                        break;
                }
            }
            catch (Exception ex)
            {
                dbgLogger.Error("Exception caught in ProcessIncomingPacket", ex);
            }
        }

        /// <summary>
        /// Loops until Stop clears isStarted. Errors inside the loop are logged and followed by a
        /// 500 ms sleep, and only an exception that escapes the loop ends it early.
        /// </summary>
        private void ListenerRun()
        {
            dbgLogger.Info("ListenerRun enter");

            // Reused for every datagram, so each packet is parsed before the next receive.
            byte[] buffer = new byte[1024];
            GaltaVan.Com.ExtractBuffer extractBuffer = new GaltaVan.Com.ExtractBuffer();
            try
            {
                while (isStarted)
                {
                    try
                    {
                        // A fresh endpoint is built each time because ReceiveFrom overwrites ep
                        // with the sender's address.
                        IPEndPoint epLocalAny = new IPEndPoint(IPAddress.Any, this.port);

                        EndPoint ep = epLocalAny;
                        int packetLength = s.ReceiveFrom(buffer, ref ep);
                        // Datagrams shorter than the 25 characters of the header string, or from
                        // non-IP senders, are logged and skipped before any parsing.
                        if (packetLength >= "LabAssistant PingPong UDP".Length && ep is IPEndPoint)
                        {
                            IPEndPoint epClient = (IPEndPoint)ep;

                            // The extractor is pointed at only the first packetLength bytes of the
                            // shared buffer.
                            extractBuffer.setInput(buffer, packetLength);
                            ProcessIncomingPacket(extractBuffer, epClient);
                        }
                        else
                        {
                            dbgLogger.Warn("Unexpected length of ping packet (or not an IPEndPoint)");
                        }
                    }
                    catch (SocketException ex)
                    {
                        dbgLogger.Error("SocketException caught in ListenerRun loop. Errorcode=" + ex.ErrorCode, ex);
                        // Sleep to avoid flooding if connection problems occur (which would lead to endless loop).
                        Thread.Sleep(500);
                    }
                    catch (Exception ex)
                    {
                        dbgLogger.Error("Exception caught in ListenerRun loop", ex);
                        // Sleep to avoid flooding if connection problems occur (which would lead to endless loop).
                        Thread.Sleep(500);
                    }
                }
            }
            catch (Exception ex)
            {
                dbgLogger.Error("Exception caught in ListenerRun", ex);
            }
            finally
            {
                // Signalled in finally so that Stop's await returns however the loop ends.
                eventListenerExited.SetLasting();
                dbgLogger.Info("ListenerRun leave");
            }
        }
    }
}
