/*
 * Keeps an exact running integral of e^(−S(1/τ1+1/τ2)) over time for one current pair of time
 * constants, and uses a shared ApproxDecayDecayIntegrator's table to estimate other pairs. When
 * subscribed, it steps on the shared integrator's OnInput event, which fires after the table has
 * taken the same input, and it fades and accumulates the same way. An estimate for another pair
 * adds the table's difference between the requested pair and the current pair to the exact value.
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core.Dynamics;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	internal class SelectDecayDecayIntegrator : IDisposable, ITwinTauEvaluator
	{
		private readonly ApproxDecayDecayIntegrator Integrator;
		private double currTimeConstant1;
		private double currTimeConstant2;
		private double sumDeltaTimes = 0;
		private double integral = 0;
		private DoubleDelta deltaTimer = new DoubleDelta();

		/// <summary>
		/// With subscribe false, the exact integral changes only through Update, Reset,
		/// SetTimeConstants or CopyState.
		/// </summary>
		internal SelectDecayDecayIntegrator(ApproxDecayDecayIntegrator integrator, double timeConstant1, double timeConstant2, bool subscribe)
		{
			Integrator = integrator;
			currTimeConstant1 = timeConstant1;
			currTimeConstant2 = timeConstant2;
			if (subscribe) 
			{
				Integrator.OnInput += new AbsTimeEventHandler(Integrator_OnInput);
			}
		}

		public void Dispose()
		{
			// Removing a new delegate for the same method and target detaches the one added in the
			// constructor; if none was added, this has no effect.
			Integrator.OnInput -= new AbsTimeEventHandler(Integrator_OnInput);
		}

		private void Integrator_OnInput(object source, AbsTimeEventArgs e)
		{
			// The order mirrors ApproxDecayDecayIntegrator.Input: fade the old value first, then
			// advance the running time, then add dt times the decay at the new running time.
			double dt = deltaTimer.delta(e.Time.ToDouble());

			double? fadeOfTimeConstant = Integrator.FadeTimeConstant;
			if (fadeOfTimeConstant != null)
			{
				integral *= Math.Exp(-dt / fadeOfTimeConstant.Value);
			}


			sumDeltaTimes += dt;
			double expTerm = Math.Exp(-sumDeltaTimes * (1 / currTimeConstant1 + 1 / currTimeConstant2));
			integral += dt * expTerm;
		}

		public double ApproximateNeighbourIntegral(double timeConstant1, double timeConstant2)
		{
			// For example, an exact integral of 5.0 with table values 4.8 at the current pair and
			// 3.1 at the requested pair gives 5.0 + 3.1 − 4.8 = 3.3.
			if (timeConstant1 == currTimeConstant1 && timeConstant2 == currTimeConstant2) 
			{
				return integral;
			}

			double acquiredIntegral = Integrator.CalculateApproxIntegral(currTimeConstant1, currTimeConstant2);
			double neighIntegral = Integrator.CalculateApproxIntegral(timeConstant1, timeConstant2);

			double neighEstimate = integral + (neighIntegral - acquiredIntegral);
			return neighEstimate;
		}

		public double Evaluate(double tau1, double tau2)
		{
			return ApproximateNeighbourIntegral(tau1, tau2);
		}

		public void Reset()
		{
			// Discards the exact accumulation and replaces it with the table's interpolated value
			// for the current pair.
			double integral = Integrator.CalculateApproxIntegral(currTimeConstant1, currTimeConstant2);
			this.integral = integral;
		}

		public void Update(IHistory signalHistory)
		{
			// Rebuilds the integral from a stored history instead of from events, walking from the
			// highest index down. Each step uses the time difference to the previously visited
			// point, so the first step adds zero. Afterwards sumDeltaTimes takes the summed
			// differences and the delta timer is fed the time of the point at index 0. An empty
			// history resets the timer and zeroes both values.
			int nDatas = signalHistory.Count;
			double integralValue = 0;
			double sumDt = 0;

			if (nDatas > 0)
			{
				double? fadeOfTimeConstant = Integrator.FadeTimeConstant;
				bool hasFade = fadeOfTimeConstant != null;
				double fadeTimeConstant = 0;
				if (hasFade)
				{
					fadeTimeConstant = 1 / Integrator.FadeTimeConstant.Value;
				}

				double curTimeConst1Reciprocal = 1 / currTimeConstant1;
				double curTimeConst2Reciprocal = 1 / currTimeConstant2;

				double minSumTc = -(curTimeConst1Reciprocal + curTimeConst2Reciprocal);

				double firstTime = signalHistory.GetPoint(nDatas - 1).Time;
				double lastTime = firstTime;

				int i = nDatas;

				while (--i >= 0)
				{ // backwards to get latest this first
					DataPoint point = signalHistory.GetPoint(i);
					double curTime = point.Time;
					double tminst = curTime - lastTime;
					double bias = Math.Exp((curTime - firstTime) * minSumTc);

					if (hasFade)
					{ // cast old measurements away
						integralValue *= Math.Exp(-tminst * fadeTimeConstant);
					}

					sumDt += tminst;
					integralValue += tminst * bias;

					lastTime = curTime;
				}

				deltaTimer.delta(lastTime);
			}
			else
			{

				deltaTimer.reset();
			}

			sumDeltaTimes = sumDt;
			this.integral = integralValue;
		}

		public void SetTimeConstants(double timeConstant1, double timeConstant2)
		{
			// Zero, negative and NaN time constants are rejected here, because their reciprocals
			// are taken later when accumulating.
			if (timeConstant1 <= 0 || double.IsNaN(timeConstant1)) 
			{
				throw new ArgumentException("Time constant must be positive", "timeConstant1");
			}

			if (timeConstant2 <= 0 || double.IsNaN(timeConstant2)) 
			{
				throw new ArgumentException("Time constant must be positive", "timeConstant2");
			}

			// Distance between currtimeconsts and requested timeconsts
			TimeConstantPair currPair = new TimeConstantPair(currTimeConstant1, currTimeConstant2);
			TimeConstantPair requestedPair = new TimeConstantPair(timeConstant1, timeConstant2);

			// Distance between requested and closes time constant supported by this instance
			TimeConstantPair closestPair = Integrator.GetClosestExactTimeConstantSet(requestedPair);

			// The closest neighbour, current neightbour or requested time constant, the integral is
			// caluclated for
			if (Integrator.CalculateDistance(closestPair, requestedPair) < Integrator.CalculateDistance(currPair, requestedPair))
			{
				// This branch runs when a grid pair lies nearer to the request than the current
				// pair does, so the table value is used directly.
				integral = Integrator.CalculateApproxIntegral(timeConstant1, timeConstant2);
			}
			else
			{// Heuristically decorrelate by calculation a new integral and subtracting the old weighted interpolated estimate.
				// Otherwise the exact integral is carried over with the table difference, in
				// normalized form. For example, current (2, 3) with integral 6 normalizes to 1,
				// and table values 5.4 at (2, 3) and 10.8 at (4, 3) both normalize to 0.9. The new
				// integral is then (1 + 0.9 − 0.9)·12 = 12.
				double normCurrIntegral = integral / (currTimeConstant1 * currTimeConstant2);
				double normNeighIntegral = (Integrator.CalculateApproxIntegral(currTimeConstant1, currTimeConstant2) / (currTimeConstant1 * currTimeConstant2));
				double normIntegral = (Integrator.CalculateApproxIntegral(timeConstant1, timeConstant2) / (timeConstant1 * timeConstant2));
				double result = normCurrIntegral + normIntegral - normNeighIntegral;
                
				integral = result * (timeConstant1 * timeConstant2);
			}

			currTimeConstant1 = timeConstant1;
			currTimeConstant2 = timeConstant2;
		}

		public static void CopyState(SelectDecayDecayIntegrator src, SelectDecayDecayIntegrator dst)
		{
			// Copies values only; dst keeps its own delta timer and event subscription.
			dst.currTimeConstant1 = src.currTimeConstant1;
			dst.currTimeConstant2 = src.currTimeConstant2;
			dst.integral = src.integral;
			dst.sumDeltaTimes = src.sumDeltaTimes;
		}
	}
}
