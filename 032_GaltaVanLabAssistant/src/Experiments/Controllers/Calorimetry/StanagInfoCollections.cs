/*
 * Declares the field schemas for three sample records, each an InfoCollection built by add calls
 * under a fixed collection name. The "stanagSample" record nests a vector of composition entries,
 * each holding a name and a percent. It describes the sample by volume, mass or amount. The
 * "bomicSample" record pairs a sample with a reference sample. Each class has the protected
 * SerializationInfo constructor that deserialization calls, and that constructor passes straight
 * to the base.
 */
using System;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	[Serializable]
    public class StanagSampleInfoCollection : InfoCollection
    {
        public StanagSampleInfoCollection()
            : base("stanagSample")
        {
			addString("name");
			addString("propellantType");
			addString("identification");
			addString("manufacturer");
			addString("lotBatchConsignmentNo");
			addInfoCollectionVector("components", typeof(StanagCompositionEntryInfoCollection));
            addString("vesselMaterial");
            // Both volumes are in millilitres (litre with the milli prefix), mass is in grams and
            // amount in moles.
            addFloat("vesselVolume", "l", Prefix.MILLI);
            addFloat("volume", "l", Prefix.MILLI);
            addFloat("mass", "g", Prefix.NONE);
            addFloat("amount", "mol", Prefix.NONE);
            // Groups volume, mass and amount as mutually exclusive entries.
            addMutuallyExclusiveValues(new string[] { "volume", "mass", "amount" }, 1);
            // Stored in microwatts; StanagWizard.AddSample fills it from the calorimeter.
            addFloat("calibrationRange", "W", Prefix.MICRO);
            addString("additionalInfo", -1, 3);
        }

        protected StanagSampleInfoCollection(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

	[Serializable]
	public class StanagCompositionEntryInfoCollection: InfoCollection
	{
		public StanagCompositionEntryInfoCollection()
			:base("stanagCompositionEntry")
		{
			addString("name");
			addFloat("percent");
		}
		
		protected StanagCompositionEntryInfoCollection(SerializationInfo info, StreamingContext context) : 
			base(info, context)
		{
		}
	}
	
	[Serializable]
	public class BomicSampleInfoCollection : InfoCollection
	{
		public BomicSampleInfoCollection()
			: base("bomicSample")
		{
			addString("id");
			addString("form");
			addString("preparation");
			addString("atmosphere");
			// Sample and reference masses here are in milligrams, unlike the gram-based mass of
			// the "stanagSample" record.
			addFloat("mass", "g", Prefix.MILLI);
			addString("ampouleInfo");
			addString("referenceSample");
			addFloat("referenceMass", "g", Prefix.MILLI);
			addString("referenceAmpouleInfo");
			addString("additionalInfo", -1, 3);
		}

		protected BomicSampleInfoCollection(SerializationInfo info, StreamingContext context) :
			base(info, context)
		{
		}
	}
}
