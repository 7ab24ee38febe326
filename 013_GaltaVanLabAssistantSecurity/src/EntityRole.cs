using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// A role: a named set of permissions that a role entry gives an entity at once. Roles
	/// registered under the same id by several parts are merged by the rights manager, so a role
	/// may be made with its permissions only.
	/// </summary>
	[Serializable]
	public class EntityRole
	{
		private Guid id;
		private string name;
		private PermissionId[] permissions;

		public EntityRole(Guid id, string name, params PermissionId[] permissions)
		{
			this.id = id;
			this.name = name != null ? name : "";
			this.permissions = permissions != null ? (PermissionId[])permissions.Clone() : new PermissionId[0];
		}

		public EntityRole(Guid id, params PermissionId[] permissions)
			: this(id, null, permissions)
		{
		}

		public Guid Id
		{
			get { return id; }
		}

		public string Name
		{
			get { return name; }
		}

		public PermissionId[] GetPermissions()
		{
			return (PermissionId[])permissions.Clone();
		}

		public bool ContainsPermission(PermissionId permission)
		{
			return Array.IndexOf(permissions, permission) >= 0;
		}

		/// <summary>
		/// The array itself; callers must not change it.
		/// </summary>
		internal PermissionId[] InternalGetPermissions()
		{
			return permissions;
		}

		public override string ToString()
		{
			return name;
		}
	}
}
