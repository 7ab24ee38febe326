using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// Identifies a logon session.
	/// </summary>
	/// <remarks>
	/// This object serves as a glorified string, since it is the only object
	/// created by the user directly. The identifier assigned by the
	/// server is cAsE-sEnSiTiVe.
	/// </remarks>
	[Serializable]
	public struct SessionId
	{
		/// <summary>
		/// Holds the session's Guid; default(SessionId) has an all-zero Guid and equals Empty.
		/// </summary>
		private Guid id;

		/// <summary>
		/// Creates a new <c>SessionId</c> from its string representation.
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
		public SessionId( string idString ) {
			// Sessions restored by string must match the server's form; the Guid parse throws
			// FormatException on bad input.
			this.id = new Guid( idString );
		}

		// Creates a SessionId from a system ID.
		private SessionId( Guid id ) {
			this.id = id;
		}

		/// <summary>
		/// Generates a new random ID.
		/// </summary>
		/// <returns>
		/// The new ID.
		/// </returns>
		/// <remarks>
		/// This value should not be serialized and transported to other
		/// clients, since the ID must be cryptographically strong and the
		/// server needs to use special generation functions to guarantee
		/// this property.
		/// </remarks>
		public static SessionId NewId() {
			// Uses Guid.NewGuid, not a cryptographic generator.
			return new SessionId( Guid.NewGuid() );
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
			// Sessions key the proxy's activeSessions and cachedAccessTokens tables, so Equals and
			// GetHashCode must agree.
			return obj is SessionId && this.id == ( (SessionId) obj ).id;
		}

		/// <summary>
		/// Returns the hash code for this id.
		/// </summary>
		/// <returns>
		/// A 32-bit signed integer hash code.
		/// </returns>
		public override int GetHashCode() {
			return this.id.GetHashCode();
		}

		/// <summary>
		/// Equality.
		/// </summary>
		public static bool operator ==( SessionId id1, SessionId id2 ) {
			return id1.id == id2.id;
		}

		/// <summary>
		/// Inequality.
		/// </summary>
		public static bool operator !=( SessionId id1, SessionId id2 ) {
			return id1.id != id2.id;
		}

		/// <summary>
		/// Special Id representing an empty Id.
		/// </summary>
		/// <remarks>
		/// This id does not represent any object.
		/// </remarks>
		public static readonly SessionId Empty = default( SessionId );
	}
}
