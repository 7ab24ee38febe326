namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    using System;

    /// <summary>
    /// This class defines a position in a nested sequence of sequences. It can contain zero or more levels, depending
    /// on the type of sequence. For example a device sequence only has a one level sequence cursor (indices into the
    /// collection of members in the sequence) a multimethod sequence has two levels, etc.
    /// </summary>
    [Serializable]
    public sealed class SequenceCursor : IEquatable<SequenceCursor>
    {
        private int[] m_repeatCounts;
        private int[] m_positions;
        private bool m_endReached;

        /// <summary>
        /// The arrays are stored without a copy, so the caller must not change them afterwards.
        /// Both arrays must have the same length, one entry per nesting level.
        /// </summary>
        internal SequenceCursor(int[] positions, int[] repeatCounts, bool endReached)
        {
            if (positions == null)
            {
                throw new ArgumentNullException("positions");
            }

            if (repeatCounts == null)
            {
                throw new ArgumentNullException("repeatCounts");
            }

            if (repeatCounts.Length != positions.Length)
            {
                throw new ArgumentException("repeatCounts must be the same length as positions");
            }

            m_positions = positions;
            m_repeatCounts = repeatCounts;
            m_endReached = endReached;
        }

        /// <summary>
        /// Retrieves the current sequence positions, starting with the top-most sequence.
        /// </summary>
        /// <returns>The positions to ask for</returns>
        public int[] GetPositions()
        {
            // A copy is returned so that callers cannot change the cursor, which keeps its hash
            // code stable.
            return (int[])m_positions.Clone();
        }

        /// <summary>
        /// Retrieves the current sequence repeat counts, starting with the top-most sequence.
        /// </summary>
        public int[] GetRepeatCounts()
        {
            return (int[])m_repeatCounts.Clone();
        }

        /// <summary>
        /// Gets if the end of the sequence has been reached.
        /// </summary>
        public bool EndReached
        {
            get { return m_endReached; }
        }

        /// <summary>
        /// EndReached takes no part in equality or hashing, so two cursors that differ only in that
        /// flag are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            SequenceCursor other = obj as SequenceCursor;
            return other != null && this.Equals(other);
        }

        /// <summary>
        /// Level offsets make the hash depend on depth. For example positions {1,2} with repeats
        /// {0,0} give (1+0)+(2+10)+(0+0)+(0+100)=113. Overflow wraps unchecked by default.
        /// </summary>
        public override int GetHashCode()
        {
            int sum = 0;
            for (int i = 0; i < m_positions.Length; i++)
            {
                // Take nesting into account
                sum += m_positions[i] + (i * 10);
            }
            for (int i = 0; i < m_repeatCounts.Length; i++)
            {
                // Take nesting into account
                sum += m_repeatCounts[i] * 23 + (i * 100);
            }
            return sum;
        }

        /// <summary>
        /// Compares two sequence cursors.
        /// </summary>
        /// <param name="other">Sequence cursor to compare against.</param>
        /// <returns>True if the cursors are equal, false otherwise.</returns>
        public bool Equals(SequenceCursor other)
        {
            // A null argument throws NullReferenceException here.
            if (m_positions.Length == other.m_positions.Length && m_repeatCounts.Length == other.m_repeatCounts.Length)
            {
                for (int i = 0; i < m_positions.Length; i++)
                {
                    if (m_positions[i] != other.m_positions[i])
                    {
                        return false;
                    }
                }

                for (int i = 0; i < m_repeatCounts.Length; i++)
                {
                    if (m_repeatCounts[i] != other.m_repeatCounts[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
    }
}
