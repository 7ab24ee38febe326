/*
 * Registers the info fields of a simple calorimeter, namely a bath temperature in degrees Celsius
 * and free additional text; the protected constructor restores through base serialization.
 */
using System;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	[Serializable]
	public class SimpleCalorimeterGeneralInfoCollection
		: InfoCollection
	{
		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public SimpleCalorimeterGeneralInfoCollection() : base("simpleCalorimeterGeneral")
		{
			addFloat("bathTemperature","°C");
			addString("additionalInfo",-1,3);
		}

		protected SimpleCalorimeterGeneralInfoCollection(SerializationInfo info, StreamingContext context) 
			: base(info,context)
		{
		}
	}
}
