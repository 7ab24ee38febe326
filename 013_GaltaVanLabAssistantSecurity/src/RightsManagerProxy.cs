/*
 * Client-side IRightsManager that keeps a local RightsManagerBase cache in step with a remote
 * rights manager, reached through the user manager proxy. On each new connection it subscribes to
 * the remote change events. It then loads a snapshot of root object, categories, objects, ACLs,
 * permissions and roles into the cache. Queries are answered from the cache after
 * WaitForInitialConnect; writes go to the remote manager first and reach the cache only if that
 * call returns. Remote change events are applied to the cache under the shared SyncRoot.
 */
using System;
using GaltaVan;


namespace GaltaVan.LabAssistant.Security {
	public class RightsManagerProxy : ProxyBase, IRightsManager {
		private UserManagerProxy userManager;

		/// <summary>
		/// Built in the constructor with the same user manager and sync root. Read it through Cache
		/// unless the initial connect must not be awaited.
		/// </summary>
		private RightsManagerBase _cache;

		internal RightsManagerProxy(UserManagerProxy userManager, object syncRoot) : base(syncRoot) {
			this.userManager = userManager;
			_cache = new RightsManagerBase(userManager, syncRoot);
		}

		private RightsManagerBase Cache {
			get {
				WaitForInitialConnect();
				return _cache;
			}
		}

		/// <summary>
		/// Null when there is no current UserManagerProxy; otherwise its RightsManager is cast to
		/// this type.
		/// </summary>
		public static RightsManagerProxy Current {
			get {
				UserManagerProxy userManager = UserManagerProxy.Current;
				if(userManager != null) return (RightsManagerProxy)userManager.RightsManager;
				else return null;
			}
		}

		/// <summary>
		/// The event handlers are attached before the snapshot is read. The root object is
		/// registered before the object lists, and registered objects before unregistered ones.
		/// </summary>
		protected override void InitNewConnection(MarshalByRefObject realObject) {
				IRightsManager realRightsManager = (IRightsManager)realObject;
				realRightsManager.RegisteredObjectsChanged.Add(new RegisteredObjectsChangedEventHandler(rightsManager_RegisteredObjectsChanged));
				realRightsManager.PermissionsChanged.Add(new PermissionEventHandler(rightsManager_PermissionsChanged));
				realRightsManager.AccessControlChanged.Add(new AccessControlEventHandler(rightsManager_AccessControlChanged));
				realRightsManager.RolesChanged.Add(new EntityRolesEventHandler(rightsManager_RolesChanged));

				_cache.RegisterRootObject(realRightsManager.RootObjectInfo);
				_cache.SetBaseCategoryIds(realRightsManager.DeviceCategoryId, realRightsManager.ExperimentCategoryId); 
				RegisterRemoteObjects(realRightsManager.GetRegisteredObjectsWithFullInfo(), true);
				RegisterRemoteObjects(realRightsManager.GetUnregisteredObjectsWithFullInfo(), false);
				_cache.RegisterPermissions(realRightsManager.GetRegisteredPermissions());
				_cache.RegisterRoles(realRightsManager.GetRegisteredRoles());
		}

		/// <summary>
		/// Works in two passes. Every object is added to the cache before any ACL is set, so ACLs
		/// are applied only once the whole batch is present. ACLs are set with
		/// resetChildPermissions false.
		/// </summary>
		private void RegisterRemoteObjects(FullAcoInfo[] fullAcoInfos, bool registered) {
			// Register root objects w/o ACLs and perms.
			AcoInfo[] baseInfos = new AcoInfo[fullAcoInfos.Length];
			for(int i = 0; i < baseInfos.Length; i++) baseInfos[i] = fullAcoInfos[i].BaseInfo;
			_cache.AddObjectsCore(baseInfos, registered);
			
			// Then set the ACLs
			for(int i = 0; i < baseInfos.Length; i++)
				_cache.SetAccessControlListCore(baseInfos[i].Id, fullAcoInfos[i].AccessControlList, false);
		}

