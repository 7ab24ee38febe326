/*
 * Holds an ordered list of flow profile entries for calorimetry flow control and reports every
 * change through Cleared, ElementAdded, ElementRemoved and ElementSet, all raised by the nested
 * EntriesCollection. A profile can be built from entries, from another profile or from a
 * VectorValue data set, and is written back with ToDataSet or UpdateDataSet under the lock on
 * SyncRoot. Merge edits a destination profile in place to match a source, refusing changes to
 * entries that a running FlowProfileIterator has already reached.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;



namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	[Serializable]
	public class FlowProfile : ISerializable, ICloneable
	{
		public event EventHandler Cleared;

		public event ElementEventHandler ElementAdded;

		public event ElementEventHandler ElementRemoved;

		public event ElementSetEventHandler ElementSet;

		private EntriesCollection m_entries;
		private object m_syncRoot;

        public FlowProfile()
        {
            // The profile locks on itself until SetSyncRoot swaps in a shared lock object;
            // SetSyncRoot relies on this default to detect a second call.
            m_syncRoot = this;
            m_entries = new EntriesCollection(this);
        }

        /// <summary>
        /// Only the entry list is restored; the lock returns to the profile itself and event
        /// subscribers are not carried over.
        /// </summary>
        private FlowProfile(SerializationInfo si, StreamingContext context)
		{
            m_entries = (EntriesCollection)si.GetValue("entries", typeof(EntriesCollection));
            m_syncRoot = this;
        }

        public FlowProfile(Value value)
		{
			if(value == null)
				throw new ArgumentNullException("Cannot create a temperature profile from a null value");
			
			// Any failure, including a value that is not a VectorValue or an element
			// FlowProfileEntry rejects, is rethrown as DataSetException with the cause attached.
			try
			{
                m_entries = new EntriesCollection(this);
                VectorValue vector = (VectorValue)value;
				foreach(Value v in vector)
					m_entries.Add(new FlowProfileEntry(v));
			}
			catch (Exception e)
			{
				throw new DataSetException("Illegal value supplied, it must have been created using TemperatureProfile.ToDataSet.", e);
			}

			m_syncRoot = this;
		}

        public FlowProfile(FlowProfileEntry[] entries)
		{
			m_entries = new EntriesCollection(this);
			foreach(FlowProfileEntry entry in entries)
				m_entries.Add(entry);
			m_syncRoot = this;
		}


        private FlowProfile(FlowProfile other)
		{
			// A fresh collection owned by the copy receives the other profile's entries, so the
			// insert hooks run again and the copy starts with no subscribers.
			m_entries = new EntriesCollection(this);
			foreach(FlowProfileEntry entry in other.m_entries)
				m_entries.Add(entry);
			m_syncRoot = this;
		}

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("entries", m_entries);
        }

        internal void SetSyncRoot(object syncRoot)
		{
			if(m_syncRoot != this)
				throw new InvalidOperationException("Cannot set SyncRoot twice in TemperatureProfile.");
			if(syncRoot == null)
				throw new ArgumentNullException("Cannot supply a null value for syncRoot");
			this.m_syncRoot = syncRoot;
		}

		internal object SyncRoot
		{
			get
			{
				return m_syncRoot;
			}
		}

		public object Clone()
		{
			return new FlowProfile(this);
		}

        /// <summary>
        /// Walks both lists in step. On a mismatch it treats the pair as a deletion when the next
        /// destination entry equals the source entry, as an insertion when the destination entry
        /// equals the next source entry, and otherwise as a replacement. For example, with dest
        /// A,B,C and src A,C, B differs at index 1 and dest[2] is C, so B is removed, leaving A,C
        /// and returning true. Entries changed before an exception is thrown stay changed.
        /// </summary>
        public static bool Merge(FlowProfile dest, FlowProfile src, FlowProfileIterator profileIterator)
		{
			if(profileIterator != null && profileIterator.IsEnded)
				throw new InvalidOperationException("Cannot change a temperature profile with an ended iterator.");

			bool changeFound = false;

			int srcIndex = 0;
			int destIndex = 0;
			while(srcIndex < src.Entries.Count && destIndex < dest.Entries.Count)
			{
				FlowProfileEntry srcEntry = src.Entries[srcIndex];
				FlowProfileEntry destEntry = dest.Entries[destIndex];

				if(! srcEntry.Equals(destEntry))
				{
					changeFound = true;
					bool done = false;
					if(destIndex + 1 < dest.Entries.Count)
					{	
						if(dest.Entries[destIndex + 1].Equals(srcEntry))
						{
							// Edits at or before the iterator's current index are refused once it
							// has started.
							if(profileIterator != null && profileIterator.IsStarted && profileIterator.CurrentIndex >= destIndex)
								throw new InvalidOperationException("The supplied profile has changed entries that have been reached by the iterator");

							dest.Entries.RemoveAt(destIndex);
							done = true;
						}
					}

					if(! done)
					{
						if(srcIndex + 1 < src.Entries.Count)
						{
							if(destEntry.Equals(src.Entries[srcIndex + 1]))
							{
								if(profileIterator != null && profileIterator.IsStarted && profileIterator.CurrentIndex >= destIndex)
									throw new InvalidOperationException("The supplied profile has changed entries that have been reached by the iterator");
							
								dest.Entries.Insert(destIndex, srcEntry);
								done = true;
							}
						}
					}

					if(! done)
					{
						bool ok = true;
						if(profileIterator != null && profileIterator.IsStarted)
						{
							// The current entry may be replaced only if its RH, scan duration and
							// scan rate values and their flags match; entries ahead of the
							// iterator may be replaced freely.
							if(profileIterator.CurrentIndex == destIndex)
							{
								if(srcEntry.HasRH != destEntry.HasRH || srcEntry.UseInitialRH != destEntry.UseInitialRH || srcEntry.HasRH && srcEntry.RH != destEntry.RH)
									ok = false;
								if(srcEntry.HasScanDuration != destEntry.HasScanDuration || srcEntry.UseFastestScanRate != destEntry.UseFastestScanRate || srcEntry.HasScanDuration && srcEntry.ScanDuration != destEntry.ScanDuration)
									ok = false;
								if(srcEntry.HasScanRate != destEntry.HasScanRate || srcEntry.UseShortestScanDuration != destEntry.UseShortestScanDuration || srcEntry.HasScanRate && srcEntry.ScanRate != destEntry.ScanRate)
									ok = false;
							}
							else
								ok = profileIterator.CurrentIndex < destIndex;
						}

						if(! ok)
							throw new InvalidOperationException("The supplied profile has changed entries that have been reached by the iterator");

						dest.Entries[destIndex] = srcEntry;
					}
				}

				++srcIndex;
				++destIndex;
			}

			// A longer source is appended; a longer destination is trimmed to the source length.
			if(srcIndex < src.Entries.Count)
			{
				changeFound = true;
				while(srcIndex < src.Entries.Count)
					dest.Entries.Add(src.Entries[srcIndex++]);
			}
			else if(destIndex < dest.Entries.Count)
			{
				changeFound = true;

				// Check first
				if(profileIterator != null && profileIterator.IsStarted && profileIterator.CurrentIndex >= destIndex)
					throw new InvalidOperationException("The supplied profile has changed entries that have been reached by the iterator");

				// A do-while is fine because the branch condition guarantees at least one entry to
				// remove.
				do
					dest.Entries.RemoveAt(destIndex);
				while(destIndex < dest.Entries.Count);
			}

			return changeFound;
		}

		public EntriesCollection Entries
		{
			get
			{
				return m_entries;
			}
		}

		public DoubleEx InitialRH
		{
			get
			{
				lock(SyncRoot)
				{
                    // Undefined when the list is empty or when the first entry defers to the
                    // initial RH; otherwise the first entry's RH.
                    if (m_entries.Count > 0)
                        return m_entries[0].UseInitialRH ? DoubleEx.Undefined : (double)m_entries[0].RH;
                    
                    return DoubleEx.Undefined;
				}
			}
		}

		public Value ToDataSet()
		{
			lock(SyncRoot)
			{
				VectorValue v = new VectorValue();

				for(int i = 0; i < m_entries.Count; ++i)
				{
					FlowProfileEntry entry = m_entries[i];
					v.Add(entry.ToDataSet());
				}
				return v;
			}
		}

		/// <summary>
		/// Refills the caller's vector in place, so an object obtained from ToDataSet can be kept
		/// and refreshed.
		/// </summary>
		public void UpdateDataSet(Value data)
		{
			lock(SyncRoot)
			{
				if(! (data is VectorValue))
					throw new ArgumentException("The supplied data has not been retrieved using ToDataSet");

				VectorValue vector = (VectorValue)data;

				vector.Clear();
				for(int i = 0; i < m_entries.Count; ++i)
				{
					FlowProfileEntry entry = m_entries[i];
					vector.Add(entry.ToDataSet());
				}
			}
		}

		[Serializable]
		public class EntriesCollection : CollectionBase
		{
            /// <summary>
            /// Lets the collection raise the profile's events, which are sent with the collection,
            /// not the profile, as sender.
            /// </summary>
            internal FlowProfile owner;

            internal EntriesCollection(FlowProfile owner)
			{
                this.owner = owner;
			}
			public void Add(FlowProfileEntry entry)
			{
				((IList) this).Add(entry);
			}

            public void Remove(FlowProfileEntry entry)
			{
				((IList) this).Remove(entry);
			}

			public void Insert(int index, FlowProfileEntry entry)
			{
				((IList) this).Insert(index, entry);
			}

			public FlowProfileEntry this[int index]
			{
				get
				{
					return (FlowProfileEntry) InnerList[index];
				}
				set
				{
					((IList)this)[index]=value;
				}
			}

			protected override void OnValidate(Object obj)
			{
				if (!(obj is FlowProfileEntry))
					throw new ArgumentException("Can only add TemperatureProfileEntries to a TemperatureProfile");
			}

			protected override void OnClearComplete()
			{
				if(owner.Cleared != null)
					owner.Cleared(this, EventArgs.Empty);
			}

			protected override void OnRemove(int index, object value)
			{
			}

			protected override void OnRemoveComplete(int index, object value)
			{
				if(owner.ElementRemoved != null)
					owner.ElementRemoved(this, new GaltaVan.Util.ElementEventArgs(index, value));
			}

			protected override void OnInsert(int index, object value)
			{
				// Runs for Add and Insert: the entry at index 0 loses its scan data and every
				// inserted entry is made read-only. Replacing through the indexer goes through
				// OnSet instead, so these steps are not applied there.
				FlowProfileEntry e = (FlowProfileEntry)value;
				if(index == 0 && e.HasScanData)
					e.HasScanData = false;
				e.SetReadOnly(true);
			}

			protected override void OnInsertComplete(int index, object value)
			{
				if(owner.ElementAdded != null)
					owner.ElementAdded(this, new GaltaVan.Util.ElementEventArgs(index, value));
			}

			protected override void OnSetComplete(int index, object oldValue, object newValue)
			{
				if(owner.ElementSet != null)
					owner.ElementSet(this, new GaltaVan.Util.ElementSetEventArgs(index, oldValue, newValue));
			}

			/// <summary>
			/// Gets the number of elements in the profile of type Complete.
			/// </summary>
			public int CompleteCount
			{
				get
				{
					int count = 0;
					// Counts by scanning all entries, so the cost grows with the list.
					for(int i = 0; i < Count; ++i)
					{
						FlowProfileEntry entry = this[i];
						if(entry.IsComplete)
							++count;
					}
					return count;
				}
			}
		}

        /// <summary>
        /// Public defaults; nothing in this class reads them.
        /// </summary>
        public const double DefaultFlow = 0;
        public const double DefaultIsothermalDuration = 3600;
        public const double DefaultScanDuration = 3600;
        public const double DefaultFastestScanRate = 100;
    }
}
