/*
 * Keeps a client-side mirror of a run-sequence set and a sequence-executor set, and re-raises
 * their changes as its own events. Assigning RunSequenceSet subscribes to that set's change events
 * on the main thread and rebuilds the cached sequence list. Assigning SequenceExecutorSet
 * subscribes to executor-set changes, rebuilds the executor list and switches RunSequenceSet to
 * the executor set's own sequence set. Cached RunSequence objects are updated in place through
 * Assign, so references returned by GetSequences keep tracking later refreshes. Each cached
 * sequence carries a revision id that ApplySequenceChanges sends back when pushing an edit, and
 * Dispose detaches the subscriptions.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.ComponentModel;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
	public class RunSequencesClientCache:IDisposable {
		RunSequenceSet m_runSequenceSet;
		SequenceExecutorSet m_sequenceExecutorSet;
		ISequenceOperandsProvider m_operandsProvider;

		/// <summary>
		/// Replaced as a whole by UpdateCachedSequences. It is empty whenever no RunSequenceSet is
		/// attached.
		/// </summary>
		List<SequenceEntry> m_sequences = new List<SequenceEntry>();

		/// <summary>
		/// Pairs a cached sequence with the revision id that ApplySequenceChanges passes to
		/// UpdateSequence.
		/// </summary>
		class SequenceEntry {
			internal RunSequence m_sequence;
			internal Guid m_remoteRevisionId;

			internal SequenceEntry(RunSequence sequence, Guid revisionId) {
				m_sequence = sequence;
				m_remoteRevisionId = revisionId;
			}
		}

		List<ExecutorEntry> m_executors = new List<ExecutorEntry>();

		/// <summary>
		/// The id is captured when the entry is created and is not refreshed when an existing entry
		/// is reused. The cursor is overwritten by executor_CursorChanged.
		/// </summary>
		class ExecutorEntry {
			internal SequenceId m_id;
			internal SequenceExecutor m_executor;
			internal SequenceCursor m_cursor;

			internal ExecutorEntry(SequenceId id, SequenceExecutor executor, SequenceCursor cursor) {
				m_id = id;
				m_executor = executor;
				m_cursor = cursor;
			}
		}

		/// <summary>
		/// Goes through the property setter so the set's events are subscribed and the cache is
		/// filled. With null the setter sees no change, and the cache stays empty.
		/// </summary>
		public RunSequencesClientCache(RunSequenceSet runSequenceSet) {
			RunSequenceSet = runSequenceSet;
		}

		public RunSequencesClientCache() : this(null) {

		}

		/// <summary>
		/// revMap starts with the ids of the previously cached sequences and loses each id found
		/// again in the new set, so any leftover id marks a removed sequence. Example: cache {A, B}
		/// and set {B, C}: B is reused, C is new and A is left over, and each of these raises
		/// SequenceSetChanged. A pure reorder or content-only change does not raise it. The new
		/// list follows the set's order.
		/// </summary>
		void UpdateCachedSequences(bool ignoreRevision) {

			var sequences = (m_runSequenceSet != null) ? m_runSequenceSet.GetSequences() : new RunSequence[0];
			bool setChanged = false;
			var newSeqs = new List<SequenceEntry>();
			var revMap = new Dictionary<SequenceId, bool>();

			foreach (var seqEntry in m_sequences) {
				revMap.Add(seqEntry.m_sequence.SequenceId, true);
			}
	
			foreach (var seq in sequences) {
				RunSequence newSeq = seq;
				// Searches the old list, because m_sequences is replaced only after this loop.
				SequenceEntry oldEntry = GetSequenceEntry(seq.SequenceId);
				if (oldEntry != null) {
					var oldSeq = oldEntry.m_sequence;
					newSeq = oldSeq;
					// Updating the existing object instead of caching seq keeps references held by
					// listeners valid. ignoreRevision is true when a new set is attached and false
					// on the set's change event.
					oldSeq.Assign(seq, ignoreRevision);
					revMap.Remove(seq.SequenceId);
				} else {
					setChanged = true;
				}
				newSeqs.Add(new SequenceEntry(newSeq, newSeq.RevisionId));
			}
			if (revMap.Count > 0) {
				setChanged = true;
			}

			m_sequences = newSeqs;

			if (setChanged) {
				OnSequenceSetChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Sequences that are not cached yet are ignored here and picked up by the next set
		/// refresh.
		/// </summary>
		void UpdateChangedSequence(RunSequence newSequence) {
			SequenceEntry oldEntry = GetSequenceEntry(newSequence.SequenceId);
			if (oldEntry != null) {
				oldEntry.m_sequence.Assign(newSequence, false);
				// Records the revision the cached copy has after the update, for use by
				// ApplySequenceChanges.
				oldEntry.m_remoteRevisionId = oldEntry.m_sequence.RevisionId;
			}
		}

		SequenceEntry GetSequenceEntry(SequenceId sequenceId) {
			return m_sequences.Find(
				delegate(SequenceEntry seqEntry) {
					return seqEntry.m_sequence.SequenceId == sequenceId;
				}
			);
		}

		/// <summary>
		/// Snapshots the old entries and matches each current executor to them by reference. A
		/// matched entry is reused and nulled in the snapshot, so whatever is still non-null
		/// afterwards was removed.
		/// </summary>
		void UpdateCachedExecutors() {
			var remainingExecutors = m_executors.ToArray();
			m_executors.Clear();

			bool foundExecutorChanges = false;

			if (m_sequenceExecutorSet != null) {
				// Keeps the sequence set in step with the executor set, which the RunSequenceSet
				// setter requires. When the executor set is null, the current sequence set is left
				// as it is.
				this.RunSequenceSet = m_sequenceExecutorSet.SequenceSet;

				var executors = m_sequenceExecutorSet.GetExecutors();
				foreach (var executor in executors) {
					int remainingIndex = Array.FindIndex(remainingExecutors, delegate(ExecutorEntry e) {
						return e != null && e.m_executor == executor;
					}
					);

					ExecutorEntry newEntry;

					if (remainingIndex >= 0) {
						newEntry = remainingExecutors[remainingIndex];
						remainingExecutors[remainingIndex] = null;
					} else {
						// Only executors not seen before are subscribed, so a reused executor is
						// not given a second handler.
						executor.CursorChanged.AddMainThread(
							new EventHandler<SequenceCursorEventArgs>(this.executor_CursorChanged)
						);
						newEntry = new ExecutorEntry(executor.SequenceId, executor, executor.Cursor);
						foundExecutorChanges = true;
					}

					m_executors.Add(newEntry);
				}
			}

			// Remove all listeners for executors which are no longer in the set.
			foreach (var remainingExecutor in remainingExecutors) {
				if (remainingExecutor != null) {
					foundExecutorChanges = true;

					remainingExecutor.m_executor.CursorChanged.Remove(
						new EventHandler<SequenceCursorEventArgs>(this.executor_CursorChanged)
					);
				}
			}

			if (foundExecutorChanges) {
				OnExecutorsChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Returns false for null or for a sequence whose id is not cached. A cached entry can
		/// exist only while a set is attached, because detaching empties the cache. Otherwise it
		/// returns the set's UpdateSequence result for the stored revision.
		/// </summary>
		public bool ApplySequenceChanges(RunSequence sequence) {
			if (sequence != null) {
				SequenceEntry oldEntry = GetSequenceEntry(sequence.SequenceId);
				if (oldEntry != null) {
					return m_runSequenceSet.UpdateSequence(sequence, oldEntry.m_remoteRevisionId);
				}
			}

			return false;
		}

		public RunSequenceSet RunSequenceSet {
			get { return m_runSequenceSet; }
			// Throws when an executor set is attached and the new value is not its sequence set.
			// Handlers are moved from the old set to the new one, and the operands provider is
			// taken from the new set. The cache is then rebuilt, and sequences whose ids were
			// already cached stay the same objects.
			set {
				if (m_runSequenceSet != value) {
					if (m_sequenceExecutorSet != null && m_sequenceExecutorSet.SequenceSet != value) {
						throw new InvalidOperationException("The RunSequenceSet must match the executor set.");
					}

					if (m_runSequenceSet != null) {
						m_runSequenceSet.SequenceSetChanged.Remove(new EventHandler(runSequenceSet_SequenceSetChanged));
						m_runSequenceSet.SequenceChanged.Remove(new EventHandler<SequenceEventArgs>(runSequenceSet_SequenceChanged));
					}
					m_runSequenceSet = value;

					if (m_runSequenceSet != null) {
						m_runSequenceSet.SequenceSetChanged.AddMainThread(new EventHandler(runSequenceSet_SequenceSetChanged));
						m_runSequenceSet.SequenceChanged.AddMainThread(new EventHandler<SequenceEventArgs>(runSequenceSet_SequenceChanged));
						m_operandsProvider = m_runSequenceSet.OperandsProvider;
					} else {
						m_operandsProvider = null;
					}

					UpdateCachedSequences(true);
					OnPropertyChanged(new PropertyChangedEventArgs("RunSequenceSet"));
				}
			}
		}

		public SequenceExecutorSet SequenceExecutorSet {
			get { return m_sequenceExecutorSet; }
			// Handlers are moved from the old executor set to the new one before the executor
			// cache is rebuilt. The rebuild may also replace RunSequenceSet.
			set {
				if (m_sequenceExecutorSet != value) {
					if (m_sequenceExecutorSet != null) {
						m_sequenceExecutorSet.ExecutorSetChanged.Remove(new EventHandler(sequenceExecutorSet_ExecutorSetChanged));
					}
					m_sequenceExecutorSet = value;
					if (m_sequenceExecutorSet != null) {
						m_sequenceExecutorSet.ExecutorSetChanged.AddMainThread(new EventHandler(sequenceExecutorSet_ExecutorSetChanged));
					}

					UpdateCachedExecutors();
					OnPropertyChanged(new PropertyChangedEventArgs("SequenceExecutorSet"));
				}
			}
		}

		/// <summary>
		/// Captured when RunSequenceSet is assigned, and null while no set is attached.
		/// </summary>
		public ISequenceOperandsProvider OperandsProvider {
			get { return m_operandsProvider; }
		}

		/// <summary>
		/// Returns a new array on each call that holds the cached objects themselves.
		/// </summary>
		public RunSequence[] GetSequences() {
			RunSequence[] sequences = new RunSequence[m_sequences.Count];
			for (int i = 0; i < m_sequences.Count; i++) {
				sequences[i] = m_sequences[i].m_sequence;
			}

			return sequences;
		}

		public SequenceExecutor[] GetAllExecutors() {
			var executors = new List<SequenceExecutor>();
			foreach (var e in m_executors) {
				executors.Add(e.m_executor);
			}

			return executors.ToArray();
		}

		/// <summary>
		/// Filters on the id recorded when each entry was created.
		/// </summary>
		public SequenceExecutor[] GetExecutors(SequenceId id) {
			var executors = new List<SequenceExecutor>();
			foreach (var e in m_executors) {
				if (e.m_id == id) {
					executors.Add(e.m_executor);
				}
			}

			return executors.ToArray();
		}

		/// <summary>
		/// Returns the last cursor stored for each executor of the sequence, in executor-cache
		/// order.
		/// </summary>
		public SequenceCursor[] GetCursors(SequenceId sequenceId) {
			var cursors = new List<SequenceCursor>();
			foreach (var e in m_executors) {
				if (e.m_id == sequenceId) {
					cursors.Add(e.m_cursor);
				}
			}

			return cursors.ToArray();
		}

		PropertyChangedEventHandler _PropertyChanged;
		public event PropertyChangedEventHandler PropertyChanged {
			add {
				PropertyChangedEventHandler PropertyChangedCopy;
				PropertyChangedEventHandler PropertyChangedOrig;
				// Lock-free add: the combined delegate is stored only if the field still holds the
				// value that was read; otherwise another thread changed it and the loop retries.
				// The other accessors below follow the same pattern.
				do {
					PropertyChangedOrig = _PropertyChanged;
					PropertyChangedCopy = (PropertyChangedEventHandler)Delegate.Combine(PropertyChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _PropertyChanged, PropertyChangedCopy, PropertyChangedOrig) != PropertyChangedOrig);
			}
			remove {
				PropertyChangedEventHandler PropertyChangedCopy;
				PropertyChangedEventHandler PropertyChangedOrig;
				do {
					PropertyChangedOrig = _PropertyChanged;
					PropertyChangedCopy = (PropertyChangedEventHandler)Delegate.Remove(PropertyChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _PropertyChanged, PropertyChangedCopy, PropertyChangedOrig) != PropertyChangedOrig);
			}
		}

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) {
			if (_PropertyChanged != null) _PropertyChanged(this, e);
		}

		EventHandler _SequenceSetChanged;
		public event EventHandler SequenceSetChanged {
			add {
				EventHandler SequenceSetChangedCopy;
				EventHandler SequenceSetChangedOrig;
				do {
					SequenceSetChangedOrig = _SequenceSetChanged;
					SequenceSetChangedCopy = (EventHandler)Delegate.Combine(SequenceSetChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<EventHandler>(ref _SequenceSetChanged, SequenceSetChangedCopy, SequenceSetChangedOrig) != SequenceSetChangedOrig);
			}
			remove {
				EventHandler SequenceSetChangedCopy;
				EventHandler SequenceSetChangedOrig;
				do {
					SequenceSetChangedOrig = _SequenceSetChanged;
					SequenceSetChangedCopy = (EventHandler)Delegate.Remove(SequenceSetChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<EventHandler>(ref _SequenceSetChanged, SequenceSetChangedCopy, SequenceSetChangedOrig) != SequenceSetChangedOrig);
			}
		}

		/// <summary>
		/// Each sequence's errors are grouped under that sequence. With an empty cache the loop
		/// does not run, so no set is needed.
		/// </summary>
		public ValidationErrors Validate() {
			var validationErrors = new ValidationErrors();

			foreach (var seqEntry in m_sequences) {
				var seq = seqEntry.m_sequence;
				validationErrors.AddSubErrors(seq, seq.Validate(m_runSequenceSet.OperandsProvider));
			}

			return validationErrors;
		}


		protected virtual void OnSequenceSetChanged(EventArgs e) {
			if (_SequenceSetChanged != null) _SequenceSetChanged(this, e);
		}

		EventHandler _SequenceChanged;
		public event EventHandler SequenceChanged {
			add {
				EventHandler SequenceChangedCopy;
				EventHandler SequenceChangedOrig;
				do {
					SequenceChangedOrig = _SequenceChanged;
					SequenceChangedCopy = (EventHandler)Delegate.Combine(SequenceChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<EventHandler>(ref _SequenceChanged, SequenceChangedCopy, SequenceChangedOrig) != SequenceChangedOrig);
			}
			remove {
				EventHandler SequenceChangedCopy;
				EventHandler SequenceChangedOrig;
				do {
					SequenceChangedOrig = _SequenceChanged;
					SequenceChangedCopy = (EventHandler)Delegate.Remove(SequenceChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<EventHandler>(ref _SequenceChanged, SequenceChangedCopy, SequenceChangedOrig) != SequenceChangedOrig);
			}
		}

		protected virtual void OnSequenceChanged(SequenceEventArgs e) {
			if (_SequenceChanged != null) _SequenceChanged(this, e);
		}

		EventHandler<SequenceCursorEventArgs> _CursorChanged;
		public event EventHandler<SequenceCursorEventArgs> CursorChanged {
			add {
				EventHandler<SequenceCursorEventArgs> CursorChangedCopy;
				EventHandler<SequenceCursorEventArgs> CursorChangedOrig;
				do {
					CursorChangedOrig = _CursorChanged;
					CursorChangedCopy = (EventHandler<SequenceCursorEventArgs>)Delegate.Combine(CursorChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<EventHandler<SequenceCursorEventArgs>>(ref _CursorChanged, CursorChangedCopy, CursorChangedOrig) != CursorChangedOrig);
			}
			remove {
				EventHandler<SequenceCursorEventArgs> CursorChangedCopy;
				EventHandler<SequenceCursorEventArgs> CursorChangedOrig;
				do {
					CursorChangedOrig = _CursorChanged;
					CursorChangedCopy = (EventHandler<SequenceCursorEventArgs>)Delegate.Remove(CursorChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<EventHandler<SequenceCursorEventArgs>>(ref _CursorChanged, CursorChangedCopy, CursorChangedOrig) != CursorChangedOrig);
			}
		}

		protected virtual void OnCursorChanged(SequenceCursorEventArgs e) {
			if (_CursorChanged != null) _CursorChanged(this, e);
		}

		EventHandler _ExecutorsChanged;
		public event EventHandler ExecutorsChanged {
			add {
				EventHandler ExecutorsChangedCopy;
				EventHandler ExecutorsChangedOrig;
				do {
					ExecutorsChangedOrig = _ExecutorsChanged;
					ExecutorsChangedCopy = (EventHandler)Delegate.Combine(ExecutorsChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<EventHandler>(ref _ExecutorsChanged, ExecutorsChangedCopy, ExecutorsChangedOrig) != ExecutorsChangedOrig);
			}
			remove {
				EventHandler ExecutorsChangedCopy;
				EventHandler ExecutorsChangedOrig;
				do {
					ExecutorsChangedOrig = _ExecutorsChanged;
					ExecutorsChangedCopy = (EventHandler)Delegate.Remove(ExecutorsChangedOrig, value);
				} while (System.Threading.Interlocked.CompareExchange<EventHandler>(ref _ExecutorsChanged, ExecutorsChangedCopy, ExecutorsChangedOrig) != ExecutorsChangedOrig);
			}
		}

		protected virtual void OnExecutorsChanged(EventArgs e) {
			if (_ExecutorsChanged != null) _ExecutorsChanged(this, e);
		}

		/// <summary>
		/// Passes ignoreRevision as false, unlike the rebuild done when a set is attached.
		/// </summary>
		void runSequenceSet_SequenceSetChanged(object sender, EventArgs e) {
			UpdateCachedSequences(false);
		}

		/// <summary>
		/// Raises the event with the cached instance rather than the incoming one, so listeners see
		/// the same object that GetSequences returns. Nothing is raised for an uncached sequence.
		/// </summary>
		void runSequenceSet_SequenceChanged(object sender, SequenceEventArgs e) {
			UpdateChangedSequence(e.Sequence);
			SequenceEntry seqEntry = GetSequenceEntry(e.Sequence.SequenceId);
			if (seqEntry != null) {
				OnSequenceChanged(new SequenceEventArgs(seqEntry.m_sequence));
			}
		}

		void sequenceExecutorSet_ExecutorSetChanged(object sender, EventArgs e) {
			UpdateCachedExecutors();
		}

		/// <summary>
		/// Handlers are attached only to executors in the cache. The stored cursor is updated
		/// before the event is re-raised, so GetCursors already returns it when listeners run.
		/// </summary>
		void executor_CursorChanged(object sender, SequenceCursorEventArgs e) {
			foreach (ExecutorEntry executorEntry in m_executors) {
				if (executorEntry.m_executor == sender) {
					executorEntry.m_cursor = e.Cursor;
					OnCursorChanged(e);
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Detaches from the sequence set, the executor set and each cached executor's cursor
		/// events.
		/// </summary>
		public void Dispose() {
			if (m_runSequenceSet != null) {
				m_runSequenceSet.SequenceSetChanged.Remove(new EventHandler(runSequenceSet_SequenceSetChanged));
				m_runSequenceSet.SequenceChanged.Remove(new EventHandler<SequenceEventArgs>(runSequenceSet_SequenceChanged));
			}
			if (m_sequenceExecutorSet != null) {
				m_sequenceExecutorSet.ExecutorSetChanged.Remove(new EventHandler(sequenceExecutorSet_ExecutorSetChanged));
			}
			foreach (var executorEntry in m_executors) {
				executorEntry.m_executor.CursorChanged.Remove(
					new EventHandler<SequenceCursorEventArgs>(this.executor_CursorChanged)
				);
			}
		}

		#endregion
	}
}
