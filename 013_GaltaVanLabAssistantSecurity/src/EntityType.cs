namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The kind of a domain entity: a user or a group of users.
	/// </summary>
	public enum EntityType
	{
		User = 0,
		Group = 1
	}
}
