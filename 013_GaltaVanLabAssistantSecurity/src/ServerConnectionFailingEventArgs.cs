/*
 * Lets a ServerConnectionFailing handler set Retry and replace ConnectionInfo.
 * ServerConnector.Connect then retries at most once with the new info. Retry starts false.
 */
namespace GaltaVan.LabAssistant.Security {
	using System;

	[Serializable]
	public class ServerConnectionFailingEventArgs : EventArgs {
		ServerConnectionInfo connectionInfo;
		bool retry;

		public ServerConnectionFailingEventArgs(
			ServerConnectionInfo connectionInfo) {
			this.connectionInfo = connectionInfo;
		}

		public ServerConnectionInfo ConnectionInfo {
			get { return connectionInfo; }
			set { connectionInfo = value; }
		}

		public bool Retry {
			get { return retry; }
			set { retry = value; }
		}
	}
}
