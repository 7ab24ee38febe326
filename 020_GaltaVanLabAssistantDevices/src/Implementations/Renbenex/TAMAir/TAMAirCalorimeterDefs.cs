/*
 * Groups fixed approximate electrical values for the TAM Air calorimetric tube as compile-time
 * constants, so every use is resolved at build time.
 */
using GaltaVan.LabAssistant.Devices.Protocols.HRDL;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir {
	/**
	 * This class lists some defaults etc for the TAM Air calorimetric tube.
	 */

	internal class TAMAirCalorimeterDefs {
		public const double approxUtoP = 7.6;
		public const double approxU_heaters = 23.125;

		public const double approxR_ref = 25;

		public const double R_singleHeater = 100.0;
	}
}
