namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Whether an access control entry grants or denies its permissions. Allow and Grant are the
	/// two names the parts use for the same value.
	/// </summary>
	public enum EntryType
	{
		Allow = 0,
		Grant = Allow,
		Deny = 1
	}
}
