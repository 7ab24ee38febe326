/*
 * Starts the results database server, keeping everything in process-wide static state. Init starts
 * a background thread and waits up to ten seconds for it to signal. That thread retries database
 * verification, then brings up remoting, the user manager connection, the database object, and the
 * service and ping registrations. Security registration happens in CheckConnect, which runs once
 * at startup and again on each user manager Connected event. A /U override parsed by GetArguments
 * only takes effect if it is in place before the background thread reads
 * UserManagerConnectionInfo.
 */
namespace GaltaVan.LabAssistant.ResultsDb
{
	using System;
	using System.Threading;
	using System.ComponentModel;
	
	using GaltaVan.Util;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.ResultsCommon;
	using GaltaVan.LabAssistant.Security;
	using GaltaVan.LabAssistant.PingServer;
	using IP=GaltaVan.LabAssistant.Core.NetworkSettings;
	
	using Xceed.Zip;
	
	public class ResultsDbBase
	{
		/// <summary>
		/// Used both as the lock and as the Wait/PulseAll handshake object between Init and the
		/// background thread.
		/// </summary>
		private static Object initMonitor=new Object();
		/// <summary>
		/// Assigned only at the end of a successful background init; Init treats a non-null value
		/// as a server that is already up.
		/// </summary>
		private static Database db;
		/// <summary>
		/// Checked by the verification retry loop; once true, the loop ends after its current pass.
		/// </summary>
		private static bool stopped = false; // Set this to true to stop the application
		private static bool hasOverriddenUserManagerConnection = false;
		private static ServerConnectionInfo overriddenUserManagerConnection;
		private static AcquiredResource pingServerReg;

		readonly static string ResultsDbRightsCategory = LabAssistantResources.GetDefaultString("resultsDbRights");


		/// <summary>
		/// Latches to true once the user manager is seen connected or running without security, and
		/// nothing here resets it.
		/// </summary>
		private static bool securityServerInitialized = false;

		private static void RegisterStandardPermissions()
		{
			PermissionInfo[] permissions = new PermissionInfo[]{
					new PermissionInfo(ResultsDbRights.CreateProject,LabAssistantResources.GetDefaultString("createProject"),ResultsDbRightsCategory), 
					new PermissionInfo(ResultsDbRights.Delete,LabAssistantResources.GetDefaultString("delete"), ResultsDbRightsCategory), 
					new PermissionInfo(ResultsDbRights.DeleteChildren,LabAssistantResources.GetDefaultString("deleteChildren"),ResultsDbRightsCategory), 
					new PermissionInfo(ResultsDbRights.DeletePermanently,LabAssistantResources.GetDefaultString("deletePermanently"),ResultsDbRightsCategory), 
					new PermissionInfo(ResultsDbRights.DeleteChildrenPermanently,LabAssistantResources.GetDefaultString("deleteChildrenPermanently"),ResultsDbRightsCategory), 
					new PermissionInfo(ResultsDbRights.Move,LabAssistantResources.GetDefaultString("move"),ResultsDbRightsCategory), 
					new PermissionInfo(ResultsDbRights.Read,LabAssistantResources.GetDefaultString("read"),ResultsDbRightsCategory), 
					new PermissionInfo(ResultsDbRights.Write,LabAssistantResources.GetDefaultString("write"),ResultsDbRightsCategory) 
			};

			RightsManagerProxy.Current.RegisterPermissions(permissions);

			EntityRole administratorRole = new EntityRole(StandardRoles.Administrator,
				new PermissionId[]
					{ResultsDbRights.CreateProject,
						 ResultsDbRights.Delete,
						 ResultsDbRights.DeleteChildren,
						 ResultsDbRights.DeletePermanently,
						 ResultsDbRights.DeleteChildrenPermanently,
						 ResultsDbRights.Move,
						 ResultsDbRights.Read,
						 ResultsDbRights.Write});

			// Users get six of the eight registered rights; both permanent-delete rights are left
			// to administrators.
			EntityRole userRole = new EntityRole(StandardRoles.User,
				new PermissionId[] {ResultsDbRights.CreateProject,	ResultsDbRights.Delete,
									   ResultsDbRights.DeleteChildren,
									   ResultsDbRights.Move,ResultsDbRights.Read,
									   ResultsDbRights.Write});

			RightsManagerProxy.Current.RegisterRoles(administratorRole,userRole);
		}

