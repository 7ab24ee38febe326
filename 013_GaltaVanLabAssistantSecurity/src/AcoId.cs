using System;

namespace GaltaVan.LabAssistant.Security {
    /// <summary>
    /// The ID of an aco.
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
    /// Clients retrieve an specific aco instance using a aco ID obtainted through one of the following means:
    ///		<list type="bullet">
    ///			<item>
    ///				<description>By calling <see cref="GaltaVan.Data.IAco.Id">IAco.Id</see> property for an existing
    ///				domain.
    ///				</description>
    ///			</item>
    ///			<item>
    ///				<description>
    ///				By calling <see cref="GaltaVan.LabAssistant.Framework.IDomainEntityInfo.Id">DomainEntityInfo.Id</see> for an user or group
    ///				stored in the <see cref="GaltaVan.LabAssistant.Framework.DomainEntityInfo">DomainEntityInfo</see>.
    ///				</description>
    ///			</item>
    ///		</list>
    /// </para>
    /// </remarks>
    [Serializable]
    public struct AcoId {
        /// <summary>
        /// The wrapped Guid is the whole state, so equality, hashing and every conversion delegate
        /// to it; a default-constructed AcoId equals Empty.
        /// </summary>
        private System.Guid id;

        /// <summary>
        /// Creates a new <c>AcoId</c> from its string representation.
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
        public AcoId( string idString ) {
            // Accepts any format Guid(string) accepts, so ToString may not reproduce the exact
            // input text.
            this.id = new Guid( idString );
        }

        /// <summary>
        /// Creates a new <c>AcoId</c> from its binary representation.
        /// </summary>
        /// <param name="value">
        /// The array containing the bytes of the id.
        /// </param>
        /// <exception cref="System.ArgumentException">
        /// <paramref name="value"/> is not exactly 16 bytes long.
        /// </exception>
        /// <remarks>
        /// This constructor is exactly equivalent to <see cref="Guid.Guid(byte[])"/>.
        /// </remarks>
        public AcoId( byte[] value ) {
            // The byte order is the one Guid.ToByteArray uses, so ToByteArray output round-trips
            // through this constructor.
            this.id = new Guid( value );
        }

        /// <summary>
        /// Creates an id from a system ID.
        /// </summary>
        /// <param name="id">
        /// The system ID.
        /// </param>
        public AcoId( Guid id ) {
            this.id = id;
        }

        /// <summary>
        /// Generates a new random ID.
        /// </summary>
        /// <returns>
        /// The new ID.
        /// </returns>
        /// <remarks>
        /// For serialization purposes it might be easier to create a new Guid using the 
        /// static <see cref="System.Guid.NewGuid">Guid.NewGuid</see> method and use it to 
        /// create an AcoId using the <see cref="AcoId(System.Guid)">constructor</see>.
        /// </remarks>
        public static AcoId NewId() {
            return new AcoId( Guid.NewGuid() );
        }

        /// <summary>
        /// Gets a System.Guid equivalent of this id.
        /// </summary>
        /// <returns>
        /// A System.Guid equivalent.
        /// </returns>
        public Guid ToGuid() {
            return this.id;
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
            // A boxed PermissionId or UserId holding the same Guid is not equal, because the type
            // test comes first.
            return obj is AcoId && this.id == ( (AcoId)obj ).id;
        }

        /// <summary>
        /// Returns the hash code for this id.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode() {
            // Hashing matches equality, so AcoId works as a Hashtable or dictionary key.
            return this.id.GetHashCode();
        }

        /// <summary>
        /// Equality.
        /// </summary>
        public static bool operator ==( AcoId id1, AcoId id2 ) {
            return id1.id == id2.id;
        }

        /// <summary>
        /// Inequality.
        /// </summary>
        public static bool operator !=( AcoId id1, AcoId id2 ) {
            return id1.id != id2.id;
        }

        /// <summary>
        /// Special Id representing an empty Id.
        /// </summary>
        /// <remarks>
        /// This id does not represent any object.
        /// </remarks>
        public static readonly AcoId Empty = new AcoId( Guid.Empty );
    }
}
