/*
 * Turns continuous titration signals into a titration result with one entry per interval.
 * FromSignal baseline-corrects the titration signal and an optional dilution signal with the
 * reaction start subtracted, then resamples each onto a grid of multiples of one time step. When
 * dilution data exist, it subtracts them over the overlapping grid. Each gap between consecutive
 * grid points is then treated as one injection: its heat is integrated, and its volume is the
 * share of the titration duration the gap covers. Resample and Subtract return a shared empty data
 * object when an input has no points.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary> Titration + power analysed
	/// 
	/// </summary> 
	public class TitrationResult : Titration
	{
		/// <summary>
		/// Integrated heat for each injection, indexed the same way as the injection volumes.
		/// </summary>
		public double[] measuredInjectionHeat;

		/// <summary>
		/// One flag per injection; the three-array constructor leaves every entry false.
		/// </summary>
		public bool[] ignoreInjection;

		/// <summary> Constructor for Titration
		///
		/// </summary>
		/// <summary> Titration volumes
		/// </summary> 
		public TitrationResult(
			double[] volumes,
			double[] measuredInjectionHeat,
			bool[] ignoreInjection
			) : base(volumes)
		{
			this.measuredInjectionHeat = measuredInjectionHeat;
			this.ignoreInjection = ignoreInjection;
		}

		public TitrationResult(
			double[] volumes,
			double[] durations,
			double[] measuredInjectionHeat)
			: base(volumes)
		{
			this.measuredInjectionHeat = measuredInjectionHeat;

			// Sized by NumInjections, so there is one flag for each injection.
			this.ignoreInjection = new bool[this.NumInjections];
		}

		/// <summary>
		/// Interpolates onto the times t*dt for whole t, keeping only those inside the first and
		/// last sample times. For example, dt = 2 with times from 0.5 to 9.1 gives idtStart =
		/// ceil(0.25) = 1 and idtEnd = floor(4.55) = 4, so four samples at 2, 4, 6 and 8. Every
		/// resampled point is marked connected.
		/// </summary>
		private static CalorimetricRawData Resample(CalorimetricRawData titrRawData, double dt)
		{
			double[] timeData = titrRawData.TimeData;
			if (timeData.Length == 0)
				return EmptyCalorimetricRawData;
			int idtStart = (int)Math.Ceiling(timeData[0]/dt);
			int idtEnd = (int)Math.Floor(timeData[timeData.Length-1]/dt);

			// Times = iStart*dt:idtEnd*dt
			IncrementalVectorScanner scanner = new IncrementalVectorScanner(timeData);
			ArrayDoubleVector samplesVector = new ArrayDoubleVector(titrRawData.YData);
			double [] timesDt = new double[idtEnd+1-idtStart];
			double [] samplesDt = new double[idtEnd+1-idtStart];
			int cnt = 0;
			for (int t = idtStart; t <= idtEnd; t++)
			{
				double time = t*dt;
				double titrSample = scanner.interpolate( samplesVector, time );
				timesDt[cnt] = time;
				samplesDt[cnt++] = titrSample;
			}

			bool [] connectData = new bool[timesDt.Length];
			for (int c = 0; c < connectData.Length; c++)
				connectData[c] = true;

			return new CalorimetricRawData(samplesDt, timesDt, connectData);
		}

		private static CalorimetricRawData Subtract(CalorimetricRawData titrRawData, CalorimetricRawData dilutionRawData, double dt)
		{
			double[] titrTimeData = titrRawData.TimeData;
			double[] dilutionTimeData = dilutionRawData.TimeData;
			if (titrTimeData.Length == 0 || dilutionTimeData.Length == 0)
				return EmptyCalorimetricRawData;
			// Only the time window covered by both signals is used. For example, titration times 0
			// to 100 and dilution times 10 to 90 with dt = 1 give grid points 10 to 90, which is
			// 81 samples.
			double timeStart = Math.Max(titrTimeData[0], dilutionTimeData[0]);
			int idtStart = (int)Math.Ceiling(timeStart/dt);
			double timeEnd = Math.Min(titrTimeData[titrTimeData.Length-1], dilutionTimeData[dilutionTimeData.Length-1]);
			int idtEnd = (int)Math.Floor(timeEnd/dt);

			// Times = iStart*dt:idtEnd*dt
			IncrementalVectorScanner titrScanner = new IncrementalVectorScanner(titrTimeData);
			IncrementalVectorScanner dilutionScanner = new IncrementalVectorScanner(dilutionTimeData);
			ArrayDoubleVector titrSamplesVector = new ArrayDoubleVector(titrRawData.YData);
			ArrayDoubleVector dilutionSamplesVector = new ArrayDoubleVector(dilutionRawData.YData);
			double [] timesDt = new double[idtEnd+1-idtStart];
			double [] samplesDt = new double[idtEnd+1-idtStart];
			int cnt = 0;
			for (int t = idtStart; t <= idtEnd; t++)
			{
				double time = t*dt;
				double titrSample = titrScanner.interpolate( titrSamplesVector, time );
				double dilutionSample = dilutionScanner.interpolate( dilutionSamplesVector, time );
				timesDt[cnt] = time;
				// Each sample is the titration value minus the dilution value, both interpolated
				// at the same grid time.
				samplesDt[cnt++] = titrSample - dilutionSample;
			}

			bool [] connectData = new bool[timesDt.Length];
			for (int c = 0; c < connectData.Length; c++)
				connectData[c] = true;

			return new CalorimetricRawData(samplesDt, timesDt, connectData);
		}

		/// <summary>
		/// A zero-length result returned for empty input; every such call returns this same
		/// instance.
		/// </summary>
		static readonly CalorimetricRawData EmptyCalorimetricRawData = new CalorimetricRawData(new double[0], new double[0], new bool[0]);

		/// <summary> Return a titration result based on a titration signal
		/// </summary>
		public static TitrationResult FromSignal(ContinuousTitrationData titrationData, ContinuousTitrationData dilutionData)
		{
			// The reaction start is subtracted from the times, so the grid and the titration
			// window 0..titrationDuration used below share the reaction start as zero.
			CalorimetricRawData titrRawData = titrationData.Signal.GetBaselineCorrectedData(true, false);
			CalorimetricRawData dilutionRawData = null;
			if (dilutionData != null)
			{
				dilutionRawData = dilutionData.Signal.GetBaselineCorrectedData(true, false);
			}

			// Determine time step (by copying the one of experiment raw data)
			int numRawDataPoints = titrRawData.TimeData.Length;
			// The step spreads the range over the raw point count, so a range length of 600 with
			// 301 points gives dt = 2. The dilution data are resampled with the same dt, so both
			// signals land on one grid.
			double dt = titrationData.Signal.Range.Length / (numRawDataPoints-1);

			// Re-sample data to avoid negative time differences
			titrRawData = Resample(titrRawData, dt);
			if (dilutionRawData != null)
			{
				// Re-sample data
				dilutionRawData = Resample(dilutionRawData, dt);
			}


			CalorimetricRawData signal;
			if (dilutionRawData != null)
			{
				// Subtract dilution
				signal = Subtract(titrRawData, dilutionRawData, dt);
			}
			else
			{
				signal = titrRawData;
			}

			// Determine volume of injection
			double titrationVolume = titrationData.Volume;

			// Determine volume ratio
			double titrationDuration = titrationData.Signal.TitrationDuration;
			ArrayDoubleVector timeVector = new ArrayDoubleVector(signal.TimeData);
			ArrayDoubleVector signalVector = new ArrayDoubleVector(signal.YData);
			// Each interval between consecutive grid times is one step. The loop fills every
			// interval, starting at index 0.
			double [] overallInjHeats = new double[signal.TimeData.Length-1];
			double [] actualInjVols  = new double [signal.TimeData.Length-1];
			double [] measuredInjDelays  = new double [signal.TimeData.Length-1];

			for (int i = 0; i < signal.TimeData.Length-1; i++)
			{
				double timeStart  = signal.TimeData[i];
				double timeEnd = signal.TimeData[i+1];

				//Integrate measured heat
				double overallInjectionHeat = DoubleVectorIntegrator.integrate(timeStart, timeEnd, timeVector, signalVector);
				overallInjHeats[i] = overallInjectionHeat;

				// Determine bolus duration and volume
				double startInjection = Math.Max(timeStart, 0);
				// The interval is clipped to the window 0..titrationDuration, and its volume is
				// that window's share of titrationVolume. With duration 100 and volume 50, the
				// interval 98..102 clips to 98..100 and gets 2*50/100 = 1. An interval lying
				// wholly before 0 clips to a negative length, which Max turns into 0.
				double endInjection = Math.Min(timeEnd, titrationDuration);
				double durationInjection = Math.Max(endInjection - startInjection, 0);
				actualInjVols[i] = durationInjection*titrationVolume/titrationDuration;
				// The interval length is passed as the durations argument of the three-array
				// constructor.
				measuredInjDelays[i] = (timeEnd-timeStart);
			}
			TitrationResult result = new TitrationResult(actualInjVols, measuredInjDelays, overallInjHeats);
			return (result);
		}

		/// <summary>
		/// Overload with no dilution signal, so no subtraction takes place.
		/// </summary>
		public static TitrationResult FromSignal(ContinuousTitrationData titrationData)
		{
			return FromSignal(titrationData, null);
		}
	}
}
