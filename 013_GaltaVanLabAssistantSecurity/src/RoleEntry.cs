using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// An entry of an access control list that gives a user or group a role. Immutable; equal
	/// when entity and role are.
	/// </summary>
	[Serializable]
	public class RoleEntry
	{
		private UserId entityId;
		private Guid roleId;

		public RoleEntry(UserId entityId, Guid roleId)
		{
			this.entityId = entityId;
			this.roleId = roleId;
		}

		public UserId EntityId
		{
			get { return entityId; }
		}

		public Guid RoleId
		{
			get { return roleId; }
		}

		public override bool Equals(object obj)
		{
			RoleEntry entry = obj as RoleEntry;
			return entry != null && entry.entityId == entityId && entry.roleId == roleId;
		}

		public override int GetHashCode()
		{
			return entityId.GetHashCode() ^ roleId.GetHashCode();
		}
	}
}
