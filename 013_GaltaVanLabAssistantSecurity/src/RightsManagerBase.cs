/*
 * Keeps an in-memory tree of access-controlled objects, each with its own access control list,
 * together with tables of registered permissions and roles, and answers whether a session, access
 * token or user holds a permission on an object. RegisterRootObject must run first; AddObjectsCore
 * then attaches every other object under the root, creating placeholder parents for parent ids not
 * seen yet and adopting them when their real info arrives. Permission checks look at an object's
 * role entries, then its entries in order, and climb to the parent while the list inherits.
 * Changes to lists are compared with the previous list and reported through events for the object
 * itself and for descendants whose effective permissions follow it. Public members lock SyncRoot,
 * which the constructor lets a caller share with other code.
 */
using System;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Threading;

namespace GaltaVan.LabAssistant.Security
{
    /// <summary>
    /// Summary description for RightsManagerBase.
    /// </summary>
    public class RightsManagerBase : ServerSponsoredMbrObject, IRightsManager
    {
        /// <summary>
        /// Notifies that Registered objects have been updated.
        /// </summary>
        public RegisteredObjectsChangedEventHandlerCollection RegisteredObjectsChanged { 
            // Each event is exposed as the handler collection of a private dispatcher; subscribers
            // add handlers to the collection, and the dispatcher's Invoke raises them.
            get { return this.registeredObjectsChanged.Collection; }
        }
        
        public PermissionEventHandlerCollection PermissionsChanged { 
            get 
            { 
                // Raised through OnPermissionsChanged with the permissions that
                // RegisterPermissionsCore added or renamed.
                return permissionsChanged.Collection;
            } 
        }
        
        public EntityRolesEventHandlerCollection RolesChanged { 
            get 
            { 
            // Raised through OnRolesChanged with the roles that RegisterRolesCore added or merged.
            return rolesChanged.Collection;
            } 
        }

        /// <summary>
        /// Notifies that the access control of a Aco object has been changed.
        /// </summary>
        public AccessControlEventHandlerCollection AccessControlChanged {
            get 
            { 
                // Raised once for each object whose own list was replaced, by
                // SetAccessControlListCore or ResetChildPermissionsCore.
                return accessControlChanged.Collection;
            }
        }
        /// <summary>
        /// Notifies that the inherited access control of an Aco has been changed.
        /// </summary>
        public AccessControlEventHandlerCollection InheritedAccessControlChanged { 
            get 
            { 
                // Raised for each descendant whose effective permissions follow a changed
                // ancestor, either because it inherits or because its own list was just reset.
                return inheritedAccessControlChanged.Collection;
            } 
        }

        #region Private fields and Constructors

        /// <summary>
        /// Maps PermissionId to PermissionInfo; its keys also serve as the result of
        /// GetAllPermissions.
        /// </summary>
        private System.Collections.Hashtable permissionInfos = new System.Collections.Hashtable();
        
        /// <summary>
        /// Default lock object, replaced by the constructor when a non-null syncRoot is passed;
        /// SyncRoot returns whichever one is in use.
        /// </summary>
        private object syncRoot = new object();

        /// <summary>
        /// Maps AcoId to the tree node of every known object, registered or not; all id-to-node
        /// lookups go through this table via GetAccessControlledObject.
        /// </summary>
        private System.Collections.Hashtable accessControlledObjects = new System.Collections.Hashtable();
        
        /// <summary>
        /// Placeholder nodes for parent ids that were named before their own info arrived, keyed by
        /// AcoId; they are not in accessControlledObjects until AddObjectsCore adopts them.
        /// </summary>
        private System.Collections.Hashtable unknownParents = new System.Collections.Hashtable();
        
        /// <summary>
        /// Maps a role's Guid to its EntityRole; merged roles replace the entry under the same key.
        /// </summary>
        private System.Collections.Hashtable roles = new System.Collections.Hashtable();
        
        /// <summary>
        /// The dispatchers are created here and never reassigned, so the handler collections
        /// returned by the event properties stay the same for the life of the instance.
        /// </summary>
        private RegisteredObjectsChangedEventDispatcher registeredObjectsChanged = new RegisteredObjectsChangedEventDispatcher();
        
        private PermissionEventDispatcher permissionsChanged = new PermissionEventDispatcher();
        
        private EntityRolesEventDispatcher rolesChanged = new EntityRolesEventDispatcher();
        
        private AccessControlEventDispatcher accessControlChanged = new AccessControlEventDispatcher();
        
        private AccessControlEventDispatcher inheritedAccessControlChanged = new AccessControlEventDispatcher();

        #endregion // Private fields and Constructors

        #region Protected class definitions

        /// <summary>
        /// Tree node holding an object's display fields, the permissions it offers, its own list,
        /// and links to its parent and children; the parent link and the children array are kept in
        /// step by AddChild and RemoveChild.
        /// </summary>
        protected class AccessControlledObject
        {
            private AcoId id;
            private string name;
            private AccessControlledObject parent;
            private AccessControlledObject[] children;
            private AccessControlList acl;
            private int sortOrder;
            private bool showChildren;
            private PermissionId[] permissions;
            private Guid objectTypeId;
            private bool registered;

            internal AccessControlledObject(AcoId id, AccessControlledObject parent, string name,
            PermissionId[] permissions, Guid objectTypeId, int sortOrder, bool showChildren, bool registered) 
            {
                this.id = id;
                this.parent = parent;
                this.name = name;
                // Starts as an empty array so GetChildren and the recursive walks never meet null.
                children = new AccessControlledObject[0];

                // A null permission array is stored as an empty one, so the Contains loops and the
                // length comparison in AddObjectsCore need no null check.
                if (permissions != null) 
                {
                    this.permissions = permissions;
                }
                else
                {
                    this.permissions = new PermissionId[0];
                }
                // Every new node starts with AccessControlList.Empty until SetAccessControlList
                // replaces it.
                acl = AccessControlList.Empty;
                this.registered = registered;

                this.objectTypeId = objectTypeId;
                this.sortOrder = sortOrder;
                this.showChildren = showChildren;
            }

            /// <summary>
            /// Sets the child's parent link but does not detach it from a previous parent; a caller
            /// moving a node must first call RemoveChild on the old parent, as AddObjectsCore does.
            /// </summary>
            internal void AddChild(AccessControlledObject child) 
            {
                children = ArrayUtilities.Add(children, child);
                child.parent = this;
            }

            internal void RemoveChild(AccessControlledObject child)
            {
                // Rejecting a node whose parent link points elsewhere keeps the link and the
                // children array from disagreeing.
                if (child.Parent != this)
                {
                    throw new System.InvalidOperationException("The supplied object is not a child of this one.");
                }
                
                // Clearing the parent link after removal leaves the detached node with no parent
                // until AddChild sets one.
                children = ArrayUtilities.Remove(children, child);
                child.parent = null;
            }
            
