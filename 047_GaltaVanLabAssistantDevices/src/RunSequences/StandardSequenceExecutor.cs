using System;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	/// <summary>
	/// Implements the standard sequence executor.
	/// </summary>
	public class StandardSequenceExecutor : SequenceExecutor
	{
		#region Constructors

		/// <summary>
		/// Creates a StandardSequenceExecutor.
		/// </summary>
		/// <param name="operandsProvider">The sequence operands provider used to resolve operands.</param>
		/// <param name="sequence">The RunSequence this executor should execute.</param>
		public StandardSequenceExecutor(ISequenceOperandsProvider operandsProvider, RunSequence sequence)
			: base(sequence)
		{
			this.m_operandsProvider = operandsProvider;

			// Snapshot the operand version and sequence revision so that the first Poll can tell
			// whether cached evaluators are stale.
			this.m_cachedOperandsVersion = m_operandsProvider.OperandsVersion;
			this.m_cachedSequenceRevision = this.Sequence.RevisionId;
		}

		#endregion // Constructors



		/// <summary>
		/// Gets the current cursor that identifies the next entry to be executed.
		/// </summary>
		public override SequenceCursor Cursor
		{
			get { return this.m_cursor; }
		}

		/// <summary>
		/// Sets the cursor.
		/// </summary>
		private void SetCursor( SequenceCursor value )
		{
			this.m_cursor = value;
			// Each entry's start time restarts here, so time-based conditions measure from the
			// moment the cursor reached the entry.
			this.m_entryStartTime = AbsTime.Now;

			// Clear cached items due to the new cursor:
			this.ClearCachedItems();

			if( m_cursor.EndReached )
				this.NotifyEndReached();
		}




		/// <summary>
		/// Gets the current execution state of the current sequence entry or <c>null</c> if it is not possible to determine the state.
		/// </summary>
		/// <returns>The current execution state of the current sequence entry or <c>null</c> if it is not possible to determine the state.</returns>
		public override SequenceExecutionState GetExecutionState()
		{
			// Read under a view lock so the cursor and the active actions are read together in one
			// consistent state.
			using( this.BeginView( true ) )
			{
				if( m_stopped )
					return null;

				SequenceEntryType entryType = SequenceEntryType.Undefined;
				List<ItemExecutionState> itemExecutionState = new List<ItemExecutionState>();

				// While actions run, the state reports them and not any conditions, because an
				// actions entry holds no conditions.
				if( m_activeActions.Count > 0 )
				{
					foreach( ActionEntry activeAction in m_activeActions )
						itemExecutionState.Add( new ItemExecutionState( activeAction.m_action.RtfDescription, activeAction.m_activeAction.EstimatedTimeLeft, activeAction.m_activeAction.Status ) );

					entryType = SequenceEntryType.Action;						
				}
				else
				{
					SequenceConditionsEntry conditionsEntry = this.GetCurrentEntry(m_cursor) as SequenceConditionsEntry;
					if( conditionsEntry != null )
					{
						foreach( ISequenceCondition condition in conditionsEntry.Items )
						{
							// This can create and cache an evaluator as a side effect, so reading
							// the state may allocate evaluators for the current entry.
							ISequenceConditionEvaluator evaluator = this.GetEvaluator(condition, m_entryStartTime);
							if( evaluator != null )
								itemExecutionState.Add( new ItemExecutionState( condition.RtfDescription, evaluator.EstimatedTimeUntilConditionMet, evaluator.Status ) );
						}

						entryType = conditionsEntry.WaitType == EventMonitorWaitType.WaitForAny ? SequenceEntryType.EventMonitorWaitAny : SequenceEntryType.EventMonitorWaitAll;
					}
				}

				// Returns null when the cursor is on neither actions nor conditions, such as at
				// the end or on an empty actions entry.
				if( entryType == SequenceEntryType.Undefined )
					return null;

				return new SequenceExecutionState( entryType, AbsTime.Now - m_entryStartTime, itemExecutionState.ToArray() );
			}
		}




		#region External Thread Interface, Cursor and entry traversal

		#region IExecutorTarget Members

		/// <summary>
		/// Gets the event handler collection for the <see cref="CursorChanged"/> event.
		/// </summary>
		/// <inheritdoc/>
		public override EventHandlerCollection<SequenceCursorEventArgs> CursorChanged
		{
			get { return this.m_cursorChanged.Collection; }
		}

		/// <inheritdoc/>
		public override bool StepToNext()
		{
			using( this.BeginChange( true ) )
			{
				this.CheckStopped();

				// An entry with running actions cannot be stepped past, so the caller gets false
				// and the cursor stays put.
				if( m_activeActions.Count > 0 )
					return false;

				// Passing the live start-time list lets containers record and evaluate their
				// conditions while advancing.
				SequenceCursor orgCursor = m_cursor;
				SequenceCursor newCursor = this.AdvanceCursor( m_cursor, m_repeatStartTimes, true );
				if( newCursor != null )
				{
					this.SetCursor( newCursor );
					this.ExecuteEntry();
					// Polling right away lets entries that are already satisfied fall through in
					// the same call.
					this.Poll( orgCursor );
					return true;
				}

				return false;
			}
		}

		private void CheckStopped()
		{
			if( this.m_stopped )
				throw new System.InvalidOperationException( "Sequence executor has stopped." );
		}

		/// <inheritdoc/>
		public override bool CanSkip
		{
			get
			{
				if( this.CanChange && this.m_activeActions.Count == 0 )
				{
					// Passing null start times skips condition evaluation and leaves the repeat
					// start-time list untouched during this dry run.
					SequenceCursor newCursor = AdvanceCursor( m_cursor, null, true );
					return ( newCursor != null && !newCursor.EndReached );
				}

				return false;
			}
		}

		/// <summary>
		/// Polls for updates of entries, passing to next entry if needed.
		/// </summary>
		/// <param name="orgCursor">The original cursor.</param>
		/// <remarks>
		/// Evaluates the conditions of the current entry and removes completed actions, and calls
		/// <see cref="ExecuteEntry"/> for each new entry reached.
		/// </remarks>
		private void Poll(SequenceCursor orgCursor)
		{
			// Check staleness first so a changed sequence or operand set does not reuse evaluators
			// built against the old one.
			this.ValidateCachedItems();
				
			bool pollAgain;
			do
			{
				pollAgain = false;
				bool entryDone = true;

				SequenceConditionsEntry conditionsEntry = this.GetCurrentEntry(m_cursor) as SequenceConditionsEntry;
				if( conditionsEntry != null )
				{
					// Conditions are checked before actions are pruned, so an entry is done only
					// when its conditions hold and every action has completed.
					entryDone = this.EvaluateConditions( conditionsEntry.Items, conditionsEntry.WaitType, m_entryStartTime );
				}
				
				int index = this.m_activeActions.Count;
				// Walk backwards so RemoveAt does not shift indexes that have not been visited
				// yet.
				while( --index >= 0 )
				{
					if( this.m_activeActions[index].m_activeAction.IsCompleted )
					{
						// Remove the action entry:
						this.m_activeActions.RemoveAt( index );
					}
					else
					{
						entryDone = false;
					}
				}

				if( entryDone )
				{
					// Entry was done - advance cursor to next entry and see if it is also already done:
					SequenceCursor newCursor = this.AdvanceCursor( this.m_cursor, this.m_repeatStartTimes, true );
					if( newCursor != null )
					{
						// Change cursor position:
						this.SetCursor( newCursor );

						// Execute eventual actions:
						this.ExecuteEntry();

						// Stop looping on a container position, which happens only if
						// AdvanceCursor returned an unchanged cursor after finding a cycle.
						if( !( this.GetCurrentEntry(newCursor) is ISequenceEntryContainer ) )
						{
							// The cursor advanced to a leaf entry - poll again to see if it is also already done:
							pollAgain = true;
						}
					}
				}
			} while( pollAgain );

			// Fire the event once for the whole chain of advances, and only when the final
			// position differs from where polling began.
			if( m_cursor != orgCursor )
				m_cursorChanged.Invoke(this, new SequenceCursorEventArgs(this.SequenceId, m_cursor));
		}

		/// <inheritdoc/>
		protected internal override void Poll()
		{
			this.CheckStopped();
			this.Poll(this.m_cursor);
		}

		/// <inheritdoc/>
		protected internal override void Start()
		{
			if( m_cursor != null )
				throw new System.InvalidOperationException("The SeqeunceExecutor has already been started.");

			this.CheckStopped();

			// Set the cursor to the beginning of the sequence:
			this.m_cursor = new SequenceCursor(new int[] { -1 }, new int[1], false );

			// Step to first actual entry:
			this.StepToNext();
		}

		/// <summary>
		/// Advance the sequence cursor till it reaches a leaf entry, e.g. an ActionsEntry or SequenceEventsEntry, repeat the sequence if possible or till the cursor has reached its end.
		/// </summary>
		/// <param name="cursor">The cursor identifying the current entry.</param>
		/// <param name="reachedPositions">List of positions that have been reached, to check for cyclic references.</param>
		/// <param name="containerStartTimes">The start time for all active containers. Or <c>null</c> if the contains times should not be retrieved.</param>
		/// <param name="restartContainer">If the container when a container has ended, the executor should check if the container should be restarted.</param>
		/// <returns>The new cursor position.</returns>
		private SequenceCursor AdvanceCursor( SequenceCursor cursor, List<int[]> reachedPositions, List<AbsTime> containerStartTimes, bool restartContainer )
		{
			// If this position was already visited in this traversal, hand it back unchanged to
			// break cycles such as repeats with no leaf entries.
			int[] positions = cursor.GetPositions();
			if( HasReachedPosition( reachedPositions, positions ) )
				return cursor;

			// Positions at -1 or at end-of-sequence are transient and are not recorded as visited.
			if( CursorValid( cursor ) )
				reachedPositions.Add( (int[])positions.Clone() );

			int[] repeatCounts = cursor.GetRepeatCounts();

			int currIndex = positions.Length - 1;
			int currPosition = positions[currIndex];
			int currRepeatIndex = repeatCounts.Length - 1;

			bool endReached = false;

			// Check if the container is new and should be started.
			if( restartContainer )
			{
				SequenceConditionalContainerEntry currContainer = GetCurrentEntry( cursor ) as SequenceConditionalContainerEntry;
				if( currContainer != null )
				{
					// A null start time means containers are assumed to start, and only the repeat
					// count limits them.
					AbsTime? entryStartTime = null;
					if( containerStartTimes != null )
						entryStartTime = AbsTime.Now;

					bool repeatContainer = EvaluateContainerConditions( currContainer, entryStartTime, repeatCounts[currRepeatIndex] );

					if( repeatContainer )
					{
						// Start the container:
						Array.Resize<int>( ref positions, positions.Length + 1 );
						Array.Resize<int>( ref repeatCounts, repeatCounts.Length + 1 );
						repeatCounts[currRepeatIndex + 1]++;
						positions[currIndex + 1] = -1;
						if( containerStartTimes != null )
							containerStartTimes.Add( entryStartTime.Value );
						return this.AdvanceCursor( new SequenceCursor( positions, repeatCounts, false ), reachedPositions, containerStartTimes, false );
					}
				}
			}

			while( true )
			{
				// Find the current container:
				ISequenceEntryContainer container = this.GetCurrentEntryContainer( cursor );
				// Container may be null if the cursor refers to an old revision and the entry it refers to no longer exists.
				if( container == null )
					return null;

				// Example: with 3 entries and currPosition 1, move to 2; at 2 there is no next
				// entry and we go up a level.
				if( currPosition < container.Entries.Count - 1 )
				{
					// There are more entries in the container:
					++currPosition;
					positions[currIndex] = currPosition;

					if( HasReachedPosition( reachedPositions, positions ) )
						break;

					reachedPositions.Add( (int[])positions.Clone() );

					SequenceConditionalContainerEntry nextContainer = container.Entries[currPosition] as SequenceConditionalContainerEntry;
					if( nextContainer != null )
					{
						AbsTime? entryStartTime = null;
						if( containerStartTimes != null )
							entryStartTime = AbsTime.Now;
						bool repeatContainer = EvaluateContainerConditions( nextContainer, entryStartTime, 0 );

						if( repeatContainer )
						{
							// Start the container:
							Array.Resize<int>( ref positions, positions.Length + 1 );
							Array.Resize<int>( ref repeatCounts, repeatCounts.Length + 1 );
							repeatCounts[currRepeatIndex + 1]++;
							positions[currIndex + 1] = -1;
							if( containerStartTimes != null )
								containerStartTimes.Add( entryStartTime.Value );
							return this.AdvanceCursor( new SequenceCursor( positions, repeatCounts, false ), reachedPositions, containerStartTimes, false );
						}

						// Stop traversing this container and looking at the next entry:
						continue;
					}

					// The new entry is not a container - draw the cursor:
					break;
				}

				// Are any containers? Then try the container that has started the container.
				if( positions.Length > 1 )
				{
					SequenceRepeatEntry parentRepeat = container as SequenceRepeatEntry;
					if( parentRepeat != null )
					{
						AbsTime? entryStartTime = null;
						if( containerStartTimes != null )
							entryStartTime = containerStartTimes[currRepeatIndex - 1];

						if( this.EvaluateContainerConditions( parentRepeat, entryStartTime, repeatCounts[currRepeatIndex] ) )
						{
							// Repeat:
							repeatCounts[currRepeatIndex]++;
							positions[currIndex] = -1;
							return this.AdvanceCursor( new SequenceCursor( positions, repeatCounts, false ), reachedPositions, containerStartTimes, false );
						}
					}

					// Ok - no repeats, remove the last position entry:
					Array.Resize<int>( ref positions, positions.Length - 1 );
					Array.Resize<int>( ref repeatCounts, repeatCounts.Length - 1 );
					if( containerStartTimes != null )
						containerStartTimes.RemoveAt( currRepeatIndex - 1 );
					return this.AdvanceCursor( new SequenceCursor( positions, repeatCounts, false ), reachedPositions, containerStartTimes, false );
				}

				// At the top level with no entries left: if already at the end, the whole sequence
				// is finished, which is reported as null.
				if( positions[currIndex] >= container.Entries.Count )
				{
					// No more entries and no more repeats - the full sequence has been executed:
					return null;
				}
				else
				{
					// Otherwise park the cursor one past the last entry and flag end-reached,
					// which is the state RestartSequence looks for.
					positions[currIndex] = container.Entries.Count;
					endReached = true;
					break;
				}
			}


			return new SequenceCursor( positions, repeatCounts, endReached );
		}

		/// <summary>
		/// Advance the sequence cursor till it reaches a leaf entry, e.g. an ActionsEntry or SequenceEventsEntry, repeat the sequence if possible or till the cursor has reached its end.
		/// </summary>
		/// <param name="cursor">The cursor identifying the current entry.</param>
		/// <param name="containerStartTimes">The start time for all active containers. Or <c>null</c> if the contains times should not be retrieved.</param>
		/// <param name="restartContainer">If the container when a container has ended, the executor should check if the container should be restarted.</param>
		/// <returns>The new cursor position.</returns>
		private SequenceCursor AdvanceCursor( SequenceCursor cursor, List<AbsTime> containerStartTimes, bool restartContainer )
		{
			// Each public traversal starts with a fresh visited list, so cycle detection only
			// covers one advance.
			return this.AdvanceCursor( cursor, new List<int[]>(), containerStartTimes, restartContainer );
		}

		private static bool CursorValid( SequenceCursor cursor )
		{
			if( cursor.EndReached )
				return false;
			
			foreach( int position in cursor.GetPositions() )
			{
				if( position < 0 )
					return false;
			}

			return true;
		}

		private static bool HasReachedPosition( List<int[]> reachedPositions, int[] positions )
		{
			foreach (var other in reachedPositions)
			{
				if (other.Length == positions.Length)
				{
					bool isEqual = true;
					for (int nIndex = 0; nIndex < other.Length; nIndex++)
					{
						if (other[nIndex] != positions[nIndex])
						{
							isEqual = false;
							break;
						}

					}

					if (isEqual)
						return true;
				}
			}

			return false;
		}

		private bool EvaluateContainerConditions( SequenceConditionalContainerEntry entry, AbsTime? containerStartTime, int repeatCount)
		{
			// With no start time, conditions are treated as met and only the repeat limit decides.
			bool repeatContainer = true;
			if( containerStartTime != null )
				repeatContainer = EvaluateConditions( entry.Conditions, entry.WaitType, containerStartTime.Value );

			if( repeatContainer )
			{
				// Check repeat count:
				SequenceRepeatEntry repeatEntry = entry as SequenceRepeatEntry;
				if( repeatEntry != null )
				{
					// A null RepeatCount means unlimited; otherwise, for example, RepeatCount 3
					// stops once the count reaches 3.
					if( repeatEntry.RepeatCount != null && repeatCount >= repeatEntry.RepeatCount )
						repeatContainer = false;
				}
			}

			return repeatContainer;
		}

		/// <summary>
		/// Ensures that cached items are cleared, if and only if, they are
		/// not valid anymore.
		/// </summary>
		private void ValidateCachedItems()
		{
			// Check if all cached items are still valid:
			if( m_cachedSequenceRevision != Sequence.RevisionId || m_cachedOperandsVersion != m_operandsProvider.OperandsVersion )
			{
				this.ClearCachedItems();

				m_cachedOperandsVersion = m_operandsProvider.OperandsVersion;
				m_cachedSequenceRevision = this.Sequence.RevisionId;
			}
		}
		
		private void ClearCachedItems()
		{
			foreach (EvaluatorEntry entry in m_activeEvaluators)
				entry.m_evaluator.Dispose();

			m_activeEvaluators.Clear();
		}

		private ISequenceConditionEvaluator GetEvaluator( ISequenceCondition condition, AbsTime entryStartTime )
		{
			// Evaluators are matched by condition reference, so each condition of the current
			// entry is evaluated by one shared instance.
			EvaluatorEntry entry = m_activeEvaluators.Find(delegate(EvaluatorEntry e) { return e.m_condition == condition; });
			if( entry == null )
			{
				ISequenceConditionEvaluator evaluator = RunSequenceManager.CreateConditionEvaluator( condition, new ConditionEvaluatorContext(this.m_operandsProvider, entryStartTime));
				if( evaluator != null )
				{
					entry = new EvaluatorEntry( condition, evaluator );
					m_activeEvaluators.Add( entry );
				}
			}

			if( entry == null )
				return null;

			return entry.m_evaluator;
		}

		/// <summary>
		/// Evaluates the specified conditions.
		/// </summary>
		/// <param name="sequenceConditionsCollection">Collection of conditions to evaluate.</param>
		/// <param name="waitType">Specifies if all or any one of the conditions must be true.</param>
		/// <param name="entryStartTime">The tentative start time for the entry the conditions applies to.</param>
		/// <returns><c>true</c> if all conditions were valid. Otherwise <c>false</c>.</returns>
		private bool EvaluateConditions( SequenceConditionsCollection sequenceConditionsCollection, EventMonitorWaitType waitType, AbsTime entryStartTime )
		{
			// WaitForAll starts true and any unmet condition clears it; WaitForAny starts false
			// and any met condition sets it.
			bool isTrue = waitType == EventMonitorWaitType.WaitForAll;
			
			foreach( ISequenceCondition condition in sequenceConditionsCollection )
			{
				ISequenceConditionEvaluator evaluator = this.GetEvaluator( condition, entryStartTime );
				if( evaluator != null )
				{
					if( evaluator.IsConditionMet() )
					{
						if( waitType == EventMonitorWaitType.WaitForAny )
							isTrue = true;
							
					}
					else
					{
						if( waitType == EventMonitorWaitType.WaitForAll )
							isTrue = false;
					}
				}
				else
				{
					StandardLogger.Error( 
						string.Format( "Failed to create an evaluator for condition '{0}'", condition.Identifier ));
				}
			}
			
			return isTrue;
		}

		private SequenceEntry GetCurrentEntry( SequenceCursor cursor )
		{
			if( cursor == null )
				return null;

			int[] positions = cursor.GetPositions();

			ISequenceEntryContainer curr = this.Sequence;
			SequenceEntry entry = null;
			for( int i = 0; i < positions.Length; i++ )
			{
				int index = positions[i];
				SequenceEntryCollection entries = curr.Entries;

				// Out-of-range positions, including -1 and the end-of-sequence position, have no
				// entry and return null.
				if( index < 0 || index >= entries.Count )
					return null;
				
				entry = entries[index];

				if( entry is ISequenceEntryContainer )
				{
					curr = (ISequenceEntryContainer) entry;
				}
				else
				{
					if( i < positions.Length - 1 )
						throw new InvalidOperationException( "Only the most nested entry of a cursor can be a condition or an action." );

					return entry;
				}
			}

			return entry;
		}

		private ISequenceEntryContainer GetCurrentEntryContainer( SequenceCursor cursor )
		{
			if( cursor == null )
				return null;

			int[] positions = cursor.GetPositions();

			ISequenceEntryContainer curr = this.Sequence;
			// The last position is skipped, since this walk only resolves the container holding
			// the current entry.
			for( int i = 0; i < positions.Length - 1; i++ )
			{
				int index = positions[i];

				// A -1 level has not been entered yet, so the deepest container resolved so far is
				// returned.
				if( index < 0 )
					break;

				SequenceEntryCollection entries = curr.Entries;

				if( index >= entries.Count )
					return null;

				SequenceEntry entry = entries[index];

				if( entry is ISequenceEntryContainer )
				{
					curr = (ISequenceEntryContainer) entry;
				}
				else
				{
					throw new InvalidOperationException( "Only the most nested entry of a cursor can be a condition or an action." );
				}
			}

			return curr;
		}

		#endregion

		#endregion


		#region Internal Thread Interface

		/// <inheritdoc/>
		protected override internal void RestartSequence()
		{
			// Only a sequence that has run to its end can be restarted; otherwise nothing happens.
			if( m_cursor.EndReached )
			{
				int[] positions = m_cursor.GetPositions();
				// Append an DelayCondition to the current top level entry, which wait until time has ended, and put the cursor before this new entry:
				
				SequenceConditionsEntry conditionsEntry = new SequenceConditionsEntry();
				// The delay covers the time since the end was reached and is inserted at the end
				// position, so the restarted entry is already elapsed and Poll moves on.
				DelaySequenceCondition condition = new DelaySequenceCondition( DelayConditionIds.ElapsedOver );
				condition.Settings.Duration = AbsTime.Now - this.EndReachedTime;
				conditionsEntry.Items.Add( condition );
				
				this.Sequence.Entries.Insert(positions[0], conditionsEntry );

				this.Poll();
			}
		}
		#endregion




		#region Manage actions

		/// <inheritdoc/>
		public override void Stop()
		{
			using( this.BeginChange( true ) )
			{
				this.m_stopped = true;
			}
		}

		/// <summary>
		/// If the current entry is something which should be executed, such as an ActionsEntry or a SequenceMeasurementEntry, then
		/// perform the action.
		/// </summary>
		private void ExecuteEntry()
		{
			SequenceEntry entry = this.GetCurrentEntry(m_cursor);
			if( entry is ActionsEntry )
			{
				this.PerformActions( (ActionsEntry) entry );
			}
		}

		private void PerformActions(ActionsEntry actionsEntry)
		{
			// Actions must all finish before the next actions entry starts, which Poll and
			// StepToNext ensure by not advancing while any are active.
			if( m_activeActions.Count > 0 )
				throw new InvalidOperationException("Actions are already being performed.");

			foreach( IAction action in actionsEntry.Items )
			{
				IActionExecutor executor = RunSequenceManager.CreateActionExecutor(action, m_operandsProvider);
				if( executor != null )
				{
					try
					{
						IActiveAction activeAction = executor.BeginPerformAction();
						this.m_activeActions.Add( new ActionEntry( action, activeAction ) );
					}
					catch( Exception exception )
					{
						StandardLogger.Error(
							string.Format( "Failed to perform action '{0}'", action.Identifier ), exception );

						// Non-fatal failures are logged and the other actions still start; fatal
						// ones propagate.
						if( ExceptionManager.IsFatalException( exception ) )
							throw;
					}
				}
				else
				{
					StandardLogger.Error(
						string.Format( "Failed to create an executor for action '{0}'", action.Identifier ) );
				}
			}
		}

		#endregion // Manage actions

		#region Private fields

		#region Changeable sequence entry state fields

		/// <summary>
		/// The cursor identifying the entry in the sequence that the cursor controls.
		/// <p>
		/// Changes for each entry reached in <see cref="Poll"/>.
		/// </p></summary>
		private SequenceCursor m_cursor;

		/// <summary>
		/// Initialized each time the cursor cursor is advanced to a new entry.
		/// </summary>
		private AbsTime m_entryStartTime;

		/// <summary>
		/// List of actions that are currently being performed.
		/// </summary>
		private List<ActionEntry> m_activeActions = new List<ActionEntry>();
		#endregion


		#region General fields

		/// <summary>
		/// Holds one start time per nested container level, kept in step with the cursor depth by
		/// AdvanceCursor.
		/// </summary>
		private List<AbsTime> m_repeatStartTimes = new List<AbsTime>();

		private List<EvaluatorEntry> m_activeEvaluators = new List<EvaluatorEntry>();

		/// <summary>
		/// Cursor changed event dispatcher.
		/// </summary>
		private EventDispatcher<SequenceCursorEventArgs> m_cursorChanged = new EventDispatcher<SequenceCursorEventArgs>();

		/// <summary>
		/// Operand provider that this executor should use for operand values.
		/// </summary>
		private ISequenceOperandsProvider m_operandsProvider;

		/// <summary>
		/// Indicates if the executor should stop.
		/// </summary>
		private bool m_stopped = false;

		#endregion


		/// <summary>
		/// Cached version of the <see cref="ISequenceOperandsProvider.OperandsVersion"/> value. 
		/// </summary>
		private int m_cachedOperandsVersion;

		/// <summary>
		/// Value of <see cref="RunSequence.RevisionId"/> when the last executor entries where cached.
		/// </summary>
		private Guid m_cachedSequenceRevision;

		#endregion // Private fields



		#region Private classes

		private sealed class EvaluatorEntry
		{
			internal ISequenceCondition m_condition;
			internal ISequenceConditionEvaluator m_evaluator;

			internal EvaluatorEntry( ISequenceCondition condition, ISequenceConditionEvaluator evaluator )
			{
				this.m_condition = condition;
				this.m_evaluator = evaluator;
			}
		}
		
		private sealed class ActionEntry
		{
			internal IAction m_action;
			internal IActiveAction m_activeAction;

			internal ActionEntry( IAction action, IActiveAction activeAction )
			{
				this.m_action = action;
				this.m_activeAction = activeAction;
			}
		}
		#endregion // Private classes



	}
}
