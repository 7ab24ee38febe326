/*
 * Defines sequence entries that hold conditions and child entries: an abstract container base, a
 * repeat entry with an optional count, and an if entry with no extra state, plus the collection
 * that holds child entries. The base class combines its conditions and children for operand
 * lookup, validation, serialization and comparison, recursing into children, and the subclasses
 * clone themselves through copy constructors. SequenceEntryCollection gives each inserted entry
 * its owner as parent, clears the parent on removal, and tells the owning sequence after every
 * change. It also offers recursive search and moving a block of entries. Deserialization builds
 * both collections anew and also accepts an older key for the conditions.
 */
namespace GaltaVan.LabAssistant.Devices.RunSequences {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;

    using GaltaVan.Collections;
    using GaltaVan.Diagnostics;
    using GaltaVan.Util;
    using GaltaVan.Serialization;
    using GaltaVan.DataSets;
    using GaltaVan.DataSets.Serialization;

    

    /// <summary>
    /// WaitType accepts only WaitForAll or WaitForAny through its setter.
    /// </summary>
    [Serializable]
    public abstract class SequenceConditionalContainerEntry : SequenceEntry, ISequenceEntryContainer {
        SequenceEntryCollection m_entries;

        SequenceConditionsCollection m_conditions;

        EventMonitorWaitType m_waitType;
     
    
        /// <summary>
        /// m_waitType keeps the enum's default value until it is set or deserialized.
        /// </summary>
        public SequenceConditionalContainerEntry() {
            m_entries = new SequenceEntryCollection(this);
            m_conditions = new SequenceConditionsCollection();
        }

        /// <summary>
        /// Child entries are cloned with the same createNewEntryId flag. Conditions are copied with
        /// no sequence, which OnParentChanged assigns once this entry gets a parent.
        /// </summary>
        protected SequenceConditionalContainerEntry(SequenceConditionalContainerEntry other, bool createNewEntryId) 
            : base(other, createNewEntryId) {
            m_entries = new SequenceEntryCollection(this, other.m_entries, createNewEntryId);
            m_conditions = new SequenceConditionsCollection(null, other.m_conditions, createNewEntryId);

            m_waitType = other.m_waitType;
        }

        public SequenceEntryCollection Entries {
            get { return m_entries; }
        }

        public SequenceConditionsCollection Conditions {
            get { return m_conditions; }
        }

        public EventMonitorWaitType WaitType {
            get { return m_waitType; }
            // Assigning the current value does nothing and raises no event; any other value
            // outside the two allowed kinds throws before the field changes.
            set {
                if (m_waitType != value) {
                    if (value != EventMonitorWaitType.WaitForAll && 
                            value != EventMonitorWaitType.WaitForAny) {
                        throw new ArgumentException("Invalid WaitType", "value");
                    }
                    m_waitType = value;
                    RaisePropertyChanged("WaitType");
                }
            }
        }

        public override bool AllowEditWhileActive {
            get { return true; }
        }

        /// <summary>
        /// Gathers distinct operands by reference identity, from the conditions and then
        /// recursively from each child, using the dictionary as a set. For example, an operand used
        /// by two conditions and one child appears once.
        /// </summary>
        public override IRunSequenceOperand[] GetAllOperands() {
            Dictionary<IRunSequenceOperand, bool> usedOperands = new Dictionary<IRunSequenceOperand, bool>(GaltaVan.Util.ReferenceComparer<IRunSequenceOperand>.Comparer);

            foreach(ISequenceCondition condition in m_conditions) {
                foreach(IRunSequenceOperand operand in condition.Operands) {
                    if(!usedOperands.ContainsKey(operand))
                        usedOperands[operand] = true;
                }
            }

            foreach(SequenceEntry entry in m_entries) {
                
                IRunSequenceOperand[] subOperands = entry.GetAllOperands();

                foreach(IRunSequenceOperand operand in subOperands) {
                    if(!usedOperands.ContainsKey(operand))
                        usedOperands[operand] = true;
                }
            }

            IRunSequenceOperand[] operands = new IRunSequenceOperand[usedOperands.Count];
            usedOperands.Keys.CopyTo(operands, 0);
            return operands;
        }

