/*
 * Defines one public integer constant, DefaultRemotingPort, for other code to read.
 */
namespace GaltaVan.LabAssistant.ResultsDb {
	public class DatabaseDefaultSettings {
		public const int DefaultRemotingPort = 4711;

		public DatabaseDefaultSettings() {
		}
	}
}
