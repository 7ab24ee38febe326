/*
 * Keeps a set of temperature ranges, each stored under a handle, and merges them into one
 * effective range made of the tightest limits. A caller adds a range and gets a handle back. The
 * nested deallocator removes that handle's range when its Deallocate is called. Both adding and
 * removing raise RangeOverrideChanged after the lock is released, and every dictionary access
 * locks the manager instance.
 */
using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
    class CriticalTempRangeOverrideManager
    {
        private RangeDeallocator m_deallocator;
        private Dictionary<PersistentHandle, RangeEx> m_overrides = new Dictionary<PersistentHandle, RangeEx>();

        internal CriticalTempRangeOverrideManager()
        {
            m_deallocator = new RangeDeallocator(this);
        }

        internal event EventHandler RangeOverrideChanged;

        private void NotifyRangeChanged()
        {
            // Copying to a local first means a handler that unsubscribes between the null check
            // and the call cannot cause a null invocation.
            EventHandler rangeChanged = RangeOverrideChanged;
            if (rangeChanged != null) rangeChanged(this, EventArgs.Empty);
        }

        private PersistentHandle AllocateHandle()
        {
            for (;;)
            {
                PersistentHandle result
                    = PersistentHandle.NewHandle(m_deallocator);

                // A handle already used as a key is disposed and another one is tried, because
                // Dictionary.Add would throw on a duplicate key.
                if (!m_overrides.ContainsKey(result)) return result;

                // Oops too bad, create a new handle instead...
                result.Dispose();
            }
        }

        internal PersistentHandle AddOverride(RangeEx range)
        {
            PersistentHandle result;

            // Allocating inside the same lock as Add keeps another thread from taking the same
            // free handle between the check and the insert.
            lock (this)
            {
                result = AllocateHandle();
                m_overrides.Add(result, range);
            }

            // The event is raised outside the lock, so handlers that read RangeOverride do not run
            // while the lock is held.
            NotifyRangeChanged();
            return result;
        }

        internal RangeEx RangeOverride
        {
            get
            {
                double? lower = null, upper = null;

                lock (this)
                {
                    // The highest lower limit and the lowest upper limit win: [10, 50] and [20,
                    // none] give [20, 50]. With no overrides, both ends stay invalid.
                    foreach (RangeEx range in m_overrides.Values)
                    {
                        if (range.Lower.Valid)
                        {
                            if (lower != null) lower = Math.Max(lower.Value, range.Lower.Value);
                            else lower = range.Lower.Value;
                        }
                        if (range.Upper.Valid)
                        {
                            if (upper != null) upper = Math.Min(upper.Value, range.Upper.Value);
                            else upper = range.Upper.Value;
                        }
                    }
                }

                return new RangeEx(DoubleEx.FromNullable(lower), DoubleEx.FromNullable(upper));
            }
        }

        class RangeDeallocator : IPersistentHandleDeallocator
        {
            private CriticalTempRangeOverrideManager m_owner;

            internal RangeDeallocator(CriticalTempRangeOverrideManager owner)
            {
                this.m_owner = owner;
            }

            #region IPersistentHandleDeallocator Members

            public void Deallocate(PersistentHandle handle)
            {
                // This takes the same lock as AddOverride. Removing a handle that is absent leaves
                // the dictionary unchanged, but the event still fires.
                lock (m_owner) m_owner.m_overrides.Remove(handle);

                m_owner.NotifyRangeChanged();
            }

            #endregion
        }
    }
}
