/*
 * Gathers server settings from command-line switches and a machine-wide registry key into static
 * fields, then starts the device and experiment server. startRouter initialises core services,
 * remoting, security, type registrations and connection info in a fixed order, and runs the Router
 * on its own thread. A simulated-time speed-up factor can come from /speedup or the registry.
 * While it is active, StoreSpedUpOrigin saves a reference pair so that a restart with /i can
 * resume the accelerated clock. For /noreg to take effect, getArguments must run before
 * getRegistrySettings and startRouter. stopRouter stops the router and waits for the runner thread
 * to signal routerStopped.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Globalization;
using Microsoft.Win32;

using GaltaVan.RemObjects.Binary;
using GaltaVan.DataSets;
using GaltaVan.ISIGui;
using GaltaVan.Diagnostics;
using GaltaVan.Services;
using GaltaVan.Util;
using GaltaVan.StreamsAlt;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Runner;
using GaltaVan.LabAssistant.ExperimentsCommon;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;

namespace GaltaVan.LabAssistant.Server
{
	public class ServerBase 
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ServerBase));

		/// <summary>
		/// Name/number pair that lets ParseInt and WriteRegistryIntSet accept or emit a symbolic
		/// name in place of a number; names are matched case-insensitively.
		/// </summary>
		internal class IntEnum {
			internal string key;
			internal int value;

			internal IntEnum(string key, int value)
			{
				this.key = key;
				this.value = value;
			}
		}

		/// <summary>
		/// Local-time equivalent of the 1970-01-01 epoch. DoubleFromDateTime measures seconds from
		/// it, and InitSpeedUp adds seconds to it to rebuild a DateTime.
		/// </summary>
		private static readonly DateTime BaseTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, CultureInfo.InvariantCulture.Calendar));

		/// <summary>
		/// Port sets filled by getArguments and getRegistrySettings; AddToVectorSet keeps each free
		/// of duplicates. Numbers are stored one less than given, so /s3 stores 2, and /pE stores
		/// -1 in rs485Ports.
		/// </summary>
		private static IntVector accBoxPorts = new IntVector();
		private static IntVector digBoxPorts = new IntVector();
		private static IntVector scpiPorts = new IntVector();
		private static IntVector rs485Ports = new IntVector();
		private static IntVector grantPrethermostatPorts = new IntVector();
		private static IntVector haakePrethermostatPorts = new IntVector();
		private static IntVector autodetectPorts = new IntVector();
		/// <summary>
		/// -1 until a valid IpPort/BinaryPort registry value or a /g switch sets a port in
		/// 0..65535; unlike the serial port sets, this value is stored as given.
		/// </summary>
		internal static int gatewayPort = -1;
		private static int remotingPort = -1;
		/// <summary>
		/// Kept in 0..3 by both setters, which reject other numbers before casting to the enum.
		/// </summary>
		private static EmulationDeviceSetConfig emulationDeviceSetConfig = EmulationDeviceSetConfig._48Channel;
		private static bool useLoweredPriority = false;
		private static bool useRawAbsTime = false;
		private static Router router;
		private static RouterRunner routerRunner;
		/// <summary>
		/// Set lastingly by RouterRunner.run once Router.run returns; stopRouter waits on it.
		/// </summary>
		private static EventSemaphore routerStopped = new EventSemaphore();

		public static IntVector getRS485Ports() {
			return rs485Ports;
		}

		public static IntVector getSCPIPorts() {
			return scpiPorts;
		}

		public static IntVector getAccBoxPorts() {
			return accBoxPorts;
		}

		public static IntVector getDigBoxPorts()
		{
			return digBoxPorts;
		}

		public static IntVector getGrantPrethermostatPorts() {
			return grantPrethermostatPorts;
		}

		public static int[] HaakePrethermostatPorts {
			get { return haakePrethermostatPorts.ToArray();  }
		}

		public static IntVector getAutodetectPorts() {
			return autodetectPorts;
		}

        public static int RemotingPort {
            get {
                // Any negative stored value, including the initial -1, yields the 8085 default.
                return remotingPort < 0 ? 8085 : remotingPort;
            } 
        }

		public static EmulationDeviceSetConfig EmulationDeviceSetConfig {
			get { return emulationDeviceSetConfig; }
		}

		/// <summary>
		/// Stays invalid unless /speedup or the SpeedUpFactor registry value sets it; InitSpeedUp
		/// reads the registry only while it is still invalid, so the command line wins.
		/// </summary>
		static private DoubleEx speedUp;
		/// <summary>
		/// Set only by /i; with intermissionLength it tells InitSpeedUp to rebuild the sped-up
		/// start time from the reference saved by StoreSpedUpOrigin.
		/// </summary>
		private static bool continueSpedUpTime = false;
		/// <summary>
		/// Seconds of simulated time to add to the saved reference; -1 means use the real time
		/// elapsed since the reference was saved.
		/// </summary>
		private static double intermissionLength = 0.0;
		private static bool disableWatchdog = false;

		public static bool DisableWatchdog {
			get { return disableWatchdog; }
		}

		/// <summary>
		/// Case-insensitive dictionary match first, e.g. a key "Abc" matches "ABC". Otherwise
		/// int.Parse runs, which throws for empty or non-numeric text; the exception propagates to
		/// the caller.
		/// </summary>
		private static int ParseInt(string str, IntEnum[] dictionary) {
			if (dictionary != null) {
				for (int i = 0; i < dictionary.Length; i++) {
					if (String.Compare(str, dictionary[i].key, true) == 0) {
						return dictionary[i].value;
					}
				}
			}
			return int.Parse(str);
		}
		/// <summary>
		/// Adds a value to a set to a intVector ensuring that it doesn't exist in the list from before.
		/// </summary>
		/// <param name="intVector">The set represented as a intVector where we will store the value.</param>
		/// <param name="val">The value of which we want to make sure exists exactly once in the set.</param>
		internal static void AddToVectorSet(IntVector intVector, int val) {
			// Linear scan, so building a set of n values costs O(n²); the sets here hold only a
			// few ports.
			for (int i = 0; i < intVector.Count; i++) {
				if (intVector[i] == val) {
					return; // Already exists.
				}
			}

			intVector.Add(val);
		}
        /// <summary>
        /// Returns a int[] from a string array.
        /// </summary>
        /// <param name="regObj">The registry object (a string on comma seperated format).</param>
        /// <param name="dictionary">A dictionary with constants used as values in the comma seperated list.</param>
        /// <returns>The returned array.</returns>
		internal static int[] ParseRegistryIntSet(object regObj, params IntEnum[] dictionary) {
			IntVector res = new IntVector();
			// Walks the comma list piece by piece. "3,5,3" yields [3,5]. A trailing comma ends the
			// loop, so "3," yields [3]. An empty string yields an empty array, while "3,,5" passes
			// an empty piece to ParseInt, which throws.
			if (regObj is string) {
				string rs = (string)regObj;
				int pos = 0;
				while (pos < rs.Length) {
					int end = rs.IndexOf(',', pos);
					string str;
					if (end >= 0) {
						str = rs.Substring(pos, end-pos);
					} else {
						str = rs.Substring(pos);
					}
					int i = ParseInt(str, dictionary);
					AddToVectorSet(res, i);
					// Without this break the last piece, which has no comma after it, would loop
					// forever because pos would not advance.
					if (end < 0) break;
					pos = end+1;
				}
			}
			// A multi-string registry value is handled item by item; any other type, or null,
			// falls through to an empty result.
			if (regObj is string[]) {
				foreach (string str in (string[])regObj) {
					int i = ParseInt(str, dictionary);
					AddToVectorSet(res, i);
				}
			}
			return res.ToArray();
		}
        
        /// <summary>
        /// Returns a int[] from a string array.
        /// </summary>
        /// <param name="regObj">The registry object (a string on comma seperated format).</param>
        /// <returns>The returned array.</returns>
		internal static int[] ParseRegistryIntSet(object regObj) {
			return ParseRegistryIntSet(regObj, null);
		}

		/// <summary>
		/// Reverse of ParseRegistryIntSet. Each value that matches a dictionary entry is written as
		/// its key, and any other value as its number, joined with commas; [1,7] with an entry
		/// mapping 7 to "Seven" stores "1,Seven".
		/// </summary>
		internal static void WriteRegistryIntSet(RegistryKey regKey, string path, int[] intSet, params IntEnum[] dictionary) {
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < intSet.Length; i++) {
				if (i != 0) {
					sb.Append(',');
				}
				int x = intSet[i];
				bool gotIt = false;
				if (dictionary != null) {
					for (int j = 0; j < dictionary.Length; j++) {
						if (dictionary[j].value == x) {
							sb.Append(dictionary[j].key);
							gotIt = true;
							break;
						}
					}
				}
				if (gotIt == false) {
					sb.Append(x);
				}
			}
			regKey.SetValue(path, sb.ToString());
		}

		internal static void WriteRegistryIntSet(RegistryKey regKey, string path, int[] intSet) {
			WriteRegistryIntSet(regKey, path, intSet, null);
		}

		/// <summary>
		/// Retrive the setting contained in the registry.
		/// </summary>
		private static int? GetRegistryInt(RegistryKey key, string path) {
			// Returns null silently when the value is absent. A DWORD is returned directly, and a
			// string is parsed. A string that fails to parse, or a value of any other type, prints
			// a message and returns null.
			object regObj;
			try {
				regObj = key.GetValue(path);
				if (regObj == null) {
				  return null;
				}
				if ( regObj is int ) {
					return (int) regObj;					
				}
				if ( regObj is string ) {
					string s = (string) regObj;
					int x = int.Parse(s);
					return x;
				}
			} catch (Exception) {}
			Console.WriteLine(String.Format("Failed to parse registry entry \"{0}\"", path));
			return null;
		}

		/// <summary>
		/// Retrive the setting contained in the registry.
		/// </summary>
		public static void getRegistrySettings() {
			
			// /noreg clears this flag, and then no registry value overrides the defaults or
			// command-line settings.
			if (!LabAssistantCore.RetrieveRegistryData) {
				return;
			}

			// Opened writable, although only reads happen here. A missing key leaves every setting
			// untouched.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GaltaVan\\LabAssistant\\Router", true))
			{
			  if (key != null) 
			  {
				object regObj;

				// Digital acquisition boxes:
				regObj = key.GetValue("DigBoxPorts");
				if (regObj != null) {
					dbgLogger.Info("DigBoxPorts: "+regObj);
					int[] ports = ParseRegistryIntSet(regObj);
					for (int i = 0; i < ports.Length; i++) {
						// Registry port numbers get the same minus-one shift as the /d and /A
						// switches, so both sources produce comparable entries.
						AddToVectorSet(digBoxPorts, ports[i]-1);
					}
				}

				// Port for autodetection:
				regObj = key.GetValue("AutodetectPorts");
				if (regObj != null) {
					dbgLogger.Info("AutodetectPorts: "+regObj);
					int[] ports = ParseRegistryIntSet(regObj);
					for (int i = 0; i < ports.Length; i++) {
						AddToVectorSet(autodetectPorts, ports[i]-1);
					}
				}

				// Listen TCP port, check for new name first:
				string ipString = (string)key.GetValue("IpPort");
				if (ipString == null) {
					// Check for old name:
					ipString = (string)key.GetValue("BinaryPort");
				}
				if (ipString != null) {
					int port = Int32.Parse(ipString);
					if (port < 0 || port > 65535) {
						Console.WriteLine("Illegal port: "+ipString);
					} else {
						LabAssistant.Server.ServerBase.gatewayPort = port;
					}
				}
				
				// Listen remote access port
                string remotingString = (string)key.GetValue("RemotingPort");
				if (remotingString != null) {
					int port = Int32.Parse(remotingString);
					if (port < 0 || port > 65535) {
						Console.WriteLine("Illegal port: " + remotingString);
					} else {
						LabAssistant.Server.ServerBase.remotingPort = port;
					}
				}

				// DisableWatchdog
				var disableWatchdog = GetRegistryInt(key, "DisableWatchdog");
				if (disableWatchdog.HasValue) {
					ServerBase.disableWatchdog = disableWatchdog.Value != 0;
				}

				// emulationDeviceSetConfig
				try {
					var edsc = GetRegistryInt(key, "EmulationDeviceSetConfig");
					if (edsc.HasValue) {
						// Same 0..3 range as the /c switch.
						if (edsc.Value < 0 || edsc.Value >= 4) {
							Console.WriteLine("Illegal emulation device set config: "+edsc.Value);
						} else {
							emulationDeviceSetConfig = (EmulationDeviceSetConfig)edsc.Value;
						}
					}
				} catch (Exception) {
					Console.WriteLine("EmulationDeviceSetConfig registry syntax error");
				}

				// LoweredPriority
				try {
					var loweredPriority = GetRegistryInt(key, "LoweredPriority");
					if (loweredPriority.HasValue) {
						if (loweredPriority.Value < 0 || loweredPriority.Value > 1) {
							Console.WriteLine("Illegal LoweredPriority: "+loweredPriority.Value+" - must be 0 or 1");
						} else {
							useLoweredPriority = loweredPriority.Value != 0;
						}
					}
				} catch (Exception) {
					Console.WriteLine("LoweredPriority registry syntax error");
				}

				// RawAbsTime
				try {
					var rawValue = GetRegistryInt(key, "RawAbsTime");
					if (rawValue.HasValue) {
						if (rawValue.Value < 0 || rawValue.Value > 1) {
							Console.WriteLine("Illegal RawAbsTime: "+rawValue.Value+" - must be 0 or 1");
						} else {
							// Combined with OR, so a 0 here cannot clear a true already set by /R;
							// only a 1 changes the flag.
							useRawAbsTime |= rawValue.Value != 0;
						}
					}
				} catch (Exception) {
					Console.WriteLine("RawAbsTime registry syntax error");
				}
			  }
			}
		}

		/// <summary>
		/// Retrive the setting contained in the arguments. 
		/// </summary>
		public static void getArguments(string[] args) {
			// Each argument is handled on its own, so a later switch for the same single-valued
			// setting overrides an earlier one, while port switches accumulate.
			for(int i=0; i<args.Length; i++)
			{
				string s = args[i];
				// Must be seen before getRegistrySettings and startRouter run, since both consult
				// RetrieveRegistryData.
				if (s == "/noreg") {
					LabAssistantCore.RetrieveRegistryData = false;
				} else if(s.ToLower().StartsWith("/speedup:")) {
					speedUp = (DoubleEx)int.Parse(args[i].Substring("/speedup:".Length));
				}
				else {
					if (s.Length >= 2 && s[0] == '/') {
						// Switch letters are case-sensitive: 'a' and 'A', 'd' and 'D', 'g' and 'G'
						// select different settings.
						switch (s[1]) {
							case 's' : {
								if (s.Length >= 2) {
									string portString = s.Substring(2);
									try {
										int port = Int32.Parse(portString);
										// Serial-style ports must be 1..255 and are stored minus
										// one. Out-of-range or unparsable text prints a message
										// and is otherwise ignored.
										if (port < 1 || port > 255) {
											Console.WriteLine("Illegal port: "+portString);
										} else {
											AddToVectorSet(scpiPorts, port-1);
										}
									} catch (Exception) {
										Console.WriteLine("Illegal port: "+portString);
									}
								}
								break;
							}
							case 'p' : {
								if (s.Length >= 2) {
									// PORTS RS-485 (Tam-I/II)
									string portString = s.Substring(2);
									// "E" (any case) stores the sentinel -1 rather than a port
									// index.
									if (String.Compare(portString, "E", true) == 0) {
										AddToVectorSet(rs485Ports, -1);
									} else {
										try {
											int port = Int32.Parse(portString);
											if (port < 1 || port > 255) {
												Console.WriteLine("Illegal port: "+portString);
											} else {
												AddToVectorSet(rs485Ports, port-1);
											}
										} catch (Exception) {
											Console.WriteLine("Illegal port: "+portString);
										}
									}
								}
								break;
							}
							case 'a' : {
								if (s.Length >= 2) {
									// AccBox (only serial ex RS-485 so far...)
									string portString = s.Substring(2);
									try {
										int port = Int32.Parse(portString);
										if (port < 1 || port > 255) {
											Console.WriteLine("Illegal port: "+portString);
										} else {
											AddToVectorSet(accBoxPorts, port-1);
										}
									} catch (Exception) {
										Console.WriteLine("Illegal port: "+portString);
									}
								}
								break;
							}
							case 'd' : {
								if (s.Length >= 2) {
									// DigBox (only serial ex RS-485 so far...)
									string portString = s.Substring(2);
									try {
										int port = Int32.Parse(portString);
										if (port < 1 || port > 255) {
											Console.WriteLine("Illegal port: "+portString);
										} else {
											AddToVectorSet(digBoxPorts, port-1);
										}
									} catch (Exception) {
										Console.WriteLine("Illegal port: "+portString);
									}
								}
								break;
							}
							case 'G' : {
								if (s.Length >= 2) {
									// Grant prethermostat control (only serial ex RS-485 so far...)
									string portString = s.Substring(2);
									try {
										int port = Int32.Parse(portString);
										if (port < 1 || port > 255) {
											Console.WriteLine("Illegal port: "+portString);
										} else {
											AddToVectorSet(grantPrethermostatPorts, port-1);
										}
									} catch (Exception) {
										Console.WriteLine("Illegal port: "+portString);
									}
								}
								break;
							}
							case 'H' : {
								if (s.Length >= 2) {
									// Haake prethermostat control (only serial ex RS-485 so far...)
									string portString = s.Substring(2);
									try {
										int port = Int32.Parse(portString);
										if (port < 1 || port > 255) {
											Console.WriteLine("Illegal port: "+portString);
										} else {
											AddToVectorSet(haakePrethermostatPorts, port-1);
										}
									} catch (Exception) {
										Console.WriteLine("Illegal port: "+portString);
									}
								}
								break;
							}
							case 'A' : {
								if (s.Length >= 2) {
									// Autodetect device ports
									string portString = s.Substring(2);
									try {
										int port = Int32.Parse(portString);
										if (port < 1 || port > 255) {
											Console.WriteLine("Illegal port: "+portString);
										} else {
											AddToVectorSet(autodetectPorts, port-1);
										}
									} catch (Exception) {
										Console.WriteLine("Illegal port: "+portString);
									}
								}
								break;
							}
							case 'g' : {
								if (s.Length >= 2) {
									// Gateway port / IP: LogBox device acquisition boxes
									string portString = s.Substring(2);
									try {
										int port = Int32.Parse(portString);
										// Accepts 0..65535, the full TCP port range, and stores
										// the number unshifted.
										if (port < 0 || port > 65535) {
											Console.WriteLine("Illegal port: "+portString);
										} else {
											gatewayPort = port;
										}
									} catch (Exception) {
										Console.WriteLine("Illegal port: "+portString);
									}
								}
								break;
							}
							case 'c' : {
								if (s.Length >= 2) {
									// Emulation device set
									string portString = s.Substring(2);
									try {
										int port = Int32.Parse(portString);
										if (port < 0 || port >= 4) {
											Console.WriteLine("Illegal emulation device set config: "+portString);
										} else {
											emulationDeviceSetConfig = (EmulationDeviceSetConfig) port;
										}
									} catch (Exception) {
										Console.WriteLine("Illegal port: "+portString);
									}
								}
								break;
							}
							case 'l' : {
								// Lowered priority
								useLoweredPriority = true;
								break;
							}
							case 'R' : {
								// Raw absolute time
								useRawAbsTime = true;
								break;
							}
							case 'i' : {
								// Continue running into overnight using last week's intermission.
								if (s.Length == 2) {
									// No length given
									continueSpedUpTime = true;
									intermissionLength = -1;
								} else {
									string lenString = s.Substring(2);
									try {
										int len = Int32.Parse(lenString);
										// Minutes converted to seconds: /i30 gives 1800. An
										// unparsable length leaves both continueSpedUpTime and
										// intermissionLength unchanged.
										intermissionLength = len * 60;
										continueSpedUpTime = true;
									} catch (Exception) {
										Console.WriteLine("Illegal intermission length: "+lenString);
									}
								}
								break;
							}
							case 'U': {
								// Overridden UserManager address
								try {
									// Parses the text after "/U", with the security server's
									// default remoting port as the fallback port. A parse error
									// prints its message and keeps RouterSettings as the source.
									overriddenUserManagerConnection = ServerConnectionRegistryUtil.ParseServerConnectionInfoExArg(s.Substring("/U".Length), SecurityServerDefaultSettings.DefaultRemotingPort);
									hasOverriddenUserManagerConnection = true;
								} catch (Exception e) {
									Console.WriteLine(e.Message);
								}
								break;
							}
							case 'D': {
								// Overridden ResultsDb address
								try {
									overriddenResultsDbConnection = ServerConnectionRegistryUtil.ParseServerConnectionInfoExArg(s.Substring("/D".Length), DatabaseDefaultSettings.DefaultRemotingPort);
									hasOverriddenResultsDbConnection = true;
								} catch (Exception e) {
									Console.WriteLine(e.Message);
								}
								break;
							}
						}
					}
				}
			}
		}

		private static bool hasOverriddenUserManagerConnection;
		private static ServerConnectionInfo overriddenUserManagerConnection;

		public static ServerConnectionInfo UserManagerConnectionInfo {
			get {
				// The /U override wins; otherwise the RouterSettings value is used.
				if (hasOverriddenUserManagerConnection) {
					return overriddenUserManagerConnection;
				} else {
					return RouterSettings.UserManagerConnectionInfo;
				}
			}
		}

		private static bool hasOverriddenResultsDbConnection;
		private static ServerConnectionInfo overriddenResultsDbConnection;

		private static ServerConnectionInfo ResultsDbConnectionInfo {
			get {
				// Lookup order: the /D override, then the address the user manager reports, then
				// RouterSettings. Only a disconnected proxy or a null answer falls through to
				// RouterSettings; any other exception propagates. UserManagerProxy must already be
				// initialised, which startRouter does before reading this.
				if (hasOverriddenResultsDbConnection)
					return overriddenResultsDbConnection;
				else {
					try {
						ServerConnectionInfo sci = UserManagerProxy.Current.ResultsDbConnectionInfo;
						if (sci != null)
							return sci;
					} catch (ProxyDisconnectedException) {
					}
					return RouterSettings.ResultsDbConnectionInfo;
				}
			}
		}

		private static double DoubleFromDateTime(DateTime dateTime) {
			// Seconds, with fractions, since BaseTime: a DateTime one minute after BaseTime gives
			// 60.0.
			return (dateTime - BaseTime).Ticks / (double)TimeSpan.TicksPerSecond;
		}		

    /// <summary>
    /// Store In and Out-data in regist so that we can continue even if the server is restarted (that might happen
    /// over night).
    /// Only store data while in speed up time.
    /// </summary>
		static bool isSpedUpOriginCleared = false;
		/// <summary>
		/// Writes only while a speed-up factor other than 1 is active. The flag then ensures the
		/// values are blanked just once after speed-up stops, and the first call with factor 1 also
		/// blanks them. The two values pair a simulated time with the wall-clock seconds from
		/// DoubleFromDateTime.
		/// </summary>
		internal static void StoreSpedUpOrigin() {
			if (LabAssistant.Util.SmoothedTime.SpeedUpFactor != 1.0) {
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GaltaVan\\LabAssistant\\Router", true)) {
					if (key != null) {
						// Both references are taken together so that InitSpeedUp can relate
						// simulated time to real time at one instant.
						double absRef = AbsTime.Now.ToDouble();
						double timeRef = DoubleFromDateTime(DateTime.Now);

						key.SetValue("SpeedUpAbsRef", DoubleUtilities.toString(absRef));
						key.SetValue("SpeedUpTimeRef", DoubleUtilities.toString(timeRef));
						isSpedUpOriginCleared = false;
					}
				}
			} else if (!isSpedUpOriginCleared) {
				isSpedUpOriginCleared = true;
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GaltaVan\\LabAssistant\\Router", true)) {					
					if (key != null) {
						key.SetValue("SpeedUpAbsRef", "");
						key.SetValue("SpeedUpTimeRef", "");					
					}
				}
			}
		}
  
		/// <summary>
		/// Retrieves the SpeedUp data and stores it in our base time
		/// </summary>		
		private static void InitSpeedUp() {
			// First, read it from the default location:
			if (!speedUp.Valid && LabAssistantCore.RetrieveRegistryData) {
				// Reads SpeedUpFactor from the parent LabAssistant key, not the Router key. The
				// (int) cast expects a DWORD and defaults to 1 when the value is absent.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GaltaVan\\LabAssistant")) {					
					if (key != null) {
						double speedUpF = (int)key.GetValue("SpeedUpFactor", 1); 
						speedUp = (DoubleEx)speedUpF;
					}
				}
			}

			if (speedUp.Valid) {
				LabAssistant.Util.SmoothedTime.SpeedUpFactor = speedUp.Value;

				// Resuming needs a factor above 1, the /i switch and registry access. Blank
				// reference strings, as left by StoreSpedUpOrigin, skip the resume.
				if (speedUp.Value > 1.0 && continueSpedUpTime && LabAssistantCore.RetrieveRegistryData) {
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GaltaVan\\LabAssistant\\Router", false)) {					
						if (key != null) {
							string refAbsRef = key.GetValue("SpeedUpAbsRef") as string;
							string refTimeRef = key.GetValue("SpeedUpTimeRef") as string;
							if (refAbsRef != null && refTimeRef != null && refAbsRef.Length > 0 && refTimeRef.Length > 0) {
								double refAbs = DoubleUtilities.parse(refAbsRef);
								double refTime = DoubleUtilities.parse(refTimeRef);

								double tm = DoubleFromDateTime(DateTime.Now);
								double duration;
								// With intermissionLength -1 the simulated clock advances by the
								// real gap since the reference was saved, clamped at 0 if the wall
								// clock went backwards. With /i30 it advances by exactly 1800
								// seconds.
								if ( intermissionLength < 0 ) {
									duration = tm-refTime;
									if (duration < 0) {
										duration = 0;
									}
								} else {
									duration = intermissionLength;
								}

								double refAbsNow = refAbs+duration;

								double sf = speedUp.Value;
								// Solves refAbsNow = start + (tm - start) * sf for start, where
								// the denominator is negative because sf > 1. With sf=2, tm=1000
								// and refAbsNow=1500, start = (1500-2000)/(1-2) = 500, and 500 +
								// (1000-500)*2 = 1500.
								double maxTimeRef = (refAbsNow-tm*sf)/(1-speedUp.Value);
                                TimeSpan ts0 = TimeSpan.FromSeconds(maxTimeRef);
								DateTime firstStart = BaseTime + ts0;

                                LabAssistant.Util.SmoothedTime.SpeedUpStartTime = firstStart;
							}
						}
					}
				}

			}
		}

		private static void RegisterAuditCategories() {
			// Registers five audit categories, one each for device settings, advanced device
			// settings, experiments, hardware communication and the transporter.
			AuditManager.Current.RegisterAuditCategory(new AuditCategory("Standard device", Devices.DeviceAuditCategoryIds.ChangedSetting));
			AuditManager.Current.RegisterAuditCategory(new AuditCategory("Advanced device", Devices.DeviceAuditCategoryIds.ChangedAdvancedSetting));
			AuditManager.Current.RegisterAuditCategory(new AuditCategory("Experiment", Experiments.ExperimentAuditCategoryIds.Standard));
			AuditManager.Current.RegisterAuditCategory(new AuditCategory("Hardware communication", ServerAuditCategoryIds.Communication));
			AuditManager.Current.RegisterAuditCategory(new AuditCategory("Transporter", ServerAuditCategoryIds.Transporter));
		}

		private static void CheckSecurityServer() {
			// Runs only when the rights manager is reachable or security is switched off. In
			// no-security mode the server object is not registered, but device and experiment
			// security are still initialised.
			if (RightsManagerProxy.Current.IsConnected || RightsManagerProxy.Current.NoSecurity ) {	
				try {
					if (!RightsManagerProxy.Current.NoSecurity) {
						// Registers the server under RouterSettings.ServerAcoId, named after the
						// network system name and granting the Connect permission.
						RightsManagerProxy.Current.RegisterObject(new AcoInfo(RouterSettings.ServerAcoId, RightsManagerProxy.Current.DeviceCategoryId, LabAssistantSettings.getNetworkSettings().systemName, new PermissionId[] { ServerRights.Connect }, StandardAcoTypeIds.Device, 0, true ));
					}

					DeviceManager.Local.InitSecurity(RouterSettings.ServerAcoId);
					ExperimentManager.Local.InitSecurity();
				} catch (Exception ex) {
					// Communication failures are swallowed here because the Connected handler
					// calls this again when the rights manager connects.
					if (!ExceptionManager.IsCommunicationException(ex)) {
						ExceptionManager.UnexpectedException(ex);
					}
				}
			}
		}

		public static void startRouter(string[] args) {
			try {
				// The speed-up factor and start time must be set before enforceSmoothedTimes and
				// before any component reads the time.
				InitSpeedUp();
				LabAssistant.Util.SmoothedTime.enforceSmoothedTimes();

				dbgLogger.Info("StartRouter entered");

				LabAssistantCore.Init(ApplicationType.Server,
					new AuditLogger("$Standard.Program.DeviceServer", RouterSettings.ServerAcoId.ToGuid(), ObjectIdType.Unknown, StandardAuditCategoryIds.Program),
					new AuditLogger("$Security.Program.DeviceServer", RouterSettings.ServerAcoId.ToGuid(), ObjectIdType.Unknown, StandardAuditCategoryIds.Security));

				// This uses the RemotingPort property, which falls back to 8085 when no
				// RemotingPort is configured.
				LabAssistantCore.InitRemotingServer(RemotingPort);
				LabAssistantCore.InitRemotingClient();

				LabAssistantCore.StandardLogger.Info("Lab Assistant Device and Experiment server started.");

				// By default the process runs at AboveNormal priority; /l or LoweredPriority=1
				// leaves the priority unchanged.
				if (!useLoweredPriority) {
					Process process = Process.GetCurrentProcess();
					process.PriorityClass = ProcessPriorityClass.AboveNormal;
				}

				dbgLogger.Info("router checkpoint 1");

				TimeSynchronizer.RemoteTimesAreAbsolutes = useRawAbsTime;

				LabAssistantSettings.InitEmbeddedSessionId();

				// The user manager proxy must be initialised before ResultsDbConnectionInfo is
				// read further down, since that property queries UserManagerProxy.Current.
				ServerConnectionInfo umci = UserManagerConnectionInfo;
				UserManagerProxy.InitCurrent(umci);

				RegisterAuditCategories();

				dbgLogger.Info("router checkpoint 2");

				PolynomialBaselineDefinition.registerType();
				TableSectionsValue.registerType();
				Devices.DeviceRootValue.RegisterType();
				TableCalculator.RegisterFunctions();

				dbgLogger.Info("router checkpoint 3");

                DbFileConverter dbFileConv = new DbFileConverter();
                AbstractFileConverter.RegisterConverter(dbFileConv);

				dbgLogger.Info("router checkpoint 4");

				BinarySocketsProvider.Init(RouterSettings.BinarySocketsPort);

				// Subscribing before the direct call means a rights-manager connection made later
				// still triggers registration; if already connected, the next line does it now.
				RightsManagerProxy.Current.Connected += Current_Connected;

				CheckSecurityServer();

				TableAlgebraImplRegistrator.RegisterAlgebraImplementations();

				ServerConnectionInfo rci = ResultsDbConnectionInfo;
				ResultsDbConnector.DefaultResultsDbConnectionInfo = rci;
                dbgLogger.Info("router checkpoint 5");

				NetworkSettings ns = LabAssistantSettings.getNetworkSettings();
				string address = ns.systemName;
                dbgLogger.Info("router checkpoint 6");
				// Publishes this server's own address, built from the system name, system GUID,
				// local IP and the same RemotingPort used for the remoting server.
				ServerConnectionInfo.InitLocalServerConnectionInfo(
					new TcpServerConnectionInfo(
						address,
						new ServerId(RouterSettings.getSystemGuid().ToString()),
            NetworkSettings.GetLocalIpAddress(), RemotingPort));
                
				ExperimentManager localExperimentServer = ExperimentManager.Local;

				dbgLogger.Info("router checkpoint 7");
                dbgLogger.Info("router checkpoint 8");

				DeviceMapTamAir.Init();
				
				// router must be assigned before the thread starts, because RouterRunner.run reads
				// the static field. Any exception in startRouter goes to Unexpected.exception, and
				// the steps after it are skipped.
				routerRunner = new RouterRunner();
				router = new Router(args);
				new ThreadEx(new ThreadStart(routerRunner.run)){ Name = "Router.run" }.Start();

				dbgLogger.Info("Lab Assistant Device and Experiment Server started");
			} catch (Exception e) {
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Requires startRouter to have constructed the router; otherwise router is null. The wait
		/// on routerStopped is bounded by the 60000 argument, and an interrupted wait is ignored,
		/// so the stop messages are logged either way.
		/// </summary>
		public static void stopRouter() {
			dbgLogger.Info("Stopping router");
			router.stop();
			try {
				routerStopped.await(60000);
			} catch (ThreadInterruptedException) {}

			dbgLogger.Info("Router stopped");

			LabAssistantCore.StandardLogger.Info("Lab Assistant Device and Experiment server stopped.");
		}

		/// <summary>
		/// The security check is queued on a pool thread rather than run on the thread raising the
		/// Connected event; every connection triggers it again.
		/// </summary>
		private static void Current_Connected(object sender, EventArgs e) {
			ThreadPoolEx.QueueUserWorkItem(new WaitCallback(
                (state) => {
                    CheckSecurityServer();
                }));
		}

				/// <summary>
				/// Thread body started by startRouter. It signals routerStopped only after
				/// Router.run returns, which stopRouter waits for.
				/// </summary>
				class RouterRunner {

			public void run() {				
				router.run();
				routerStopped.SetLasting();
			}
		}
	}
}
