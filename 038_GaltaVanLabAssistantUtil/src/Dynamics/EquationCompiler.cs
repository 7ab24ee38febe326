/*
 * Compiles a set of linear differential and error equations, built through the
 * LinDiffSystemBuilder base, into an ILagrangianProvider. Compile first creates derivative terms
 * for every source term that has a nonzero coefficient under perturbed parameters. It then builds
 * an InitialYMap that lays out a raw coefficient vector of all terms followed by one derivative
 * slot per state, and hands both to CompiledEquationSet. For a given parameter vector,
 * CompiledEquationSet assembles the raw equations and initial-state constraints, caching them per
 * parameter vector. Massage passes them through a chain of matrix transformations, and the result
 * is assembled into a LinDiffLagrangian with diagonal state dynamics, input coupling, residual
 * matrices and a weighting matrix. Its source assembler collects input values per time point,
 * fills derivative inputs by finite differences against the previous assembly, and stores that
 * assembly on the shared CompiledEquationSet.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

#endregion

namespace GaltaVan.LabAssistant.Util.Dynamics
{
    internal partial class EquationCompiler : LinDiffSystemBuilder
    {

        /// <summary>
        /// Maps a term index to the index of the term created as its derivative. It is filled only
        /// by Differentiate, and the source assembler walks it in chains to reach second and higher
        /// derivatives.
        /// </summary>
        private Dictionary<int, int> m_termDerivativeHash = new Dictionary<int, int>();
        /// <summary>
        /// Reverse of m_termDerivativeHash: maps a derivative term index back to the term it was
        /// made from.
        /// </summary>
        private Dictionary<int, int> m_termIntegralHash = new Dictionary<int, int>();
        /// <summary>
        /// Marks source terms whose values are computed by finite differences rather than supplied
        /// by the caller; the source assembler rejects Input for these and does not require them in
        /// End.
        /// </summary>
        private Dictionary<int, bool> m_isCalculated = new Dictionary<int, bool>();
        /// <summary>
        /// Term indices of the source terms that have been differentiated, in the order
        /// Differentiate first reached them; each one starts a derivative chain in
        /// CompiledSourceAssembler.Differentiate.
        /// </summary>
        private List<int> m_differentiatedSourceTermIndices = new List<int>();
        
        internal EquationCompiler()
        {
        }

        /// <summary>
        /// Returns the handle of the derivative term of hTerm, creating it on the first request and
        /// reusing the cached one afterwards, so two calls with the same term give the same handle.
        /// For a state named x, a new state x' is allocated and tied to x by a state equation; for
        /// a source term, a new input x' is added and flagged as calculated. Differentiating x'
        /// again gives x'' in the same way.
        /// </summary>
        protected override HandleLinearTerm Differentiate(HandleLinearTerm hTerm)
        {
            // The identity term is a constant, so it has no derivative term and null is returned.
            if (object.ReferenceEquals(hTerm, Identity))
                return null;
            int indexTerm = hTerm.Index;
            // Only states and source terms can be differentiated; any other kind of term reaches
            // the InternalErrorException below.
            if (!m_termDerivativeHash.ContainsKey(indexTerm))
            {
                Term term = GetTerm(indexTerm);
                if (term is State)
                {
                    State state = (State)term;
                    // The new state is named by appending an apostrophe to the original state's
                    // name.
                    HandleLinearTerm hDiffState =
                        AllocateState(state.Name + "'");
                    // The registered provider ignores its parameters and always yields the new
                    // derivative state with coefficient 1.0, attached to the original state's
                    // equations.
                    AddStateEquation(state.Handle,
                        new LinearSystemProvider(
                        delegate(double[] parameters)
                        {
                            return 1.0 * hDiffState;
                        }));
                    // Both maps are filled together, so a derivative can be traced forwards from
                    // its term and backwards to it.
                    m_termDerivativeHash.Add(indexTerm, hDiffState.Index);
                    m_termIntegralHash.Add(hDiffState.Index, indexTerm);
                }
                else if (term is SourceTerm)
                {
                    SourceTerm sourceTerm = (SourceTerm)term;
                    // A differentiated source becomes an input term; its value is filled in by the
                    // source assembler, not by the caller.
                    HandleLinearTerm hDiffSourceTerm =
                        AddInput(sourceTerm.Name + "'");
                    m_termDerivativeHash.Add(indexTerm, hDiffSourceTerm.Index);
                    m_termIntegralHash.Add(hDiffSourceTerm.Index, indexTerm);
                    // Flagging it as calculated makes CompiledSourceAssembler.Input refuse it and
                    // lets AssertHaveAllInput accept its absence.
                    m_isCalculated.Add(hDiffSourceTerm.Index, true);
                    // Only the original source is recorded, not its derivative, so each entry is
                    // the head of one chain through m_termDerivativeHash.
                    m_differentiatedSourceTermIndices.Add(indexTerm);
                }
                else
                    throw new InternalErrorException("Didn't think of this");
            }
            // After the branch the derivative index is always in the map, whether it was just
            // added or was already there.
            int indexDiffTerm = m_termDerivativeHash[indexTerm];
            Term termDiff = GetTerm(indexDiffTerm);
            return termDiff.Handle;
        }

        #region Global initial y
        
        /// <summary>
        /// Describes the layout of the raw coefficient vector Y and how the compiled equations are
        /// grouped. Raw indices 0 to NumTerms - 1 are the builder's terms in order, and the indices
        /// after them hold one derivative slot per state.
        /// </summary>
        class InitialYMap
        {
            /// <summary>
            /// Total length of a raw coefficient row: the number of terms plus the number of
            /// states.
            /// </summary>
            internal int NumRawCoeffs;
            /// <summary>
            /// Maps a term index to its raw index; BuildYMapFromParameters fills it as the identity
            /// mapping.
            /// </summary>
            internal readonly int[] CoeffRawIndices;
            /// <summary>
            /// Raw index of each source term, in source order.
            /// </summary>
            internal readonly int[] SourceRawIndices;
            /// <summary>
            /// Raw index of each state term, in state order.
            /// </summary>
            internal readonly int[] StateRawIndices;
            /// <summary>
            /// Raw index of the derivative slot of each state, counted upward from NumTerms.
            /// </summary>
            internal readonly int[] StateDiffRawIndices;
            /// <summary>
            /// Number of equations each state's differential provider produced at the parameters
            /// used to build the map.
            /// </summary>
            internal readonly int[] DiffEquationCounts;
            /// <summary>
            /// Number of equations each raw error provider produced at those parameters.
            /// </summary>
            internal readonly int[] ErrorEquationCounts;
            /// <summary>
            /// Indices read by RetrieveRawEquations to choose which collected error equations get a
            /// differentiated copy appended.
            /// </summary>
            internal readonly int[] IndexDiffErrorEquations;
            /// <summary>
            /// Row indices of the raw equation set that BuildInitialEquationProjection routes to
            /// the erroneous projection; every other row goes to the exact projection.
            /// </summary>
            internal readonly int[] IndexOfficialErrorEqs;


            /// <summary>
            /// Stores the arrays as given, without copying them.
            /// </summary>
            internal InitialYMap(
                int numRawCoeffs,
                int[] coeffRawIndices,
                int[] sourceRawIndices,
                int[] stateRawIndices,
                int[] stateDiffRawIndices, 
                int[] diffEquationCounts,
                int[] errorEquationCounts,
                int[] indexDiffErrorEquations,
                int[] indexOfficialErrorEqs)
            {
                this.NumRawCoeffs = numRawCoeffs;
                this.CoeffRawIndices = coeffRawIndices;
                this.SourceRawIndices = sourceRawIndices;
                this.StateRawIndices = stateRawIndices;
                this.StateDiffRawIndices = stateDiffRawIndices;
                this.DiffEquationCounts = diffEquationCounts;
                this.ErrorEquationCounts = errorEquationCounts;
                this.IndexDiffErrorEquations = indexDiffErrorEquations;
                this.IndexOfficialErrorEqs = indexOfficialErrorEqs;
            }

        }

        /// <summary>
        /// Sets outUsage[i] to true for every coefficient index i at which the equation's
        /// coefficient is nonzero. Flags are only ever set and never cleared, so repeated calls
        /// accumulate. outUsage must be at least as long as the coefficient array.
        /// </summary>
        private void InvestigateRawCoeffUsage(LinearEquation eq, bool[] outUsage)
        {
            double[] Coeffs = eq.System.Coeffs;
            for (int iCoeff = 0; iCoeff < Coeffs.Length; iCoeff++)
                if (Coeffs[iCoeff] != 0.0)
                    outUsage[iCoeff] = true;
        }

        /// <summary>
        /// Accumulates usage over all equations of one state's differential providers, as
        /// concatenated by RetrieveEquations.
        /// </summary>
        private void InvestigateRawCoeffUsage(
            DiffEquationProvider diffEqProvider,
            double[] parameters, bool[] outUsage)
        {
            LinearEquation[] eqs = diffEqProvider.RetrieveEquations(parameters);
            for (int iEq = 0; iEq < eqs.Length; iEq++)
                InvestigateRawCoeffUsage(eqs[iEq], outUsage);
        }

        /// <summary>
        /// Same accumulation for the equations of one raw error provider at the given parameters.
        /// </summary>
        private void InvestigateRawCoeffUsage(
            EquationProvider errEqProvider,
            double[] parameters, bool[] outUsage)
        {
            LinearEquation[] eqs = errEqProvider(parameters);
            for (int iEq = 0; iEq < eqs.Length; iEq++)
                InvestigateRawCoeffUsage(eqs[iEq], outUsage);
        }

        /// <summary>
        /// Covers every state's differential equations and every raw error equation for a single
        /// parameter vector.
        /// </summary>
        private void InvestigateRawCoeffUsage(
            FullEquationProviderSet equationProviderSet,
            double[] parameters, bool[] outUsage)
        {
            foreach (DiffEquationProvider diffEqProvider in
                equationProviderSet.DiffEquationProviders)
                InvestigateRawCoeffUsage(diffEqProvider, parameters, outUsage);

            foreach (EquationProvider errEqProvider in
                equationProviderSet.RawErrorEquationProviders)
                InvestigateRawCoeffUsage(errEqProvider, parameters, outUsage);
        }

        /// <summary>
        /// Returns, per term index, whether any equation has a nonzero coefficient there for any of
        /// the parameter vectors produced by ParameterPerturbator from parameters and stepVec.
        /// Sampling several vectors catches coefficients that happen to vanish at the guess itself.
        /// The array length is NumTerms at the time of the call, before any derivative terms are
        /// added.
        /// </summary>
        private bool[] InvestigateRawCoeffUsage(
            FullEquationProviderSet equationProviderSet,
            double[] parameters, double[] stepVec)
        {
            bool[] result = new bool[NumTerms];   
            ParameterPerturbator e = new ParameterPerturbator(parameters, stepVec, 1.0);
            while (e.MoveNext())
                InvestigateRawCoeffUsage(
                    equationProviderSet, e.Current, result);
            return result;
        }

        /// <summary>
        /// Lays out the raw coefficient vector and groups the equations at one parameter vector.
        /// Terms keep their own indices and each state gets a derivative slot after them: with 5
        /// terms and 2 states the slots are 5 and 6, and NumRawCoeffs is 7. It then evaluates every
        /// differential and raw error provider once, to count their equations and to sort them by
        /// whether their ExpectedError is zero.
        /// </summary>
        private InitialYMap BuildYMapFromParameters(
            FullEquationProviderSet equationProviderSet,
            double[] parameters)
        {
            int numTerms = NumTerms;
            int[] arrCoeffIndices = new int[numTerms];
            for (int i = 0; i < numTerms; i++)
                arrCoeffIndices[i] = i;

            int numSourceTerms = NumSourceTerms;
            int[] arrSourceRawIndices = new int[numSourceTerms];
            // Source raw indices are the source terms' own term indices, because arrCoeffIndices
            // is the identity mapping.
            for (int i = 0; i < numSourceTerms; i++)
                arrSourceRawIndices[i] =
                    arrCoeffIndices[GetSourceTerm(i).Handle.Index];

            // Derivative slots start right after the last term index.
            int indexCounter = numTerms;

            int numStates = equationProviderSet.NumStates;
            int[] stateRawIndices = new int[numStates];
            int[] stateDiffRawIndices = new int[numStates];
            for (int i = 0; i < numStates; i++)
            {
                stateRawIndices[i] =
                    arrCoeffIndices[GetState(i).Handle.Index];
                stateDiffRawIndices[i] = indexCounter++;
            }
            // The counter now equals NumTerms plus NumStates, the length of every raw coefficient
            // row.
            int numDiffistinctCoeffs = indexCounter;

            // Running row offset over the differential equations of all states, taken in state
            // order.
            int indexCounter2 = 0;
            int[] diffEquationCounts = new int[numStates];
            int[] diffErrorEquationCounts = new int[numStates];
            List<int> indexDiffErrorEquations =
                new List<int>();
            for (int iState = 0; iState < numStates; iState++)
            {
                LinearEquation[] eqs =
                    equationProviderSet.DiffEquationProviders[iState].
                    RetrieveEquations(parameters);
                diffEquationCounts[iState] = eqs.Length;
                int numOffiicalErrorEqs = 0;
                for (int iEq = 0; iEq < eqs.Length; iEq++)
                {
                    LinearSystem eqSys = eqs[iEq].System;
                    // An ExpectedError of exactly zero classifies an equation as exact; any other
                    // value puts it into the index list at its running row offset.
                    bool isExact = eqSys.ExpectedError == 0.0f;
                    if (isExact)
                        numOffiicalErrorEqs++;
                    else
                    {
                        // For example, if state 0 gave 3 equations and the second equation of
                        // state 1 is noisy, its index is 3 + 1 = 4.
                        int indexEq = indexCounter2 + iEq;
                        indexDiffErrorEquations.Add(indexEq);
                    }
                }
                diffErrorEquationCounts[iState] = numOffiicalErrorEqs;
                indexCounter2 += eqs.Length;
            }
            // Error equation indices continue after the last differential equation index.
            int counter3 = indexCounter2;

            int numErrorProviders = equationProviderSet.NumErrorProviders;
            int[] errorProviderCounts =
                new int[numErrorProviders];
            // All raw error equations are flattened in provider order, so an index into this list
            // is stable between calls with the same parameters.
            List<LinearEquation> arrRawErrorEquations =
                new List<LinearEquation>();
            for (int iErrProv = 0; iErrProv < numErrorProviders; iErrProv++)
            {
                LinearEquation[] eqs =
                    equationProviderSet.RawErrorEquationProviders[iErrProv]
                    (parameters);
                errorProviderCounts[iErrProv] = eqs.Length;
                for (int iEq = 0; iEq < eqs.Length; iEq++)
                    arrRawErrorEquations.Add(eqs[iEq]);
            }
            List<int> indexOfficialErrorEqs = new List<int>();
            int numRawErrorEquations = arrRawErrorEquations.Count;
            // Each raw error equation lands in exactly one of the two index lists, depending on
            // whether its ExpectedError is zero.
            for (int iEq = 0; iEq < numRawErrorEquations; iEq++)
            {
                LinearEquation eq = arrRawErrorEquations[iEq];
                if (eq.System.ExpectedError == 0.0f)
                    indexOfficialErrorEqs.Add(iEq);
                if (eq.System.ExpectedError != 0.0f)
                {
                    // Noisy error equations are recorded with the offset of all differential
                    // equations in front of them.
                    int indexEq = counter3 + iEq;
                    indexDiffErrorEquations.Add(indexEq);
                }
            }

            return new InitialYMap(
                numDiffistinctCoeffs,
                arrCoeffIndices,
                arrSourceRawIndices,
                stateRawIndices,
                stateDiffRawIndices,
                diffEquationCounts,
                errorProviderCounts,
                indexOfficialErrorEqs.ToArray(),
                indexDiffErrorEquations.ToArray());
        }

        #endregion

        #region Full equation provider


        /// <summary>
        /// Groups all equation providers registered for one state together with that state's
        /// initial value provider.
        /// </summary>
        class DiffEquationProvider
        {
            internal readonly EquationProvider[] RawDiffEquationProviders;
            internal readonly MultiParameterFunction RawInitialProvider;
            
            internal DiffEquationProvider(
                EquationProvider[] rawDiffEquationProviders,
                MultiParameterFunction rawInitialProvider)
            {
                // The provider array is cloned, so later changes to the state's own array do not
                // affect this object.
                this.RawDiffEquationProviders =
                    (EquationProvider[])rawDiffEquationProviders.Clone();
                this.RawInitialProvider = rawInitialProvider;
            }

            /// <summary>
            /// Returns all equations of the state's providers at the given parameters, concatenated
            /// in provider order.
            /// </summary>
            internal LinearEquation[] RetrieveEquations(double[] parameters)
            {
                // With a single provider its array is returned as produced, skipping the
                // intermediate list.
                if (RawDiffEquationProviders.Length == 1)
                    return RawDiffEquationProviders[0](parameters);
                List<LinearEquation> eqs =
                    new List<LinearEquation>();
                foreach (EquationProvider eqProv in
                    RawDiffEquationProviders)
                {
                    LinearEquation[] arrEqs = eqProv(parameters);
                    eqs.AddRange(arrEqs);
                }
                return eqs.ToArray();
            }
        }

        /// <summary>
        /// Holds the per-state differential providers, indexed by state, and the raw error
        /// providers of one compilation.
        /// </summary>
        class FullEquationProviderSet
        {
            internal readonly EquationProvider[] RawErrorEquationProviders;
            internal readonly DiffEquationProvider[] DiffEquationProviders;

            internal FullEquationProviderSet(
                DiffEquationProvider[] diffEquationProviders,
                EquationProvider[] rawErrorEquationProviders)
            {
                this.DiffEquationProviders = diffEquationProviders;
                this.RawErrorEquationProviders = rawErrorEquationProviders;
            }

            /// <summary>
            /// The number of states is taken as the number of differential providers.
            /// </summary>
            internal int NumStates
            {
                get { return this.DiffEquationProviders.Length; }
            }

            internal int NumErrorProviders
            {
                get { return this.RawErrorEquationProviders.Length; }
            }

        }

        /// <summary>
        /// Wraps the single given provider as the only raw error provider, and builds one
        /// DiffEquationProvider per state from the builder's current states in state order, so
        /// index i of the result matches GetState(i).
        /// </summary>
        private FullEquationProviderSet BuildFullEquationProviderSet(
            EquationProvider equationProvider)
        {
            EquationProvider[] rawErrorEquationProviders =
                new EquationProvider[] { equationProvider };
            
            int numStates = this.NumStates;
            DiffEquationProvider[] diffEquationProviders =
                new DiffEquationProvider[numStates];
            for (int iState = 0; iState < numStates; iState++)
            {
                State state = GetState(iState);
                diffEquationProviders[iState] = new DiffEquationProvider(
                    state.EquationProviders,
                    state.InitialValueProvider);
            }
            FullEquationProviderSet result =
                new FullEquationProviderSet(
                diffEquationProviders,
                rawErrorEquationProviders);
            return result;
        }


        #endregion


        #region Differentiation

        /// <summary>
        /// Creates derivative source terms for each source term that has a nonzero coefficient
        /// anywhere under the perturbed parameters. Calling Differentiate on an already
        /// differentiated term just reuses the cached derivative.
        /// </summary>
        private void DifferentiateUsedSources(
            FullEquationProviderSet fullEquationProviderSet,
            double[] guess, double[] stepVec)
        {
            bool[] usedSourceTerms =
                InvestigateRawCoeffUsage(
                fullEquationProviderSet,
                guess, stepVec);
            // NumSourceTerms is re-read on each pass, so source terms added by Differentiate
            // inside this loop are visited as well.
            for (int iSource = 0; iSource < NumSourceTerms; iSource++)
            {
                SourceTerm srcTerm = GetSourceTerm(iSource);
                int indexRaw = srcTerm.Handle.Index;
                // The bound check skips source terms whose index lies outside the usage array,
                // which was sized before this loop added any terms.
                if (indexRaw < usedSourceTerms.Length && usedSourceTerms[indexRaw])
                    Differentiate(srcTerm.Handle);
            }
        }

        #endregion

        /// <summary>
        /// Builds the provider set, differentiates used sources, lays out the raw vector at the
        /// guess and wraps everything in a CompiledEquationSet. Differentiation has to run before
        /// BuildYMapFromParameters, because the map's NumTerms must already include the derivative
        /// terms it adds.
        /// </summary>
        internal ILagrangianProvider Compile(
            double[] guess, double[] stepVec,
            EquationProvider equationProvider,
            ReasonProvider reasonProvider)
        {
            FullEquationProviderSet equationProviderSet =
                BuildFullEquationProviderSet(equationProvider);
            
            // New terms may by added by this call
            this.DifferentiateUsedSources(
                equationProviderSet, guess, stepVec);

            InitialYMap initialYMap = BuildYMapFromParameters(
                equationProviderSet,
                guess);
            int numRawCoeffs = initialYMap.NumRawCoeffs;
            
            // Set up rest of the data
            CompiledEquationSet compiledEquationSet =
                new CompiledEquationSet(
                this, equationProviderSet, numRawCoeffs, initialYMap,
                reasonProvider);
            return compiledEquationSet;
        }

        /// <summary>
        /// Convenience overload that reads the guess and step vectors from the wrapper and forwards
        /// them.
        /// </summary>
        internal ILagrangianProvider Compile(ParameterWrapper parameterWrapper,
            EquationProvider equationProvider, ReasonProvider reasonProvider)
        {
            double[] guess =
                parameterWrapper.GetGuessVector();
            double[] stepVec =
                parameterWrapper.GetStepVector();
            return Compile(guess, stepVec, equationProvider, reasonProvider);
        }



        // ILagrangianProvider internal implementation
        partial class CompiledEquationSet : ILagrangianProvider, ILinDiffEquationSetProvider
        {
            /// <summary>
            /// The compiler whose terms, derivative maps and identity handle this set reads;
            /// lookups go to it on every call rather than to a copy.
            /// </summary>
            private readonly EquationCompiler m_owner;
            /// <summary>
            /// Optional validity check; null means CheckValidity accepts every parameter vector.
            /// </summary>
            private readonly ReasonProvider m_reasonProvider;
            private readonly FullEquationProviderSet m_equationProviderSet;
            private readonly int m_numRawCoeffs;
            private readonly InitialYMap m_initialYMap;

            /// <summary>
            /// Selection matrices between the raw vector Y and the states, state derivatives and
            /// sources; built once and reused by every StateDefinition this set creates.
            /// </summary>
            private StackedVectorDefinition m_initialY;
            /// <summary>
            /// Selects the state entries of Y; the transformations carry it along as dSdY.
            /// </summary>
            private SimpleSparseMatrix m_initialdSdY;
            /// <summary>
            /// Square source-by-source matrix mapping each source to the source slot of its
            /// derivative; used in SolveNoisyStates.
            /// </summary>
            private SimpleSparseMatrix m_didotdi;

            /// <summary>
            /// Reused for every parameter vector; Begin and End bracket each use, so two builds
            /// must not interleave.
            /// </summary>
            private NoisyEquationSetBuilder m_equationSetBuilder;
            private StateConstraintBuilder m_constraintBuilder;
            /// <summary>
            /// Last assembled raw equations and the parameter vector they were built for; a call
            /// with an equal vector returns the cached set.
            /// </summary>
            private NoisyLinearEquationSet m_rawEquationCache = null;
            private MutableParameterSetKey m_rawEquationCacheKey =
                new MutableParameterSetKey();
            /// <summary>
            /// The same single-entry cache for the raw state definition.
            /// </summary>
            private StateDefinition m_rawStateDefinitionCache = null;
            private MutableParameterSetKey m_rawStateDefinitionCacheKey =
                new MutableParameterSetKey();

            /// <summary>
            /// Shared empty array returned by GuaranteedLinearParameterIndices.
            /// </summary>
            private static readonly int[] s_EmptyIndicesArray =
               new int[0];

            /// <summary>
            /// Sources assembled by the last End call of any source assembler of this set; finite
            /// differences are taken against it.
            /// </summary>
            private AssembledSources m_lastInput = null;

            private AssembledSources LastInput
            {
                get { return m_lastInput; }
            }

            private void SetLastInput(AssembledSources input)
            {
                m_lastInput = input;
            }

            /// <summary>
            /// Keeps the compilation data and, when a map is given, builds the fixed selection and
            /// differentiation matrices once. When the map is null those matrices stay null. Both
            /// builders are sized by the raw coefficient count, so every row they take has that
            /// length.
            /// </summary>
            internal CompiledEquationSet(
                EquationCompiler owner,
                FullEquationProviderSet equationProviderSet,
                int numRawCoeffs,
                InitialYMap initialYMap,
                ReasonProvider reasonProvider)
            {
                this.m_owner = owner;
                this.m_equationProviderSet = equationProviderSet;
                this.m_numRawCoeffs = numRawCoeffs;
                this.m_initialYMap = initialYMap;
                this.m_reasonProvider = reasonProvider;

                if (m_initialYMap != null)
                {
                    m_initialY = BuildInitialY(m_initialYMap);
                    m_initialdSdY = BuildInitialdSdY(m_initialYMap);
                    m_didotdi = BuildDifferentiationMatrix(m_initialYMap);
                }

                m_equationSetBuilder = new NoisyEquationSetBuilder(
                    m_numRawCoeffs);
                m_constraintBuilder = new StateConstraintBuilder(
                    m_numRawCoeffs);
            }

            #region Checking validity

            /// <summary>
            /// Returns false only when a reason provider is set and rejects the parameters;
            /// otherwise returns true.
            /// </summary>
            public bool CheckValidity(double[] parameters)
            {
                if (m_reasonProvider != null &&
                    !m_reasonProvider(parameters))
                    return false;
                return true;
            }

            #endregion

            #region Difference calculation logic

            /// <summary>
            /// Builds an n-by-n matrix for n sources, with a 1 at (derivative source index, source
            /// index) for each source that has a derivative. For instance, if source 0 has its
            /// derivative in source slot 2, entry (2, 0) is 1, so multiplying by a source vector
            /// moves source 0's value into slot 2.
            /// </summary>
            private SimpleSparseMatrix BuildDifferentiationMatrix(
                InitialYMap initialYMap)
            {
                int[] sourceRawIndices = initialYMap.SourceRawIndices;
                int numSources = sourceRawIndices.Length;
                double[,] entries =
                    new double[numSources, numSources];
                for (int iSource = 0; iSource < sourceRawIndices.Length; iSource++)
                {
                    int indexSource = sourceRawIndices[iSource];
                    // Sources without a derivative term leave their column all zero.
                    if (m_owner.m_termDerivativeHash.ContainsKey(indexSource))
                    {
                        int indexSourceDiff =
                            m_owner.m_termDerivativeHash[indexSource];
                        SourceTerm term =
                            (SourceTerm)m_owner.GetTerm(indexSourceDiff);
                        int indexSourceDiffRelevant =
                            term.IndexSource;
                        entries[indexSourceDiffRelevant, iSource] += 1.0;
                    }
                }
                return new SimpleSparseMatrix(entries);
            }

            /// <summary>
            /// Expands an equation's coefficients into a full raw row of length m_numRawCoeffs
            /// through CoeffRawIndices. When a state is given, -1.0 is placed at its derivative
            /// slot, so the row reads as the coefficients times Y minus the state derivative: with
            /// 2 at x and 3 at u for state x, the row is 2x + 3u - x'.
            /// </summary>
            private double[] GetRawCoeffs(LinearEquation equation,
                int? indexDiffState, InitialYMap yMap)
            {
                double[] result = new double[m_numRawCoeffs];
                double[] coeffs = equation.System.Coeffs;
                for (int iCoeff = 0; iCoeff < coeffs.Length; iCoeff++)
                {
                    // Entries past the end of the equation's coefficient array stay zero in the
                    // raw row.
                    int iRaw = yMap.CoeffRawIndices[iCoeff];
                    result[iRaw] = coeffs[iCoeff];
                }
                if (indexDiffState != null)
                {
                    int iRaw = yMap.StateDiffRawIndices[indexDiffState.Value];
                    result[iRaw] = -1.0;
                }
                return result;
            }

            #endregion

            #region Building equation set builder

            /// <summary>
            /// Appends one equation as a raw row carrying the equation's own expected error.
            /// </summary>
            private void AppendEquation(int? indexDiffState,
                LinearEquation equation,
                NoisyEquationSetBuilder eqSetBuilder, InitialYMap yMap)
            {
                double[] rawCoeffs = GetRawCoeffs(equation, indexDiffState, yMap);
                eqSetBuilder.AppendEquation(rawCoeffs,
                    equation.System.ExpectedError);
            }

            /// <summary>
            /// Appends the derivative of an equation's raw row, computed by Differentiate with the
            /// map, with an expected error of zero, so the differentiated row is treated as exact.
            /// </summary>
            private void AppendDifferentiatedEquation(
                LinearEquation equation,
                NoisyEquationSetBuilder eqSetBuilder, InitialYMap yMap)
            {
                double[] rawCoeffs =
                    GetRawCoeffs(equation, null, yMap);
                double[] diffRawCoeffs = Differentiate(rawCoeffs, yMap);
                eqSetBuilder.AppendEquation(diffRawCoeffs, 0.0);
            }

            /// <summary>
            /// Appends each equation with the same state derivative slot, or with none when
            /// indexDiffRawState is null.
            /// </summary>
            private void AppendEquations(int? indexDiffRawState, LinearEquation[] eqs,
                NoisyEquationSetBuilder eqSetBuilder, InitialYMap yMap)
            {
                for (int i = 0; i < eqs.Length; i++)
                    AppendEquation(indexDiffRawState, eqs[i], eqSetBuilder, yMap);
            }

            /// <summary>
            /// Builds the raw equation set for the parameters and caches it. Rows come in a fixed
            /// order: all differential equations state by state, then the raw error equations, then
            /// one differentiated copy per index in IndexDiffErrorEquations. The row indices stored
            /// in the map and used by the projections rely on that order.
            /// </summary>
            private NoisyLinearEquationSet RetrieveRawEquations(
                double[] parameters, InitialYMap yMap)
            {
                // A parameter vector equal to the stored key returns the cached set without
                // evaluating any provider.
                if (m_rawEquationCacheKey.Equals(parameters))
                    return m_rawEquationCache;
                m_rawEquationCacheKey.Set(parameters);

                m_equationSetBuilder.Begin();
                for (int iState = 0;
                    iState < m_equationProviderSet.DiffEquationProviders.Length;
                    iState++)
                {
                    // the differential equations
                    int indexState = iState;
                    LinearEquation[] eqs =
                        m_equationProviderSet.DiffEquationProviders[iState].
                        RetrieveEquations(parameters);
                    // Each differential equation gets -1 in its own state's derivative slot.
                    AppendEquations(indexState, eqs, m_equationSetBuilder, yMap);
                }

                List<LinearEquation> equations =
                    new List<LinearEquation>();
                for (int iEqProv = 0;
                    iEqProv < m_equationProviderSet.RawErrorEquationProviders.Length;
                    iEqProv++)
                {
                    // the error equations
                    EquationProvider eqProv = m_equationProviderSet.RawErrorEquationProviders[iEqProv];
                    LinearEquation[] eqs = eqProv(parameters);
                    // Error equations carry no derivative slot.
                    AppendEquations(null, eqs, m_equationSetBuilder, yMap);
                    for (int i = 0; i < eqs.Length; i++)
                        equations.Add(eqs[i]);
                }
                // Each listed index selects an entry of the collected error equations; an index at
                // or past their count makes the list indexer throw ArgumentOutOfRangeException.
                for (int ii = 0; ii < yMap.IndexDiffErrorEquations.Length; ii++)
                {
                    int indexEq = yMap.IndexDiffErrorEquations[ii];
                    LinearEquation eq = equations[indexEq];
                    AppendDifferentiatedEquation(eq, m_equationSetBuilder, yMap);
                }

                m_rawEquationCache = m_equationSetBuilder.End();
                return m_rawEquationCache;
            }

            /// <summary>
            /// Builds the row y_i - v = 0 for an initial value v, using the identity term's raw
            /// slot as the constant. For v = 2.5 the row has 1.0 at the state's raw index and -2.5
            /// at the identity's raw index.
            /// </summary>
            private double[] GetStateConstraintRawCoeffs(
                int indexState, double initialValue,
                InitialYMap yMap)
            {
                double[] result = new double[m_numRawCoeffs];
                result[yMap.StateRawIndices[indexState]] = 1.0;
                result[yMap.CoeffRawIndices[m_owner.Identity.Index]] = -initialValue;
                return result;
            }

            /// <summary>
            /// Collects one initial constraint row per state that has an initial value provider;
            /// states without one are left unconstrained. Unlike the equations, these constraints
            /// are rebuilt on every call.
            /// </summary>
            private StateConstraints RetrieveRawStateConstraints(
                double[] parameters, InitialYMap yMap)
            {
                m_constraintBuilder.Begin();
                for (int iState = 0;
                    iState < m_equationProviderSet.DiffEquationProviders.Length;
                    iState++)
                {
                    MultiParameterFunction eqProvInitial =
                        m_equationProviderSet.
                        DiffEquationProviders[iState].RawInitialProvider;
                    if (eqProvInitial != null)
                    {
                        double initialValue = eqProvInitial.Invoke(parameters);
                        double[] rawCoeffs = GetStateConstraintRawCoeffs(
                            iState, initialValue, yMap);
                        m_constraintBuilder.AppendInitialConstraint(rawCoeffs);
                    }
                }
                StateConstraints result = m_constraintBuilder.End();
                return result;
            }

            /// <summary>
            /// Builds 0/1 selection matrices between Y and its parts: dYdy, dYdydot and dYdi place
            /// states, state derivatives and sources into Y, and dydY, dydotdY and didY pick them
            /// back out. With state 0 at raw index 3 and its derivative at raw index 7, dYdy[3,0]
            /// and dydY[0,3] are 1, as are dYdydot[7,0] and dydotdY[0,7].
            /// </summary>
            private StackedVectorDefinition BuildInitialY(InitialYMap yMap)
            {
                int numRawStates = yMap.StateRawIndices.Length;
                int numSources = yMap.SourceRawIndices.Length;

                double[,] dYdy = new double[m_numRawCoeffs, numRawStates];
                double[,] dYdydot = new double[m_numRawCoeffs, numRawStates];
                double[,] dYdi = new double[m_numRawCoeffs, numSources];

                double[,] dydY = new double[numRawStates, m_numRawCoeffs];
                double[,] dydotdY = new double[numRawStates, m_numRawCoeffs];
                double[,] didY = new double[numSources, m_numRawCoeffs];

                // Now set the indications
                for (int iSource = 0; iSource < numSources; iSource++)
                {
                    dYdi[yMap.SourceRawIndices[iSource], iSource] = 1.0;
                    didY[iSource, yMap.SourceRawIndices[iSource]] = 1.0;
                }

                for (int iState = 0; iState < numRawStates; iState++)
                {
                    dYdy[yMap.StateRawIndices[iState], iState] = 1.0;
                    dYdydot[yMap.StateDiffRawIndices[iState], iState] = 1.0;
                    dydY[iState, yMap.StateRawIndices[iState]] = 1.0;
                    dydotdY[iState, yMap.StateDiffRawIndices[iState]] = 1.0;
                }


                return new StackedVectorDefinition(
                    new SimpleSparseMatrix(dYdy),
                    new SimpleSparseMatrix(dYdydot),
                    new SimpleSparseMatrix(dYdi),
                    new SimpleSparseMatrix(dydY),
                    new SimpleSparseMatrix(dydotdY),
                    new SimpleSparseMatrix(didY));
            }

            /// <summary>
            /// Selection matrix that picks each state's raw entry out of Y, one row per state.
            /// </summary>
            private SimpleSparseMatrix BuildInitialdSdY(InitialYMap yMap)
            {
                int numRawStates = yMap.StateRawIndices.Length;

                double[,] dSdY = new double[numRawStates, m_numRawCoeffs];

                for (int iState = 0; iState < numRawStates; iState++)
                    dSdY[iState, yMap.StateRawIndices[iState]] = 1.0;
                return new SimpleSparseMatrix(dSdY);
            }

            /// <summary>
            /// Splits the raw equation rows into an erroneous projection and an exact projection,
            /// each a 0/1 row-selection matrix. With 5 rows and indices {1, 3}, the erroneous
            /// projection picks rows 1 and 3, and the exact projection picks rows 0, 2 and 4 in
            /// order.
            /// </summary>
            private EquationProjection BuildInitialEquationProjection(
                NoisyLinearEquationSet initialEqSet, InitialYMap yMap)
            {
                int[] indexOfficialErrorEqs = yMap.IndexOfficialErrorEqs;
                int numRawEquations = initialEqSet.Height;
                int numRawErrorEquations = indexOfficialErrorEqs.Length;
                // Marks rows already taken as erroneous, so the exact projection gets each
                // remaining row once.
                bool[] flags = new bool[numRawEquations];
                double[,] erroneousEntries =
                    new double[numRawErrorEquations, numRawEquations];
                for (int iOfficialErr = 0; iOfficialErr < numRawErrorEquations; iOfficialErr++)
                {
                    int iErr = indexOfficialErrorEqs[iOfficialErr];
                    erroneousEntries[iOfficialErr, iErr] = 1.0;
                    flags[iErr] = true;
                }
                // The exact count is whatever remains after the listed erroneous rows.
                int numRawExactEquations = numRawEquations - numRawErrorEquations;
                double[,] exactEntries = new double[numRawExactEquations, numRawEquations];
                int counter = 0;
                for (int iEq = 0; iEq < numRawEquations; iEq++)
                    if (!flags[iEq])
                        exactEntries[counter++, iEq] = 1.0;
                SimpleSparseMatrix erroneous = new SimpleSparseMatrix(erroneousEntries);
                SimpleSparseMatrix exact = new SimpleSparseMatrix(exactEntries);
                return new EquationProjection(
                    erroneous, exact);
            }

            /// <summary>
            /// Combines the raw equations, initial constraints, the fixed Y selection, the equation
            /// projection and dSdY into one StateDefinition, cached by parameter vector. The
            /// equation cache is consulted inside as well, so a miss here can still reuse the
            /// equations.
            /// </summary>
            private StateDefinition RetrieveRawStateDefinition(
                double[] parameters, InitialYMap yMap)
            {
                if (m_rawStateDefinitionCacheKey.Equals(parameters))
                    return m_rawStateDefinitionCache;
                m_rawStateDefinitionCacheKey.Set(parameters);

                NoisyLinearEquationSet eqSet =
                    RetrieveRawEquations(parameters, yMap);

                StateConstraints cs =
                    RetrieveRawStateConstraints(parameters, yMap);

                EquationProjection eqProj =
                    BuildInitialEquationProjection(eqSet, yMap);

                StateDefinition result = new StateDefinition(
                    eqSet, cs, m_initialY, eqProj, m_initialdSdY);
                m_rawStateDefinitionCache = result;
                return result;
            }

            #endregion

            #region State extraction logic

            /// <summary>
            /// A null definition fails; otherwise the static check on StateDefinition decides.
            /// </summary>
            static bool CheckSuperficialValidity(
                StateDefinition stateDefinition)
            {
                if (stateDefinition == null)
                    return false;
                return StateDefinition.CheckSuperficialValidity(stateDefinition);
            }


            /// <summary>
            /// Builds a height-by-height matrix M such that M times the equation set divides the
            /// pivot row by alpha and subtracts beta/alpha times the pivot row from every other
            /// row, where beta is that row's entry in the pivot column. With alpha = 2 and beta =
            /// 4, row i becomes row i minus 2 times the pivot row and the pivot row is halved, so
            /// the column ends as 1 in the pivot row and 0 elsewhere. Returns null for a null set
            /// or a zero pivot.
            /// </summary>
            private SimpleSparseMatrix CalculateGaussEliminator(NoisyLinearEquationSet eqSet,
                int indexRow, int indexColumn)
            {
                if (eqSet == null)
                    return null;
                SimpleSparseMatrix A = eqSet.A;
                double alpha = A[indexRow, indexColumn];
                if (alpha == 0.0)
                    return null;
                double alphaInv = 1.0 / alpha;

                int height = eqSet.Height;
                double[,] entries = new double[height, height];
                for (int i = 0; i < height; i++)
                {
                    double beta = A[i, indexColumn];
                    // For the pivot row, delta is (1 - alpha)/alpha, and adding it to the diagonal
                    // 1 gives 1/alpha.
                    double delta1 = (i == indexRow) ? 1.0 : 0.0;
                    double delta = (delta1 - beta) * alphaInv;
                    entries[i, i] = 1.0;
                    entries[i, indexRow] += delta;
                }

                SimpleSparseMatrix result =
                    new SimpleSparseMatrix(entries);
                return result;
            }

            /// <summary>
            /// Applies the eliminator matrix to the equation set by left multiplication.
            /// </summary>
            private NoisyLinearEquationSet GaussEliminate(
                NoisyLinearEquationSet eqSet,
                int indexRow, int indexColumn)
            {
                SimpleSparseMatrix M = CalculateGaussEliminator(
                    eqSet, indexRow, indexColumn);
                NoisyLinearEquationSet result = M * eqSet;
                return result;
            }

            /// <summary>
            /// Removes column indexColumn from the rows of M by subtracting M[i, column]/alpha
            /// times the pivot row of A from each row i. Afterwards every row of the result has 0
            /// in that column, since the pivot row contributes alpha there. Returns null when the
            /// pivot is zero.
            /// </summary>
            private SimpleSparseMatrix EliminateColumn(
                SimpleSparseMatrix M,
                NoisyLinearEquationSet eqSet, int indexRow, int indexColumn)
            {
                SimpleSparseMatrix A = eqSet.A;
                double alpha = A[indexRow, indexColumn];
                if (alpha == 0.0)
                    return null;
                double alphaInv = 1.0 / alpha;

                double[,] entries = new double[M.Height, A.Height];
                for (int i = 0; i < M.Height; i++)
                    entries[i, indexRow] = M[i, indexColumn] * alphaInv;
                SimpleSparseMatrix M1 = new SimpleSparseMatrix(entries);
                SimpleSparseMatrix M2 = M - M1 * A;
                return M2;
            }


            /// <summary>
            /// Performs one elimination step on a whole state definition. The equation set is
            /// multiplied by the eliminator, and the projections by its inverse, so they still
            /// select the same combinations. Both constraint matrices and dSdY lose the pivot
            /// column through the new pivot row. Y is kept, since only row and column combinations
            /// change.
            /// </summary>
            private StateDefinition GaussEliminate(StateDefinition stateDefinition,
                int indexRow, int indexColumn)
            {
                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;

                SimpleSparseMatrix eliminator = CalculateGaussEliminator(
                    stateDefinition.EquationSet, indexRow, indexColumn);

                NoisyLinearEquationSet newEqSet =
                    eliminator * stateDefinition.EquationSet;
                EquationProjection newEqProj =
                    stateDefinition.EquationProjection * eliminator.Inverse;

                StateConstraints newCs = stateDefinition.Constraints;
                // Uses the already eliminated set, where the pivot entry is 1, so alpha in
                // EliminateColumn is 1.
                SimpleSparseMatrix newInitial = EliminateColumn(newCs.Initial,
                    newEqSet, indexRow, indexColumn);

                SimpleSparseMatrix newFinal = EliminateColumn(newCs.Final,
                    newEqSet, indexRow, indexColumn);

                StateConstraints newCs2 = new StateConstraints(
                    newInitial, newFinal);

                SimpleSparseMatrix newdSdY = EliminateColumn(
                    stateDefinition.dSdY, newEqSet, indexRow, indexColumn);
                StackedVectorDefinition y = stateDefinition.Y;

                StackedVectorDefinition y2 = y; // Col elimination doesn't impact not-y
                StateDefinition result = new StateDefinition(
                    newEqSet, newCs2, y2, newEqProj, newdSdY);
                return result;
            }

            /// <summary>
            /// Scales each listed row so that its entry in indexColumn becomes 1, leaving all other
            /// rows unchanged through a diagonal factor of 1.
            /// </summary>
            private NoisyLinearEquationSet Normalize(NoisyLinearEquationSet eqSet,
                int[] indexRows, int indexColumn)
            {
                SimpleSparseMatrix A = eqSet.A;
                int height = eqSet.Height;
                double[] normFactors = new double[height];
                for (int iRow = 0; iRow < height; iRow++)
                    normFactors[iRow] = 1.0;
                for (int i = 0; i < indexRows.Length; i++)
                {
                    int indexRow = indexRows[i];
                    double alpha = A[indexRow, indexColumn];
                    normFactors[indexRow] = 1.0 / alpha;
                }

                SimpleSparseMatrix Factors = SimpleSparseMatrix.CreateDiagonal(
                    normFactors);
                return Factors * eqSet;
            }

            /// <summary>
            /// Builds an (n-1)-by-n 0/1 matrix that drops row indexRow when applied on the left.
            /// For n = 3 and indexRow = 1 its rows are (1,0,0) and (0,0,1).
            /// </summary>
            private SimpleSparseMatrix BuildEquationRemover(
                SimpleSparseMatrix eqSet, int indexRow)
            {
                if (eqSet == null)
                    return null;
                int newNumRows = eqSet.Height;
                int numRows = newNumRows - 1;
                double[,] entries =
                    new double[numRows, newNumRows];
                int rowCounter = 0;
                for (int iRow = 0; iRow < newNumRows; iRow++)
                    if (iRow != indexRow)
                        entries[rowCounter++, iRow] = 1.0;
                SimpleSparseMatrix M = new SimpleSparseMatrix(entries);
                return M;
            }

            /// <summary>
            /// Uses the coefficient matrix's height, so the remover fits the set's rows.
            /// </summary>
            private SimpleSparseMatrix BuildEquationRemover(
                NoisyLinearEquationSet eqSet, int indexRow)
            {
                if (eqSet == null)
                    return null;
                return BuildEquationRemover(eqSet.A, indexRow);
            }

            /// <summary>
            /// Drops the given row of a projection matrix.
            /// </summary>
            private SimpleSparseMatrix RemoveProjectionEquation(
                SimpleSparseMatrix projEquation, int indexProjectedEquation)
            {
                SimpleSparseMatrix M =
                    BuildEquationRemover(projEquation,
                    indexProjectedEquation);
                SimpleSparseMatrix newøProjEquation =
                    M * projEquation;
                return newøProjEquation;
            }

            /// <summary>
            /// Returns the only row of projEquation with a nonzero entry in column indexAEquation,
            /// or null when no row or more than one row has one.
            /// </summary>
            private int? FindUniqueProjectionEquation(
                SimpleSparseMatrix projEquation, int indexAEquation)
            {
                int? result = null;
                for (int i = 0; i < projEquation.Height; i++)
                {
                    if (projEquation[i, indexAEquation] != 0.0)
                    {
                        if (result.HasValue)
                            return null;
                        result = i;
                    }
                }
                return result;
            }

            /// <summary>
            /// Locates the projection row that selects the raw equation and drops it; the debug
            /// assertion expects exactly one such row.
            /// </summary>
            private SimpleSparseMatrix FindAndRemoveProjectionEquation(
                SimpleSparseMatrix projEquation, int indexAEquation)
            {
                int? indexEquation =
                    FindUniqueProjectionEquation(projEquation, indexAEquation);
                Debug.Assert(indexEquation != null);
                return RemoveProjectionEquation(projEquation, indexEquation.Value);
            }


            /// <summary>
            /// Removes one equation row from the set and from the projection that holds it; exact
            /// tells whether that is the exact or the erroneous projection. Both projections are
            /// then multiplied by the remover's transpose, which drops the matching column and
            /// keeps them as wide as the new set is tall. Constraints, dSdY and Y stay as they
            /// were.
            /// </summary>
            private StateDefinition RemoveEquation(
                StateDefinition stateDefinition, int indexEquation,
                bool exact)
            {
                SimpleSparseMatrix eqRemover =
                    BuildEquationRemover(stateDefinition.EquationSet,
                    indexEquation);
                NoisyLinearEquationSet newEqSet = eqRemover * stateDefinition.EquationSet;
                EquationProjection eqProj = stateDefinition.EquationProjection;
                SimpleSparseMatrix oldErroneousProj = eqProj.Erroneous;
                SimpleSparseMatrix oldExactProj = eqProj.Exact;
                SimpleSparseMatrix newErroneousProj;
                SimpleSparseMatrix newExactProj;
                if (exact)
                {
                    newExactProj =
                        FindAndRemoveProjectionEquation(oldExactProj, indexEquation);
                    newErroneousProj = oldErroneousProj;
                }
                else
                {
                    newExactProj = oldExactProj;
                    newErroneousProj =
                        FindAndRemoveProjectionEquation(oldErroneousProj, indexEquation);
                }

                EquationProjection newEqProj =
                    new EquationProjection(
                    newErroneousProj * eqRemover.Transpose,
                    newExactProj * eqRemover.Transpose);
                StateConstraints newCs =
                    stateDefinition.Constraints;

                StateConstraints newCs2 = newCs;

                SimpleSparseMatrix newdSdY = stateDefinition.dSdY;
                SimpleSparseMatrix newdSdY2 = newdSdY;
                StackedVectorDefinition y = stateDefinition.Y;
                // Row elimination doesn't impact Y
                StackedVectorDefinition y2 = y;
                StateDefinition result = new StateDefinition(
                    newEqSet, newCs2, y2, newEqProj, newdSdY2);
                return result;
            }

            /// <summary>
            /// Builds an (n-1)-by-n matrix that drops entry indexEntry of the stacked vector Y,
            /// where n is Y.Height.
            /// </summary>
            private SimpleSparseMatrix BuildEntryRemover(
                StackedVectorDefinition Y,
                int indexEntry)
            {
                if (Y == null)
                    return null;
                int newNumRows = Y.Height;
                int numRows = newNumRows - 1;
                double[,] entries =
                    new double[numRows, newNumRows];
                int rowCounter = 0;
                for (int iRow = 0; iRow < newNumRows; iRow++)
                    if (iRow != indexEntry)
                        entries[rowCounter++, iRow] = 1.0;
                SimpleSparseMatrix M = new SimpleSparseMatrix(entries);
                return M;
            }

            /// <summary>
            /// Removes one entry of Y everywhere it appears: as a column of A, of both constraint
            /// matrices and of dSdY, as a row of dYdy, dYdydot and dYdi, and as a column of dydY,
            /// dydotdY and didY. Noise and projections are untouched, since no equation row
            /// changes.
            /// </summary>
            private StateDefinition RemoveEntry(
                StateDefinition stateDefinition, int indexEntry)
            {
                SimpleSparseMatrix eqRemover =
                    BuildEntryRemover(stateDefinition.Y,
                    indexEntry);

                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
                SimpleSparseMatrix newA = eqSet.A * eqRemover.Transpose;
                SimpleSparseMatrix newV = eqSet.V;
                NoisyLinearEquationSet newEqSet =
                    new NoisyLinearEquationSet(newA, newV);

                EquationProjection eqProj = stateDefinition.EquationProjection;
                EquationProjection newEqProj = eqProj;
                StateConstraints newCs =
                    stateDefinition.Constraints;
                SimpleSparseMatrix newInitial = newCs.Initial * eqRemover.Transpose;
                SimpleSparseMatrix newFinal = newCs.Final * eqRemover.Transpose;
                StateConstraints newCs2 =
                    new StateConstraints(newInitial, newFinal);

                SimpleSparseMatrix newdSdY =
                    stateDefinition.dSdY * eqRemover.Transpose;
                StackedVectorDefinition y = stateDefinition.Y;

                SimpleSparseMatrix newYdYdy = eqRemover * y.dYdy;
                SimpleSparseMatrix newYdYdydot = eqRemover * y.dYdydot;
                SimpleSparseMatrix newYdYdi = eqRemover * y.dYdi;
                SimpleSparseMatrix newYdydY = y.dydY * eqRemover.Transpose;
                SimpleSparseMatrix newYdydotdY = y.dydotdY * eqRemover.Transpose;
                SimpleSparseMatrix newYdidY = y.didY * eqRemover.Transpose;
                StackedVectorDefinition y2 = new StackedVectorDefinition(
                    newYdYdy, newYdYdydot, newYdYdi,
                    newYdydY, newYdydotdY, newYdidY);

                StateDefinition result = new StateDefinition(
                    newEqSet, newCs2, y2, newEqProj, newdSdY);

                return result;
            }

            /// <summary>
            /// Builds a matrix that drops state column indexState; its size comes from the width of
            /// dYdy, which is the state count.
            /// </summary>
            private SimpleSparseMatrix BuildStateRemover(
                StackedVectorDefinition Y, int indexState)
            {
                if (Y == null)
                    return null;
                int newNumCols = Y.dYdy.Width;
                int numCols = newNumCols - 1;
                double[,] entries =
                    new double[numCols, newNumCols];
                int colCounter = 0;
                for (int iCol = 0; iCol < newNumCols; iCol++)
                    if (iCol != indexState)
                        entries[colCounter++, iCol] = 1.0;
                SimpleSparseMatrix M = new SimpleSparseMatrix(entries);
                return M;
            }

            /// <summary>
            /// Removes one state from the state-side selections only: columns of dYdy and dYdydot
            /// and rows of dydY and dydotdY. Equations, constraints and source selections are left
            /// as they are; EliminateState removes the state's Y entries before calling this.
            /// </summary>
            private StateDefinition RemoveState(
                StateDefinition stateDefinition, int indexState)
            {
                SimpleSparseMatrix stateRemover =
                    this.BuildStateRemover(
                    stateDefinition.Y, indexState);
                NoisyLinearEquationSet oldEqSet = stateDefinition.EquationSet;
                NoisyLinearEquationSet newEqSet =
                    oldEqSet;
                EquationProjection eqProj = stateDefinition.EquationProjection;
                EquationProjection newEqProj = eqProj;
                StateConstraints newCs =
                    stateDefinition.Constraints;
                StateConstraints newCs2 = newCs;
                SimpleSparseMatrix oldStatedSdY =
                    stateDefinition.dSdY;
                SimpleSparseMatrix newdSdY =
                    oldStatedSdY;

                StackedVectorDefinition y = stateDefinition.Y;

                SimpleSparseMatrix newYdYdy = y.dYdy * stateRemover.Transpose;
                SimpleSparseMatrix newYdYdydot = y.dYdydot * stateRemover.Transpose;
                SimpleSparseMatrix newYdYdi = y.dYdi;
                SimpleSparseMatrix newYdydY = stateRemover * y.dydY;
                SimpleSparseMatrix newYdydotdY = stateRemover * y.dydotdY;
                SimpleSparseMatrix newYdidY = y.didY;
                StackedVectorDefinition y2 = new StackedVectorDefinition(
                    newYdYdy, newYdYdydot, newYdYdi,
                    newYdydY, newYdydotdY, newYdidY);
                
                StateDefinition result = new StateDefinition(
                    newEqSet, newCs2, y2, newEqProj, newdSdY);

                return result;
            }

            /// <summary>
            /// Returns the single Y row whose state-derivative selection for indexState is nonzero,
            /// or null when there is none or more than one.
            /// </summary>
            private int? FindUniqueYIndexStateDiff(
                StackedVectorDefinition Y, int indexState)
            {
                int insideCount = Y.dYdydot.Height;
                int? result = null;
                for (int iIn = 0; iIn < insideCount; iIn++)
                {
                    double value = Y.dYdydot[iIn, indexState];
                    if (value != 0.0)
                    {
                        if (result.HasValue)
                            return null;
                        result = iIn;
                    }
                }
                return result;
            }

            /// <summary>
            /// The same search over dYdy, giving the unique Y row of the state itself; the row
            /// count is taken from dYdydot's height.
            /// </summary>
            private int? FindUniqueYIndexState(
                StackedVectorDefinition Y, int indexState)
            {
                int insideCount = Y.dYdydot.Height;
                int? result = null;
                for (int iIn = 0; iIn < insideCount; iIn++)
                {
                    double value = Y.dYdy[iIn, indexState];
                    if (value != 0.0)
                    {
                        if (result.HasValue)
                            return null;
                        result = iIn;
                    }
                }
                return result;
            }

            /// <summary>
            /// Result of AddZ: StateDefinition carries the widened Y, while yIn and zIn are two
            /// further selection sets over the same widened vector.
            /// </summary>
            class ZAddTransformation
            {
                internal readonly StateDefinition StateDefinition;
                internal readonly StackedVectorDefinition yIn;
                internal readonly StackedVectorDefinition zIn;

                internal ZAddTransformation(StateDefinition stateDefinition,
                    StackedVectorDefinition yIn, StackedVectorDefinition zIn)
                {
                    this.StateDefinition = stateDefinition;
                    this.yIn = yIn;
                    this.zIn = zIn;
                }
            }

            /// <summary>
            /// Widens the state definition by numYZ = 2 × numY new entries of Y, with zeros added
            /// for them in the equations, constraints and dSdY. The new entries get identity
            /// selections: the first numZ act as new states and the second numZ as their
            /// derivatives. The returned definition's Y selects the old states followed by the new
            /// ones; yIn keeps the old selections, and zIn selects only the new entries.
            /// </summary>
            private ZAddTransformation AddZ(
                StateDefinition stateDefinition)
            {
                if (stateDefinition == null)
                    return null;

                int numY = stateDefinition.Y.dYdy.Width;
                int numRows = stateDefinition.Y.dYdy.Height;
                // There is one added variable per original state.
                int numZ = numY;
                int numYZ = numY * 2;

                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
    
                SimpleSparseMatrix oldEqSetA = eqSet.A;
                SimpleSparseMatrix oldEqSetV = eqSet.V;
                
                SimpleSparseMatrix newA =
                    SimpleSparseMatrix.PadRight(oldEqSetA, numYZ);

                SimpleSparseMatrix newV = oldEqSetV;
                NoisyLinearEquationSet newEqSet =
                    new NoisyLinearEquationSet(newA, newV);
                    
                StateConstraints oldStateConstraints = stateDefinition.Constraints;
                SimpleSparseMatrix oldInitialStateConstraintsY =
                    oldStateConstraints.Initial;
                SimpleSparseMatrix oldFinalStateConstraintsY =
                    oldStateConstraints.Final;
                SimpleSparseMatrix newInitialStateConstraintsY =
                    SimpleSparseMatrix.PadRight(oldInitialStateConstraintsY, numYZ);
                SimpleSparseMatrix newFinalStateConstraintsY =
                    SimpleSparseMatrix.PadRight(oldFinalStateConstraintsY, numYZ);
                StateConstraints newStateConstraints =
                    new StateConstraints(newInitialStateConstraintsY,
                    newFinalStateConstraintsY);

                StackedVectorDefinition Y = stateDefinition.Y;
                SimpleSparseMatrix newYdYdy =
                    SimpleSparseMatrix.PadBelow(Y.dYdy, numYZ);
                SimpleSparseMatrix newYdYdydot =
                    SimpleSparseMatrix.PadBelow(Y.dYdydot, numYZ);
                SimpleSparseMatrix newYdYdi =
                    SimpleSparseMatrix.PadBelow(Y.dYdi, numYZ);
                SimpleSparseMatrix newYdydY =
                    SimpleSparseMatrix.PadRight(Y.dydY, numYZ);
                SimpleSparseMatrix newYdydotdY =
                    SimpleSparseMatrix.PadRight(Y.dydotdY, numYZ);
                SimpleSparseMatrix newYdidY =
                    SimpleSparseMatrix.PadRight(Y.didY, numYZ);
                StackedVectorDefinition newYIn = new StackedVectorDefinition(
                    newYdYdy, newYdYdydot, newYdYdi,
                    newYdydY, newYdydotdY, newYdidY);

                // Places an identity in the first block of new rows, below the numRows original
                // rows, so the first numZ new entries act as values.
                SimpleSparseMatrix idYIn =
                    SimpleSparseMatrix.PadAbove(numRows,
                    SimpleSparseMatrix.PadBelow(
                    SimpleSparseMatrix.CreateIdentity(numZ), numZ));
                // Places an identity in the second block of new rows, so those entries act as
                // derivatives of the added variables.
                SimpleSparseMatrix idYOut =
                    SimpleSparseMatrix.PadAbove(numRows,
                    SimpleSparseMatrix.PadAbove(numZ,
                    SimpleSparseMatrix.CreateIdentity(numZ)));
                
                // Transposed form that reads the first block of new entries back out of Y.
                SimpleSparseMatrix idY_In =
                    SimpleSparseMatrix.PadLeft(numRows,
                    SimpleSparseMatrix.PadRight(
                    SimpleSparseMatrix.CreateIdentity(numZ), numZ));
                // Transposed form that reads the second block of new entries back out of Y.
                SimpleSparseMatrix idY_Out =
                    SimpleSparseMatrix.PadLeft(numRows,
                    SimpleSparseMatrix.PadLeft(numZ,
                    SimpleSparseMatrix.CreateIdentity(numZ)));

                StackedVectorDefinition newYOut = new StackedVectorDefinition(
                    idYIn, idYOut,
                    newYdYdi,
                    idY_In, idY_Out, newYdidY);


                StackedVectorDefinition newZIn = new StackedVectorDefinition(
                    SimpleSparseMatrix.Concat(newYdYdy, idYIn),
                    SimpleSparseMatrix.Concat(newYdYdydot, idYOut),
                    newYdYdi,
                    SimpleSparseMatrix.Stack(newYdydY, idY_In),
                    SimpleSparseMatrix.Stack(newYdydotdY, idY_Out),
                    newYdidY);

                // dSdY gets zero columns for the new entries, so the added variables never appear
                // in the projected states.
                SimpleSparseMatrix newdSdY =
                    SimpleSparseMatrix.PadRight(stateDefinition.dSdY, numYZ);
                // The projection is kept unchanged, since no equation row is added or removed
                // here.
                EquationProjection newEqProj =
                    stateDefinition.EquationProjection;

                StateDefinition outSys =
                    new StateDefinition(
                    newEqSet,
                    newStateConstraints, 
                    newZIn,
                    newEqProj,
                    newdSdY);
                ZAddTransformation result =
                    new ZAddTransformation(outSys, newYIn, newYOut);
                return result;
            }

            /// <summary>
            /// Appends rows as exact equations: A is stacked with them, V gets zero rows and
            /// columns for them, the erroneous projection gets zero columns, and the exact
            /// projection gets an identity block selecting the new rows. Y, constraints and dSdY
            /// are unchanged.
            /// </summary>
            private StateDefinition AddExactEquations(
                StateDefinition stateDefinition,
                SimpleSparseMatrix equations)
            {
                NoisyLinearEquationSet oldEqs = stateDefinition.EquationSet;
                SimpleSparseMatrix oldA = oldEqs.A;
                SimpleSparseMatrix oldV = oldEqs.V;

                SimpleSparseMatrix newA = SimpleSparseMatrix.Stack(oldA, equations);
                SimpleSparseMatrix newV =
                    SimpleSparseMatrix.PadBelowRight(oldV, equations.Height, equations.Height);

                NoisyLinearEquationSet newEqs = new NoisyLinearEquationSet(newA, newV);
                EquationProjection oldEqProj = stateDefinition.EquationProjection;
                SimpleSparseMatrix newErroneousProj =
                    SimpleSparseMatrix.PadRight(oldEqProj.Erroneous, equations.Height);
                SimpleSparseMatrix newExactProj =
                    SimpleSparseMatrix.Stack(
                        SimpleSparseMatrix.PadRight(oldEqProj.Exact, equations.Height),
                        SimpleSparseMatrix.PadLeft(oldEqProj.Width, 
                        SimpleSparseMatrix.CreateIdentity(equations.Height)));

                EquationProjection eqProj = new EquationProjection(newErroneousProj, newExactProj);

                StateDefinition outSys =
                    new StateDefinition(newEqs, stateDefinition.Constraints,
                    stateDefinition.Y, eqProj, stateDefinition.dSdY);

                return outSys;
            }

            /// <summary>
            /// Adds exact equations formed from the difference between yIn's derivative selection
            /// and zIn's state selection, then multiplies both constraint matrices by the identity
            /// plus zIn.dYdy times yIn.dydY.
            /// </summary>
            StateDefinition IdentifyZ(ZAddTransformation zAddTransform)
            {
                StateDefinition result = zAddTransform.StateDefinition;
                SimpleSparseMatrix equationConstraints =
                    zAddTransform.yIn.dydotdY -
                    zAddTransform.zIn.dydY;
                result = AddExactEquations(result, equationConstraints);

                int numY = result.Y.dYdy.Height;
                SimpleSparseMatrix II =
                    SimpleSparseMatrix.CreateIdentity(numY) +
                    zAddTransform.zIn.dYdy *
                    zAddTransform.yIn.dydY;

                StateConstraints outCs = result.Constraints;
                SimpleSparseMatrix newInitial = outCs.Initial * II;
                SimpleSparseMatrix newFinal = outCs.Final * II;
                StateConstraints outCs2 =
                    new StateConstraints(newInitial, newFinal);

                StateDefinition outSys2 =
                    new StateDefinition(result.EquationSet, outCs2,
                    result.Y, result.EquationProjection, result.dSdY);

                return outSys2;
            }

            /// <summary>
            /// Adds the z variables and their link equations, then forms the weighted residual
            /// matrices: covariance C from the erroneous projection and V, and weight W = Eᵀ C⁻¹ E
            /// for the erroneous rows E. The stationarity rows built from W and the selections are
            /// added as exact equations, and the boundary terms are stacked under both the initial
            /// and the final constraints. C has to be invertible for the weighting matrix.
            /// </summary>
            private StateDefinition SolveNoisyStates(StateDefinition stateDefinition)
            {
                if (stateDefinition == null)
                    return null;

                ZAddTransformation zAddTransform = AddZ(stateDefinition);
                stateDefinition = zAddTransform.StateDefinition;
                stateDefinition = IdentifyZ(zAddTransform);

                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
                SimpleSparseMatrix errorEqs =
                    stateDefinition.EquationProjection.Erroneous * eqSet.A;
                SimpleSparseMatrix V = eqSet.V;
                SimpleSparseMatrix covariance =
                    stateDefinition.EquationProjection.Erroneous * V *
                    stateDefinition.EquationProjection.Erroneous.Transpose;
                SimpleSparseMatrix errorEqsTransposed = errorEqs.Transpose;
                SimpleSparseMatrix weightingMatrix = covariance.Inverse;
                StackedVectorDefinition yIn = zAddTransform.yIn;
                SimpleSparseMatrix W =
                    errorEqsTransposed * weightingMatrix * errorEqs;

                // m_didotdi carries source values into their derivative source slots for the term
                // that couples state derivatives with source derivatives.
                SimpleSparseMatrix stationarityEqs =
                    yIn.dYdy.Transpose * W * yIn.dYdy * yIn.dydY -
                    yIn.dYdy.Transpose * W * yIn.dYdydot * zAddTransform.zIn.dydotdY +
                    yIn.dYdy.Transpose * W * yIn.dYdydot * yIn.dydotdY -
                    yIn.dYdydot.Transpose * W * yIn.dYdy * yIn.dydotdY -
                    yIn.dYdydot.Transpose * W * yIn.dYdi * m_didotdi * yIn.didY +
                    yIn.dYdy.Transpose * W * yIn.dYdi * yIn.didY;
                // The stationarity rows become exact equations, so they are imposed exactly rather
                // than weighted.
                stateDefinition = AddExactEquations(stateDefinition, stationarityEqs);

                // The same boundary rows are appended to both the initial and the final
                // constraints.
                SimpleSparseMatrix boundaryTerms =
                    yIn.dYdy.Transpose * W * yIn.dYdydot * zAddTransform.zIn.dydY +
                    yIn.dYdydot.Transpose * W * yIn.dYdy * yIn.dydY +
                    yIn.dYdydot.Transpose * W * yIn.dYdi * yIn.didY;
                SimpleSparseMatrix newInitial = SimpleSparseMatrix.Stack(
                    stateDefinition.Constraints.Initial, boundaryTerms);
                SimpleSparseMatrix newFinal = SimpleSparseMatrix.Stack(
                    stateDefinition.Constraints.Final, boundaryTerms);
                StateConstraints newCs =
                    new StateConstraints(newInitial, newFinal);

                stateDefinition = new StateDefinition(
                    stateDefinition.EquationSet, newCs, stateDefinition.Y,
                    stateDefinition.EquationProjection, stateDefinition.dSdY);
                return stateDefinition;
            }

            /// <summary>
            /// Recombines rows so that the error equations no longer involve state derivatives:
            /// each erroneous row gets minus errorMatrix times the inverse of exactMatrix times the
            /// exact rows, both matrices being the rows' coefficients on state derivatives. The
            /// result has the exact rows first and the erroneous rows after, and the projections
            /// become identity blocks in that order. exactMatrix must be square and invertible.
            /// </summary>
            private StateDefinition EliminateExactDiffsFromErrorEqs(StateDefinition
                stateDefinition)
            {
                int numErrEqs = stateDefinition.EquationProjection.NumErrorEquations;
                int numExactEqs = stateDefinition.EquationProjection.NumExactEquations;
                StackedVectorDefinition Y = stateDefinition.Y;
                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
                SimpleSparseMatrix exactMatrix =
                    stateDefinition.EquationProjection.Exact *
                    eqSet.A * Y.dYdydot;
                SimpleSparseMatrix errorMatrix =
                    stateDefinition.EquationProjection.Erroneous *
                    eqSet.A * Y.dYdydot;
                SimpleSparseMatrix constraintIdentity =
                    SimpleSparseMatrix.PadBelow(
                        SimpleSparseMatrix.CreateIdentity(numExactEqs),
                        numErrEqs);
                SimpleSparseMatrix projIdentity =
                    SimpleSparseMatrix.PadAbove(numExactEqs,
                        SimpleSparseMatrix.CreateIdentity(numErrEqs));
                SimpleSparseMatrix newEqProj =
                    constraintIdentity * stateDefinition.EquationProjection.Exact +
                    projIdentity * stateDefinition.EquationProjection.Erroneous -
                    projIdentity * errorMatrix * exactMatrix.Inverse *
                    stateDefinition.EquationProjection.Exact;
                SimpleSparseMatrix newA = newEqProj * eqSet.A;
                // Noise is transformed as P V Pᵀ for the row recombination P, so correlations
                // follow the new rows.
                SimpleSparseMatrix newV = newEqProj * eqSet.V * newEqProj.Transpose;

                NoisyLinearEquationSet newEqs = new NoisyLinearEquationSet(newA, newV);

                StackedVectorDefinition newY = Y;

                SimpleSparseMatrix exactProj =
                    SimpleSparseMatrix.PadRight(
                        SimpleSparseMatrix.CreateIdentity(numExactEqs), numErrEqs);
                SimpleSparseMatrix erroneousProj =
                    SimpleSparseMatrix.PadLeft(numExactEqs,
                        SimpleSparseMatrix.CreateIdentity(numErrEqs));
                EquationProjection eqProj =
                    new EquationProjection(erroneousProj, exactProj);

                StateConstraints cs = stateDefinition.Constraints;
                
                StateDefinition result =
                    new StateDefinition(
                          newEqs,
                          cs,
                          newY,
                          eqProj,
                          stateDefinition.dSdY);

                return result;
            }

            /// <summary>
            /// Eliminates the given state's derivative column, using the chosen row as pivot.
            /// </summary>
            private StateDefinition ConvertStateDiffsToErrors(
                    StateDefinition stateDefinition,
                    int indexState,
                    int indexRowKnownStateDiff,
                    InitialYMap yMap)
            {
                int indexRawColState = yMap.StateDiffRawIndices[indexState];
                StateDefinition eliminatedSource =
                    GaussEliminate(stateDefinition,
                    indexRowKnownStateDiff, indexRawColState);
                return eliminatedSource;
            }


            /// <summary>
            /// For each state, picks among the rows containing its derivative the one with the
            /// smallest variance over squared coefficient, and pivots on it when more than one row
            /// contains the derivative. With coefficient 2 and variance 4 the criterion is 1; with
            /// coefficient 1 and variance 0.5 it is 0.5, so the second row wins.
            /// </summary>
            private StateDefinition ConvertStateDiffsToErrors_AdLib(
                StateDefinition stateDefinition, InitialYMap yMap)
            {
                for (int iState = 0; iState < stateDefinition.Y.dYdydot.Width; iState++)
                {
                    // The Value call throws InvalidOperationException when the state has no unique
                    // derivative entry in Y.
                    int indexYRow =
                        FindUniqueYIndexStateDiff(stateDefinition.Y, iState).Value;
                    int? bestÃntrolRow = null;
                    double bestÃriterion = double.PositiveInfinity;
                    int nonzero = 0;
                    for (int iRow = 0;
                        iRow < stateDefinition.EquationSet.Height;
                        iRow++)
                    {
                        double value =
                            stateDefinition.EquationSet.A[iRow, indexYRow];
                        if (value != 0.0)
                        {
                            double cov =
                                stateDefinition.EquationSet.V[iRow, iRow];
                            double criterion = cov / (value * value);
                            double? nullableCriterion = criterion;
                            if (!bestÃntrolRow.HasValue ||
                                criterion < bestÃriterion)
                            {
                                bestÃntrolRow = iRow;
                                bestÃriterion = criterion;
                            }
                            nonzero++;
                        }
                    }
                    // Pivoting is skipped when just one row contains the derivative, since there
                    // is nothing to eliminate it from.
                    if (bestÃntrolRow != null && nonzero > 1)
                    {
                        stateDefinition = ConvertStateDiffsToErrors(
                            stateDefinition, iState, bestÃntrolRow.Value,
                            yMap);
                    }
                }
                return stateDefinition;
            }

            private StateDefinition ConvertStateDiffsToErrors(
                StateDefinition stateDefinition)
            {
                InitialYMap yMap = m_initialYMap;
                return ConvertStateDiffsToErrors_AdLib(stateDefinition, yMap);
            }



            /// <summary>
            /// Returns the Y row with the largest absolute dYdy entry for the state, or -1 when
            /// dYdy has no rows.
            /// </summary>
            private int GetStackedStateIndex(
                StateDefinition stateDefinition,
                int indexState)
            {
                int retVal = -1;
                double max = double.NegativeInfinity;
                StackedVectorDefinition Y = stateDefinition.Y;
                SimpleSparseMatrix dydiff = Y.dYdy;
                for (int i = 0; i < dydiff.Height; i++)
                {
                    double val = dydiff[i, indexState];
                    double abs = System.Math.Abs(val);
                    if (abs > max)
                    {
                        max = abs;
                        retVal = i;
                    }
                }
                return retVal;
            }
            
            /// <summary>
            /// Removes a state whose value is fixed by one equation: pivots on that equation at the
            /// state's Y row, drops the equation from the exact projection, removes the state's
            /// derivative entry and value entry from Y, and finally removes the state column.
            /// Entries are removed before the state, since the lookups need the state column to
            /// find them.
            /// </summary>
            private StateDefinition EliminateState(StateDefinition stateDefinition,
                int indexState, int indexEqKnownState)
            {
                int indexStackedState = GetStackedStateIndex(
                    stateDefinition, indexState);
                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
                
                
                stateDefinition = GaussEliminate(stateDefinition,
                    indexEqKnownState, indexStackedState);
                // The remaining equation line is converted to an exact constraint
                stateDefinition = RemoveEquation(stateDefinition,
                    indexEqKnownState, true);
                int indexRemovedStateDiff =
                    FindUniqueYIndexStateDiff(stateDefinition.Y, indexState).Value;
                stateDefinition = RemoveEntry(stateDefinition,
                    indexRemovedStateDiff);
                int indexRemovedState =
                    FindUniqueYIndexState(stateDefinition.Y, indexState).Value;
                stateDefinition = RemoveEntry(stateDefinition,
                    indexRemovedState);
                stateDefinition = RemoveState(stateDefinition,
                    indexState);

                return stateDefinition;
            }

            /// <summary>
            /// Walks the states from last to first, so removing a state does not shift the indices
            /// still to be visited. A state whose derivative occurs in no equation is eliminated
            /// through the row with the smallest variance over squared coefficient on its value. If
            /// the best criterion is positive and the number of such rows is not one,
            /// CalculationFailedException is thrown; with no rows the criterion stays infinite, so
            /// that case throws too.
            /// </summary>
            private StateDefinition EliminateStatelessStates_AdLib(
                StateDefinition stateDefinition)
            {
                int indexState = stateDefinition.Y.dYdydot.Width;
                while (--indexState >= 0)
                {
                    int indexStackedState =
                        FindUniqueYIndexStateDiff(stateDefinition.Y, indexState).Value;
                    bool occursInEquation = false;
                    for (int i = 0;
                        i < stateDefinition.EquationSet.Height;
                        i++)
                    {
                        double val = stateDefinition.EquationSet.A[i, indexStackedState];
                        if (val != 0.0)
                        {
                            occursInEquation = true;
                            break;
                        }
                    }
                    // States whose derivative occurs in no equation
                    if (!occursInEquation)
                    {
                        int indexEqOfState =
                            FindUniqueYIndexState(stateDefinition.Y, indexState).Value;
                        int? chosenPrunedEquation = null;
                        double bestquationPruningCriterion =
                            double.PositiveInfinity;
                        int numNonZero = 0;
                        for (int i = 0;
                            i < stateDefinition.EquationSet.Height;
                            i++)
                        {
                            double stateValue =
                                stateDefinition.EquationSet.A[i, indexEqOfState];
                            if (stateValue != 0.0)
                            {
                                double varianceOfEquation =
                                    stateDefinition.EquationSet.V[i, i];
                                double equationPruningCriterion =
                                    varianceOfEquation / (stateValue * stateValue);
                                double? nullableCriterion =
                                    equationPruningCriterion;
                                if (!chosenPrunedEquation.HasValue ||
                                    equationPruningCriterion < bestquationPruningCriterion)
                                {
                                    chosenPrunedEquation = i;
                                    bestquationPruningCriterion =
                                        equationPruningCriterion;
                                }
                                numNonZero++;
                            }
                        }
                        if (bestquationPruningCriterion > 0.0 &&
                            numNonZero != 1)
                            throw new CalculationFailedException();
                        stateDefinition =
                            EliminateState(stateDefinition, indexState,
                            chosenPrunedEquation.Value);
                    }
                }
                return stateDefinition;
            }

            /// <summary>
            /// For each state, looks up its unique derivative entry in Y; the Value call throws if
            /// some state lacks one.
            /// </summary>
            private void VerifyDiffEquationsExact(StateDefinition stateDefinition)
            {
                int numStates = stateDefinition.Y.dYdy.Width;

                SimpleSparseMatrix A = stateDefinition.EquationSet.A;
                int numRows = A.Height;
                SimpleSparseMatrix V = stateDefinition.EquationSet.V;
                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
                SimpleSparseMatrix proj = stateDefinition.EquationProjection.Erroneous;
                int numProjRows = proj.Height;
                for (int indexState = 0; indexState < numStates; indexState++)
                {
                    int indexStackedState =
                        FindUniqueYIndexStateDiff(stateDefinition.Y,
                        indexState).Value;
                    for (int iRow = 0; iRow < numRows; iRow++)
                    {
                        double myStateCoefficient = A[iRow, indexStackedState];
                    }
                }
            }

            /// <summary>
            /// Substitutes the inverse of the exact equations' derivative matrix into the state and
            /// derivative selections, and applies the resulting projector to A, both constraint
            /// matrices and dSdY. V, Y and the projection are kept as they are.
            /// </summary>
            private StateDefinition InvertDiffEquations(
                StateDefinition stateDefinition)
            {
                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
                StackedVectorDefinition Y = stateDefinition.Y;
                SimpleSparseMatrix A = eqSet.A;
                SimpleSparseMatrix V = eqSet.V;
                SimpleSparseMatrix exactErrorEqs =
                    stateDefinition.EquationProjection.Exact * A;
                SimpleSparseMatrix diffMatrix = exactErrorEqs * Y.dYdydot;
                SimpleSparseMatrix linearProjector =
                    Y.dYdy * Y.dydY + Y.dYdydot * Y.dydotdY +
                    Y.dYdi * Y.didY;
                SimpleSparseMatrix diffMatrixInv = diffMatrix.Inverse;
                SimpleSparseMatrix newLinearProjector =
                    Y.dYdy * diffMatrixInv * Y.dydY +
                    Y.dYdydot * diffMatrixInv * Y.dydotdY +
                    Y.dYdi * Y.didY;
                // The new linear projector should eliminate the existing 
                // exact equations while maintaining the linear projection

                SimpleSparseMatrix newA = A * newLinearProjector;
                SimpleSparseMatrix newV = V;
                 
                NoisyLinearEquationSet newEqSet =
                    new NoisyLinearEquationSet(newA, newV);

                SimpleSparseMatrix newLinearProjectorInverse =
                    newLinearProjector.Inverse;

                StackedVectorDefinition newY = Y;

                EquationProjection eqProj = stateDefinition.EquationProjection;
                // differential equations stay exact

                SimpleSparseMatrix newDiffMatrix =
                    eqProj.Exact * newEqSet.A * newY.dYdydot;

                // The next thing to do is to include the projection matrix
                // into the state constraints
                StateConstraints cs = stateDefinition.Constraints;
                SimpleSparseMatrix newInitialStates = cs.Initial * newLinearProjector;
                SimpleSparseMatrix newFinalStates = cs.Final * newLinearProjector;
                StateConstraints newCs =
                    new StateConstraints(newInitialStates, newFinalStates);

                SimpleSparseMatrix newdSdY =
                    stateDefinition.dSdY * newLinearProjector;

                StateDefinition result =
                    new StateDefinition(newEqSet, newCs, newY, eqProj,
                        newdSdY);

                return result;
            }


            /// <summary>
            /// Solves the exact equations for the derivatives, ydot = -D⁻¹ L y, where D and L are
            /// their coefficients on derivatives and states, and diagonalizes that matrix. The
            /// eigenvector transform is applied to the state and derivative selections, and the
            /// exact rows are recombined by D times the inverse transform times D⁻¹, so the system
            /// separates into independent modes. Returns null when the solve matrix is not as tall
            /// as the exact rows or diagonalization fails.
            /// </summary>
            private StateDefinition DiagonalizeDiffEquations(
                StateDefinition stateDefinition)
            {
                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
                StackedVectorDefinition Y = stateDefinition.Y;
                SimpleSparseMatrix A = eqSet.A;
                SimpleSparseMatrix V = eqSet.V;
                SimpleSparseMatrix exactErrorEqs =
                    stateDefinition.EquationProjection.Exact * A;
                SimpleSparseMatrix diffMatrix = exactErrorEqs * Y.dYdydot;
                SimpleSparseMatrix linearRelation =
                    exactErrorEqs * Y.dYdy;
                SimpleSparseMatrix parameterSolve =
                    -diffMatrix.Inverse * linearRelation;
                double[,] parameterSolveEntries = parameterSolve.Entries;
                int parameterSolveRows = parameterSolve.Height;
                int exactRows = stateDefinition.EquationProjection.Exact.Height;
                // The number of solved rows must equal the number of exact equations.
                if (parameterSolveRows != exactRows)
                    return null;

                double[,] eigenVectors =
                    new double[parameterSolveRows, parameterSolveRows];
                double[] eigenValues = new double[parameterSolveRows];
                double[,] eigenVectorsInv =
                    new double[parameterSolveRows, parameterSolveRows];
                // Uses a per-thread utility instance; a false result from it turns into a null
                // definition.
                bool worked = GaltaVan.Util.NetMatrixUtilities.ThreadInstance.Diagonalize(
                    parameterSolveEntries,
                    eigenVectors, eigenValues, eigenVectorsInv);
                if (!worked)
                    return null;

                SimpleSparseMatrix eigenVectorDiagonalizer =
                    new SimpleSparseMatrix(eigenVectorsInv);

                SimpleSparseMatrix linearProjector =
                    stateDefinition.Y.dYdy * eigenVectorDiagonalizer *
                    stateDefinition.Y.dydY +
                    stateDefinition.Y.dYdydot * eigenVectorDiagonalizer *
                    stateDefinition.Y.dydotdY +
                    stateDefinition.Y.dYdi * stateDefinition.Y.didY;

                int numErrEqs = stateDefinition.EquationProjection.Erroneous.Height;
                SimpleSparseMatrix constraintIdentity =
                    SimpleSparseMatrix.PadBelow(
                    SimpleSparseMatrix.CreateIdentity(exactRows),
                    numErrEqs);
                SimpleSparseMatrix projIdentity =
                    SimpleSparseMatrix.PadAbove(exactRows,
                    SimpleSparseMatrix.CreateIdentity(numErrEqs));
                // Recombined exact rows are placed first and erroneous rows follow unchanged,
                // matching the identity projections built below.
                SimpleSparseMatrix newEqProj =
                    constraintIdentity * diffMatrix * eigenVectorDiagonalizer.Inverse *
                    diffMatrix.Inverse * stateDefinition.EquationProjection.Exact +
                    projIdentity * stateDefinition.EquationProjection.Erroneous;
                SimpleSparseMatrix newA =
                    newEqProj * eqSet.A * linearProjector;
                SimpleSparseMatrix newV = newEqProj * eqSet.V * newEqProj.Transpose;

                NoisyLinearEquationSet newEqs = new NoisyLinearEquationSet(newA, newV);

                SimpleSparseMatrix linearProjectorInverse = linearProjector.Inverse;

                StackedVectorDefinition newY = Y;

                SimpleSparseMatrix exactProj =
                    SimpleSparseMatrix.PadRight(
                    SimpleSparseMatrix.CreateIdentity(exactRows), numErrEqs);
                SimpleSparseMatrix erroneousProj =
                    SimpleSparseMatrix.PadLeft(exactRows,
                    SimpleSparseMatrix.CreateIdentity(numErrEqs));
                EquationProjection eqProj =
                    new EquationProjection(erroneousProj, exactProj);

                StateConstraints cs = stateDefinition.Constraints;
                SimpleSparseMatrix newInitialStates = cs.Initial * linearProjector;
                SimpleSparseMatrix newFinalStates = cs.Final * linearProjector;
                StateConstraints newCs =
                    new StateConstraints(newInitialStates, newFinalStates);

                SimpleSparseMatrix newdSdY =
                    stateDefinition.dSdY * linearProjector;

                StateDefinition result = new StateDefinition(
                    newEqs, newCs, newY, eqProj, newdSdY);
                return result;
            }

            /// <summary>
            /// Returns A[i,i] for each row i, reading as many entries as A has rows.
            /// </summary>
            double[] GetDiagonal(SimpleSparseMatrix A)
            {
                int n = A.Height;
                double[] result = new double[n];
                for (int i = 0; i < n; i++)
                    result[i] = A[i, i];
                return result;
            }

            /// <summary>
            /// Reads the final system in the form ydot = Λ y + G i: Λ comes from the diagonal of
            /// -D⁻¹ L and G from -D⁻¹ times the exact rows' source coefficients. Residuals of the
            /// erroneous rows are Q y + B i, weighted by the inverse of their covariance, and the
            /// initial and final constraints are split into state and source parts.
            /// </summary>
            private LinDiffLagrangian AssembleFinalEquationSet(
                StateDefinition stateDefinition)
            {
                NoisyLinearEquationSet eqSet = stateDefinition.EquationSet;
                StackedVectorDefinition Y = stateDefinition.Y;

                SimpleSparseMatrix A = eqSet.A;
                SimpleSparseMatrix exactErrorEqs =
                    stateDefinition.EquationProjection.Exact * A;
                SimpleSparseMatrix diffMatrix = exactErrorEqs * Y.dYdydot;
                SimpleSparseMatrix linearRelation =
                    exactErrorEqs * Y.dYdy;
                // After DiagonalizeDiffEquations this matrix is taken as diagonal, and only its
                // diagonal entries are passed on.
                SimpleSparseMatrix parameterSolve =
                    -diffMatrix.Inverse * linearRelation;
                SimpleSparseMatrix integrationSolve =
                    -diffMatrix.Inverse * exactErrorEqs * Y.dYdi;

                SimpleSparseMatrix errorEqs =
                    stateDefinition.EquationProjection.Erroneous * A;
                SimpleSparseMatrix Q = errorEqs * Y.dYdy;
                SimpleSparseMatrix B = errorEqs * Y.dYdi;

                SimpleSparseMatrix covariance =
                    stateDefinition.EquationProjection.Erroneous *
                    eqSet.V * stateDefinition.EquationProjection.Erroneous.Transpose;
                SimpleSparseMatrix weightingMatrix = covariance.Inverse;

                StateConstraints stateConstraints = stateDefinition.Constraints;
                SimpleSparseMatrix initialStateConstraints = stateConstraints.Initial * Y.dYdy;
                SimpleSparseMatrix finalStateConstraints = stateConstraints.Final * Y.dYdy;
                SimpleSparseMatrix initialInputConstraints = stateConstraints.Initial * Y.dYdi;
                SimpleSparseMatrix finalInputConstraints = stateConstraints.Final * Y.dYdi;

                LinDiffEquationSet linearEquationSet =
                    new LinDiffEquationSet(
                    GetDiagonal(parameterSolve), 
                    integrationSolve,
                    new SimpleSparseMatrix[2]{initialStateConstraints,
                    finalStateConstraints},
                    new SimpleSparseMatrix[2]{initialInputConstraints,
                    finalInputConstraints});
                LinDiffLagrangian result = new LinDiffLagrangian(
                    linearEquationSet, Q, B, weightingMatrix);
                return result;
            }


            /// <summary>
            /// Runs the transformation chain: z variables and stationarity conditions, removal of
            /// derivatives from the error equations, the per-state derivative lookup, then
            /// diagonalization. A null from DiagonalizeDiffEquations passes through as the result.
            /// </summary>
            private StateDefinition Massage(StateDefinition stateDefinition)
            {
                stateDefinition = SolveNoisyStates(stateDefinition);
                // At this stage, all dydot are isolated
                stateDefinition = EliminateExactDiffsFromErrorEqs(stateDefinition);
                VerifyDiffEquationsExact(stateDefinition);

                stateDefinition = DiagonalizeDiffEquations(stateDefinition);
                return stateDefinition;
            }

            /// <summary>
            /// Returns null when the raw definition fails the superficial check, skipping the
            /// transformations.
            /// </summary>
            private StateDefinition GetStateDefinition(double[] parameters)
            {
                StateDefinition stateDefinition =
                    RetrieveRawStateDefinition(parameters, m_initialYMap);
                if (!CheckSuperficialValidity(stateDefinition))
                    return null;
                stateDefinition = Massage(stateDefinition);
                return stateDefinition;
            }

            /// <summary>
            /// A null from GetStateDefinition, for a failed check or a failed diagonalization, is
            /// returned as null.
            /// </summary>
            public LinDiffLagrangian GetLagrangian(double[] parameters)
            {
                StateDefinition stateDefinition = GetStateDefinition(parameters);
                if (stateDefinition == null)
                    return null;
                LinDiffLagrangian result = AssembleFinalEquationSet(
                    stateDefinition);
                return result;
            }

            /// <summary>
            /// GetLagrangian returns null on invalid input, and null is then returned here.
            /// </summary>
            public LinDiffEquationSet GetEquationSet(double[] parameters)
            {
                LinDiffLagrangian lagrangian = GetLagrangian(parameters);
                if (lagrangian == null)
                    return null;
                return lagrangian.LinDiffEquationSet;
            }

            /// <summary>
            /// Always returns the shared empty array.
            /// </summary>
            public int[] GuaranteedLinearParameterIndices
            {
                get
                {
                    return s_EmptyIndicesArray;
                }
            }


            /// <summary>
            /// Collects input values for one time point and turns them into AssembledSources.
            /// Callers call Begin, then Input once for each non-calculated input, then End; End
            /// fills the derivative inputs by finite differences and records the result on the
            /// owning CompiledEquationSet for the next time point.
            /// </summary>
            class CompiledSourceAssembler : ILinDiffSourceAssembler
            {
                CompiledEquationSet m_owner;
                AbsTime m_timeCurrentInput;
                /// <summary>
                /// A null entry marks a slot not yet given for the current time point.
                /// </summary>
                double?[] m_inputs;

                internal CompiledSourceAssembler(
                    CompiledEquationSet owner)
                {
                    m_owner = owner;
                    m_inputs = new double?[m_owner.m_owner.NumSourceTerms];
                }

                /// <summary>
                /// Clears all inputs and fixes the identity slot at 1.0, so callers never supply
                /// it.
                /// </summary>
                public void Begin(AbsTime time)
                {
                    for (int i = 0; i < m_inputs.Length; i++)
                        m_inputs[i] = null;
                    m_timeCurrentInput = time;

                    m_inputs[m_owner.m_owner.Identity.Index] = 1.0;
                }

                /// <summary>
                /// Accepts a value only for an input term that is neither the identity nor
                /// calculated, and only once per Begin. The value is stored at the term's
                /// IndexSource.
                /// </summary>
                public void Input(HandleLinearTerm hTerm, double value)
                {
                    int indexRawTerm = hTerm.Index;
                    Term term = m_owner.m_owner.GetTerm(indexRawTerm);
                    if (term is IdentityTerm)
                        throw new ArgumentException("Identity cannot be specified");
                    if (!(term is InputTerm))
                        throw new ArgumentException("Only input terms can be specified");
                    if (m_owner.m_owner.m_isCalculated.ContainsKey(indexRawTerm) &&
                        m_owner.m_owner.m_isCalculated[indexRawTerm])
                        throw new ArgumentException("Calculated source terms cannot be specified");
                    InputTerm inputTerm = (InputTerm)term;
                    int indexSource = inputTerm.IndexSource;
                    if (m_inputs[indexSource] != null)
                        throw new InvalidOperationException(
                        "Input has already been specified");
                    m_inputs[indexSource] = value;
                }

                /// <summary>
                /// Throws, naming the first source that has no value and is not calculated.
                /// </summary>
                void AssertHaveAllInput()
                {
                    for (int iSource = 0; iSource < m_inputs.Length; iSource++)
                    {
                        SourceTerm term = m_owner.m_owner.GetSourceTerm(iSource);
                        if (m_inputs[iSource] == null)
                        {
                            int indexTerm = term.Handle.Index;
                            if (!(m_owner.m_owner.m_isCalculated.ContainsKey(
                                indexTerm) &&
                                m_owner.m_owner.m_isCalculated[indexTerm]))
                                throw new InvalidOperationException(
                                    String.Format("Input missing {0}",
                                        term.Name));
                        }
                    }
                }

                /// <summary>
                /// Fills each derivative source by a backward difference: (current value - value at
                /// the last End) / (current time - last time). With values 3 and 5 at times 10 and
                /// 12, the derivative is (5 - 3)/2 = 1. Each chain follows the derivative map, so a
                /// second derivative is the difference between the first derivative just computed
                /// and the one stored last time. With no earlier assembly, derivatives are set to
                /// 0.
                /// </summary>
                void Differentiate()
                {
                    AssembledSources lastInput = m_owner.LastInput;
                    double invTimeDiff = 0.0;
                    // Equal times give an infinite inverse difference, as double division by zero
                    // does.
                    if (lastInput != null)
                        invTimeDiff = 1.0 /
                            (m_timeCurrentInput.ToDouble() - lastInput.Time.ToDouble());
                    for (int iDiffGroup = 0;
                        iDiffGroup < m_owner.m_owner.m_differentiatedSourceTermIndices.Count;
                        iDiffGroup++)
                    {
                        int indexTermDiff;
                        for (int indexTerm = m_owner.m_owner.m_differentiatedSourceTermIndices[iDiffGroup];
                            m_owner.m_owner.m_termDerivativeHash.ContainsKey(indexTerm);
                            indexTerm = indexTermDiff)
                        {
                            SourceTerm term = (SourceTerm)m_owner.m_owner.GetTerm(indexTerm);
                            int indexImmediateTerm = term.IndexSource;
                            indexTermDiff =
                                m_owner.m_owner.m_termDerivativeHash[indexTerm];
                            double? valueImmediate = m_inputs[indexImmediateTerm];
                            // A missing value leaves the derivative slot unset, which Assemble
                            // then turns into 0.
                            if (valueImmediate != null)
                            {
                                SourceTerm termDiff = (SourceTerm)m_owner.m_owner.GetTerm(indexTermDiff);
                                int indexImmediateTermDiff = termDiff.IndexSource;
                                double lastImmediateValue;
                                if (lastInput == null)
                                    lastImmediateValue = 0.0;
                                else
                                    lastImmediateValue = (m_inputs[indexImmediateTerm].Value -
                                        lastInput.Coeffs[indexImmediateTerm]) * invTimeDiff;
                                m_inputs[indexImmediateTermDiff] = lastImmediateValue;
                            }
                        }
                    }
                }

                /// <summary>
                /// Converts the inputs to a plain array, with 0 for any slot still null.
                /// </summary>
                AssembledSources Assemble()
                {
                    double[] coeffs = new double[m_inputs.Length];
                    for (int iTerm = 0; iTerm < m_inputs.Length; iTerm++)
                    {
                        double? nullableCoeff = m_inputs[iTerm];
                        if (nullableCoeff != null)
                            coeffs[iTerm] = nullableCoeff.Value;
                    }
                    AssembledSources assembledSource =
                        new AssembledSources(m_timeCurrentInput, coeffs);
                    return assembledSource;
                }

                /// <summary>
                /// The order is required: missing inputs are checked before derivatives are
                /// computed from them, and the result becomes LastInput only after it is assembled.
                /// </summary>
                public AssembledSources End()
                {
                    this.AssertHaveAllInput();
                    this.Differentiate();
                    AssembledSources assembledSources = Assemble();
                    m_owner.SetLastInput(assembledSources);
                    return assembledSources;
                }

            }

            #endregion

            /// <summary>
            /// Each access returns a new assembler, but all of them share LastInput through this
            /// set.
            /// </summary>
            public ILinDiffSourceAssembler SourceAssembler
            {
                get { return new CompiledSourceAssembler(this); }
            }

            /// <summary>
            /// Projects a linear term onto the final states and inputs. Missing coefficients are
            /// read through GetCoeff. It returns null when GetStateDefinition returns null.
            /// </summary>
            public LinDiffProjection GetProjection(LinearSystem term, double[] parameters)
            {
                StateDefinition stateDefinition = GetStateDefinition(parameters);
                if (stateDefinition == null)
                    return null;
                // Both projectors carry a vector through Y and then onto the final states through
                // dSdY.
                SimpleSparseMatrix statesProj = stateDefinition.dSdY * stateDefinition.Y.dYdy;
                SimpleSparseMatrix inputProj = stateDefinition.dSdY * stateDefinition.Y.dYdi;
                double[] coeffs = term.Coeffs;
                // The term's coefficients at the source and state raw indices are gathered into
                // single-column vectors.
                int[] sourceIndices = m_initialYMap.SourceRawIndices;
                double[,] inputEntries = new double[sourceIndices.Length, 1];
                for (int iRaw = 0; iRaw < sourceIndices.Length; iRaw++)
                {
                    inputEntries[iRaw, 0] =
                        LinDiffSystemBuilder.GetCoeff(coeffs, sourceIndices[iRaw]);
                }
                SimpleSparseMatrix inputVector =
                    new SimpleSparseMatrix(inputEntries);
                int[] stateIndices = m_initialYMap.StateRawIndices;
                double[,] stateEntries = new double[stateIndices.Length, 1];
                for (int iState = 0; iState < stateIndices.Length; iState++)
                {
                    stateEntries[iState, 0] =
                        LinDiffSystemBuilder.GetCoeff(coeffs, stateIndices[iState]);
                }
                SimpleSparseMatrix statesVector = new SimpleSparseMatrix(stateEntries);

                SimpleSparseMatrix vectorOfInputProjections =
                    inputProj * inputVector;
                SimpleSparseMatrix vectorOfStateProjections =
                    statesProj * statesVector;

                // Both products are single columns, read back as plain arrays.
                double[] stateProj =
                    vectorOfStateProjections.GetColumn(0);
                double[] inputProjs =
                    vectorOfInputProjections.GetColumn(0);
                LinDiffProjection result = new
                    LinDiffProjection(stateProj, inputProjs);
                return result;
            }
        }
    }
}