            internal AccessControlledObject[] GetChildren() 
            {
                // Returns the field itself, not a copy, so callers must not write into the array.
                return children;
            }

            public AccessControlList AccessControlList
            {
                get {return acl;}
            }


            /// <summary>
            /// Replaces the list without comparison or events; SetAccessControlListCore and
            /// ResetChildPermissions decide when to call it and what to report.
            /// </summary>
            internal void SetAccessControlList(AccessControlList acl) 
            {
                this.acl = acl;
            }

            public AcoId Id
            {
                get {return id;}
            }

            public string Name 
            {
                get { return name; }
            }

            internal void SetName(string value) 
            {
                this.name = value;
            }

            public Guid ObjectTypeId
            {
                get { return this.objectTypeId; }
            }

            internal void SetObjectTypeId(System.Guid value) 
            {
                this.objectTypeId = value;
            }

            public int SortOrder
            {
                get { return this.sortOrder; }
            }

            internal void SetSortOrder(int value) 
            {
                this.sortOrder = value;
            }

            public bool ShowChildren
            {
                get { return this.showChildren; }
            }

            internal void SetShowChildren(bool value) 
            {
                this.showChildren = value;
            }

            public AccessControlledObject Parent 
            {
                get { return parent; }
            }

            /// <summary>
            /// Changes only the link; neither parent's children array is touched.
            /// </summary>
            internal void SetParent(AccessControlledObject value) 
            {
                parent = value;
            }

            public PermissionId[] GetPermissions() 
            {
                // Cloning gives callers their own array, so they cannot alter the node's
                // permissions through it.
                return (PermissionId[])permissions.Clone();
            }

            internal void SetPermissions(PermissionId[] permissions) 
            {
                // Null is stored as an empty array, matching the constructor.
                if (permissions != null)
                {
                    this.permissions = permissions;
                }
                else
                {
                    this.permissions = new PermissionId[0];
                }
            }
            
            /// <summary>
            /// Returns the stored array without cloning, for the position-by-position comparison in
            /// AddObjectsCore.
            /// </summary>
            internal PermissionId[] InternalGetPermissions()
            {
                return permissions;
            }

            /// <summary>
            /// Separates objects that came through a registering call from others; GetObjectInfos
            /// and GetFullObjectInfos filter on it, and AddObjectsCore only ever sets it from false
            /// to true.
            /// </summary>
            internal bool Registered {
                get{return registered;}
                set{registered = value;}
            }
        }

        #endregion // Protected class definitions

        #region Constructors

        /// <summary>
        /// Creates a new instance of the RightsManagerBase class.
        /// </summary>
        public RightsManagerBase(IUserManager userManager, object syncRoot)
        {
            // A null argument keeps the private lock object created with the field.
            if (syncRoot != null)
            {
                this.syncRoot = syncRoot;
            }
            
            this.userManager = userManager;
        }
        #endregion // Constructors

        /// <summary>
        /// Gets the object used for synchronizing this class.
        /// </summary>
        protected object SyncRoot 
        {
            // Every public member that reads or changes the tree, permissions or roles locks this
            // object.
            get { return syncRoot; }
        }

        /// <summary>
        /// Decides in three steps: any role entry whose entity matches the token's user or one of
        /// its groups and whose role includes the permission grants at once; otherwise the entries
        /// are scanned in order and the first one matching both entity and permission decides,
        /// Grant giving true and Deny false; otherwise the parent is asked if the list inherits.
        /// Example: a role entry granting P to group G and a Deny entry for P on user U, with U in
        /// G, yields true, because role entries are checked before any Deny.
        /// </summary>
        private bool HasPermission(AccessToken token, AccessControlledObject aco, PermissionId permission) 
        {
            AccessControlList acl = aco.AccessControlList;
            foreach (RoleEntry roleEntry in acl.InternalGetRoleEntries()) 
            {
                if (IsTokenInSet(token, roleEntry.EntityId)) 
                {
                    // A role id with no registered role gives null and that entry is skipped.
                    EntityRole role = this.GetRoleInfo(roleEntry.RoleId);
                    if (role != null && Contains(role.InternalGetPermissions(), permission))
                    {
                        return true;
                    }
                }
            }
            ACE[] ACEs = acl.InternalGetEntries();
            
            for (int i=0; i<ACEs.Length; i++) 
            {
                if (IsTokenInSet(token, ACEs[i].EntityId)
                    && Contains(ACEs[i].InternalGetPermissions(), permission) ) 
                {
                    
                    // An entry of any other EntryType matches without deciding, and the scan goes
                    // on to the next entry.
                    if (ACEs[i].EntryType == EntryType.Grant)
                    {
                        return true;
                    }
                    else if (ACEs[i].EntryType == EntryType.Deny) 
                    {
                        return false;
                    }
                }
            }
            
            // The recursion ends at the root, whose Parent is null, or at the first object whose
            // list does not inherit; either way the answer is then false.
            return acl.InheritFromParent 
                && aco.Parent != null 
                && HasPermission(token, aco.Parent, permission);
        }

        /// <summary>
        /// Same decision order as the token overload, with the user id and group ids passed in
        /// directly.
        /// </summary>
        private bool HasPermission(UserId userId, UserId[] groupIds, 
        AccessControlledObject aco, PermissionId permission) 
        {
            AccessControlList acl = aco.AccessControlList;
            
            foreach (RoleEntry roleEntry in acl.InternalGetRoleEntries()) 
            {
                if (IsUserOrGroupsInSet(userId, groupIds, roleEntry.EntityId)) 
                {
                    EntityRole role = this.GetRoleInfo(roleEntry.RoleId);
                    if (role != null && Contains(role.InternalGetPermissions(), permission))
                    {
                        return true;
                    }
                }
            }
            ACE[] ACEs = acl.InternalGetEntries();
            
            for (int i=0; i<ACEs.Length; i++) 
            {
                if (IsUserOrGroupsInSet(userId, groupIds, ACEs[i].EntityId)
                    && Contains(ACEs[i].InternalGetPermissions(), permission) ) 
                {
                    
                    if (ACEs[i].EntryType == EntryType.Grant)
                    {
                        return true;
                    }
                    else if (ACEs[i].EntryType == EntryType.Deny) 
                    {
                        return false;
                    }
                }
            }
            
            return acl.InheritFromParent 
                && aco.Parent != null 
                && HasPermission(userId, groupIds, aco.Parent, permission);
        }

