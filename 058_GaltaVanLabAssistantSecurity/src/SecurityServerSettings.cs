/*
 * Reads the security server's settings from one local machine registry key, once and lazily under
 * a static lock, and caches them in static fields. Each getter calls RetrieveSettings first and
 * returns "" in place of a null string. The setters update the cache and write through
 * LabAssistantSettings.SetSetting, but only when the value changed. The server id is generated and
 * stored when it is missing, and the results database connection is read from a subkey and cached
 * separately.
 */
using System;

using Microsoft.Win32;

using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	///		The server settings for the LA security server.
	/// </summary>
	public sealed class SecurityServerSettings
	{
		/// <summary>
		/// Private, since every member is static.
		/// </summary>
		private SecurityServerSettings()
		{
		}

		const string BasePath = @"Software\GaltaVan\LabAssistant\SecurityServer";

		/// <summary>
		/// Used when the key or the SecurityRemotingPort value is missing.
		/// </summary>
		const int DefaultRemotingPort = 4712;

		private static object syncRoot = new object();

		private static bool settingsRetrieved = false;

		private static ServerId serverId;
		private static string filesRoot;
		private static int securityServerPort;
		
		private static string auditFilesFolder;
		private static string securityServerUser;

		private static bool knowResultsDbConnectionInfo = false;
		private static ServerConnectionInfo resultsDbConnectionInfo;


		/// <summary>
		/// Returns the stored GUID for idKey, generating and writing a new one when the key or
		/// value is missing, is not a string, or is Guid.Empty. A malformed string throws
		/// InvalidOperationException that wraps the FormatException.
		/// </summary>
		private static Guid GetGuid(string idKey)
		{
			Guid guid = Guid.Empty;
			bool save = false;
			using(RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(BasePath))
			{
				if(settingsKey != null)
				{
					string guidStr = settingsKey.GetValue(idKey) as string;
					if(guidStr != null)
					{
						try
						{
							guid = new Guid(guidStr);
							if(guid == Guid.Empty)
							{
								guid = Guid.NewGuid();
								save = true;
							}
						}
						catch(FormatException ex)
						{
							throw new InvalidOperationException(
								"Illegal SecurityServer setting: " + idKey, ex);
						}
					}
					else
					{
						guid = Guid.NewGuid();
						save = true;
					}
				}
				else
				{
					guid = Guid.NewGuid();
					save = true;
				}
			}

			if(save)
			{
				using(RegistryKey settingsKey = Registry.LocalMachine.CreateSubKey(BasePath))
				{
					settingsKey.SetValue(idKey, guid.ToString());
				}
			}

			return guid;
		}

		/// <summary>
		/// Runs once; if it throws, settingsRetrieved stays false and the next call retries.
		/// Without the registry key, filesRoot, the user and the audit folder stay null and only
		/// the port and server id get values.
		/// </summary>
		private static void RetrieveSettings()
		{
			lock(syncRoot)
			{
				if(!settingsRetrieved)
				{
					using(RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(BasePath))
					{
						if(settingsKey != null)
						{
							filesRoot = settingsKey.GetValue("SecurityFilesRoot") as string;
							filesRoot = FileUtilities.ValidateFolderPath(filesRoot, true, false);
							securityServerUser = (string)settingsKey.GetValue("SecurityServerUser", "");

							auditFilesFolder = settingsKey.GetValue("AuditFilesFolder") as string;
							if(auditFilesFolder != null)
							{
								auditFilesFolder = FileUtilities.ValidateFolderPath(auditFilesFolder, true, false);
							}
							else
							{
								// Without its own value, audit files go to the security files
								// root.
								auditFilesFolder = filesRoot;
							}

							// The value must read back as an int, such as a registry DWORD; any
							// other type throws.
							object tcpPort = settingsKey.GetValue("SecurityRemotingPort", DefaultRemotingPort);
							if(tcpPort is int)
							{
								securityServerPort = (int)tcpPort;
							}
							else
							{
								throw new InvalidOperationException(
									"Illegal SecurityServer setting: SecurityRemotingPort.");
							}
						}
						else
						{
							securityServerPort = DefaultRemotingPort;
						}
					}

					// Reads or creates the ServerId value through GetGuid, outside the settings
					// key's using block.
					serverId = new ServerId(GetGuid("ServerId"));

					settingsRetrieved = true;
				}
			}
		}

		internal static ServerId SecurityServerId
		{
			get
			{
				RetrieveSettings();
				return serverId;
			}
		}

		/// <summary>
		///		Gets the remoting port that the SecurityServer is to use.
		/// </summary>
		public static int SecurityServerPort
		{
			get
			{
				RetrieveSettings();
				return securityServerPort;
			}
		}

		/// <summary>
		///		Gets or sets the folder that holds the security settings files.
		/// </summary>
		public static string SecuritySettingsFolder
		{
			get
			{
				RetrieveSettings();

				if(filesRoot == null) return "";
				return filesRoot;
			}
			set
			{
				// Writes only on change; the comparison is ordinal string equality.
				if(filesRoot != value)
				{
					filesRoot = value;
					LabAssistantSettings.SetSetting("SecurityServer", "SecurityFilesRoot", filesRoot, true);
				}
			}
		}

		/// <summary>
		///		Gets or sets the user name of the SecurityServer instances designed to run as LA service.
		/// </summary>
		public static string SecurityServerUser
		{
			get
			{
				RetrieveSettings();

				if(securityServerUser == null) return "";
				return securityServerUser;
			}
			set
			{
				if(securityServerUser != value)
				{
					securityServerUser = value;
					LabAssistantSettings.SetSetting("SecurityServer", "SecurityServerUser", securityServerUser, true);
				}
			}
		}

		/// <summary>
		/// Gets or sets the folder for the audit files.
		/// </summary>
		public static string AuditFilesFolder
		{
			get
			{
				RetrieveSettings();

				if(auditFilesFolder == null) return "";
				return auditFilesFolder;
			}
			set
			{
				if(auditFilesFolder != value)
				{
					auditFilesFolder = value;
					LabAssistantSettings.SetSetting("SecurityServer", "AuditFilesFolder", auditFilesFolder, true);
				}
			}
		}

		/// <summary>
		/// Gets or sets the results database connection.
		/// </summary>
		public static ServerConnectionInfo ResultsDbConnectionInfo
		{
			get
			{
				lock(syncRoot)
				{
					// A missing subkey leaves the value null; the flag is still set, so it is not
					// read again.
					if(!knowResultsDbConnectionInfo)
					{
						using(RegistryKey settingsKey =
								  Registry.LocalMachine.OpenSubKey(@"Software\GaltaVan\LabAssistant\SecurityServer\ResultsDbConnection"))
						{
							if(settingsKey != null)
							{
								resultsDbConnectionInfo = ServerConnectionRegistryUtil.ParseServerConnectionInfoEx(
									settingsKey,
									ServerConnectionRegistryUtil.CreateDefaultTcpIpProperties(ResultsDb.DatabaseDefaultSettings.DefaultRemotingPort));
							}
						}

						knowResultsDbConnectionInfo = true;
					}

					return resultsDbConnectionInfo;
				}
			}
			set
			{
				lock(syncRoot)
				{
					// Creates the subkey if needed, writes the value and updates the cache so the
					// getter does not read the registry again.
					using(RegistryKey settingsKey = Registry.LocalMachine.CreateSubKey(
							  @"Software\GaltaVan\LabAssistant\SecurityServer\ResultsDbConnection"))
					{
						ServerConnectionRegistryUtil.WriteServerConnectionInfoEx(value, settingsKey);
					}

					resultsDbConnectionInfo = value;
					knowResultsDbConnectionInfo = true;
				}
			}
		}
	}
}
