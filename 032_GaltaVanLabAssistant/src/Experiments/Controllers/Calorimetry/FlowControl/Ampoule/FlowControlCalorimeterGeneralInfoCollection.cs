/*
 * Describes the general settings of a flow calorimeter. The two flow channels and the reference
 * flow are each registered as a history string with the same eight preset media names, and a free
 * additional-info text is added as well. The protected constructor hands restoration to the base
 * serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule
{
	[Serializable]
	public class FlowControlCalorimeterGeneralInfoCollection : InfoCollection
	{
		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public FlowControlCalorimeterGeneralInfoCollection() : base("flowCalorimeterGeneral")
		{
			addHistoryString("flow1", new String[] { "nitrogen","oxygen","air","hydrated nitrogen","hydrated oxygen","hydrated air","distilled water","deionized water" });
			addHistoryString("flow2", new String[] { "nitrogen","oxygen","air","hydrated nitrogen","hydrated oxygen","hydrated air","distilled water","deionized water" });
			addHistoryString("flowRef", new String[] { "nitrogen","oxygen","air","hydrated nitrogen","hydrated oxygen","hydrated air","distilled water","deionized water" });
			addString("additionalInfo",-1,3);
		}


		protected FlowControlCalorimeterGeneralInfoCollection(SerializationInfo info, StreamingContext context) 
			: base(info,context)
		{
		}
	}
}
