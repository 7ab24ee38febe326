/*
 * Wraps the integrators of an ApproximateLaplaceIntegralSet in evaluators tied to particular time
 * constants, one per exponential mode or pair of modes and per source or pair of sources. The
 * constructor builds every wrapper once. SetTimeConstants later retunes them in place, Update
 * feeds each one the matching columns of a source history, Reset and CopyState act on all of them,
 * and the Get methods hand out single wrappers as ITauEvaluator or ITwinTauEvaluator. Every loop
 * runs over ExpSize and NumSources, so the arrays passed in must match those sizes.
 */
using System;
namespace GaltaVan.LabAssistant.Util.Dynamics {
    internal class SelectLaplaceIntegralSet: ILaplaceIntegralSet {
        private readonly ApproximateLaplaceIntegralSet m_approxLaplaceIntegralSet;
        /// <summary>
        /// Passed unchanged to every wrapper built in the constructor.
        /// </summary>
        internal readonly bool Subscribe;

        internal readonly int ExpSize;
        /// <summary>
        /// Layouts: m_expSums[tau][source], m_intExpSums[tau][s1, s2], m_expSqSums[tau1, tau2][s1,
        /// s2], m_decayIntegrals[tau][source], m_decayConvoIntegrals[tau1, tau2][source] and
        /// m_decayDecayIntegrals[tau1, tau2].
        /// </summary>
        private readonly SelectExpConvolutor[][] m_expSums;
        private readonly SelectIntExpIntegrator[][,] m_intExpSums;
        private readonly SelectTwinExpIntegrator[,][,] m_expSqSums;
        private readonly SelectDecayIntegrator[][] m_decayIntegrals;
        private readonly SelectDecayConvoIntegrator[,][] m_decayConvoIntegrals;
        private readonly SelectDecayDecayIntegrator[,] m_decayDecayIntegrals;

        /// <summary>
        /// The diagonal currently in use, held in its own array so that changes to the caller's
        /// array do not reach it.
        /// </summary>
        private readonly double[] m_activeExpDiag;

        /// <summary>
        /// Allocates, per pair of modes, nSource + nSource² + 1 wrappers, and, per mode, 2·nSource
        /// + nSource² wrappers. With 2 modes and 3 sources that is 4·13 + 2·15 = 82.
        /// </summary>
        internal SelectLaplaceIntegralSet(ApproximateLaplaceIntegralSet approxLaplaceIntegralSet, double[] expDiag, bool subscribe) {
            m_approxLaplaceIntegralSet = approxLaplaceIntegralSet;
            Subscribe = subscribe;
            ExpSize = expDiag.Length;
            int nExp = expDiag.Length;
            int nSource = approxLaplaceIntegralSet.NumSources;
            ApproximateLaplaceIntegralSet als = approxLaplaceIntegralSet;

            m_expSqSums = new SelectTwinExpIntegrator[nExp, nExp][,];
            m_intExpSums = new SelectIntExpIntegrator[nExp][,];
            m_expSums = new SelectExpConvolutor[nExp][];
            m_decayIntegrals = new SelectDecayIntegrator[nExp][];
            m_decayConvoIntegrals = new SelectDecayConvoIntegrator[nExp, nExp][];
            m_decayDecayIntegrals = new SelectDecayDecayIntegrator[nExp, nExp];

            for (int iTau = 0; iTau < nExp; iTau++) {
                // A diagonal entry of -0.25 gives a time constant of 4. A zero entry gives an
                // infinite value instead of an exception.
                double negTau = -1 / expDiag[iTau];
                for (int i2Tau = 0; i2Tau < nExp; i2Tau++) {
                    double neg2Tau = -1 / expDiag[i2Tau];
                    SelectTwinExpIntegrator[,] curExpSqSum = new SelectTwinExpIntegrator[nSource, nSource];
                    SelectDecayConvoIntegrator[] curDecayConvoSum = new SelectDecayConvoIntegrator[nSource];
                    for (int iSource = 0; iSource < nSource; iSource++) {
                        curDecayConvoSum[iSource] =
                            new SelectDecayConvoIntegrator(als.GetDecayConvoIntegrator(iSource), negTau, neg2Tau, subscribe);
                        for (int i2Source = 0; i2Source < nSource; i2Source++) {
                            // Only the pair with the lower source index first is fetched from als,
                            // so (0,1) and (1,0) share one underlying integrator; switched tells
                            // the wrapper that the order is reversed.
                            bool switched = i2Source < iSource;
                            TwinApproxLaplaceIntegrator al;
                            if (i2Source < iSource) {
                                al = als.GetExpSqIntegrator(i2Source, iSource);
                            } else {
                                al = als.GetExpSqIntegrator(iSource, i2Source);
                            }
                            curExpSqSum[iSource, i2Source] = new SelectTwinExpIntegrator(al, switched, negTau, neg2Tau, subscribe);
                        }
                    }
                    m_decayConvoIntegrals[iTau, i2Tau] = curDecayConvoSum;
                    m_expSqSums[iTau, i2Tau] = curExpSqSum;
                    m_decayDecayIntegrals[iTau, i2Tau] = new SelectDecayDecayIntegrator(als.GetDecayDecayIntegrator(), negTau, neg2Tau
                        , subscribe);
                }
                SelectExpConvolutor[] curExpSums = new SelectExpConvolutor[nSource];
                SelectDecayIntegrator[] curDecayIntegrals = new SelectDecayIntegrator[nSource];
                SelectIntExpIntegrator[,] curIntExpSums = new SelectIntExpIntegrator[nSource, nSource];
                for (int iSource = 0; iSource < nSource; iSource++) {
                    curExpSums[iSource] = new SelectExpConvolutor(als.GetExpIntegrator(iSource), negTau, subscribe);
                    curDecayIntegrals[iSource] = new SelectDecayIntegrator(als.GetDecayIntegrator(iSource), negTau, subscribe);
                    for (int i2Source = 0; i2Source < nSource; i2Source++)
                        curIntExpSums[iSource, i2Source] =
                            new SelectIntExpIntegrator(als.GetIntExpIntegrator(iSource, i2Source), negTau, subscribe);
                }
                m_expSums[iTau] = curExpSums;
                m_decayIntegrals[iTau] = curDecayIntegrals;
                m_intExpSums[iTau] = curIntExpSums;
            }

            m_activeExpDiag = (double[])expDiag.Clone();
        }

