/*
 * Computes Laplace-type integrals directly from stored source histories by stepping through every
 * sample point, and wraps each computation in a cache sized by the number of time constants. The
 * constructor builds one evaluator per source, per ordered source pair, and per unordered pair for
 * squared sums. Lower-triangle squared sums are served by flipping the transposed upper entry.
 * Every evaluator except the plain exponential one reads the owner's fade time constant on each
 * call and discounts earlier contributions by it at each step. ClearCache empties the caches, and
 * the Get methods select an evaluator by source only.
 */
using System;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Util.Dynamics {
    /// <summary>
	/// Wrapper for a set of BruteNumericIntegrator instances, used to provide
	/// ILaplaceIntegralSet objects.
	/// </summary>
	/// <remarks>
    /// As more Laplace Integral sources are defined, extensions to this class.
	/// </remarks>
	internal class BruteNumericLaplaceIntegralSet : ILaplaceIntegralSet {
        private readonly MultiColumnFullHistory m_sourceHistory;
        /// <summary>
        /// Clone copies the array of history references, so later replacement of entries in the
        /// Histories array is not seen here; the history objects themselves are shared.
        /// </summary>
        private readonly IHistory[] m_sourceHistories;

        /// <summary>
        /// m_intExpSums covers every ordered source pair, while m_expSqSums fills only the diagonal
        /// and upper triangle.
        /// </summary>
        private readonly CachedTauEvaluator[] m_expSums;
        private readonly CachedTauEvaluator[,] m_intExpSums;
        private readonly CachedTwinTauEvaluator[,] m_expSqSums;

        private readonly CachedTauEvaluator[] m_decayIntegrals;
        private readonly CachedTwinTauEvaluator[] m_decayConvoIntegrals;
        private readonly CachedTwinTauEvaluator m_decayDecayIntegral;
        private readonly ITwinTauEvaluator[,] m_flippedExpSqSums;

        /// <summary>
        /// Fade time constant; null turns fading off. The evaluators divide 1 by it at the start of
        /// each Evaluate call.
        /// </summary>
        private double? m_fadeTimeConstant;

		internal BruteNumericLaplaceIntegralSet(
            MultiColumnFullHistory sourceHistory, int numTimeConstants,
            double? fadeTimeConstant) {
     		m_sourceHistory = sourceHistory;
            m_sourceHistories = (IHistory[])m_sourceHistory.Histories.Clone();
			m_fadeTimeConstant   = fadeTimeConstant;

			// The number of sources comes from the number of histories, and every array below is
			// sized by it.
			int nSources = m_sourceHistories.Length;

			m_expSums        = new CachedTauEvaluator[nSources];
            m_intExpSums     = new CachedTauEvaluator[nSources,nSources];
            m_expSqSums      = new CachedTwinTauEvaluator[nSources,nSources];

			m_decayIntegrals = new CachedTauEvaluator[nSources];
            m_decayConvoIntegrals = new CachedTwinTauEvaluator[nSources];

			m_flippedExpSqSums = new ITwinTauEvaluator[nSources,nSources];

			for (int i = 0; i < nSources; i++) {
				m_expSums[i] = new CachedTauEvaluator(
                    numTimeConstants, new BruteExpEvaluator(this, i));
				m_decayIntegrals[i] = new CachedTauEvaluator(
                    numTimeConstants, new BruteDecayEvaluator(this, i));
                m_decayConvoIntegrals[i] = new CachedTwinTauEvaluator(
                    numTimeConstants, new BruteDecayConvoEvaluator(this, i));
                // Squared sums are built only for j >= i; the lower triangle is filled through the
                // flip below.
                for (int j = i; j < nSources; j++) {
					m_expSqSums[i,j] = new CachedTwinTauEvaluator(
                        numTimeConstants, new BruteExpSqEvaluator(this, i, j));
                }
                for (int j = 0; j < nSources; j++) {
                    m_intExpSums[i,j] = new CachedTauEvaluator(
                        numTimeConstants, new BruteIntExpEvaluator(this, i, j));
					// Has to deal with asymetry of expSq calculations,
					// such that +'ve arguments are expected.
					// Upper triangle is non-flipped, lower is flipped.
					ITwinTauEvaluator expSqSum;
					// For j < i, entry [i, j] wraps the transposed entry [j, i]; for example, [1,
					// 0] reuses the evaluator and cache of [0, 1].
					if (j < i) {
						expSqSum = new TauFlipEvaluator(m_expSqSums[j,i]);
					} else {
						expSqSum = m_expSqSums[i,j];
					}
					m_flippedExpSqSums[i,j] = expSqSum;
                }
			}
            // The decay-decay integral uses only source 0's history, and only its sample times, so
            // at least one source must exist.
            m_decayDecayIntegral = new CachedTwinTauEvaluator(
                numTimeConstants, new BruteDecayDecayEvaluator(this, m_sourceHistories[0]));
		}

        internal double? FadeTimeConstant {
            get {
                return m_fadeTimeConstant;
            }
            set {
                m_fadeTimeConstant = value;
            }
        }

        private IHistory GetHistory(int indexHistory) {
            return m_sourceHistories[indexHistory];
        }

		/// <summary>
		/// Clears each cache built in the constructor. The flipped lower-triangle entries wrap the
		/// upper caches, so they need no separate clear.
		/// </summary>
		internal void ClearCache() {
            int nSources = m_sourceHistories.Length;
			for (int i = 0; i < nSources; i++) {
				m_expSums[i].Clear();
                m_decayIntegrals[i].Clear();
                m_decayConvoIntegrals[i].Clear();
				for (int j = 0; j < nSources; j++) {
					m_intExpSums[i,j].Clear();
				}
                for (int j = i; j < nSources; j++) {
                    m_expSqSums[i,j].Clear();
                }
            }
            m_decayDecayIntegral.Clear();
		}

        /// <summary>
        /// Each getter here ignores its tau indices: one cached evaluator per source or pair serves
        /// all time constants.
        /// </summary>
        public ITauEvaluator GetExpSum(int indexTau, int indexSource) {
            return m_expSums[indexSource];
		}

        public ITauEvaluator GetIntExpSum(int indexTau, int indexSource1, int indexSource2) {
            return m_intExpSums[indexSource1,indexSource2];
        }

        public ITwinTauEvaluator GetExpSqSum(int indexTau1, int indexTau2, int indexSource1, int indexSource2) {
			return m_flippedExpSqSums[indexSource1,indexSource2];
		}

        public ITauEvaluator GetDecayIntegral(int indexTau, int indexSource) {
            return m_decayIntegrals[indexSource];
        }

        public ITwinTauEvaluator GetDecayConvoIntegral(int indexTau1, int indexTau2, int indexSource) {
            return m_decayConvoIntegrals[indexSource];
        }

        public ITwinTauEvaluator GetDecayDecayIntegral(int indexTau1, int indexTau2) {
            return m_decayDecayIntegral;
        }
        #region Expalpha
        /// <summary>
        /// Trapezoid integral of Y times exp(t/tau), with t measured from the first point. Each
        /// step adds the mean Y times the change in the exponential, and the final multiply by tau
        /// turns those differences into integrals. Example: points at t=0 and t=1 with Y=2 and
        /// tau=1 give (1 - e)*2 = -3.44, which is the negative of the integral of 2e^t over [0, 1].
        /// An empty history returns 0, and the fade time constant is not used.
        /// </summary>
        private class BruteExpEvaluator : ITauEvaluator {
            private readonly BruteNumericLaplaceIntegralSet Owner;
            private readonly int Index;
            private readonly IHistory m_history;

            internal BruteExpEvaluator(BruteNumericLaplaceIntegralSet owner, int index) {
                Owner = owner;
                Index = index;
                m_history = owner.GetHistory(index);
            }

            public double Evaluate(double timeConstant) {
                double expSum = 0;
                int    maxIndex = m_history.Count;
                if (maxIndex > 0) {

                    double ooTimeConstant = 1 / timeConstant;

                    DataPoint current = m_history.GetPoint(0);
                    DataPoint last = current;

                    double lastExp = 1;

                    double t0      = current.Time;
                    for (int i = 1; i < maxIndex; i++) {
                        DataPoint next = m_history.GetPoint(i);
                        double ySum = (next.Y+last.Y)/2;
                        double timeCurrent = next.Time - t0;
                        double nextExp = Math.Exp(timeCurrent*ooTimeConstant);
                        expSum += (lastExp-nextExp) * ySum;

                        last    = next;
                        lastExp = nextExp;
                    }
                }

                return expSum * timeConstant;
            }
        }

        /// <summary>
        /// Walks both histories from the last index to the first, using the same index in each, so
        /// history 2 needs at least as many points as history 1. acc is a running exponential
        /// average of history 2 with time constant tau. Each step adds dt times history 1's Y times
        /// acc, and the total is scaled by tau.
        /// </summary>
        private class BruteIntExpEvaluator : ITauEvaluator {
            private readonly BruteNumericLaplaceIntegralSet Owner;
            private readonly int Index1;
            private readonly int Index2;
            private readonly IHistory m_history1;
            private readonly IHistory m_history2;

            internal BruteIntExpEvaluator(BruteNumericLaplaceIntegralSet owner, int index1, int index2) {
                Owner = owner;
                Index1 = index1;
                Index2 = index2;
                m_history1 = owner.GetHistory(Index1);
                m_history2 = owner.GetHistory(Index2);
            }

            public double Evaluate(double timeConstant) {
                bool haveFade = Owner.m_fadeTimeConstant.HasValue;
                double ooFadeTimeConstant = 0;
                if (haveFade) {
                    ooFadeTimeConstant = 1/Owner.m_fadeTimeConstant.Value;
                }

                int    historyLen  = m_history1.Count;
                double result      = 0;

                if (historyLen > 0) {
                    double ooTimeConstant = 1/timeConstant;

                    double acc = 0;    // Accumulation of exponential past Y values.
                    double tLast = m_history1.GetPoint(historyLen-1).Time;

                    int index = historyLen;
                    // dt is this point's time minus that of the point visited before it. At the
                    // first visited point dt is 0, so fadeGrow is 1, acc stays 0 and nothing is
                    // added.
                    while (--index >= 0) {
                        DataPoint current     = m_history1.GetPoint(index);
                        DataPoint currentPast = m_history2.GetPoint(index);
                        double timeCurrent = current.Time;
                        double dt = timeCurrent - tLast;
                        double fadeGrow = Math.Exp(-dt*ooTimeConstant);
                        acc = acc * fadeGrow + currentPast.Y*(1-fadeGrow);

                        // With a fade time constant, everything accumulated so far is discounted
                        // by exp(-dt/fade) before the new term is added.
                        if (haveFade) {
                            result *= Math.Exp(-dt*ooFadeTimeConstant);
                        }
                        result += dt*(current.Y*acc);

                        tLast = timeCurrent;
                    }
                }
                return result * timeConstant;
            }
        }

        /// <summary>
        /// Works like the int-exp evaluator but runs forward from index 0 and smooths both sources.
        /// acc1 and acc2 are running exponential averages of the two columns, each with its own
        /// time constant. Each step adds dt times their product, and the total is scaled by both
        /// time constants. The column positions are looked up once in the constructor.
        /// </summary>
        private class BruteExpSqEvaluator : ITwinTauEvaluator {
            private readonly BruteNumericLaplaceIntegralSet Owner;
            private readonly int Index1;
            private readonly int Index2;
            private readonly IHistory m_history1;
            private readonly IHistory m_history2;

            private readonly int IndexColumnTime;
			private readonly int IndexColumnHistory1;
			private readonly int IndexColumnHistory2;

            internal BruteExpSqEvaluator(BruteNumericLaplaceIntegralSet owner, int index1, int index2) {
                Owner = owner;
                Index1 = index1;
                Index2 = index2;
                m_history1 = owner.GetHistory(Index1);
                m_history2 = owner.GetHistory(Index2);

				IndexColumnTime     = owner.m_sourceHistory.GetInternalColumnIndexTime();
				IndexColumnHistory1 = owner.m_sourceHistory.GetInternalColumnIndexHistory(Index1);
				IndexColumnHistory2 = owner.m_sourceHistory.GetInternalColumnIndexHistory(Index2);
            }

            public double Evaluate(double timeConstant1, double timeConstant2) {
                bool haveFade = Owner.m_fadeTimeConstant.HasValue;
                double ooFadeTimeConstant = 0;
                if (haveFade) {
                    ooFadeTimeConstant = 1/Owner.m_fadeTimeConstant.Value;
                }

                int    historyLen  = m_history1.Count;
                double result      = 0;

                if (historyLen > 0) {
					// Using straight arrays, to get past the assertion processing.
					double[,] internalData = Owner.m_sourceHistory.InternalData;

                    double ooTimeConstant1 = 1/timeConstant1;
                    double ooTimeConstant2 = 1/timeConstant2;

					double acc1 = 0;   // Accumulation of past Y1 values.
                    double acc2 = 0;   // Accumulation of past Y2 values.
					double tLast = internalData[0,IndexColumnTime];

                    // Rows 0 to Count-1 of history 1 are read. tLast starts at row 0's time, so
                    // the first row gives dt = 0 and adds nothing.
                    for (int i = 0; i < historyLen; i++) {
						double timeCurrent = internalData[i,IndexColumnTime];
						double current     = internalData[i,IndexColumnHistory1];
						double currentPast = internalData[i,IndexColumnHistory2];

                        double dt = timeCurrent - tLast;
                        double fadeGrow1 = Math.Exp(-dt*ooTimeConstant1);
                        double fadeGrow2 = Math.Exp(-dt*ooTimeConstant2);
                        acc1 = acc1 * fadeGrow1 + current    *(1-fadeGrow1);
                        acc2 = acc2 * fadeGrow2 + currentPast*(1-fadeGrow2);

                        if (haveFade) {
                            result *= Math.Exp(-dt*ooFadeTimeConstant);
                        }
                        result += dt*(acc1*acc2);

                        tLast = timeCurrent;
                    }
                }

                return result * timeConstant1 * timeConstant2;
            }
        }
        #endregion

        #region DecayDecay
        /// <summary>
        /// Walks from the last point to the first, weighting each Y by g = exp((tOrigin - t)/tau),
        /// where tOrigin is the last point's time, so g is 1 there. Each step adds dt*g*Y, and the
        /// result is not scaled by tau.
        /// </summary>
        private class BruteDecayEvaluator : ITauEvaluator {
            private readonly BruteNumericLaplaceIntegralSet Owner;
            private readonly int Index;
            private readonly IHistory m_history;

            internal BruteDecayEvaluator(BruteNumericLaplaceIntegralSet owner, int index) {
                Owner = owner;
                Index = index;
                m_history = owner.GetHistory(Index);
            }

            public double Evaluate(double timeConstant) {
                bool haveFade = Owner.m_fadeTimeConstant.HasValue;
                double ooFadeTimeConstant = 0;
                if (haveFade) {
                    ooFadeTimeConstant = 1/Owner.m_fadeTimeConstant.Value;
                }

                int    historyLen  = m_history.Count;
                double result      = 0;

                if (historyLen > 0) {
                    double ooTimeConstant = 1/timeConstant;

                    double tLast = m_history.GetPoint(historyLen-1).Time;
                    double timeOrigin = tLast;

                    int index = historyLen;
                    while (--index >= 0) {
                        DataPoint current = m_history.GetPoint(index);
                        double timeCurrent = current.Time;
                        double dt = timeCurrent - tLast;

                        if (haveFade) {
                            result *= Math.Exp(-dt*ooFadeTimeConstant);
                        }

						double g = Math.Exp((timeOrigin - timeCurrent)*ooTimeConstant);
                        result += dt*g*current.Y;

                        tLast = timeCurrent;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Combines a running exponential average of Y, using timeConstantConvo, with a decay
        /// kernel exp((tFinal - t)/tauDecay)/tauDecay anchored at the last point. Each step adds dt
        /// times both, and the total is scaled by both time constants.
        /// </summary>
        private class BruteDecayConvoEvaluator : ITwinTauEvaluator {
            private readonly BruteNumericLaplaceIntegralSet Owner;
            private readonly int Index;
            private readonly IHistory m_history;

            internal BruteDecayConvoEvaluator(BruteNumericLaplaceIntegralSet owner, int index) {
                Owner = owner;
                Index = index;
                m_history = owner.GetHistory(Index);
            }

            public double Evaluate(double timeConstantConvo, double timeConstantDecay) {
                bool haveFade = Owner.m_fadeTimeConstant.HasValue;
                double ooFadeTimeConstant = 0;
                if (haveFade) {
                    ooFadeTimeConstant = 1/Owner.m_fadeTimeConstant.Value;
                }

                int    historyLen  = m_history.Count;
                double result      = 0;

                if (historyLen > 0) {
                    double ooTimeConstantConvo = 1/timeConstantConvo;
                    double ooTimeConstantDecay = 1/timeConstantDecay;

                    double acc = 0;    // Accumulation of past Y values.
                    double tLast = m_history.GetPoint(historyLen-1).Time;
					double timeFinal  = tLast;

                    int index = historyLen;
                    while (--index >= 0) {
                        DataPoint current = m_history.GetPoint(index);
                        double timeCurrent = current.Time;
                        double dt = timeCurrent - tLast;
						// Has to get deconvolved in places, for numerical stability.
						double convDecay = Math.Exp((timeFinal-timeCurrent)*ooTimeConstantDecay)*ooTimeConstantDecay;
                        double growConvo = Math.Exp(-dt*ooTimeConstantConvo);
                        acc = acc * growConvo + current.Y*(1-growConvo);

                        if (haveFade) {
                            result *= Math.Exp(-dt*ooFadeTimeConstant);
                        }
                        result += dt*acc*convDecay;

                        tLast = timeCurrent;
                    }
                }
                return result * timeConstantConvo * timeConstantDecay;
            }
        }

        /// <summary>
        /// Integrates the product of two exponentials over the sample times of the given history
        /// and ignores its Y values. ooTimeSum is -(1/tau1 + 1/tau2), so tau1 = tau2 = 2 gives -1
        /// and growth = exp(-(t - tOrigin)). The walk runs from the last point, where growth is 1,
        /// to the first.
        /// </summary>
        private class BruteDecayDecayEvaluator : ITwinTauEvaluator {
			private readonly BruteNumericLaplaceIntegralSet Owner;
            private readonly IHistory m_history;

            internal BruteDecayDecayEvaluator(BruteNumericLaplaceIntegralSet owner, IHistory history) {
				Owner = owner;
                m_history = history;
            }

            public double Evaluate(double timeConstant1, double timeConstant2) {
				bool haveFade = Owner.m_fadeTimeConstant.HasValue;
				double ooFadeTimeConstant = 0;
				if (haveFade) {
					ooFadeTimeConstant = 1/Owner.m_fadeTimeConstant.Value;
				}

                int historyLen = m_history.Count;

                double result   = 0;

                if (historyLen > 0) {
                    double tLast = m_history.GetPoint(historyLen-1).Time;
                    double timeOrigin = tLast;

                    double ooTimeSum = -(1/timeConstant1
                                         +1/timeConstant2);

                    int index = historyLen;
                    while (--index >= 0) {
                        DataPoint current = m_history.GetPoint(index);
                        double timeCurrent = current.Time;
                        double dt = timeCurrent - tLast;

                        double growth  = Math.Exp((timeCurrent-timeOrigin)*ooTimeSum);

                        if (haveFade) {
                            result *= Math.Exp(-dt*ooFadeTimeConstant);
                        }
                        result += dt*growth;

                        tLast = timeCurrent;
                    }
                }

                return result;
            }
        }
        #endregion
    }
}