		private static void RegisterAuditCategories()
		{
			AuditManager.Current.RegisterAuditCategory(new AuditCategory("Results database",ResultsDbAuditCategoryIds.Standard));
		}

		#region Startup Arguments

		/// <summary>
		/// Only '/'-prefixed arguments other than /noreg are examined, and the character after the
		/// slash picks the option; only 'U' is handled. Substring(2) strips "/U", and the rest is
		/// parsed with the security server's default remoting port passed as the default. A parse
		/// failure prints the message and leaves any earlier override as it was, and a later valid
		/// /U replaces an earlier one.
		/// </summary>
		public static void GetArguments(string[] args)
		{
			for ( int i = 0 ; i < args.Length; i ++)
			{
				if( args[i] != "/noreg" && args[i][0]=='/')
				{
					string argument;
					char arg = args[i][1];
					switch(arg)
					{
						case 'U':
							argument=args[i];
							try
							{
								overriddenUserManagerConnection=ServerConnectionRegistryUtil.ParseServerConnectionInfoExArg(argument.Substring(2),SecurityServerDefaultSettings.DefaultRemotingPort);
								hasOverriddenUserManagerConnection=true;
							}
							catch (Exception ex)
							{
                                Console.WriteLine(ex.Message);
                            }
							break;
					}
				}
			}
		}

		public static ServerConnectionInfo UserManagerConnectionInfo
		{
			get 
			{ 
				if(hasOverriddenUserManagerConnection) 
					return overriddenUserManagerConnection;
				else
					return DatabaseSettings.UserManagerConnectionInfo;
			}
		}

		#endregion

		public static void Init()
		{
			if( db != null ) 
				throw new InvalidOperationException("Cannot initialize ResultsDb server more than once.");

			Licenser.LicenseKey=@"<XCEED_ZIP_LICENSE_KEY>";

			LabAssistantCore.Init(ApplicationType.ResultsDbServer,
                new AuditLogger("$Standard.Program.ResultsDb", DatabaseSettings.DbAcoId.ToGuid(), ObjectIdType.ResultsDbServer, StandardAuditCategoryIds.Program),
                new AuditLogger("$Security.Program.ResultsDb", DatabaseSettings.DbAcoId.ToGuid(), ObjectIdType.ResultsDbServer, StandardAuditCategoryIds.Security));

			
			// The lock is taken before the thread starts, and the thread's PulseAll needs the same
			// lock. So the signal cannot fire before Monitor.Wait releases the lock, and it is not
			// lost.
			lock(ResultsDbBase.initMonitor)
			{
                new ThreadEx(PerformBackgroundInit).Start();
				// On timeout Init only logs a warning and returns, while the background thread
				// keeps retrying.
				if (!Monitor.Wait( ResultsDbBase.initMonitor, 10000)) 
				{
					LabAssistantCore.StandardLogger.Warn("Results database has failed to initialize in 10 seconds. Make sure that the SQL Server is running.");
                }

			}
		}

