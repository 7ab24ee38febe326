/*
 * Keeps a static cache of per-unit data keyed by unit serial number, guarded by one static lock.
 * It offers lookups by hardware id or AD serial number, a purge entry point and a cache reset. It
 * also defines a holder for a pair of public and private hardware data sets. Both lookups and
 * ClearCache take the same static lock.
 */
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Serial.Common;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	public class PurgedCalibrationDataManager
	{
        private static readonly object staticSyncRoot = new object();
        private static Dictionary<int, UnitData> s_cachedUnits = new Dictionary<int, UnitData>();

        private class UnitData
        {
            public UnitData(
                )
            {
            }
        }

        /// <summary>
        /// Does no locking itself, so call it only while holding staticSyncRoot. An unknown serial
        /// returns null rather than throwing.
        /// </summary>
        private static UnitData GetUnitData(int unitSN)
        {
            if (s_cachedUnits.ContainsKey(unitSN))
                return s_cachedUnits[unitSN];
            return null;
        }

		#region Lookups

		public static PurgedADCalibrationData LookupByID(MiniCalHardwareId id)
		{
			lock (staticSyncRoot)
			{
				// An id without a value returns null before UnitSN.Value is read.
				if (!id.HasValue)
					return null;

				UnitData unit = GetUnitData(id.UnitSN.Value);
				if (unit == null) return null;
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

		#endregion

		#region Purges

		public static void Purge(int unitSN, int indexAD, int? ADSN, PurgedADCalibrationData adCalibrationData)
		{
		}

		#endregion

        public static void ClearCache()
        {
            lock (staticSyncRoot)
            {
                s_cachedUnits.Clear();
            }
        }

        
	}

	public class PurgedADCalibrationData
	{
		private DataSet m_publicHardwareData;
		private DataSet m_privateHardwareData;

		#region Constructors

		/// <summary>
		/// Keeps the results of Clone for both sets; a null argument throws at the Clone call.
		/// </summary>
		public PurgedADCalibrationData(DataSet publicHardwareData, DataSet privateHardwareData)
		{
			m_publicHardwareData = (DataSet) publicHardwareData.Clone();
			m_privateHardwareData = (DataSet) privateHardwareData.Clone();
		}

		#endregion

		public DataSet PublicHardwareData
		{
			// Returns another Clone on each read rather than the stored field.
			get { return (DataSet) m_publicHardwareData.Clone(); }
		}

		public DataSet PrivateHardwareData
		{
			get { return (DataSet) m_privateHardwareData.Clone(); }
		}
	}
}
