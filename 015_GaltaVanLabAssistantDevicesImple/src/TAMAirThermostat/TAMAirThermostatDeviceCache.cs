/*
 * Caches answers from a thermostat device so that repeated lookups skip the device. Existence
 * checks and localized history names are kept in hashtables under a lock, while values and
 * histories go through ValueCache entries that decide when to fetch again. PreCache queues a load
 * of the temperature history and waits for it to finish.
 */
using System;
using System.Collections;

using GaltaVan.Util;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	public class TAMAirThermostatDeviceCache : DeviceCache
	{
        private TAMAirThermostatDevice device;

        /// <summary>
        /// Hashtable returns null for a missing key, so booleans and strings are stored wrapped; a
        /// stored false, or a wrapped null name, still counts as cached and isn't requested again.
        /// </summary>
        private Hashtable cachedHasValues = new Hashtable();
        private ValueCache cachedValues = new ValueCache();
        private ValueCache cachedHistories = new ValueCache();
        private Hashtable cachedHistoryLocNames = new Hashtable();

        public TAMAirThermostatDeviceCache(Device device)
            : base(device)
        {
            this.device = (TAMAirThermostatDevice) device;
        }

        protected override void Start()
        {
            base.Start();
        }

        protected override void Stop()
        {
            base.Stop();
        }

        public TAMAirThermostatDevice Device
        {
            get {return device; }
        }

        /// <summary>
        /// Checks the value cache first, then the stored answer, and asks the device only on a
        /// miss. The lock keeps two callers from both adding the same key, which Hashtable.Add
        /// would reject.
        /// </summary>
        public bool HasValue(String path)
        {
            lock(this)
            {
                if(cachedValues.HasCachedValue(path))
                    return true;
                CBoolean res = (CBoolean) cachedHasValues[path];
                if(res != null)
                    return res.booleanValue();
                bool b = device.HasValue(path);
                cachedHasValues.Add(path, b ? CBoolean.TRUE : CBoolean.FALSE);
                return b;
            }
        }

        /// <summary>
        /// The entry decides through ShouldDownload whether the device must be read, and the
        /// fetched value is stored in the entry for later calls.
        /// </summary>
        public Value GetValue(String path)
        {
            ValueCacheEntry cEntry = cachedValues[path];
            if(cEntry.ShouldDownload)
                cEntry.Value = device.GetValue(path); 

            return cEntry.Value; 
        }

        public TableValue GetHistory(String historyName)
        {
            ValueCacheEntry cEntry = cachedHistories[historyName];
            if (cEntry.ShouldDownload)
                cEntry.Value = device.GetHistory(historyName);

            return (TableValue) cEntry.Value;
        }

        public string GetHistoryLocalizedName(string historyName)
        {
            lock(this)
            {
                CString locCStr = (CString) cachedHistoryLocNames[historyName];
                if(locCStr == null)
                {
                    string locStr = device.GetHistoryLocalizedName(historyName);
                    locCStr = new CString(locStr);
                    cachedHistoryLocNames.Add(historyName, locCStr);
                }
                return locCStr.String;
            }
        }


        private class CString
        {
            private string str;

            public CString(string str)
            {
                this.str = str;
            }

            public string String
            {
                get {return str;}
            }
        }

        private void PreGetHistory(string path)
        {
            GetHistory(path);
        }

        private void PreGetValue(string path)
        {
            GetValue(path);
        }

        /// <summary>
        /// Queues only the temperature history and blocks until the queued work is done.
        /// </summary>
        protected override void PreCache()
        {
            QueuePreCacheJob(new StringProcessorCallback(PreGetHistory), "temperature");
            AwaitJobsInProgress();
        }
    }
}
