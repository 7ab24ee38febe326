using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// A registered permission: its id, the name shown for it and the category it is listed
	/// under. Immutable, so it can cross remoting boundaries by value.
	/// </summary>
	[Serializable]
	public class PermissionInfo
	{
		private PermissionId id;
		private string name;
		private string category;

		public PermissionInfo(PermissionId id, string name, string category)
		{
			this.id = id;
			this.name = name;
			this.category = category;
		}

		public PermissionId Id
		{
			get { return id; }
		}

		public string Name
		{
			get { return name; }
		}

		public string Category
		{
			get { return category; }
		}
	}
}
