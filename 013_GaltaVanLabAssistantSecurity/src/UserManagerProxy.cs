using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using System.Security.Cryptography;
using Belikov.GenuineChannels;
using Belikov.GenuineChannels.BroadcastEngine;
using Belikov.GenuineChannels.Connection;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.GenuineTcp;
using Belikov.GenuineChannels.Security;
using Belikov.GenuineChannels.Security.SSPI;
using Belikov.GenuineChannels.Security.ZeroProofAuthorization;
using Belikov.GenuineChannels.TransportContext;
using Belikov.GenuineChannels.Utils;
using Belikov.GenuineChannels.GenuineExceptions;
using GaltaVan.Configuration;
using System.Security;
using System.DirectoryServices;
using GaltaVan.Diagnostics;
using GaltaVan.Threading;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security.Internal;
using TimedCache = GaltaVan.Util.TimedCache;

namespace GaltaVan.LabAssistant.Security {
    /// <summary>
    /// Proxy class that allows remote access to the IUserManager interface.
    /// </summary>
    public class UserManagerProxy : ProxyBase, IUserManager, IEntitySearcher {
        /// <summary>
        /// Shares this proxy's SyncRoot, so rights and user calls lock the same object.
        /// </summary>
        private RightsManagerProxy rightsManager;
        /// <summary>
        /// Caches tokens per SessionId with no expiry; only non-null tokens are stored.
        /// </summary>
        private Hashtable cachedAccessTokens = new Hashtable();
        /// <summary>
        /// Holds up to 100 entries for ten minutes, so edits made by other clients can stay unseen
        /// for up to that long.
        /// </summary>
        private TimedCache cachedUserInfos = new TimedCache( 100, TimeSpan.FromMinutes( 10 ) );
        private TimedCache cachedEntityInfos = new TimedCache( 100, TimeSpan.FromMinutes( 10 ) );
        /// <summary>
        /// Tracks sessions logged in through this proxy so they can be recreated after a reconnect.
        /// </summary>
        private Hashtable activeSessions = new Hashtable();

        /// <summary>
        /// Keeps this proxy's cache entry alive for as long as the proxy itself.
        /// </summary>
        private CachedUserManager cacheEntry;

        /// <summary>
        /// Holds WeakReferences so cached proxies can be garbage-collected; dead entries are
        /// removed during lookup.
        /// </summary>
        private static ArrayList cachedUserManagers = new ArrayList();
        private static object StaticSyncRoot = new object();

        private static GaltaVan.Diagnostics.ILogger dbgLogger =
            GaltaVan.Diagnostics.LoggerManager.GetLogger( typeof( UserManagerProxy ) );

        #region Cached properties

        /// <summary>
        /// Defaults for server settings; a null connection (no security) registers them in a
        /// different mode, so these values can stand without a server.
        /// </summary>
        static readonly CachedProperty[] CachedProperties = new CachedProperty[] {
            new CachedProperty("AllowAutomaticLogin", false),
            new CachedProperty("AllowAllActiveDirectoryUsers", true),
            new CachedProperty("AllowEmptySignatureComments", true),
            new CachedProperty("EnableAuditTrails", true),
            new CachedProperty("LockoutAccounts", true),
            new CachedProperty("MaxFailedLogins", 3),
            new CachedProperty("AutoSuspendLogin", true),
            new CachedProperty("SuspendTimeout", 10),
            new CachedProperty("UseActiveDirectory", false),
            new CachedProperty("CanUseActiveDirectory", false),
            new CachedProperty("DefaultDomain", ""),
            new CachedProperty("EnablePasswordAging", true),
            new CachedProperty("MaxPasswordAge", 30),
            new CachedProperty("EnableMinPasswordLength", false),
            new CachedProperty("MinPasswordLength", 6),
            new CachedProperty("EnablePasswordHistory", false),
            new CachedProperty("RememberedPasswordCount", 20),
            new CachedProperty("ExperimentSigning", ExperimentSigning.None),
            new CachedProperty("ResultsDbConnectionInfo", null)
        };
        #endregion

        internal UserManagerProxy( ServerConnectionInfo connectionInfo )
            : base( connectionInfo, "UserManager", null ) {
            this.RegisterCachedProperties( CachedProperties, connectionInfo == null );

            this.rightsManager = new RightsManagerProxy( this, this.SyncRoot );
            if ( !this.NoSecurity ) {
                // The rights manager connects only when security is enabled.
                this.rightsManager.BeginConnect();
            }
        }

        /// <summary>
        /// Gets the user manager used by the client to connect to a specific server.
        /// </summary>
        public static UserManagerProxy GetUserManager( ServerConnectionInfo connectionInfo ) {
            // Try to find an verified connection identical to the one specified, and if found
            // use it instead. This ensures identical proxies are reused.
            ServerConnectionInfo verifiedConnectionInfo;
            // A null connection info means no security, and it is cached like any other key.
            if ( connectionInfo != null ) {
                // Swapping in the verified instance makes equal connections map to one proxy.
                verifiedConnectionInfo = ServerConnector.LookupVerifiedConnectionInfo( connectionInfo );
                if ( verifiedConnectionInfo != null ) {
                    connectionInfo = verifiedConnectionInfo;
                }
            }

            int i;
            CachedUserManager userManager;
            // The scan and the add happen under one lock, so two threads cannot create duplicate
            // proxies for the same connection.
            lock ( StaticSyncRoot ) {
                for ( i = 0; i < cachedUserManagers.Count; i++ ) {
                    // Target becomes null once the entry has been collected, so that entry is
                    // removed.
                    userManager = ( ( WeakReference )cachedUserManagers[i] ).Target as CachedUserManager;
                    if ( userManager == null ) {
                        cachedUserManagers.RemoveAt( i-- );
                        continue;
                    }
                    // object.Equals handles null on either side, so a null connection info matches
                    // the cached no-security proxy.
                    if ( userManager != null &&
                        object.Equals( userManager.userManagerConnectionInfo, connectionInfo ) ) {
                        return userManager.userManager;
                    }
                }

                // Didn't find a previously create user manager, so create a new one.
                UserManagerProxy newUserManager = new UserManagerProxy( connectionInfo );
                if ( connectionInfo != null ) {
                    // No connection is attempted when security is disabled.
                    newUserManager.BeginConnect();
                }
                // Only a weak reference is kept, so a proxy disposed by InitCurrent can still be
                // returned by a later lookup if it is still alive.
                newUserManager.cacheEntry = new CachedUserManager( newUserManager.Id, connectionInfo, newUserManager );
                cachedUserManagers.Add( new WeakReference( newUserManager.cacheEntry ) );
                return newUserManager;
            }
        }

