namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	public class CalorimeterDefs
	{
		/// <summary>
		/// Scales AD span to power, as in the offset conversion of RawDynamicsCalibrator: (offset -
		/// 0.5) * span * uToP / hiGain.
		/// </summary>
		public const double twinAd_hiGain = 10e3;		// 2^14 if gram effect already intergrated (again) with gain...

		public const double twinAd_adSpan = 5.0;			// reasonable, but what about half 2?...

		public const double twinAd_approxUtoP = 1.1;		// 1.1 * 10000 mW/gram = 11000, standard (no gram effect)
		public const double twinAd_approxUtoPMacroCalorimeter = 2.5;		// 1.1 * 10000 mW/gram = 11000, same but 4 x bigger!

		public const double twinAd_approxUtoP_Russian = 0.55;		// half sensor-heat capcity?...
		public const double twinAd_approxUtoP_RussianMacroCalorimeter = 1.25;		// half sensor-heat capcity?...
	}

}
