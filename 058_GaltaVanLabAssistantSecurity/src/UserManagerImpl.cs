/*
 * Keeps the security server's user store as one process-wide instance that Init creates and
 * ShutDown ends. Users, groups, settings and sessions live in memory under syncRoot, which the
 * rights manager shares, and each change rewrites the whole data file. Events and audit entries
 * follow only after the lock is released. A login runs BeginAuthentication, then the channel's
 * proof against the hash from AuthorizationManager, then LoginCurrentUser or AuthenticationFailed,
 * and finally AuthenticationFinished; provenLogins links these calls so that a proved password is
 * never counted as a failure. Sessions, access tokens and HMAC signatures are built on the users
 * kept here.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Belikov.GenuineChannels.Security.ZeroProofAuthorization;

using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The security server's user manager: its users (local accounts with hashed passwords and
	/// password rules) and groups, the server settings, the login sessions and signatures, and,
	/// made with it, the rights manager and the audit manager. Everything is kept in
	/// UserData.lads in the security settings folder and saved on each change.
	/// </summary>
	/// <remarks>
	/// Clients prove a password through the channel's "ZPA" key, which asks the authorization
	/// manager (<see cref="CreateAuthorizationManager"/>) for the stored hash of the login; the
	/// calls of IUserManagerWithAuthentication then run as the proven login. Changes are checked
	/// against the permissions of the caller's session on the root object and written to the
	/// audit trail.
	/// </remarks>
	public class UserManagerImpl : MarshalByRefObject, IUserManagerWithAuthentication, IDisposable
	{
		/// <summary>
		/// The file name inside securityFolder; Save writes DataFileHeader into the file through
		/// HeadedValue, and Load passes the same text when reading it.
		/// </summary>
		private const string DataFileName = "UserData.lads";
		private const string DataFileHeader = "UserData";

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(UserManagerImpl));

		/// <summary>
		/// The instance that Init made and ShutDown clears; while it is null,
		/// AuthorizationManager.GetPassword answers every login with null.
		/// </summary>
		private static UserManagerImpl local;
		private static object staticSyncRoot = new object();

		/// <summary>
		/// Guards every collection and setting below; it is handed to RightsManagerImpl, so both
		/// managers lock the same object.
		/// </summary>
		private object syncRoot = new object();
		private string securityFolder;
		private bool isEmbedded;
		private RightsManagerImpl rightsManager;
		private PropertyValueChangedEventDispatcher propertyValueChanged = new PropertyValueChangedEventDispatcher();

		/// <summary>
		/// users and groups are keyed by UserId and share one name space (see NameInUse); sessions
		/// are keyed by SessionId.
		/// </summary>
		private Hashtable users = new Hashtable();
		private Hashtable groups = new Hashtable();
		private Hashtable sessions = new Hashtable();
		/// <summary>
		/// Lower-cased login names whose password the channel has proved in the current attempt;
		/// GetProvenUser fills it, BeginAuthentication and AuthenticationFinished clear it, and
		/// AuthenticationFailed reads it.
		/// </summary>
		private Hashtable provenLogins = new Hashtable();
		/// <summary>
		/// 32 random bytes made once and kept in the data file, so signatures stay valid across
		/// restarts; it is null only until the constructor has run.
		/// </summary>
		private byte[] signatureKey;

		// Server properties
		private string rootName = "Security Server";
		/// <summary>
		/// These values and rootName above are the defaults of a new server; Load replaces all of
		/// them when the data file exists.
		/// </summary>
		private bool allowAutomaticLogin = false;
		private bool allowAllActiveDirectoryUsers = true;
		private bool allowEmptySignatureComments = true;
		private bool enableAuditTrails = true;
		private bool lockoutAccounts = true;
		/// <summary>
		/// The number of failed proofs after which AuthenticationFailed locks the account while
		/// lockoutAccounts is on; with 3, the third failure locks it.
		/// </summary>
		private int maxFailedLogins = 3;
		private bool autoSuspendLogin = true;
		private int suspendTimeout = 10;
		private bool useActiveDirectory = false;
		private string defaultDomain = "";
		private bool enablePasswordAging = true;
		/// <summary>
		/// In days; IsPasswordExpired turns it into seconds, so 30 days become 2,592,000.
		/// </summary>
		private int maxPasswordAge = 30;
		private bool enableMinPasswordLength = false;
		private int minPasswordLength = 6;
		private bool enablePasswordHistory = false;
		/// <summary>
		/// How many recent password hashes SetPasswordCore keeps per user; it keeps them even while
		/// enablePasswordHistory is off.
		/// </summary>
		private int rememberedPasswordCount = 20;
		private ExperimentSigning experimentSigning = ExperimentSigning.None;

		#region Stored users, groups and sessions

		private sealed class UserRecord
		{
			/// <summary>
			/// Reassigned on every change, through SetActive, SetLockedOut or a new UserInfo.
			/// </summary>
			internal UserInfo Info;
			/// <summary>
			/// The hash made by PasswordUtility.CreateHashedPassword, which AuthorizationManager
			/// hands to the channel; a record loaded without a stored password has null here.
			/// </summary>
			internal string Password;
			internal PasswordOptions Options = new PasswordOptions(false, false);
			/// <summary>
			/// AbsTime.SystemNow as a double at the moment the password was last set; saved with
			/// round-trip formatting.
			/// </summary>
			internal double PasswordTime;
			/// <summary>
			/// Password hashes, newest first, at most rememberedPasswordCount entries long.
			/// </summary>
			internal ArrayList History = new ArrayList();
			/// <summary>
			/// Consecutive failed proofs; AuthenticationFinished resets the count, and so does an
			/// unlock through SetUserLockedOut.
			/// </summary>
			internal int FailedLogins;
		}

		private sealed class GroupRecord
		{
			internal UserId Id;
			internal string Name;
			internal string Description;
			/// <summary>
			/// UserIds of users or groups; a group may contain other groups, and GetAllGroupIds
			/// follows these.
			/// </summary>
			internal ArrayList Members = new ArrayList();

			internal DomainEntityInfo GetDomainEntityInfo()
			{
				// Uses the group name for both name fields and empty strings for the remaining
				// text fields.
				return new DomainEntityInfo(Id, EntityType.Group, true, Name, Name, "", Description, "");
			}
		}

		/// <summary>
		/// A login session: its user, and the lock whose holders keep it open. A session ends when
		/// its last holder releases it, unless it was made persistent.
		/// </summary>
		private sealed class Session
		{
			internal SessionId Id;
			internal UserId UserId;
			/// <summary>
			/// Set by CreatePersistentSession and never cleared, which keeps the session in the
			/// table after its last release.
			/// </summary>
			internal bool Persistent;
			/// <summary>
			/// Every LoginSession handed out holds a reader lock on this; sessionLock_LocksReleased
			/// removes the session once no lock is held.
			/// </summary>
			internal RemoteReaderWriterLock Lock = new RemoteReaderWriterLock();
		}

		#endregion

		#region Initialization

		private UserManagerImpl(string securityFolder, string auditFilesFolder, bool isEmbedded)
		{
			// ValidateFolderPath returns null for an invalid path, which fails construction before
			// anything is loaded.
			this.securityFolder = FileUtilities.ValidateFolderPath(securityFolder, true);
			if(this.securityFolder == null)
				throw new ArgumentException("The security settings folder is not valid.", "securityFolder");
			this.isEmbedded = isEmbedded;

			// Load runs before the key check so that a stored key is reused; only a new data file,
			// or one without a key, gets a fresh key, and it is saved at once.
			Load();
			if(signatureKey == null)
			{
				signatureKey = new byte[32];
				using(RandomNumberGenerator rng = RandomNumberGenerator.Create())
				{
					rng.GetBytes(signatureKey);
				}
				Save();
			}

			// It is given this instance and syncRoot, so both managers lock the same object.
			rightsManager = new RightsManagerImpl(this, syncRoot);
			// Started last, once this instance and its rights manager exist, since it is handed
			// this instance.
			AuditManagerImpl.Init(this, auditFilesFolder);
		}

		public override object InitializeLifetimeService()
		{
			// The user manager lives as long as the server.
			return null;
		}

		/// <summary>
		/// Opens the user data of the configured security settings folder, with its audit files in
		/// the configured audit files folder.
		/// </summary>
		public static void Init(bool isEmbedded)
		{
			Init(SecurityServerSettings.SecuritySettingsFolder, SecurityServerSettings.AuditFilesFolder, isEmbedded);
		}

		public static void Init(string securityFolder, string auditFilesFolder, bool isEmbedded)
		{
			lock(staticSyncRoot)
			{
				// Only one instance may exist per process: a second Init throws until ShutDown has
				// cleared local.
				if(local != null)
					throw new InvalidOperationException("The local user manager is already initialized.");
				local = new UserManagerImpl(securityFolder, auditFilesFolder, isEmbedded);
			}
		}

		/// <summary>
		/// Closes the audit trail and the rights manager and saves the user data.
		/// </summary>
		public static void ShutDown()
		{
			lock(staticSyncRoot)
			{
				if(local != null)
				{
					// Disposed inside the static lock, so no Init can start a new instance while
					// this one is still shutting down and saving.
					local.Dispose();
					local = null;
				}
			}
		}

		public static UserManagerImpl Local
		{
			get { return local; }
		}

		public void Dispose()
		{
			// The audit trail is shut first and the data saved last; Save runs under syncRoot like
			// every other write of the file.
			AuditManagerImpl.ShutDown();
			rightsManager.Dispose();
			lock(syncRoot)
			{
				Save();
			}
		}

		/// <summary>
		/// The passwords that the channel's password key checks proofs against.
		/// </summary>
		public static IAuthorizationManager CreateAuthorizationManager()
		{
			return new AuthorizationManager();
		}

		private sealed class AuthorizationManager : IAuthorizationManager
		{
			/// <summary>
			/// Returns the stored hash, not a clear password, for a login matched
			/// case-insensitively; returns null for an unknown login or when no instance is open.
			/// </summary>
			public string GetPassword(string login)
			{
				UserManagerImpl userManager = UserManagerImpl.Local;
				if(userManager == null)
					return null;
				lock(userManager.syncRoot)
				{
					UserRecord user = userManager.FindUser(login);
					return user != null ? user.Password : null;
				}
			}
		}

		/// <summary>
		/// True when the user data holds any user or group.
		/// </summary>
		public bool HasEntities
		{
			get
			{
				lock(syncRoot)
				{
					return users.Count > 0 || groups.Count > 0;
				}
			}
		}

		/// <summary>
		/// Sets up a new security server with local accounts: the user Administrator with the given
		/// password, the groups Administrators (holding Administrator) and Users, given the
		/// administrator and user roles on the root object.
		/// </summary>
		public void InitDefaultUsers(string administratorPassword)
		{
			lock(syncRoot)
			{
				// Ids and names are made here, so this cannot run twice: a second run fails in
				// AddUserCore because the name Administrator is already taken.
				UserId adminId = UserId.NewId();
				UserInfo admin = new UserInfo(adminId, "Administrator", "Administrator", true, false, null, null,
					"Administrator of the security server", null, null, null, null, null, null, null, null, null, null,
					ActiveDirectoryStatus.NonAdUser);
				// The administrator's password never expires and need not be changed; a password
				// that breaks the minimum-length rule throws before anything is stored.
				AddUserCore(admin, administratorPassword, new PasswordOptions(false, true));

				GroupRecord administrators = AddGroupCore("Administrators", "Administrators of the security server");
				administrators.Members.Add(adminId);
				GroupRecord usersGroup = AddGroupCore("Users", "Users of the security server");
				// Saved before the root access control list is set; the roles go to the two
				// groups, not to the user.
				Save();

				rightsManager.SetAccessControlListCore(rightsManager.RootObjectInfo.Id,
					new AccessControlList(null, new RoleEntry[] {
						new RoleEntry(administrators.Id, StandardRoles.Administrator),
						new RoleEntry(usersGroup.Id, StandardRoles.User) }, true), false);
			}
			// Written after the lock is released, as in every method here, so the audit manager is
			// never called while syncRoot is held.
			AddAuditEntry(Guid.Empty, ObjectIdType.None, "Security server initialized with local users.", null);
		}

		/// <summary>
		/// Sets up a new security server with directory accounts, the given entities being its
		/// administrators.
		/// </summary>
		public void InitDefaultActiveDirectory(UserId[] adminEntities, string defaultDomain)
		{
			lock(syncRoot)
			{
				useActiveDirectory = true;
				// A null domain is stored as an empty string, as in the DefaultDomain setter.
				this.defaultDomain = defaultDomain != null ? defaultDomain : "";
				Save();
				// Replaces the root access control list with an Administrator role for each given
				// entity; a null array throws.
				SetAdministrators(adminEntities);
			}
		}

		private void SetAdministrators(UserId[] adminEntities)
		{
			// For example, two ids give a list of two Administrator role entries, and an empty
			// array gives a list with no roles at all.
			RoleEntry[] roles = new RoleEntry[adminEntities.Length];
			for(int i = 0; i < roles.Length; i++)
				roles[i] = new RoleEntry(adminEntities[i], StandardRoles.Administrator);
			rightsManager.SetAccessControlListCore(rightsManager.RootObjectInfo.Id,
				new AccessControlList(null, roles, true), false);
		}

		#endregion

		#region Persistence

		private static string TimeToString(double time)
		{
			// The "R" format with the invariant culture gives text that parses back to the same
			// double in any locale.
			return time.ToString("R", CultureInfo.InvariantCulture);
		}

		private static double TimeFromString(string text)
		{
			return double.Parse(text, CultureInfo.InvariantCulture);
		}

		private static string GetOptionalString(DataSet data, string name)
		{
			// A missing entry, or one that is not a StringValue, reads as null.
			StringValue value = data.getValueWeak(name) as StringValue;
			return value != null ? value.Get() : null;
		}

		private void Save()
		{
			// Builds the whole file each time: one settings set, one set per user keyed by its id,
			// and one set per group; nothing is written incrementally.
			DataSet data = new DataSet();

			DataSet settings = data.addDataSet(null, "settings");
			settings.setString("rootName", rootName);
			settings.setBoolean("allowAutomaticLogin", allowAutomaticLogin);
			settings.setBoolean("allowAllActiveDirectoryUsers", allowAllActiveDirectoryUsers);
			settings.setBoolean("allowEmptySignatureComments", allowEmptySignatureComments);
			settings.setBoolean("enableAuditTrails", enableAuditTrails);
			settings.setBoolean("lockoutAccounts", lockoutAccounts);
			settings.setInteger("maxFailedLogins", maxFailedLogins);
			settings.setBoolean("autoSuspendLogin", autoSuspendLogin);
			settings.setInteger("suspendTimeout", suspendTimeout);
			settings.setBoolean("useActiveDirectory", useActiveDirectory);
			settings.setString("defaultDomain", defaultDomain);
			settings.setBoolean("enablePasswordAging", enablePasswordAging);
			settings.setInteger("maxPasswordAge", maxPasswordAge);
			settings.setBoolean("enableMinPasswordLength", enableMinPasswordLength);
			settings.setInteger("minPasswordLength", minPasswordLength);
			settings.setBoolean("enablePasswordHistory", enablePasswordHistory);
			settings.setInteger("rememberedPasswordCount", rememberedPasswordCount);
			settings.setInteger("experimentSigning", (int)experimentSigning);
			// The key is stored as Base64 and left out while it is null.
			if(signatureKey != null)
				settings.setString("signatureKey", Convert.ToBase64String(signatureKey));

			DataSet usersData = data.addDataSet(null, "users");
			foreach(UserRecord user in users.Values)
			{
				UserInfo info = user.Info;
				DataSet userData = usersData.addDataSet(null, info.UserId.ToString());
				userData.setString("loginName", info.LoginName);
				userData.setString("fullName", info.FullName);
				userData.setBoolean("active", info.Active);
				userData.setBoolean("lockedOut", info.LockedOut);
				userData.setString("title", info.Title);
				userData.setString("eMail", info.EMail);
				userData.setString("description", info.Description);
				userData.setString("location", info.Location);
				userData.setString("streetAddress", info.StreetAddress);
				userData.setString("poBox", info.PoBox);
				userData.setString("city", info.City);
				userData.setString("state", info.State);
				userData.setString("postalCode", info.PostalCode);
				userData.setString("country", info.Country);
				userData.setString("phoneNo", info.PhoneNo);
				userData.setString("company", info.Company);
				userData.setString("department", info.Department);
				userData.setInteger("activeDirectoryStatus", (int)info.ActiveDirectoryStatus);
				// A null password is left out, and Load's GetOptionalString reads its absence back
				// as null.
				if(user.Password != null)
					userData.setString("password", user.Password);
				userData.setBoolean("mustChangePassword", user.Options.MustChange);
				userData.setBoolean("passwordNeverExpires", user.Options.NeverExpires);
				userData.setString("passwordTime", TimeToString(user.PasswordTime));
				userData.setInteger("failedLogins", user.FailedLogins);
				// The history is written in list order, newest first, and Load reads it back in
				// the same order.
				StringVectorValue history = new StringVectorValue();
				foreach(string hash in user.History)
					history.Add(hash);
				userData.addValue(history, "passwordHistory");
			}

			DataSet groupsData = data.addDataSet(null, "groups");
			foreach(GroupRecord group in groups.Values)
			{
				DataSet groupData = groupsData.addDataSet(null, group.Id.ToString());
				groupData.setString("name", group.Name);
				groupData.setString("description", group.Description);
				StringVectorValue members = new StringVectorValue();
				foreach(UserId member in group.Members)
					members.Add(member.ToString());
				groupData.addValue(members, "members");
			}

			// Every caller holds syncRoot or is the constructor, so the collections do not change
			// while they are being written.
			HeadedValue.writeHeadedValue(Path.Combine(securityFolder, DataFileName),
				new HeadedValue(data), DataFileHeader, false);
		}

		/// <summary>
		/// A missing file is a new security server: no users, no groups and default settings.
		/// </summary>
		private void Load()
		{
			string path = Path.Combine(securityFolder, DataFileName);
			if(!File.Exists(path))
				return;

			DataSet data = HeadedValue.readHeadedValue(path, DataFileHeader).HeadedValue.Value;

			DataSet settings = data.getDataSet("settings");
			rootName = settings.getString("rootName");
			allowAutomaticLogin = settings.getRawBoolean("allowAutomaticLogin");
			allowAllActiveDirectoryUsers = settings.getRawBoolean("allowAllActiveDirectoryUsers");
			allowEmptySignatureComments = settings.getRawBoolean("allowEmptySignatureComments");
			enableAuditTrails = settings.getRawBoolean("enableAuditTrails");
			lockoutAccounts = settings.getRawBoolean("lockoutAccounts");
			maxFailedLogins = settings.getRawInteger("maxFailedLogins");
			autoSuspendLogin = settings.getRawBoolean("autoSuspendLogin");
			suspendTimeout = settings.getRawInteger("suspendTimeout");
			useActiveDirectory = settings.getRawBoolean("useActiveDirectory");
			defaultDomain = settings.getString("defaultDomain");
			enablePasswordAging = settings.getRawBoolean("enablePasswordAging");
			maxPasswordAge = settings.getRawInteger("maxPasswordAge");
			enableMinPasswordLength = settings.getRawBoolean("enableMinPasswordLength");
			minPasswordLength = settings.getRawInteger("minPasswordLength");
			enablePasswordHistory = settings.getRawBoolean("enablePasswordHistory");
			rememberedPasswordCount = settings.getRawInteger("rememberedPasswordCount");
			// The enum is stored as its integer value and cast back here.
			experimentSigning = (ExperimentSigning)settings.getRawInteger("experimentSigning");
			// Without a stored key, signatureKey stays null and the constructor makes a new one.
			string key = GetOptionalString(settings, "signatureKey");
			if(key != null)
				signatureKey = Convert.FromBase64String(key);

			DataSet usersData = data.getDataSet("users");
			foreach(string id in usersData.getKeys())
			{
				DataSet userData = usersData.getDataSet(id);
				UserRecord user = new UserRecord();
				// The data set key is the UserId text that Save wrote, parsed back with new
				// UserId.
				user.Info = new UserInfo(new UserId(id), userData.getString("loginName"), userData.getString("fullName"),
					userData.getRawBoolean("active"), userData.getRawBoolean("lockedOut"), userData.getString("title"),
					userData.getString("eMail"), userData.getString("description"), userData.getString("location"),
					userData.getString("streetAddress"), userData.getString("poBox"), userData.getString("city"),
					userData.getString("state"), userData.getString("postalCode"), userData.getString("country"),
					userData.getString("phoneNo"), userData.getString("company"), userData.getString("department"),
					(ActiveDirectoryStatus)userData.getRawInteger("activeDirectoryStatus"));
				user.Password = GetOptionalString(userData, "password");
				user.Options = new PasswordOptions(userData.getRawBoolean("mustChangePassword"),
					userData.getRawBoolean("passwordNeverExpires"));
				user.PasswordTime = TimeFromString(userData.getString("passwordTime"));
				user.FailedLogins = userData.getRawInteger("failedLogins");
				StringVectorValue history = (StringVectorValue)userData.getValue("passwordHistory");
				for(int i = 0; i < history.Count; i++)
					user.History.Add(history[i]);
				// Keyed by the id inside the info, which equals the data set key.
				users[user.Info.UserId] = user;
			}

			DataSet groupsData = data.getDataSet("groups");
			foreach(string id in groupsData.getKeys())
			{
				DataSet groupData = groupsData.getDataSet(id);
				GroupRecord group = new GroupRecord();
				group.Id = new UserId(id);
				group.Name = groupData.getString("name");
				group.Description = groupData.getString("description");
				StringVectorValue members = (StringVectorValue)groupData.getValue("members");
				for(int i = 0; i < members.Count; i++)
					group.Members.Add(new UserId(members[i]));
				groups[group.Id] = group;
			}
		}

		#endregion

		#region Helpers

		private UserRecord FindUser(string loginName)
		{
			// A linear search over all users that matches the login name case-insensitively with
			// the invariant culture; the first match wins.
			if(loginName == null)
				return null;
			foreach(UserRecord user in users.Values)
			{
				if(string.Compare(user.Info.LoginName, loginName, true, CultureInfo.InvariantCulture) == 0)
					return user;
			}
			return null;
		}

		private UserRecord GetUser(UserId userId)
		{
			// Throws ArgumentException for an unknown id, unlike GetUserInfo and
			// GetDomainEntityInfo, which return null.
			UserRecord user = (UserRecord)users[userId];
			if(user == null)
				throw new ArgumentException("There is no user with the id " + userId + ".", "userId");
			return user;
		}

		private GroupRecord GetGroup(UserId groupId)
		{
			GroupRecord group = (GroupRecord)groups[groupId];
			if(group == null)
				throw new ArgumentException("There is no group with the id " + groupId + ".", "groupId");
			return group;
		}

		/// <summary>
		/// A user and a group may never share a name, case ignored: while a user 'Admin' exists, a
		/// group 'admin' is refused. exceptId lets a group keep its own name on a rename; callers
		/// that add a new entity pass UserId.Empty.
		/// </summary>
		private bool NameInUse(string name, UserId exceptId)
		{
			foreach(UserRecord user in users.Values)
			{
				if(user.Info.UserId != exceptId &&
					string.Compare(user.Info.LoginName, name, true, CultureInfo.InvariantCulture) == 0)
					return true;
			}
			foreach(GroupRecord group in groups.Values)
			{
				if(group.Id != exceptId && string.Compare(group.Name, name, true, CultureInfo.InvariantCulture) == 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Falls back to the id's text for a member that is no longer a known user or group, so
		/// MembersText never fails on a stale id.
		/// </summary>
		private string GetEntityName(UserId entityId)
		{
			UserRecord user = (UserRecord)users[entityId];
			if(user != null)
				return user.Info.LoginName;
			GroupRecord group = (GroupRecord)groups[entityId];
			return group != null ? group.Name : entityId.ToString();
		}

		private void DemandPermission(PermissionId permission)
		{
			// Every check here is made against the root object, not against the user or group
			// being changed.
			rightsManager.DemandPermission(rightsManager.RootObjectInfo.Id, permission);
		}

		private void AddAuditEntry(Guid objectId, ObjectIdType objectIdType, string text, string details)
		{
			// UserId.Empty keeps the audit manager's current user, which is that of the caller's
			// session.
			AddSecurityEntry(objectId, objectIdType, text, details, UserId.Empty);
		}

		/// <summary>
		/// Writes a security entry to the audit trail, made by the given user or else by the user
		/// of the caller's session. The local audit manager is used where there is one: it knows
		/// this user manager, and so the sessions' users.
		/// </summary>
		internal static void AddSecurityEntry(Guid objectId, ObjectIdType objectIdType, string text, string details, UserId userId)
		{
			AuditManager auditManager = AuditManager.Local != null ? AuditManager.Local : AuditManager.Current;
			UserId previousUserId = auditManager.CurrentUserId;
			// The author is switched only when a user is given, and restored in finally even when
			// AddEntry throws; LoginCurrentUser passes the new user, whose session the caller has
			// not yet received.
			if(userId != UserId.Empty)
				auditManager.CurrentUserId = userId;
			try
			{
				auditManager.AddEntry(AbsTime.Now, StandardAuditCategoryIds.Security, AuditEntryType.Standard,
					objectId, objectIdType, text, details, AuditLevel.Info);
			}
			finally
			{
				if(userId != UserId.Empty)
					auditManager.CurrentUserId = previousUserId;
			}
		}

		/// <summary>
		/// The user of the thread that the channel's password key has proved, or null.
		/// </summary>
		private UserRecord GetProvenUser(string name)
		{
			// The caller must run as the proved login: a missing or unauthenticated identity, or
			// one with another name, is refused before any lookup.
			System.Security.Principal.IIdentity identity = Thread.CurrentPrincipal != null ? Thread.CurrentPrincipal.Identity : null;
			if(identity == null || !identity.IsAuthenticated ||
				string.Compare(identity.Name, name, true, CultureInfo.InvariantCulture) != 0)
				throw new UnauthorizedAccessException("The user '" + name + "' has not been authenticated.");

			UserRecord user = FindUser(name);
			if(user == null)
				throw new UnauthorizedAccessException("Failed to login user '" + name + "', please check that name and password are correct.");
			// Marked before the Active and LockedOut checks, so that a refusal for a disabled or
			// locked account is not counted as a wrong password by AuthenticationFailed.
			provenLogins[name.ToLowerInvariant()] = true;
			if(!user.Info.Active)
				throw new UnauthorizedAccessException("The account of '" + name + "' is disabled.");
			if(user.Info.LockedOut)
				throw new UnauthorizedAccessException("The account of '" + name + "' is locked out.");
			return user;
		}

		private bool IsPasswordExpired(UserRecord user)
		{
			// MustChange wins over everything; otherwise a NeverExpires option or disabled aging
			// means the password never expires.
			if(user.Options.MustChange)
				return true;
			if(!enablePasswordAging || user.Options.NeverExpires)
				return false;
			// The AbsTime doubles are compared as seconds: with maxPasswordAge 30, a password set
			// 31 days ago is more than 2,592,000 seconds old and so has expired.
			return AbsTime.SystemNow.ToDouble() - user.PasswordTime > TimeSpan.FromDays(maxPasswordAge).TotalSeconds;
		}

		/// <summary>
		/// Checks a new password against the password rules and keeps its hash.
		/// </summary>
		private void SetPasswordCore(UserRecord user, string password, PasswordOptions options)
		{
			// A null password is hashed as the empty string, which the minimum-length rule refuses
			// while it is on.
			if(password == null)
				password = "";
			if(enableMinPasswordLength && password.Length < minPasswordLength)
				throw new InvalidPasswordException(string.Format("The password must have at least {0} characters.", minPasswordLength));

			string hash = PasswordUtility.CreateHashedPassword(password);
			// The new hash is looked up in the stored history; this check runs only while history
			// is on.
			if(enablePasswordHistory && user.History.Contains(hash))
				throw new InvalidPasswordException("The password has been used before; choose another one.");

			// Nothing on the record changes until both checks have passed, so a refused password
			// leaves the old one in place.
			user.Password = hash;
			// The time is taken from AbsTime.SystemNow, the same clock that IsPasswordExpired
			// measures against.
			user.PasswordTime = AbsTime.SystemNow.ToDouble();
			user.Options = options;
			user.History.Insert(0, hash);
			// Trims the oldest hashes: with rememberedPasswordCount 20, a 21st entry drops the
			// last one; a negative count is treated as 0 and empties the list.
			while(user.History.Count > Math.Max(rememberedPasswordCount, 0))
				user.History.RemoveAt(user.History.Count - 1);
		}

		private static void ValidateUserInfo(UserInfo userInfo)
		{
			if(userInfo == null)
				throw new ArgumentNullException("userInfo");
			// Only a blank name is refused here; AddUserCore later removes surrounding spaces.
			if(userInfo.LoginName == null || userInfo.LoginName.Trim().Length == 0)
				throw new ArgumentException("The login name must not be empty.", "userInfo");
			if(userInfo.UserId == UserId.Empty)
				throw new ArgumentException("The user has no id.", "userInfo");
		}

		private void AddUserCore(UserInfo userInfo, string initialPassword, PasswordOptions passwordOptions)
		{
			ValidateUserInfo(userInfo);
			// Both the id and the name must be new, and the name is checked among users and groups
			// alike.
			if(users.Contains(userInfo.UserId) || NameInUse(userInfo.LoginName, UserId.Empty))
				throw new ArgumentException("A user or group named '" + userInfo.LoginName + "' exists already.", "userInfo");

			UserRecord user = new UserRecord();
			// The record keeps a trimmed login name: ' bob ' is stored as 'bob' in a copy of the
			// info, while an already trimmed info is kept as given.
			user.Info = userInfo.LoginName == userInfo.LoginName.Trim() ? userInfo :
				new UserInfo(userInfo.UserId, userInfo.LoginName.Trim(), userInfo.FullName, userInfo.Active, userInfo.LockedOut,
					userInfo.Title, userInfo.EMail, userInfo.Description, userInfo.Location, userInfo.StreetAddress,
					userInfo.PoBox, userInfo.City, userInfo.State, userInfo.PostalCode, userInfo.Country, userInfo.PhoneNo,
					userInfo.Company, userInfo.Department, userInfo.ActiveDirectoryStatus);
			// The password is checked before the record enters the table, so a refused password
			// adds no user; null options mean neither must-change nor never-expires.
			SetPasswordCore(user, initialPassword, passwordOptions != null ? passwordOptions : new PasswordOptions(false, false));
			users[userInfo.UserId] = user;
		}

		private GroupRecord AddGroupCore(string groupName, string description)
		{
			if(groupName == null || groupName.Trim().Length == 0)
				throw new ArgumentException("The group name must not be empty.", "groupName");
			if(NameInUse(groupName.Trim(), UserId.Empty))
				throw new ArgumentException("A user or group named '" + groupName + "' exists already.", "groupName");

			GroupRecord group = new GroupRecord();
			// The group id is always new, and callers get it back through the returned record.
			group.Id = UserId.NewId();
			group.Name = groupName.Trim();
			// The name is trimmed and a null description is stored as empty, the same as in
			// SetGroupInfo.
			group.Description = description != null ? description : "";
			groups[group.Id] = group;
			return group;
		}

		private void CheckMembers(UserId groupId, UserId[] members)
		{
			// The whole array is checked before any change, so a bad id leaves the group
			// untouched; only a group listing itself is refused here, and GetAllGroupIds also
			// handles chains of memberships that loop back.
			foreach(UserId member in members)
			{
				if(member == groupId)
					throw new ArgumentException("A group cannot be a member of itself.", "members");
				if(!users.Contains(member) && !groups.Contains(member))
					throw new ArgumentException("There is no user or group with the id " + member + ".", "members");
			}
		}

		private void OnPropertyValueChanged(string name, object value)
		{
			propertyValueChanged.Invoke(this, new PropertyValueChangedEventArgs(name, value));
		}

		/// <summary>
		/// Sets a server property: demands the right to change the security settings, saves and
		/// tells the clients.
		/// </summary>
		private void SetServerProperty(string name, object value, ref bool field)
		{
			// The permission is demanded before the lock is taken, so a refused caller changes
			// nothing and saves nothing.
			DemandPermission(GenericRights.ChangeSecuritySettings);
			lock(syncRoot)
			{
				// Setting the current value returns early, with no save, no event and no audit
				// entry.
				if(field == (bool)value)
					return;
				field = (bool)value;
				Save();
			}
			OnPropertyValueChanged(name, value);
			AddAuditEntry(Guid.Empty, ObjectIdType.None, "Security setting '" + name + "' changed to " + value + ".", null);
		}

		/// <summary>
		/// Works like the bool overload; no range is checked, so a MaxPasswordAge or
		/// MaxFailedLogins of 0 or less is stored as given.
		/// </summary>
		private void SetServerProperty(string name, int value, ref int field)
		{
			DemandPermission(GenericRights.ChangeSecuritySettings);
			lock(syncRoot)
			{
				if(field == value)
					return;
				field = value;
				Save();
			}
			OnPropertyValueChanged(name, value);
			AddAuditEntry(Guid.Empty, ObjectIdType.None, "Security setting '" + name + "' changed to " + value + ".", null);
		}

		#endregion

		#region IUserManager: server properties

		public PropertyValueChangedEventHandlerCollection PropertyValueChanged
		{
			get { return propertyValueChanged.Collection; }
		}

		public bool NoSecurity
		{
			get { return false; }
		}

		public IRightsManager RightsManager
		{
			get { return rightsManager; }
		}

		/// <summary>
		/// The root object, against which every DemandPermission here checks.
		/// </summary>
		public AcoId ServerSecurityId
		{
			get { return rightsManager.RootObjectInfo.Id; }
		}

		public string RootName
		{
			get { return rootName; }
			set
			{
				// Unlike most settings, an empty name is refused before the permission check, and
				// a change is not written to the audit trail.
				if(value == null || value.Trim().Length == 0)
					throw new ArgumentException("The name must not be empty.");
				DemandPermission(GenericRights.ChangeSecuritySettings);
				lock(syncRoot)
				{
					if(rootName == value)
						return;
					rootName = value;
					Save();
				}
				OnPropertyValueChanged("RootName", value);
			}
		}

		public bool AllowAutomaticLogin
		{
			get { return allowAutomaticLogin; }
			set { SetServerProperty("AllowAutomaticLogin", value, ref allowAutomaticLogin); }
		}

		public bool AllowAllActiveDirectoryUsers
		{
			get { return allowAllActiveDirectoryUsers; }
			set { SetServerProperty("AllowAllActiveDirectoryUsers", value, ref allowAllActiveDirectoryUsers); }
		}

		public bool AllowEmptySignatureComments
		{
			get { return allowEmptySignatureComments; }
			set { SetServerProperty("AllowEmptySignatureComments", value, ref allowEmptySignatureComments); }
		}

		public bool EnableAuditTrails
		{
			get { return enableAuditTrails; }
			set { SetServerProperty("EnableAuditTrails", value, ref enableAuditTrails); }
		}

		public bool LockoutAccounts
		{
			get { return lockoutAccounts; }
			set { SetServerProperty("LockoutAccounts", value, ref lockoutAccounts); }
		}

		public int MaxFailedLogins
		{
			get { return maxFailedLogins; }
			set { SetServerProperty("MaxFailedLogins", value, ref maxFailedLogins); }
		}

		public bool AutoSuspendLogin
		{
			get { return autoSuspendLogin; }
			set { SetServerProperty("AutoSuspendLogin", value, ref autoSuspendLogin); }
		}

		public int SuspendTimeout
		{
			get { return suspendTimeout; }
			set { SetServerProperty("SuspendTimeout", value, ref suspendTimeout); }
		}

		public bool UseActiveDirectory
		{
			// Read-only here; only InitDefaultActiveDirectory and ConvertFromActiveDirectory
			// change it.
			get { return useActiveDirectory; }
		}

		/// <summary>
		/// No directory is reached from here (the directory searcher finds no domain), so the
		/// server keeps its local accounts.
		/// </summary>
		public bool CanConvertActiveDirectory
		{
			get { return false; }
		}

		public bool CanUseActiveDirectory
		{
			get { return false; }
		}

		public void ConvertToActiveDirectory(UserId[] adminEntities, string defaultDomain)
		{
			// Because CanConvertActiveDirectory is always false, a permitted caller always gets
			// InvalidOperationException and nothing changes.
			DemandPermission(GenericRights.ChangeSecuritySettings);
			if(!CanConvertActiveDirectory)
				throw new InvalidOperationException("No domain is available to convert the security server to.");
		}

		/// <summary>
		/// Every account gets the same hashed password and becomes a local account.
		/// </summary>
		public void ConvertFromActiveDirectory(string hashedCommonPassword, bool mustChangePassword)
		{
			DemandPermission(GenericRights.ChangeSecuritySettings);
			lock(syncRoot)
			{
				// Every user, whatever its status, gets the same hash and the same must-change
				// choice; NeverExpires is kept, while the history and the failed-login count are
				// left as they are.
				foreach(UserRecord user in users.Values)
				{
					// The hash is stored as given, without the minimum-length or history rules of
					// SetPasswordCore.
					user.Password = hashedCommonPassword;
					user.PasswordTime = AbsTime.SystemNow.ToDouble();
					user.Options = new PasswordOptions(mustChangePassword, user.Options.NeverExpires);
					user.Info = user.Info.SetActiveDirectoryStatus(ActiveDirectoryStatus.NonAdUser);
				}
				useActiveDirectory = false;
				Save();
			}
			OnPropertyValueChanged("UseActiveDirectory", false);
			AddAuditEntry(Guid.Empty, ObjectIdType.None, "Security server converted to local accounts.", null);
		}

		public string DefaultDomain
		{
			get { return defaultDomain; }
			set
			{
				DemandPermission(GenericRights.ChangeSecuritySettings);
				lock(syncRoot)
				{
					if(defaultDomain == value)
						return;
					defaultDomain = value != null ? value : "";
					Save();
				}
				// The event carries the stored value, so a null assignment is reported as an empty
				// string; no audit entry is written for this setting.
				OnPropertyValueChanged("DefaultDomain", defaultDomain);
			}
		}

		public bool EnablePasswordAging
		{
			get { return enablePasswordAging; }
			set { SetServerProperty("EnablePasswordAging", value, ref enablePasswordAging); }
		}

		public int MaxPasswordAge
		{
			get { return maxPasswordAge; }
			set { SetServerProperty("MaxPasswordAge", value, ref maxPasswordAge); }
		}

		public bool EnableMinPasswordLength
		{
			get { return enableMinPasswordLength; }
			set { SetServerProperty("EnableMinPasswordLength", value, ref enableMinPasswordLength); }
		}

		public int MinPasswordLength
		{
			get { return minPasswordLength; }
			set { SetServerProperty("MinPasswordLength", value, ref minPasswordLength); }
		}

		public bool EnablePasswordHistory
		{
			get { return enablePasswordHistory; }
			set { SetServerProperty("EnablePasswordHistory", value, ref enablePasswordHistory); }
		}

		public int RememberedPasswordCount
		{
			get { return rememberedPasswordCount; }
			set { SetServerProperty("RememberedPasswordCount", value, ref rememberedPasswordCount); }
		}

		public ExperimentSigning ExperimentSigning
		{
			get { return experimentSigning; }
			set
			{
				// Like RootName and DefaultDomain, a change here raises the event but writes no
				// audit entry.
				DemandPermission(GenericRights.ChangeSecuritySettings);
				lock(syncRoot)
				{
					if(experimentSigning == value)
						return;
					experimentSigning = value;
					Save();
				}
				OnPropertyValueChanged("ExperimentSigning", value);
			}
		}

		public ServerConnectionInfo ResultsDbConnectionInfo
		{
			get { return SecurityServerBase.ResultsDbConnectionInfo; }
			set
			{
				// The value is kept by SecurityServerBase, not in UserData.lads; it is set and
				// announced on every call, even when unchanged, and without taking syncRoot.
				DemandPermission(GenericRights.ChangeSecuritySettings);
				SecurityServerBase.ResultsDbConnectionInfo = value;
				OnPropertyValueChanged("ResultsDbConnectionInfo", value);
				AddAuditEntry(Guid.Empty, ObjectIdType.None, "Results database connection changed.",
					value != null ? value.ToString() : null);
			}
		}

		#endregion

		#region IUserManager: users

		public void AddUser(UserInfo userInfo, string initialPassword, PasswordOptions passwordOptions)
		{
			// Validated before the permission check and again in AddUserCore, so a null info fails
			// with ArgumentNullException first.
			ValidateUserInfo(userInfo);
			DemandPermission(UserManagerRights.ModifyUsers);
			lock(syncRoot)
			{
				AddUserCore(userInfo, initialPassword, passwordOptions);
				Save();
			}
			AddAuditEntry(userInfo.UserId.ToGuid(), ObjectIdType.User, "User '" + userInfo.LoginName + "' added.", userInfo.FullName);
		}

		/// <summary>
		/// Changes everything but the login name, which a user keeps.
		/// </summary>
		public void ModifyUser(UserInfo userInfo)
		{
			if(userInfo == null)
				throw new ArgumentNullException("userInfo");
			DemandPermission(UserManagerRights.ModifyUsers);
			string loginName;
			lock(syncRoot)
			{
				UserRecord user = GetUser(userInfo.UserId);
				// The stored login name and directory status win over those in userInfo;
				// everything else is taken as given, including Active and LockedOut, while
				// FailedLogins is left as it is.
				loginName = user.Info.LoginName;
				user.Info = new UserInfo(userInfo.UserId, loginName, userInfo.FullName, userInfo.Active, userInfo.LockedOut,
					userInfo.Title, userInfo.EMail, userInfo.Description, userInfo.Location, userInfo.StreetAddress,
					userInfo.PoBox, userInfo.City, userInfo.State, userInfo.PostalCode, userInfo.Country, userInfo.PhoneNo,
					userInfo.Company, userInfo.Department, user.Info.ActiveDirectoryStatus);
				Save();
			}
			// The audit entry names the login name that was kept, not any name passed in userInfo.
			AddAuditEntry(userInfo.UserId.ToGuid(), ObjectIdType.User, "User '" + loginName + "' changed.", null);
		}

		public void AddActiveDirectoryUser(UserId userId)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			// Once the permission is granted this always throws; this server adds no directory
			// accounts.
			throw new InvalidOperationException("The security server does not use Active Directory accounts.");
		}

		public void SetUserActive(UserId userId, bool active)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			string loginName;
			lock(syncRoot)
			{
				UserRecord user = GetUser(userId);
				// A deactivated user may still hold open sessions, but from now on GetAccessToken
				// and ValidateSignature give nothing for it.
				user.Info = user.Info.SetActive(active);
				loginName = user.Info.LoginName;
				Save();
			}
			AddAuditEntry(userId.ToGuid(), ObjectIdType.User,
				"User '" + loginName + "' " + (active ? "activated." : "deactivated."), null);
		}

		public void SetUserLockedOut(UserId userId, bool lockedOut)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			string loginName;
			lock(syncRoot)
			{
				UserRecord user = GetUser(userId);
				user.Info = user.Info.SetLockedOut(lockedOut);
				// Unlocking also clears the failed-login count, so the next failure starts again
				// from 1; locking keeps the count.
				if(!lockedOut)
					user.FailedLogins = 0;
				loginName = user.Info.LoginName;
				Save();
			}
			AddAuditEntry(userId.ToGuid(), ObjectIdType.User,
				"User '" + loginName + "' " + (lockedOut ? "locked out." : "unlocked."), null);
		}

		public void ResetUserPassword(UserId userId, string newPassword, PasswordOptions passwordOptions)
		{
			DemandPermission(UserManagerRights.ResetPassword);
			string loginName;
			lock(syncRoot)
			{
				UserRecord user = GetUser(userId);
				// Null options keep the user's current ones, and the password rules of
				// SetPasswordCore apply to an administrator's reset too.
				SetPasswordCore(user, newPassword, passwordOptions != null ? passwordOptions : user.Options);
				loginName = user.Info.LoginName;
				Save();
			}
			AddAuditEntry(userId.ToGuid(), ObjectIdType.User, "Password of user '" + loginName + "' reset.", null);
		}

		public PasswordOptions GetPasswordOptions(UserId userId)
		{
			lock(syncRoot)
			{
				// Throws for an unknown id through GetUser; UserPropertiesForm calls this only for
				// local users.
				return GetUser(userId).Options;
			}
		}

		public void SetPasswordOptions(UserId userId, PasswordOptions passwordOptions)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			lock(syncRoot)
			{
				// Replaces the options without touching the password or its time, and writes no
				// audit entry.
				GetUser(userId).Options = passwordOptions;
				Save();
			}
		}

		public UserInfo GetUserInfo(UserId userId)
		{
			lock(syncRoot)
			{
				UserRecord user = (UserRecord)users[userId];
				return user != null ? user.Info : null;
			}
		}

		public DomainEntityInfo[] GetAllRegisteredUsers(bool onlyActive)
		{
			lock(syncRoot)
			{
				ArrayList result = new ArrayList();
				foreach(UserRecord user in users.Values)
				{
					// With onlyActive false every user is listed; groups are never included.
					if(!onlyActive || user.Info.Active)
						result.Add(user.Info.GetDomainEntityInfo());
				}
				return (DomainEntityInfo[])result.ToArray(typeof(DomainEntityInfo));
			}
		}

		/// <summary>
		/// Users are looked up first, then groups; the result is null when neither has the id.
		/// </summary>
		public DomainEntityInfo GetDomainEntityInfo(UserId entityId)
		{
			lock(syncRoot)
			{
				UserRecord user = (UserRecord)users[entityId];
				if(user != null)
					return user.Info.GetDomainEntityInfo();
				GroupRecord group = (GroupRecord)groups[entityId];
				return group != null ? group.GetDomainEntityInfo() : null;
			}
		}

		public UserInfo GetUserInfoFromSession(SessionId sessionId)
		{
			lock(syncRoot)
			{
				Session session = (Session)sessions[sessionId];
				// GetUserInfo takes syncRoot again, which works because the lock is reentrant on
				// the same thread.
				return session != null ? GetUserInfo(session.UserId) : null;
			}
		}

		/// <summary>
		/// An entity is valid when it is an active user or a group.
		/// </summary>
		public bool ValidateEntity(UserId entityId, bool throwOnError)
		{
			lock(syncRoot)
			{
				UserRecord user = (UserRecord)users[entityId];
				if((user != null && user.Info.Active) || groups.Contains(entityId))
					return true;
			}
			if(throwOnError)
				throw new ArgumentException("The user or group " + entityId + " is unknown or inactive.", "entityId");
			return false;
		}

		/// <summary>
		/// Users and groups whose login name, full name or group name begins with the filter (a
		/// trailing '*' is allowed), case ignored; an empty filter finds all.
		/// </summary>
		public DomainEntityInfo[] SearchUsersAndGroups(string filter, SearchEntity searchEntities)
		{
			// For example, ' adm* ' becomes 'adm' and finds the user 'Administrator' and the group
			// 'Administrators'; a null or empty filter gives an empty prefix, which every non-null
			// name starts with.
			string prefix = filter != null ? filter.Trim().TrimEnd('*') : "";
			ArrayList result = new ArrayList();
			lock(syncRoot)
			{
				// SearchEntity is a set of flags: each bit adds users or groups, and a value with
				// neither bit finds nothing.
				if((searchEntities & SearchEntity.Users) != 0)
				{
					foreach(UserRecord user in users.Values)
					{
						if(StartsWith(user.Info.LoginName, prefix) || StartsWith(user.Info.FullName, prefix))
							result.Add(user.Info.GetDomainEntityInfo());
					}
				}
				if((searchEntities & SearchEntity.Groups) != 0)
				{
					foreach(GroupRecord group in groups.Values)
					{
						if(StartsWith(group.Name, prefix))
							result.Add(group.GetDomainEntityInfo());
					}
				}
			}
			return (DomainEntityInfo[])result.ToArray(typeof(DomainEntityInfo));
		}

		private static bool StartsWith(string name, string prefix)
		{
			// A null name never matches, even with an empty prefix.
			return name != null && name.StartsWith(prefix, true, CultureInfo.InvariantCulture);
		}

		#endregion

		#region IUserManager: groups

		public UserId AddGroup(string groupName, string description)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			GroupRecord group;
			lock(syncRoot)
			{
				group = AddGroupCore(groupName, description);
				Save();
			}
			AddAuditEntry(group.Id.ToGuid(), ObjectIdType.Group, "Group '" + group.Name + "' added.", group.Description);
			return group.Id;
		}

		public void RemoveGroup(UserId groupId)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			string name;
			lock(syncRoot)
			{
				name = GetGroup(groupId).Name;
				// The group is also taken out of every other group that listed it as a member.
				groups.Remove(groupId);
				foreach(GroupRecord group in groups.Values)
					group.Members.Remove(groupId);
				Save();
			}
			AddAuditEntry(groupId.ToGuid(), ObjectIdType.Group, "Group '" + name + "' removed.", null);
		}

		public DomainEntityInfo[] GetAllRegisteredGroups()
		{
			lock(syncRoot)
			{
				ArrayList result = new ArrayList();
				foreach(GroupRecord group in groups.Values)
					result.Add(group.GetDomainEntityInfo());
				return (DomainEntityInfo[])result.ToArray(typeof(DomainEntityInfo));
			}
		}

		public void SetGroupInfo(UserId groupId, string groupName, string description)
		{
			if(groupName == null || groupName.Trim().Length == 0)
				throw new ArgumentException("The group name must not be empty.", "groupName");
			DemandPermission(UserManagerRights.ModifyUsers);
			lock(syncRoot)
			{
				GroupRecord group = GetGroup(groupId);
				// groupId is excluded, so a group may keep its name or change only its case, as
				// from 'Admins' to 'admins'.
				if(NameInUse(groupName.Trim(), groupId))
					throw new ArgumentException("A user or group named '" + groupName + "' exists already.", "groupName");
				group.Name = groupName.Trim();
				group.Description = description != null ? description : "";
				Save();
			}
			AddAuditEntry(groupId.ToGuid(), ObjectIdType.Group, "Group '" + groupName + "' changed.", description);
		}

		public void SetGroupMembers(UserId groupId, UserId[] members)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			string text;
			lock(syncRoot)
			{
				GroupRecord group = GetGroup(groupId);
				CheckMembers(groupId, members);
				// The whole list is replaced with the given ids, in their order.
				group.Members = new ArrayList(members);
				text = MembersText(group);
				Save();
			}
			AddAuditEntry(groupId.ToGuid(), ObjectIdType.Group, text, null);
		}

		public void AddGroupMembers(UserId groupId, UserId[] newMembers)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			string text;
			lock(syncRoot)
			{
				GroupRecord group = GetGroup(groupId);
				CheckMembers(groupId, newMembers);
				foreach(UserId member in newMembers)
				{
					// Ids already present are skipped, so adding the same member twice is
					// harmless.
					if(!group.Members.Contains(member))
						group.Members.Add(member);
				}
				text = MembersText(group);
				Save();
			}
			AddAuditEntry(groupId.ToGuid(), ObjectIdType.Group, text, null);
		}

		public void RemoveGroupMembers(UserId groupId, UserId[] removeMembers)
		{
			DemandPermission(UserManagerRights.ModifyUsers);
			string text;
			lock(syncRoot)
			{
				GroupRecord group = GetGroup(groupId);
				// Ids that are not members are ignored; unlike the add methods, no existence check
				// is made.
				foreach(UserId member in removeMembers)
					group.Members.Remove(member);
				text = MembersText(group);
				Save();
			}
			AddAuditEntry(groupId.ToGuid(), ObjectIdType.Group, text, null);
		}

		private string MembersText(GroupRecord group)
		{
			// Lists the whole list after the change; for example, with members alice and bob the
			// text is Members of group 'Users' set to: 'alice' 'bob'.
			StringBuilder text = new StringBuilder("Members of group '" + group.Name + "' set to:");
			foreach(UserId member in group.Members)
				text.Append(" '").Append(GetEntityName(member)).Append("'");
			return text.Append('.').ToString();
		}

		public DomainEntityInfo[] GetGroupMembers(UserId groupId)
		{
			lock(syncRoot)
			{
				ArrayList result = new ArrayList();
				foreach(UserId member in GetGroup(groupId).Members)
				{
					// Ids that are no longer users or groups are skipped instead of failing.
					DomainEntityInfo info = GetDomainEntityInfo(member);
					if(info != null)
						result.Add(info);
				}
				return (DomainEntityInfo[])result.ToArray(typeof(DomainEntityInfo));
			}
		}

		public DomainEntityInfo[] GetGroupMemberships(UserId entityId)
		{
			lock(syncRoot)
			{
				ArrayList result = new ArrayList();
				foreach(GroupRecord group in groups.Values)
				{
					// Only direct memberships are returned; GetAllGroupIds follows nested ones.
					if(group.Members.Contains(entityId))
						result.Add(group.GetDomainEntityInfo());
				}
				return (DomainEntityInfo[])result.ToArray(typeof(DomainEntityInfo));
			}
		}

		/// <summary>
		/// The groups an entity belongs to, directly or through other groups.
		/// </summary>
		private UserId[] GetAllGroupIds(UserId entityId)
		{
			// A breadth-first walk: if user U is in group A and A is in group B, the result is A,
			// then B; found stops the walk from looping when B also contains A.
			ArrayList found = new ArrayList();
			Queue pending = new Queue();
			pending.Enqueue(entityId);
			while(pending.Count > 0)
			{
				UserId current = (UserId)pending.Dequeue();
				foreach(GroupRecord group in groups.Values)
				{
					if(group.Members.Contains(current) && !found.Contains(group.Id))
					{
						found.Add(group.Id);
						pending.Enqueue(group.Id);
					}
				}
			}
			return (UserId[])found.ToArray(typeof(UserId));
		}

		#endregion

		#region Sessions and signatures

		private LoginSession AcquireSession(Session session)
		{
			// Each call takes another reader lock, so a session has as many holders as
			// LoginSessions handed out.
			AcquiredRemoteLock acquired = session.Lock.AcquireReaderLock(session.Id);
			return new LoginSession(SecurityServerSettings.SecurityServerId, session.Id, acquired);
		}

		private Session StartSession(UserId userId)
		{
			Session session = new Session();
			// Each login gets a fresh session, even for a user who already has one.
			session.Id = SessionId.NewId();
			session.UserId = userId;
			// Attached before the session is shared, so its last release always removes it.
			session.Lock.LocksReleased += new LocksReleasedEventHandler(sessionLock_LocksReleased);
			sessions[session.Id] = session;
			return session;
		}

		private void sessionLock_LocksReleased(object source, LocksReleasedEventArgs e)
		{
			// Ignores events after which some lock is still held; only the Unlocked state ends the
			// session.
			if(e.LockState != ReaderWriterLockState.Unlocked)
				return;
			lock(syncRoot)
			{
				foreach(Session session in sessions.Values)
				{
					if(session.Lock == source && !session.Persistent)
					{
						// The break right after Remove is required, because continuing to
						// enumerate a Hashtable after changing it throws
						// InvalidOperationException.
						sessions.Remove(session.Id);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Another hold on an open session (a client that reconnects, or a second program of the
		/// same user); null for a session that is not open.
		/// </summary>
		public LoginSession CreateSession(SessionId sessionId)
		{
			lock(syncRoot)
			{
				Session session = (Session)sessions[sessionId];
				// An unknown or already ended id gives null, so no new session can be opened this
				// way.
				return session != null ? AcquireSession(session) : null;
			}
		}

		/// <summary>
		/// A hold on an open session that keeps it open while the server runs, also when every
		/// client has released it (an experiment resumed by a later client).
		/// </summary>
		public LoginSession CreatePersistentSession(SessionId sessionId)
		{
			lock(syncRoot)
			{
				Session session = (Session)sessions[sessionId];
				if(session == null)
					return null;
				// The flag is set before the lock is taken and is never reset, so the session
				// stays until this instance is gone.
				session.Persistent = true;
				return AcquireSession(session);
			}
		}

		public AccessToken GetAccessToken(SessionId sessionId)
		{
			lock(syncRoot)
			{
				Session session = (Session)sessions[sessionId];
				if(session == null)
					return null;
				UserRecord user = (UserRecord)users[session.UserId];
				// A user deactivated after login gets no token, which cuts off its open sessions
				// without removing them.
				if(user == null || !user.Info.Active)
					return null;
				// The token carries the user and every group reached through nested memberships.
				return new AccessToken(session.UserId, GetAllGroupIds(session.UserId));
			}
		}

		private byte[] ComputeSignatureCode(UserId userId, AbsTime timeStamp)
		{
			// HMAC-SHA256 keyed with signatureKey over the UTF-8 text of the user id, a newline
			// and the time stamp in round-trip form; the same pair always gives the same 32 bytes.
			using(HMACSHA256 hmac = new HMACSHA256(signatureKey))
			{
				return hmac.ComputeHash(Encoding.UTF8.GetBytes(userId.ToString() + "\n" +
					timeStamp.ToDouble().ToString("R", CultureInfo.InvariantCulture)));
			}
		}

		public bool ValidateSignature(Signature signature)
		{
			// A null signature or code is simply invalid, not an error.
			if(signature == null || signature.Code == null)
				return false;
			// The code is recomputed from the user and time stamp that the signature carries, so
			// changing either one invalidates it.
			byte[] code = ComputeSignatureCode(signature.UserId, signature.TimeStamp);
			// A code of another length fails at once; otherwise every byte must match.
			if(code.Length != signature.Code.Length)
				return false;
			for(int i = 0; i < code.Length; i++)
			{
				if(code[i] != signature.Code[i])
					return false;
			}
			// A correct code is still refused once its user is gone or inactive.
			lock(syncRoot)
			{
				UserRecord user = (UserRecord)users[signature.UserId];
				return user != null && user.Info.Active;
			}
		}

		#endregion

		#region IUserManagerWithAuthentication

		public void BeginAuthentication(string name, bool automaticLogin)
		{
			if(name != null)
			{
				lock(syncRoot)
				{
					// Each attempt starts unproved, so a proof from an earlier attempt cannot keep
					// this attempt's failure from being counted.
					provenLogins.Remove(name.ToLowerInvariant());
				}
			}
		}

		/// <summary>
		/// Logs in the user that the channel has proved; a new password, where given, replaces
		/// the old one first. An expired password, or one that must be changed, refuses the login
		/// with PasswordExpiredException until a new one is given.
		/// </summary>
		public LoginSession LoginCurrentUser(string name, string newPassword)
		{
			LoginSession loginSession;
			UserId userId;
			lock(syncRoot)
			{
				UserRecord user = GetProvenUser(name);
				// A new password replaces the old one first, clearing MustChange and keeping
				// NeverExpires; a refused new password throws before the session starts, and
				// nothing is saved.
				if(newPassword != null)
				{
					SetPasswordCore(user, newPassword, new PasswordOptions(false, user.Options.NeverExpires));
					Save();
				}
				else if(IsPasswordExpired(user))
					throw new PasswordExpiredException("The password of '" + name + "' has expired and must be changed.");

				userId = user.Info.UserId;
				// The session starts only after the password checks have passed, so an expired
				// password leaves no session behind.
				loginSession = AcquireSession(StartSession(userId));
			}
			// The entry is written in the name of the user who just logged in, through
			// AddSecurityEntry, because the caller's session is only now being returned.
			AddSecurityEntry(userId.ToGuid(), ObjectIdType.User, "User '" + name + "' logged in.", null, userId);
			return loginSession;
		}

		public Signature CreateSignature(string name)
		{
			UserId userId;
			lock(syncRoot)
			{
				// Only a user just proved by the channel, active and not locked out, gets a
				// signature.
				userId = GetProvenUser(name).Info.UserId;
			}
			// The same time goes into the signature and into its code, which ValidateSignature
			// recomputes.
			AbsTime now = AbsTime.Now;
			return new Signature(userId, now, ComputeSignatureCode(userId, now));
		}

		public void SetUserPassword(string name, string newPassword)
		{
			UserId userId;
			lock(syncRoot)
			{
				UserRecord user = GetProvenUser(name);
				// A password the user chooses always clears MustChange and is subject to the
				// length and history rules.
				SetPasswordCore(user, newPassword, new PasswordOptions(false, user.Options.NeverExpires));
				userId = user.Info.UserId;
				Save();
			}
			AddAuditEntry(userId.ToGuid(), ObjectIdType.User, "User '" + name + "' changed the password.", null);
		}

		/// <summary>
		/// Counts a failed proof of the password; with lockout on, the account is locked out
		/// once the count reaches the maximum. An attempt whose password was proved (refused for
		/// another reason, such as an expired password) is not counted.
		/// </summary>
		public void AuthenticationFailed(string name, string securitySessionName)
		{
			if(name == null)
				return;
			bool lockedOut = false;
			UserId userId = UserId.Empty;
			lock(syncRoot)
			{
				// A proved password that was refused for another reason counts nothing and writes
				// no audit entry.
				if(provenLogins.Contains(name.ToLowerInvariant()))
					return;
				UserRecord user = FindUser(name);
				if(user != null)
				{
					userId = user.Info.UserId;
					// For example, with maxFailedLogins 3, the third failure makes the count 3 and
					// locks the account; later failures still raise the count but log no second
					// lockout.
					user.FailedLogins++;
					if(lockoutAccounts && !user.Info.LockedOut && user.FailedLogins >= maxFailedLogins)
					{
						user.Info = user.Info.SetLockedOut(true);
						lockedOut = true;
					}
					Save();
				}
			}
			// An unknown login is audited as well, under the Guid of UserId.Empty, and changes no
			// record.
			AddAuditEntry(userId.ToGuid(), ObjectIdType.User, "Failed login attempt by '" + name + "'.", null);
			if(lockedOut)
				AddAuditEntry(userId.ToGuid(), ObjectIdType.User, "User '" + name + "' locked out after failed login attempts.", null);
		}

		public void AuthenticationFinished(string name, string securitySessionName)
		{
			if(name == null)
				return;
			lock(syncRoot)
			{
				// Ends the attempt: the proof mark is dropped and the failure count goes back to
				// 0, with a save only when the count was not already 0.
				provenLogins.Remove(name.ToLowerInvariant());
				UserRecord user = FindUser(name);
				if(user != null && user.FailedLogins != 0)
				{
					user.FailedLogins = 0;
					Save();
				}
			}
		}

		#endregion
	}
}
