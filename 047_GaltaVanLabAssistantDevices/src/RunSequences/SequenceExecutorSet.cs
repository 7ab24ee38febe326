using System;
using System.Collections.Generic;
using GaltaVan.ApplicationHost;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    /// <summary>
    /// Class implementing a set of sequence executors, where there normaly only would be one executor for 
    /// each sequence in the set. When no instances are retained an executor set can dispose it-self when garbage collected
    /// as it derives from MarshalByRefObject. To ensure this all clients must call AddSponsorTo and RemoveSponsorFrom explicitly.
    /// </summary>
    public abstract class SequenceExecutorSet : ServerSponsoredMbrObject {
        /// <summary>
        /// Constructs a new instance for the specified sequence set. It's initial state will be stopped.
        /// </summary>
        /// <param name="sequenceSet">The sequence set that the executors will be executing sequences from.</param>
        /// <exception cref="ArgumentNullException">If the specified sequence set is null.</exception>
        public SequenceExecutorSet( RunSequenceSet sequenceSet ) {
            if( sequenceSet == null ) {
                throw new ArgumentNullException( "sequenceSet" );
            }

            this.m_sequenceSet = sequenceSet;

            // Validation and registration happen under the shared sync root, so the set becomes
            // active only if every sequence was valid at that moment.
            lock( this.SyncRoot ) {
                // Pre-validate the run sequences...
                ValidationErrors errors = new ValidationErrors();
                RunSequence[] sequences = m_sequenceSet.GetSequences();
                foreach( RunSequence sequence in sequences ) {
                    errors.AddSubErrors( sequence, sequence.Validate( m_sequenceSet.OperandsProvider ) );
                }
                if( errors.HasAnyError ) {
                    // All errors are gathered per sequence and thrown together, and
                    // ActiveExecutorSet is left untouched.
                    throw new RunSequenceException( new SerializedValidationErrors( errors ) );
                }
                m_sequenceSet.ActiveExecutorSet = this;
            }
        }
        /// <summary>
        /// Returns the sequence set that that that this class is executor sequences from.
        /// </summary>
        public RunSequenceSet SequenceSet {
            get {
                return m_sequenceSet;
            }
        }

        /// <summary>
        /// Adds a sponsor for this instance, notifying holders of instances of this
        /// class (or a derivative) that the instance should be retained.
        /// </summary>
        public void AddSponsor() {
            lock( SyncRoot ) {
                if( m_sponsorCount == 0 ) {
                    // Sponsor this object
                    AddSponsorTo( this );

                    // Sponsor the executors
                    foreach( List<SequenceExecutor> executors in m_executors.Values ) {
                        foreach( SequenceExecutor executor in executors ) {
                            AddSponsorTo( executor );
                        }
                    }
                }
                m_sponsorCount++;
            }
        }

        /// <summary>
        /// Removes a sponsor for this instance.
        /// </summary>
        public void RemoveSponsor() {
            lock( SyncRoot ) {
                // Calls must pair with AddSponsor; sponsorship is dropped only when the count
                // returns to exactly 0, and an extra call makes it negative so it is never dropped
                // again.
                m_sponsorCount--;
                if( m_sponsorCount == 0 ) {
                    // Remove the sponsorship
                    RemoveSponsorFrom( this );

                    // Remove the sponsorship of the executors
                    foreach( List<SequenceExecutor> executors in m_executors.Values ) {
                        foreach( SequenceExecutor executor in executors ) {
                            RemoveSponsorFrom( executor );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an event that is triggered when the executor set has changed.
        /// </summary>
        public EventHandlerCollection ExecutorSetChanged {
            get {
                return m_executorSetChanged.Collection;
            }
        }

        /// <summary>
        /// Returns a (possibly empty) array of sequence executors.
        /// </summary>
        public SequenceExecutor[] GetExecutors() {
            // A snapshot copy taken under the lock, so callers can iterate it while executors are
            // being added.
            lock(SyncRoot) {
                List<SequenceExecutor> tempList = new List<SequenceExecutor>();
                foreach( List<SequenceExecutor> executors in m_executors.Values ){
                    tempList.AddRange(executors); 
                }
                
                return tempList.ToArray();
            }
        }

        /// <summary>
        /// Returns a (possibly empty) array of the sequence executors for the specified run sequence.
        /// </summary>
        public SequenceExecutor[] GetExecutors( RunSequence sequence ) {
            lock( SyncRoot ) {
                List<SequenceExecutor> exectutors;
                // A sequence that has never had an executor gives an empty array, not null.
                if( m_executors.TryGetValue( sequence, out exectutors ) ) {
                    return exectutors.ToArray();
                } else {
                    return new SequenceExecutor[0];
                }
            }
        }

        /// <summary>
        /// Starts execution
        /// </summary>
        /// <remarks>Derived classes must make sure to use locking</remarks>
        public abstract void Start();

        /// <summary>
        /// Starts execution of the specified sequence
        /// </summary>
        /// <remarks>Derived classes must make sure to use locking</remarks>
        public abstract SequenceExecutor StartSequence( RunSequence sequence, bool linger );

        /// <summary>
        /// Starts execution of the specified sequence
        /// </summary>
        public SequenceExecutor StartSequence( string sequenceKey, bool linger ) {
            // An unknown key throws ArgumentException before the abstract overload runs.
            RunSequence sequence = m_sequenceSet.GetSequence( sequenceKey );
            if( sequence == null ) {
                throw new ArgumentException( "No sequence with the specified key exists.", "sequenceKey" );
            }

            return StartSequence( sequence, linger );
        }

        /// <summary>
        /// Stops execution
        /// </summary>
        /// <remarks>Derived classes must make sure to use locking</remarks>
        public abstract void Stop();

        /// <summary>
        /// Begins a possible change.
        /// </summary>
        /// <remarks>To enable the caller to know whether a mutex/monitor was acquired or not, its global id and the sync root object is returned</remarks>
        /// <param name="lockSyncRoot">Specifies whether the shared sync root should be acquired.</param>
        /// <returns>An IDisposable that must be disposed to end the possible change.</returns>
        protected internal IDisposable BeginChange( bool lockSyncRoot) {
            return m_sequenceSet.BeginChange( lockSyncRoot);
        }

        /// <summary>
        /// Start a scope during which a view of the current sequence set is guaranteed to be consistent.
        /// </summary>
        protected internal IDisposable BeginView( bool lockSyncRoot ) {
            return m_sequenceSet.BeginView( lockSyncRoot );
        }

        /// <summary>
        /// Returns a value indicating whether it is allowed to change the executor.
        /// Returns false when in multi-client mode and the current client is a viewer.
        /// </summary>
        public bool CanChange {
            get {
                return m_sequenceSet.CanChange;
            }
        }

        /// <summary>
        /// The sync root object, that can be lock when accessing this instance and underlying objects.
        /// </summary>
        protected internal object SyncRoot {
            // The lock is shared with the sequence set, so executor state and sequence edits go
            // under the same monitor.
            get {
                return m_sequenceSet.SyncRoot;
            }
        }

        /// <summary>
        /// Creates and adds a new executor for the specified sequence.
        /// </summary>
        /// <param name="sequence">The sequence</param>
        /// <returns>The created sequence executor.</returns>
        protected SequenceExecutor CreateSequenceExecutor( RunSequence sequence ) {
            lock( SyncRoot ) {
                if( sequence == null ) {
                    throw new ArgumentNullException( "sequence" );
                }
                // Only sequences of this set are accepted, so m_executors never holds sequences
                // from elsewhere.
                if(!m_sequenceSet.Contains(sequence)) {
                    throw new ArgumentException("Can only create an executor for a sequence that is part of the sequence set.","sequence");
                }

                SequenceExecutor returnVal = RunSequenceManager.CreateSequenceExecutor(
                    m_sequenceSet.OperandsProvider, sequence );
                if( returnVal == null ) {
                    throw new InvalidOperationException( "Failed to create executor for run sequence" );
                }
                // SetOwner comes before the executor is stored, so an executor found in
                // m_executors already has its owner.
                returnVal.SetOwner( this );

                List<SequenceExecutor> executors;
                if( !m_executors.TryGetValue( sequence, out executors ) ) {
                    executors = new List<SequenceExecutor>();
                    m_executors.Add( sequence, executors );
                }
                executors.Add( returnVal );
                // New executors join the current sponsorship; with a count of 0 they are left for
                // a later AddSponsor.
                if( m_sponsorCount > 0 ) {
                    AddSponsorTo( returnVal );
                }
                // Raised while still holding SyncRoot, so handlers run under the lock.
                m_executorSetChanged.Invoke( this, EventArgs.Empty );

                return returnVal;
            }
        }

        #region Sequence change handling
        /// <summary>
        /// Polls the executors if this instance performs the execution.
        /// </summary>
        public void Poll() {
            // Runs under a change scope with the sync root locked, so sequences cannot be edited
            // in the middle of a poll.
            using( BeginChange( true ) ) {
                SequenceExecutor[] executors = GetExecutors();
                foreach( SequenceExecutor executor in executors ) {
                    executor.Poll();
                }
            }
        }

        private void sequenceSet_SequenceSetChanged( object sender, EventArgs e ) {
        }

        private void sequenceSet_SequenceChanged( object sender, SequenceEventArgs e ) {
        }

        /// <summary>
        /// Validates that the entries of the current sequence already reached by the cursor are unchanged in the updated sequence.
        /// </summary>
        public static bool ValidateSequenceChange( RunSequence currSequence, RunSequence updatedSequence, SequenceCursor cursor ) {
            // Example: with a cursor inside entry 2 of 5, entries 0 to 2 must keep the same
            // positions and EntryIds in the update; entries 3 and 4 may change freely.
            for( int currSequenceIndex = 0; currSequenceIndex < currSequence.Entries.Count; currSequenceIndex++ ) {
                SequenceEntry currEntry = currSequence.Entries[currSequenceIndex];
                SequenceEntryExecuteState entryExecuteState = SequenceExecutor.GetEntryExecuteState( currEntry, cursor );
                // Entries are taken to be reached in order, so the first NotReached entry ends the
                // check with success.
                if( entryExecuteState != SequenceEntryExecuteState.NotReached ) {
                    if(
                        (currSequenceIndex >= updatedSequence.Entries.Count) ||
                        (updatedSequence.Entries[currSequenceIndex].EntryId != currEntry.EntryId)
                        ) {
                        return false;
                    }
                    // For a reached conditional container, the nested entries must match exactly
                    // in count and order.
                    if( currEntry is SequenceConditionalContainerEntry ) {
                        if(
                            !ValidateUnchangedRepeatEntries(
                                (SequenceConditionalContainerEntry)currEntry,
                                (SequenceConditionalContainerEntry)updatedSequence.Entries[currSequenceIndex] )
                            ) {
                            return false;
                        }
                    }
                } else {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates a change for a specific sequence.
        /// </summary>
        /// <param name="currSequence">The sequence that was changed</param>
        /// <param name="updatedSequence">The updated sequence</param>
        protected internal virtual bool ValidateSequenceChange( RunSequence currSequence, RunSequence updatedSequence ) {
            // The change is allowed only if every executor running this sequence accepts it.
            SequenceExecutor[] executors = GetExecutors( currSequence );

            foreach( SequenceExecutor executor in executors ) {
                SequenceCursor cursor = executor.Cursor;
                if( !ValidateSequenceChange( currSequence, updatedSequence, cursor ) ) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ends a change for a specific sequence.
        /// </summary>
        /// <param name="sequence">The sequence</param>
        protected internal virtual void EndSequenceChange( RunSequence sequence ) {
            SequenceExecutor[] executors = GetExecutors( sequence );
            // Only a single executor that had finished is restarted, so it picks up the changed
            // sequence; several executors, or one still running, are left alone.
            if( ( executors.Length == 1 ) && ( executors[0].Cursor.EndReached ) ) {
                executors[0].RestartSequence();
            }
        }

        #endregion

        /// <summary>
        /// Compares only EntryIds at one level; entries nested deeper are not checked.
        /// </summary>
        private static bool ValidateUnchangedRepeatEntries( SequenceConditionalContainerEntry orgEntry, SequenceConditionalContainerEntry updatedEntry ) {
            if( orgEntry.Entries.Count != updatedEntry.Entries.Count ) {
                return false;
            }
            for( int entryIndex = 0; entryIndex < orgEntry.Entries.Count; entryIndex++ ) {
                if( orgEntry.Entries[entryIndex].EntryId != updatedEntry.Entries[entryIndex].EntryId ) {
                    return false;
                }
            }

            return true;
        }

        private static readonly ILogger dbgLogger = LoggerManager.GetLogger(typeof(SequenceExecutorSet));

        private int m_sponsorCount;

        private Dictionary<RunSequence, List<SequenceExecutor>> m_executors =
            new Dictionary<RunSequence, List<SequenceExecutor>>();
        private EventDispatcher m_executorSetChanged = new EventDispatcher();
        private RunSequenceSet m_sequenceSet;
    }

    /// <summary>
    /// Class implementing a standard sequence executor set where there normaly only would be one executor for 
    /// each sequence in the set. When no instances are retained an executor set can dispose it-self when garbage collected
    /// as it derives from MarshalByRefObject. To ensure this all clients must call AddSponsorTo and RemoveSponsorFrom explicitly.
    /// </summary>
    public class StandardSequenceExecutorSet : SequenceExecutorSet {
        public StandardSequenceExecutorSet( RunSequenceSet sequenceSet ) : base( sequenceSet ) {
        }

        /// <summary>
        /// Starts execution
        /// </summary>
        /// <remarks>Derived classes must make sure to use locking</remarks>
        public override void Start() {
            RunSequenceSet sequenceSet = this.SequenceSet;
            // Holds the change scope for the whole loop so every auto-start sequence starts
            // against the same sequence state.
            using( BeginChange(true ) ) {
                foreach( RunSequence sequence in sequenceSet.GetSequences() ) {
                    if( sequence.AutoStart ) {
                        StartSequence( sequence, true );
                    }
                }
            }
        }

        /// <summary>
        /// Each call creates a new executor, so starting a running sequence again adds a second
        /// one; linger is not used here.
        /// </summary>
        public override SequenceExecutor StartSequence( RunSequence sequence, bool linger ) {
            using( BeginChange(true ) ) {
                SequenceExecutor executor = CreateSequenceExecutor( sequence );
                executor.Start();

                return executor;
            }
        }

        /// <summary>
        /// Stops execution
        /// </summary>
        /// <remarks>Derived classes must make sure to use locking</remarks>
        public override void Stop() {
            using( BeginChange(true ) ) {
                SequenceExecutor[] executors = GetExecutors();
                foreach( SequenceExecutor executor in executors ) {
                    executor.Stop();
                }
            }
        }
    }
}
