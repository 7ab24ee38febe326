#region using
using System;
using System.Collections;

using GaltaVan.Comm;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Data;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
using GaltaVan.Threading;
#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
    [Serializable]
	public class MiniCalDeviceConfig
    {
        public readonly string DeviceId;
        public readonly MiniCalGrouping Grouping;
        public readonly MiniCalHardwareIdList IdList;

        /// <summary>
        /// Minimal constructor
        /// </summary>
        /// <param name="deviceId">String version of new device ID.</param>
        /// <param name="grouping">New grouping.</param>
        /// <param name="idList">New hardware IDs list.</param>
        public MiniCalDeviceConfig(string deviceId, MiniCalGrouping grouping, MiniCalHardwareIdList idList)
        {
            DeviceId = deviceId;
            Grouping = grouping;
            IdList = idList;
        }

        /// <summary>
        /// Legacy constructor.
        /// </summary>
        /// <remarks>
        /// Not well thought-out, don't use.
        /// </remarks>
        public MiniCalDeviceConfig(string deviceId, MiniCalUnitOfADs unit)
		{
			DeviceId = deviceId;
			Grouping = MiniCalGrouping.Unknown;
			// The legacy path cannot know the grouping, so it is always stored as Unknown.
			IdList = unit.ToIdList();
		}

        /// <summary>
        /// Get number of elements in a group, null if group size does not make sense.
        /// </summary>
        /// <param name="grouping">Value to convert to a number.</param>
        public static int? GetGroupSize(MiniCalGrouping grouping)
        {
            switch (grouping)
            {
                case MiniCalGrouping._3: return 3;
                case MiniCalGrouping._6: return 6;
                case MiniCalGrouping._24: return 24;
                case MiniCalGrouping._48: return 48;
            }
            // Unknown and any grouping without a listed size give null rather than 0, so callers
            // must test HasValue before dividing.
            return null;
        }

        /// <summary>
        /// Get number of elements in a group, null if group size does not
        /// make sense.
        /// </summary>
        public int? GroupSize
        {
            get { return GetGroupSize(Grouping); }
        }

        /// <summary>
        /// Serializes contents to a data set. Used internally in MiniCalConfigurator.
        /// </summary>
        public DataSet ToDataSet()
        {
            DataSet ds = new DataSet();
            ds.setString("deviceId", DeviceId);
            ds.setInteger("grouping", (int)Grouping);
            IntegerVectorValue unitSNs = new IntegerVectorValue();
            IntegerVectorValue ads = new IntegerVectorValue();
            for (int i = 0; i < IdList.Count; i++)
            {
                MiniCalHardwareId id = IdList[i];
                // Entries without a value are written as -1 in both vectors, keeping the vectors
                // the same length as IdList so positions stay aligned.
                if (id.HasValue)
                {
                    unitSNs.Add(id.UnitSN.Value);
                    ads.Add(id.AD.Value);
                }
                else
                {
                    unitSNs.Add(-1);
                    ads.Add(-1);
                }
            }
            ds.addValue(unitSNs, "unitSNs");
            ds.addValue(ads, "ads");
            return ds;
        }

        /// <summary>
        /// Constructs a new instance of MiniCalDeviceConfig from
        /// an existing dataset. Used internally in MiniCalConfigurator.
        /// </summary>
        public static MiniCalDeviceConfig FromDataSet(DataSet dataset)
        {
            string deviceId = dataset.getString("deviceId");
            MiniCalGrouping grouping = (MiniCalGrouping)dataset.getRawInteger("grouping");
            IntegerVectorValue unitSer = dataset.getIntegerVector("unitSNs");
            IntegerVectorValue ad = dataset.getIntegerVector("ads");
            ArrayList unit = new ArrayList();
            // Reads only up to the shorter vector, so a mismatched pair drops the extra tail
            // instead of failing.
            for (int i = 0; i < Math.Min(unitSer.Count, ad.Count); i++)
            {
                int unitSN = unitSer[i];
                int adValue = ad[i];
                MiniCalHardwareId newId;
                // Any serial number of 0 or less, including the -1 written by ToDataSet, becomes
                // an empty id and its AD value is ignored.
                if (unitSN > 0)
                {
                    newId = new MiniCalHardwareId(unitSN, adValue);
                }
                else
                {
                    newId = new MiniCalHardwareId();
                }
                unit.Add(newId);
            }
            MiniCalHardwareIdList idList = new MiniCalHardwareIdList((MiniCalHardwareId[])unit.ToArray(typeof(MiniCalHardwareId)));
            return new MiniCalDeviceConfig(deviceId, grouping, idList);
        }
    }
}
