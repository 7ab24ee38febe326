/*
 * Registers the inputs of a calorimeter validation: a reference resistance, a desired power and
 * four voltages for heater and reference. Each is added as a local float with a display label and
 * a unit. The protected constructor restores through base serialization.
 */
using System;
using System.Runtime.Serialization;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation
{
	[Serializable]
	public class ValidationInfoCollection : InfoCollection
	{
		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public ValidationInfoCollection() : base("calorimeterValidation")
		{
			addLocalFloat("rRef","R Reference","ohm",Prefix.NONE);
			addLocalFloat("pDesired","P Desired","W",Prefix.MILLI,1E-3);
			addLocalFloat("u0Heater","U0 Heater","V");
			addLocalFloat("u0Ref","U0 Reference","V");
			addLocalFloat("u1Heater","U1 Heater","V");
			addLocalFloat("u1Ref","U1 Reference","V");
		}


		protected ValidationInfoCollection(SerializationInfo info, StreamingContext context) 
			: base(info,context)
		{
		}
	}
}
