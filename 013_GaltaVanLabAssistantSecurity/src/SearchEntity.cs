namespace GaltaVan.LabAssistant.Security
{
	using System;

	/// <summary>
	/// Determines of users, groups or both should be returned by an search.
	/// </summary>
	[Flags]
	public enum SearchEntity
	{
		/// <summary>
		/// Only users should be returned.
		/// </summary>
		Users = 1,

		/// <summary>
		/// Only groups should be returned.
		/// </summary>
		Groups = 2,

		/// <summary>
		/// Both users and groups should be returned.
		/// </summary>
		All = 3,

		/// <summary>
		/// The other names that the parts use for the same values.
		/// </summary>
		User = Users,
		AllUsers = Users,
		Group = Groups,
		AllGroups = Groups
	}
}
