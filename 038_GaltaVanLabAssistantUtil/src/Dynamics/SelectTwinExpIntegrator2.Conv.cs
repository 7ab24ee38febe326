using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	internal partial class SelectTwinExpIntegrator2 {
		/// <summary>
		/// The integral of the product of the two sources' convolutions with exp(-t * ooTimeConstant1)
		/// and exp(-t * ooTimeConstant2): the neighbour estimate of the normalised average, with the
		/// product of the two kernels' norms as its norm.
		/// </summary>
		public ExpSqSum ApproximateNeighbourConv(double ooTimeConstant1, double ooTimeConstant2) {
			double average = ApproximateNeighbourExpAvg(ooTimeConstant1, ooTimeConstant2);
			double norm = Math.Exp(CalculateExpAvgExponent(ooTimeConstant1, ooTimeConstant2));
			return new ExpSqSum(0, 0, norm, average, ExpSum.Zero, ExpSum.Zero);
		}
	}
}
