namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Representing the set of programs maintained by updating through SystemUpdater.
	/// </summary>
	public enum EmbeddedProgram {
		/// <summary>
		/// Members map by position; add new programs at the end only.
		/// </summary>
		WatchDog, LabAssistant, FrameWork
	}
}
