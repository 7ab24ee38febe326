/*
 * Keeps the minicalorimeter device configurations and decides which server devices to create when
 * a unit connects. The configuration list is read from a headed data file when the single Instance
 * is built, and changes are written back by a 5-second timer that groups several changes into one
 * write. ProcessRPC records each reported unit and queues it for serial-number retrieval. It then
 * creates devices from stored configurations that use the unit's serial number. Failing that, it
 * uses configurations rebuilt from old per-device files or DeviceIdManager entries, and as a last
 * step a temporary device ID. Serial numbers are gathered on a low-priority thread that starts
 * when SerialNoDatabase is read. All shared fields are guarded by syncRoot, which is also handed
 * to the save timer.
 */
using System;
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Server;
using System.IO;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator
{
    public class MultiCalConfiguratorImpl : MultiCalConfigurator
    {

        #region Class data
        static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(MultiCalConfiguratorImpl));
        /// <summary>
        /// Built during type initialization, so the configuration file is read once, when the class
        /// is first used; the private constructor prevents other instances.
        /// </summary>
        public static readonly MultiCalConfiguratorImpl Instance = new MultiCalConfiguratorImpl();

        /// <summary>
        /// Only ever replaced as a whole, by the constructor or the DeviceConfigs setter, never
        /// edited in place; the save timer writes whatever list is current when it fires.
        /// </summary>
        private List<MiniCalDeviceConfig> m_deviceConfigs;
        /// <summary>
        /// Units are appended by ProcessRPC and nothing here removes them; readers get array copies
        /// through AvailableUnits.
        /// </summary>
        private List<MiniCalUnitOfADs> m_availableUnits = new List<MiniCalUnitOfADs>();
        /// <summary>
        /// Replaced by a new SerialNoDatabase after each retrieval instead of being edited, so a
        /// reference already handed out keeps the contents it had.
        /// </summary>
        private SerialNoDatabase m_serialNoDatabase = new SerialNoDatabase(new Dictionary<MiniCalHardwareId, MiniCalSNs>());
        /// <summary>
        /// True from the moment a retriever thread is scheduled until that thread takes the queue,
        /// so at most one such thread is started at a time.
        /// </summary>
        private bool m_isSNRetrievalPending;
        private readonly object syncRoot = new object();

        /// <summary>
        /// Passed when reading and when writing, so the file must carry this same header to load.
        /// </summary>
        private static readonly string ConfigFileHeader = "Minicalorimeter configuration";

        private VanillaTimer m_saveTimer;
        /// <summary>
        /// True between TrigSave and the timer tick; while set, further changes do not create
        /// another timer.
        /// </summary>
        private bool m_pendingSave;
        /// <summary>
        /// Once set by InhibitSave nothing clears it, so every later write is skipped, including
        /// one already scheduled by the timer.
        /// </summary>
        private bool m_inhibitSave;
        #endregion

        #region Constructors

        private MultiCalConfiguratorImpl()
        {
            // Any read failure leaves an empty list, so a missing or damaged file starts the
            // configurator with no configured devices.
            m_deviceConfigs = ReadConfigFile();
        }

        public void InhibitSave()
        {
            lock (syncRoot)
                m_inhibitSave = true;
        }

        #endregion

        #region Configuration file methods

        protected static String GetFilename()
        {
            return RouterSettings.getCommonApplicationDataFolder() + "\\Router\\MiniCalConfig.dat";
        }

        /// <summary>
        /// Throws if the file is missing, has another header or lacks the "configs" vector; every
        /// element of that vector must be a DataSet, in the layout MiniCalDeviceConfig.FromDataSet
        /// expects. The caller turns any failure into an empty list.
        /// </summary>
        private List<MiniCalDeviceConfig> ReadConfigFile(string filename)
        {
            HeadedValue.ReadHeadedValue sLA = HeadedValue.readHeadedValue(filename, ConfigFileHeader);
            DataSet doc = sLA.HeadedValue.Value;
            VectorValue configsVec = doc.getVector("configs");
            List<MiniCalDeviceConfig> retVal = new List<MiniCalDeviceConfig>();
            for (int i = 0; i < configsVec.Count; i++)
            {
                DataSet configDataSet = (DataSet)configsVec[i];
                MiniCalDeviceConfig devConfig = MiniCalDeviceConfig.FromDataSet(configDataSet);
                retVal.Add(devConfig);
            }
            return retVal;
        }

        private static readonly string LegacyProductNameShort = "Multicalorimeter";

        private List<MiniCalDeviceConfig> ReadConfigFile()
        {
            string filename = GetFilename();
            try
            {
                return ReadConfigFile(filename);
            }
            catch (Exception x)
            {
                // Logged only as a warning, because a first run has no file yet.
                dbgLogger.Warn("Failed to read minicalorimeter configuration file", x);
                return new List<MiniCalDeviceConfig>();
            }
        }

        /// <summary>
        /// Inverse of ReadConfigFile's layout: one "configs" vector holding each configuration's
        /// DataSet, in list order.
        /// </summary>
        private DataSet ToDataSet(List<MiniCalDeviceConfig> devConfigs)
        {
            DataSet doc = new DataSet();
            VectorValue configsVec = new VectorValue();
            doc.addValue(configsVec, "configs");
            for (int i = 0; i < devConfigs.Count; i++)
            {
                MiniCalDeviceConfig cfg = devConfigs[i];
                DataSet configDoc = cfg.ToDataSet();
                configsVec.Add(configDoc);
            }
            return doc;
        }

        private void WriteConfigFile(string filename, List<MiniCalDeviceConfig> devConfigs)
        {
            // Checked here so that every save path, timer included, honours InhibitSave.
            if (m_inhibitSave)
                return;
            DataSet doc = ToDataSet(devConfigs);
            HeadedValue headedDoc = new HeadedValue(doc);
            HeadedValue.WriteHeadedValue(filename, headedDoc, ConfigFileHeader,
                false, false);
        }

        /// <summary>
        /// Called by the timer tick while syncRoot is held, so the list cannot be swapped during
        /// serialization.
        /// </summary>
        private void WriteConfigFile()
        {
            string filename = GetFilename();
            WriteConfigFile(filename, m_deviceConfigs);
        }

        #endregion

        #region New device configuration methods
        /// <summary>
        /// Configured device IDs are strings and are compared with the integer's decimal text, so 5
        /// matches "5" but not "05". Temporary IDs handed out by AllocateTemporaryDeviceId also
        /// count as reserved.
        /// </summary>
        private bool IsDeviceIdReserved(int idDevice)
        {
            string idDeviceStr = idDevice.ToString();
            for (int i = 0; i < m_deviceConfigs.Count; i++)
            {
                MiniCalDeviceConfig devCfg = m_deviceConfigs[i];
                if (devCfg.DeviceId == idDeviceStr)
                    return true;
            }
            if (m_temporaryIds.ContainsKey(idDevice))
                return true;
            return false;
        }

        /// <summary>
        /// Prefers the unit's slot plus one, e.g. slot 2 gives ID 3 when 3 is free. Otherwise it
        /// scans upward from 1007 with no upper bound and takes the first ID that is neither
        /// configured nor temporary.
        /// </summary>
        private int GetTemporaryDeviceId(TAM4MultiCalorimeterRPC rpc)
        {
            int slot = rpc.getExtensiveRPCInfo().slot;
            if (!IsDeviceIdReserved(slot + 1))
                return slot + 1;
            int i;
            for (i = 1007; ; i++)
            {
                if (!IsDeviceIdReserved(i))
                    return i;
            }
        }

        private int AllocateTemporaryDeviceId(TAM4MultiCalorimeterRPC rpc)
        {
            {
                // Choosing the ID and recording it happen under one lock, so two units processed
                // at once cannot receive the same ID; Add would throw on a duplicate.
                lock(syncRoot)
                {
                    int idTemporary = GetTemporaryDeviceId(rpc);
                    m_temporaryIds.Add(idTemporary, true);
                    return idTemporary;
                }
            }
        }


        /// <summary>
        /// A configuration is returned if any of its set hardware IDs belongs to the given unit
        /// serial; the break adds each configuration at most once, however many of its IDs match.
        /// </summary>
        private MiniCalDeviceConfig[] FindConfiguredDevices(int unitSN, List<MiniCalDeviceConfig> devConfigs)
        {
            List<MiniCalDeviceConfig> configs = new List<MiniCalDeviceConfig>();
            for (int i = 0; i < devConfigs.Count; i++)
            {
                MiniCalDeviceConfig devCfg = devConfigs[i];
                MiniCalHardwareIdList idList = devCfg.IdList;
                for (int j = 0; j < idList.Count; j++)
                {
                    MiniCalHardwareId id = idList[j];
                    if (id.HasValue)
                    {
                        if (id.UnitSN.Value == unitSN)
                        {
                            configs.Add(devCfg);
                            break;
                        }
                    }
                }
            }
            return configs.ToArray();
        }

        private MiniCalDeviceConfig[] FindConfiguredDevices(int unitSN)
        {
            return FindConfiguredDevices(unitSN, m_deviceConfigs);
        }

        /// <summary>
        /// For device ID string "12" this gives "&lt;common data
        /// folder&gt;\Router\Devices\Multicalorimeter 12.dat".
        /// </summary>
        private string GetLegacyDeviceFilename(string idDevice)
        {
            string fileName, extension;
            fileName = string.Format("{0} {1}", LegacyProductNameShort, idDevice);
            extension = "dat";
            return RouterSettings.getCommonApplicationDataFolder() + "\\Router\\Devices\\" + fileName + "." + extension;
        }

        /// <summary>
        /// Counts are capped twice: with 4 unit entries and nRPCs = 2 only 2 are read, and
        /// isSixChannel = true lowers that to 1. Reading stops at the first entry without serialNo,
        /// so serials after that gap are dropped.
        /// </summary>
        private int[] ExtractLegacySNs(DataSet persistentData)
        {
            VectorValue unitVec = persistentData.getVector(
                MultiCalorimeterServerDevice.unitHardwareVectorPath);
            int nRPCs = unitVec.Count;

            // Limit the number of RPCs to the nRPCs setting, if present
            int? nRPCsCfg = persistentData.GetOptionalInt("nRPCs");
            if (nRPCsCfg != null)
                nRPCs = Math.Min(nRPCsCfg.Value, nRPCs);

            // Limit the number of RPCs to 1 if isSixChannel is true
            bool? isSixChannelCfg = persistentData.GetOptionalBool("isSixChannel");
            if (isSixChannelCfg != null && isSixChannelCfg.Value)
                nRPCs = Math.Min(1, nRPCs);

            List<int> sns = new List<int>();
            for (int i = 0; i < nRPCs; i++)
            {
                DataSet unitData = (DataSet)unitVec[i];
                int? sn = unitData.GetOptionalInt("serialNo");
                if (sn == null)
                    break;
                sns.Add(sn.Value);
            }
            return sns.ToArray();
        }

        /// <summary>
        /// An absent isSixChannel value counts as false.
        /// </summary>
        private bool IsKnownSixPack(DataSet persistentData)
        {
            bool? isSixChannelCfg = persistentData.GetOptionalBool("isSixChannel");
            return isSixChannelCfg != null && isSixChannelCfg.Value;
        }

        /// <summary>
        /// True when every entry has indexAD and the values never decrease; equal values pass, so
        /// 0,3,3,7 is ordered and 4,2 is not. An empty vector counts as ordered, and a missing
        /// index gives false.
        /// </summary>
        private bool AreADsOrdered(VectorValue publicADSubVector)
        {
            int previousIndex = int.MinValue;
            for (int i = 0; i < publicADSubVector.Count; i++)
            {
                DataSet data = (DataSet)publicADSubVector[i];
                int? thisIndex = data.GetOptionalInt("indexAD");
                if (thisIndex == null)
                    return false;
                if (thisIndex < previousIndex && thisIndex != null)
                    return false;
                previousIndex = thisIndex.Value;
            }
            return true;
        }

        /// <summary>
        /// Builds a flat list with a 12-position block per serial in sns. Serials found in the
        /// file's unit list get their stored ADs, with AD number indexAD + 1. When the ADs are
        /// ordered, unset IDs pad each one to its position, e.g. indexes 2 and 5 give unset, unset,
        /// (sn,3), unset, unset, (sn,6), then six more unset. Unordered ADs are appended in stored
        /// order without padding. Returns null if any indexAD is missing or no real ID was
        /// produced.
        /// </summary>
        private MiniCalHardwareIdList ExtractCompactHardwareIdList(DataSet persistentData, int[] sns)
        {
            int[] legacySns = ExtractLegacySNs(persistentData);
            VectorValue allVec = persistentData.getVector(
                        MultiCalorimeterServerDevice.publicADHardwareVectorPath);

            List<MiniCalHardwareId> ids = new List<MiniCalHardwareId>();
            bool wasUseful = false;
            for (int i = 0; i < sns.Length; i++)
            {
                int sn = sns[i];
                int legacyIndex = IndexOf(legacySns, sn);
                // A serial that is not in the file, or whose index has no AD vector, gets a block
                // of 12 unset IDs so later serials keep their offsets.
                if (legacyIndex >= 0 && legacyIndex < allVec.Count)
                {
                    VectorValue publicADSubVector = (VectorValue)
                        allVec[legacyIndex];
                    bool areADsOrdered = AreADsOrdered(publicADSubVector);
                    bool isOrdered = areADsOrdered;
                    int insertedIDs = 0;
                    for (int j = 0; j < publicADSubVector.Count; j++)
                    {
                        DataSet data = (DataSet)publicADSubVector[j];
                        int? indexAD = data.GetOptionalInt("indexAD");
                        if (indexAD == null)
                            return null;
                        if (isOrdered)
                        {
                            for (; insertedIDs < indexAD.Value; insertedIDs++)
                                ids.Add(new MiniCalHardwareId());
                        }
                        ids.Add(new MiniCalHardwareId(sn, indexAD.Value + 1));
                        insertedIDs++;
                        wasUseful = true;
                    }
                    if (isOrdered)
                    {
                        // Pads the block to 12 so the next serial's ADs start at its own block
                        // offset.
                        for (; insertedIDs < 12; insertedIDs++)
                            ids.Add(new MiniCalHardwareId());
                    }
                }
                else
                {
                    for (int j = 0; j < 12; j++)
                        ids.Add(new MiniCalHardwareId());
                }
            }

            // Null rather than a list of only unset IDs, so the caller treats this as nothing
            // found.
            if (!wasUseful)
                return null;

            // Remove NOTSETs at the end
            while(ids.Count > 0)
            {
                MiniCalHardwareId id = ids[ids.Count - 1];
                if (id.HasValue)
                    break;
                ids.RemoveAt(ids.Count - 1);
            }

            // With one unit or a six-channel device, positions do not need to encode which unit a
            // block belongs to, so every unset entry is dropped. The loop runs backwards so
            // RemoveAt does not shift entries not yet visited.
            bool canOmitNotSets = sns.Length == 1 || IsKnownSixPack(persistentData);
            if (canOmitNotSets)
            {
                for (int i = ids.Count; --i >= 0; )
                {
                    if (!ids[i].HasValue)
                        ids.RemoveAt(i);
                }
            }

            return new MiniCalHardwareIdList(ids.ToArray());
        }

        /// <summary>
        /// Position i in privateData.calorimeters becomes position i in the list, with earlier gaps
        /// filled by unset IDs. indexBoard selects the serial from sns and the 0-based indexAd
        /// becomes a 1-based AD. For example, with sns {100, 200} and only entry 3 valid, holding
        /// board 1 and AD 4, the result is three unset IDs then (200,5). Entries with out-of-range
        /// indexes are skipped, and null is returned if none are valid.
        /// </summary>
        private MiniCalHardwareIdList ExtractLegacyHardwareIdList(DataSet persistentData, int[] sns)
        {
            if (!persistentData.exists("privateData.calorimeters"))
                return null;
            VectorValue calVec = persistentData.getVector("privateData.calorimeters");
            // At most 12 ADs per serial are read, and no more than 6 for a six-channel device.
            int legacyNDevs = Math.Min(calVec.Count, sns.Length * 12);
            if (IsKnownSixPack(persistentData))
                legacyNDevs = Math.Min(legacyNDevs, 6);
            List<MiniCalHardwareId> ids = new List<MiniCalHardwareId>();
            for (int i = 0; i < legacyNDevs; i++)
            {
                DataSet devSet = (DataSet)calVec[i];
                DataSet indexData = devSet.getDataSet("index");
                int indexBoard = indexData.getRawInteger("indexBoard");
                int indexAd = indexData.getRawInteger("indexAd");
                if (indexBoard >= 0 && indexBoard < sns.Length && indexAd >= 0 && indexAd < 12)
                {
                    while (ids.Count < i)
                        ids.Add(new MiniCalHardwareId());
                    ids.Add(new MiniCalHardwareId(sns[indexBoard], indexAd + 1));
                }
            }
            if (ids.Count == 0)
                return null;
            return new MiniCalHardwareIdList(ids.ToArray());
        }

        /// <summary>
        /// True exactly when IsKnownSixPack is true.
        /// </summary>
        private bool IsKnownSingleUnitDevice(DataSet persistentData)
        {
            if (IsKnownSixPack(persistentData))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the position of the first match, or -1 when absent.
        /// </summary>
        private static int IndexOf(int[] intArray, int val)
        {
            for (int i = 0; i < intArray.Length; i++)
            {
                if (intArray[i] == val)
                    return i;
            }
            return -1;
        }

        private static bool Contains(int[] intArray, int val)
        {
            return IndexOf(intArray, val) >= 0;
        }

        /// <summary>
        /// Serials come from DeviceIdManager first. If the device's old file exists, its unit list
        /// is the fallback, and a single-unit device with none uses snExample. The detailed
        /// calorimeter list is tried before the compact AD list. Inside the file branch, only an
        /// exception falls through to the DeviceIdManager-based rebuild below. A foreign serial or
        /// an empty hardware list returns null there.
        /// </summary>
        private MiniCalDeviceConfig ReconstructLegacyDevice(int idDevice, int snExample)
        {
            int[] sns = DeviceIdManager.GetAssociatedSerialNos(idDevice);
            string filename = GetLegacyDeviceFilename(DeviceUtil.getIdDeviceString(idDevice));
            if (File.Exists(filename))
            {
                try
                {
                    HeadedValue.ReadHeadedValue doc = HeadedValue.readHeadedValue(filename, "Lab Assistant Server Device");
                    DataSet data = doc.HeadedValue.Value;

                    DataSet persistentData = data;

                    if (sns.Length == 0)
                        sns = ExtractLegacySNs(persistentData);
                    if (sns.Length == 0 && IsKnownSingleUnitDevice(persistentData))
                        sns = new int[] { snExample };
                    if (!Contains(sns, snExample))
                        return null;

                    MiniCalHardwareIdList ids = ExtractLegacyHardwareIdList(persistentData, sns);
                    if (ids == null || ids.Count == 0)
                        ids = ExtractCompactHardwareIdList(persistentData, sns);

                    if (ids == null || ids.Count == 0)
                        return null;

                    bool isSixChannel = IsKnownSixPack(persistentData);
                    MiniCalGrouping grouping = MiniCalGrouping.CompactFourUnits;
                    // Six-channel grouping only when the file marks it and no more than 6 IDs were
                    // found; otherwise the compact four-unit grouping is used.
                    if (isSixChannel && ids.Count <= 6)
                        grouping = MiniCalGrouping.SixChannel;
                    return new MiniCalDeviceConfig(DeviceUtil.getIdDeviceString(idDevice), grouping, ids);
                }
                catch (Exception x)
                {
                    dbgLogger.Warn(string.Format("Failed to read legacy device {0}", idDevice), x);
                    // Fall through to next method instead of failing completely
                }
            }
            // The legacy units have created themselves with a filename if
            // they have ever been physically connected, but this doesn't
            // always happen. Recreate it as best we can with
            // the DeviceIdManager entries, which are created for all units
            // at the time of manufacture - but always in pairs. Cannot
            // find older units with only one ID.


            // Check that the specified SN is actually part of these RPCs
            // This is done above in the file name case, but may not
            // be necessary.
            if (!Contains(sns, snExample))
                return null;


            // Special case single serial numbers, which mean different things
            if (sns.Length == 1)
            {
                // One serial with exactly two associated device IDs describes a six-channel unit
                // split in two. If this device is the second ID it takes ADs 7–12, otherwise ADs
                // 1–6; e.g. IDs {40, 41} and device 41 gives (sn,7) to (sn,12). A single
                // associated ID falls through to the full 12-AD layout below, and any other count
                // returns null.
                int[] Ids = DeviceIdManager.GetAssociatedDeviceIds(sns[0]);
                if (Ids.Length == 2)
                {
                    int otherId = IndexOf(Ids, idDevice) == 1 ? 7 : 1;
                    List<MiniCalHardwareId> hwIdList = new List<MiniCalHardwareId>();
                    for (int i = 0; i < 6; i++)
                        hwIdList.Add(new MiniCalHardwareId(sns[0], otherId + i));
                    MiniCalHardwareIdList idList = new MiniCalHardwareIdList(hwIdList.ToArray());
                    return new MiniCalDeviceConfig(DeviceUtil.getIdDeviceString(idDevice), MiniCalGrouping.SixChannel, idList);
                }
                else if (Ids.Length == 1)
                {
                    // old Cal+Ad
                }
                else
                    return null;
            }


            // Last resort: every serial gets all 12 ADs in order, e.g. sns {100, 200} gives 24
            // IDs, (100,1)…(100,12) then (200,1)…(200,12).
            List<MiniCalHardwareId> hwIds = new List<MiniCalHardwareId>();
            for (int i = 0; i < sns.Length; i++)
            {
                for (int j = 0; j < 12; j++)
                {
                    hwIds.Add(new MiniCalHardwareId(sns[i], j + 1));
                }
            }
            MiniCalHardwareIdList hwList = new MiniCalHardwareIdList(hwIds.ToArray());
            return new MiniCalDeviceConfig(DeviceUtil.getIdDeviceString(idDevice), MiniCalGrouping.CompactFourUnits, hwList);
        }

        /// <summary>
        /// Only non-null reconstructions are stored, so a device that could not be rebuilt is
        /// attempted again on the next lookup.
        /// </summary>
        private Dictionary<int, MiniCalDeviceConfig> m_legacyCache = new Dictionary<int, MiniCalDeviceConfig>();

        private MiniCalDeviceConfig CachedReconstructLegacyDevice(int idDevice, int snExample)
        {

            {
                lock(syncRoot)
                {
                    if (m_legacyCache.ContainsKey(idDevice))
                        return m_legacyCache[idDevice];
                }
            }

            // Runs without holding syncRoot so file reading does not block other users of the
            // lock; the indexer assignment below overwrites any entry another caller stored in the
            // meantime instead of throwing.
            MiniCalDeviceConfig retVal = ReconstructLegacyDevice(idDevice, snExample);

            {
                lock(syncRoot)
                {
                    if (retVal != null)
                        m_legacyCache[idDevice] = retVal;
                }
            }
            return retVal;
        }

        /// <summary>
        /// IDs already configured or in temporary use are skipped, so an old device is never
        /// rebuilt over a configured one; null results are dropped.
        /// </summary>
        private MiniCalDeviceConfig[] ReadLegacyDevices(int[] idDevices, int snExample)
        {
            List<MiniCalDeviceConfig> configs = new List<MiniCalDeviceConfig>();
            for (int i = 0; i < idDevices.Length; i++)
            {
                int idDevice = idDevices[i];
                if (!IsDeviceIdReserved(idDevice))
                {
                    MiniCalDeviceConfig devCfg = CachedReconstructLegacyDevice(idDevice, snExample);
                    if (devCfg != null)
                        configs.Add(devCfg);
                }
            }
            return configs.ToArray();
        }

        // Uses the device ID to search for legacy devices
        private MiniCalDeviceConfig[] FindLegacyDevices(TAM4MultiCalorimeterRPC rpc, int sn)
        {
            // DeviceIdManager IDs take precedence; IDs parsed from the unit's info string are used
            // only when DeviceIdManager has none, not when its IDs fail to reconstruct.
            int[] idDevices = DeviceIdManager.GetAssociatedDeviceIds(sn);
            if (idDevices.Length > 0)
            {
                MiniCalDeviceConfig[] configs = ReadLegacyDevices(idDevices, sn);
                return configs;
            }
            else
            {
                string infoString = MultiCalRPCManager.GetInfoString(rpc);
                int[] pseudoIdDevices = DeviceUtil.parseDeviceIds(infoString);
                if (pseudoIdDevices.Length > 0)
                {
                    MiniCalDeviceConfig[] configs = ReadLegacyDevices(pseudoIdDevices, sn);
                    if (configs.Length > 0)
                        return configs;
                }
            }
            return new MiniCalDeviceConfig[0];
        }
        #endregion

        #region Serial No search machinery
        /// <summary>
        /// Pairs a unit's RPC with its unit description; ProcessRPC queues these and
        /// RetrievePendingSNs drains them.
        /// </summary>
        private class PendingSNRetrieval
        {
            internal readonly TAM4MultiCalorimeterRPC MultiCalorimeterRPC;
            internal readonly MiniCalUnitOfADs UnitOfADs;

            internal PendingSNRetrieval(TAM4MultiCalorimeterRPC rpc, MiniCalUnitOfADs unitOfAds)
            {
                this.MultiCalorimeterRPC = rpc;
                this.UnitOfADs = unitOfAds;
            }
        }
        private List<PendingSNRetrieval> m_pendingSNRetrievals = new List<PendingSNRetrieval>();
        #endregion

        /// <summary>
        /// Device IDs whose creation has started; nothing removes entries, so each ID is
        /// constructed at most once per instance, even when construction threw.
        /// </summary>
        private Dictionary<string, bool> m_pendingDevices = new Dictionary<string, bool>();
        private void SpawnDeviceSet(MiniCalDeviceConfig[] devConfigs)
        {
            for (int i = 0; i < devConfigs.Length; i++)
            {
                MiniCalDeviceConfig devCfg = devConfigs[i];
                string idDevice = devCfg.DeviceId;
                {
                    lock(syncRoot)
                    {
                        if (m_pendingDevices.ContainsKey(idDevice))
                            continue;
                        m_pendingDevices.Add(idDevice, true);
                    }
                }
                try
                {
                    // Constructing the device is the whole effect here; the instance is not kept.
                    MultiCalorimeterServerDevice msd = new MultiCalorimeterServerDevice(devCfg);
                }
                catch (Exception x)
                {
                    dbgLogger.Error(string.Format("Failed to create multicalorimeter device {0}", idDevice), x);
                }
            }
        }

        /// <summary>
        /// The serial comes from the unit's info string and may be null. Bit i of the AD mask
        /// enables AD i + 1, and only the low 12 bits are checked; a mask of 0x3F gives ADs 1–6. If
        /// the RPC lacks GetValidADsMask or the call throws, the default mask sets all 12 bits.
        /// </summary>
        private static MiniCalUnitOfADs CreateUnit(TAM4MultiCalorimeterRPC rpc)
        {
            string infoString = MultiCalRPCManager.GetInfoString(rpc);
            int? sn = DeviceUtil.ParseSerialNo(infoString).ToNullable();
            int slot = rpc.getExtensiveRPCInfo().slot;
            int mask = 0xffffff;
            if (rpc.implements("GetValidADsMask"))
            {
                try
                {
                    mask = rpc.GetValidADsMask();
                }
                catch (Exception)
                {
                }
            }

            List<int> validAds = new List<int>();
            for (int i = 0; i < 12; i++)
            {
                if ((mask & (1 << i)) != 0)
                    validAds.Add(i + 1);
            }
            MiniCalUnitOfADs unitOfAds = new MiniCalUnitOfADs(sn, slot, validAds.ToArray());
            return unitOfAds;
        }

        #region RPC management

        /// <summary>
        /// Used as a set of temporary IDs (the values carry nothing); entries are never removed, so
        /// these IDs stay reserved.
        /// </summary>
        private Dictionary<int, bool> m_temporaryIds = new Dictionary<int, bool>();

        /// <summary>
        /// Records the unit and queues its serial lookup before choosing devices, then tries in
        /// turn: a temporary device when the serial is unknown, stored configurations for that
        /// serial, reconstructed old devices, and finally a temporary device ID.
        /// </summary>
        internal void ProcessRPC(TAM4MultiCalorimeterRPC rpc)
        {
            MiniCalUnitOfADs unitOfAds = CreateUnit(rpc);
            int? sn = unitOfAds.SN;
            lock (syncRoot)
            {
                m_availableUnits.Add(unitOfAds);
                m_pendingSNRetrievals.Add(new PendingSNRetrieval(rpc, unitOfAds));
                // Raised while syncRoot is held, so handlers run inside the lock.
                availableUnitsChanged.Invoke(this, new MiniCalUnitSetEventArgs(AvailableUnits));
            }

            if (sn == null)
            {
                int idTemporary = AllocateTemporaryDeviceId(rpc);
                MultiCalorimeterServerDevice msd = new MultiCalorimeterServerDevice(rpc, idTemporary);
                return;
            }

            MiniCalDeviceConfig[] configs = FindConfiguredDevices(sn.Value);
            if (configs.Length > 0)
            {
                SpawnDeviceSet(configs);
                return;
            }

            MiniCalDeviceConfig[] legacyConfigs = FindLegacyDevices(rpc, sn.Value);
            if (legacyConfigs.Length > 0)
            {
                SpawnDeviceSet(legacyConfigs);
                return;
            }


            int idTemporary2 = AllocateTemporaryDeviceId(rpc);
            try
            {
                MultiCalorimeterServerDevice msd = new MultiCalorimeterServerDevice(rpc, idTemporary2);
            }
            catch (Exception x)
            {
                dbgLogger.Error(string.Format("Failed to create multicalorimeter device {0}", idTemporary2), x);
            }
        }

        /// <summary>
        /// Disabling first makes the timer fire once; clearing m_pendingSave lets the next change
        /// schedule a new timer.
        /// </summary>
        private void m_saveTimer_Tick(object sender, EventArgs e)
        {
            m_saveTimer.Enabled = false;
            lock (syncRoot)
            {
                m_pendingSave = false;
                WriteConfigFile();
            }
        }

        /// <summary>
        /// The first change creates a 5-second timer, and later changes before it fires only update
        /// the list, so one write covers them all. Changes at t = 0 s and t = 3 s give a single
        /// write at about t = 5 s containing the t = 3 s state.
        /// </summary>
        private void TrigSave()
        {
            lock (syncRoot)
            {
                if (m_pendingSave)
                    return;
                m_pendingSave = true;
                m_saveTimer = new VanillaTimer(m_saveTimer_Tick,
                    TimeSpan.FromSeconds(5.0));
                m_saveTimer.SyncRootObject = syncRoot;
                m_saveTimer.Enabled = true;
            }
        }

        private void RetrievePendingSNs()
        {
            PendingSNRetrieval[] elements;
            lock (syncRoot)
            {
                // Taking the queue and clearing the flag under one lock means units queued while
                // this thread works start another retrieval on the next trigger.
                elements = m_pendingSNRetrievals.ToArray();
                m_pendingSNRetrievals.Clear();
                m_isSNRetrievalPending = false;
            }
            for (int i = 0; i < elements.Length; i++)
            {
                PendingSNRetrieval curr = elements[i];
                TAM4MultiCalorimeterRPC rpc = curr.MultiCalorimeterRPC;
                MiniCalUnitOfADs unit = curr.UnitOfADs;
                if (unit.SN != null)
                {
                    try
                    {
                        Dictionary<MiniCalHardwareId, MiniCalSNs> newSerialNoDatabase = new Dictionary<MiniCalHardwareId, MiniCalSNs>();
                        // Each valid AD of the unit is queried for its info string, and only ADs
                        // reporting both a calorimeter and an AD serial enter the database.
                        for (int j = 0; j < unit.Count; j++)
                        {
                            int ad = unit[j];
                            string infoString = MultiCalRPCManager.GetInfoString(rpc, ad);
                            int? buSN = MultiCalRPCManager.GetCalorimeterSN(infoString);
                            int? adSN = MultiCalRPCManager.GetADSN(infoString);
                            if (buSN != null && adSN != null)
                            {
                                MiniCalHardwareId id = new MiniCalHardwareId(unit.SN.Value, ad);
                                newSerialNoDatabase[id] = new MiniCalSNs(adSN.Value, buSN.Value);
                            }
                        }
                        // New entries are merged into a copy of the current dictionary and the
                        // field is swapped, so readers never see a half-updated database. If an AD
                        // query throws, that unit's results are skipped and the other units
                        // continue.
                        lock (syncRoot)
                        {
                            Dictionary<MiniCalHardwareId, MiniCalSNs> dict = m_serialNoDatabase.GetDictionaryCopy();
                            foreach (MiniCalHardwareId id in newSerialNoDatabase.Keys)
                                dict[id] = newSerialNoDatabase[id];
                            m_serialNoDatabase = new SerialNoDatabase(dict);
                        }
                        serialNoDatabaseChanged.Invoke(this, new SerialNoDatabaseEventArgs(m_serialNoDatabase));
                    }
                    catch (Exception x)
                    {
                        dbgLogger.Error(string.Format("Failed to retrieve serial numbers from unit SN {0}", unit.SN), x);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the queue is empty or a retriever is already pending. When called from
        /// the SerialNoDatabase getter, syncRoot is still held, so the new thread waits at its
        /// first lock until the getter returns.
        /// </summary>
        private void TrigSNRetrieval()
        {
            lock (syncRoot)
            {
                if (m_pendingSNRetrievals.Count == 0)
                    return;
                if (m_isSNRetrievalPending)
                    return;
                m_isSNRetrievalPending = true;
            }
            ThreadEx snRetriever = new ThreadEx(RetrievePendingSNs);
            snRetriever.Priority = System.Threading.ThreadPriority.Lowest;
            snRetriever.Name = "Multical SN Retriever";
            snRetriever.Start();
        }
        #endregion

        #region MultiCalConfiguration implementation
        /// <summary>
        /// Returns the current snapshot at once; serials from newly queued units arrive later
        /// through serialNoDatabaseChanged.
        /// </summary>
        public override SerialNoDatabase SerialNoDatabase
        {
            get
            {
                lock (syncRoot)
                {
                    TrigSNRetrieval();
                    return m_serialNoDatabase;
                }
            }
        }

        public override MiniCalDeviceConfig[] DeviceConfigs
        {
            get
            {
                lock (syncRoot)
                {
                    return m_deviceConfigs.ToArray();
                }
            }
            // Copies the given array, so later changes to it have no effect, then schedules a
            // save. The change event is raised outside the lock. Devices are not created or
            // removed here.
            set
            {
                lock (syncRoot)
                {
                    List<MiniCalDeviceConfig> l = new List<MiniCalDeviceConfig>();
                    l.AddRange(value);
                    m_deviceConfigs = l;
                    TrigSave();
                }
                deviceConfigsChanged.Invoke(this, EventArgs.Empty);
            }
        }

        public override MiniCalUnitOfADs[] AvailableUnits
        {
            get
            {
                lock (syncRoot)
                    return m_availableUnits.ToArray();
            }
        }
        #endregion

        /// <summary>
        /// Checks whether the device id is configured.
        /// </summary>
        internal bool IsConfigured(string idDevice)
        {
            {
                // Exact string comparison against configured IDs only; temporary IDs do not count,
                // unlike in IsDeviceIdReserved.
                lock(syncRoot)
                {
                    for (int i = 0; i < m_deviceConfigs.Count; i++)
                    {
                        MiniCalDeviceConfig currCfg = m_deviceConfigs[i];
                        if (idDevice == currCfg.DeviceId)
                            return true;
                    }
                }
            }
            return false;
        }
    }
}
