using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Describes an access controlled object: its id, its parent, its name, the permissions that
	/// apply to it, its type, and where and how it is shown in the security tree. Immutable.
	/// </summary>
	[Serializable]
	public class AcoInfo
	{
		private AcoId id;
		private AcoId parentId;
		private string name;
		private PermissionId[] permissions;
		private Guid objectTypeId;
		private int sortOrder;
		private bool showChildren;

		public AcoInfo(AcoId id, AcoId parentId, string name, PermissionId[] permissions,
			Guid objectTypeId, int sortOrder, bool showChildren)
		{
			this.id = id;
			this.parentId = parentId;
			this.name = name;
			this.permissions = permissions != null ? (PermissionId[])permissions.Clone() : new PermissionId[0];
			this.objectTypeId = objectTypeId;
			this.sortOrder = sortOrder;
			this.showChildren = showChildren;
		}

		/// <summary>
		/// An object of no particular type.
		/// </summary>
		public AcoInfo(AcoId id, AcoId parentId, string name, PermissionId[] permissions,
			int sortOrder, bool showChildren)
			: this(id, parentId, name, permissions, Guid.Empty, sortOrder, showChildren)
		{
		}

		public AcoId Id
		{
			get { return id; }
		}

		public AcoId ParentId
		{
			get { return parentId; }
		}

		public string Name
		{
			get { return name; }
		}

		public Guid ObjectTypeId
		{
			get { return objectTypeId; }
		}

		public int SortOrder
		{
			get { return sortOrder; }
		}

		public bool ShowChildren
		{
			get { return showChildren; }
		}

		public PermissionId[] GetPermissions()
		{
			return (PermissionId[])permissions.Clone();
		}

		public override string ToString()
		{
			return name;
		}
	}

	/// <summary>
	/// An access controlled object together with its access control list.
	/// </summary>
	[Serializable]
	public class FullAcoInfo
	{
		private AcoInfo baseInfo;
		private AccessControlList accessControlList;

		public FullAcoInfo(AcoInfo baseInfo, AccessControlList accessControlList)
		{
			this.baseInfo = baseInfo;
			this.accessControlList = accessControlList != null ? accessControlList : AccessControlList.Empty;
		}

		public AcoInfo BaseInfo
		{
			get { return baseInfo; }
		}

		public AccessControlList AccessControlList
		{
			get { return accessControlList; }
		}
	}
}
