/*
 * Starts and stops the security server process. GetArguments reads command-line switches before
 * start-up. A results database connection given there overrides the stored settings until a new
 * value is assigned through ResultsDbConnectionInfo. Init brings up core services and the remoting
 * channel, installs the SSPI and ZPA key providers on it, and starts the user manager and audit
 * loggers. It then publishes the service provider, registers the standard permissions and roles,
 * and registers with the ping server; ShutDown releases that registration and stops the user
 * manager.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using Belikov.GenuineChannels;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.GenuineTcp;
using Belikov.GenuineChannels.Security.ZeroProofAuthorization;
using Belikov.GenuineChannels.TransportContext;
using Belikov.GenuineChannels.Security.SSPI;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.PingServer;
using GaltaVan.LabAssistant.ResultsDb;
namespace GaltaVan.LabAssistant.Security
{
    public class SecurityServerBase
    {
        /// <summary>
        /// Set only when a /d switch parses, and cleared by the ResultsDbConnectionInfo setter. It
        /// decides whether overriddenResultsDbConnection is used.
        /// </summary>
        private static bool hasOverriddenResultsDbConnection;
        private static ServerConnectionInfo overriddenResultsDbConnection;
        
        private static readonly string GenericRightsCategory = 
            LabAssistantResources.GetDefaultString("genericRights");

        public static void RegisterStandardPermissions()
        {
            // Six permissions, all filed under the generic rights category; the role definitions
            // below refer to these same rights.
            PermissionInfo[] standardPermissions = new PermissionInfo[]
            {
                new PermissionInfo(
                    GenericRights.ViewPermissions,
                    LabAssistantResources.GetDefaultString("viewPermission"),
                    GenericRightsCategory),
                new PermissionInfo(
                    GenericRights.ChangePermissions,
                    LabAssistantResources.GetDefaultString("changePermission"),
                    GenericRightsCategory),
                new PermissionInfo(
                    GenericRights.ChangeSecuritySettings,
                    LabAssistantResources.GetDefaultString("changeSecuritySettings"),
                    GenericRightsCategory),
                new PermissionInfo(
                    UserManagerRights.ModifyUsers,
                    LabAssistantResources.GetDefaultString("modifyUsers"),
                    GenericRightsCategory),
                new PermissionInfo(
                    UserManagerRights.ResetPassword,
                    LabAssistantResources.GetDefaultString("resetPassword"),
                    GenericRightsCategory),
                new PermissionInfo(
                    ServerRights.Connect,
                    LabAssistantResources.GetDefaultString("connect"),
                    GenericRightsCategory)
            };

            RightsManagerImpl.Local.RegisterPermissions(standardPermissions);
        }

        public static void RegisterStandardRoles()
        {
            // Administrator holds all six standard permissions, while User can only view
            // permissions and connect.
            EntityRole[] standardRoles = new EntityRole[]
            {
                new EntityRole(StandardRoles.Administrator, "Administrator",
                               GenericRights.ViewPermissions,
                               GenericRights.ChangePermissions,
                               GenericRights.ChangeSecuritySettings,
                               UserManagerRights.ModifyUsers,
                               UserManagerRights.ResetPassword,
                               ServerRights.Connect
                    ),
                new EntityRole(StandardRoles.User, "User",
                               GenericRights.ViewPermissions,
                               ServerRights.Connect)
            };

            RightsManagerImpl.Local.RegisterRoles(standardRoles);
        }

        public static void GetArguments(string[] args)
        {
            for ( int i = 0; i < args.Length; i++ )
            {
                // Only the exact text "/noreg" matches; it turns off registry data retrieval in
                // the core settings.
                if ( args[i] == "/noreg" )
                {
                    LabAssistantCore.RetrieveRegistryData = false;
                }
                else if ( args[i][0] == '/' )
                {
                    // Only the second character selects the switch, so "/dserver" is handled as d.
                    // Other letters are ignored.
                    switch ( args[i][1] )
                    {
                        case 'd':
                            string s = args[i];
                            try  
                            {
                                // The text after "/d" is parsed as connection details, passing the
                                // database default remoting port. On a parse error the message
                                // goes to the console and any earlier override stays as it was.
                                overriddenResultsDbConnection = 
                                    ServerConnectionRegistryUtil.ParseServerConnectionInfoExArg(s.Substring(2), DatabaseDefaultSettings.DefaultRemotingPort);
                                hasOverriddenResultsDbConnection = true;
                            }
                            catch ( Exception ex )  
                            {
                                System.Console.WriteLine(ex.Message);
                            }
                            break;
                    }
                }
            }
        }

        internal static ServerConnectionInfo ResultsDbConnectionInfo
        {
            get
            {
                // The command-line connection wins while the flag is set; otherwise the stored
                // security server setting is used.
                return hasOverriddenResultsDbConnection ? 
                    overriddenResultsDbConnection : SecurityServerSettings.ResultsDbConnectionInfo;
            }
            set
            {
                // Assigning clears the command-line override, so the new value takes effect at
                // once through the getter.
                hasOverriddenResultsDbConnection = false;
                SecurityServerSettings.ResultsDbConnectionInfo = value;
            }
        }

        /// <summary>
        /// This is the initialization procedure for the Server. 
        /// It registers the services in Remoting.
        /// Call this method only once per application.
        /// </summary>
        public static void Init()
        {
            // first, initialize basic services
            LabAssistantCore.Init(ApplicationType.Server);
            
            // The remoting server is started on the security port first, and the "gtcp" channel is
            // then looked up. If it is missing, Init stops with InvalidOperationException.
            LabAssistantCore.InitRemotingServer(SecurityServerSettings.SecurityServerPort);
            GenuineTcpChannel channel = ChannelServices.GetChannel("gtcp") as GenuineTcpChannel;
            if ( channel == null )
            {
                throw new InvalidOperationException("Channels are not correctly configured for security");
            }

            ITransportContext context = channel.ITransportContext;
            // The SSPI key accepts the NTLM package, and the ZPA key uses cipher block chaining
            // with the authorization manager created by UserManagerImpl.
            context.IKeyStore.SetKey ("SSPI", new KeyProvider_SspiServer (0, SupportedSspiPackages.NTLM));

            context.IKeyStore.SetKey ("ZPA", 
                new KeyProvider_ZpaServer (ZpaFeatureFlags.CipherBlockChainingEncryption, UserManagerImpl.CreateAuthorizationManager()));

            ServerConnectionInfo.InitLocalServerConnectionInfo (new TcpServerConnectionInfo(
                "Lab Assistant Security Server",
                SecurityServerSettings.SecurityServerId, NetworkSettings.GetLocalIpAddress(),
                SecurityServerSettings.SecurityServerPort));
            
            // The audit loggers below are created after this call and attach to the rights
            // manager's root object, tagged with the program and security categories.
            UserManagerImpl.Init(LabAssistantCore.IsEmbedded);
            LabAssistantCore.InitLoggers(
                new AuditLogger("$Standard.Program", 
                    RightsManagerImpl.Local.RootObjectInfo.Id.ToGuid(), ObjectIdType.AclId, StandardAuditCategoryIds.Program),
                new AuditLogger("$Security.Program", 
                    RightsManagerImpl.Local.RootObjectInfo.Id.ToGuid(), ObjectIdType.AclId, StandardAuditCategoryIds.Security)
                                              );
            SecurityServerServiceProvider.Init();
            string userManagerDisplayName = ServiceProvider.CreateDefaultDisplayName("User manager - {0}");
            SecurityServerServiceProvider.DisplayName = 
                ServiceProvider.CreateDefaultDisplayName(userManagerDisplayName);
            // Permissions are registered before the roles that reference them.
            RegisterStandardPermissions();
            RegisterStandardRoles();

            // The registration handle is kept so ShutDown can release it.
            pingServerReg = PingServer.PingServer.PersistentlyRegisterServiceProvider(
                SecurityServerSettings.SecurityServerPort);
        }

        private static AcquiredResource pingServerReg;

        /// <summary>
        /// This stops the server.
        /// </summary>
        public static void ShutDown()
        {
            // The null check covers a shutdown when Init never reached the ping registration.
            if ( pingServerReg != null )
            {
                pingServerReg.Release();
            }
            UserManagerImpl.ShutDown();
        }


    }
}