		/// <summary>
		/// Returns null, meaning no remote object, while the user manager proxy has no real user
		/// manager.
		/// </summary>
		protected override MarshalByRefObject DoConnect() {
			IUserManager realUserManager = userManager.RealUserManager;
			if(realUserManager != null) return (MarshalByRefObject)realUserManager.RightsManager;
			else return null;
		}

		protected IRightsManager GetRealRightsManager(bool throwOnError) {
			return (IRightsManager)GetRealObject(throwOnError);
		}

		internal IRightsManager RealRightsManager {
			get {
				return (IRightsManager)RealObject;
			}
		}

		/// <summary>
		/// Runs the base handling first, then tells the user manager proxy that the connection is
		/// gone.
		/// </summary>
		protected override void OnConnectionLost(EventArgs e) {
			base.OnConnectionLost(e);
			userManager.NotifyConnectionLost();
		}


		protected override Type RealObjectType {
			get {
				return typeof(IRightsManager);
			}
		}


		#region IRightsManager Members

		public RegisteredObjectsChangedEventHandlerCollection RegisteredObjectsChanged {
			get {
				return _cache.RegisteredObjectsChanged;
			}
		}

		public PermissionEventHandlerCollection PermissionsChanged {
			get {
				return _cache.PermissionsChanged;
			}
		}

		public EntityRolesEventHandlerCollection RolesChanged {
			get {
				return _cache.RolesChanged;
			}
		}

		public AccessControlEventHandlerCollection AccessControlChanged {
			get {
				return _cache.AccessControlChanged;
			}
		}

		public AccessControlEventHandlerCollection InheritedAccessControlChanged {
			get {
				return _cache.InheritedAccessControlChanged;
			}
		}

		public IUserManager UserManager {
			get {
				return _cache.UserManager;
			}
		}

		public bool NoSecurity {
			get {
				return _cache.NoSecurity;
			}
		}


		public bool HasPermission(UserId entityId, AcoId acoId, PermissionId permissionId) {
			if(NoSecurity) return true;
			else return Cache.HasPermission(entityId, acoId, permissionId);
		}

		public bool HasPermission(SessionId sessionId, AcoId objId, PermissionId permission) {
			if(NoSecurity) return true;
			else return Cache.HasPermission(sessionId, objId, permission);
		}

		public bool HasPermission(AcoId objId, PermissionId permissionId) {
			if(NoSecurity) return true;
			else return Cache.HasPermission(objId, permissionId);
		}

		public PermissionId[] GetPermissionsRecursive(AcoId acoId) {
			return Cache.GetPermissionsRecursive(acoId);
		}

		public AcoInfo RootObjectInfo {
			get {
				return Cache.RootObjectInfo;
			}
		}

		public AcoId DeviceCategoryId {
			get {
				return Cache.DeviceCategoryId;
			}
		}

		public AcoId ExperimentCategoryId {
			get {
				return Cache.ExperimentCategoryId;
			}
		}

		public void DemandPermission(SessionId sessionId, AcoId objId, PermissionId permissionId) {
			if(NoSecurity) return;
			Cache.DemandPermission(sessionId, objId, permissionId);
		}

		public void DemandPermission(AcoId objId, PermissionId permissionId) {
			if(NoSecurity) return;
			Cache.DemandPermission(objId, permissionId);
		}
		
		/// <summary>
		/// All modifying members follow the same order: the remote call comes first. If it throws,
		/// the cache is not updated and the exception is handed to AssignFailed.
		/// </summary>
		public void RegisterObjects(AcoInfo[] acoInfos) {
			try {
				RealRightsManager.RegisterObjects(acoInfos);
				_cache.RegisterObjects(acoInfos);
			}
			catch(Exception e) {
				AssignFailed(e);
			}
		}

		public void RegisterObject(AcoInfo acoInfo) {
			try {
				RealRightsManager.RegisterObject(acoInfo);
				_cache.RegisterObject(acoInfo);
			}
			catch(Exception e) {
				AssignFailed(e);
			}
		}

		public AcoInfo GetObjectInfo(AcoId acoId) {
			return Cache.GetObjectInfo(acoId);
		}

