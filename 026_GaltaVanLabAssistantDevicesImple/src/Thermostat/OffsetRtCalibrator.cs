/*
 * Fits a weighted linear model with two unknowns, a constant and a coefficient on the
 * ooSeebeckTauIntegral term scaled by 1/3600. It fits them to the gap between each point's
 * temperature above the origin and uRt/seebeck plus dTIntegral. After every added point, shift
 * rebases the running integrals by their filter values and keeps the fitter consistent with them.
 * estimateTemperature adds the solved terms back to that calculated value, and solve packages the
 * result with an adjusted rtUOffset. The parameters function must be set through init or
 * setParametersFunction before points are added or estimates are read.
 */
using System;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using RTParametersFunction = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.RTParametersFunction;
using RtCalibratorBase = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.RtCalibratorBase;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
	/** This class creates an estimation of the true sample temperature using a linear
	 * combination of weighted calibrated time points.
	 */
	internal class OffsetRtCalibrator : RtCalibratorBase {
		/// <summary>
		/// solve fills and returns this one instance, so a later call overwrites what an earlier
		/// caller still holds.
		/// </summary>
		internal class CalibrationData {
			internal double rtUOffset;
			internal double rtT;
			internal double time;
		}

		const int NUM_VARIABLES = 2;
		RTParametersFunction rtParametersFunction;
		CalibrationData calibrationData = new CalibrationData();

		public OffsetRtCalibrator()
			: base(NUM_VARIABLES) {
			setNumRequiredInputs(15);
		}

		protected override void addPointToMatrix(double ptT, double uRt, double uRtIntegral,
		                                         double dTIntegral, double timeIntegral, double ooSeebeckTauIntegral, double weight) {

			lock (this) {
				// For ptT 25.010, origin 25.000, uRt/seebeck 0.004 and dTIntegral 0.001, x is
				// 0.010 and the fitted value y is 0.010 - 0.005 = 0.005.
				double x = ptT - absTemperatureOrigin;


				tmpVec[0] = 1;
				tmpVec[1] = ooSeebeckTauIntegral * scaleVec[1];

				RTParameters rt = rtParametersFunction.getParameters(ptT);

				double calcVal = (uRt / rt.seebeck) + dTIntegral;
				double y = x - calcVal;

				fitter.addLine(tmpVec, y, weight, false);
				matrixWeight += weight;
				shift();
			}
		}

    /// <summary>
    /// The second column is fed and solved in scaled units; the solved coefficients are multiplied
    /// by this vector into scaledVec to undo the scaling.
    /// </summary>
    static readonly double[] scaleVec = new double[] { 1, 1/3600.0 };
		static readonly double[] scaledVec = new double[NUM_VARIABLES];

		internal void setParametersFunction(RTParametersFunction rtParametersFunction) {
			lock (this) {
				this.rtParametersFunction = rtParametersFunction;
			}
		}

		/** Clears the state of the calibrator and scales matrix.
		 * The absolute temperature origin and the time origin are cleared.
		 */
		internal void init(RTParametersFunction rtParametersFunction) {
			lock (this) {
				this.rtParametersFunction = rtParametersFunction;
				setAbsTemperatureOrigin(double.NaN);
				setTimeOrigin(double.NaN);
				scaleMatrix(0);
			}
		}

		internal void hintTemperature(double temperature) {
			lock (this) {
				Console.WriteLine("Bleh");
			}
		}

		internal void printState(string message) {
			lock (this) {
				CalibrationData data = solve();
				if (data == null)
					return;
				Console.WriteLine(message + " rtT:" + data.rtT + " rtUO:" + data.rtUOffset);
			}
		}

		internal override void shift() {
			lock (this) {
				double scale = -timeIntegralFilter.Get();
				shiftTime(scale);

				scale = -ooSeebeckTauIntegralFilter.Get();
				// The variable shift uses the same 1/3600 scale as the column in addPointToMatrix,
				// so both stay in one unit; the right side is then shifted by the dT filter's
				// positive value.
				fitter.shiftVariable(1, scale * scaleVec[1]);

				shiftOOSeebeckTauIntegral(scale);
				scale = -uRtIntegralFilter.Get();
				shiftURtIntegral(scale);

				scale = -dTIntegralFilter.Get();
				fitter.shiftRightside(-scale);
				shiftDTIntegral(scale);
			}
		}

		internal override double getFixRtUOffset() {
			double approxTemp = getApproximateTemperature();
			if (double.IsNaN(approxTemp))
				return 0;

			RTParameters rt = rtParametersFunction.getParameters(approxTemp);
			return rt.rtUOffset;
		}

		internal override double getSeebeckMulTau() {
			double approxTemp = getApproximateTemperature();
			if (double.IsNaN(approxTemp))
				return 0;

			RTParameters rt = rtParametersFunction.getParameters(approxTemp);
			return rt.seebeck * rt.tau;
		}

		/// <summary>
		/// Returns NaN when input is insufficient, the fitter has no solution or no approximate
		/// temperature is known yet.
		/// </summary>
		internal override double estimateTemperature() {
			lock (this) {
				if (!hasSufficientInput())
					return double.NaN;

				double[] v = fitter.solve();
				if (v == null)
					return double.NaN;

				for (int i = 0; i < v.Length; i++) {
					scaledVec[i] = v[i] * scaleVec[i];

				}

				// Continuing the example with a constant of 0.005 and no integral term, result is
				// 25.005, and adding 0.004 and 0.001 back gives 25.010.
				double result = absTemperatureOrigin;
				result += scaledVec[0] + (ooSeebeckTauIntegral * scaledVec[1]);


				double approxTemp = getApproximateTemperature();
				if (double.IsNaN(approxTemp))
					return double.NaN;

				RTParameters rt = rtParametersFunction.getParameters(approxTemp);
				double finalTemp = result + (uRt / rt.seebeck) + dTIntegral;

				return finalTemp;
			}
		}

		internal CalibrationData solve() {
			lock (this) {
				double[] v = fitter.solve();
				if (v == null)
					return null;

				for (int i = 0; i < v.Length; i++) {
					scaledVec[i] = v[i] * scaleVec[i];
				}

				double approxTemp = getApproximateTemperature();
				if (double.IsNaN(approxTemp))
					return null;

				RTParameters rt = rtParametersFunction.getParameters(approxTemp);
				// Calling estimateTemperature under the same lock works because Monitor locks are
				// re-entrant; rtT can still be NaN, since solve does not check hasSufficientInput.
				calibrationData.rtUOffset = -scaledVec[1] + rt.rtUOffset;
				calibrationData.rtT = estimateTemperature();
				calibrationData.time = timeOrigin + timeIntegral;
				return calibrationData;
			}
		}
	}
}
