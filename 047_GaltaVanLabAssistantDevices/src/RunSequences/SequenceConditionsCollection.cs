/*
 * Holds the conditions owned by a RunSequence in the same way as ActionCollection: each
 * condition's Sequence tracks the collection's owner, and the owner is notified after every
 * insert, removal or replacement.
 */
using System;

using GaltaVan.Collections;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    [Serializable]
    public sealed class SequenceConditionsCollection : SimpleBindingList<ISequenceCondition>
    {
        private RunSequence m_sequence;

        internal SequenceConditionsCollection(RunSequence sequence)
        {
            this.m_sequence = sequence;
        }

        /// <summary>
        /// Fills the list with clones of other's conditions, passing createNewInstanceId to each
        /// Clone.
        /// </summary>
        internal SequenceConditionsCollection(RunSequence sequence, SequenceConditionsCollection other, bool createNewInstanceId)
        {
            this.m_sequence = sequence;
            foreach (ISequenceCondition sc in other)
            {
                base.Add((ISequenceCondition)sc.Clone(createNewInstanceId));
            }
        }

        internal SequenceConditionsCollection()
        {

        }

        internal RunSequence Sequence
        {
            get { return m_sequence; }
            // Only a change of owner re-points the conditions, which are walked through InnerList.
            set
            {
                if (m_sequence != value)
                {
                    m_sequence = value;
                    foreach (ISequenceCondition condition in InnerList)
                        condition.Sequence = m_sequence;
                }
            }
        }

        protected override void OnInsertComplete(int index, ISequenceCondition value)
        {
            value.Sequence = this.m_sequence;
            if (m_sequence != null)
                m_sequence.NotifySequenceChanged();

            base.OnInsertComplete(index, value);
        }

        /// <summary>
        /// A removed condition is detached by clearing its Sequence before the owner is notified.
        /// </summary>
        protected override void OnRemoveComplete(int index, ISequenceCondition value)
        {
            value.Sequence = null;
            if (m_sequence != null)
                m_sequence.NotifySequenceChanged();

            base.OnRemoveComplete(index, value);
        }

        /// <summary>
        /// When the same instance is stored again it keeps its Sequence, yet the owner still gets a
        /// change notice.
        /// </summary>
        protected override void OnSetComplete(int index, ISequenceCondition oldValue, ISequenceCondition newValue)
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
