using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
	/// <summary>
	/// Least-squares polynomial in temperature fitted to the calibration responses and refitted
	/// lazily whenever the modification count moves.
	/// </summary>
	public class TemperaturePolynomialInterpolator : TemperatureFunction
	{
		public TemperaturePolynomialInterpolator(VectorValue vector, string path, int maxPolyDegree) : base(vector, path) {
			this.maxPolyDegree = maxPolyDegree;
		}

		int modCount;
		int maxPolyDegree;
		double[] polynomial; // Or null if not computed. 
		double rangeStart;   // Only valid when not null
		double rangeEnd;     // Only valid when not null

		private void FitPolynom() {
			CalibratedValues calibratedValues = getCalibratedValues();
			double[] doubleArray = calibratedValues.values;
			double[] temperatures = calibratedValues.temperatures;
			int nEntries = calibratedValues.nEntries;

			// With no entries there is nothing to fit, and getValue then returns NaN.
			if(nEntries < 1) {
				polynomial = null;
				return;
			}

			rangeStart = double.PositiveInfinity;
			rangeEnd = double.NegativeInfinity;

			// The degree is capped at entries minus one so the fit is never underdetermined. For
			// example, 3 points with maxPolyDegree 5 give degree 2, which is 3 coefficients.
			int polyDegree = Math.Min(maxPolyDegree, nEntries-1);
			int nPolyPars = polyDegree + 1;
			LeastSquareFitter fitter = new LeastSquareFitter(nPolyPars);
			double[] line = new double[nPolyPars];
			for (int i = 0; i < nEntries; i++) {
				double t = temperatures[i];
				double val = doubleArray[i];

				if(t < rangeStart)
					rangeStart = t;
				if(t > rangeEnd)
					rangeEnd = t;

				// line = { 1, t, t^2, ..., t^p }
				double tval = 1.0;
				for (int j = 0; j < nPolyPars; j++) {
					line[j] = tval;
					tval *= t;
				} // for
				fitter.addLine(line, val);
			}
			// Coefficients come out in ascending power order, matching the line layout, as pol[0]
			// + pol[1]*t + ...
			polynomial = fitter.solve();
		} //::FitPolynom()

		public override double getValue(double temperature) {
			int modCountX = getModificationCount();

			// The refit happens only when the base class has seen a vector change since the last
			// fit.
			if (modCount != modCountX) {
				FitPolynom();
				modCount = modCountX;
			}

			double[] pol = polynomial;

			if (pol == null) {
				return double.NaN;
			}

			// To prevent numerical noise from the polynomial evaluation, the temperature is clamped
			// to the range where there is robust data.
			temperature = DoubleUtilities.clamp(temperature,
				rangeStart, rangeEnd);
			double p = 1;
			double sum = 0;
			// Evaluates in ascending powers, so it must stay consistent with the order used in
			// FitPolynom.
			for (int i = 0; i < pol.Length; i++) {
				sum += p * pol[i];
				p *= temperature;
			}
			return sum;
		}
	}
}
