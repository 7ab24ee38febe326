/*
 * Wraps a Guid in its own value type so server ids are kept apart from other Guid-based ids;
 * parsing, string form, equality and hashing all defer to the wrapped Guid, so ids built from the
 * same Guid compare equal and hash alike.
 */
using System;

namespace GaltaVan.LabAssistant.Security {
    /// <summary>
    /// Unique identifier of a Lab Assistant server.
    /// </summary>
    [Serializable]
    public struct ServerId {
        private Guid id;

        /// <summary>
        /// Throws FormatException when idString is not a valid Guid string, as Guid(string) does.
        /// </summary>
        public ServerId( string idString ) {
            this.id = new Guid( idString );
        }

        public ServerId( Guid id ) {
            this.id = id;
        }

        public static ServerId NewId() {
            return new ServerId( Guid.NewGuid() );
        }

        public Guid ToGuid() {
            return this.id;
        }

        public override string ToString() {
            return this.id.ToString();
        }

        /// <summary>
        /// Returns false for anything that is not a ServerId, including a boxed Guid holding the
        /// same value.
        /// </summary>
        public override bool Equals( object obj ) {
            return obj is ServerId && this.id == ( (ServerId)obj ).id;
        }

        public override int GetHashCode() {
            return this.id.GetHashCode();
        }

        public static bool operator ==( ServerId id1, ServerId id2 ) {
            return id1.id == id2.id;
        }

        public static bool operator !=( ServerId id1, ServerId id2 ) {
            return id1.id != id2.id;
        }

        /// <summary>
        /// Equals default(ServerId), since new Guid() and an unset field hold the same value.
        /// </summary>
        public static readonly ServerId Empty = new ServerId( new Guid() );
    }
}
