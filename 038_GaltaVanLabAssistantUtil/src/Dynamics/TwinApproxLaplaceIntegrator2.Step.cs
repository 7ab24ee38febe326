using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// The integration steps of the twin integrator. Each cell [i, j] holds the integral of the
	/// product of the two slots' convolutions, divided by the two slots' norms (the integrals of
	/// their kernels over the time accumulated since the last reset), so that
	/// exp(CalculateExpAvgExponent) times the cell gives the integral itself.
	/// </summary>
	public partial class TwinApproxLaplaceIntegrator2 {
		private double[] m_evolutions1 = new double[0];
		private double[] m_evolutions2 = new double[0];
		private double[] m_historySumDeltaTimes = new double[0];

		/// <summary>
		/// How a slot's normalised value carries over a step of dt after sumDeltaTimePre has
		/// accumulated: the ratio of the norm before the step to the norm after it.
		/// </summary>
		private static double CalculateEvolution(ApproxExpUtil2 util, int indexSlot, double sumDeltaTimePre, double dt) {
			// Nothing has accumulated yet, so there is nothing to carry over.
			if (sumDeltaTimePre == 0.0) {
				return 0.0;
			}
			double ooTau = util.GetSlotReciprocalTimeConstant(indexSlot);
			// An infinitely fast decay has the same norm at any time after the start; an
			// infinitely fast growth leaves nothing of the old value against the new norm.
			if (double.IsPositiveInfinity(ooTau)) {
				return 1.0;
			}
			if (double.IsNegativeInfinity(ooTau)) {
				return 0.0;
			}
			return Math.Exp(util.CalculateExponent(ooTau, sumDeltaTimePre) - util.CalculateExponent(ooTau, sumDeltaTimePre + dt));
		}

		private static double[] CalculateEvolutions(ApproxExpUtil2 util, double[] buffer, int indexSlotFirst, int numSlots, double sumDeltaTimePre, double dt) {
			double[] evolutions = (buffer.Length >= numSlots) ? buffer : new double[numSlots];
			for (int i = 0; i < numSlots; i++) {
				evolutions[i] = CalculateEvolution(util, indexSlotFirst + i, sumDeltaTimePre, dt);
			}
			return evolutions;
		}

		/// <summary>
		/// Steps every cell to the given time with the integrators' current averages, which are
		/// taken as constant over the step. With full histories the cells are brought up to date
		/// lazily by EnsureIntegralsCalculated instead.
		/// </summary>
		private void Step(double time) {
			double dt = m_deltaTimer.delta(time);
			if (!hasFullHistory) {
				// The accumulated time fades before the step, as in the select integrators.
				FadeIntegrals(dt);
				double[] expAvgs1 = m_integHandler1.GetExpAvgs();
				double[] expAvgs2 = m_integHandler2.GetExpAvgs();
				int imax = m_integrals.GetLength(0);
				int jmax = m_integrals.GetLength(1);
				m_evolutions1 = CalculateEvolutions(m_integrator1.ExpUtil, m_evolutions1, 0, imax, m_sumDeltaTimes, dt);
				m_evolutions2 = CalculateEvolutions(m_integrator2.ExpUtil, m_evolutions2, 0, jmax, m_sumDeltaTimes, dt);
				for (int i = 0; i < imax; i++) {
					double evolution1 = m_evolutions1[i];
					double contrib1 = dt * expAvgs1[i];
					for (int j = 0; j < jmax; j++) {
						m_integrals[i, j] = m_integrals[i, j] * evolution1 * m_evolutions2[j] + contrib1 * expAvgs2[j];
					}
				}
			}
			m_sumDeltaTimes += dt;

			TimedTwinDataHandler handler = OnInput;
			if (handler != null) {
				handler(time, m_integrator1.LastInput, m_integrator2.LastInput);
			}
		}

		/// <summary>
		/// The time accumulated at every source point (counted from the oldest), from the last
		/// reset (the last wipe's time, else the oldest point) on, faded like Step fades it.
		/// </summary>
		private double[] CalculateHistorySumDeltaTimes(IHistory history, int count) {
			if (m_historySumDeltaTimes.Length < count) {
				m_historySumDeltaTimes = new double[count * 3 / 2 + 5];
			}
			double[] sums = m_historySumDeltaTimes;
			double timeOrigin = m_timeLastAdd.HasValue ? m_timeLastAdd.Value : history.GetPoint(count - 1).Time;
			double sum = 0.0;
			double prevTime = timeOrigin;
			for (int k = 0; k < count; k++) {
				double time = history.GetPoint(count - 1 - k).Time;
				if (time > timeOrigin) {
					double dt = time - prevTime;
					if (m_fadeTimeConstant.HasValue) {
						sum *= Math.Exp(-dt / m_fadeTimeConstant.Value);
					}
					sum += dt;
					prevTime = time;
				}
				sums[k] = sum;
			}
			return sums;
		}

		/// <summary>
		/// With full histories, brings the cells [index1Low..index1High, index2Low..index2High] up
		/// to the newest source point: each cell goes on from the point after its recorded
		/// progress, with the averages that the recalling integrators had at every point.
		/// </summary>
		private void EnsureIntegralsCalculated(int index1Low, int index2Low, int index1High, int index2High) {
			if (!hasFullHistory) {
				return;
			}
			index1High = Math.Min(index1High, m_integrals.GetLength(0) - 1);
			index2High = Math.Min(index2High, m_integrals.GetLength(1) - 1);
			IHistory history = m_integHandler1.SourceHistory;
			int lastIndex = history.Count;
			if (lastIndex == 0) {
				return;
			}
			int num1 = index1High - index1Low + 1;
			int num2 = index2High - index2Low + 1;
			timeIndexFirstNeeded1 = GetAndInitTimeFirstNeededVec(timeIndexFirstNeeded1, num1);
			timeIndexFirstNeeded2 = GetAndInitTimeFirstNeededVec(timeIndexFirstNeeded2, num2);
			int timeIndexLow = int.MaxValue;
			for (int i = index1Low; i <= index1High; i++) {
				for (int j = index2Low; j <= index2High; j++) {
					int timeIndexFirst = m_integralProgress[i, j] + 1;
					if (timeIndexFirst < lastIndex) {
						timeIndexFirstNeeded1[i - index1Low] = Math.Min(timeIndexFirstNeeded1[i - index1Low], timeIndexFirst);
						timeIndexFirstNeeded2[j - index2Low] = Math.Min(timeIndexFirstNeeded2[j - index2Low], timeIndexFirst);
						timeIndexLow = Math.Min(timeIndexLow, timeIndexFirst);
					}
				}
			}
			if (timeIndexLow >= lastIndex) {
				return;
			}
			double[] sums = CalculateHistorySumDeltaTimes(history, lastIndex);
			ExpAvgRecaller recaller1 = m_integHandler1.PrepareRecaller(index1Low, timeIndexFirstNeeded1, num1);
			ExpAvgRecaller recaller2 = m_integHandler2.PrepareRecaller(index2Low, timeIndexFirstNeeded2, num2);
			int cursor = lastIndex - 1;
			double prevTime = history.GetPoint(cursor - Math.Max(0, timeIndexLow - 1)).Time;
			for (int timeIndex = timeIndexLow; timeIndex < lastIndex; timeIndex++) {
				recaller1.StepTo(timeIndex);
				recaller2.StepTo(timeIndex);
				double time = history.GetPoint(cursor - timeIndex).Time;
				double dt = time - prevTime;
				// The time accumulated before this step, after fading.
				double sumDeltaTimePre = Math.Max(0.0, sums[timeIndex] - dt);
				m_evolutions1 = CalculateEvolutions(m_integrator1.ExpUtil, m_evolutions1, index1Low, num1, sumDeltaTimePre, dt);
				m_evolutions2 = CalculateEvolutions(m_integrator2.ExpUtil, m_evolutions2, index2Low, num2, sumDeltaTimePre, dt);
				for (int i = index1Low; i <= index1High; i++) {
					double? expAvg1 = recaller1.GetExpAvg(i, timeIndex);
					if (expAvg1 == null) {
						continue;
					}
					for (int j = index2Low; j <= index2High; j++) {
						// A cell already past this point is left as it is.
						if (m_integralProgress[i, j] < timeIndex) {
							double? expAvg2 = recaller2.GetExpAvg(j, timeIndex);
							m_integrals[i, j] = m_integrals[i, j] * m_evolutions1[i - index1Low] * m_evolutions2[j - index2Low]
								+ dt * expAvg1.Value * expAvg2.Value;
							m_integralProgress[i, j] = timeIndex;
						}
					}
				}
				prevTime = time;
			}
			m_sumDeltaTimes = sums[cursor];
		}

		private partial class ExpAvgRecaller {
			/// <summary>
			/// Carries every prepared average that lags behind the given point (counted from the
			/// oldest) up to it.
			/// </summary>
			internal void StepTo(int timeIndex) {
				for (int i = 0; i < numExpAvgs; i++) {
					int progress = expAvgProgress[i];
					if (progress < timeIndex) {
						tmpExpAvgs[i] = Integrator.AdvanceExpAverage(indexExpAvgFirst + i, tmpExpAvgs[i], progress, timeIndex);
						expAvgProgress[i] = timeIndex;
					}
				}
			}
		}
	}
}
