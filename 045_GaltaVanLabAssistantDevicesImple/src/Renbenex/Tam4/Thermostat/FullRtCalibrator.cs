/*
 * Fits a four-term weighted least-squares model of the Pt temperature, taken relative to the
 * absolute origin, against a constant, the time integral, the offset-corrected uRt and the uRt
 * integral, each scaled by the matching scaleVec factor. Rows arrive from the base class's stepRt
 * through addPointToMatrix. Each row is followed by shift, which re-centres the time and uRt
 * integrals by their negated filtered values and moves fitter variables 1 and 3 by the same scaled
 * amounts. estimateTemperature and solve multiply the fitted coefficients back by scaleVec and
 * read them out as a temperature or as offset, seebeck and tau figures.
 */
using System;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util.Filter;
using Tam4Common;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {

	internal class FullRtCalibrator : RtCalibratorBase {
		
		private CalibrationData calibrationData = new CalibrationData();
		
		private const int NUM_VARIABLES = 4;
		/// <summary>
		/// Factors that undo the scaling applied to each regressor in addPointToMatrix; the order
		/// must match tmpVec.
		/// </summary>
		private double [] scaleVec = {
			1,
			TIME_SCALE,
			URT_SCALE,
			URT_SCALE * TIME_SCALE
		};
		/// <summary>
		/// Working buffer overwritten by each estimateTemperature and solve call.
		/// </summary>
		private double [] scaledVec = new double[NUM_VARIABLES];
		
		public FullRtCalibrator() : base(NUM_VARIABLES) { }
		
		protected override void addPointToMatrix(double ptT, double uRt,
				double uRtIntegral, double dTIntegral, double timeIntegral,
				double ooSeebeckTauIntegral, double weight) { lock(this) {
			// The target is the Pt temperature minus the origin, so coefficient 0 is an offset
			// from that origin.
			double ptT0 = ptT - this.absTemperatureOrigin;
			tmpVec[0] = 1;
			tmpVec[1] = timeIntegral * TIME_SCALE;
			tmpVec[2] = uRt * URT_SCALE;
			tmpVec[3] = uRtIntegral * URT_SCALE * TIME_SCALE;
			this.fitter.addLine(tmpVec,ptT0,weight,false);
			this.matrixWeight += weight;
			
			shift();
		}}

		internal void init() { lock(this) {
			this.uRtOffset = 0.0;
			this.setAbsTemperatureOrigin(Double.NaN);
			this.setTimeOrigin(Double.NaN);
			this.scaleMatrix(0.0);
		}}
		
		private void printState(string message) { lock(this) {
			CalibrationData state = this.solve();
			if(state == null) return;
			Console.WriteLine(message + " rtT:" + state.rtT + " rtUO:" + state.rtUOffset
				+ " s:" + state.seebeck + " t:" + state.tau);
		}}

		internal override void shift() { lock(this) {
			// Example: a filtered time integral of 7200 gives dTime -7200, and variable 1 moves by
			// -7200 × TIME_SCALE = -2.
			double dTime = -this.timeIntegralFilter.Get();
			this.fitter.shiftVariable(1,dTime*TIME_SCALE);
			this.shiftTime(dTime);
			
			double dRtIntegral = -this.uRtIntegralFilter.Get();
			this.fitter.shiftVariable(3,dRtIntegral * URT_SCALE * TIME_SCALE);
			this.shiftURtIntegral(dRtIntegral);
		}}
		
		/// <summary>
		/// Both return 0, so stepRt subtracts no offset and skips the dT and ooSeebeckTau integrals
		/// for this model.
		/// </summary>
		internal override double getFixRtUOffset() { return 0;}
		internal override double getSeebeckMulTau() { return 0;}
		
		internal override double estimateTemperature() { lock(this) {
			if(!this.hasSufficientInput()) return Double.NaN; 
			
			double[] solved = this.fitter.solve();
			if(solved == null) return Double.NaN; 

			for(int i=0;i<solved.Length;i++)
				scaledVec[i] = solved[i] * scaleVec[i];
			
			// The result is origin + c0 + c1·timeIntegral + c2·uRt + c3·uRtIntegral, using the
			// current integral values.
			double temp = this.absTemperatureOrigin;
			temp += scaledVec[0] + this.timeIntegral*scaledVec[1];
			temp += scaledVec[2] * this.uRt + scaledVec[3] * this.uRtIntegral;
			
			return temp;
		}}
		
		public class CalibrationData {
			internal double rtUOffset;
			internal double seebeck;
			internal double tau;
			internal double rtT;
			internal double time;
		}
		
		internal CalibrationData solve() { lock(this) {
			double[] solved = this.fitter.solve();
			if(solved == null) return null;
			
			for(int i=0;i<solved.Length;i++)
				scaledVec[i] = solved[i] * scaleVec[i];
			
			// With unscaled coefficients c0..c3, the offset is -c1/c3 plus uRtOffset, seebeck is
			// 1/c2 and tau is c2/c3; a zero coefficient yields an infinite or NaN double.
			this.calibrationData.rtUOffset = -scaledVec[1]/scaledVec[3] + this.uRtOffset;
			this.calibrationData.seebeck = 1 / scaledVec[2];
			this.calibrationData.tau = scaledVec[2] / scaledVec[3];
			// Solves again and gives NaN until enough training rows have been added.
			this.calibrationData.rtT = this.estimateTemperature();
			this.calibrationData.time = this.timeOrigin + this.timeIntegral;
			
			return this.calibrationData;
		}}
	}
}
