/*
 * Forms the base of run sequence items. Each item holds a back-reference to its owning
 * RunSequence, an item identifier, a per-instance Guid, and settings that are created lazily
 * through the abstract CreateSettings. Assigning Settings copies the value into the existing
 * settings object and then tells the owning sequence it changed. ToDataSet and InitFromDataSet
 * store the sequence, instanceId, identifier and optional settings keys. The explicit interface
 * members forward to the protected virtual versions, so subclasses can append their own data.
 */
using System;
using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Serialization;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	/// <summary>
	/// Base class of an item in a RunSequence.
	/// </summary>
	[Serializable()]
    public abstract class RunSequenceItem :  IRunSequenceItem, IDataSetSerializable, IDataSetDeserializable
	{
	    /// <summary>
	    /// This is the owning sequence, told about settings changes. It is null while the item is
	    /// not attached to a sequence.
	    /// </summary>
	    private RunSequence m_sequence;
	    private SequenceItemId m_identifier;
        private SequenceItemSettings m_settings;
        /// <summary>
        /// The instance id tells apart items that share one identifier; ContentsEquals compares it.
        /// </summary>
        private Guid m_instanceId;

        
        protected abstract SequenceItemSettings CreateSettings();

        /// <summary>
        /// Returns a formatted rich text description of the item.
        /// </summary>
        public abstract string RtfDescription { get; }

        /// <summary>
        /// Validates the current settings.
        /// </summary>
        /// <param name="resolverProvider">The provider used to look up entities.</param>
        public abstract ValidationErrors ValidateSettings(ISequenceOperandsProvider resolverProvider);

        /// <summary>
        /// Identifies the device interfaces and general entities used by this execution item.
        /// </summary>
        public abstract System.Collections.ObjectModel.ReadOnlyCollection<IRunSequenceOperand> Operands { get; }

        public abstract IRunSequenceItem Clone(bool createNewInstanceId);

	    /// <summary>
	    /// Settings are not created here; the first read of Settings creates them.
	    /// </summary>
	    protected RunSequenceItem(SequenceItemId identifier, Guid instanceId)
	    {
	        m_identifier = identifier;
            m_instanceId = instanceId;
	    }

        protected RunSequenceItem(RunSequenceItem other, bool createNewInstanceId)
        {
            if (other == null)
                throw new ArgumentNullException("other ");

            m_identifier = other.m_identifier;

            // With createNewInstanceId true the copy counts as a distinct instance, so
            // ContentsEquals against the original returns false.
            if (createNewInstanceId)
                m_instanceId = Guid.NewGuid();
            else
                m_instanceId = other.m_instanceId;

            // Going through the Settings getter may create settings on the source item. Cloning
            // them keeps the two items from sharing one settings object.
            if (other.Settings != null)
                m_settings = other.Settings.Clone();
        }

        protected virtual void OnOwnerChanged()
        {
            
        }

        /// <summary>
        /// A detached item (no sequence) changes silently.
        /// </summary>
        void NotifySettingsChanged()
        {
            if (m_sequence != null)
                m_sequence.NotifySequenceChanged();
        }

		public RunSequence Sequence
		{
			get { return  m_sequence; }
			set
			{
				// Assigning the same sequence again is a no-op, so OnOwnerChanged runs only on a
				// real change.
				if (m_sequence != value)
				{
					m_sequence = value;
					OnOwnerChanged();
				}
			}
		}

	    public SequenceItemId Identifier
	    {
	        get { return m_identifier; }
	    }

	    public SequenceItemSettings Settings
	    {
	        get
	        {
	            // If CreateSettings returns null, nothing is cached and every later read calls it
	            // again.
	            if (m_settings == null)
	                m_settings = CreateSettings();

	            return m_settings;
	        }
	        set
	        {
	            if (m_settings == null)
	                m_settings = CreateSettings();

	            if (m_settings != null)
	            {
	                // Assign copies into the existing object, so references to it held elsewhere
	                // see the new values. If CreateSettings gave null, the value is ignored and no
	                // notification is sent.
	                m_settings.Assign(value);
	                NotifySettingsChanged();
	            }
	        }
	    }

	    /// <summary>
        /// Validates the current settings.
        /// </summary>
        /// <returns>Returns the validation errors that were detected.</returns>
        public virtual ValidationErrors Validate(ISequenceOperandsProvider resolverProvider)
        {
            ValidationErrors errors = new ValidationErrors();
            if (Settings != null)
                errors.AddSubErrors(Settings.InstanceId,ValidateSettings(resolverProvider));
            
            return errors;
        }
        
        #region Cloning, Serialization and Compares
        
        protected bool ContentsEquals(RunSequenceItem other)
        {
            if (other == null)
                return false;

            // The identifier and owning sequence are not compared. Object.Equals treats two null
            // settings as equal.
            return m_instanceId == other.m_instanceId && Object.Equals(m_settings, other.m_settings); 
    	}

        public Guid InstanceId
        {
            get { return m_instanceId; }
        }

        #region IDataSetSerializable and IDataSetDeserializable
        protected virtual Value ToDataSet(DataSetSerializer serializer)
        {
            DataSet data = new DataSet();

            // The owning sequence is written through the serializer, and InitFromDataSet reads it
            // back under the same key.
            data.addValue(serializer.SerializeObject(m_sequence), "sequence");
            // Guid.ToString gives the hyphenated form, which the Guid(string) constructor in
            // InitFromDataSet parses back.
            data.setString("instanceId", m_instanceId.ToString());
            data.setString("identifier", m_identifier.ToString());
            if (m_settings != null)
                data.addValue(serializer.SerializeObject(m_settings), "settings");

            return data;
        }

        protected virtual void InitFromDataSet(DataSetDeserializer deserializer, Value data, SerializableVersion version)
        {
            DataSet dsData = (DataSet) data;

            m_sequence = deserializer.Deserialize<RunSequence>(dsData.getValue("sequence"));

            // Data lacking an instanceId gets a fresh Guid instead of failing.
            StringValue tempValue = dsData.getValueWeak("instanceId") as StringValue;
            if (tempValue != null)
                m_instanceId = new Guid(tempValue.Get());
            else
                m_instanceId = Guid.NewGuid();

            // The identifier is rebuilt from the text its ToString wrote.
            m_identifier = new SequenceItemId(dsData.getString("identifier"));
            // With no stored settings the field stays null and is created lazily on first access.
            if (dsData.exists("settings"))
                m_settings = deserializer.Deserialize<SequenceItemSettings>(dsData.getValue("settings"));
        }

        /// <summary>
        /// The explicit interface members forward to the virtual methods, so subclass overrides
        /// such as DeviceSequenceItem's run during serialization.
        /// </summary>
        Value IDataSetSerializable.ToDataSet(DataSetSerializer serializer)
        {
            return ToDataSet(serializer);
        }

	    void IDataSetDeserializable.InitFromDataSet(DataSetDeserializer deserializer, Value data, SerializableVersion version)
        {
            InitFromDataSet(deserializer, data, version);
        }
        #endregion

        #endregion
	}
}