        /// <summary>
        /// Initializes the current user manager from the specified connection info.
        /// An exception is not thrown if cannot connect to the server.
        /// </summary>
        public static void InitCurrent( ServerConnectionInfo connectionInfo ) {
            // Serializes replacement of the current proxy and AuditManager re-initialization.
            lock ( StaticSyncRoot ) {
                if ( connectionInfo == null ) {
                    dbgLogger.Warn( "No connectionInfo provided to InitCurrent" );
                } else {
                    dbgLogger.Info( "Initializing current UserManagerProxy at " + connectionInfo.ToString() );
                }

                UserManagerProxy previous = current;
                current = GetUserManager( connectionInfo );

                if ( previous != null && !object.ReferenceEquals( previous, current ) ) {
                    // The previous proxy is disposed only when a different one replaces it.
                    previous.Dispose();
                }

                dbgLogger.Info( "current UserManager retrieved, initalizing AuditManager" );

                // The audit manager is bound to the new current proxy in every case, even when
                // connectionInfo is null.
                AuditManager.InitCurrent( current );
                dbgLogger.Info( "AuditManager initialized." );
            }
        }

        private static UserManagerProxy current;

        /// <summary>
        /// The current user manager proxy.
        /// </summary>
        /// <remarks>
        /// If this property returns <see langword="null"/> initialize it by calling one of 
        /// the Login methods which spawns a new connection to a remote userManager. Normally 
        /// the application defines an userManager but for servers running a 
        /// standalone client/server model the standalone server will probably be 
        /// accessed through this object.
        /// </remarks>
        public static UserManagerProxy Current {
            get { return current; }
        }

        private delegate object AuthenticationDelegate( IUserManagerWithAuthentication uma,
            string name, string newPassword );

        /// <summary>
        /// A single process-wide lock, because the key providers on the shared gtcp channel are
        /// global state.
        /// </summary>
        static object authenticationLock = new object();

        private static object CallAuthenticationMethod( UserManagerProxy um, bool automaticLogin,
            string name, string password, string newPassword,
            AuthenticationDelegate method ) {
            // Every login, signature and password change is serialized, since the key providers'
            // credentials are changed in place.
            lock ( authenticationLock ) {
                GenuineTcpChannel channel = ChannelServices.GetChannel( "gtcp" ) as GenuineTcpChannel;
                if ( channel == null ) {
                    throw new InvalidOperationException( "Channels are not correctly configured for security" );
                }
                ITransportContext mtc = channel.ITransportContext;
                string securityProtocolName;

                // Reads a cached server property; this selects SSPI or ZPA for the whole
                // operation.
                if ( um.UseActiveDirectory ) {
                    KeyProvider_SspiClient sspiProvider =
                        mtc.IKeyStore.GetKey( "SSPI" ) as KeyProvider_SspiClient;
                    if ( sspiProvider == null ) {
                        sspiProvider = new KeyProvider_SspiClient( SspiFeatureFlags.None,
                            SupportedSspiPackages.Negotiate, null, null );
                        mtc.IKeyStore.SetKey( "SSPI", sspiProvider );
                    }

                    if ( password != null ) {
                        // DefaultDomain supplies the domain for an explicit credential.
                        sspiProvider.AuthIdentity = new NetworkCredential( name, password, um.DefaultDomain );
                    } else {
                        // A null password clears AuthIdentity, so SSPI uses the current Windows
                        // logon; this is how LoginCurrentUser authenticates.
                        sspiProvider.AuthIdentity = null;
                    }

                    securityProtocolName = "SSPI";
                } else {
                    KeyProvider_ZpaClient zpaProvider =
                        mtc.IKeyStore.GetKey( "ZPA" ) as KeyProvider_ZpaClient;
                    if ( zpaProvider == null ) {
                        zpaProvider = new KeyProvider_ZpaClient(
                            ZpaFeatureFlags.HashedPasswordPreferable, name, password );
                        mtc.IKeyStore.SetKey( "ZPA", zpaProvider );
                    }
                    // Login and password are reset each call because the provider is reused from
                    // the key store.
                    zpaProvider.Login = name;
                    // Only a hash goes to ZPA; with a null password, as in LoginCurrentUser, the
                    // result depends on CreateHashedPassword.
                    zpaProvider.Password = PasswordUtility.CreateHashedPassword( password );

                    securityProtocolName = "ZPA";
                }

                IUserManagerWithAuthentication uma = um.RealUserManager as IUserManagerWithAuthentication;
                if ( uma == null ) {
                    throw new InvalidOperationException( "The real UserManager does not support authentication." );
                }

                object result = null;

                try {
                    // Tells the server an authentication for this name is starting, before the
                    // secure session is set up.
                    uma.BeginAuthentication( name, automaticLogin );

                    bool success = false;
                    try {
                        // The "Authentication" name gives the call its own persistent security
                        // session, separate from ordinary traffic.
                        SecuritySessionParameters securityParams =
                            new SecuritySessionParameters( securityProtocolName,
                                SecuritySessionAttributes.None,
                                TimeSpan.MinValue, GenuineConnectionType.Persistent, "Authentication", TimeSpan.MinValue );
                        // Remoting calls made inside this block use the security session set up
                        // above.
                        using ( SecurityContextKeeper sck = new SecurityContextKeeper( securityParams ) ) {
                            result = method( uma, name, newPassword );
                            success = true;
                        }
                    } catch ( PasswordKnowledgeIsNotProved pe ) {
                        // A failed password proof is reported as UnauthorizedAccessException so
                        // callers see a login failure, not a channel error.
                        throw new UnauthorizedAccessException( "Failed to login user '" + name + "', please check that name and password are correct.", pe );
                    } catch ( OperationException oe ) {
                        // An SSPI failure means the Windows credentials were rejected; other
                        // operation errors propagate unchanged.
                        if ( oe.OperationErrorMessage.ErrorIdentifier == "GenuineChannels.Exception.Windows.SspiError" ) {
                            throw new UnauthorizedAccessException( "Failed to login user '" + name + "', please check that name and password are correct.", oe );
                        } else {
                            throw;
                        }
                    } finally {
                        // The security session is destroyed on both success and failure, so the
                        // next call authenticates again instead of reusing these credentials.
                        HostInformation hi = GenuineUtility.FetchHostInformationFromMbr( uma as MarshalByRefObject );
                        if ( hi != null ) {
                            hi.DestroySecuritySession( securityProtocolName );
                        }

                        // Reports the failure to the server; any error from that report is
                        // swallowed unless fatal, so the original exception is the one seen.
                        if ( !success ) {
                            try {
                                uma.AuthenticationFailed( name, securityProtocolName );
                            } catch ( Exception e ) {
                                if ( ExceptionManager.IsFatalException( e ) ) {
                                    throw;
                                }
                            }
                        }
                    }

                    // Sent outside the try/finally so the server hears of success only after the
                    // session is torn down.
                    if ( success ) {
                        uma.AuthenticationFinished( name, securityProtocolName );
                    }
                } catch ( Exception e ) {
                    // Communication errors mark the proxy as disconnected so it reconnects later.
                    if ( ExceptionManager.IsCommunicationException( e ) ) {
                        um.NotifyConnectionLost();
                        throw new ProxyDisconnectedException( "", e );
                    } else {
                        throw;
                    }
                }

                // Null when the delegate returns nothing, as for password changes.
                return result;
            }
        }

