namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Enumeration telling whether an executable is newer in embedded version as compared to being installed.
	/// </summary>
	public enum VersionChange {
		/// <summary>
		/// Sign follows comparison order: negative means the embedded copy is newer.
		/// </summary>
		EmbeddedNewer = -1, Same = 0, EmbeddedOlder = +1
	}
}
