/*
 * Caches a BooleanValue's content as a BooleanEx and refreshes it lazily. The constructor hooks
 * SourceValue_ValueChanged into the source's ValueChanged, and that handler clears hasCachedValue
 * under a lock on this object. The Value getter reloads through CBoolean.ToBooleanEx only while
 * that flag is clear. Dispose unhooks the handler.
 */
using GaltaVan.Util;
using GaltaVan.DataSets;
using System;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.DataSets
{
    /// <summary>
    /// This class caches the value of a BooleanValue. It is thread safe. The user is responsible for detaching it
    /// from the BooleanValue by calling Dispose()
    /// </summary>
    public class FastBoolRetriever : IDisposable
    {
        private readonly BooleanValue SourceValue;
        private BooleanEx cachedValue;
        private bool hasCachedValue;


        public FastBoolRetriever(BooleanValue sourceValue)
        {
            if (sourceValue == null)
            {
                throw new ArgumentException("Source value must not be null");
            }
            SourceValue = sourceValue;
            SourceValue.ValueChanged.Add(new ValueChangedEventHandler(SourceValue_ValueChanged));
        }

        public void Dispose()
        {
            SourceValue.ValueChanged.Remove(new ValueChangedEventHandler(SourceValue_ValueChanged));
        }

        public BooleanEx Value
        {
            get
            {
                if (!hasCachedValue)
                {
                    // The source's lock is taken before this object's lock, while the change
                    // handler takes only this object's lock.
                    using (SourceValue.lockNonRecursive(1))
                    {
                        lock (this)
                        {
                            // The value and the flag are set inside one lock block, so the
                            // handler's reset cannot land between the two writes.
                            cachedValue = CBoolean.ToBooleanEx(SourceValue.Get());
                            hasCachedValue = true;
                        }
                    }
                }
                return cachedValue;
            }
        }

        private void SourceValue_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            lock (this)
            {
                hasCachedValue = false;
            }
        }
    }
}
