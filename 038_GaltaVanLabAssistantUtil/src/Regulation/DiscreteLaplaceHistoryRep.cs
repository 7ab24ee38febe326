/*
 * Represents a signal's history as a bank of leaky sums: each Input sets state_i = state_i *
 * fade_i + value and returns the shared state array, which the next call overwrites. Entry 0 keeps
 * fade 0 and so holds the latest value. Entry i has time constant interval^(i - 1), and with
 * includeIntegral the last entry never fades.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Regulation {
	class DiscreteLaplaceHistoryRep : IHistoryRepresenter {
		private readonly int m_numEntries;
		private readonly double m_interval;
		private readonly bool m_includeIntegral;

		private readonly double[] m_fadeArray;
		private readonly double[] m_addArray;
		private readonly double[] m_stateArray;
		private readonly double[] m_retArray;

		public DiscreteLaplaceHistoryRep(int numEntries, double interval, bool includeIntegral) {
			m_numEntries = numEntries;
			m_interval = interval;
			m_includeIntegral = includeIntegral;

			if (interval <= 1)
				throw new ArgumentException("Interval must be greater than 1", "interval");

			double lnInterval = Math.Log(interval);

			m_fadeArray = new double[m_numEntries];
			m_addArray = new double[m_numEntries];
			m_stateArray = new double[m_numEntries];
			m_retArray = new double[m_numEntries];

			// With interval 2, entry 1 has fade e^-1 ≈ 0.37 and entry 2 has fade e^-0.5 ≈ 0.61.
			for(int i=1; i<m_numEntries; i++) {
				double timeConstant = Math.Exp((i - 1) * lnInterval);
				m_fadeArray[i] = Math.Exp(-(1.0) / timeConstant);
			}
			if (includeIntegral) {
				m_fadeArray[m_numEntries - 1] = 1;
			}
			for (int i = 0; i < m_numEntries; i++) {
				m_addArray[i] = 1;
			}
		}

		public double[] Input(double value) {
			for (int i = 0; i < m_numEntries; i++) {
				double newState = m_stateArray[i] * m_fadeArray[i] + value * m_addArray[i];
				m_stateArray[i] = newState;
				m_retArray[i] = newState;
			}
			return m_retArray;
		}

		public double[] CalculateUnitResponse() {
			double[] ret = new double[m_numEntries];
			for (int i = 0; i < m_numEntries; i++) {
				// Steady state for a constant input of 1 is the geometric sum 1 / (1 - fade);
				// entry 0 gives 1.
				ret[i] = m_addArray[i] / (1 - m_fadeArray[i]);
			}
			if (m_includeIntegral) {
				ret[m_numEntries - 1] = Double.PositiveInfinity;
			}
			return ret;
		}
	}
}
