namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Finds users and groups whose name matches a filter.
	/// </summary>
	public interface IEntitySearcher
	{
		/// <summary>
		/// A filter ending with '*' matches names that begin with the text before it; otherwise
		/// a name must equal the filter. Case is ignored.
		/// </summary>
		DomainEntityInfo[] SearchUsersAndGroups(string filter, SearchEntity searchEntities);
	}
}
