namespace GaltaVan.LabAssistant.Security
{
	using System.Text.RegularExpressions;

	using GaltaVan.Data;
	using GaltaVan.Security;
	using GaltaVan.Net;

	/// <summary>
	/// Interface for managing users and connecting with an AD.
	/// </summary>
	public interface IUserManager : IEntitySearcher
	{
        /// <summary>
        /// Raised when one of the server properties below changes.
        /// </summary>
        PropertyValueChangedEventHandlerCollection PropertyValueChanged { get;}

		/// <summary>
		/// Gets if the user manager NoScurity
		/// </summary>
		bool NoSecurity{get;}

		/// <summary>
		/// Gets the associated rights manager.
		/// </summary>
		IRightsManager RightsManager{get;}

		AcoId ServerSecurityId{get;}

		#region Server Properties

		// Server properties

		string RootName{get;set;}

		bool AllowAutomaticLogin{get;set;}
		bool AllowAllActiveDirectoryUsers{get;set;}

		bool AllowEmptySignatureComments{get;set;}

		bool EnableAuditTrails{get;set;}

		bool LockoutAccounts{get;set;}
		/// <summary>
		/// Counts failed logins, and is read together with LockoutAccounts.
		/// </summary>
		int MaxFailedLogins{get;set;}
		bool AutoSuspendLogin{get;set;}
		/// <summary>
		/// Read together with AutoSuspendLogin.
		/// </summary>
		int SuspendTimeout{get;set;}

		bool UseActiveDirectory{get;}
		/// <summary>
		/// The listed administrator entities and the default domain are passed in for the switch to
		/// directory accounts.
		/// </summary>
		void ConvertToActiveDirectory(UserId[] adminEntities, string defaultDomain);
		/// <summary>
		/// Switching back gives every user the same hashed password, optionally to be changed at
		/// next login.
		/// </summary>
		void ConvertFromActiveDirectory(string hashedCommonPassword, bool mustChangePassword);
		/// <summary>
		/// Check CanConvertActiveDirectory and CanUseActiveDirectory before converting.
		/// </summary>
		bool CanConvertActiveDirectory{get;}
		bool CanUseActiveDirectory{get;}
		string DefaultDomain{get;set;}

		/// <summary>
		/// Password aging options.
		/// </summary>
		bool EnablePasswordAging{get;set;}
		/// <summary>
		/// Only read when EnablePasswordAging is set.
		/// </summary>
		int MaxPasswordAge{get;set;}

		/// <summary>
		/// Other password options.
		/// </summary>
		bool EnableMinPasswordLength{get;set;}
		/// <summary>
		/// Only read when EnableMinPasswordLength is set.
		/// </summary>
		int MinPasswordLength{get;set;}

		bool EnablePasswordHistory{get;set;}
		/// <summary>
		/// Only read when EnablePasswordHistory is set.
		/// </summary>
		int RememberedPasswordCount{get;set;}

		ExperimentSigning ExperimentSigning{get;set;}

		#endregion

		#region User management

		// Username handling
		void AddUser(UserInfo userInfo, string initialPassword, PasswordOptions passwordOptions);
		void ModifyUser(UserInfo userInfo);
		/// <summary>
		/// Takes only an id, since the account details come from the directory.
		/// </summary>
		void AddActiveDirectoryUser(UserId userId);

		/// <summary>
		/// Set an user active or inactive.
		/// </summary>
		/// <param name="userId">The id of the user.</param>
		/// <param name="active">Set active = true, set inactive = false.</param>
		void SetUserActive(UserId userId, bool active);

		/// <summary>
		/// Sets the lockout state directly, apart from the MaxFailedLogins count.
		/// </summary>
		void SetUserLockedOut(UserId userId, bool lockedOut);
		void ResetUserPassword(UserId userId, string newPassword, PasswordOptions passwordOptions);
		PasswordOptions GetPasswordOptions(UserId userId);
		void SetPasswordOptions(UserId userId, PasswordOptions passwordOptions);

		UserInfo GetUserInfo(UserId userId);
		/// <summary>
		/// Pass true to leave inactive users out.
		/// </summary>
		DomainEntityInfo[] GetAllRegisteredUsers(bool onlyActive);
		DomainEntityInfo GetDomainEntityInfo(UserId entityId);

		UserInfo GetUserInfoFromSession(SessionId sessionId);

		/// <summary>
		/// Verifies that the entity is active and, if so, returns true. Otherwise it throws an error or returns false
		/// depending on the value of the throwOnError parameter.
		/// </summary>
		/// <param name="entityId"></param>
		/// <param name="throwOnError"></param>
		/// <returns></returns>
		bool ValidateEntity(UserId entityId, bool throwOnError);

		#endregion

		#region Group management

		/// <summary>
		/// Returns the id of the new group for later member calls.
		/// </summary>
		UserId AddGroup(string groupName, string description);
		void RemoveGroup(UserId groupId);

		DomainEntityInfo[] GetAllRegisteredGroups();
		void SetGroupInfo(UserId groupId, string groupName, string description);
		/// <summary>
		/// Replaces the member list, while the Add and Remove calls change it in part.
		/// </summary>
		void SetGroupMembers(UserId groupId, UserId[] members);
		void AddGroupMembers(UserId groupId, UserId[] newMembers);
		void RemoveGroupMembers(UserId groupId, UserId[] removeMembers);

		DomainEntityInfo[] GetGroupMembers(UserId groupId);
		/// <summary>
		/// Lists the groups the entity belongs to, the reverse of GetGroupMembers.
		/// </summary>
		DomainEntityInfo[] GetGroupMemberships(UserId entityId);

		#endregion

		bool ValidateSignature(Signature signature);

		LoginSession CreateSession(SessionId sessionId);
		/// <summary>
		/// Unlike CreateSession, this makes a session meant to persist.
		/// </summary>
		LoginSession CreatePersistentSession(SessionId sessionId);
		AccessToken GetAccessToken(SessionId sessionId);

		ServerConnectionInfo ResultsDbConnectionInfo{get;set;}
	}
}