        private void UserLoggedIn( LoginSession session ) {
            lock ( this.SyncRoot ) {
                // The Released handler removes the session when the session itself is released.
                session.Released += new EventHandler( session_Released );
                // Keyed by SessionId; logging in again with the same ID replaces the entry.
                this.activeSessions[session.SessionId] = session;
            }
        }

        private void UserLoggedOut( LoginSession session ) {
            lock ( this.SyncRoot ) {
                this.activeSessions.Remove( session.SessionId );
                this.cachedAccessTokens.Remove( session.SessionId );
            }
        }

        private static object CallLoginCurrentUser( IUserManagerWithAuthentication uma, string name,
            string newPassword ) {
            LoginSession session = uma.LoginCurrentUser( name, newPassword );
            if ( session != null ) {
                // Ownership is taken inside the authenticated call, before the session returns to
                // the caller.
                session.TakeOwnership();
            }
            return session;
        }

        private static object CallCreateSignature( IUserManagerWithAuthentication uma, string name,
            string newPassword ) {
            return uma.CreateSignature( name );
        }

        private static object CallSetUserPassword( IUserManagerWithAuthentication uma, string name,
            string newPassword ) {
            // newPassword is used only by this delegate; the others ignore it.
            uma.SetUserPassword( name, newPassword );
            return null;
        }

        /// <summary>
        /// Performs user authentication.
        /// </summary>
        /// <param name="name">The name of the user. This name must not contain spaces (if a domain name is specified it should be separated with '/')</param>
        /// <param name="password">The password of the user.</param>
        /// <param name="newPassword">The new password. If <c>null</c> no password is changed.</param>
        /// <returns>A login session if the login succeeds; otherwise, <c>null</c>.</returns>
        /// <remarks>
        /// It is not a security risk to pass the password in cleartext since the
        /// communication is done using secure marshalling that does not allow
        /// the password to be intercepted on the network. It is still better to use
        /// the secure string version provided in <see cref="UserLoginProxy"/>.
        /// </remarks>
        public static LoginSession LoginUser( UserManagerProxy um, string name, string password,
            string newPassword ) {
            // A null session is not registered, so nothing is recreated for it on reconnect.
            LoginSession session = (LoginSession)CallAuthenticationMethod(
                um, false, name, password, newPassword, new AuthenticationDelegate( CallLoginCurrentUser ) );
            if ( session != null ) {
                um.UserLoggedIn( session );
            }
            return session;
        }

        /// <summary>
        /// Starts a login session for the current user. This method is useful
        /// if you want to check whether or not a user already can log in
        /// automatically.
        /// </summary>
        /// <returns>A session if the user passes authentication; otherwise,
        /// <see langword="null"/>.</returns>
        /// <remarks>
        /// If this proxy object is not initialized with a
        /// <see cref="ServerConnectionInfo"/> that accepts the current windows
        /// identity as valid identity to the Active Directory, this method
        /// always fails. This method also fails in the Standalone client/server
        /// model, since there is no permanent user database available.
        /// </remarks>
        public static LoginSession LoginCurrentUser( UserManagerProxy um ) {
            // The Windows account name is used with a null password, so only integrated SSPI can
            // succeed.
            LoginSession session = (LoginSession)CallAuthenticationMethod( um, true,
                WindowsIdentity.GetCurrent().Name, null, null, new AuthenticationDelegate( CallLoginCurrentUser ) );
            if ( session != null ) {
                um.UserLoggedIn( session );
            }

            return session;
        }

        /// <summary>
        /// Creates a new signature.
        /// </summary>
        /// <param name="name">The name of the signing user.</param>
        /// <param name="password">The password of the signing user.</param>
        /// <returns>A new signature.</returns>
        public static Signature CreateSignature( UserManagerProxy um, string name,
            string password ) {
            // newPassword is null because signing does not change the password.
            return (Signature)CallAuthenticationMethod( um, false, name, password, null,
                new AuthenticationDelegate( CallCreateSignature ) );
        }

