/*
 * Fits calibration constants for one calorimeter channel by least squares: each accepted sample
 * becomes a five-column row (first and second derivative, constant, absolute time, value) fitted
 * against the ideal signal. The first and second order constants are then expressed relative to
 * the coefficient on the value, which is reported as the gain correction.
 */
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	///<summary> Class to find calibration constants by fiting data to observed
	/// device input and exponentially smeared measured temperature data.</summary>
	public class TwinTimeConstantTrainer : TimeConstantTrainer
	{
		public TwinTimeConstantTrainer(Differentiator differentiator) : base(differentiator) {}
		///<summary>Overriden to do least square fit.</summary>
		protected override void add(double time, double ideal, Differentiator.TaylorExpansion expansion)
		{
			// Samples whose derivatives are not yet defined are dropped without being counted.
			if (double.IsNaN(expansion.diff) || double.IsNaN(expansion.diffDiff))
				return;

			tmpLine[0] = expansion.diff;
			tmpLine[1] = expansion.diffDiff;
			tmpLine[2] = 1;
			// The time column lets the fit absorb a linear drift in the ideal signal.
			tmpLine[3] = expansion.relativeTime +time;
			tmpLine[4] = expansion.value;

			fitter.addLine(tmpLine, ideal);
			nAddedData ++;
		}

		protected
		override CalibrationResults solve()
		{
			// Five unknowns need at least five rows.
			if (nAddedData<5)
				return null;

			double[] solution = fitter.solve();
			if (solution==null)
				return null;

			// Dividing by the value coefficient normalises the constants to unit gain; for
			// example, 30 and 1.5 give a first order constant of 20.
			double firstOrderConstant = solution[0] / solution[4];
			double secondOrderConstant = solution[1] / solution[4];
			double gainCorrection = solution[4];
			double offsetCorrection = solution[2];

			if (double.IsNaN(firstOrderConstant) ||
				double.IsNaN(secondOrderConstant) ||
				double.IsNaN(gainCorrection))
				return null;

			CalibrationResults results = new CalibrationResults();
			results.firstOrderConstant = firstOrderConstant;
			results.secondOrderConstant = secondOrderConstant;
			results.gainCorrection = gainCorrection;
			results.offsetCorrection = offsetCorrection;

			return results;
		}

		int nAddedData;

		LeastSquareFitter fitter = new LeastSquareFitter(5);
		double[] tmpLine = new double[5];
	}
}
