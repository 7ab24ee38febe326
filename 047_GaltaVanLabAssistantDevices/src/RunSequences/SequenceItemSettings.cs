using System;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    /// <summary>
    /// Abstract base class for item settings
    /// </summary>
    [Serializable]
    public abstract class SequenceItemSettings {
        /// <summary>
        /// Returns a clone of this instance.
        /// </summary>
        public abstract SequenceItemSettings Clone();

        /// <summary>
        /// Assigns the specified setting to this instance and return true if sucessful.
        /// </summary>
        public abstract bool Assign( SequenceItemSettings other );

        /// <summary>
        /// An event indicating that the setting instance has changed.
        /// </summary>
        public event EventHandler SettingsChanged {
            // Explicit accessors over a NonSerialized field, so subscribers are not serialized
            // with the settings and a deserialized instance starts with none.
            add {
                m_settingsChanged += value;
            }
            remove {
                m_settingsChanged -= value;
            }
        }

        private Guid m_instanceId;
        [NonSerialized]
        private EventHandler m_settingsChanged;

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        /// <param name="instanceId">The instance id for this instance.</param>
        protected SequenceItemSettings( Guid instanceId ) {
            m_instanceId = instanceId;
        }

        /// <summary>
        /// Returns the instance id for this settings instance.
        /// </summary>
        public Guid InstanceId {
            get {
                return m_instanceId;
            }
        }

        /// <summary>
        /// Sets the id, for settings instances that does not have an id assigned
        /// </summary>
        protected void InitInstanceId(Guid value) {
            // The id may be set only once, from Guid.Empty; a second call throws, which protects
            // an id the constructor already assigned.
            if(m_instanceId != Guid.Empty) {
                throw new InvalidOperationException( "Cannot change the id of a SequenceItemsSettings" );
            }
            m_instanceId = value;
        }

        /// <summary>
        /// Called when settings have changed.
        /// </summary>
        protected virtual void OnSettingsChanged( EventArgs e ) {
            // Copying the delegate first keeps a handler removed on another thread from causing a
            // null call between the check and the invoke.
            EventHandler handler = m_settingsChanged;
            if( handler != null ) {
                // EventArgs.Empty is always passed, whatever e the caller gave.
                handler( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// Raises the SettingsChanged event.
        /// </summary>
        protected void RaiseSettingsChanged() {
            OnSettingsChanged( EventArgs.Empty );
        }
    }

}