        /// <summary>
        /// Sets a new password for an user.
        /// </summary>
        /// <param name="userManager">The proxy.</param>
        /// <param name="loginName">The login name of the user.</param>
        /// <param name="password">The original password.</param>
        /// <param name="newPassword">The new password.</param>
        public static void SetUserPassword( UserManagerProxy userManager,
            string loginName, string password, string newPassword ) {
            CallAuthenticationMethod( userManager, false, loginName, password, newPassword,
                new AuthenticationDelegate( CallSetUserPassword ) );
        }

        /// <summary>
        /// Identifies the server represented by this proxy.
        /// </summary>
        public ServerId Id {
            get {
                // A no-security proxy reports ServerId.Empty.
                if ( this.ConnectionInfo == null ) {
                    return ServerId.Empty;
                } else {
                    return this.ConnectionInfo.ServerId;
                }
            }
        }

        /// <summary>
        /// Called when a new connection has been opened. Subclasses can init the connection here.
        /// </summary>
        protected override void InitNewConnection( MarshalByRefObject realObject ) {
            // Runs on every new connection, including reconnects after a lost one.
            IUserManager um = (IUserManager)realObject;

            // Registers for PropertyValueChanged events.
            um.PropertyValueChanged.Add( new PropertyValueChangedEventHandler( this.userManager_PropertyValueChanged ) );

            // Must recreate any existing login sessions in the new connection.
            SessionId[] activeSessionIds = new SessionId[this.activeSessions.Count];
            // The keys are copied first because the table is modified inside the loop.
            this.activeSessions.Keys.CopyTo( activeSessionIds, 0 );
            foreach ( SessionId sessionId in activeSessionIds ) {
                // Asks the new server to recreate each session under its old ID; sessions it
                // rejects are dropped.
                LoginSession session = um.CreateSession( sessionId );
                if ( session != null ) {
                    this.activeSessions[sessionId] = session;
                } else {
                    this.activeSessions.Remove( sessionId );
                }
            }
        }

        /// <summary>
        /// Gets the real user manager that this proxy is connected to.
        /// </summary>
        /// <param name="throwOnError">
        /// Indicates whether or not an exception will be thrown if unable to retrieve the real user manager.
        /// </param>
        protected IUserManager GetRealUserManager( bool throwOnError ) {
            return (IUserManager)this.GetRealObject( throwOnError );
        }

        /// <summary>
        /// The UserManager that this proxy is connected to.
        /// </summary>
        protected internal IUserManager RealUserManager {
            get {
                return (IUserManager)this.RealObject;
            }
        }

        internal IRightsManager RealRightsManager {
            get {
                return this.rightsManager.RealRightsManager;
            }
        }

        protected override void OnConnectionLost( EventArgs e ) {
            base.OnConnectionLost( e );
            // The rights manager shares the connection, so it is told about the loss too.
            this.rightsManager.NotifyConnectionLost();
        }

        /// <summary>
        /// The expected type of the server-object.
        /// </summary>
        protected override Type RealObjectType {
            get { return typeof( IUserManager ); }
        }

        #region Events

        private PropertyValueChangedEventDispatcher propertyValueChanged = new PropertyValueChangedEventDispatcher();

        /// <summary>
        /// Additional property value events are sent using this event.
        /// </summary>
        public PropertyValueChangedEventHandlerCollection PropertyValueChanged {
            get { return propertyValueChanged.Collection; }
        }

        /// <summary>
        /// Raises the <see cref="PropertyValueChanged"/> event.
        /// </summary>
        protected override void OnPropertyChanged( PropertyValueChangedEventArgs e ) {
            this.propertyValueChanged.Invoke( this, e );
        }

        #endregion

        #region IUserManager Members

        #region RightsManager property

        /// <summary>
        /// Indicates whether or not the security system is the disabled
        /// or active.
        /// </summary>
        public bool NoSecurity {
            get {
                // No security exactly when the proxy was created with a null connection info.
                return this.ConnectionInfo == null;
            }
        }

        /// <summary>
        /// Gets the rights manager managed by this
        /// manager. Clients can use it to modify the permission definitions.
        /// </summary>
        public IRightsManager RightsManager {
            get {
                return this.rightsManager;
            }
        }
        #endregion  

        #region ServerSecurityId property

        /// <summary>
        /// The root security object id.
        /// </summary>
        public AcoId ServerSecurityId {
            get {
                if ( this.rightsManager == null ) {
                    return AcoId.Empty;
                } else {
                    // Assumes RootObjectInfo is available; rightsManager is set in the constructor
                    // and never null afterwards.
                    return this.rightsManager.RootObjectInfo.Id;
                }
            }
        }
        #endregion

        #region User manager propeties

        #region RootName property

        public string RootName {
            get {
                return (string)this.GetProperty( "RootName" );
            }
            set {
                this.SetProperty( "RootName", value );
            }
        }

        #endregion

        #region AllowAutomaticLogin property

        public bool AllowAutomaticLogin {
            get {
                return (bool)this.GetProperty( "AllowAutomaticLogin" );
            }
            set {
                this.SetProperty( "AllowAutomaticLogin", value );
            }
        }
        #endregion

        #region AllowAllActiveDirectoryUsers property

        /// <summary>
        /// Indicates whether users are allowed to login if they are member of the Active Directory,
        /// but are not registered in the Framework.
        /// </summary>
        /// <remarks>
        /// If this option enabled, users have the same rights as the "Everyone" group.
        /// </remarks>
        public bool AllowAllActiveDirectoryUsers {
            get {
                return (bool)this.GetProperty( "AllowAllActiveDirectoryUsers" );
            }
            set {
                this.SetProperty( "AllowAllActiveDirectoryUsers", value );
            }
        }
        #endregion

        #region AllowEmptySignatureComments property

        /// <summary>
        /// Gets or sets a property value indicating whether or not it is allowed to
        /// sign electronically without entering a comment.
        /// </summary>
        /// <remarks>
        /// <para>
        /// When this property is true, comments are optional.
        /// </para>
        /// </remarks>
        public bool AllowEmptySignatureComments {
            get {
                return (bool)this.GetProperty( "AllowEmptySignatureComments" );
            }
            set {
                this.SetProperty( "AllowEmptySignatureComments", value );
            }
        }
        #endregion

