/*
 * Fits a least-squares polynomial in temperature to the calibrated (temperature, value) pairs and
 * evaluates it. The fit is redone lazily in getValue whenever the base class reports a new
 * modification count. Input is clamped to the span of the calibration temperatures, so the
 * polynomial is never extrapolated.
 */
using System;
using GaltaVan.Util.StdMath;
using DataSets = GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations {
	/// <summary>
	/// Makes an attempt to find a polynomial best matching all the data in a range a apply it to values.
	/// </summary>
	public class TemperaturePolynomialInterpolator : TemperatureFunction {
		int modCount;
		int maxPolyDegree;

		double[] polynomial;
		double rangeStart;
		double rangeEnd;

		public TemperaturePolynomialInterpolator(GaltaVan.DataSets.VectorValue vector, string path, int maxPolyDegree) : base(vector, path) {
			this.maxPolyDegree=maxPolyDegree;
		}

		void FitPolynom() {
			CalibratedValues val=getCalibratedValues();
			double[] vals=val.values;
			double[] temps=val.temperatures;
			int nEntries=val.nEntries;

			if (nEntries < 1) {
				polynomial=null;
				return;
			}
			// Find the range of temperatures.
			rangeStart=double.PositiveInfinity;
			rangeEnd=double.NegativeInfinity;
			// The degree is capped at one less than the number of points, so a single point fits a
			// constant.
			int nDegrees=System.Math.Min(maxPolyDegree, nEntries-1);
			int arrSize=nDegrees+1;

			LeastSquareFitter lsf=new LeastSquareFitter(arrSize);
			double[] arr=new double[arrSize];

			for (int valNo=0;valNo<nEntries;valNo++) {
				double temp=temps[valNo];
				double value=vals[valNo];

				if (temp<rangeStart) rangeStart=temp;
				if (temp>rangeEnd) rangeEnd=temp;

				double tempPow=1.0;
				// Builds the row 1, t, t², … for this point.
				for (int i=0;i<arrSize;i++) {
					arr[i]=tempPow;
					tempPow=temp*tempPow;
				}
				lsf.addLine(arr, value);
			}
			polynomial=lsf.solve();
		}

		/// <summary>
		/// Returns NaN when there was no calibration data to fit. The coefficients run from the
		/// constant term upward, so terms are summed with rising powers of the clamped temperature.
		/// </summary>
		public override double getValue(double temperature) {
			int modCount=getModificationCount();
			if (this.modCount != modCount) {
				FitPolynom();
				this.modCount=modCount;
			}
			double[] polynomial=this.polynomial;
			if (polynomial==null) return double.NaN;
			temperature=GaltaVan.Util.DoubleUtilities.clamp(temperature, rangeStart, rangeEnd);
			double tempPow=1.0;
			double retVal=0.0;
			for (int i=0;i<polynomial.Length;i++) {
				retVal+=tempPow*polynomial[i];
				tempPow*=temperature;
			}
			return retVal;
		}
	} // class TemperaturePolynomialInterpolator
}
