/*
 * Groups an ordered list of actions as one sequence entry. It answers operand queries by walking
 * every action's Operands, validates each action in turn, and serializes the actions as a vector
 * under the key "items". It compares with another entry by id and then by each action in order.
 * The action list learns its owning sequence from OnParentChanged and from deserialization, not
 * from the constructors.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Collections;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    [Serializable]
    public sealed class ActionsEntry : SequenceEntry
    {
        private ActionCollection m_items = new ActionCollection();

        public ActionsEntry()
        {
            this.m_items = new ActionCollection();
        }

        public ActionsEntry(IAction action)
        {
            this.m_items = new ActionCollection();
            this.m_items.Add(action);
        }

        /// <summary>
        /// The cloned list starts with no owner sequence; its owner is set later through
        /// OnParentChanged.
        /// </summary>
        private ActionsEntry(ActionsEntry other, bool createNewEntryId)
            : base(other, createNewEntryId)
        {
            this.m_items = new ActionCollection(null, other.m_items, createNewEntryId);
        }

        public ActionCollection Items
        {
            get { return m_items; }
        }

        public override bool AllowEditWhileActive
        {
            get { return false; }
        }

        public override IRunSequenceOperand[] GetAllOperands()
        {
            // Uses reference identity, so two distinct operand objects are both kept even if
            // Equals would call them equal. One object shared by several actions is listed only
            // once.
            Dictionary<IRunSequenceOperand, bool> foundOperands = new Dictionary<IRunSequenceOperand, bool>(ReferenceComparer<IRunSequenceOperand>.Comparer);

            foreach (IAction action in this.m_items)
            {
                foreach (IRunSequenceOperand operand in action.Operands)
                {
                    if (!foundOperands.ContainsKey(operand)) foundOperands[operand] = true;
                }
            }
            IRunSequenceOperand[] operands = new IRunSequenceOperand[foundOperands.Count];
            foundOperands.Keys.CopyTo(operands, 0);

            return operands;
        }

        /// <summary>
        /// Matches by reference. The break adds an action at most once, even when the operand
        /// appears in its Operands more than once.
        /// </summary>
        public override IRunSequenceItem[] GetOperandItems(IRunSequenceOperand operand)
        {
            List<IRunSequenceItem> resultList = new List<IRunSequenceItem>();
            foreach (IAction action in this.m_items)
            {
                foreach (IRunSequenceOperand op in action.Operands)
                {
                    if (op == operand)
                    {
                        resultList.Add(action);
                        break;
                    }
                }
            }

            return resultList.ToArray();
        }

        protected override void OnParentChanged()
        {
            base.OnParentChanged();

            this.m_items.Sequence = this.Sequence;
        }

        /// <summary>
        /// Each action's errors are grouped under that action's InstanceId.
        /// </summary>
        public override ValidationErrors Validate(ISequenceOperandsProvider resolverProvider)
        {
            ValidationErrors vErrors = new ValidationErrors();
            foreach (IAction action in this.m_items)
            {
                vErrors.AddSubErrors(action.InstanceId, action.Validate(resolverProvider));
            }
            return vErrors;
        }

        protected override Value ToDataSet(DataSetSerializer serializer)
        {
            DataSet dataSet = (DataSet)base.ToDataSet(serializer);
            VectorValue items = new VectorValue();
            foreach (IAction action in this.m_items)
            {
                items.Add(serializer.SerializeObject(action));
            }
            dataSet.addValue(items, "items");
            return dataSet;
        }

        /// <summary>
        /// The list is rebuilt with the current Sequence, so deserialized actions are attached to
        /// the owner as they are added.
        /// </summary>
        protected override void InitFromDataSet(DataSetDeserializer deserializer, Value data, GaltaVan.Serialization.SerializableVersion version)
        {
            base.InitFromDataSet(deserializer, data, version);
            DataSet dataSet = (DataSet)data;
            VectorValue items = dataSet.getValue("items") as VectorValue;
            m_items = new ActionCollection(Sequence);
            foreach (Value value in items)
            {
                m_items.Add(deserializer.Deserialize<IAction>(value));
            }
        }

        /// <summary>
        /// createNewEntryId also decides whether each cloned action gets a new instance id.
        /// </summary>
        public override SequenceEntry Clone(bool createNewEntryId)
        {
            return new ActionsEntry(this, createNewEntryId);
        }

        /// <summary>
        /// Anything other than an ActionsEntry is unequal. Equal entries need the same EntryId, the
        /// same count and pairwise ContentsEquals in order, so [a, b] compared with [b, a] gives
        /// false.
        /// </summary>
        public override bool ContentsEquals(SequenceEntry obj)
        {
            ActionsEntry otherEntry = obj as ActionsEntry;
            if (otherEntry != null)
            {
                if (this.EntryId != otherEntry.EntryId || this.m_items.Count != otherEntry.m_items.Count)
                {
                    return false;
                }
                for (int i = 0; i < m_items.Count; i++)
                {
                    if (!this.m_items[i].ContentsEquals(otherEntry.m_items[i]))
                        return false;
                }
                return true;
            }

            return false;
        }
    }
}