        #region EnableAuditTrails property

        /// <summary>
        /// Gets or sets a property value indicating whether or not audit trails
        /// are enabled.
        /// </summary>
        /// <remarks>
        /// <para>
        /// When this property is <see langword="true"/>, the server will
        /// create records in its audit trail database consisting of
        /// all parameters and results that have been assigned, along
        /// with the login name of the user that did it; the time of
        /// the assignment; the IP address; the hostname (redundantly); 
        /// and an action description,
        /// which will either be "load" (a value was retrieved from the database
        /// and assigned to a parameter or result) or "configure" (a value was
        /// specified explicitly through a client call).
        /// </para>
        /// <para>
        /// The server will also record when users log in and out, successfully
        /// or otherwise, and when the security configuration is changed.
        /// </para>
        /// </remarks>
        public bool EnableAuditTrails {
            get {
                return (bool)this.GetProperty( "EnableAuditTrails" );
            }
            set {
                this.SetProperty( "EnableAuditTrails", value );
            }
        }
        #endregion

        #region LockoutAccounts property

        /// <summary>
        /// Gets or sets a property value indicating whether or not accounts are
        /// locked if password errors occur.
        /// </summary>
        public bool LockoutAccounts {
            get {
                return (bool)this.GetProperty( "LockoutAccounts" );
            }
            set {
                this.SetProperty( "LockoutAccounts", value );
            }
        }
        #endregion

        #region MaxFailedLogins property

        /// <summary>
        /// Gets or sets the maximum number of failed logins allowed before the account
        /// is suspended.
        /// </summary>
        public int MaxFailedLogins {
            get {
                return (int)this.GetProperty( "MaxFailedLogins" );
            }
            set {
                this.SetProperty( "MaxFailedLogins", value );
            }
        }
        #endregion

        #region AutoSuspendLogin property

        /// <summary>
        /// Gets or sets a value indicating whether current account should
        /// be sarting automatic login after a suspend.
        /// </summary>
        public bool AutoSuspendLogin {
            get {
                return (bool)this.GetProperty( "AutoSuspendLogin" );
            }
            set {
                this.SetProperty( "AutoSuspendLogin", value );
            }
        }
        #endregion

        #region SuspendTimeout property

        /// <summary>
        /// Gets or sets the suspend timeout (in minutes).
        /// </summary>
        public int SuspendTimeout {
            get {
                return (int)this.GetProperty( "SuspendTimeout" );
            }
            set {
                this.SetProperty( "SuspendTimeout", value );
            }
        }
        #endregion

        #region UseActiveDirectory property

        /// <summary>
        /// Gets or sets a property value indicating whether or not the security system is based on
        /// Active Directory user groups.
        /// </summary>
        public bool UseActiveDirectory {
            get {
                return (bool)this.GetProperty( "UseActiveDirectory" );
            }
        }
        #endregion

        #region CanUseActiveDirectory property

        /// <summary>
        /// Gets a value indicating whether or not this server is capable of using Active Directory.
        /// </summary>
        public bool CanUseActiveDirectory {
            get {
                return (bool)this.GetProperty( "CanUseActiveDirectory" );
            }
        }
        #endregion

        #region  void ConvertToActiveDirectory(UserId[] adminEntities, string defaultDomain)

        /// <summary>
        /// Conversion is only available on the server side; the proxy always throws.
        /// </summary>
        void IUserManager.ConvertToActiveDirectory( UserId[] adminEntities, string defaultDomain ) {
            throw new InvalidOperationException( "Cannot convert to active directory when using a proxy" );
        }
        #endregion

        #region  void ConvertFromActiveDirectory(string hashedCommonPassword, bool mustChangePassword)

        void IUserManager.ConvertFromActiveDirectory( string hashedCommonPassword,
            bool mustChangePassword ) {
            throw new InvalidOperationException( "Cannot convert from active directory when using a proxy" );
        }
        #endregion

        #region CanConvertActiveDirectory property

        /// <summary>
        /// Indicates whether the security system can be converted to using the Active Directory.
        /// </summary>
        public bool CanConvertActiveDirectory {
            // Always false, matching the two throwing conversion methods.
            get {
                return false;
            }
        }

        #endregion

        #region DefaultDomain property

        /// <summary>
        /// Gets or sets a property value indicating the default domain name.
        /// </summary>
        public string DefaultDomain {
            get {
                return (string)this.GetProperty( "DefaultDomain" );
            }
            set {
                this.SetProperty( "DefaultDomain", value );
            }
        }
        #endregion

        #region EnablePasswordAging property

        /// <summary>
        /// Gets or sets a value indicating whether or not password aging is checked
        /// saved in password histories.
        /// </summary>
        public bool EnablePasswordAging {
            get {
                return (bool)this.GetProperty( "EnablePasswordAging" );
            }
            set {
                this.SetProperty( "EnablePasswordAging", value );
            }
        }
        #endregion

        #region MaxPasswordAge property

        /// <summary>
        /// Gets or sets the maximum age allowed for passwords if age is checked.
        /// </summary>
        public int MaxPasswordAge {
            get {
                return (int)this.GetProperty( "MaxPasswordAge" );
            }
            set {
                this.SetProperty( "MaxPasswordAge", value );
            }
        }
        #endregion

        #region MinPasswordLength property

        /// <summary>
        /// Gets or sets a value indicating whether or not minimum length is checked
        /// when entering new passwords.
        /// </summary>
        public bool EnableMinPasswordLength {
            get {
                return (bool)this.GetProperty( "EnableMinPasswordLength" );
            }
            set {
                this.SetProperty( "EnableMinPasswordLength", value );
            }
        }

        /// <summary>
        /// Gets or sets the minimum length for new passwords if required.
        /// </summary>
        public int MinPasswordLength {
            get {
                return (int)this.GetProperty( "MinPasswordLength" );
            }
            set {
                this.SetProperty( "MinPasswordLength", value );
            }
        }
        #endregion

