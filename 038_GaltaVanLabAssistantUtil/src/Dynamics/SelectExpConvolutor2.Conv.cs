using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public partial class SelectExpConvolutor2 {
		/// <summary>
		/// The convolution of the source with exp(-t * ooTimeConstant): the neighbour estimate of
		/// the normalised average times the kernel's norm over the time accumulated in the
		/// integrator.
		/// </summary>
		public ExpSum ApproximateNeighbourConv(double ooTimeConstant) {
			double expAvg = ApproximateNeighbourExpAvg(ooTimeConstant);
			double norm = Math.Exp(CalculateExpAvgExponent(ooTimeConstant));
			return new ExpSum(0, expAvg * norm);
		}
	}
}
