using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// A category that audit entries are filed under, with the name shown for it. Two categories
	/// are equal when both id and name are.
	/// </summary>
	[Serializable]
	public class AuditCategory
	{
		private string name;
		private Guid id;

		public AuditCategory(string name, Guid id)
		{
			this.name = name;
			this.id = id;
		}

		public string Name
		{
			get { return name; }
		}

		public Guid Id
		{
			get { return id; }
		}

		public override bool Equals(object obj)
		{
			AuditCategory category = obj as AuditCategory;
			return category != null && category.id == id && category.name == name;
		}

		public override int GetHashCode()
		{
			return id.GetHashCode();
		}

		public override string ToString()
		{
			return name;
		}
	}
}
