namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal
{
    using System;
    using System.Collections;
    using System.Runtime.Serialization;
    using GaltaVan.DataSets;
    using GaltaVan.Util;

    /// <summary>
    /// A temperature profile describes the desired temperature profile for
    /// a non-isothermal calorimetry experiment. The temperature profile consists
    /// of a number of temperature profile entries.
    /// </summary>
    [Serializable]
    public class TemperatureProfile : ISerializable, ICloneable
    {
        #region Serializable temperature profile entries collection class
        /// <summary>
        /// Class describing a collection of temperature profile entries.
        /// Extends the CollectionBase class to support basic collection manipulation
        /// and firing of events.
        /// </summary>
        [Serializable]
        public class EntriesCollection : CollectionBase
        {
            #region Data members and constructors
            
            /// <summary>
            /// The owner is needed so collection changes can raise the profile's events.
            /// </summary>
            internal EntriesCollection(TemperatureProfile owner)
            {
                this.owner = owner;
            }
            
            internal TemperatureProfile owner;
            #endregion
            #region Public methods
            /// <summary>
            /// Appends a temperature profile entry to the collection.
            /// </summary>
            /// <remarks>
            /// Parameter should be casted to a TemperatureProfileEntry.
            /// </remarks> 
            public void Add(TemperatureProfileEntry entry)
            {
                ((IList)this).Add(entry);
            }

            /// <summary>
            /// Removes a temperature profile entry from the collection.
            /// </summary>
            /// <remarks>
            /// Parameter should be casted to a TemperatureProfileEntry.
            /// </remarks> 
            public void Remove(TemperatureProfileEntry entry)
            {
                ((IList)this).Remove(entry);
            }

            /// <summary>
            /// Inserts a temperature profile entry into the specified index in the collection.
            /// </summary>
            /// <remarks>
            /// Parameter <paramref name="entry" /> should be casted to a TemperatureProfileEntry.
            /// </remarks> 
            public void Insert(int index, TemperatureProfileEntry entry)
            {
                ((IList)this).Insert(index, entry);
            }
            #endregion
            #region Properties
            /// <summary>
            /// Indexer to support array access for the Entries collection
            /// </summary>
            public TemperatureProfileEntry this[int index]
            {
                // Reads go straight to InnerList; writes go through IList so OnValidate, OnSet and
                // the events run.
                get { return (TemperatureProfileEntry)InnerList[index]; }
                set { ((IList)this)[index] = value; }
            }
            #endregion
            #region Custom and overridden methods
            /// <summary>
            /// Tests the validity of the items added to the collection.
            /// Only TemperatureProfileEntries is allowed.
            /// </summary>
            /// <param name="obj">The object to add to the list</param>
            /// <exception cref="System.ArgumentException">
            /// Thrown if the object is not a TemperatureProfileEntry.
            /// </exception> 
            protected override void OnValidate(Object obj)
            {
                // Guards the untyped IList routes through CollectionBase, which bypass the typed
                // Add and Insert.
                if (!(obj is TemperatureProfileEntry))
                    throw new ArgumentException("Can only add TemperatureProfileEntries to a " +
                        "TemperatureProfile");
            }
            #endregion
            #region Events
            /// <summary>
            /// Called after the list has been cleared.
            /// Fires the "Cleared" event.
            /// </summary>
            protected override void OnClearComplete()
            {
                // These handlers are raised on the caller's thread with no lock taken by the
                // collection.
                if (owner.clearedEvent != null)
                    owner.clearedEvent(this, EventArgs.Empty);
            }
            
            /// <summary>
            /// Called before an item is removed from the list.
            /// </summary>
            protected override void OnRemove(int index, object value)
            {
            }

            /// <summary>
            /// Called after an item is removed from the list.
            /// Fires the ElementRemoved event.
            /// </summary>
            protected override void OnRemoveComplete(int index, object value)
            {
                if (owner.elementRemoved != null)
                    owner.elementRemoved(this, new ElementEventArgs(index, value));
            }
            
            /// <summary>
            /// Called for each inserted entry.
            /// Sets the HasScanData property to false for the
            /// first entry, and marks the entry as read-only.
            /// </summary>
            protected override void OnInsert(int index, object value)
            {
                // Runs for Add and Insert but not for the indexer set, so replacing entry 0 keeps
                // its scan data.
                TemperatureProfileEntry entry = (TemperatureProfileEntry)value;
                // The first entry has nothing before it to scan from, so its scan data is switched
                // off.
                if (index == 0 && entry.HasScanData)
                    entry.HasScanData = false;
                
                // Entries become read-only once they are in a profile, so Merge must replace an
                // entry rather than edit it.
                entry.SetReadOnly(true);
            }
            
            /// <summary>
            /// Called after an entry has been inserted.
            /// Fires the ElementAdded event.
            /// </summary>
            protected override void OnInsertComplete(int index, object value)
            {
                if (owner.elementAdded != null)
                    owner.elementAdded(this, new ElementEventArgs(index, value));
            }

            /// <summary>
            /// Called after a temperature profile entry has been altered.
            /// Fires the ElementSet event.
            /// </summary>
            protected override void OnSetComplete(int index, object oldValue, object newValue)
            {
                if (owner.elementSet != null)
                    owner.elementSet(this, new ElementSetEventArgs(index, oldValue, newValue));
            }
            #endregion
            #region Queries
            /// <summary>
            /// Retrieves the number of complete entries in the list.
            /// </summary>
            public int CompleteCount
            {
                get
                {
                    int count = 0;
                    // Counts only; incomplete entries stay in the list until Start or Next removes
                    // them.
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].IsComplete)
                            count++;
                    }
                    return count;
                }
            }
            #endregion
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Creates a new instance of the TemperatureProfile class, with no entries.
        /// </summary>
        public TemperatureProfile()
        {
            // A profile is its own lock until SetSyncRoot hands it a shared one.
            syncRoot = this;
            entries = new EntriesCollection(this);
        }

        /// <summary>
        /// Creates a new instance of the TemperatureProfile class, with the
        /// specified entries.
        /// </summary>
        /// <param name="entries">
        /// An array of the entries that will initially be added to the temperature profile.
        /// </param>
        public TemperatureProfile(TemperatureProfileEntry[] entries)
        {
            this.entries = new EntriesCollection(this);
            // A null array throws NullReferenceException here, before any entry is added.
            foreach (TemperatureProfileEntry entry in entries)
                this.entries.Add(entry);
            
            syncRoot = this;
        }
        
        /// <summary>
        /// Private copy contructor
        /// </summary>
        private TemperatureProfile(TemperatureProfile other)
        {
            // A shallow copy: both profiles hold the same read-only entry objects, and the clone
            // gets its own lock and no handlers.
            entries = new EntriesCollection(this);
            foreach (TemperatureProfileEntry entry in other.entries)
                entries.Add(entry);
            
            syncRoot = this;
        }

        #region Serialization
        
        /// <summary>
        /// Private serialization constructor
        /// </summary>
        private TemperatureProfile(SerializationInfo si, StreamingContext context)
        {
            // Handlers and the shared sync root are not serialized; a deserialized profile locks
            // on itself.
            entries = (EntriesCollection)si.GetValue("entries", typeof(EntriesCollection));
            syncRoot = this;
        }

        /// <summary>
        /// GetObjectData for ISerializable Implementation.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("entries", entries);
        }
        #endregion
        #region DataSets
        /// <summary>
        /// Constructor used to construct an TemperatureProfile from a DataSet.
        /// When used together with ToDataSet supports serialization to DataSets.
        /// </summary>
        /// <param name="value">
        /// A DataSet representing a serialized TemperatureProfile.
        /// </param>
        /// <exception cref="GaltaVan.DataSets.DataSetException">
        /// Thrown if an illegal DataSet is supplied.
        /// </exception>
        public TemperatureProfile(Value value)
        {
            if (value == null)
                throw new ArgumentNullException("Cannot create a temperature profile from a null value");

            try
            {
                this.entries = new EntriesCollection(this);
                // Any failure, including a value that is not a VectorValue or a bad entry, is
                // rethrown as DataSetException.
                VectorValue profileValues = (VectorValue)value;
                
                foreach (Value entryValue in profileValues)
                    entries.Add(new TemperatureProfileEntry(entryValue));
            }
            catch (Exception ex)
            {
                throw new GaltaVan.DataSets.DataSetException("Illegal value supplied, it must have been " + 
                    "created using TemperatureProfile.ToDataSet.", ex);
            }
            this.syncRoot = this;
        }

        /// <summary>
        /// Set the SyncRoot of the profile and its entries. Records live in a dataset or 
        /// another TemperatureProfile should share their SyncRoot.
        /// </summary>
        internal void SetSyncRoot(Object syncRoot)
        {
            // syncRoot still equal to this means it was never shared, so it may be set only once.
            if (this.syncRoot != this )
                throw new InvalidOperationException("Cannot set SyncRoot twice in TemperatureProfile.");
            
            if (syncRoot == null)
                throw new ArgumentNullException("Cannot supply a null value for syncRoot");
            
            this.syncRoot = syncRoot;
        }
        
        #endregion
        #endregion
        #region Cloneable methods
        /// <summary>
        /// Creates a clone of the object.
        /// </summary>
        public Object Clone()
        {
            return new TemperatureProfile(this);
        }
        #endregion
        #region Events

        /// <summary>
        /// Event handler for the "Cleared" event, fired whenever the collection of entries
        /// is cleared.
        /// </summary>
        public event EventHandler Cleared
        {
            add
            {
                EventHandler del;
                do
                {
                    del = this.clearedEvent;
                }
                // Lock-free subscription: retries until no other thread changed the delegate
                // between the read and the swap.
                while (System.Threading.Interlocked.CompareExchange (
                    ref this.clearedEvent,
                    (EventHandler)System.Delegate.Combine (del, value),
                    del) != del);
            }
            remove
            {
                EventHandler del;
                do
                {
                    del = this.clearedEvent;
                }
                while (System.Threading.Interlocked.CompareExchange (
                    ref this.clearedEvent,
                    (EventHandler)System.Delegate.Remove (del, value),
                    del) != del);
            }
        }
        
        /// <summary>
        /// Event handler for the "ElementAdded" event, fired when an element has been added
        /// to the entries collection.
        /// </summary>
        public event ElementEventHandler ElementAdded
        {
            add
            {
                ElementEventHandler del;
                do
                {
                    del = this.elementAdded;
                }
                while (System.Threading.Interlocked.CompareExchange (
                    ref this.elementAdded,
                    (ElementEventHandler)System.Delegate.Combine (del, value),
                    del) != del);
            }
            remove
            {
                ElementEventHandler del;
                do
                {
                    del = this.elementAdded;
                }
                while (System.Threading.Interlocked.CompareExchange (
                    ref this.elementAdded,
                    (ElementEventHandler)System.Delegate.Remove (del, value),
                    del) != del);
            }
        }

        /// <summary>
        /// Event handler for the "ElementRemoved" event, fired when an element has been
        /// removed from the entries collection.
        /// </summary>
        public event ElementEventHandler ElementRemoved
        {
            add
            {
                ElementEventHandler del;
                do
                {
                    del = this.elementRemoved;
                }
                while (System.Threading.Interlocked.CompareExchange (
                    ref this.elementRemoved,
                    (ElementEventHandler)System.Delegate.Combine (del, value),
                    del) != del);
            }
            remove
            {
                ElementEventHandler del;
                do
                {
                    del = this.elementRemoved;
                }
                while (System.Threading.Interlocked.CompareExchange (
                    ref this.elementRemoved,
                    (ElementEventHandler)System.Delegate.Remove (del, value),
                    del) != del);
            }
        }

        /// <summary>
        /// Event handler for the "ElementSet" event, fired when an element has been
        /// changed in the entries collection.
        /// </summary>
        public event ElementSetEventHandler ElementSet
        {
            add
            {
                ElementSetEventHandler del;
                do
                {
                    del = this.elementSet;
                }
                while (System.Threading.Interlocked.CompareExchange (
                    ref this.elementSet,
                    (ElementSetEventHandler)System.Delegate.Combine (del, value),
                    del) != del);
            }
            remove
            {
                ElementSetEventHandler del;
                do
                {
                    del = this.elementSet;
                }
                while (System.Threading.Interlocked.CompareExchange (
                    ref this.elementSet,
                    (ElementSetEventHandler)System.Delegate.Remove (del, value),
                    del) != del);
            }
        }
        #endregion
        #region DataSet Serialization
        /// <summary>
        /// Serializes a TemperatureProfile into a DataSet.
        /// </summary>
        public Value ToDataSet()
        {
            lock (SyncRoot)
            {
                VectorValue result = new VectorValue();
                    
                // Entries are written in list order, which the Value constructor reads back in the
                // same order.
                for (int i = 0; i < entries.Count; i++)
                {
                    TemperatureProfileEntry entry = entries[i];
                    result.Add(entry.ToDataSet());
                }
                return result;
            }
        }
        
        /// <summary>
        /// Serializes the instance of TemperatureProfile into a supplied DataSet.
        /// </summary>
        /// <param name="data">
        /// The DataSet used for the serialization. It must have been retrieved 
        /// and used for serialization using the ToDataSet method.
        /// </param>
        /// <exception cref="System.ArgumentException">
        /// Thrown if an illegal DataSet is supplied.
        /// </exception>
        public void UpdateDataSet(Value data)
        {
            lock (SyncRoot)
            {
                if (!(data is VectorValue))
                    throw new ArgumentException("The supplied data has not been retrieved using ToDataSet");
                
                VectorValue result = (VectorValue)data;
                // Clears the supplied vector and refills it, keeping the caller's container object
                // while replacing its contents.
                result.Clear();
                for (int i = 0; i < entries.Count; i++)
                {
                    TemperatureProfileEntry entry = entries[i];
                    result.Add(entry.ToDataSet());
                }
            }
        }
        #endregion

        #region Public methods, properties and constants

        /// <summary>
        /// Merges the changes in the supplied source profile into the destination profile.
        /// Entries are inserted, removed or replaced so that the destination profile ends up
        /// with the same entries as the source profile.
        /// </summary>
        /// <remarks>
        /// When used together with a TemperatureProfileIterator, an InvalidOperationException
        /// is thrown if the supplied profile contains changes to entries that have already
        /// been reached by the iterator.
        /// </remarks>
        /// <param name="dest">
        /// The temperature profile that is to be updated.
        /// </param>
        /// <param name="src">
        /// The profile that is the source of the changes. It should have the same
        /// first entries as the destination profile <paramref name="dest"/>
        /// </param>
        /// <param name="profileIterator">
        /// An optional profile iterator used to track the profile changes.
        /// </param>
        /// <returns>True if the profile was changed, false otherwise.</returns>
        /// <exception cref="System.InvalidOperationException">
        /// If the supplied profile contains changes to entries
        /// that have already been reached by the iterator, or if the profile iterator has
        /// been ended.
        /// </exception>
        public static bool Merge(TemperatureProfile dest, TemperatureProfile src, TemperatureProfileIterator profileIterator)
        {
            // An ended run has its trailing entries trimmed and must not be edited again.
            if (profileIterator != null && profileIterator.IsEnded)
                throw new InvalidOperationException("Cannot change a temperature profile with an ended iterator.");
            
            bool hadChanges = false;

            int si = 0;         // source profile index
            int dei = 0;        // destination profile index
            // First check for all entries in the source profile
            for (; si < src.Entries.Count && dei < dest.Entries.Count; si++, dei++)
            {
                TemperatureProfileEntry entry = src.Entries[si];
                TemperatureProfileEntry destEntry = dest.Entries[dei];                

                // are entries equal?
                if (!entry.Equals(destEntry))
                {  
                    hadChanges = true;
                    bool moveDone = false;
                    // Check if the source entry is present in the destination as well, but
                    // slightly ahead. If so, remove the destination entry at the current index.                
                    if (dei +1 < dest.Entries.Count && dest.Entries[dei +1].Equals(entry))
                    {
                        // Removing at or before the current index would shift the entry being run.
                        if (profileIterator != null && profileIterator.IsStarted && profileIterator.CurrentIndex >= dei)
                            throw new InvalidOperationException("The supplied profile has changed entries that have been reached by the iterator");

                        // dest shrinks, and dei then advances past the entry that has just moved
                        // into this slot, matching src.
                        dest.Entries.RemoveAt(dei);
                        moveDone = true;
                    }

                    // Check if the destination entry is present in the source profile, but
                    // slightly ahead. If so, insert the source entry at the current index.                
                    if (!moveDone && si +1 < src.Entries.Count && destEntry.Equals(src.Entries[si +1]))
                    {
                        if (profileIterator != null && profileIterator.IsStarted && profileIterator.CurrentIndex >= dei)
                            throw new InvalidOperationException("The supplied profile has changed entries that have been reached by the iterator");

                        dest.Entries.Insert(dei, entry);
                        moveDone = true;
                    }

                    if (!moveDone)
                    {
                        bool Ok = true;
                        // update the entry, unless it has been reached by the iterator
                        // (unless it's the entry we are currently processing).
                        if (profileIterator != null && profileIterator.IsStarted)
                        {
                            // The running entry may be replaced only if its temperature, scan
                            // duration and scan rate settings are unchanged.
                            if (profileIterator.CurrentIndex == dei)
                            {
                                if ( 
                                    entry.HasTemperature != destEntry.HasTemperature ||
                                    entry.UseInitialTemperature != destEntry.UseInitialTemperature ||
                                    (entry.HasTemperature && entry.Temperature != destEntry.Temperature)
                                   )
                                {
                                    Ok = false;
                                }
                                    
                                if ( 
                                    entry.HasScanDuration != destEntry.HasScanDuration ||
                                    entry.UseFastestScanRate != destEntry.UseFastestScanRate ||
                                    (entry.HasScanDuration && entry.ScanDuration != destEntry.ScanDuration)
                                    )
                                {
                                    Ok = false;
                                }
                                
                                if ( 
                                    entry.HasScanRate != destEntry.HasScanRate ||
                                    entry.UseShortestScanDuration != destEntry.UseShortestScanDuration ||
                                    (entry.HasScanRate && entry.ScanRate != destEntry.ScanRate)
                                    )
                                {
                                    Ok = false;
                                }
                             }
                            else
                                Ok = profileIterator.CurrentIndex < dei; // Only entries ahead of the iterator can change.
                        }
                        if (!Ok)
                            throw new InvalidOperationException("The supplied profile has changed entries that have been reached by the iterator");
                        else                        
                            dest.Entries[dei] = entry;
                    }
                }
            }
            
            // Loop ended because dest ran out; extra src entries are appended, which is always
            // allowed during a run.
            if (si < src.Entries.Count)
            {
                // The destination profile was shorter, thus all remaining entries were added.
                hadChanges = true;
                for (; si < src.Entries.Count; si++)
                    dest.Entries.Add(src.Entries[si]);
            }            
            else if (dei < dest.Entries.Count)
            {
                hadChanges = true;
                // The destination profile was longer, thus we need to remove all remaining entries.
                while (dei < dest.Entries.Count)
                {                    
                    // A null iterator allows any trailing removal.
                    if (profileIterator != null)
                    {
                        // this would change entries already reached by the iterator
                        if (profileIterator.IsStarted && profileIterator.CurrentIndex >= dei)
                            throw new InvalidOperationException("The supplied profile has changed entries that have been reached by the iterator");
                    }
                
                    // Removing at dei each time drops the whole tail, since the later entries
                    // shift into this slot.
                    dest.Entries.RemoveAt(dei);   // this cannot be done while the entry iterator is ahead of the removed entries
                }
            }
            
            return hadChanges;
        }

        /// <summary>
        /// Retrieves the collection of entries that makes up this profile.
        /// </summary>
        public EntriesCollection Entries
        {
            get { return entries; }
        }

        /// <summary>
        /// Retrieves the initial temperature of the temperature profile. The initial
        /// temperature is the temperature used in the first isothermal phase of a
        /// non-isothermal calorimetry experiment.
        /// </summary>
        public DoubleEx InitialTemperature
        {
            get
            {
                lock(SyncRoot)
                {
                    if (entries.Count > 0)
                        return entries[0].UseInitialTemperature ? DoubleEx.Undefined : entries[0].Temperature;
                    return DoubleEx.Undefined;
                }
            }
        }
        #endregion

        #region Private stuff
        
        private EntriesCollection entries;      // Holds all the temperature profile entries
        private object syncRoot;                // The object to use for synchronization

        private EventHandler clearedEvent;
        private ElementEventHandler elementAdded;
        private ElementEventHandler elementRemoved;
        private ElementSetEventHandler elementSet;
        
        // Default values
        public const double DefaultTemperature = 25.0;      // In degress Celsius
        public const double DefaultIsothermalDuration = 60 * 60;    // one hour, in seconds
        public const double DefaultScanDuration = 60 * 60;  // one hour, in seconds
        /// <summary>
        /// One degree per 1800 seconds, which is two degrees per hour, expressed per second.
        /// </summary>
        public const double DefaultFastestScanRate = 1.0/1800.0;  // two degrees per hour, per second.
        
        /// <summary>
        /// Returns the object which should be used to synchronize between threads.
        /// </summary>
        internal object SyncRoot
        {
            get { return syncRoot; }
        }
        #endregion
    }
}
