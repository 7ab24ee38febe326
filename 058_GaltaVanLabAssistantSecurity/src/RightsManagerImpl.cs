/*
 * Keeps the lab assistant's access-controlled objects, rights and roles, loading them from two
 * files in the security settings folder and writing them back after changes. The constructor loads
 * the saved objects first, then registers the built-in device and experiment rights and roles,
 * then the saved permission descriptions, and only then creates the delayed savers, subscribes to
 * events and sets running. Change notifications from the base class trigger a DelayCaller with a
 * ten-second delay, and its callback saves under SyncRoot; Dispose stops both callers and saves
 * both files at once. Each change to an access control list is written to the security audit
 * trail, with entities, roles and permissions by name.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Principal;

using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Registers and saves security objects; every save and delayed-save path takes the base
	/// class's SyncRoot except the direct save at the end of loading in the constructor.
	/// </summary>
	public class RightsManagerImpl : RightsManagerBase, IDisposable
	{
		/// <summary>
		/// Category label shared by the five device PermissionInfo entries, read once from
		/// resources when the class is first used.
		/// </summary>
		private static readonly string DeviceRightsCategory =
			LabAssistantResources.GetDefaultString("deviceRights");
		
		
		private static readonly string ExperimentRightsCategory =
			LabAssistantResources.GetDefaultString("experimentRights");
	

		/// <summary>
		/// Created near the end of the constructor and set to null in Dispose; Trig is only called
		/// while running is true, so neither caller is used before it exists or after it is
		/// disposed.
		/// </summary>
		private DelayCaller savePermissionsCaller;
		private DelayCaller saveAccessControlledObjectsCaller;

		/// <summary>
		/// Audit logger for the root object, created while loading the saved objects.
		/// </summary>
		private IDetailedLogger securityLogger;

		/// <summary>
		/// Stays false during construction, so change notifications raised while loading do not
		/// reach the still-null delay callers, and becomes false again in Dispose so late callbacks
		/// write nothing.
		/// </summary>
		private bool running = false;

		// Internal

		internal RightsManagerImpl(IUserManager userManager, object syncRoot) :
			base(userManager, syncRoot)
		{
			// Must come first: it creates securityLogger and registers the root and the two
			// category objects.
			LoadAndRegisterAccessControlledObjects();

			InitDeviceRightsAndRoles();
			InitExperimentRightsAndRoles();

			// Runs after the built-in device and experiment rights are registered.
			LoadPermissionInfos();

			// Each Trig from DelaySavePermissionInfos schedules SavePermissionInfos on this caller
			// with a ten-second delay.
			savePermissionsCaller = new DelayCaller(TimeSpan.FromSeconds(10.0), new MethodInvoker(SavePermissionInfos));
			
			saveAccessControlledObjectsCaller = new DelayCaller(TimeSpan.FromSeconds(10.0), 
				new MethodInvoker(CallSaveAccessControlledObjects));

			// Lets a rename of the root in the user manager re-register the root object with its
			// new name.
			userManager.PropertyValueChanged.Add(
				new PropertyValueChangedEventHandler(userManager_PropertyValueChanged));

			// Changes of access control lists from here on go to the audit trail; the lists loaded
			// above are not changes.
			AccessControlChanged.Add(new AccessControlEventHandler(this_AccessControlChanged));

			// Paired with RemoveSponsorFrom in Dispose.
			ServerSponsoredMbrObject.AddSponsorTo(this);

			running = true;
		}

		private void InitDeviceRightsAndRoles()
		{
			// Five device rights with localized names, all filed under DeviceRightsCategory.
			PermissionInfo[] deviceRights = new PermissionInfo[5] {
					new PermissionInfo(DeviceRights.View, LabAssistantResources.GetDefaultString("viewDevice"), DeviceRightsCategory),
					new PermissionInfo(DeviceRights.ChangeSettings, LabAssistantResources.GetDefaultString("changeDeviceSettings"), DeviceRightsCategory),
					new PermissionInfo(DeviceRights.ChangeSettingsRunningOwnExperiment, LabAssistantResources.GetDefaultString("changeDeviceSettings(ownExperiment)"), DeviceRightsCategory),
					new PermissionInfo(DeviceRights.ChangeSettingsRunningAnyExperiment, LabAssistantResources.GetDefaultString("changeDeviceSettings(anyExperiment)"), DeviceRightsCategory),
					new PermissionInfo(DeviceRights.ChangeAdvancedSettings, LabAssistantResources.GetDefaultString("changeAdvancedDeviceSettings"), DeviceRightsCategory)
				};
			// Registered before the roles that reference these rights.
			RegisterPermissions(deviceRights);

			// Create roles
			EntityRole administratorRole = new EntityRole(StandardRoles.Administrator,
				DeviceRights.View, DeviceRights.ChangeSettings,
				DeviceRights.ChangeSettingsRunningAnyExperiment, DeviceRights.ChangeSettingsRunningOwnExperiment,
				DeviceRights.ChangeAdvancedSettings);

			// Users can view devices, change settings and change them while running their own
			// experiment; only administrators get the any-experiment and advanced-settings rights.
			EntityRole userRole = new EntityRole(StandardRoles.User,
				DeviceRights.View, DeviceRights.ChangeSettings,
				DeviceRights.ChangeSettingsRunningOwnExperiment);

			RegisterRoles(administratorRole, userRole);
		}

		private void InitExperimentRightsAndRoles()
		{
			PermissionInfo[] experimentRights = new PermissionInfo[3] {
					new PermissionInfo(ExperimentRights.Create, LabAssistantResources.GetDefaultString("createExperiment"), ExperimentRightsCategory),
					new PermissionInfo(ExperimentRights.ViewAny, LabAssistantResources.GetDefaultString("viewAnyExperiment"), ExperimentRightsCategory),
					new PermissionInfo(ExperimentRights.ChangeAny, LabAssistantResources.GetDefaultString("changeAnyExperiment"), ExperimentRightsCategory)
				};
			RegisterPermissions(experimentRights);

			// Create roles
			EntityRole administratorRole = new EntityRole(
				StandardRoles.Administrator,
				ExperimentRights.Create,
				ExperimentRights.ViewAny,
				ExperimentRights.ChangeAny);

			// Users may create and view any experiment but, unlike administrators, not change any
			// experiment.
			EntityRole userRole = new EntityRole(StandardRoles.User,
				ExperimentRights.Create,
				ExperimentRights.ViewAny);

			RegisterRoles(administratorRole, userRole);
		}

		/// <summary>
		/// Returns null when no local UserManagerImpl exists; otherwise casts its RightsManager to
		/// this class.
		/// </summary>
		internal static RightsManagerImpl Local
		{
			get
			{
				UserManagerImpl userMgrImpl = UserManagerImpl.Local;
				if(userMgrImpl != null)
				{
					return (RightsManagerImpl)userMgrImpl.RightsManager;
				}

				return null;
			}
		}

		internal IDetailedLogger SecurityLogger
		{
			get
			{
				return securityLogger;
			}
		}

		/// <summary>
		/// Converts an object to the DataSet layout that CreateAcoInfo reads back: scalar fields,
		/// its permission ids as strings, an "entries" vector with entity, entry type and
		/// permissions for each ACE, and a "roles" vector of entity and role id pairs. The "parent"
		/// key is written only when the object has a parent.
		/// </summary>
		private DataSet CreateAcoData(AccessControlledObject aco)
		{
			DataSet acoData = new DataSet();
			acoData.setString("name", aco.Name);
			if(aco.Parent != null)
			{
				acoData.setString("parent", aco.Parent.Id.ToString());
			}

			acoData.setBoolean("inheritFromParent", aco.AccessControlList.InheritFromParent);
			acoData.setInteger("sortOrder", aco.SortOrder);
			acoData.setBoolean("showChildren", aco.ShowChildren);
			acoData.setString("objectTypeId", aco.ObjectTypeId.ToString());

			StringVectorValue permValue = new StringVectorValue();
			PermissionId[] permIds = aco.GetPermissions();
			for(int i = 0; i < permIds.Length; i++)
			{
				permValue.Add(permIds[i].ToString());
			}

			acoData.addValue(permValue, "permissions");
			
			VectorValue aceVector = new VectorValue();
			foreach(ACE ace in aco.AccessControlList.GetEntries())
			{
				DataSet aceData = new DataSet();
				aceData.setString("entityId", ace.EntityId.ToString());
				// The entry type is stored as its integer enum value and cast back on load.
				aceData.setInteger("entryType", (int)ace.EntryType);

				// A new vector for each ACE, so every entry's DataSet holds its own permission
				// list.
				permValue = new StringVectorValue();
				permIds = ace.GetPermissions();
				for(int i = 0; i < permIds.Length; i++)
				{
					permValue.Add(permIds[i].ToString());
				}
				aceData.addValue(permValue, "permissions");
				
				aceVector.Add(aceData);
			}

			acoData.addValue(aceVector, "entries");

			VectorValue roleVector = new VectorValue();
			foreach(RoleEntry roleEntry in aco.AccessControlList.GetRoleEntries())
			{
				DataSet roleData = new DataSet();
				roleData.setString("entityId", roleEntry.EntityId.ToString());
				roleData.setString("roleId", roleEntry.RoleId.ToString());

				roleVector.Add(roleData);
			}

			acoData.addValue(roleVector, "roles");

			return acoData;
		}

		/// <summary>
		/// Inverse of CreateAcoData. The keys name, inheritFromParent, permissions and entries are
		/// required; parent, sortOrder, showChildren, objectTypeId and roles are optional and fall
		/// back to Empty, 0, true, Guid.Empty and null, so data that lacks them still loads.
		/// </summary>
		private FullAcoInfo CreateAcoInfo(AcoId id, DataSet acoData)
		{
			string name = acoData.getString("name");
			
			AcoId parentId = AcoId.Empty;
			if(acoData.exists("parent"))
			{
				parentId = new AcoId(acoData.getString("parent"));
			}

			bool inheritFromParent = acoData.getRawBoolean("inheritFromParent");

			int sortOrder = 0;
			// getValueWeak with "as" treats both a missing key and a value of another type as
			// absent.
			IntegerValue soValue = acoData.getValueWeak("sortOrder") as IntegerValue;
			if((soValue != null) && (soValue.Get() != null))
			{
				sortOrder = soValue.Get().intValue();
			}

			bool showChildren = true;
			BooleanValue scValue = acoData.getValueWeak("showChildren") as BooleanValue;
			if((scValue != null) && (scValue.Get() != null))
			{
				showChildren = scValue.Get().booleanValue();
			}

			Guid objectTypeId = Guid.Empty;
			StringValue otValue = acoData.getValueWeak("objectTypeId") as StringValue;
			if((otValue != null) && (otValue.Get() != null))
			{
				// A malformed id string makes the Guid constructor throw FormatException.
				objectTypeId = new Guid(otValue.Get());
			}

			StringVectorValue stringVector = (StringVectorValue)acoData.getValue("permissions");
			PermissionId[] permIds = new PermissionId[stringVector.Count];
			for(int i = 0; i < permIds.Length; i++)
			{
				permIds[i] = new PermissionId(stringVector[i]);
			}

			VectorValue aceVector = acoData.getVector("entries");
			ACE[] aces = new ACE[aceVector.Count];
			for(int i = 0; i < aces.Length; i++)
			{
				DataSet aceData = aceVector[i] as DataSet;
				UserId entityId = new UserId(aceData.getString("entityId"));
				EntryType type = (EntryType)aceData.getRawInteger("entryType");

				stringVector = (StringVectorValue)aceData.getValue("permissions");
				PermissionId[] acePermIds = new PermissionId[stringVector.Count];
				for(int j = 0; j < acePermIds.Length; j++)
				{
					acePermIds[j] = new PermissionId(stringVector[j]);
				}

				aces[i] = new ACE(type, entityId, acePermIds);
			}

			VectorValue roleVector = acoData.getValueWeak("roles") as VectorValue;
			// Stays null when there is no "roles" key, and null is what the AccessControlList
			// receives.
			RoleEntry[] roles = null;
			if(roleVector != null)
			{
				roles = new RoleEntry[roleVector.Count];
				for(int i = 0; i < roles.Length; i++)
				{
					DataSet roleData = roleVector[i] as DataSet;
					UserId entityId = new UserId(roleData.getString("entityId"));
					Guid roleId = new Guid(roleData.getString("roleId"));
					roles[i] = new RoleEntry(entityId, roleId);
				}
			}
			
			return new FullAcoInfo(
				new AcoInfo(id, parentId, name, permIds, objectTypeId, sortOrder, showChildren),
				new AccessControlList(aces, roles, inheritFromParent));
		}

		/// <summary>
		/// Callback of the delayed saver; running is checked under the lock, so a callback that
		/// fires after Dispose writes nothing.
		/// </summary>
		private void CallSaveAccessControlledObjects()
		{
			lock(SyncRoot)
			{
				if(!running)
				{
					return;
				}

				SaveAccessControlledObjects();
			}
		}

		/// <summary>
		/// Writes the root and category ids and every registered object, keyed by its id under
		/// "registeredAcos", to AcoData.lads. It takes no lock itself; an IOException is ignored,
		/// so a failed write is not reported.
		/// </summary>
		private void SaveAccessControlledObjects()
		{
			DataSet securityData = new DataSet();
			securityData.setString("rootObjectId", RootObjectInfo.Id.ToString());
			securityData.setString("deviceCategorySecurityId", DeviceCategoryId.ToString());
			securityData.setString("experimentCategorySecurityId", ExperimentCategoryId.ToString());

			DataSet acoData = securityData.addDataSet(null, "registeredAcos");

			AccessControlledObject[] acos = GetAllAcos();
			foreach(AccessControlledObject aco in acos)
			{
				DataSet aoData = CreateAcoData(aco);
				acoData.addValue(aoData, aco.Id.ToString());
			}

			// Must match the path and the "AcoData" header that
			// LoadAndRegisterAccessControlledObjects reads.
			string path = Path.Combine(SecurityServerSettings.SecuritySettingsFolder, "AcoData.lads");

			try
			{
				HeadedValue.writeHeadedValue(path,
					new HeadedValue(securityData), "AcoData", false);
			}
			catch(IOException)
			{
			}
		}

		private void DelaySaveAccessControlledObjects()
		{
			lock(SyncRoot)
			{
				if(running)
				{
					saveAccessControlledObjectsCaller.Trig();
				}
			}
		}

		/// <summary>
		/// Loads AcoData.lads. When the file is missing or has no "registeredAcos", new root and
		/// category ids are generated and the file is written at the end. Only
		/// FileNotFoundException is caught; other read errors propagate out of the constructor.
		/// </summary>
		private void LoadAndRegisterAccessControlledObjects()
		{
			string path = Path.Combine(SecurityServerSettings.SecuritySettingsFolder, "AcoData.lads");

			DataSet acoData = null;
			AcoId rootObjectId;
			AcoId deviceCategoryId;
			AcoId experimentCategoryId;
			try
			{
				HeadedValue hv = HeadedValue.readHeadedValue(path,
					"AcoData").HeadedValue;
				acoData = hv.Value;
			}
			catch(FileNotFoundException)
			{
			}

			// A file without "registeredAcos" is handled like a missing file, so its ids are
			// replaced.
			if((acoData != null) && (acoData.exists("registeredAcos")))
			{
				rootObjectId = new AcoId(acoData.getString("rootObjectId"));
				deviceCategoryId = new AcoId(acoData.getString("deviceCategorySecurityId"));
				experimentCategoryId = new AcoId(acoData.getString("experimentCategorySecurityId"));

				acoData = acoData.getDataSet("registeredAcos");
			}
			else
			{
				acoData = null;
				rootObjectId = AcoId.NewId();
				deviceCategoryId = AcoId.NewId();
				experimentCategoryId = AcoId.NewId();
			}

			// The logger is bound to the root object id, which stays the same across restarts once
			// it has been saved.
			securityLogger = new AuditLogger("$Security.RightsManager", rootObjectId.ToGuid(),
				ObjectIdType.SecurityServer, StandardAuditCategoryIds.Security);

			// Create/register root object.
			AcoInfo rootInfo = new AcoInfo(rootObjectId, AcoId.Empty, UserManager.RootName,
				new PermissionId[3] 
				{
					GenericRights.ChangeSecuritySettings,
					UserManagerRights.ModifyUsers,
					UserManagerRights.ResetPassword
				}, 
				StandardAcoTypeIds.SecurityServer, 0, true);

			// The root is registered before the saved objects, which can name it as their parent,
			// are added.
			RegisterRootObject(rootInfo);

			if(acoData != null)
			{
				string[] acoIds = acoData.getKeys();
			
				FullAcoInfo[] accessObjects = new FullAcoInfo[acoIds.Length];
				AcoInfo[] objects = new AcoInfo[acoIds.Length];

				for(int i = 0; i < acoIds.Length; i++)
				{
					accessObjects[i] = CreateAcoInfo(new AcoId(acoIds[i]), acoData.getDataSet(acoIds[i]));
					objects[i] = accessObjects[i].BaseInfo;
				}

				// The base information of all objects is added first and their access control
				// lists afterwards; ValidateAcl with false drops entries for entities the user
				// manager no longer validates instead of throwing.
				AddObjectsCore(objects, false);

				foreach(FullAcoInfo acoInfo in accessObjects)
				{
					AccessControlList acl = ValidateAcl(acoInfo.AccessControlList, false);
					SetAccessControlListCore(acoInfo.BaseInfo.Id, acl, false);
				}
			}

			// Registers the root again after loading, with the current UserManager.RootName and
			// the same three permissions.
			rootInfo = new AcoInfo(rootObjectId, AcoId.Empty, UserManager.RootName,
				new PermissionId[3] 
				{
					GenericRights.ChangeSecuritySettings,
					UserManagerRights.ModifyUsers,
					UserManagerRights.ResetPassword
				}, 
				StandardAcoTypeIds.SecurityServer, 0, true);

			RegisterRootObject(rootInfo);


			// Both category objects are registered under the root on every start, with fixed names
			// and sort orders 100 and 200.
			RegisterObject(new AcoInfo(deviceCategoryId, RootObjectInfo.Id, "Devices",
				StandardRights.Device, 100, true));

			RegisterObject(new AcoInfo(experimentCategoryId, RootObjectInfo.Id, "Experiments",
				StandardRights.Experiment, 200, true));

			SetBaseCategoryIds(deviceCategoryId, experimentCategoryId);

			// Only on a first start or with unusable data; the file is written directly because
			// the delayed caller does not exist yet and running is false.
			if(acoData == null)
			{
				SaveAccessControlledObjects();
			}
		}


		/// <summary>
		/// Only name and category are stored; the permission id becomes the key of the entry in the
		/// saved list.
		/// </summary>
		private DataSet CreatePermissionData(PermissionInfo permissionInfo)
		{
			DataSet data = new DataSet();
			data.setString("name", permissionInfo.Name);
			data.setString("category", permissionInfo.Category);

			return data;
		}

		private PermissionInfo CreatePermissionInfo(PermissionId id, DataSet piData)
		{
			string name = piData.getString("name");
			string category = piData.getString("category");

			return new PermissionInfo(id, name, category);
		}

		/// <summary>
		/// Writes every registered permission, keyed by id, to PermissionData.lads in the format
		/// LoadPermissionInfos reads; an IOException is ignored.
		/// </summary>
		private void SavePermissionInfos()
		{
			lock(SyncRoot)
			{
				if(!running)
				{
					return;
				}

				DataSet piList = new DataSet();

				PermissionInfo[] piArray = GetRegisteredPermissions();
				foreach(PermissionInfo permissionInfo in piArray)
				{
					DataSet data = CreatePermissionData(permissionInfo);
					piList.addValue(data, permissionInfo.Id.ToString());
				}

				string path = Path.Combine(SecurityServerSettings.SecuritySettingsFolder, "PermissionData.lads");

				try
				{
					HeadedValue.writeHeadedValue(path, new HeadedValue(piList), "PermissionData", false);
				}
				catch(IOException)
				{
				}
			}
		}

		private void DelaySavePermissionInfos()
		{
			lock(SyncRoot)
			{
				if(running)
				{
					savePermissionsCaller.Trig();
				}
			}
		}

		/// <summary>
		/// All entries are parsed before RegisterPermissions is called, so a DataSetException,
		/// which is reported to ExceptionManager, registers none of them. IOException, which
		/// includes a missing file, leaves only the built-in rights.
		/// </summary>
		private void LoadPermissionInfos()
		{
			string path = Path.Combine(SecurityServerSettings.SecuritySettingsFolder, "PermissionData.lads");
			
			try
			{
				HeadedValue hv = HeadedValue.readHeadedValue(path, "PermissionData").HeadedValue;
				DataSet piList = hv.Value;
				string[] piIds = piList.getKeys();
			
				PermissionInfo[] pis = new PermissionInfo[piIds.Length];

				for(int i = 0; i < piIds.Length; i++)
				{
					pis[i] = CreatePermissionInfo(new PermissionId(piIds[i]),
						piList.getDataSet(piIds[i]));
				}

				RegisterPermissions(pis);
			}
			catch(DataSetException ex)
			{
				ExceptionManager.UnexpectedException(ex, true);
			}
			catch(IOException)
			{
			}
		}


		// RightsManagerBase overrides
		protected override void OnAccessControlledObjectsChanged()
		{
			// Any object change schedules a save of the whole object file.
			DelaySaveAccessControlledObjects();
		}

		protected override void OnPermissionsChanged(PermissionEventArgs e)
		{
			// Any permission change schedules a save of the whole permission list.
			DelaySavePermissionInfos();
		}

		/// <summary>
		/// Keeps only the ACEs and role entries whose entity passes UserManager.ValidateEntity. The
		/// same instance is returned when nothing was dropped; otherwise a new list with the same
		/// InheritFromParent is built. For example, three ACEs with one unknown entity give a new
		/// list with two.
		/// </summary>
		protected override AccessControlList ValidateAcl(AccessControlList acl, bool throwOnError)
		{
			ACE[] aces = acl.GetEntries();
			ArrayList newAces = new ArrayList(aces.Length);
			foreach(ACE ace in aces)
			{
				if(UserManager.ValidateEntity(ace.EntityId, throwOnError))
				{
					newAces.Add(ace);
				}
			}

			RoleEntry[] roleEntries = acl.GetRoleEntries();
			ArrayList newRoleEntries = new ArrayList(roleEntries.Length);
			foreach(RoleEntry roleEntry in roleEntries)
			{
				if(UserManager.ValidateEntity(roleEntry.EntityId, throwOnError))
				{
					newRoleEntries.Add(roleEntry);
				}
			}

			if((newRoleEntries.Count < roleEntries.Length) || (newAces.Count < aces.Length))
			{
				return new AccessControlList((ACE[])newAces.ToArray(typeof(ACE)),
					(RoleEntry[])newRoleEntries.ToArray(typeof(RoleEntry)), acl.InheritFromParent);
			}
			else
			{
				return acl;
			}
		}

		/// <summary>
		/// Re-registers the root under its existing id with the new name from e.Value and the fixed
		/// three permissions.
		/// </summary>
		private void userManager_PropertyValueChanged(object source, PropertyValueChangedEventArgs e)
		{
			if(e.Name == "RootName")
			{
				// Root has changed name.
				RegisterRootObject(
					new AcoInfo(
						RootObjectInfo.Id,
						AcoId.Empty,
						(string)e.Value,
						new PermissionId[] {
							GenericRights.ChangeSecuritySettings,
							UserManagerRights.ModifyUsers,
							UserManagerRights.ResetPassword
						}, 
						StandardAcoTypeIds.SecurityServer, 0, true));
			}
		}



		/// <summary>
		/// Logs a changed access control list with its entries, each entity and role or
		/// permission by name.
		/// </summary>
		private void this_AccessControlChanged(object source, AccessControlEventArgs e)
		{
			// Can be null, in which case the message uses the id text instead of a name.
			AcoInfo aco = GetObjectInfo(e.AcoId);
			System.Text.StringBuilder details = new System.Text.StringBuilder();
			// Appends one line for a list that does not inherit, one line per role entry and one
			// line per ACE with its entry type and permission names.
			if(!e.AccessControlList.InheritFromParent)
				details.Append("Not inherited from the parent.").Append(Environment.NewLine);
			foreach(RoleEntry roleEntry in e.AccessControlList.GetRoleEntries())
			{
				EntityRole role = GetRoleInfo(roleEntry.RoleId);
				details.AppendFormat("{0}: role {1}", GetEntityName(roleEntry.EntityId),
					role != null ? role.Name : roleEntry.RoleId.ToString()).Append(Environment.NewLine);
			}
			foreach(ACE ace in e.AccessControlList.GetEntries())
			{
				details.AppendFormat("{0}: {1}", GetEntityName(ace.EntityId), ace.EntryType);
				foreach(PermissionId permission in ace.GetPermissions())
				{
					PermissionInfo info = GetPermissionInfo(permission);
					details.Append(' ').Append(info != null ? info.Name : permission.ToString());
				}
				details.Append(Environment.NewLine);
			}
			// Logged with UserId.Empty as the acting user.
			UserManagerImpl.AddSecurityEntry(e.AcoId.ToGuid(), ObjectIdType.AcoId,
				string.Format("Permissions of '{0}' changed.", aco != null ? aco.Name : e.AcoId.ToString()),
				details.ToString(), UserId.Empty);
		}

		/// <summary>
		/// Falls back to the id text when the user manager has no information for the entity.
		/// </summary>
		private string GetEntityName(UserId entityId)
		{
			DomainEntityInfo info = UserManager.GetDomainEntityInfo(entityId);
			return info != null ? info.Name : entityId.ToString();
		}

		// IDisposable
		public void Dispose()
		{
			lock(SyncRoot)
			{
				if(running)
				{
					// The callers are disposed before the direct saves, so no delayed save runs
					// alongside them.
					savePermissionsCaller.Dispose();
					saveAccessControlledObjectsCaller.Dispose();
					saveAccessControlledObjectsCaller = null;
					savePermissionsCaller = null;
					// Called while running is still true; SavePermissionInfos returns without
					// writing once running is false.
					SavePermissionInfos();
					SaveAccessControlledObjects();
					ServerSponsoredMbrObject.RemoveSponsorFrom(this);
				}

				// A second Dispose finds running false and does nothing else.
				running = false;
			}
		}
	}
}
