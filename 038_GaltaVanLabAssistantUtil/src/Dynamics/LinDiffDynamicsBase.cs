/*
 * Keeps a registry of linear terms for a system of linear differential equations: inputs, a
 * constant identity term, states, and integrals of source terms. Each term gets a column index in
 * the coefficient arrays. Terms are added through AddInput, AllocateState and the AddState
 * overloads. AnalyseDiffEqs then sorts each state into either an integrable state or an
 * exponential-convolution state, and ExpSolveEquationSet must run after it because it casts states
 * to AnalysedState. ExpSolveEquationSet turns integrable states into sums of integral terms and
 * substitutes them into the remaining equations. It then diagonalizes the coupling matrix of the
 * convolution states and returns null when that fails or any eigenvalue is not strictly negative.
 */
using System;
using System.Collections.Generic;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	public class LinDiffDynamicsBase
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(LinDiffDynamicsBase));

		protected readonly ILinearSystemManager LinSysManager;
		/// <summary>
		/// Number of terms allocated so far, and therefore the index the next term receives. Every
		/// AddLinearTerm call is followed by terms.Add, so terms[h.Index] is always the term for
		/// handle h.
		/// </summary>
		protected int nTerms = 0;

		/// <summary>
		/// Created lazily by the Identity getter. The constructor reads the getter, so it already
		/// exists before any input or state is added.
		/// </summary>
		protected HandleLinearTerm identity = null;

		/// <summary>
		/// Zero has no coefficients and expected error 0. Noise and Error are the same instance,
		/// with no coefficients and expected error 1.
		/// </summary>
		public readonly LinearSystem Zero;
		public readonly LinearSystem Error;
		public readonly LinearSystem Noise;

		/// <summary>
		/// Indexed by handle index. AnalyseDiffEqs replaces State entries with their analysed
		/// subclasses in place.
		/// </summary>
		protected List<Term> terms = new List<Term>();
		protected List<InputTerm> inputTerms = new List<InputTerm>();
		/// <summary>
		/// Inputs, the identity term and integral terms, in the order they were added. Each entry's
		/// IndexSource is its position in this list.
		/// </summary>
		protected List<SourceTerm> sourceTerms = new List<SourceTerm>();
		protected List<State> states = new List<State>();
		/// <summary>
		/// Filled by AnalyseDiffEqs, which must run before ExpSolveEquationSet reads these two
		/// lists.
		/// </summary>
		protected List<IntegrableState> integrableStates = new List<IntegrableState>();
		protected List<ExpConvolutionState> expConvolutionStates = new List<ExpConvolutionState>();

		/// <summary>
		/// Used only for the eigen-decomposition in ExpSolveEquationSet.
		/// </summary>
		private NetMatrixUtilities matrixUtilities = new NetMatrixUtilities();



		public LinDiffDynamicsBase()
		{
			// The manager has to exist before the LinearSystem instances below are created, since
			// each of them is handed this manager.
			LinSysManager = new LinearSystemManager(this);

			Zero = LinearSystem.Create(new double[0], 0, LinSysManager);
			Noise = Error = LinearSystem.Create(new double[0], 1, LinSysManager);
			// Reading the property forces creation of the identity term. The local variable itself
			// is never used.
			HandleLinearTerm idHandle = Identity;

		}

		/// <summary>
		/// Reserves the next column and builds a unit equation with a 1 in it. For example, the
		/// third term gets index 2 and coefficients [0,0,1]. Arrays built for earlier terms stay
		/// shorter, which is why the coefficient checks below treat an index past the end as zero.
		/// </summary>
		private HandleLinearTerm AddLinearTerm(string name)
		{
			int jTerm = nTerms++;
			double[] coeffs = new double[nTerms];
			coeffs[jTerm] = 1;
			LinearSystem myTermEq = LinearSystem.Create(coeffs, 0, LinSysManager);
			return new HandleLinearTerm(jTerm, myTermEq, name);
		}

		/// <summary>
		/// Registers the input in the term list, the input list and the source list. Its source
		/// index is its position in sourceTerms.
		/// </summary>
		public HandleLinearTerm AddInput(string name)
		{
			HandleLinearTerm handle = AddLinearTerm(name);
			InputTerm input = new InputTerm(handle, sourceTerms.Count);
			terms.Add(input);
			inputTerms.Add(input);
			sourceTerms.Add(input);

			return handle;
		}

		public HandleLinearTerm AddInput()
		{
			// The default name uses the count of inputs before this one is added, giving "Input0",
			// "Input1" and so on.
			return AddInput("Input" + inputTerms.Count);
		}


		/// <summary>
		/// The InputIntegralTerm constructor links itself back into source.IntegratedTerm. Both
		/// callers check IntegratedTerm first, so each source gets at most one integral. The
		/// integral is itself a source term and could be integrated again.
		/// </summary>
		protected InputIntegralTerm AddIntegral(SourceTerm source)
		{
			HandleLinearTerm handle = AddLinearTerm("int" + source.Name);
			int indexSource = sourceTerms.Count;
			InputIntegralTerm integral = new InputIntegralTerm(source, handle, indexSource);
			terms.Add(integral);
			sourceTerms.Add(integral);


			return integral;
		}

		public HandleLinearTerm Identity
		{
			get
			{
				if (identity == null)
				{
					identity = AddLinearTerm("Identity");
					IdentityTerm id = new IdentityTerm(identity, sourceTerms.Count);
					terms.Add(id);
					sourceTerms.Add(id);
				}
				return identity;
			}
		}

		/// <summary>
		/// Reserves a state column with no equation or initial value yet. An AddState overload that
		/// takes a HandleLinearTerm supplies them later.
		/// </summary>
		public HandleLinearTerm AllocateState(string name)
		{
			HandleLinearTerm handle = AddLinearTerm(name);
			int index = states.Count;
			State state = new State(handle, null, null, index);
			terms.Add(state);
			states.Add(state);
			return handle;
		}

		public HandleLinearTerm AllocateState()
		{
			return AllocateState("State" + states.Count);
		}


		/// <summary>
		/// The other handle-returning AddState overloads funnel into this one after wrapping their
		/// provider or turning a constant into a function. The state index equals the state's
		/// position in states.
		/// </summary>
		public HandleLinearTerm AddState(string name, EquationProvider stateDotEquationProvider, MultiParameterFunction initialValueProvider)
		{
			HandleLinearTerm handle = AddLinearTerm(name);
			int index = states.Count;
			State state = new State(handle, stateDotEquationProvider, initialValueProvider, index);
			terms.Add(state);
			states.Add(state);
			return handle;
		}

		public HandleLinearTerm AddState(string name, EquationProvider stateDotEquationProvider, double initialValue)
		{
			// Turns the constant into a function through ConstantFunction.FromValue, so a 0
			// initial value can later be recognised by IsConstantZero.
			return AddState(name, stateDotEquationProvider, ConstantFunction.FromValue(initialValue));
		}

		public HandleLinearTerm AddState(EquationProvider stateDotEquationProvider, MultiParameterFunction initialValueProvider)
		{
			return AddState("State" + states.Count, stateDotEquationProvider, initialValueProvider);
		}

		public HandleLinearTerm AddState(EquationProvider stateDotEquationProvider, double initialValue)
		{
			return AddState(stateDotEquationProvider, ConstantFunction.FromValue(initialValue));
		}

		public HandleLinearTerm AddState(string name, SingleEquationProvider singleStateDotEquationProvider, MultiParameterFunction initialValueProvider)
		{
			// The wrapper adapts a single-equation provider to the array-returning
			// EquationProvider form.
			SingleEquationProviderWrapper wrapper = new SingleEquationProviderWrapper(singleStateDotEquationProvider);
			return AddState(name, wrapper.Handler, initialValueProvider);
		}

		public HandleLinearTerm AddState(string name, SingleEquationProvider singleStateDotEquationProvider, double initialValue)
		{
			return AddState(name, singleStateDotEquationProvider, ConstantFunction.FromValue(initialValue));
		}

		public HandleLinearTerm AddState(SingleEquationProvider singleStateDotEquationProvider, MultiParameterFunction initialValueProvider)
		{
			SingleEquationProviderWrapper wrapper = new SingleEquationProviderWrapper(singleStateDotEquationProvider);
			return AddState(wrapper.Handler, initialValueProvider);
		}

		public HandleLinearTerm AddState(SingleEquationProvider singleStateDotEquationProvider, double initialValue)
		{
			return AddState(singleStateDotEquationProvider, ConstantFunction.FromValue(initialValue));
		}

		public HandleLinearTerm AddState(string name, LinearSystemProvider singleStateDotLinSysProvider, MultiParameterFunction initialValueProvider)
		{
			// This adapts in two steps: a LinearSystemProvider is wrapped into a
			// SingleEquationProvider here, and the matching overload then wraps that into an
			// EquationProvider.
			LinearSystemProviderWrapper wrapper = new LinearSystemProviderWrapper(singleStateDotLinSysProvider);
			return AddState(name, wrapper.Handler, initialValueProvider);
		}

		public HandleLinearTerm AddState(string name, LinearSystemProvider singleStateDotLinSysProvider, double initialValue)
		{
			return AddState(name, singleStateDotLinSysProvider, ConstantFunction.FromValue(initialValue));
		}

		public HandleLinearTerm AddState(LinearSystemProvider singleStateDotLinSysProvider, MultiParameterFunction initialValueProvider)
		{
			LinearSystemProviderWrapper wrapper = new LinearSystemProviderWrapper(singleStateDotLinSysProvider);
			return AddState(wrapper.Handler, initialValueProvider);
		}

		public HandleLinearTerm AddState(LinearSystemProvider singleStateDotLinSysProvider, double initialValue)
		{
			return AddState(singleStateDotLinSysProvider, ConstantFunction.FromValue(initialValue));
		}



		/// <summary>
		/// Completes a state reserved by AllocateState. It throws if the handle's term is not a
		/// State, for example an input, or if the state already has an equation provider.
		/// </summary>
		public void AddState(HandleLinearTerm hState, EquationProvider stateDotEquationProvider, MultiParameterFunction initialValueProvider)
		{
			if (stateDotEquationProvider == null)
				throw new ArgumentException("stateDotEquationProvider must not be null", "stateDotEquationProvider");

			State state = terms[hState.Index] as State;
			if (state == null)
				throw new ArgumentException("Given state has not been added");

			if (state.EquationProvider != null)
				throw new ArgumentException("State has already been added");

			state.Set(stateDotEquationProvider, initialValueProvider);
		}

		public void AddState(HandleLinearTerm hState, EquationProvider stateDotEquationProvider, double initialValue)
		{
			AddState(hState, stateDotEquationProvider, ConstantFunction.FromValue(initialValue));
		}

		public void AddState(HandleLinearTerm hState, SingleEquationProvider singleStateDotEquationProvider, MultiParameterFunction initialValueProvider)
		{
			SingleEquationProviderWrapper wrapper = new SingleEquationProviderWrapper(singleStateDotEquationProvider);
			AddState(hState, wrapper.Handler, initialValueProvider);
		}

		public void AddState(HandleLinearTerm hState, SingleEquationProvider singleStateDotEquationProvider, double initialValue)
		{
			AddState(hState, singleStateDotEquationProvider, ConstantFunction.FromValue(initialValue));
		}

		public void AddState(HandleLinearTerm hState, LinearSystemProvider singleStateDotLinSysProvider, MultiParameterFunction initialValueProvider)
		{
			LinearSystemProviderWrapper wrapper = new LinearSystemProviderWrapper(singleStateDotLinSysProvider);
			AddState(hState, wrapper.Handler, initialValueProvider);
		}

		public void AddState(HandleLinearTerm hState, LinearSystemProvider singleStateDotLinSysProvider, double initialValue)
		{
			AddState(hState, singleStateDotLinSysProvider, ConstantFunction.FromValue(initialValue));
		}


		/// <summary>
		/// Array.Clone copies only the array, so the returned array shares its LinearEquation
		/// objects with the original.
		/// </summary>
		protected LinearEquation[] CloneEqSet(LinearEquation[] eqSet)
		{
			return (LinearEquation[])eqSet.Clone();
		}

		/// <summary>
		/// An index past the end of the array counts as zero, because arrays created before a term
		/// existed have no slot for it.
		/// </summary>
		protected bool IsCoeffZero(double[] coeffs, int indexCoeff)
		{
			if (indexCoeff >= coeffs.Length)
				return true;
			return coeffs[indexCoeff] == 0.0;
		}

		protected bool IsCoeffZero(LinearEquation equation, int indexCoeff)
		{
			double[] coeffs = equation.System.Coeffs;
			if (indexCoeff >= coeffs.Length)
				return true;

			return coeffs[indexCoeff] == 0.0;
		}

		/// <summary>
		/// stateDiffEquations[i] must hold the equations for states[i]. A state is integrable when
		/// one of its equations has a zero coefficient on the state itself. The first such equation
		/// is the one taken as solved.
		/// </summary>
		protected void AnalyseDiffEqs(LinearEquation[][] stateDiffEquations)
		{
			for (int i = 0; i < states.Count; i++)
			{
				State state = states[i];
				AnalysedState ret;

				LinearEquation[] eqs = stateDiffEquations[i];

				int? indexSolvedEquation = null;
				for (int iEq = 0; iEq < eqs.Length; iEq++)
				{
					LinearEquation eq = eqs[iEq];
					// The right-hand side does not depend on this state, so it can be found by
					// integrating the sources.
					if (IsCoeffZero(eq, state.Handle.Index))
					{
						indexSolvedEquation = iEq;
						break;
					}
				}

				if (indexSolvedEquation != null)
				{
					IntegrableState integralState = new IntegrableState(state, indexSolvedEquation.Value);
					ret = integralState;
					integrableStates.Add(integralState);

					// Every input and the identity term gets an integral term here, in advance.
					// The identity's integral is needed to integrate a constant part of a
					// derivative.
					List<SourceTerm> inputList = new List<SourceTerm>();
					inputList.AddRange(inputTerms.ToArray());
					// The cast relies on the identity term created in the constructor.
					inputList.Add(((IdentityTerm)terms[identity.Index]));
					for (int iInput = 0; iInput < inputList.Count; iInput++)
					{
						SourceTerm input = inputList[iInput];
						if (input.IntegratedTerm == null)
						{
							AddIntegral(input);
						}
					}
				}
				else
				{
					// A state with no integrable equation uses its first equation, index 0, and
					// takes the next free convolution index.
					int indexExpConvolutionInit = 0;
					int indexExpConvolution = expConvolutionStates.Count;
					ExpConvolutionState expConvolutionState = new ExpConvolutionState(state, indexExpConvolutionInit, indexExpConvolution);
					ret = expConvolutionState;
					expConvolutionStates.Add(expConvolutionState);
				}

				// This replaces the plain State in both lists so later code can cast it to
				// AnalysedState. Running this method twice would append the same states to the
				// integrable and convolution lists again.
				states[i] = ret;
				terms[state.Handle.Index] = ret;
			}
		}

		/// <summary>
		/// Replaces every integrable state appearing in eq with its solution. The state's column is
		/// zeroed and factor times the solution's coefficients are added in. Errors combine in
		/// quadrature: with an original error of 0.3 and a factor of 2 on a solution with error
		/// 0.1, the result is sqrt(0.09+0.04), about 0.36. The factors are read from the original
		/// coefficients.
		/// </summary>
		private LinearEquation SubstituteIntegralSolutions(LinearEquation eq, LinearEquation[] integralSolutions)
		{
			double retVal = eq.Value;
			double[] inputCoeffs = eq.System.Coeffs;
			double errSq = eq.System.ExpectedError * eq.System.ExpectedError;
			// The array is sized to the current term count, so it also has room for integral terms
			// added after eq was built.
			double[] coeffs = new double[terms.Count];
			Array.Copy(inputCoeffs, coeffs, inputCoeffs.Length);


			for (int i = 0; i < integrableStates.Count; i++)
			{
				IntegrableState state = integrableStates[i];
				int indexTerm = state.Handle.Index;
				if (indexTerm < inputCoeffs.Length)
				{
					double factor = inputCoeffs[indexTerm];
					if (factor != 0.0)
					{
						coeffs[state.Handle.Index] = 0.0;
						LinearEquation integrableSolution = integralSolutions[i];
						double[] integrableSolutionCoeffs = integrableSolution.System.Coeffs;
						for (int iCoeff = 0; iCoeff < integrableSolutionCoeffs.Length; iCoeff++)
						{
							coeffs[iCoeff] += factor * integrableSolutionCoeffs[iCoeff];
						}
						double uncorrErr = factor * integrableSolution.System.ExpectedError;
						errSq += uncorrErr * uncorrErr;
						retVal += factor * integrableSolution.Value;
					}
				}
			}

			LinearSystem retSys = LinearSystem.Create(coeffs, (float)Math.Sqrt(errSq), this.LinSysManager);
			return new LinearEquation(retSys, retVal);
		}

		private LinearEquation[] SubstituteIntegralSolutions(LinearEquation[] eqVec, LinearEquation[] integralSolutions)
		{
			LinearEquation[] retVal = new LinearEquation[eqVec.Length];
			for (int i = 0; i < eqVec.Length; i++)
			{
				LinearEquation eq = eqVec[i];
				retVal[i] = SubstituteIntegralSolutions(eq, integralSolutions);

			}
			return retVal;
		}


		/// <summary>
		/// The total number of differential equations over all states.
		/// </summary>
		private int CountNumDiffEquations(FullEquationSet eqSet)
		{
			int nEqs = 0;
			for (int i = 0; i < eqSet.StateDiffEquations.Length; i++)
			{
				nEqs += eqSet.StateDiffEquations[i].Length;
			}
			return nEqs;
		}

		internal ExpSolvedEquationSet ExpSolveEquationSet(FullEquationSet eqSet)
		{
			int nAllDiffEqs = CountNumDiffEquations(eqSet);
			// Each state keeps one solved equation, and every other equation becomes a redundant
			// one. For example, 2 error equations plus states with 3 and 1 equations give 2 + 4 -
			// 2 = 4 slots. Each state needs at least one equation.
			LinearEquation[] allRedundantEquations = new LinearEquation[eqSet.ErrorEquations.Length + nAllDiffEqs - states.Count];

			Array.Copy(eqSet.ErrorEquations, allRedundantEquations, eqSet.ErrorEquations.Length);
			int iRedundant = eqSet.ErrorEquations.Length;

			for (int iState = 0; iState < states.Count; iState++)
			{
				AnalysedState state = (AnalysedState)states[iState];
				LinearEquation[] stateEqs = eqSet.StateDiffEquations[iState];
				int indexSolved = state.IndexSolvedEquation;
				LinearEquation nSolved = stateEqs[indexSolved];
				for (int iEq = 0; iEq < stateEqs.Length - 1; iEq++)
				{
					// This skips the solved equation. With indexSolved = 1 and three equations,
					// iEq 0 and 1 map to equations 0 and 2.
					int jEqs = iEq >= indexSolved ? iEq + 1 : iEq;
					LinearEquation nEqs = stateEqs[jEqs];
					// The difference between an extra equation and the solved one should be zero,
					// so it is kept as a residual.
					LinearSystem diffSys = nEqs.System - nSolved.System;
					LinearEquation diffEq = new LinearEquation(diffSys, nEqs.Value - nSolved.Value);
					allRedundantEquations[iRedundant++] = diffEq;
				}
			}

			// Solutions are built in list order, and only earlier solutions are substituted into
			// later ones. A dependence on a later integrable state is therefore not resolved at
			// this point.
			LinearEquation[] integralSolutions = new LinearEquation[integrableStates.Count];
			for (int iIntState = 0; iIntState < integrableStates.Count; iIntState++)
			{
				IntegrableState state = integrableStates[iIntState];
				int iSolvedEq = state.IndexSolvedEquation;
				LinearEquation solvedEq = eqSet.StateDiffEquations[state.IndexState][iSolvedEq];
				double[] inputCoeffs = solvedEq.System.Coeffs;

				double[] intSolutionCoeffs = new double[terms.Count];

				Array.Copy(inputCoeffs, intSolutionCoeffs, inputCoeffs.Length);
				for (int intState2 = 0; intState2 < iIntState; intState2++)
				{
					IntegrableState state2 = integrableStates[intState2];
					LinearEquation eq2 = integralSolutions[intState2];
					double factor = intSolutionCoeffs[state2.Handle.Index];
					if (factor != 0.0)
					{
						intSolutionCoeffs[state2.Handle.Index] = 0.0;
						double[] eq2Coeffs = eq2.System.Coeffs;
						for (int intState3 = 0; intState3 < eq2Coeffs.Length; intState3++)
						{
							intSolutionCoeffs[intState3] += factor * eq2Coeffs[intState3];
						}
					}
				}
				// The solved equation must still not depend on its own state after substitution.
				// Otherwise the integrable classification fails.
				if (!IsCoeffZero(intSolutionCoeffs, state.Handle.Index))
				{
					throw new CalculationFailedException("State turned out not to be 'integrable' after all");
				}
				// Moves each source coefficient into the column of that source's integral. For
				// example, x' = a*u + b*1 becomes x = a*int(u) + b*int(1). Only source-term
				// columns carry over into the solution.
				double[] tmpIntSolutionCoeffs = new double[terms.Count];
				// sourceTerms can grow inside this loop. Newly added integral terms lie past the
				// end of intSolutionCoeffs, so they read as factor 0.
				for (int iTicks = 0; iTicks < sourceTerms.Count; iTicks++)
				{
					SourceTerm sourceTerm = sourceTerms[iTicks];
					int indexCoeff = sourceTerm.Handle.Index;
					double factor = indexCoeff < intSolutionCoeffs.Length ? intSolutionCoeffs[indexCoeff] : 0.0;

					if (factor != 0.0)
					{
						InputIntegralTerm integralSourceTerm = sourceTerm.IntegratedTerm;
						if (integralSourceTerm == null)
						{
							integralSourceTerm = AddIntegral(sourceTerm);
							// AddIntegral added a column, so the temporary array is grown to keep
							// the new index in range.
							Array.Resize(ref tmpIntSolutionCoeffs, terms.Count);
						}
						tmpIntSolutionCoeffs[integralSourceTerm.Handle.Index] = factor;
					}
				}
				LinearSystem intSolSys = LinearSystem.Create(tmpIntSolutionCoeffs, solvedEq.System.ExpectedError, LinSysManager);
				// The solution keeps the solved equation's expected error and has value 0.
				LinearEquation solution = new LinearEquation(intSolSys, 0);
				integralSolutions[iIntState] = solution;
			}

			// The redundant equations, rewritten without integrable states, become the error
			// equations of the result.
			LinearEquation[] diagEqVec = SubstituteIntegralSolutions(allRedundantEquations, integralSolutions);

			int nExpConvolutionStates = expConvolutionStates.Count;
			LinearEquation[] expConvolutionEquations = new LinearEquation[nExpConvolutionStates];
			// matrix[i, j] is the coefficient of convolution state j in the substituted equation
			// of convolution state i. After substitution the coefficient arrays span every term
			// present at that time, so state indices are in range.
			double[,] matrix = new double[nExpConvolutionStates, nExpConvolutionStates];
			foreach (ExpConvolutionState eqInfo in expConvolutionStates)
			{
				int indexExpConvolution = eqInfo.IndexExpConvolution;
				int indexState = eqInfo.IndexState;
				LinearEquation eq = eqSet.StateDiffEquations[indexState][eqInfo.IndexSolvedEquation];
				LinearEquation eq2 = SubstituteIntegralSolutions(eq, integralSolutions);
				expConvolutionEquations[indexExpConvolution] = eq2;
				double[] coeffs = eq2.System.Coeffs;

				foreach (ExpConvolutionState eqInfo2 in expConvolutionStates)
				{
					int indexExpConvolution2 = eqInfo2.IndexExpConvolution;
					int indexState2 = eqInfo2.Handle.Index;
					double coeff = coeffs[indexState2];
					matrix[indexExpConvolution, indexExpConvolution2] = coeff;
				}
			}

			double[,] P = new double[nExpConvolutionStates, nExpConvolutionStates];
			double[,] PInv = new double[nExpConvolutionStates, nExpConvolutionStates];
			double[] diag = new double[nExpConvolutionStates];

			// The decomposition fills PInv, diag and P from matrix, in that argument order. A
			// failed decomposition gives null rather than an exception.
			if (!matrixUtilities.Diagonalize(matrix, PInv, diag, P))
			{
				return null;
			}
			for (int i = 0; i < nExpConvolutionStates; i++)
			{
				double x = diag[i];
				// Every eigenvalue must be strictly negative. Zero, positive or NaN values make
				// the whole solve return null.
				if (x >= 0 || Double.IsNaN(x))
				{
					return null;
				}
			}

			// This sorts the eigenvalues in ascending order, so the most negative comes first:
			// [-1, -3] becomes [-3, -1]. Swapping columns of P together with rows of PInv keeps
			// each eigenvector paired with its eigenvalue.
			for (int i = 0; i < nExpConvolutionStates; i++)
			{
				for (int j = i + 1; j < nExpConvolutionStates; j++)
				{
					if (diag[i] > diag[j])
					{
						double x = diag[i];
						diag[i] = diag[j];
						diag[j] = x;
						for (int k = 0; k < nExpConvolutionStates; k++)
						{
							double tmp1 = P[k, i];
							P[k, i] = P[k, j];
							P[k, j] = tmp1;

							double tmp2 = PInv[i, k];
							PInv[i, k] = PInv[j, k];
							PInv[j, k] = tmp2;
						}
					}
				}
			}

			// Initial values are moved into the eigenbasis by multiplying with PInv.
			double[] expInitialValues = new double[nExpConvolutionStates];
			for (int i = 0; i < nExpConvolutionStates; i++)
			{
				double val = 0;
				for (int j = 0; j < nExpConvolutionStates; j++)
				{
					ExpConvolutionState expState = expConvolutionStates[j];

					val += PInv[i, j] * eqSet.StateInitialValues[expState.IndexExpConvolution];
				}
				expInitialValues[i] = val;
			}

			int sourceCount = sourceTerms.Count;
			// Rows are convolution states and columns are source terms in sourceTerms order,
			// integral terms included. Coefficients missing from shorter arrays stay 0.
			double[,] mB = new double[nExpConvolutionStates, sourceCount];
			for (int i = 0; i < sourceCount; i++)
			{
				int indexSrc = sourceTerms[i].Handle.Index;
				for (int j = 0; j < nExpConvolutionStates; j++)
				{
					LinearEquation eq = expConvolutionEquations[j];
					double[] coeffs = eq.System.Coeffs;
					if (indexSrc < coeffs.Length)
					{
						mB[j, i] = coeffs[indexSrc];
					}
				}

			}

			SimpleSparseMatrix B = new SimpleSparseMatrix(mB);
			SimpleSparseMatrix P2 = new SimpleSparseMatrix(P);
			SimpleSparseMatrix PInv2 = new SimpleSparseMatrix(PInv);

			ExpSolution expSolution = new ExpSolution(expConvolutionEquations, B, expInitialValues, P2, diag, PInv2);
			return new ExpSolvedEquationSet(diagEqVec, expSolution);
		}


		/// <summary>
		/// Lets LinearSystem instances reach the owner's identity term, creating it if needed. It
		/// hands out plain coefficient arrays.
		/// </summary>
		private class LinearSystemManager : ILinearSystemManager
		{
			private LinDiffDynamicsBase owner;

			internal LinearSystemManager(LinDiffDynamicsBase owner)
			{
				this.owner = owner;
			}

			public HandleLinearTerm Identity
			{
				get
				{
					return owner.Identity;
				}
			}

			public double[] AllocateCoeffArray(int length)
			{
				return new double[length];
			}

			public double[] Differentiate(double[] coeffArray)
			{
				// This model has no derivative terms, so any request to differentiate throws.
				throw new InvalidOperationException("LinDiffDynamicsBase doesn't support differentiation");
			}
		}

		protected class Term
		{
			internal readonly string Name;
			internal readonly HandleLinearTerm Handle;

			internal Term(HandleLinearTerm handle)
			{
				Handle = handle;
				Name = handle.Name;
			}
		}

		/// <summary>
		/// IntegratedTerm stays null until AddIntegral links an integral to this source.
		/// </summary>
		protected class SourceTerm : Term
		{
			internal readonly int IndexSource;
			internal InputIntegralTerm IntegratedTerm;
			internal SourceTerm(HandleLinearTerm handle, int indexSource)
				: base(handle)
			{
				IndexSource = indexSource;
			}
		}

		protected class InputTerm : SourceTerm
		{
			internal InputIntegralTerm integralTerm;
			internal InputTerm(HandleLinearTerm handle, int indexSource)
				: base(handle, indexSource)
			{
			}
		}

		/// <summary>
		/// IntegralSource is the term this one integrates. The constructor also sets that source's
		/// IntegratedTerm, which is how the rest of the code finds existing integrals.
		/// </summary>
		protected class InputIntegralTerm : SourceTerm
		{
			internal readonly SourceTerm IntegralSource;

			internal InputIntegralTerm(SourceTerm integralSource, HandleLinearTerm handle, int indexSource)
				: base(handle, indexSource)
			{
				IntegralSource = integralSource;
				integralSource.IntegratedTerm = this;
			}
		}

		/// <summary>
		/// Marks the constant column that stands for 1, so constant parts of equations integrate
		/// like any other source.
		/// </summary>
		protected class IdentityTerm : SourceTerm
		{
			internal IdentityTerm(HandleLinearTerm handle, int indexSource)
				: base(handle, indexSource)
			{
			}
		}


		/// <summary>
		/// The equation and initial-value providers are null for a state reserved by AllocateState
		/// until Set fills them.
		/// </summary>
		protected class State : Term
		{
			internal EquationProvider m_equationProvider;
			internal MultiParameterFunction m_initialValueProvider;
			internal readonly int IndexState;

			internal State(HandleLinearTerm handle, EquationProvider equationProvider, MultiParameterFunction initialValueProvider
				, int indexState)
				: base(handle)
			{
				m_equationProvider = equationProvider;
				m_initialValueProvider = initialValueProvider;
				IndexState = indexState;

			}

			internal EquationProvider EquationProvider
			{
				get
				{
					return m_equationProvider;
				}
			}

			internal MultiParameterFunction InitialValueProvider
			{
				get
				{
					return m_initialValueProvider;
				}
			}

			/// <summary>
			/// This can be called only once. A second call throws because the provider is already
			/// set.
			/// </summary>
			internal void Set(EquationProvider equationProvider, MultiParameterFunction initialValueProvider)
			{
				if (m_equationProvider != null)
					throw new ArgumentException("State has already been initialized");

				m_equationProvider = equationProvider;
				m_initialValueProvider = initialValueProvider;
			}
		}


		/// <summary>
		/// Copies the state's handle, providers and index, and records which of its equations was
		/// taken as solved.
		/// </summary>
		protected class AnalysedState : State
		{
			internal readonly int IndexSolvedEquation;

			internal AnalysedState(State state, int indexSolvedEquation)
				: base(state.Handle, state.EquationProvider, state.InitialValueProvider, state.IndexState)
			{
				IndexSolvedEquation = indexSolvedEquation;
			}
		}

		protected class ExpConvolutionState : AnalysedState
		{
			/// <summary>
			/// The position in expConvolutionStates, and the row and column of this state in the
			/// coupling matrix.
			/// </summary>
			internal readonly int IndexExpConvolution;

			internal ExpConvolutionState(State state, int indexSolvedEquation, int indexExpConvolution)
				: base(state, indexSolvedEquation)
			{
				IndexExpConvolution = indexExpConvolution;
			}
		}

		protected class IntegrableState : AnalysedState
		{

			internal IntegrableState(State state, int indexIntegrableEquation)
				: base(state, indexIntegrableEquation)
			{
			}
		}

		/// <summary>
		/// ErrorEquations, StateDiffEquations and StateInitialValues make up one full evaluation of
		/// the model's equations. The operators work element by element on all three parts.
		/// </summary>
		internal class FullEquationSet
		{
			internal readonly LinearEquation[] ErrorEquations;
			internal readonly LinearEquation[][] StateDiffEquations;
			internal double[] StateInitialValues;

			internal FullEquationSet(LinearEquation[] errorEquations, LinearEquation[][] stateDiffEquations, double[] stateInitialValues)
			{
				ErrorEquations = errorEquations;
				StateDiffEquations = stateDiffEquations;
				StateInitialValues = stateInitialValues;
			}

			/// <summary>
			/// Scales every equation and initial value. Unlike + and -, this does not check any
			/// lengths.
			/// </summary>
			public static FullEquationSet operator *(double op1, FullEquationSet op2)
			{
				LinearEquation[] errorEquations = new LinearEquation[op2.ErrorEquations.Length];
				for (int i = 0; i < errorEquations.Length; i++)
				{
					errorEquations[i] = op1 * op2.ErrorEquations[i];
				}

				LinearEquation[][] stateDiffEquations = new LinearEquation[op2.StateDiffEquations.Length][];
				for (int i = 0; i < stateDiffEquations.Length; i++)
				{
					LinearEquation[] srcEqs = op2.StateDiffEquations[i];
					LinearEquation[] eqs = new LinearEquation[srcEqs.Length];
					for (int j = 0; j < eqs.Length; j++)
					{
						eqs[j] = op1 * srcEqs[j];
					}
					stateDiffEquations[i] = eqs;
				}

				double[] newInitialValues = new double[op2.StateInitialValues.Length];
				for (int i = 0; i < newInitialValues.Length; i++)
				{
					newInitialValues[i] = op1 * op2.StateInitialValues[i];
				}
				return new FullEquationSet(errorEquations, stateDiffEquations, newInitialValues);
			}

			/// <summary>
			/// Throws ArgumentException when the number of error equations, states, initial values
			/// or equations per state differs.
			/// </summary>
			public static FullEquationSet operator +(FullEquationSet op1, FullEquationSet op2)
			{
				if (op1.ErrorEquations.Length != op2.ErrorEquations.Length
					|| op1.StateDiffEquations.Length != op2.StateDiffEquations.Length
					|| op1.StateInitialValues.Length != op2.StateInitialValues.Length)
					throw new ArgumentException("Length mismatch");

				LinearEquation[] errorEquations = new LinearEquation[op1.ErrorEquations.Length];
				for (int i = 0; i < errorEquations.Length; i++)
				{
					errorEquations[i] = op1.ErrorEquations[i] + op2.ErrorEquations[i];
				}

				LinearEquation[][] stateDiffEquations = new LinearEquation[op1.StateDiffEquations.Length][];
				for (int i = 0; i < stateDiffEquations.Length; i++)
				{
					LinearEquation[] srcEqs1 = op1.StateDiffEquations[i];
					LinearEquation[] srcEqs2 = op2.StateDiffEquations[i];
					if (srcEqs1.Length != srcEqs2.Length)
						throw new ArgumentException("Length mismatch");

					LinearEquation[] eqs = new LinearEquation[srcEqs1.Length];
					for (int j = 0; j < eqs.Length; j++)
					{
						eqs[j] = srcEqs1[j] + srcEqs2[j];
					}
					stateDiffEquations[i] = eqs;
				}

				double[] newInitialValues = new double[op1.StateInitialValues.Length];
				for (int i = 0; i < newInitialValues.Length; i++)
				{
					newInitialValues[i] = op1.StateInitialValues[i] + op2.StateInitialValues[i];
				}
				return new FullEquationSet(errorEquations, stateDiffEquations, newInitialValues);
			}

			public static FullEquationSet operator -(FullEquationSet op1, FullEquationSet op2)
			{
				if (op1.ErrorEquations.Length != op2.ErrorEquations.Length
					|| op1.StateDiffEquations.Length != op2.StateDiffEquations.Length
					|| op1.StateInitialValues.Length != op2.StateInitialValues.Length)
					throw new ArgumentException("Length mismatch");

				LinearEquation[] errorEquations = new LinearEquation[op1.ErrorEquations.Length];
				for (int i = 0; i < errorEquations.Length; i++)
				{
					errorEquations[i] = op1.ErrorEquations[i] - op2.ErrorEquations[i];
				}

				LinearEquation[][] stateDiffEquations = new LinearEquation[op1.StateDiffEquations.Length][];
				for (int i = 0; i < stateDiffEquations.Length; i++)
				{
					LinearEquation[] srcEqs1 = op1.StateDiffEquations[i];
					LinearEquation[] srcEqs2 = op2.StateDiffEquations[i];
					if (srcEqs1.Length != srcEqs2.Length)
						throw new ArgumentException("Length mismatch");

					LinearEquation[] eqs = new LinearEquation[srcEqs1.Length];
					for (int j = 0; j < eqs.Length; j++)
					{
						eqs[j] = srcEqs1[j] - srcEqs2[j];
					}
					stateDiffEquations[i] = eqs;
				}

				double[] newInitialValues = new double[op1.StateInitialValues.Length];
				for (int i = 0; i < newInitialValues.Length; i++)
				{
					newInitialValues[i] = op1.StateInitialValues[i] - op2.StateInitialValues[i];
				}
				return new FullEquationSet(errorEquations, stateDiffEquations, newInitialValues);
			}
		}

		/// <summary>
		/// Holds what ExpSolveEquationSet produced for the convolution states. P and PInv come from
		/// the sorted eigen-decomposition and Diag holds the matching negative eigenvalues. B maps
		/// source terms to convolution states, and InitialValues are the initial values in the
		/// eigenbasis.
		/// </summary>
		internal class ExpSolution
		{
			internal readonly LinearEquation[] ExpDiffEquations;
			internal readonly SimpleSparseMatrix B;
			internal readonly double[] InitialValues;
			internal readonly SimpleSparseMatrix P;
			internal readonly double[] Diag;
			internal readonly SimpleSparseMatrix PInv;

			internal ExpSolution(LinearEquation[] expDiffEquations, SimpleSparseMatrix b,
				double[] initialValues, SimpleSparseMatrix p, double[] diag, SimpleSparseMatrix pInv)
			{
				ExpDiffEquations = expDiffEquations;
				InitialValues = initialValues;
				B = b;
				P = p;
				Diag = diag;
				PInv = pInv;
			}
		}

		internal class ExpSolvedEquationSet
		{
			/// <summary>
			/// The redundant equations after substitution of the integrable-state solutions.
			/// </summary>
			internal readonly LinearEquation[] ErrorEquations;
			internal readonly ExpSolution ExpSolution;

			internal ExpSolvedEquationSet(LinearEquation[] errEquations, ExpSolution expSolution)
			{
				ErrorEquations = errEquations;
				this.ExpSolution = expSolution;
			}
		}

		private class SingleEquationProviderWrapper
		{
			private SingleEquationProvider m_equationSetProvider;
			/// <summary>
			/// A single array is reused for every call, so each call overwrites the contents of the
			/// array returned by the previous call.
			/// </summary>
			LinearEquation[] retVal = new LinearEquation[1];

			internal SingleEquationProviderWrapper(SingleEquationProvider equationSetProvider)
			{
				this.m_equationSetProvider = equationSetProvider;
			}

			private LinearEquation[] GetEquationSet(double[] parameters)
			{
				LinearEquation eq = m_equationSetProvider(parameters);
				retVal[0] = eq;
				return retVal;
			}

			internal EquationProvider Handler
			{
				get
				{
					// Each read creates a new delegate bound to this wrapper, so all of them share
					// the same result array.
					return new EquationProvider(GetEquationSet);
				}
			}
		}

		private class LinearSystemProviderWrapper
		{
			private LinearSystemProvider m_linSysProvider;

			internal LinearSystemProviderWrapper(LinearSystemProvider linSysProvider)
			{
				this.m_linSysProvider = linSysProvider;
			}

			private LinearEquation GetEquation(double[] parameters)
			{
				LinearSystem sys = m_linSysProvider(parameters);
				// Wraps the system into an equation with the single-argument LinearEquation
				// constructor.
				return new LinearEquation(sys);
			}

			internal SingleEquationProvider Handler
			{
				get
				{
					return new SingleEquationProvider(GetEquation);
				}
			}
		}

		private class ConstantFunction
		{
			private readonly double Value;

			internal ConstantFunction(double value)
			{
				Value = value;
			}

			private double Evaluate(double[] parameters)
			{
				return Value;
			}

			/// <summary>
			/// A null value gives a null provider. Otherwise the result is a delegate bound to a
			/// ConstantFunction instance, which IsConstantZero can later detect.
			/// </summary>
			internal static MultiParameterFunction FromValue(double? value)
			{
				if (value == null)
					return null;

				ConstantFunction func = new ConstantFunction(value.Value);
				return func.Evaluate;
			}

			/// <summary>
			/// Recognises a constant by checking whether the delegate's target is a
			/// ConstantFunction. It returns false for null and for any other function, even one
			/// that returns 0.
			/// </summary>
			internal static bool IsConstantZero(MultiParameterFunction fn)
			{
				if (fn == null)
					return false;
				ConstantFunction cfn = fn.Target as ConstantFunction;
				if (cfn == null)
					return false;
				return cfn.Value == 0;

			}
		}
	}

}
