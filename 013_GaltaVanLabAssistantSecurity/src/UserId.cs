using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The ID of a user.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This type is a wrapper around a <see cref="System.Guid">System.Guid</see>, and 
	/// the constructors are exact duplicates of the corresponding <see cref="System.Guid">System.Guid</see>
	/// ones.
	/// </para>
	/// <para>
	/// It would be simpler to simply use <see cref="System.Guid">System.Guid</see> as an 
	/// ID, but there is some risk of confusion because the ID:s should normally not be 
	/// manipulated directly.
	/// </para>
	/// <para>
	/// Clients retrieve an specific user instance using a user ID obtainted by one of the following means:
	///		<list type="bullet">
	///			<item>
	///				<description>
	///				By calling <see cref="GaltaVan.LabAssistant.Framework.DomainEntityInfo.Id">DomainEntityInfo.Id</see> for a user
	///				stored in <see cref="GaltaVan.LabAssistant.Framework.DomainEntityInfo">DomainEntityInfo</see>.
	///				</description>
	///			</item>
	///		</list>
	/// </para>
	/// </remarks>
	[Serializable]
	public struct UserId {
		/// <summary>
		/// The Guid is the only state; UserId.Empty is the default value and is what the proxy
		/// returns after a failed AddGroup.
		/// </summary>
		private Guid id;

		/// <summary>
		/// Creates a new <c>UserId</c> from its string representation.
		/// </summary>
		/// <param name="idString">
		/// The string form.
		/// </param>
		/// <exception cref="System.FormatException">
		/// The <paramref name="idString"/> is not valid.
		/// </exception>
		/// <remarks>
		/// This constructor is exactly equivalent to <see cref="Guid.Guid(string)"/>.
		/// </remarks>
		public UserId( string idString ) {
			this.id = new Guid( idString );
		}

		/// <summary>
		/// Creates a new <c>UserId</c> from its binary representation.
		/// </summary>
		/// <param name="idBytes">
		/// 16-element byte array containing the id.
		/// </param>
		/// <exception cref="System.ArgumentException">
		/// <paramref name="idBytes"/> is not exactly 16 bytes long.
		/// </exception>
		/// <remarks>
		/// This constructor is exactly equivalent to <see cref="Guid.Guid(byte[])"/>.
		/// </remarks>
		public UserId( byte[] idBytes ) {
			// Throws ArgumentException unless the array is exactly 16 bytes long.
			this.id = new Guid( idBytes );
		}

		/// <summary>
		/// Creates an id from a system ID.
		/// </summary>
		/// <param name="id">
		/// The system ID.
		/// </param>
		public UserId( System.Guid id ) {
			this.id = id;
		}

		/// <summary>
		/// Generates a new ID.
		/// </summary>
		/// <returns>
		/// The new ID.
		/// </returns>
		public static UserId NewId() {
			return new UserId( Guid.NewGuid() );
		}

		/// <summary>
		/// Returns the binary representation of the ID.
		/// </summary>
		/// <returns>
		/// The 16 byte representation.
		/// </returns>
		public byte[] ToByteArray() {
			return this.id.ToByteArray();
		}

		/// <summary>
		/// Returns the underlying System.Guid of this ID.
		/// </summary>
		public Guid ToGuid() {
			return this.id;
		}

		/// <summary>
		/// Returns a string representation of this id.
		/// </summary>
		/// <returns>
		/// The string representation.
		/// </returns>
		public override string ToString() {
			return this.id.ToString();
		}

		/// <summary>
		/// Returns a value indicating whether this instance is equal to a specified object.
		/// </summary>
		public override bool Equals( object obj ) {
			// Only another UserId with the same Guid is equal; the proxy caches user and entity
			// infos keyed by UserId.
			return obj is UserId && this.id == ( (UserId) obj ).id;
		}

		/// <summary>
		/// Returns the hash code for this id.
		/// </summary>
		/// <returns>
		/// A 32-bit signed integer hash code.
		/// </returns>
		public override int GetHashCode() {
			// Must stay consistent with Equals because UserId keys the TimedCache lookups.
			return this.id.GetHashCode();
		}

		/// <summary>
		/// Equality.
		/// </summary>
		public static bool operator ==( UserId id1, UserId id2 ) {
			return id1.id == id2.id;
		}

		/// <summary>
		/// Inequality.
		/// </summary>
		public static bool operator !=( UserId id1, UserId id2 ) {
			return id1.id != id2.id;
		}

		/// <summary>
		/// Special Id representing an empty Id.
		/// </summary>
		/// <remarks>
		/// This id does not represent any object.
		/// </remarks>
		public static readonly UserId Empty = default( UserId );
	}
}
