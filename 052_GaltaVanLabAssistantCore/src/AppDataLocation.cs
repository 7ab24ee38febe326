namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// Where an application data file lies: the user's own folder, the shared folder or the
	/// program's internal folder (LabAssistantSettings' folders of those names).
	/// </summary>
	public enum AppDataLocation
	{
		Local,
		Shared,
		Internal,
	}
}
