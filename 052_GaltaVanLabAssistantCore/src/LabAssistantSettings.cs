/*
 * Keeps the application's settings as static state backed by the Windows registry, under
 * Software\GaltaVan\LabAssistant in HKEY_CURRENT_USER for per-user values and HKEY_LOCAL_MACHINE
 * for machine-wide ones. Most values are read on first access, cached in static fields or
 * hashtables, and then served from memory. Setters write to the registry and update the same
 * cache, so later reads agree without going back to the registry. Folder paths are loaded together
 * by initFolders, with defaults built from the system's special folders. The class also reads and
 * writes the TCP/IP settings of one network adapter and creates identity values (client GUID,
 * embedded session id) on demand, storing them for later runs.
 */
using System;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Core
{
	public class LabAssistantSettings
	{
		/// <summary>
		/// Shared by every static member; DbgLogInfo and the session id code write through it.
		/// </summary>
		private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(LabAssistantSettings));
		// Registry functions for reading, writing and querying values of any data type.
		[System.Runtime.InteropServices.DllImport("Advapi32",EntryPoint="RegSetValueEx", 
									 CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int RegSetValueEx( 
			IntPtr hKey, 
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]string lpValueName, 
			int Reserved, 
			int dwType, 
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]string lpData,
			int cbData); 
		// Used to open/create registry keys. Permissions required are specified with a combination of regkeys constants (prefixed by KEY_).
		[System.Runtime.InteropServices.DllImport("Advapi32",EntryPoint="RegCreateKeyEx", 
									 CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int RegCreateKeyEx( 
			IntPtr hKey, 
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]string lpSubKey, 
			int Reserved, 
			IntPtr lpClass, 
			int dwOptions, 
			int samDesired, 
			IntPtr lpSecurityAttributes, 
			ref IntPtr phkResult, 
			IntPtr lpdwDisposition); 
	
		/// <summary>
		/// Declared as a P/Invoke entry point into Advapi32, like the two declarations above it.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Advapi32",EntryPoint="RegQueryValueEx", 
									 CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int RegQueryValueEx(
			IntPtr hKey,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]string lpValueName, 
			IntPtr lpReserved,
			ref int lpType,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]System.Text.StringBuilder lpData,
			ref int lpcbData);

		/// <summary>
		/// Declared as a P/Invoke entry point into Advapi32. It would close a handle opened by
		/// RegCreateKeyEx.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("Advapi32",EntryPoint="RegCloseKey", 
									 CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int RegCloseKey(IntPtr hKey); 
	
		/// <summary>
		/// The predefined root handles have the high bit set. The unchecked cast wraps each value
		/// to a negative int so it fits IntPtr's int constructor. SetString compares against these
		/// handles to pick the managed root key.
		/// </summary>
		private static readonly IntPtr HKEY_LOCAL_MACHINE = (IntPtr)(unchecked((int)0x80000002));
		private static readonly IntPtr HKEY_CURRENT_USER  = (IntPtr)(unchecked((int)0x80000001));

		/// <summary>
		/// Parallel to BaseKeys: entry i of this array names the root whose handle is entry i of
		/// BaseKeys. The trailing backslash means only keys below a root match, never the bare root
		/// name.
		/// </summary>
		private static readonly string[] BaseKeyNames = new string[] {"HKEY_LOCAL_MACHINE\\", "HKEY_CURRENT_USER\\"};
		private static readonly IntPtr[] BaseKeys = new IntPtr[] { HKEY_LOCAL_MACHINE, HKEY_CURRENT_USER };


		/// <summary>
		/// Starts as true and is only ever switched to false, by the FoolProve getter, when the
		/// Debug value is exactly the integer 1.
		/// </summary>
		private static bool foolProve = true;

		public const string RESULTS_BASE_FOLDER = "Results";

		public const string PENDING_DOWNLOADS_BASE_FOLDER = "PendingDownloads";

		/// <summary>
		/// The starts of the keys of an experiment's data series that hold a device's history: the
		/// history's key followed by the device interface's identifier.
		/// </summary>
		public const string SIGNAL_PREFIX = "signal";
		public const string PT_T_PREFIX = "ptT";
		public const string FILTERED_PT_T_PREFIX = "filtPtT";

		/// <summary>The user level from which the expert's settings are shown.</summary>
		public const UserLevel TEXPERT = UserLevel.Expert;
		/// <summary>
		/// Has the same value as TEXPERT, so callers may use either name.
		/// </summary>
		public const UserLevel UserLevelExpert = UserLevel.Expert;

		public const string BaseFolderName = @"GaltaVan\LabAssistant";
		public const string BaseKeyName = @"Software\GaltaVan\LabAssistant";
		/// <summary>
		/// Caches for GetSetting and SetSetting, keyed by "keyName\valueName", or by valueName
		/// alone when no key name is given. userSettings mirrors HKEY_CURRENT_USER and
		/// commonSettings mirrors HKEY_LOCAL_MACHINE.
		/// </summary>
		private static System.Collections.Hashtable userSettings = new System.Collections.Hashtable();
		private static System.Collections.Hashtable commonSettings= new System.Collections.Hashtable();
		/// <summary>
		/// Hold one collection object per settings name, so that repeated lookups of the same name
		/// return the same instance.
		/// </summary>
		private static System.Collections.Hashtable userSettingCollections = new System.Collections.Hashtable();
		private static System.Collections.Hashtable commonSettingCollections= new System.Collections.Hashtable();
		private static UserInformation userInformation = null;
		/// <summary>
		/// Besides holding the folder, a non-null value tells initFolders that loading has already
		/// happened.
		/// </summary>
		private static string documentFolder = null;
		/// <summary>
		/// True when the document folder came from the registry or from the DocumentFolder setter.
		/// False when initFolders fell back to the Personal special folder.
		/// </summary>
		private static bool documentFolderSet = false;
		private static string experimentResultsFolder = null;
		private static string embeddedResultsFolder = null;
		private static string pendingDownloadResultsFolder = null;
		private static string experimentDbProject = null;
		/// <summary>
		/// Loaded from a DWORD by initFolders, with 0 used when the value is missing.
		/// </summary>
		private static FileDestination lastExperimentDestination;

		private static string applicationDataFolder = null;
		private static string localApplicationDataFolder = null;
		private static string sharedApplicationDataFolder = null;
		private static string programBase = null;
		private static string internalApplicationDataFolder = null;
		private static string commonApplicationDataFolder = null;
		private static UserLevel userLevel;
		/// <summary>
		/// Each has* flag marks its value as loaded, so a value that turned out missing or default
		/// is not looked up in the registry again.
		/// </summary>
		private static bool hasUserLevel = false;
		private static bool hasFoolProve = false;
		private static string variant = null;
		private static bool hasVariant = false;

		private static string productName = null;
		private static bool includeFullMenus = false;
 		private static bool hasIncludeFullMenus = false;
		/// <summary>
		/// Guid.Empty means the GUID has not been loaded yet. ClientGuid replaces it on first use.
		/// </summary>
		private static Guid clientGuid = Guid.Empty;
		private static string clientName = null;
		private static string resultsDbUrl = null;
		/// <summary>
		/// Compared with SessionId.Empty to tell whether an id has been created or loaded yet.
		/// </summary>
		private static GaltaVan.LabAssistant.Security.SessionId embeddedSessionId;
		/// <summary>
		/// Needed because the connection info can stay null when its registry key is missing. The
		/// flag lets that null result be cached too.
		/// </summary>
		private static bool knowUserManagerConnectionInfo = false;
		private static GaltaVan.LabAssistant.Security.ServerConnectionInfo userManagerConnectionInfo;
		private static EventHandler userLevelChanged;
		/// <summary>
		/// The custom accessors update the delegate field without a lock. Each pass combines or
		/// removes the handler on a snapshot, and CompareExchange installs the result only if the
		/// field still holds that snapshot. Otherwise the loop retries with the newer value, so
		/// concurrent subscriptions are not lost.
		/// </summary>
		public static event EventHandler UserLevelChanged
		{
			add
			{
				EventHandler nullDelegate;
				EventHandler actualDelegate = userLevelChanged;
				EventHandler newValue;
				do
				{
					nullDelegate = actualDelegate;
					newValue = (EventHandler)Delegate.Combine(
						nullDelegate, value);
					// CompareExchange returns the value the field held before the call. If that
					// differs from the snapshot, another thread got there first and the loop goes
					// round again.
					actualDelegate = System.Threading.Interlocked.CompareExchange(ref userLevelChanged, newValue, nullDelegate);
				}
				while (!object.ReferenceEquals(actualDelegate, nullDelegate));
			}
			remove
			{
				EventHandler nullDelegate;
				EventHandler actualDelegate = userLevelChanged;
				EventHandler oldValue;
				do
				{
					nullDelegate = actualDelegate;
					oldValue = (EventHandler)Delegate.Remove(
						nullDelegate, value);
					actualDelegate = System.Threading.Interlocked.CompareExchange(ref userLevelChanged, oldValue, nullDelegate);
				}
				while (!object.ReferenceEquals(actualDelegate, nullDelegate));
			}
		}

		/// <summary>
		/// Fills every folder field in a fixed order. User-specific values come from the
		/// HKEY_CURRENT_USER Folders key and machine-wide ones from HKEY_LOCAL_MACHINE. Anything
		/// still null then gets a default. The whole method is skipped once documentFolder is
		/// non-null, so every folder getter can call it cheaply.
		/// </summary>
		static void initFolders()
		{
			if(documentFolder == null)
			{
				using(Microsoft.Win32.RegistryKey folderKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\GaltaVan\LabAssistant\Folders"))
				{
					if(folderKey != null)
					{
						documentFolder = (string)folderKey.GetValue("Document");
						documentFolderSet = (documentFolder != null);
						applicationDataFolder = (string)folderKey.GetValue("ApplicationData");
						localApplicationDataFolder = (string)folderKey.GetValue("LocalApplicationData");
						sharedApplicationDataFolder = (string)folderKey.GetValue("SharedApplicationData");
						experimentResultsFolder = (string)folderKey.GetValue("ExperimentResults");
						experimentDbProject = (string)folderKey.GetValue("ExperimentDbProject");
						// The value is unboxed as int, so it must be stored as a DWORD. Any other
						// stored type makes this cast throw InvalidCastException.
						lastExperimentDestination = (FileDestination)(int)folderKey.GetValue("LastExperimentDestination", 0);
					}
				}
				using(Microsoft.Win32.RegistryKey folderKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\GaltaVan\LabAssistant\Folders"))
				{
					if(folderKey != null)
					{
						internalApplicationDataFolder = (string)folderKey.GetValue("InternalApplicationData");
						programBase = (string)folderKey.GetValue("ProgramBase");
						commonApplicationDataFolder = (string)folderKey.GetValue("CommonApplicationData");
						embeddedResultsFolder = (string)folderKey.GetValue("EmbeddedResults");
						pendingDownloadResultsFolder = (string)folderKey.GetValue("PendingDownloadResults");
					}
				}
				// Defaults are applied only after both registry keys have been read, so a registry
				// value always wins over the computed path.
				if(documentFolder == null)
					documentFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				if(applicationDataFolder == null)
					applicationDataFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), BaseFolderName);
				if(localApplicationDataFolder == null)
					localApplicationDataFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BaseFolderName);
				if(commonApplicationDataFolder == null)
					commonApplicationDataFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), BaseFolderName);
				if(programBase == null)
					programBase = System.IO.Path.GetDirectoryName(typeof(LabAssistantSettings).Assembly.Location);
				if(internalApplicationDataFolder == null)
					internalApplicationDataFolder = programBase + @"\Application data";
				// Must come before the pending-downloads default, which is derived from this
				// folder.
				if(embeddedResultsFolder == null)
					embeddedResultsFolder = documentFolder + @"\Results";
				if(pendingDownloadResultsFolder == null)
				{
					// The pending folder is a sibling of the results folder. For example,
					// "D:\Data\Results" has its last backslash at index 7, so the result is
					// "D:\Data\PendingDownloads". A path with no backslash (index -1) or only a
					// leading one (index 0) falls back to the document folder instead.
					int index = embeddedResultsFolder.LastIndexOf('\\');
					if(index > 0)
						pendingDownloadResultsFolder = System.IO.Path.Combine(embeddedResultsFolder.Substring(0, index), PENDING_DOWNLOADS_BASE_FOLDER);
					else
						pendingDownloadResultsFolder = documentFolder + @"\PendingDownloads";
				}

				if(experimentResultsFolder == null)
				{
					// The embedded/desktop choice is made only when this default is first
					// computed. After that the stored field is returned as is.
					if(LabAssistantCore.IsEmbedded)
						experimentResultsFolder = embeddedResultsFolder;
					else
						experimentResultsFolder = documentFolder;
				}

				// An empty string rather than null, so GetApplicationDataFile always has a string
				// to combine with.
				if(sharedApplicationDataFolder == null)
					sharedApplicationDataFolder = "";
			}
		}

		/// <summary>
		/// Creates the instance on first call, which reads the registry once. Every later call
		/// returns that same cached object.
		/// </summary>
		public static UserInformation getUserInformation()
		{
			if(userInformation == null)
				userInformation = new UserInformation();
			return userInformation;
		}

		/// <summary>
		/// Holds the user's contact details, read once from HKEY_CURRENT_USER UserInformation. Each
		/// setter writes through to the registry only when the value actually changes.
		/// </summary>
		public sealed class UserInformation
		{
			string name;
			string organisation;
			string department;
			string address;
			string phone;
			string fax;
			string eMail;

			/// <summary>
			/// When the UserInformation key is missing, every field stays null.
			/// </summary>
			internal UserInformation()
			{
				Microsoft.Win32.RegistryKey userInformation = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\GaltaVan\LabAssistant\UserInformation");
				if(userInformation != null)
				{
					name = (string)userInformation.GetValue("Name");
					organisation = (string)userInformation.GetValue("Organisation");
					department = (string)userInformation.GetValue("Department");
					address = (string)userInformation.GetValue("Address");
					phone = (string)userInformation.GetValue("Phone");
					fax = (string)userInformation.GetValue("Fax");
					eMail = (string)userInformation.GetValue("EMail");
				}
			}

			/// <summary>
			/// CreateSubKey opens the key, or creates it if it is missing, on every write, so the
			/// first setter call also creates the key path.
			/// </summary>
			void setKey(string name, object val)
			{
				Microsoft.Win32.RegistryKey userInformation = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\GaltaVan\LabAssistant\UserInformation");
				if(userInformation != null)
					userInformation.SetValue(name, val);
			}

			public string getName()
			{ return name; }

			public void setName(string name)
			{
				// String != compares contents, so setting the current value again skips the
				// registry write.
				if(this.name != name)
				{
					this.name = name;
					setKey("Name", name);
				}
			}

			public string getOrganisation()
			{ return organisation; }

			public void setOrganisation(string organisation)
			{
				if(this.organisation != organisation)
				{
					this.organisation = organisation;
					setKey("Organisation", organisation);
				}
			}

			public string getDepartment()
			{ return department; }

			public void setDepartment(string department)
			{
				if(this.department != department)
				{
					this.department = department;
					setKey("Department", department);
				}
			}

			public string getAddress()
			{ return address; }

			public void setAddress(string address)
			{
				if(this.address != address)
				{
					this.address = address;
					setKey("Address", address);
				}
			}

			public string getPhone()
			{ return phone; }

			public void setPhone(string phone)
			{
				if(this.phone != phone)
				{
					this.phone = phone;
					setKey("Phone", phone);
				}
			}

			public string getFax()
			{ return fax; }

			public void setFax(string fax)
			{
				if(this.fax != fax)
				{
					this.fax = fax;
					setKey("Fax", fax);
				}
			}

			public string getEMail()
			{ return eMail; }

			public void setEMail(string eMail)
			{
				if(this.eMail != eMail)
				{
					this.eMail = eMail;
					setKey("EMail", eMail);
				}
			}
		}

		/// <summary>
		/// Looks at each TCP/IP adapter subkey whose name parses as a GUID; any other name makes
		/// new Guid throw FormatException and is skipped. For the first adapter with a non-empty
		/// IPConfig list, it returns the text after the last backslash of the first entry. For
		/// example, "Tcpip\Parameters\Interfaces\{id}" yields "{id}". It returns null when no
		/// adapter qualifies.
		/// </summary>
		private static string FindInterfaceKeyName()
		{
			using(Microsoft.Win32.RegistryKey adaptersKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TcpIp\Parameters\Adapters", false))
			{
				if(adaptersKey != null)
				{
					string[] subKeyNames = adaptersKey.GetSubKeyNames();
					for(int i = 0; i < subKeyNames.Length; i++)
					{
						try
						{
							new Guid(subKeyNames[i]);
							using(Microsoft.Win32.RegistryKey adapterKey = adaptersKey.OpenSubKey(subKeyNames[i]))
							{
								string[] ipConfig = adapterKey.GetValue("IPConfig") as string[];

								if(ipConfig != null && ipConfig.Length > 0)
								{
									int backSlashIndex = ipConfig[0].LastIndexOf('\\');
									// Also rejects an entry that ends in a backslash, which would
									// otherwise produce an empty interface name.
									if(backSlashIndex >= 0 && backSlashIndex < ipConfig[0].Length - 1)
										return ipConfig[0].Substring(backSlashIndex + 1);
								}
							}
						}
						catch(FormatException)
						{
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Opens the key read-only and returns null when it does not exist. The caller owns the
		/// returned key and must dispose it.
		/// </summary>
		public static Microsoft.Win32.RegistryKey OpenRegKeyLocalMachineLabAssistant()
		{
			Microsoft.Win32.RegistryKey ret = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(BaseKeyName);
			return ret;
		}

		public static Microsoft.Win32.RegistryKey OpenRegKeyUserLabAssistant()
		{
			Microsoft.Win32.RegistryKey ret = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BaseKeyName);
			return ret;
		}

		private static void DbgLogInfo(string message)
		{
			dbgLogger.Info(message);
		}

		/// <summary>
		/// Builds the settings from three places: the system name from the LabAssistant System key,
		/// the host and domain from the TCP/IP parameters, and the address data from the interface
		/// found by FindInterfaceKeyName. Each step is logged before it runs, so the last message
		/// in the log shows which step was reached.
		/// </summary>
		public static NetworkSettings getNetworkSettings()
		{
			NetworkSettings nws = new NetworkSettings();

			DbgLogInfo("Getting system name");
			using(Microsoft.Win32.RegistryKey systemKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\GaltaVan\LabAssistant\System"))
			{
				// "TAM III" is used both when the key is missing and when the key has no Name
				// value.
				if(systemKey != null)
					nws.systemName = (string)systemKey.GetValue("Name", "TAM III");
				else
					nws.systemName = "TAM III";
			}
			
			DbgLogInfo("Finding interface key name");
			string interfaceKeyName = FindInterfaceKeyName();

			DbgLogInfo("Opening tcpIpKey");
			using(Microsoft.Win32.RegistryKey tcpIpKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TcpIp\Parameters"))
			{
				DbgLogInfo("Getting hostname");
				nws.hostName = (string)tcpIpKey.GetValue("Hostname");
				DbgLogInfo("Getting domain");
				nws.domainName = (string)tcpIpKey.GetValue("Domain");
	
				// Without an interface name, the address, mask, gateway and DHCP fields keep
				// whatever values the new NetworkSettings started with.
				if(interfaceKeyName != null)
				{
					DbgLogInfo("Getting interfaceKey");
					using(Microsoft.Win32.RegistryKey interfaceKey = tcpIpKey.OpenSubKey(@"Interfaces\" + interfaceKeyName))
					{
						DbgLogInfo("Getting EnableDHCP");
						// A missing EnableDHCP value defaults to 1, so the interface is treated as
						// using DHCP.
						nws.useDHCP = ((int)interfaceKey.GetValue("EnableDHCP", 1) != 0);
						DbgLogInfo("Getting IP settings");

						// Static addresses are multi-string values, so the first entry is taken. A
						// missing or empty list gives "".
						if(!nws.useDHCP)
						{
							string[] strs = (string[])interfaceKey.GetValue("IPAddress", null);
							if(strs != null && strs.Length > 0)
								nws.ipAddress = strs[0];
							else
								nws.ipAddress = "";
							strs = (string[])interfaceKey.GetValue("SubnetMask", null);
							if(strs != null && strs.Length > 0)
								nws.subnetMask = strs[0];
							else
								nws.subnetMask = "";
							strs = (string[])interfaceKey.GetValue("DefaultGateway", null);
							if(strs != null && strs.Length > 0)
								nws.defaultGateway = strs[0];
							else
								nws.defaultGateway = "";
						}
						else
						{
							// Under DHCP the leased address and mask are single strings, while the
							// gateway is still a multi-string list.
							string str = (string)interfaceKey.GetValue("DhcpIPAddress", null);
							if(str != null && str.Length > 0)
								nws.ipAddress = str;
							else
								nws.ipAddress = "";
							str = (string)interfaceKey.GetValue("DhcpSubnetMask", null);
							if(str != null && str.Length > 0)
								nws.subnetMask = str;
							else
								nws.subnetMask = "";
							string[] strs = (string[])interfaceKey.GetValue("DhcpDefaultGateway", null);
							if(strs != null && strs.Length > 0)
								nws.defaultGateway = strs[0];
							else
								nws.defaultGateway = "";
						}
						DbgLogInfo("Got IP settings");
					}
				}
				else
					DbgLogInfo("No interfaceKeyName");
			}

			return nws;
		}

		/// <summary>
		/// Writes a REG_SZ value to the key of the same name, reopened for writing. The key
		/// passed in is used only for its name, so it may be a read-only handle.
		/// </summary>
		static void SetString(Microsoft.Win32.RegistryKey key, string valueName, string data)
		{
			// RegistryKey.Name is the full path, such as "HKEY_CURRENT_USER\Software\...". The
			// root prefix is stripped and mapped to its predefined handle so that the same key can
			// be reopened; keys under any other root are rejected.
			string name = key.Name;
			// Stays IntPtr.Zero unless one of the known root names is a prefix of the key's name.
			IntPtr baseKey = IntPtr.Zero;
			int index;
			// For example, "HKEY_CURRENT_USER\Software\GaltaVan\LabAssistant\Folders" matches the
			// second entry. That leaves "Software\GaltaVan\LabAssistant\Folders" with the
			// HKEY_CURRENT_USER handle.
			for(index = 0; index < BaseKeyNames.Length; index++)
			{
				if(name.StartsWith(BaseKeyNames[index]))
				{
					name = name.Substring(BaseKeyNames[index].Length);
					baseKey = BaseKeys[index];
					break;
				}
			}
			if(baseKey == IntPtr.Zero)
				throw new NotSupportedException("Cannot set string value for the specified key.");

			// The key is reopened with read/write access through the runtime's registry (the native
			// Advapi32 calls have no library to answer them here), and the value written as REG_SZ.
			Microsoft.Win32.RegistryKey root = (baseKey == HKEY_LOCAL_MACHINE) ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
			// CreateSubKey opens an existing key for writing, or creates it, and the handle is
			// disposed right after the single write.
			using(Microsoft.Win32.RegistryKey subKey = root.CreateSubKey(name))
				subKey.SetValue(valueName, data, Microsoft.Win32.RegistryValueKind.String);
		}

		/// <summary>
		/// Writes the counterpart of getNetworkSettings. Host name, domain and system name go
		/// through SetString so they are stored as REG_SZ. The adapter values are written only if
		/// FindInterfaceKeyName finds an interface.
		/// </summary>
		public static void setNetworkSettings(NetworkSettings nws)
		{
			using(Microsoft.Win32.RegistryKey systemKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\GaltaVan\LabAssistant\System"))
			{
				SetString(systemKey, "Name", nws.systemName);
			}

			string interfaceKeyName = FindInterfaceKeyName();

			using(Microsoft.Win32.RegistryKey tcpIpKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TcpIp\Parameters", true))
			{
				string hostName = nws.hostName;
				string domainName = nws.domainName;

				SetString(tcpIpKey, "Hostname", hostName);
				SetString(tcpIpKey, "Domain", domainName);
				
				if(interfaceKeyName != null)
				{
					using(Microsoft.Win32.RegistryKey interfaceKey = tcpIpKey.OpenSubKey(@"Interfaces\" + interfaceKeyName, true))
					{

						// An int passed to SetValue is stored as a DWORD, which is the form
						// getNetworkSettings reads back with its int cast.
						interfaceKey.SetValue("EnableDHCP", nws.useDHCP ? 1 : 0);

						if(nws.useDHCP)
						{
							interfaceKey.SetValue("IPAddress", new string[] {"0.0.0.0"});
							interfaceKey.SetValue("SubnetMask", new string[] {"0.0.0.0"});
							interfaceKey.SetValue("DefaultGateway", new string[0]);
						}
						else
						{
							interfaceKey.SetValue("IPAddress", new string[] {nws.ipAddress});
							interfaceKey.SetValue("SubnetMask", new string[] {nws.subnetMask});
							interfaceKey.SetValue("DefaultGateway", new string[] {nws.defaultGateway});
						}
					}
				}
			}
		}
			
		/// <summary>
		/// Returns the cached collection for this name, or creates and caches a new one on first
		/// request. Later calls with the same name share that instance.
		/// </summary>
		public static SettingsCollection GetCommonSettings(string settingsName)
		{
			SettingsCollection ret = commonSettingCollections[settingsName] as SettingsCollection;
			if(ret == null)
			{
				ret = new SettingsCollection(settingsName, true);
				commonSettingCollections[settingsName] = ret;
			}
			return ret;
		}

		/// <summary>
		/// Same caching as GetCommonSettings, but for UserSettings objects in their own table.
		/// </summary>
		public static UserSettings GetUserSettings(string settingsName)
		{
			UserSettings ret = userSettingCollections[settingsName] as UserSettings;
			if(ret == null)
			{
				ret = new UserSettings(settingsName);
				userSettingCollections[settingsName] = ret;
			}
			return ret;
		}

		/// <summary>
		/// Looks in the cache first, then the registry, then falls back to defaultValue. For
		/// example, GetSetting("Settings", "X", false, false) reads value X under
		/// HKEY_CURRENT_USER\Software\GaltaVan\LabAssistant\Settings and caches it as "Settings\X".
		/// A null or empty keyName reads directly under the base key.
		/// </summary>
		public static object GetSetting(string keyName, string valueName, object defaultValue, bool common)
		{
			string regKeyName = BaseKeyName;
			string nameString = valueName;
			if(keyName != null && keyName.Length > 0)
			{
				regKeyName += @"\" + keyName;
				nameString = keyName + @"\" + valueName;
			}

			System.Collections.IDictionary hashtable = common ? commonSettings : userSettings;

			object obj = hashtable[nameString];
			if(obj == null)
			{
				Microsoft.Win32.RegistryKey baseKey = common ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
				using(Microsoft.Win32.RegistryKey registryKey = baseKey.OpenSubKey(regKeyName))
				{
					if(registryKey != null)
					{
						obj = registryKey.GetValue(valueName);
						// A bool default means the value was stored as a DWORD by SetSetting, so a
						// non-zero int becomes true. Any other stored type is discarded, and the
						// default is used.
						if((defaultValue is bool) && obj != null)
						{
							if(obj is int)
								obj = ((int)obj) != 0;
							else
								obj = null;
						}
					}
				}

				if(obj == null)
					obj = defaultValue;

				// A null result is not cached, so a lookup with a null default and no stored value
				// reads the registry again on every call.
				if(obj != null)
					hashtable[nameString] = obj;
			}
			return obj;
		}

		/// <summary>
		/// Writes the value to the registry, creating the key if needed, and then caches it under
		/// the same name that GetSetting uses. Null arguments throw before anything is written.
		/// </summary>
		public static void SetSetting(string keyName, string valueName, object value, bool common)
		{
			if(valueName == null || value == null)
				throw new ArgumentNullException("Both valueName and value must be non-null when calling SetSetting");

			string regKeyName = BaseKeyName;
			string nameString = valueName;
			if(keyName != null && keyName.Length > 0)
			{
				regKeyName += @"\" + keyName;
				nameString = keyName + @"\" + valueName;
			}

			System.Collections.IDictionary hashtable = common ? commonSettings : userSettings;

			Microsoft.Win32.RegistryKey baseKey = common ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;

			using(Microsoft.Win32.RegistryKey registryKey = baseKey.CreateSubKey(regKeyName))
			{
				if(registryKey != null)
				{
					// Bools are stored as 1 or 0 because the registry has no boolean type.
					// GetSetting turns them back into bools when given a bool default.
					if(value is bool)
						registryKey.SetValue(valueName, ((bool)value ? 1 : 0));
					else
						registryKey.SetValue(valueName, value);
				}
			}
			// The cache is updated even if the key could not be created, so later reads in this
			// process return the new value.
			hashtable[nameString] = value;
		}

		/// <summary>
		/// The typed overloads cast the cached object directly. A value stored with a different
		/// type than the overload expects makes the cast throw InvalidCastException.
		/// </summary>
		public static bool GetUserSetting(string key, bool defaultValue)
		{ return (bool)GetSetting("Settings", key, defaultValue, false); }

		public static int GetUserSetting(string key, int defaultValue)
		{ return (int)GetSetting("Settings", key, defaultValue, false); }

		public static string GetUserSetting(string key, string defaultValue)
		{ return (string)GetSetting("Settings", key, defaultValue, false); }

		public static string[] GetUserSetting(string key, string[] defaultValue)
		{ return (string[])GetSetting("Settings", key, defaultValue, false); }

		public static void SetUserSetting(string valueName, string value)
		{ SetSetting("Settings", valueName, value, false); }

		public static void SetUserSetting(string valueName, int value)
		{ SetSetting("Settings", valueName, value, false); }

		public static void SetUserSetting(string valueName, string[] value)
		{ SetSetting("Settings", valueName, value, false); }

		/// <summary>
		/// Cached in its own field rather than the settings table. Because the default is "", the
		/// field is never null after the first read, so the registry is read only once.
		/// </summary>
		public static string ResultsDbUrl
		{
			get
			{
				if(resultsDbUrl == null)
					resultsDbUrl = (string)GetSetting(null, "ResultsDbUrl", "", false);
				return resultsDbUrl;
			}
			set
			{
				if(value == null)
					throw new ArgumentNullException("Cannot set ResultsDbServer to null.");

				// The registry is written only when the value actually changes.
				if(resultsDbUrl != value)
				{
					resultsDbUrl = value;
					SetSetting(null, "ResultsDbUrl", value, false);
				}
			}
		}

		/// <summary>
		/// Embedded systems keep the connection in HKEY_LOCAL_MACHINE; other installs keep a
		/// per-user copy under a Client subkey. With create false the result is null when the key
		/// is missing, and callers must check for that.
		/// </summary>
		static Microsoft.Win32.RegistryKey GetUserManagerConnectionInfoKey(bool create)
		{
			Microsoft.Win32.RegistryKey baseKey;
			string keyName;
			if(LabAssistantCore.IsEmbedded)
			{
				baseKey = Microsoft.Win32.Registry.LocalMachine;
				keyName = @"Software\GaltaVan\LabAssistant\UserManagerConnection";
			}
			else
			{
				baseKey = Microsoft.Win32.Registry.CurrentUser;
				keyName = @"Software\GaltaVan\LabAssistant\Client\UserManagerConnection";
			}

			if(create)
				return baseKey.CreateSubKey(keyName);
			else
				return baseKey.OpenSubKey(keyName);
		}

		public static Security.ServerConnectionInfo UserManagerConnectionInfo
		{
			get
			{
				// The lookup runs once. If the key is missing, the field stays null and that null
				// is returned from then on.
				if(!knowUserManagerConnectionInfo)
				{
					using(Microsoft.Win32.RegistryKey key = GetUserManagerConnectionInfoKey(false))
					{
						if(key != null)
							userManagerConnectionInfo = Security.ServerConnectionRegistryUtil.ParseServerConnectionInfoEx(key, Security.ServerConnectionRegistryUtil.CreateDefaultTcpIpProperties(Security.SecurityServerDefaultSettings.DefaultRemotingPort));
					}

					knowUserManagerConnectionInfo = true;
				}
				return userManagerConnectionInfo;
			}
			set
			{
				// Writes first and caches afterwards, so the cache is not updated if the write
				// throws.
				using(Microsoft.Win32.RegistryKey key = GetUserManagerConnectionInfoKey(true))
					Security.ServerConnectionRegistryUtil.WriteServerConnectionInfoEx(value, key);

				LabAssistantSettings.userManagerConnectionInfo = value;
				LabAssistantSettings.knowUserManagerConnectionInfo = true;
			}
		}

		/// <summary>
		/// Creates a new session id and stores it as a string in HKEY_LOCAL_MACHINE, where the
		/// EmbeddedSessionId getter finds it. The guard checks only the in-memory field. Once the
		/// getter has loaded an id from the registry, this call throws.
		/// </summary>
		public static void InitEmbeddedSessionId()
		{
			if(embeddedSessionId != Security.SessionId.Empty)
				throw new InvalidOperationException("Cannot initialize session id twice.");

			using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(BaseKeyName))
			{
				embeddedSessionId = Security.SessionId.NewId();
				key.SetValue("EmbeddedSessionId", embeddedSessionId.ToString());
                dbgLogger.Info("EmbeddedSessionId initialized.");
			}
		}

		public static Security.SessionId EmbeddedSessionId
		{
			get
			{ 
				// If no id is stored, the field stays Empty and the registry is read again on the
				// next call.
				if(embeddedSessionId == Security.SessionId.Empty)
				{
					using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(BaseKeyName))
					{
						string str = (key != null) ? key.GetValue("EmbeddedSessionId", null) as string : null;
						if(str != null)
							embeddedSessionId = new Security.SessionId(str);
					}
                    dbgLogger.Info("EmbeddedSessionId retrieved.");
				}

				return embeddedSessionId;
			}
		}

		/// <summary>
		/// The getter loads all folders first. The setter stores the value in memory and under
		/// Folders\Document for later runs.
		/// </summary>
		public static string DocumentFolder
		{
			get 
			{
				initFolders();
				return documentFolder;
			}
			set 
			{
				documentFolder = value;
				documentFolderSet = true;

				using(Microsoft.Win32.RegistryKey folderKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\GaltaVan\LabAssistant\Folders"))
				{
					if(folderKey != null)
						folderKey.SetValue("Document", documentFolder);
				}
			}
		}

		public static string ExperimentResultsFolder
		{
			get 
			{
				initFolders();
				return experimentResultsFolder;
			}
			set 
			{
				experimentResultsFolder = value;

				using(Microsoft.Win32.RegistryKey folderKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\GaltaVan\LabAssistant\Folders"))
				{
					if(folderKey != null)
						folderKey.SetValue("ExperimentResults", experimentResultsFolder);
				}
			}
		}

		/// <summary>
		/// The getter can return null, because initFolders gives no default for the project. The
		/// setter stores null as "" and writes it through SetString so it is saved as REG_SZ.
		/// </summary>
		public static string ExperimentDbProject
		{
			get 
			{
				initFolders();
				return experimentDbProject;
			}
			set 
			{
				experimentDbProject = (value != null) ? value : "";

				using(Microsoft.Win32.RegistryKey folderKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\GaltaVan\LabAssistant\Folders"))
				{
					if(folderKey != null)
						SetString(folderKey, "ExperimentDbProject", experimentDbProject);
				}
			}
		}

		/// <summary>
		/// Stored as an int DWORD, which is the form initFolders reads back with its int cast.
		/// </summary>
		public static FileDestination LastExperimentDestination
		{
			get 
			{
				initFolders();
				return lastExperimentDestination;
			}
			set 
			{
				lastExperimentDestination = value;

				using(Microsoft.Win32.RegistryKey folderKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\GaltaVan\LabAssistant\Folders"))
				{
					if(folderKey != null)
						folderKey.SetValue("LastExperimentDestination", (int)lastExperimentDestination);
				}
			}
		}

		/// <summary>
		/// Read-only folder properties: each one makes sure initFolders has run, then returns the
		/// cached path.
		/// </summary>
		public static string ApplicationDataFolder
		{
			get 
			{
				initFolders();
				return applicationDataFolder;
			}
		}

		public static string SharedApplicationDataFolder
		{
			get 
			{
				initFolders();
				return sharedApplicationDataFolder;
			}
		}

		public static string InternalApplicationDataFolder
		{
			get 
			{
				initFolders();
				return internalApplicationDataFolder;
			}
		}

		public static string CommonApplicationDataFolder
		{
			get 
			{
				initFolders();
				return commonApplicationDataFolder;
			}
		}

		public static string LocalApplicationDataFolder
		{
			get 
			{
				initFolders();
				return localApplicationDataFolder;
			}
		}

		public static string EmbeddedResultsFolder
		{
			get 
			{
				initFolders();
				return embeddedResultsFolder;
			}
		}

		public static string PendingDownloadResultsFolder
		{
			get 
			{
				initFolders();
				return pendingDownloadResultsFolder;
			}
		}

		public static string ProgramBase
		{
			get 
			{
				initFolders();
				return programBase;
			}
		}

		/// <summary>
		/// The level is read from HKEY_CURRENT_USER once, with Normal used when the key or value is
		/// missing. After that, only SetUserLevel and SaveUserLevel change the cached value.
		/// </summary>
		public static UserLevel UserLevel
		{
			get
			{
				if(!hasUserLevel)
				{
					Microsoft.Win32.RegistryKey labAssistantKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BaseKeyName);
					if(labAssistantKey != null)
					{
						int val = (int)labAssistantKey.GetValue("UserLevel", (int)UserLevel.Normal);
						userLevel = (UserLevel)val;
					}
					else
						userLevel = UserLevel.Normal;
					hasUserLevel = true;
				}
				return userLevel;
			}
		}

		/// <summary>
		/// Reads the registry on every call, so it returns a level saved for later even when
		/// SetUserLevel has changed the in-memory level. It falls back to UserLevel when the key is
		/// missing.
		/// </summary>
		public static UserLevel PendingUserLevel
		{
			get
			{
				Microsoft.Win32.RegistryKey labAssistantKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BaseKeyName);
				if(labAssistantKey != null)
				{
					int val = (int)labAssistantKey.GetValue("UserLevel", (int)UserLevel.Normal);
					return (UserLevel)val;
				}
				else
					return UserLevel;
			}
		}

		/// <summary>
		/// Changes only the in-memory level. Nothing is written to the registry, and
		/// UserLevelChanged is not raised.
		/// </summary>
		public static void SetUserLevel(UserLevel level)
		{
			hasUserLevel = true;
			userLevel = level;
		}

		/// <summary>
		/// Writes the level to the registry, updates the cache, and then raises UserLevelChanged
		/// with a null sender. Subscribers therefore see the new level when they read UserLevel.
		/// </summary>
		public static void SaveUserLevel(UserLevel newLevel)
		{
			using(Microsoft.Win32.RegistryKey labAssistantKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(BaseKeyName))
			{
				if(labAssistantKey != null)
				{
					labAssistantKey.SetValue("UserLevel", (int)newLevel);
				}
				hasUserLevel = true;
				userLevel = newLevel;
				if(userLevelChanged != null)
					userLevelChanged(null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Loaded from HKEY_CURRENT_USER on first use. If it is missing, a new GUID is generated
		/// and stored, so the same client keeps its GUID across runs. A malformed stored string
		/// makes the Guid constructor throw FormatException.
		/// </summary>
		public static Guid ClientGuid
		{
			get
			{
				if(clientGuid == Guid.Empty)
				{
					using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BaseKeyName, false))
					{
						if(key != null)
						{
							string guidStr = (string)key.GetValue("ClientGuid", null);
							if(guidStr != null)
								clientGuid = new Guid(guidStr);
						}
					}
					if(clientGuid == Guid.Empty)
					{
						clientGuid = Guid.NewGuid();

						using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(BaseKeyName))
						{
							key.SetValue("ClientGuid", clientGuid.ToString());
						}
					}
				}
				return clientGuid;
			}
		}

		/// <summary>
		/// The machine name is read once and cached.
		/// </summary>
		public static string ClientName
		{
			get
			{
				if(clientName == null)
					clientName = System.Environment.MachineName;
				return clientName;
			}
		}

		/// <summary>
		/// An empty key name puts the value directly under the base key. common is true, so it is
		/// stored in HKEY_LOCAL_MACHINE and cached in commonSettings. Setting null throws
		/// ArgumentNullException from SetSetting.
		/// </summary>
		public static string ServiceUserName
		{
			get
			{
				return (string)GetSetting("", "ServiceAccount", "", true);
			}
			set
			{
				SetSetting("", "ServiceAccount", value, true);
			}
		}

		/// <summary>
		/// True unless HKEY_CURRENT_USER holds a Debug DWORD equal to exactly 1. The value is read
		/// once per process.
		/// </summary>
		public static bool FoolProve
		{
			get
			{
				if(!hasFoolProve)
				{
					using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BaseKeyName))
					{
						if(key != null)
						{
							object val = key.GetValue("Debug");

							if(val is int && (int)val == 1)
								foolProve = false;
						}
					}
					hasFoolProve = true;
				}
				return foolProve;
			}
		}

		/// <summary>
		/// Read from HKEY_LOCAL_MACHINE once. A stored value that is not a string is ignored, and a
		/// null result is cached too.
		/// </summary>
		private static string Variant
		{
			get
			{
				if(!hasVariant)
				{
					using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(BaseKeyName))
					{
						if(key != null)
						{
							object val = key.GetValue("Variant");

							if(val is string)
								variant = (string)val;
						}
					}
					hasVariant = true;
				}
				return variant;
			}
		}

		/// <summary>
		/// The comparison ignores case, so a stored "tamair" matches "TAMAir". When no variant is
		/// stored, the result is false.
		/// </summary>
		private static bool IsVariant(string strVariantCmp)
		{
			string strVariantMem = Variant;

			if( strVariantMem == null )
				return false;

			return string.Equals(strVariantCmp.ToLower(), strVariantMem.ToLower());
		}

		public static bool IsVariantTAMAir
		{
			get
			{
				return IsVariant( "TAMAir" );
			}
		}

		public static string ProductName
		{
			get
			{
				if(IsVariantTAMAir)
					return "TAM Air Assistant";
				else
					return "TAM Assistant";
			}
		}

		/// <summary>
		/// Embedded systems always get full menus without a registry lookup. Elsewhere a non-zero
		/// IncludeFullMenus DWORD in HKEY_LOCAL_MACHINE turns them on, and the default is false.
		/// </summary>
		public static bool IncludeFullMenus
		{
			get
			{
				if(LabAssistantCore.IsEmbedded)
					return true;

				if(!hasIncludeFullMenus)
				{
					using(Microsoft.Win32.RegistryKey key = LabAssistantSettings.OpenRegKeyLocalMachineLabAssistant())
					{
						if(key != null)
						{
							object val = key.GetValue("IncludeFullMenus");

							if(val is int)
								includeFullMenus = ((int)val != 0);
						}
					}
					hasIncludeFullMenus = true;
				}
				return includeFullMenus;
			}
		}

		/// <summary>
		/// Searches three folders in order: user application data, then shared, then internal. It
		/// returns the first path whose file exists, or null if none has the file. A file in the
		/// user folder therefore overrides the copies in the other two.
		/// </summary>
		public static string GetApplicationDataFile(string fileName)
		{
			string dir;
			string ret;

			dir = ApplicationDataFolder;
			ret = GaltaVan.Util.FileUtilities.appendToPath(dir, fileName);
			if(System.IO.File.Exists(ret))
				return ret;
						
			dir = SharedApplicationDataFolder;
			ret = GaltaVan.Util.FileUtilities.appendToPath(dir, fileName);
			if(System.IO.File.Exists(ret))
				return ret;

			dir = InternalApplicationDataFolder;
			ret = GaltaVan.Util.FileUtilities.appendToPath(dir, fileName);
			if(System.IO.File.Exists(ret))
				return ret;

			return null;
		}

		/// <summary>
		/// Each subkey of AddOns names one add-on. The value read is "Server" for a server
		/// application type and "Client" for any other type. Add-ons without that value are
		/// skipped, and a missing AddOns key gives an empty array.
		/// </summary>
		public static string[] GetAddOnPackageNames(ApplicationType applicationType)
		{
			System.Collections.ArrayList assemblySets = new System.Collections.ArrayList();

			using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\GaltaVan\LabAssistant\AddOns"))
			{
				if(key == null)
					return new string[0];

				string[] assemblyNames = key.GetSubKeyNames();

				foreach(string name in assemblyNames)
				{
					Microsoft.Win32.RegistryKey assemblyKey = key.OpenSubKey(name);
					string serverPackageFile = (string)assemblyKey.GetValue(applicationType == ApplicationType.Server ? "Server" : "Client");
					if(serverPackageFile != null)
						assemblySets.Add(serverPackageFile);
				}
			}

			string[] ret = new string[assemblySets.Count];
			assemblySets.CopyTo(ret);

			return ret;
		}

		/// <summary>
		/// The registry is consulted only when LabAssistantCore.RetrieveRegistryData is set. A
		/// non-zero CombatContentions DWORD then turns the contention evader on. This method never
		/// turns it off.
		/// </summary>
		public static void InitValueMonitorModel()
		{
			bool combat = false;
			if(LabAssistantCore.RetrieveRegistryData)
			{
				using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(BaseKeyName))
				{
					if(key != null)
					{
						object val = key.GetValue("CombatContentions");

						if(val != null && val is int)
							combat = ((int)val != 0);
					}
				}
			}

			if(combat)
				GaltaVan.DataSets.Lock.GroupLock.EnableContentionEvader();
		}
	}
}
