/*
 * Fits the parameters of a linear differential-equation model to a stream of source samples by
 * minimising a weighted squared error that is built from exponential (Laplace) integrals of the
 * sources. Begin copies the guess and step sizes, and Initialize sorts the parameters into linear
 * ones, solved exactly by least squares, and non-linear ones, stepped by a damped Newton-Raphson
 * search and by random perturbation. It also allocates one shared ApproximateLaplaceIntegralSet2
 * and four SelectLaplaceIntegralSet2 views of it, one each for the current solution, trial
 * samples, the provided guess and the hint. Each Input accumulates faded source sums and feeds the
 * integrators, then calls Iterate unless an input set is open. Iterate commits whichever candidate
 * gives the lowest error into currentGuess and currentLaplaceIntegralSet.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using GaltaVan;
using GaltaVan.Error;
using GaltaVan.Diagnostics;
using GaltaVan.Collections;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.DataReaders;

namespace GaltaVan.LabAssistant.Util.Dynamics
{

    /// <summary>
    /// Stateful fitter: Begin must succeed before Input, BeginInputSet/EndInputSet or
    /// PerformIterations do any work. Several settings are locked once fitting has started.
    /// </summary>
    public class LinDiffDynamicsSolver2 : LinDiffDynamicsBase2
    {
        /// <summary>
        /// Shape of the Lagrangian for the provided guess. RequestLagrangian rejects any later
        /// Lagrangian whose source, state, constraint or error-equation counts differ from these.
        /// </summary>
        private class LagrangianInfo
        {
            internal readonly EquationInfo EquationInfo;
            internal readonly int NumErrorEquations;

            internal LagrangianInfo(EquationInfo equationInfo, int numErrorEquations)
            {
                EquationInfo = equationInfo;
                NumErrorEquations = numErrorEquations;
            }
        }

        /// <summary>
        /// Marker type that lets a linear variable name either a parameter index or a state's
        /// initial value. Code that consumes it tests for the concrete type.
        /// </summary>
        private interface IVariableSpecifier { }

        private class ParameterSpecifier : IVariableSpecifier
        {
            internal readonly int Index;

            internal ParameterSpecifier(int index)
            {
                Index = index;
            }
        }

        private class StateInitialValueSpecifier : IVariableSpecifier
        {
            internal readonly int IndexState;

            internal StateInitialValueSpecifier(int indexState)
            {
                IndexState = indexState;
            }
        }

        /// <summary>
        /// Pairs a linear variable with DLDPar, the change in the Lagrangian for one unit of that
        /// variable. FitLinearVariables adds DLDPar to a base Lagrangian in which all linear
        /// parameters are zero.
        /// </summary>
        private struct LinearVariableInfo
        {
            internal readonly IVariableSpecifier VariableSpecifier;
            internal readonly LinDeltaLagrangian DLDPar;

            internal LinearVariableInfo(IVariableSpecifier variableSpecifier, LinDeltaLagrangian dLdPar)
            {
                VariableSpecifier = variableSpecifier;
                DLDPar = dLdPar;
            }
        }

        /// <summary>
        /// A Lagrangian together with the initial values that SolveConstraints found for it.
        /// EvalDot and the direct-product builders read both halves.
        /// </summary>
        private class SolvedConstraintsLagrangian
        {

            internal readonly SolvedConstraints SolvedConstraints;
            internal readonly LinDiffLagrangian Lagrangian;

            /// <summary>
            /// Stays null until EquationSet is first read. After that the same object is reused by
            /// every dot product on this solution.
            /// </summary>
            LinDiffDynamicsBase2.SolvedConstraintsDiffEquationSet m_equationSet;

            internal SolvedConstraintsLagrangian(SolvedConstraints solvedConstraints, LinDiffLagrangian lagrangian)
            {
                SolvedConstraints = solvedConstraints;
                Lagrangian = lagrangian;
            }

            /// <summary>
            /// Built lazily from the solved constraints and the Lagrangian's equation set, then
            /// cached, so repeated EvalDot calls on one solution build it only once.
            /// </summary>
            internal LinDiffDynamicsBase2.SolvedConstraintsDiffEquationSet EquationSet
            {
                get
                {
                    if (m_equationSet == null)
                    {
                        m_equationSet = new SolvedConstraintsDiffEquationSet(SolvedConstraints, Lagrangian.LinDiffEquationSet);
                    }
                    return m_equationSet;
                }
            }
        }

        private class DotPrecalculations
        {
            internal readonly SimpleSparseMatrix ExpQuads;

            internal DotPrecalculations(SimpleSparseMatrix expQuads)
            {
                ExpQuads = expQuads;
            }
        }

        /// <summary>
        /// Linear system Matrix * x = RgtVec. The Newton-Raphson builders wrap the shared fitMatrix
        /// and fitRgtVec arrays in it, so the next build overwrites the contents of an earlier
        /// result.
        /// </summary>
        private class MatrixEquation
        {
            internal readonly double[,] Matrix;
            internal readonly double[] RgtVec;

            internal MatrixEquation(double[,] matrix, double[] rgtVec)
            {
                Matrix = matrix;
                RgtVec = rgtVec;
            }
        }


        /// <summary>
        /// Serves two roles: a fast rate paired with each state's rate in
        /// CalculateStateSourceDirectProduct, and the factor that widens the time-constant range in
        /// Initialize. For example, a largest time constant of 5 becomes an allowed maximum of 50.
        /// </summary>
        const double OneOverVerySmallTau = 10;

        /// <summary>
        /// The same provider is handed to the base class. Every Lagrangian and every validity check
        /// in this class goes through it.
        /// </summary>
        private readonly ILagrangianProvider m_lagrangianProvider;

        public LinDiffDynamicsSolver2(ILagrangianProvider lagrangianProvider)
            : base(lagrangianProvider)
        {
            m_lagrangianProvider = lagrangianProvider;
        }


        #region public parameters

        /// <summary>
        /// Read only in Initialize, where it chooses between probing each parameter with
        /// AnalyseLinearity and trusting the provider's guaranteed-linear indices. Changing it
        /// after Begin has no effect.
        /// </summary>
        bool investigateLinearityEmpirically = false;
        public bool InvestigateLinearityEmpirically
        {
            get
            {
                return investigateLinearityEmpirically;
            }
            set
            {
                investigateLinearityEmpirically = value;
            }
        }

        /// <summary>
        /// When set, it replaces the tenfold-widened maximum time constant in Initialize. A lifted
        /// comparison with null is false, so null passes the positive check and clears the
        /// override.
        /// </summary>
        double? specifiedMaxReasonableTimeConstant = null;
        public double? SpecifiedMaxReasonableTimeConstant
        {
            get
            {
                return specifiedMaxReasonableTimeConstant;
            }
            set
            {
                // Rejects zero and negative values only; null is allowed.
                if (value <= 0 && value != null)
                {
                    throw new ArgumentException("Max timeconstant must be positive");
                }
                specifiedMaxReasonableTimeConstant = value;
            }
        }

        /// <summary>
        /// When true, Initialize creates fullSourceHistory and the brute numeric integral set, and
        /// every Add records the extended sample. This also makes UpdateLaplaceState and the
        /// refreshes under AllowCheating possible, and changes the default interval from 2 to the
        /// square root of 2.
        /// </summary>
        bool recordHistory = false;
        public bool RecordHistory
        {
            get
            {
                return recordHistory;
            }
            set
            {
                recordHistory = value;
            }
        }


        /// <summary>
        /// User-chosen interval that is passed to ApproxExpData2.FromRange. Once fitting has
        /// started, the getter reports the interval held by the shared approximate integral set
        /// instead of this field.
        /// </summary>
        double? m_interval = null;
        public double? Interval
        {
            get
            {
                if (isFitting)
                {
                    return m_approxLaplaceIntegralSet.Interval;
                }
                else
                {
                    return m_interval;
                }
            }

            set
            {
                if (isFitting)
                {
                    throw new InvalidOperationException("Cannot change interval after having started fitting");
                }
                // Only values above one are accepted; null means the default picked in
                // AllocateBaseLaplaceIntegrators.
                if (value <= 1 && value != null)
                {
                    throw new ArgumentException("Interval must be greater than one");
                }
                m_interval = value;
            }
        }

        /// <summary>
        /// Lets Iterate overwrite the current integral set from the recorded full history. This
        /// happens periodically, driven by hackCountie, and whenever a negative squared error
        /// appears; both cases need RecordHistory.
        /// </summary>
        bool allowCheating = false;
        public bool AllowCheating
        {
            get
            {
                return allowCheating;
            }
            set
            {
                allowCheating = value;
            }
        }

        /// <summary>
        /// Read only when the base integrators are allocated. The recorded history is handed to
        /// them only if this flag, RecordHistory and AllowApproximation are all true.
        /// </summary>
        bool allowJustInTimeEvaluation = true;
        public bool AllowJustInTimeEvaluation
        {
            get
            {
                return allowJustInTimeEvaluation;
            }
            set
            {
                if (isFitting)
                {
                    throw new InvalidOperationException("Cannot change evaluation type after having started fitting");
                }
                allowJustInTimeEvaluation = value;
            }
        }

        bool allowApproximation = true;
        public bool AllowApproximation
        {
            get
            {
                return allowApproximation;
            }
            set
            {
                allowApproximation = value;
            }
        }

        /// <summary>
        /// Chooses the approximate integral sets unless approximation is disallowed and a full
        /// history exists. Without RecordHistory, fullSourceHistory is null, so approximation is
        /// used even when AllowApproximation is false.
        /// </summary>
        bool UseApproximation
        {
            get
            {
                return allowApproximation || fullSourceHistory == null;
            }
        }

        /// <summary>
        /// Exponential forgetting of older samples. Each Add multiplies the quadratic sums and
        /// sumWeight by exp(-w / tau), where w is the sample's weight. For example, w = 1 and tau =
        /// 10 gives a factor of about 0.905 per sample. The value is also handed to the integral
        /// sets, so it is locked once fitting starts.
        /// </summary>
        private double? m_historyFadeTimeConstant = null;
        public double? HistoryFadeTimeConstant
        {
            get
            {
                return m_historyFadeTimeConstant;
            }
            set
            {
                if (value <= 0 && value != null)
                {
                    throw new ArgumentException("Time constant must be positive", "HistoryFadeTimeConstant");
                }
                if (isFitting)
                {
                    throw new InvalidOperationException("Cannot change fade time constant after having started fitting");
                }
                m_historyFadeTimeConstant = value;
            }
        }

        #endregion


        #region public outputs

        /// <summary>
        /// Incremented by IsSqErrBetter each time a candidate's squared error is negative; Begin
        /// does not reset it.
        /// </summary>
        int numNegativeSquares = 0;
        public int NumNegativeSquares
        {
            get
            {
                return numNegativeSquares;
            }
        }

        #endregion


        #region private methods:

        /// <summary>
        /// Asks the provider for the Lagrangian at the given parameters and keeps only its equation
        /// shape and error-equation count.
        /// </summary>
        private LagrangianInfo GetLagrangianInfo(double[] parameters)
        {
            LinDiffLagrangian lagrangian = m_lagrangianProvider.GetLagrangian(parameters);
            EquationInfo equationInfo = GetEquationInfo(lagrangian.LinDiffEquationSet);
            LagrangianInfo lagrangianInfo = new LagrangianInfo(equationInfo, lagrangian.NumErrorEquations);
            return lagrangianInfo;
        }

        /// <summary>
        /// Sizes the scratch arrays from the split between linear and non-linear parameters, so it
        /// must run after PickLinearVariables and EnumerateNonLinearParameters; Initialize calls it
        /// last. The Newton buffers are square in the number of non-linear parameters, while
        /// fitSampleVec spans all parameters.
        /// </summary>
        private void AllocateTemporaries(LagrangianInfo lagrangianInfo)
        {

            EquationInfo equationInfo = lagrangianInfo.EquationInfo;

            tmpParameterVec = new double[nUnknowns];

            int numSources = equationInfo.NumSources;
            int numKnownCoefficients = indexNonLinearParameters.Length;

            fitRgtVec = new double[numKnownCoefficients];
            fitMatrix = new double[numKnownCoefficients, numKnownCoefficients];
            fitResultVec = new double[numKnownCoefficients];
            // Full length because Iterate builds a complete parameter vector in it. Only the
            // non-linear entries are written there, and the linear ones are refitted afterwards.
            fitSampleVec = new double[nUnknowns];

            m_tmpdETdvE = new double[numKnownCoefficients, numKnownCoefficients];


            int numStates = equationInfo.NumStates;
            tmpXQuads = new double[numStates, numStates];
            tmpP2XQT = new double[numStates, numStates];
            tmpPInvBi = new double[numStates];

            // Linear-fit scratch sized for the case where every linear variable takes part.
            // FitLinearVariables allocates fresh arrays when fewer do.
            int numLinPars = linearVariables.Length;
            tmpLinFitMatrix = new double[numLinPars, numLinPars];
            tmpLinDotVec = new double[numLinPars];
            tmpLinRgtVec = new double[numLinPars];
            tmpLinIndices = new int[numLinPars];
            tmpLinFlags = new bool[numLinPars];
            tmpLinSolVec = new SolvedConstraintsLagrangian[numLinPars];
            tmpLinDeltaLagrangianVec = new LinDeltaLagrangian[numLinPars];
        }

        /// <summary>
        /// Creates the approximate integral set that every SelectLaplaceIntegralSet2 view shares.
        /// The interval is the user value, otherwise the square root of 2 when recording history,
        /// otherwise 2. The time-constant range is passed to FromRange as maximum first, then
        /// minimum.
        /// </summary>
        private void AllocateBaseLaplaceIntegrators(EquationInfo equationInfo, Range timeConstantRange)
        {
            double interval = m_interval.HasValue ? m_interval.Value : recordHistory ? Math.Sqrt(2) : 2;
            // The impulse column that carries the initial states comes after the sources.
            int numSources = equationInfo.NumSources + 1;
            double packetTime = 1.0;
            ApproxExpData2 approxExpData = ApproxExpData2.FromRange(timeConstantRange.Max, timeConstantRange.Min, interval, packetTime);
            MultiColumnFullHistory fullHistory = null;
            // Recorded history is shared with the approximation only when all three settings allow
            // it; otherwise the integrators get null.
            if (recordHistory && allowJustInTimeEvaluation && allowApproximation)
            {
                fullHistory = fullSourceHistory;
            }
            m_approxLaplaceIntegralSet = new ApproximateLaplaceIntegralSet2(numSources, approxExpData, fullHistory, m_historyFadeTimeConstant);
        }

        /// <summary>
        /// Wraps the shared approximate set in a view tuned to eqSet. The rates from A are copied
        /// as they are, not inverted. The subscribe flag is forwarded: the current, guess and hint
        /// views subscribe, the sample view does not.
        /// </summary>
        private SelectLaplaceIntegralSet2 AllocateLaplaceIntegralSet(LinDiffEquationSet eqSet, bool subscribe)
        {
            // One time constant more than the states, zero, as SetTimeConstants sets them.
            double[] tau = new double[eqSet.NumStates + 1];
            Array.Copy( eqSet.A, tau, eqSet.NumStates );
            SelectLaplaceIntegralSet2 laplaceIntegralSet = new SelectLaplaceIntegralSet2(m_approxLaplaceIntegralSet, tau, subscribe);
            return laplaceIntegralSet;
        }

        /// <summary>
        /// Parameters read source then destination, but the call is made on the destination, which
        /// copies the source's state into itself.
        /// </summary>
        private void CopyLaplaceIntegralSetState(SelectLaplaceIntegralSet2 src, SelectLaplaceIntegralSet2 dst)
        {
            dst.CopyState(src);
        }

        private void ResetLaplaceIntegralSet(SelectLaplaceIntegralSet2 op)
        {
            op.Reset();
        }

        /// <summary>
        /// Tolerates a null view. Otherwise it refreshes the view from the recorded full history,
        /// so callers must only use it when RecordHistory created that history.
        /// </summary>
        private void UpdateLaplaceIntegralSet(SelectLaplaceIntegralSet2 op)
        {
            if (op == null)
            {
                return;
            }
            op.Update(fullSourceHistory);
        }

        /// <summary>
        /// Builds the range of time constants -1 / A[i] over all states, starting from [1, 1] so
        /// the range always contains 1. For example, A = {-0.5, -0.1} gives 2 and 10, so the range
        /// is (1, 10). A positive entry such as 0.25 gives -4, which makes the minimum negative.
        /// </summary>
        private Range GetTimeConstantRange(LinDiffEquationSet eqSet)
        {
            double maxCandidate = 1.0;
            double minCandidate = 1.0;
            for (int i = 0; i < eqSet.NumStates; i++)
            {
                double candidate = -1 / eqSet.A[i];
                if (candidate < minCandidate)
                {
                    minCandidate = candidate;
                }
                if (candidate > maxCandidate)
                {
                    maxCandidate = candidate;
                }
            }
            return new Range(minCandidate, maxCandidate);
        }

        /// <summary>
        /// Returns a copy with one component raised by magnitude; the input vector is not changed.
        /// </summary>
        private double[] AddBaseVec(double[] vec, int indexBaseVec, double magnitude)
        {
            double[] result = new double[vec.Length];
            Array.Copy(vec, result, vec.Length);
            result[indexBaseVec] += magnitude;
            return result;
        }

        /// <summary>
        /// Returns null when the provider returns null or when the shape differs from
        /// m_lagrangianInfo. Every caller therefore sees Lagrangians with identical dimensions. It
        /// needs m_lagrangianInfo, which Initialize sets first.
        /// </summary>
        private LinDiffLagrangian RequestLagrangian(double[] parameters)
        {
            LinDiffLagrangian result = m_lagrangianProvider.GetLagrangian(parameters);
            if (result == null)
            {
                return null;
            }
            LinDiffEquationSet eqSet = result.LinDiffEquationSet;
            EquationInfo refEqInfo = m_lagrangianInfo.EquationInfo;
            if (eqSet.NumSources != refEqInfo.NumSources)
            {
                return null;
            }
            if (eqSet.NumStates != refEqInfo.NumStates)
            {
                return null;
            }
            if (eqSet.NumConstraints != refEqInfo.NumConstraints)
            {
                return null;
            }
            if (result.NumErrorEquations != m_lagrangianInfo.NumErrorEquations)
            {
                return null;
            }
            return result;
        }

        private bool IsParameterSetReasonable(double[] parameters)
        {
            return m_lagrangianProvider.CheckValidity(parameters);
        }

        /// <summary>
        /// Stores the chosen linear variables in the order given; that order indexes
        /// FitLinearVariables' output. parameterLinearity gets each parameter's delta Lagrangian at
        /// its own index and stays null for the others. indexLinearParameters lists the parameter
        /// indices in the same order as the ParameterSpecifier entries.
        /// </summary>
        private void PickLinearVariables( List<LinearVariableInfo> linearVariables )
        {
            parameterLinearity = new LinDeltaLagrangian[m_providedGuess.Length];
            List<int> indexLinVarList = new List<int>();
            for ( int iPar = 0; iPar < linearVariables.Count; iPar++ )
            {
                LinearVariableInfo linInfo = linearVariables[iPar];
                LinDeltaLagrangian dLdPar = linInfo.DLDPar;
                if ( linInfo.VariableSpecifier is ParameterSpecifier )
                {
                    ParameterSpecifier parSpec = (ParameterSpecifier)linInfo.VariableSpecifier;
                    parameterLinearity[parSpec.Index] = dLdPar;
                    indexLinVarList.Add( parSpec.Index );
                }
            }
            this.linearVariables = linearVariables.ToArray();
            indexLinearParameters = indexLinVarList.ToArray();
        }

        /// <summary>
        /// Builds a baseline with every guaranteed-linear parameter at zero. Each delta is L(that
        /// parameter at one, the other guaranteed ones at zero) minus that baseline. For example,
        /// with indices {2, 5}, the baseline zeroes entries 2 and 5, and the first delta sets entry
        /// 2 to 1.
        /// </summary>
        private List<LinearVariableInfo> EnumerateGuaranteedLinearParameters()
        {
            int[] guaranteedParIndices = m_lagrangianProvider.GuaranteedLinearParameterIndices;
            double[] sampleParams = (double[])m_providedGuess.Clone();
            for ( int i = 0; i < guaranteedParIndices.Length; i++ )
            {
                sampleParams[guaranteedParIndices[i]] = 0;
            }
            LinDiffLagrangian lagBase = m_lagrangianProvider.GetLagrangian( sampleParams );

            List<LinearVariableInfo> linearVariables = new List<LinearVariableInfo>();
            for ( int iPar = 0; iPar < guaranteedParIndices.Length; iPar++ )
            {
                int index = guaranteedParIndices[iPar];
                double[] sampleParams1 = (double[])sampleParams.Clone();
                sampleParams1[index] = sampleParams1[index] + 1;
                LinDiffLagrangian lag1 = m_lagrangianProvider.GetLagrangian( sampleParams1 );
                LinDeltaLagrangian dlag = lag1 - lagBase;
                ParameterSpecifier parSpec = new ParameterSpecifier( index );
                LinearVariableInfo linVarInfo = new LinearVariableInfo( parSpec, dlag );
                linearVariables.Add( linVarInfo );
            }
            return linearVariables;
        }

        /// <summary>
        /// Tests each parameter empirically. It walks the parameter vectors produced by
        /// ParameterPerturbator, and at each one compares Lagrangian differences for steps of
        /// minStep and 16 times minStep. The parameter is accepted only if every sample passes and
        /// the loop ends on its own. Accepted parameters are grouped as state-modifying (B or state
        /// constraints change), projecting (C changes) or purely linear. Only the larger of the
        /// first two groups is kept, together with the purely linear ones. Any exception during a
        /// parameter's probing leaves that parameter non-linear.
        /// </summary>
        private void AnalyseLinearity()
        {
            int numParameters = m_providedGuess.Length;
            List<LinearVariableInfo> linearVariables = new List<LinearVariableInfo>();
            List<LinearVariableInfo> statemodifierVariables = new List<LinearVariableInfo>();
            List<LinearVariableInfo> projectingVariables = new List<LinearVariableInfo>();
            for ( int iPar = 0; iPar < numParameters; iPar++ )
            {
                try
                {
                    // The probe step is a million times the user step for that parameter.
                    double minStep = m_stepVec[iPar] * 1e6;

                    ParameterPerturbator parPert = new ParameterPerturbator(m_providedGuess, m_stepVec, 1000);
                    int numEntered = 0;
                    int numCycles = 0;
                    LinDeltaLagrangian curLinCandidate = null;
                    bool isState = false;
                    bool isProjecting = false;
                    // numCycles grows on each normal pass, including continue, but not on break.
                    // So numEntered equals numCycles only when the enumerator runs out without a
                    // rejection.
                    for ( ; parPert.MoveNext(); numCycles++ )
                    {
                        double[] curParams = parPert.Current;

                        if ( numEntered == 0 )
                        {
                            // do not perturb Base Lagrangian, var 0 gives Base, case for derivative, and 3 evaluations needed
                            curParams[iPar] = 0;
                        }
                        numEntered++;

                        // Any unreasonable or unsolvable vector at any of the three points rejects
                        // the parameter as linear.
                        if ( !IsParameterSetReasonable( curParams ) ) break;
                        LinDiffLagrangian baseLagrangian = RequestLagrangian( curParams );
                        if ( baseLagrangian == null ) break;

                        double[] smallParams = AddBaseVec( curParams, iPar, minStep );
                        if ( !IsParameterSetReasonable( smallParams ) ) break;
                        LinDiffLagrangian smallLagrangian = RequestLagrangian( smallParams );
                        if ( smallLagrangian == null ) break;

                        // For an exactly linear dependence L(x + 16h) - L(x) equals 16 (L(x + h) -
                        // L(x)), so separated vanishes. For example, a quadratic term q h² leaves
                        // 16 q h² - 256 q h² = -240 q h².
                        double reductionFactor = 16.0;
                        double[] verySmallParams = AddBaseVec( curParams, iPar, minStep * reductionFactor );
                        if ( !IsParameterSetReasonable( verySmallParams ) ) break;
                        LinDiffLagrangian verySmallLagrangian = RequestLagrangian( verySmallParams );
                        if ( verySmallLagrangian == null ) break;

                        LinDeltaLagrangian dSmallLagrangian = smallLagrangian - baseLagrangian;
                        LinDeltaLagrangian dVerySmallLagrangian = verySmallLagrangian - baseLagrangian;
                        LinDeltaLagrangian separated = reductionFactor * dSmallLagrangian - dVerySmallLagrangian;

                        // The non-linear residue must be below a millionth of the small
                        // difference, otherwise the parameter is rejected.
                        if ( !LinDeltaLagrangian.IsAbsSmaller( (1e6 * separated), dSmallLagrangian ) )
                        {
                            break;
                        }


                        // Slope per unit of the parameter, which becomes DLDPar if the parameter
                        // is accepted.
                        LinDeltaLagrangian candidate = ( 1 / minStep ) * dSmallLagrangian;

                        // The first passing sample only fixes the reference slope and its
                        // category; later samples just have to reproduce that slope.
                        if ( curLinCandidate == null )
                        {
                            curLinCandidate = candidate;

                            // Changing B or the state constraints marks a state modifier. One that
                            // also changes C is rejected outright.
                            if ( candidate.IsBZero && candidate.AreStateContraintsZero )
                            {
                            }
                            else
                            {
                                isState = true;
                                if ( candidate.IsCZero == false )
                                {
                                    break;
                                }
                            }
                            if ( candidate.IsCZero == false )
                            {
                                isProjecting = true;
                            }
                            // A slope that touches neither states, C nor D has no effect, so the
                            // parameter is rejected.
                            if ( isState || isProjecting || candidate.IsDZero == false )
                            {
                            }
                            else
                            {
                                break;
                            }

                            continue;
                        }


                        // Each later slope must match the first to a relative millionth; otherwise
                        // the dependence varies with the parameters.
                        LinDeltaLagrangian candDiff = ( candidate - curLinCandidate );

                        if ( LinDeltaLagrangian.IsAbsSmaller( (1e6 * candDiff), candidate ) == false )
                        {
                            break;
                        }
                    }
                    if ( numEntered == numCycles )
                    {
                        LinearVariableInfo linVarInfo = new LinearVariableInfo( new ParameterSpecifier( iPar ), curLinCandidate );
                        if ( isState )
                        {
                            statemodifierVariables.Add( linVarInfo );
                        }
                        else if ( isProjecting )
                        {
                            projectingVariables.Add( linVarInfo );
                        }
                        else
                        {
                            linearVariables.Add( linVarInfo );
                        }
                    }
                }
                catch ( Exception )
                {
                }
            }
            // Ties go to the projecting group. The group that loses is left out of every list and
            // so becomes non-linear.
            List<LinearVariableInfo> majorityList;
            if ( statemodifierVariables.Count > projectingVariables.Count )
            {
                majorityList = statemodifierVariables;
                areLinParametersStateAffecting = true;
            }
            else
            {
                majorityList = projectingVariables;
                areLinParametersStateAffecting = false;
            }
            List<LinearVariableInfo> allLinears = new List<LinearVariableInfo>();
            allLinears.AddRange( majorityList );
            allLinears.AddRange( linearVariables );
            PickLinearVariables( allLinears );
        }

        private void PickGuaranteedLinearParameters()
        {
            List<LinearVariableInfo> linearVariables = EnumerateGuaranteedLinearParameters();
            PickLinearVariables( linearVariables );
        }

        /// <summary>
        /// Collects, in ascending order, every parameter index that is not named by a linear
        /// ParameterSpecifier. These are the coordinates the Newton and random steps move.
        /// </summary>
        private void EnumerateNonLinearParameters()
        {

            int numStates = m_lagrangianInfo.EquationInfo.NumStates;

            bool[] isParLinear = new bool[m_providedGuess.Length];
            bool[] isStateInitLinear = new bool[numStates];
            int iLinVar;
            for ( iLinVar = 0; iLinVar < linearVariables.Length; iLinVar++ )
            {
                IVariableSpecifier variableSpecifier = linearVariables[iLinVar].VariableSpecifier;
                if ( variableSpecifier is ParameterSpecifier )
                {
                    isParLinear[( (ParameterSpecifier)variableSpecifier ).Index] = true;
                }
                else
                {
                    isStateInitLinear[( (StateInitialValueSpecifier)variableSpecifier ).IndexState] = true;
                }
            }

            List<int> indexKnownParametersList = new List<int>();

            for ( int iPar = 0; iPar < m_providedGuess.Length; iPar++ )
            {
                if ( !isParLinear[iPar] )
                {
                    indexKnownParametersList.Add( iPar );
                }
            }

            indexNonLinearParameters = indexKnownParametersList.ToArray();
        }

        /// <summary>
        /// The order matters. The guess's shape is captured first because RequestLagrangian
        /// compares against it. Then the state and constraint counts must be equal, linear
        /// variables are chosen, and the non-linear indices derived. Only after that are the
        /// time-constant range, history, integral sets and temporaries allocated.
        /// </summary>
        private void Initialize()
        {
            m_lagrangianInfo = GetLagrangianInfo( m_providedGuess );

            EquationInfo equationInfo = m_lagrangianInfo.EquationInfo;

            int numStates = equationInfo.NumStates;
            int numConstraints = equationInfo.NumConstraints;


            // Each state needs exactly one constraint; for example, three states with two
            // constraints are rejected as not fully constrained.
            if ( numStates > numConstraints )
            {
                throw new ArgumentException( "States not fully constrained" );
            }
            if ( numStates < numConstraints )
            {
                throw new ArgumentException( "States over-constrained" );
            }

            LinDiffLagrangian lagrangian = RequestLagrangian( m_providedGuess );
            if ( investigateLinearityEmpirically )
            {
                AnalyseLinearity();
            }
            else
            {
                PickGuaranteedLinearParameters();
            }
            EnumerateNonLinearParameters();


            Range timeConstantRange = GetTimeConstantRange( lagrangian.LinDiffEquationSet );


            // Widens the guess's range tenfold. For example, (1, 10) becomes (1, 100). A negative
            // minimum such as -4 becomes -40, while a positive minimum is kept.
            double maxCandidate = OneOverVerySmallTau * timeConstantRange.Max;
            double minCandidate = timeConstantRange.Min < 0 ? OneOverVerySmallTau * timeConstantRange.Min : timeConstantRange.Min;

            // An explicit maximum replaces the widened one, and a negative minimum is mirrored to
            // its negative. For example, 50 gives (-50, 50) when the minimum was -4.
            if ( specifiedMaxReasonableTimeConstant != null )
            {
                maxCandidate = (double)specifiedMaxReasonableTimeConstant;
                if ( timeConstantRange.Min < 0 )
                {
                    minCandidate = -(double)specifiedMaxReasonableTimeConstant;
                }
            }

            Range allowedTimeConstantrange = new Range( minCandidate, maxCandidate );
            int numSources = m_lagrangianInfo.EquationInfo.NumSources;




            // full history
            if ( recordHistory )
            {
                // One column per source plus the impulse column that carries the initial states.
                fullSourceHistory = new MultiColumnFullHistory( numSources + 1 );
            }


            // common base of approx ops caching info from full history if available
            AllocateBaseLaplaceIntegrators( equationInfo, allowedTimeConstantrange );






            LinDiffEquationSet baseEqSet = lagrangian.LinDiffEquationSet;

            // ops used and created while working
            currentLaplaceIntegralSet = AllocateLaplaceIntegralSet( baseEqSet, true );
            // The sample view does not subscribe; Step overwrites its state from the current view
            // before each use.
            sampleLaplaceIntegralSet = AllocateLaplaceIntegralSet( baseEqSet, false );

            // ops based on parameters given by user
            providedGuessLaplaceIntegralSet = AllocateLaplaceIntegralSet( baseEqSet, true );
            hintLaplaceIntegralSet = AllocateLaplaceIntegralSet( baseEqSet, true );



            // operator to use when calculating full history(this is the "true" value)
            if ( recordHistory )
            {
                // The brute numeric set gets one time-constant slot per state plus the impulse
                // slot, mirroring the approximate views.
                bruteNumericLaplaceIntegralSet = new BruteNumericLaplaceIntegralSet2(fullSourceHistory, lagrangian.LinDiffEquationSet.NumStates + 1, m_historyFadeTimeConstant);
            }



            // Accumulators are sized by the real sources only, without the impulse column.
            sumSourceTerms = new double[numSources];
            sumSqSourceTerms = new double[numSources, numSources];
            m_tmpAvgSourceSamples = new double[numSources];
            m_lastSourceSamples = new double[numSources];

            AllocateTemporaries( m_lagrangianInfo );
        }

        private void Clear()
        {
        }

        #endregion


        #region public functions

        /// <summary>
        /// Zero steps are refused because the steps are used as divisors in the finite differences
        /// and in CalculateNonLinAbsDelta. Inputs are cloned so later changes by the caller do not
        /// leak in. isFitting is set only after Initialize succeeds, so a failed Begin leaves the
        /// settings unlocked.
        /// </summary>
        public void Begin(double[] guess, double[] stepVec)
        {
            for ( int i = 0; i < stepVec.Length; i++ )
            {
                if ( stepVec[i] == 0 )
                {
                    throw new ArgumentException( "stepVec must not contain zeros" );
                }
            }
            m_providedGuess = (double[])guess.Clone();
            m_stepVec = (double[])stepVec.Clone();
            nUnknowns = m_providedGuess.Length;

            m_firstInput = null;
            m_lastInput = null;

            currentGuess = (double[])m_providedGuess.Clone();
            if ( IsParameterSetReasonable( currentGuess ) == false )
            {
                throw new ArgumentException( "Given guess was not reasonable according to given ReasonProvider" );
            }

            Initialize();
            isFitting = true;
            Clear();
        }


        public double[] Guess
        {
            get
            {
                // Returns a copy, so callers cannot alter the stored guess.
                return (double[])m_providedGuess.Clone();
            }

            // The new guess must have the same length, be reasonable and give a Lagrangian of the
            // same shape. Its view is retuned at once. Before any iteration it also becomes the
            // current solution. Afterwards it is only flagged as modified, so
            // IsSqErrProvidedBetter then requires a strict improvement that is not negative.
            set
            {
                if ( value.Length != m_providedGuess.Length )
                {
                    throw new ArgumentException( "Illegal number of parameters" );
                }
                if ( IsParameterSetReasonable( value ) == false )
                {
                    throw new ArgumentException( "Given guess was not reasonable according to given ReasonProvider" );
                }
                LinDiffLagrangian candidateLagrangian = RequestLagrangian( value );
                if ( candidateLagrangian == null )
                {
                    throw new ArgumentException( "Guess could not be solved" );
                }

                m_providedGuess = (double[])value.Clone();

                SetTimeConstants( candidateLagrangian, providedGuessLaplaceIntegralSet );

                if ( hasIterated )
                {
                    hasGuessBeenModified = true;
                }
                else
                {
                    CommitSolution( m_providedGuess, candidateLagrangian );
                }
            }
        }

        public double[] Hint
        {
            get
            {
                if ( hint == null )
                {
                    return null;
                }
                return (double[])hint.Clone();
            }

            // Validated like Guess but never committed directly. Iterate weighs it against the
            // current error on each pass, using the hint's own view.
            set
            {
                if ( value.Length != m_providedGuess.Length )
                {
                    throw new ArgumentException( "Illegal number of parameters" );
                }
                if ( IsParameterSetReasonable( value ) == false )
                {
                    throw new ArgumentException( "Given hint was not reasonable according to given ReasonProvider" );
                }
                LinDiffLagrangian candidateLagrangian = RequestLagrangian( value );
                if ( candidateLagrangian == null )
                {
                    throw new ArgumentException( "Hint could not be solved" );
                }
                hint = (double[])value.Clone();

                SetTimeConstants( candidateLagrangian, hintLaplaceIntegralSet );

                if ( hasIterated )
                {
                    hasHintBeenModified = true;
                }
            }
        }

        public bool HasIterated
        {
            get
            {
                return hasIterated;
            }
        }


        public double[] CurrentParameters
        {
            get
            {
                return (double[])currentGuess.Clone();
            }

            // Commits the given vector at once and marks the solver as having iterated. From then
            // on, Guess and Hint changes only set their modified flags.
            set
            {
                if ( value.Length != m_providedGuess.Length )
                {
                    throw new ArgumentException( "Illegal number of parameters" );
                }
                if ( IsParameterSetReasonable( value ) == false )
                {
                    throw new ArgumentException( "Given set of parameters was not reasonable according to given ReasonProvider" );
                }
                LinDiffLagrangian candidateLagrangian = RequestLagrangian( value );
                if ( candidateLagrangian == null )
                {
                    throw new ArgumentException( "Parameter set could not be solved" );
                }
                CommitSolution( value, candidateLagrangian );
                hasIterated = true;
            }
        }

        /// <summary>
        /// Scales each row of E and F on both sides by one over the largest absolute entry across
        /// the two rows, so each constraint row's biggest coefficient becomes 1. For example, an E
        /// row peaking at 4 and an F row peaking at 0.5 are both multiplied by 0.25. A and B are
        /// passed on unchanged.
        /// </summary>
        private LinDiffEquationSet NormalizeConstraints(LinDiffEquationSet eqSet)
        {
            SimpleSparseMatrix[] E = eqSet.E;
            SimpleSparseMatrix[] F = eqSet.F;

            SimpleSparseMatrix[] Nums = new SimpleSparseMatrix[2];
            SimpleSparseMatrix[] Dens = new SimpleSparseMatrix[2];
            for ( int side = 0; side < 2; side++ )
            {
                SimpleSparseMatrix eMat = E[side];
                SimpleSparseMatrix fMat = F[side];
                int height = eMat.Height;
                double[] scales = new double[height];
                for ( int r = 0; r < height; r++ )
                {
                    SimpleSparseMatrix eRow = eMat.GetRowMatrix(r );
                    SimpleSparseMatrix fRow = fMat.GetRowMatrix( r );
                    double max = Math.Max(eRow.MaxAbsNorm, fRow.MaxAbsNorm);
                    scales[r] = 1 / max;
                }
                SimpleSparseMatrix scaleMat = SimpleSparseMatrix.CreateDiagonal( scales );
                SimpleSparseMatrix normalizedENum = scaleMat * eMat;
                SimpleSparseMatrix normalizedFNum = scaleMat * fMat;
                Nums[side] = normalizedENum;
                Dens[side] = normalizedFNum;
            }
            return new LinDiffEquationSet( eqSet.A, eqSet.B, Nums, Dens );
        }

        /// <summary>
        /// Finds the states' initial values at the first and last input by least squares. The rows
        /// combine the two constraint sides, E[0] for the first-sample values and E[1] for the
        /// last-sample values, with one decay row per state that links the two through exp over the
        /// elapsed time. The normal equations (lᵀl)⁻¹ lᵀ g are applied to the first and last
        /// samples' source values. Any exception, such as a failed inverse, yields null. It needs
        /// at least one Input so that m_firstInput and m_lastInput exist.
        /// </summary>
        private SolvedConstraints SolveConstraints(LinDiffEquationSet eqSetIn, ILaplaceIntegralSet2 expIntegralSet)
        {
            AssembledSources input1 = m_firstInput;
            AssembledSources input2 = m_lastInput;

            LinDiffEquationSet eqSet = NormalizeConstraints( eqSetIn );

            SimpleSparseMatrix[] E = eqSet.E;
            SimpleSparseMatrix[] F = eqSet.F;

            int numStates = eqSet.NumStates;
            int numSources = eqSet.NumSources;

            double weight = sumWeight;

            int index = 0;
            double[,] leftBlock1 = new double[numStates, numStates];
            double[,] leftBlock2 = new double[numStates, numStates];
            double[,] rightBlock = new double[numStates, numSources];
            for ( int iState = 0; iState < numStates; iState++ )
            {
                // When A is negative, tau is positive and the state decays.
                double tau = -eqSet.A[iState];
                double exponential1 = 0;
                double exponential2 = 0;
                for ( int iSource = 0; iSource < numSources; iSource++ )
                {
                    // Each source's weighted exponential integral, scaled by its B coefficient,
                    // accumulates in one of two sums depending on the sign of tau.
                    IExpSumEvaluator expSumEval = expIntegralSet.GetExpSum( iState, iSource );
                    ExpSum expSum = expSumEval.Evaluate(tau);
                    double superintegrateExp = expSum.EvaluateToDouble(tau, weight);
                    double C = superintegrateExp * eqSet.B[iState, iSource];
                    if ( tau > 0 )
                    {
                        exponential2 -= C;
                    }
                    else
                    {
                        exponential1 -= C;
                    }
                }
                AbsTime eTime = input2.Time;
                double dTime = eTime.ToDouble() - input1.Time.ToDouble();
                // For a decaying state the row reads -exp(-dT tau) a + b. For example, tau = 0.5
                // and dT = 2 give -0.368 a + b = exponential2 - 0.368 exponential1. The other
                // branch puts the factor exp(dT tau), at most 1, on b, so neither branch
                // multiplies by a growing exponential.
                if ( tau > 0 )
                {
                    double exp1 = Math.Exp(-dTime * tau);
                    leftBlock1[iState, iState] = -exp1;
                    leftBlock2[iState, iState] = 1;
                    rightBlock[iState, index] = exponential2 - exp1 * exponential1;
                }
                else
                {
                    double exp1 = Math.Exp(dTime * tau);
                    leftBlock1[iState, iState] = -1;
                    leftBlock2[iState, iState] = exp1;
                    rightBlock[iState, index] = exp1 * exponential2 - exponential1;
                }
            }
            SimpleSparseMatrix l1 = new SimpleSparseMatrix( leftBlock1 );
            SimpleSparseMatrix l2 = new SimpleSparseMatrix( leftBlock2 );
            SimpleSparseMatrix r = new SimpleSparseMatrix( rightBlock );
            // Columns: the first numStates hold the first-sample initial values and the next
            // numStates the last-sample ones. Rows stack E[0], E[1] and the decay rows.
            SimpleSparseMatrix l = SimpleSparseMatrix.Stack( SimpleSparseMatrix.PadRight( E[0], numStates ), SimpleSparseMatrix.PadLeft( numStates, E[1] ), SimpleSparseMatrix.Concat( l1, l2 ) );
            // Columns: the first numSources multiply the first sample's sources and the next
            // numSources the last sample's sources. index stays 0, so each decay row's right-hand
            // term sits in the first column.
            SimpleSparseMatrix g = SimpleSparseMatrix.Stack( SimpleSparseMatrix.PadRight( F[0], numSources ), SimpleSparseMatrix.PadLeft( numSources, F[1] ), SimpleSparseMatrix.PadRight( r, numSources ) );

            SimpleSparseMatrix eq1 = l.Transpose * l;

            SimpleSparseMatrix eq2 = l.Transpose * g;



            SolvedConstraints result = null;
            try
            {
                double[] sevenSamples = new double[numSources * 2];
                for ( int iSrc = 0; iSrc < numSources; iSrc++ )
                {
                    sevenSamples[iSrc] = input1.Coeffs[iSrc];
                    sevenSamples[iSrc + numSources] = input2.Coeffs[iSrc];
                }
                SimpleSparseMatrix vSevenVec = SimpleSparseMatrix.CreateColumnVec( sevenSamples );


                SimpleSparseMatrix eq1Inv = eq1.Inverse;
                SimpleSparseMatrix tmp = -eq1Inv * eq2 * vSevenVec;


                double[,] rawSolVec = tmp.Entries;


                double[] initValuesa = new double[numStates];
                double[] initValuesb = new double[numStates];


                for ( int iState = 0; iState < numStates; iState++ )
                {
                    initValuesa[iState] = rawSolVec[iState, 0];
                    // The top half of the solution belongs to the first sample, the bottom half to
                    // the last.
                    initValuesb[iState] = rawSolVec[iState + numStates, 0];
                }


                result = new SolvedConstraints( initValuesa, initValuesb );
            }
            catch ( Exception )
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Null in, or a failed solve, gives null. Callers along the whole fitting chain propagate
        /// it.
        /// </summary>
        private SolvedConstraintsLagrangian SolveConstraints(LinDiffLagrangian lagrangian, ILaplaceIntegralSet2 expIntegralSet)
        {
            if ( lagrangian == null )
            {
                return null;
            }
            SolvedConstraints solvedConstraints = SolveConstraints( lagrangian.LinDiffEquationSet, expIntegralSet );
            if ( solvedConstraints == null )
            {
                return null;
            }
            return new SolvedConstraintsLagrangian( solvedConstraints, lagrangian );
        }

        /// <summary>
        /// The source-by-source block is just the faded accumulated sums from Add. It depends on
        /// neither the equations nor the integral set.
        /// </summary>
        private SimpleSparseMatrix CalculateSourceSourceDirectProduct(ILaplaceIntegralSet2 expIntegralSet)
        {
            int numSources = m_lagrangianInfo.EquationInfo.NumSources;

            double[,] uQuadT = new double[numSources, numSources];
            for ( int row = 0; row < numSources; row++ )
            {
                for ( int column = 0; column < numSources; column++ )
                {
                    uQuadT[row, column] = sumSqSourceTerms[row, column];
                }
            }

            return new SimpleSparseMatrix( uQuadT );
        }

        /// <summary>
        /// For each state row and source column it adds two parts. The first is the weighted
        /// integral of the state's response to every source with a non-zero B, multiplied by that
        /// source column. The second is the impulse-column term, at index numSources, scaled by the
        /// state's solved initial value. Each integral pairs the state's rate with the fast rate
        /// OneOverVerySmallTau and is scaled by it. The result is numStates by numSources.
        /// </summary>
        private SimpleSparseMatrix CalculateStateSourceDirectProduct(
            SolvedConstraintsDiffEquationSet solvedEqSet1,
            SolvedConstraintsDiffEquationSet solvedEqSet2,
            ILaplaceIntegralSet2 expIntegralSet)
        {
            LinDiffEquationSet eqSet1 = solvedEqSet1.EquationSet;
            LinDiffEquationSet eqSet2 = solvedEqSet2.EquationSet;

            int numSources = m_lagrangianInfo.EquationInfo.NumSources;
            int numStates = m_lagrangianInfo.EquationInfo.NumStates;
            double weight = sumWeight;

            double[,] resultMat = new double[numStates, numSources];
            for ( int iStateR = 0; iStateR < numStates; iStateR++ )
            {
                double threeSourceTau = -eqSet1.A[iStateR];
                for ( int iSourceC = 0; iSourceC < numSources; iSourceC++ )
                {
                    double val = 0;
                    for ( int iSourceR = 0; iSourceR < numSources; iSourceR++ )
                    {
                        double bb = eqSet1.B[iStateR, iSourceR];
                        if ( bb != 0 )
                        {
                            IExpSqSumEvaluator eval = expIntegralSet.GetExpSqSum( numStates, iStateR, iSourceR, iSourceC );
                            ExpSqSum products = eval.Evaluate(threeSourceTau, OneOverVerySmallTau);
                            double superintegrateQuad = products.EvaluateToDouble(threeSourceTau, OneOverVerySmallTau, weight) * OneOverVerySmallTau;
                            val += bb * superintegrateQuad;
                        }
                    }
                    IExpSqSumEvaluator eval1 = expIntegralSet.GetExpSqSum(numStates, iStateR, iSourceC, numSources);
                    ExpSqSum products1 = eval1.Evaluate(OneOverVerySmallTau, threeSourceTau);
                    double superintegrateCross = products1.EvaluateToDouble(OneOverVerySmallTau, threeSourceTau, weight) * OneOverVerySmallTau;
                    double superintegratedCrossCrossTerm = superintegrateCross * solvedEqSet1.SolvedConstraints.InitialValues[iStateR];
                    val += superintegratedCrossCrossTerm;
                    resultMat[iStateR, iSourceC] = val;
                }
            }
            return new SimpleSparseMatrix( resultMat );
        }

        /// <summary>
        /// Obtained by swapping the two solutions and transposing the state-source block, giving
        /// numSources by numStates.
        /// </summary>
        private SimpleSparseMatrix CalculateSourceStateDirectProduct(
            SolvedConstraintsDiffEquationSet solvedEqSet1,
            SolvedConstraintsDiffEquationSet solvedEqSet2,
            ILaplaceIntegralSet2 expIntegralSet)
        {

            SimpleSparseMatrix directProduct = CalculateStateSourceDirectProduct( solvedEqSet2, solvedEqSet1, expIntegralSet );
            SimpleSparseMatrix transpose = directProduct.Transpose;
            return transpose;
        }

        /// <summary>
        /// Each entry sums four weighted integrals over two states' rates: source by source through
        /// both B matrices, source by impulse scaled by the second state's initial value, impulse
        /// by source scaled by the first's, and impulse by impulse scaled by both. Index numSources
        /// denotes the impulse column. Zero B entries are skipped.
        /// </summary>
        private SimpleSparseMatrix CalculateStateStateDirectProduct(
            SolvedConstraintsDiffEquationSet solvedEqSet1,
            SolvedConstraintsDiffEquationSet solvedEqSet2,
            ILaplaceIntegralSet2 expIntegralSet)
        {
            LinDiffEquationSet eqSet1 = solvedEqSet1.EquationSet;
            LinDiffEquationSet eqSet2 = solvedEqSet2.EquationSet;

            int numStates = m_lagrangianInfo.EquationInfo.NumStates;
            int numSources = m_lagrangianInfo.EquationInfo.NumSources;
            double weight = sumWeight;

            double[,] resultMat = new double[numStates, numStates];
            for ( int iState1 = 0; iState1 < numStates; iState1++ )
            {
                double tau1 = -eqSet1.A[iState1];
                for ( int iState2 = 0; iState2 < numStates; iState2++ )
                {
                    double tau2 = -eqSet2.A[iState2];
                    double val = 0;
                    for ( int iSource = 0; iSource < numSources; iSource++ )
                    {
                        double bb1 = eqSet1.B[iState1, iSource];
                        if ( bb1 == 0 )
                        {
                            continue;
                        }
                        double val1 = 0;

                        for ( int jSource = 0; jSource < numSources; jSource++ )
                        {
                            double bb2 = eqSet2.B[iState2, jSource];
                            if ( bb2 == 0 )
                            {
                                continue;
                            }
                            IExpSqSumEvaluator eval = expIntegralSet.GetExpSqSum( iState1, iState2, iSource, jSource );
                            ExpSqSum products = eval.Evaluate(tau1, tau2);
                            double superintegrateQuad = products.EvaluateToDouble( tau1, tau2, weight );
                            val1 += superintegrateQuad * bb2;
                        }
                        val += bb1 * val1;
                    }

                    for ( int iSource = 0; iSource < numSources; iSource++ )
                    {
                        double bb1 = eqSet1.B[iState1, iSource];
                        if ( bb1 != 0 )
                        {
                            IExpSqSumEvaluator eval = expIntegralSet.GetExpSqSum( iState1, iState2, iSource, numSources );
                            ExpSqSum products = eval.Evaluate(tau1, tau2);
                            double superintegrateCrossQ1 = products.EvaluateToDouble( tau1, tau2, weight );
                            double superintegratedCrossCrossTerm = superintegrateCrossQ1 * solvedEqSet2.SolvedConstraints.InitialValues[iState2];
                            val += bb1 * superintegratedCrossCrossTerm;
                        }
                    }
                    for ( int jSource = 0; jSource < numSources; jSource++ )
                    {
                        double bb2 = eqSet2.B[iState2, jSource];
                        if ( bb2 != 0 )
                        {
                            IExpSqSumEvaluator eval = expIntegralSet.GetExpSqSum( iState1, iState2, numSources, jSource );
                            ExpSqSum products = eval.Evaluate(tau1, tau2);
                            double superintegrateCrossQ1 = products.EvaluateToDouble( tau1, tau2, weight );
                            double superintegratedCrossCrossTerm = superintegrateCrossQ1 * solvedEqSet1.SolvedConstraints.InitialValues[iState1];
                            val += bb2 * superintegratedCrossCrossTerm;
                        }
                    }

                    IExpSqSumEvaluator eval1 = expIntegralSet.GetExpSqSum(iState1, iState2, numSources, numSources);
                    ExpSqSum products1 = eval1.Evaluate(tau1, tau2);
                    double superintegrateFinalCrossTerm = products1.EvaluateToDouble(tau1, tau2, weight);
                    val += solvedEqSet1.SolvedConstraints.InitialValues[iState1] * solvedEqSet2.SolvedConstraints.InitialValues[iState2] * superintegrateFinalCrossTerm;

                    resultMat[iState1, iState2] = val;
                }
            }
            return new SimpleSparseMatrix( resultMat );
        }

        private SimpleSparseMatrix CalculateErrDirectProduct(SolvedConstraintsLagrangian solvedLagrangian1, SolvedConstraintsLagrangian solvedLagrangian2, ILaplaceIntegralSet2 expIntegralSet)
        {
            // get object rather than my own conversion
            SolvedConstraintsDiffEquationSet solvedEqSet1 = solvedLagrangian1.EquationSet;
            SolvedConstraintsDiffEquationSet solvedEqSet2 = solvedLagrangian2.EquationSet;

            // source source product with differing taus and taus that are added simultaneously
            SimpleSparseMatrix sourceSourceDirectProduct = CalculateSourceSourceDirectProduct( expIntegralSet );
            // source state product with differing taus and taus that are added simultaneously are rectangular
            SimpleSparseMatrix sourceStateDirectProduct = CalculateSourceStateDirectProduct( solvedEqSet1, solvedEqSet2, expIntegralSet );
            // state source, the source taus added twice, can be calculated as the transpose of sourceStateDirectProduct
            SimpleSparseMatrix stateSourceDirectProduct = CalculateStateSourceDirectProduct( solvedEqSet1, solvedEqSet2, expIntegralSet );
            // full source taus added twice
            SimpleSparseMatrix stateStateDirectProduct = CalculateStateStateDirectProduct( solvedEqSet1, solvedEqSet2, expIntegralSet );

            LinDiffLagrangian lagrangian1 = solvedLagrangian1.Lagrangian;
            LinDiffLagrangian lagrangian2 = solvedLagrangian2.Lagrangian;
            SimpleSparseMatrix dsourcesourcepart = lagrangian1.D * sourceSourceDirectProduct * lagrangian2.D.Transpose;
            SimpleSparseMatrix dstatesourcepart = lagrangian1.C * stateSourceDirectProduct * lagrangian2.D.Transpose;
            SimpleSparseMatrix dsourcestatepart = lagrangian1.D * sourceStateDirectProduct * lagrangian2.C.Transpose;
            SimpleSparseMatrix dstatestatepart = lagrangian1.C * stateStateDirectProduct * lagrangian2.C.Transpose;
            // Treating each error as C x + D u, this is the cross product of the two error
            // vectors, with rows from the first Lagrangian and columns from the second.
            SimpleSparseMatrix SumDirectProducts = lagrangian1.D * sourceSourceDirectProduct * lagrangian2.D.Transpose + lagrangian1.C * stateSourceDirectProduct * lagrangian2.D.Transpose + lagrangian1.D * sourceStateDirectProduct * lagrangian2.C.Transpose + lagrangian1.C * stateStateDirectProduct * lagrangian2.C.Transpose;

            return SumDirectProducts;
        }

        /// <summary>
        /// The dot product of two error histories, weighted by vInv: the trace of vInv times their
        /// direct product. With the same solution on both sides and its own vInv, this is the
        /// squared error that EvalSqDot returns.
        /// </summary>
        private double EvalDot(
            SolvedConstraintsLagrangian solvedLagrangian1,
            SimpleSparseMatrix vInv,
            SolvedConstraintsLagrangian solvedLagrangian2,
            DotPrecalculations dotPrecalcs,
            ILaplaceIntegralSet2 expIntegralSet)
        {
            SimpleSparseMatrix errDirectProduct = CalculateErrDirectProduct( solvedLagrangian1, solvedLagrangian2, expIntegralSet );
            SimpleSparseMatrix trWork = vInv * errDirectProduct;
            double dotResult = trWork.Trace;

            return dotResult;
        }

        private double EvalDot(
            SolvedConstraintsLagrangian solvedLagrangian1,
            SimpleSparseMatrix vInv,
            SolvedConstraintsLagrangian solvedLagrangian2,
            ILaplaceIntegralSet2 expIntegralSet)
        {
            DotPrecalculations precalcs = null;
            return EvalDot( solvedLagrangian1, vInv, solvedLagrangian2, precalcs, expIntegralSet );
        }


        private double EvalSqDot(SolvedConstraintsLagrangian solvedLagrangian, ILaplaceIntegralSet2 expIntegralSet)
        {

            return EvalDot( solvedLagrangian, solvedLagrangian.Lagrangian.vInv, solvedLagrangian, expIntegralSet );
        }

        /// <summary>
        /// Solves the linear variables exactly. With e0 the error at all linear parameters zero and
        /// d_i the change added by variable i, the error is e0 + Σ θ_i d_i. The matrix entries
        /// &lt;d_i, d_j&gt; and right-hand side -&lt;d_i, e0&gt; are built from dots of full
        /// errors, all with the base Lagrangian's vInv. Variables whose dot equals the base error
        /// exactly are left out of the solve. Returns null when the base cannot be solved or the
        /// system has no solution.
        /// </summary>
        private double[] FitLinearVariables(double[] parameters, ILaplaceIntegralSet2 expIntegralSet)
        {
            double[] parameters2 = (double[])parameters.Clone();
            for ( int i = 0; i < indexLinearParameters.Length; i++ )
            {
                parameters2[indexLinearParameters[i]] = 0;
            }

            LinDiffLagrangian base_lag = RequestLagrangian( parameters2 );
            SolvedConstraintsLagrangian base_sol_eq = SolveConstraints( base_lag, expIntegralSet );
            if ( base_sol_eq == null )
            {
                return null;
            }
            SimpleSparseMatrix vInv = base_lag.vInv;
            // <e0, e0>; subtracting <e_i, e0> turns full-error dots into dots of the differences
            // d_i.
            double baseErr = EvalSqDot( base_sol_eq, expIntegralSet );

            int numLinVars = linearVariables.Length;
            double[] errorDots = tmpLinDotVec;
            SolvedConstraintsLagrangian[] solvedLagrangianles = tmpLinSolVec;
            int[] indices = this.tmpLinIndices;
            int count = 0;
            for ( int iLinVar = 0; iLinVar < numLinVars; iLinVar++ )
            {
                LinDiffLagrangian lagrangian = base_lag + linearVariables[iLinVar].DLDPar;
                SolvedConstraintsLagrangian solvedLagrangian = SolveConstraints( lagrangian, expIntegralSet );
                double errorDot = EvalDot( solvedLagrangian, vInv, base_sol_eq, expIntegralSet );
                // A variable whose dot equals the base error exactly is left out and keeps its
                // incoming value.
                if ( errorDot != baseErr )
                {
                    indices[count] = iLinVar;
                    solvedLagrangianles[count] = solvedLagrangian;
                    errorDots[count] = errorDot;
                    count++;
                }
            }
            double[,] matrix;
            double[] result;
            // The preallocated buffers are reused only when every linear variable takes part; any
            // other count gets fresh arrays.
            if ( count == tmpLinRgtVec.Length )
            {
                matrix = tmpLinFitMatrix;
                result = tmpLinRgtVec;
            }
            else
            {
                matrix = new double[count, count];
                result = new double[count];
            }
            for ( int iVar1 = 0; iVar1 < count; iVar1++ )
            {
                SolvedConstraintsLagrangian solvedLagrangian1 = solvedLagrangianles[iVar1];
                for ( int iVar2 = 0; iVar2 < count; iVar2++ )
                {
                    SolvedConstraintsLagrangian solvedLagrangian2 = solvedLagrangianles[iVar2];
                    // <e_i, e_j> - <e_i, e0> - <e_j, e0> + <e0, e0> expands to <e_i - e0, e_j -
                    // e0>.
                    double dot = EvalDot( solvedLagrangian1, vInv, solvedLagrangian2, expIntegralSet ) - errorDots[iVar1] - errorDots[iVar2] + baseErr;
                    matrix[iVar1, iVar2] = dot;
                }
                result[iVar1] = baseErr - errorDots[iVar1];
            }

            double[] variables = new double[count];
            if ( matrixUtilities.Solve( matrix, result, variables ) == false )
            {
                return null;
            }
            // Indexed by linear variable. Entries left out of the solve are filled from the
            // incoming parameters.
            double[] guess = new double[numLinVars];
            for ( int iLinPar = 0; iLinPar < indexLinearParameters.Length; iLinPar++ )
            {
                guess[iLinPar] = parameters[indexLinearParameters[iLinPar]];
            }
            for ( int iVar1 = 0; iVar1 < count; iVar1++ )
            {
                guess[indices[iVar1]] = variables[iVar1];
            }
            return guess;
        }


        /// <summary>
        /// Returns the incoming array itself when the fit fails. Otherwise it returns a copy with
        /// every parameter-type linear variable replaced by its fitted value.
        /// </summary>
        private double[] OptimiseLinearParameters(double[] parameters, ILaplaceIntegralSet2 expIntegralSet)
        {
            double[] lineares = FitLinearVariables( parameters, expIntegralSet );
            if ( lineares == null )
            {
                return parameters;
            }
            double[] newParameters = (double[])parameters.Clone();


            for ( int iLinVar = 0; iLinVar < linearVariables.Length; iLinVar++ )
            {
                if ( linearVariables[iLinVar].VariableSpecifier is ParameterSpecifier == false )
                {
                    continue;
                }
                ParameterSpecifier parSpec = (ParameterSpecifier)linearVariables[iLinVar].VariableSpecifier;
                newParameters[parSpec.Index] = lineares[iLinVar];
            }
            return newParameters;
        }

        /// <summary>
        /// Like OptimiseLinearParameters but returns the Lagrangian for the fitted vector, or null
        /// when the fit or the request fails.
        /// </summary>
        private LinDiffLagrangian GetLinOptimisedLagrangian(double[] parameters, ILaplaceIntegralSet2 expIntegralSet)
        {
            double[] lineares = FitLinearVariables( parameters, expIntegralSet );
            if ( lineares == null )
            {
                return null;
            }
            double[] newParameters = (double[])parameters.Clone();
            for ( int iLinVar = 0; iLinVar < linearVariables.Length; iLinVar++ )
            {
                ParameterSpecifier parSpec = linearVariables[iLinVar].VariableSpecifier as ParameterSpecifier;
                if ( parSpec == null )
                {
                    continue;
                }
                newParameters[parSpec.Index] = lineares[iLinVar];
            }
            LinDiffLagrangian lagrangian = RequestLagrangian( newParameters );
            return lagrangian;
        }

        private SolvedConstraintsLagrangian GetSolvedLagrangianFromParameters(double[] parameters, ILaplaceIntegralSet2 expIntegralSet)
        {
            LinDiffLagrangian lagrangian = RequestLagrangian( parameters );
            SolvedConstraintsLagrangian solvedLagrangian = SolveConstraints( lagrangian, expIntegralSet );
            return solvedLagrangian;
        }

        private SolvedConstraintsLagrangian GetLinOptimisedSolvedLagrangian(double[] parameters, ILaplaceIntegralSet2 expIntegralSet)
        {
            LinDiffLagrangian lagrangian = GetLinOptimisedLagrangian( parameters, expIntegralSet );
            SolvedConstraintsLagrangian solvedLagrangian = SolveConstraints( lagrangian, expIntegralSet );
            return solvedLagrangian;
        }

        /// <summary>
        /// Approximate current view, or the brute numeric set when UseApproximation is false.
        /// </summary>
        private ILaplaceIntegralSet2 DifferentiationLaplaceIntegralSet
        {
            get
            {
                if ( UseApproximation )
                {
                    return currentLaplaceIntegralSet;
                }
                return bruteNumericLaplaceIntegralSet;
            }
        }

        /// <summary>
        /// One step up or down along a single coordinate from currentGuess, with the linear
        /// parameters refitted. Returns null when the step cannot be solved.
        /// </summary>
        private SolvedConstraintsLagrangian ExpOptiSolveDiff(int indexCoordinate, bool positive)
        {
            for ( int k = 0; k < nUnknowns; k++ )
            {
                // make a step around current guess
                tmpParameterVec[k] = currentGuess[k];
            }
            if ( positive )
            {
                tmpParameterVec[indexCoordinate] += m_stepVec[indexCoordinate];
            }
            else
            {
                tmpParameterVec[indexCoordinate] -= m_stepVec[indexCoordinate];
            }
            return GetLinOptimisedSolvedLagrangian( tmpParameterVec, DifferentiationLaplaceIntegralSet );
        }

        /// <summary>
        /// NaN marks a failed fit or solve; the Newton builders treat NaN as failure.
        /// </summary>
        private double EvalExpOptiSqDot(double[] parameterss, ILaplaceIntegralSet2 expIntegralSet)
        {
            SolvedConstraintsLagrangian solvedLagrangian = GetLinOptimisedSolvedLagrangian( parameterss, expIntegralSet );
            if ( solvedLagrangian == null )
            {
                return double.NaN;
            }
            return EvalSqDot( solvedLagrangian, expIntegralSet );
        }

        /// <summary>
        /// Mixed central second difference [f(+,+) - f(+,-) - f(-,+) + f(-,-)] / (4 h1 h2), using
        /// four corners around currentGuess. When both coordinates are the same, the walk visits x
        /// - 2h, x, x + 2h and x again. That gives (f(x + 2h) - 2 f(x) + f(x - 2h)) / (4h²), an
        /// ordinary second difference with step 2h.
        /// </summary>
        private double ExpOptiEvalSecDiff(int indexCoord1, int indexCoord2)
        {
            for ( int k = 0; k < nUnknowns; k++ )
            {
                // make a step around current guess
                tmpParameterVec[k] = currentGuess[k];
            }
            ILaplaceIntegralSet2 localLaplaceIntegralSet = DifferentiationLaplaceIntegralSet;
            tmpParameterVec[indexCoord1] -= m_stepVec[indexCoord1];
            tmpParameterVec[indexCoord2] -= m_stepVec[indexCoord2];
            double upper1 = EvalExpOptiSqDot( tmpParameterVec, localLaplaceIntegralSet );
            tmpParameterVec[indexCoord2] += 2 * m_stepVec[indexCoord2];
            double upper2 = EvalExpOptiSqDot( tmpParameterVec, localLaplaceIntegralSet );
            tmpParameterVec[indexCoord1] += 2 * m_stepVec[indexCoord1];
            double lower2 = EvalExpOptiSqDot( tmpParameterVec, localLaplaceIntegralSet );
            tmpParameterVec[indexCoord2] -= 2 * m_stepVec[indexCoord2];
            double lower1 = EvalExpOptiSqDot( tmpParameterVec, currentLaplaceIntegralSet );
            double lowerDiff = ( upper2 - upper1 ) / ( 2 * m_stepVec[indexCoord2] );
            double upperDiff = ( lower2 - lower1 ) / ( 2 * m_stepVec[indexCoord2] );
            double secondDiff = ( upperDiff - lowerDiff ) / ( 2 * m_stepVec[indexCoord1] );
            return secondDiff;
        }

        /// <summary>
        /// Copies the rates from A into a view, plus a final zero slot for the impulse column. This
        /// matches the layout produced by AllocateLaplaceIntegralSet.
        /// </summary>
        private void SetTimeConstants(LinDiffEquationSet eqSet, SelectLaplaceIntegralSet2 laplaceIntegralSet)
        {
            int numStates = m_lagrangianInfo.EquationInfo.NumStates;
            double[] tau = new double[numStates + 1];
            Array.Copy( eqSet.A, tau, numStates );
            tau[numStates] = 0;
            laplaceIntegralSet.SetTimeConstants( tau );
        }

        private void SetTimeConstants(LinDiffLagrangian lagrangian, SelectLaplaceIntegralSet2 laplaceIntegralSet)
        {
            SetTimeConstants( lagrangian.LinDiffEquationSet, laplaceIntegralSet );
        }

        private void SetTimeConstants(SolvedConstraintsLagrangian solvedLagrangian, SelectLaplaceIntegralSet2 laplaceIntegralSet)
        {
            SetTimeConstants( solvedLagrangian.Lagrangian, laplaceIntegralSet );
        }

        /// <summary>
        /// Retunes the current view to the committed equations and overwrites currentGuess in
        /// place, so references to currentGuess see the change.
        /// </summary>
        private void CommitSolution(double[] parameters, LinDiffEquationSet eqSet)
        {
            SetTimeConstants( eqSet, currentLaplaceIntegralSet );
            Array.Copy( parameters, currentGuess, parameters.Length );
        }
        private void CommitSolution(double[] parameters, LinDiffLagrangian lagrangian)
        {
            CommitSolution( parameters, lagrangian.LinDiffEquationSet );
        }

        private void CommitSolution(double[] parameters, SolvedConstraintsLagrangian solvedLagrangian)
        {
            CommitSolution( parameters, solvedLagrangian.Lagrangian.LinDiffEquationSet );
        }

        /// <summary>
        /// Every extended sample goes to the shared approximate integrators, and also to the full
        /// history when recording.
        /// </summary>
        private void FeedConvolutors(double time, double[] extendedSourceVec)
        {
            if ( recordHistory )
            {
                fullSourceHistory.Add( time, extendedSourceVec );
            }
            m_approxLaplaceIntegralSet.Input( time, extendedSourceVec );
        }

        /// <summary>
        /// Adds one sample. The first call fixes the time origin. Each call averages the sample
        /// with the previous one; the first average halves the sample, since the previous values
        /// start at zero. It then weights the average by the value deltaTimer returns and folds it
        /// into the faded sums. For example, averages (1, 2) with weight 0.5 add 0.5, 1, 1 and 2 to
        /// the quadratic sums.
        /// </summary>
        private void Add(double[] sourceSamples, AbsTime absTime)
        {
            bool isFirst = false;
            if ( m_firstInput == null )
            {
                m_firstInput = new AssembledSources( absTime, (double[])sourceSamples.Clone() );
                isFirst = true;
            }
            m_lastInput = new AssembledSources( absTime, (double[])sourceSamples.Clone() );

            int numSources = m_lagrangianInfo.EquationInfo.NumSources;

            double commonTime = absTime.ToDouble() - m_firstInput.Time.ToDouble();
            for ( int iSource = 0; iSource < numSources; iSource++ )
            {
                // Average of this and the previous sample. For example, 4 after 2 gives 3.
                m_tmpAvgSourceSamples[iSource] = ( sourceSamples[iSource] + m_lastSourceSamples[iSource] ) * 0.5;
                m_lastSourceSamples[iSource] = sourceSamples[iSource];
            }

            double timeEvolution = deltaTimer.delta( commonTime );
            double fader = 1.0;
            if ( m_historyFadeTimeConstant.HasValue )
            {
                fader = Math.Exp( -timeEvolution / m_historyFadeTimeConstant.Value );
            }

            double source1 = timeEvolution;
            for ( int iSource = 0; iSource < numSources; iSource++ )
            {
                double source2 = m_tmpAvgSourceSamples[iSource] * source1;
                sumSourceTerms[iSource] += source2;
                for ( int jSource = 0; jSource < numSources; jSource++ )
                {
                    double qq = source2 * m_tmpAvgSourceSamples[jSource];


                    // Only the quadratic sums and sumWeight fade; sumSourceTerms keeps a plain
                    // running total.
                    sumSqSourceTerms[iSource, jSource] = fader * sumSqSourceTerms[iSource, jSource] + qq;
                }
            }
            sumWeight = sumWeight * fader + source1;

            nAddedLines += 1;

            // add and recalc laplace integrals
            double[] extendedSourceVec = new double[sourceSamples.Length + 1];
            Array.Copy( sourceSamples, 0, extendedSourceVec, 0, numSources );
            // On the first sample the impulse column is fed 1/epsilon just before and at the start
            // time, so height times width is one. Every later row carries zero in that column.
            if ( isFirst )
            {
                double epsilon = 1e-3;
                extendedSourceVec[numSources] = 1 / epsilon;
                FeedConvolutors( commonTime - epsilon, extendedSourceVec );
                FeedConvolutors( commonTime, extendedSourceVec );
            }
            extendedSourceVec[numSources] = 0;
            FeedConvolutors( commonTime, extendedSourceVec );

            // The brute numeric set's cached results are dropped because the history they came
            // from has just grown.
            if (bruteNumericLaplaceIntegralSet != null)
            {
                bruteNumericLaplaceIntegralSet.ClearCache();
            }
        }

        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Fixed seed, so a new solver produces the same sequence of random steps for the same
        /// inputs.
        /// </summary>
        private readonly Random stdRnd = new Random(1234);
        /// <summary>
        /// Size of the last accepted random step, in units of the step vector. It starts at 1 and
        /// never drops below 1, so the random amplitude is at least 2.
        /// </summary>
        private double lengthLastGoodPerturbation = 1;

        /// <summary>
        /// Moves each non-linear parameter uniformly within plus or minus its step times amplitude.
        /// For example, step 0.1 and amplitude 2 give offsets in [-0.2, 0.2). Linear parameters are
        /// copied unchanged, because they are refitted later.
        /// </summary>
        private double[] PerturbNonLinearParameters(double[] vec, double amplitude, Random rnd)
        {
            int numKnown = indexNonLinearParameters.Length;
            double[] temperedVec = new double[vec.Length];

            Array.Copy(vec, temperedVec, vec.Length);

            for (int i = 0; i < numKnown; i++)
            {
                int index = indexNonLinearParameters[i];
                double baseTemperature = m_stepVec[index] * amplitude;

                double tDeltaParam = baseTemperature * (2 * rnd.NextDouble() - 1);
                temperedVec[index] += tDeltaParam;
            }
            return temperedVec;
        }

        /// <summary>
        /// Euclidean length of the non-linear change measured in steps. For example, steps (0.1, 2)
        /// and changes (0.3, -2) give sqrt(9 + 1) ≈ 3.16.
        /// </summary>
        private double CalculateNonLinAbsDelta(double[] vec1, double[] vec2)
        {
            int numPars = indexNonLinearParameters.Length;
            double sum = 0;
            for (int i = 0; i < numPars; i++)
            {
                int index = indexNonLinearParameters[i];
                double delta = vec2[index] - vec1[index];
                double dd = delta / m_stepVec[index];
                sum += dd * dd;
            }
            return Math.Sqrt(sum);
        }

        /// <summary>
        /// Builds the Newton system purely from squared-error evaluations: mixed second differences
        /// for the matrix, and (f(x + h) - f(x - h)) / (4h), half the central-difference slope, for
        /// the right side. Returns null at the first NaN and writes into the shared fit buffers.
        /// </summary>
        MatrixEquation SlowCalculateNewtonRaphsonEquation()
        {
            int numKnown = indexNonLinearParameters.Length;


            for (int rowIndex = 0; rowIndex < numKnown; rowIndex++)
            {

                int iPar1 = indexNonLinearParameters[rowIndex];
                for (int iPar2 = 0; iPar2 < numKnown; iPar2++)
                {
                    int iPar3 = indexNonLinearParameters[iPar2];
                    fitMatrix[rowIndex, iPar2] = ExpOptiEvalSecDiff(iPar1, iPar3);

                    if (double.IsNaN(fitMatrix[rowIndex, iPar2]))
                    {
                        return null;
                    }

                }

                SolvedConstraintsLagrangian negative = ExpOptiSolveDiff(iPar1, false);
                SolvedConstraintsLagrangian positive = ExpOptiSolveDiff(iPar1, true);
                fitRgtVec[rowIndex] = (EvalSqDot(positive, currentLaplaceIntegralSet) - EvalSqDot(negative, currentLaplaceIntegralSet)) / (4 * m_stepVec[iPar1]);
                if (double.IsNaN(fitRgtVec[rowIndex]))
                {
                    return null;
                }
            }
            return new MatrixEquation(fitMatrix, fitRgtVec);
        }

        /// <summary>
        /// Builds the Newton system from the ±step solutions for each non-linear parameter. The
        /// matrix holds four-point differences of the error dots around midSolution, plus both
        /// orderings of the second derivative of the vInv-weighted dot. The right side is the first
        /// difference of &lt;e, vInv, e_mid&gt; plus e_mid weighted by the derivative of vInv.
        /// Returns null when any trial solve fails or any entry is NaN. The number of EvalDot calls
        /// grows with the square of the non-linear parameter count.
        /// </summary>
        MatrixEquation CalculateNewtonRaphsonEquation(SolvedConstraintsLagrangian midSolution, ILaplaceIntegralSet2 expIntegralSet)
        {
            int numKnown = indexNonLinearParameters.Length;

            SolvedConstraintsLagrangian[] negativeSolutions = new SolvedConstraintsLagrangian[numKnown];
            SolvedConstraintsLagrangian[] positiveSolutions = new SolvedConstraintsLagrangian[numKnown];
            SimpleSparseMatrix[] vDiffMatrices = new SimpleSparseMatrix[numKnown];

            // calc derivative of constained equation system with respect to every parameter
            for (int iKnown = 0; iKnown < numKnown; iKnown++)
            {

                int iParameter = indexNonLinearParameters[iKnown];
                negativeSolutions[iKnown] = ExpOptiSolveDiff(iParameter, false);
                positiveSolutions[iKnown] = ExpOptiSolveDiff(iParameter, true);
                if (negativeSolutions[iKnown] == null || positiveSolutions[iKnown] == null)
                {
                    return null;
                }
                int iPar = indexNonLinearParameters[iKnown];
                double incr = 2 * m_stepVec[iPar];
                // Central-difference derivative of vInv with respect to this parameter, used for
                // the right-hand side.
                SimpleSparseMatrix derivativeConstraints = 1 / incr * (positiveSolutions[iKnown].Lagrangian.vInv - negativeSolutions[iKnown].Lagrangian.vInv);
                vDiffMatrices[iKnown] = derivativeConstraints;
            }

            // calc double derivative with respect to parameters
            for (int iKnown = 0; iKnown < numKnown; iKnown++)
            {
                int ipar1 = indexNonLinearParameters[iKnown];
                for (int jKnown = 0; jKnown < numKnown; jKnown++)
                {
                    int ipar2 = indexNonLinearParameters[jKnown];
                    double lminus = EvalDot(negativeSolutions[iKnown], negativeSolutions[jKnown].Lagrangian.vInv, midSolution, expIntegralSet);
                    double dminus = EvalDot(positiveSolutions[iKnown], positiveSolutions[jKnown].Lagrangian.vInv, midSolution, expIntegralSet);
                    double dmLplus = EvalDot(negativeSolutions[iKnown], positiveSolutions[jKnown].Lagrangian.vInv, midSolution, expIntegralSet);
                    double dplusLminus = EvalDot(positiveSolutions[iKnown], negativeSolutions[jKnown].Lagrangian.vInv, midSolution, expIntegralSet);

                    // Four-point mixed difference in which the ±step solutions supply the vInv
                    // weighting while the second operand stays midSolution.
                    m_tmpdETdvE[iKnown, jKnown] = (
                        +EvalDot(negativeSolutions[iKnown], negativeSolutions[jKnown].Lagrangian.vInv, midSolution, expIntegralSet)
                        - EvalDot(negativeSolutions[iKnown], positiveSolutions[jKnown].Lagrangian.vInv, midSolution, expIntegralSet)
                        - EvalDot(positiveSolutions[iKnown], negativeSolutions[jKnown].Lagrangian.vInv, midSolution, expIntegralSet)
                        + EvalDot(positiveSolutions[iKnown], positiveSolutions[jKnown].Lagrangian.vInv, midSolution, expIntegralSet)
                        ) / (4 * m_stepVec[ipar1] * m_stepVec[ipar2]);
                    if (double.IsNaN(m_tmpdETdvE[iKnown, jKnown]))
                    {
                        return null;
                    }
                }
            }
            SimpleSparseMatrix vInv = midSolution.Lagrangian.vInv;
            for (int iKnown = 0; iKnown < numKnown; iKnown++)
            {
                int ipar1 = indexNonLinearParameters[iKnown];


                for (int jKnown = 0; jKnown < numKnown; jKnown++)
                {
                    int ipar2 = indexNonLinearParameters[jKnown];
                    double lminus = EvalDot(negativeSolutions[iKnown], vInv, negativeSolutions[jKnown], expIntegralSet);
                    double dminus = EvalDot(positiveSolutions[iKnown], vInv, positiveSolutions[jKnown], expIntegralSet);
                    double dmLplus = EvalDot(negativeSolutions[iKnown], vInv, positiveSolutions[jKnown], expIntegralSet);
                    double dplusLminus = EvalDot(positiveSolutions[iKnown], vInv, negativeSolutions[jKnown], expIntegralSet);

                    // The same four-point difference with midSolution's vInv fixed and the ±step
                    // errors on both sides, plus the symmetrised weighting term from above.
                    fitMatrix[iKnown, jKnown] = (
                        + EvalDot(negativeSolutions[iKnown], vInv, negativeSolutions[jKnown], expIntegralSet)
                        - EvalDot(negativeSolutions[iKnown], vInv, positiveSolutions[jKnown], expIntegralSet)
                        - EvalDot(positiveSolutions[iKnown], vInv, negativeSolutions[jKnown], expIntegralSet)
                        + EvalDot(positiveSolutions[iKnown], vInv, positiveSolutions[jKnown], expIntegralSet)
                        ) / (4 * m_stepVec[ipar1] * m_stepVec[ipar2])
                        + m_tmpdETdvE[iKnown, jKnown] + m_tmpdETdvE[jKnown, iKnown];
                    if (double.IsNaN(fitMatrix[iKnown, jKnown]))
                    {
                        return null;
                    }
                }
                fitRgtVec[iKnown] = (
                    EvalDot(positiveSolutions[iKnown], vInv, midSolution, expIntegralSet)
                    - EvalDot(negativeSolutions[iKnown], vInv, midSolution, expIntegralSet)
                    ) / (2 * m_stepVec[ipar1])
                    + EvalDot(midSolution, vDiffMatrices[iKnown], midSolution, expIntegralSet);
                if (double.IsNaN(fitRgtVec[iKnown]))
                {
                    return null;
                }
            }
            return new MatrixEquation(fitMatrix, fitRgtVec);
        }

        /// <summary>
        /// NaN candidates never win, and any number beats a NaN incumbent. Negative candidates are
        /// counted and rejected; otherwise a strictly smaller error wins. For example, against
        /// PositiveInfinity every finite non-negative error wins.
        /// </summary>
        private bool IsSqErrBetter(double sqErrNew, double sqErrOld)
        {
            if (double.IsNaN(sqErrNew))
            {
                return false;
            }
            if (double.IsNaN(sqErrOld))
            {
                return true;
            }
            if (sqErrNew < 0)
            {
                numNegativeSquares++;
                return false;
            }
            return sqErrNew < sqErrOld;
        }

        /// <summary>
        /// A guess or hint that has not been changed since iteration began may also win with a
        /// non-NaN error below the incumbent even when it is negative. For example, incumbent 3 and
        /// provided -1 give true when unmodified and false when modified.
        /// </summary>
        private bool IsSqErrProvidedBetter(double sqErrProvided, double sqErrOld, bool hasBeenModified)
        {
            if (IsSqErrBetter(sqErrProvided, sqErrOld))
            {
                return true;
            }
            if (hasBeenModified)
            {
                return false;
            }
            if (double.IsNaN(sqErrProvided))
            {
                return false;
            }
            return sqErrProvided < sqErrOld;
        }

        /// <summary>
        /// Under approximation, copies the current view's state into dst and retunes it to the
        /// trial Lagrangian. Otherwise it returns the single brute numeric set. dst is overwritten
        /// on each call, so only one trial evaluation is live at a time.
        /// </summary>
        private ILaplaceIntegralSet2 Step(SelectLaplaceIntegralSet2 dst, LinDiffLagrangian perturbedLagrangian)
        {
            if (UseApproximation)
            {
                CopyLaplaceIntegralSetState(currentLaplaceIntegralSet, dst);
                SetTimeConstants(perturbedLagrangian, dst);
                return dst;
            }
            return bruteNumericLaplaceIntegralSet;
        }

        private ILaplaceIntegralSet2 Step(SelectLaplaceIntegralSet2 dst, double[] parameterVec)
        {
            LinDiffLagrangian sampleLagrangian = RequestLagrangian(parameterVec);
            if (sampleLagrangian == null)
            {
                return null;
            }
            ILaplaceIntegralSet2 integralSet = Step(dst, sampleLagrangian);
            return integralSet;
        }



        /// <summary>
        /// Grows by 5 on each iteration that yields a solution. With AllowCheating and
        /// RecordHistory, once it reaches the recorded point count the current view is refreshed
        /// and the counter reset; at a steady 40 points that is every eighth iteration.
        /// </summary>
        int hackCountie = 0;
        int countie = 0;

        internal bool meh;


        /// <summary>
        /// Does nothing until Begin has run and more samples have been added than there are
        /// parameters; for example, three parameters need four Inputs. Each pass refits the linear
        /// parameters, tries a damped Newton step and then a random step on the non-linear ones,
        /// and finally lets the hint and the provided guess compete. Every winner is committed
        /// through CommitSolution.
        /// </summary>
        private void Iterate()
        {
            if (isFitting == false)
            {
                return;
            }
            if (nAddedLines <= nUnknowns)
            {
                return;
            }
            countie++;
            int numKnownCoefficients = indexNonLinearParameters.Length;
            ILaplaceIntegralSet2 laplaceIntegralSet = DifferentiationLaplaceIntegralSet;

            SolvedConstraintsLagrangian solution1 = null;

            // first allow all linear parameters to float freely
            double[] parameters1 = OptimiseLinearParameters(currentGuess, laplaceIntegralSet);
            if (parameters1 != null)
            {
                // currentGuess takes the refitted linear values before the error is even checked.
                Array.Copy(parameters1, currentGuess, parameters1.Length);

                solution1 = GetSolvedLagrangianFromParameters(parameters1, laplaceIntegralSet);
            }
            double sqErr;

            if (solution1 != null)
            {
                hackCountie += 5;
                if (recordHistory && allowCheating && hackCountie >= fullSourceHistory.NumDataPoints)
                {
                    UpdateLaplaceIntegralSet(currentLaplaceIntegralSet);
                    hackCountie = 0;
                }
                sqErr = EvalSqDot(solution1, laplaceIntegralSet);
                // A negative square can only come from an inexact integral set. With recorded
                // history and AllowCheating, the current view is refreshed and the error
                // recomputed.
                if (sqErr < 0)
                {
                    Console.WriteLine("Negative square, current: " + sqErr + ". Add more noise?");
                    if (recordHistory && allowCheating)
                    {
                        UpdateLaplaceIntegralSet(currentLaplaceIntegralSet);
                        sqErr = EvalSqDot(solution1, currentLaplaceIntegralSet);
                    }
                }
                Console.WriteLine("sqErr: " + sqErr);
                // Only a non-negative error is committed. The error is still used as the reference
                // the later candidates must beat.
                if (sqErr >= 0)
                {
                    CommitSolution(parameters1, solution1);
                }


                MatrixEquation matrixEquation = CalculateNewtonRaphsonEquation(solution1, laplaceIntegralSet);

                if (matrixEquation != null)
                {
                    bool resultFound = matrixUtilities.Solve(matrixEquation.Matrix, matrixEquation.RgtVec, fitResultVec);
                    if (resultFound)
                    {

                        // Damped line search with step lengths 1, 0.1 and 0.01 times the Newton
                        // solution. The first reasonable improvement is committed and ends the
                        // search.
                        double amplitude = 1.0;
                        for (int i = 0; i < 3; i++)
                        {
                            for (int k = 0; k < numKnownCoefficients; k++)
                            {
                                int iPar = indexNonLinearParameters[k];
                                // Newton update x - amplitude · Δ on the non-linear coordinates
                                // only.
                                fitSampleVec[iPar] = currentGuess[iPar] - amplitude * fitResultVec[k];
                            }
                            bool isNonLinParSetReasonable = IsParameterSetReasonable(fitSampleVec);
                            ILaplaceIntegralSet2 integralSet = Step(sampleLaplaceIntegralSet, fitSampleVec);
                            if (integralSet != null)
                            {
                                SolvedConstraintsLagrangian sampleSolvedLagrangian = GetLinOptimisedSolvedLagrangian(fitSampleVec, integralSet);

                                if (sampleSolvedLagrangian != null)
                                {
                                    double sampleSqErr = EvalSqDot(sampleSolvedLagrangian, integralSet);
                                    if (IsSqErrBetter(sampleSqErr, sqErr))
                                    {

                                        // Unreasonable vectors are still evaluated, but only
                                        // reasonable ones are committed.
                                        if (isNonLinParSetReasonable)
                                        {

                                            double[] projVec = OptimiseLinearParameters(fitSampleVec, integralSet);
                                            
                                            CommitSolution(projVec, sampleSolvedLagrangian);
                                            
                                            sqErr = sampleSqErr;
                                            hasIterated = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            amplitude *= 0.1;
                        }

                    }
                }

                // random step around the current guess
                double[] perturbedParams = PerturbNonLinearParameters(currentGuess, 2 * lengthLastGoodPerturbation, stdRnd);
                if (IsParameterSetReasonable(perturbedParams))
                {
                    ILaplaceIntegralSet2 perturbedIntegralSet = Step(sampleLaplaceIntegralSet, perturbedParams);
                    if (perturbedIntegralSet != null)
                    {
                        SolvedConstraintsLagrangian perturbedSolution = GetLinOptimisedSolvedLagrangian(perturbedParams, perturbedIntegralSet);
                        if (perturbedSolution != null)
                        {
                            double perturbedSqErr = EvalSqDot(perturbedSolution, perturbedIntegralSet);
                            if (IsSqErrBetter(perturbedSqErr, sqErr))
                            {
                                double perturbationLength = CalculateNonLinAbsDelta(currentGuess, perturbedParams);
                                double[] perturbedBestParams = OptimiseLinearParameters(perturbedParams, perturbedIntegralSet);

                                CommitSolution(perturbedBestParams, perturbedSolution);

                                sqErr = perturbedSqErr;
                                // Clamped at 1, so a tiny lucky step does not shrink later
                                // perturbations below that floor.
                                lengthLastGoodPerturbation = Math.Max(perturbationLength, 1);
                                hasIterated = true;
                            }
                        }
                    }
                }
            }
            else
            {
                // No solution at the current guess; infinity lets any valid hint beat it, and the
                // provided guess always replaces it.
                sqErr = double.PositiveInfinity;
            }




            if (hint != null)
            {
                SolvedConstraintsLagrangian hintSolution = GetLinOptimisedSolvedLagrangian(hint, hintLaplaceIntegralSet);
                if (hintSolution != null)
                {
                    double hintSqErr = EvalSqDot(hintSolution, hintLaplaceIntegralSet);
                    if (IsSqErrProvidedBetter(hintSqErr, sqErr, hasHintBeenModified))
                    {
                        double[] hintBestParams = OptimiseLinearParameters(hint, hintLaplaceIntegralSet);
                        
                        CommitSolution(hintBestParams, hintSolution);
                        
                        // The winning hint's integral state becomes the current state, so later
                        // passes continue from the hint's time constants.
                        CopyLaplaceIntegralSetState(hintLaplaceIntegralSet, currentLaplaceIntegralSet);
                        sqErr = hintSqErr;
                        hasIterated = true;
                    }
                }
            }

            // The provided guess is scored with its own view under approximation, or with the
            // shared brute numeric set otherwise.
            ILaplaceIntegralSet2 guessLaplaceIntegralSet = UseApproximation ? (ILaplaceIntegralSet2)providedGuessLaplaceIntegralSet : bruteNumericLaplaceIntegralSet;
            SolvedConstraintsLagrangian guessSolution = GetLinOptimisedSolvedLagrangian(m_providedGuess, guessLaplaceIntegralSet);

            if (guessSolution != null)
            {
                double guessSqErr = EvalSqDot(guessSolution, guessLaplaceIntegralSet);
                if (IsSqErrProvidedBetter(guessSqErr, sqErr, hasGuessBeenModified) || double.IsPositiveInfinity(sqErr))
                {
                    double[] guessBestParams = OptimiseLinearParameters(m_providedGuess, guessLaplaceIntegralSet);
                    
                    CommitSolution(guessBestParams, guessSolution);
                    
                    CopyLaplaceIntegralSetState(providedGuessLaplaceIntegralSet, currentLaplaceIntegralSet);
                }
            }
        }





        /// <summary>
        /// Begin must have run first. The sample is absorbed, and Iterate runs immediately unless
        /// an input set is open.
        /// </summary>
        public void Input(AssembledSources input)
        {
            if (isFitting == false)
            {
                throw new InvalidOperationException("Must call Begin() before Input(...)");
            }
            Add(input.Coeffs, input.Time);
            if (groupingCount == 0)
            {
                Iterate();
            }
        }

        /// <summary>
        /// Nesting depth of input sets. Iterate runs only when the outermost set closes; for
        /// example, Begin, Begin, three Inputs, End, End gives a single Iterate after the last End.
        /// </summary>
        int groupingCount = 0; // works as semaphore

        public void BeginInputSet()
        {
            groupingCount++;
        }

        public void EndInputSet()
        {
            if (groupingCount == 0)
            {
                throw new InvalidOperationException("EndInputSet must be matched by a BeginInputSet");
            }
            groupingCount--;
            if (groupingCount == 0)
            {
                Iterate();
            }
        }

        /// <summary>
        /// Refreshes only the current view from the recorded history; without RecordHistory there
        /// is nothing to refresh from.
        /// </summary>
        public void UpdateLaplaceState()
        {
            if (!recordHistory)
            {
                throw new InvalidOperationException("Cannot update laplace state if data has not been recorded");
            }
            UpdateLaplaceIntegralSet(currentLaplaceIntegralSet);
        }

        /// <summary>
        /// Each requested iteration still goes through Iterate's guards, so before Begin or with
        /// too few samples nothing happens.
        /// </summary>
        public void PerformIterations(int iterationCount)
        {
            for (int i = 0; i < iterationCount; i++)
            {
                Iterate();
            }
        }

        /// <summary>
        /// Refreshes the three subscribing views; the sample view is refilled by Step anyway.
        /// </summary>
        private void UpdateAllLaplaceStates()
        {
            UpdateLaplaceIntegralSet(currentLaplaceIntegralSet);
            UpdateLaplaceIntegralSet(providedGuessLaplaceIntegralSet);
            UpdateLaplaceIntegralSet(hintLaplaceIntegralSet);
        }

        /// <summary>
        /// Builds a new view on the current shared approximate set with the same active time
        /// constants and subscription; null passes through.
        /// </summary>
        private SelectLaplaceIntegralSet2 ReCreate(SelectLaplaceIntegralSet2 input)
        {
            if (input == null)
            {
                return null;
            }
            return new SelectLaplaceIntegralSet2(m_approxLaplaceIntegralSet, input.ActiveExpDiag, input.Subscribe);
        }
        #endregion






        // internal parameters with local accessors
        #region internal vars

        bool isFitting = false;

        /// <summary>
        /// Scratch vector for the finite-difference probes around currentGuess, overwritten on each
        /// probe.
        /// </summary>
        double[] tmpParameterVec = null;
        double[,] tmpXQuads;
        double[,] tmpP2XQT;
        double[] tmpPInvBi;

        /// <summary>
        /// Buffers for FitLinearVariables, reused only when every linear variable takes part in the
        /// solve.
        /// </summary>
        double[,] tmpLinFitMatrix = null;
        double[] tmpLinDotVec = null;
        double[] tmpLinRgtVec = null;
        bool[] tmpLinFlags = null;
        int[] tmpLinIndices = null;
        SolvedConstraintsLagrangian[] tmpLinSolVec = null;
        LinDeltaLagrangian[] tmpLinDeltaLagrangianVec = null;



        /// <summary>
        /// Delta Lagrangian per parameter index, null for parameters that are not linear.
        /// </summary>
        LinDeltaLagrangian[] parameterLinearity;
        /// <summary>
        /// Order defines the index of each entry in FitLinearVariables' result.
        /// </summary>
        LinearVariableInfo[] linearVariables;

        int[] indexLinearParameters;
        /// <summary>
        /// Coordinates moved by the Newton and random steps, ascending.
        /// </summary>
        int[] indexNonLinearParameters;

        /// <summary>
        /// Set only by AnalyseLinearity: true when the state-modifying group outnumbered the
        /// projecting one.
        /// </summary>
        bool areLinParametersStateAffecting = false;

        /// <summary>
        /// Second derivatives of the vInv-weighted dot, filled and then read inside
        /// CalculateNewtonRaphsonEquation.
        /// </summary>
        double[,] m_tmpdETdvE = null;

        double[] m_stepVec = null;
        int nUnknowns = 0;

        /// <summary>
        /// Newton buffers sized by the non-linear count, except fitSampleVec, which spans all
        /// parameters.
        /// </summary>
        double[] fitRgtVec;
        double[,] fitMatrix;
        double[] fitResultVec;
        double[] fitSampleVec;


        double[] m_providedGuess = null;
        bool hasGuessBeenModified = false;
        double[] hint = null;
        bool hasHintBeenModified = false;

        LagrangianInfo m_lagrangianInfo = null;

        /// <summary>
        /// Counts Add calls; Iterate waits until it exceeds the parameter count.
        /// </summary>
        double nAddedLines = 0;
        /// <summary>
        /// Faded total of the per-sample weights, passed as the weight to every exponential
        /// integral evaluation.
        /// </summary>
        double sumWeight = 0;
        double[] sumSourceTerms;
        double[,] sumSqSourceTerms;
        /// <summary>
        /// Shared base that all four SelectLaplaceIntegralSet2 views read from; it receives every
        /// sample through FeedConvolutors.
        /// </summary>
        ApproximateLaplaceIntegralSet2 m_approxLaplaceIntegralSet = null;
        double[] m_tmpAvgSourceSamples;
        double[] m_lastSourceSamples;
        double[] currentGuess;
        bool hasIterated = false;
        double[] sideGuess = null;

        /// <summary>
        /// current tracks the committed solution, sample is scratch for trial points, and the guess
        /// and hint views follow the user-supplied vectors.
        /// </summary>
        SelectLaplaceIntegralSet2 currentLaplaceIntegralSet = null;
        SelectLaplaceIntegralSet2 sampleLaplaceIntegralSet = null;
        SelectLaplaceIntegralSet2 providedGuessLaplaceIntegralSet = null;
        SelectLaplaceIntegralSet2 hintLaplaceIntegralSet = null;


        /// <summary>
        /// Exists only when recording history; it is used when approximation is off.
        /// </summary>
        BruteNumericLaplaceIntegralSet2 bruteNumericLaplaceIntegralSet = null;


        /// <summary>
        /// First and last samples; SolveConstraints takes the elapsed time and both sets of source
        /// values from them.
        /// </summary>
        private AssembledSources m_firstInput = null;
        private AssembledSources m_lastInput = null;

        MultiColumnFullHistory fullSourceHistory = null;

        private DoubleDelta deltaTimer = new DoubleDelta();

        /// <summary>
        /// Solve reports failure through its return value, which callers turn into null or skip the
        /// step.
        /// </summary>
        private readonly NetMatrixUtilities matrixUtilities = new NetMatrixUtilities();


        #endregion
    }

}
