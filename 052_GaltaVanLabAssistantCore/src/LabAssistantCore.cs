/*
 * Sets up process-wide state for the library and drives the remoting and add-on lifecycle. Init
 * records the loggers, application type and start time, then registers the dispatcher helper and
 * value types. InitRemotingServer or InitRemotingClient then builds a binary-formatter sink chain
 * wrapped by session sinks and registers a TCP channel. LoadAndInitAddOnPackages,
 * StartupAddOnPackages and ShutDownAddOnPackages afterwards call static entry points in add-on
 * assemblies by reflection. All state is static, so it is shared by the whole process. Init must
 * run first, because applicationType selects which add-on class is looked up.
 */
namespace GaltaVan.LabAssistant.Core
{
	using System;
	using System.Reflection;
    using System.IO;
    using System.Collections;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Serialization.Formatters;

    using Microsoft.Win32;

    using Belikov.GenuineChannels;
    using Belikov.GenuineChannels.GenuineTcp;
    using Belikov.GenuineChannels.DotNetRemotingLayer;
    using Belikov.GenuineChannels.TransportContext;

	using GaltaVan.Diagnostics;
	using GaltaVan.LabAssistant.Security;
    using GaltaVan.DataSets;
    using GaltaVan.Util;

	public class LabAssistantCore
	{
        /// <summary>
        /// Logger keyed by this type for the class's own progress messages; InitLoggers never
        /// replaces it, unlike the standard and security loggers.
        /// </summary>
        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(LabAssistantCore));

		/// <summary>
		/// Default named loggers; they stay in use unless InitLoggers receives non-null
		/// replacements, e.g. after Init(applicationType) with no loggers.
		/// </summary>
		private static IDetailedLogger standardLogger = LoggerManager.GetLogger("$Standard.Program");
		private static IDetailedLogger securityLogger = LoggerManager.GetLogger("$Security.Program");

        /// <summary>
        /// Type names looked up in each add-on assembly. Only ApplicationType.Server uses the
        /// server name; every other type, SecurityServer included, uses the client name.
        /// </summary>
        private const string ServerAddOnClassName = "LabAssistantServerAddOn";
        private const string ClientAddOnClassName = "LabAssistantClientAddOn";

        /// <summary>
        /// Holds only assemblies whose Initialize returned without throwing. It starts empty, so
        /// the start and shut-down loops do nothing when no package loaded.
        /// </summary>
        private static Assembly[] addOnPackages = new Assembly[0];

		private static ApplicationType applicationType;
		/// <summary>
		/// Cache for IsEmbedded; null means not yet computed.
		/// </summary>
		private static bool? s_isEmbedded = null;

		//For registry performance
        private static bool retrieveRegistryData = true;

        /// <summary>
        /// Nothing in this class assigns it, so the Genuine channel branches below are the ones
        /// taken.
        /// </summary>
        private static bool useGenuineChannels = true;
        /// <summary>
        /// Only Lenient and DebugTimeouts change lease times, and only Lenient adds an
        /// InvocationTimeout; Normal leaves the defaults. Nothing in this class assigns it.
        /// </summary>
        private static RemoteTimeouts remoteTimeouts = RemoteTimeouts.Normal;
        /// <summary>
        /// Set by InitLifeTimes so that calling both remoting initializers applies the lease
        /// settings once.
        /// </summary>
        private static bool lifetimesSet = false;
        /// <summary>
        /// Set by whichever remoting initializer creates the Genuine TCP channel. The server
        /// initializer then throws, the client initializer skips creating a second channel, and
        /// CleanupRemotingClient only acts when it is true.
        /// </summary>
        private static bool genuineChannelsInitialized = false;

        /// <summary>
        /// Gets a value indicating whether the Genuine channels should be used for communication.
        /// </summary>
        public static bool UseGenuineChannels
        {
            get
            {
                return LabAssistantCore.useGenuineChannels;
            }
        }
        
		/// <summary>
		/// Specifies the logger used for non-security related logging.
		/// </summary>
		public static IDetailedLogger StandardLogger
		{
			get
			{
				return standardLogger;
			}
		}

		/// <summary>
		/// Specifies the logger used for security-related logging.
		/// </summary>
		public static IDetailedLogger SecurityLogger
		{
			get
			{
				return securityLogger;
			}
		}

