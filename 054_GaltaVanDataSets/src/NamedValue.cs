/*
 * Mutable INamedValue holding a key, an optional localized name and a Value. The copy constructors
 * copy the three references, so copies share the same Value object. Equality and hashing use only
 * the key and the value.
 */
using System;

namespace GaltaVan.DataSets
{
    public class NamedValue : INamedValue
    {
        internal string key;
        internal string localizedName;
        internal Value value;

        public NamedValue(string key, string localizedName, Value value)
        {
            this.key = key;
            this.localizedName = localizedName;
            this.value = value;
        }

        /// <summary>
        /// Leaves localizedName null.
        /// </summary>
        public NamedValue(string key, Value value)
        {
            this.key = key;
            this.value = value;
        }

        public NamedValue()
        {
        }

        public NamedValue(NamedValue src)
        {
            key = src.key;
            localizedName = src.localizedName;
            value = src.value;
        }

        public NamedValue(INamedValue src)
        {
            key = src.Key;
            localizedName = src.LocalizedName;
            value = src.Value;
        }


#region INamedValue Members

        public string Key
        {
            get
            {
                return key;
            }
        }

        public string LocalizedName
        {
            get
            {
                return localizedName;
            }
        }

        public Value Value
        {
            get
            {
                return value;
            }
        }

#endregion

        public override bool Equals(object _object)
        {
            if (!(_object is NamedValue))
                return false;

            NamedValue rhs = (NamedValue)_object;

            // Keys are compared by string content and values with ==; localizedName is ignored, so
            // entries that differ only in their name are equal. key must be non-null here.
            if (key.Equals(rhs.key) && value == rhs.value)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Requires a non-null key and value; equal entries yield equal sums.
            return key.GetHashCode() + value.GetHashCode();
        }
    }
}
