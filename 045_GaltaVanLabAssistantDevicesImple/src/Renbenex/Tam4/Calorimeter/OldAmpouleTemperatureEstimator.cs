using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Supplies a better heatsink estimate
	/// </summary>
	public class OldAmpouleTemperatureEstimator
	{
		// typical values: ca 15 for differential, ca 200 for non-differential
		// used to be 30/130, but it's better to have a pretty small value
		// in the differential estimation, some heat capacity estimates suffers
		// if this constant is high.  20 seems to work well across the board
		// without adverse effects on the heat capacity estimation.
		private const double DEFAULT_DIFFERENTIAL_TIMECONSTANT = 20;
		private const double DEFAULT_NONDIFFERENTIAL_TIMECONSTANT = 300;
		private const double DEFAULT_HEATCAPACITY_ESTIMATION_TIMECONSTANT = 3600;
		/// <summary>
		/// Slopes below this (about 0.001 K per hour, in K/s) are too small to fit a heat capacity
		/// from.
		/// </summary>
		private const double HEATCAP_EST_DTDT_THRESHOLD = 2.7777777777777776e-7; // 0.001/K/h
		/// <summary>
		/// Upper bound in kelvin on the heatsink-to-bath difference accepted by
		/// estimateSemiStableState.
		/// </summary>
		private const double MAX_HEATSINK_DIFF_GUESS = 20;

		private CalorimeterSupervisorServer server;

		private HeatsinkTemperatureEstimator heatsinkEstimator;

		private double heatCapacityEstimationTimeConstant = DEFAULT_HEATCAPACITY_ESTIMATION_TIMECONSTANT;

		private TemperatureConstant uAToDTConstant;
		private TemperatureConstant uBToDTConstant;

		private double uAmpouleA;
		private double uAmpouleB;
		private double uAmpouleAMinusB;

		// all powered and uBEst after that are scaled by exp(-diffDelta/heatcapTC)
		// (that is, they decrease towards zero quickly, so the old estimate backs down the more time goes)
		// also subtract uAMinusBEst!
		// uBEst*exp(-diffDelta/heatcapTC)<<uAMinusBEst, eg. right after large temperature adjustment
		// sum<<fabs(sum+uBEst) or, alternatively:
		//    sum<<3*fabs(uAMinusBEst) and uAMinusBEst has similar sign as sum
		// and sum not large (eg.) uFactor *10.. And then it gets wicked 
		// in middle of stuff with fluctuations from only one sensor
		// 
		// it needs to be less reactive than uAMinusBEst, and should be checked against
		// uFactor differences to see if things are too fluctuating.

		private double uBEstFromDTDt; 
		private double uBEst;
		private double uBSmoothed;

		// this is to support non-differential temperature data
		private DoubleDelta nonDiffDeltaTimer = new DoubleDelta();
		/// <summary>
		/// Time constants in seconds; the differential filter is kept short as described above.
		/// </summary>
		private Filter uAMinusBFilter = new RCFilter(DEFAULT_DIFFERENTIAL_TIMECONSTANT);
		private RCFilter uBEstErrorFilter = new RCFilter(DEFAULT_NONDIFFERENTIAL_TIMECONSTANT);

		// heat capacity inverse
		private double[] tmpLine = new double[1];
		/// <summary>
		/// One-parameter fit of uB against the estimated dT/dt; its coefficient is uBEstFromDTDt.
		/// </summary>
		private LeastSquareFitter heatCapacityFitter = new LeastSquareFitter(1);

		// These are used to detect when we cannot trust the bath temperature computation
		// Used to be second-order filtered, but heat sink is always much faster.
		// (It's a diff of the diff which is important)
		private Differentiator bathDifferentiator = new RCDifferentiator(60); 

		internal OldAmpouleTemperatureEstimator(CalorimeterSupervisorServer server)
		{
			this.server = server;

			TemperatureDynamicsParameters tempDynPars = server.getTemperatureDynamicsParameters();
			uAToDTConstant = tempDynPars.uAToDT;
			uBToDTConstant = tempDynPars.uBToDT;
			heatsinkEstimator = new HeatsinkTemperatureEstimator(tempDynPars);
		}

		internal void start()
		{

		}


		private double getApproxDTDt()
		{
			double hEst = heatsinkEstimator.getHeatsinkTemperature();

			double DTBathToDTDt = heatsinkEstimator.getDTBathToDTDt();

			double lastTemp = heatsinkEstimator.getLastBathTemperature();
			// Approximates dT/dt as (bath - heatsink) times the bath coupling constant.
			double heatsinkToDPT = (lastTemp - hEst) * DTBathToDTDt;
			return heatsinkToDPT;
		}


		/// <summary>
		/// Input the differential signal
		/// This is better than the diffSignal in the server, 
		/// because it first filters it, then uses the filtered version
		/// everywhere (to keep consistency)
		/// This version assumes no unit compensator is in the signal.
		/// </summary>
		/// <param name="time"></param>
		/// <param name="uAMinusB"></param>
		internal void inputDifferentialSignal(double time, double uAMinusB)
		{
			// The raw value is also kept, as a fallback when the filter has no output yet.
			uAMinusBFilter.filterAbsolute(uAMinusB, time);
			uAmpouleAMinusB = uAMinusB;
		}

		internal void inputNonDifferentialSignal(double time, double uA, double uB)
		{
			double deltaTime = nonDiffDeltaTimer.delta(time);
			uAmpouleA = uA;
			uAmpouleB = uB;

			AbsTime absTime = server.calorimeterRPC.toAbsTime(time);
			double bathTemperature = server.getTemperature(absTime);
			// With no bath temperature the heatsink model is cleared so the next valid sample
			// restarts it from the bath value.
			if (double.IsNaN(bathTemperature))
			{
				heatsinkEstimator.clear();
				// skip
				return;
			}
			// Signals must be set before the bath input, because inputBathTemperature steps the
			// model using them.
			heatsinkEstimator.inputAmpouleSignals(uA, uB);
			heatsinkEstimator.inputBathTemperature(time, bathTemperature);

			// Caps the training step at 10 s so a long gap between samples does not dominate the
			// decay or differentiation.
			double trainingTC = Math.Min(deltaTime, 10); // typical timestep is 3600, which will leave a 110K error
			double dpdDtDtNow = getApproxDTDt();
			double dtbathdtdt = bathDifferentiator.expand(bathTemperature, trainingTC).diff;
			// Fits only while both the estimated rate and the bath rate are clearly nonzero;
			// otherwise the regression has nothing to resolve.
			if (!double.IsNaN(dpdDtDtNow) && Math.Abs(dpdDtDtNow) > HEATCAP_EST_DTDT_THRESHOLD && !double.IsNaN(dtbathdtdt) && Math.Abs(dtbathdtdt) > HEATCAP_EST_DTDT_THRESHOLD)
			{
				// Exponential forgetting: older rows weigh exp(-dt/3600), e.g. 10 s steps keep
				// about 0.9972 per sample.
				double decFactor = Math.Exp((-trainingTC) / heatCapacityEstimationTimeConstant);
				heatCapacityFitter.scale(decFactor);
				tmpLine[0] = dpdDtDtNow;
				heatCapacityFitter.addLine(tmpLine, uB);
			}
			double[] est = heatCapacityFitter.solve();
			if (est != null && !double.IsNaN(est[0]))
			{
				double prevUBEstFromDTDt = uBEstFromDTDt;
				uBEstFromDTDt = est[0];
				double change = dpdDtDtNow * (uBEstFromDTDt - prevUBEstFromDTDt);
				// Shifting the error filter by the change in predicted uB keeps uBSmoothed
				// continuous when the fitted coefficient jumps.
				uBEstErrorFilter.shift(-change);
			}
			// 2004-06-01: moved the following outside the test because it
			// uses the new uBEstFromDTDt if it exists
			uBEst = dpdDtDtNow * uBEstFromDTDt;
			double measuredDiff = uB - uBEst;
			double filtered = uBEstErrorFilter.filterAbsolute(measuredDiff, time);
			uBSmoothed = uBEst + filtered;
		}

		internal void resetHeatCapacity()
		{
			heatCapacityFitter.beginFit();
		}

		internal void reset(bool fullyStable)
		{
			// reset heatcapacity fit as well
			resetHeatCapacity();
			if(fullyStable)
				heatsinkEstimator.estimateFullyStableState();
			else
				heatsinkEstimator.estimateSemiStableState();
		}


		/// <summary>
		/// Returns heatsink estimate
		/// This should be called frequently to be able to get good time-course
		/// data.
		/// </summary>
		/// <returns></returns>
		internal double getHeatsinkEstimate()
		{
			return heatsinkEstimator.getHeatsinkTemperature();
		}

		private static double evaluateConstant(Implementations.TemperatureConstant constant, double defaultValue)
		{
			if (constant == null)
				return defaultValue;
			// A null constant or a NaN corrected value both yield the caller's default, here
			// always 0.
			double corrected = constant.getCorrectedConstant(AbsTime.Now);
			if (double.IsNaN(corrected))
				return defaultValue;
			else
				return corrected;
		}

		private AmpouleTemperature tmpEstimate = new AmpouleTemperature();
		internal AmpouleTemperature getAmpouleEstimate()
		{
			double hEst = heatsinkEstimator.getHeatsinkTemperature();
			double uAmpouleAMinusBEst = uAMinusBFilter.Get();
			if (double.IsNaN(uAmpouleAMinusBEst))
				uAmpouleAMinusBEst = uAmpouleAMinusB;
			double uAmpouleBEst = uBSmoothed;
			// The A estimate is built from the smoothed B plus the filtered A-B difference, so
			// both ampoule values share one B basis.
			double uAmpouleAEst = uBSmoothed + uAmpouleAMinusBEst;

			double T_Ai = evaluateConstant(uAToDTConstant, 0);
			double T_Bi = evaluateConstant(uBToDTConstant, 0);
			tmpEstimate.temperatureAmpouleA = uAmpouleAEst * T_Ai + hEst;
			tmpEstimate.temperatureAmpouleB = uAmpouleBEst * T_Bi + hEst;
			return tmpEstimate;
		}

		#region heatsinkEstimate estimating class

		/// <summary>
		/// Does the actual heatsink estimates
		/// </summary>
		private class HeatsinkTemperatureEstimator
		{
			private TemperatureConstant DTBathToDTDtConstant;
			private TemperatureConstant uAToDTDtConstant;
			private TemperatureConstant uBToDTDtConstant;

			private double heatsinkTemperature;
			private double timeLastEstimate;
			private bool hasEstimate;

			private double bathTemperature;
			private bool hasBathTemperature;

			private double uAmpouleA, uAmpouleB;
			private bool hasAmpouleSignals;

			private Differentiator uADifferentiator = new RCDifferentiator(120);
			private Differentiator uBDifferentiator = new RCDifferentiator(120);

			private double uADiff, uBDiff;

			internal HeatsinkTemperatureEstimator(TemperatureDynamicsParameters tempDynPars)
			{
				this.DTBathToDTDtConstant = tempDynPars.DTBathToDTDt;
				this.uAToDTDtConstant = tempDynPars.uAToDTDt;
				this.uBToDTDtConstant = tempDynPars.uBToDTDt;
			}

			internal void clear()
			{
				hasBathTemperature = false;
				hasEstimate = false;
			}

			/// <summary>
			/// Semi-stable is the state when we have a decent temperature estimate, but
			/// the temperature is still approaching it's final value.
			/// The function estimates the possible temperature value by combining silver differentiation
			/// with the actual temperature difference between the heatsink and the thermostated
			/// bath temperatures.
			/// </summary>
			internal bool estimateSemiStableState()
			{
				double T_Ai = evaluateConstant(uAToDTDtConstant, 0);
				double T_Bi = evaluateConstant(uBToDTDtConstant, 0);
				double denominator = evaluateConstant(DTBathToDTDtConstant, 0);
				// A zero coupling constant would divide by zero below, so no estimate is made.
				if (denominator == 0)
					return false;
				if (!hasAmpouleSignals)
					return false;

				double estimatedDiffTemperature = -(uADiff * T_Ai + uBDiff * T_Bi) / ((uAmpouleA * T_Ai) + uAmpouleB * T_Bi);
				// Must stay below the coupling constant, otherwise the next division changes sign
				// or is infinite.
				if (estimatedDiffTemperature < 0 || estimatedDiffTemperature >= denominator)
					return false;
				double tempDiff = ((uAmpouleA * T_Ai) + uAmpouleB * T_Bi) / (denominator - estimatedDiffTemperature);

				// test below looked for more that 0.1 degree difference (10)
				// that was too little, this below was the TAM4 4.5 code, but
				// (<=1) looks right.
				if (double.IsNaN(tempDiff) || Math.Abs(tempDiff) > MAX_HEATSINK_DIFF_GUESS)
					return false;
				heatsinkTemperature = bathTemperature + tempDiff;
				return true;
			}

			internal void estimateFullyStableState()
			{
				double T_Ai = evaluateConstant(uAToDTDtConstant, 0);
				double T_Bi = evaluateConstant(uBToDTDtConstant, 0);
				double denominator = evaluateConstant(DTBathToDTDtConstant, 0);

				// With no positive coupling the heatsink is taken to equal the bath.
				if (denominator > 0)
					heatsinkTemperature = bathTemperature + (uAmpouleA * T_Ai + uAmpouleB * T_Bi) / denominator;
				else
					heatsinkTemperature = bathTemperature;
			}

			internal void stepTo(double time)
			{
				if (!(hasBathTemperature && hasAmpouleSignals))
					return;

				// The first valid step starts the integration from the bath temperature.
				if (!hasEstimate)
				{
					heatsinkTemperature = bathTemperature;
					timeLastEstimate = time;
					hasEstimate = true;
				}

				double T_Ai = evaluateConstant(uAToDTDtConstant, 0);
				double T_Bi = evaluateConstant(uBToDTDtConstant, 0);
				double denominator = evaluateConstant(DTBathToDTDtConstant, 0);
				if (denominator > 0)
				{
					double delta = time - timeLastEstimate;
					double dTODt = (bathTemperature - heatsinkTemperature) * denominator + (uAmpouleA * T_Ai + uAmpouleB * T_Bi); ;
					// Explicit Euler step: e.g. a difference of 0.01 K, coupling 0.001/s and 10 s
					// step with no signal term adds 0.0001 K.
					heatsinkTemperature += dTODt * delta;
				}
				else
				{
					heatsinkTemperature = bathTemperature;
				}
				timeLastEstimate = time;

				uADiff = uADifferentiator.expandAbsolute(uAmpouleA, time).diff;
				uBDiff = uBDifferentiator.expandAbsolute(uAmpouleB, time).diff;
			}

			internal void inputAmpouleSignals(double uAmpouleA, double uAmpouleB)
			{
				this.uAmpouleA = uAmpouleA;
				this.uAmpouleB = uAmpouleB;
				hasAmpouleSignals = true;
			}

			internal void inputBathTemperature(double time, double temperature)
			{
				this.bathTemperature = temperature;
				this.hasBathTemperature = true;

				stepTo(time);
			}

			internal double getLastBathTemperature()
			{
				return bathTemperature;
			}

			internal double getHeatsinkTemperature()
			{
				return heatsinkTemperature;
			}

			internal double getDTBathToDTDt()
			{
				double DTBathToDTDt = evaluateConstant(DTBathToDTDtConstant, 0);
				return DTBathToDTDt;
			}
		}

		#endregion heatsinkEstimate estimating class

		#region Utility classes

		internal class AmpouleTemperature
		{
			internal double temperatureAmpouleA;
			internal double temperatureAmpouleB;
		}
		#endregion Utility classes



	}
}
