/*
 * Groups several sequence conditions into one run-sequence entry, together with a wait type that
 * chooses between waiting for any and waiting for all of them. The items collection is the shared
 * state. Operand lookup, validation, serialization, cloning and content comparison all walk it.
 * OnParentChanged keeps its Sequence in step with the entry's own. DeviceCondition is the base for
 * conditions whose operands are device interfaces; it compares contents only with an object of the
 * exact same runtime type.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Collections;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
	[Serializable]
    public sealed class SequenceConditionsEntry : SequenceEntry {

        #region Constructors

		public SequenceConditionsEntry() {
            m_items = new SequenceConditionsCollection();
		}

        public SequenceConditionsEntry(ISequenceCondition eventMonitor){
            m_items = new SequenceConditionsCollection();
            m_items.Add(eventMonitor);
        }

        private SequenceConditionsEntry(SequenceConditionsEntry other, bool createNewEntryId)
            : base(other, createNewEntryId)
        {
            // The copy passes createNewEntryId down to the items collection as well, so the copied
            // conditions follow the same id choice as the entry.
            m_items = new SequenceConditionsCollection(null, other.m_items, createNewEntryId);
            this.waitType = other.waitType;
        }

        #endregion

        #region Fields

        private SequenceConditionsCollection m_items;
        /// <summary>
        /// A new entry waits for any of its conditions until WaitType is changed.
        /// </summary>
        private EventMonitorWaitType waitType = EventMonitorWaitType.WaitForAny;
        #endregion

        #region Properties

        /// <summary>
        /// The certaincond type
        /// </summary>
        public EventMonitorWaitType WaitType{
            get { return waitType; }
            set{
                // Setting the current value again does nothing and raises no change notification.
                if (waitType != value){
					// Only the two defined wait types are accepted; any other value, such as a
					// cast integer, throws before the field changes.
					if (value != EventMonitorWaitType.WaitForAll && value != EventMonitorWaitType.WaitForAny)
						throw new ArgumentException("Invalid WaitType", "value");

                    waitType = value;
                    RaisePropertyChanged("WaitType");
                }
            }
        }

        public SequenceConditionsCollection Items
        {
            get{ return m_items; }
        }

        public override bool AllowEditWhileActive
        {
            get { return true; }
        }

        #endregion
        #region Public Methods

        public override IRunSequenceOperand[] GetAllOperands()
        {
            // Store the Item-Operands in a dictionary to remove duplicates.
            Dictionary<IRunSequenceOperand, bool> dictOperands
                = new  Dictionary<IRunSequenceOperand, bool>(ReferenceComparer<IRunSequenceOperand>.Comparer);
            
            foreach (ISequenceCondition item in m_items){
                foreach (IRunSequenceOperand op in item.Operands){
                    if (!dictOperands.ContainsKey(op))
                        dictOperands[op] = true;
                }
            }

            IRunSequenceOperand[] operands = new IRunSequenceOperand[dictOperands.Count];
            dictOperands.Keys.CopyTo(operands, 0);
            return operands;
        }

        public override IRunSequenceItem[] GetOperandItems(IRunSequenceOperand operand)
        {
            List<IRunSequenceItem> dependentItems = new List<IRunSequenceItem>();

            foreach (ISequenceCondition item in m_items)
            {
                foreach (IRunSequenceOperand itemOperand in item.Operands)
                {
                    // The operands are interface-typed, so == compares references. This matches
                    // the reference-based de-duplication in GetAllOperands.
                    if (itemOperand == operand)
                    {
                        dependentItems.Add(item);
                        // Stops scanning this item's operands after the first match, so an item
                        // that references the operand twice is listed only once.
                        break;
                    }
                }
            }
            return dependentItems.ToArray();
        }
 
        #endregion

        #region Protected Methods
        protected override void OnParentChanged() {
            base.OnParentChanged ();
            // Passes the new Sequence on to the items collection, so conditions follow the entry
            // whenever SetParent moves it.
            m_items.Sequence = this.Sequence;
        }
        #endregion
        #region Internal Methods

        public override ValidationErrors Validate(ISequenceOperandsProvider resolverProvider) {
            ValidationErrors errors = new ValidationErrors();
            foreach(ISequenceCondition exec in m_items) {
                // Each condition's errors are grouped under its InstanceId, so errors from
                // different conditions remain distinguishable.
                errors.AddSubErrors(exec.InstanceId, exec.Validate(resolverProvider));
            }

            return errors;
        }

        #endregion

        #region Private Methods
        #endregion

        #region IDataSetSerializable Members

        protected override GaltaVan.DataSets.Value ToDataSet(DataSetSerializer serializer) {
            DataSet data = (DataSet)base.ToDataSet(serializer);
            VectorValue vvCond = new VectorValue();
            foreach(ISequenceCondition exec in m_items) {
                vvCond.Add(serializer.SerializeObject(exec));
            }
            data.addValue(vvCond, "items");

            // The wait type is stored as its integer value and cast back in InitFromDataSet
            // without passing through the WaitType setter's check.
            data.setInteger("waitType", (int)waitType);
            return data;
        }

        protected override void InitFromDataSet(DataSetDeserializer deserializer, GaltaVan.DataSets.Value data, GaltaVan.Serialization.SerializableVersion version) {
            // The base call restores the parent first; Sequence resolves through that parent, so
            // the new collection below can be given it.
            base.InitFromDataSet(deserializer, data, version);

            DataSet dataSet = (DataSet)data;
            VectorValue vvCond = dataSet.getValue("items") as VectorValue;

            m_items = new SequenceConditionsCollection(Sequence);
            foreach(Value val in vvCond) {
                m_items.Add(deserializer.Deserialize<ISequenceCondition>(val));
            }
            waitType = (EventMonitorWaitType)dataSet.getRawInteger("waitType");
        }
        #endregion	

        public override SequenceEntry Clone(bool createNewEntryId) {
            return new SequenceConditionsEntry(this, createNewEntryId);
        }

        public override bool ContentsEquals(SequenceEntry obj) {
            SequenceConditionsEntry condition = obj as SequenceConditionsEntry;
            if(condition != null) {
                // Entries with different EntryIds are never equal. The items are then compared
                // pairwise in order, so the same conditions in a different order make the entries
                // unequal.
                if(EntryId != condition.EntryId || waitType != condition.waitType || m_items.Count != condition.m_items.Count)
                    return false;

                for(int k = 0; k < m_items.Count; k++){
                    if (!m_items[k].ContentsEquals(condition.m_items[k]))
                        return false;
                }

                return true;
            }
            return false;
        }
	}

    [Serializable]
    public abstract class DeviceCondition : DeviceSequenceItem, ISequenceCondition {
        protected DeviceCondition(SequenceItemId idCondition, DeviceInterfaceOperand[] devInterfaceEntries)
            : base(idCondition, devInterfaceEntries) {
        }
        protected DeviceCondition(DeviceCondition other, bool createNewInstanceId)
            : base(other, createNewInstanceId) {
        }
        public virtual bool ContentsEquals(ISequenceCondition other) {
            // Requires the exact same runtime type, so a subclass instance never equals a
            // base-class instance even when the shared fields match.
            return other != null && other.GetType() == GetType() && base.ContentsEquals((RunSequenceItem)other);
        }
    }
}
