/*
 * Declares three serializable info-collection schemas for a solid sample, keyed solidSample,
 * solidSample2 and solidSample3. Each constructor registers local float fields with units and
 * prefixes, plus string fields; the first two also register a vector of component collections. The
 * protected serialization constructors only forward to the base. The schemas differ: the first
 * groups volume, mass and amount as mutually exclusive and includes id. The second drops amount
 * and id. The third keeps all three quantities but has no exclusivity group and no components.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using GaltaVan.DataSets;
using GaltaVan.Archival;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Titration;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	[Serializable]
	public class SolidSampleInfoCollection : InfoCollection
	{
		public SolidSampleInfoCollection()
			: base("solidSample")
		{
			this.addLocalFloat("volume", LabAssistantResources.GetDefaultString("totalVolume"), "l", Prefix.MILLI);
			this.addLocalFloat("mass", LabAssistantResources.GetDefaultString("totalMass"), "g", Prefix.MILLI);
			this.addLocalFloat("amount", LabAssistantResources.GetDefaultString("totalAmount"), "mol", Prefix.NONE);
			this.addMutuallyExclusiveValues(new string[] { "volume", "mass", "amount" }, 1);
			this.addString("name");
			this.addString("id");
			this.addInfoCollectionVector("components", typeof(ComponentInfoCollection));
			this.addString("additionalInfo", -1, 3);
		}

        /// <summary>
        /// Deserialization constructor; it forwards the serialized state to the base unchanged.
        /// </summary>
        protected SolidSampleInfoCollection(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
	}

	/// <summary>
	/// Same schema as the first, without amount and id; the exclusivity group covers only volume
	/// and mass.
	/// </summary>
	[Serializable]
	public class SolidSampleInfoCollection2 : InfoCollection
	{
		public SolidSampleInfoCollection2()
			: base("solidSample2")
		{
			this.addLocalFloat("volume", LabAssistantResources.GetDefaultString("totalVolume"), "l", Prefix.MILLI);
			this.addLocalFloat("mass", LabAssistantResources.GetDefaultString("totalMass"), "g", Prefix.MILLI);
			this.addMutuallyExclusiveValues(new string[] { "volume", "mass" }, 1);
			this.addString("name");
			this.addInfoCollectionVector("components", typeof(ComponentInfoCollection));
			this.addString("additionalInfo", -1, 3);
		}

        protected SolidSampleInfoCollection2(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
	}

	/// <summary>
	/// Keeps volume, mass and amount but declares no exclusivity group and no components vector, so
	/// all three quantities can be set together.
	/// </summary>
	[Serializable]
	public class SolidSampleInfoCollection3 : InfoCollection
	{
		public SolidSampleInfoCollection3()
			: base("solidSample3")
		{
			this.addLocalFloat("volume", LabAssistantResources.GetDefaultString("totalVolume"), "l", Prefix.MILLI);
			this.addLocalFloat("mass", LabAssistantResources.GetDefaultString("totalMass"), "g", Prefix.MILLI);
			this.addLocalFloat("amount", LabAssistantResources.GetDefaultString("totalAmount"), "mol", Prefix.NONE);
			this.addString("name");
			this.addString("id");
			this.addString("additionalInfo", -1, 3);
		}

        protected SolidSampleInfoCollection3(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
