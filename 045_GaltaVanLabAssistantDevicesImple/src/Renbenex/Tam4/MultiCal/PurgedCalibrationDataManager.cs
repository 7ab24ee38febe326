/*
 * Keeps a static cache of per-unit data keyed by unit serial number, shared by all callers. The
 * lookup methods and ClearCache take one static lock before touching it.
 */
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    using System.Collections.Generic;

    using GaltaVan.DataSets;
    using GaltaVan.Util;

    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.BoardUtil;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.BoardUtil.AD;
    using GaltaVan.LabAssistant.Devices.Implementations.TAM;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal.Configurator;


    public class PurgedCalibrationDataManager
    {
        private static readonly object staticSyncRoot = new object();
        /// <summary>
        /// Shared static state; a plain Dictionary is not safe for concurrent use, so reads and
        /// clears happen under staticSyncRoot.
        /// </summary>
        static Dictionary<int, UnitData> s_cachedUnits = new Dictionary<int, UnitData>();

        class UnitData
        {
        }


        /// <summary>
        /// Returns null for an unknown serial instead of throwing. The caller is expected to hold
        /// staticSyncRoot.
        /// </summary>
        static private UnitData GetUnitData(int unitSN)
        {
            return s_cachedUnits.ContainsKey(unitSN) ? s_cachedUnits[unitSN] : null;
        }

        public static PurgedADCalibrationData LookupByID(MiniCalHardwareId id)
        {
            lock (staticSyncRoot)
            {
                // An id without a value yields null before the cache is touched.
                if (!id.HasValue)
                {
                    return null;
                }
                // The unit serial is cast to int to match the dictionary key type.
                UnitData unitData = GetUnitData((int)id.UnitSN);

                if (unitData == null)
                {
                    return null;
                }

                return null;
            }
        }

        public static PurgedADCalibrationData LookupByADSN(int ADSN)
        {
            lock (staticSyncRoot)
            {
                return null;
            }
        }


        public static void Purge(int unitSN, int indexAD, int? ADSN, PurgedADCalibrationData adCalibrationData)
        {
        }



        /// <summary>
        /// Drops every cached unit under the lock, so later lookups find no unit data.
        /// </summary>
        public static void ClearCache()
        {
            lock (staticSyncRoot)
            {
                s_cachedUnits.Clear();
            }
        }
    }
}
