using System;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;

using Microsoft.Win32;
using System.Globalization;
using System.Threading;	using System.Text;

namespace GaltaVan.LabAssistant.ResultsDb {
	/// <summary>
	/// The DatabaseSettings class contains settings used by ResultsDb server.
	/// </summary>
	public sealed class DatabaseSettings {
		//Registry keys in the local machine are used for system wide settings
		const string BaseKey = @"Software\GaltaVan\LabAssistant\ResultsDb";
		const int DefaultRemotingPort = 4711;
		const string RelativePathTemporaryFiles	= @"Database\Temporary files";		const string ExtensionTemporaryFiles		= "tmp";

		static bool settingsRetrieved;

		DatabaseSettings(){}


		#region Database properties
		public static bool HasDbSettings{
			get{
				// All three values must be non-empty. DbUser and DbPassword are not checked here.
				return DbFilesRoot.Length > 0 && DbHost.Length > 0 && DbDatabaseName.Length > 0;
			}
		}
		public static string DbFilesRoot{
			get{
				return settings.Get("DbFilesRoot", "");
			}
			set{
				settings.Set("DbFilesRoot", value);
			}
		}
		public static string DbConnectionString{
			get{
				// For example "Data Source=h;Integrated Security=SSPI;Initial Catalog=d;"; without
				// integrated security the server's login is DbUser with DbPassword.
				string result = "Data Source="+DbHost+";";
				if(DbIntegratedSecurity){
					result += "Integrated Security=SSPI;";
				} else {
					result += "User ID="+DbUser+";Password="+DbPassword+";";
				}
				result += "Initial Catalog="+DbDatabaseName+";";
				return result;
			}
		}
		public static string DbHost{
			get{
				return settings.Get("DbHost", "");
			}
			set{
				settings.Set("DbHost", value);
			}
		}
		public static bool DbIntegratedSecurity{
			get{
				return settings.Get("DbIntegratedSecurity", true);
			}
			set{
				settings.Set("DbIntegratedSecurity", value);
			}
		}
		public static string DbUser{
			get{
				return settings.Get("DbUser", "");
			}
			set{
				settings.Set("DbUser", value);
			}
		}
		public static string DbPassword{
			get{
				return settings.Get("DbPassword", "");
			}
			set{
				settings.Set("DbPassword", value);
			}
		}
		public static string DbDatabaseName{
			get{
				return settings.Get("DbDatabaseName", "");
			}
			set{
				settings.Set("DbDatabaseName", value);
			}
		}
		public static int DbRemotingPort{
			get{
				return settings.Get("DbRemotingPort", DefaultRemotingPort);
			}
			set{
				settings.Set("DbRemotingPort", value);
			}
		}
		public static DatabaseConnector.DatabaseDriver DbDriver{
			get{
				return (DatabaseConnector.DatabaseDriver)settings.Get("DbDriver", (int)DatabaseConnector.DatabaseDriver.Sql);
			}
			set{
				settings.Set("DbDriver", (int)value);
			}
		}
		public static AcoId DbAcoId{
			get{
				AcoId result;
				string idStr = settings.Get("DbAcoId", "");
				// The first read creates an id and stores it, so later reads return the same id.
				if(idStr.Length == 0) {
					result = AcoId.NewId();
					settings.Set("DbAcoId", result.ToString());
				} else
					result = new AcoId(idStr);
				return result;
			}
		}
		public static ServerId DbServerId {
			get { return new ServerId(DbAcoId.ToGuid()); }
		}
		#endregion