		/// <summary>
		/// Specifies whether the application is embedded. I.e. if it's part of a product from
		/// where it cannot be easily removed.
		/// When embedded the server doesn't create some of the "global" instances, e.g. projects
		/// and series.
		/// </summary>
		public static bool IsEmbedded
		{
			get
			{
				// Computed on first read and cached, so a registry change after that first read is
				// not seen.
				if(s_isEmbedded == null)
				{
					// An embedded client counts as embedded without reading the registry.
					if(applicationType == ApplicationType.EmbeddedClient)
						s_isEmbedded = true;
					else
					{
						// Assigned before reading, so a missing key, a missing value or a
						// non-integer value all leave the result false.
						s_isEmbedded = false;

						using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GaltaVan\LabAssistant"))
						{
							if(baseKey != null)
							{
								// Absent values default to 0. Only integer (DWORD) values are
								// honoured: 1 gives true, 0 gives false, and a string value leaves
								// false.
								object val = baseKey.GetValue("IsEmbedded", 0);

								if(val is int)
									s_isEmbedded = ((int) val) != 0;
							}
						}
					}
				}

				// Every path above assigns s_isEmbedded, so the cast never meets null.
				return (bool) s_isEmbedded;
			}
		}

		private static bool isLoginDomain;

		/// <summary>
		/// Specifies whether the current LAB Assistant server is running in the same logindomain
		/// as the LAB Assistant server.
		/// </summary>
		public static bool IsLoginDomain
		{
			get
			{
				return isLoginDomain;
			}
		}

		/// <summary>
		/// Checks whether the application type is a server.
		/// </summary>
		public static bool IsServer
		{
			get
			{
				// Both server kinds count here, unlike add-on loading, which treats SecurityServer
				// as a client.
				return	applicationType == ApplicationType.Server ||
                        applicationType == ApplicationType.SecurityServer;
			}
		}

        /// <summary>
        /// Gets the name of the application. Default return value is "TAM Assistant" but
        /// this may be customized depending on which instance of the library is used.
        /// </summary>
        public static string ApplicationName
        {
            get
            {
                return "TAM Assistant";
            }
        }
		
		/// <summary>
		/// Set from AbsTime when Init runs; until then it holds 0.
		/// </summary>
		private static double applicationStartTime;

		/// <summary>
		/// Specifies the time when this application instance was started.
		/// </summary>
		public static double ApplicationStartTime
		{
			get
			{
				return applicationStartTime;
			}
		}

		/// <summary>
		/// Retrieve some data from the registry at each run within tight looping.
		/// This is too slow since accessing the registry is slow.
		/// This member is used to store the retrieved data in a member and not from the registry
		/// at each run within the loop.
		/// </summary>
		public static bool RetrieveRegistryData
		{
			get
			{
				return retrieveRegistryData;
            }
            set
            {
                retrieveRegistryData = value;
            }
        }

        /// <summary>
        /// Initializes the LabAssistantCore library.
        /// </summary>
        /// <param name="applicationType">Specifies which type of application that is using/owns this library.</param>
        /// <param name="securityLogger">Specifies the logger that should be used for security-related logging..</param>
        /// <param name="standardLogger">Specifies the logger that should be used for non-security-related logging.</param>
        /// <param name="isLoginDomain">Specifies whether the server is running in the login domain.</param>
        public static void Init(
            ApplicationType applicationType,
            IDetailedLogger standardLogger,
            IDetailedLogger securityLogger,
            bool isLoginDomain)
        {
            // Loggers are installed first so the ExceptionManager logger exists before any later
            // step can report an exception; dbgLogger is not affected.
            InitLoggers(standardLogger, securityLogger);
            
            LabAssistantCore.isLoginDomain = isLoginDomain;
            dbgLogger.Info("LabAssistantCore Initing");
			// Must be set before IsEmbedded is first read and before add-on packages are loaded,
			// since both branch on it.
			LabAssistantCore.applicationType = applicationType;
            
			applicationStartTime = AbsTime.GetDoubleAbsoluteTime();

			// Initialize the dispatcher
			DelegateDispatcher.RecipientIdRetriever = new RecipientIdRetriever();

			// Init has no guard against repeat calls, so each call repeats these registrations.
			LabAssistantSettings.InitValueMonitorModel();

            PrimitiveTypes.registerTypes();
            ExternalValue.RegisterType();
            DocumentRootValue.RegisterType();
            ServerConnector.RegisterServerConnectorExtender(new DataSetServerConnectorExtender());

            dbgLogger.Info("LabAssistantCore Inited");
        }

