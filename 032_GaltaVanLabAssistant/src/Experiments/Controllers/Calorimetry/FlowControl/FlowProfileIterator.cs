/*
 * Walks a FlowProfile's entries, giving each entry a Scanning and an Isothermal phase, and raises
 * StateChanged with a State snapshot after every Start, Next and End. Start begins Isothermal on
 * the first complete entry. Next turns Scanning into Isothermal on the same entry, or moves from
 * Isothermal to Scanning on the next complete entry. The iterator edits the profile it walks:
 * incomplete entries it steps over are removed, and End removes every entry after the current one.
 * Locked members use the profile's SyncRoot. ToDataSet and Init round-trip the position, phase,
 * flags and times, so an iterator can be rebuilt.
 */
using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl {
    public class FlowProfileIterator : ServerSponsoredMbrObject {
        /// <summary>
        /// Stays -1 until Start or Init sets a position.
        /// </summary>
        private int currIndex = -1;
        private FlowProfile profile;
        private FlowProfilePhase phase;
        private bool isStarted;
        private bool isEnded;
        private double startTime;
        private double endTime;
        private double currTime;

        private EventDispatcher<IteratorStateEventArgs> stateChanged = new EventDispatcher<IteratorStateEventArgs>();
        public EventHandlerCollection<IteratorStateEventArgs> StateChanged {
            get {
                return stateChanged.Collection;
            }
        }

        internal FlowProfileIterator( FlowProfile profile) {
            this.profile = profile;
        }

        /// <summary>
        /// iteratorData is expected to come from ToDataSet; Init throws ArgumentException
        /// otherwise.
        /// </summary>
        internal FlowProfileIterator( FlowProfile profile, Value iteratorData ) {
            this.profile = profile;
            Init( iteratorData );
        }

        internal void Init(Value iteratorData) {
            if ( isStarted ) {
                throw new InvalidOperationException( "Cannot initialize a started TemperatureProfileIterator." );
            }

            DataSet ds = iteratorData as DataSet;
            if ( ds == null ) {
                throw new ArgumentException( "Illegal iterator data, it must have been retrieved using TemperatureProfileIterator.ToDataSet", "iteratorData" );
            }
            // A DataSetException from any read is rethrown as ArgumentException with the original
            // as inner exception.
            try {                
                currIndex = ds.getRawInteger( "index" );
                phase = (FlowProfilePhase)ds.getRawInteger( "phase" );
                isStarted = ds.getRawBoolean( "isStarted" );
                isEnded = ds.getRawBoolean( "isEnded" );
                startTime = ds.getRawTime( "startTime" );
                currTime = ds.getRawTime( "currTime" );
            }
            catch ( DataSetException e ) {
                throw new ArgumentException( "Illegal iterator data, it must have been retrieved using TemperatureProfileIterator.ToDataSet", "iteratorData", e );
            }
        }
        public FlowProfile Profile {
            get {
                return profile;
            }
        }

        /// <summary>
        /// Shares the profile's lock, so iterator changes and other users of that lock on the
        /// profile are serialized.
        /// </summary>
        public object SyncRoot {
            get { return profile.SyncRoot; }
        }

        /// <summary>
        /// A snapshot taken under the lock; later iterator moves do not change it.
        /// </summary>
        public State CurrentState {
            get {
                lock( SyncRoot ) {
                    return new State( currIndex, phase, isStarted, isEnded, startTime, currTime );
                }
            }
        }

        public Value ToDataSet() {
            DataSet ds = new DataSet();
            ds.setInteger( "index", currIndex );
            ds.setInteger( "phase", (int)phase );
            ds.setBoolean( "isStarted", isStarted );
            ds.setBoolean( "isEnded", isEnded );
            ds.setTime( "startTime", startTime );
            ds.setTime( "currTime", currTime );
            return ds;
        }

        protected virtual void OnStateChanged( IteratorStateEventArgs e ) {
            stateChanged.Invoke( this, e );
        }

        /// <summary>
        /// Scanning moves to Isothermal on the same entry; Isothermal moves to the next
        /// complete entry in Scanning, and currTime marks the new phase start.
        /// </summary>
        public void Next() {
            // The lock is held through entry removal and the StateChanged raise, so handlers run
            // while it is held.
            lock( SyncRoot ) {
                if ( !isStarted ) {
                    throw new InvalidOperationException( "The profile iterator has not been started yet" );
                }

                if ( phase == FlowProfilePhase.Scanning ) {
                    phase = FlowProfilePhase.Isothermal;
                } else {
                    // From Isothermal on the last entry there is nothing to advance to.
                    if ( currIndex >= profile.Entries.Count - 1 ) {
                        throw new InvalidOperationException( "There is no next entry" );
                    }

                    currIndex++;
                    // Removing the incomplete entry slides the next one into currIndex. With [A, B
                    // incomplete, C] and currIndex 0, B is removed and C becomes index 1. An
                    // incomplete last entry throws instead.
                    while ( !profile.Entries[currIndex].IsComplete ) {
                        if ( currIndex >= profile.Entries.Count - 1 ) {
                            throw new InvalidOperationException( "There is no next entry" );
                        }
                        
                        profile.Entries.RemoveAt( currIndex );
                    }

                    phase = FlowProfilePhase.Scanning;
                }
                
                // Marks the start of the phase just entered; Elapsed and CurrentPhaseStartTime
                // measure from it.
                currTime = AbsTime.GetDoubleAbsoluteTime();
                OnStateChanged( new IteratorStateEventArgs( CurrentState ) );
            }
        }

        /// <summary>
        /// Throws after End as well, because End clears isStarted.
        /// </summary>
        public double CurrentPhaseStartTime {
            get {
                lock( SyncRoot ) {
                    if ( currIndex >= 0 && isStarted ) {
                        return currTime;
                    } else {
                        throw new InvalidOperationException( "The profile iterator has no been started yet, or has been ended." );
                    }
                }
            }
        }

        /// <summary>
        /// Unlike most getters, this one still works after End.
        /// </summary>
        public double StartTime {
            get {
                
                lock( SyncRoot ) {
                    if ( isStarted || isEnded ) {
                        return startTime;
                    } else {
                        throw new InvalidOperationException( "The profile iterator has no been started yet" );
                    }
                }
            }
        }

        public double EndTime {
            get {
                
                lock( SyncRoot ) {
                    if ( isEnded ) {
                        return endTime;
                    } else {
                        throw new InvalidOperationException( "The profile iterator has no been ended yet" );
                    }
                }
            }
        }

        /// <summary>
        /// Leading incomplete entries are removed first, so index 0 is the first complete entry;
        /// [incomplete, complete] becomes [complete]. If none are complete, it throws.
        /// </summary>
        public void Start() {
            lock ( SyncRoot) {
                isStarted = true;
                startTime = AbsTime.GetDoubleAbsoluteTime();
                currTime = startTime;
                while ( profile.Entries.Count > 0 && !profile.Entries[0].IsComplete ) {
                    profile.Entries.RemoveAt(0);
                }
                if ( profile.Entries.Count == 0 ) {
                    throw new InvalidOperationException( "There is no first entry" );
                }
                currIndex = 0;
                phase = FlowProfilePhase.Isothermal;
                OnStateChanged( new IteratorStateEventArgs( CurrentState ) );
            }
        }

        /// <summary>
        /// Entries after the current one are removed. With currIndex 2 of 5 entries, indexes 3 and
        /// 4 go. If the iterator was never started, currIndex is -1 and every entry is removed.
        /// </summary>
        public void End() {
            lock ( SyncRoot) {
                isStarted = false;
                isEnded = true;
                endTime = AbsTime.GetDoubleAbsoluteTime();               
                // Remove any not-yet-experienced profile entries
                while ( currIndex + 1 < profile.Entries.Count ) {
                    profile.Entries.RemoveAt( currIndex + 1 );
                }
                OnStateChanged(new IteratorStateEventArgs( CurrentState) );
            }
        }

        /// <summary>
        /// Read without the lock.
        /// </summary>
        public bool IsStarted {
            get {
                return isStarted;
            }
        }

        public bool IsEnded {
            get {
                return isEnded;
            }
        }

        /// <summary>
        /// Seconds since the current phase started, measured in the same absolute time as currTime.
        /// </summary>
        public double Elapsed {
            get {
                lock( SyncRoot ) {
                    if ( currIndex >= 0 && isStarted ) {
                        return AbsTime.GetDoubleAbsoluteTime() - currTime;
                    } else {
                        throw new InvalidOperationException( "The profile iterator has no been started yet" );
                    }
                }
            }
        }
        
        public FlowProfileEntry CurrentEntry {
            get {
                lock( SyncRoot ) {
                    if ( !isStarted ) {
                        throw new InvalidOperationException( "Cannot retrieve CurrentEntry from an iterator that is not started." );
                    }

                    return profile.Entries[currIndex];
                }
            }
        }

        public int CurrentIndex {
            get {
                lock( SyncRoot ) {
                    if ( !isStarted ) {
                        throw new InvalidOperationException( "Cannot retrieve CurrentIndex from an iterator that is not started." );
                    }

                    return currIndex;
                }
            }
        }

        public FlowProfilePhase CurrentPhase {
            get {
                lock( SyncRoot ) {
                    if ( !isStarted ) {
                        throw new InvalidOperationException( "Cannot retrieve CurrentPhase from an iterator that is not started." );
                    }

                    return phase;
                }
            }
        }

        /// <summary>
        /// Scanning always reports true because Next only changes phase without advancing;
        /// otherwise only a later complete entry counts, matching what Next would skip to.
        /// </summary>
        public bool HasMoreEntries {
            get {
                lock( SyncRoot ) {
                    if ( !isStarted ) {
                        throw new InvalidOperationException( "Cannot retrieve HasMoreEntries from an iterator that is not started." );
                    }

                    if ( phase == FlowProfilePhase.Scanning ) {
                        return true;
                    }

                    // Only looks ahead and removes nothing, unlike Next.
                    for( int i = currIndex + 1; i < profile.Entries.Count; i++) {
                        if ( profile.Entries[i].IsComplete ) {
                            return true;
                        }
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Immutable and serializable, so it can be carried in IteratorStateEventArgs. Its getters
        /// apply the iterator's checks to the captured flags without locking.
        /// </summary>
        [Serializable]
        public class State {
            private int currIndex = -1;
            private FlowProfilePhase phase;
            private bool isStarted;
            private bool isEnded;
            private double startTime;
            private double currTime;
            
            internal State( int currIndex, FlowProfilePhase phase, bool isStarted, bool isEnded, double startTime, double currTime ) {
                this.currIndex = currIndex;
                this.phase = phase;
                this.isStarted = isStarted;
                this.isEnded = isEnded;
                this.startTime = startTime;
                this.currTime = currTime;
            }

            public int CurrentIndex {
                get {
                    if ( !isStarted ) {
                        throw new InvalidOperationException( "Cannot retrieve CurrentIndex from an iterator that is not started." );
                    }

                    return currIndex;
                }
            }

            public FlowProfilePhase CurrentPhase {
                get {
                    if ( !isStarted ) {
                        throw new InvalidOperationException( "Cannot retrieve CurrentPhase from an iterator that is not started." );
                    }

                    return phase;
                }
            }

            /// <summary>
            /// Gives the captured phase start; it throws when the snapshot was not started or has
            /// no position.
            /// </summary>
            public double CurrentPhaseStartTime {
                get {
                    if ( currIndex >= 0 && isStarted ) {
                        return currTime;
                    } else {
                        throw new InvalidOperationException( "The profile iterator has no been started yet" );
                    }
                }
            }

            public double StartTime {

                get {
                    if ( isStarted || isEnded ) {
                        return startTime;
                    } else {
                        throw new InvalidOperationException("The profile iterator has no been started yet");
                    }
                }
            }
            public bool IsStarted {
                get {
                    return isStarted;
                }
            }

            public bool IsEnded {
                get {
                    return isEnded;
                }
            }        
        }
    }

    /// <summary>
    /// Carries the State snapshot taken right after a transition to StateChanged handlers.
    /// </summary>
    [Serializable]
    public class IteratorStateEventArgs : EventArgs {
        private FlowProfileIterator.State state;

        public IteratorStateEventArgs( FlowProfileIterator.State state ) {
             this.state = state;
        }

        public FlowProfileIterator.State State {
            get {
                return state;
            }
        }
    }

}
