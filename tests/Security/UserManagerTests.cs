/*
 * Checks the user manager through the fixture's userManager and helpers: setup that changes users
 * or settings runs inside SessionTracker.BeginInternalSession, while checks of a user's rights run
 * in a session that Login returns. Several tests then look at state after a step, such as an audit
 * entry, a lockout flag, a released session or an invalidated signature.
 */
using System;
using System.Reflection;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server;
using NUnit.Framework;

namespace GaltaVan.Tests.Security
{
	public class UserManagerTests : SecurityServerFixture
	{
		[Test]
		public void AddedUserIsKeptWithItsAuditEntry()
		{
			UserInfo user = NewUser("jdoe");
			// Setup runs in an internal session, since ChangesNeedTheRightToModifyUsers shows that
			// a plain user's session is refused such changes.
			using(SessionTracker.BeginInternalSession())
			{
				userManager.InitDefaultUsers("secret");
				userManager.AddUser(user, "password", new PasswordOptions(false, false));
			}

			Assert.IsNotNull(WaitForAuditEntry(user.UserId.ToGuid(), "User 'jdoe' added."));
			Restart();

			Assert.AreEqual("jdoe", userManager.GetUserInfo(user.UserId).LoginName);
			FullAuditEntry added = WaitForAuditEntry(user.UserId.ToGuid(), "User 'jdoe' added.");
			Assert.IsNotNull(added);
			Assert.AreEqual(StandardAuditCategoryIds.Security, added.CategoryId);
		}

		[Test]
		public void EmptyOrTakenLoginNameIsRefused()
		{
			using(SessionTracker.BeginInternalSession())
			{
				userManager.AddUser(NewUser("jdoe"), "password", null);
				Assert.Throws<ArgumentException>(delegate { userManager.AddUser(NewUser(" "), "password", null); });
				Assert.Throws<ArgumentException>(delegate { userManager.AddUser(NewUser("JDOE"), "password", null); });
			}
			Assert.AreEqual(1, userManager.GetAllRegisteredUsers(false).Length);
		}

		[Test]
		public void ChangesNeedTheRightToModifyUsers()
		{
			using(SessionTracker.BeginInternalSession())
			{
				userManager.InitDefaultUsers("secret");
				userManager.AddUser(NewUser("jdoe"), "password", null);
			}
			LoginSession session = Login("jdoe", null);
			using(SessionTracker.BeginSession(session.SessionId))
			{
				// jdoe's session is refused; the same call then succeeds in Administrator's
				// session.
				Assert.Throws<UnauthorizedAccessException>(delegate { userManager.AddGroup("Chemists", null); });
			}
			session = Login("Administrator", null);
			using(SessionTracker.BeginSession(session.SessionId))
			{
				userManager.AddGroup("Chemists", null);
			}
			// Three counts the groups that InitDefaultUsers created plus Chemists.
			Assert.AreEqual(3, userManager.GetAllRegisteredGroups().Length);
		}

		[Test]
		public void PasswordThatMustBeChangedRefusesLoginUntilChanged()
		{
			using(SessionTracker.BeginInternalSession())
			{
				userManager.AddUser(NewUser("jdoe"), "password", new PasswordOptions(true, false));
				userManager.EnableMinPasswordLength = true;
				userManager.MinPasswordLength = 6;
			}
			// The second argument of Login acts as a new password: null fails while a change is
			// required, "short" (5 characters) falls below the minimum of 6, "longer password" is
			// accepted, and after that a null new password logs in.
			Assert.Throws<PasswordExpiredException>(delegate { Login("jdoe", null); });
			Assert.Throws<InvalidPasswordException>(delegate { Login("jdoe", "short"); });
			LoginSession session = Login("jdoe", "longer password");
			Assert.IsNotNull(userManager.GetAccessToken(session.SessionId));
			Assert.IsNotNull(Login("jdoe", null));
		}

		[Test]
		public void FailedLoginsLockTheAccountOut()
		{
			UserInfo user = NewUser("jdoe");
			using(SessionTracker.BeginInternalSession())
			{
				userManager.AddUser(user, "password", null);
			}
			// Each BeginAuthentication and AuthenticationFailed pair counts as one failed login,
			// and MaxFailedLogins of them set LockedOut.
			for(int i = 0; i < userManager.MaxFailedLogins; i++)
			{
				userManager.BeginAuthentication("jdoe", false);
				userManager.AuthenticationFailed("jdoe", "ZPA");
			}
			Assert.IsTrue(userManager.GetUserInfo(user.UserId).LockedOut);
			Assert.Throws<UnauthorizedAccessException>(delegate { Login("jdoe", null); });
		}

		[Test]
		public void SessionEndsWhenReleased()
		{
			using(SessionTracker.BeginInternalSession())
			{
				userManager.AddUser(NewUser("jdoe"), "password", null);
			}
			LoginSession session = Login("jdoe", null);
			session.Release();
			// Once the session is released, its id yields no access token and CreateSession no
			// longer returns a session for it.
			Assert.IsNull(userManager.GetAccessToken(session.SessionId));
			Assert.IsNull(userManager.CreateSession(session.SessionId));
		}

		[Test]
		public void OnlySignaturesOfTheServerAreValid()
		{
			UserInfo user = NewUser("jdoe");
			using(SessionTracker.BeginInternalSession())
			{
				userManager.AddUser(user, "password", null);
			}
			Login("jdoe", null);
			Signature signature = userManager.CreateSignature("jdoe");
			Assert.IsTrue(userManager.ValidateSignature(signature));
			using(SessionTracker.BeginInternalSession())
			{
				userManager.SetUserActive(user.UserId, false);
			}
			Assert.IsFalse(userManager.ValidateSignature(signature));
		}

		[Test]
		public void TheServersAuditCategoriesAreKeptApart()
		{
			// As the server registers its categories at its start.
			typeof(ServerBase).GetMethod("RegisterAuditCategories", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
			// RegisterAuditCategories is a private static method, so it is invoked by reflection
			// with a null target.
			Assert.AreEqual("Hardware communication", AuditManager.Local.GetAuditCategory(ServerAuditCategoryIds.Communication).Name);
			Assert.AreEqual("Transporter", AuditManager.Local.GetAuditCategory(ServerAuditCategoryIds.Transporter).Name);
		}
	}
}
