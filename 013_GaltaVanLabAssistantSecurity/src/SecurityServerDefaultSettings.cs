namespace GaltaVan.LabAssistant.Security {
	/// <summary>
	/// Holds the default port that CreateDefaultTcpIpProperties and argument parsing can fall back
	/// on.
	/// </summary>
	public class SecurityServerDefaultSettings {

		/// <summary>
		/// Default port that the server listens to.
		/// </summary>
		public const int DefaultRemotingPort = 4712;

		public SecurityServerDefaultSettings() {
		}
	}
}
