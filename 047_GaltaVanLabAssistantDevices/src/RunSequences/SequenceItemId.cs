using System;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    /// <summary>
    /// Sequence item id, used for run sequence items types such as conditions and actions.
    /// </summary>
    [Serializable]
    public struct SequenceItemId : IEquatable<SequenceItemId> {
        /// <summary>
        /// An empty instance id that does not correspond to any instance.
        /// </summary>
        public static readonly SequenceItemId Empty = new SequenceItemId( Guid.Empty );

        /// <summary>
        /// The Guid is the whole identity; Equals, the operators and GetHashCode all compare only
        /// this field.
        /// </summary>
        private Guid id;

        /// <summary>
        /// Constructor that takes a string id.
        /// </summary>
        /// <param name="idString">A string that can be converted to a Guid.</param>
        public SequenceItemId( string idString ) {
            // Throws if the string cannot be parsed as a Guid; the round trip with ToString gives
            // the same id back.
            id = new Guid( idString );
        }

        /// <summary>
        /// Constructor that takes a Guid id
        /// </summary>
        private SequenceItemId( Guid id ) {
            this.id = id;
        }

        /// <summary>
        /// Creates a new item id with a random value.
        /// </summary>
        public static SequenceItemId NewId() {
            return new SequenceItemId( Guid.NewGuid() );
        }

        /// <summary>
        /// Returns a string representation of this id that can be used when initialiing a new instance.
        /// </summary>
        public override String ToString() {
            return id.ToString();
        }

        /// <summary>
        /// An equals method.
        /// </summary>
        public override bool Equals( object obj ) {
            // A boxed value of any other type, or null, compares unequal.
            return ( obj is SequenceItemId ) && ( id == ( (SequenceItemId)obj ).id );
        }

        /// <summary>
        /// Returns the hashcode.
        /// </summary>
        public override int GetHashCode() {
            return id.GetHashCode();
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        public static bool operator ==( SequenceItemId id1, SequenceItemId id2 ) {
            return id1.id == id2.id;
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        public static bool operator !=( SequenceItemId id1, SequenceItemId id2 ) {
            return id1.id != id2.id;
        }

        #region IEquatable<SequenceItemId> Members

        /// <summary>
        /// An equals method
        /// </summary>
        public bool Equals( SequenceItemId other ) {
            return other.id == this.id;
        }

        #endregion
    }
}
