/*
 * Builds and drives a grid of integrator objects over an ApproximateLaplaceIntegralSet2: one
 * SelectExpConvolutor2 per (time constant, source) and one SelectTwinExpIntegrator2 per
 * (time-constant pair, source pair). Each object receives the negated diagonal entry as its
 * reciprocal time constant. SetTimeConstants, CopyState, Reset and Update all walk the same nested
 * loops over ExpSize and NumSources. The grid shape fixed at construction must therefore match
 * every later diagonal array, source copy or source history. GetExpSum and GetExpSqSum hand out
 * single grid entries through the evaluator interfaces.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
internal class SelectLaplaceIntegralSet2 : ILaplaceIntegralSet2 {
    readonly ApproximateLaplaceIntegralSet2 m_approxLaplaceIntegralSet;
    internal readonly bool Subscribe;
    internal readonly int ExpSize;

    SelectExpConvolutor2[][] m_expSums;
    /// <summary>
    /// Indexed as [tau1, tau2][source1, source2]; the inner arrays are NumSources by NumSources.
    /// </summary>
    SelectTwinExpIntegrator2[,][,] m_expSqSums;

    readonly double[] m_activeExpDiag;

    internal SelectLaplaceIntegralSet2(ApproximateLaplaceIntegralSet2 approxLaplaceIntegralSet,
                                       double[] expDiag, bool subscribe) {
        m_approxLaplaceIntegralSet = approxLaplaceIntegralSet;
        Subscribe = subscribe;
        ExpSize   = expDiag.Length;

        int numTimeConstants = expDiag.Length;
        int numSources       = approxLaplaceIntegralSet.NumSources;
        ApproximateLaplaceIntegralSet2 approxLI = approxLaplaceIntegralSet;
        m_expSqSums = new SelectTwinExpIntegrator2[numTimeConstants, numTimeConstants][,];
        m_expSums   = new SelectExpConvolutor2[numTimeConstants][];
        for (int i = 0; i < numTimeConstants; i++) {
            // Alpha is the negated diagonal entry, so a diagonal value of -0.5 gives alpha1 = 0.5.
            double alpha1 = -expDiag[i];
            double rc1    = 1.0/alpha1;
            for (int k = 0; k < numTimeConstants; k++) {
                double alpha2 = -expDiag[k];
                double rc2    = 1.0/alpha2;
                SelectTwinExpIntegrator2[,] CE = new SelectTwinExpIntegrator2[numSources, numSources];
                for (int p = 0; p < numSources; p++) {
                    for (int q = 0; q < numSources; q++) {
                        // The underlying set is queried only with the smaller source index first.
                        // For q < p the indices are reversed and the swapped flag passed on; for
                        // example, p = 2, q = 0 fetches GetExpSqIntegrator(0, 2) with swapped
                        // true.
                        bool swapped = (q < p);
                        TwinApproxLaplaceIntegrator2 ETEI;
                        if (swapped) {
                            ETEI = approxLI.GetExpSqIntegrator(q, p);
                        } else {
                            ETEI = approxLI.GetExpSqIntegrator(p, q);
                        }
                        CE[p, q] = new SelectTwinExpIntegrator2(
                            ETEI, swapped, alpha1, alpha2, subscribe);
                    }
                }
                m_expSqSums[i, k] = CE;
            }
            SelectExpConvolutor2[] EE = new SelectExpConvolutor2[numSources];
            for (int p = 0; p < numSources; p++) {
                EE[p] = new SelectExpConvolutor2(approxLI.GetExpIntegrator(p), alpha1, subscribe);
                for (int q = 0; q < numSources; q++) {
                    bool swapped = (q < p);
                    if (swapped) {
                        approxLI.GetExpSqIntegrator(q, p);
                    } else {
                        approxLI.GetExpSqIntegrator(p, q);
                    }
                }
            }
            m_expSums[i] = EE;
        }
        // Cloned so later changes to the caller's array do not alter the recorded active diagonal.
        m_activeExpDiag = (double[])expDiag.Clone();
    }

    internal int NumSources { get { return m_approxLaplaceIntegralSet.NumSources; } }

    /// <summary>
    /// Retunes the existing objects in place without resetting their accumulated state. expDiag
    /// must hold at least ExpSize entries.
    /// </summary>
    internal void SetTimeConstants(double[] expDiag) {
        int numTimeConstants = ExpSize;
        int numSources       = this.NumSources;
        for (int i = 0; i < numTimeConstants; i++) {
            double alpha1 = -expDiag[i];
            double rc1    = 1.0/alpha1;
            for (int k = 0; k < numTimeConstants; k++) {
                double alpha2 = -expDiag[k];
                double rc2    = 1.0/alpha2;
                SelectTwinExpIntegrator2[,] CE = m_expSqSums[i, k];
                for (int p = 0; p < numSources; p++) {
                    for (int q = 0; q < numSources; q++) {
                        CE[p, q].SetReciprocalTimeConstants(alpha1, alpha2);
                    }
                }
            }
            SelectExpConvolutor2[] EE = m_expSums[i];
            for (int p = 0; p < numSources; p++) {
                EE[p].ReciprocalTimeConstant = alpha1;
            }
        }
        // Copies exactly ExpSize entries, because m_activeExpDiag was sized from the
        // construction-time diagonal.
        Array.Copy(expDiag, m_activeExpDiag, m_activeExpDiag.Length);
    }

    /// <summary>
    /// Returns a copy, so callers cannot modify the stored diagonal.
    /// </summary>
    internal double[] ActiveExpDiag { get { return (double[])m_activeExpDiag.Clone(); } }

    /// <summary>
    /// Copies state entry by entry from src; src must have the same ExpSize and NumSources, or the
    /// indexing runs past its arrays.
    /// </summary>
    internal void CopyState(SelectLaplaceIntegralSet2 src) {
        int numTimeConstants = ExpSize;
        int numSources       = this.NumSources;
        for (int i = 0; i < numTimeConstants; i++) {
            for (int k = 0; k < numTimeConstants; k++) {
                SelectTwinExpIntegrator2[,] src_CE = src.m_expSqSums[i, k];
                SelectTwinExpIntegrator2[,] dst_CE = m_expSqSums    [i, k];
                for (int p = 0; p < numSources; p++) {
                    for (int q = 0; q < numSources; q++) {
                        SelectTwinExpIntegrator2.CopyState(src_CE[p, q], dst_CE[p, q]);
                    }
                }
            }
            SelectExpConvolutor2[] src_EE = src.m_expSums[i];
            SelectExpConvolutor2[] dst_EE = m_expSums    [i];
            for (int p = 0; p < numSources; p++) {
                SelectExpConvolutor2.CopyState(src_EE[p], dst_EE[p]);
            }
        }
    }

    /// <summary>
    /// Resets each convolutor and twin integrator but leaves their time constants unchanged.
    /// </summary>
    internal void Reset() {
        int numTimeConstants = ExpSize;
        int numSources       = this.NumSources;
        for (int i = 0; i < numTimeConstants; i++) {
            for (int k = 0; k < numTimeConstants; k++) {
                SelectTwinExpIntegrator2[,] dst_CE = m_expSqSums[i, k];
                for (int p = 0; p < numSources; p++) {
                    for (int q = 0; q < numSources; q++) {
                        dst_CE[p, q].Reset();
                    }
                }
            }
            SelectExpConvolutor2[] dst_EE = m_expSums[i];
            for (int p = 0; p < numSources; p++) {
                dst_EE[p].Reset();
            }
        }
    }

    /// <summary>
    /// sourceHistory is indexed by source. Each pair integrator receives both columns p and q,
    /// including the p == q case and both orders of each pair.
    /// </summary>
    internal void Update(MultiColumnFullHistory sourceHistory) {
        int numTimeConstants = ExpSize;
        int numSources       = this.NumSources;
        for (int i = 0; i < numTimeConstants; i++) {
            for (int k = 0; k < numTimeConstants; k++) {
                SelectTwinExpIntegrator2[,] dst_CE = m_expSqSums[i, k];
                for (int p = 0; p < numSources; p++) {
                    for (int q = 0; q < numSources; q++) {
                        dst_CE[p, q].Update(sourceHistory[p], sourceHistory[q]);
                    }
                }
            }
            SelectExpConvolutor2[] dst_EE = m_expSums[i];
            for (int p = 0; p < numSources; p++) {
                dst_EE[p].Update(sourceHistory[p]);
            }
        }
    }

    /// <summary>
    /// Argument order is time-constant index first, then source index, matching the grid layout.
    /// </summary>
    public IExpSumEvaluator GetExpSum(int indexTau, int indexSource) {
        return m_expSums[indexTau][indexSource];
    }

    public IExpSqSumEvaluator GetExpSqSum(int indexTau1, int indexTau2,
                                          int indexSource1, int indexSource2) {
        return m_expSqSums[indexTau1, indexTau2][indexSource1, indexSource2];
    }
}
}
