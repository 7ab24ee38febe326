/*
 * Base class for the Rt calibrators. It integrates offset-corrected uRt readings over time, keeps
 * short history windows and slow RC-filtered copies of the integrals, and turns each Pt reading
 * into one weighted row for a LeastSquareFitter whose model the subclass defines. stepPt stores
 * the Pt reading and picks the temperature and time origins when they are pending. The next stepRt
 * with a positive step averages the histories over PT_AVERAGE_TIME before that reading, decays the
 * existing rows by exp(-dt/timeConstant), and calls addPointToMatrix. Subclasses supply the
 * regressors, the re-centring in shift, and the offset and seebeck-times-tau used during
 * integration.
 */
using System;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using Tam4Common;
using GaltaVan.LabAssistant;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{	
	abstract internal class RtCalibratorBase {
		
		/// <summary>
		/// Width of the averaging window ending at each Pt time; with 2, a reading at t = 100 uses
		/// samples from 98 to 100.
		/// </summary>
		private const double PT_AVERAGE_TIME = 2;
		/// <summary>
		/// Subtracted from the Pt time in stepPt; at 0 the reading time is used unchanged.
		/// </summary>
		private const double PT_TIME_DELAY = 0;
		/// <summary>
		/// Upper limit on the interval used as a row's weight and decay time.
		/// </summary>
		private const double MaxReasonablePtInterval = 10;
		private const int BLAH = 1;
		private const double DEFAULT_TIME_CONSTANT = 3600;
		protected const int DEFAULT_NUM_REQUIRED_INPUTS = 10;
		
		/// <summary>
		/// A value of 0 or less turns off row decay in stepRt; CouplerTau keeps enableTimeConstant
		/// in step with it.
		/// </summary>
		private double timeConstant = 3600;
		private bool enableTraining = true;
		private bool enableTimeConstant = true;
		/// <summary>
		/// This count is copied into nRemainingRequiredInputs each time the matrix is fully
		/// cleared; estimates need that remainder to reach 0.
		/// </summary>
		private int numRequiredInputs = 10;
		
		/// <summary>
		/// Both timers are reset whenever the time origin changes; uRtDeltaTimer gives the
		/// integration step and ptDeltaTimer the spacing between training rows.
		/// </summary>
		private DoubleDelta uRtDeltaTimer = new DoubleDelta();
		private DoubleDelta ptDeltaTimer = new DoubleDelta();
		
		/// <summary>
		/// While these flags are set, the next stepPt adopts its temperature or its time as the
		/// origin.
		/// </summary>
		private bool pendingPickAbsoluteTemperatureOrigin = true;
		private bool pendingPickTimeOrigin = true;
		
		private double lastPtT;
		private double timeLastPt;
		/// <summary>
		/// Set by stepPt and cleared once stepRt has turned the reading into a row, so each reading
		/// trains the fitter at most once.
		/// </summary>
		private bool hasNewPt;
		
		private double lastApproxTemperature;
		private bool hasLastApproxTemperature;
		
		protected double uRtOffset;
		protected double absTemperatureOrigin;
		protected double timeOrigin;
		
		protected LeastSquareFitter fitter;
		protected double matrixWeight;
		
		protected int nRemainingRequiredInputs = 10;
		
		/// <summary>
		/// Integrals accumulated since the time origin and re-centred by each subclass's shift; uRt
		/// holds the latest offset-corrected reading.
		/// </summary>
		protected double timeIntegral;
		protected double uRt;
		protected double uRtIntegral;
		protected double dTIntegral;
		protected double ooSeebeckTauIntegral;
		
		protected double timeNow;
		/// <summary>
		/// Row buffer sized to the fitter's variable count and reused for every added line.
		/// </summary>
		protected double[] tmpVec;
		
		protected abstract void addPointToMatrix(double ptT, double uRt, 
			double uRtIntegral, double dTIntegral, double timeIntegral, 
			double ooSeebeckTauIntegral, double weight);
		
		internal abstract void shift();
		internal abstract double getFixRtUOffset();
		internal abstract double getSeebeckMulTau();
		internal abstract double estimateTemperature();
		
		public RtCalibratorBase(int nVariables) {
			this.fitter = new LeastSquareFitter(nVariables);
			this.tmpVec = new double[nVariables];
		}
		
		protected double getApproximateTemperature() {
			if(!this.hasLastApproxTemperature) {
				return Double.NaN; 
			}
			return this.lastApproxTemperature;
		}
		
		/// <summary>
		/// NaN clears the stored value, so getApproximateTemperature returns NaN and subclass
		/// parameter lookups fall back to 0.
		/// </summary>
		protected void setApproximateTemperature(double temperature) {
			if(Double.IsNaN(temperature)) {
				this.hasLastApproxTemperature = false;
			}else {
				this.lastApproxTemperature = temperature;
				this.hasLastApproxTemperature = true;
			}
		}
		
		/// <summary>
		/// Scale factors for the regressors; for example, a time integral of 3600 × TIME_SCALE
		/// gives 1.
		/// </summary>
		protected const double URT_SCALE = 1.0E8;
		protected const double TIME_SCALE = 2.77777777777777777778e-4;
		protected const double OOSEEBECKTAUINTEGRAL_SCALE = 2.77777777777777777778e-4;
		
		/*
			dT = make(targT,t-t0) - absT0
			dT = independentTerms(t-t0)
			dT = uRtToTemperature(\int (uRt - uRtOffset)) + dTint
			dT = (\int(uRt - uRtOffset)/seebeck + dTint) + oosTint + timeApprox
		*/
		
		private GaltaVan.LabAssistant.Util.Filter.
			HistoryWindowFilter uRtHistoryFilter = 
				new HistoryWindowFilter(40, true);

		/// <summary>
		/// These windows store one sample per stepRt with a positive step and are averaged over the
		/// window before each Pt reading. They shift together with their integrals and are flushed
		/// when the time origin changes.
		/// </summary>
		private GaltaVan.LabAssistant.Util.Filter.HistoryWindowFilter 
			uRtIntegralHistoryFilter = 
				new HistoryWindowFilter(40, false);

		private GaltaVan.LabAssistant.Util.Filter.HistoryWindowFilter 
			dTIntegralHistoryFilter = 
				new HistoryWindowFilter(40, false);

		private GaltaVan.LabAssistant.Util.Filter.HistoryWindowFilter 
			ooSeebeckTauIntegralHistoryFilter = 
				new HistoryWindowFilter(40, false);

		/// <summary>
		/// The outputs of these slow filters are the amounts each subclass's shift subtracts;
		/// CouplerTau replaces their time constant.
		/// </summary>
		protected GaltaVan.LabAssistant.Util.Filter.RCFilter uRtIntegralFilter = 
			new RCFilter(3600);
		protected GaltaVan.LabAssistant.Util.Filter.RCFilter dTIntegralFilter = 
			new RCFilter(3600);
		protected GaltaVan.LabAssistant.Util.Filter.RCFilter timeIntegralFilter = 
			new RCFilter(3600);
		protected GaltaVan.LabAssistant.Util.Filter.RCFilter ooSeebeckTauIntegralFilter = 
			new RCFilter(3600);
		
		/// <summary>
		/// Lowers the remaining count when it exceeds the new requirement but never raises it; the
		/// next full clear applies the new value.
		/// </summary>
		protected void setNumRequiredInputs(int numRequiredInputs) {
			this.numRequiredInputs = numRequiredInputs;
			if(this.nRemainingRequiredInputs > numRequiredInputs)
				this.nRemainingRequiredInputs = numRequiredInputs;
		}
		
		protected bool hasSufficientInput() {
			return this.nRemainingRequiredInputs == 0;
		}
		
		protected void scaleMatrix(double factor) { lock(this) {
			this.fitter.scale(factor);
			this.matrixWeight *= factor;
			// Only a full clear (factor 0) restarts the required-input count; partial decay keeps
			// it.
			if(factor == 0.0) this.nRemainingRequiredInputs = this.numRequiredInputs;
		}}
		
		/// <summary>
		/// Example: deltaTime 360 with timeConstant 3600 gives r = exp(-0.1) ≈ 0.905. A
		/// non-positive time constant leaves the matrix untouched.
		/// </summary>
		protected void scaleMatrix(double deltaTime, double timeConstant) { lock(this) {
			if(timeConstant <= 0) return;
			double r = Math.Exp(-deltaTime / timeConstant);
			scaleMatrix(r);
		}}
		
		/// <summary>
		/// Adds a row with weight at position index and value × weight on the right, constraining
		/// that one parameter toward value.
		/// </summary>
		protected void setSingleParameter(int index, double value, double weight) { lock(this) {
			for(int i=0; i<this.tmpVec.Length; i++)
				this.tmpVec[i] = i == index ? weight : 0;
			this.fitter.addLine(this.tmpVec, value * weight);
		}}
		
		internal void setTrainingEnabled(bool enabled) { lock(this) {
			this.enableTraining = enabled;
		}}
		
		/// <summary>
		/// A real value fixes the origin. NaN clears it, drops any pending Pt reading and
		/// approximate temperature, and lets the next stepPt choose one. In both cases the matrix
		/// is cleared, because stored targets were relative to the old origin.
		/// </summary>
		protected void setAbsTemperatureOrigin(double absTemperatureOrigin) { lock(this) {
			if(!Double.IsNaN(absTemperatureOrigin)) {
				this.absTemperatureOrigin = absTemperatureOrigin;
				this.pendingPickAbsoluteTemperatureOrigin = false;
			}else {
				this.absTemperatureOrigin = 0;
				this.hasLastApproxTemperature = false;
				this.hasNewPt = false;
				pendingPickAbsoluteTemperatureOrigin = true;
			}
			scaleMatrix(0);
		}}
		
		protected void setTimeOrigin(double timeOrigin) { lock(this) {
			if(!Double.IsNaN(timeOrigin)) {
				this.timeOrigin = timeOrigin;
				this.pendingPickTimeOrigin = false;
				this.uRtDeltaTimer.reset();
				this.ptDeltaTimer.reset();
			}else {
				this.timeOrigin = 0;
				this.pendingPickTimeOrigin = true;
				this.uRtDeltaTimer.reset();
				this.ptDeltaTimer.reset();
			}
			// All integrals, their filters and the history windows restart from zero at the new
			// origin, and the matrix is cleared.
			this.timeIntegral = 0;
			this.ooSeebeckTauIntegral = 0;
			this.uRtIntegral = 0;
			this.dTIntegral = 0;
			this.timeIntegralFilter.Set(0.0);
			this.ooSeebeckTauIntegralFilter.Set(0.0);
			this.uRtIntegralFilter.Set(0.0);
			this.ooSeebeckTauIntegralFilter.Set(0.0);
			this.dTIntegralFilter.Set(0.0);
			flushBuffers();
			scaleMatrix(0);
		}}
		
		protected void shiftTime(double timeShift) { lock(this) {
			timeIntegralFilter.shift(timeShift);
			timeIntegral += timeShift;
			// Keeps timeOrigin + timeIntegral equal to timeNow after the shift.
			timeOrigin = timeNow - timeIntegral;
		}}
		
		protected void shiftURtIntegral(double uRtIntegralShift) { lock(this) {
			this.uRtIntegralFilter.shift(uRtIntegralShift);
			this.uRtIntegralHistoryFilter.shift(uRtIntegralShift);
			this.uRtIntegral += uRtIntegralShift;
		}}
		
		protected void shiftDTIntegral(double dTIntegralShift) { lock(this) {
			this.dTIntegralFilter.shift(dTIntegralShift);
			this.dTIntegralHistoryFilter.shift(dTIntegralShift);
			this.dTIntegral += dTIntegralShift;
		}}
		
		protected void shiftOOSeebeckTauIntegral(double ooSeebeckTauIntegralShift) { lock(this) {
			this.ooSeebeckTauIntegralFilter.shift(ooSeebeckTauIntegralShift);
			this.ooSeebeckTauIntegralHistoryFilter.shift(ooSeebeckTauIntegralShift);
			this.ooSeebeckTauIntegral += ooSeebeckTauIntegralShift;
		}}
		
		internal double CouplerTau {
			get { return this.timeConstant; }
			
			// A non-positive value disables row decay in stepRt and gives the RC filters an
			// infinite time constant.
			set { lock(this) {
				this.timeConstant = value;
				this.enableTimeConstant = this.timeConstant > 0;
				double tC = this.enableTimeConstant ? this.timeConstant : Double.PositiveInfinity;
				this.uRtIntegralFilter.setTimeConstant(tC);
				this.timeIntegralFilter.setTimeConstant(tC);
				this.dTIntegralFilter.setTimeConstant(tC);
				this.ooSeebeckTauIntegralFilter.setTimeConstant(tC);
			}}
		}
		
		internal void trigSoftReset() { lock(this) {
			this.scaleMatrix(0.0);
		}}
		
		/// <summary>
		/// The time argument is not used; the current constant is read under the lock.
		/// </summary>
		private double getEffectiveTimeConstant(double time) {
			double result;
			lock(this) {
				result = this.timeConstant;
			}
			return result;
		}
		
		private void flushBuffers() { lock(this) {
			uRtHistoryFilter.flush();
			uRtIntegralHistoryFilter.flush();
			dTIntegralHistoryFilter.flush();
			ooSeebeckTauIntegralHistoryFilter.flush();
		}}
		
		internal void stepRt(double uRt, double time) { lock(this) {
			// dt is the integration step, and the subclass supplies the offset subtracted from
			// each reading.
			double dt = this.uRtDeltaTimer.delta(time);
			double rtUO = getFixRtUOffset();
			double uRt1 = uRt - rtUO;
			this.uRt = uRt1;
			this.uRtIntegral += uRt1 * dt;
			this.timeIntegral += dt;
			this.timeNow = time;
				
			// Despite its name, this variable holds the seebeck × tau product; at 0 the dT and
			// ooSeebeckTau integrals are not advanced.
			double seebeck = getSeebeckMulTau();
			if(seebeck != 0) {
				this.dTIntegral += uRt1 * dt / seebeck;
				this.ooSeebeckTauIntegral += dt / seebeck;
			}
			
			// A non-positive step skips storing, filtering and training for this call.
			if(dt <= 0) return;
			
			this.uRtHistoryFilter.store(time, uRt1);
			this.uRtIntegralHistoryFilter.store(time, this.uRtIntegral);
			this.dTIntegralHistoryFilter.store(time, this.dTIntegral);
			this.ooSeebeckTauIntegralHistoryFilter.store(time, this.ooSeebeckTauIntegral);
			
			this.uRtIntegralFilter.filter(this.uRtIntegral,dt);
			this.dTIntegralFilter.filter(this.dTIntegral,dt);
			this.timeIntegralFilter.filter(this.timeIntegral,dt);
			this.ooSeebeckTauIntegralFilter.filter(this.ooSeebeckTauIntegral, dt);

			if(this.hasNewPt && this.enableTraining) {
				
				// The window ends at the Pt time; the time regressor is its midpoint relative to
				// timeOrigin. For example, a Pt reading at 100 with origin 40 gives 99 − 40 = 59.
				double timeLastPtNow = this.timeLastPt;
				double timeLastPtAgo = timeLastPtNow - PT_AVERAGE_TIME;
				double uRtAvg = this.uRtHistoryFilter.getAverage(timeLastPtAgo, timeLastPtNow);
				double uRtIAvg = this.uRtIntegralHistoryFilter.getAverage(timeLastPtAgo, timeLastPtNow);
				double dTIAvg = this.dTIntegralHistoryFilter.getAverage(timeLastPtAgo, timeLastPtNow);
				double timeIAvg = (timeLastPtNow + timeLastPtAgo) / 2 - timeOrigin;
				double ooSTIAvg = this.ooSeebeckTauIntegralHistoryFilter.getAverage(timeLastPtAgo, timeLastPtNow);
				
				double dt2 = this.ptDeltaTimer.delta(timeIAvg+this.timeOrigin);
				// If this spacing is not positive, hasNewPt stays set and a later stepRt tries
				// again.
				if(dt2 <= 0) return;
				
				// If the uRt or uRt-integral history has no usable average in the window, hasNewPt
				// stays set and the reading is retried.
				if(!Double.IsNaN(uRtAvg) && !Double.IsNaN(uRtIAvg)) {
					
					// Example: dt2 = 30 is capped to 10, and with tau 3600, r = exp(-10/3600) ≈
					// 0.9972. Old rows are multiplied by r and the new row gets weight 1 − r ≈
					// 0.0028; with decay off, the weight stays dt2.
					if(dt2 > MaxReasonablePtInterval)
						dt2 = MaxReasonablePtInterval;
					double weight = dt2;
					if(this.enableTimeConstant && this.timeConstant > 0) {
						double tau2 = this.getEffectiveTimeConstant(time);
						double r = Math.Exp(-(dt2)/tau2);
						if(this.enableTimeConstant) weight = 1-r;
						scaleMatrix(r);
					}
					// The row pairs the raw Pt temperature with window averages of the other
					// quantities.
					addPointToMatrix(lastPtT,
						uRtAvg,uRtIAvg,dTIAvg,timeIAvg,ooSTIAvg,weight);
					if(nRemainingRequiredInputs > 0) nRemainingRequiredInputs--;
					this.hasNewPt = false;
				}
			}
		}}
		
		/// <summary>
		/// Returns true while more training rows are still needed.
		/// </summary>
		internal bool stepPt(double ptT, double time) { lock(this) {
			if(this.pendingPickAbsoluteTemperatureOrigin) {
				// setAbsTemperatureOrigin also clears the matrix and resets the required-input
				// count.
				this.setAbsTemperatureOrigin(ptT);
			}
			if(this.pendingPickTimeOrigin) {
				// Sets the time origin directly, without the integral, filter and matrix reset
				// that setTimeOrigin performs.
				this.timeOrigin = time;
				this.pendingPickTimeOrigin = false;
			}
			
			this.lastPtT = ptT;
			this.timeLastPt = time - PT_TIME_DELAY;
			this.hasNewPt = true;
			// Supplies the temperature at which subclasses look up offset and seebeck parameters.
			this.setApproximateTemperature(ptT);
			
			return !this.hasSufficientInput();
		}}
	}
}
