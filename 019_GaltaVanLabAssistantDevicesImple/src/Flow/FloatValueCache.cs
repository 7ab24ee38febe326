using System;
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    // This class will maintain a cached copy of a FloatValue.
    // It will listen for ValueChanged events on the FloatValue, and update the
    // cached value when it occurs.
    // The cached nullable is initialized in the constructor.
    internal class FloatValueCache : IDisposable
    {
        private readonly FloatValue m_floatValue;
        /// <summary>
        /// Null when the underlying value has no value, as reported by ToNullable.
        /// </summary>
        private Nullable<double> m_cachedValue;

        private readonly object m_syncRoot = new object();

        internal FloatValueCache(FloatValue floatValue)
        {
            m_floatValue = floatValue;

            // The handler is attached before the first read, so a change arriving between the two
            // steps is still cached.
            m_floatValue.ValueChanged.Add(m_floatValue_ValueChanged);

            m_cachedValue = m_floatValue.Get().ToNullable();
        }

        internal FloatValueCache(DataSet dataset, String path)
            : this((FloatValue)dataset.getValue(path))
        {
        }

        #region IDisposable Members

        /// <summary>
        /// Detaching is needed, or the FloatValue keeps this cache alive and keeps updating it.
        /// </summary>
        public void Dispose()
        {
            m_floatValue.ValueChanged.Remove(m_floatValue_ValueChanged);
        }

        #endregion

        public Nullable<double> Value
        {
            get
            {
                return m_cachedValue;
            }
        }

        void m_floatValue_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Written from the change event without m_syncRoot.
            m_cachedValue = m_floatValue.Get().ToNullable();
        }
    }
}
