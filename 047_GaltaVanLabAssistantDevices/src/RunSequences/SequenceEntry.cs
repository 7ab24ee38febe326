using System;
using System.Collections.Generic;
using System.ComponentModel;

using GaltaVan.Data;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
	/// <summary>
	/// The base for every entry in a run sequence. It owns the entry's EntryId and its parent link,
	/// and it passes property changes on to the containing sequence.
	/// </summary>
	[Serializable]
	public abstract class SequenceEntry : INotifyPropertyChanged, IDataSetSerializable, IDataSetDeserializable {

		#region Fields

		private ISequenceEntryContainer m_parent;
		private Guid m_entryId;
		[NonSerialized]
		private PropertyChangedEventHandler m_propertyChanged;

		#endregion

		#region Virtual Methods

        public abstract ValidationErrors Validate(ISequenceOperandsProvider resolverProvider);
        public abstract bool AllowEditWhileActive { get; }
        public abstract IRunSequenceOperand[] GetAllOperands();
        public abstract IRunSequenceItem[] GetOperandItems(IRunSequenceOperand operand);

		#endregion

		#region Construction
        /// <summary>
        /// Creates a clone of this entry
        /// </summary>
        /// <param name="createNewId">If true, a new EntryId will be assigned to the clone</param>
        /// <returns></returns>
        public abstract SequenceEntry Clone(bool createNewId);

        /// <summary>
        /// Checks if the contents of the specified object is equal to the contents of this instance
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// The ContentsEquals doesn't compare the EntryIds. The EntryIds will be compared if the
        /// objects are of the same type.
        /// </remarks>
        public abstract bool ContentsEquals(SequenceEntry other);

        /// <summary>
        /// With createNewEntryId false, the clone keeps the original's id, so the two compare as
        /// the same entry in ContentsEquals.
        /// </summary>
        protected SequenceEntry(SequenceEntry other, bool createNewEntryId){
            if (createNewEntryId)
                m_entryId = Guid.NewGuid();
            else
                m_entryId = other.m_entryId;
        }

		protected SequenceEntry() {
			m_entryId = Guid.NewGuid();
		}

        #endregion
        #region Protected Methods
        protected virtual void OnParentChanged() {
        }

        #endregion
        #region Public Properties
        #region Internal Properties

        /// <summary>
        /// Called by a parent when the sequence parent has changed.
        /// </summary>
        /// <remarks>
        /// This method should only be called by the Parent.
        /// </remarks>
        internal void NotifyParentChanged(){
            OnParentChanged();
        }
        /// <summary>
        /// Gets the sequence that contains this entry.
        /// </summary>
        public RunSequence Sequence{
            get{
                if (m_parent != null)
                    return m_parent.Sequence;
                return null;
            }
        }

		public ISequenceEntryContainer Parent {
			get { return m_parent; }
		}

        /// <summary>
        /// Sets the new parent.
        /// </summary>
        /// <param name="value"></param>
        internal void SetParent(ISequenceEntryContainer value){
            // Setting the same parent again does nothing and sends no notification.
            if (m_parent != value){
                ISequenceEntryContainer oldParent = m_parent;
                // Clear the parent pointer before updating the parent lists.
                // Otherwise a recursive call may occur (depending on lists for example).
                m_parent = null;
                if (oldParent != null)
                    oldParent.Entries.Remove(this);

                m_parent = value;
                // Called for null too, so a subclass sees the entry being detached.
                NotifyParentChanged();
            }
        }
		#endregion Internal Properties
		/// <summary>
		/// A unique id for this SequenceEntry.
		/// </summary>
		public Guid EntryId {
			get { return m_entryId; }
		}
		#endregion
		#region Protected Methods
		protected void RaisePropertyChanged(string propertyName) {
			OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            // Local listeners are notified before the whole sequence is told it changed; an entry
            // with no parent only notifies its own listeners.
            if (Sequence != null)
                Sequence.NotifySequenceChanged();
		}
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) {
			// Copying to a local keeps the null check and the call consistent if a handler is
			// removed concurrently.
			PropertyChangedEventHandler temp = m_propertyChanged;
			if (temp != null)
				temp(this, e);
		}
		#endregion
		#region INotifyPropertyChanged Members
		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged {
			add { m_propertyChanged += value; }
			remove { m_propertyChanged -= value; }
		}
		#endregion

		#region IDataSetSerializable Members

		/// <summary>
		/// Creates a DataSet representation of this instance.
		/// </summary>
		/// <param name="serializer">The DataSet serializer</param>
		/// <returns>A DataSet representation of this instance.</returns>
		protected virtual GaltaVan.DataSets.Value ToDataSet(DataSetSerializer serializer) {
			DataSet data = new DataSet();
			// The parent is serialised along with the entry, so the serializer must be able to
			// handle the back reference from parent to child.
			data.addValue(serializer.SerializeObject(m_parent), "parent");
			data.setString("entryId", this.m_entryId.ToString());
			return data;
		}

		protected virtual void InitFromDataSet(DataSetDeserializer deserializer, GaltaVan.DataSets.Value data,
			GaltaVan.Serialization.SerializableVersion version) {

			DataSet dataSet = (DataSet)data;
			m_parent = deserializer.Deserialize<ISequenceEntryContainer>(dataSet.getValue("parent"));
			// Data without an entryId gets a fresh id, so loading the same data twice gives two
			// different ids.
			if(dataSet.exists("entryId"))
				m_entryId = new Guid(dataSet.getString("entryId"));
			else
				m_entryId = Guid.NewGuid();
		}

		#endregion

		#region IDataSetSerializable Members

		GaltaVan.DataSets.Value IDataSetSerializable.ToDataSet(DataSetSerializer serializer) {
			return ToDataSet(serializer);
		}

		void IDataSetDeserializable.InitFromDataSet(
			DataSetDeserializer deserializer,
			Value data,
			GaltaVan.Serialization.SerializableVersion version) {

			InitFromDataSet(deserializer, data, version);
		}

		#endregion
	}
}
