/*
 * Passed to ServerConnectionStarted handlers before a connection is made. Setting Cancel makes
 * ServerConnector.Connect skip connecting and return null.
 */
namespace GaltaVan.LabAssistant.Security
{
	public class ServerConnectionStartEventArgs
	{
		bool cancel;
		ServerConnectionInfo connectionInfo;

		public ServerConnectionStartEventArgs(ServerConnectionInfo connectionInfo)
		{
			this.connectionInfo = connectionInfo;
		}

		public bool Cancel {
			get { return cancel; }
			set { cancel = value; }
		}

		public ServerConnectionInfo ConnectionInfo {
			get { return connectionInfo; }
		}
	}
}