        /// <summary>
        /// Initializes thet loggers used by the LabAssistant libraries with the specified
        /// loggers.
        /// </summary>
        /// <param name="standardLogger">Specifies the standard logger used for non-security related logging, and which will be used as
        /// the ExceptionManager's logger.</param>
        /// <param name="securityLogger">Specifies the security logger used by the application.</param>
        public static void InitLoggers(
            IDetailedLogger standardLogger,
            IDetailedLogger securityLogger)
        {
            // A null argument keeps the current logger rather than clearing it.
            if (standardLogger != null)
                LabAssistantCore.standardLogger = standardLogger;

            if (securityLogger != null)
                LabAssistantCore.securityLogger = securityLogger;

            // We must set the ExceptionLogger before the RemoteExceptionManager is initialized.
            if (ExceptionManager.ExceptionLogger == null)
                ExceptionManager.ExceptionLogger = LabAssistantCore.StandardLogger;

            // The audit logger is looked up from the passed argument. When one is found, its
            // object id and id type become the defaults for AuditAppender.
            GaltaVan.LabAssistant.Security.AuditLogger auditLogger =
                AuditLogger.GetAuditLogger(standardLogger);
            if (auditLogger != null)
            {
                AuditAppender.DefaultObjectId = auditLogger.ObjectId;
                AuditAppender.DefaultObjectIdType = auditLogger.ObjectIdType;
            }
        }

        /// <summary>
        /// Initializes the LabAssistantCore library.
        /// </summary>
        /// <param name="applicationType">Specifies which type of application that is using/owns this library.</param>
        /// <param name="coreLogger">Specifies the logger that should be used for standard non-security-related logging.</param>
        /// <param name="securityLogger">Specifies the logger that should be used for security-related logging.</param>
        public static void Init(
            ApplicationType applicationType,
            IDetailedLogger coreLogger,
            IDetailedLogger securityLogger)
        {
            // Same as the four-argument Init with isLoginDomain false.
            Init(applicationType, coreLogger, securityLogger, false);
        }

        /// <summary>
        /// Initializes the LabAssistantCore library with no logger.
        /// </summary>
        /// <param name="applicationType">Specifies which type of application that is using/owns this library.</param>
        public static void Init(ApplicationType applicationType)
        {
            // With null loggers, the default named loggers from the static fields remain.
            Init(applicationType, null, null, false);
        }

        /// <summary>
        /// Applies remoting lease settings at most once. Lenient sets lease, renew-on-call and
        /// sponsorship timeout to 20 minutes each. DebugTimeouts sets 10 s, 10 s and 4 s. Normal
        /// changes nothing.
        /// </summary>
        private static void InitLifeTimes()
        {
            if (!lifetimesSet) // Only do this change once.
            {
                switch (remoteTimeouts)
                {
                    case RemoteTimeouts.Lenient:
                        System.Runtime.Remoting.Lifetime.LifetimeServices.LeaseTime = TimeSpan.FromMinutes(20);
                        System.Runtime.Remoting.Lifetime.LifetimeServices.RenewOnCallTime = TimeSpan.FromMinutes(20);
                        System.Runtime.Remoting.Lifetime.LifetimeServices.SponsorshipTimeout = TimeSpan.FromMinutes(20);
                        break;

                    case RemoteTimeouts.DebugTimeouts:
                        System.Runtime.Remoting.Lifetime.LifetimeServices.LeaseTime = TimeSpan.FromSeconds(10);
                        System.Runtime.Remoting.Lifetime.LifetimeServices.RenewOnCallTime = TimeSpan.FromSeconds(10);
                        System.Runtime.Remoting.Lifetime.LifetimeServices.SponsorshipTimeout = TimeSpan.FromSeconds(4);
                        break;
                }

                // Set even for Normal, so later calls skip the switch entirely.
                lifetimesSet = true;
            }
        }

        /// <summary>
        /// The recipient id of a marshal-by-ref object is the channel URI that Genuine channels
        /// reports for it; the transport context is fetched but discarded.
        /// </summary>
        private sealed class RecipientIdRetriever : IRecipientIdRetriever
        {
            public object GetRecipientId(System.MarshalByRefObject mbr)
            {
                ITransportContext transpContext;
                string uriReference;

                GenuineUtility.FetchChannelUriFromMbr(mbr, out uriReference, out transpContext);

                return uriReference;
            }
        }

