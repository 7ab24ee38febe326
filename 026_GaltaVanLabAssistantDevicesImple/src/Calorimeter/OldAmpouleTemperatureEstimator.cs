/*
 * Estimates the temperatures of two ampoules (A and B) from their voltage signals and a modelled
 * heatsink temperature. A nested estimator integrates a first-order heatsink model driven by the
 * bath temperature and both signals. The model's heatsink rate of change is fitted against uB,
 * with slow exponential forgetting. This gives a model-based uB estimate, which is corrected by a
 * low-pass-filtered residual. getAmpouleEstimate then rebuilds uA by adding the filtered
 * differential signal to the smoothed uB, scales both to temperature differences and adds the
 * heatsink estimate.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.Logging;
using GaltaVan.LabAssistant.Devices.Implementations.HP;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
public class OldAmpouleTemperatureEstimator {

	CalorimeterSupervisorServer server;

	HeatsinkTemperatureEstimator heatsinkEstimator;

	Filter uAMinusBFilter = new RCFilter(DEFAULT_DIFFERENTIAL_TIMECONSTANT);
	double uAmpouleA, uAmpouleB, uAmpouleAMinusB;

	DoubleDelta nonDiffDeltaTimer = new DoubleDelta();
	/// <summary>
	/// Low-pass filters the residual uB minus the model estimate, so slow model errors are
	/// corrected without passing the raw noise of uB.
	/// </summary>
	RCFilter uBEstErrorFilter = new RCFilter(DEFAULT_NONDIFFERENTIAL_TIMECONSTANT);

	double heatCapacityEstimationTimeConstant = DEFAULT_HEATCAPACITY_ESTIMATION_TIMECONSTANT;

	double[] tmpLine = new double[1];
	/// <summary>
	/// Fits one coefficient k with uB ≈ k · dT/dt; tmpLine is the reused single-column row passed
	/// to addLine.
	/// </summary>
	LeastSquareFitter heatCapacityFitter = new LeastSquareFitter(1);

	Differentiator bathDifferentiator = new RCDifferentiator(60.0);
	/// <summary>
	/// Samples with a model or measured bath rate below this size carry almost no information about
	/// k, so they are kept out of the fit.
	/// </summary>
	const double HEATCAP_EST_DTDT_THRESHOLD = 1.0e-3/3600;

	TemperatureConstant uAToDTConstant;
	TemperatureConstant uBToDTConstant;
	double uBEstFromDTDt;
	double uBEst;
	double uBSmoothed;

	const double DEFAULT_DIFFERENTIAL_TIMECONSTANT = 20.0;
	const double DEFAULT_NONDIFFERENTIAL_TIMECONSTANT = 300.0;
	const double DEFAULT_HEATCAPACITY_ESTIMATION_TIMECONSTANT = 60*60;
	const double MAX_HEATSINK_DIFF_GUESS = 20.0;

	internal OldAmpouleTemperatureEstimator(CalorimeterSupervisorServer server) {
		this.server = server;
		TemperatureDynamicsParameters prms = server.getTemperatureDynamicsParameters();
		uAToDTConstant = prms.uAToDT;
		uBToDTConstant = prms.uBToDT;
		heatsinkEstimator = new HeatsinkTemperatureEstimator(prms);
	}

	internal void start() {
	}

	/// <summary>
	/// Heatsink heat-flow rate from the bath difference alone: for example, a bath at 25.0, a
	/// heatsink at 24.9 and a factor of 0.01 give 0.001.
	/// </summary>
	double getApproxDTDt() { 
		double dtHeatsink = heatsinkEstimator.getHeatsinkTemperature();
		double DTBathToDTDt = heatsinkEstimator.getDTBathToDTDt();
		double TBath = heatsinkEstimator.getLastBathTemperature();
		double DTDtEstimate = (TBath-dtHeatsink)*DTBathToDTDt;
		return DTDtEstimate;
	}

	internal void inputDifferentialSignal(double time, double uAMinusB) {
		uAMinusBFilter.filterAbsolute( uAMinusB, time );
		uAmpouleAMinusB = uAMinusB;
	}

	internal void inputNonDifferentialSignal(double time, double uA, double uB) {
        // The elapsed time is taken before any early return, so a sample with a NaN bath
        // temperature still advances the timer.
        double deltaT = nonDiffDeltaTimer.delta(time);
        uAmpouleA = uA; 
        uAmpouleB = uB;
        AbsTime calTime = server.calorimeterRPC.toAbsTime(time);
        double bathTemp = server.getTemperature(calTime);
		// Without a bath temperature the heatsink model is cleared. The next valid sample then
		// reseeds the heatsink at the bath temperature.
		if (double.IsNaN(bathTemp)) {
			heatsinkEstimator.clear();
			return;
		}
        // Signals must be stored before the bath input, because inputBathTemperature steps the
        // model, and that step needs hasAmpouleSignals and the current signals.
        heatsinkEstimator.inputAmpouleSignals(uA, uB);
        heatsinkEstimator.inputBathTemperature(time, bathTemp);

		// Framework for heat capacity estimation
        double dt = Math.Min(deltaT, 10.0);
		double dtdt = getApproxDTDt();
		double dtdtBathNumericalEstimate = bathDifferentiator.expand(bathTemp, dt).diff;
		if (!Double.IsNaN(dtdt) && Math.Abs(dtdt) > HEATCAP_EST_DTDT_THRESHOLD
            && !Double.IsNaN(dtdtBathNumericalEstimate) && Math.Abs(dtdtBathNumericalEstimate) > HEATCAP_EST_DTDT_THRESHOLD ) {
			// Exponential forgetting: with dt = 10 and a time constant of 3600, a ≈ 0.99722, so
			// old rows fade over about an hour.
			double a = Math.Exp(-dt/heatCapacityEstimationTimeConstant);
			heatCapacityFitter.scale(a);
            tmpLine[0] = dtdt;
            heatCapacityFitter.addLine(tmpLine, uB);
        }
        double [] xs = heatCapacityFitter.solve();
        if (xs != null && !double.IsNaN(xs[0])) {
            double oldEst = uBEstFromDTDt;
            uBEstFromDTDt = xs[0];
			// When k changes, uBEst jumps by dtdt·Δk. Shifting the error filter by the opposite
			// amount keeps uBSmoothed continuous across the update.
			double change = dtdt * (uBEstFromDTDt - oldEst);
			uBEstErrorFilter.shift(-change);
        }
        uBEst = dtdt * uBEstFromDTDt;

		double uBDiff = uB-uBEst;
		double uBEstError = uBEstErrorFilter.filterAbsolute(uBDiff, time);
		uBSmoothed = uBEst + uBEstError;
    }

	internal void resetHeatCapacity() {
		heatCapacityFitter.beginFit();
	}
	
	/// <summary>
	/// Restarts the fit and re-initialises the heatsink with either the steady-state formula or the
	/// decaying-power guess.
	/// </summary>
	internal void reset(bool fullyStable) {
		resetHeatCapacity();
		if (fullyStable) {
			heatsinkEstimator.estimateFullyStableState();
		} else {
			heatsinkEstimator.estimateSemiStableState();
		}
	}

	internal double getHeatsinkEstimate() {
		return heatsinkEstimator.getHeatsinkTemperature();
	}

	/// <summary>
	/// A missing constant, or one that gives NaN, falls back to defaultValue. Every caller here
	/// passes 0, which zeroes that term.
	/// </summary>
	static double evaluateConstant( TemperatureConstant constant, double defaultValue ) {
		if (constant == null) { return defaultValue; }
		double uAmpouleADT = constant.getCorrectedConstant(AbsTime.Now);
		if (double.IsNaN(uAmpouleADT) ) {
			return defaultValue;
		} else {
			return uAmpouleADT;
		}
	}

	internal AmpouleTemperature getAmpouleEstimate() {
		double estimatedHeatsinkTemperature = heatsinkEstimator.getHeatsinkTemperature();
		double uAMinusBValue = uAMinusBFilter.Get();
		// Before the filter has produced a value, the latest raw differential sample is used
		// instead.
		if ( Double.IsNaN(uAMinusBValue) ) uAMinusBValue = uAmpouleAMinusB;
		double uB = uBSmoothed;
		double uA = uBSmoothed + uAMinusBValue;
		double dtPerV_A = evaluateConstant( uAToDTConstant, 0 );
		double dtPerV_B = evaluateConstant( uBToDTConstant, 0 );
	 	tmpEstimate.temperatureAmpouleA = uA*dtPerV_A + estimatedHeatsinkTemperature;
		tmpEstimate.temperatureAmpouleB = uB*dtPerV_B + estimatedHeatsinkTemperature;
		// The same instance is returned and overwritten by each call, so callers must copy the
		// values before calling again.
		return tmpEstimate;
	}
	 AmpouleTemperature tmpEstimate = new AmpouleTemperature();

	internal class AmpouleTemperature {
		internal double temperatureAmpouleA, temperatureAmpouleB;
	}
	
	
	/// <summary>
	/// Integrates dT/dt = (bath − heatsink)·DTBathToDTDt + uA·uAToDTDt + uB·uBToDTDt each time a
	/// bath temperature arrives.
	/// </summary>
	class HeatsinkTemperatureEstimator {
		internal HeatsinkTemperatureEstimator(TemperatureDynamicsParameters tempDynPars) {
			DTBathToDTDtConstant = tempDynPars.DTBathToDTDt;
			uAToDTDtConstant = tempDynPars.uAToDTDt;
			uBToDTDtConstant = tempDynPars.uBToDTDt;
		}
	
		/// <summary>
		/// Ampoule signals are kept, so only a new bath temperature is needed to restart the
		/// estimate.
		/// </summary>
		internal void clear() {
			hasBathTemperature = false;
			hasEstimate = false;
		}
	
		Differentiator uADifferentiator = new RCDifferentiator(120.0);
		Differentiator uBDifferentiator = new RCDifferentiator(120.0);
	
		internal bool estimateSemiStableState() {
			double uAToDTDt = evaluateConstant(uAToDTDtConstant, 0);
			double uBToDTDt = evaluateConstant(uBToDTDtConstant, 0);
			double DTBathToDTDt = evaluateConstant(DTBathToDTDtConstant, 0);
			if (DTBathToDTDt == 0) {
				return false;
			}
			if (!hasAmpouleSignals) {
				return false;
			}
			// Treats the heating power P = uA·a + uB·b as decaying at rate g = −P′/P. For example,
			// P = 0.005, P′ = −0.00002 and DTBathToDTDt = 0.01 give g = 0.004 and an offset of
			// 0.005/0.006 ≈ 0.83. A rejected guess returns false and leaves heatsinkTemperature
			// unchanged.
			double guessedTimeConstant = -(uADiff*uAToDTDt + uBDiff*uBToDTDt)/(uAmpouleA*uAToDTDt+uAmpouleB*uBToDTDt);
			if (guessedTimeConstant < 0 || guessedTimeConstant >= DTBathToDTDt) { 
				return false; 
			}
			double ampouleDT = (uAmpouleA*uAToDTDt + uAmpouleB*uBToDTDt)/(DTBathToDTDt-guessedTimeConstant);
			if (Double.IsNaN(ampouleDT) || Math.Abs(ampouleDT) > MAX_HEATSINK_DIFF_GUESS) {
				return false;
			}
			heatsinkTemperature = bathTemperature + ampouleDT;
			return true;
		}
	
		/// <summary>
		/// Steady state, where dT/dt = 0: for example, P = 0.005 and DTBathToDTDt = 0.01 give a
		/// heatsink 0.5 above the bath.
		/// </summary>
		internal void estimateFullyStableState() {
			double uAToDTDt = evaluateConstant(uAToDTDtConstant, 0);
			double uBToDTDt = evaluateConstant(uBToDTDtConstant, 0);
			double DTBathToDTDt = evaluateConstant(DTBathToDTDtConstant, 0);
			if (DTBathToDTDt > 0) {
				heatsinkTemperature = bathTemperature + (uAmpouleA*uAToDTDt + uAmpouleB*uBToDTDt)/DTBathToDTDt;
			} else {
				heatsinkTemperature = bathTemperature;
			}
		}
	
		internal void stepTo(double time) {
			// On the first step after construction or clear(), the heatsink is seeded at the bath
			// temperature with zero elapsed time.
			if (!hasBathTemperature || !hasAmpouleSignals) { return; }
			if (!hasEstimate) {
				heatsinkTemperature = bathTemperature;
				timeLastEstimate = time;
				hasEstimate = true;
			}
			double uAToDTDt = evaluateConstant(uAToDTDtConstant, 0);
			double uBToDTDt = evaluateConstant(uBToDTDtConstant, 0);
			double DTBathToDTDt = evaluateConstant(DTBathToDTDtConstant, 0);
			if (DTBathToDTDt > 0) {
				double dt = time - timeLastEstimate;
				// A forward Euler step. It is accurate only while dt is small compared with
				// 1/DTBathToDTDt.
				double dtdt = (bathTemperature - heatsinkTemperature)*DTBathToDTDt + uAmpouleA*uAToDTDt + uAmpouleB*uBToDTDt;
				heatsinkTemperature += dtdt*dt;
			} else {
				heatsinkTemperature = bathTemperature;
			}
			timeLastEstimate = time;
			// The signal derivatives are refreshed here for use by estimateSemiStableState.
			uADiff = uADifferentiator.expandAbsolute(uAmpouleA,time).diff;
			uBDiff = uBDifferentiator.expandAbsolute(uAmpouleB,time).diff;
		}
	
		double heatsinkTemperature;
		double timeLastEstimate;
		bool hasEstimate;
	
		internal void inputAmpouleSignals(double uAmpouleA, double uAmpouleB) {
			this.uAmpouleA = uAmpouleA;
			this.uAmpouleB = uAmpouleB;
			hasAmpouleSignals = true;
		}
	
		internal void inputBathTemperature(double time, double temperature) {
			bathTemperature = temperature;
			hasBathTemperature = true;
			stepTo(time);
		}
	
		internal double getLastBathTemperature() { return bathTemperature; }
		internal double getHeatsinkTemperature() { return heatsinkTemperature; }
		internal double getDTBathToDTDt() {
			double DTBathToDTDt = evaluateConstant(DTBathToDTDtConstant, 0);
			return DTBathToDTDt;
		}
	
		TemperatureConstant DTBathToDTDtConstant;
		TemperatureConstant uAToDTDtConstant;
		TemperatureConstant uBToDTDtConstant;
		double bathTemperature;
		bool hasBathTemperature;
	
		double uAmpouleA, uAmpouleB;
		bool hasAmpouleSignals;
		double uADiff, uBDiff;
	} 
	
}
}
