namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// How a user account stands towards the directory: a local account of the security server, a
	/// directory account, or a directory account that the directory no longer holds.
	/// </summary>
	public enum ActiveDirectoryStatus
	{
		NonAdUser = 0,
		AdUser = 1,
		Removed = 2
	}
}