        /// <summary>
        /// Initializes the remoting layer for use with the server.
        /// </summary>
        /// <param name="port">Specifies which port to listen to.</param>
        public static void InitRemotingServer(int port)
        {
            // Lease settings are applied before any channel is registered.
            InitLifeTimes();

            dbgLogger.Info("LabAssistantCore Initializing remoting server");

            //*** Create the SinkProvider
            IDictionary props = new System.Collections.Hashtable();
            // With includeVersions false, the binary formatter writes types without assembly
            // version information.
            props["includeVersions"] = false;

            // Server-side chain: binary formatter, then the session server sink.
            // TypeFilterLevel.Full lets incoming messages deserialize any type, including object
            // references and delegates.
            SessionServerSinkProvider serverSinkProvider = new SessionServerSinkProvider();

            BinaryServerFormatterSinkProvider binProvider =
                new BinaryServerFormatterSinkProvider(props, null);
            binProvider.TypeFilterLevel = TypeFilterLevel.Full;
            binProvider.Next = serverSinkProvider;

            // Client-side chain, used for calls this process makes over the same channel, wrapped
            // by the session client sink.
            BinaryClientFormatterSinkProvider clientSinkProvider =
                new BinaryClientFormatterSinkProvider(props, null);

            // Wrap the client provider with our own security provider.
            IClientChannelSinkProvider securityClientSinkProvider =
                new SessionClientSinkProvider(clientSinkProvider);

            // Initialize the channel.
            props = new System.Collections.Hashtable();
            // The formatter properties are replaced by channel properties; the port is passed as a
            // string.
            props["port"] = port.ToString();

            if (LabAssistantCore.useGenuineChannels)
            {
                // The Genuine channel must not already exist, so a process that is both server and
                // client must call this before InitRemotingClient.
                if (LabAssistantCore.genuineChannelsInitialized)
                    throw new InvalidOperationException("Server channels must be initialized first");
                LabAssistantCore.genuineChannelsInitialized = true;

                // Lenient mode adds InvocationTimeout 2400000; other modes keep the channel's
                // default.
                props["MaxQueuedItems"] = "1000";
                props["MaxTimeSpanToReconnect"] = "30000";
                switch (remoteTimeouts)
                {
                    case RemoteTimeouts.Lenient:
                        props["InvocationTimeout"] = "2400000";
                        break;
                }

                BasicChannelWithSecurity genuineChannel =
                    new Belikov.GenuineChannels.GenuineTcp.GenuineTcpChannel(
                    props,
                    securityClientSinkProvider,
                    binProvider);

                // All channel events are logged through channel_GenuineChannelsEvent.
                genuineChannel.GenuineChannelsEvent +=
                    new GenuineChannelsGlobalEventHandler(channel_GenuineChannelsEvent);

                // The second argument false registers the channel without the built-in security of
                // .NET Remoting.
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(genuineChannel, false);

                // Server connection addresses then use the gtcp scheme of the Genuine channel.
                TcpServerConnectionInfo.ProtocolPrefix = "gtcp";
            }
            else
            {
                // Plain TCP channel with the same sink chain; genuineChannelsInitialized is left
                // unchanged here.
                System.Runtime.Remoting.Channels.Tcp.TcpChannel channel =
                    new System.Runtime.Remoting.Channels.Tcp.TcpChannel(
                    props,
                    securityClientSinkProvider,
                    binProvider);
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(channel, false);
            }
            // Installed on both branches, so connection failures are classified the same way
            // whichever channel is used.
            ExceptionManager.RemotingExceptionIdentifier = new RemotingExceptionIdentifier();
        }
    
        /// <summary>
        /// Decides whether an exception counts as a connection failure. Disconnects, socket errors,
        /// operation errors and remoting errors count. A RemotingException whose message is exactly
        /// "Requested Service not found" does not, and neither does any unlisted type.
        /// </summary>
        private sealed class RemotingExceptionIdentifier : IRemotingExceptionIdentifier
        {
            public bool IsRemotingException(Exception e)
            {
                if (e is GaltaVan.DataSets.DataSetDisconnectedException)
                    return true;
                if (e is System.Runtime.Remoting.RemotingException)
                {
                    if (e.Message == "Requested Service not found")
                    {
                        return false;
                    }
                    return true;
                }
                if (e is System.Net.Sockets.SocketException)
                    return true;
                if (e is OperationException)
                    return true;
                if (e is GaltaVan.LabAssistant.Security.ProxyDisconnectedException)
                    return true;

                return false;
            }
        }


