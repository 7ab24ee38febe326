/*
 * Fits the parameters of a linear differential-equation model to input samples that arrive over
 * time. Begin stores the guess and step sizes, then Initialize splits the parameters into linear
 * variables, fitted exactly by least squares, and non-linear parameters, refined by Gauss-Newton
 * steps and random trials. The Input, EndInput and EndInputSet calls pass each sample row to Add,
 * which updates running sums and the Laplace integral sets, and then call Iterate unless grouping
 * is active. Iterate scores each candidate by its squared error, an inner product that EvalDot
 * computes in closed form from the modal solution and the accumulated integrals. PilferState
 * copies accumulated data from another solver whose sources match by name.
 */
#region Using directives

using System;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.Util;

#endregion

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public partial class LinDiffDynamicsSolver : LinDiffDynamicsBase {

        //================================================================================
		// Lock object
		private readonly object SyncRoot = new object(); 
		
        /// <summary>
        /// Read once, in Initialize. When true, AnalyseLinearity probes every parameter numerically
        /// to find linear ones. When false, PickLinearInitials makes only the free state initial
        /// values linear. It has to be set before Begin to have any effect.
        /// </summary>
        private bool investigateLinearityEmpirically;
        public bool InvestigateLinearityEmpirically {
            get { return investigateLinearityEmpirically; }
            set { investigateLinearityEmpirically = value; }
        }

        /// <summary>
        /// When non-null, Initialize uses this as the horizon for the approximate integrators
        /// instead of its default of ten times the largest time constant of the guess. It is read
        /// only in Initialize, so changes after Begin have no effect.
        /// </summary>
        private double? specifiedMaxReasonableTimeConstant;
        public double? SpecifiedMaxReasonableTimeConstant {
            get { return specifiedMaxReasonableTimeConstant; }
            set {
                // A lifted comparison with a null double? yields false, so null gets through the
                // check and means "use the derived default".
                if (value <= 0 && value != null)
                    throw new ArgumentException("Max timeconstant must be positive");
                specifiedMaxReasonableTimeConstant = value;
            }
        }

        /// <summary>
        /// Read in Initialize. When true, a full per-sample source history is kept, a brute numeric
        /// integral set is built over it, and the default interval becomes sqrt(2) instead of 2.
        /// </summary>
        private bool recordHistory;
        public bool RecordHistory {
            get { return recordHistory; }
            set { recordHistory = value; }
        }

        /// <summary>
        /// Null until set. AllocateBaseLaplaceIntegrators then falls back to sqrt(2) when history
        /// is recorded, and to 2 otherwise.
        /// </summary>
        private double? m_interval;
        public double? Interval {
            get {
                // Once fitting has begun, the interval actually in use by the live approximate
                // integral set is reported, not the configured one.
                if (isFitting)
                    return m_approxLaplaceIntegralSet.Interval;
                else
                    return m_interval;
            }
            set {
                if (isFitting)
                    throw new InvalidOperationException("Cannot change interval after having started fitting");
                // Values of one or less are rejected. Null passes, because the lifted comparison
                // with null is false.
                if (value <= 1 && value != null)
                    throw new ArgumentException("Interval must be greater than one");
                m_interval = value;
            }
        }

        /// <summary>
        /// Used only in Iterate, and only when history is recorded. It lets the current integral
        /// set be resynchronised from the full history now and then, and again after a negative
        /// squared error.
        /// </summary>
        private bool allowCheating;
        public bool AllowCheating {
            get { return allowCheating; }
            set { allowCheating = value; }
        }

        
        /// <summary>
        /// Only read in AllocateBaseLaplaceIntegrators: the full history goes to the approximate
        /// integrators only when both this flag and RecordHistory hold.
        /// </summary>
        private bool allowJustInTimeEvaluation = true;
        public bool AllowJustInTimeEvaluation {
            get { return allowJustInTimeEvaluation; }
            set {
                // The evaluation type is frozen once Begin has set isFitting.
                if (isFitting)
                    throw new InvalidOperationException("Cannot change evaluation type after having started fitting");
                allowJustInTimeEvaluation = true;
            }
        }

        /// <summary>
        /// Combined with the presence of history in UseApproximation, and through it decides
        /// whether the select sets or the brute numeric set are used for differentiation and
        /// stepping.
        /// </summary>
        private bool allowApproximation = true;
        public bool AllowApproximation {
            get { return allowApproximation; }
            set { allowApproximation = value; }
        }

        /// <summary>
        /// The brute numeric set is chosen only when approximation is disallowed and a full history
        /// exists. Initialize creates that set exactly when history is recorded, so the set chosen
        /// here is present whenever history is.
        /// </summary>
        private bool UseApproximation {
            get { return allowApproximation || fullSourceHistory == null; }
        }

        /// <summary>
        /// When set, Add multiplies the squared-source sums and sumWeight by exp(-dt/tau) at each
        /// sample. For example, dt = 1 and tau = 10 gives a factor of about 0.905, so older data
        /// counts for less.
        /// </summary>
        private double? m_historyFadeTimeConstant;
        public double? HistoryFadeTimeConstant {
            get { return m_historyFadeTimeConstant; }
            set {
                // A lifted comparison makes null pass, and null disables fading. The fitting check
                // comes after the range check, so a non-positive value reports the argument error
                // first.
                if (value <= 0 && value != null)
                    throw new ArgumentException("Time constant must be positive", "HistoryFadeTimeConstant");
                if (isFitting)
                    throw new InvalidOperationException("Cannot change fade time constant after having started fitting");
                m_historyFadeTimeConstant = value;
            }
        }

        /// <summary>
        /// When true, Iterate returns at once. Samples still go through Add, so the sums and
        /// integrators stay current while the parameters are held.
        /// </summary>
        private bool m_lockParameters;
        public bool LockParameters {
            get { return m_lockParameters; }
            set { m_lockParameters = value; }
        }

        /// <summary>
        /// Incremented by IsSqErrBetter each time a candidate squared error is negative and gets
        /// rejected. Such a result can only come from rounding or approximation, because a true sum
        /// of squares cannot be negative.
        /// </summary>
        private int numNegativeSquares;
        public int NumNegativeSquares {
            get { return numNegativeSquares; }
        }

        /// <summary>
        /// Sizes every scratch buffer from counts that are only known after the linearity analysis,
        /// so it must run after EnumerateNonLinearParameters. The buffers are reused on every
        /// iteration. FitLinearVariables falls back to fresh arrays when fewer linear variables
        /// than allocated turn out to be usable.
        /// </summary>
        private void AllocateTemporaries() {
            tmpParameterVec = new double[nUnknowns];

            int nSourceTerms = sourceTerms.Count;
            tmpHandled = new bool[nSourceTerms];
            tmpLine = new double[nSourceTerms];

            int nNonLinearParameters = indexNonLinearParameters.Length;
            fitRgtVec = new double[nNonLinearParameters];
            fitMatrix = new double[nNonLinearParameters, nNonLinearParameters];
            fitResultVec = new double[nNonLinearParameters];
            fitSampleVec = new double[nUnknowns];

            int nExpConvolStates = expConvolutionStates.Count;
            tmpXQuads = new double[nExpConvolStates, nExpConvolStates];
            tmpP2XQT = new double[nExpConvolStates, nExpConvolStates];
            tmpPInvBi = new double[nExpConvolStates];

            int nLinVars = linearVariables.Length;
            tmpLinFitMatrix = new double[nLinVars, nLinVars];
            tmpLinDotVec = new double[nLinVars];
            tmpLinRgtVec = new double[nLinVars];

            tmpLinIndices = new int[nLinVars];
            tmpLinFlags = new bool[nLinVars];
            tmpLinExpSolVec = new ExpSolvedEquationSet[nLinVars];
            tmpLinEqVec = new FullEquationSet[nLinVars];
        }

        /// <summary>
        /// Builds the single approximate integral set that every SelectLaplaceIntegralSet draws on.
        /// maxTimeConstant bounds the longest exponential it must represent.
        /// </summary>
        private void AllocateBaseLaplaceIntegrators(double maxTimeConstant) {
            double interval;
            // An explicit interval wins. Otherwise the default depends on whether a full history
            // is being kept.
            if (m_interval.HasValue)
                interval = m_interval.Value;
            else
                interval = recordHistory ? Math.Sqrt(2) : 2;
            int nSources = sourceTerms.Count;
            MultiColumnFullHistory fullHistory = null;
            // The history is only handed over when just-in-time evaluation is also allowed.
            // Otherwise the approximate set works from its own accumulated state.
            if (recordHistory && allowJustInTimeEvaluation)
                fullHistory = this.fullSourceHistory;

            m_approxLaplaceIntegralSet = new ApproximateLaplaceIntegralSet(nSources, interval, maxTimeConstant, fullHistory, m_historyFadeTimeConstant);
        }

        /// <summary>
        /// Each select set views the shared approximate set through the modal rates of one
        /// solution. The subscribe flag is passed on as given: Initialize passes false only for the
        /// sample set.
        /// </summary>
        private SelectLaplaceIntegralSet AllocateLaplaceIntegralSet(ExpSolution expSolution, bool subscribe) {
            return new SelectLaplaceIntegralSet(m_approxLaplaceIntegralSet, expSolution.Diag, subscribe);
        }

        private void CopyLaplaceIntegralSetState(SelectLaplaceIntegralSet src, SelectLaplaceIntegralSet dst) {
            dst.CopyState(src);
        }

        private void ResetLaplaceIntegralSet(SelectLaplaceIntegralSet op) {
            op.Reset();
        }

        /// <summary>
        /// Accepts null so callers need not check whether a set was ever allocated. Otherwise it
        /// re-reads the set's state from the full history.
        /// </summary>
        private void UpdateLaplaceIntegralSet(SelectLaplaceIntegralSet op) {
            if (op == null)
                return;
            op.Update(fullSourceHistory);
        }

        /// <summary>
        /// Returns the largest time constant among the modal rates, but never less than 1. For
        /// example, Diag = {-1, -0.05} gives taus 1 and 20, so the result is 20.
        /// </summary>
        private double GetMaxTimeConstant(ExpSolution expSolution) {
            double maxTimeConstant = 1;
            for (int indexExpConvol = 0; indexExpConvol < expConvolutionStates.Count; indexExpConvol++) {

                // The time constant is minus the reciprocal of the rate: -0.25 gives 4. A zero
                // rate gives negative infinity, and any non-negative rate gives a non-positive
                // tau, which is rejected below.
                double tau = -1 / expSolution.Diag[indexExpConvol];
                if (tau <= 0)
                    throw new ArgumentException("Invalid solution");

                if (tau > maxTimeConstant)
                    maxTimeConstant = tau;
            }
            return maxTimeConstant;
        }

        /// <summary>
        /// Returns a new vector in which every coordinate moves by a uniform random amount within
        /// ±amplitude times its step size. With step 0.01 and amplitude 1000, the shift lies in
        /// ±10.
        /// </summary>
        private double[] PerturbParameterVec(double[] vec, double amplitude, Random rnd) {
            double[] newVec = new double[vec.Length];
            for (int indexVariable = 0; indexVariable < vec.Length; indexVariable++) {
                double stepLength = m_stepVec[indexVariable] * amplitude;
                // 2*NextDouble()-1 is uniform on [-1, 1).
                double deltaVar = stepLength * (2 * rnd.NextDouble() - 1);
                newVec[indexVariable] = vec[indexVariable] + deltaVar;
            }
            return newVec;
        }

        /// <summary>
        /// Returns a copy of vec with only one coordinate shifted, so the caller's vector is left
        /// unchanged.
        /// </summary>
        private double[] AddBaseVec(double[] vec, int indexBaseVec, double magnitude) {
            double[] newVec = new double[vec.Length];
            System.Array.Copy(vec, newVec, vec.Length);
            newVec[indexBaseVec] += magnitude;
            return newVec;
        }

        /// <summary>
        /// Elementwise magnitude test: true only when |value| and every |coefficient| of op1 are at
        /// most those of op2. Coefficients missing from the shorter array count as zero. Callers
        /// scale the first argument by 1e6, which turns this into a relative tolerance of about one
        /// part in a million.
        /// </summary>
        private static bool IsAbsSmaller(LinearEquation op1, LinearEquation op2) {
            if (Math.Abs(op1.Value) > Math.Abs(op2.Value))
                return false;

            LinearSystem sys1 = op1.System;
            LinearSystem sys2 = op2.System;
            double[] coeffs1 = sys1.Coeffs;
            double[] coeffs2 = sys2.Coeffs;
            // Coefficient arrays may differ in length, so the scan covers the longer one and pads
            // the shorter with zeros.
            int maxNumTerms = Math.Max(coeffs1.Length, coeffs2.Length);
            for (int indexTerm = 0; indexTerm < maxNumTerms; indexTerm++) {
                double coeff1 = indexTerm < coeffs1.Length ? coeffs1[indexTerm] : 0;
                double coeff2 = indexTerm < coeffs2.Length ? coeffs2[indexTerm] : 0;
                if (Math.Abs(coeff1) > Math.Abs(coeff2))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Extends the magnitude test to whole equation sets: error equations, state differential
        /// equations and initial values, all paired by index. Mismatched shapes throw rather than
        /// compare, because the sets are expected to come from the same model.
        /// </summary>
        private static bool IsAbsSmaller(FullEquationSet op1, FullEquationSet op2) {

            if (op1.ErrorEquations.Length != op2.ErrorEquations.Length)
                throw new ArgumentException("Length mismatch");
            if (op1.StateDiffEquations.Length != op2.StateDiffEquations.Length)
                throw new ArgumentException("Length mismatch");
            if (op1.StateInitialValues.Length != op2.StateInitialValues.Length)
                throw new ArgumentException("Length mismatch");

            // The first failing component ends the scan, so the result is true only if every
            // component passes.
            for (int indexEquation = 0; indexEquation < op1.ErrorEquations.Length; indexEquation++)
                if (!IsAbsSmaller(op1.ErrorEquations[indexEquation], op2.ErrorEquations[indexEquation]))
                    return false;
            for (int indexState = 0; indexState < op1.StateDiffEquations.Length; indexState++) {
                if (op1.StateDiffEquations[indexState].Length != op2.StateDiffEquations[indexState].Length)
                    throw new ArgumentException("Length mismatch");
                for (int indexEquation = 0; indexEquation < op1.StateDiffEquations[indexState].Length; indexEquation++) {
                    if (!IsAbsSmaller(op1.StateDiffEquations[indexState][indexEquation], op2.StateDiffEquations[indexState][indexEquation]))
                        return false;
                }
            }
            for (int indexState = 0; indexState < op1.StateInitialValues.Length; indexState++)
                if (Math.Abs(op1.StateInitialValues[indexState]) > Math.Abs(op2.StateInitialValues[indexState]))
                    return false;

            return true;
        }

        /// <summary>
        /// True when the equation has no coefficient on any state, as judged by IsCoeffZero at each
        /// state's handle index.
        /// </summary>
        private bool AreStateCoeffsZero(LinearEquation equation) {
            double[] coeffs = equation.System.Coeffs;
            for (int indexState = 0; indexState < states.Count; indexState++) {
                State state = states[indexState];
                if (!IsCoeffZero(coeffs, state.Handle.Index))
                    return false;
            }
            return true;
        }

        private bool AreStateCoeffsZero(LinearEquation[] equations) {
            for (int indexEquation = 0; indexEquation < equations.Length; indexEquation++) {
                if (!AreStateCoeffsZero(equations[indexEquation]))
                    return false;
            }
            return true;
        }

        private bool AreSourceCoeffsZero(LinearEquation equation) {
            double[] coeffs = equation.System.Coeffs;
            for (int indexSource = 0; indexSource < sourceTerms.Count; indexSource++) {
                SourceTerm sourceTerm = sourceTerms[indexSource];
                if (!IsCoeffZero(coeffs, sourceTerm.Handle.Index))
                    return false;
            }
            return true;
        }

        private bool AreSourceCoeffsZero(LinearEquation[] equations) {
            for (int indexEquation = 0; indexEquation < equations.Length; indexEquation++) {
                if (!AreSourceCoeffsZero(equations[indexEquation]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when no state differential equation in op has a state coefficient, meaning the
        /// derivative leaves the state-to-state coupling unchanged. AnalyseLinearity rejects any
        /// parameter whose derivative fails this.
        /// </summary>
        private bool IsAZero(FullEquationSet op) {
            for (int indexStateEqSet = 0; indexStateEqSet < op.StateDiffEquations.Length; indexStateEqSet++) {
                LinearEquation[] equationSet = op.StateDiffEquations[indexStateEqSet];
                if (!AreStateCoeffsZero(equationSet))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when no state differential equation has a source coefficient, so the parameter does
        /// not alter how inputs drive the states.
        /// </summary>
        private bool IsBZero(FullEquationSet op) {
            for (int indexStateEqSet = 0; indexStateEqSet < op.StateDiffEquations.Length; indexStateEqSet++) {
                LinearEquation[] equationSet = op.StateDiffEquations[indexStateEqSet];
                if (!AreSourceCoeffsZero(equationSet))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Exact comparison with zero: an initial value whose derivative is the smallest non-zero
        /// amount still counts as non-zero.
        /// </summary>
        private bool IsStateInitialZero(FullEquationSet op) {
            for (int indexState = 0; indexState < op.StateInitialValues.Length; indexState++) {
                if ( op.StateInitialValues[indexState] != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when no error equation depends on a state, and when each state equation other than
        /// that state's solved equation has no state coefficient either. The solved equation of an
        /// exponential-convolution or integrable state is left out of the check.
        /// </summary>
        private bool IsCZero(FullEquationSet op) {
            for (int indexEquation = 0; indexEquation < op.ErrorEquations.Length; indexEquation++) {
                LinearEquation equation = op.ErrorEquations[indexEquation];
                if (!AreStateCoeffsZero(equation))
                    return false;
            }

            // StateDiffEquations is indexed in step with states, so the same index picks a state
            // and its equations.
            for (int indexState = 0; indexState < states.Count; indexState++) {
                State state = states[indexState];
                LinearEquation[] equations = op.StateDiffEquations[indexState];

                int? indexSolvedEquation = null;

                if (state is ExpConvolutionState) {
                    ExpConvolutionState expState = (ExpConvolutionState)state;
                    indexSolvedEquation = expState.IndexSolvedEquation;
                }
                if (state is IntegrableState) {
                    IntegrableState integState = (IntegrableState)state;
                    indexSolvedEquation = integState.IndexSolvedEquation;
                }

                // The solved equation is the one that defines the state's derivative, so it may
                // carry state coefficients without counting against the result.
                for (int indexEquation = 0; indexEquation < equations.Length; indexEquation++) {
                    if (indexEquation != indexSolvedEquation.Value) {
                        if (!AreStateCoeffsZero(equations[indexEquation]))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True when no error equation depends on a source term directly.
        /// </summary>
        private bool IsDZero(FullEquationSet op) {
            for (int indexEquation = 0; indexEquation < op.ErrorEquations.Length; indexEquation++) {
                LinearEquation equation = op.ErrorEquations[indexEquation];
                if (!AreSourceCoeffsZero(equation))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Marker for a linear variable. It is either a model parameter, by index, or the initial
        /// value of a state that has no provider, by state index.
        /// </summary>
        private interface IVariableSpecifier { }

        private class ParameterSpecifier : IVariableSpecifier {
            internal readonly int Index;
            internal ParameterSpecifier(int index) {
                this.Index = index;
            }
        }

        private class StateInitialValueSpecifier : IVariableSpecifier {
            internal readonly int IndexState;
            internal StateInitialValueSpecifier(int indexState) {
                this.IndexState = indexState;
            }
        }

        /// <summary>
        /// Pairs a linear variable with the change in the equation set per unit change of that
        /// variable. FitLinearVariables adds this change to a base set to get the residual for a
        /// unit step.
        /// </summary>
        private struct LinearVariableInfo {
            internal readonly IVariableSpecifier VariableSpecifier;
            internal readonly FullEquationSet DEqDPar;
            internal LinearVariableInfo(IVariableSpecifier variableSpecifier, FullEquationSet dEqdPar) {
                VariableSpecifier = variableSpecifier;
                DEqDPar = dEqdPar;
            }
        }

        /// <summary>
        /// Stores the candidate list in the order given, and that order fixes each variable's slot
        /// in the vectors returned by FitLinearVariables. Only parameter specifiers fill
        /// parameterLinearity and indexLinearParameters. State initial values appear only in
        /// linearVariables.
        /// </summary>
        private void PickLinearVariables(List<LinearVariableInfo> linearVariables) {
            parameterLinearity = new FullEquationSet[m_providedGuess.Length];
            List<int> linParIndices = new List<int>();

            for (int indexCandidate = 0; indexCandidate < linearVariables.Count; indexCandidate++) {
                LinearVariableInfo linVarInfo = linearVariables[indexCandidate];
                FullEquationSet DEqDPar = linVarInfo.DEqDPar;
                if (linVarInfo.VariableSpecifier is ParameterSpecifier) {
                    ParameterSpecifier parameterSpec = (ParameterSpecifier)linVarInfo.VariableSpecifier;
                    int indexParameter = parameterSpec.Index;
                    parameterLinearity[indexParameter] = DEqDPar;
                    linParIndices.Add(indexParameter);
                }
            }

            this.linearVariables = linearVariables.ToArray();
            this.indexLinearParameters = linParIndices.ToArray();
        }

        /// <summary>
        /// Builds one linear variable for each state without an initial value provider. Its
        /// derivative has all-zero equations and a unit initial value for that state, because such
        /// an initial value enters the solution linearly.
        /// </summary>
        private List<LinearVariableInfo> EnumerateStateInitialValueLinInfos() {
            List<LinearVariableInfo> result = new List<LinearVariableInfo>();

            for (int indexState = 0; indexState < states.Count; indexState++) {
                State state = states[indexState];
                // The equation set is requested fresh for each state so that the zero set built
                // from it has the right shape.
                if (state.InitialValueProvider == null) {
                    FullEquationSet  originalEqSet = RequestEquationSet(m_providedGuess);
                    // Subtracting the set from itself gives zero coefficients in exactly the
                    // layout that FullEquationSet arithmetic expects.
                    FullEquationSet zeroEqSet = originalEqSet - originalEqSet;

                    double[] initialValues = new double[states.Count];
                    initialValues[indexState] = 1;
                    FullEquationSet dEqdPar = new FullEquationSet(zeroEqSet.ErrorEquations, zeroEqSet.StateDiffEquations, initialValues);
                    LinearVariableInfo linVarInfo = new LinearVariableInfo(new StateInitialValueSpecifier(indexState), dEqdPar);
                    result.Add(linVarInfo);
                }
            }
            return result;
        }

        /// <summary>
        /// Probes each parameter to see whether the equations depend on it affinely. It runs five
        /// tests at randomly perturbed points, with one step of bigEps and one of 16*bigEps. A
        /// parameter counts as linear when the two differences agree to about 1e-6, the derivative
        /// is the same at every point, and its effect fits one of the accepted patterns. Accepted
        /// parameters are grouped by pattern, and one group that touches the states is combined
        /// with the group that affects the error equations only.
        /// </summary>
        private void AnalyseLinearity() {
            int nParameters = m_providedGuess.Length;

            List<LinearVariableInfo> withAllZeroEquations = new List<LinearVariableInfo>();
            List<LinearVariableInfo> withOnlyBZero = new List<LinearVariableInfo>();
            List<LinearVariableInfo> withOnlyYConstant = new List<LinearVariableInfo>();
            

            for (int indexCandidate = 0; indexCandidate < nParameters; indexCandidate++) {
                // Reseeded for each candidate, so every parameter is probed at the same sequence
                // of random offsets and the outcome is reproducible.
                Random rnd = new Random(123);
                // A deliberately huge step, a million times the parameter's step size, so that any
                // curvature shows up. With step 0.01, the probes are at +1e4 and +1.6e5.
                double bigEps = 1e6 * m_stepVec[indexCandidate];

                int nTests = 5;
                int nSuccessfulTests = 0;
                FullEquationSet summaryEqSet = null;
                bool isStateInitialValueCandidate = false;
                bool onlyYConstant = false;
                // nSuccessfulTests only rises when an iteration completes or hits continue. Any
                // break leaves it short of nTests, and the parameter is rejected.
                for (int indexTest = 0; indexTest < nTests; indexTest++, nSuccessfulTests++) {
                    double[] testVec1 = PerturbParameterVec(m_providedGuess, 1000, rnd);
                    // The first test puts the candidate itself at zero, which checks linearity
                    // through the origin as well.
                    if (indexTest == 0)
                        testVec1[indexCandidate] = 0;
                    if (!IsParameterSetReasonable(testVec1))
                        break;
                    FullEquationSet eqSet1 = RequestEquationSet(testVec1);
                    ExpSolvedEquationSet expSol1 = ExpSolveEquationSet(eqSet1);
                    if (expSol1 == null)
                        break;

                    // Each probe point must pass the reasonableness check and be solvable. If not,
                    // the test stops and the parameter stays non-linear.
                    double[] testVec2 = AddBaseVec(testVec1, indexCandidate, bigEps);
                    if (!IsParameterSetReasonable(testVec2))
                        break;
                    FullEquationSet eqSet2 = RequestEquationSet(testVec2);
                    ExpSolvedEquationSet expSol2 = ExpSolveEquationSet(eqSet2);
                    if (expSol2 == null)
                        break;

                    // For an affine dependence, the difference at 16 steps is exactly 16 times the
                    // difference at one step. So chk is zero up to rounding, and anything beyond a
                    // millionth of diff12 rejects the parameter.
                    double factor3 = 16;
                    double[] testVec3 = AddBaseVec(testVec1, indexCandidate, bigEps * factor3);
                    if (!IsParameterSetReasonable(testVec3))
                        break;
                    FullEquationSet eqSet3 = RequestEquationSet(testVec3);
                    ExpSolvedEquationSet expSol3 = ExpSolveEquationSet(eqSet3);
                    if (expSol3 == null)
                        break;

                    // Differences are taken element by element across every coefficient, initial
                    // value and equation value of the two sets.
                    FullEquationSet diff12 = (eqSet2 - eqSet1);
                    FullEquationSet diff13 = (eqSet3 - eqSet1);
                    FullEquationSet chk = (factor3 * diff12 - diff13);
                    // The scale factor of 1e6 turns IsAbsSmaller into a relative test: chk must be
                    // at least a million times smaller than diff12 in every element.
                    if (!IsAbsSmaller(1000000 * chk, diff12))
                        break;

                    // Unit derivative: dividing the one-step difference by the step gives the
                    // change in the equations per unit of the parameter.
                    FullEquationSet dEqdPar = (1 / bigEps) * diff12;
                    // The first successful test classifies the parameter. Later tests only confirm
                    // that the derivative does not change.
                    if (summaryEqSet == null) {
                        summaryEqSet = dEqdPar;

                        // Touching the state-to-state coupling makes the solution non-linear in
                        // the parameter, so it is rejected.
                        if (!IsAZero(dEqdPar)) {
                            break;
                        }
                        else if (!IsBZero(dEqdPar) || !IsStateInitialZero(dEqdPar)) {
                            isStateInitialValueCandidate = true;
                            if (!IsCZero(dEqdPar))
                                break;
                        }
                        // Error-equation state coefficients alone mark the parameter as
                        // output-only.
                        if (!IsCZero(dEqdPar)) {
                            onlyYConstant = true;
                        }
                        // Accepted when it drives the states or initial values, changes output
                        // coefficients on states, or feeds sources straight into the error
                        // equations. A derivative that changes none of these is rejected here.
                        if (isStateInitialValueCandidate || onlyYConstant || !IsDZero(dEqdPar))
                            continue;
                        break;
                    }

                    // Every later test must give the same derivative as the first to within 1e-6.
                    // This rules out dependencies that only look linear at one point.
                    FullEquationSet chk2 = (dEqdPar - summaryEqSet);
                    if (!IsAbsSmaller(1000000 * chk2, dEqdPar))
                        break;
                }

                // Parameters that pass all five tests are filed by pattern. State-driving ones go
                // to withAllZeroEquations, state-output-only ones to withOnlyBZero, and the rest
                // to withOnlyYConstant.
                if (nTests == nSuccessfulTests) {
                    IVariableSpecifier varSpec = new ParameterSpecifier(indexCandidate);
                    LinearVariableInfo info = new LinearVariableInfo(varSpec, summaryEqSet);

                    // A parameter can set both flags: the state-initial flag wins, which puts it
                    // in the state-affecting group.
                    if (isStateInitialValueCandidate)
                        withAllZeroEquations.Add(info);
                    else if (onlyYConstant)
                        withOnlyBZero.Add(info);
                    else
                        withOnlyYConstant.Add(info);
                }
            }

            // Free state initial values are always linear, so they join the state-affecting group.
            List<LinearVariableInfo> stateInitialValueInfos = EnumerateStateInitialValueLinInfos();
            bool hasAddedStates = false;
            if (stateInitialValueInfos.Count > 0) {
                withAllZeroEquations.AddRange(stateInitialValueInfos);
                hasAddedStates = true;
            }

            List<LinearVariableInfo> chosenVars;
            // The state-affecting group and the output-only group are never mixed. The
            // state-affecting group wins when it is larger or has any free initial values, and
            // areLinParametersStateAffecting records the choice.
            if (withAllZeroEquations.Count > withOnlyBZero.Count || hasAddedStates) {
                chosenVars = withAllZeroEquations;
                areLinParametersStateAffecting = true;
            }
            else {
                chosenVars = withOnlyBZero;
                areLinParametersStateAffecting = false;
            }
            // The group of source-to-error parameters is appended whichever group wins, after it.
            // Its entries therefore sit at the end of linearVariables.
            List<LinearVariableInfo> collectedList = new List<LinearVariableInfo>();

            collectedList.AddRange(chosenVars);
            collectedList.AddRange(withOnlyYConstant);
            PickLinearVariables(collectedList);
        }

        /// <summary>
        /// Used when empirical analysis is off: no parameter is treated as linear, only the free
        /// state initial values are.
        /// </summary>
        private void PickLinearInitials() {
            List<LinearVariableInfo> linInfos = EnumerateStateInitialValueLinInfos();
            PickLinearVariables(linInfos);
        }

        /// <summary>
        /// Collects, in ascending order, every parameter index that is not a linear parameter.
        /// These are the coordinates Iterate moves by Newton steps and random perturbations.
        /// </summary>
        private void EnumerateNonLinearParameters() {
            bool[] isLinearParameter = new bool[m_providedGuess.Length];
            bool[] isStateInitialValue = new bool[states.Count];
            for (int indexLinearVar = 0; indexLinearVar < linearVariables.Length; indexLinearVar++) {
                IVariableSpecifier varSpec = linearVariables[indexLinearVar].VariableSpecifier;
                if (varSpec is ParameterSpecifier)
                    isLinearParameter[((ParameterSpecifier)varSpec).Index] = true;
                else
                    isStateInitialValue[((StateInitialValueSpecifier)varSpec).IndexState] = true;
            }

            // Parameters are non-linear by default. Only those flagged through a
            // ParameterSpecifier are taken out.
            List<int> indices = new List<int>();
            for (int indexParameter = 0; indexParameter < m_providedGuess.Length; indexParameter++) {
                if (!isLinearParameter[indexParameter])
                    indices.Add(indexParameter);
            }
            indexNonLinearParameters = indices.ToArray();
        }

        /// <summary>
        /// Created in Initialize only when history is recorded, and left null otherwise. Other code
        /// tests it for null to decide whether history-based paths are available.
        /// </summary>
        private MultiColumnFullHistory fullSourceHistory;
        /// <summary>
        /// mehMaxReasonableTau and mehExpSolution keep the horizon and solution that Initialize
        /// used to set up the integrators.
        /// </summary>
        private double mehMaxReasonableTau;
        private ExpSolution mehExpSolution;
        internal bool meh;

        /// <summary>
        /// Runs once, from Begin, after the providers and guess are stored. The order matters:
        /// linear variables must be known before the non-linear list, and both before
        /// AllocateTemporaries. History must exist before the integrators that may read it.
        /// </summary>
        private void Initialize() {
            FullEquationSet eqSet = RequestEquationSet(m_providedGuess);
            // Base-class analysis of the state differential equations runs first, before the
            // linearity analysis and solving.
            AnalyseDiffEqs(eqSet.StateDiffEquations);
            if (investigateLinearityEmpirically)
                AnalyseLinearity();
            else
                PickLinearInitials();
            // Needs linearVariables filled, so it must follow the linearity analysis.
            EnumerateNonLinearParameters();
            ExpSolvedEquationSet solvedEquationSet = ExpSolveEquationSet(eqSet);
            ExpSolution expSolution = solvedEquationSet.ExpSolution;

            // The guess's modal rates fix the starting time constants. A guess whose rates give a
            // non-positive tau throws from here.
            double maxTimeConstant = GetMaxTimeConstant(expSolution);

            // Default horizon is ten times the slowest mode of the guess: a slowest tau of 20
            // gives 200.
            double maxReasonableTau = 10 * maxTimeConstant;
            if (specifiedMaxReasonableTimeConstant != null)
                maxReasonableTau = specifiedMaxReasonableTimeConstant.Value;

            int nInputs = sourceTerms.Count;
            // Must come before AllocateBaseLaplaceIntegrators, which passes this history on when
            // the flags allow.
            if (recordHistory)
                this.fullSourceHistory = new MultiColumnFullHistory(nInputs);

            mehMaxReasonableTau = maxReasonableTau;
            mehExpSolution = expSolution;
            AllocateBaseLaplaceIntegrators(maxReasonableTau);
            // Four views over the same approximate integrals: current holds the accepted solution,
            // sample is for trial steps, and the other two are for the provided guess and the
            // hint. All start from the guess's modal rates.
            currentLaplaceIntegralSet = AllocateLaplaceIntegralSet(expSolution, true);
            // The sample set is the only one created with subscribe set to false.
            sampleLaplaceIntegralSet = AllocateLaplaceIntegralSet(expSolution, false);
            providedGuessLaplaceIntegralSet = AllocateLaplaceIntegralSet(expSolution, true);
            hintLaplaceIntegralSet = AllocateLaplaceIntegralSet(expSolution, true);
            if (recordHistory)
                bruteNumericLaplaceIntegralSet = new BruteNumericLaplaceIntegralSet(fullSourceHistory, expSolution.Diag.Length,
                    m_historyFadeTimeConstant);

            sumSourceTerms = new double[nInputs];
            sumSqSourceTerms = new double[nInputs, nInputs];

            // Last, because buffer sizes depend on the linear and non-linear counts fixed above.
            AllocateTemporaries();
        }

        private void Clear() {
        }

        /// <summary>
        /// Starts a fit. A zero step is rejected because steps divide finite differences and the
        /// normalised distances. Copies of the guess and steps are kept, so later changes by the
        /// caller to those arrays have no effect. After this call the interval and fade settings
        /// are locked.
        /// </summary>
        public void Begin(double[] guess, double[] stepVec, EquationProvider equationProvider, ReasonProvider reasonProvider) {
            // Only stepVec is scanned. A guess of a different length is not checked here.
            for (int indexParameter = 0; indexParameter < stepVec.Length; indexParameter++)
                if (stepVec[indexParameter] == 0)
                    throw new ArgumentException("stepVec must not contain zeros");

            // Copies are kept because Iterate and the Guess setter overwrite these arrays.
            m_providedGuess = (double[])guess.Clone();
            m_stepVec = (double[])stepVec.Clone();
            nUnknowns = m_providedGuess.Length;
            this.equationProvider = equationProvider;
            this.reasonProvider = reasonProvider;
            currentGuess = (double[])m_providedGuess.Clone();
            // With no reason provider, every parameter set counts as reasonable.
            if (!IsParameterSetReasonable(currentGuess))
                throw new ArgumentException("Given guess was not reasonable according to given ReasonProvider");

            // Initialize runs before isFitting is set, so it can still assign the settings that
            // are locked during fitting.
            Initialize();
            isFitting = true;
            Clear();
        }

        public void Begin(double[] guess, double[] stepVec, EquationProvider equationProvider) {
            Begin(guess, stepVec, equationProvider, null);
        }

        private EquationProvider equationProvider;
        private ReasonProvider reasonProvider;

        private double[] m_stepVec;
        private int nUnknowns;
        private bool isFitting;

        private double[] m_providedGuess;
        /// <summary>
        /// Get returns a copy. Set checks length, reasonableness and solvability before anything
        /// changes. Before the first iteration the new guess becomes the current solution at once.
        /// After that it is only marked as modified, and Iterate adopts it when its squared error
        /// is strictly better.
        /// </summary>
        public double[] Guess {
            get { return (double[])m_providedGuess.Clone(); }
            set {
                if (value.Length != m_providedGuess.Length)
                    throw new ArgumentException("Illegal number of parameters");
                if (!IsParameterSetReasonable(value))
                    throw new ArgumentException("Given guess was not reasonable according to given ReasonProvider");
                ExpSolvedEquationSet expSol = ExpSolveFromParameters(value);
                if (expSol == null)
                    throw new ArgumentException("Guess could not be solved");
                m_providedGuess = (double[])value.Clone();
                SetTimeConstants(expSol, providedGuessLaplaceIntegralSet);
                // hasIterated becomes true once any candidate or explicit parameter set has been
                // committed.
                if (hasIterated) {
                    hasGuessBeenModified = true;
                }
                else {
                    CommitSolution(m_providedGuess, expSol);
                }
            }
        }
        private bool hasGuessBeenModified;
        private double[] hint;
        private bool hasHintBeenModified;
        /// <summary>
        /// A hint is a second reference point that Iterate checks on every pass. Unlike Guess, it
        /// is never committed directly. It only replaces the current solution when its squared
        /// error wins.
        /// </summary>
        public double[] Hint {
            get {
                if (hint == null)
                    return null;
                return (double[])hint.Clone();
            }
            set {
                if (value.Length != m_providedGuess.Length)
                    throw new ArgumentException("Illegal number of parameters");
                if (!IsParameterSetReasonable(value))
                    throw new ArgumentException("Given hint was not reasonable according to given ReasonProvider");
                ExpSolvedEquationSet expSol = ExpSolveFromParameters(value);
                if (expSol == null)
                    throw new ArgumentException("Hint could not be solved");
                hint = (double[])value.Clone();
                SetTimeConstants(expSol, hintLaplaceIntegralSet);
                // A hint set after iterating has begun must beat the current error strictly. An
                // unmodified hint may also win with a negative squared error.
                if (hasIterated) {
                    hasHintBeenModified = true;
                }
            }
        }

        /// <summary>
        /// Unit derivative for each linear parameter, indexed by parameter and left null for
        /// non-linear ones.
        /// </summary>
        private FullEquationSet[] parameterLinearity;

        /// <summary>
        /// Ordered list of linear variables. Its index is the slot used in the vectors returned by
        /// FitLinearVariables.
        /// </summary>
        private LinearVariableInfo[] linearVariables;

        /// <summary>
        /// Parameter indices of the linear parameters, in their order in linearVariables.
        /// FitLinearVariables zeroes these to form the decoupled base set.
        /// </summary>
        private int[] indexLinearParameters;
        private int[] indexNonLinearParameters;
        /// <summary>
        /// True when the chosen linear parameters act through the states or initial values, and
        /// false when they only change the error-equation coefficients on states.
        /// </summary>
        private bool areLinParametersStateAffecting;

        /// <summary>
        /// Count of Add calls. Iterate waits until it reaches the number of unknowns.
        /// </summary>
        private double nAddedLines;
        /// <summary>
        /// Sum of sample intervals, faded by the forget factor at each step.
        /// </summary>
        private double sumWeight;
        /// <summary>
        /// Running integral of each source over time, sample*dt, never faded. The identity source
        /// therefore accumulates total elapsed time. Input reads this sum for integral terms and
        /// EvaluateCurrentState reads it as the elapsed time.
        /// </summary>
        private double[] sumSourceTerms;
        /// <summary>
        /// Faded sum of products of source pairs times dt. EvalDot uses it as the source-by-source
        /// inner product.
        /// </summary>
        private double[,] sumSqSourceTerms;
        private ApproximateLaplaceIntegralSet m_approxLaplaceIntegralSet;

        private double[] currentGuess;
        private bool hasIterated;
        public bool HasIterated {
            get { return hasIterated; }
        }
        /// <summary>
        /// Get returns a copy. Set validates, commits at once and marks the fit as iterated, so
        /// later Guess or Hint changes must then win strictly.
        /// </summary>
        public double[] CurrentParameters {
            get {
                return (double[])currentGuess.Clone();
            }
            set {
                if (value.Length != m_providedGuess.Length)
                    throw new ArgumentException("Illegal number of parameters");
                if (!IsParameterSetReasonable(value))
                    throw new ArgumentException("Given set of parameters was not reasonable according to given ReasonProvider");
                ExpSolvedEquationSet expSol = ExpSolveFromParameters(value);
                if (expSol == null)
                    throw new ArgumentException("Parameter set could not be solved");
                // The current integral set takes the new modal rates and currentGuess takes the
                // values.
                CommitSolution(value, expSol);
                hasIterated = true;
            }
        }
        private double[] sideGuess;


        /// <summary>
        /// Scratch row for Input, indexed by source. tmpHandled marks which entries have been
        /// filled in this row.
        /// </summary>
        private double[] tmpLine;
        private bool[] tmpHandled;

        private double[] tmpParameterVec;
        private double[,] tmpXQuads;
        private double[,] tmpP2XQT;
        private double[] tmpPInvBi;
        private double[,] tmpLinFitMatrix;
        private double[] tmpLinDotVec;
        private double[] tmpLinRgtVec;
        private bool[] tmpLinFlags;
        private int[] tmpLinIndices;
        private ExpSolvedEquationSet[] tmpLinExpSolVec;
        private FullEquationSet[] tmpLinEqVec;

        /// <summary>
        /// Nesting depth of BeginInputSet. While it is above zero, Input only accumulates and
        /// Iterate is deferred to the matching outermost EndInputSet.
        /// </summary>
        private int groupingCount;

        /// <summary>
        /// State of the BeginInput / Input / EndInput builder: how many terms are buffered, whether
        /// a build is open, and the time stamp it will carry.
        /// </summary>
        private int nBuiltTerms;
        private bool isBuildingTerms;
        private AbsTime buildTime;

        /// <summary>
        /// currentLaplaceIntegralSet follows the accepted solution's modal rates and is used when
        /// no other set is given.
        /// </summary>
        private SelectLaplaceIntegralSet currentLaplaceIntegralSet;
        private SelectLaplaceIntegralSet sampleLaplaceIntegralSet;
        private SelectLaplaceIntegralSet providedGuessLaplaceIntegralSet;
        private SelectLaplaceIntegralSet hintLaplaceIntegralSet;



        /// <summary>
        /// Created only when history is recorded. It is used when approximation is disallowed, and
        /// Add clears its cache after every sample.
        /// </summary>
        private BruteNumericLaplaceIntegralSet bruteNumericLaplaceIntegralSet;

        /// <summary>
        /// Gathers the model at one parameter vector: the error equations, each state's
        /// differential equations in state order, and initial values. Every returned equation array
        /// goes through CloneEqSet before it is stored.
        /// </summary>
        private FullEquationSet RequestEquationSet(double[] parameters) {
            LinearEquation[] errorEquations = CloneEqSet(equationProvider.Invoke(parameters));
            LinearEquation[][] stateDiffEquations = new LinearEquation[states.Count][];
            double[] initialValues = new double[states.Count];
            for (int indexState = 0; indexState < states.Count; indexState++) {
                State state = states[indexState];
                stateDiffEquations[indexState] = CloneEqSet(state.EquationProvider.Invoke(parameters));
                // States without a provider get zero here. Their initial values are linear
                // variables and are fitted separately.
                if (state.InitialValueProvider != null)
                    initialValues[indexState] = state.InitialValueProvider.Invoke(parameters);
            }

            FullEquationSet result = new FullEquationSet(errorEquations, stateDiffEquations, initialValues);
            return result;
        }

        /// <summary>
        /// Maps source inputs into modal coordinates: each row gives how strongly each source
        /// drives one mode.
        /// </summary>
        private SimpleSparseMatrix CalculatePInvB(ExpSolution expSol) {
            return expSol.PInv * expSol.B;
        }

        /// <summary>
        /// Builds the matrix of integrals of products of state responses from two solutions. It is
        /// formed first in modal coordinates, then mapped back as P1 * M * P2ᵀ. Each modal entry
        /// has three parts: forced times forced, forced times initial decay in both directions, and
        /// decay times decay. Rates are turned into time constants before the evaluators are
        /// called.
        /// </summary>
        private double[,] CalculateExpQuads(ExpSolution expSol1, ExpSolution expSol2, ILaplaceIntegralSet expIntegralSet) {
            int nExpConvolStates = expConvolutionStates.Count;
            int nSources = sourceTerms.Count;
            // The modal matrix is held in a shared scratch buffer. The returned matrix is freshly
            // allocated, so callers may keep it.
            double[,] matrix = tmpXQuads;

            SimpleSparseMatrix expSol1PartialSolution = CalculatePInvB(expSol1);
            SimpleSparseMatrix expSol2PartialSolution = CalculatePInvB(expSol2);
            for (int indexExpConvol1 = 0; indexExpConvol1 < nExpConvolStates; indexExpConvol1++) {
                for (int indexExpConvol2 = 0; indexExpConvol2 < nExpConvolStates; indexExpConvol2++) {
                    double[] initialValues1 = expSol1.InitialValues;
                    double[] initialValues2 = expSol2.InitialValues;
                    double[,] entries1 = expSol1PartialSolution.Entries;
                    double[,] entries2 = expSol2PartialSolution.Entries;
                    double diag1 = -1 / expSol1.Diag[indexExpConvol1];
                    double diag2 = -1 / expSol2.Diag[indexExpConvol2];

                    // Double sum over source pairs of modal drive coefficients times the integral
                    // of the product of the two exponentially weighted source histories. Zero
                    // coefficients skip the evaluator call.
                    double sum1 = 0;
                    for (int indexSource1 = 0; indexSource1 < nSources; indexSource1++) {
                        double coeff1 = entries1[indexExpConvol1, indexSource1];
                        if (coeff1 != 0) {

                            double sum2 = 0;
                            for (int indexSource2 = 0; indexSource2 < nSources; indexSource2++) {
                                double coeff2 = entries2[indexExpConvol2, indexSource2];
                                if (coeff2 != 0) {
                                    ITwinTauEvaluator terpolate = expIntegralSet.GetExpSqSum(indexExpConvol1, indexExpConvol2, indexSource1, indexSource2);
                                    double int3Res = terpolate.Evaluate(diag1, diag2);
                                    sum2 += coeff2 * int3Res;
                                }
                            }
                            sum1 += coeff1 * sum2;
                        }
                    }

                    // Cross terms: the forced response of one mode against the free decay of the
                    // other, weighted by that mode's initial value, taken both ways round.
                    double sum3 = 0;
                    for (int indexSource = 0; indexSource < nSources; indexSource++) {
                        double coeff1 = entries1[indexExpConvol1, indexSource];
                        if (coeff1 != 0) {
                            double int2Res = expIntegralSet.GetDecayConvoIntegral(indexExpConvol1, indexExpConvol2, indexSource).Evaluate(diag1, diag2);
                            sum3 += int2Res * coeff1 * initialValues2[indexExpConvol2];
                        }
                        double coeff2 = entries2[indexExpConvol2, indexSource];
                        if (coeff2 != 0) {
                            double int2Res = expIntegralSet.GetDecayConvoIntegral(indexExpConvol2, indexExpConvol1, indexSource).Evaluate(diag2, diag1);
                            sum3 += int2Res * coeff2 * initialValues1[indexExpConvol1];
                        }
                    }

                    // Both free decays together, weighted by the product of their initial values.
                    double c = initialValues1[indexExpConvol1] * initialValues2[indexExpConvol2];
                    double tau = expSol1.Diag[indexExpConvol1] + expSol2.Diag[indexExpConvol2];
                    double sumBase = sumSourceTerms[((IdentityTerm)terms[identity.Index]).IndexSource];
                    double int4Res = c * expIntegralSet.GetDecayDecayIntegral(indexExpConvol1, indexExpConvol2).Evaluate(diag1, diag2);

                    double finalRes = sum1 + sum3 + int4Res;

                    matrix[indexExpConvol1, indexExpConvol2] = finalRes;
                }
            }

            // Change of basis: first P2Xqt = P2 * Mᵀ, then result[k, i] = sum over j of P1[k, j] *
            // P2Xqt[i, j], which gives P1 * M * P2ᵀ.
            double[,] result = new double[nExpConvolStates, nExpConvolStates];
            double[,] Ps1 = expSol1.P.Entries;
            double[,] Ps2 = expSol2.P.Entries;
            double[,] P2Xqt = tmpP2XQT;
            // Uses the shared tmpP2XQT buffer, so this method must not run on two solution pairs
            // at the same time.
            for (int i = 0; i < nExpConvolStates; i++) {
                for (int j = 0; j < nExpConvolStates; j++) {
                    double sum = 0;
                    for (int k = 0; k < nExpConvolStates; k++) {
                        sum += Ps2[i, k] * matrix[j, k];
                    }
                    P2Xqt[i, j] = sum;
                }
            }

            // Zero entries of P1 are skipped, which saves work when the modal basis is sparse.
            for (int k = 0; k < nExpConvolStates; k++) {
                for (int i = 0; i < nExpConvolStates; i++) {
                    double sum = 0;
                    for (int j = 0; j < nExpConvolStates; j++) {
                        double pFac = Ps1[k, j];
                        if (pFac != 0) {
                            sum += pFac * P2Xqt[i, j];
                        }
                    }
                    result[k, i] = sum;
                }
            }

            return result;
        }

        private double[] EvaluateExpConvos(ExpSolution expSol, ILaplaceIntegralSet expIntegralSet) {
            int nExpConvolStates = expConvolutionStates.Count;
            int nSources = sourceTerms.Count;
            double[] exConvos = tmpPInvBi;
            for (int indexExpConvol = 0; indexExpConvol < nExpConvolStates; indexExpConvol++) {
                double diag = -1 / expSol.Diag[indexExpConvol];
                double sum = 0;
                for (int indexSource = 0; indexSource < nSources; indexSource++) {
                    SourceTerm sourceTerm = sourceTerms[indexSource];
                    int indexInput = sourceTerm.Handle.Index;
                    double PInvbi = 0;
                    for (int k = 0; k < nExpConvolStates; k++) {
                        PInvbi += expSol.PInv[indexExpConvol, k] * expSol.ExpDiffEquations[k].System.Coeffs[indexInput];
                    }
                    if (PInvbi != 0) {
                        double itca = expIntegralSet.GetExpSum(indexExpConvol, indexSource).Evaluate(diag);
                        sum += PInvbi * itca;
                    }
                }
                exConvos[indexExpConvol] = sum;
            }
            double[] finalRes = new double[expConvolutionStates.Count];
            for (int indexWantedEquation = 0; indexWantedEquation < expConvolutionStates.Count; indexWantedEquation++) {
                double sum2 = 0;
                for (int indexUnwantedEquation = 0; indexUnwantedEquation < expConvolutionStates.Count; indexUnwantedEquation++) {
                    double Pfactor = expSol.P[indexWantedEquation, indexUnwantedEquation];
                    sum2 += Pfactor * exConvos[indexUnwantedEquation];
                }
                finalRes[indexWantedEquation] = sum2;
            }
            return finalRes;
        }

        //================================================================================
		// Precalculated values used by EvalDot
		
		private class DotPrecalculations {
			/// <summary>
			/// Holds the state-by-state integral matrix for one pair of solutions. It is computed
			/// once per EvalDot call and shared by every equation pair.
			/// </summary>
			internal readonly double[,] ExpQuads;
			internal DotPrecalculations(double[,] expQuads) {
				ExpQuads = expQuads;
			}
		}
		
        /// <summary>
        /// Does all the costly state-by-state integration up front. The term-level EvalDot then
        /// only looks entries up.
        /// </summary>
        private DotPrecalculations PreCalculateDot(ExpSolution expSol1, ExpSolution expSol2, ILaplaceIntegralSet expIntegralSet) {
            double[,] expQuads = CalculateExpQuads(expSol1, expSol2, expIntegralSet);
            DotPrecalculations dotPrecalcs = new DotPrecalculations(expQuads);

            return dotPrecalcs;
        }

        /// <summary>
        /// Inner product over time of two term responses, one from each solution. Source with
        /// source reads the faded squared sums. Source with state expands the state into modes and
        /// integrates each against the source. State with state reads the precomputed matrix. Any
        /// term that is not a source is treated as an exponential-convolution state.
        /// </summary>
        private double EvalDot(Term term1, ExpSolution expSol1, Term term2, ExpSolution expSol2,
            DotPrecalculations dotPrecalcs, ILaplaceIntegralSet expIntegralSet) {
            // Source-by-source integrals depend only on the data, not on the solutions, so the
            // sums kept by Add are used directly.
            if (term1 is SourceTerm && term2 is SourceTerm) {
                SourceTerm sourceTerm1 = (SourceTerm)term1;
                int indexSourceTerm1 = sourceTerm1.IndexSource;
                SourceTerm sourceTerm2 = (SourceTerm)term2;
                int indexSourceTerm2 = sourceTerm2.IndexSource;
                return sumSqSourceTerms[indexSourceTerm1, indexSourceTerm2];
            }
            else if (term1 is SourceTerm || term2 is SourceTerm) {
                SourceTerm sourceTerm1;
                ExpConvolutionState expConvolutionState2;
                ExpSolution expSol2_;
                if (term1 is SourceTerm) {
                    sourceTerm1 = (SourceTerm)term1;
                    expConvolutionState2 = (ExpConvolutionState)term2;
                    expSol2_ = expSol2;
                }
                else {
                    expConvolutionState2 = (ExpConvolutionState)term1;
                    expSol2_ = expSol1;
                    sourceTerm1 = (SourceTerm)term2;
                }
                // For each mode j that makes up the state (P weight factor1), it adds two parts:
                // the mode's forced response, as (PInv·B)[j, source] times the integral of the
                // source pair, and its free decay against the source, times its initial value.
                double sum = 0;
                for (int indexExpConvol = 0; indexExpConvol < expConvolutionStates.Count; indexExpConvol++) {
                    double factor1 = expSol2_.P[expConvolutionState2.IndexExpConvolution, indexExpConvol];
                    if (factor1 == 0)
                        continue;
                    double diag1 = -1 / expSol2_.Diag[indexExpConvol];
                    double sum2 = 0;
                    for (int indexSource = 0; indexSource < sourceTerms.Count; indexSource++) {
                        SourceTerm sourceTerm = sourceTerms[indexSource];
                        double factor2 = 0;
                        for (int indexExpConvol2 = 0; indexExpConvol2 < expConvolutionStates.Count; indexExpConvol2++)
                            factor2 += expSol2_.PInv[indexExpConvol, indexExpConvol2] *
                                expSol2_.ExpDiffEquations[indexExpConvol2].System.Coeffs[sourceTerm.Handle.Index];
                        if (factor2 == 0)
                            continue;

                        // Integral over time of sourceTerm1 against the exponential convolution of
                        // the driving source, at this mode's time constant.
                        double int2Res = expIntegralSet.GetIntExpSum(indexExpConvol, sourceTerm1.IndexSource, indexSource).Evaluate(diag1);
                        sum2 += factor2 * int2Res;
                    }

                    // The decay part: the mode's initial value times the integral of sourceTerm1
                    // against a pure exponential decay.
                    double int1Res = expIntegralSet.GetDecayIntegral(indexExpConvol, sourceTerm1.IndexSource).Evaluate(diag1)
                         * expSol2_.InitialValues[indexExpConvol];
                    sum2 += int1Res;

                    sum += factor1 * sum2;                
                }
                return sum;
            }
            else {
                // Both terms are states, so the inner product is one entry of the matrix in the
                // state basis.
                ExpConvolutionState expConvolutionState1 = (ExpConvolutionState)term1;
                int i = expConvolutionState1.IndexExpConvolution;
                ExpConvolutionState expConvolutionState2 = (ExpConvolutionState)term2;
                int j = expConvolutionState2.IndexExpConvolution;
                return dotPrecalcs.ExpQuads[i, j];
            }
        }

        /// <summary>
        /// Bilinear form of two linear equations: the sum over term pairs of coeff1[i] * coeff2[j]
        /// * &lt;term_i, term_j&gt;. For example, eq1 = 2u − x and eq2 = x give 2&lt;u, x&gt; −
        /// &lt;x, x&gt;. Zero coefficients on either side skip the inner loop or the term call.
        /// </summary>
        private double EvalDot(LinearEquation eq1, ExpSolution expSol1, LinearEquation eq2, ExpSolution expSol2,
            DotPrecalculations dotPrecalcs, ILaplaceIntegralSet expIntegralSet) {
            LinearSystem system1 = eq1.System;
            LinearSystem system2 = eq2.System;
            double[] coeffs1 = system1.Coeffs;
            double[] coeffs2 = system2.Coeffs;
            double sum = 0;
            // nTerms bounds both coefficient arrays, so each must hold at least that many entries.
            for (int i = 0; i < nTerms; i++) {
                double coeff1 = coeffs1[i];
                if (coeff1 != 0) {
                    double sum2 = 0;
                    Term term1 = terms[i];
                    for (int j = 0; j < nTerms; j++) {
                        double coeff2 = coeffs2[j];
                        if (coeff2 != 0) {
                            Term term2 = terms[j];
                            double twinRes = EvalDot(term1, expSol1, term2, expSol2, dotPrecalcs, expIntegralSet);
                            sum2 += twinRes * coeff2;
                        }
                    }
                    sum += coeff1 * sum2;
                }
            }
            double fac = 1.0;
            return sum * fac;
        }

        /// <summary>
        /// Inner product of two residuals, summed over error equations paired by index. EvalDot(s,
        /// s) is the squared error of solution s that every candidate in Iterate is compared by.
        /// </summary>
        private double EvalDot(ExpSolvedEquationSet eqSet1, ExpSolvedEquationSet eqSet2, ILaplaceIntegralSet expIntegralSet) {
            // The two sets must have the same number of error equations, or the pairing by index
            // is meaningless.
            if (eqSet1.ErrorEquations.Length != eqSet2.ErrorEquations.Length)
                throw new ArgumentException("Mismatching equation counts");

            DotPrecalculations dotPrecalcs = PreCalculateDot(eqSet1.ExpSolution, eqSet2.ExpSolution, expIntegralSet);

            if (dotPrecalcs == null)
                return double.NaN;

            double sum = 0;
            // Each error equation adds its own inner product. The precomputed state matrix is
            // shared across all of them.
            for (int indexEquation = 0; indexEquation < eqSet1.ErrorEquations.Length; indexEquation++) {
                LinearEquation equation1 = eqSet1.ErrorEquations[indexEquation];
                LinearEquation equation2 = eqSet2.ErrorEquations[indexEquation];
                sum += EvalDot(equation1, eqSet1.ExpSolution, equation2, eqSet2.ExpSolution, dotPrecalcs, expIntegralSet);
            }
            return sum;
        }

		/// <summary>
		/// Fits the linear variables by exact least squares at fixed non-linear parameters. r0 is
		/// the residual with the linear parameters zeroed, and r_i is the residual after a unit
		/// step in variable i, so g_i = r_i − r0. It then solves G x = b with G[i, j] = &lt;g_i,
		/// g_j&gt; and b[i] = −&lt;g_i, r0&gt;, which minimises |r0 + Σ x_i g_i|². This is exact
		/// only when the equations are affine in these variables, which is the condition
		/// AnalyseLinearity tests. It returns null when the base system or the matrix cannot be
		/// solved.
		/// </summary>
		private double[] FitLinearVariables(double[] parameters, ILaplaceIntegralSet expIntegralSet) {
			// Works on a copy, so the caller's vector keeps its linear values.
			double[] decoupledParameters = (double[])parameters.Clone();
			int nLin = indexLinearParameters.Length;
			for (int indexLinPar = 0; indexLinPar < nLin; indexLinPar++) {
				int indexLinParameter = indexLinearParameters[indexLinPar];
				decoupledParameters[indexLinParameter] = 0;
			}
			// The base set keeps the provider's initial values. States without a provider have
			// zero there, matching the zero point of their linear variable.
			FullEquationSet eqSet = RequestEquationSet(decoupledParameters);
			ExpSolvedEquationSet decoupledEqSet = ExpSolveEquationSet(eqSet);
			if(decoupledEqSet == null)
				return null;

			// <r0, r0>, the squared error with every linear variable at zero.
			double decSqDot = EvalDot(decoupledEqSet, decoupledEqSet, expIntegralSet);
			int nLinVars = linearVariables.Length;
			double[] parDots = tmpLinDotVec;
			ExpSolvedEquationSet[] expSols = tmpLinExpSolVec;
			int[]inds= tmpLinIndices;
			int nGood = 0;
			// In this loop parDots[i] = <r_i, r0> = <r0, r0> + <g_i, r0>.
			for(int indexVariable = 0; indexVariable < nLinVars; indexVariable++) {
				// The base set plus one variable's unit derivative is the model with that variable
				// at 1 and the others at 0.
				FullEquationSet DEqDPar = eqSet + linearVariables[indexVariable].DEqDPar;
				ExpSolvedEquationSet expSol = ExpSolveEquationSet(DEqDPar);
				double dot = EvalDot(expSol, decoupledEqSet, expIntegralSet);
				// Equality means <g_i, r0> is exactly zero. That variable would give a zero
				// right-hand side, so it is left out and keeps its seeded value.
				if(dot == decSqDot) {
					continue;
				}
				inds[nGood] = indexVariable;
				expSols[nGood] = expSol;
				parDots[nGood] = dot;
				nGood++;
			}

			// The preallocated buffers are only reused when every variable is usable. Otherwise
			// correctly sized arrays are allocated for this call.
			double[,] fitMatrix;
			if(nGood == tmpLinRgtVec.Length)
				fitMatrix = this.tmpLinFitMatrix;
			else fitMatrix = new double[nGood, nGood];
			double[] fitRgtVec;
			if(nGood == tmpLinRgtVec.Length)
				fitRgtVec = tmpLinRgtVec;
			else fitRgtVec = new double[nGood];

			// Expands the inner products of residuals into those of the g vectors: <g_i, g_j> =
			// <r_i, r_j> − <r_i, r0> − <r_j, r0> + <r0, r0>.
			for(int indexVariable = 0; indexVariable < nGood; indexVariable++) {
				ExpSolvedEquationSet expSol1 = expSols[indexVariable];
				for(int indexParameter2 = 0; indexParameter2 < nGood; indexParameter2++) {
					ExpSolvedEquationSet expSol2 = expSols[indexParameter2];
					double dot = EvalDot(expSol1, expSol2, expIntegralSet);
					// Worked example with one variable: <r0, r0> = 4, <r1, r0> = 1 and <r1, r1> =
					// 3 give G = 3 − 1 − 1 + 4 = 5 and b = 4 − 1 = 3, so x = 0.6.
					double fitMatrixEntry = dot - parDots[indexVariable] - parDots[indexParameter2] + decSqDot;
					fitMatrix[indexVariable, indexParameter2] = fitMatrixEntry;
				}
				// −<g_i, r0> = <r0, r0> − <r_i, r0>.
				fitRgtVec[indexVariable] = decSqDot - parDots[indexVariable];
			}

			// A singular matrix, for example two variables with the same effect, makes Solve fail,
			// and the whole fit returns null.
			double[] fitResultVec = new double[nGood];
			if(!matrixUtilities.Solve(fitMatrix, fitRgtVec, fitResultVec))
				return null;

			// Result slots follow linearVariables order. They are seeded from the current
			// parameter values at the positions listed in indexLinearParameters.
			double[] newParams = new double[nLinVars];
			for(int indexParameter = 0; indexParameter < indexLinearParameters.Length; indexParameter++) {
				newParams[indexParameter] = parameters[indexLinearParameters[indexParameter]];
			}
			// inds maps each solved slot back to its position in linearVariables.
			for(int indexVariable = 0; indexVariable < nGood; indexVariable++) {
				newParams[inds[indexVariable]] = fitResultVec[indexVariable];
			}

			return newParams;
		}

		/// <summary>
		/// Writes the fitted values back into a copy of the parameter vector, but only for
		/// parameter variables. Fitted state initial values are dropped here. When the fit fails,
		/// the input array itself is returned unchanged.
		/// </summary>
		private double[] OptimiseLinearParameters(double[] parameters, ILaplaceIntegralSet expIntegralSet) {
			double[] newParams = FitLinearVariables(parameters, expIntegralSet);
			// Returns the same reference rather than a copy. Iterate then copies it into
			// currentGuess and still gets the values it expects.
			if(newParams == null) {
				return parameters;
			}

			double[] newParams2 = (double[])parameters.Clone();
			int nLinVar = linearVariables.Length;
			// newParams is indexed by linear-variable slot, while newParams2 is indexed by
			// parameter, and varSpec.Index converts between them.
			for(int indexLinVar = 0; indexLinVar < nLinVar; indexLinVar++) {
				ParameterSpecifier varSpec = linearVariables[indexLinVar].VariableSpecifier as ParameterSpecifier;
				if(varSpec != null)
					newParams2[varSpec.Index] = newParams[indexLinVar];
			}
			return newParams2;
		}

        /// <summary>
        /// Same fit as OptimiseLinearParameters, but it returns a whole equation set with the
        /// fitted parameters applied and the fitted state initial values put in place of the
        /// provider's. The result is null when the fit fails.
        /// </summary>
        private FullEquationSet GetLinOptimisedEquationSet(double[] parameters,ILaplaceIntegralSet expIntegralSet) {
			double[] newParams = FitLinearVariables(parameters, expIntegralSet);
			if(newParams == null) {
                return null;
            }

			double[] newParams2 = (double[])parameters.Clone();
			int nLinVar = linearVariables.Length;
			for(int indexLinVar = 0; indexLinVar < nLinVar; indexLinVar++) {
				ParameterSpecifier varSpec = linearVariables[indexLinVar].VariableSpecifier as ParameterSpecifier;
				if(varSpec != null)
					newParams2[varSpec.Index] = newParams[indexLinVar];
			}

            // Equations are requested again at the fitted parameters, because the linear
            // parameters change coefficients as well as initial values.
            FullEquationSet eqSet = this.RequestEquationSet(newParams2);
            double[] initialValues = (double[])eqSet.StateInitialValues.Clone();
            // Free initial values are overridden by their fitted values. Initial values from a
            // provider are kept as the provider returned them.
            for (int indexLinVar = 0; indexLinVar < nLinVar; indexLinVar++) {
                StateInitialValueSpecifier varSpec = linearVariables[indexLinVar].VariableSpecifier as StateInitialValueSpecifier;
                if (varSpec != null)
                    initialValues[varSpec.IndexState] = newParams[indexLinVar];
            }
            FullEquationSet result = new FullEquationSet(eqSet.ErrorEquations, eqSet.StateDiffEquations, initialValues);
            return result;
		}

        /// <summary>
        /// Solves the model at the given parameters as they are, without any linear refit. It
        /// returns null when the exponential solution fails.
        /// </summary>
        private ExpSolvedEquationSet ExpSolveFromParameters(double[] parameters) {
            FullEquationSet eqSet = this.RequestEquationSet(parameters);
            return this.ExpSolveEquationSet(eqSet);
        }

        /// <summary>
        /// Residual at the given non-linear parameters with the linear variables at their optimum.
        /// Every squared error in the search is measured this way, so the non-linear search only
        /// ever sees the best linear fit.
        /// </summary>
        private ExpSolvedEquationSet ExpOptiSolveFromParameters(double[]parameters, ILaplaceIntegralSet expIntegralSet) {
            FullEquationSet eqSet = GetLinOptimisedEquationSet(parameters, expIntegralSet);
            if (eqSet == null)
                return null;

            return ExpSolveEquationSet(eqSet);
        }

        /// <summary>
        /// The integral set used for finite differences: the current select set when approximating,
        /// otherwise the brute numeric set over the full history.
        /// </summary>
        private ILaplaceIntegralSet DifferentiationLaplaceIntegralSet {
            get { return UseApproximation ? (ILaplaceIntegralSet)currentLaplaceIntegralSet : bruteNumericLaplaceIntegralSet; }
        }

        /// <summary>
        /// Residual after moving one coordinate of the current guess by one step up or down. It
        /// works in the shared tmpParameterVec buffer, which later calls overwrite.
        /// </summary>
        private ExpSolvedEquationSet ExpOptiSolveDiff(int indexCoordinate, bool positive) {
            for (int indexParameter = 0; indexParameter < nUnknowns; indexParameter++)
                tmpParameterVec[indexParameter] = currentGuess[indexParameter];

            // Coordinates move by exactly one step size, so Gauss-Newton divides by 2*step to get
            // central differences.
            if (positive)
                tmpParameterVec[indexCoordinate] += m_stepVec[indexCoordinate];
            else tmpParameterVec[indexCoordinate] -= m_stepVec[indexCoordinate];
            return ExpOptiSolveFromParameters(tmpParameterVec, DifferentiationLaplaceIntegralSet);
        }

        /// <summary>
        /// Squared error after the linear refit. A failed solve gives NaN, and IsSqErrBetter always
        /// rejects NaN.
        /// </summary>
        private double EvalExpOptiSqDot(double[] parameterss, ILaplaceIntegralSet expIntegralSet) {
            double nextErr;
            ExpSolvedEquationSet nextSolution = ExpOptiSolveFromParameters(parameterss, expIntegralSet);
            if (nextSolution == null)
                return double.NaN;
            nextErr = EvalDot(nextSolution, nextSolution, expIntegralSet);
            return nextErr;
        }

        /// <summary>
        /// Mixed second difference of the squared error from four corners: (nn − nc − cn + cc)/(4
        /// h1 h2). When both coordinates are the same, the offsets add up to −2h, 0, +2h and 0.
        /// This gives (f(+2h) − 2f(0) + f(−2h))/(4h²), the second derivative with a doubled step.
        /// </summary>
        private double ExpOptiEvalSecDiff(int indexCoord1, int indexCoord2) {
            for (int indexParameter = 0; indexParameter < nUnknowns; indexParameter++)
                tmpParameterVec[indexParameter] = currentGuess[indexParameter];

            ILaplaceIntegralSet useLaplaceIntsets = DifferentiationLaplaceIntegralSet;

            // Corner (−h1, −h2).
            tmpParameterVec[indexCoord1] -= m_stepVec[indexCoord1];
            tmpParameterVec[indexCoord2] -= m_stepVec[indexCoord2];
            double cc = EvalExpOptiSqDot(tmpParameterVec, useLaplaceIntsets);

            // Corner (−h1, +h2).
            tmpParameterVec[indexCoord2] += 2 * m_stepVec[indexCoord2];
            double cn = EvalExpOptiSqDot(tmpParameterVec, useLaplaceIntsets);

            // Corner (+h1, +h2).
            tmpParameterVec[indexCoord1] += 2 * m_stepVec[indexCoord1];
            double nn = EvalExpOptiSqDot(tmpParameterVec, useLaplaceIntsets);

            // Corner (+h1, −h2), evaluated on currentLaplaceIntegralSet.
            tmpParameterVec[indexCoord2] -= 2 * m_stepVec[indexCoord2];
            double nc = EvalExpOptiSqDot(tmpParameterVec, currentLaplaceIntegralSet);

            // Slopes along coordinate 2 at either end of coordinate 1. Their difference over 2*h1
            // is the mixed derivative.
            double c1 = (cn - cc) / (2 * m_stepVec[indexCoord2]);
            double c2 = (nn - nc) / (2 * m_stepVec[indexCoord2]);
            double result = (c2 - c1) / (2 * m_stepVec[indexCoord1]);
            return result;
        }

        /// <summary>
        /// Points the select set at the modal rates of the given solution, so later evaluations
        /// integrate with those time constants.
        /// </summary>
        private void SetTimeConstants(ExpSolvedEquationSet eqSet, SelectLaplaceIntegralSet laplaceIntegralSet) {
            laplaceIntegralSet.SetTimeConstants(eqSet.ExpSolution.Diag);
        }
        /// <summary>
        /// Adopts a solution: the current integral set gets its modal rates and currentGuess gets
        /// the parameter values. The copy length comes from parameters, so it must not exceed the
        /// guess length.
        /// </summary>
        private void CommitSolution(double[] parameters, ExpSolvedEquationSet eqSet) {
            SetTimeConstants(eqSet, currentLaplaceIntegralSet);
            Array.Copy(parameters, currentGuess, parameters.Length);
        }

        /// <summary>
        /// A missing reason provider accepts everything.
        /// </summary>
        private bool IsParameterSetReasonable(double[] parameters) {
            if (reasonProvider == null)
                return true;

            return reasonProvider.Invoke(parameters);
        }

        /// <summary>
        /// Gives the time step between samples that Add works with. PilferState copies it from the
        /// other solver so the next step continues that solver's timeline.
        /// </summary>
        private DoubleDelta deltaTimer = new DoubleDelta();

        /// <summary>
        /// Folds one sample row into every accumulator. It updates the running source integrals,
        /// the faded squared sums and weight, the sample count, the optional full history and the
        /// approximate integrators. The sample is weighted by the time step given by deltaTimer for
        /// this time stamp.
        /// </summary>
        private void Add(double[] sourceSamples, AbsTime time) {
            double timeInSeconds = time.ToDouble();

            int nSources = sourceTerms.Count;

            // The same time value feeds both the step and the recorded history.
            double timeDelta = deltaTimer.delta(time.ToDouble());
            
            // A factor of 1 means no fading. With a fade constant, older squared sums shrink
            // before the new product is added.
            double forgetFactor = 1;
            if (m_historyFadeTimeConstant.HasValue) {
                forgetFactor = Math.Exp(-timeDelta / m_historyFadeTimeConstant.Value);
            }

            double dT = timeDelta;

            // For example, samples [1 (identity), 3] with dt = 0.5 and no fading add [0.5, 1.5] to
            // sumSourceTerms and [[0.5, 1.5], [1.5, 4.5]] to sumSqSourceTerms.
            double weightedDT = dT;
            for (int indexWeightedVar = 0; indexWeightedVar < nSources; indexWeightedVar++) {
                double weightedSample = sourceSamples[indexWeightedVar] * weightedDT;
                // The plain integrals are not faded, so the identity entry stays equal to the
                // total elapsed time.
                sumSourceTerms[indexWeightedVar] += weightedSample;
                for (int indexWightedVarInner = 0; indexWightedVarInner < nSources; indexWightedVarInner++) {
                    double squareSamples = weightedSample * sourceSamples[indexWightedVarInner];
                    // Only the squared sums fade. Together with sumWeight they act as an
                    // exponentially weighted data window.
                    sumSqSourceTerms[indexWeightedVar, indexWightedVarInner] =
                         forgetFactor * sumSqSourceTerms[indexWeightedVar, indexWightedVarInner] + squareSamples;
                }
            }
            sumWeight = sumWeight * forgetFactor + weightedDT;

            // A plain count that is never faded.
            nAddedLines++;
            if (recordHistory)
                fullSourceHistory.Add(timeInSeconds, sourceSamples);
            // Called on every sample, so the integrals stay in step with the sums above.
            m_approxLaplaceIntegralSet.Input(time, sourceSamples);
            // Any cached brute numeric results are out of date once a new sample is in.
            if (bruteNumericLaplaceIntegralSet != null)
                bruteNumericLaplaceIntegralSet.ClearCache();
        }

		/// <summary>
		/// Random-search proposal: copies the vector and shifts each non-linear coordinate
		/// uniformly within ±amplitude steps. Linear coordinates are left alone, since they are
		/// refitted anyway.
		/// </summary>
		private double[] PerturbNonLinearParameters(double[] vec, double amplitude, Random rnd) {
            double[] newVec = new double[vec.Length];
            Array.Copy(vec, newVec, vec.Length);
            int nNonLinParameters = indexNonLinearParameters.Length;
			for (int indexNonLinearParameter = 0;
				indexNonLinearParameter < nNonLinParameters; indexNonLinearParameter++) {
				int indexVariable = indexNonLinearParameters[indexNonLinearParameter];
				
                double stepLength = m_stepVec[indexVariable] * amplitude;
                double deltaVar = stepLength * (2 * rnd.NextDouble() - 1);
                newVec[indexVariable] += deltaVar;
            }

            return newVec;

		}

		/// <summary>
		/// Euclidean distance between two vectors over the non-linear coordinates only, measured in
		/// step units. Deltas of 0.3 and 0.4 with steps of 0.1 give sqrt(9 + 16) = 5.
		/// </summary>
		private double CalculateNonLinAbsDelta(double[] vec1, double[] vec2) {
			int nNonLinParameters = indexNonLinearParameters.Length;
			double sumSqDelta = 0;
			for (int indexNonLinearParameter = 0;
				indexNonLinearParameter < nNonLinParameters; indexNonLinearParameter++) {
				int indexVariable = indexNonLinearParameters[indexNonLinearParameter];
				double delta = vec2[indexVariable] - vec1[indexVariable];
				double normDelta = delta / m_stepVec[indexVariable];
				sumSqDelta += normDelta * normDelta;
			}
			return Math.Sqrt(sumSqDelta);
		}

        /// <summary>
        /// Newton-system buffers sized to the non-linear count. MatrixEquation holds references to
        /// them, so its contents hold only until the next system is built.
        /// </summary>
        private double[,] fitMatrix;
        private double[] fitRgtVec;
        private double[] fitResultVec;
        private double[] fitSampleVec;

        /// <summary>
        /// Pairs a matrix with its right-hand side for matrixUtilities.Solve.
        /// </summary>
        private class MatrixEquation {
            internal readonly double[,] Matrix;
            internal readonly double[] RgtVec;
            internal MatrixEquation(double[,] matrix, double[] rgtVec) {
                this.Matrix = matrix;
                this.RgtVec = rgtVec;
            }
        }

        /// <summary>
        /// Builds the Newton system from squared errors alone. The matrix comes from
        /// ExpOptiEvalSecDiff for every pair, at four refits each. The right-hand side is (f+ −
        /// f−)/(4h), half the central-difference slope of f. It returns null as soon as any entry
        /// is NaN.
        /// </summary>
        private MatrixEquation SlowCalculateNewtonRaphsonEquation() {
            int nNonLinearParameters = indexNonLinearParameters.Length;
            for (int indexNonLinP1 = 0; indexNonLinP1 < nNonLinearParameters; indexNonLinP1++) {
                int indexParameter1 = indexNonLinearParameters[indexNonLinP1];
                for (int indexNonLinP2 = 0; indexNonLinP2 < nNonLinearParameters; indexNonLinP2++) {
                    int indexParameter2 = indexNonLinearParameters[indexNonLinP2];
                    fitMatrix[indexNonLinP1, indexNonLinP2] =
                        this.ExpOptiEvalSecDiff(indexParameter1, indexParameter2);
                    if (double.IsNaN(fitMatrix[indexNonLinP1, indexNonLinP2]))
                        return null;
                }

                ExpSolvedEquationSet beforeSolution = ExpOptiSolveDiff(indexParameter1, false);
                ExpSolvedEquationSet nextSolution = ExpOptiSolveDiff(indexParameter1, true);
                double nextErr = EvalDot(nextSolution, nextSolution, currentLaplaceIntegralSet);
                double beforeErr = EvalDot(beforeSolution, beforeSolution, currentLaplaceIntegralSet);
                // nextErr and beforeErr come from EvalDot on ExpOptiSolveDiff results, which are
                // not checked for null.
                fitRgtVec[indexNonLinP1] = (nextErr - beforeErr) / (4 * m_stepVec[indexParameter1]);

                if (double.IsNaN(fitRgtVec[indexNonLinP1]))
                    return null;
            }
            return new MatrixEquation(fitMatrix, fitRgtVec);
        }

        /// <summary>
        /// Gauss-Newton system from residuals at ±step along each non-linear coordinate. With J_i =
        /// (r+_i − r−_i)/(2h_i), the matrix is &lt;J_i, J_j&gt; and the right-hand side is &lt;J_i,
        /// r_mid&gt;. Iterate then subtracts the solution from the guess. It returns null when any
        /// perturbed solve fails or any entry is NaN.
        /// </summary>
        private MatrixEquation CalculateNewtonRaphsonEquation(ExpSolvedEquationSet midSolution, ILaplaceIntegralSet expIntegralSet) {
            int nNonLinearParameters = indexNonLinearParameters.Length;

            ExpSolvedEquationSet[] beforeSolutions = new ExpSolvedEquationSet[ nNonLinearParameters];
            ExpSolvedEquationSet[] nextSolutions = new ExpSolvedEquationSet[nNonLinearParameters];
            // All 2n perturbed residuals are solved once up front and reused for every matrix
            // entry.
            for (int indexNonLinP1 = 0; indexNonLinP1 < nNonLinearParameters; indexNonLinP1++) {
                int indexParameter1 = indexNonLinearParameters[indexNonLinP1];
                beforeSolutions[indexNonLinP1] = ExpOptiSolveDiff(indexParameter1, false);
                nextSolutions[indexNonLinP1] = ExpOptiSolveDiff(indexParameter1, true);
                if (beforeSolutions[indexNonLinP1] == null || nextSolutions[indexNonLinP1] == null)
                    return null;
            }

            // For each entry, four inner products of the ±residuals make up the expansion of <r+_i
            // − r−_i, r+_j − r−_j>.
            for (int indexNonLinP1 = 0; indexNonLinP1 < nNonLinearParameters; indexNonLinP1++) {
                int indexParameter1 = indexNonLinearParameters[indexNonLinP1];
                for (int indexNonLinP2 = 0; indexNonLinP2 < nNonLinearParameters; indexNonLinP2++) {
                    int indexParameter2 = indexNonLinearParameters[indexNonLinP2];
                    double A = this.EvalDot(beforeSolutions[indexNonLinP1], beforeSolutions[indexNonLinP2], expIntegralSet);
                    double B = this.EvalDot(nextSolutions[indexNonLinP1], nextSolutions[indexNonLinP2], expIntegralSet);
                    double C = this.EvalDot(beforeSolutions[indexNonLinP1], nextSolutions[indexNonLinP2], expIntegralSet);
                    double D = this.EvalDot(nextSolutions[indexNonLinP1], beforeSolutions[indexNonLinP2], expIntegralSet);
                    // (A − C − D + B)/(4 h1 h2) equals <(r+_i − r−_i)/(2h1), (r+_j − r−_j)/(2h2)>
                    // = <J_i, J_j>.
                    fitMatrix[indexNonLinP1, indexNonLinP2] = (A - C - D + B) / (4 *
                        m_stepVec[indexParameter1] * m_stepVec[indexParameter2]);
                    if (double.IsNaN(fitMatrix[indexNonLinP1, indexNonLinP2]))
                        return null;
                }
                // By the same expansion, (<r+_i, r_mid> − <r−_i, r_mid>)/(2h) is <J_i, r_mid>.
                fitRgtVec[indexNonLinP1] =
                    (EvalDot(nextSolutions[indexNonLinP1], midSolution, expIntegralSet)
                    - EvalDot(beforeSolutions[indexNonLinP1], midSolution, expIntegralSet)) / (2 * m_stepVec[indexParameter1]);
                if (double.IsNaN(fitRgtVec[indexNonLinP1]))
                    return null;
            }

            return new MatrixEquation(fitMatrix, fitRgtVec);
        }

        /// <summary>
        /// Candidate acceptance rule. NaN candidates always lose, and any non-NaN candidate beats a
        /// NaN current error. Negative candidates are counted in NumNegativeSquares and rejected.
        /// Otherwise the candidate must be strictly smaller.
        /// </summary>
        private bool IsSqErrBetter(double sqErrNew, double sqErrOld) {
            if (double.IsNaN(sqErrNew))
                return false;
            if (double.IsNaN(sqErrOld))
                return true;
            // A true sum of squares is never negative, so a negative value is treated as a
            // numerical failure.
            if (sqErrNew < 0) {
                numNegativeSquares++;
                return false;
            }
            return sqErrNew < sqErrOld;
        }

        /// <summary>
        /// Acceptance for the hint or provided guess. It first applies the normal rule. If the
        /// caller has changed that vector since iterating began, the normal rule is final.
        /// Otherwise a non-NaN value that is merely smaller is also accepted, which lets an
        /// unmodified reference win even with a negative error.
        /// </summary>
        private bool IsSqErrProvidedBetter(double sqErrProvided, double sqErrOld, bool hasBeenModified) {
            if (IsSqErrBetter(sqErrProvided, sqErrOld))
                return true;
            // A reference changed mid-fit has to win on the normal rule, with no extra allowance.
            if (hasBeenModified)
                return false;
            if (double.IsNaN(sqErrProvided))
                return false;
            return sqErrProvided < sqErrOld;
        }

        /// <summary>
        /// Prepares the integral set for scoring a trial solution. When approximating, dst gets a
        /// copy of the current set's state and is then pointed at the trial's modal rates. Without
        /// approximation every trial shares the brute numeric set, which needs no per-solution
        /// setup.
        /// </summary>
        private ILaplaceIntegralSet Step(SelectLaplaceIntegralSet dst, ExpSolvedEquationSet perturbedSolution) {
            if (UseApproximation) {
                CopyLaplaceIntegralSetState(currentLaplaceIntegralSet, dst);
                SetTimeConstants(perturbedSolution, dst);
                return dst;
            }
            else {
                return bruteNumericLaplaceIntegralSet;
            }
        }

        /// <summary>
        /// Solves the trial parameters, then prepares the integral set for them. It returns null
        /// when the solve fails, and callers skip the trial.
        /// </summary>
        private ILaplaceIntegralSet Step(SelectLaplaceIntegralSet dst, double[] parameterVec) {
            ExpSolvedEquationSet nextSolution = ExpSolveFromParameters(parameterVec);
            if (nextSolution == null)
                return null;
            ILaplaceIntegralSet intSet = Step(dst, nextSolution);
            
            return intSet;
        }

        /// <summary>
        /// Size of the last accepted random move in step units, never below 1. The next random
        /// search uses twice this amplitude, so successful large jumps lead to larger searches.
        /// </summary>
        private double lengthLastGoodPerturbation = 1;

        private NetMatrixUtilities matrixUtilities = new NetMatrixUtilities();

        /// <summary>
        /// Fixed seed, so the random search is repeatable across runs on the same data.
        /// </summary>
        private Random stdRnd = new Random(1234);
        /// <summary>
        /// One fitting pass. It refits the linear variables at the current guess and scores the
        /// result. It then tries a Gauss-Newton step damped by 1, 0.1 and 0.01, and a random
        /// perturbation of the non-linear parameters. Finally it checks the hint and the provided
        /// guess, adopting whichever candidate wins under the acceptance rules.
        /// </summary>
        private void Iterate() {
            if (!isFitting)
                return;

            if (m_lockParameters)
                return;

            // At least as many samples as unknowns are needed before fitting starts.
            if (nAddedLines < nUnknowns)
                return;

            countie++;

            int nNonLinearParameters = indexNonLinearParameters.Length;

            // Chosen once so that the refit, the error and the Newton system all use the same
            // integrals.
            ILaplaceIntegralSet laplaceIntegralSet = DifferentiationLaplaceIntegralSet;

            ExpSolvedEquationSet currentSolution = null;
            // currentGuess is updated by the refit even if the squared error below ends up
            // negative and the solution is not committed.
            double[] newParams = OptimiseLinearParameters(currentGuess, laplaceIntegralSet);
            if (newParams != null) {
                Array.Copy(newParams, currentGuess, newParams.Length);

                currentSolution = ExpSolveFromParameters(newParams);
            }

            double sqErr;
            if (currentSolution != null) {
                // With history and AllowCheating set, the current set is resynchronised from the
                // full history once this counter reaches the number of recorded points. Adding 5
                // per pass means this happens about every NumDataPoints/5 passes.
                hackCountie += 5;
                if (recordHistory && allowCheating && hackCountie >= fullSourceHistory.NumDataPoints) {
                    UpdateLaplaceIntegralSet(currentLaplaceIntegralSet);
                    hackCountie = 0;
                }
                sqErr = EvalDot(currentSolution, currentSolution, laplaceIntegralSet);
                // A negative squared error shows the approximate integrals have drifted. With
                // history and cheating allowed, the set is resynchronised and the error recomputed
                // on currentLaplaceIntegralSet.
                if (sqErr < 0) {
                    Console.WriteLine("Negative square, current: " + sqErr + ". Add more noise?");
                    if (recordHistory && allowCheating) {
                        UpdateLaplaceIntegralSet(currentLaplaceIntegralSet);
                        sqErr = EvalDot(currentSolution, currentSolution, currentLaplaceIntegralSet);
                    }
                }
                Console.WriteLine("sqErr: " + sqErr);

                // A negative error is not committed, but the Newton step and random search still
                // run from this point.
                if (sqErr >= 0)
                    CommitSolution(newParams, currentSolution);

                // The Newton system is built around the refitted current residual. A failed build
                // or a singular matrix skips the step.
                MatrixEquation diff = CalculateNewtonRaphsonEquation(currentSolution, laplaceIntegralSet);
                if (diff != null && matrixUtilities.Solve(diff.Matrix, diff.RgtVec, fitResultVec)) {
                    // Damping loop: full step, then 0.1 and 0.01 of it. The first improvement that
                    // is also reasonable is committed and ends the loop.
                    double epsMagnitude = 1;
                    for (int indexTest = 0; indexTest < 3; indexTest++) {
                        for (int indexNonLinP1 = 0; indexNonLinP1 < nNonLinearParameters; indexNonLinP1++) {
                            int indexParameter = indexNonLinearParameters[indexNonLinP1];
                            fitSampleVec[indexParameter] = currentGuess[indexParameter] - epsMagnitude * fitResultVec[indexNonLinP1];
                        }

                        // Reasonableness is checked up front, but the candidate is still scored.
                        // Only commitment requires it.
                        bool isReasonable = IsParameterSetReasonable(fitSampleVec);
                        ILaplaceIntegralSet sampleLaplaceIntSet = Step(this.sampleLaplaceIntegralSet, fitSampleVec);
                        if (sampleLaplaceIntSet != null) {
                            ExpSolvedEquationSet sampleSolution = ExpOptiSolveFromParameters(fitSampleVec, sampleLaplaceIntSet);
                            if (sampleSolution != null) {
                                double sampleSqErr = EvalDot(sampleSolution, sampleSolution, sampleLaplaceIntSet);
                                // The trial is scored on the sample set retargeted to its own
                                // modal rates, so its error uses the trial's time constants.
                                if (IsSqErrBetter(sampleSqErr, sqErr)) {
                                    if (isReasonable) {
                                        // The committed parameters get one more linear refit on
                                        // the trial's integral set, so the stored linear values
                                        // match the accepted error.
                                        double[] newParams2 = OptimiseLinearParameters(fitSampleVec, sampleLaplaceIntSet);
                                        CommitSolution(newParams2, sampleSolution);
                                        sqErr = sampleSqErr;
                                        hasIterated = true;
                                        break;
                                    }
                                }
                            }
                        }
                        epsMagnitude *= 0.1;
                    }
                }

                // Random-search trial around the current guess, with amplitude twice the last
                // successful move in step units.
                double[] testPars = PerturbNonLinearParameters(currentGuess, 2 * lengthLastGoodPerturbation, stdRnd);
                bool testIsReasonable = IsParameterSetReasonable(testPars);
                if (testIsReasonable) {
                    ILaplaceIntegralSet testLaplaceIntSet = Step(this.sampleLaplaceIntegralSet, testPars);
                    if (testLaplaceIntSet != null) {
                        ExpSolvedEquationSet testSolution = ExpOptiSolveFromParameters(testPars, testLaplaceIntSet);
                        if (testSolution != null) {
                            double testSqErr = EvalDot(testSolution, testSolution, testLaplaceIntSet);
                            if (IsSqErrBetter(testSqErr, sqErr)) {
                                if (testIsReasonable) {
                                    // The distance of a successful move, floored at 1, sets the
                                    // scale of the next search.
                                    double delta = CalculateNonLinAbsDelta(currentGuess, testPars);
                                    double[] newParams3 = OptimiseLinearParameters(testPars, testLaplaceIntSet);
                                    CommitSolution(newParams3, testSolution);
                                    sqErr = testSqErr;
                                    // With the floor at 1, the next amplitude is always at least 2
                                    // steps.
                                    lengthLastGoodPerturbation = Math.Max(delta, 1);
                                    hasIterated = true;
                                }
                            }
                        }
                    }
                }
            }
            else {
                // Without a current solution the error is infinite, so the provided guess below is
                // adopted unconditionally.
                sqErr = double.PositiveInfinity;
            }

            // The hint is scored on its own integral set. When adopted, that set's state is copied
            // into the current set, so the current set matches the accepted solution.
            if (hint != null) {
                ExpSolvedEquationSet providedSolution = ExpOptiSolveFromParameters(hint, hintLaplaceIntegralSet);
                if (providedSolution != null) {
                    double providedSqErr = EvalDot(providedSolution, providedSolution, hintLaplaceIntegralSet);
                    if (IsSqErrProvidedBetter(providedSqErr, sqErr, hasHintBeenModified)) {
                        double[] newParams3 = OptimiseLinearParameters(hint, hintLaplaceIntegralSet);
                        CommitSolution(newParams3, providedSolution);
                        // Copied after CommitSolution, so the current set ends up holding the hint
                        // set's full state.
                        CopyLaplaceIntegralSetState(hintLaplaceIntegralSet, currentLaplaceIntegralSet);
                        sqErr = providedSqErr;
                        hasIterated = true;
                    }
                }
            }

            // The provided guess is checked on every pass. This lets the fit return to it if the
            // search drifts to a worse point, and gives a fallback when the current guess cannot
            // be solved.
            ExpSolvedEquationSet providedGuessSolution = ExpOptiSolveFromParameters(m_providedGuess, providedGuessLaplaceIntegralSet);
            if (providedGuessSolution != null) {
                double providedGuessSqErr = EvalDot(providedGuessSolution, providedGuessSolution, providedGuessLaplaceIntegralSet);
                // sqErr may be infinite from the unsolvable branch above. That case forces
                // adoption even when the comparison says otherwise.
                if (IsSqErrProvidedBetter(providedGuessSqErr, sqErr, hasGuessBeenModified) || double.IsPositiveInfinity(sqErr)) {
                    double[] newParams3 = OptimiseLinearParameters(m_providedGuess, providedGuessLaplaceIntegralSet);
                    CommitSolution(newParams3, providedGuessSolution);
                    CopyLaplaceIntegralSetState(providedGuessLaplaceIntegralSet, currentLaplaceIntegralSet);
                }
            }
        }

        private int countie;
        private int hackCountie;

        /// <summary>
        /// Takes one time-stamped row of inputs by term handle and fills in identity and
        /// input-integral sources itself. It then adds the row and iterates unless grouped.
        /// Missing, duplicated, out-of-range or non-input terms throw before any state changes.
        /// </summary>
        public void Input(InputSample[] inputs, AbsTime time) {
            int nInputs = inputTerms.Count;
            // Fewer entries than input terms cannot fill every input. More entries must repeat a
            // term and are caught by the duplicate check.
            if (inputs.Length < nInputs)
                throw new ArgumentException("Insufficient data");
            if (!isFitting)
                throw new InvalidOperationException("Must call Begin() before Input(...)");

            // tmpHandled is reset on each call. It catches duplicates and shows which sources
            // remain to be derived.
            for (int indexSource = 0; indexSource < tmpHandled.Length; indexSource++)
                tmpHandled[indexSource] = false;
            for (int indexInput = 0; indexInput < inputs.Length; indexInput++) {
                HandleLinearTerm handleTerm = inputs[indexInput].Term;
                if (handleTerm == null)
                    throw new ArgumentException("Term[" + indexInput + "] has not been initialized");
                int index = handleTerm.Index;
                if (index < 0 || index >= terms.Count)
                    throw new ArgumentException(String.Format(
                        "Illegal term index: {0}. Term: \"{1}\"", index, handleTerm.Name));
                Term term = terms[index];
                if (!(term is InputTerm))
                    throw new ArgumentException(String.Format(
                        "Term \"{0}\" is not an input", handleTerm.Name));
                // The value is placed by source index, not by input position, so callers may list
                // inputs in any order.
                SourceTerm sourceTerm = (SourceTerm)term;
                int indexSource = sourceTerm.IndexSource;
                tmpLine[indexSource] = inputs[indexInput].Value;
                // The value is written before the duplicate check, but the exception stops the row
                // before Add sees it.
                if (tmpHandled[indexSource])
                    throw new ArgumentException("Term was specified twice");
                tmpHandled[indexSource] = true;
            }
                // Sources not given directly are derived: the identity source is always 1, and an
                // input-integral source takes the running integral of its underlying source.
                int nSources = sourceTerms.Count;
                for (int indexSource = 0; indexSource < nSources; indexSource++) {
                    if (!tmpHandled[indexSource]) {
                        Term term = sourceTerms[indexSource];
                        // Identity is 1 per sample, so its sum in Add grows by dt and tracks
                        // elapsed time.
                        if (term is IdentityTerm) {
                            tmpLine[indexSource] = 1;
                            tmpHandled[indexSource] = true;
                        }
                        else if(term is InputIntegralTerm) {
                            // The integral uses sumSourceTerms from before this row is added. For
                            // example, an input of 2 held over samples with dt = 1 reads 0, 2 and
                            // 4 on successive rows.
                            InputIntegralTerm inttTerm = (InputIntegralTerm)term;
                            int inputIndexSource = inttTerm.IntegralSource.IndexSource;
                            tmpLine[indexSource] = sumSourceTerms[inputIndexSource];
                            tmpHandled[indexSource] = true;
                        }

                        if (!tmpHandled[indexSource])
                            throw new InternalErrorException("Could not calculate all sources");
                    }
                }
            // Add always runs. Only the iteration that follows depends on grouping.
            Add(tmpLine, time);

			// Inside a BeginInputSet / EndInputSet group, iteration waits until the group closes.
			if (groupingCount == 0) {
            	Iterate();
			}
		}
		
        /// <summary>
        /// Opens a builder row for the given time. Terms are then added one at a time with
        /// Input(handle, value) and sent with EndInput.
        /// </summary>
        public void BeginInput(AbsTime time) {
            buildTime = time;
            nBuiltTerms = 0;
            isBuildingTerms = true;
        }

        /// <summary>
        /// Reused buffer for the builder. Its length is trimmed to the exact count on EndInput and
        /// grown back on the next build.
        /// </summary>
        InputSample[] builtTerms = new InputSample[0];

        /// <summary>
        /// One input value tagged with its term handle. The constructor rejects a null term, though
        /// the default struct value still has a null Term.
        /// </summary>
        public struct InputSample {
            public readonly HandleLinearTerm Term;
            public readonly double Value;
            public InputSample(HandleLinearTerm term, double value) {
                Term = term;
                Value = value;
                if (term == null)
                    throw new ArgumentException("term");
            }
        }
		
        /// <summary>
        /// Returns a resized copy, truncating or padding with default entries.
        /// </summary>
        static private InputSample[] ReAlloc(InputSample[] src, int newSize) {
            InputSample[] newArray = new InputSample[newSize];
            System.Array.Copy(src, newArray, Math.Min(src.Length, newSize));
            return newArray;
        }
		
        /// <summary>
        /// Adds one term to the open builder row. The identity term is rejected because Input fills
        /// it in itself, and at most one entry per input term is accepted.
        /// </summary>
        public void Input(HandleLinearTerm handleTerm, double value) {
            if (!isBuildingTerms)
                throw new InvalidOperationException("Must call BeginInput before calling InputTerm");

            // Identity is excluded here because Input sets it to 1, and Input's duplicate check
            // would otherwise reject the row.
            if (identity != null && handleTerm.Index == identity.Index)
                throw new ArgumentException("Identity must not be specified");

            int nInputs = inputTerms.Count;
            // Any entry beyond the number of input terms must be a repeat, so it is rejected
            // early. Repeats within the limit are caught later by Input.
            if (nBuiltTerms >= nInputs)
                throw new InvalidOperationException("Term was specified twice");
            // After EndInput has trimmed the buffer, the next build grows it back to full
            // capacity.
            if (nBuiltTerms >= builtTerms.Length)
                builtTerms = ReAlloc(builtTerms, nInputs);
            builtTerms[nBuiltTerms++] = new InputSample(handleTerm, value);
        }

        /// <summary>
        /// Sends the built row. The buffer is trimmed first so that Input sees only real entries: a
        /// leftover default entry has a null Term and would be rejected.
        /// </summary>
        public void EndInput() {
            if (!isBuildingTerms)
                throw new InvalidOperationException("Must call BeginInput before calling EndInput");
            // Trimming allocates a new array, which the next build grows again.
            if (builtTerms.Length > nBuiltTerms)
                builtTerms = ReAlloc(builtTerms, nBuiltTerms);
            // isBuildingTerms is only cleared after Input returns, so a rejected row leaves the
            // builder open.
            this.Input(builtTerms, buildTime);
            isBuildingTerms = false;
        }

        /// <summary>
        /// Groups can nest. Only the outermost EndInputSet triggers an iteration.
        /// </summary>
        public void BeginInputSet() {
            groupingCount++;
        }

        /// <summary>
        /// Unbalanced calls throw instead of letting the count go negative.
        /// </summary>
        public void EndInputSet() {
            if (groupingCount == 0)
                throw new InvalidOperationException("EndInputSet must be matched by a BeginInputSet");
            groupingCount--;
            if (groupingCount == 0)
                this.Iterate();
        }

        /// <summary>
        /// Rebuilds the current integral set from the full history. Without recorded history there
        /// is nothing to rebuild from, so the call throws.
        /// </summary>
        public void UpdateLaplaceState() {
            if (!recordHistory)
                throw new InvalidOperationException("Cannot update laplace state if data has not been recorded");
            UpdateLaplaceIntegralSet(currentLaplaceIntegralSet);
        }

        /// <summary>
        /// Extra passes over the data already collected. Each pass keeps Iterate's own guards, so
        /// nothing happens before Begin, while locked, or with too few samples.
        /// </summary>
        public void PerformIterations(int iterationCount) {
            for (int indexIteration = 0; indexIteration < iterationCount; indexIteration++)
                Iterate();
        }

        /// <summary>
        /// Looks up a source by exact name. It returns null both when nothing matches and when more
        /// than one source has that name, so ambiguous names never map.
        /// </summary>
        private SourceTerm FindSourceByName(string name) {
            SourceTerm result = null;
            for (int iSource = 0; iSource < sourceTerms.Count; iSource++) {
                SourceTerm source = sourceTerms[iSource];
                if (source.Name == name) {
                    // A second match makes the name ambiguous.
                    if (result != null)
                        return null;
                    result = source;
                }
            }
            return result;
        }

        /// <summary>
        /// Pairs sources of the other solver with ours by name. Names missing here are skipped. If
        /// any source of the other solver is unnamed, the whole map is null and pilfering is
        /// refused.
        /// </summary>
        private InputMap IdentifyInputByName(LinDiffDynamicsSolver otherSolver) {
            InputMap result = new InputMap();
            for (int iSource = 0; iSource < otherSolver.sourceTerms.Count; iSource++) {
                SourceTerm otherSource = otherSolver.sourceTerms[iSource];
                string otherName = otherSource.Name;
                // Checked against the other solver only. Unnamed sources of this solver just fail
                // to match.
                if (otherName == null)
                    return null;
                SourceTerm thisSource = FindSourceByName(otherSource.Name);
                if (thisSource != null)
                    result.Identify(thisSource.Handle, otherSource.Handle);
            }
            return result;
        }

        /// <summary>
        /// Converts one of our source indices to the matching source index of the other solver
        /// through the handle map. It returns null when the source has no counterpart.
        /// </summary>
        private int? GetMappedIndexSource(LinDiffDynamicsSolver otherSolver, int indexOur, InputMap map) {
            SourceTerm source = sourceTerms[indexOur];
            HandleLinearTerm theirTerm = map.GetOld(source.Handle);
            if (theirTerm == null)
                return null;
            SourceTerm theirSource = (SourceTerm)otherSolver.terms[theirTerm.Index];
            return theirSource.IndexSource;
        }

        /// <summary>
        /// One entry per source of ours, holding the other solver's source index or null.
        /// </summary>
        private int?[] GetSourceIndexMap(LinDiffDynamicsSolver otherSolver, InputMap map) {
            int?[] result = new int?[sourceTerms.Count];
            for (int indexSource = 0; indexSource < sourceTerms.Count; indexSource++) {
                result[indexSource] = GetMappedIndexSource(otherSolver, indexSource, map);
            }
            return result;
        }

        /// <summary>
        /// Replaces our full history with the other solver's, moving mapped columns into our
        /// layout. Columns of ours with no counterpart stay zero in every row, because ourRow is
        /// reused and those entries are never written.
        /// </summary>
        private void PilferHistory(LinDiffDynamicsSolver otherSolver, InputMap map) {
            int?[] sourceIndexMap = GetSourceIndexMap(otherSolver, map);
            List<int> otherIndices = new List<int>();
            List<int> ourIndices = new List<int>();
            for (int i = 0; i < sourceIndexMap.Length; i++) {
                if (sourceIndexMap[i].HasValue) {
                    otherIndices.Add(sourceIndexMap[i].Value);
                    ourIndices.Add(i);
                }
            }
            int[] otherIndArr = otherIndices.ToArray();
            int[] ourInds = ourIndices.ToArray();
            MultiColumnFullHistory otherHist = otherSolver.fullSourceHistory;
            // Our history is cleared before copying, so nothing recorded here before survives.
            this.fullSourceHistory.Clear();

            double[] otherRow = new double[otherHist.NumColumns];
            // Sized to our source count. Unmapped entries keep the zero they started with.
            double[] ourRow = new double[sourceIndexMap.Length];
            for (int indexDP = 0; indexDP < otherHist.NumDataPoints; indexDP++) {
                double time = otherHist.GetTime(indexDP);
                otherHist.GetRow(indexDP, otherRow);
                for (int oi = 0; oi < otherIndArr.Length; oi++)
                    ourRow[ourInds[oi]] = otherRow[otherIndArr[oi]];
                this.fullSourceHistory.Add(time, ourRow);
            }
        }

		/// <summary>
		/// Copies the accumulated sums and approximate integrals from the other solver, remapping
		/// sources. Sums for unmapped sources are set to zero. A squared sum is only copied when
		/// both of its sources map.
		/// </summary>
		private void PilferExpIntegrators(LinDiffDynamicsSolver otherSolver, InputMap map) {
			int?[] sourceIndexMap = GetSourceIndexMap(otherSolver, map);

			this.nAddedLines = otherSolver.nAddedLines;
			this.sumWeight = otherSolver.sumWeight;
			
			// Remapping inside the integral set uses the same per-source map.
			this.m_approxLaplaceIntegralSet.Pilfer(otherSolver.m_approxLaplaceIntegralSet, sourceIndexMap);

			// Plain integrals: copied when the source maps, zero otherwise.
			for (int indexSource = 0; indexSource < sourceIndexMap.Length; indexSource++) {
				int? otherIndexSource = sourceIndexMap[indexSource];
				if (otherIndexSource != null) {
					int iOS = (int)otherIndexSource;
					sumSourceTerms[indexSource] = otherSolver.sumSourceTerms[iOS];
				}
				else {
					sumSourceTerms[indexSource] = 0;
				}
			}
			// Pairwise sums need both indices mapped. If either is missing, the entry becomes
			// zero.
			for (int indexSource = 0; indexSource < sourceIndexMap.Length; indexSource++) {
				int? otherIndexSource1 = sourceIndexMap[indexSource];
				for (int indexSource2 = 0; indexSource2 < sourceIndexMap.Length; indexSource2++) {
					int? otherIndexSource2 = sourceIndexMap[indexSource2];
					if (otherIndexSource1 != null && otherIndexSource2 != null) {
						int iOS1 = (int)otherIndexSource1;
						int iOS2 = (int)otherIndexSource2;
						sumSqSourceTerms[indexSource, indexSource2] = otherSolver.sumSqSourceTerms[iOS1, iOS2];
					}
					else {
						sumSqSourceTerms[indexSource, indexSource2] = 0;
					}
				}
			}
		}

        /// <summary>
        /// Resynchronises the current, provided-guess and hint sets from the history after it has
        /// been replaced. The sample set is not included.
        /// </summary>
        private void UpdateAllLaplaceStates() {
            UpdateLaplaceIntegralSet(currentLaplaceIntegralSet);
            UpdateLaplaceIntegralSet(providedGuessLaplaceIntegralSet);
            UpdateLaplaceIntegralSet(hintLaplaceIntegralSet);
        }

        private SelectLaplaceIntegralSet ReCreate(SelectLaplaceIntegralSet input) {
            if (input == null)
                return null;
            SelectLaplaceIntegralSet output = new SelectLaplaceIntegralSet(m_approxLaplaceIntegralSet, input.ActiveExpDiag, input.Subscribe);
            return output;
        }

        /// <summary>
        /// Order matters: the timer first, then the history, then the sums and integrators. The
        /// select sets are resynchronised last because they read the history that was just copied.
        /// </summary>
        private void PilferState(LinDiffDynamicsSolver otherSolver, InputMap map) {
			deltaTimer.Set(otherSolver.deltaTimer);
            // History is copied only when both solvers keep one. Otherwise only the sums and
            // integrators carry over.
            if(otherSolver.fullSourceHistory != null && this.fullSourceHistory != null)
                PilferHistory(otherSolver, map);
			PilferExpIntegrators(otherSolver, map);

            UpdateAllLaplaceStates();
        }

        /// <summary>
        /// Takes over another solver's accumulated data, so that a new model can continue on the
        /// same stream. It refuses, returning false with nothing changed, when the approximation
        /// setups differ or the name map cannot be built.
        /// </summary>
        public bool PilferState(LinDiffDynamicsSolver source) {
            // The integral approximations must agree, or copying their state would mix
            // incompatible representations.
            if (!source.m_approxLaplaceIntegralSet.ApproxExpData.Equals(this.m_approxLaplaceIntegralSet.ApproxExpData))
                return false;

            InputMap map = IdentifyInputByName(source);
            if (map == null)
                return false;
			PilferState(source, map);
			return true;
        }

        /// <summary>
        /// Present value of each exponential-convolution state. In modal coordinates it is the
        /// forced response from the exponential sums plus the initial value decayed over the
        /// elapsed time, and the result is mapped back through P. The elapsed time is read as the
        /// identity source's running integral.
        /// </summary>
        private double[] EvaluateCurrentState(ExpSolution expSolution, ILaplaceIntegralSet expIntegralSet) {
            double[,] PInvB = CalculatePInvB(expSolution).Entries;
            int nExpConvolStates = expConvolutionStates.Count;
            int nSources = sourceTerms.Count;
            double[] result = new double[nExpConvolStates];
            for (int indexState = 0; indexState < nExpConvolStates; indexState++) {
                double diag = -1 / expSolution.Diag[indexState];
                double sum2 = 0;
                for (int indexSource = 0; indexSource < nSources; indexSource++) {
                    double factor = PInvB[indexState, indexSource];
                    if (factor != 0) {
                        ITauEvaluator expSum = expIntegralSet.GetExpSum(indexState, indexSource);
                        double itca = expSum.Evaluate(diag);
                        sum2 += factor * itca;
                    }

                }
                // The identity source integrates to total elapsed time t, so the decay factor is
                // exp(−t/tau): t = 10 and tau = 5 give about 0.135.
                double baseSum = this.sumSourceTerms[((IdentityTerm)terms[identity.Index]).IndexSource];
                sum2 += expSolution.InitialValues[indexState] * Math.Exp(-baseSum / diag);

                result[indexState] = sum2;
            }

            // Mapping back: each state is the P-weighted combination of the mode values.
            double[] result2 = new double[nExpConvolStates];
            for (int indexEquation = 0; indexEquation < nExpConvolStates; indexEquation++) {
                double sum = 0;
                for (int i = 0; i < nExpConvolStates; i++) {
                    double factor = expSolution.P.Entries[indexEquation, i];
                    sum += factor * result[i];
                }
                result2[indexEquation] = sum;
            }

            return result2;
        }

        /// <summary>
        /// Current value of one term. Exponential-convolution states come from the state vector and
        /// sources report their last input. Any other term kind throws NotImplementedException.
        /// </summary>
        private double EvaluateTerm(int indexTerm, double[] yVec, SelectLaplaceIntegralSet expIntegralSet) {
            Term term = terms[indexTerm];
            if (term is State) {
                if (term is ExpConvolutionState) {
                    ExpConvolutionState convolState = (ExpConvolutionState)term;
                    double yValue = yVec[convolState.IndexExpConvolution];
                    return yValue;
                }
                else throw new NotImplementedException();
            }
            else if (term is SourceTerm) {
                SourceTerm sourceTerm = (SourceTerm) term;
                // The last input is read from the exponential sum of mode 0 for this source, and
                // that evaluator must be a SelectExpConvolutor.
                SelectExpConvolutor solver = (SelectExpConvolutor)expIntegralSet.GetExpSum(0, sourceTerm.IndexSource);
                return solver.LastInput;
            }
            else throw new NotImplementedException();
        }

        /// <summary>
        /// Evaluates a linear combination of terms at the latest time, using the current parameters
        /// with no linear refit. It returns NaN when those parameters cannot be solved.
        /// </summary>
        public double EvaluateSystem(LinearSystem system) {
            FullEquationSet eqSet = RequestEquationSet(currentGuess);
            ExpSolvedEquationSet expSoltn = ExpSolveEquationSet(eqSet);
            if (expSoltn == null)
                return double.NaN;

            SelectLaplaceIntegralSet useLaplaceIntsets = currentLaplaceIntegralSet;

            // The state values are built with the current integral set, so they reflect the time
            // constants of the last committed solution.
            double[] yVec = EvaluateCurrentState(expSoltn.ExpSolution, useLaplaceIntsets);

            double[] coeffs = system.Coeffs;
            double result = 0;
            for (int indexTerm = 0; indexTerm < coeffs.Length; indexTerm++) {
                double coeff = coeffs[indexTerm];
                if (coeff != 0) {
                    double value = EvaluateTerm(indexTerm, yVec, useLaplaceIntsets);
                    result += coeff * value;
                }
            }
            return result;
        }

        /// <summary>
        /// Shorthand for evaluating the linear system that the handle's Term property gives.
        /// </summary>
        public double EvaluateTerm(HandleLinearTerm hTerm) {
            return EvaluateSystem(hTerm.Term);
        }
    }
}
