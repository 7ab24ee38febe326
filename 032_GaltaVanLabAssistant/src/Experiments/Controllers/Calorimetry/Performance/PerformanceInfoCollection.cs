/*
 * Two info collections describe a performance check. PerformanceInfoCollection holds free text
 * plus a vector of per-channel collections. PerformanceChannelInfoCollection supplies the fields
 * of each entry: check durations in seconds, powers in watts and a balanced flag. Both restore
 * through the base serialization constructor.
 */
using System;
using System.Runtime.Serialization;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Performance
{
	[Serializable]
	public class PerformanceInfoCollection : InfoCollection
	{
		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public PerformanceInfoCollection() : base("performance")
		{
			addString("additionalInfo",-1,3);
			// Each entry of this vector is a PerformanceChannelInfoCollection, declared below.
			addInfoCollectionVector("channelInfo",typeof(PerformanceChannelInfoCollection));
		}


		protected PerformanceInfoCollection(SerializationInfo info, StreamingContext context) 
			: base(info,context)
		{
		}
	}

	[Serializable]
	public class PerformanceChannelInfoCollection
		: InfoCollection
	{
		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public PerformanceChannelInfoCollection() : base("channelInfo")
		{
			addFloat("checkGainDuration","s");
			addFloat("checkGainPower","W");
			addFloat("checkGainBDuration","s");
			addFloat("checkGainBPower","W");
			addBoolean("balanced");
		}


		protected PerformanceChannelInfoCollection(SerializationInfo info, StreamingContext context) 
			: base(info,context)
		{
		}
	}
}
