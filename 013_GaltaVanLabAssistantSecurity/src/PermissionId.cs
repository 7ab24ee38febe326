using System;
using GaltaVan.Data;

namespace GaltaVan.LabAssistant.Security {
    /// <summary>
    /// Identifies a specific permission type.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Clients retrieve an instance of this class by indexing the 
    /// <see cref="GaltaVan.LabAssistant.Framework.ISecurityManager"> ISecurityManager</see> with the name of 
    /// the permission constant, or by indirectly obtaining it using an existing
    /// permission id.
    /// </para>
    /// </remarks>
    [Serializable]
    public struct PermissionId {
        /// <summary>
        /// Only the Guid is stored, so a default PermissionId equals Empty.
        /// </summary>
        private Guid id;

        /// <summary>
        /// Creates a new <c>PermissionId</c> from its string representation.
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
        public PermissionId( string idString ) {
            this.id = new Guid( idString );
        }

        /// <summary>
        /// Creates a new <c>Permission</c> from its binary representation.
        /// </summary>
        /// <param name="data">
        /// The array containing the bytes of the id.
        /// </param>
        /// <exception cref="System.ArgumentException">
        /// <paramref name="data"/> is not exactly 16 bytes long.
        /// </exception>
        /// <remarks>
        /// This constructor is exactly equivalent to <see cref="Guid.Guid(byte[])"/>.
        /// </remarks>
        public PermissionId( byte[] data ) {
            this.id = new Guid( data );
        }

        // Creates a PermissionId from a system GUID.
        private PermissionId( Guid id ) {
            // Private so that callers must go through the string or byte forms; only Empty uses it
            // here.
            this.id = id;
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
            // Equality requires the same wrapper type; the same Guid wrapped as another ID type
            // does not compare equal.
            return obj is PermissionId && this.id == ( (PermissionId)obj ).id;
        }

        /// <summary>
        /// Returns the hash code for this id.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode() {
            // Consistent with Equals, so PermissionId can key hashed collections.
            return this.id.GetHashCode();
        }

        /// <summary>
        /// Equality.
        /// </summary>
        public static bool operator ==( PermissionId id1, PermissionId id2 ) {
            return id1.id == id2.id;
        }

        /// <summary>
        /// Inequality.
        /// </summary>
        public static bool operator !=( PermissionId id1, PermissionId id2 ) {
            return id1.id != id2.id;
        }

        /// <summary>
        /// Special Id representing an empty Id.
        /// </summary>
        /// <remarks>
        /// This id does not represent any object.
        /// </remarks>
        public static readonly PermissionId Empty = new PermissionId( Guid.Empty );
    }
}
