/*
 * Permission checks of the rights manager against a running security server from
 * SecurityServerFixture. Each test starts with one user in a group, a device registered under the
 * device category, and a logged-in session for that user. Access lists are set in an internal
 * session and then checked through HasPermission for the user's session.
 */
using System;
using GaltaVan.LabAssistant.Security;
using NUnit.Framework;

namespace GaltaVan.Tests.Security
{
	public class AccessControlTests : SecurityServerFixture
	{
		private LoginSession session;
		private UserId groupId;
		private UserId userId;
		private IRightsManager rightsManager;
		private AcoId device;

		[SetUp]
		public void AddUserInGroup()
		{
			UserInfo user = NewUser("jdoe");
			userId = user.UserId;
			rightsManager = userManager.RightsManager;
			device = AcoId.NewId();
			// The user, the group and the device are added inside an internal session, before the
			// user logs in.
			using(SessionTracker.BeginInternalSession())
			{
				userManager.AddUser(user, "password", null);
				groupId = userManager.AddGroup("Chemists", null);
				userManager.AddGroupMembers(groupId, new UserId[] { userId });
				rightsManager.RegisterObject(new AcoInfo(device, rightsManager.DeviceCategoryId, "Thermostat",
					StandardRights.Device, StandardAcoTypeIds.Device, 0, true));
			}
			session = Login("jdoe", null);
		}

		/// <summary>
		/// Every list change in these tests goes through an internal session, never through the
		/// user's own session.
		/// </summary>
		private void SetAcl(AcoId aco, AccessControlList acl)
		{
			using(SessionTracker.BeginInternalSession())
			{
				rightsManager.SetAccessControlList(aco, acl, false);
			}
		}

		[Test]
		public void EntriesGrantAndRefuse()
		{
			// On the category, the user is denied advanced settings while the group is granted
			// view and advanced settings. The device inherits, so the user may view it, the user's
			// own deny outweighs the group's grant, and settings granted to nobody stay refused.
			SetAcl(rightsManager.DeviceCategoryId, new AccessControlList(new ACE[] {
				new ACE(EntryType.Deny, userId, new PermissionId[] { DeviceRights.ChangeAdvancedSettings }),
				new ACE(EntryType.Grant, groupId, new PermissionId[] { DeviceRights.View, DeviceRights.ChangeAdvancedSettings }) },
				null, true));

			Assert.IsTrue(rightsManager.HasPermission(session.SessionId, device, DeviceRights.View));
			Assert.IsFalse(rightsManager.HasPermission(session.SessionId, device, DeviceRights.ChangeAdvancedSettings));
			Assert.IsFalse(rightsManager.HasPermission(session.SessionId, device, DeviceRights.ChangeSettings));
		}

		[Test]
		public void InheritanceStopsWhereAListDoesNotInherit()
		{
			SetAcl(rightsManager.DeviceCategoryId, new AccessControlList(new ACE[] {
				new ACE(EntryType.Grant, userId, new PermissionId[] { DeviceRights.View }) }, null, true));
			// An empty list that does not inherit: the category still grants view, but the device
			// below it grants nothing.
			SetAcl(device, new AccessControlList(null, null, false));

			Assert.IsTrue(rightsManager.HasPermission(session.SessionId, rightsManager.DeviceCategoryId, DeviceRights.View));
			Assert.IsFalse(rightsManager.HasPermission(session.SessionId, device, DeviceRights.View));
		}

		[Test]
		public void RoleGivesItsPermissions()
		{
			// The group holds the standard User role on the device, which includes changing
			// settings but not advanced settings.
			SetAcl(device, new AccessControlList(null, new RoleEntry[] { new RoleEntry(groupId, StandardRoles.User) }, true));

			Assert.IsTrue(rightsManager.HasPermission(session.SessionId, device, DeviceRights.ChangeSettings));
			Assert.IsFalse(rightsManager.HasPermission(session.SessionId, device, DeviceRights.ChangeAdvancedSettings));
		}

		[Test]
		public void ResetClearsRoleEntriesOfChildren()
		{
			SetAcl(device, new AccessControlList(null, new RoleEntry[] { new RoleEntry(groupId, StandardRoles.User) }, true));
			using(SessionTracker.BeginInternalSession())
			{
				// Resetting the children of the category takes away the device's own role entry,
				// so the role no longer grants anything.
				rightsManager.ResetChildPermissions(rightsManager.DeviceCategoryId);
			}

			Assert.IsFalse(rightsManager.HasPermission(session.SessionId, device, DeviceRights.ChangeSettings));
		}

		[Test]
		public void ResetReachesObjectsRegisteredBeforeTheirParent()
		{
			AcoId parent = AcoId.NewId();
			AcoId child = AcoId.NewId();
			using(SessionTracker.BeginInternalSession())
			{
				// The child is registered naming a parent that does not exist yet. The reset from
				// the root must still reach it.
				rightsManager.RegisterObject(new AcoInfo(child, parent, "Pump", StandardRights.Device, StandardAcoTypeIds.Device, 0, true));
				rightsManager.RegisterObject(new AcoInfo(parent, AcoId.Empty, "Lab", StandardRights.Device, StandardAcoTypeIds.Device, 0, true));
			}
			SetAcl(child, new AccessControlList(new ACE[] {
				new ACE(EntryType.Grant, userId, new PermissionId[] { DeviceRights.View }) }, null, true));
			using(SessionTracker.BeginInternalSession())
			{
				rightsManager.ResetChildPermissions(rightsManager.RootObjectInfo.Id);
			}

			Assert.IsFalse(rightsManager.HasPermission(session.SessionId, child, DeviceRights.View));
		}

		[Test]
		public void ChangedListIsKeptAndAudited()
		{
			SetAcl(device, new AccessControlList(new ACE[] {
				new ACE(EntryType.Grant, userId, new PermissionId[] { DeviceRights.View }) }, null, true));

			Assert.IsNotNull(WaitForAuditEntry(device.ToGuid(), "Permissions of 'Thermostat' changed."));
			// After the restart the permission is checked by user id, and the audit entry written
			// before the restart must still be found.
			Restart();

			Assert.IsTrue(userManager.RightsManager.HasPermission(userId, device, DeviceRights.View));
			Assert.IsNotNull(WaitForAuditEntry(device.ToGuid(), "Permissions of 'Thermostat' changed."));
		}
	}
}