        /// <summary>
        /// Linear scan with UserId's == operator; an empty array gives false.
        /// </summary>
        private static bool Contains(UserId[] users, UserId user) 
        {
            for (int i=0; i<users.Length; i++) 
            {
                if (users[i] == user) 
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear scan with PermissionId's == operator; an empty array gives false.
        /// </summary>
        private static bool Contains(PermissionId[] permissionIds, PermissionId value) 
        {
            for (int i=0; i<permissionIds.Length; i++) 
            {
                if (permissionIds[i] == value) 
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the token's user id or any of its group ids occurs in the given set.
        /// </summary>
        private static bool IsTokenInSet(AccessToken token, UserId[] usersAndGroups) 
        {
            if (Contains(usersAndGroups, token.UserId))
            {
                return true;
            }
            UserId[] groups = token.InternalGetGroupIds();
            for (int i=0; i<groups.Length; i++) 
            {
                if (Contains(usersAndGroups, groups[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the single entity is the token's user or one of its groups; this is the
        /// overload the token-based HasPermission uses for each entry.
        /// </summary>
        private static bool IsTokenInSet(AccessToken token, UserId userOrGroup) 
        {
            if (userOrGroup == token.UserId)
            {
                return true;
            }
            UserId[] groups = token.InternalGetGroupIds();
            for (int i=0; i<groups.Length; i++) 
            {
                if (userOrGroup == groups[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as the single-entity IsTokenInSet, but on a user id and group ids held
        /// separately.
        /// </summary>
        private static bool IsUserOrGroupsInSet(UserId tokenUserId, UserId[] tokenGroupsIds, 
        UserId userOrGroup) 
        {
            if (userOrGroup == tokenUserId)
            {
                return true;
            }
            for (int i=0; i<tokenGroupsIds.Length; i++) 
            {
                if (userOrGroup == tokenGroupsIds[i])
                {
                    return true;
                }
            }
            return false;
        }

        #region IRightsManager members
        
        /// <summary>
        /// Gets the user manager associated with this rights manager.
        /// </summary>
        public IUserManager UserManager 
        {
            get { return userManager; }
        }
        public bool NoSecurity 
        {
            // Read straight from the user manager on each access.
            get { return userManager.NoSecurity; }
        }
        /// <summary>
        /// Determines if the entity has the supplied permission for the supplied object.
        /// </summary>
        /// <param name="entityId">The entity that must have the permission.</param>
        /// <param name="acoId">The aco of the object requiring the permision.</param>
        /// <param name="permissionId">The requested permission.</param>
        public bool HasPermission(UserId entityId, AcoId acoId, PermissionId permissionId) 
        {
            // The entity is checked as a user with an empty group list, so permissions it would
            // receive only through group membership do not count; an unknown object gives false.
            AccessControlledObject aco = GetAccessControlledObject(acoId);
            
            if (aco != null)
            {
                return HasPermission(entityId, new UserId[0], aco, permissionId);
            }
            
            return false;
        }

        /// <summary>
        /// Returns the union of the permissions offered by the object and by every registered
        /// descendant, always including ChangePermissions and ViewPermissions. The Hashtable is
        /// used as a set, so duplicates collapse and the result order follows the table, not
        /// registration.
        /// </summary>
        public PermissionId[] GetPermissionsRecursive(AcoId acoId) 
        {
            lock (SyncRoot) 
            {
                AcoInfo[] acos = GetRegisteredObjects();
                System.Collections.Hashtable permissions = new System.Collections.Hashtable();
                permissions.Add(GenericRights.ChangePermissions, null);
                permissions.Add(GenericRights.ViewPermissions, null);

                for (int i=0; i<acos.Length; i++) 
                {
                    AcoInfo aco = acos[i];

                    // Example: with A the requested id, B registered under A and C registered
                    // under B, A counts by its own id and C counts because HasParent walks C to B
                    // to A.
                    if (acoId == aco.Id || this.HasParent(aco, acoId))
                    {
                        PermissionId[] acoPermissions = aco.GetPermissions();

                        for (int j=0; j<acoPermissions.Length; j++)
                        {
                            if (!permissions.Contains(acoPermissions[j]))
                            {
                                // Contains is checked first because Hashtable.Add throws on a key
                                // already present.
                                permissions.Add(acoPermissions[j], null);
                            }
                        }
                    }
                }
                
                PermissionId[] allPermissions = new PermissionId[permissions.Count];
                permissions.Keys.CopyTo(allPermissions, 0);

                return allPermissions;
            }            
        }
        
        #endregion // IRightsManager members


        #region Aco related code

        /// <summary>
        /// Walks parent ids upward with GetObjectInfo. The walk stops when a parent id has no node
        /// in accessControlledObjects, such as AcoId.Empty above the root, or when a placeholder
        /// parent is still only in unknownParents.
        /// </summary>
        private bool HasParent(AcoInfo acoInfo, AcoId parentId)
        {
            if (acoInfo.ParentId == parentId)
            {
                return true;
            }
            
            AcoInfo testAco = GetObjectInfo(acoInfo.ParentId);
            return testAco != null && HasParent(testAco, parentId);
        }

        #region Events

        /// <summary>
        /// Raises PermissionsChanged through its dispatcher; an override that does not call this
        /// base method stops the event from reaching subscribers.
        /// </summary>
        protected virtual void OnPermissionsChanged(PermissionEventArgs e) 
        {
            if (this.permissionsChanged != null) 
            {
                permissionsChanged.Invoke(this, e);
            }
        }

        /// <summary>
        /// Raises RolesChanged through its dispatcher; an override that does not call the base
        /// method stops the event.
        /// </summary>
        protected virtual void OnRolesChanged(EntityRolesEventArgs e) 
        {
            if (rolesChanged != null) 
            {
                rolesChanged.Invoke(this, e);
            }
        }

        /// <summary>
        /// Raises an event that signals that the current set of Aco's may have changed.
        /// </summary>
        /// <remarks>
        /// If possible, no constraint should be given in the event handler that is associated to this event.
        /// This method will always be called when the access control for any Aco is changed.
        /// </remarks>
        protected virtual void OnAccessControlledObjectsChanged() 
        {
        }
        
        /// <summary>
        /// Raises an event that signals that an Aco has been changed.
        /// </summary>
        /// <param name="aco">The aco whose properities has changed.</param>
        protected virtual void OnAccessControlledObjectChanged(AccessControlledObject aco) 
        {
        }

        /// <summary>
        /// Raises an event that signals that a Aco has been added.
        /// </summary>
        /// <param name="aco">The aco that has been added.</param>
        protected virtual void OnAccessControlledObjectAdded(AccessControlledObject aco) 
        {
        }


        /// <summary>
        /// Raises the RegisteredObjectsChanged event.
        /// </summary>
        /// <param name="e">Arguments for the event.</param>
        protected virtual void OnRegisteredObjectsChanged(RegisteredObjectsChangedEventArgs e) 
        {
            // Raises RegisteredObjectsChanged; it is called by RegisterRootObject when refreshing
            // an existing root and by AddObjectsCore once per batch that changed anything.
            this.registeredObjectsChanged.Invoke(this, e);
        }

        #endregion // Events

        /// <summary>
        /// Gets the info of the root aco.
        /// </summary>
        public AcoInfo RootObjectInfo 
        {
            // Set by RegisterRootObject and rebuilt by AddObjectsCore when the root node itself is
            // changed there; AddObjectsCore reads it to find the root node.
            get { return this.rootObjectInfo; }
        }
        
        public AcoId DeviceCategoryId 
        {
            // Starts as the default AcoId until SetBaseCategoryIds sets it.
            get { return this.deviceCategoryId; }
        }

        public AcoId ExperimentCategoryId
        {
            get { return this.experimentCategoryId; }
        }

        protected AccessControlledObject GetAccessControlledObject(AcoId acoId)
        {
            // The as cast gives null for ids that are not in the table, including placeholder
            // parents still held only in unknownParents.
            return accessControlledObjects[acoId] as AccessControlledObject;
        }
        
        /// <summary>
        /// An id already present keeps its existing node; the new node is dropped and no hooks are
        /// called.
        /// </summary>
        private void AddAccessControlledObject(AccessControlledObject aco)
        {
            lock (SyncRoot)
            {
                if (!accessControlledObjects.Contains(aco.Id))
                {
                    // The hooks run inside the lock, after the node is in the table, so overrides
                    // can look the new node up by id.
                    accessControlledObjects[aco.Id] = aco;
                    this.OnAccessControlledObjectAdded(aco);
                    this.OnAccessControlledObjectsChanged();
                }
            }
        }


        /// <summary>
        /// An empty session is always refused and the internal session always allowed, without a
        /// token lookup. Otherwise the session's token is fetched and checked against the object; a
        /// missing token, an unknown object or a ProxyDisconnectedException all give false. Callers
        /// hold SyncRoot.
        /// </summary>
        private bool HasPermissionCore(SessionId sessionId, AcoId objId, PermissionId permission) 
        {
            if (sessionId == SessionId.Empty) 
            {
                return false;
            }

            if (sessionId == SessionTracker.InternalSessionId)
            {
                return true;
            }
            
            try 
            {
                AccessToken token = this.UserManager.GetAccessToken(sessionId);

                if (token != null)
                {
                    AccessControlledObject aco = GetAccessControlledObject(objId);
                    if (aco != null)
                    {
                        return this.HasPermission(token, aco, permission);
                    }
                }

                return false;
            }
            catch (ProxyDisconnectedException)
            {
                return false;
            }
        }

        public bool HasPermission(SessionId sessionId, AcoId objId, PermissionId permission) 
        {
            lock (SyncRoot) 
            {
                // Holding the lock keeps the tree and role table fixed for the whole walk up the
                // parents.
                return HasPermissionCore(sessionId, objId, permission);
            }
        }

        public bool HasPermission(AcoId objId, PermissionId permissionId)
        {
            lock (SyncRoot)
            {
                // The current session is read inside the lock, then checked like an explicit
                // session id.
                SessionId sessionId = SessionTracker.CurrentSession;
                return HasPermissionCore(sessionId, objId, permissionId);
            }
        }

        public void DemandPermission(SessionId sessionId, AcoId objId, PermissionId permissionId)
        {
            this.DemandPermission(sessionId, objId, permissionId, false);
        }
        
        public void DemandPermission(SessionId sessionId, AcoId objId, PermissionId permissionId, bool allowElevatedPriveleges)
        {
            // On refusal the error message is built from the object and permission names, using
            // "<Unknown>" for ones not registered, an audit entry is written at error level, and
            // only then is UnauthorizedAccessException thrown, so every refusal is audited before
            // the caller sees it.
            if (!HasPermission(sessionId, objId, permissionId)) 
            {
                AccessControlledObject aco = this.GetAccessControlledObject(objId);
                PermissionInfo permissionInfo = GetPermissionInfo(permissionId);
                string errorMsg = string.Format("The requested operation on object {0}, demands the permission {1}, which you do not have.",
                    aco != null ? aco.Name : "<Unknown>",
                    permissionInfo != null ? permissionInfo.Name : "<Unknown>");
                
                // The object's id is passed to the audit entry as a Guid through ToGuid.
                AuditManager.Current.AddEntry(AbsTime.Now, StandardAuditCategoryIds.Security,
                    AuditEntryType.Standard, objId.ToGuid(), ObjectIdType.None, 
                    errorMsg, null, AuditLevel.Error);
                
                throw new System.UnauthorizedAccessException(errorMsg);
            }
        }

        public void DemandPermission(AcoId objId, PermissionId permissionId) 
        {
            // Uses the current session and passes false as the last argument.
            this.DemandPermission(SessionTracker.CurrentSession, objId, permissionId, false);
        }
        
        public void DemandPermission(AcoId objId, PermissionId permissionId, bool allowElevatedPriveleges) 
        {
            this.DemandPermission(SessionTracker.CurrentSession, objId, permissionId, allowElevatedPriveleges);
        }
        
        protected internal void RegisterRootObject(AcoInfo rootObjectInfo)
        {
            // rootObjectInfo is set first, so RootObjectInfo already reflects the new root while
            // the node is created or refreshed.
            this.rootObjectInfo = rootObjectInfo;

            AccessControlledObject aco = GetAccessControlledObject(rootObjectInfo.Id);
            // A first registration creates a registered node with no parent; only the hooks called
            // by AddAccessControlledObject run, and RegisteredObjectsChanged is not raised on this
            // path.
            if (aco == null)
            {
                // Newly added root object
                aco = new AccessControlledObject(rootObjectInfo.Id, null, rootObjectInfo.Name, 
                    rootObjectInfo.GetPermissions(), rootObjectInfo.ObjectTypeId, rootObjectInfo.SortOrder, rootObjectInfo.ShowChildren, true);
                
                AddAccessControlledObject(aco);
            }
            else 
            {
                // A repeat registration copies every field onto the existing node and raises the
                // change hooks and RegisteredObjectsChanged with the node's current list.
                aco.SetName(rootObjectInfo.Name);
                aco.SetSortOrder(rootObjectInfo.SortOrder);
                aco.SetShowChildren(rootObjectInfo.ShowChildren);
                aco.SetObjectTypeId(rootObjectInfo.ObjectTypeId);
                aco.Registered = true;
                aco.SetPermissions(rootObjectInfo.GetPermissions());
                this.OnAccessControlledObjectChanged(aco);
                this.OnAccessControlledObjectsChanged();
                
                this.OnRegisteredObjectsChanged(
                    new RegisteredObjectsChangedEventArgs(
                        new FullAcoInfo[]{new FullAcoInfo(rootObjectInfo, this.GetAccessControlList(aco.Id))}));
            }
        }
        
        /// <exception cref="System.InvalidOperationException"></exception>
        protected internal void SetBaseCategoryIds(AcoId deviceCategoryId, AcoId experimentCategoryId)
        {
            // Each category id may move from AcoId.Empty to a value once; passing the same value
            // again is allowed. Both checks come before either assignment, so a call that throws
            // changes neither id. Example: after (D, E), a call with (D, E) passes, while (D2, E)
            // throws and leaves D in place.
            if (this.deviceCategoryId != AcoId.Empty 
                && this.deviceCategoryId != deviceCategoryId)
            {
                throw new System.InvalidOperationException("Cannot change device category id.");
            }
            if (this.experimentCategoryId != AcoId.Empty 
                && this.experimentCategoryId != experimentCategoryId)
            {
                throw new System.InvalidOperationException("Cannot change experiment category id.");
            }
            
            this.deviceCategoryId = deviceCategoryId;
            this.experimentCategoryId = experimentCategoryId;
        }
        
        /// <summary>
        /// Adds or updates a batch of objects under the root. For each info the existing node is
        /// reused or a placeholder is adopted, the parent is resolved, and the node is created or
        /// its fields compared and updated. Every object that changed goes into one
        /// RegisteredObjectsChanged event at the end. Callers hold SyncRoot.
        /// </summary>
        protected internal void AddObjectsCore(AcoInfo[] acoInfos, bool registered)
        {
            if (acoInfos == null)
                throw new ArgumentNullException("acoInfos");

            AccessControlledObject root = null;
            AcoInfo rootAco = this.RootObjectInfo;
            if (rootAco != null)
            {
                root = GetAccessControlledObject(rootAco.Id);
            }

            if (root == null)
            {
                // The root node must exist because parentless objects and unknown parents are
                // attached to it.
                throw new System.InvalidOperationException("Cannot register object before the root has been initialized.");            
            }

            System.Collections.ArrayList changedAcos = new System.Collections.ArrayList();

            // Add the new acos
            for (int i = 0; i < acoInfos.Length; i++)
            {
                bool changed = false;

                AcoInfo acoInfo = acoInfos[i];
                PermissionId[] permissions = acoInfo.GetPermissions();

                // Has this object been registered as an unknown parent?
                AccessControlledObject acoToAdd = this.GetAccessControlledObject(acoInfo.Id);
                if (acoToAdd == null)
                {
                    // Adopting a placeholder keeps the children already attached to it, so objects
                    // that named this id as their parent earlier stay linked to the real node.
                    acoToAdd = this.unknownParents[acoInfo.Id] as AccessControlledObject;

                    if (acoToAdd != null)
                    {
                        this.unknownParents.Remove(acoInfo.Id);
                        AddAccessControlledObject(acoToAdd);
                        changed = true;
                    }
                }

                AcoId parentId = acoInfo.ParentId;
                AccessControlledObject parent = null;
                
                // The root itself gets no parent, so if the root's own info is in the batch its
                // parent stays null and no move happens.
                if (root.Id != acoInfo.Id)
                {
                    // All acos must be bound to the root object
                    if (parentId == AcoId.Empty)
                    {
                        // An empty parent id means the object is attached directly under the root.
                        parentId = root.Id;
                        parent = root;
                    }
                    else
                    {
                        parent = GetAccessControlledObject(parentId);
                    }

                    if (parent == null)
                    {
                        parent = this.unknownParents[parentId] as AccessControlledObject;
                        if (parent == null)
                        {
                            // A parent that is neither known nor a placeholder becomes a new
                            // placeholder named "<unknown>" under the root, taking the permissions
                            // and registered flag of the object that referred to it; it stays out
                            // of accessControlledObjects until its own info is added.
                            parent = new AccessControlledObject(parentId, root,
                                "<unknown>", permissions, System.Guid.Empty, 0, true, registered);

                            this.unknownParents[parentId] = parent;
                            root.AddChild(parent);
                        }
                    }
                }

                if (acoToAdd == null)
                {
                    acoToAdd = new AccessControlledObject(acoInfo.Id, parent, 
                        acoInfo.Name, permissions, acoInfo.ObjectTypeId, acoInfo.SortOrder, 
                        acoInfo.ShowChildren, registered);

                    // The node joins its parent's children before being added to the table, so
                    // hooks run by AddAccessControlledObject see it already linked.
                    parent.AddChild(acoToAdd);
                    AddAccessControlledObject(acoToAdd);
                    changed = true;
                }
                else
                {
                    AccessControlledObject oldParent = acoToAdd.Parent;
                    // A node moves only when its resolved parent is a different object;
                    // ReferenceEquals compares node identity, not ids.
                    if (!Object.ReferenceEquals(oldParent, parent))
                    {
                        if (oldParent != null) 
                        {
                            oldParent.RemoveChild(acoToAdd);
                        }
                        
                        parent.AddChild(acoToAdd);

                        acoToAdd.SetParent(parent);
                        changed = true;
                    }
                    
                    if (acoToAdd.Name != acoInfo.Name)  
                    {
                        acoToAdd.SetName(acoInfo.Name);
                        changed = true;
                    }

                    if (acoToAdd.SortOrder != acoInfo.SortOrder)  
                    {
                        acoToAdd.SetSortOrder(acoInfo.SortOrder);
                        changed = true;
                    }
                    
                    if (acoToAdd.ShowChildren != acoInfo.ShowChildren)  
                    {
                        acoToAdd.SetShowChildren(acoInfo.ShowChildren);
                        changed = true;
                    }
                    
                    if (acoToAdd.ObjectTypeId != acoInfo.ObjectTypeId)  
                    {
                        acoToAdd.SetObjectTypeId(acoInfo.ObjectTypeId);
                        changed = true;
                    }

                    // Registration only goes from false to true; a later call with registered
                    // false never clears the flag.
                    if (registered && !acoToAdd.Registered) 
                    {
                        acoToAdd.Registered = registered;
                        changed = true;
                    }

                    // Check if permissions have changed
                    PermissionId[] oldPermissions = acoToAdd.InternalGetPermissions();

                    bool permissionsChanged = false;
                    // Permissions are compared by position, so the same permissions in another
                    // order count as a change. Example: stored [A, B] and new [B, A] differ at
                    // index 0, so the new array is stored.
                    if (oldPermissions.Length == permissions.Length)
                    {
                        for (int t=0; t<oldPermissions.Length; t++)
                        {
                            if (oldPermissions[t] != permissions[t])
                            {
                                changed = permissionsChanged = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        changed = permissionsChanged = true;
                    }

                    if (permissionsChanged)
                    {
                        acoToAdd.SetPermissions(permissions);
                    }

                    if (changed)
                    {
                        if (Object.ReferenceEquals(acoToAdd, root))
                        {
                            // Keeps RootObjectInfo in step with the root node; only the name is
                            // taken from the node, while the other fields come from the previous
                            // root info.
                            this.rootObjectInfo = new AcoInfo(rootAco.Id, rootAco.ParentId, root.Name, 
                                rootAco.GetPermissions(), rootAco.ObjectTypeId, rootAco.SortOrder, rootAco.ShowChildren);
                        }

                        this.OnAccessControlledObjectChanged(acoToAdd);
                    }
                }

                if (changed)
                {
                    // The event carries the caller's AcoInfo as passed, so a parent id of
                    // AcoId.Empty is reported even though the node is attached to the root.
                    changedAcos.Add(new FullAcoInfo(acoInfo, acoToAdd.AccessControlList));
                }
            }

            // Nothing is raised for a batch in which no object changed.
            if (changedAcos.Count > 0)
            {
                this.OnAccessControlledObjectsChanged();

                this.OnRegisteredObjectsChanged(
                    new RegisteredObjectsChangedEventArgs((FullAcoInfo[])changedAcos.ToArray(typeof(FullAcoInfo)) ));
            }
        }
        
        public void RegisterObject(AcoInfo acoInfo)
        {
            lock (SyncRoot) 
            {
                // A single object is wrapped in a one-element array and registered as true under
                // the lock.
                this.AddObjectsCore(new AcoInfo[]{acoInfo}, true);
            }
        }

        public void RegisterObjects(AcoInfo[] acoInfos)
        {
            lock (SyncRoot) 
            {
                // The whole batch is processed under one lock, so readers see either none or all
                // of it.
                this.AddObjectsCore(acoInfos, true);
            }
        }

        protected AccessControlledObject[] GetAllAcos()
        {
            lock (SyncRoot)
            {
                // Returns a snapshot of the table's nodes; the nodes themselves are the live ones.
                AccessControlledObject[] allAcos = new AccessControlledObject[this.accessControlledObjects.Count];
                this.accessControlledObjects.Values.CopyTo(allAcos, 0);
                return allAcos;
            }            
        }
        

        public AcoInfo GetObjectInfo(AcoId acoId)
        {
            lock (SyncRoot)
            {
                // A fresh AcoInfo is built from the node, with AcoId.Empty as parent id for a node
                // without a parent; unknown ids give null.
                AccessControlledObject aco = (AccessControlledObject)accessControlledObjects[acoId];
                if (aco != null) 
                {
                    return new AcoInfo(aco.Id,
                        aco.Parent != null ? aco.Parent.Id : AcoId.Empty,
                        aco.Name, aco.GetPermissions(), aco.ObjectTypeId, aco.SortOrder, aco.ShowChildren);
                }
                
                return null;
            }            
        }

        /// <summary>
        /// Builds AcoInfo snapshots of the nodes whose Registered flag equals the argument;
        /// placeholders still in unknownParents are not in the table and so never appear.
        /// </summary>
        private AcoInfo[] GetObjectInfos(bool registered)
        {
            lock (SyncRoot)
            {
                System.Collections.ArrayList acos = new System.Collections.ArrayList();
                
                foreach (AccessControlledObject aco in accessControlledObjects.Values) 
                {
                    if (aco.Registered == registered)
                    {
                        acos.Add(new AcoInfo(aco.Id, 
                            aco.Parent != null ? aco.Parent.Id : AcoId.Empty,
                            aco.Name, aco.GetPermissions(), aco.ObjectTypeId, aco.SortOrder, 
                            aco.ShowChildren));
                    }
                }
                
                return (AcoInfo[])acos.ToArray(typeof(AcoInfo));
            }            
        }
        /// <summary>
        /// Same selection as GetObjectInfos, paired with each node's current access control list.
        /// </summary>
        private FullAcoInfo[] GetFullObjectInfos(bool registered)
        {
            lock (SyncRoot)
            {
                System.Collections.ArrayList acos = new System.Collections.ArrayList();
                
                foreach (AccessControlledObject aco in accessControlledObjects.Values) 
                {
                    if (aco.Registered == registered)
                    {
                        AcoInfo info = new AcoInfo(aco.Id, aco.Parent != null ? aco.Parent.Id : AcoId.Empty,
                            aco.Name, aco.GetPermissions(), aco.ObjectTypeId, aco.SortOrder, aco.ShowChildren);
                        
                        acos.Add(new FullAcoInfo(info, aco.AccessControlList));
                    }
                }
                
                return (FullAcoInfo[])acos.ToArray(typeof(FullAcoInfo));
            }
        }
        
        public AcoInfo[] GetRegisteredObjects()
        {
            return GetObjectInfos(true);
        }
        
        public FullAcoInfo[] GetRegisteredObjectsWithFullInfo()
        {
            return GetFullObjectInfos(true);
        }        
        
        public AcoInfo[] GetUnregisteredObjects()
        {
            return GetObjectInfos(false);
        }

        public FullAcoInfo[] GetUnregisteredObjectsWithFullInfo()
        {
            return GetFullObjectInfos(false);
        }
        
        
        /// <summary>
        /// Depth-first collection of descendants that inherit. A child that does not inherit is
        /// skipped with its whole subtree, because the permission walk never climbs past it.
        /// </summary>
        private void AddInheritedChildren(AccessControlledObject aco, System.Collections.ArrayList changedInheritedAcos) 
        {
            AccessControlledObject[] children = aco.GetChildren();
            
            for (int i=0; i<children.Length; i++) 
            {
                if (children[i].AccessControlList.InheritFromParent) 
                {
                    changedInheritedAcos.Add(children[i]);
                    AddInheritedChildren(children[i], changedInheritedAcos);
                }
            }
        }
        
        /// <summary>
        /// Hook called before any list is stored; the base method returns the list unchanged, and
        /// an override that throws with throwOnError true stops the change before any state is
        /// touched.
        /// </summary>
        protected virtual AccessControlList ValidateAcl(AccessControlList acl, bool throwOnError)
        {
            return acl;
        }
        
        protected internal void SetAccessControlListCore(AcoId acoId, 
        AccessControlList acl, bool resetChildPermissions) 
        {
            // Validation happens before the object lookup, so an invalid list throws even for an
            // unknown id.
            ValidateAcl(acl, true);

            AccessControlledObject aco = GetAccessControlledObject(acoId);
            
            if (aco != null) 
            {
                System.Collections.ArrayList changedAcos = new System.Collections.ArrayList();
                System.Collections.ArrayList changedInheritedAcos = new System.Collections.ArrayList();
                
                bool changed = false;
                
                AccessControlList aclBefore = aco.AccessControlList;
                
                // A change to the inheritance flag alone counts as a change.
                if (aclBefore.InheritFromParent != acl.InheritFromParent) 
                {
                    changed = true;
                }
                            
                RoleEntry[] roleEntriesBefore = aclBefore.InternalGetRoleEntries();
                RoleEntry[] roleEntries = acl.InternalGetRoleEntries();
                
                int oldLength = roleEntriesBefore.Length;
                int newLength = roleEntries.Length;
                
                // Role entries are compared position by position with Equals, so reordering them
                // counts as a change.
                if (oldLength == newLength) 
                {
                    for (int i=0; i<oldLength; i++) 
                    {
                        if (!roleEntriesBefore[i].Equals(roleEntries[i])) 
                        {
                            changed = true;
                            break;
                        }
                    }
                }
                else 
                {
                    changed = true;
                }
                
                ACE[] aceBefore = aclBefore.InternalGetEntries();
                ACE[] ace = acl.InternalGetEntries();
                
                oldLength = aceBefore.Length;
                // A null entries array on the new list counts as zero entries.
                newLength = ace != null ? ace.Length : 0;
                
                if (oldLength == newLength) 
                {
                    for (int i=0; i<oldLength; i++) 
                    {
                        if (!aceBefore[i].Equals(ace[i])) 
                        {
                            changed = true;
                            break;
                        }
                    }
                }
                else 
                {
                    changed = true;
                }
                
                // An identical list is not stored, and no access control event is raised for this
                // object.
                if (changed) 
                {
                    aco.SetAccessControlList(acl);
                    changedAcos.Add(aco);
                }

                // With a reset, the whole subtree is walked whether or not this object's list
                // changed, and changed tells the walk whether inheriting children must be
                // reported.
                if (resetChildPermissions)
                {
                    ResetChildPermissions(aco, changed, changedAcos, changedInheritedAcos);
                }
                else if (changed)
                {
                    AddInheritedChildren(aco, changedInheritedAcos);
                }
                
                // Own-list events go first, then inherited-list events, then the aggregate hook
                // once if any own list changed.
                foreach (AccessControlledObject changedAco in changedAcos)
                {
                    OnAccessControlledObjectChanged(changedAco);
                    this.accessControlChanged.Invoke(this, new AccessControlEventArgs(changedAco.Id, 
                        changedAco.AccessControlList));
                }
                foreach (AccessControlledObject changedAco in changedInheritedAcos)
                {
                    this.inheritedAccessControlChanged.Invoke(this, new AccessControlEventArgs(changedAco.Id, 
                        changedAco.AccessControlList));
                }

                if (changedAcos.Count > 0)
                {
                    this.OnAccessControlledObjectsChanged();
                }                    
            }
        }
        
        /// <summary>
        /// Walks the subtree depth first. A child with entries, role entries or no inheritance is
        /// reset to AccessControlList.Empty and reported in both lists. A child already plain is
        /// reported as inherited only when its parent changed. Example: parent changed, child X
        /// already plain, grandchild Y with its own entries: X is reported as inherited, and Y is
        /// reset and reported in both lists.
        /// </summary>
        private void ResetChildPermissions(AccessControlledObject aco, bool allChanged, 
        System.Collections.ArrayList changedAcos, System.Collections.ArrayList changedInheritedAcos)
        {
            AccessControlledObject[] children = aco.GetChildren();
            
            for (int i=0; i<children.Length; i++)
            {
                bool childChanged = false;
                AccessControlledObject child = children[i];

                // Any of these three conditions means the child has settings of its own that the
                // reset clears.
                if (child.AccessControlList.InternalGetEntries().Length>0 
                    || child.AccessControlList.InternalGetRoleEntries().Length>0
                    || !child.AccessControlList.InheritFromParent)
                {
                    children[i].SetAccessControlList(AccessControlList.Empty);
                    changedAcos.Add(child);
                    changedInheritedAcos.Add(child);
                    childChanged = true;
                }
                else if (allChanged) 
                {
                    changedInheritedAcos.Add(child);
                    childChanged = true;
                }
                
                // Recursing with childChanged means descendants of a plain, unchanged child are
                // reported only if they themselves had settings to clear.
                ResetChildPermissions(child, childChanged, changedAcos, changedInheritedAcos);
            }
        }
        
        /// <summary>
        /// Resets every descendant's own settings while leaving the object's own list untouched;
        /// allChanged starts false, so plain children of this object are not reported. Events
        /// follow the same order as SetAccessControlListCore.
        /// </summary>
        protected internal void ResetChildPermissionsCore(AcoId acoId) 
        {
            AccessControlledObject aco = GetAccessControlledObject(acoId);
            
            if (aco != null)
            {
                System.Collections.ArrayList changedAcos = new System.Collections.ArrayList();
                System.Collections.ArrayList changedInheritedAcos = new System.Collections.ArrayList();

                this.ResetChildPermissions(aco, false, changedAcos, changedInheritedAcos);
                
                foreach (AccessControlledObject changedAco in changedAcos)
                {
                    OnAccessControlledObjectChanged(changedAco);
                    this.accessControlChanged.Invoke(this, new AccessControlEventArgs(changedAco.Id, 
                        changedAco.AccessControlList));
                }
                foreach (AccessControlledObject changedAco in changedInheritedAcos)
                {
                    this.inheritedAccessControlChanged.Invoke(this, new AccessControlEventArgs(changedAco.Id, 
                        changedAco.AccessControlList));
                }

                if (changedAcos.Count > 0)
                {
                    this.OnAccessControlledObjectsChanged();
                }
            }
        }

        public void SetAccessControlList(AcoId acoId, AccessControlList acl, bool resetChildPermissions)
        {
            lock (SyncRoot)
            {
                // The permission check and the change run under the same lock, so nothing can
                // change the list between them; DemandPermission locks SyncRoot again, which the
                // lock statement allows on the same thread.
                this.DemandPermission(acoId, GenericRights.ChangePermissions, true);
                SetAccessControlListCore(acoId, acl, resetChildPermissions);
            }
        }

        public void ResetChildPermissions(AcoId acoId)
        {
            lock (SyncRoot)
            {
                // Requires ChangePermissions on the object itself, not on each child that will be
                // reset.
                this.DemandPermission(acoId, GenericRights.ChangePermissions, true);
                ResetChildPermissionsCore(acoId);
            }
        }
        
        public AccessControlList GetAccessControlList(AcoId acoId)
        {
            lock (SyncRoot)
            {
                AccessControlledObject aco = GetAccessControlledObject(acoId);
                if (aco != null)
                {
                    return aco.AccessControlList;
                }

                // Unknown ids get AccessControlList.Empty rather than null.
                return AccessControlList.Empty;
            }
        }

        /// <summary>
        /// Lists the object's own list first and then each ancestor's up to the root, regardless of
        /// whether a list inherits; an unknown id gives an empty array.
        /// </summary>
        public AccessControlList[] GetAccessControlListHierarchy(AcoId acoId)
        {
            lock (SyncRoot)
            {
                System.Collections.ArrayList result = new System.Collections.ArrayList();
                AccessControlledObject current = GetAccessControlledObject(acoId);

                while (current != null)
                {
                    result.Add(current.AccessControlList);

                    if (current.Parent != null)
                    {                        
                        // The parent is looked up by id, so a placeholder parent that is only in
                        // unknownParents ends the chain there.
                        current = GetAccessControlledObject(current.Parent.Id);
                    }
                    else
                    {
                        current = null;
                    }
                }

                return (AccessControlList[])result.ToArray(typeof(AccessControlList));
            }
        }
        #endregion // Aco related code

        #region Access control related code (incl. permission and role code)

        /// <summary>
        /// Stores a permission when its id is new or its name differs, and raises one event with
        /// all of them; an entry with the same id and name is skipped. Callers hold SyncRoot.
        /// </summary>
        internal void RegisterPermissionsCore(PermissionInfo[] permissions)
        {
            System.Collections.ArrayList changedPermissions = new System.Collections.ArrayList();

            for (int i=0; i<permissions.Length; i++) 
            {
                PermissionInfo existingInfo = this.permissionInfos[permissions[i].Id] as PermissionInfo;
                if (existingInfo == null || existingInfo.Name != permissions[i].Name) 
                {
                    permissionInfos[permissions[i].Id] = permissions[i];
                    changedPermissions.Add(permissions[i]);
                }
            }
            
            if (changedPermissions.Count > 0)
            {
                PermissionEventArgs e = new PermissionEventArgs(
                    (PermissionInfo[])changedPermissions.ToArray(typeof(PermissionInfo)));
                
                this.OnPermissionsChanged(e);
            }
        }



        public void RegisterPermissions(PermissionInfo[] permissions)
        {
            lock (SyncRoot)
            {
                this.RegisterPermissionsCore(permissions);
            }
        }
        
        public PermissionInfo GetPermissionInfo(PermissionId permission) 
        {
            lock (SyncRoot)
            {
                // Unregistered ids give null, which DemandPermission turns into "<Unknown>".
                return permissionInfos[permission] as PermissionInfo;
            }
        }

        public PermissionId[] GetAllPermissions() 
        {
            lock (SyncRoot)
            {
                PermissionId[] permissions = new PermissionId[permissionInfos.Count];
                permissionInfos.Keys.CopyTo(permissions, 0);
                return permissions;
            }
        }

        public PermissionInfo[] GetRegisteredPermissions() 
        {
            lock (SyncRoot)
            {
                PermissionInfo[] permissions = new PermissionInfo[permissionInfos.Count];
                permissionInfos.Values.CopyTo(permissions, 0);
                return permissions;
            }
        }

        /// <summary>
        /// Combines two versions of the same role. The name is replaced only by a non-empty,
        /// different new name; permissions are the union, keeping the original order with new ones
        /// appended; nothing is ever removed. Returns null when nothing changed. Example: original
        /// [A, B] named R, new [B, C] with an empty name gives R with [A, B, C].
        /// </summary>
        private static EntityRole MergeRoles(EntityRole orgRole, EntityRole newRole)
        {
            if (orgRole.Id != newRole.Id)
            {
                throw new System.InvalidOperationException("Cannot merge roles with different ids.");
            }

            bool changed = false;
            string mergedName = orgRole.Name;

            if (newRole.Name != null && newRole.Name.Length >0 && orgRole.Name != newRole.Name)
            {
                changed = true;
                mergedName = newRole.Name;
            }

            System.Collections.ArrayList perms = new System.Collections.ArrayList(orgRole.InternalGetPermissions());

            PermissionId[] newPermissions = newRole.InternalGetPermissions();
            for (int i=0; i<newPermissions.Length; i++)
            {
                if (!perms.Contains(newPermissions[i]))
                {
                    perms.Add(newPermissions[i]);
                    changed = true;
                }
            }

            if (changed)
            {
                return new EntityRole(newRole.Id, mergedName, (PermissionId[])perms.ToArray(typeof(PermissionId)));
            }

            return null;
        }
        /// <summary>
        /// Adds unknown roles as given and merges known ones with MergeRoles, raising one event
        /// with every role that was added or changed. Callers hold SyncRoot.
        /// </summary>
        internal virtual void RegisterRolesCore(EntityRole[] newRoles)
        {
            System.Collections.ArrayList changedRoles = new System.Collections.ArrayList();

            for (int i=0; i<newRoles.Length; i++) 
            {
                System.Guid id = newRoles[i].Id;

                // A missing key gives null, and the cast passes null through.
                EntityRole oldRole = (EntityRole)roles[id];
                if (oldRole == null)
                {
                    roles[id] = newRoles[i];
                    changedRoles.Add(newRoles[i]);
                }
                else
                {
                    EntityRole merged = RightsManagerBase.MergeRoles(oldRole, newRoles[i]);
                    if (merged != null)
                    {
                        roles[id] = merged;
                        changedRoles.Add(merged);
                    }
                }
            }
            
            if (changedRoles.Count > 0)
            {
                EntityRolesEventArgs e = new EntityRolesEventArgs(
                    (EntityRole[])changedRoles.ToArray(typeof(EntityRole)));
                
                this.OnRolesChanged(e);
            }
        }
        

        public void RegisterRoles(params EntityRole[] roles)
        {
            lock (SyncRoot)
            {
                // Because of params, roles can be passed as separate arguments or as one array.
                this.RegisterRolesCore(roles);
            }
        }
        
        public EntityRole[] GetRegisteredRoles()
        {
            lock (SyncRoot)
            {
                EntityRole[] rolesArray = new EntityRole[roles.Count];
                roles.Values.CopyTo(rolesArray, 0);
                return rolesArray;
            }
        }
        
        public EntityRole GetRoleInfo(System.Guid roleId)
        {
            lock (SyncRoot)
            {
                // Role ids here are the same Guids that RoleEntry.RoleId carries in the permission
                // walk.
                return (EntityRole)roles[roleId];
            }
        }

        #endregion // Access control related code (incl. permission and role code)

        #region Private fields

        private IUserManager userManager;

        /// <summary>
        /// Null until RegisterRootObject runs, which AddObjectsCore requires.
        /// </summary>
        private AcoInfo rootObjectInfo;

        /// <summary>
        /// Holds the default AcoId until SetBaseCategoryIds sets it, after which it cannot change
        /// to another value.
        /// </summary>
        private AcoId deviceCategoryId;

        private AcoId experimentCategoryId;

        #endregion // Private fields
    }
}
