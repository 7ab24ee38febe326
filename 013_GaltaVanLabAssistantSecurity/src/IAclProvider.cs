using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// What the permissions editor needs of the owner of access control lists: the lists, the
	/// permissions and roles, and permission checks. The object ids are the owner's own.
	/// </summary>
	public interface IAclProvider
	{
		AccessControlList GetAccessControlList(object acoId);
		AccessControlList[] GetAccessControlListHierarchy(object acoId);
		void SetAccessControlList(object acoId, AccessControlList acl, bool resetChildPermissions);
		PermissionId[] GetPermissionsRecursive(object acoId);
		bool HasPermission(UserId entityId, object acoId, PermissionId permissionId);
		bool HasPermission(object acoId, PermissionId permissionId);
		void ResetChildPermissions(object acoId);
		PermissionInfo GetPermissionInfo(PermissionId permissionId);
		PermissionId[] GetAllPermissions();
		EntityRole[] GetRegisteredRoles();
		EntityRole GetRoleInfo(Guid roleId);
	}
}
