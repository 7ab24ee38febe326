namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Where an application data file (AppDataFileSet) lives: the user's own folder, the folder
	/// shared by all users, or the program's internal, per-language folder.
	/// </summary>
	public enum AppDataLocation {
		Local,
		Shared,
		Internal
	}
}
