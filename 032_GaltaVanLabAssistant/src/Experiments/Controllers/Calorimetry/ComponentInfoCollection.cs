/*
 * Describes a sample component by registering its fields with the InfoCollection base. The fields
 * are volume, mass and amount with their units and prefixes, which are grouped as mutually
 * exclusive, plus name, id, preparation, free text and a physical-shape history string with four
 * preset choices. The protected constructor restores an instance through the base serialization
 * constructor.
 */
using System;
using System.Runtime.Serialization;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{

	[Serializable]
	public class ComponentInfoCollection : InfoCollection
	{
		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public ComponentInfoCollection() : base("component")
		{
			addFloat("volume","l",Prefix.MILLI);
			addFloat("mass","g",Prefix.MILLI);
			addFloat("amount","mol",Prefix.NONE);
			addMutuallyExclusiveValues(new String[] { "volume","mass","amount"},1);
			addString("name");
			addString("id");
			addHistoryString("physicalShape",new String[] { "liquid","powder","granules","sheet" });
			addString("preparation");
			addString("additionalInfo",-1,3);
		}


		protected ComponentInfoCollection(SerializationInfo info, StreamingContext context) 
			: base(info,context)
		{
		}
	}
}
