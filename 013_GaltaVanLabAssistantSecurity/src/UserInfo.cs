using System;

namespace GaltaVan.LabAssistant.Security {

	/// <summary>
	/// A <see cref="UserManager"/> operates with two main entity types, namely
	/// users and groups. A user can be an actual user, i.e. a person with
	/// permissions to execute commands in a client, or it can represent
	/// a device entity that is capable of connecting to a client.
	/// </summary>
	/// <remarks>
	///		<para>
	///		In the current version users are represented directly by
	///		Windows domain users. In the future, however, we plan to have
	///		a closer integration with Active Directory to allow users from
	///		other Windows domains access to the system. In addition, it
	///		might become an option to have users that are not represented
	///		by any Windows accounts. When the <see cref="UserManager"/> has
	///		been created it will be possible to implement custom
	///		<see cref="IUserManager"/> implementations.
	///		</para>
	///		<para>
	///		Instances of this type are immutable; properties are only
	///		capable of being read and any changes to a user account must
	///		be performed by calling one of the user management methods
	///		in the <see cref="IUserManager"/> interface, e.g.
	///		<see cref="IUserManager.UpdateUser"/> or
	///		<see cref="IUserManager.SetActive(UserId, bool)"/>.
	///		</para>
	/// </remarks>
	[Serializable]
	public class UserInfo {
		private UserId userId;
		private string loginName;
		private string fullName;
		private bool active;
		private bool lockedOut;
		private string title;
		private string eMail;
		private string description;
		private string location;
		private string streetAddress;
		private string poBox;
		private string city;
		private string state;
		private string postalCode;
		private string country;
		private string phoneNo;
		private string company;
		private string department;
		private ActiveDirectoryStatus activeDirectoryStatus;

		public UserInfo(
			UserId userId,
			string loginName,
			string fullName,
			bool active,
			bool lockedOut,
			string title,
			string eMail,
			string description,
			string location,
			string streetAddress,
			string poBox,
			string city,
			string state,
			string postalCode,
			string country,
			string phoneNo,
			string company,
			string department,
			ActiveDirectoryStatus activeDirectoryStatus) {
			this.userId = userId;
			this.loginName = loginName;
			this.fullName = fullName;
			this.active = active;
			this.lockedOut = lockedOut;
            // Optional text fields are stored as "" instead of null, so GetHashCode can call them
            // without a null check.
            this.title = title != null ? title : "";
            this.eMail = eMail != null ? eMail : "";
            this.description = description != null ? description : "";
            this.location = location != null ? location : "";
            this.streetAddress = streetAddress != null ? streetAddress : "";
            this.poBox = poBox != null ? poBox : "";
            this.city = city != null ? city : "";
            this.state = state != null ? state : "";
            this.postalCode = postalCode != null ? postalCode : "";
            this.country = country != null ? country : "";
            this.phoneNo = phoneNo != null ? phoneNo : "";
            this.company = company != null ? company : "";
            this.department = department != null ? department : "";
            this.activeDirectoryStatus = activeDirectoryStatus;
		}

		/// <summary>
		/// Gets the unique identfier for the user. As this is immutable, it is
		/// only possible to read this property.
		/// </summary>
		public UserId UserId {
			get { return this.userId; }
		}

		/// <summary>
		/// Gets the login name for the user. The login name property cannot
		/// be changed, once the user has been created.
		/// </summary>
		public string LoginName {
			get { return loginName; }
		}

		/// <summary>
		/// Gets the full name of the user. The full name is the name displayed
		/// in administrative tools, e.g. rights administrator.
		/// </summary>
		public string FullName {
			get { return fullName; }
		}

		/// <summary>
		/// Gets a value, indicating whether the accound has been activated,
		/// i.e. if the user is allowed to log in.
		/// </summary>
		public bool Active {
			get { return active; }
		}

		public bool LockedOut {
			get { return lockedOut; }
		}

		public string Title {
			get { return title; }		
		}

		public string EMail {
			get { return eMail; }
		}

		public string Description {
			get { return description; }
		}

		public string Location {
			get { return location; }	
		}

		public string StreetAddress {
			get { return streetAddress; }
		}

		public string PoBox {
			get { return poBox; }
		}

		public string City {
			get { return city; }
		}

		public string State {
			get { return state; }
		}

		public string PostalCode {
			get { return postalCode; }
		}

		public string Country {
			get { return country; }
		}

		public string PhoneNo {
			get { return phoneNo; }
		}

		public string Company {
			get { return company; }
		}

		public string Department {
			get { return department; }
		}

		public ActiveDirectoryStatus ActiveDirectoryStatus {
			get { return activeDirectoryStatus; }
		}

		/// <summary>
		/// The Set methods return a new instance and leave this one unchanged.
		/// </summary>
		public UserInfo SetActive(bool value) {
			return new UserInfo(userId, loginName, fullName, value, lockedOut, title, eMail, description, location, streetAddress, poBox, city, state, postalCode, country, phoneNo, company, department, activeDirectoryStatus);
		}

