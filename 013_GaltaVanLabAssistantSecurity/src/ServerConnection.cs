/*
 * Holds one established server connection: its connection info, service provider, session id and
 * requested service names. Instances can only be created inside the assembly and start connected,
 * and the finalizer hands the object to ServerConnector.Disconnect.
 */
using System.Security.Principal;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// State of a server connection.
	/// </summary>
	public class ServerConnection
	{
		ServerConnectionInfo connectionInfo;
		ServiceProvider serviceProvider;
		SessionId sessionId;
		string[] requestedServices;
		/// <summary>
		/// ServerConnector.Disconnect clears this under SyncRoot, so a second Disconnect call for
		/// the same object returns early.
		/// </summary>
		internal bool connected;

		internal ServerConnection(ServerConnectionInfo connectionInfo,
			ServiceProvider serviceProvider, SessionId sessionId,
			string[] requestedServices) {
			this.connectionInfo = connectionInfo;
			this.serviceProvider = serviceProvider;
			this.sessionId = sessionId;
			this.requestedServices = (string[])requestedServices.Clone(); // Tamper proofing
			this.connected = true;
		}

		public ServerConnectionInfo ConnectionInfo {
			get { return connectionInfo; }
		}

		public ServiceProvider ServiceProvider {
			get { return serviceProvider; }
		}

		public SessionId SessionId {
			get { return sessionId; }
		}

		/// <summary>
		/// Each call returns a new array, so callers cannot change the list that Lookup matches
		/// against.
		/// </summary>
		public string[] GetRequestedServices() {
			return (string[])requestedServices.Clone(); // Tamper proofing
		}

		~ServerConnection() {
			ServerConnector.Disconnect(this, true);
		}

	}
}
