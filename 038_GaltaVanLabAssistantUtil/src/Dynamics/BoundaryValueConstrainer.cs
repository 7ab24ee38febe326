/*
 * Wraps an ILagrangianProvider so that extra parameters, appended after the source's own, add
 * boundary equations to every equation set it returns. ConstrainBoundaryValues evaluates the
 * source once at guess and takes the states to constrain either from the caller or from a symbolic
 * elimination over the nonzero pattern of E. BuildConstrainer turns each of those states into a
 * unit row plus a per-parameter delta Lagrangian. CompiledConstrainer strips the extra parameters
 * before each call to the source and stacks the rows, scaled by the parameter values, under E and
 * F. The static helpers move parameter and step vectors between the two layouts.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using GaltaVan.Util;
using System.Collections;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
    /// <summary>
    /// A class that can produce 
    /// ILagrangianProvider providing the same equation set
    /// as another ILagrangianProvider, 
    /// but with additional parameters that determine
    /// additional state boundary constraints.
    /// Used to constrain otherwise non-constrained states. 
    /// These constraints hold whenever a state is zero. 
    /// </summary>
    internal class BoundaryValueConstrainer
    {
        // Not used:
        private class BoolMatrix
        {
            private bool[,] m_entries;
            internal BoolMatrix(bool[,] entries)
            {
                m_entries = entries;
            }
        }

        /// <summary>
        /// Boolean pattern of the matrix's nonzero entries, indexed [row, column].
        /// </summary>
        private static bool[,] GetNonZeroes(SimpleSparseMatrix matrix)
        {
            bool[,] nonZeroes = new bool[matrix.Height, matrix.Width];
            for (int y = 0; y < matrix.Height; y++)
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    nonZeroes[y, x] = matrix[y, x] != 0;
                }
            }
            return nonZeroes;
        }

        /// <summary>
        /// Vertical concatenation: op1's rows followed by op2's. Both must have the same width, or
        /// an ArgumentException is thrown.
        /// </summary>
        private static bool[,] Stack(bool[,] op1, bool[,] op2)
        {
            int op1Height = op1.GetLength(0);
            int op1Width = op1.GetLength(1);
            int op2Height = op2.GetLength(0);
            int op2Width = op2.GetLength(1);
            
            if (op1Width != op2Width)
                throw new ArgumentException("Size mismatch");
           
            bool[,] ret = new bool[op1Height + op2Height, op1Width];

            for (int y = 0; y < op1Height; y++)
            {
                for (int x = 0; x < op1Width; x++)
                {
                    ret[y, x] = op1[y, x];
                }
            }
            for (int y = 0; y < op2Height; y++)
            {
                for (int x = 0; x < op1Width; x++)
                {
                    ret[y + op1Height, x] = op2[y, x];
                }
            }
            return ret;
        }

        // Converted from matlab function
        private static int[] EnumerateUnConstrainedStates(LinDiffEquationSet eqSet)
        {
            // Finds the states that the rows of E[0] and E[1] don't pin down, by symbolic
            // elimination on their nonzero pattern. Each state in turn takes the first row still
            // touching it as its pivot; the state is cleared from the other rows, which inherit
            // the pivot's later columns. The pivot row is then emptied, so no row serves twice.
            // Example: a single row touching states 0 and 1 is used up by state 0, so state 1 is
            // returned; rows {0} and {1} return nothing.
            SimpleSparseMatrix[] E, F; int N, R;
            int stateDim = eqSet.NumStates;

            E = eqSet.E;
            F = eqSet.F;
            N = stateDim;
            R = eqSet.NumSources;

            bool[,] G = GetNonZeroes(SimpleSparseMatrix.Stack(E[0], E[1]));
            
            List<int> indexUnConstrainedStates = new List<int>();

            for (int stateNo = 0; stateNo < N; stateNo++)
            {
                // Search for a row in G with nonzero element
                int rowIndex = -1;
                for (int r = 0; r < G.GetLength(0); r++)
                {
                    if (G[r, stateNo])
                    {
                        rowIndex = r;
                        break;
                    }
                }

                if (rowIndex < 0)
                {
                    // All rows zero for this state - state unconstrained
                    indexUnConstrainedStates.Add(stateNo);

                    // Add a row with just this state as nonzero
                    bool[,] newRow = new bool[1, N];
                    newRow[0, stateNo] = true;
                    // The appended unit row acts as this state's pivot and is emptied below like
                    // any other pivot.
                    G = Stack(G, newRow);
                    rowIndex = G.GetLength(0) - 1;
                }

                // Eliminate this state in all other rows
                for (int row = 0; row < G.GetLength(0); row++)
                {
                    if (row != rowIndex)
                    {
                        G[row, stateNo] = false;
                        // OR-ing the pivot's later columns records fill-in: a row that shared this
                        // state now touches every later state the pivot touched.
                        for (int i = stateNo + 1; i < N; i++)
                        {
                            G[row, i] |= G[rowIndex, i];
                        }
                    }
                }
                for (int i = 0; i < N; i++)
                    G[rowIndex, i] = false;
            }
            return indexUnConstrainedStates.ToArray();
        }

        // Converted from matlab function
        // Special case of all the intervals being length 1 
        private static CompiledConstrainer BuildConstrainer(ILagrangianProvider sourceProvider,
            bool[] tauNegVec, 
            int numSources, 
            int numSourceParameters, 
            int[] indexAdditionalStateConstraints)
        {
            // Builds one added equation per state in indexAdditionalStateConstraints. Row r gets a
            // 1 at that state's column in the E rows. In the delta Lagrangian of constraint
            // parameter r, the same row gets a 1 in F column indexBoundaryValue (0). Every other
            // parameter gets a zero row in that place, so all delta Lagrangians have the same row
            // counts as add_E and add_F and add up row by row.
            int stateDim = tauNegVec.Length;
            int indexBoundaryValue = 0;

            int parCNew = indexAdditionalStateConstraints.Length;

            SimpleSparseMatrix[] add_E = new SimpleSparseMatrix[2];
            SimpleSparseMatrix[] add_F = new SimpleSparseMatrix[2];
            SimpleSparseMatrix[][] add_e_e = new SimpleSparseMatrix[parCNew][];
            SimpleSparseMatrix[][] add_e_f = new SimpleSparseMatrix[parCNew][];
            for (int i = 0; i < parCNew; i++)
            {
                add_e_e[i] = new SimpleSparseMatrix[2];
                add_e_f[i] = new SimpleSparseMatrix[2];
                for (int k = 0; k < 2; k++)
                {
                    add_e_e[i][k] = SimpleSparseMatrix.CreateZero(0, stateDim);
                    add_e_f[i][k] = SimpleSparseMatrix.CreateZero(0, numSources);
                }
            }
            add_E[0] = new SimpleSparseMatrix(0, stateDim);
            add_E[1] = new SimpleSparseMatrix(0, stateDim);
            add_F[0] = new SimpleSparseMatrix(0, numSources);
            add_F[1] = new SimpleSparseMatrix(0, numSources);
            
            for (int r = 0; r < indexAdditionalStateConstraints.Length; r++)
            {
                int varNo = indexAdditionalStateConstraints[r];

                int rr;
                // States whose entry in A is negative go into the second half (index 1) of E and
                // F; all other states go into the first half.
                if (tauNegVec[varNo])
                {
                    rr = 1;
                }
                else
                {
                    rr = 0;
                }

                double[] line_add_E = new double[stateDim];
                // The unit entry is written at column varNo, so each added row constrains its
                // own state.
                line_add_E[varNo] = 1;

                double[] line_add_F = new double[numSources];

                double[] line_add_e_e = new double[stateDim];

                double[] line_add_e_f = new double[numSources];
                line_add_e_f[indexBoundaryValue] = 1;

                double[] line_add_e_e0 = new double[stateDim];
                double[] line_add_e_f0 = new double[numSources];

                add_E[rr] = AppendEq(add_E[rr], line_add_E);
                add_F[rr] = AppendEq(add_F[rr], line_add_F);

                for (int ind_n_e = 0; ind_n_e < parCNew; ind_n_e++)
                {
                    double[] lineTmp_add_e_e = (ind_n_e == r) ? line_add_e_e : line_add_e_e0;
                    double[] lineTmp_add_e_f = (ind_n_e == r) ? line_add_e_f : line_add_e_f0;
                    add_e_e[ind_n_e][rr] = AppendEq(add_e_e[ind_n_e][rr], lineTmp_add_e_e);
                    add_e_f[ind_n_e][rr] = AppendEq(add_e_f[ind_n_e][rr], lineTmp_add_e_f);
                }
            }

            // The merged parameter vector keeps the source parameters at 0..numSourceParameters-1
            // and puts constraint parameter i at numSourceParameters + i. Example: 3 source
            // parameters and 2 constrained states give constraint indices 3 and 4.
            int[] constrainedParIndices = new int[numSourceParameters];
            for (int i = 0; i < numSourceParameters; i++)
            {
                constrainedParIndices[i] = i;
            }

            int[] indexConstraintParameters = new int[parCNew];
            for (int i = 0; i < parCNew; i++)
            {
                indexConstraintParameters[i] = i + numSourceParameters;
            }


            int[] guaranteedLinearParameterIndices = sourceProvider.GuaranteedLinearParameterIndices;
            int[] indexLinearVariables;
            if (guaranteedLinearParameterIndices.Length > indexConstraintParameters.Length)
                indexLinearVariables = guaranteedLinearParameterIndices;
            else
                indexLinearVariables = indexConstraintParameters;


            // Its dE and dF carry the unit E rows and zero F rows that every equation set gets;
            // ApplyConstraints reads only these two parts.
            LinDeltaLagrangian stackLagrangian = new LinDeltaLagrangian(
                SimpleSparseMatrix.CreateZero(stateDim, numSources),
                SimpleSparseMatrix.CreateZero(0, stateDim),
                SimpleSparseMatrix.CreateZero(0, numSources),
                add_E,
                add_F);

            LinDeltaLagrangian[] dLdPar = new LinDeltaLagrangian[indexAdditionalStateConstraints.Length];
            for (int i = 0; i < dLdPar.Length; i++)
            {
                // Per-parameter part with only dE and dF set; ApplyConstraints scales it by that
                // parameter's value.
                dLdPar[i] = new LinDeltaLagrangian(null, null, null, add_e_e[i], add_e_f[i]);
            }


            CompiledConstrainer provider = null;


            provider = new CompiledConstrainer(
                sourceProvider,
                constrainedParIndices,
                indexConstraintParameters, 
                stackLagrangian, 
                dLdPar, 
                indexLinearVariables);
            return provider;
        }

        /// <summary>
        /// Marks each state whose entry in A is negative.
        /// </summary>
        private static bool[] GetTauNegVec(LinDiffEquationSet eqSet)
        {
            int stateDim = eqSet.NumStates;
            bool[] tauVec = new bool[stateDim];
            for (int i = 0; i < stateDim; i++)
            {
                tauVec[i] = eqSet.A[i] < 0;
            }

            return tauVec;
        }

        // Converted from matlab function
        // Special case of all intervals being 1 long
        public static ILagrangianProvider ConstrainBoundaryValues(
            ILagrangianProvider sourceProvider,
            double[] guess,
             int[] indexAdditionalStateConstraints
            )
        {
            // The equation set at guess is evaluated once, only to read its sizes and A signs, and
            // the returned provider keeps that layout for all later parameters. guess.Length fixes
            // how many leading parameters belong to the source provider.
            LinDiffEquationSet eqSet = sourceProvider.GetEquationSet(guess);

            bool[] tauNegVec = GetTauNegVec(eqSet);

            CompiledConstrainer newProvider = BuildConstrainer(sourceProvider, tauNegVec, eqSet.NumSources, guess.Length, indexAdditionalStateConstraints);
            return newProvider;
        }

        public static ILagrangianProvider ConstrainBoundaryValues(
            ILagrangianProvider sourceProvider,
            double[] guess)
        {
            // The states to constrain are the ones EnumerateUnConstrainedStates finds in E at
            // guess.
            LinDiffEquationSet eqSet = sourceProvider.GetEquationSet(guess);

            int[] indexUnConstrainedStates = EnumerateUnConstrainedStates(eqSet);
            return ConstrainBoundaryValues(sourceProvider, guess, indexUnConstrainedStates);
        }


        // Converted from matlab function
        private static SimpleSparseMatrix AppendEq(SimpleSparseMatrix op1, double[] op2)
        {
            // Appends op2 as one new bottom row.
            SimpleSparseMatrix op2m = SimpleSparseMatrix.CreateRowVec(op2);
            return SimpleSparseMatrix.Stack(op1, op2m);
        }

        // If using an unwrapper, the UnWrap must store the result in the passed array.
        // That total parameter set can be very large, causing a huge number 
        // of large array allocations during parameter wrangling. 

        private class CompiledConstrainer: ILagrangianProvider, ILinDiffEquationSetProvider
        {
            /// <summary>
            /// Presents the source provider with the constraint parameters appended. Each call
            /// strips those parameters before reaching the source provider, and for equation sets
            /// and Lagrangians it stacks the added rows under the source's E and F.
            /// </summary>
            private readonly ILagrangianProvider m_sourceProvider;
            private readonly int[] m_sourceParameterIndices;
            private readonly int[] m_constraintParameterIndices;

            private readonly LinDeltaLagrangian m_stackLagrangian;
            private readonly LinDeltaLagrangian[] m_dLdPar;
            private readonly int[] m_indexLinearVariables;
            /// <summary>
            /// Scratch array filled by UnWrap_tmp; the same instance goes to the source provider on
            /// every call, so its contents change with the next call.
            /// </summary>
            readonly double[] m_tmpParVec;

            internal CompiledConstrainer(
                ILagrangianProvider sourceProvider,
                int[] sourceParameterIndices,
                int[] constraintParameterIndices,
                LinDeltaLagrangian stackLagrangian,
                LinDeltaLagrangian[] dLdPar,
                int[] indexLinearVariables)
            {
                m_sourceProvider = sourceProvider;
                m_sourceParameterIndices = sourceParameterIndices;
                m_constraintParameterIndices = constraintParameterIndices;
                m_stackLagrangian = stackLagrangian;
                m_dLdPar = dLdPar;

                // Reports whichever list is longer: the source's guaranteed linear indices or the
                // constraint parameter indices.
                int[] guaranteedLinearParameterIndices = m_sourceProvider.GuaranteedLinearParameterIndices;
                if (guaranteedLinearParameterIndices.Length > m_constraintParameterIndices.Length)
                {
                    m_indexLinearVariables = guaranteedLinearParameterIndices;
                }
                else
                {
                    m_indexLinearVariables = m_constraintParameterIndices;
                }
                m_tmpParVec = new double[m_sourceParameterIndices.Length];
            }

            internal int NumAdditionalConstraints
            {
                get { return m_constraintParameterIndices.Length; }
            }

            /// <summary>
            /// Copies entry m_sourceParameterIndices[i] into destParameters[i]; destParameters
            /// needs at least that many entries.
            /// </summary>
            void UnWrap(double[] parameters, double[] destParameters)
            {
                for (int i = 0; i < m_sourceParameterIndices.Length; i++)
                {
                    destParameters[i] = parameters[m_sourceParameterIndices[i]];
                }
            }

            double[] UnWrap_tmp(double[] parameters)
            { 
                UnWrap(parameters, m_tmpParVec);
                return m_tmpParVec;
            }

            internal double[] UnWrap(double[] parameters)
            {
                double[] sourceParameters = new double[m_sourceParameterIndices.Length];
                UnWrap(parameters, sourceParameters);
                return sourceParameters;
            }

            /// <summary>
            /// Reverses UnWrap by writing each array back to its indices in a new vector of
            /// combined length. Throws if either length differs from the stored index counts.
            /// </summary>
            internal double[] MergeParameters(double[] sourceParameters, double[] constraintParameters)
            {
                if (sourceParameters.Length != m_sourceParameterIndices.Length)
                    throw new ArgumentException("sourceParameters");

                if (constraintParameters.Length != m_constraintParameterIndices.Length)
                    throw new ArgumentException("constraintParameters");

                double[] mergedParameters = new double[m_sourceParameterIndices.Length + m_constraintParameterIndices.Length];

                for (int i = 0; i < m_sourceParameterIndices.Length; i++)
                {
                    mergedParameters[m_sourceParameterIndices[i]] = sourceParameters[i];
                }
                for (int i = 0; i < m_constraintParameterIndices.Length; i++)
                {
                    mergedParameters[m_constraintParameterIndices[i]] = constraintParameters[i];
                }
                return mergedParameters;
            }

            /// <summary>
            /// Sums value * m_dLdPar[i] over the nonzero constraint parameters and skips the
            /// multiplication when a value is exactly 1. It then adds m_stackLagrangian and stacks
            /// the result under each half of E and F. Zero parameters contribute nothing, but a
            /// zero Lagrangian is still used when all of them are zero, so the row count does not
            /// depend on the parameter values.
            /// </summary>
            LinDiffEquationSet ApplyConstraints(LinDiffEquationSet eqSet, double[] rawParameters)
            {
                LinDeltaLagrangian totalLagrangian = null;
                for (int i = 0; i < m_constraintParameterIndices.Length; i++)
                {
                    double value = rawParameters[m_constraintParameterIndices[i]];
                    if (value != 0)
                    {
                        LinDeltaLagrangian unit_dLdPar = m_dLdPar[i];
                        LinDeltaLagrangian toAdd;
                        if (value == 1)
                            toAdd = unit_dLdPar;
                        else
                            toAdd = value * unit_dLdPar;

                        if (totalLagrangian == null)
                        {
                            totalLagrangian = toAdd;
                        }
                        else
                            totalLagrangian += toAdd;
                    }

                }

                if (totalLagrangian == null && m_dLdPar.Length > 0)
                    totalLagrangian = 0 * m_dLdPar[0];

                // If there are no constraint parameters, no rows are appended, so the equation set
                // keeps its source height instead of getting zero rows.
                if (totalLagrangian != null)
                {
                    SimpleSparseMatrix[] stackedE = new SimpleSparseMatrix[2];
                    SimpleSparseMatrix[] stackedF = new SimpleSparseMatrix[2];

                    for (int k = 0; k < 2; k++)
                    {
                        stackedE[k] = SimpleSparseMatrix.Stack(eqSet.E[k], m_stackLagrangian.dE[k] + totalLagrangian.dE[k]);
                        stackedF[k] = SimpleSparseMatrix.Stack(eqSet.F[k], m_stackLagrangian.dF[k] + totalLagrangian.dF[k]);
                    }


                    LinDiffEquationSet ret = new LinDiffEquationSet(eqSet.A, eqSet.B, stackedE, stackedF);
                    return ret;
                }
                else
                {
                    return new LinDiffEquationSet(eqSet.A, eqSet.B, eqSet.E, eqSet.F);
                }
            }

            public ILinDiffSourceAssembler SourceAssembler
            {
                get { return m_sourceProvider.SourceAssembler; }
            }

            /// <summary>
            /// Validity is judged by the source provider on the stripped parameters alone; the
            /// constraint parameters are not checked.
            /// </summary>
            public bool CheckValidity(double[] parameters)
            {
                double[] sourceParams = UnWrap_tmp(parameters);
                return m_sourceProvider.CheckValidity(sourceParams);
            }

            public LinDiffEquationSet GetEquationSet(double[] parameters)
            {
                double[] sourceParams = UnWrap_tmp(parameters);
                LinDiffEquationSet sourceEquationSet = m_sourceProvider.GetEquationSet(sourceParams);
                if (sourceEquationSet == null)
                    return null;
                LinDiffEquationSet equationSet = ApplyConstraints(sourceEquationSet, parameters);
                return equationSet;
            }

            /// <summary>
            /// The projection comes straight from the source provider; constraint parameters play
            /// no part in it.
            /// </summary>
            public LinDiffProjection GetProjection(LinearSystem term, double[] parameters)
            {
                double[] sourceParams = UnWrap_tmp(parameters);
                return m_sourceProvider.GetProjection(term, sourceParams);
            }

            public LinDiffLagrangian GetLagrangian(double[] parameters)
            {
                double[] sourceParams = UnWrap_tmp(parameters);
                LinDiffLagrangian sourceLagrangian = m_sourceProvider.GetLagrangian(sourceParams);
                // A null source Lagrangian is passed through; otherwise only its equation set gets
                // the added rows, and C, D and vInv are reused.
                if (sourceLagrangian == null)
                    return sourceLagrangian;
                LinDiffEquationSet equationSet = ApplyConstraints(sourceLagrangian.LinDiffEquationSet, parameters);

                return new LinDiffLagrangian(equationSet, sourceLagrangian.C, sourceLagrangian.D, sourceLagrangian.vInv);
            }

            public int[] GuaranteedLinearParameterIndices
            {
                // Returns a copy, so callers cannot change the stored array.
                get { return (int[])m_indexLinearVariables.Clone(); }
            }
        }

        /// <summary>
        /// Gives back the leading source parameters when the provider is a CompiledConstrainer, and
        /// the input unchanged otherwise.
        /// </summary>
        public static double[] StripConstraintParameters(ILinDiffEquationSetProvider eqSetProvider, double[] mergedParameters)
        {
            if (!(eqSetProvider is CompiledConstrainer))
                return mergedParameters;
            CompiledConstrainer cc = (CompiledConstrainer)eqSetProvider;
            return cc.UnWrap(mergedParameters);
        }

        /// <summary>
        /// Appends a zero for each constraint parameter; for any other provider the parameters come
        /// back unchanged.
        /// </summary>
        public static double[] ExtendGuess(ILinDiffEquationSetProvider eqSetProvider, double[] parameters)
        {
            if (!(eqSetProvider is CompiledConstrainer))
                return parameters;
            CompiledConstrainer cc = (CompiledConstrainer)eqSetProvider;
            double[] dummyConstraints = new double[cc.NumAdditionalConstraints];
            
            return cc.MergeParameters(parameters, dummyConstraints);
        }

        /// <summary>
        /// Same as ExtendGuess, except that each constraint parameter gets the fixed step 1e-6.
        /// </summary>
        public static double[] ExtendStepVec(ILinDiffEquationSetProvider eqSetProvider, double[] stepVec)
        {
            if (!(eqSetProvider is CompiledConstrainer))
                return stepVec;
            CompiledConstrainer cc = (CompiledConstrainer)eqSetProvider;
            double[] dummyConstraints = new double[cc.NumAdditionalConstraints];
            for (int i = 0; i < dummyConstraints.Length; i++)
            {
                dummyConstraints[i] = 1e-6;
            }

            return cc.MergeParameters(stepVec, dummyConstraints);
        }
    }
}