        /// <summary>
        /// Initializes the remoting layer for use with client
        /// </summary>
        public static void InitRemotingClient()
        {
            InitLifeTimes();

            //*** Create the SinkProvider
            IDictionary props = new System.Collections.Hashtable();
            // Same versionless formatter setting as on the server side.
            props["includeVersions"] = false;

            //*** Create the ClientSinkProvider
            BinaryClientFormatterSinkProvider binProvider =
                new BinaryClientFormatterSinkProvider(props, null);

            // Wrap the client provider with our own security provider.
            IClientChannelSinkProvider securityClientSinkProvider =
                new SessionClientSinkProvider(binProvider);

            //*** Create the ServerSinkProvider
            BinaryServerFormatterSinkProvider serverSinkProvider =
                new BinaryServerFormatterSinkProvider(props, null);
            // Full filter level lets callbacks from the server, such as object references, be
            // deserialized here.
            serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;

            // Initialize the channel.
            props = new System.Collections.Hashtable();

            // Skipped when the server initializer already created the Genuine channel, which is
            // then shared. When Genuine channels are off, no channel is registered here; only the
            // exception identifier below is installed.
            if (LabAssistantCore.useGenuineChannels && !LabAssistantCore.genuineChannelsInitialized)
            {
                props["MaxQueuedItems"] = "1000";
                // Connect timeout and reconnection tries are set only on the client channel, along
                // with the shared queue and reconnect limits.
                props["ConnectTimeout"] = "10000";
                props["MaxTimeSpanToReconnect"] = "30000";
                props["ReconnectionTries"] = "2";
                switch (remoteTimeouts)
                {
                    case RemoteTimeouts.Lenient:
                        props["InvocationTimeout"] = "2400000";
                        break;
                }

                GenuineTcpChannel genuineChannel = new GenuineTcpChannel(
                    props,
                    securityClientSinkProvider,
                    serverSinkProvider);

                genuineChannel.GenuineChannelsEvent +=
                    new GenuineChannelsGlobalEventHandler(channel_GenuineChannelsEvent);

                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(genuineChannel, false);

                TcpServerConnectionInfo.ProtocolPrefix = "gtcp";

                // Marked after registration so the server initializer and a repeat call see that
                // the channel exists.
                LabAssistantCore.genuineChannelsInitialized = true;
            }

            // Installed even when no channel was created by this call.
            ExceptionManager.RemotingExceptionIdentifier = new RemotingExceptionIdentifier();
        }


        /// <summary>
        /// Failure-type events are logged as warnings and all others as info. A null
        /// HostInformation is logged as the text "null".
        /// </summary>
        private static void channel_GenuineChannelsEvent(object sender, GenuineEventArgs e)
        {
            HostInformation info = e.HostInformation;
            string infoString = info != null ? info.ToString() : "null";

            switch (e.EventType)
            {
                case GenuineEventType.ChannelFailed:
                case GenuineEventType.FailedToListen:
                case GenuineEventType.GatewayFailedToTalkWithDestination:
                case GenuineEventType.ReconnectingImpossible:
                case GenuineEventType.ListenerFailed:
                    dbgLogger.Warn(String.Format("Genuine channels event '{0}' from {1}", e.EventType, infoString));
                    break;

                default:
                    dbgLogger.Info(String.Format("Genuine channels event '{0}' from {1}", e.EventType, infoString));
                    break;
            }
        }

        /// <summary>
        /// Cleans up the remoting layer after use with client
        /// </summary>
        public static void CleanupRemotingClient()
        {
            // Acts only on a Genuine channel created here or by the server initializer. The
            // channel is looked up by the name "gtcp"; if none is found, nothing happens.
            if (LabAssistantCore.useGenuineChannels && LabAssistantCore.genuineChannelsInitialized)
            {
                GenuineTcpChannel genuineChannel = ChannelServices.GetChannel("gtcp") as GenuineTcpChannel;

                if (genuineChannel != null)
                {
                    // Listening stops before the channel is unregistered.
                    genuineChannel.StopListening(null);
                    ChannelServices.UnregisterChannel(genuineChannel);
                }
            }
        }


