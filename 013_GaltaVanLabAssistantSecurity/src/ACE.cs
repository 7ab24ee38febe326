using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Access control entry: grants or denies a user or group a set of permissions. Immutable;
	/// equal when type, entity and permissions (in order) are.
	/// </summary>
	[Serializable]
	public class ACE
	{
		private EntryType entryType;
		private UserId entityId;
		private PermissionId[] permissions;

		public ACE(EntryType entryType, UserId entityId, PermissionId[] permissions)
		{
			this.entryType = entryType;
			this.entityId = entityId;
			this.permissions = permissions != null ? (PermissionId[])permissions.Clone() : new PermissionId[0];
		}

		public EntryType EntryType
		{
			get { return entryType; }
		}

		public UserId EntityId
		{
			get { return entityId; }
		}

		public PermissionId[] GetPermissions()
		{
			return (PermissionId[])permissions.Clone();
		}

		/// <summary>
		/// The array itself; callers must not change it.
		/// </summary>
		internal PermissionId[] InternalGetPermissions()
		{
			return permissions;
		}

		/// <summary>
		/// True if the entry lists the permission (whether it grants or denies it).
		/// </summary>
		public bool HasPermission(PermissionId permission)
		{
			return Array.IndexOf(permissions, permission) >= 0;
		}

		public override bool Equals(object obj)
		{
			ACE ace = obj as ACE;
			if(ace == null || ace.entryType != entryType || ace.entityId != entityId
				|| ace.permissions.Length != permissions.Length)
				return false;
			for(int i = 0; i < permissions.Length; i++)
			{
				if(ace.permissions[i] != permissions[i])
					return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			return entityId.GetHashCode() ^ (int)entryType;
		}
	}
}
