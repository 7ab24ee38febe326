using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
    internal partial class EquationCompiler
    {
        partial class CompiledEquationSet
        {
            /// <summary>
            /// The time derivative of an equation over Y with constant coefficients: each
            /// coefficient moves to the slot of its term's derivative (a state's derivative slot,
            /// a source's derivative input); the identity term has none.
            /// </summary>
            private double[] Differentiate(double[] rawCoeffs, InitialYMap yMap)
            {
                double[] result = new double[m_numRawCoeffs];
                int indexIdentity = yMap.CoeffRawIndices[m_owner.Identity.Index];
                for (int iRaw = 0; iRaw < rawCoeffs.Length; iRaw++)
                {
                    double coeff = rawCoeffs[iRaw];
                    if (coeff == 0.0 || iRaw == indexIdentity)
                        continue;
                    int indexState = System.Array.IndexOf(yMap.StateRawIndices, iRaw);
                    int indexTerm = System.Array.IndexOf(yMap.CoeffRawIndices, iRaw);
                    int iRawDiff;
                    if (indexState >= 0)
                        iRawDiff = yMap.StateDiffRawIndices[indexState];
                    else if (indexTerm >= 0 && m_owner.m_termDerivativeHash.ContainsKey(indexTerm))
                        iRawDiff = yMap.CoeffRawIndices[m_owner.m_termDerivativeHash[indexTerm]];
                    else
                        throw new InternalErrorException("Term " + iRaw + " has no derivative");
                    result[iRawDiff] += coeff;
                }
                return result;
            }
        }
    }
}