        #region EnablePasswordHistory property

        /// <summary>
        /// Gets or sets a value indicating whether or not password histories is enabled.
        /// </summary>
        public bool EnablePasswordHistory {
            get {
                return (bool)this.GetProperty( "EnablePasswordHistory" );
            }
            set {
                this.SetProperty( "EnablePasswordHistory", value );
            }
        }

        /// <summary>
        /// Gets or sets the number of old passwords that should be remembered
        /// when history checking is enabled.
        /// </summary>
        public int RememberedPasswordCount {
            get {
                return (int)this.GetProperty( "RememberedPasswordCount" );
            }
            set {
                this.SetProperty( "RememberedPasswordCount", value );
            }
        }
        #endregion

        #region ExperimentSigning property

        /// <summary>
        /// Indicates information that should be signed when experiments are performed.
        /// </summary>
        public ExperimentSigning ExperimentSigning {
            get {
                return (ExperimentSigning)this.GetProperty( "ExperimentSigning" );
            }
            set {
                this.SetProperty( "ExperimentSigning", value );
            }
        }
        #endregion

        #region ResultsDbConnectionInfo property

        /// <summary>
        /// Gets or sets the connection information for a Lab Assistant Results database 
        /// server used by this UserManager to store audit trail information.
        /// </summary>
        public ServerConnectionInfo ResultsDbConnectionInfo {
            get {
                return (ServerConnectionInfo)this.GetProperty( "ResultsDbConnectionInfo" );
            }
            set {
                this.SetProperty( "ResultsDbConnectionInfo", value );
            }
        }
        #endregion
        #endregion

        #region User management

