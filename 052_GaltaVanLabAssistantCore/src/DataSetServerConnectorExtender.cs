using System;
using System.Collections;
using System.IO;

using GaltaVan.Com;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// Joins the data sets to the server connections: a connection that asks for the server's
	/// "BinarySocketsProvider" opens the server's "dataset" stream at its gateway and hands it to
	/// the ValueClientManager under the server's id (the id the server's values carry), and the
	/// last connection to a server that goes removes it again.
	/// </summary>
	public class DataSetServerConnectorExtender : IServerConnectorExtender
	{
		private const string ServiceName = "BinarySocketsProvider";
		private const string StreamId = "dataset";

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(DataSetServerConnectorExtender));

		private readonly Hashtable connectionHosts = new Hashtable();
		private readonly Hashtable hostCounts = new Hashtable();

		public bool PrepareServerConnection(ServerConnection serverConnection)
		{
			TcpServerConnectionInfo info = serverConnection.ConnectionInfo as TcpServerConnectionInfo;
			if (info == null || info.Equals(ServerConnectionInfo.Local)
				|| Array.IndexOf(serverConnection.GetRequestedServices(), ServiceName) < 0)
				return true;

			try
			{
				string idHost = serverConnection.ServiceProvider.ServerId.ToString();
				lock (hostCounts)
				{
					if (!hostCounts.ContainsKey(idHost))
					{
						BinarySocketsProvider provider = (BinarySocketsProvider)serverConnection.ServiceProvider.GetService(ServiceName);
						ValueClientManager.addHost(idHost, new StreamSubChannel.Client(OpenStream(info.HostName, provider.Port)));
						hostCounts[idHost] = 0;
					}
					hostCounts[idHost] = (int)hostCounts[idHost] + 1;
					connectionHosts[serverConnection] = idHost;
				}
				return true;
			}
			catch (Exception ex)
			{
				dbgLogger.Error("Failed to open the data set stream of " + info, ex);
				return false;
			}
		}

		public void PreparedServerConnectionFailed(ServerConnection serverConnection)
		{
			Release(serverConnection);
		}

		public void ServerDisconnected(ServerConnection serverConnection)
		{
			Release(serverConnection);
		}

		private void Release(ServerConnection serverConnection)
		{
			string idHost;
			lock (hostCounts)
			{
				idHost = (string)connectionHosts[serverConnection];
				if (idHost == null)
					return;
				connectionHosts.Remove(serverConnection);
				int count = (int)hostCounts[idHost] - 1;
				if (count > 0)
				{
					hostCounts[idHost] = count;
					return;
				}
				hostCounts.Remove(idHost);
			}
			ValueClientManager.removeHost(idHost);
		}

		/// <summary>
		/// Opens a stream of the server's gateway: the stream's id goes first, and the gateway
		/// answers 1 where it serves that stream.
		/// </summary>
		private static DuplexStream OpenStream(string hostName, int port)
		{
			TcpClientDuplexStream stream = new TcpClientDuplexStream(hostName, port);
			new DataWriter(stream.getStream()).writeString(StreamId);
			int answer = new DataReader(stream.getStream()).readInt32();
			if (answer != 1)
			{
				stream.close();
				throw new IOException(string.Format("The server does not serve the stream \"{0}\": {1}", StreamId, answer));
			}
			return stream;
		}
	}
}