        internal int NumSources {
            get {
                return m_approxLaplaceIntegralSet.NumSources;
            }
        }
        /// <summary>
        /// Retunes the same wrappers, in the same order as the constructor, without allocating
        /// anything. expDiag needs at least ExpSize entries. Twin wrappers get both time constants,
        /// single ones get theirs through TimeConstant.
        /// </summary>
        internal void SetTimeConstants(double[] expDiag) {
            int nSource = NumSources;
            int nExp = ExpSize;
            for (int iTau = 0; iTau < nExp; iTau++) {
                double negTau = -1 / expDiag[iTau];
                for (int i2Tau = 0; i2Tau < nExp; i2Tau++) {
                    double neg2Tau = -1 / expDiag[i2Tau];
                    SelectTwinExpIntegrator[,] curExpSqSum = m_expSqSums[iTau, i2Tau];
                    SelectDecayConvoIntegrator[] curDecayConvoSum = m_decayConvoIntegrals[iTau, i2Tau];
                    for (int iSource = 0; iSource < nSource; iSource++) {
                        curDecayConvoSum[iSource].SetTimeConstants(negTau, neg2Tau);
                        for (int i2Source = 0; i2Source < nSource; i2Source++) {
                            curExpSqSum[iSource, i2Source].SetTimeConstants(negTau, neg2Tau);
                        }
                    }
                    m_decayDecayIntegrals[iTau, i2Tau].SetTimeConstants(negTau, neg2Tau);
                }
                SelectExpConvolutor[] curExpSums = m_expSums[iTau];
                SelectDecayIntegrator[] curDecayIntegrals = m_decayIntegrals[iTau];
                SelectIntExpIntegrator[,] curIntExpSums = m_intExpSums[iTau];
                for (int iSource = 0; iSource < nSource; iSource++) {
                    curExpSums[iSource].TimeConstant = negTau;
                    curDecayIntegrals[iSource].TimeConstant = negTau;
                    for (int i2Source = 0; i2Source < nSource; i2Source++)
                        curIntExpSums[iSource, i2Source].TimeConstant = negTau;
                }
            }
            // Records the new diagonal, copying only ExpSize entries.
            Array.Copy(expDiag, m_activeExpDiag, m_activeExpDiag.Length);
        }

        internal double[] ActiveExpDiag { 
            get { 
                // Returns a copy so that callers cannot change the stored diagonal.
                return (double[])m_activeExpDiag.Clone(); 
            } 
        }