        /// <summary>
        /// Adds a new user.
        /// </summary>
        /// <param name="userInfo">
        /// The description of the user.
        /// </param>
        /// <param name="initialPassword">
        /// The initial password.
        /// </param>
        /// <param name="passwordOptions">
        /// Password options for the user.
        /// </param>
        public void AddUser( UserInfo userInfo, string initialPassword,
            PasswordOptions passwordOptions ) {
            try {
                this.RealUserManager.AddUser( userInfo, initialPassword, passwordOptions );
            } catch ( Exception e ) {
                // AssignFailed converts the exception; methods here return only if it does not
                // throw.
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Modifies the information associated with an user.
        /// </summary>
        /// <param name="userInfo">
        /// The new information.
        /// </param>
        public void ModifyUser( UserInfo userInfo ) {
            try {
                this.RealUserManager.ModifyUser( userInfo );
                // The cache is flushed only after the server accepts the change; on failure the
                // old entry stays.
                this.FlushCachedUserInfo( userInfo.UserId );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        public void AddActiveDirectoryUser( UserId userId ) {
            try {
                this.RealUserManager.AddActiveDirectoryUser( userId );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Changes a user's active flag.
        /// </summary>
        /// <param name="userId">
        /// The identity of the user.
        /// </param>
        /// <param name="active">
        /// <see langword="true"/> if the user should
        /// be able to log in; <see langword="false"/> if the user's account
        /// should be suspended.
        /// </param>
        public void SetUserActive( UserId userId, bool active ) {
            try {
                this.RealUserManager.SetUserActive( userId, active );
                this.FlushCachedUserInfo( userId );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Changes a user's lockout flag.
        /// </summary>
        /// <param name="userId">
        /// The identity of the user.
        /// </param>
        /// <param name="lockedOut">
        /// <see langword="true"/> to suspend account.
        /// </param>
        public void SetUserLockedOut( UserId userId, bool lockedOut ) {
            try {
                this.RealUserManager.SetUserLockedOut( userId, lockedOut );
                this.FlushCachedUserInfo( userId );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Resets an user's password without supplying the old password.
        /// </summary>
        /// <param name="userId">
        /// The ID of the user.
        /// </param>
        /// <param name="newPassword">
        /// The new password.
        /// </param>
        /// <param name="passwordOptions">
        /// Password options.
        /// </param>
        public void ResetUserPassword( UserId userId, string newPassword, PasswordOptions passwordOptions ) {
            try {
                this.RealUserManager.ResetUserPassword( userId, newPassword, passwordOptions );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Gets the password options from an user.
        /// </summary>
        /// <param name="userId">
        /// The ID of the user.
        /// </param>
        /// <returns>
        /// The options.
        /// </returns>
        public PasswordOptions GetPasswordOptions( UserId userId ) {
            try {
                return this.RealUserManager.GetPasswordOptions( userId );
            } catch ( Exception e ) {
                // The null return is reached only if RetrieveFailed does not throw.
                this.RetrieveFailed( e );

                // Dummy return to silence the compiler
                return null;
            }
        }

        /// <summary>
        /// Sets the password options from an user.
        /// </summary>
        /// <param name="userId">
        /// The ID of the user.
        /// </param>
        /// <param name="passwordOptions">
        /// The new options.
        /// </param>
        public void SetPasswordOptions( UserId userId, PasswordOptions passwordOptions ) {
            try {
                this.RealUserManager.SetPasswordOptions( userId, passwordOptions );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        private void FlushCachedUserInfo( UserId userId ) {
            lock ( this.SyncRoot ) {
                // Both caches are keyed by UserId and hold separate copies of the same entity.
                this.cachedUserInfos.Remove( userId );
                this.cachedEntityInfos.Remove( userId );
            }
        }

        /// <summary>
        /// Gets an user description.
        /// </summary>
        /// <param name="userId">
        /// The ID of the user.
        /// </param>
        /// <returns>
        /// A read-only description of the user, or <see langword="null"/> if the user
        /// is not known by the system.
        /// </returns>
        public UserInfo GetUserInfo( UserId userId ) {
            lock ( this.SyncRoot ) {
                // A null cached value looks like a miss, so unknown users are fetched from the
                // server every time.
                UserInfo userInfo = (UserInfo)this.cachedUserInfos[userId];
                if ( userInfo == null ) {
                    try {
                        userInfo = this.RealUserManager.GetUserInfo( userId );
                        // A null result is stored too, but it still reads as a miss next time.
                        this.cachedUserInfos[userId] = userInfo;
                    } catch ( Exception e ) {
                        this.RetrieveFailed( e );
                    }
                }

                return userInfo;
            }
        }

        /// <summary>
        /// Retrieves a list of all registered users.
        /// </summary>
        /// <param name="onlyActive">
        /// <see langword="true"/> if only active users, i.e. users that are permitted to log in, are requested;
        /// <see langword="false"/> if all registered users are requested.
        /// </param>
        /// <returns>
        /// A list of
        /// all users.
        /// </returns>
        /// <remarks>
        /// The array will contain one entry (DomainEntityInfo) for each user
        /// in the database, unless a non-null value is passed for the <paramref name="onlyActive"/>,
        /// in which case only users with a matching active flag will be included.
        /// </remarks>
        public DomainEntityInfo[] GetAllRegisteredUsers( bool onlyActive ) {
            try {
                return this.RealUserManager.GetAllRegisteredUsers( onlyActive );
            } catch ( Exception e ) {
                this.RetrieveFailed( e );

                // Dummy return to silence the compiler
                return null;
            }
        }

        /// <summary>
        /// Gets an domain entity description.
        /// </summary>
        /// <param name="entityId">
        /// The ID of the user or group.
        /// </param>
        /// <returns>
        /// A read-only description of the user or group, or <see langword="null"/> if the entity
        /// not known by the system.
        /// </returns>
        public DomainEntityInfo GetDomainEntityInfo( UserId entityId ) {
            lock ( this.SyncRoot ) {
                // Same caching rule as GetUserInfo; group changes do not flush this cache.
                DomainEntityInfo userInfo = (DomainEntityInfo)this.cachedEntityInfos[entityId];
                if ( userInfo == null ) {
                    try {
                        userInfo = this.RealUserManager.GetDomainEntityInfo( entityId );
                        this.cachedEntityInfos[entityId] = userInfo;
                    } catch ( Exception e ) {
                        this.RetrieveFailed( e );
                    }
                }

                return userInfo;
            }
        }

        /// <summary>
        /// Gets an user description for a logged in user.
        /// </summary>
        /// <param name="sessionId">
        /// Indicates from which user info to get, or <see langword="null"/> to get current user
        /// info.
        /// </param>
        /// <returns>
        /// A read-only description of the user, or <see langword="null"/> to get info about current user.
        /// </returns>
        /// <remarks>
        /// This will always return <see langword="null"/> unless security has been enabled
        /// and the user has logged in.
        /// </remarks>
        public UserInfo GetUserInfoFromSession( SessionId sessionId ) {
            // A null token (no security, timed out or unknown session) gives a null user info.
            AccessToken token = GetAccessToken( sessionId );
            if ( token != null ) {
                return GetUserInfo( token.UserId );
            }

            return null;
        }

        /// <summary>
        /// Validates the existence of a user or group. The method throws
        /// an exception if the user or group is not found (or the specified
        /// <paramref name="entityId"/> is <see cref="UserId.Empty">UserId.Empty</see>)
        /// if the <paramref name="throwOnError"/> argument is <see langword="true"/>;
        /// otherwise, <see langword="false"/> is returned.
        /// </summary>
        /// <param name="entityId">
        /// The identity of the entity.
        /// </param>
        /// <param name="throwOnError">
        /// Indicates how to handle errors (unknown ID).
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the entity is known; <see langword="false"/> if
        /// <paramref name="throwOnError"/> is <see langword="false"/> and the entity is not known.
        /// </returns>
        public bool ValidateEntity( UserId entityId, bool throwOnError ) {
            try {
                return this.RealUserManager.ValidateEntity( entityId, throwOnError );
            } catch ( ArgumentException ) {
                throw;
            } catch ( Exception e ) {
                this.AssignFailed( e );

                // Dummy return to silence the compiler
                return false;
            }
        }

        public DomainEntityInfo[] SearchUsersAndGroups( string filter, SearchEntity searchEntities ) {
            try {
                return RealUserManager.SearchUsersAndGroups( filter, searchEntities );
            } catch ( Exception e ) {
                RetrieveFailed( e );
            }

            // Dummy return to silence the compiler
            return null;
        }

        #endregion

        #region Group management

        /// <summary>
        /// Add a group.
        /// </summary>
        /// <param name="groupName">
        /// The name of the group.
        /// </param>
        /// <param name="description">
        /// The description of the group.
        /// </param>
        /// <returns>
        /// The ID of the group.
        /// </returns>
        public UserId AddGroup( string groupName, string description ) {
            try {
                return this.RealUserManager.AddGroup( groupName, description );
            } catch ( Exception e ) {
                this.AssignFailed( e );

                // Dummy return to silence the compiler
                return UserId.Empty;
            }
        }

        /// <summary>
        /// Removes a group.
        /// </summary>
        public void RemoveGroup( UserId groupId ) {
            try {
                this.RealUserManager.RemoveGroup( groupId );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Gets all registered groups.
        /// </summary>
        /// <returns>
        /// A read-only description of each group in the system. Note that for large systems
        /// this function call may be costly.
        /// </returns>
        public DomainEntityInfo[] GetAllRegisteredGroups() {
            try {
                return this.RealUserManager.GetAllRegisteredGroups();
            } catch ( Exception e ) {
                this.RetrieveFailed( e );

                // Dummy return to silence the compiler
                return null;
            }
        }

        /// <summary>
        /// Sets the basic group information.
        /// </summary>
        /// <param name="groupId">
        /// The ID of the group.
        /// </param>
        /// <param name="groupName">
        /// The new name.
        /// </param>
        /// <param name="description">
        /// The new description.
        /// </param>
        public void SetGroupInfo( UserId groupId, string groupName, string description ) {
            try {
                this.RealUserManager.SetGroupInfo( groupId, groupName, description );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Sets all group members.
        /// </summary>
        /// <param name="groupId">
        /// The ID of the group.
        /// </param>
        /// <param name="members">
        /// A list of users which are assigned to the group.
        /// </param>
        /// <remarks>
        /// This operation cannot preset members of a predefined group.
        /// </remarks>
        public void SetGroupMembers( UserId groupId, UserId[] members ) {
            try {
                this.RealUserManager.SetGroupMembers( groupId, members );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Adds new members to a group.
        /// </summary>
        /// <param name="groupId">
        /// The ID of the group.
        /// </param>
        /// <param name="newMembers">
        /// A list of users which are to be added to the group.
        /// </param>
        /// <remarks>
        /// This operation cannot preset members of a predefined group.
        /// </remarks>
        public void AddGroupMembers( UserId groupId, UserId[] newMembers ) {
            try {
                this.RealUserManager.AddGroupMembers( groupId, newMembers );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Remove members from a group.
        /// </summary>
        /// <param name="groupId">
        /// The ID of the group.
        /// </param>
        /// <param name="removeMembers">
        /// An array of members to remove. All other users are left unmodified.
        /// </param>
        public void RemoveGroupMembers( UserId groupId, UserId[] removeMembers ) {
            try {
                this.RealUserManager.RemoveGroupMembers( groupId, removeMembers );
            } catch ( Exception e ) {
                this.AssignFailed( e );
            }
        }

        /// <summary>
        /// Gets group members.
        /// </summary>
        /// <param name="groupId">
        /// The ID of the group.
        /// </param>
        /// <returns>
        /// A read-only description of all the group members (which may include users as well
        /// as subgroups).
        /// </returns>
        public DomainEntityInfo[] GetGroupMembers( UserId groupId ) {
            try {
                return this.RealUserManager.GetGroupMembers( groupId );
            } catch ( Exception e ) {
                this.RetrieveFailed( e );

                // Dummy return to silence the compiler
                return null;
            }
        }

        /// <summary>
        /// Gets memberships of a given entity.
        /// </summary>
        /// <param name="entityId">
        /// The ID of the users or group. All groups which are the
        /// direct parent of the given entity are returned.
        /// </param>
        /// <returns>
        /// A read-only description of all direct outer group types.
        /// </returns>
        /// <remarks>
        /// To ascertain whether or not a user is a member of a group
        /// (possibly indirectly through one of its parents)
        /// use the <see cref="ValidateEntity">ValidateEntity</see>
        /// method.
        /// </remarks>
        public DomainEntityInfo[] GetGroupMemberships( UserId entityId ) {
            try {
                return this.RealUserManager.GetGroupMemberships( entityId );
            } catch ( Exception e ) {
                this.RetrieveFailed( e );

                // Dummy return to silence the compiler
                return null;
            }
        }

        #endregion

        #region Signature functions

        /// <summary>
        /// Validates a signature.
        /// </summary>
        /// <returns>
        /// Indicates whether or not the validation succeeds.
        /// </returns>
        public bool ValidateSignature( Signature signature ) {
            try {
                return this.RealUserManager.ValidateSignature( signature );
            } catch ( Exception e ) {
                this.RetrieveFailed( e );

                // Dummy return to silence compiler
                return false;
            }
        }

        #endregion

        #region Login client function

        /// <summary>
        /// Creates a new login session with a specified ID, if the ID
        /// is unused.
        /// </summary>
        /// <param name="sessionId">
        /// A login ID.
        /// </param>
        /// <returns>
        /// An login object, or <see langword="null"/> if the ID is already in use.
        /// </returns>
        public LoginSession CreateSession( SessionId sessionId ) {
            try {
                return this.RealUserManager.CreateSession( sessionId );
            } catch ( Exception e ) {
                RetrieveFailed( e );

                // Dummy return to silence the compiler
                return null;
            }
        }

        /// <summary>
        /// Creates a new session that persists between instances of the client application.
        /// </summary>
        public LoginSession CreatePersistentSession( SessionId sessionId ) {
            // No server exists in the no-security mode, so there is no persistent session.
            if ( this.NoSecurity ) {
                return null;
            } else {
                try {
                    return this.RealUserManager.CreatePersistentSession( sessionId );
                } catch ( Exception e ) {
                    RetrieveFailed( e );

                    // Dummy return to silence the compiler
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the access token associated with a particular session.
        /// </summary>
        /// <returns><see langword="null"/> if the login timed out.</returns>
        public AccessToken GetAccessToken( SessionId sessionId ) {
            lock ( SyncRoot ) {
                if ( this.NoSecurity )
                    return null;

                AccessToken token = this.cachedAccessTokens[sessionId] as AccessToken;
                if ( token == null ) {
                    try {
                        token = this.RealUserManager.GetAccessToken( sessionId );
                        if ( token != null ) {
                            // Tokens are cached until their session is released through this proxy;
                            // a token that later times out on the server is still returned from here.
                            this.cachedAccessTokens[sessionId] = token;
                        }
                    } catch ( Exception e ) {
                        RetrieveFailed( e );
                    }
                }
                return token;
            }
        }

        #endregion

        #endregion

        private void userManager_PropertyValueChanged( object sender, PropertyValueChangedEventArgs e ) {
            // Server pushes keep the cached properties up to date without polling.
            this.UpdateCachedProperty( e.Name, e.Value );
        }

        private void session_Released( object sender, EventArgs e ) {
            this.UserLoggedOut( (LoginSession)sender );
        }

        private sealed class CachedUserManager {
            /// <summary>
            /// Stored for identification only; lookups compare by connection info.
            /// </summary>
            internal ServerId userManagerId;
            internal ServerConnectionInfo userManagerConnectionInfo;
            internal UserManagerProxy userManager;

            internal CachedUserManager( ServerId userManagerId, ServerConnectionInfo userManagerConnectionInfo, UserManagerProxy userManager ) {
                this.userManagerId = userManagerId;
                this.userManagerConnectionInfo = userManagerConnectionInfo;
                this.userManager = userManager;
            }
        }

    }
}
