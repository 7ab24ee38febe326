/*
 * Wraps an evaluator and stores its results by their exact argument. Evaluate returns the stored
 * value when the key is present; otherwise it calls the wrapped evaluator and stores the result.
 * The two classes differ only in the evaluator interface and the result type. Clear empties the
 * store, so later calls ask the wrapped evaluator again.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	internal class CachedTauEvaluator2 : ITauEvaluator2 {
		private readonly int NumTimeConstants;

		private ITauEvaluator2 m_tauEvaluator;
		private Cache<double, ExponentialValue> m_cache;

		internal CachedTauEvaluator2(int numTimeConstants, ITauEvaluator2 tauEvaluator) {
			NumTimeConstants = numTimeConstants;
			m_tauEvaluator = tauEvaluator;
			m_cache = new Cache<double, ExponentialValue>(numTimeConstants * 6);
		}

		internal void Clear() {
			m_cache.Clear();
		}

		public ExponentialValue Evaluate(double tau) {
			// A key matches only on exact double equality, so a tau that differs in the last bit
			// is evaluated again.
			if(m_cache.ContainsKey(tau)) {
				return m_cache[tau];
			} else {
				ExponentialValue val = m_tauEvaluator.Evaluate(tau);
				m_cache[tau] = val;
				return val;
			}
		}
	}

	internal class CachedExpSumEvaluator : IExpSumEvaluator {
		private readonly int NumTimeConstants;

		private IExpSumEvaluator m_tauEvaluator;
		private Cache<double, ExpSum> m_cache;

		internal CachedExpSumEvaluator(int numTimeConstants, IExpSumEvaluator tauEvaluator) {
			NumTimeConstants = numTimeConstants;
			m_tauEvaluator = tauEvaluator;
			m_cache = new Cache<double, ExpSum>(numTimeConstants * 6);
		}

		internal void Clear() {
			m_cache.Clear();
		}

		public ExpSum Evaluate(double ooTau) {
			if(m_cache.ContainsKey(ooTau)) {
				return m_cache[ooTau];
			} else {
				ExpSum val = m_tauEvaluator.Evaluate(ooTau);
				m_cache[ooTau] = val;
				return val;
			}
		}
	}
}
