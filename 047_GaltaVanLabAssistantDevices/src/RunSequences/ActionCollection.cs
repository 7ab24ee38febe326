/*
 * Holds the actions owned by a RunSequence, keeps each action's Sequence pointing at that owner,
 * and tells the owner after every insert, removal or replacement. A collection created without a
 * sequence leaves its actions detached until Sequence is set.
 */
using System;

using GaltaVan.Collections;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    [Serializable]
    public sealed class ActionCollection : SimpleBindingList<IAction>
    {
        private RunSequence m_sequence;

        internal ActionCollection(RunSequence sequence)
        {
            this.m_sequence = sequence;
        }

        internal ActionCollection()
        {

        }

        /// <summary>
        /// Clones each action of other and passes createNewInstanceId through to Clone.
        /// </summary>
        internal ActionCollection(RunSequence sequence, ActionCollection other, bool createNewInstanceId) 
        {
            this.m_sequence = sequence;
            foreach (IAction action in other)
            {
                base.Add((IAction)action.Clone(createNewInstanceId));
            }
        }

        internal RunSequence Sequence
        {
            get { return m_sequence; }
            // Assigning a new owner re-points every held action; setting the same sequence again
            // does nothing.
            set
            {
                if (m_sequence != value)
                {
                    m_sequence = value;
                    foreach (IAction action in InnerList)
                        action.Sequence = m_sequence;
                }
            }
        }

        protected override void OnInsertComplete(int index, IAction value)
        {
            value.Sequence = this.m_sequence;
            if (m_sequence != null)
                m_sequence.NotifySequenceChanged();

            base.OnInsertComplete(index, value);
        }

        protected override void OnRemoveComplete(int index, IAction value)
        {
            value.Sequence = null;
            if (m_sequence != null)
                m_sequence.NotifySequenceChanged();

            base.OnRemoveComplete(index, value);
        }

        /// <summary>
        /// Storing the same instance again at an index keeps its Sequence, but the owner is still
        /// notified.
        /// </summary>
        protected override void OnSetComplete(int index, IAction oldValue, IAction newValue)
        {
            if (oldValue != newValue)
            {
                oldValue.Sequence = null;
                newValue.Sequence = m_sequence;
            }

            if (m_sequence != null)
                m_sequence.NotifySequenceChanged();
            base.OnSetComplete(index, oldValue, newValue);
        }
    }
}
