using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using GaltaVan.LabAssistant.Security;
using NUnit.Framework;

namespace GaltaVan.Tests.Security
{
	/// <summary>
	/// Opens the security server's user manager (with its rights and audit managers) on a new
	/// folder, as the security service does at start, and shuts it down after each test.
	/// </summary>
	public abstract class SecurityServerFixture
	{
		protected string folder;
		protected UserManagerImpl userManager;

		[SetUp]
		public void OpenServer()
		{
			folder = Path.Combine(Path.GetTempPath(), "security-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			GaltaVan.DataSets.PrimitiveTypes.registerTypes();
			// The folders are the security server's registry settings; the test keeps the
			// registry as it is and gives the settings its folder directly.
			Type settings = typeof(SecurityServerSettings);
			settings.GetField("filesRoot", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, folder);
			settings.GetField("auditFilesFolder", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, folder);
			settings.GetField("settingsRetrieved", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
			Restart();
		}

		[TearDown]
		public void CloseServer()
		{
			UserManagerImpl.ShutDown();
			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(""), null);
			try
			{
				Directory.Delete(folder, true);
			}
			catch(IOException)
			{
			}
		}

		/// <summary>
		/// Shuts the server down (writing its audit files) and opens it again on the same folder.
		/// </summary>
		protected void Restart()
		{
			UserManagerImpl.ShutDown();
			UserManagerImpl.Init(folder, folder, false);
			userManager = UserManagerImpl.Local;
			SecurityServerBase.RegisterStandardPermissions();
			SecurityServerBase.RegisterStandardRoles();
		}

		protected static UserInfo NewUser(string loginName)
		{
			return new UserInfo(UserId.NewId(), loginName, loginName + " Full", true, false, null, null, null, null,
				null, null, null, null, null, null, null, null, null, ActiveDirectoryStatus.NonAdUser);
		}

		/// <summary>
		/// Logs a user in as the channel does once the password is proved: the call runs as the
		/// proven login.
		/// </summary>
		protected LoginSession Login(string loginName, string newPassword)
		{
			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(loginName, "ZPA"), null);
			userManager.BeginAuthentication(loginName, false);
			LoginSession session = userManager.LoginCurrentUser(loginName, newPassword);
			userManager.AuthenticationFinished(loginName, "ZPA");
			session.TakeOwnership();
			return session;
		}

		/// <summary>
		/// The audit manager hands entries to the trail on a worker thread: waits until the trail
		/// holds an entry about the object with the text.
		/// </summary>
		protected FullAuditEntry WaitForAuditEntry(Guid objectId, string text)
		{
			for(int i = 0; i < 100; i++)
			{
				foreach(FullAuditEntry entry in GetAuditEntries())
				{
					if(entry.ObjectId == objectId && entry.Text == text)
						return entry;
				}
				Thread.Sleep(100);
			}
			return null;
		}

		protected FullAuditEntry[] GetAuditEntries()
		{
			long lastEntryNo;
			bool hasMoreEntries;
			return AuditManagerImpl.Local.GlobalAuditTrail.GetEntries(new AuditEntryFilter(), 0, 1000,
				AuditSearchOrigin.Oldest, out lastEntryNo, out hasMoreEntries);
		}
	}
}
