/*
 * Defines an empty placeholder class and an event-argument type that hands a found server's
 * connection info to handlers.
 */
namespace GaltaVan.LabAssistant.Devices.Com {
	public class RouterNClientCommon {
		public RouterNClientCommon() {
		}
	}
	
	public class FoundServerEventArgs {
		private GaltaVan.LabAssistant.Security.ServerConnectionInfo serverConnectionInfo;
		
		public FoundServerEventArgs(GaltaVan.LabAssistant.Security.ServerConnectionInfo serverConnectionInfo) {
			// Stored as given, null included; Info returns it unchanged.
			this.serverConnectionInfo = serverConnectionInfo;
		}

		/// <summary>
		/// Gets the returned info object.
		/// </summary>
		public GaltaVan.LabAssistant.Security.ServerConnectionInfo Info {
			get {
				return serverConnectionInfo;
			}
		}
	}
}
