/*
 * Adapts an IRightsManager to IAclProvider: every member forwards to the wrapped manager, and
 * members that take an object ACO identifier cast it to AcoId first.
 */
using System;
using System.Diagnostics;

namespace GaltaVan.LabAssistant.Security
{
	public class RightsManagerAclProvider : IAclProvider
	{
		IRightsManager rightsManager;

		/// <summary>
		/// The null check is a Debug.Assert, so it only runs in debug builds. Otherwise a null
		/// manager surfaces as a NullReferenceException on the first forwarded call.
		/// </summary>
		public RightsManagerAclProvider(IRightsManager rightsManager) {
			Debug.Assert(rightsManager != null);
			this.rightsManager = rightsManager;
		}

		/// <summary>
		/// An acoId that is not an AcoId makes the cast throw InvalidCastException before the
		/// manager is called.
		/// </summary>
		public AccessControlList GetAccessControlList(object acoId) {
			return rightsManager.GetAccessControlList((AcoId)acoId);
		}

		public AccessControlList[] GetAccessControlListHierarchy(object acoId) {
			return rightsManager.GetAccessControlListHierarchy((AcoId)acoId);
		}

		public void SetAccessControlList(object acoId, AccessControlList acl, bool resetChildPermissions) {
			rightsManager.SetAccessControlList((AcoId)acoId, acl, resetChildPermissions);
		}

		public PermissionId[] GetPermissionsRecursive(object acoId) {
			return rightsManager.GetPermissionsRecursive((AcoId)acoId);
		}

		public bool HasPermission( UserId entityId, object acoId, PermissionId permissionId ) {
			return rightsManager.HasPermission(entityId, (AcoId)acoId, permissionId);
		}

		public bool HasPermission(object acoId, PermissionId permissionId) {
			return rightsManager.HasPermission((AcoId)acoId, permissionId);
		}

		public void ResetChildPermissions(object acoId) {
			rightsManager.ResetChildPermissions((AcoId)acoId);
		}

		/// <summary>
		/// Calls that take no ACO identifier pass their arguments through unchanged.
		/// </summary>
		public PermissionInfo GetPermissionInfo(PermissionId permissionId) {
			return rightsManager.GetPermissionInfo(permissionId);
		}

		public PermissionId[] GetAllPermissions() {
			return rightsManager.GetAllPermissions();
		}

		public EntityRole[] GetRegisteredRoles() {
			return rightsManager.GetRegisteredRoles();
		}

		public EntityRole GetRoleInfo(Guid roleId) {
			return rightsManager.GetRoleInfo(roleId);
		}
	}
}
