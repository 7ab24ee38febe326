/*
 * Memoizes a wrapped ITauEvaluator: Evaluate returns the stored result for a tau seen before,
 * otherwise computes it through the wrapped evaluator and stores it; Clear empties the store.
 */
using GaltaVan.Util;

using GaltaVan.Util.StdMath;


namespace GaltaVan.LabAssistant.Util.Dynamics {
class CachedTauEvaluator : ITauEvaluator {
		readonly int NumTimeConstants;
		readonly ITauEvaluator m_tauEvaluator;
		Cache<double, double> m_cache;

        internal CachedTauEvaluator(int numTimeConstants, ITauEvaluator tauEvaluator) {
            NumTimeConstants = numTimeConstants;
            m_tauEvaluator = tauEvaluator;
            // The cache is given six entries' worth per time constant, e.g. 4 time constants give
            // 24.
            m_cache = new Cache<double, double>(numTimeConstants*6);
        }


        internal void Clear() {
            m_cache.Clear();
        }


        public double Evaluate(double tau) {
            if (m_cache.ContainsKey(tau))
                return m_cache[tau];

            double res = m_tauEvaluator.Evaluate(tau);
            m_cache[tau] = res;

            return res;
        }        
	}	
}
