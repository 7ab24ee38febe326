/*
 * Edits the access control lists of one or more objects through an IAclProvider, and looks up
 * users and groups through an IUserManager. Setting ObjectId or calling SetObjectIds, after both
 * providers are set, runs UpdateObjectEntities. It reads each object's ACL hierarchy into a table
 * of UserPermissions keyed by entity id, merges settings that differ between objects into
 * indeterminate flags, and infers each entity's assigned and effective role. Selecting an entity
 * in the top grid rebuilds the lower grid from PermissionEntry rows that share that entity's
 * PermissionData objects, so check-box edits change entity state directly and re-infer its role.
 * ApplyChanges rewrites each object's ACL from the table and reloads, Cancel only reloads, and
 * isUpdating keeps handlers quiet while the control fills itself.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.Data;
using DevExpress.XtraEditors;

using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// All edits stay in memory until ApplyChanges; nothing is sent to the provider before that.
	/// </summary>
	public class PermissionsControl : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Every user or group shown in the top grid, keyed by UserId with a UserPermissions value.
		/// ApplyChanges keeps existing entries only for ids still present here, so removing an id
		/// drops its ACEs and role entries on apply.
		/// </summary>
		private Hashtable allUsersAndGroups = new Hashtable();
		private IUserManager userManager = null;
		private IAclProvider aclProvider = null;
		/// <summary>
		/// Ids of the objects edited together; an empty array when ObjectId is set to null.
		/// </summary>
		private object[] acoIds;
		/// <summary>
		/// Tri-state inherit flag taken from the first object's own ACL and made Undefined when the
		/// objects disagree. ApplyChanges writes it only when Valid; otherwise each object keeps
		/// its current flag.
		/// </summary>
		private BooleanEx inheritFromParent;
		/// <summary>
		/// Entity selected in the top grid; null when no row or several rows are selected.
		/// </summary>
		private UserPermissions currentEntity;
		/// <summary>
		/// Permissions offered by every selected object, the intersection of
		/// GetPermissionsRecursive over acoIds. Only these appear in the lower grid, and only these
		/// are written for custom roles.
		/// </summary>
		private PermissionId[] objectPermissions = new PermissionId[0];
		/// <summary>
		/// Set by the first edit and cleared by ApplyChanges and CancelChanges; while it is set,
		/// further edits do not raise PermissionsChanged again.
		/// </summary>
		private bool permissionsChanged;
		/// <summary>
		/// Sentinel roles compared by reference: CustomRole means explicit per-permission entries,
		/// and NoRole means neither a role entry nor permissions. Neither sentinel carries any
		/// permissions.
		/// </summary>
		private static readonly EntityRole CustomRole = new EntityRole( new Guid (0x67978147, 0x8608, 0x4314, 0x9c, 0x37, 0x9b, 0xa2, 0x7b, 0x11, 0x25, 0xa7), "Custom", new PermissionId[0] );
		private static readonly EntityRole NoRole = new EntityRole( new Guid (0xdcaf6154, 0x9d76, 0x43e6, 0x8c, 0xe3, 0xeb, 0x12, 0x52, 0x3a, 0x41, 0x85), "None", new PermissionId[0] );
		private bool showButtons = true;
		/// <summary>
		/// Blocks nested reloads, and makes the checkbox handlers and UpdateCurrentEntity ignore
		/// changes the control makes to itself.
		/// </summary>
		private bool isUpdating = false;
		private System.Windows.Forms.Panel buttonsPanel;
		private GaltaVan.UI.SplitPanel panel2;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button applyButton;
		private System.Windows.Forms.Panel panel1;
		private DevExpress.XtraGrid.GridControl usersGridControl;
		private DevExpress.XtraGrid.Views.Grid.GridView usersView;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn8;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn9;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn10;
		private System.Windows.Forms.Button bnRemoveUser;
		private System.Windows.Forms.Button bnAddUser;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.CheckBox cbReplacePermissions;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn1;
		private System.Windows.Forms.CheckBox cbInherit;
		private DevExpress.XtraGrid.GridControl permissionsGridControl;
		private DevExpress.XtraGrid.Views.Grid.GridView permissionsView;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn2;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn3;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn6;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn4;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn7;
		private System.Windows.Forms.Label permissionsLabel;
		private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit allowDenyCheckEdit;
		private DevExpress.XtraEditors.Repository.RepositoryItemComboBox repositoryItemRoleEdit;
		private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit repositoryItemCheckEdit1;

		/// <summary>
		///  Event that is raised when changes have been made to the permissions for any
		///  object covered by this control.
		/// </summary>
		public event EventHandler PermissionsChanged;

		/// <summary>
		/// The control stays empty until AclProvider and UserManager are set and then ObjectId or
		/// SetObjectIds is called.
		/// </summary>
		public PermissionsControl()
		{
			InitializeComponent();
			allowDenyCheckEdit.EditValueChanged += new EventHandler( this.allowDenyCheckEdit_EditValueChanged );
		}

		/// <summary>
		/// When the Apply and Cancel panel is hidden, the host has to call ApplyChanges itself, for
		/// example after PermissionsChanged or by checking HasPermissionsChanges.
		/// </summary>
		[DefaultValue( true )]
		public bool ShowButtons
		{
			get { return showButtons; }
			set
			{
				if( showButtons != value )
				{
					showButtons = value;
					buttonsPanel.Visible = showButtons;
				}
			}
		}

		[Browsable( false )]
		public bool HasPermissionsChanges
		{
			get { return permissionsChanged; }
		}

		// Populate the permissions grid, based on the selected entity
		// and the entities assigned roles and with the selected permissions object.
		private void UpdateEntityPermissions()
		{
			// Builds one row per permission in objectPermissions. With a current entity,
			// CreatePermissionData returns that entity's own cached PermissionData, so row edits
			// change the entity. Without one, each row gets a detached object with
			// PermissionId.Empty, and edits to it are kept in no entity but still mark the control
			// as changed.
			PermissionId[] permissionIds = objectPermissions;
			PermissionEntry[] permissions = new PermissionEntry[permissionIds.Length];
			for( int i = 0; i < permissionIds.Length; i++ )
			{
				PermissionInfo info = aclProvider.GetPermissionInfo( permissionIds[i] );
				// Permissions the provider does not describe still get a row, with placeholder
				// name and category.
				if( info == null )
					info = new PermissionInfo( permissionIds[i], "Unknown", "Unknown" );

				PermissionData flags;
				if( currentEntity != null )
					flags = currentEntity.CreatePermissionData( permissionIds[i] );
				else
					flags = new PermissionData( PermissionId.Empty );

				permissions[i] = new PermissionEntry( this, currentEntity, info, flags );
			}
			permissionsGridControl.DataSource = permissions;
			// The view is grouped by Category, so the groups are expanded again after each rebind.
			permissionsView.ExpandAllGroups();
		}

		// Notify subscribers of the PermissionsChanged event
		// that the permissions have been changed.
		private void NotifyPermissionsChanged()
		{
			// Only the first change after a load, apply or cancel enables the buttons and raises
			// the event.
			if( !permissionsChanged )
			{
				permissionsChanged = true;
				cancelButton.Enabled = true;
				applyButton.Enabled = true;

				if( PermissionsChanged != null )
				{
					PermissionsChanged( this, EventArgs.Empty );
				}
			}
		}

		/// <summary>
		/// Adds a permission to an array permission list, if it isn't already in it
		/// </summary>
		/// <param name="al">The permission array</param>
		/// <param name="id">The permission ID to add</param>
		private static void AddPermission( ArrayList al, PermissionId id )
		{
			// Keeps the list free of duplicates when both the existing ACEs and the custom
			// settings add the same id.
			int i = al.IndexOf( id );
			if( i < 0 )
			{
				al.Add( id );
			}
		}

		/// <summary>
		/// Removed a permissions from a permission array
		/// </summary>
		/// <param name="al">The permission array</param>
		/// <param name="id">The permission ID to remove</param>
		private static void RemovePermission( ArrayList al, PermissionId id )
		{
			// A null list means the entity has no entries of that type yet, so there is nothing to
			// remove.
			if( al != null )
			{
				int i = al.IndexOf( id );
				if( i >= 0 )
				{
					al.RemoveAt( i );
				}
			}
		}

		/// <summary>
		/// Apply changes to permissions and clears the changed flag
		/// </summary>
		public void ApplyChanges()
		{
			// Nothing is written when no edit was made.
			if( !permissionsChanged )
				return;

			ArrayList allowEntries = new ArrayList();
			ArrayList denyEntries = new ArrayList();
			Hashtable roleEntries = new Hashtable();
			Hashtable entityAllowPermissions = new Hashtable();
			Hashtable entityDenyPermissions = new Hashtable();
			// Each object's ACL is rebuilt separately from its own current entries, so settings
			// that were mixed across objects keep each object's own value.
			for( int k = 0; k < acoIds.Length; k++ )
			{
				object acoId = acoIds[k];

				// Get current ACL
				AccessControlList currentAcl = aclProvider.GetAccessControlList( acoId );

				// Get the existing entries
				ACE[] allEntries = currentAcl.GetEntries();
				RoleEntry[] allRoles = currentAcl.GetRoleEntries();

				// Create a new ACE based on the selected entities and their permissions
				// We prepare the entry based on the permissions associated with identities
				// and roles so that it is independent of the rights of the evaluating user.
				allowEntries.Clear();
				denyEntries.Clear();
				entityAllowPermissions.Clear();
				entityDenyPermissions.Clear();

				// First initialize the array with all existing users/groups and
				// associated security role.
				roleEntries.Clear();
				int i;
				// Seed the role entries from the current ACL, skipping entities that were removed
				// from the grid.
				for( i = 0; i < allRoles.Length; i++ )
				{
					if( allUsersAndGroups.Contains( allRoles[i].EntityId ) )
					{
						roleEntries[allRoles[i].EntityId] = allRoles[i].RoleId;
					}
				}

				// Group the existing ACE permissions by entity and entry type; removed entities
				// are skipped, so their ACEs disappear.
				for( i = 0; i < allEntries.Length; i++ )
				{
					ACE entry = allEntries[i];
					if( allUsersAndGroups.Contains( entry.EntityId ) )
					{
						Hashtable entityPermissions;
						if( allEntries[i].EntryType == EntryType.Allow )
							entityPermissions = entityAllowPermissions;
						else
							entityPermissions = entityDenyPermissions;

						ArrayList al = (ArrayList)entityPermissions[entry.EntityId];
						if( al == null )
						{
							al = new ArrayList();
							entityPermissions[entry.EntityId] = al;
						}
						al.AddRange( entry.GetPermissions() );
					}
				}

				// Update entity lists based on data provided by the selected objects
				foreach( UserPermissions entity in allUsersAndGroups.Values )
				{
					// A null role means the selected objects disagreed on the role or on a
					// setting; such entities keep this object's existing entries unchanged.
					if( entity.Role != null )
					{
						ArrayList entityAllow = (ArrayList)entityAllowPermissions[entity.EntityId];
						ArrayList entityDeny = (ArrayList)entityDenyPermissions[entity.EntityId];

						// Custom role: drop the role entry and lay the edited settings over the
						// existing lists. Example: P is Deny on the object and Allow in the grid,
						// so P is added to the allow list and taken out of the deny list.
						// Indeterminate settings match no branch and leave the object's value as
						// it was. Permissions outside objectPermissions are removed from both
						// lists.
						if( entity.Role == CustomRole )
						{
							roleEntries.Remove( entity.EntityId );

							// Custom permissions
							foreach( PermissionData flags in entity.GetAllPermissionData() )
							{
								if( Array.IndexOf( objectPermissions, flags.permission ) >= 0 )
								{
									if( flags.permissionSetting == PermissionSetting.Allow )
									{
										if( entityAllow == null )
										{
											entityAllow = new ArrayList();
											entityAllowPermissions[entity.EntityId] = entityAllow;
										}
										AddPermission( entityAllow, flags.permission );
										RemovePermission( entityDeny, flags.permission );
									}
									else if( flags.permissionSetting == PermissionSetting.Deny )
									{
										if( entityDeny == null )
										{
											entityDeny = new ArrayList();
											entityDenyPermissions[entity.EntityId] = entityDeny;
										}
										AddPermission( entityDeny, flags.permission );
										RemovePermission( entityAllow, flags.permission );
									}
									else if( flags.permissionSetting == PermissionSetting.Undefined )
									{
										RemovePermission( entityAllow, flags.permission );
										RemovePermission( entityDeny, flags.permission );
									}
								}
								else
								{
									RemovePermission( entityAllow, flags.permission );
									RemovePermission( entityDeny, flags.permission );
								}
							}
						}
						else if( entity.Role == NoRole )
						{
							// No role: neither a role entry nor any explicit permission remains.
							roleEntries.Remove( entity.EntityId );

							// No user permissions
							if( entityAllow != null )
								entityAllow.Clear();
							if( entityDeny != null )
								entityDeny.Clear();
						}
						else
						{
							// Named role: the role entry alone grants the permissions, so the
							// entity's explicit ACE permissions are cleared.
							roleEntries[entity.EntityId] = entity.Role.Id;

							// Role permissions
							if( entityAllow != null )
								entityAllow.Clear();
							if( entityDeny != null )
								entityDeny.Clear();
						}
					}
				}

				// Create ACE recreating all ACE's with 
				foreach( object id in entityAllowPermissions.Keys )
				{
					// Entities whose lists became empty get no ACE at all.
					ArrayList perms = (ArrayList)entityAllowPermissions[id];
					if( perms.Count > 0 )
					{
						allowEntries.Add( new ACE( EntryType.Allow, (UserId)id, (PermissionId[])perms.ToArray( typeof( PermissionId ) ) ) );
					}
				}
				foreach( object id in entityDenyPermissions.Keys )
				{
					ArrayList perms = (ArrayList)entityDenyPermissions[id];
					if( perms.Count > 0 )
					{
						denyEntries.Add( new ACE( EntryType.Deny, (UserId)id, (PermissionId[])perms.ToArray( typeof( PermissionId ) ) ) );
					}
				}

				// Apply new roles
				RoleEntry[] newRoles = new RoleEntry[roleEntries.Count];
				{
					int iEntity = 0;
					foreach( UserId entityId in roleEntries.Keys )
					{
						// Role entries store the role Guid under the entity id.
						newRoles[iEntity++] = new RoleEntry( entityId, (Guid)roleEntries[entityId] );
					}

					// Apply new ACE
					ACE[] newEntries = new ACE[allowEntries.Count + denyEntries.Count];
					// Deny entries are placed before allow entries. GetPermissionSetting takes the
					// first matching ACE, so a permission listed in both reads back as Deny.
					denyEntries.CopyTo( newEntries, 0 );
					allowEntries.CopyTo( newEntries, denyEntries.Count );

					// Keep the object's own inherit flag unless the checkbox gave one definite
					// value for all objects.
					bool newInheritFromParent = currentAcl.InheritFromParent;
					if( inheritFromParent.Valid )
						newInheritFromParent = (bool)inheritFromParent;

					// The replace checkbox goes to the provider as the flag for also replacing
					// permissions on child items.
					aclProvider.SetAccessControlList( acoId,
						new AccessControlList( newEntries, newRoles, newInheritFromParent ), cbReplacePermissions.Checked );
				}
			}

			// Reload from the provider so the grids and the inferred roles reflect the stored
			// ACLs.
			UpdateObjectEntities();
			permissionsChanged = false;
		}

		public void CancelChanges()
		{
			// Only clears the flag. In-memory edits remain until the entities are reloaded, which
			// the Cancel button does right after.
			permissionsChanged = false;
		}

		private PermissionSetting GetPermissionSetting( UserId entityId,
			AccessControlList acl, PermissionId permission )
		{
			// Reads one ACL. The first ACE of the entity that lists the permission decides Allow
			// or Deny. Failing that, a role entry whose registered role contains the permission
			// counts as Allow; otherwise the result is Undefined. Example: Deny{P} followed by
			// Allow{P} gives Deny.
			ACE[] entries = acl.GetEntries();
			for( int i = 0; i < entries.Length; i++ )
			{
				if( entries[i].EntityId == entityId && entries[i].HasPermission( permission ) )
				{
					if( entries[i].EntryType == EntryType.Allow )
					{
						return PermissionSetting.Allow;
					}
					else
					{
						return PermissionSetting.Deny;
					}
				}
			}

			RoleEntry[] roles = acl.GetRoleEntries();
			foreach( RoleEntry re in roles )
			{
				if( re.EntityId == entityId )
				{
					EntityRole role = aclProvider.GetRoleInfo( re.RoleId );
					if( role != null && role.ContainsPermission( permission ) )
					{
						return PermissionSetting.Allow;
					}
				}
			}
			return PermissionSetting.Undefined;
		}

		private static RoleEntry GetRoleEntry( AccessControlList acl, UserId entityId )
		{
			// Returns the entity's first role entry, or null when it has none, which the caller
			// reads as NoRole.
			RoleEntry[] roles = acl.GetRoleEntries();
			for( int i = 0; i < roles.Length; i++ )
			{
				if( roles[i].EntityId == entityId )
					return roles[i];
			}
			return null;
		}

		/// <summary>
		/// Infers the effective role from hasPermission. Any Undefined value gives a null, mixed
		/// role. No true value gives NoRole. A true set equal to a registered role's permissions
		/// gives that role, and anything else gives CustomRole. With no registered roles the loop
		/// never runs and the result is CustomRole.
		/// </summary>
		private void UpdateActualRole( UserPermissions up )
		{
			EntityRole[] allRoles = aclProvider.GetRegisteredRoles();
			PermissionData[] permissions = up.GetAllPermissionData();

			Hashtable permissionsTest = new Hashtable();

			int i;
			for( i = 0; i < allRoles.Length; i++ )
			{
				// The test set is rebuilt for each role because the comparison below removes
				// matches from it.
				permissionsTest.Clear();
				int j;
				for( j = 0; j < permissions.Length; j++ )
				{
					if( permissions[j].hasPermission.Valid )
					{
						if( (bool)permissions[j].hasPermission )
							permissionsTest.Add( permissions[j].permission, null );
					}
					else
					{
						// An Undefined value ends the scan early, and the check below turns that
						// into a null actual role.
						break;
					}
				}
				if( j >= permissions.Length )
				{
					if( permissionsTest.Count == 0 )
					{
						up.SetActualRole( NoRole );
						break;
					}
					// Each role permission must be in the set and nothing may remain. Against
					// granted {Read, Write}, role {Read, Write} matches, role {Read, Write,
					// Delete} is missing Delete, and role {Read} leaves Write over.
					PermissionId[] allPermissions = allRoles[i].GetPermissions();
					bool missingPermission = false;
					for( j = 0; j < allPermissions.Length; j++ )
					{
						if( permissionsTest.Contains( allPermissions[j] ) )
						{
							permissionsTest.Remove( allPermissions[j] );
						}
						else
						{
							missingPermission = true;
							break;
						}
					}
					if( !missingPermission && permissionsTest.Count == 0 )
					{
						up.SetActualRole( allRoles[i] );
						break;
					}
				}
				else
				{
					up.SetActualRole( null );
					break;
				}
			}

			// No registered role matched exactly.
			if( i >= allRoles.Length )
				up.SetActualRole( CustomRole );
		}

		/// <summary>
		/// Update entity's role based on permissions
		/// </summary>
		/// <param name="entity"></param>
		private void UpdateEntityRole( UserPermissions entity )
		{
			// Uses the same matching as UpdateActualRole but on the object settings. Any
			// indeterminate setting makes the role null, any Deny makes it CustomRole, and only
			// Allow settings are compared with each role. The early returns still run the finally
			// block, so the Role column is redrawn in every case.
			EntityRole[] allRoles = aclProvider.GetRegisteredRoles();
			PermissionData[] permissions = entity.GetAllPermissionData();
			Hashtable permissionsTest = new Hashtable();

			try
			{
				int i;
				for( i = 0; i < allRoles.Length; i++ )
				{
					permissionsTest.Clear();
					int j;
					for( j = 0; j < permissions.Length; j++ )
					{
						if( permissions[j].permissionSetting == PermissionSetting.Allow )
						{
							permissionsTest.Add( permissions[j].permission, null );
						}
						else if( (permissions[j].permissionSetting & PermissionSetting.IndeterminateMask) != 0 )
						{
							entity.SetRole( null );
							return;
						}
						else if( permissions[j].permissionSetting != PermissionSetting.Undefined )
						{
							entity.SetRole( CustomRole );
							return;
						}
					}
					// With no Allow setting at all, the entity gets NoRole on the first role
					// checked.
					if( j >= permissions.Length )
					{
						if( permissionsTest.Count == 0 )
						{
							entity.SetRole( NoRole );
							break;
						}
						PermissionId[] allPermissions = allRoles[i].GetPermissions();
						bool missingPermission = false;
						for( j = 0; j < allPermissions.Length; j++ )
						{
							if( permissionsTest.Contains( allPermissions[j] ) )
							{
								permissionsTest.Remove( allPermissions[j] );
							}
							else
							{
								missingPermission = true;
								break;
							}
						}
						if( !missingPermission && permissionsTest.Count == 0 )
						{
							entity.SetRole( allRoles[i] );
							break;
						}
					}
				}

				if( i >= allRoles.Length )
					entity.SetRole( CustomRole );
			}
			finally
			{
				usersView.LayoutChanged();
			}
		}

		/// <summary>
		/// Update data used for the entities in the top pane.
		/// </summary>
		private void UpdateUsersGridData()
		{
			// Rebinding resets focus, so the single selected entity is remembered by id and
			// refocused after the new array is bound. With several or no rows selected, focus is
			// left where the grid puts it.
			UserPermissions[] userPermissions = new UserPermissions[allUsersAndGroups.Count];
			allUsersAndGroups.Values.CopyTo( userPermissions, 0 );

			UserId focusedUserId = UserId.Empty;
			int[] selectedRows = usersView.GetSelectedRows();
			if( selectedRows != null && selectedRows.Length == 1 && selectedRows[0] >= 0 )
			{
				UserPermissions currentPermissions = usersView.GetRow( selectedRows[0] ) as UserPermissions;
				if( currentPermissions != null )
					focusedUserId = currentPermissions.EntityId;
			}

			usersGridControl.DataSource = userPermissions;

			int rowCount = usersView.DataRowCount;
			// Rows are matched by id because the view may sort them differently from the array.
			for( int i = 0; i < userPermissions.Length; i++ )
			{
				UserPermissions userPermissions2 = usersView.GetRow( i ) as UserPermissions;
				if( userPermissions2 != null && userPermissions2.EntityId == focusedUserId )
				{
					usersView.FocusedRowHandle = i;
					break;
				}
			}
		}

		/// <summary>
		/// Update the state of all GUI elements to reflect user permissions.
		/// </summary>
		private void UpdateState( bool canView, bool canChange )
		{
			// Without change rights the add and remove buttons and both checkboxes are disabled;
			// UpdateObjectEntities sets cbInherit again afterwards.
			bnAddUser.Enabled = canChange;
			bnRemoveUser.Enabled = canChange;

			cbInherit.Enabled = canChange;
			cbReplacePermissions.Enabled = canChange;
		}

		/// <summary>
		/// Refresh the permissions and users/groups view
		/// </summary>
		private void UpdateObjectEntities()
		{
			// Skips nested reloads and does nothing before an ACL provider is set.
			if( isUpdating || aclProvider == null )
				return;

			isUpdating = true;

			// NoRole is listed first in the role picker; CustomRole is not added here.
			repositoryItemRoleEdit.Items.Clear();
			repositoryItemRoleEdit.Items.Add( NoRole );
			repositoryItemRoleEdit.Items.AddRange( aclProvider.GetRegisteredRoles() );

			inheritFromParent = BooleanEx.Undefined;
			bool hasParentACL = false;

			bool canChange = true;
			bool canView = true;

			// Everything loaded before is discarded, including in-memory edits.
			allUsersAndGroups.Clear();
			objectPermissions = new PermissionId[0];

			if( userManager != null && aclProvider != null && acoIds != null && acoIds.Length > 0 )
			{
				Hashtable objectAclTable = new Hashtable();
				ArrayList permissions = new ArrayList();

				PermissionId[] allPermissions = aclProvider.GetAllPermissions();

				for( int i = 0; i < acoIds.Length; i++ )
				{
					object acoId = acoIds[i];
					// Lacking view rights on any one object shows nothing and disables all
					// editing.
					if( !aclProvider.HasPermission( acoId, GenericRights.ViewPermissions ) )
					{
						canView = false;
						canChange = false;
						allUsersAndGroups.Clear();
						permissions.Clear();
						break;
					}

					if( !aclProvider.HasPermission( acoId, GenericRights.ChangePermissions ) )
					{
						canChange = false;
					}

					// Intersects the permission lists. The first object seeds the list and later
					// ones remove what they lack, walking backwards so RemoveAt skips nothing.
					// Example: {A,B,C} followed by {B,C,D} leaves {B,C}.
					if( i == 0 )
						permissions.AddRange( aclProvider.GetPermissionsRecursive( acoId ) );
					else
					{
						PermissionId[] newPermissions = aclProvider.GetPermissionsRecursive( acoId );
						for( int j = permissions.Count; --j >= 0; )
						{
							PermissionId p = (PermissionId)permissions[j];
							int k;
							for( k = 0; k < newPermissions.Length; k++ )
							{
								if( newPermissions[k] == p )
									break;
							}
							if( k >= newPermissions.Length )
								permissions.RemoveAt( j );
						}
					}
					// The hierarchy starts with the object's own ACL, which alone is used for the
					// settings below; more than one level means a parent exists.
					AccessControlList[] aclHierarchy = aclProvider.GetAccessControlListHierarchy( acoId );
					if( aclHierarchy.Length > 0 )
						objectAclTable[acoId] = aclHierarchy[0];

					if( aclHierarchy.Length > 1 )
						hasParentACL = true;

					// Every entity named at any visited level is listed. Inherited is overwritten
					// at each level where the entity appears, so it ends true if its last
					// appearance is in a parent ACL.
					for( int j = 0; j < aclHierarchy.Length; j++ )
					{
						AccessControlList currentAcl = aclHierarchy[j];
						ACE[] allEntries = currentAcl.GetEntries();
						foreach( ACE ace in allEntries )
						{
							UserId entityId = ace.EntityId;
							UserPermissions entity = (UserPermissions)allUsersAndGroups[entityId];
							if( entity == null )
							{
								entity = new UserPermissions( entityId, userManager.GetDomainEntityInfo( entityId ) );
								allUsersAndGroups[entityId] = entity;
							}

							entity.Inherited = (j > 0);
						}
						RoleEntry[] roles = currentAcl.GetRoleEntries();
						foreach( RoleEntry re in roles )
						{
							UserId entityId = re.EntityId;
							UserPermissions entity = (UserPermissions)allUsersAndGroups[entityId];
							if( entity == null )
							{
								entity = new UserPermissions( entityId, userManager.GetDomainEntityInfo( entityId ) );
								allUsersAndGroups[entityId] = entity;
							}
							entity.Inherited = (j > 0);
						}

						if( j == 0 )
						{
							if( i == 0 )
								inheritFromParent = (BooleanEx)currentAcl.InheritFromParent;
							else if( inheritFromParent.Valid && inheritFromParent != (BooleanEx)currentAcl.InheritFromParent )
							{
								inheritFromParent = BooleanEx.Undefined;
							}
						}

						// The walk stops at the first ACL that does not inherit, so parents above
						// it add no entities.
						if( !currentAcl.InheritFromParent )
							break;
					}
				}
				objectPermissions = (PermissionId[])permissions.ToArray( typeof( PermissionId ) );

				foreach( UserId entityId in allUsersAndGroups.Keys )
				{
					UserPermissions entity = (UserPermissions)allUsersAndGroups[entityId];

					// Settings are computed for every permission the provider knows, not only for
					// the intersected ones.
					for( int j = 0; j < allPermissions.Length; j++ )
					{
						PermissionId permissionId = allPermissions[j];
						PermissionSetting permissionSetting = PermissionSetting.Undefined;
						BooleanEx hasPermission = BooleanEx.Undefined;

						for( int i = 0; i < acoIds.Length; i++ )
						{
							object acoId = acoIds[i];
							AccessControlList acl = (AccessControlList)objectAclTable[acoId];

							PermissionSetting setting = GetPermissionSetting( entityId, acl, permissionId );
							if( i == 0 )
							{
								hasPermission = (BooleanEx)aclProvider.HasPermission( entityId, acoId, permissionId );
								permissionSetting = setting;
							}
							else
							{
								// Disagreeing settings become indeterminate bits. Allow on one
								// object and Undefined on another gives 1|4, which the mask
								// reduces to 4, IndeterminateAllow. Allow against Deny gives 12,
								// both bits. The mask drops the plain Allow and Deny bits.
								if( permissionSetting != setting )
								{
									if( permissionSetting == PermissionSetting.Allow )
										permissionSetting |= PermissionSetting.IndeterminateAllow;
									if( permissionSetting == PermissionSetting.Deny )
										permissionSetting |= PermissionSetting.IndeterminateDeny;

									if( setting == PermissionSetting.Allow )
										permissionSetting |= PermissionSetting.IndeterminateAllow;
									if( setting == PermissionSetting.Deny )
										permissionSetting |= PermissionSetting.IndeterminateDeny;
									permissionSetting &= PermissionSetting.IndeterminateMask;
								}
								if( hasPermission.Valid && hasPermission != aclProvider.HasPermission( entityId, acoId, permissionId ) )
								{
									hasPermission = BooleanEx.Undefined;
								}
							}
							// Once both values are mixed, further objects cannot change the
							// outcome.
							if( !hasPermission.Valid && (permissionSetting & PermissionSetting.IndeterminateMask) != 0 )
								break;
						}
						entity.SetPermissionsData( permissionId, permissionSetting, hasPermission );
					}

					// The role is kept only if every object has the same role entry. A missing
					// entry counts as NoRole, and any mismatch leaves null.
					EntityRole role = null;
					for( int i = 0; i < acoIds.Length; i++ )
					{
						object acoId = acoIds[i];
						AccessControlList acl = (AccessControlList)objectAclTable[acoId];

						RoleEntry roleEntry = GetRoleEntry( acl, entityId );
						if( i == 0 )
						{
							if( roleEntry != null )
								role = aclProvider.GetRoleInfo( roleEntry.RoleId );
							else
								role = NoRole;
						}
						else
						{
							if( roleEntry == null )
							{
								if( role != NoRole )
								{
									role = null;
									break;
								}
								continue;
							}

							if( role.Id != roleEntry.RoleId )
							{
								role = null;
								break;
							}
						}
					}
					// With no role entry the role is inferred from the settings; otherwise the
					// Role setter overwrites the settings with the role's permissions. RoleChanged
					// is hooked only afterwards, so neither path reaches the handler during
					// loading.
					if( role == NoRole )
					{
						UpdateEntityRole( entity );
					}
					else
					{
						entity.Role = role;
					}
					UpdateActualRole( entity );
					entity.RoleChanged += new EventHandler( this.userPermissions_RoleChanged );
				}
			}

			UpdateState( canView, canChange );
			UpdateUsersGridData();

			// This replaces the value UpdateState set: inheritance can only be toggled when a
			// parent ACL exists.
			cbInherit.Enabled = hasParentACL;

			// Mixed inherit flags show as indeterminate. isUpdating is still set, so the checkbox
			// handlers ignore these assignments.
			if( inheritFromParent.Valid )
				cbInherit.CheckState = (bool)inheritFromParent ? CheckState.Checked : CheckState.Unchecked;
			else
				cbInherit.CheckState = CheckState.Indeterminate;

			cbReplacePermissions.Checked = false;

			// UpdateCurrentEntity returns early while isUpdating is set, so it runs only after the
			// flag is cleared.
			isUpdating = false;
			UpdateCurrentEntity();
		}

		/// <summary>
		/// Setting a provider does not reload; set both before ObjectId or SetObjectIds.
		/// </summary>
		[Browsable( false )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public IUserManager UserManager
		{
			set
			{
				if( userManager != value )
				{
					userManager = value;
				}
			}
			get { return userManager; }
		}


		[Browsable( false )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public IAclProvider AclProvider
		{
			set
			{
				aclProvider = value;
			}
			get { return aclProvider; }
		}

		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Browsable( false )]
		public object ObjectId
		{
			// Reads as null unless exactly one object is being edited.
			get { if( acoIds == null || acoIds.Length != 1 )return null; else return acoIds[0]; }
			set
			{
				// Null clears the object list, which leaves both grids empty after the reload.
				if( value != null )
					acoIds = new object[] { value };
				else
					acoIds = new object[] { };

				UpdateObjectEntities();
			}
		}

		/// <summary>
		/// Edits several objects at once. The array is kept as given, and null or empty loads
		/// nothing.
		/// </summary>
		public void SetObjectIds( object[] value )
		{
			acoIds = value;
			UpdateObjectEntities();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		/// <summary>
		/// Designer layout. The users grid with its add and remove buttons docks at the top above a
		/// splitter, and the grouped permissions grid with the inherit and replace checkboxes fills
		/// the rest. The Apply and Cancel panel docks at the bottom, and the grid and button events
		/// are wired here.
		/// </summary>
		private void InitializeComponent()
		{
			DevExpress.XtraGrid.StyleFormatCondition styleFormatCondition1 = new DevExpress.XtraGrid.StyleFormatCondition();
			this.buttonsPanel = new System.Windows.Forms.Panel();
			this.cancelButton = new System.Windows.Forms.Button();
			this.applyButton = new System.Windows.Forms.Button();
			this.panel2 = new GaltaVan.UI.SplitPanel();
			this.panel3 = new System.Windows.Forms.Panel();
			this.cbReplacePermissions = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.cbInherit = new System.Windows.Forms.CheckBox();
			this.permissionsGridControl = new DevExpress.XtraGrid.GridControl();
			this.permissionsView = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.gridColumn1 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn2 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.allowDenyCheckEdit = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
			this.gridColumn3 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn6 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn4 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.repositoryItemCheckEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
			this.gridColumn7 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.permissionsLabel = new System.Windows.Forms.Label();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.panel1 = new System.Windows.Forms.Panel();
			this.usersGridControl = new DevExpress.XtraGrid.GridControl();
			this.usersView = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.gridColumn8 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn9 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.repositoryItemRoleEdit = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
			this.gridColumn10 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.bnRemoveUser = new System.Windows.Forms.Button();
			this.bnAddUser = new System.Windows.Forms.Button();
			this.buttonsPanel.SuspendLayout();
			this.panel2.SuspendLayout();
			this.panel3.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.permissionsGridControl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.permissionsView)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.allowDenyCheckEdit)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).BeginInit();
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.usersGridControl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.usersView)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.repositoryItemRoleEdit)).BeginInit();
			this.SuspendLayout();
			// 
			// buttonsPanel
			// 
			this.buttonsPanel.Controls.Add(this.cancelButton);
			this.buttonsPanel.Controls.Add(this.applyButton);
			this.buttonsPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.buttonsPanel.Location = new System.Drawing.Point(0, 416);
			this.buttonsPanel.Name = "buttonsPanel";
			this.buttonsPanel.Size = new System.Drawing.Size(596, 26);
			this.buttonsPanel.TabIndex = 0;
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.Enabled = false;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelButton.Location = new System.Drawing.Point( 532, 2 );
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(64, 23);
			this.cancelButton.TabIndex = 21;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// applyButton
			// 
			this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.applyButton.Enabled = false;
			this.applyButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.applyButton.Location = new System.Drawing.Point( 464, 2 );
			this.applyButton.Name = "applyButton";
			this.applyButton.Size = new System.Drawing.Size(64, 23);
			this.applyButton.TabIndex = 20;
			this.applyButton.Text = "Apply";
			this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.panel3);
			this.panel2.Controls.Add(this.splitter1);
			this.panel2.Controls.Add(this.panel1);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel2.Location = new System.Drawing.Point(0, 0);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(596, 416);
			this.panel2.TabIndex = 1;
			// 
			// panel3
			// 
			this.panel3.Controls.Add(this.cbReplacePermissions);
			this.panel3.Controls.Add(this.label2);
			this.panel3.Controls.Add(this.label1);
			this.panel3.Controls.Add(this.cbInherit);
			this.panel3.Controls.Add(this.permissionsGridControl);
			this.panel3.Controls.Add(this.permissionsLabel);
			this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel3.Location = new System.Drawing.Point(0, 209);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(596, 207);
			this.panel3.TabIndex = 26;
			// 
			// cbReplacePermissions
			// 
			this.cbReplacePermissions.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cbReplacePermissions.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbReplacePermissions.Location = new System.Drawing.Point(1, 183 );
			this.cbReplacePermissions.Name = "cbReplacePermissions";
			this.cbReplacePermissions.Size = new System.Drawing.Size(370, 18);
			this.cbReplacePermissions.TabIndex = 29;
			this.cbReplacePermissions.Text = "Replace permissions on child items with the permissions from this item.";
			this.cbReplacePermissions.CheckedChanged += new System.EventHandler(this.cbReplacePermissions_CheckedChanged);
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label2.Location = new System.Drawing.Point(523, -75);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(66, 16);
			this.label2.TabIndex = 26;
			this.label2.Text = "Actual setting";
			this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label1.Location = new System.Drawing.Point(275, -75);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(146, 16);
			this.label1.TabIndex = 25;
			this.label1.Text = "Object setting";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// cbInherit
			// 
			this.cbInherit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cbInherit.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbInherit.Location = new System.Drawing.Point(1, 163 );
			this.cbInherit.Name = "cbInherit";
			this.cbInherit.Size = new System.Drawing.Size(334, 18);
			this.cbInherit.TabIndex = 28;
			this.cbInherit.Text = "Inherit permissions from parent";
			this.cbInherit.CheckedChanged += new System.EventHandler(this.cbInherit_CheckStateChanged);
			// 
			// permissionsGridControl
			// 
			this.permissionsGridControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.permissionsGridControl.EmbeddedNavigator.Name = "";
			this.permissionsGridControl.Location = new System.Drawing.Point(1, 1 );
			this.permissionsGridControl.MainView = this.permissionsView;
			this.permissionsGridControl.Name = "permissionsGridControl";
			this.permissionsGridControl.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.allowDenyCheckEdit,
            this.repositoryItemCheckEdit1});
			this.permissionsGridControl.Size = new System.Drawing.Size(594, 158);
			this.permissionsGridControl.Styles.AddReplace("Style1", new DevExpress.Utils.ViewStyleEx("Style1", "", "", ((DevExpress.Utils.StyleOptions)(65)), true, false, false, DevExpress.Utils.HorzAlignment.Center, DevExpress.Utils.VertAlignment.Center, ((System.Drawing.Image)(null)), System.Drawing.SystemColors.Window, System.Drawing.SystemColors.WindowText, System.Drawing.Color.Empty, System.Drawing.Drawing2D.LinearGradientMode.Horizontal));
			this.permissionsGridControl.Styles.AddReplace("Style2", new DevExpress.Utils.ViewStyleEx("Style2", "", System.Drawing.SystemColors.Window, System.Drawing.SystemColors.WindowText, System.Drawing.Color.Empty, System.Drawing.Drawing2D.LinearGradientMode.Horizontal));
			this.permissionsGridControl.TabIndex = 24;
			this.permissionsGridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.permissionsView});
			// 
			// permissionsView
			// 
			this.permissionsView.Appearance.HideSelectionRow.ForeColor = System.Drawing.SystemColors.WindowText;
			this.permissionsView.Appearance.HideSelectionRow.Options.UseForeColor = true;
			this.permissionsView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.gridColumn1,
            this.gridColumn2,
            this.gridColumn3,
            this.gridColumn6,
            this.gridColumn4,
            this.gridColumn7});
			this.permissionsView.FormatConditions.AddRange(new DevExpress.XtraGrid.StyleFormatCondition[] {
            styleFormatCondition1});
			this.permissionsView.GridControl = this.permissionsGridControl;
			this.permissionsView.GroupCount = 1;
			this.permissionsView.GroupFormat = "{1} {2}";
			this.permissionsView.Name = "permissionsView";
			this.permissionsView.OptionsView.ShowGroupPanel = false;
			this.permissionsView.OptionsView.ShowIndicator = false;
			this.permissionsView.SortInfo.AddRange(new DevExpress.XtraGrid.Columns.GridColumnSortInfo[] {
			new DevExpress.XtraGrid.Columns.GridColumnSortInfo(this.gridColumn7, DevExpress.Data.ColumnSortOrder.Ascending)});
			this.permissionsView.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this.permissionsView_CellValueChanged);
			// 
			// gridColumn1
			// 
			this.gridColumn1.Caption = "Permission";
			this.gridColumn1.FieldName = "Permission";
			this.gridColumn1.Name = "gridColumn1";
			this.gridColumn1.OptionsColumn.AllowFocus = false;
			this.gridColumn1.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn1.OptionsColumn.AllowMove = false;
			this.gridColumn1.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn1.OptionsColumn.ShowInCustomizationForm = false;
			this.gridColumn1.OptionsFilter.AllowFilter = false;
			this.gridColumn1.Visible = true;
			this.gridColumn1.VisibleIndex = 0;
			this.gridColumn1.Width = 334;
			// 
			// gridColumn2
			// 
			this.gridColumn2.Caption = "Allow";
			this.gridColumn2.ColumnEdit = this.allowDenyCheckEdit;
			this.gridColumn2.FieldName = "ObjectAllow";
			this.gridColumn2.Name = "gridColumn2";
			this.gridColumn2.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn2.OptionsColumn.AllowMove = false;
			this.gridColumn2.OptionsColumn.AllowSize = false;
			this.gridColumn2.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn2.OptionsColumn.FixedWidth = true;
			this.gridColumn2.OptionsColumn.ShowInCustomizationForm = false;
			this.gridColumn2.OptionsFilter.AllowFilter = false;
			this.gridColumn2.Visible = true;
			this.gridColumn2.VisibleIndex = 1;
			this.gridColumn2.Width = 71;
			// 
			// allowDenyCheckEdit
			// 
			this.allowDenyCheckEdit.AutoHeight = false;
			this.allowDenyCheckEdit.Name = "allowDenyCheckEdit";
			this.allowDenyCheckEdit.EditValueChanged += new System.EventHandler(this.allowDenyCheckEdit_EditValueChanged);
			// 
			// gridColumn3
			// 
			this.gridColumn3.Caption = "Deny";
			this.gridColumn3.ColumnEdit = this.allowDenyCheckEdit;
			this.gridColumn3.FieldName = "ObjectDeny";
			this.gridColumn3.Name = "gridColumn3";
			this.gridColumn3.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn3.OptionsColumn.AllowMove = false;
			this.gridColumn3.OptionsColumn.AllowSize = false;
			this.gridColumn3.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn3.OptionsColumn.FixedWidth = true;
			this.gridColumn3.OptionsColumn.ShowInCustomizationForm = false;
			this.gridColumn3.OptionsFilter.AllowFilter = false;
			this.gridColumn3.Visible = true;
			this.gridColumn3.VisibleIndex = 2;
			this.gridColumn3.Width = 71;
			// 
			// gridColumn6
			// 
			this.gridColumn6.AppearanceHeader.Options.UseTextOptions = true;
			this.gridColumn6.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
			this.gridColumn6.Name = "gridColumn6";
			this.gridColumn6.OptionsColumn.AllowEdit = false;
			this.gridColumn6.OptionsColumn.AllowFocus = false;
			this.gridColumn6.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn6.OptionsColumn.AllowMove = false;
			this.gridColumn6.OptionsColumn.AllowSize = false;
			this.gridColumn6.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn6.OptionsColumn.FixedWidth = true;
			this.gridColumn6.OptionsColumn.ReadOnly = true;
			this.gridColumn6.OptionsColumn.ShowInCustomizationForm = false;
			this.gridColumn6.OptionsFilter.AllowFilter = false;
			this.gridColumn6.Visible = true;
			this.gridColumn6.VisibleIndex = 3;
			this.gridColumn6.Width = 25;
			// 
			// gridColumn4
			// 
			this.gridColumn4.AppearanceHeader.Options.UseTextOptions = true;
			this.gridColumn4.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
			this.gridColumn4.Caption = "Actual allow";
			this.gridColumn4.ColumnEdit = this.repositoryItemCheckEdit1;
			this.gridColumn4.FieldName = "HasPermission";
			this.gridColumn4.Name = "gridColumn4";
			this.gridColumn4.OptionsColumn.AllowFocus = false;
			this.gridColumn4.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn4.OptionsColumn.AllowMove = false;
			this.gridColumn4.OptionsColumn.AllowSize = false;
			this.gridColumn4.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn4.OptionsColumn.FixedWidth = true;
			this.gridColumn4.OptionsColumn.ShowInCustomizationForm = false;
			this.gridColumn4.OptionsFilter.AllowFilter = false;
			this.gridColumn4.Visible = true;
			this.gridColumn4.VisibleIndex = 4;
			this.gridColumn4.Width = 80;
			// 
			// repositoryItemCheckEdit1
			// 
			this.repositoryItemCheckEdit1.AutoHeight = false;
			this.repositoryItemCheckEdit1.Name = "repositoryItemCheckEdit1";
			this.repositoryItemCheckEdit1.CheckedChanged += new System.EventHandler(this.repositoryItemCheckEdit2_CheckedChanged);
			// 
			// gridColumn7
			// 
			this.gridColumn7.Caption = "Category";
			this.gridColumn7.FieldName = "Category";
			this.gridColumn7.Name = "gridColumn7";
			this.gridColumn7.OptionsColumn.AllowEdit = false;
			this.gridColumn7.OptionsColumn.AllowMove = false;
			this.gridColumn7.OptionsColumn.AllowSize = false;
			this.gridColumn7.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
			this.gridColumn7.OptionsColumn.ReadOnly = true;
			this.gridColumn7.OptionsColumn.ShowInCustomizationForm = false;
			this.gridColumn7.OptionsFilter.AllowFilter = false;
			// 
			// permissionsLabel
			// 
			this.permissionsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.permissionsLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.permissionsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.permissionsLabel.Location = new System.Drawing.Point(1, -89);
			this.permissionsLabel.Name = "permissionsLabel";
			this.permissionsLabel.Size = new System.Drawing.Size(572, 16);
			this.permissionsLabel.TabIndex = 27;
			this.permissionsLabel.Text = "Permissions assigned to Alex Sample";
			// 
			// splitter1
			// 
			this.splitter1.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter1.Location = new System.Drawing.Point(0, 206);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(596, 3);
			this.splitter1.TabIndex = 25;
			this.splitter1.TabStop = false;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.usersGridControl);
			this.panel1.Controls.Add(this.bnRemoveUser);
			this.panel1.Controls.Add(this.bnAddUser);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(596, 206);
			this.panel1.TabIndex = 24;
			// 
			// usersGridControl
			// 
			this.usersGridControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.usersGridControl.EmbeddedNavigator.Name = "";
			this.usersGridControl.Location = new System.Drawing.Point(0, 2 );
			this.usersGridControl.MainView = this.usersView;
			this.usersGridControl.Name = "usersGridControl";
			this.usersGridControl.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryItemRoleEdit});
			this.usersGridControl.Size = new System.Drawing.Size(596, 170);
			this.usersGridControl.Styles.AddReplace("Style1", new DevExpress.Utils.ViewStyleEx("Style1", "", "", ((DevExpress.Utils.StyleOptions)(65)), true, false, false, DevExpress.Utils.HorzAlignment.Center, DevExpress.Utils.VertAlignment.Center, ((System.Drawing.Image)(null)), System.Drawing.SystemColors.Window, System.Drawing.SystemColors.WindowText, System.Drawing.Color.Empty, System.Drawing.Drawing2D.LinearGradientMode.Horizontal));
			this.usersGridControl.TabIndex = 20;
			this.usersGridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.usersView});
			// 
			// usersView
			// 
			this.usersView.Appearance.FocusedCell.BackColor2 = System.Drawing.SystemColors.Window;
			this.usersView.Appearance.HideSelectionRow.ForeColor = System.Drawing.Color.Black;
			this.usersView.Appearance.HideSelectionRow.Options.UseForeColor = true;
			this.usersView.Appearance.SelectedRow.ForeColor = System.Drawing.Color.Magenta;
			this.usersView.Appearance.SelectedRow.Options.UseForeColor = true;
			this.usersView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.gridColumn8,
            this.gridColumn9,
            this.gridColumn10});
			this.usersView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
			this.usersView.GridControl = this.usersGridControl;
			this.usersView.Name = "usersView";
			this.usersView.OptionsView.ShowGroupPanel = false;
			this.usersView.OptionsView.ShowIndicator = false;
			this.usersView.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.usersView_FocusedRowChanged);
			this.usersView.SelectionChanged += new DevExpress.Data.SelectionChangedEventHandler(this.usersView_SelectionChanged);
			this.usersView.EndSorting += new System.EventHandler(this.usersView_EndSorting);
			// 
			// gridColumn8
			// 
			this.gridColumn8.Caption = "User/Group";
			this.gridColumn8.FieldName = "Name";
			this.gridColumn8.Name = "gridColumn8";
			this.gridColumn8.OptionsColumn.AllowEdit = false;
			this.gridColumn8.OptionsColumn.AllowFocus = false;
			this.gridColumn8.OptionsColumn.AllowSize = false;
			this.gridColumn8.OptionsColumn.ReadOnly = true;
			this.gridColumn8.Visible = true;
			this.gridColumn8.VisibleIndex = 0;
			this.gridColumn8.Width = 322;
			// 
			// gridColumn9
			// 
			this.gridColumn9.AppearanceHeader.Options.UseTextOptions = true;
			this.gridColumn9.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
			this.gridColumn9.Caption = "Role";
			this.gridColumn9.ColumnEdit = this.repositoryItemRoleEdit;
			this.gridColumn9.FieldName = "Role";
			this.gridColumn9.Name = "gridColumn9";
			this.gridColumn9.Visible = true;
			this.gridColumn9.VisibleIndex = 1;
			this.gridColumn9.Width = 88;
			// 
			// repositoryItemRoleEdit
			// 
			this.repositoryItemRoleEdit.AutoHeight = false;
			this.repositoryItemRoleEdit.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
			this.repositoryItemRoleEdit.Name = "repositoryItemRoleEdit";
			this.repositoryItemRoleEdit.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
			this.repositoryItemRoleEdit.SelectedIndexChanged += new System.EventHandler(this.repositoryItemRoleEdit_SelectedIndexChanged);
			// 
			// gridColumn10
			// 
			this.gridColumn10.AppearanceHeader.Options.UseTextOptions = true;
			this.gridColumn10.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
			this.gridColumn10.Caption = "Actual Role";
			this.gridColumn10.FieldName = "ActualRole";
			this.gridColumn10.Name = "gridColumn10";
			this.gridColumn10.OptionsColumn.AllowEdit = false;
			this.gridColumn10.OptionsColumn.AllowFocus = false;
			this.gridColumn10.OptionsColumn.ReadOnly = true;
			this.gridColumn10.Visible = true;
			this.gridColumn10.VisibleIndex = 2;
			this.gridColumn10.Width = 92;
			// 
			// bnRemoveUser
			// 
			this.bnRemoveUser.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bnRemoveUser.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnRemoveUser.Location = new System.Drawing.Point( 532, 180 );
			this.bnRemoveUser.Name = "bnRemoveUser";
			this.bnRemoveUser.Size = new System.Drawing.Size(64, 23);
			this.bnRemoveUser.TabIndex = 22;
			this.bnRemoveUser.Text = "Remove";
			this.bnRemoveUser.Click += new System.EventHandler(this.bnRemoveUser_Click);
			// 
			// bnAddUser
			// 
			this.bnAddUser.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bnAddUser.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnAddUser.Location = new System.Drawing.Point( 464, 180 );
			this.bnAddUser.Name = "bnAddUser";
			this.bnAddUser.Size = new System.Drawing.Size(64, 23);
			this.bnAddUser.TabIndex = 21;
			this.bnAddUser.Text = "Add...";
			this.bnAddUser.Click += new System.EventHandler(this.bnAddUser_Click);
			// 
			// PermissionsControl
			// 
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.buttonsPanel);
			this.Name = "PermissionsControl";
			this.Size = new System.Drawing.Size(596, 442);
			this.buttonsPanel.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.panel3.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.permissionsGridControl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.permissionsView)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.allowDenyCheckEdit)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).EndInit();
			this.panel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.usersGridControl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.usersView)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.repositoryItemRoleEdit)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Ids already listed are skipped. New entities start with a null role and no permission
		/// data, so ApplyChanges writes nothing for them until a role is picked or a permission is
		/// checked. The grid is rebound directly, without the focus restore of UpdateUsersGridData.
		/// </summary>
		private void bnAddUser_Click(object sender, System.EventArgs e)
		{
			using( BrowseUserForm dlg = new BrowseUserForm() )
			{
                dlg.EntitySearcher = this.userManager;
				if( dlg.ShowDialog() == DialogResult.OK )
				{
					DomainEntityInfo[] entities = dlg.GetSelectedEntities();
					if( entities.Length > 0 )
					{

						for( int i = 0; i < entities.Length; i++ )
						{
							UserId entityId = entities[i].EntityId;
							if( !allUsersAndGroups.Contains( entityId ) )
							{
								UserPermissions entity = new UserPermissions( entityId, entities[i] );
								entity.RoleChanged += new EventHandler( userPermissions_RoleChanged );
								allUsersAndGroups.Add( entityId, entity );
							}
						}

						UserPermissions[] userPermissions = new UserPermissions[allUsersAndGroups.Count];
						allUsersAndGroups.Values.CopyTo( userPermissions, 0 );
						usersGridControl.DataSource = userPermissions;
						UpdateCurrentEntity();
						NotifyPermissionsChanged();
					}
				}
			}
		}

		/// <summary>
		/// Entities that come from a parent ACL cannot be removed while inheritance is on. Removal
		/// only touches the table; ApplyChanges then drops the entity's ACEs and role entries
		/// because it skips ids that are no longer listed.
		/// </summary>
		private void bnRemoveUser_Click(object sender, System.EventArgs e)
		{
			if( currentEntity == null )
				return;

			if( currentEntity.Inherited )
			{
				MessageBox.Show( this,
					"You cannot remove the selected user or group, since the object inherits security settings from its parent. " +
					"To remove this user/group you need to disable inheritance by deselecting the 'Inherit from parent' checkbox.",
					GaltaVan.LabAssistant.Core.LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				return;
			}

			allUsersAndGroups.Remove( currentEntity.EntityId );
			UpdateUsersGridData();
			NotifyPermissionsChanged();
		}

		private void UpdateCurrentEntity()
		{
			// Only a single selected row gives a current entity; with several selected, the
			// permissions grid shows detached rows.
			if( isUpdating )
				return;

			currentEntity = null;
			int[] rows = usersView.GetSelectedRows();
			if( rows != null && rows.Length == 1 )
			{
				currentEntity = usersView.GetRow(rows[0]) as UserPermissions;
			}

			if( currentEntity != null )
			{
				permissionsLabel.Text = string.Format( "Permissions assigned for {0}", currentEntity.Name );
			}
			else
			{
				permissionsLabel.Text = "Permissions assigned";
			}

			UpdateEntityPermissions();
		}

		private void usersView_SelectionChanged(object sender, DevExpress.Data.SelectionChangedEventArgs e)
		{
			UpdateCurrentEntity();
		}

		private void applyButton_Click(object sender, System.EventArgs e)
		{
			ApplyChanges();
		}

		/// <summary>
		/// Clearing the flag and then reloading discards every in-memory edit.
		/// </summary>
		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			CancelChanges();
			UpdateObjectEntities();
		}

		/// <summary>
		/// Commits the row so the grid re-reads the bound values.
		/// </summary>
		private void permissionsView_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
		{
			permissionsView.UpdateCurrentRow();
		}

		private void usersView_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
		{
			UpdateCurrentEntity();
		}

		private void repositoryItemCheckEdit2_CheckedChanged(object sender, EventArgs e)
		{
			permissionsView.UpdateCurrentRow();
		}

		/// <summary>
		/// Copy inherited user permissions as new permissions. 
		/// </summary>
		private bool CopyInheritedPermissions()
		{
			// First pass: copying needs a definite actual role for every entity and, for
			// CustomRole, a definite effective value for every permission. Otherwise a message is
			// shown and nothing changes.
			bool actualRoleMissing = false;
			foreach( UserPermissions p in allUsersAndGroups.Values )
			{
				if( p.ActualRole != null )
				{
					if( p.ActualRole == CustomRole )
					{
						foreach( PermissionData pd in p.GetAllPermissionData() )
						{
							if( !pd.hasPermission.Valid )
							{
								actualRoleMissing = true;
								break;
							}
						}
					}
				}
				else
					actualRoleMissing = true;

				if( actualRoleMissing )
					break;
			}

			if( !actualRoleMissing )
			{
				foreach( UserPermissions p in allUsersAndGroups.Values )
				{
					// Custom entities get an explicit Allow for each effectively granted
					// permission and Undefined elsewhere, so effective denials are not copied as
					// Deny. SetRole is used so that the Role setter does not reset these settings.
					if( p.ActualRole == CustomRole )
					{
						// Recreate all permission entries based on inherited permissions
						PermissionData[] newPd = p.GetAllPermissionData();
						for( int i = 0; i < newPd.Length; i++ )
						{
							if( (bool)newPd[i].hasPermission )
							{
								newPd[i].permissionSetting = PermissionSetting.Allow;
							}
							else
							{
								newPd[i].permissionSetting = PermissionSetting.Undefined;
							}
						}
						p.SetRole( CustomRole );
					}
					else
					{
						// Other entities take their effective role through the Role setter. It
						// resets the settings to the role's permissions, none for NoRole, and
						// raises RoleChanged.
						p.Role = p.ActualRole;
					}
					p.Inherited = false;
				}
			}
			else
			{
				MessageBox.Show( this,
					"Currently it is not possible to copy inherited permission entries when more than one object is " +
					"selected and the selected objects have different permission entries.",
					GaltaVan.LabAssistant.Core.LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
				return false;
			}

			usersView.LayoutChanged();
			permissionsView.LayoutChanged();
			return true;
		}

		/// <summary>
		/// Remove inherited user permissions
		/// </summary>
		private void RemoveInheritedPermissions()
		{
			// Remove inherited permission entries
			foreach( UserPermissions p in allUsersAndGroups.Values )
			{
				// Inherited entities stay listed, but their actual role and effective values are
				// recomputed from their own settings. Allow becomes true, an indeterminate setting
				// becomes Undefined, and anything else becomes false.
				if( p.Inherited )
				{
					p.SetActualRole( p.Role );
					PermissionData[] permissionData = p.GetAllPermissionData();
					for( int i = 0; i < permissionData.Length; i++ )
					{
						if( permissionData[i].permissionSetting == PermissionSetting.Allow )
						{
							permissionData[i].hasPermission = true;
						}
						else if( (permissionData[i].permissionSetting & PermissionSetting.IndeterminateMask) != 0 )
						{
							permissionData[i].hasPermission = BooleanEx.Undefined;
						}
						else
						{
							permissionData[i].hasPermission = false;
						}
					}
				}
				// Clearing Inherited on every entity allows any of them to be removed afterwards.
				p.Inherited = false;
			}

			usersView.LayoutChanged();
			permissionsView.LayoutChanged();
		}

		/// <summary>
		/// Removes reference to parent
		/// </summary>
		/// <returns>True if the operation succeeded. False if the operation was cancelled or cannot be performed</returns>
		private bool RemoveInheritFromParent()
		{
			// Check if we have any inherited permission entries
			bool inherited = false;
			// The dialog appears only when some entity is inherited. Yes copies, No drops the
			// inherited values, and Cancel aborts; any other result counts as success.
			foreach( UserPermissions p in allUsersAndGroups.Values )
			{
				if( p.Inherited )
				{
					inherited = true;
					break;
				}
			}

			if( inherited )
			{
				// Ask user about what to do with inherited permission entries
				using( RemoveInheritForm dlg = new RemoveInheritForm() )
				{
					switch( dlg.ShowDialog( this ) )
					{
						case DialogResult.Yes:
							return CopyInheritedPermissions();
						case DialogResult.No:
							RemoveInheritedPermissions();
							return true;
						case DialogResult.Cancel:
							return false;
					}
				}
			}

			return true;
		}

		private void allowDenyCheckEdit_EditValueChanged(object sender, EventArgs e)
		{
			// PostEditor pushes the check value into ObjectAllow or ObjectDeny at once instead of
			// when the cell loses focus, so the role and the buttons update on each click.
			permissionsView.PostEditor();
			permissionsView.UpdateCurrentRow();
		}

		private void cbInherit_CheckStateChanged(object sender, EventArgs e)
		{
			// Ignores changes made while reloading.
			if( isUpdating )
				return;

			switch( cbInherit.CheckState )
			{
				case CheckState.Checked:
					// Add referenc to parent
					if( !inheritFromParent.Valid || !(bool)inheritFromParent )
					{
						// Turning inheritance on needs no confirmation.
						inheritFromParent = true;
						NotifyPermissionsChanged();
					}
					break;
				case CheckState.Unchecked:
					// Remove reference to both parent and remove inherited entries
					if( !inheritFromParent.Valid || inheritFromParent == (BooleanEx)true )
					{
						// If the user cancels, the checkbox goes back to Checked, or to
						// Indeterminate for mixed objects. Setting it re-enters this handler,
						// which then finds nothing to change.
						if( RemoveInheritFromParent() )
						{
							inheritFromParent = false;
							NotifyPermissionsChanged();
						}
						else if( inheritFromParent.Valid )
						{
							cbInherit.Checked = true;
						}
						else
						{
							cbInherit.CheckState = CheckState.Indeterminate;
						}
					}
					break;
			}
		}

		private void usersView_EndSorting(object sender, System.EventArgs e)
		{
			// Sorting moves rows, so focus is put back on the current entity's row.
			if( currentEntity != null )
			{
				int rowCount = usersView.DataRowCount;
				for( int i = 0; i < usersView.RowCount; i++ )
				{
					UserPermissions entity = usersView.GetRow( i ) as UserPermissions;
					if( entity != null && entity.EntityId == currentEntity.EntityId )
					{
						usersView.FocusedRowHandle = i;
						break;
					}
				}
			}
		}

		private void repositoryItemRoleEdit_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Posting the combo value runs the Role setter, which resets the entity's settings and
			// raises RoleChanged.
			usersView.PostEditor();
			usersView.UpdateCurrentRow();
		}

		private void userPermissions_RoleChanged(object sender, EventArgs e)
		{
			// Only a role change on the focused entity refreshes the permissions grid and marks
			// the control as changed.
			int i = usersView.FocusedRowHandle;
			UserPermissions entity = usersView.GetRow( i ) as UserPermissions;
			if( entity == sender )
			{
				UpdateEntityPermissions();
				NotifyPermissionsChanged();
			}
		}

		private void cbReplacePermissions_CheckedChanged(object sender, System.EventArgs e)
		{
			// Toggling replace counts as a change, so Apply becomes available even without
			// permission edits.
			if( isUpdating )
				return;

			NotifyPermissionsChanged();
		}

		/// <summary>
		/// Per-entity state: the assigned Role edited in the grid, an ActualRole derived from
		/// effective permissions, an Inherited mark, and a cache of PermissionData for each
		/// permission id.
		/// </summary>
		private class UserPermissions
		{
			private UserId entityId;
			private DomainEntityInfo entityInfo;
			private EntityRole role;
			private EntityRole actualRole;
			private bool inherited;
			internal event EventHandler RoleChanged;
			/// <summary>
			/// Keyed by PermissionId; entries are created lazily and then shared with the grid
			/// rows.
			/// </summary>
			private Hashtable permissions = new Hashtable();

			internal UserPermissions( UserId entityId, DomainEntityInfo entityInfo )
			{
				this.entityId = entityId;
				this.entityInfo = entityInfo;
			}

			public UserId EntityId
			{
				get{ return entityId; }
			}

			public string Name
			{
				get
				{
					// Entities the user manager could not resolve show their id instead of a name.
					if( entityInfo != null )
						return entityInfo.Name;
					else
						return "<Unknown: " + entityId.ToString() + ">";
				}
			}

			public string Permission
			{
				get{ return "Custom"; }
			}

			public bool Inherited
			{
				get{ return inherited; }
				set{ inherited = value; }
			}

			internal PermissionData CreatePermissionData( PermissionId permission )
			{
				// Returns the cached object and creates it on first request, so every caller edits
				// the same instance.
				PermissionData pd = (PermissionData)permissions[permission];
				if( pd == null )
				{
					pd = new PermissionData( permission );
					permissions[permission] = pd;
				}
				return pd;
			}

			internal PermissionData GetPermissionData( PermissionId permission )
			{
				// Returns null for a permission that was never created.
				return (PermissionData)permissions[permission];
			}

			internal PermissionData[] GetAllPermissionData()
			{
				// The order follows the hashtable, so callers must not rely on it.
				PermissionData[] permissionData = new PermissionData[permissions.Count];
				permissions.Values.CopyTo( permissionData, 0 );
				return permissionData;
			}

			internal void SetPermissionsData( PermissionId permissionId,
				PermissionSetting permissionSetting, BooleanEx hasPermission )
			{
				PermissionData pd = CreatePermissionData( permissionId );
				pd.permissionSetting = permissionSetting;
				pd.hasPermission = hasPermission;
			}

			public EntityRole Role
			{
				get{ return role; }
				set
				{
					// Assigning a registered role replaces all settings: existing ones become
					// Undefined, and the role's permissions become Allow, with data created for
					// any not yet cached. Null and CustomRole keep the current settings.
					// RoleChanged is raised in every case, while SetRole changes the role with
					// neither effect.
					SetRole( value );
					if( role != null && role != CustomRole )
					{
						PermissionId[] rolePermissions = role.GetPermissions();
						// Initialize all other permissions to undefined
						foreach( PermissionData flags in permissions.Values )
						{
							flags.permissionSetting = PermissionSetting.Undefined;
						}

						// Only handle permissions that are assigned to the role
						foreach( PermissionId id in rolePermissions )
						{
							PermissionData flags = CreatePermissionData( id );
							flags.permissionSetting = PermissionSetting.Allow;
						}
					}

					if( RoleChanged != null )
					{
						RoleChanged( this, EventArgs.Empty );
					}
				}
			}

			internal void SetRole( EntityRole value )
			{
				role = value;
			}

			public EntityRole ActualRole
			{
				get{ return actualRole; }
			}

			internal void SetActualRole( EntityRole role )
			{
				actualRole = role;
			}
		}

		/// <summary>
		/// permissionSetting is the object's own explicit entry, possibly mixed; hasPermission is
		/// the provider's effective answer, Undefined when the objects differ.
		/// </summary>
		private class PermissionData
		{
			internal PermissionId permission = PermissionId.Empty;
			internal PermissionSetting permissionSetting = PermissionSetting.Undefined;
			internal BooleanEx hasPermission = false;

			internal PermissionData( PermissionId permission )
			{
				this.permission = permission;
				this.hasPermission = false;
			}
		}

		/// <summary>
		/// Allow and Deny are exclusive plain values. IndeterminateAllow and IndeterminateDeny mark
		/// that some objects allow or deny while others do not, and IndeterminateMask is both bits,
		/// 4 | 8.
		/// </summary>
		private enum PermissionSetting
		{
			Undefined = 0, Allow = 1, Deny = 2, 
			IndeterminateAllow = 4, IndeterminateDeny = 8, IndeterminateMask = 12
		}

		/// <summary>
		/// One permissions grid row, binding the Permission, Category, ObjectAllow, ObjectDeny and
		/// HasPermission columns to a shared PermissionData.
		/// </summary>
		private class PermissionEntry
		{
			private PermissionsControl owner;
			private UserPermissions entity;
			private PermissionInfo info;
			private PermissionData flags;

			internal PermissionEntry( PermissionsControl owner, UserPermissions entity, PermissionInfo info, PermissionData flags )
			{
				this.owner = owner;
				this.entity = entity;
				this.info = info;
				this.flags = flags;
			}

			public string Permission
			{
				get{ return info.Name; }
			}

			public string Category
			{
				get{ return info.Category; }
			}

			public object ObjectAllow
			{
				get
				{
					// Null shows an indeterminate check when the objects disagree on Allow;
					// otherwise the box is checked only for a plain Allow.
					if( (flags.permissionSetting & PermissionSetting.IndeterminateAllow) != 0 )
						return null;
					else
						return flags.permissionSetting == PermissionSetting.Allow;
				}
				set
				{
					if( ObjectAllow != value )
					{
						// Checking replaces any Deny with Allow, and unchecking sets Undefined.
						// The entity's role is then re-inferred, which may turn it into
						// CustomRole. A null value is rejected.
						if( value != null )
						{
							if( (bool)value )
							{
								flags.permissionSetting = PermissionSetting.Allow;
							}
							else
							{
								flags.permissionSetting = PermissionSetting.Undefined;
							}

							if( entity != null )
								owner.UpdateEntityRole( entity );
							owner.NotifyPermissionsChanged();
						}
						else
							throw new ArgumentNullException();
					}
				}
			}

			public object ObjectDeny
			{
				get
				{
					if( (flags.permissionSetting & PermissionSetting.IndeterminateDeny) != 0 )
						return null;
					else
						return flags.permissionSetting == PermissionSetting.Deny;
				}
				set
				{
					if( ObjectDeny != value )
					{
						// Mirrors ObjectAllow: checking replaces any Allow with Deny, which makes
						// the inferred role CustomRole unless another setting is mixed.
						if( value != null )
						{
							if( (bool)value )
							{
								flags.permissionSetting = PermissionSetting.Deny;
							}
							else
							{
								flags.permissionSetting = PermissionSetting.Undefined;
							}

							if( entity != null )
								owner.UpdateEntityRole( entity );
							owner.NotifyPermissionsChanged();
						}
						else
							throw new ArgumentNullException();
					}
				}
			}

			public object HasPermission
			{
				get
				{
					// Read-only effective value; null when it differs between the objects.
					if( !flags.hasPermission.Valid )
						return null;
					else
						return flags.hasPermission.Value;
				}
			}
		}
	}
}