		public static void PerformBackgroundInit()
		{
			string constr= DatabaseSettings.DbConnectionString;
			DatabaseConnector.DatabaseDriver dbdriver = DatabaseSettings.DbDriver;
			
			DatabaseConnector dbcon=new DatabaseConnector(dbdriver,constr);
			DatabaseVerifier verifier=new DatabaseVerifier(dbcon);
			bool verified = false;
						
			// Retries once a second until the schema is verified or created. Non-fatal errors are
			// swallowed and retried; fatal ones are reported and rethrown, which ends the thread.
			do
			{

				try
				{
					verifier.VerifyAndCreate();
					verified = true;
					break;
				}
				catch( Exception ex )
				{
					if( ExceptionManager.IsFatalException(ex) )
					{
						ExceptionManager.UnexpectedException(ex);
						throw ex;
					}
				}
				Thread.Sleep(1000);
			}
			while( !stopped);
			// Reached only when stopped ended the loop. Init is still signalled so it stops
			// waiting, but nothing else is started and db stays null.
			if( !verified )
			{
				lock(ResultsDbBase.initMonitor)
				{
					Monitor.PulseAll(initMonitor);
					return;
				}
			}

			LabAssistantCore.InitRemotingServer(DatabaseSettings.DbRemotingPort);
			GaltaVan.DataSets.PrimitiveTypes.registerTypes();
			
			ServerConnectionInfo.InitLocalServerConnectionInfo( new GaltaVan.LabAssistant.Security.TcpServerConnectionInfo(
				"Results Database",
				DatabaseSettings.DbServerId,NetworkSettings.GetLocalIpAddress(),
				DatabaseSettings.DbRemotingPort ));
            // Read here, so a /U override has to be parsed before this point.
            ServerConnectionInfo userManagerConn = UserManagerConnectionInfo;
			UserManagerProxy.InitCurrent(userManagerConn);
			
			db=new Database(dbcon);
		
			ResultsDatabaseServiceProvider.Init(db);

			string serviceDisplayName=ServiceProvider.CreateDefaultDisplayName("Results database - {0}");
			ResultsDatabaseServiceProvider.DisplayName=ServiceProvider.CreateDefaultDisplayName(serviceDisplayName);
			
			// The returned registration is kept so Cleanup can release it.
			pingServerReg=PingServer.PersistentlyRegisterServiceProvider(DatabaseSettings.DbRemotingPort);

			// Subscribed before the first CheckConnect, so a connection made later still triggers
			// security registration.
			UserManagerProxy.Current.Connected+=new EventHandler(Current_Connected);
			
			CheckConnect();
            

			
			lock( ResultsDbBase.initMonitor )
			{
				Monitor.PulseAll(initMonitor);
			}

			
		}


		/// <summary>
		/// Registers the database as an access-controlled object, along with its audit category,
		/// permissions and roles. This only happens when the user manager is connected, security is
		/// on, and the user manager names this local server as its results database. It runs again
		/// on every Connected event, so these registrations repeat after each reconnect.
		/// </summary>
		static void CheckConnect()
		{

			UserManagerProxy mgr= UserManagerProxy.Current;
			if( mgr.IsConnected && !mgr.NoSecurity )
			{
				ServerConnectionInfo usermgrInfo=UserManagerProxy.Current.ResultsDbConnectionInfo;
				if(usermgrInfo!=null && usermgrInfo.ServerId==ServerConnectionInfo.Local.ServerId)
				{
					RightsManagerProxy.Current.RegisterObject(new AcoInfo(DatabaseSettings.DbAcoId,AcoId.Empty,
				                     "Results Database",StandardRights.ResultsDbProject,
						StandardAcoTypeIds.ResultsDb,100,false));
					RegisterAuditCategories();
					RegisterStandardPermissions();
					
				}
				
			}

			if( !securityServerInitialized )
			{
				UserManagerProxy mgr2= UserManagerProxy.Current;
				if( mgr2.IsConnected || mgr2.NoSecurity )
					securityServerInitialized=true;
			}
			

		}

			

		public static void Cleanup()
		{
			if( pingServerReg!=null )
			{
				pingServerReg.Release();
			}

			// Only the verification loop reads this flag; a thread already past that loop carries
			// on with its startup.
			stopped=true;
		}

		private static void Current_Connected(object sender, System.EventArgs e)
		{
			CheckConnect();
		}

	}
}
