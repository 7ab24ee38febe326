/*
 * Memoizes a two-argument evaluator. Evaluate looks up the (tau1, tau2) pair in a bounded Cache
 * and calls the wrapped evaluator only on a miss, storing the result. Lookups reuse one mutable
 * key object, so a hit allocates nothing; a fresh key is made only when a result is stored.
 */
using System;
using GaltaVan.Util;
namespace GaltaVan.LabAssistant.Util.Dynamics {
internal class CachedTwinTauEvaluator : ITwinTauEvaluator {
    readonly int NumTimeConstants;
    readonly ITwinTauEvaluator m_twinTauEvaluator;
    Cache<DoublePair, double> m_cache;
    DoublePair m_tmpPair = new DoublePair(0, 0);

    internal CachedTwinTauEvaluator(int numTimeConstants, ITwinTauEvaluator twinTauEvaluator) {
        NumTimeConstants  = numTimeConstants;
        m_twinTauEvaluator = twinTauEvaluator;
        // Capacity is four times the square of the time-constant count, e.g. 3 time constants give
        // 36 entries.
        m_cache = new Cache<DoublePair, double>(numTimeConstants*numTimeConstants*4);
    }

    internal void Clear() { m_cache.Clear(); }

    private class DoublePair {
        internal double m_val1, m_val2;
        Nullable<int> hashCode = null;

        internal DoublePair(double val1, double val2) {
            m_val1 = val1;
            m_val2 = val2;
        }

        internal void Set(double val1, double val2) {
            m_val1   = val1;
            m_val2   = val2;
            hashCode = null;
        }

        public override bool Equals(object obj) {
            DoublePair pair = (DoublePair)obj;
            return (pair.m_val1 == m_val1) && (pair.m_val2 == m_val2);
        }

        public override int GetHashCode() {
            if (hashCode == null) {
                // The hash is the sum of the component hashes, so (a, b) and (b, a) share a hash,
                // but Equals still tells them apart. The sum stays cached until Set clears it.
                hashCode = m_val1.GetHashCode() + m_val2.GetHashCode();
            }
            return hashCode.Value;
        }
    }

    #region ITwinTauEvaluator Members

    public double Evaluate(double tau1, double tau2) {
        m_tmpPair.Set(tau1, tau2);
        if (m_cache.ContainsKey(m_tmpPair)) {
            return m_cache[m_tmpPair];
        }
        double retValue = m_twinTauEvaluator.Evaluate(tau1, tau2);
        // A new key is required here because m_tmpPair is overwritten on the next call, which
        // would change a key already stored in the cache.
        m_cache[new DoublePair(tau1, tau2)] = retValue;
        return retValue;
    }

    #endregion
}
}
