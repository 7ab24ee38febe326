/*
 * Holds process-wide settings read lazily from the local machine registry. Folder locations are
 * loaded once on first use, with defaults for missing values, and the system GUID and user manager
 * connection info are each read once and cached in static fields. Every lazy load runs under
 * syncRoot, so concurrent first calls read the registry only once. The binary sockets port is
 * fixed and the results database connection info is always null.
 */
#region

using System;
using System.IO;
using Microsoft.Win32;

using GaltaVan.LabAssistant.Security;

#endregion

namespace GaltaVan.LabAssistant.Server
{
	/// <summary>
	/// Application settings used both in production code and in test applications...
	/// </summary>
	public class RouterSettings {
		public const string BASE_NAME_LABASSISTANT = @"GaltaVan\LabAssistant";
		public const string BASE_NAME = @"GaltaVan\LabAssistant\Router";
		public const string BASE_KEY_NAME_LABASSISTANT = @"Software\GaltaVan\LabAssistant";
		public const string BASE_KEY_NAME_ROUTER = @"Software\GaltaVan\LabAssistant\Router";

		public RouterSettings() {
		}

		/// <summary>
		/// Guards all lazy initialisation below; each public getter takes it before touching the
		/// cached fields.
		/// </summary>
		private static object syncRoot = new object();

		// fields that are set by user in the registry for some reason moved from 
		// public appdata to somewhere else...
		private static string commonApplicationDataFolder = null;
		private static string internalApplicationDataFolder = null;
		private static string embeddedResultsFolder = null;
		private static string embeddedResultsBackupFolder = null;

		private static string programBase = null;

		/// <summary>
		/// Runs only while commonApplicationDataFolder is null and expects the caller to hold
		/// syncRoot. With no registry keys at all it yields
		/// CommonApplicationData\GaltaVan\LabAssistant for both data folders, the Personal folder
		/// plus \Results for results, that path with Backup appended for backups, and the assembly
		/// directory as program base.
		/// </summary>
		private static void initFolders() {
			if (commonApplicationDataFolder == null) {
				using (RegistryKey locationKey = Registry.LocalMachine.OpenSubKey(
					BASE_KEY_NAME_LABASSISTANT + @"\Folders")) {
						if (locationKey != null) {
							commonApplicationDataFolder = (string)locationKey.GetValue("CommonApplicationData");
							internalApplicationDataFolder = (string)locationKey.GetValue("InternalApplicationData");
							embeddedResultsFolder = (string)locationKey.GetValue("EmbeddedResults");
							embeddedResultsBackupFolder = (string)locationKey.GetValue("EmbeddedResultsBackup");
						}
					}
				using (RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(RouterSettings.BASE_KEY_NAME_ROUTER + @"\Folders")) {
					if (settingsKey != null) {
						programBase =(string)settingsKey.GetValue("ProgramBase");
					}
				}

				// When the common folder is missing, the internal folder is set to the same path
				// even if the registry supplied its own value.
				if (commonApplicationDataFolder == null) {
					commonApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\GaltaVan\LabAssistant";
					internalApplicationDataFolder = commonApplicationDataFolder;
				}

				if (embeddedResultsFolder == null) {
					embeddedResultsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Results";
				}

				if (embeddedResultsBackupFolder == null) {
					// "Backup" is appended with no separator, so ...\Results becomes
					// ...\ResultsBackup.
					embeddedResultsBackupFolder = embeddedResultsFolder + "Backup";
				}

				if (programBase == null) {
					programBase = Path.GetDirectoryName(typeof(RouterSettings).Assembly.Location);
				}
			}
		}

		public static string getInternalApplicationDataFolder() {
			lock(syncRoot) {
				initFolders();
				return internalApplicationDataFolder;
			}
		}

		public static string getCommonApplicationDataFolder() {
			lock(syncRoot) {
				initFolders();
				return commonApplicationDataFolder;
			}
		}

		public static string getEmbeddedResultsFolder() {
			lock(syncRoot) {
				initFolders();
				return embeddedResultsFolder;
			}
		}

		public static string EmbeddedResultsBackupFolder {
			get {
				lock(syncRoot) {
					initFolders();
					return embeddedResultsBackupFolder;
				}
			}
		}

		private static Guid systemGuid = new Guid();
		private static bool hasSystemGuid = false;

		/// <summary>
		/// CreateSubKey opens or creates the router key; a missing value gets a new GUID that is
		/// written back, so later runs and calls return the same one.
		/// </summary>
		public static Guid getSystemGuid() {
			lock(syncRoot) {
				if (!hasSystemGuid) {
					using (RegistryKey settingsKey = Registry.LocalMachine.CreateSubKey(RouterSettings.BASE_KEY_NAME_ROUTER)) {
						string value = (string)settingsKey.GetValue("SystemGuid");
						if (value == null) {
							Guid newGuid = Guid.NewGuid();
							value = newGuid.ToString();
							settingsKey.SetValue("SystemGuid", value);
						}
						// A stored value that is not a valid GUID string makes the Guid
						// constructor throw, leaving hasSystemGuid false so the next call tries
						// again.
						systemGuid = new Guid(value);
						hasSystemGuid = true;
					}
				}
				return systemGuid;
			}
		}

		public static AcoId ServerAcoId {
			get {
				// A new AcoId on each access, always built from the same cached system GUID.
				return new  AcoId(getSystemGuid());
			}
		}

		/// <summary>
		/// Fixed value; nothing in this class changes it.
		/// </summary>
		private static int binarySocketsPort = 27200;

		public static int BinarySocketsPort {
			get {
				return binarySocketsPort;
			}
		}


		private static bool knowUserManagerConnectionInfo = false;
		private static ServerConnectionInfo userManagerConnectionInfo = null;

		/// <summary>
		/// Gets information about how to connect to the user database server, or null for a local
		/// database.
		/// </summary>
		public static ServerConnectionInfo UserManagerConnectionInfo { 
			get {
				lock(syncRoot) {
					// The flag is set even when the key is missing, so a missing key is not looked
					// up again and the property keeps returning null, meaning a local database.
					if (!knowUserManagerConnectionInfo) {
						using (RegistryKey managerKey = Registry.LocalMachine.OpenSubKey(
							RouterSettings.BASE_KEY_NAME_LABASSISTANT+@"\UserManagerConnection")) {
							if (managerKey != null){
								userManagerConnectionInfo = ServerConnectionRegistryUtil.ParseServerConnectionInfoEx(
									managerKey, ServerConnectionRegistryUtil.CreateDefaultTcpIpProperties(SecurityServerDefaultSettings.DefaultRemotingPort));
							}
						}
						knowUserManagerConnectionInfo = true;
					}
				}
				return userManagerConnectionInfo;
			}
		}

		public static ServerConnectionInfo ResultsDbConnectionInfo { 
			get {
				// Always null; no registry lookup backs this property.
				return null;
			}
		}
	}
}
