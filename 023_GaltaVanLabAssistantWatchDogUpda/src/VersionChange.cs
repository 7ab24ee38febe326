using GaltaVan.Util;

namespace GaltaVan.LabAssistant.WatchDog.Updater {
	/// <summary>
	/// Signs follow a comparison of installed against embedded: negative means the embedded program
	/// is newer.
	/// </summary>
	public enum VersionChange {
		EmbeddedNewer = -1, Same = 0, EmbeddedOlder = 1
	}
}
