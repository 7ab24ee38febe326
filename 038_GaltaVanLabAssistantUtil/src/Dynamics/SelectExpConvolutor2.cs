/*
 * Keeps an exponentially weighted running value of an input signal for the current
 * m_ooCurrTimeConstant, combining old and new values with append weights from the integrator's
 * ExpUtil. Update rebuilds the value from a history. When subscribe is true, integrator_OnInput
 * appends each new sample and then raises OnInput again for this object's own listeners.
 * ApproximateNeighbourExpAvg and the ReciprocalTimeConstant setter move to another time constant
 * by adding the difference between the integrator's averages at the new value and at the current
 * one.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public partial class SelectExpConvolutor2:IDisposable, IExpSumEvaluator {
		private double m_ooApproximateTimeConstant;
		private ApproximateLaplaceIntegrator2 m_integrator;
		private double m_ooCurrTimeConstant;
		private double m_integral;
		private double m_sumDeltaTime;

		#region Events
		double? timeLastInput;
		internal double? TimeLastInput { get { return timeLastInput; } }
		double lastInput = double.NaN;
		internal double LastInput { get { return lastInput; } }


		TimedSingleDataHandler onInput;
		internal event TimedSingleDataHandler OnInput { add { onInput += value; } remove { onInput -= value; } }
		#endregion

		DoubleDelta deltaTimer = new DoubleDelta();

		public SelectExpConvolutor2(ApproximateLaplaceIntegrator2 integrator, double ooApproximateTimeConstant, bool subscribe) {
			m_integrator = integrator;
			m_ooApproximateTimeConstant = ooApproximateTimeConstant;
			m_integrator = integrator;
			m_ooCurrTimeConstant = ooApproximateTimeConstant;
			if(subscribe) {
				m_integrator.OnInput += new TimedSingleDataHandler(integrator_OnInput);
			}
		}

		public void Dispose() {
			// Removing a new delegate instance works because delegates compare equal by target and
			// method.
			m_integrator.OnInput -= new TimedSingleDataHandler(integrator_OnInput);
		}

		public ApproximateLaplaceIntegrator2 Integrator { get { return m_integrator; } }

		public double ApproximateNeighbourExpAvg(double ooTimeConstant) {
			if(ooTimeConstant == m_ooCurrTimeConstant) {
				return m_integral;
			}
			double currExternalIntegral = m_integrator.CalculateExpAverage(m_ooCurrTimeConstant);
			double futIntegral = m_integrator.CalculateExpAverage(ooTimeConstant);
			double exactIntegral = m_integral + (futIntegral - currExternalIntegral);

			return exactIntegral;
		}

		private double CalculateExpAvgExponent(double ooTimeConstant) {
			return m_integrator.CalculateExpAvgExponent(ooTimeConstant);
		}

		public ExpSum Evaluate(double ooTimeConstant) {
			return ApproximateNeighbourConv(ooTimeConstant);
		}

		public void Reset() {
			double exactIntegral = m_integrator.CalculateExpAverage(m_ooCurrTimeConstant);
			m_integral = exactIntegral;
		}

		public void Update(IHistory history) {
			double result = 0.0;

			int numSamples = history.Count;
			if(numSamples > 0) {
				double ooTimeConstant = m_ooCurrTimeConstant;
				double lastTime = history.GetPoint(numSamples - 1).Time;
				double sumDeltaT = 0;
				// The pre-decrement skips the highest index, which only supplies the starting
				// time; with three samples the loop visits indices 1 and 0, and with one sample it
				// does not run and the value stays 0.
				for(int i = numSamples - 1;--i >= 0;) {
					DataPoint p;
					p = history.GetPoint(i);
					double deltaT = p.Time - lastTime;
					AppendWeights weights = m_integrator.ExpUtil.CalculateAppendWeights(ooTimeConstant, sumDeltaT, deltaT);
					result = result * weights.WeightIntegral + p.Y * weights.WeightInput;
					sumDeltaT += deltaT;
					lastTime = p.Time;
				}
				deltaTimer.delta(lastTime);
				m_sumDeltaTime = sumDeltaT;
				timeLastInput = lastTime;
				// After the loop lastTime is index 0's time, so both fields describe the same
				// sample.
				lastInput = history.GetPoint(0).Y;
			} else {
				deltaTimer.reset();
				m_sumDeltaTime = 0;
			}

			m_integral = result;
		}

		private void integrator_OnInput(double time, double signal) {
			double deltaT = deltaTimer.delta(time);
			AppendWeights weights = m_integrator.ExpUtil.CalculateAppendWeights(m_ooCurrTimeConstant, m_sumDeltaTime, deltaT);
			m_integral = m_integral * weights.WeightIntegral + signal * weights.WeightInput;
			m_sumDeltaTime += deltaT;
			timeLastInput = time;
			lastInput = signal;
			// Copying the delegate to a local before the null check stops a concurrent unsubscribe
			// from setting it to null between the check and the call.
			TimedSingleDataHandler handler = onInput;
			if(handler != null)
				handler(time, signal);
		}

		public double ReciprocalTimeConstant {
			get { return m_ooCurrTimeConstant; }
			set {
				double closestExactTimeConstant = m_integrator.ExpUtil.GetClosestExactReciprocalTimeConstant(value);
				// Replaces the value with the integrator's average only when the closest exact
				// value is strictly nearer the request than the current one; otherwise the value
				// is shifted by the difference.
				if(Math.Abs(m_integrator.ExpUtil.CalculateDistance(closestExactTimeConstant, value)) < Math.Abs(m_integrator.ExpUtil.CalculateDistance(m_ooCurrTimeConstant, value))) {
					m_integrator.CalculateExpAverage(m_ooCurrTimeConstant);
					m_integral = m_integrator.CalculateExpAverage(value);

				} else {
					double prevIntegral = m_integrator.CalculateExpAverage(m_ooCurrTimeConstant);
					double newIntegral = m_integrator.CalculateExpAverage(value);
					m_integral += newIntegral - prevIntegral;
				}
				m_ooCurrTimeConstant = value;
			}
		}

		public static void CopyState(SelectExpConvolutor2 src, SelectExpConvolutor2 dst) {
			dst.m_ooCurrTimeConstant = src.m_ooCurrTimeConstant;
			dst.m_integral = src.m_integral;
			// timeLastInput, lastInput and the delta timer are not copied.
			dst.m_sumDeltaTime = src.m_sumDeltaTime;
		}
	}
}
