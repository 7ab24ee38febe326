using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// Provides a wrapper around ApproximateLaplaceIntegrator that approximates the sum
	/// of samples in the indexes range 0..k-1, each sample weighted by a exp(-k*t)*intDaltaT 
	/// weight factor.
	/// </summary>
	/// <remarks>
	/// <p>
	/// The ApproximateLaplaceIntegrator class is suitable for calculation of discrete Laplace transforms,
	/// however in some cases the model requires the integral over the exponential signal. For this
	/// purpose this class calculates the sum 
	///		sum(k=0..K-1) f_k * exp(-tau_k * t) * intDeltaT
	/// using only the sum over f_k.
	/// </p>
	/// </remarks>
	internal class ApproxDecayIntegrator
	{
		#region identification and invariant sub-components

		/// <summary>
		///	Defines where calculations on exponentials is considered insignificant.
		/// </summary>
		public const double ExpArgInsignificanceThreshold = 20;

		/// <summary>
		/// Owned elsewhere; this wrapper subscribes to its OnInput in the constructor and is driven
		/// solely by that event.
		/// </summary>
		public readonly ApproximateLaplaceIntegrator Integrator;

		/// <summary>Auxilliarry class that provides an linear index into the exponential array
		/// in Integrator.ApproxExpData, so we can address its content more easily for our calculations.
		/// </summary>
		ApproxExpUtil approxExpUtil;

		/// <summary>Stores 1/approxExpUtil.ApproxExpData.Interval for optimization reasons.</summary>
		readonly double ooInterval;

		#endregion

		#region mutable state

		bool spline = true;
		DoubleDelta deltaTimer = new DoubleDelta();

		/// <summary>
		/// Fading time constant for this integrator. Null means infinite time constant.
		/// </summary>
		double? m_fadeTimeConstant;

		/// <summary>
		/// Sum of approx deltaT since last input for which we had valid data.
		/// </summary>
		/// <remarks>
		/// This differs from simply summing up deltaT because we freeze/wipe this at
		/// any timing glitches, so that data with inadequate time resolution won't affect
		/// the calculations.
		///	</remarks>
		double sumDeltaTime;

		/// <summary>
		/// Slot 0 holds the plain integral of the signal, slots 1..NumActualTimeConstants the
		/// exponentially weighted ones, and the last slot the first signal sample.
		/// </summary>
		double[] integrals;

		#endregion
		#region external events

		public AbsTimedSingleDataHandler OnInput;

		#endregion

		public ApproxDecayIntegrator(ApproximateLaplaceIntegrator integrator)
		{
			Integrator = integrator;
			approxExpUtil = new ApproxExpUtil(Integrator.ApproxExpData);
			ooInterval = 1.0 / approxExpUtil.ApproxExpData.Interval;
			integrals = new double[approxExpUtil.NumSlots];
			Integrator.OnInput += new AbsTimedSingleDataHandler(Integrator_OnInput);
		}
		public bool Spline { get { return spline; } set { spline = value; } }
		public double? FadeTimeConstant { get { return m_fadeTimeConstant; } set { m_fadeTimeConstant = value; } }

		/// <summary>
		/// Fades signal integrals by exp(-m_fadeTimeConstant*dt) to ensure that results are insignificantly
		/// influenced by the awfully distant past.
		/// </summary>
		/// <remarks>
		/// Do this before using any new signal data in calculations.
		/// </remarks>
		/// <param name="dt"></param>
		protected void FadeIntegrals(double dt)
		{
			if (!m_fadeTimeConstant.HasValue)
				return;
			// For example dt = 1 and a fade constant of 10 scale every slot by exp(-0.1), about
			// 0.905. A zero fade constant gives a NaN or zero factor.
			double factor = System.Math.Exp(-dt / m_fadeTimeConstant.Value); // Assuming parameter check m_fadeTimeConstant > 0
			int count = integrals.Length;
			for (int index = 0; index < count; ++index)
				integrals[index] *= factor;
		}

		void Input(AbsTime time, double signal)
		{
			// Fading comes before the new sample is added, so the sample itself stays unfaded.
			double deltaTime = deltaTimer.delta(time.ToDouble());
			FadeIntegrals(deltaTime);
			sumDeltaTime += deltaTime;

			double signalIntDt = deltaTime * signal;

			integrals[0] += signalIntDt;

			int count = approxExpUtil.ApproxExpData.NumActualTimeConstants;
			double invMaxTC = 1.0 / approxExpUtil.ApproxExpData.MaxTimeConstant;
			double interval = approxExpUtil.ApproxExpData.Interval;
			int index;
			// The weight 1/tau starts at 1/MaxTimeConstant and is multiplied by Interval per slot;
			// with Interval 0.5 and max 8 the rates are 0.125, 0.25, 0.5...
			for (index = 0; index < count; ++index)
			{
				double x = sumDeltaTime * invMaxTC;
				// Past exp(-20), about 2e-9, the contribution is negligible, so this slot and
				// every faster one are skipped.
				if (x > ExpArgInsignificanceThreshold)
					break;
				integrals[index + 1] += signalIntDt * System.Math.Exp(-x) * invMaxTC;

				invMaxTC *= interval;
			}
			// This holds only when sumDeltaTime was zero before, i.e. on the first input after
			// construction or a wipe to zero.
			if (deltaTime == sumDeltaTime)
				integrals[count + 1] = signal;
			// Else just assume it's zero, i.e. already initialized at time of construction.

			if (OnInput != null) OnInput(time, signal);
		}

		private void Integrator_OnInput(AbsTime time, double data)
		{
			Input(time, data);
		}

		/// <summary>
		/// Resets the delta timer to time, so the next input measures from here, and takes over the
		/// caller's accumulated time so the exponentials stay aligned with sibling integrators.
		/// </summary>
		public void Wipe(AbsTime time, double sumDeltaTime)
		{
			deltaTimer.delta(time.ToDouble());
			this.sumDeltaTime = sumDeltaTime;
			for (int index = 0; index < integrals.Length; ++index)
				integrals[index] = 0;
		}

		/// <summary>
		/// Calculates exp-average of Integrator.C with exp-weigth factor 1/(exp(-k, t)*dt), k = 1 / timeConstant.
		/// </summary>
		/// <remarks>
		/// timeConstant must not be negative.
		/// </remarks>
		internal double CalculateApproximateExpAvgIntegral(double timeConstant)
		{
			if (timeConstant < 0)
				throw new System.ArgumentException("Time constant must be greater than or equal to zero");

			// The fractional slot index is split into a lower slot and a weight toward the next
			// one; both slots are clamped to the last one, which a time constant of zero maps past.
			double slotIndex = approxExpUtil.CalculateSlotIndex(timeConstant);
			int numSlots = integrals.Length;
			int lowerSlotIndex = System.Math.Min((int)System.Math.Floor(slotIndex), numSlots - 1);
			double hiWeight = slotIndex - lowerSlotIndex;
			int upperSlotIndex = System.Math.Min(lowerSlotIndex + 1, numSlots - 1);
			double loWeight = 1.0 - hiWeight;

			// Slot 0 holds an unweighted integral, so its share is divided by timeConstant, and
			// slot 1's share is rescaled from 1/MaxTimeConstant to 1/timeConstant.
			if (lowerSlotIndex == 0)
			{
				// Take timeConstant into account so we get an approximate average.
				double invTimeConstant = 1.0 / timeConstant;
				hiWeight *= Integrator.MaxTimeConstant * invTimeConstant;
				loWeight *= invTimeConstant;
			}

			// The four-point spline needs one slot below and two above the lower slot; near either
			// edge the code falls back to linear interpolation.
			if (spline && lowerSlotIndex > 1 && lowerSlotIndex + 3 < integrals.Length)
			{
				double spl = SplineUtil.Spline(hiWeight,
					integrals[lowerSlotIndex - 1], integrals[lowerSlotIndex], integrals[lowerSlotIndex + 1],
					integrals[lowerSlotIndex + 2]);
				return spl;
			}
			else
			{
				double ret
					= integrals[lowerSlotIndex] * loWeight + integrals[upperSlotIndex] * hiWeight;
				return ret;
			}
		}

		internal double CalculateApproximateConvoIntegral(double timeConstant)
		{
			double expAvgIntegral = CalculateApproximateExpAvgIntegral(timeConstant);
			return expAvgIntegral * timeConstant;
		}

		/// <summary>
		/// Both integrators must share ApproxExpData so the arrays have the same length; the
		/// Integrator reference and the fade setting are not copied.
		/// </summary>
		public static void CopyState(ApproxDecayIntegrator src, ApproxDecayIntegrator dst)
		{
			dst.deltaTimer.Set(src.deltaTimer);
			dst.sumDeltaTime = src.sumDeltaTime;
			Array.Copy(src.integrals, dst.integrals, src.integrals.Length);
		}
	}
}
