/*
 * Memoizes lookups on a TAM calorimeter device. Each public accessor checks its own Hashtable
 * under a lock on this instance, asks the device only on a miss, and stores the answer so later
 * calls with the same key return it without a device call. Nothing in this class removes entries,
 * so an answer stays for the life of the cache.
 */
using System;
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam
{
    public class CalorimeterDeviceCache : DeviceCache
    {
        private TamCalorimeterDevice device;

        /// <summary>
        /// Keyed by path, this table holds CBoolean rather than bool so that a missing key, for
        /// which the indexer returns null, can be told apart from a cached false.
        /// </summary>
        private Hashtable cachedHasValues = new Hashtable();
        private Hashtable cachedValues = new Hashtable();
        private Hashtable cachedHistories = new Hashtable();

        private Hashtable cachedHistoryLocNames = new Hashtable();

        /// <summary>
        /// Wraps a localized name so that a null name from the device can still be cached. The
        /// Hashtable indexer returns null both for a missing key and for a stored null, but a
        /// CString entry is never null itself.
        /// </summary>
        private class CString {
            private string str;

            public CString(string str)
            {
                this.str = str;
            }

            public string String
            {
                get { return str; }
            }
        }
        
        public CalorimeterDeviceCache(Device device) : base(device)
        {
            // Throws InvalidCastException if the device is not a TamCalorimeterDevice.
            this.device = (TamCalorimeterDevice) device;
        }

        protected override void Start()
        {
            base.Start ();
        }

        protected override void Stop()
        {
            base.Stop ();
        }

        #region public access methods

        public TamCalorimeterDevice Device { get { return device; } }

        public bool HasValue(string path)
        {
            Value val;
            CBoolean cVal;
            bool returnVal;
            lock(this)
	        {
                // A cached value implies that the path exists, so this answers true without
                // touching cachedHasValues or the device.
                val = (Value) cachedValues[path];
                if (val != null) return true;
                cVal = (CBoolean) cachedHasValues[path];
                if (cVal != null) return cVal.booleanValue();
                returnVal = device.HasValue(path);
                cachedHasValues.Add(path, returnVal ? CBoolean.TRUE : CBoolean.FALSE);
                return returnVal;
            }
        }

        public Value GetValue(string path)
        {
            Value val;
            lock(this)
            {
                val = (Value) cachedValues[path];
                if (val == null) 
                {
                    val = device.GetValue(path);
                    cachedValues.Add(path, val);
                }

                return val;
            }
        }

        public TableValue GetHistory(string historyName)
        {
            TableValue val;
            lock(this)
            {
                val = (TableValue)cachedHistories[historyName];
                if (val == null) 
                {
                    val = device.GetHistory(historyName);
                    cachedHistories.Add(historyName, val);
                }
                return val;
            }
        }

        public string GetHistoryLocalizedName(string historyName)
        {
            CString cStr;
            lock(this)
            {
                cStr = (CString)cachedHistoryLocNames[historyName];
                if (cStr == null)
                {
                    string str = device.GetHistoryLocalizedName(historyName);
                    cStr = new CString(str);
                    cachedHistoryLocNames.Add(historyName, cStr);
                }
                return cStr.String;
            }
        }
        #endregion

        #region protected methods

        /// <summary>
        /// Empty, so nothing is loaded ahead and every table fills lazily on first request.
        /// </summary>
        protected override void PreCache()
        {
        }
        #endregion
    }
}
