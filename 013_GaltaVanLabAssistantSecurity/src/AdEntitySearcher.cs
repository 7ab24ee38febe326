namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Stand-in for the search of the Windows domain's directory (Active Directory) for users and
	/// groups. These machines belong to no domain, so it finds nothing; the security server's own
	/// users and groups are what runs here.
	/// </summary>
	public class AdEntitySearcher : IEntitySearcher
	{
		public DomainEntityInfo[] SearchUsersAndGroups(string filter, SearchEntity searchEntities)
		{
			return new DomainEntityInfo[0];
		}
	}
}
