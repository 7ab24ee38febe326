/*
 * Keeps a running exponentially weighted integral of one signal for a single, adjustable time
 * constant, fed either by the OnInput event of an ApproxDecayIntegrator or by a full rebuild from
 * a history. When the time constant changes, or a nearby one is asked for, the stored value is
 * moved by the difference between the decay integrator's approximations at the old and new
 * constants. Evaluate returns that exp-average times tau.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	internal class SelectDecayIntegrator : ITauEvaluator
	{
		#region identification and invariant sub-components

		readonly ApproxDecayIntegrator m_decayIntegrator;

		readonly double m_approxTimeConstant;

		#endregion

		#region mutable state

		/// <summary>
		/// The time constant the stored integral is currently exact for.
		/// </summary>
		double currTimeConstant;

		DoubleDelta deltaTimer = new DoubleDelta();

		/// <summary>
		/// Integral in about past, approximated to Delta_0 * exp(-t/currTimeConstant), where Delta_0
		/// is this variable before forwarding it in time. Hence it can be thought of as the integral
		/// Delta_0 = int_[-inf, t0] exp(t/currTimeConstant) S(t) dt
		/// </summary>
		double integral;

		/// <summary>
		/// Time summed over inputs since the reference point, used as the exponent in the input
		/// weight.
		/// </summary>
		double sumDeltaTimes;

		#endregion

		/// <summary>
		/// With subscribe false, the caller has to keep the integral current via Update or Reset.
		/// </summary>
		internal SelectDecayIntegrator(ApproxDecayIntegrator decayIntegrator, double approxTimeConstant, bool subscribe)
		{
			m_decayIntegrator = decayIntegrator;
			m_approxTimeConstant = approxTimeConstant;

			if (m_approxTimeConstant <= 0)
				throw new ArgumentException("Time constant must be positive", "approximateTimeConstant");

			currTimeConstant = approxTimeConstant;

			if (subscribe)
				m_decayIntegrator.OnInput += new AbsTimedSingleDataHandler(decayIntegrator_OnInput);
		}

		/// <summary>
		/// Equal constants return the stored value directly; otherwise the stored value is shifted
		/// by the change in the grid approximation between the current constant and timeConstant.
		/// </summary>
		public double ApproximateNeighbourExpAvgIntegral(double timeConstant)
		{
			if (timeConstant == currTimeConstant)
				return integral;

			double deltaForNew = m_decayIntegrator.CalculateApproximateExpAvgIntegral(currTimeConstant);
			double deltaForInt = m_decayIntegrator.CalculateApproximateExpAvgIntegral(timeConstant);
			return integral + (deltaForInt - deltaForNew);
		}

		public double ApproximateNeighbourConvoIntegral(double timeConstant)
		{
			double expAvgIntegral = ApproximateNeighbourExpAvgIntegral(timeConstant);
			return expAvgIntegral * timeConstant;
		}

		public double Evaluate(double tau)
		{
			return ApproximateNeighbourConvoIntegral(tau);
		}

		/// <summary>
		/// Discards the running value and takes the grid approximation at the current constant.
		/// </summary>
		public void Reset()
		{
			double deltaForInt = m_decayIntegrator.CalculateApproximateExpAvgIntegral(currTimeConstant);
			integral = deltaForInt;
		}

		/// <summary>
		/// An empty history gives an integral of zero, a zeroed step sum and a reset timer.
		/// </summary>
		public void Update(IHistory signalHistory)
		{
			int count = signalHistory.Count;
			double totalSum = 0;
			if (count > 0)
			{
				bool fade = m_decayIntegrator.FadeTimeConstant.HasValue;
				double fadeMult = fade ? 1 / m_decayIntegrator.FadeTimeConstant.Value : 0;
				double invCTau = 1 / currTimeConstant;
				double tLast = signalHistory.GetPoint(count - 1).Time;
				double prevT = tLast;
				// Walks from the newest point to the oldest; the newest point adds nothing because
				// its deltaT is zero.
				while (--count >= 0)
				{
					DataPoint p = signalHistory.GetPoint(count);
					double t = p.Time;
					double deltaT = t - prevT;

					if (fade)
						totalSum *= System.Math.Exp(-deltaT * fadeMult);
	
					double mult = System.Math.Exp((tLast - t) * invCTau);
					totalSum += deltaT * mult * p.Y;

					prevT = t;
				}
				sumDeltaTimes = prevT - tLast;
				deltaTimer.delta(prevT);
			}
			else
			{
				sumDeltaTimes = 0;
				deltaTimer.reset();
			}

			integral = totalSum / currTimeConstant;
		}

		void Input(AbsTime time, double signal)
		{
			double deltaTime = deltaTimer.delta(time.ToDouble());
			double? fadeTimeConstant = m_decayIntegrator.FadeTimeConstant;
			if (fadeTimeConstant.HasValue)
				integral *= System.Math.Exp(-deltaTime/fadeTimeConstant.Value);
			sumDeltaTimes += deltaTime;
			// Weight is exp(-sumDeltaTimes/tau)/tau: for tau = 2 and sumDeltaTimes = 2, that is
			// e^-1/2, about 0.184.
			double inv = System.Math.Exp(-sumDeltaTimes / currTimeConstant) / currTimeConstant;

			integral += deltaTime * inv * signal;
		}

		private void decayIntegrator_OnInput(AbsTime time, double signal)
		{
			Input(time, signal);
		}

		public double TimeConstant
		{
			get { return currTimeConstant; }
			set
			{
				if (value <= 0 || double.IsNaN(value))
					throw new ArgumentException("Time constant must be positive", "timeConstant");
				// If the nearest exact grid constant is closer to value than the current constant
				// is, the integral is re-read from the grid at value; otherwise it is shifted by
				// the grid difference, keeping what was accumulated exactly.
				double closestExact = m_decayIntegrator.Integrator.GetClosestExactTimeConstant(value);
				if (System.Math.Abs(m_decayIntegrator.Integrator.CalculateDistance(closestExact, value))
					< System.Math.Abs(m_decayIntegrator.Integrator.CalculateDistance(currTimeConstant, value)))
					integral = m_decayIntegrator.CalculateApproximateExpAvgIntegral(value);
				else
				{
					double deltaForNew = m_decayIntegrator.CalculateApproximateExpAvgIntegral(currTimeConstant);
					double deltaForInt = m_decayIntegrator.CalculateApproximateExpAvgIntegral(value);
					integral += deltaForInt - deltaForNew;
				}
				currTimeConstant = value;
			}
		}

		/// <summary>
		/// The delta timer is not copied, so dst keeps its own last input time.
		/// </summary>
		public static void CopyState(SelectDecayIntegrator src, SelectDecayIntegrator dst)
		{
			dst.currTimeConstant = src.currTimeConstant;
			dst.integral = src.integral;
			dst.sumDeltaTimes = src.sumDeltaTimes;
		}
	}
}