        /// <summary>
        /// Loads the add on assemblies. Don't call until after the core has been initialized.
        /// </summary>
        public static void LoadAndInitAddOnPackages()
        {
            dbgLogger.Info("Loading packages");
            // Package file names come from settings for this application type and are resolved
            // against the directory of the assembly running this code.
            string[] addOnAssemblyNames = LabAssistantSettings.GetAddOnPackageNames(applicationType);

            // Load and initialize assemblies
            foreach (string assemblyFileName in addOnAssemblyNames)
            {
                try
                {
                    string fullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        assemblyFileName);
                    dbgLogger.Info("Loading package: " + fullPath);
                    Assembly addOnAssembly = Assembly.LoadFrom(fullPath);
                    // GetType gets a bare class name, so only a type with no namespace matches. If
                    // nothing matches, it returns null and the next step throws into the outer
                    // catch.
                    Type expectedType = addOnAssembly.GetType(
                        applicationType == ApplicationType.Server ? ServerAddOnClassName : ClientAddOnClassName);

                    dbgLogger.Info("Initializing package: " + fullPath);
                    // Initialize must be a public static method with no parameters. If it is
                    // missing, initMethod is null, and the Invoke below throws a
                    // NullReferenceException that the outer catch reports.
                    MethodInfo initMethod = expectedType.GetMethod("Initialize", Type.EmptyTypes);

                    try
                    {
                        initMethod.Invoke(null, null);

                        // Added only after Initialize returns, so a package that failed to
                        // initialize is never started or shut down.
                        addOnPackages = ArrayUtilities.Add(addOnPackages, addOnAssembly);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Reflection wraps the package's own exception, so its inner exception is
                        // logged and the loop moves on to the next file.
                        StandardLogger.Error(String.Format("Failed to initialize package '{0}'", assemblyFileName),
                            ex.InnerException);

                    }
                }
                catch (Exception ex)
                {
                    // Load failures, a missing class or a missing Initialize end up here; the
                    // assembly is not kept and the remaining files are still tried.
                    ExceptionManager.UnexpectedException(ex);
                }
            }
        }

        /// <summary>
        /// Starts all the loaded add on packages. Don't call until the project and series global instances are created (on the server). 
        /// </summary>
        public static void StartupAddOnPackages(string[] args)
        {
            // Packages are started in load order. Start(string[]) is optional, and a package
            // without it is logged and skipped.
            for (int i = 0; i < addOnPackages.Length; i++)
            {
                try
                {
                    Assembly addOnAssembly = addOnPackages[i];
                    Type expectedType = addOnAssembly.GetType(
                        applicationType == ApplicationType.Server ? ServerAddOnClassName : ClientAddOnClassName);

                    MethodInfo startMethod = expectedType.GetMethod("Start", new Type[] { typeof(string[]) });
                    if (startMethod != null)
                    {
                        dbgLogger.Info("Starting package: " + addOnAssembly.FullName);
                        try
                        {
                            // The args array is wrapped in an object array so it reaches Start as
                            // a single string[] parameter and is not spread over several
                            // parameters.
                            startMethod.Invoke(null, new object[] { args });
                        }
                        catch (TargetInvocationException ex)
                        {
                            StandardLogger.Error(String.Format("Failed to startup package '{0}'", addOnAssembly.FullName),
                                ex.InnerException);
                        }
                    }
                    else
                    {
                        dbgLogger.Info("Not starting package: " + addOnAssembly.FullName);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.UnexpectedException(ex);
                }
            }
        }

        /// <summary>
        /// Shuts down all the loaded add on packages.
        /// </summary>
        public static void ShutDownAddOnPackages()
        {
            // Shut down in the same order as loaded, not reversed. ShutDown with no parameters is
            // optional, and each failure is logged without stopping the loop.
            for (int i = 0; i < addOnPackages.Length; i++)
            {
                try
                {
                    Assembly addOnAssembly = addOnPackages[i];
                    Type expectedType = addOnAssembly.GetType(
                        applicationType == ApplicationType.Server ? ServerAddOnClassName : ClientAddOnClassName);

                    MethodInfo shutDownMethod = expectedType.GetMethod("ShutDown", Type.EmptyTypes);
                    if (shutDownMethod != null)
                    {
                        try
                        {
                            shutDownMethod.Invoke(null, null);
                        }
                        catch (TargetInvocationException ex)
                        {
                            StandardLogger.Error(String.Format("Failed to shutdown package '{0}'", addOnAssembly.FullName),
                                ex.InnerException);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.UnexpectedException(ex);
                }
            }
        }
    }
}
