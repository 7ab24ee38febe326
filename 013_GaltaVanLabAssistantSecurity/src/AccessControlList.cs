/*
 * Holds an access control list as per-entity ACEs, per-entity role entries and a flag for
 * inheriting from the parent. The constructor copies and validates both input arrays, and the
 * public getters hand out copies, so an instance does not change after construction. Only the
 * internal getters expose the stored arrays.
 */
using System.Collections;

namespace GaltaVan.LabAssistant.Security {
	/// <summary>
	/// This class is immutable because of its serializable caracteristics.
	/// </summary>
	[System.Serializable]
	public class AccessControlList {
		/// <summary>
		/// Every instance built from null or empty input shares these arrays, so an empty list
		/// allocates nothing new.
		/// </summary>
		private static readonly ACE[] EmptyEntries = new ACE[0];
		private static readonly RoleEntry[] EmptyRoleEntries = new RoleEntry[0];

		public static readonly AccessControlList Empty = new AccessControlList(EmptyEntries, EmptyRoleEntries, true);
		private bool inheritFromParent;
		private RoleEntry[] roleEntries;
		private ACE[] entries;

		public AccessControlList(ACE[] entries, RoleEntry[] roleEntries, bool inheritFromParent) {

			if(entries != null && entries.Length > 0) {
				this.entries = new ACE[entries.Length];
				for(int i = 0; i < entries.Length; i++) {
					if( entries[i] == null ) throw new System.ArgumentNullException("entries", "ACE may not be null.");
					this.entries[i] = entries[i];
				}
			}
			else
				this.entries = EmptyEntries;

			if(roleEntries != null && roleEntries.Length > 0) {
				this.roleEntries = new RoleEntry[roleEntries.Length];
				for(int i = 0; i < roleEntries.Length; i++) {
					if( roleEntries[i] == null ) throw new System.ArgumentNullException("roleEntries", "RoleEntry may not be null.");
					this.roleEntries[i] = roleEntries[i];
				}
			}
			else
				this.roleEntries = EmptyRoleEntries;

			this.inheritFromParent = inheritFromParent;

			// Check that no user is referenced twice and at the same time 
			// protect against users with both roles and permissions
			Hashtable roleHash = new Hashtable();
			// Example: role entries for users A and A throw on the second A. Roles for A with an
			// ACE for B pass, but an ACE for A throws. Several ACEs for one entity are not checked
			// here.
			for( int i = 0; i < this.roleEntries.Length; i++ ) {
				UserId userId = this.roleEntries[i].EntityId;
				if( roleHash.Contains( userId ) )
					throw new System.InvalidOperationException("Cannot assign more than one role to the same entity.");
				roleHash.Add( userId, null );

			}
			for( int i = 0; i < this.entries.Length; i++ ) {
				if( roleHash.Contains( this.entries[i].EntityId ) )
					throw new System.InvalidOperationException("Cannot assign both a role and an ACE to the same entity.");
			}
		}

		public bool InheritFromParent {
			get {
				return inheritFromParent;
			}
		}

		public ACE[] GetEntries() {
			if(entries.Length <= 0) return entries;
			else return (ACE[])entries.Clone();
		}

		/// <summary>
		/// Returns the stored array itself, without copying, so callers must not change its
		/// elements.
		/// </summary>
		internal ACE[] InternalGetEntries() {
			return entries;
		}

		public RoleEntry[] GetRoleEntries() {
			if(roleEntries.Length <= 0) return roleEntries;
			else return (RoleEntry[])roleEntries.Clone();
		}

		internal RoleEntry[] InternalGetRoleEntries() {
			return roleEntries;
		}
	}
}
