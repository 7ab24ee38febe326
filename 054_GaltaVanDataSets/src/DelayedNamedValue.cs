/*
 * Value-type INamedValue that holds a key, a localized name and a DelayedValue, and reads the
 * wrapped Value only when Value is requested. The static Invalid instance reports Valid as false
 * and has a null key, name and Value.
 */
namespace GaltaVan.DataSets
{
    public struct DelayedNamedValue : INamedValue
    {
        bool invalid;
        string key;
        string localizedName;
        DelayedValue delayedValue;

        internal
            DelayedNamedValue(string key, string localizedName, DelayedValue delayedValue)
        {
            this.invalid = false;
            this.key = key;
            this.localizedName = localizedName;
            this.delayedValue = delayedValue;
        }

        /// <summary>
        /// The argument is ignored; this constructor always builds the invalid sentinel.
        /// </summary>
        DelayedNamedValue(bool invalid)
        {
            this.invalid = true;
            this.key = null;
            this.localizedName = null;
            this.delayedValue = new DelayedValue((Value)null);
        }

        public static readonly DelayedNamedValue Invalid = new DelayedNamedValue(true);

        public bool Valid
        {
            get { return !invalid; }
        }

        #region INamedValue Members

        public string Key
        {
            get { return key; }
        }

        public string LocalizedName
        {
            get { return localizedName; }
        }

        public Value Value
        {
            get
            {
                // Invalid instances return null without touching delayedValue.
                if (invalid)
                    return null;

                return delayedValue.Value;
            }
        }

        #endregion
    }
}
