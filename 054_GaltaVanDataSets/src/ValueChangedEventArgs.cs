/*
 * Event arguments for a value change that can be reused. SetArgs refills an instance and marks it
 * volatile. GetPersistentObject returns the instance itself when it is not volatile; otherwise it
 * returns a non-volatile copy, made once per SetArgs, that a handler can keep after the call.
 */
using System;
using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
    [Serializable]
    public class ValueChangedEventArgs: EventArgs, IVolatileObject
    {
        private Value value;
        private ValueChange change;
        private AbsTime time;
        private bool isVolatile;
        private ValueChangedEventArgs persistentObject;

        /// <summary>
        /// Leaves isVolatile false, so GetPersistentObject returns this instance as it is.
        /// </summary>
        internal ValueChangedEventArgs() {}

        internal ValueChangedEventArgs(Value value, ValueChange change, AbsTime time, bool isVolatile) {
            this.value = value;
            this.change = change;
            this.time = time;
            this.isVolatile = isVolatile;
        }

        public Value Value {
            get { return value; }
        }

        public ValueChange ValueChange {
            get { return change; }
        }

        public AbsTime Time {
            get { return time; }
        }

        internal void SetArgs(Value value, ValueChange change, AbsTime time) {
            this.value = value;
            this.change = change;
            this.time = time;
            this.isVolatile = true;
            // Dropping the cached copy means the next GetPersistentObject copies the new arguments
            // rather than the old ones.
            this.persistentObject = null;
        }

        public object GetPersistentObject() {
            if (!isVolatile)
                return this;
            if (persistentObject == null)
                persistentObject = new ValueChangedEventArgs(value, change, time, false);
            return persistentObject;
        }
    }
}