		public UserInfo SetLockedOut(bool value) {
			return new UserInfo(userId, loginName, fullName, active, value, title, eMail, description, location, streetAddress, poBox, city, state, postalCode, country, phoneNo, company, department, activeDirectoryStatus);
		}

		/// <summary>
		/// Removed from the directory forces the account inactive; other statuses keep the current
		/// Active value.
		/// </summary>
		public UserInfo SetActiveDirectoryStatus(ActiveDirectoryStatus value) {
			bool newActive = active;
			if(value == ActiveDirectoryStatus.Removed)  newActive = false;
			return new UserInfo(userId, loginName, fullName, newActive, lockedOut, title, eMail, description, location, streetAddress, poBox, city, state, postalCode, country, phoneNo, company, department, value);
		}

		/// <summary>
		/// Equality needs the exact same runtime type and the same value in every field.
		/// </summary>
		public override bool Equals(object obj) {
			if(obj != null && obj.GetType() == GetType()) {
				UserInfo userInfo = (UserInfo)obj;
				return userId == userInfo.userId && 
					loginName == userInfo.loginName && 
					fullName == userInfo.fullName && 
					active == userInfo.active && 
					lockedOut == userInfo.lockedOut && 
					title == userInfo.title && 
					eMail == userInfo.eMail &&
					description == userInfo.description && 
					location == userInfo.location && 
					streetAddress == userInfo.streetAddress && 
					poBox == userInfo.poBox && 
					city == userInfo.city && 
					state == userInfo.state && 
					postalCode == userInfo.postalCode && 
					country == userInfo.country && 
					phoneNo == userInfo.phoneNo && 
					company == userInfo.company && 
					department == userInfo.department && 
					activeDirectoryStatus == userInfo.activeDirectoryStatus;
			}
			return false;
		}

		/// <summary>
		/// The sum may overflow; this is harmless in the default unchecked context. loginName and
		/// fullName are not replaced with "", so a null in either throws here.
		/// </summary>
		public override int GetHashCode() {
			return userId.GetHashCode() +
				loginName.GetHashCode() +
				fullName.GetHashCode() +
				active.GetHashCode() +
				lockedOut.GetHashCode() +
				title.GetHashCode() +
				eMail.GetHashCode() +
				description.GetHashCode() +
				location.GetHashCode() +
				streetAddress.GetHashCode() +
				poBox.GetHashCode() +
				city.GetHashCode() +
				state.GetHashCode() +
				postalCode.GetHashCode() +
				country.GetHashCode() +
				phoneNo.GetHashCode() +
				company.GetHashCode() +
				department.GetHashCode() +
				activeDirectoryStatus.GetHashCode();
		}

		public DomainEntityInfo GetDomainEntityInfo() {
			return new DomainEntityInfo(userId, EntityType.User, active, fullName, loginName, eMail, description, location);
		}
	}

	[Serializable]
	public sealed class PasswordOptions {
		private bool mustChange;
		private bool neverExpires;

		public PasswordOptions(bool mustChange, bool neverExpires) {
			this.mustChange = mustChange;
			this.neverExpires = neverExpires;
		}

		public bool MustChange {
			get { return mustChange; }
		}

		public bool NeverExpires {
			get { return neverExpires; }
		}
	}

	
	/// <summary>
	/// Equality and hash use only entityId, so two infos for the same entity are equal even when
	/// their other fields differ.
	/// </summary>
	[Serializable]
	public sealed class DomainEntityInfo {
		private UserId entityId;
		private EntityType entityType;
		private bool active;
		private string name;
		private string accountName;
		private string eMail;
		private string description;
		private string location;

		public static readonly DomainEntityInfo Empty = new DomainEntityInfo(UserId.Empty, EntityType.User,false, "", "", "", "", "");

		public DomainEntityInfo(UserId entityId, EntityType entityType, bool active, string name, string accountName, string eMail, string description, string location) {
			// Name is required; the other strings fall back to "".
			if (name == null) throw new ArgumentException();
			this.entityId = entityId;
			this.entityType = entityType;
			this.active = active;
			this.name = name;
			this.accountName = accountName != null ? accountName : "";
			this.eMail = eMail != null ? eMail : "";
			this.description = description != null ? description : "";
			this.location = location != null ? location : "";
		}

		public UserId EntityId { get { return entityId; } }
		public EntityType EntityType { get { return entityType; } }
		public bool Active { get { return active; } }
		public string Name { get { return name; } }
		public string AccountName { get { return accountName; } }
		public string EMail { get { return eMail; } }
		public string Description { get { return description; } }
		public string Location { get { return location; } }

		public override bool Equals(object obj) {
			DomainEntityInfo info = obj as DomainEntityInfo;
			return info != null && info.entityId == entityId;
		}

		public override int GetHashCode() {
			return entityId.GetHashCode();
		}
	}
}