		/// <summary>
		/// Gets backup settings. The settings are read from the local machine registry
		/// </summary>
		public static ResultsDbBackupSettings BackupSettings{
			get{
				using(RegistryKey k = 
						  Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DatabaseSettings.BaseKey + "\\BackupSettings")) {
					// The result is read afresh on every get. It is not taken from the
					// backupSettings field that the setter fills.
					ResultsDbBackupSettings result = new ResultsDbBackupSettings(k);
					return result.Clone();
				}
			}
			set{
				if(value == null)
					throw new ArgumentNullException();
				backupSettings = value.Clone();
				using(RegistryKey k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DatabaseSettings.BaseKey + "\\BackupSettings"))
					backupSettings.ToRegistry(k);
			}
		}

		/// <summary>
		/// This indicates when the database was last backup, or DateTime.MinValue if no backup has ever been done.
		/// </summary>
		public static DateTime LastBackupTime{
			get{
				// The value is stored in the invariant format yyyy-MM-dd HH:mm:ss, which the
				// setter uses as well. A missing value gives DateTime.MinValue.
				string val = settings.Get("LastBackupTime", (string)null);
				if(val != null)
					return DateTime.ParseExact(val, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				else
					return DateTime.MinValue;
			}
			set{
				string val = value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				settings.Set("LastBackupTime", val);
			}
		}

		/// <summary>
		/// Gets the server connection info for the UserManager object.
		/// </summary>
		public static ServerConnectionInfo UserManagerConnectionInfo{
			get{
				lock(syncRoot) {
					// If we have already queried the registry, simply return the cached value 
					if(!knowUserManagerConnectionInfo) {
						// We havent got the info yet
						using(RegistryKey rk = Registry.LocalMachine.OpenSubKey(BaseKey+@"\UserManagerConnection")) {
							// If the key is missing, the result stays null but is still cached, so
							// the registry is not read again.
							if(rk != null) {
								userManagerConnectionInfo = ServerConnectionRegistryUtil.ParseServerConnectionInfoEx(
									rk, ServerConnectionRegistryUtil.CreateDefaultTcpIpProperties(SecurityServerDefaultSettings.DefaultRemotingPort));
							}
						}
						knowUserManagerConnectionInfo = true;
					}
					return userManagerConnectionInfo;
				}
			}
			set{
				lock(syncRoot) {
					// If the new value came from the registry, ignore it
					if(value != UserManagerConnectionInfo) {
						using(RegistryKey rk = Registry.LocalMachine.CreateSubKey(BaseKey+@"\UserManagerConnection")) {
							ServerConnectionRegistryUtil.WriteServerConnectionInfoEx(value, rk);
						}
						userManagerConnectionInfo = value;
						knowUserManagerConnectionInfo = true;
					}
				}
			}
		}

		public static TemporaryFileNameManager TemporaryFileNameManager{
			get{
				lock(syncRoot) {
					if(temporaryFileNameManager == null) {
						// The folder is fixed and does not depend on DbFilesRoot.
						string rootDir = @"c:\LabAssistant data";
						string dir = rootDir + @"\" + RelativePathTemporaryFiles;
						// Where paths use '/', the same folder without the drive: /LabAssistant data/...
						if(System.IO.Path.DirectorySeparatorChar == '/')
							dir = dir.Substring(2).Replace('\\', '/');
						temporaryFileNameManager = new TemporaryFileNameManager(dir, ExtensionTemporaryFiles, ExtensionTemporaryFiles);
					}
					return temporaryFileNameManager;
				}
			}
		}



		static object syncRoot = new Object();
		static SettingsCollection settings = LabAssistantSettings.GetCommonSettings("ResultsDb");		static string filesRoot;
		static string connectionString;
		static int remotingPort;
		static DatabaseConnector.DatabaseDriver driver;
		static AcoId dbAcoId;

		/// <summary>
		/// Flag indicating whether userManagerConnectionInfo has been read.
		/// True if the info has been figured out, false if it has to be read from the registry
		/// </summary>
		static bool			knowUserManagerConnectionInfo;
		static ServerConnectionInfo	userManagerConnectionInfo;		static ResultsDbBackupSettings backupSettings;		static GaltaVan.LabAssistant.Util.TemporaryFileNameManager temporaryFileNameManager;	}
}
