/*
 * Fits a two-term model in which uRt is not a fitted regressor but is converted to temperature
 * with the seebeck value from an RTParametersFunction. Only a constant and a coefficient on the
 * ooSeebeckTau integral are solved for. For each training row, addPointToMatrix subtracts
 * uRt/seebeck and the dT integral from the Pt temperature relative to the origin and fits the
 * remainder. shift then re-centres the time, ooSeebeckTau, uRt and dT integrals by their filtered
 * values, moving fitter variable 1 or the right-hand side to match. The parameters function must
 * be supplied through init or setParametersFunction before rows are added or readouts taken.
 * Readouts give NaN or null until an approximate temperature and enough inputs exist.
 */
using System;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util.Filter;
using Tam4Common;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	
	internal class OffsetRtCalibrator : RtCalibratorBase {
		
		private RTParametersFunction rtParametersFunction;
		
		private const int NUM_VARIABLES = 2;
		private static readonly double [] scaleVec = {
			1,
			TIME_SCALE
		};
		/// <summary>
		/// Static, so this buffer is shared by all instances; estimateTemperature and solve
		/// overwrite it.
		/// </summary>
		private static readonly double [] scaledVec = new double[NUM_VARIABLES];
		
		private CalibrationData calibrationData = new CalibrationData();
		
		/// <summary>
		/// Requires 15 training rows instead of the base default of 10 before estimates are
		/// returned.
		/// </summary>
		public OffsetRtCalibrator() : base(NUM_VARIABLES) { this.setNumRequiredInputs(15); }
		
		protected override void addPointToMatrix(double ptT, double uRt,
				double uRtIntegral, double dTIntegral, double timeIntegral,
				double ooSeebeckTauIntegral, double weight) { lock(this) {
			double ptT0 = ptT - this.absTemperatureOrigin;
			tmpVec[0] = 1;
			tmpVec[1] = ooSeebeckTauIntegral * scaleVec[1];
			
			// Parameters are looked up at this row's own Pt temperature, not at the approximate
			// temperature.
			RTParameters rTParameters = this.rtParametersFunction.getParameters(ptT);
			
			// Example: uRt 2e-6 with seebeck 4e-5 gives 0.05, and a dT integral of 0.01 brings
			// this to 0.06; with ptT0 = 0.5 the fitted target is 0.44.
			double dTIA2 = uRt / rTParameters.seebeck + dTIntegral;
			double xyz2 = ptT0 - dTIA2;
			this.fitter.addLine(tmpVec,xyz2,weight,false);
			
			this.matrixWeight += weight;
			
			shift();
		}}

		internal void setParametersFunction(RTParametersFunction rtParametersFunction) { lock(this) {
			this.rtParametersFunction = rtParametersFunction;
		}}

		internal void init(RTParametersFunction rtParametersFunction) { lock(this) {
			this.rtParametersFunction = rtParametersFunction;
			this.setAbsTemperatureOrigin(Double.NaN);
			this.setTimeOrigin(Double.NaN);
			this.scaleMatrix(0.0);
		}}
		
		internal void hintTemperature(double temperature) { lock(this) {
			Console.WriteLine("Bleh");
		}}
		
		internal void printState(string message) { lock(this) {
			CalibrationData state = this.solve();
			if(state == null) return;
			Console.WriteLine(message + " rtT:" + state.rtT + " rtUO:" + state.rtUOffset);
		}}
		
		/*	
			dT = p(targT,t-t0)
			dT = independentTerms(t-t0)
			dT = uRtToTemperature(\int (uRt - uRtOffset)) + dTint
			dT = (\int(uRt - uRtOffset)/seebeck + dTint) + oosTint + timeApprox
			dT = (\int(uRt - uRtOffset) + seebeck*dTint)/seebeck + oosTint + timeApprox
		*/
		internal override void shift() { lock(this) {
			// The time integral is not a regressor here, so only the stored integral and the time
			// origin move.
			double dTime = -this.timeIntegralFilter.Get();
			shiftTime(dTime);
			
			// The ooSeebeckTau integral is the fitted regressor, so fitter variable 1 is shifted
			// with it.
			dTime = -this.ooSeebeckTauIntegralFilter.Get();
			this.fitter.shiftVariable(1,dTime*scaleVec[1]);
			this.shiftOOSeebeckTauIntegral(dTime);
			
			dTime = -this.uRtIntegralFilter.Get();
			this.shiftURtIntegral(dTime);
			
			// The dT integral enters the target with a minus sign, so the right-hand side is
			// shifted by the negated amount.
			dTime = -this.dTIntegralFilter.Get();
			this.fitter.shiftRightside(-dTime);
			this.shiftDTIntegral(dTime);
		}}
		
		/// <summary>
		/// Gives 0 until a Pt reading has set an approximate temperature; after that, stepRt
		/// subtracts the offset looked up at that temperature.
		/// </summary>
		internal override double getFixRtUOffset() {
			double ap = this.getApproximateTemperature();
			if(Double.IsNaN(ap)) return 0.0;
			RTParameters parameters = this.rtParametersFunction.getParameters(ap);
			return parameters.rtUOffset;
		}
		
		/// <summary>
		/// stepRt divides by this seebeck × tau product to build the dT and ooSeebeckTau integrals,
		/// and a result of 0 skips both sums.
		/// </summary>
		internal override double getSeebeckMulTau() {
			double ap = this.getApproximateTemperature();
			if(Double.IsNaN(ap)) return 0.0;
			RTParameters parameters = this.rtParametersFunction.getParameters(ap);
			return parameters.seebeck * parameters.tau;
		}
		
		internal override double estimateTemperature() { lock(this) {
			if(!this.hasSufficientInput()) return Double.NaN; 
			
			double[] solved = this.fitter.solve();
			if(solved == null) return Double.NaN; 
			
			for(int i=0;i<solved.Length;i++)
				scaledVec[i] = solved[i] * scaleVec[i];
			
			double temp = this.absTemperatureOrigin;
			// Adds back the uRt/seebeck and dT integral terms that addPointToMatrix removed from
			// the target.
			temp += scaledVec[0] + this.ooSeebeckTauIntegral*scaledVec[1];
			
			double approxT = this.getApproximateTemperature();
			if(Double.IsNaN(approxT)) return Double.NaN;
			RTParameters parameters = this.rtParametersFunction.getParameters(approxT);
			
			temp += this.uRt / parameters.seebeck + this.dTIntegral;
			
			return temp;
		}}
		
		internal class CalibrationData {
			internal double rtUOffset;
			internal double rtT;
			internal double time;
		}
		
		internal CalibrationData solve() { lock(this) {
			double[] solved = this.fitter.solve();
			if(solved == null) return null;
			
			for(int i=0;i<solved.Length;i++)
				scaledVec[i] = solved[i] * scaleVec[i];
			
			double approxT = this.getApproximateTemperature();
			if(Double.IsNaN(approxT)) return null;
			RTParameters parameters = this.rtParametersFunction.getParameters(approxT);
			
			// The fitted ooSeebeckTau coefficient is subtracted from the tabulated offset at the
			// approximate temperature.
			calibrationData.rtUOffset = -scaledVec[1] + parameters.rtUOffset;
			calibrationData.rtT = this.estimateTemperature();
			calibrationData.time = this.timeOrigin + this.timeIntegral;
			
			return calibrationData;
		}}
	}
}
