/*
 * Defines a serializable info collection named "simpleGeneral" with one string entry,
 * additionalInfo; the protected constructor restores it when the collection is deserialized.
 */
using System;
using System.Runtime.Serialization;
using GaltaVan.Util.Serialization;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments {

	[System.Serializable]
	public class SimpleGeneralInfoCollection : InfoCollection {
		public SimpleGeneralInfoCollection() : base( "simpleGeneral" ) {
			addString( "additionalInfo", -1, 3 );
		}
		protected SimpleGeneralInfoCollection( SerializationInfo info, StreamingContext context ) : base( info, context ) { }
	}
}
