using System;
using System.Collections.Generic;

using GaltaVan.Collections;
using GaltaVan.Collections.ReadOnly;
using GaltaVan.Data;
using GaltaVan.LabAssistant.Measurement;
using GaltaVan.Threading;
using GaltaVan.Util;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    /// <summary>
    /// Base for sequenece condition evaluators that use a device interface as operands.
    /// </summary>
    /// <seealso cref="SequenceConditionEvaluator"/>
    /// <seealso cref="SequenceConditionEvaluator{TCondition}"/>
    public abstract class DeviceConditionEvaluator : ISequenceConditionEvaluator, IDisposable {

        /// <summary>
        /// Resolves the condition's device interfaces once, at construction, so the evaluator works
        /// from a fixed set.
        /// </summary>
        protected DeviceConditionEvaluator(DeviceCondition condition, ISequenceOperandsProvider resolverProvider) {
            if (condition == null)
                throw new ArgumentNullException("conditon");
            if (resolverProvider == null)
                throw new ArgumentNullException("resolverProvider");

            IDeviceInterfaceResolver resolver = 
                (IDeviceInterfaceResolver)resolverProvider.GetResolver(typeof(IDeviceInterfaceResolver));

            // A missing resolver is reported as a validation error wrapped in
            // RunSequenceException, not as a null-reference failure.
            if (resolver != null) {
                // Whatever ResolveDeviceInterfaces returns is stored as is, and
                // GetDeviceInterfaces later clones it.
                m_deviceInterfaces = resolver.ResolveDeviceInterfaces(condition.GetDeviceEntriesEntries(), false);
            }
            else {
                ValidationErrors errors = new ValidationErrors();
                errors.AddError("resolver", "Failed to retrieve device interface resolver.");
                throw new RunSequenceException(new SerializedValidationErrors(errors));
            }

            m_condition = condition;
        }

		public abstract bool IsConditionMet();
		public abstract System.TimeSpan? EstimatedTimeUntilConditionMet { get; }

        public virtual string Status {
            get { return null; }
        }

        public void Dispose() {
        }

        #region Protected Methods
 
        /// <summary>
        /// The instance of the condition that was specified when this evaluator was created.
        /// </summary>
        protected DeviceCondition Condition {
            get { return m_condition; }
        }

        /// <summary>
        /// The identified of the condition that was specified when this evaluator was created.
        /// </summary>
        protected SequenceItemId Identifier{
            get { return m_condition.Identifier; }
        }

        /// <summary>
        /// An array containing local copies of the resolved device interface operands.
        /// </summary>
        /// <remarks>
        /// Copies of the operatorsarrays are created to improve thread-safety and 
        /// to avoid locking when polling.
        /// </remarks>
        protected DeviceInterface[] GetDeviceInterfaces() {
            // Returns a shallow copy of the array, so callers can reorder or replace slots without
            // touching the evaluator's array, but the DeviceInterface objects themselves are
            // shared.
            return (DeviceInterface[])m_deviceInterfaces.Clone();
        }
        protected SequenceItemSettings Settings {
			get { return m_condition.Settings; }
		}
        #endregion

        #region Private Members

        private DeviceCondition m_condition;
        private DeviceInterface[] m_deviceInterfaces; 

        #endregion Private Members

    }


    public abstract class SequenceExecutor : ServerSponsoredMbrObject {
        #region Construction

        /// <summary>
        /// The sequence is taken as is and can be null; SequenceId would then throw.
        /// </summary>
        protected SequenceExecutor(RunSequence sequence) {
            m_sequence = sequence;
        }

        #endregion Construction

        #region Properties
		public abstract SequenceCursor Cursor { get; }

		public abstract EventHandlerCollection<SequenceCursorEventArgs> CursorChanged { get; }

		public RunSequence Sequence {
			get { return m_sequence; }
		}

		public SequenceId SequenceId {
			get { return m_sequence.SequenceId; }
		}
        /// <summary>
        /// The time of when the end of sequence was reached..
        /// </summary>
        /// <remarks>
        /// Returns null until the end of the sequence is reached.
        /// </remarks>
        public AbsTime? EndReachedTime {
            get { return m_endReachedTime; }
        }

        public abstract bool CanSkip { get; }

        #endregion Properties

        #region Public/Protected Methods

        public abstract SequenceExecutionState GetExecutionState();

        protected internal abstract void Start();

        public abstract bool StepToNext();

        public abstract void Stop();

        /// <summary>
        /// Expresses the execution state of the specified sequence entry with regard to the 
        /// current positions of the specified SequenceCursor.
        /// </summary>
        /// <param name="entry">The SequenceEntry whose execution state should be analyzed.</param>
        /// <param name="cursor">The cursor serving as the basis for the analysis.</param>
        /// <returns>The analyzed execution state.</returns>
        /// <remarks>
        /// If the specified cursor is null, SequenceEntryExecuteState.None is returned.
        /// 
        /// GetEntryExecuteState only compares the positions in the hierarchy.
        /// </remarks>
        public static SequenceEntryExecuteState GetEntryExecuteState(SequenceEntry entry, SequenceCursor cursor) {
            // A null cursor means nothing has run yet, so every entry reports None.
            if (cursor == null)
                return SequenceEntryExecuteState.None;

            // The positions are the indices from the outermost container down to the entry, and
            // the hierarchy is the matching entries. For example, an entry at index 1 inside a
            // conditional container at index 3 gives [3, 1].
            int[] entryPositions = RetrieveEntryPositions(entry);
            SequenceEntry[] entryHierarchy = RetrieveEntryHierarchy(entry);

            // entryPositions == Hierarchy-path to entry containing no cursor-repeat-offsets
            //
            if(entryPositions != null) {
                int[] cursorPositions = cursor.GetPositions();
                int[] repeatCounts = cursor.GetRepeatCounts();

                bool isChildCursor = false;
                bool isChildLoop = false;

                // Only the levels that both paths share are compared; the first level where they
                // differ decides the result.
                for(int level = 0; level < cursorPositions.Length && level < entryPositions.Length; level++) {
                    int curPos = entryPositions[level];

                    // repeatCounts.Length == cursorPositions.Length

                    // if repeatCounts %% != 0, All entries in the Entry-to-Container-path are repeated
                    if(repeatCounts[level] > 0) 
                        isChildLoop = true;

                    // if entryPositions < cursorPositions on any level it has been executed.
                    if(curPos < cursorPositions[level]) {
                        // The first lower index decides: before any container has been passed, the
                        // entry ran last; inside a container, it ran first.
                        if(!isChildCursor)
                            return SequenceEntryExecuteState.ExecutedLast;
                        else {
							return SequenceEntryExecuteState.ExecutedFirst;
						}
                    }

                    // if entryPositions > cursorPositions on any level it has not been executed yet
                    if(curPos > cursorPositions[level]) {
                        // A higher index means the entry has not run yet, unless an enclosing
                        // level repeats, in which case an earlier pass has run it.
                        if(!isChildLoop)
                            return SequenceEntryExecuteState.None;
                        else
                            return SequenceEntryExecuteState.ExecutedFirst;
                    }

                    // if a container is traversed on any level, the specified entry is a child-entry.
                    SequenceConditionalContainerEntry container = entryHierarchy[level] as SequenceConditionalContainerEntry;
                    // This is set after the level's comparisons, so it only affects the deeper
                    // levels.
                    if(container != null) isChildCursor = true;
                }

                // Did the loop reach the end? Then, either the specified entry is either of the following:

                // The entry is a direct child of a container entry traversed by the cursor.
                // it is executing
                if(entryPositions.Length == cursorPositions.Length) {
                    if(!isChildCursor)
                        return SequenceEntryExecuteState.ExecutingLast;
                    else
                        return SequenceEntryExecuteState.Executing;

                }

                // The entry is a container entry traversed by the cursor
                // or a sub entry of a container entry traversed by the cursor
                return SequenceEntryExecuteState.ExecutedFirst;

            }
            return SequenceEntryExecuteState.None;
        }

        #endregion Public Static Methods

        #region Private Static Methods

        /// <summary>
        /// Gets the positions of this entry in the sequence structure. 
        /// </summary>
        /// <returns></returns>
        private static int[] RetrieveEntryPositions(SequenceEntry entry) {
            List<int> list = new List<int>();
            ISequenceEntryContainer curParent = entry.Parent;
            while(curParent != null) {
                // The index is looked up in the parent's Entries list; if the entry is not found
                // there, -1 is stored at that level.
                list.Add(curParent.Entries.IndexOf(entry));

                SequenceConditionalContainerEntry parentContainer = curParent as SequenceConditionalContainerEntry;
                // The walk stops at the first parent that is not a conditional container, so a
                // top-level entry yields a single index.
                if(parentContainer == null)
                    break;
                else {
                    curParent = parentContainer.Parent;
                    entry = parentContainer;
                }
            }

            // The walk collected the indices innermost first, so reversing them gives
            // outermost-first order, matching cursor.GetPositions.
            list.Reverse();

            return list.ToArray();
        }

        /// <summary>
        /// Built with the same stopping rule as RetrieveEntryPositions, so index i here corresponds
        /// to level i there.
        /// </summary>
        private static SequenceEntry[] RetrieveEntryHierarchy(SequenceEntry entry) {
            List<SequenceEntry> list = new List<SequenceEntry>();
            list.Add(entry);
            ISequenceEntryContainer curParent = entry.Parent;
            while(curParent != null) {
                SequenceConditionalContainerEntry parentContainer = curParent as SequenceConditionalContainerEntry;
                if(parentContainer == null)
                    break;
                else {
                    list.Add(parentContainer);
                    curParent = parentContainer.Parent;
                    entry = parentContainer;
                }
            }

            list.Reverse();

            return list.ToArray();
        }

		#endregion Private Static Methods

		#region Internal/Protected Methods
		
        internal void SetOwner(SequenceExecutorSet value) {
            // The owner can be set only once; a second call throws even when it passes the same
            // set.
            if(m_owner != null)
                throw new InvalidOperationException("Cannot changed executor owner.");

            m_owner = value;
        }

        /// <summary>
        /// Without an owner, null is returned; a using block accepts null, so callers can still
        /// wrap their changes the same way.
        /// </summary>
        protected IDisposable BeginChange(bool lockSyncRoot) {
            if(m_owner != null)
				return m_owner.BeginChange(lockSyncRoot);
			else
				return null;
		}

		protected IDisposable BeginView(bool lockSyncRoot) {
            if(m_owner != null)
				return m_owner.BeginView(lockSyncRoot);
			else
				return null;
		}

        public bool CanChange {
            get {
                // Unlike BeginChange, this has no null guard and throws while no owner is set.
                return m_owner.CanChange;
            }
        }

        protected IDetailedLogger StandardLogger {
            get { return LoggerManager.NullLogger; }
        }

        protected IDetailedLogger SecurityLogger {
            get { return LoggerManager.NullLogger; }
        }
		
		/// <summary>
        /// Polls the condition to check if it has been met.
		/// </summary>
        protected internal abstract void Poll();

        /// <summary>
        /// Resets every entry in the sequence.
        /// </summary>
        protected internal abstract void RestartSequence();

        protected void NotifyEndReached(){
            // Records the moment the end was reached; NotifySequenceRestarted clears it back to
            // null.
            this.m_endReachedTime = AbsTime.Now;
        }
        protected void NotifySequenceRestarted(){
            this.m_endReachedTime = null;
        }

		#endregion Internal Methods

        #region Private Data Members
		
		private static readonly ILogger dbgLogger = LoggerManager.GetLogger(typeof(SequenceExecutor));
        private SequenceExecutorSet m_owner;
        private RunSequence m_sequence;
        private AbsTime? m_endReachedTime;
		#endregion

    }

    [Serializable]
    public class SequenceCursorEventArgs : EventArgs {

        private SequenceId m_sequenceId;
        private SequenceCursor m_cursor;

        public SequenceCursorEventArgs(SequenceId sequenceId, SequenceCursor cursor) {
            m_sequenceId = sequenceId;
            m_cursor = cursor;
        }

		public SequenceId SeqeunceId {
			get { return m_sequenceId; }
		}

		public SequenceCursor Cursor {
			get { return m_cursor; }
		}
    }
}
