using System;
using System.Net.NetworkInformation;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Event args for events in which one or more <see cref="ServerConnectionInfo"/> instances
	/// are passed as params.
	/// </summary>
	public class ServerConnectionInfoEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the connection info given to the constructor. It may be null.
		/// </summary>
		private ServerConnectionInfo serverConnectionInfo;

		public ServerConnectionInfoEventArgs(ServerConnectionInfo serverConnectionInfo)
		{
			this.serverConnectionInfo = serverConnectionInfo;
		}

		public ServerConnectionInfo ServerConnectionInfo
		{
			get { return serverConnectionInfo; }
		}
	}
}
