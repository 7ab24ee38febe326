using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Memoizes twin exponential sums by the exact pair of reciprocal time constants, with capacity
	/// for the squared number of time constants.
	/// </summary>
	internal class CachedExpSqSumEvaluator : IExpSqSumEvaluator {
		private IExpSqSumEvaluator m_evaluator;
		private Cache<KeyValuePair<double, double>, ExpSqSum> m_cache;

		internal CachedExpSqSumEvaluator(int numTimeConstants, IExpSqSumEvaluator evaluator) {
			m_evaluator = evaluator;
			m_cache = new Cache<KeyValuePair<double, double>, ExpSqSum>(numTimeConstants * numTimeConstants * 6);
		}

		internal void Clear() {
			m_cache.Clear();
		}

		public ExpSqSum Evaluate(double ooTau1, double ooTau2) {
			KeyValuePair<double, double> key = new KeyValuePair<double, double>(ooTau1, ooTau2);
			if(m_cache.ContainsKey(key)) {
				return m_cache[key];
			} else {
				ExpSqSum val = m_evaluator.Evaluate(ooTau1, ooTau2);
				m_cache[key] = val;
				return val;
			}
		}
	}
}