        /// <summary>
        /// Uses the same reference identity, because == on interface types compares references.
        /// </summary>
        public override IRunSequenceItem[] GetOperandItems(IRunSequenceOperand operand) 
        {
            List<IRunSequenceItem> list = new List<IRunSequenceItem>();

            foreach(ISequenceCondition condition in m_conditions) {
                foreach(IRunSequenceOperand subOperand in condition.Operands) {
                    // break keeps a condition that uses the operand several times from being
                    // listed more than once.
                    if(subOperand == operand) {
                        list.Add(condition);
                        break;
                    }
                }
            }

            foreach(SequenceEntry entry in m_entries) {
                list.AddRange(entry.GetOperandItems(operand));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Pushes the current Sequence into the conditions and has every child refresh, so the
        /// whole subtree follows a re-parenting.
        /// </summary>
        protected override void OnParentChanged() {
            base.OnParentChanged ();

            m_conditions.Sequence = Sequence;

            foreach(SequenceEntry entry in m_entries) {
                entry.NotifyParentChanged();
            }
        }

        /// <summary>
        /// Child errors are keyed by the entry object and condition errors by the condition's
        /// InstanceId.
        /// </summary>
        public override ValidationErrors Validate(
            ISequenceOperandsProvider resolverProvider) {
            
            ValidationErrors errors = new ValidationErrors();

            foreach(SequenceEntry entry in m_entries) {
                errors.AddSubErrors(entry, entry.Validate(resolverProvider));
            }

            foreach(ISequenceCondition condition in m_conditions) {
                errors.AddSubErrors(condition.InstanceId, condition.Validate(resolverProvider));
            }

            return errors;
        }

        SequenceEntryCollection ISequenceEntryContainer.Entries {
            get { return this.Entries; }
        }

        /// <summary>
        /// Writes the keys "entries", "conditions" and "waitType"; InitFromDataSet reads them back
        /// under the same names.
        /// </summary>
        protected override GaltaVan.DataSets.Value ToDataSet(DataSetSerializer serializer) {
            DataSet data = (DataSet) base.ToDataSet(serializer);

            VectorValue sequenceValues = new VectorValue();
            foreach(SequenceEntry entry in m_entries) {
                sequenceValues.Add(serializer.SerializeObject(entry));
            }

            data.addValue(sequenceValues, "entries");


            VectorValue conditionValues = new VectorValue();
            foreach(ISequenceCondition condition in m_conditions) {
                conditionValues.Add(serializer.SerializeObject(condition));
            }

            data.addValue(conditionValues, "conditions");

            data.setInteger("waitType", (int) m_waitType);

            return data;
        }

        /// <summary>
        /// Both collections are replaced rather than cleared. Adding to a collection owned by this
        /// sets each child's parent through OnInsertComplete.
        /// </summary>
        protected override void InitFromDataSet(DataSetDeserializer deserializer, GaltaVan.DataSets.Value data, SerializableVersion version) {
            base.InitFromDataSet (deserializer, data, version);

            DataSet dataSet = (DataSet) data;

            VectorValue entries = (VectorValue) dataSet.getValue("entries");
            
            m_entries = new SequenceEntryCollection(this);
            foreach(GaltaVan.DataSets.Value item in entries) {
                m_entries.Add(deserializer.Deserialize<SequenceEntry>(item));
            }

            // getValueWeak is treated as possibly returning null. The older "stopConditions" key
            // is tried when "conditions" is absent, and a DataSetException follows if neither
            // exists.
            VectorValue conditions = (VectorValue) dataSet.getValueWeak("conditions");

#pragma warning disable 612,618
            if(conditions == null) {
                // Older format
                conditions = (VectorValue) dataSet.getValueWeak ("stopConditions");
            }
#pragma warning restore 612,618

            if(conditions == null) {
                throw new DataSetException("Invalid dataset for SequenceConditionalContainerEntry"); 
            }

            m_conditions = new SequenceConditionsCollection(Sequence);
            foreach(GaltaVan.DataSets.Value item in conditions) {
                m_conditions.Add(deserializer.Deserialize<ISequenceCondition>(item));
            }

            m_waitType = (EventMonitorWaitType) dataSet.getRawInteger("waitType");
        }

        /// <summary>
        /// Equal only for the same EntryId, wait type and counts, then pairwise in order, so the
        /// same children in another order compare unequal.
        /// </summary>
        public override bool ContentsEquals(SequenceEntry obj) {
            SequenceConditionalContainerEntry other = obj as SequenceConditionalContainerEntry;

            if(other != null) {
                if(EntryId != other.EntryId ||
                    m_waitType != other.m_waitType ||
                    m_entries.Count != other.m_entries.Count ||
                    m_conditions.Count != other.m_conditions.Count) {
                        return false;
                    }

                for(int i = 0; i < m_entries.Count; i++) {
                    if(!m_entries[i].ContentsEquals(other.m_entries[i])) {
                        return false;
                    }
                }

                for(int i = 0; i < m_conditions.Count; i++) {
                    if(!m_conditions[i].ContentsEquals(other.m_conditions[i])) {
                        return false;
                    }
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Compares like ContentsEquals but leaves child entries out. Subclasses override it to add
        /// their own fields.
        /// </summary>
        public virtual bool EqualsIgnoreEntries(SequenceConditionalContainerEntry other) {
            if(other != null) {
                if(EntryId != other.EntryId ||
                    m_waitType != other.m_waitType ||
                    m_conditions.Count != other.m_conditions.Count) {
                    return false;
                }

                for(int i = 0; i < m_conditions.Count; i++) {
                    if(!m_conditions[i].ContentsEquals(other.m_conditions[i])) {
                        return false;
                    }
                }

                return true;
            }
            else
                return false;
        }
    }

    /// <summary>
    /// A null repeatCount means no count is set.
    /// </summary>
    [Serializable]
    public sealed class SequenceRepeatEntry : SequenceConditionalContainerEntry {
        private int? repeatCount;

        public SequenceRepeatEntry() {
        }

        private SequenceRepeatEntry(SequenceRepeatEntry other, bool createNewEntryId) 
            : base(other, createNewEntryId) {

            this.repeatCount = other.repeatCount;
        }

        public int? RepeatCount {
            get {
                return repeatCount;
            }
            set {
                if(repeatCount != value) {
                    repeatCount = value;
                    RaisePropertyChanged("RepeatCount");
                }                
            }
        }

        protected override GaltaVan.DataSets.Value ToDataSet(DataSetSerializer serializer) {
            DataSet data = (DataSet) base.ToDataSet(serializer);

            // null is written as IntEx.Undefined, so 3 round-trips as 3 and null round-trips as
            // null.
            data.SetIntEx("repeatCount", 
                repeatCount.HasValue? (IntEx) repeatCount.Value : IntEx.Undefined);

            return data;
        }

        protected override void InitFromDataSet(DataSetDeserializer deserializer, GaltaVan.DataSets.Value data, SerializableVersion version) {
            base.InitFromDataSet(deserializer, data, version);

            DataSet dataSet = (DataSet) data;

            IntEx repeatCountEx = dataSet.GetIntEx("repeatCount");
            // An invalid stored value leaves repeatCount unchanged.
            if(repeatCountEx.Valid)
                repeatCount = repeatCountEx.Value;
        }

        public override SequenceEntry Clone(bool createNewEntryId)
        {
            return new SequenceRepeatEntry(this, createNewEntryId);
        }

        /// <summary>
        /// Nullable comparison: two nulls are equal, while null and 5 are not.
        /// </summary>
        public override bool ContentsEquals(SequenceEntry obj)
        {
            if(base.ContentsEquals (obj) &&
                obj is SequenceRepeatEntry)
                return repeatCount == ((SequenceRepeatEntry) obj).repeatCount;
            else
                return false;
        }

        public override bool EqualsIgnoreEntries(SequenceConditionalContainerEntry other) {
            if(base.EqualsIgnoreEntries (other) &&
                other is SequenceRepeatEntry)
                return repeatCount == ((SequenceRepeatEntry) other).repeatCount;
            else
                return false;
        }
    }

    /// <summary>
    /// Adds no state of its own; it only supplies Clone through its private copy constructor.
    /// </summary>
    [Serializable]
    public sealed class SequenceIfEntry : SequenceConditionalContainerEntry {    
        public SequenceIfEntry() {
        }

        SequenceIfEntry (SequenceIfEntry other, bool createNewEntryId) 
            : base (other, createNewEntryId) {
        }


        public override SequenceEntry Clone(bool createNewEntryId) {
            return new SequenceIfEntry(this, createNewEntryId);
        }
    }

   
    /// <summary>
    /// Belongs to one owner container, which becomes the parent of every entry it holds.
    /// </summary>
    [Serializable]
    public sealed class SequenceEntryCollection : SimpleBindingList<SequenceEntry> {
        ISequenceEntryContainer m_owner;

        internal SequenceEntryCollection(ISequenceEntryContainer owner) {
            m_owner = owner;
        }

        /// <summary>
        /// Adds a clone of each entry of other, in order.
        /// </summary>
        internal SequenceEntryCollection(ISequenceEntryContainer owner, SequenceEntryCollection other, bool createNewEntryId) {
            m_owner = owner;

            foreach(SequenceEntry entry in other)
                base.Add(entry.Clone(createNewEntryId));
        }

        internal ISequenceEntryContainer Owner {
            get { return m_owner; }
        }

        /// <summary>
        /// The parent is set before the sequence is notified, so listeners see the entry already
        /// attached.
        /// </summary>
        protected override void OnInsertComplete(int index, SequenceEntry value) {
            value.SetParent(m_owner);

            if(m_owner != null && m_owner.Sequence != null)
                m_owner.Sequence.NotifySequenceChanged();

            base.OnInsertComplete (index, value);
        }

        protected override void OnRemoveComplete(int index, SequenceEntry value) {
            value.SetParent (null);

            if(m_owner != null && m_owner.Sequence != null)
                m_owner.Sequence.NotifySequenceChanged();

            base.OnRemoveComplete (index, value);
        }

        /// <summary>
        /// Parents change only when a different object replaces the old one, but the sequence is
        /// notified either way.
        /// </summary>
        protected override void OnSetComplete(int index, SequenceEntry oldValue, SequenceEntry newValue) {
            if(oldValue != newValue) {
                oldValue.SetParent (null);
                newValue.SetParent (m_owner);
            }
            
            if(m_owner != null && m_owner.Sequence != null)
                m_owner.Sequence.NotifySequenceChanged();

            base.OnSetComplete (index, oldValue, newValue);
        }

        /// <summary>
        /// Compares references. With includeChildren it recurses depth-first into nested
        /// conditional containers; without it, only this level is checked.
        /// </summary>
        public bool Contains(SequenceEntry entry, bool includeChildren) {
            foreach(SequenceEntry se in InnerList) {
                if(se == entry)
                    return true;
                else if(includeChildren) {
                    SequenceConditionalContainerEntry conditionalEntry = se as SequenceConditionalContainerEntry;
                    if(conditionalEntry != null && conditionalEntry.Entries.Contains(entry, true))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the block of nEntries starting at orgIndex so that it starts at newIndex, shifting
        /// it one slot per step by adjacent swaps. For example, [A B C D E] with Move(1, 2, 3)
        /// gives [A D E B C], and Move(3, 2, 1) gives the same result.
        /// </summary>
        public void Move(int orgIndex, int nEntries, int newIndex) {
            if(orgIndex < 0 || orgIndex + nEntries > this.Count)
                throw new ArgumentOutOfRangeException("orgIndex");

            if(newIndex < 0)
                throw new ArgumentOutOfRangeException("newIndex");

            int delta = newIndex - orgIndex;

            // For forward moves, at least delta entries must follow the block: in the example, 5 -
            // 3 = 2, which is not less than delta 2.
            if(delta > 0 && (this.Count - (orgIndex + nEntries) < delta))
                throw new ArgumentOutOfRangeException("newIndex");

            // An empty block or zero shift returns without any notification.
            if(delta == 0 || nEntries == 0)
                return;

            if(delta > 0) {
                for(int step = 0; step < delta; step++) {
                    for(int i = nEntries; --i >= 0; ) {
                        SequenceEntry entry = this[orgIndex + step + 1 + i];

                        // Writes InnerList directly, so no insert or remove hooks run and parents
                        // stay as they are; one Reset notification is raised at the end.
                        InnerList[orgIndex + step + 1 + i] = InnerList[orgIndex + step + i];
                        InnerList[orgIndex + step + i] = entry;
                    }
                }
            }
            else {
                // Moving backward, each step swaps every block element, front to back, with the
                // slot before it.
                for(int step = 0; step < -delta; step++) {
                    for(int i = 0; i < nEntries; i++ ) {
                        SequenceEntry entry = this[orgIndex - step - 1 + i];

                        InnerList[orgIndex - step - 1 + i] = InnerList[orgIndex - step + i];
                        InnerList[orgIndex - step + i] = entry;
                    }
                }
            }

            if(m_owner != null && m_owner.Sequence != null)
                m_owner.Sequence.NotifySequenceChanged();

            OnListChanged(new System.ComponentModel.ListChangedEventArgs(System.ComponentModel.ListChangedType.Reset, -1));
        }

        /// <summary>
        /// Returns the first match depth-first in list order, or null when none is found.
        /// </summary>
        public SequenceEntry FindEntryById(Guid entryId, bool includeChildren) {
            foreach(SequenceEntry entry in InnerList) {
                if(entry.EntryId == entryId)
                    return entry;
                else if(includeChildren) {
                    SequenceConditionalContainerEntry conditionalContainer = entry as SequenceConditionalContainerEntry;
                    if(conditionalContainer != null) {
                        SequenceEntry containedEntry = conditionalContainer.Entries.FindEntryById(entryId, true);
                        if(containedEntry != null) {
                            return containedEntry;
                        }
                    }
                }
            }

            return null;
        }
    }
 
    

}