		public AcoInfo[] GetRegisteredObjects() {
			return Cache.GetRegisteredObjects();
		}

		public FullAcoInfo[] GetRegisteredObjectsWithFullInfo() {
			return Cache.GetRegisteredObjectsWithFullInfo();
		}

		public AcoInfo[] GetUnregisteredObjects() {
			return Cache.GetUnregisteredObjects();
		}

		public FullAcoInfo[] GetUnregisteredObjectsWithFullInfo() {
			return Cache.GetUnregisteredObjectsWithFullInfo();
		}

		/// <summary>
		/// resetChildPermissions is passed to both the remote manager and the cache.
		/// </summary>
		public void SetAccessControlList(AcoId acoId, AccessControlList acl, bool resetChildPermissions) {
			try {
				RealRightsManager.SetAccessControlList(acoId, acl, resetChildPermissions);
				_cache.SetAccessControlList(acoId, acl, resetChildPermissions);
			}
			catch(Exception e) {
				AssignFailed(e);
			}
		}

		public void ResetChildPermissions(AcoId acoId) {
			try {
				RealRightsManager.ResetChildPermissions(acoId);
				_cache.ResetChildPermissions(acoId);
			}
			catch(Exception e) {
				AssignFailed(e);
			}
		}

		public AccessControlList GetAccessControlList(AcoId acoId) {
			return Cache.GetAccessControlList(acoId);
		}

		public AccessControlList[] GetAccessControlListHierarchy(AcoId acoId) {
			return Cache.GetAccessControlListHierarchy(acoId);
		}

		public void RegisterPermissions(PermissionInfo[] permissions) {
			try {
				RealRightsManager.RegisterPermissions(permissions);
				_cache.RegisterPermissions(permissions);
			}
			catch(Exception e) {
				AssignFailed(e);
			}
		}

		public PermissionInfo GetPermissionInfo(PermissionId permission) {
			return Cache.GetPermissionInfo(permission);
		}

		public PermissionId[] GetAllPermissions() {
			return Cache.GetAllPermissions();
		}

		public PermissionInfo[] GetRegisteredPermissions() {
			return Cache.GetRegisteredPermissions();
		}


		/// <summary>
		/// Updates the cache through RegisterRolesCore, the same call the RolesChanged handler
		/// uses.
		/// </summary>
		public void RegisterRoles(params EntityRole[] roles) {
			try {
				RealRightsManager.RegisterRoles(roles);
				_cache.RegisterRolesCore(roles);
			}
			catch(Exception e) {
				AssignFailed(e);
			}
		}

		public EntityRole[] GetRegisteredRoles() {
			return Cache.GetRegisteredRoles();
		}

		public EntityRole GetRoleInfo(Guid roleId) {
			return Cache.GetRoleInfo(roleId);
		}

		#endregion

		/// <summary>
		/// Changed objects are re-added and their ACLs reset from the event's full info, all as
		/// registered objects.
		/// </summary>
		private void rightsManager_RegisteredObjectsChanged( object source, RegisteredObjectsChangedEventArgs e ) {
			lock(SyncRoot) {
				RegisterRemoteObjects(e.ChangedObjects, true);
			}
		}

		/// <summary>
		/// The remote event handlers take SyncRoot so their cache updates do not interleave with
		/// other work locked on the same root.
		/// </summary>
		private void rightsManager_PermissionsChanged( object source, PermissionEventArgs e ) {
			lock(SyncRoot) {
				_cache.RegisterPermissionsCore(e.Permissions);
			}
		}

		private void rightsManager_AccessControlChanged( object source, AccessControlEventArgs e ) {
			lock(SyncRoot) {
				// Set non-recursive to avoid refiring of event.
				_cache.SetAccessControlListCore(e.AcoId, e.AccessControlList, false);
			}
		}

		private void rightsManager_RolesChanged(object source, EntityRolesEventArgs e) {
			lock(SyncRoot) {
				_cache.RegisterRolesCore(e.Roles);
			}
		}
	}
}
