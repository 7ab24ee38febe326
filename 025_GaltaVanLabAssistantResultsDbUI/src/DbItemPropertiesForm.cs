/*
 * Shows permissions and audit trail for results database projects, files or documents identified
 * by DbProjectId, DbFileId or a bare Guid. The caller sets the user manager, audit trail, optional
 * results database, ids, known names and related objects before the form loads, and OnLoad passes
 * them to the two controls. Every id is reduced to a Guid to key names and audit entries. For the
 * permission control, bare Guids become DbFileIds, and ResultsDbAclProvider routes each call to
 * the results database's project or file overload.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	/// <summary>
	/// The name and kind of an object that the properties form shows, where the audit trail
	/// cannot look it up (a results document not in the database).
	/// </summary>
	public class PropertyItem
	{
		private string name;
		private ObjectIdType idType;

		public PropertyItem(string name, ObjectIdType idType)
		{
			this.name = name;
			this.idType = idType;
		}

		public string Name
		{
			get { return name; }
		}

		public ObjectIdType IdType
		{
			get { return idType; }
		}
	}

	/// <summary>
	/// Properties of results database projects and files, or of a results document: who may do
	/// what with them (their access control lists in the results database, when one is given)
	/// and their audit trail, with the entries of related objects (the devices of an
	/// experiment) when those are set. The ids are DbProjectId, DbFileId or the Guid of a file.
	/// </summary>
	public class DbItemPropertiesForm : Form
	{
		private TabControl tabControl;
		private TabPage permissionsPage;
		private TabPage auditTrailPage;
		private PermissionsControl permissionsControl;
		private AuditTrailControl auditTrailControl;
		private Button closeButton;

		private IUserManager userManager;
		private AuditTrail auditTrail;
		private IResultsDatabase resultsDb;
		private object[] objectIds = new object[0];
		/// <summary>
		/// Keyed by the Guid from ToGuid, so a DbFileId and its Guid share one entry.
		/// </summary>
		private Hashtable knownItems = new Hashtable();
		private Guid[] relatedObjects;
		private long relatedStartEntryNo;
		private long relatedEndEntryNo;

		public DbItemPropertiesForm()
		{
			InitializeComponent();
		}

		public IUserManager UserManager
		{
			get { return userManager; }
			set { userManager = value; }
		}

		public AuditTrail AuditTrail
		{
			get { return auditTrail; }
			set { auditTrail = value; }
		}

		public IResultsDatabase ResultsDb
		{
			get { return resultsDb; }
			set { resultsDb = value; }
		}

		public object ObjectId
		{
			// Null unless exactly one id is set.
			get { return objectIds.Length == 1 ? objectIds[0] : null; }
			set { objectIds = value == null ? new object[0] : new object[] { value }; }
		}

		public void SetObjectIds(object[] ids)
		{
			// Null becomes an empty array; a given array is stored as it is.
			objectIds = ids == null ? new object[0] : ids;
		}

		public void AddKnownPropertyItem(object id, PropertyItem item)
		{
			knownItems[ToGuid(id)] = item;
		}

		public void SetRelatedAuditObjects(AcoId[] relatedObjectIds, long startEntryNo, long endEntryNo)
		{
			// The Guids and the entry number range are held until OnLoad passes them to the audit
			// trail control.
			relatedObjects = new Guid[relatedObjectIds.Length];
			for (int i = 0; i < relatedObjectIds.Length; i++)
				relatedObjects[i] = relatedObjectIds[i].ToGuid();
			relatedStartEntryNo = startEntryNo;
			relatedEndEntryNo = endEntryNo;
		}

		private static Guid ToGuid(object id)
		{
			if (id is DbFileId)
				return ((DbFileId)id).ToGuid();
			if (id is DbProjectId)
				return ((DbProjectId)id).ToGuid();
			// Any id other than DbFileId or DbProjectId must be a Guid, or the cast throws.
			return (Guid)id;
		}

		/// <summary>
		/// The kind of an id: a project, else a results file.
		/// </summary>
		private ObjectIdType GetIdType(object id)
		{
			// A known item's kind wins. Otherwise a DbProjectId is a project, and a DbFileId or a
			// bare Guid is a results file.
			PropertyItem item = (PropertyItem)knownItems[ToGuid(id)];
			if (item != null)
				return item.IdType;
			return id is DbProjectId ? ObjectIdType.DbProject : ObjectIdType.ResultsFile;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The title names the object only when there is a single id with a known name.
			if (objectIds.Length == 1 && knownItems[ToGuid(objectIds[0])] != null)
				this.Text = "Properties of " + ((PropertyItem)knownItems[ToGuid(objectIds[0])]).Name;

			if (resultsDb != null && objectIds.Length > 0)
			{
				object[] aclIds = new object[objectIds.Length];
				for (int i = 0; i < objectIds.Length; i++)
					aclIds[i] = objectIds[i] is Guid ? new DbFileId((Guid)objectIds[i]) : objectIds[i];
				permissionsControl.UserManager = userManager;
				permissionsControl.AclProvider = new ResultsDbAclProvider(resultsDb);
				permissionsControl.SetObjectIds(aclIds);
			}
			else
				tabControl.TabPages.Remove(permissionsPage);

			auditTrailControl.UserManager = userManager;
			auditTrailControl.AuditTrail = auditTrail;
			// Known names let the audit trail label objects it cannot look up.
			foreach (DictionaryEntry entry in knownItems)
				auditTrailControl.AddKnownName((Guid)entry.Key, ((PropertyItem)entry.Value).Name);
			if (objectIds.Length > 0)
			{
				SpecifiedObject[] objects = new SpecifiedObject[objectIds.Length];
				for (int i = 0; i < objectIds.Length; i++)
					objects[i] = new SpecifiedObject(GetIdType(objectIds[i]), ToGuid(objectIds[i]));
				auditTrailControl.SetObjects(objects, new Guid[0]);
			}
			// Related entries are shown only when SetRelatedAuditObjects was called.
			if (relatedObjects != null)
			{
				auditTrailControl.AllowRelatedEntries = true;
				auditTrailControl.SetRelatedObjects(relatedObjects, relatedStartEntryNo, relatedEndEntryNo);
			}
		}

		/// <summary>
		/// The access control lists of results database projects and files, as the permissions
		/// control asks for them; the permissions, and the roles that bundle them, are the
		/// security server's.
		/// </summary>
		private class ResultsDbAclProvider : IAclProvider
		{
			private IResultsDatabase resultsDb;

			internal ResultsDbAclProvider(IResultsDatabase resultsDb)
			{
				this.resultsDb = resultsDb;
			}

			public AccessControlList GetAccessControlList(object acoId)
			{
				if (acoId is DbProjectId)
					return resultsDb.GetAccessControlList((DbProjectId)acoId);
				// Anything that is not a DbProjectId is treated as a DbFileId; another type makes
				// the cast throw.
				return resultsDb.GetAccessControlList((DbFileId)acoId);
			}

			public AccessControlList[] GetAccessControlListHierarchy(object acoId)
			{
				if (acoId is DbProjectId)
					return resultsDb.GetAccessControlListHierarchy((DbProjectId)acoId);
				return resultsDb.GetAccessControlListHierarchy((DbFileId)acoId);
			}

			public void SetAccessControlList(object acoId, AccessControlList acl, bool resetChildPermissions)
			{
				if (acoId is DbProjectId)
				{
					resultsDb.SetAccessControlList((DbProjectId)acoId, acl);
					// Child permissions are reset only for projects, and only after the project's
					// own list is set.
					if (resetChildPermissions)
						resultsDb.ResetChildPermissions((DbProjectId)acoId);
				}
				else
					resultsDb.SetAccessControlList((DbFileId)acoId, acl);
			}

			/// <summary>
			/// The results database's own permissions and the right to see and change them.
			/// </summary>
			public PermissionId[] GetPermissionsRecursive(object acoId)
			{
				// The same fixed list is returned for every object, projects and files alike.
				return new PermissionId[] { ResultsDbRights.Read, ResultsDbRights.Write, ResultsDbRights.CreateProject,
					ResultsDbRights.Move, ResultsDbRights.Delete, ResultsDbRights.DeleteChildren,
					ResultsDbRights.DeletePermanently, ResultsDbRights.DeleteChildrenPermanently,
					GenericRights.ViewPermissions, GenericRights.ChangePermissions };
			}

			public bool HasPermission(UserId entityId, object acoId, PermissionId permissionId)
			{
				if (acoId is DbProjectId)
					return resultsDb.HasPermission(entityId, (DbProjectId)acoId, permissionId);
				return resultsDb.HasPermission(entityId, (DbFileId)acoId, permissionId);
			}

			public bool HasPermission(object acoId, PermissionId permissionId)
			{
				if (acoId is DbProjectId)
					return resultsDb.HasPermission((DbProjectId)acoId, permissionId);
				return resultsDb.HasPermission((DbFileId)acoId, permissionId);
			}

			public void ResetChildPermissions(object acoId)
			{
				// Files have no children, so for them this does nothing.
				if (acoId is DbProjectId)
					resultsDb.ResetChildPermissions((DbProjectId)acoId);
			}

			public PermissionInfo GetPermissionInfo(PermissionId permissionId)
			{
				// Permission and role descriptions come from the current rights manager, not from
				// the results database.
				return RightsManagerProxy.Current.GetPermissionInfo(permissionId);
			}

			public PermissionId[] GetAllPermissions()
			{
				return RightsManagerProxy.Current.GetAllPermissions();
			}

			public EntityRole[] GetRegisteredRoles()
			{
				return RightsManagerProxy.Current.GetRegisteredRoles();
			}

			public EntityRole GetRoleInfo(Guid roleId)
			{
				return RightsManagerProxy.Current.GetRoleInfo(roleId);
			}
		}

		/// <summary>
		/// Close returns OK and is also the cancel button, so Esc closes the form.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl = new TabControl();
			this.permissionsPage = new TabPage();
			this.auditTrailPage = new TabPage();
			this.permissionsControl = new PermissionsControl();
			this.auditTrailControl = new AuditTrailControl();
			this.closeButton = new Button();
			this.tabControl.SuspendLayout();
			this.SuspendLayout();
			//
			// tabControl
			//
			this.tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.tabControl.Controls.Add(this.permissionsPage);
			this.tabControl.Controls.Add(this.auditTrailPage);
			this.tabControl.Location = new Point(8, 8);
			this.tabControl.Name = "tabControl";
			this.tabControl.Size = new Size(624, 420);
			//
			// permissionsPage
			//
			this.permissionsPage.Controls.Add(this.permissionsControl);
			this.permissionsPage.Name = "permissionsPage";
			this.permissionsPage.Text = "Permissions";
			this.permissionsControl.Dock = DockStyle.Fill;
			this.permissionsControl.ShowButtons = true;
			//
			// auditTrailPage
			//
			this.auditTrailPage.Controls.Add(this.auditTrailControl);
			this.auditTrailPage.Name = "auditTrailPage";
			this.auditTrailPage.Text = "Audit trail";
			this.auditTrailControl.Dock = DockStyle.Fill;
			//
			// closeButton
			//
			this.closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.closeButton.DialogResult = DialogResult.OK;
			this.closeButton.Location = new Point(557, 436);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new Size(75, 23);
			this.closeButton.Text = "Close";
			//
			// DbItemPropertiesForm
			//
			this.CancelButton = this.closeButton;
			this.ClientSize = new Size(640, 467);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.closeButton);
			this.MinimizeBox = false;
			this.Name = "DbItemPropertiesForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Properties";
			this.tabControl.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
