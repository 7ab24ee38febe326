using System;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Serialization;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    /// <summary>
    /// Base class for settings objects using DataSets to store setting attributes
    /// </summary>
    [Serializable]
    public class DataSetSequenceItemSettings : SequenceItemSettings, IDataSetSerializable, IDataSetDeserializable {
        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="other">The instance whose values will be used when initializing the new instance.</param>
        protected DataSetSequenceItemSettings( DataSetSequenceItemSettings other ) : base( other.InstanceId ) {
            // The copy keeps the source's InstanceId and gets its own clone of the data, so later
            // edits to one do not reach the other.
            Init( (DataSet)other.m_settingsData.Value.Clone() );
        }

        /// <summary>
        /// Creates a new instance
        /// </summary>
        protected DataSetSequenceItemSettings() : base( Guid.NewGuid() ) {
            Init( new DataSet() );
        }

        private void Init( DataSet settingsData ) {
            // Every path that builds the data goes through here so the change handler is always
            // attached.
            m_settingsData = new SerializableValue( settingsData, false );
            m_settingsData.Value.ValueChanged.Add( new ValueChangedEventHandler( settingsData_ValueChanged ) );
        }

        /// <summary>
        /// Gets the settings data for this item.
        /// </summary>
        public DataSet SettingsData {
            get {
                return (DataSet)m_settingsData.Value;
            }
        }

        /// <summary>
        /// Returns a clone of this settings instance.
        /// </summary>
        public override SequenceItemSettings Clone() {
            return new DataSetSequenceItemSettings( this );
        }

        /// <summary>
        /// Assigns the specified settings to this instance.
        /// </summary>
        /// <param name="other">The source for the assigned settings.</param>
        /// <returns>True if successful.</returns>
        public override bool Assign( SequenceItemSettings other ) {
            // Null, or settings of another kind, are refused with false and this instance is left
            // unchanged.
            if( other == null ) {
                return false;
            }
            DataSetSequenceItemSettings dataSetSettings = other as DataSetSequenceItemSettings;
            if( dataSetSettings == null ) {
                return false;
            }

            try {
                // Suppresses the per-value change events while the copy runs; the finally resets
                // the flag even if the copy throws.
                m_updatingSettings = true;
                DataSetUtil.AssignDataSet( this.SettingsData, dataSetSettings.SettingsData );
            } finally {
                m_updatingSettings = false;
            }

            // One SettingsChanged is raised after the whole assignment instead of one per changed
            // value.
            this.RaiseSettingsChanged();
            return true;
        }

        /// <summary>
        /// Returns the double value of the specified key.
        /// </summary>
        protected double? GetFloat( string key ) {
            // A missing key gives null, not 0.
            CDouble value = SettingsData.getFloat( key );
            if( value != null ) {
                return value.doubleValue();
            } else {
                return null;
            }
        }

        /// <summary>
        /// Sets the double value of the specified key.
        /// </summary>
        protected void SetFloat( string key, double? value ) {
            // A null value writes a null entry for the key.
            SettingsData.setFloat( key, value.HasValue ? new CDouble( value.Value ) : null );
        }

        /// <summary>
        /// Returns the int value of the specified key.
        /// </summary>
        protected int? GetInt( string key ) {
            IntEx value = SettingsData.GetIntEx( key );
            return value.ToNullable();
        }

        /// <summary>
        /// Sets the int value of the specified key.
        /// </summary>
        protected void SetInt( string key, int? value ) {
            SettingsData.SetIntEx( key, IntEx.FromNullable( value ) );
        }

        /// <summary>
        /// Returns the string value of the specified key.
        /// </summary>
        protected string GetString( string key ) {
            return SettingsData.getString( key );
        }

        /// <summary>
        /// Sets the string value of the specified key.
        /// </summary>
        protected void SetString( string key, string value ) {
            SettingsData.setString( key, value );
        }

        /// <summary>
        /// Passes each change in the data on as SettingsChanged, except during Assign.
        /// </summary>
        private void settingsData_ValueChanged( object sender, ValueChangedEventArgs e ) {
            if( !m_updatingSettings ) {
                this.OnSettingsChanged( EventArgs.Empty );
            }
        }

        #region IDataSetSerializable Members

        /// <summary>
        /// Returns a DataSet representation of this Settings instance.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <returns>The dataset representation.</returns>
        protected virtual Value ToDataSet( DataSetSerializer serializer ) {
            // Return a clone for thread safety.
            return (Value)m_settingsData.Value.Clone();
        }

        /// <summary>
        /// Initialize the this settings instance from the specified dataset.
        /// </summary>
        protected virtual void InitFromDataSet( DataSetDeserializer deserializer, Value data, SerializableVersion version ) {
            // Like Init, this attaches settingsData_ValueChanged, so edits to the
            // restored data raise SettingsChanged.
            m_settingsData = new SerializableValue( (Value)data.Clone(), false );
            m_settingsData.Value.ValueChanged.Add( new ValueChangedEventHandler( settingsData_ValueChanged ) );
        }

        #endregion

        Value IDataSetSerializable.ToDataSet( DataSetSerializer serializer ) {
            return ToDataSet( serializer );
        }

        void IDataSetDeserializable.InitFromDataSet( DataSetDeserializer deserializer, Value data, SerializableVersion version ) {
            // A restored instance always gets a fresh id; since InitInstanceId throws when an id
            // is already set, this works only on an instance whose id is still Guid.Empty.
            InitInstanceId( Guid.NewGuid() );
            InitFromDataSet( deserializer, data, version );
        }

        /// <summary>
        /// An equals method, comparing setting contents.
        /// </summary>
        public override bool Equals( object obj ) {
            // Exact runtime type match, so a derived settings class never equals its base even
            // with the same data.
            if( obj != null && obj.GetType() == this.GetType() ) {
                DataSetSequenceItemSettings otherSettings = (DataSetSequenceItemSettings)obj;
                return DataSetUtil.Equals( m_settingsData.Value, otherSettings.m_settingsData.Value );
            } else {
                return false;
            }
        }

        /// <summary>
        /// Implement the hashcode method
        /// </summary>
        public override int GetHashCode() {
            // A constant hash matches the content-based Equals, because the data can change after
            // it is put in a hash table; every instance falls in the same bucket.
            return 0;
        }

        private bool m_updatingSettings;
        private SerializableValue m_settingsData;
    }
}
