/*
 * Tracks approximate exponential (Laplace) integrals for a fixed number of sources. It keeps one
 * single integrator per source and one twin integrator for each source pair whose first index is
 * not above the second; each twin is built on the two single integrators of its pair. Input
 * records the sample time and the running elapsed time, then passes each source's sample to its
 * single integrator. Pilfer takes over another set's state through a column map and wipes any
 * output source or pair that has no mapped input. IntExpWrapper exposes a pair's twin integrator
 * as a one-argument evaluator.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
    internal class ApproximateLaplaceIntegralSet2 : ILaplaceIntegralSet2 {
        /// <summary>
        /// Number of sources; it sets the size of each integrator array built in the constructor
        /// and how many samples Input reads.
        /// </summary>
        internal readonly int        NumSources;
        internal readonly double     Interval;
        internal readonly double?    FadeTimeConstant;

		/// <summary>
		/// Source histories given to the constructor; when non-null, each single integrator is a
		/// recalling one bound to its own column.
		/// </summary>
		private readonly MultiColumnFullHistory m_sourceHistories;
        private readonly ApproxExpData2     m_approxExpData;

        private readonly ApproximateLaplaceIntegrator2[] m_laplaceIntegrators;
        private readonly IntExpWrapper[,] m_intLaplaceIntegrators;

        /// <summary>
        /// Only entries whose second index is at or above the first are created; the rest stay
        /// null.
        /// </summary>
        private readonly TwinApproxLaplaceIntegrator2[,] m_laplaceTwinIntegrators;
        private readonly ApproxDecayIntegrator[] m_decayIntegrators;
        private readonly ApproxDecayConvoIntegrator[] m_decayConvoIntegrators;
        private readonly ApproxDecayDecayIntegrator m_decayDecayIntegrator;

        /// <summary>
        /// Time passed to the latest Input, and the running total of the time deltas reported by
        /// m_deltaTimer; Pilfer copies both and passes them to Wipe.
        /// </summary>
        private double m_timeLastInput;
        private double m_sumDeltaTime;

        private DoubleDelta m_deltaTimer = new DoubleDelta();

        internal ApproximateLaplaceIntegralSet2(
            int nSources, ApproxExpData2 approxExpData,
            MultiColumnFullHistory histories, double? fadeTimeConstant) {
            NumSources       = nSources;
            Interval         = approxExpData.Interval;
            m_approxExpData  = approxExpData;
			m_sourceHistories    = histories;
            FadeTimeConstant = fadeTimeConstant;

            m_laplaceTwinIntegrators  = new TwinApproxLaplaceIntegrator2[nSources,nSources];
            m_intLaplaceIntegrators   = new IntExpWrapper[nSources,nSources];
            m_laplaceIntegrators      = new ApproximateLaplaceIntegrator2[nSources];
            for (int i = 0; i < nSources; i++) {
				ApproximateLaplaceIntegrator2 integrator;
				// A non-null history set must supply at least nSources columns, since column i is
				// read for each source i.
				if (histories != null) {
                    integrator = new RecallingApproxLaplaceIntegrator2(approxExpData, histories[i]);
				} else {
                    integrator = new ApproximateLaplaceIntegrator2(approxExpData);
				}
                m_laplaceIntegrators[i] = integrator;
			}

            for (int i = 0; i < nSources; i++) {
                for (int j = 0; j < nSources; j++) {
                    m_intLaplaceIntegrators[i,j] = new IntExpWrapper(this, i, j);
                }
                // Twins are built only for j >= i, so three sources give 3 + 2 + 1 = 6 twins. Each
                // twin is handed the single integrators already stored for its two sources, not
                // new ones.
                for (int j = i; j < nSources; j++) {
                    m_laplaceTwinIntegrators[i,j] = new TwinApproxLaplaceIntegrator2(
                        m_laplaceIntegrators[i],
                        m_laplaceIntegrators[j]);
                    // The fade time constant is set on each twin here; the single integrators are
                    // constructed without one.
                    m_laplaceTwinIntegrators[i,j].FadeTimeConstant = fadeTimeConstant;
				}
            }
        }

        internal ApproxExpData2 ApproxExpData {
            get {
                return m_approxExpData;
            }
        }

		/// <summary>
		/// sourceSamples must hold at least NumSources values. Sample j goes to integrator j, and
		/// any extra values are ignored. The time bookkeeping is updated before the integrators are
		/// fed.
		/// </summary>
		internal void Input(double time, double[] sourceSamples) {
            m_timeLastInput = time;
            double dt = m_deltaTimer.delta(time);
            m_sumDeltaTime += dt;

			for (int i = NumSources, j = 0; j < i; j++) {
                m_laplaceIntegrators[j].Input(time, sourceSamples[j]);
            }
        }

        /// <summary>
        /// columnMap[k] gives the source index in src whose state output source k takes, or null
        /// for none. For example, a map of {1, null} copies src's source 1 into source 0 and wipes
        /// source 1 using the copied time and delta sum. Every map entry is read, so the map must
        /// not be longer than NumSources.
        /// </summary>
        internal void Pilfer(ApproximateLaplaceIntegralSet2 src, int?[] columnMap) {
            m_timeLastInput = src.m_timeLastInput;
            m_deltaTimer.Set(src.m_deltaTimer);
            m_sumDeltaTime = src.m_sumDeltaTime;

            // These are read after the copy above, so wipes use src's clock rather than this set's
            // old one.
            double timeLastInput = this.m_timeLastInput;
            double sumDeltaTime  = this.m_sumDeltaTime;
            // The decay-decay integrator is never constructed in this class, so there is only
            // one to copy if it ever is.
            if (src.m_decayDecayIntegrator != null)
                ApproxDecayDecayIntegrator.CopyState(
                    src.m_decayDecayIntegrator,
                    this.m_decayDecayIntegrator);

            /* For each destination source, if there's a corresponding source,
             * copy it. 
             */
            for (int sourceIndexOut = 0; sourceIndexOut < columnMap.Length; sourceIndexOut++) {
                int? sourceIndexIn = columnMap[sourceIndexOut];
                if (sourceIndexIn != null) {
                    int indexIn = (int)sourceIndexIn;
                    m_laplaceIntegrators[sourceIndexOut].CopyState(
                        src.m_laplaceIntegrators[indexIn]);
                } else {
                    m_laplaceIntegrators[sourceIndexOut].Wipe(
                        timeLastInput, sumDeltaTime);
                }
            }

            // Pairs follow the same rule: an output pair is copied from src's pair at the mapped
            // indices when both sources are mapped, and wiped otherwise. Only the diagonal and the
            // upper triangle are touched, matching what the constructor built.
            for (int sourceIndexOut1 = 0; sourceIndexOut1 < columnMap.Length; sourceIndexOut1++) {
                int? sourceIndexIn1 = columnMap[sourceIndexOut1];

				for (int sourceIndexOut2 = 0; sourceIndexOut2 < columnMap.Length; sourceIndexOut2++) {
                    int? sourceIndexIn2 = columnMap[sourceIndexOut2];

                    if (sourceIndexIn1 != null && sourceIndexIn2 != null) {
                        int indexIn1 = (int)sourceIndexIn1;
						int indexIn2 = (int)sourceIndexIn2;
						
                        if (sourceIndexOut2 >= sourceIndexOut1) {
                            // Upper diagonal or diagonal
                            TwinApproxLaplaceIntegrator2.CopyState(
                                src.m_laplaceTwinIntegrators[indexIn1,indexIn2],
                                this.m_laplaceTwinIntegrators[sourceIndexOut1,sourceIndexOut2]);
                        }
                    } else {
                        if (sourceIndexOut2 >= sourceIndexOut1) {
                        m_laplaceTwinIntegrators[sourceIndexOut1,sourceIndexOut2].Wipe(
                                timeLastInput, sumDeltaTime);
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Adapts the twin integrator of the pair (m_indexSource1, m_indexSource2) to the
		/// one-argument ITauEvaluator2 interface. The constructor makes one for every ordered pair,
		/// and each call looks up the twin again through the owner.
		/// </summary>
		private class IntExpWrapper : ITauEvaluator2 {
			private readonly ApproximateLaplaceIntegralSet2 m_owner;
			private readonly int m_indexSource1;
			private readonly int m_indexSource2;

			internal IntExpWrapper(
				ApproximateLaplaceIntegralSet2 owner,
				int indexSource1,int indexSource2) {
				m_owner       = owner;
                m_indexSource1 = indexSource1;
                m_indexSource2 = indexSource2;
            }

            /// <summary>
            /// Evaluates the twin integrator with the first tau infinite, which is a reciprocal
            /// time constant of zero, together with ooTau for the second.
            /// </summary>
            public ExponentialValue Evaluate(double ooTau) {
				ITwinTauEvaluator2 integrator =
					m_owner.GetExpSqIntegrator(m_indexSource1,m_indexSource2);
				return integrator.Evaluate(
					0.0,ooTau);
			}
        }

		internal ApproximateLaplaceIntegrator2 GetExpIntegrator(int indexSource) {
			return m_laplaceIntegrators[indexSource];
		}

		/// <summary>
		/// Returns the twin exactly as stored, so indexSource1 must not exceed indexSource2 to
		/// reach a built entry.
		/// </summary>
		internal TwinApproxLaplaceIntegrator2 GetExpSqIntegrator(int indexSource1,int indexSource2) {
			return m_laplaceTwinIntegrators[indexSource1,indexSource2];
		}

		public IExpSumEvaluator GetExpSum(int indexTau, int indexSource) {
			return null;
		}

		public IExpSqSumEvaluator GetExpSqSum(int indexTau1, int indexTau2, int indexSource1, int indexSource2) {
			return null;
		}

		public ITauEvaluator GetDecayIntegral(int indexTau, int indexSource) {
			return null;
		}

		public ITwinTauEvaluator GetDecayConvoIntegral(int indexTau1, int indexTau2, int indexSource) {
			return null;
		}

		public ITwinTauEvaluator GetDecayDecayIntegral(int indexTau1, int indexTau2) {
			return null;
		}
	}
}
