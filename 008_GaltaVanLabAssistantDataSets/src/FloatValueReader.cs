using GaltaVan.DataSets;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.DataSets
{
    /// <summary>
    /// This class is used for fast "polled" synchronous (blocking until data read) retrieval of a FloatValue that is
    /// located somewhere in a DataSet hierarchy.
    /// 
    /// It must be disposed when it is not used any more, to ensure that underlying resources 
    /// are freed.
    /// </summary>
    public class FloatValueReader : System.IDisposable
    {
        private readonly FloatValue m_floatValue;
        private double? m_currentValue;

        /// <summary>
        /// Throws InvalidCastException if the value at path is not a FloatValue.
        /// </summary>
        public FloatValueReader(DataSet dataset, string path)
        {
            m_floatValue = (FloatValue)dataset.getValue(path);
            Init();
        }

        public FloatValueReader(FloatValue floatValue)
        {
            m_floatValue = floatValue;
            Init();
        }

        private void Init()
        {
            using (m_floatValue.lockNonRecursive(LockType.READ)) {
                // The listener must be added before we read the value, to enusre that we
                // cannot loose any values.
                m_floatValue.ValueChanged.Add(floatValue_ValueChanged);
                m_currentValue = m_floatValue.Get().ToNullable();
            }
        }

        /// <summary>
        /// Returns the <see cref="FloatValue">FloatValue</see>, if currently non-null; otherwise null.
        /// </summary>
        public double? Value
        {
            get
            {
                // Reads and writes of the cached value are guarded by this instance's lock.
                lock (this) { // Don't do anything unimportant in this code, as the value may be read a lot
                    return m_currentValue;
                }
            }
        }

        private void floatValue_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            lock (this) { // Don't do anything unimportant in this code, as the value may be read a lot
                // Reads the current value on each change and does not use the event data, so a
                // later call always leaves the newest value.
                m_currentValue = m_floatValue.Get().ToNullable();
            }
        }

        /// <summary>
        /// Removes the listener; until then the FloatValue's event holds a reference to this
        /// reader.
        /// </summary>
        public void Dispose()
        {
            m_floatValue.ValueChanged.Remove(floatValue_ValueChanged);
        }
    }
}
