/*
 * Caches per-device data so that repeated reads of values, histories, names, permissions and
 * channel lock states do not go back to the device each time. Most lookups follow the same
 * pattern: check a field or table, ask the TAMAirDevice only on a miss, store the answer, then
 * return it. PreCache fills the value and history caches up front through queued jobs. Permission
 * and lock-state arrays are cleared to null when access control or a channel lock state changes,
 * so the next read fetches them again. Most methods that touch the shared tables synchronize on
 * the instance itself.
 */
#region Using Directives

using System;
using System.Collections;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Collections.Generic;
using GaltaVan.DataSets.Xml;
using GaltaVan.Util;
using GaltaVan.Collections;

using GaltaVan.LabAssistant.Data.LabDevices;
using GaltaVan.LabAssistant.Data.LabProtocols;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Pushed.Client;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Data.LabDevices.Renbenex.TAMAir;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    public class TAMAirDeviceCache : DeviceCache
    {
        /// <summary>
        /// Maps a path to a CBoolean holding the device's HasValue answer, so a negative answer is
        /// cached as well as a positive one.
        /// </summary>
        private Hashtable cachedHasValues = new Hashtable();
        private TAMAirDevice device;
        private ValueCache cachedValues = new ValueCache();
        private ValueCache cachedHistories = new ValueCache();
        /// <summary>
        /// Maps a history name to a CString so that a null localized name can still be stored and
        /// told apart from a name not yet fetched.
        /// </summary>
        private Hashtable cachedHistoryLocNames = new Hashtable();

        private int numCalorimeters;

        /// <summary>
        /// Null means not yet fetched or cleared by a lock-state change; otherwise holds one state
        /// per channel.
        /// </summary>
        private GaltaVan.Util.ReaderWriterLockState[] lockStates;

        private bool[] canChangeChannelSettings;

        private bool[] canViewChannels;
        private AcoId[] channelAcoIds;

        /// <summary>
        /// A null slot means not yet fetched; a CString slot means fetched, even if the path it
        /// holds is null.
        /// </summary>
        private CString[] cachedPublicADHardwareDataPaths;

        /// <summary>
        /// The channel ids and calorimeter count are read once here and never refreshed, unlike the
        /// permission and lock-state arrays.
        /// </summary>
        public TAMAirDeviceCache(Device device)
            : base(device)
        {
            this.device = (TAMAirDevice)device;
            this.channelAcoIds = this.device.GetChannelAcoIds();
            this.numCalorimeters = this.device.NumCalorimeters;
        }

        protected override void Start()
        {
            base.Start();
            // Subscribes so cached lock states and change permissions are dropped whenever the
            // device reports a channel lock change; Stop removes the handler again.
            device.ChannelLockStateChanged.AddMainThread(new EventHandler(
                Device_ChannelLockStateChanged));
        }

        protected override void Stop()
        {
            base.Stop();
            device.ChannelLockStateChanged.Remove(new EventHandler(
                Device_ChannelLockStateChanged));
        }

        public TAMAirDevice Device
        {
            get { return this.device; }
        }

        public int NumCalorimeters
        {
            get { return this.numCalorimeters; }
        }
        /// <summary>
        /// Treats an id as the device's own if the base class matches it or it equals one of the
        /// channel ids.
        /// </summary>
        protected override bool IsDeviceAcoId(AcoId acoId)
        {
            if (base.IsDeviceAcoId(acoId))
                return true;

            for (int i = 0; i < channelAcoIds.Length; i++)
            {
                // Empty slots are skipped so that an empty acoId does not match channels that have
                // no id.
                if (channelAcoIds[i] != AcoId.Empty && acoId == channelAcoIds[i])
                    return true;
            }
            return false;
        }

        protected override void OnAccessControlChanged(EventArgs e)
        {
            // Nulling these forces the next permission query to ask the device again. Lock states
            // are not cleared here, only on a lock-state change.
            this.canViewChannels = null;
            this.canChangeChannelSettings = null;
            base.OnAccessControlChanged(e);
        }

        /// <summary>
        /// Gets the lock state of the channel.
        /// </summary>
        /// <param name="indexChannel">The channel.</param>
        public GaltaVan.Util.ReaderWriterLockState GetChannelLockState(int indexChannel)
        {
            lock (this)
            {
                if (lockStates == null)
                    GetChannelLockStates();

                // No range check is done, so an index outside the array throws
                // IndexOutOfRangeException.
                return lockStates[indexChannel];
            }
        }

        /// <summary>
        /// Gets the lock states of all channels.
        /// </summary>
        public GaltaVan.Util.ReaderWriterLockState[] GetChannelLockStates()
        {
            lock (this)
            {
                if (lockStates == null)
                    lockStates = device.GetChannelLockStates();
                // The cached array itself is returned, so a caller that changes its elements
                // changes what later callers see.
                return lockStates;
            }
        }



        /// <summary>
        /// Determines whether this instance can change the channel settings
        /// for each channel rack.
        /// </summary>
        public bool[] GetCanChangeChannelSettings()
        {
            if (canChangeChannelSettings == null)
                canChangeChannelSettings = device.GetCanChangeChannelSettings();
            return canChangeChannelSettings;
        }

        /// <summary>
        /// Determines whether this instance can change the channel setting
        /// for the specified channel rack.
        /// </summary>
        public bool CanChangeChannelSetting(int index)
        {
            if (canChangeChannelSettings == null)
                canChangeChannelSettings = device.GetCanChangeChannelSettings();
            // Shares the cached array with GetCanChangeChannelSettings; an index outside the array
            // throws IndexOutOfRangeException.
            return canChangeChannelSettings[index];
        }

        public bool[] GetCanViewChannels()
        {
            if (this.canViewChannels == null)
            {
                this.canViewChannels = device.GetCanViewChannels();
            }
            return this.canViewChannels;
        }

        /// <summary>
        /// Like CanChangeChannelSetting, this fills the cache on first use; it is cleared only by
        /// an access-control change.
        /// </summary>
        public bool CanViewChannel(int index)
        {
            if (canViewChannels == null)
                canViewChannels = device.GetCanViewChannels();
            return canViewChannels[index];
        }

        public event EventHandler ChannelLockStateChanged;

        public int GetNumCalorimeters()
        {
            return numCalorimeters;
        }

        public string GetPathPublicADHardwareData(int indexCalorimeter)
        {
            lock (this)
            {
                if (cachedPublicADHardwareDataPaths == null)
                {
                    // The cache always has 8 slots, whatever NumCalorimeters is, and that size is
                    // also the limit for valid indices.
                    cachedPublicADHardwareDataPaths = new CString[8];
                }
                // For example, index 8 or -1 throws ArgumentException, while index 7 is accepted
                // even if the device reports fewer calorimeters.
                if (indexCalorimeter < 0 || indexCalorimeter >= cachedPublicADHardwareDataPaths.Length)
                {
                    throw new ArgumentException(String.Format("Illegal channel - {0}",indexCalorimeter));
                }
                if (cachedPublicADHardwareDataPaths[indexCalorimeter] == null)
                {
                    cachedPublicADHardwareDataPaths[indexCalorimeter] = new CString(device.GetPathPublicADHardwareData(indexCalorimeter));
                }
                return cachedPublicADHardwareDataPaths[indexCalorimeter].String;
            }
        }

        public bool HasValue(string path)
        {
            lock (this)
            {
                // A value already held in the value cache counts as present without asking the
                // device.
                if (cachedValues.HasCachedValue(path))
                {
                    return true;
                }

                CBoolean cachedHasValue = (CBoolean)cachedHasValues[path];
                if (cachedHasValue != null)
                    return cachedHasValue.booleanValue();

                bool hasValue = device.HasValue(path);
                // Runs under the lock, after a lookup miss, so the same path is never added twice
                // and Hashtable.Add does not throw.
                cachedHasValues.Add(path, hasValue ? CBoolean.TRUE : CBoolean.FALSE);
                return hasValue;
            }
        }

        /// <summary>
        /// The ValueCacheEntry decides through ShouldDownload whether the device is asked again.
        /// The fetched value is stored back into that entry.
        /// </summary>
        public Value GetValue(string path)
        {
            ValueCacheEntry entry = cachedValues[path];
            if (entry.ShouldDownload)
            {
                entry.Value = device.GetValue(path);
            }
            return entry.Value;
        }

        public TableValue GetHistory(string historyName)
        {
            ValueCacheEntry entry = cachedHistories[historyName];
            if (entry.ShouldDownload)
            {
                entry.Value = device.GetHistory(historyName);
            }
            // History entries are stored as Value, so they are cast back to TableValue on return.
            return (TableValue)entry.Value;
        }

        public string GetHistoryLocalizedName(string historyName)
        {
            lock (this)
            {
                CString cachedHistoryLocName = (CString)cachedHistoryLocNames[historyName];
                if (cachedHistoryLocName == null)
                {
                    string name = device.GetHistoryLocalizedName(historyName);
                    cachedHistoryLocName = new CString(name);
                    cachedHistoryLocNames.Add(historyName, cachedHistoryLocName);
                }
                return cachedHistoryLocName.String;
            }
        }

        /// <summary>
        /// Wraps GetHistory to fit the StringProcessorCallback signature. It is called only to fill
        /// the cache, so the result is discarded.
        /// </summary>
        private void PreGetHistory(string path)
        {
            GetHistory(path);
        }

        private void PreGetValue(string path)
        {
            GetValue(path);
        }



        /// <summary>
        /// Public data paths are queued only outside the login domain, but per-calorimeter
        /// histories are always queued. For example, with 3 calorimeters the jobs read
        /// channels[0].signal through channels[2].signal.
        /// </summary>
        protected override void PreCache()
        {
            int numCals = GetNumCalorimeters();
            if (!LabAssistantCore.IsLoginDomain)
            {
                QueuePreCacheJob(new StringProcessorCallback(PreGetValue),
                    "persistentData.publicData.calorimeterHardwareDatas");
                QueuePreCacheJob(new StringProcessorCallback(PreGetValue),
                    "persistentData.publicData.settings");
                QueuePreCacheJob(new StringProcessorCallback(PreGetValue),
                    "persistentData.publicData.calibrationData");
                QueuePreCacheJob(new StringProcessorCallback(PreGetValue),
                    "volatileData.publicData.stateData");
                QueuePreCacheJob(new StringProcessorCallback(PreGetValue),
                    "volatileData.publicData.channels");
            }
            for (int i = 0; i < numCals; i++)
            {
                QueuePreCacheJob(new StringProcessorCallback(PreGetHistory),
                    "channels[" + i + "].signal");
            }

            // Placed after every QueuePreCacheJob call, so the wait covers all the jobs queued
            // above.
            AwaitJobsInProgress();
        }

        private void Device_ChannelLockStateChanged(object source, EventArgs e)
        {
            EventHandler handler;
            lock (this)
            {
                // Both caches are cleared under the lock so that readers holding it never see a
                // half-reset state. Change permissions are dropped too because they depend on the
                // lock state.
                lockStates = null;
                canChangeChannelSettings = null;
            }
            // The handler is copied to a local and invoked outside the lock, so subscriber code
            // runs without holding this cache's lock, and an unsubscribe after the null check
            // cannot cause a null call.
            handler = ChannelLockStateChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// A reference wrapper that lets a string, including null, be stored where a null entry or
        /// slot means nothing is cached yet.
        /// </summary>
        private class CString
        {
            private string str;

            public CString(string str) { this.str = str; }

            public string String { get { return str; } }
        }
    }
}
