using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Keeps a running integral of the product of two sources' exponential averages for the
	/// current pair of time constants, and estimates nearby pairs from it with the shared twin
	/// integrator: the time-constant counterpart of SelectTwinExpIntegrator2.
	/// </summary>
	internal class SelectTwinExpIntegrator : IDisposable, ITwinTauEvaluator {
		private TwinApproxLaplaceIntegrator m_integrator;
		private bool m_flipSources;

		private SelectExpConvolutor m_expConvolutor1;
		private SelectExpConvolutor m_expConvolutor2;

		private double m_currTimeConstant1;
		private double m_currTimeConstant2;

		private double m_integral;
		private DoubleDelta m_deltaTimer = new DoubleDelta();
		private AbsTime m_timeLastAdd = AbsTime.Undefined;

		/// <summary>
		/// With flipSources the convolutors follow the integrator's sources in swapped order, so
		/// index 1 here always means this instance's first time constant.
		/// </summary>
		public SelectTwinExpIntegrator(TwinApproxLaplaceIntegrator integrator, bool flipSources,
		                               double approximateTimeConstant1, double approximateTimeConstant2, bool subscribe) {
			m_integrator = integrator;
			m_flipSources = flipSources;
			m_expConvolutor1 = new SelectExpConvolutor(flipSources ? integrator.Integrator2 : integrator.Integrator1,
				approximateTimeConstant1, subscribe);
			m_expConvolutor2 = new SelectExpConvolutor(flipSources ? integrator.Integrator1 : integrator.Integrator2,
				approximateTimeConstant2, subscribe);
			m_currTimeConstant1 = approximateTimeConstant1;
			m_currTimeConstant2 = approximateTimeConstant2;
			if (subscribe) {
				m_expConvolutor1.OnInput += expConvolutor_OnInput;
				m_expConvolutor2.OnInput += expConvolutor_OnInput;
			}
		}

		public void Dispose() {
			m_expConvolutor1.OnInput -= expConvolutor_OnInput;
			m_expConvolutor2.OnInput -= expConvolutor_OnInput;
		}

		/// <summary>The integrator is asked in its own source order.</summary>
		private double CalculateApproxExpAverage(double timeConstant1, double timeConstant2) {
			if (m_flipSources) {
				return m_integrator.CalculateExpAverage(timeConstant2, timeConstant1);
			}
			return m_integrator.CalculateExpAverage(timeConstant1, timeConstant2);
		}

		private TimeConstantPair CreateTimeConstantPair(double timeConstant1, double timeConstant2) {
			if (m_flipSources) {
				return new TimeConstantPair(timeConstant2, timeConstant1);
			}
			return new TimeConstantPair(timeConstant1, timeConstant2);
		}

		/// <summary>
		/// The tracked integral, shifted by how much the integrator's approximation changes from
		/// the current pair to the given one.
		/// </summary>
		public double ApproximateNeighbourExpAvg(double timeConstant1, double timeConstant2) {
			if (timeConstant1 == m_currTimeConstant1 && timeConstant2 == m_currTimeConstant2) {
				return m_integral;
			}
			double currAvg = CalculateApproxExpAverage(m_currTimeConstant1, m_currTimeConstant2);
			double nextAvg = CalculateApproxExpAverage(timeConstant1, timeConstant2);
			return m_integral + (nextAvg - currAvg);
		}

		/// <summary>
		/// The averages times both time constants give the integral of the product of the two
		/// convolutions.
		/// </summary>
		public double ApproximateNeighbourConv(double timeConstant1, double timeConstant2) {
			return ApproximateNeighbourExpAvg(timeConstant1, timeConstant2) * timeConstant1 * timeConstant2;
		}

		public double Evaluate(double tau1, double tau2) {
			return ApproximateNeighbourConv(tau1, tau2);
		}

		/// <summary>Takes the integral for the current pair from the integrator.</summary>
		public void Reset() {
			m_integral = CalculateApproxExpAverage(m_currTimeConstant1, m_currTimeConstant2);
		}

		/// <summary>
		/// Rebuilds the integral from the two histories (newest first, of the same length),
		/// walking from the oldest point.
		/// </summary>
		public void Update(IHistory signal1History, IHistory signal2History) {
			if (signal1History.Count != signal2History.Count) {
				throw new ArgumentException("Datapoints must match");
			}
			int count = signal1History.Count;
			double integral = 0;
			if (count > 0) {
				double? fadeTimeConstant = m_integrator.FadeTimeConstant;
				double expAvg1 = 0;
				double expAvg2 = 0;
				double lastTime = signal1History.GetPoint(count - 1).Time;
				for (int index = count; --index >= 0;) {
					DataPoint dataPoint1 = signal1History.GetPoint(index);
					DataPoint dataPoint2 = signal2History.GetPoint(index);
					double deltaTime = dataPoint1.Time - lastTime;
					double evolution1 = Math.Exp(-deltaTime / m_currTimeConstant1);
					double evolution2 = Math.Exp(-deltaTime / m_currTimeConstant2);
					expAvg1 = expAvg1 * evolution1 + dataPoint1.Y * (1 - evolution1);
					expAvg2 = expAvg2 * evolution2 + dataPoint2.Y * (1 - evolution2);
					if (fadeTimeConstant.HasValue) {
						integral *= Math.Exp(-deltaTime / fadeTimeConstant.Value);
					}
					integral += deltaTime * expAvg1 * expAvg2;
					lastTime = dataPoint1.Time;
				}
				m_timeLastAdd = AbsTime.FromDouble(lastTime);
				m_deltaTimer.delta(lastTime);
			} else {
				m_deltaTimer.reset();
			}
			m_integral = integral;
			m_expConvolutor1.Update(signal1History);
			m_expConvolutor2.Update(signal2History);
		}

		/// <summary>
		/// One step: the averages are taken as constant over it, and the old integral fades first
		/// when the integrator has a fade time constant.
		/// </summary>
		private void Input(AbsTime time) {
			double deltaTime = m_deltaTimer.delta(time.ToDouble());
			if (m_integrator.FadeTimeConstant.HasValue) {
				m_integral *= Math.Exp(-deltaTime / m_integrator.FadeTimeConstant.Value);
			}
			double expAvg1 = m_expConvolutor1.ApproximateNeighbourExpAvg(m_currTimeConstant1);
			double expAvg2 = m_expConvolutor2.ApproximateNeighbourExpAvg(m_currTimeConstant2);
			m_integral += deltaTime * expAvg1 * expAvg2;
		}

		/// <summary>
		/// A step is taken once both sources have moved past the last step, at the older of their
		/// latest times, so no interval is counted twice.
		/// </summary>
		private void expConvolutor_OnInput(AbsTime time, double signal) {
			AbsTime time1 = m_expConvolutor1.TimeLastInput;
			AbsTime time2 = m_expConvolutor2.TimeLastInput;
			if (!time1.Valid || !time2.Valid) {
				return;
			}
			if (!m_timeLastAdd.Valid || (time1 > m_timeLastAdd && time2 > m_timeLastAdd)) {
				m_timeLastAdd = (time1 < time2) ? time1 : time2;
				Input(m_timeLastAdd);
			}
		}

		/// <summary>
		/// Changes the pair of time constants. When the closest exact pair is nearer the goal than
		/// the current pair, the integral is taken from the integrator anew; otherwise only the
		/// change is applied, keeping what has been accumulated.
		/// </summary>
		public void SetTimeConstants(double timeConstant1, double timeConstant2) {
			if (timeConstant1 <= 0 || double.IsNaN(timeConstant1)) {
				throw new ArgumentException("Time constant must be positive", "timeConstant1");
			}
			if (timeConstant2 <= 0 || double.IsNaN(timeConstant2)) {
				throw new ArgumentException("Time constant must be positive", "timeConstant2");
			}
			TimeConstantPair prev = CreateTimeConstantPair(m_currTimeConstant1, m_currTimeConstant2);
			TimeConstantPair goal = CreateTimeConstantPair(timeConstant1, timeConstant2);
			TimeConstantPair closestExact = m_integrator.GetClosestExactTimeConstantSet(goal);
			double closestExactCost = m_integrator.CalculateDistance(closestExact, goal);
			double prevCost = m_integrator.CalculateDistance(prev, goal);
			if (closestExactCost < prevCost) {
				m_integral = CalculateApproxExpAverage(timeConstant1, timeConstant2);
			} else {
				double currAvg = CalculateApproxExpAverage(m_currTimeConstant1, m_currTimeConstant2);
				double nextAvg = CalculateApproxExpAverage(timeConstant1, timeConstant2);
				m_integral += nextAvg - currAvg;
			}
			m_currTimeConstant1 = timeConstant1;
			m_currTimeConstant2 = timeConstant2;
			m_expConvolutor1.TimeConstant = timeConstant1;
			m_expConvolutor2.TimeConstant = timeConstant2;
		}

		/// <summary>
		/// Copies the accumulated state; the integrator, the flip and the timer stay with dst.
		/// </summary>
		public static void CopyState(SelectTwinExpIntegrator src, SelectTwinExpIntegrator dst) {
			dst.m_currTimeConstant1 = src.m_currTimeConstant1;
			dst.m_currTimeConstant2 = src.m_currTimeConstant2;
			dst.m_integral = src.m_integral;
			SelectExpConvolutor.CopyState(src.m_expConvolutor1, dst.m_expConvolutor1);
			SelectExpConvolutor.CopyState(src.m_expConvolutor2, dst.m_expConvolutor2);
		}
	}
}