        /// <summary>
        /// src must have the same ExpSize and NumSources. State is copied wrapper by wrapper, and
        /// this set keeps its own wrapper instances.
        /// </summary>
        internal void CopyState(SelectLaplaceIntegralSet src) {
            int nExp = ExpSize;
            int nSource = NumSources;
            for (int iTau = 0; iTau < nExp; iTau++) {
                for (int i2Tau = 0; i2Tau < nExp; i2Tau++) {
                    for (int iSource = 0; iSource < nSource; iSource++) {
                        SelectDecayConvoIntegrator.CopyState(src.m_decayConvoIntegrals[iTau, i2Tau][iSource], 
                                                             m_decayConvoIntegrals[iTau, i2Tau][iSource]);
                        for (int i2Source = 0; i2Source < nSource; i2Source++) {
                            SelectTwinExpIntegrator.CopyState(src.m_expSqSums[iTau, i2Tau][iSource, i2Source],
                                                              m_expSqSums[iTau, i2Tau][iSource, i2Source]);
                        }
                    }
                    SelectDecayDecayIntegrator.CopyState(src.m_decayDecayIntegrals[iTau, i2Tau], m_decayDecayIntegrals[iTau, i2Tau]);
                }
                for (int iSource = 0; iSource < nSource; iSource++) {
                    SelectExpConvolutor.CopyState(src.m_expSums[iTau][iSource], m_expSums[iTau][iSource]);
                    SelectDecayIntegrator.CopyState(src.m_decayIntegrals[iTau][iSource], m_decayIntegrals[iTau][iSource]);
                    for (int i2Source = 0; i2Source < nSource; i2Source++)
                        SelectIntExpIntegrator.CopyState(src.m_intExpSums[iTau][iSource, i2Source], m_intExpSums[iTau][iSource, i2Source]);
                }
            }
        }

        internal void Reset() {
            int nExp = ExpSize;
            int nSource = NumSources;
            for (int iTau = 0; iTau < nExp; iTau++) {
                for (int i2Tau = 0; i2Tau < nExp; i2Tau++) {
                    for (int iSource = 0; iSource < nSource; iSource++) {
                        m_decayConvoIntegrals[iTau, i2Tau][iSource].Reset();
                        for (int i2Source = 0; i2Source < nSource; i2Source++) {
                            m_expSqSums[iTau, i2Tau][iSource, i2Source].Reset();
                        }
                    }
                    m_decayDecayIntegrals[iTau, i2Tau].Reset();
                }
                for (int iSource = 0; iSource < nSource; iSource++) {
                    m_expSums[iTau][iSource].Reset();
                    m_decayIntegrals[iTau][iSource].Reset();
                    for (int i2Source = 0; i2Source < nSource; i2Source++)
                        m_intExpSums[iTau][iSource, i2Source].Reset();
                }
            }
        }

        /// <summary>
        /// Each wrapper receives the history columns of its source or sources, while the
        /// decay-decay wrappers receive column 0 only. The history therefore needs at least
        /// NumSources columns.
        /// </summary>
        internal void Update(MultiColumnFullHistory sourceHistory) {
            int nExp = ExpSize;
            int nSource = NumSources;
            for (int iTau = 0; iTau < nExp; iTau++) {
                for (int i2Tau = 0; i2Tau < nExp; i2Tau++) {
                    for (int iSource = 0; iSource < nSource; iSource++) {
                        m_decayConvoIntegrals[iTau, i2Tau][iSource].Update(sourceHistory[iSource]);
                        for (int i2Source = 0; i2Source < nSource; i2Source++) {
                            m_expSqSums[iTau, i2Tau][iSource, i2Source].Update(sourceHistory[iSource], sourceHistory[i2Source]);
                        }
                    }
                    m_decayDecayIntegrals[iTau, i2Tau].Update(sourceHistory[0]);
                }
                for (int iSource = 0; iSource < nSource; iSource++) {
                    m_expSums[iTau][iSource].Update(sourceHistory[iSource]);
                    m_decayIntegrals[iTau][iSource].Update(sourceHistory[iSource]);
                    for (int i2Source = 0; i2Source < nSource; i2Source++) {
                        m_intExpSums[iTau][iSource, i2Source].Update(sourceHistory[iSource], sourceHistory[i2Source]);
                    }
                }
            }
        }

        /// <summary>
        /// The getters return the stored wrapper itself, indexed as in the layouts above.
        /// </summary>
        public ITauEvaluator GetExpSum(int indexTau, int indexSource) {
            return m_expSums[indexTau][indexSource];
        }

        public ITauEvaluator GetIntExpSum(int indexTau, int indexSource1, int indexSource2) {
            return m_intExpSums[indexTau][indexSource1, indexSource2];
        }

        public ITwinTauEvaluator GetExpSqSum(int indexTau1, int indexTau2, int indexSource1, int indexSource2) {
            return m_expSqSums[indexTau1, indexTau2][indexSource1, indexSource2];
        }

        public ITauEvaluator GetDecayIntegral(int indexTau, int indexSource) {
            return m_decayIntegrals[indexTau][indexSource];
        }

        public ITwinTauEvaluator GetDecayConvoIntegral(int indexTau1, int indexTau2, int indexSource) {
            return m_decayConvoIntegrals[indexTau1, indexTau2][indexSource];
        }

        public ITwinTauEvaluator GetDecayDecayIntegral(int indexTau1, int indexTau2) {
            return m_decayDecayIntegrals[indexTau1, indexTau2];
        }
    }
}
