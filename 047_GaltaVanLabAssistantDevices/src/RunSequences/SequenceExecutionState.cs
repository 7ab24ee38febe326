/*
 * Serializable snapshot of a running sequence: its entry type, the elapsed time and a read-only
 * list of per-item states.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	[Serializable]
	public class SequenceExecutionState
	{
		private SequenceEntryType m_entryType;
		private TimeSpan m_elapsedTime;
		private ReadOnlyCollection<ItemExecutionState> m_itemStates;

		public SequenceExecutionState(SequenceEntryType entryType, TimeSpan elapsedTime, ItemExecutionState[] itemStates)
		{
			m_elapsedTime = elapsedTime;
			// ReadOnlyCollection wraps the given array without copying it, so later changes to the
			// caller's array elements show through. A null array throws ArgumentNullException.
			m_itemStates = new ReadOnlyCollection<ItemExecutionState>(itemStates);
			m_entryType = entryType;
		}

		public SequenceEntryType EntryType
		{
			get { return m_entryType; }
		}

		public TimeSpan ElapsedTime
		{
			get { return m_elapsedTime; }
		}

		/// <summary>
		/// Although typed as IList, the underlying ReadOnlyCollection rejects Add, Remove and
		/// element assignment with NotSupportedException.
		/// </summary>
		public IList<ItemExecutionState> ItemStates
		{
			get { return m_itemStates; }
		}
	}
}
