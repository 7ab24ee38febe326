using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI {
    /// <summary>
    /// Builds a vector of events from a coordinate Value, where the coord corresponds
    /// to the time coordinate of the event.
    /// </summary>
    internal class SingleCoordVector {
        /// <summary>
        /// The user-chosen coordinate; it is kept in step with the single entry's "time" value in
        /// both directions.
        /// </summary>
        private readonly FloatValue m_coordValue;
        private readonly VectorValue m_vector;
        private readonly DataSet m_entry;
        private readonly FloatValue m_entryCoordValue;
        /// <summary>
        /// True only while m_entry sits at index 0 of m_vector; it keeps the vector at zero or one
        /// entry.
        /// </summary>
        private bool m_isEntryAdded;

        private bool m_enabled;

        /// <summary>
        /// Both transfers take this lock so that a coordinate copy and an event copy never
        /// interleave.
        /// </summary>
        private readonly object m_syncRoot = new object();
        /// <summary>
        /// Marks a transfer in progress so the change events it raises are not echoed back the
        /// other way.
        /// </summary>
        private readonly UpdatingState m_updatingState = new UpdatingState();

        /// <summary>
        /// Transfers run later through the executors, not inside the change handlers.
        /// </summary>
        private readonly IdleExecutor m_toEventExecutor;
        private readonly IdleExecutor m_toCoordExecutor;

        internal SingleCoordVector(FloatValue coordValue, string text) {
            m_coordValue = coordValue;
            m_vector = new VectorValue();
            m_entry = new DataSet();
            m_entryCoordValue = m_entry.setFloat("time", null);
            m_entry.setString("text", text);

            m_toEventExecutor = new IdleExecutor(TransferToEventVector);
            m_toCoordExecutor = new IdleExecutor(TransferToCoord);
        }

        internal VectorValue EventVector {
            get { return m_vector; }
        }

        internal bool Enable {
            get { return m_enabled; }

            set {
                if(m_enabled == value) return;

                m_enabled = value;

                // Handlers are attached before the executors are enabled, and on disable the
                // executors stop before the handlers are removed.
                if(m_enabled) {
                    m_coordValue.ValueChanged.Add(coordValue_ValueChanged);
                    m_entryCoordValue.ValueChanged.Add(entryCoordValue_ValueChanged);

                    m_toEventExecutor.Enabled = true;
                    m_toCoordExecutor.Enabled = true;
                }
                else {
                    m_toEventExecutor.Enabled = false;
                    m_toCoordExecutor.Enabled = false;

                    m_coordValue.ValueChanged.Remove(coordValue_ValueChanged);
                    m_entryCoordValue.ValueChanged.Remove(entryCoordValue_ValueChanged);
                }
            }
        }

        /// <summary>
        /// Sets the event on the VectorValue.
        /// </summary>
        private void SetEvent(double? coord) {
            // A null coordinate removes the entry instead of leaving an event with no time in the
            // vector.
            if(!coord.HasValue && m_isEntryAdded) {
                m_vector.RemoveAt(0);
                m_isEntryAdded = false;
            }

            // The time is written before the entry is added, so a newly added event already
            // carries its coordinate.
            m_entryCoordValue.Set(coord.FromNullable());

            // Adding only when not yet added means repeated non-null coordinates move the one
            // event rather than append copies.
            if(coord.HasValue && !m_isEntryAdded) {
                m_vector.Add(m_entry);
                m_isEntryAdded = true;
            }
        }

        /// <summary>
        /// Transfers the coord value to the event vector.
        /// </summary>
        public void TransferToEventVector() {
            lock(m_syncRoot) {
                using(UpdateHandle handle = m_updatingState.BeginUpdate()) {
                    double? coord = m_coordValue.Get().ToNullable();
                    SetEvent(coord);
                }
            }
        }

        /// <summary>
        /// Transfers the event value to the coord.
        /// </summary>
        private void TransferToCoord() {
            lock(m_syncRoot) {
                using(UpdateHandle handle = m_updatingState.BeginUpdate()) {
                    double? coord = m_entryCoordValue.Get().ToNullable();
                    m_coordValue.Set(coord.FromNullable());
                }
            }
        }

        /// <summary>
        /// The coord value changed so now transfer that to the event vector.
        /// </summary>
        private void coordValue_ValueChanged(object sender, ValueChangedEventArgs e) {
            // Changes made by our own transfer are ignored; without this each copy would trigger
            // the opposite copy.
            if(m_updatingState.IsUpdating) return;

            m_toEventExecutor.TrigExecution();
        }

        /// <summary>
        /// The event value has changed so now transfer that to the coordValue
        /// </summary>
        private void entryCoordValue_ValueChanged(object sender, ValueChangedEventArgs e) {
            if(m_updatingState.IsUpdating) return;

            m_toCoordExecutor.TrigExecution();
        }
    }
}
