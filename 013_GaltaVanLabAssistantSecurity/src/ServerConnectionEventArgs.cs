/*
 * Carries a ServerConnection in disconnect event arguments, and converts server settings between
 * registry values, argument strings and TcpServerConnectionInfo objects. The Ex variants treat an
 * empty key, an empty or "-" argument, or a null info as no server. A null info deletes every
 * value, and an empty key parses back to null. The dictionary from CreateDefaultTcpIpProperties
 * supplies Protocol and RemotingPort when a key lacks them.
 */
namespace GaltaVan.LabAssistant.Security {
	using System;
	using GaltaVan.Util;
	using Microsoft.Win32;
	using System.Collections;

	[Serializable]
	public class ServerConnectionEventArgs : EventArgs {
		ServerConnection connection;

		public ServerConnectionEventArgs(ServerConnection connection) {
			this.connection = connection;
		}

		public ServerConnection Connection {
			get { return connection; }
		}
	}

	public class ServerConnectionRegistryUtil {

		public ServerConnectionRegistryUtil() {
		}

		/// <summary>
		/// The keys set here are the ones ParseServerConnectionInfo uses as fallbacks.
		/// </summary>
		public static IDictionary CreateDefaultTcpIpProperties(
			int defaultRemotingPort) {
			Hashtable dict = new Hashtable();
			dict["Protocol"] = "TcpIp";
			dict["RemotingPort"] = defaultRemotingPort;
			return dict;
		}

		public static ServerConnectionInfo
			ParseServerConnectionInfo(
			RegistryKey key,
			IDictionary defaultPropertiesProvider) {
			try {
				string displayName = (string) key.GetValue("DisplayName");
				string serverIdStr = (string) key.GetValue("ServerId", null);
				ServerId serverId;
				if (serverIdStr != null && serverIdStr.Length > 0)
					serverId = new ServerId(serverIdStr);
				else
					serverId = ServerId.Empty;

				string protocol =
					(string) key.GetValue("Protocol",
					defaultPropertiesProvider["Protocol"]);
				// A null protocol, or "TcpIp" compared case-sensitively, yields TCP settings; any
				// other protocol is passed to Unexpected.exception instead of building a result.
				if (protocol == null || String.Compare(protocol, "TcpIp") == 0) {
					string hostName = (string) key.GetValue("HostName");
					// The cast needs the stored value or default to be an int, which is what
					// WriteServerConnectionInfo writes for the port.
					int remotingPort =
						(int) key.GetValue("RemotingPort",
						defaultPropertiesProvider["RemotingPort"]);
					return new TcpServerConnectionInfo(displayName,
						serverId,
						hostName,
						remotingPort);
				}
				else {
					Unexpected.exception(
						new InternalErrorException(
						"Illegal registry format of ServerConnectionInfo"));
				}
			}
			catch (Exception e) {
				Unexpected.exception(e);
			}
			return null;
		}

		public static ServerConnectionInfo
			ParseServerConnectionInfoEx(
			RegistryKey key,
			IDictionary defaultPropertiesProvider) {
			try {
				// A key with no values means no configured server, rather than a server built from
				// defaults.
				if (key.GetValueNames().Length == 0)
					return null;

				return ParseServerConnectionInfo(key, defaultPropertiesProvider);
			}
			catch (Exception e) {
				Unexpected.exception(e);
				return null;
			}
		}

		public static void WriteServerConnectionInfo(
			ServerConnectionInfo serverInfo,
			RegistryKey dest) {
			dest.SetValue("DisplayName", serverInfo.DisplayName);
			dest.SetValue("ServerId", serverInfo.ServerId.ToString());
			if (serverInfo is TcpServerConnectionInfo) {
				TcpServerConnectionInfo tcpServerInfo =
					(TcpServerConnectionInfo) serverInfo;
				dest.SetValue("Protocol", "TcpIp");
				dest.SetValue("HostName", tcpServerInfo.HostName);
				dest.SetValue("RemotingPort", tcpServerInfo.RemotingPort);
			}
			else
				throw new InternalErrorException(
					"Unknown type of ServerConnectionInfo");
		}

		public static void WriteServerConnectionInfoEx(
			ServerConnectionInfo serverInfo,
			RegistryKey dest) {
			if (serverInfo != null)
				WriteServerConnectionInfo(serverInfo, dest);
			else {
				// Delete them all
				string[] values = dest.GetValueNames();
				for (int i = 0; i < values.Length; i++)
					dest.DeleteValue(values[i]);
			}
		}

		public static ServerConnectionInfo
			ParseServerConnectionInfoArg(
			string argument,
			int defaultPort) {
			string rest = argument;

			string domain = rest;
			int remotingPort = defaultPort;

			// For example "host:5000" gives domain "host" and port 5000, while "host" keeps
			// defaultPort; the whole argument becomes the display name.
			int iColon = rest.IndexOf(':');
			if (iColon >= 0) {
				domain = rest.Substring(0, iColon);
				string remotingPortStr = rest.Substring(iColon + 1);
				try {
					remotingPort = Int32.Parse(remotingPortStr);
				}
				catch (Exception) {
					// An empty or non-numeric part after the colon ends here, with the bad text in
					// the message.
					throw new ArgumentException(
						"Illegal port: " + remotingPortStr);
				}
			}

			ServerConnectionInfo result =
				new TcpServerConnectionInfo(argument,
				ServerId.Empty, domain, remotingPort);

			return result;
		}

		public static ServerConnectionInfo
			ParseServerConnectionInfoExArg(
			string argument,
			int defaultPort) {
			if (argument.Length == 0 || argument.Equals("-"))
				return null;
			else
				return ParseServerConnectionInfoArg(argument, defaultPort);
		}

	}
}
