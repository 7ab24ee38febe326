namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal
{
    using System;
    using GaltaVan.DataSets;
    using GaltaVan.Util;

    /// <summary>
    /// A class for iterating through the entries of a TemperatureProfile,
    /// and maintain the state associated with the iteration.
    /// </summary>
    public class TemperatureProfileIterator : ServerSponsoredMbrObject
    {
        /// <summary>
        /// The State class represents a snapshot of the TemperatureProfileIterator at a certain point in time.
        /// </summary>
        [Serializable]
        public class State
        {
            /// <summary>
            /// Copy of the iterator fields taken under the profile lock, so a reader sees one
            /// consistent moment of a live run even when it is passed across a remoting boundary or
            /// stored.
            /// </summary>
            private TemperatureProfilePhase phase;
            private bool isStarted;
            private bool isEnded;
            private double startTime;
            private double currTime;
            
            /// <summary>
            /// Starts at -1 like the iterator's own field, so a default state reads as not started.
            /// </summary>
            private int currIndex = -1;
         
            internal State(int currIndex, TemperatureProfilePhase phase, bool isStarted, bool isEnded, 
                    double startTime, double currTime)
            {
                this.currIndex = currIndex;
                this.phase = phase;
                this.isStarted = isStarted;
                this.isEnded = isEnded;
                this.startTime = startTime;
                this.currTime = currTime;
            }
            
            /// <summary>
            /// Retrieves the current entry index of the iterator
            /// </summary>
            /// <exception cref="System.InvalidOperationException">
            /// Thrown if the iterator hasn't been started.
            /// </exception>
            public int CurrentIndex
            {
                get 
                { 
                    if (!isStarted)
                        throw new InvalidOperationException("Cannot retrieve CurrentIndex from an iterator that is not started.");
                    return currIndex; 
                }
            }

            /// <summary>
            /// Retrieves the current temperature phase of the iterator
            /// </summary>
            /// <exception cref="System.InvalidOperationException">
            /// Thrown if the iterator hasn't been started.
            /// </exception>
            public TemperatureProfilePhase CurrentPhase
            {
                get 
                { 
                    if (!isStarted)
                        throw new InvalidOperationException("Cannot retrieve CurrentPhase from an iterator that is not started.");
                    return phase; 
                }
            }

            /// <summary>
            /// Retrieves the start time of the current entry
            /// </summary>
            /// <exception cref="System.InvalidOperationException">
            /// Thrown if the iterator hasn't been started.
            /// </exception>
            public double CurrentPhaseStartTime
            {
                get
                {
                    // Unlike CurrentIndex, this also demands a non-negative index, so a started
                    // flag with index -1 still throws.
                    if (currIndex >= 0 && isStarted)
                        return currTime;
                    else
                        throw new InvalidOperationException("The profile iterator has no been started yet");
                }
            }

            /// <summary>
            /// Retrieves the start time of the whole profile.
            /// </summary>
            /// <exception cref="System.InvalidOperationException">
            /// Thrown if the iterator hasn't been started or ended.
            /// </exception>
            public double StartTime
            {
                get
                {
                    // StartTime stays readable after End, because End clears isStarted but keeps
                    // startTime.
                    if (isStarted || isEnded)
                        return startTime;
                    else
                        throw new InvalidOperationException("The profile iterator has no been started yet");
                }
            }
            
            /// <summary>
            /// Retrieves a boolean value indicating whether the iterator 
            /// has been started.
            /// </summary>
            public bool IsStarted
            {
                get { return isStarted; }
            }

            /// <summary>
            /// Retrieves a boolean value indicating whether the iterator 
            /// has been ended.
            /// </summary>
            public bool IsEnded
            {
                get { return isEnded; }
            }
        }


        #region TemeperatureProfileIterator contstructor and initializer

        /// <summary>
        /// The iterator is unstarted here: index -1, not started, not ended, until Start or Init
        /// sets it.
        /// </summary>
        internal TemperatureProfileIterator(TemperatureProfile profile)
        {
            this.profile = profile;
        }

        /// <summary>
        /// iteratorData is restored through Init, so the iterator resumes the saved state.
        /// </summary>
        internal TemperatureProfileIterator(TemperatureProfile profile, Value iteratorData)
        {
            this.profile = profile;
            Init(iteratorData);
        }

        internal void Init(Value iteratorData)
        {
            // Restoring over a running iteration would silently move a live run, so only an
            // unstarted iterator may be initialised.
            if (isStarted)
                throw new InvalidOperationException("Cannot initialize a started TemperatureProfileIterator.");
            
            GaltaVan.DataSets.DataSet set = iteratorData as GaltaVan.DataSets.DataSet;
            if (set == null)
                throw new ArgumentException("Illegal iterator data, it must have been retrieved using TemperatureProfileIterator.ToDataSet", "iteratorData");
            
            // Any missing or mistyped key surfaces as ArgumentException, with the DataSetException
            // kept as the inner exception.
            try
            {
                // Keys must match those written by ToDataSet; endTime is not among them, so after
                // a restore EndTime returns zero until End runs again.
                this.currIndex = set.getRawInteger("index");
                // The phase is stored as its integer value, so reordering the
                // TemperatureProfilePhase members would change the meaning of saved data.
                this.phase = (TemperatureProfilePhase)set.getRawInteger("phase");
                this.isStarted = set.getRawBoolean("isStarted");
                this.isEnded = set.getRawBoolean("isEnded");
                this.startTime = set.getRawTime("startTime");
                this.currTime = set.getRawTime("currTime");
                }
            catch (DataSetException ex)
            {
                throw new ArgumentException("Illegal iterator data, it must have been retrieved using TemperatureProfileIterator.ToDataSet", "iteratorData", ex);
            }
        }
        #endregion
        #region Properties
        
        /// <summary>
        /// Retrieves the temperature profile associated with the iterator
        /// </summary>
        public TemperatureProfile Profile
        {
            get { return profile; }
        }
        
        /// <summary>
        /// Returns the object which should be used to synchronize between threads.
        /// </summary>
        public object SyncRoot
        {
            // The iterator locks on the profile's root, so edits to the profile and iterator steps
            // exclude each other on one shared lock.
            get { return profile.SyncRoot; }
        }

        /// <summary>
        /// Returns a snapshot of the CurrentState of the iterator. The state is 
        /// a lightweight class which contains all the core properties of a TemperatureProfileIterator
        /// without any dependencies. The state object is useful for synchronization, serialization
        /// and persistant storage.
        /// </summary>
        public State CurrentState
        {
            get 
            {
                // Taking the snapshot under the lock keeps index, phase and times from being read
                // halfway through Next, Start or End.
                lock (SyncRoot)
                    return new State(currIndex, phase, isStarted, isEnded, startTime, currTime);
            }
        }

        /// <summary>
        /// Returns a serialized TemperatureProfileIterator as a DataSet.
        /// </summary>
        public Value ToDataSet()
        {
            // ToDataSet itself takes no lock; a caller wanting a consistent record during a live
            // run must hold SyncRoot.
            GaltaVan.DataSets.DataSet data = new GaltaVan.DataSets.DataSet();

            data.setInteger("index", currIndex);
            data.setInteger("phase", (int)phase);
            data.setBoolean("isStarted", isStarted);
            data.setBoolean("isEnded", isEnded);
            data.setTime("startTime", startTime);
            data.setTime("currTime", currTime);
            return data;
        }
        

        #endregion
        #region Events

        /// <summary>
        /// Public event used to notify listeners of a change to the state of this
        /// TemperatureProfileIterator.
        /// </summary>
        public EventHandlerCollection<IteratorStateEventArgs> StateChanged
        {
            get { return stateChanged.Collection; }
        }

        /// <summary>
        /// Protected method invoked when the iterator state changes.
        /// Raises the StateChanged event.
        /// </summary>
        protected virtual void OnStateChanged(IteratorStateEventArgs e)
        {
            // Raised while the caller still holds SyncRoot, so handlers run inside the lock and
            // block other profile users until they return.
            stateChanged.Invoke(this, e);
        }

        private EventDispatcher<IteratorStateEventArgs> stateChanged = new EventDispatcher<IteratorStateEventArgs>();
        #endregion
        #region Iteration
        
        /// <summary>
        /// Moves the iterator on to the next phase. A scanning phase is followed
        /// by the isothermal phase of the same entry, and an isothermal phase is
        /// followed by the scanning phase of the next complete entry.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator hasn't been started, or if it has already reached
        /// the last TemperatureProfileEntry.
        /// </exception>
        public void Next()
        {
            lock (SyncRoot)
            {
                if (!isStarted)
                    throw new InvalidOperationException("The profile iterator has not been started yet");
                
                // a scanning phase is followed by the isothermal phase of the same entry
                if (phase == TemperatureProfilePhase.Scanning)
                    phase = TemperatureProfilePhase.Isothermal;
                else
                {
                    // Checked before incrementing so a failed step leaves index and phase as they
                    // were.
                    if (currIndex >= profile.Entries.Count-1)
                        throw new InvalidOperationException("There is no next entry");
                    currIndex++;
                    
                    // Remove all entries that are not complete:
                    // (this should normally not happen, but might because of the lack
                    // of transaction support when updating the profile online)
                    while (!profile.Entries[currIndex].IsComplete)
                    {
                        // If the only remaining entries are incomplete, this throws with currIndex
                        // already advanced but phase still Isothermal.
                        if (currIndex >= profile.Entries.Count-1)
                            throw new InvalidOperationException("There is no next entry");
                        
                        profile.Entries.RemoveAt(currIndex);
                    }

                    phase = TemperatureProfilePhase.Scanning;
                }

                // Resets the phase clock that Elapsed and CurrentPhaseStartTime measure from.
                currTime = AbsTime.GetDoubleAbsoluteTime();     // could be exactly equal to startTime after Start
                // The event carries a fresh snapshot, so listeners need not call back into the
                // iterator under the lock.
                OnStateChanged(new IteratorStateEventArgs(CurrentState));
            }
        }

        /// <summary>
        /// Retrieves a double in absolute time (seconds), which indicates when the
        /// current entry phase was initiated.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator has no been started or has been ended.
        /// </exception>
        public double CurrentPhaseStartTime
        {
            get
            {
                lock (SyncRoot)
                {
                    if (currIndex >= 0 && isStarted)
                        return currTime;
                    else
                        throw new InvalidOperationException("The profile iterator has no been started yet, or has been ended.");
                }
            }
        }

        /// <summary>
        /// Retrieves a double in absolute time (seconds), which indicates when the
        /// iteration was started.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator has not been started or ended.
        /// </exception>
        public double StartTime
        {
            get
            {
                lock (SyncRoot)
                {
                    if (isStarted || isEnded)
                        return startTime;
                    else
                        throw new InvalidOperationException("The profile iterator has no been started yet");
                }
            }
        }

        /// <summary>
        /// Retrieves a double in absolute time (seconds), which indicates when the
        /// iteration was ended.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator has not been ended.
        /// </exception>
        public double EndTime
        {
            get
            {
                lock (SyncRoot)
                {
                    if (isEnded)
                        return endTime;
                    else
                        throw new InvalidOperationException("The profile iterator has no been ended yet");
                }
            }
        }

        /// <summary>
        /// Starts the iteration of its TemperatureProfile.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the associated profile does not contain any entries
        /// </exception>
        public void Start()
        {
            lock (SyncRoot)
            {
                // Flags and times are set before the empty check, so a failed Start still leaves
                // isStarted true, with index unchanged.
                isStarted = true;
                startTime = AbsTime.GetDoubleAbsoluteTime();
                currTime = startTime;

                // Leading incomplete entries are dropped so the run begins on the first complete
                // one.
                while (profile.Entries.Count > 0 && !profile.Entries[0].IsComplete)
                    profile.Entries.RemoveAt(0);

                if (profile.Entries.Count == 0)
                    throw new InvalidOperationException("There is no first entry");
                currIndex = 0;
                // The first entry starts in its isothermal phase; OnInsert already clears scan
                // data on entry 0.
                phase = TemperatureProfilePhase.Isothermal;
                OnStateChanged(new IteratorStateEventArgs(CurrentState));
            }
        }

        /// <summary>
        /// Ends the iteration of its TemperatureProfile, removing all entries
        /// after the current one.
        /// </summary>
        public void End()
        {
            lock (SyncRoot)
            {
                // Clearing isStarted makes the index and phase queries throw, while StartTime and
                // EndTime stay readable.
                isStarted = false;
                isEnded = true;
                endTime = AbsTime.GetDoubleAbsoluteTime();
                // Trims every planned entry after the current one, so the saved profile records
                // only what was run.
                while (currIndex + 1 < profile.Entries.Count)
                    profile.Entries.RemoveAt(currIndex + 1);
                OnStateChanged(new IteratorStateEventArgs(CurrentState));
            }
        }
        #endregion
        #region Queries

        /// <summary>
        /// Retrieves a boolean value indicating whether the iterator 
        /// has been started.
        /// </summary>
        public bool IsStarted
        {
            get { return isStarted; }
        }

        /// <summary>
        /// Retrieves a boolean value indicating whether the iterator 
        /// has been ended.
        /// </summary>
        public bool IsEnded
        {
            get { return isEnded; }
        }

        /// <summary>
        /// Retrieves the elapsed time since the start of the current phase.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator hasn't been started.
        /// </exception>
        public double Elapsed
        {
            get
            {
                lock (SyncRoot)
                {
                    if (currIndex >= 0 && isStarted)
                        return AbsTime.GetDoubleAbsoluteTime() - currTime;
                    else
                        throw new InvalidOperationException("The profile iterator has no been started yet");
                }
            }
        }
        
        /// <summary>
        /// Retrieves the current TemperatureProfileEntry of the iteration.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator hasn't been started.
        /// </exception>
        public TemperatureProfileEntry CurrentEntry
        {
            get
            {
                lock (SyncRoot)
                {
                    if (!isStarted)
                        throw new InvalidOperationException("Cannot retrieve CurrentEntry from an iterator that is not started.");
                    // Reads through the live entry list, so Merge and the removals in Next decide
                    // which entry sits at this index.
                    return profile.Entries[currIndex];
                }
            }
        }

        /// <summary>
        /// Retrieves the current entry index of the iterator
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator hasn't been started.
        /// </exception>
        public int CurrentIndex
        {
            get 
            {
                lock (SyncRoot)
                {
                    if (!isStarted)
                        throw new InvalidOperationException("Cannot retrieve CurrentIndex from an iterator that is not started.");
                    return currIndex; 
                }
            }
        }

        /// <summary>
        /// Retrieves the current temperature phase of the iterator
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator hasn't been started.
        /// </exception>
        public TemperatureProfilePhase CurrentPhase
        {
            get 
            {
                lock (SyncRoot)
                {
                    if (!isStarted)
                        throw new InvalidOperationException("Cannot retrieve CurrentPhase from an iterator that is not started.");
                    return phase; 
                }
            }
        }

        /// <summary>
        /// Retrieves a boolean value indicating whether the iterator has more phases
        /// to iterate through.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the iterator hasn't been started.
        /// </exception>
        public bool HasMoreEntries
        {
            get
            {
                lock (SyncRoot)
                {
                    if (!isStarted)
                        throw new InvalidOperationException("Cannot retrieve HasMoreEntries from an iterator that is not started.");
                    
                    // we can always do an isothermal phase
                    if (phase == TemperatureProfilePhase.Scanning)
                        return true;

                    int i;
                    // Incomplete entries ahead do not count, matching Next, which would skip and
                    // delete them.
                    for (i = currIndex + 1; i < profile.Entries.Count; i++)
                    {
                        if (profile.Entries[i].IsComplete)
                            return true;
                    }
                    return false;
                }
            }
        }
        #endregion
        #region Private data members

        private TemperatureProfile profile;
        private TemperatureProfilePhase phase;

        private bool isStarted;
        private bool isEnded;

        /// <summary>
        /// Init and End do not go through this value; only the constructor default relies on it.
        /// </summary>
        private int currIndex = -1;  // -1 signals an unstarted iterator.
        private double startTime;
        private double endTime;
        private double currTime;

        #endregion
    }
}
