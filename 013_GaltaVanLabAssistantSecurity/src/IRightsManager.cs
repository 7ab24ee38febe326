namespace GaltaVan.LabAssistant.Security
{
	using System;

	using GaltaVan.Security;

	/// <summary>
	/// Interface for managing permissions.
	/// </summary>
	public interface IRightsManager
	{
	    /// <summary>
	    /// Each collection holds the handlers for one kind of change, so listeners subscribe
	    /// through the returned collection rather than through C# events.
	    /// </summary>
	    RegisteredObjectsChangedEventHandlerCollection RegisteredObjectsChanged{get;}
        PermissionEventHandlerCollection PermissionsChanged { get; }
        EntityRolesEventHandlerCollection RolesChanged { get; }
        AccessControlEventHandlerCollection AccessControlChanged { get; }
        /// <summary>
        /// Raised separately from AccessControlChanged, for changes that reach an object through
        /// its parent's list.
        /// </summary>
        AccessControlEventHandlerCollection InheritedAccessControlChanged { get; }

		IUserManager UserManager{get;}

        bool NoSecurity{get;}
        /// <summary>
        /// Three overloads identify the caller differently: an explicit user, a login session, or
        /// the current entity.
        /// </summary>
        bool HasPermission(UserId entityId, AcoId acoId, PermissionId permissionId);
        bool HasPermission(SessionId sessionId, AcoId objId, PermissionId permission);

		/// <summary>
		/// Get if the user have a specific permission for an object for the current entity.
		/// </summary>
		/// <param name="objId">The object to check the permission on.</param>
		/// <param name="permissionId">The permission to check.</param>
		/// <returns>Returns true if the current entity have the permission, otherwise false.</returns>
		bool HasPermission(AcoId objId, PermissionId permissionId);
        /// <summary>
        /// Collects the permissions found for the object by walking its hierarchy, not only its own
        /// list.
        /// </summary>
        PermissionId[] GetPermissionsRecursive(AcoId acoId);

		AcoInfo RootObjectInfo{get;}
		AcoId DeviceCategoryId{get;}
		AcoId ExperimentCategoryId{get;}

		/// <summary>
		/// Unlike HasPermission, a demand reports a missing permission by failing rather than by
		/// returning false.
		/// </summary>
		void DemandPermission(SessionId sessionId, AcoId objId, PermissionId permissionId);

		/// <summary>
		/// Demand that the user have a permission.
		/// </summary>
		/// <param name="objId">The object to check the permission for.</param>
		/// <param name="permissionId">The permission to check.</param>
		void DemandPermission(AcoId objId, PermissionId permissionId);

		void RegisterObject(AcoInfo acoInfo);
		void RegisterObjects(AcoInfo[] acoInfos);
		AcoInfo GetObjectInfo(AcoId acoId);

		AcoInfo[] GetRegisteredObjects();
		FullAcoInfo[] GetRegisteredObjectsWithFullInfo();

		AcoInfo[] GetUnregisteredObjects();
		FullAcoInfo[] GetUnregisteredObjectsWithFullInfo();

		/// <summary>
		/// When resetChildPermissions is true, the children's lists are returned to the default as
		/// ResetChildPermissions does.
		/// </summary>
		void SetAccessControlList(AcoId acoId, AccessControlList acl, bool resetChildPermissions);
        /// <summary>
        /// Sets all child access control lists to the default.
        /// </summary>
        /// <param name="acoId">The id of the current ACO.</param>
        void ResetChildPermissions(AcoId acoId);

		AccessControlList GetAccessControlList(AcoId acoId);  
        /// <summary>
        /// Returns one list per level, so a caller can see where an inherited entry comes from.
        /// </summary>
        AccessControlList[] GetAccessControlListHierarchy(AcoId acoId);

		void RegisterPermissions(PermissionInfo[] permissions);

		PermissionInfo GetPermissionInfo(PermissionId permission);

		PermissionId[] GetAllPermissions();
		PermissionInfo[] GetRegisteredPermissions();

		void RegisterRoles(EntityRole[] roles);
		EntityRole[] GetRegisteredRoles();
		EntityRole GetRoleInfo(Guid roleId);
	}
}
