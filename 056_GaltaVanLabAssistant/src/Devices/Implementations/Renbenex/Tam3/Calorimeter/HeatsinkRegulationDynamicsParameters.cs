/*
 * Serializable, immutable holder of six double parameters; the constructor assigns each public
 * readonly field once from the argument of the same position, and nothing here checks or derives
 * any value.
 */
using System;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
	[Serializable]
	public class HeatsinkRegulationDynamicsParameters {
		public readonly double K_da;
		public readonly double K_dr;
		public readonly double TauHeatsinkToReg;
		public readonly double TauRegToHeatsink;
		public readonly double TauHeatsinkToAmpoule;
		public readonly double UHeatsinkOffset;

		public HeatsinkRegulationDynamicsParameters(double k_da, double k_dr, double tauHeatsinkToReg, double tauRegToHeatsink, double tauHeatsinkToAmpoule, double uHeatsinkOffset) {
			this.K_da = k_da;
			this.K_dr = k_dr;
			this.TauHeatsinkToReg = tauHeatsinkToReg;
			this.TauRegToHeatsink = tauRegToHeatsink;
			this.TauHeatsinkToAmpoule = tauHeatsinkToAmpoule;
			this.UHeatsinkOffset = uHeatsinkOffset;
		}
	}
}
