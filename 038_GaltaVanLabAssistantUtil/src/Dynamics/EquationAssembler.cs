/*
 * Turns the builder's states and source terms into the linear differential system that a parameter
 * fit works with. Compile wraps them in a LagrangianProvider, which appends one extra fit
 * parameter for each state without an initial-value function, and the static helpers convert
 * parameter and step vectors between the caller's length and that extended length. For a parameter
 * vector the provider assembles A and B from each state's single equation, diagonalizes A and
 * returns the system in eigen-coordinates, or null when diagonalization fails. GetLagrangian adds
 * the equation provider's rows in those coordinates, and source values pass through an
 * AssembledSourceAssembler whose End stores them as the provider's last input.
 */
using System;
using System.Collections.Generic;
using NetMatrix=GaltaVan.Util.NetMatrixUtilities;
using GaltaVan.Util;

using NUnit.Framework;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	internal class EquationAssembler : LinDiffSystemBuilder {
		#region Public LinDiffSystem parameterized methods

		/// <summary>
		/// Both SparseEquationSetBuilders and the parameter buffer are reused by every call, so
		/// calls on one instance must not overlap, and arrays returned by UnWrapParameterVec are
		/// overwritten by the next call.
		/// </summary>
		class LagrangianProvider : ILagrangianProvider, ILinDiffEquationSetProvider {
			private readonly double[] m_guess;
			private readonly EquationProvider m_equationProvider;
			private readonly ReasonProvider m_reasonProvider;

			private SparseEquationSetBuilder m_stateMatrixBuilder;
			private SparseEquationSetBuilder m_sourceMatrixBuilder;

			/// <summary>
			/// Maps each caller parameter to its slot in the extended vector; the constructor fills
			/// it with the identity, so caller parameter i sits at slot i.
			/// </summary>
			private int[] m_indexSourceParameters;
			/// <summary>
			/// One entry per state without an initial-value function, holding the extended-vector
			/// slot that stands for that state's initial value.
			/// </summary>
			private StateInitial[] m_addedInitials;
			EquationAssembler m_owner;

			double[] m_tmpParameterVec;

			/// <summary>
			/// Throws ArgumentException unless every state has exactly one equation provider
			/// yielding exactly one equation for the guess. Example: with a three-value guess and
			/// two states where only state 1 lacks an initial-value function, state 1 gets slot 3
			/// and NumParameters becomes 4.
			/// </summary>
			internal LagrangianProvider(EquationAssembler owner, double[] guess, EquationProvider equationProvider, ReasonProvider reasonProvider) {
				m_owner = owner;
				m_guess = (double[])guess.Clone();
				m_equationProvider = equationProvider;
				m_reasonProvider = reasonProvider;


				m_stateMatrixBuilder = new SparseEquationSetBuilder(m_owner.NumStates);
				m_sourceMatrixBuilder = new SparseEquationSetBuilder(m_owner.NumSourceTerms);

				m_indexSourceParameters = new int[guess.Length];
				for (int i = 0; i < m_indexSourceParameters.Length; i++)
					m_indexSourceParameters[i] = i;

				List<StateInitial> addedParameters = new List<StateInitial>();
				// Added slots start right after the caller's parameters, in state order.
				int currParameter = guess.Length;
				for (int i = 0; i < m_owner.NumStates; i++) {
					State state = m_owner.GetState(i);
					MultiParameterFunction iinit = state.InitialValueProvider;
					if (iinit == null) {
						int indexParameter = currParameter++;
						addedParameters.Add(new StateInitial(indexParameter, i));
					}

					EquationProvider[] provs = state.EquationProviders;
					if (provs.Length != 1)
						throw new ArgumentException("The Equation Assembler cannot handle anything but single equation state equations");

					int nSetComponents = 0;
					for (int j = 0; j < provs.Length; j++) {
						nSetComponents += provs[j](guess).Length;
					}

					if (nSetComponents != 1)
						throw new ArgumentException("The Equation Assembler cannot handle anything but single equation state equations");
				}

				m_addedInitials = addedParameters.ToArray();

				// Sized to the caller's parameter count; UnWrapParameterVec fills and returns this
				// one buffer.
				m_tmpParameterVec = new double[guess.Length];
			}

			internal int NumParameters {
				get { return m_indexSourceParameters.Length + m_addedInitials.Length; }
			}

			/// <summary>
			/// Copies the caller's values into their slots and leaves every added initial-value
			/// slot at zero; with the example above, [a, b, c] becomes [a, b, c, 0].
			/// </summary>
			internal double[] ExtendGuess(double[] guess) {
				double[] extParameters = new double[NumParameters];
				for (int i = 0; i < m_indexSourceParameters.Length; i++) {
					extParameters[m_indexSourceParameters[i]] = guess[i];
				}
				return extParameters;
			}

			/// <summary>
			/// Same mapping as ExtendGuess, but each added slot gets a fixed step of 1e-6, so [s1,
			/// s2, s3] becomes [s1, s2, s3, 1e-6].
			/// </summary>
			internal double[] ExtendStepVec(double[] stepVec) {
				double[] extStep = new double[NumParameters];
				int i;
				for (i = 0; i < m_indexSourceParameters.Length; i++) {
					extStep[m_indexSourceParameters[i]] = stepVec[i];
				}

				double step = 1e-6;

				for (i = 0; i < m_addedInitials.Length; i++) {
					extStep[m_addedInitials[i].IndexParameter] = step;
				}
				return extStep;
			}


			/// <summary>
			/// Holds the sources from the most recent End of an assembler created through
			/// SourceAssembler.
			/// </summary>
			AssembledSources LastInput {
				get { return m_lastInput; }
			}

			void SetLastInput(AssembledSources input) {
				m_lastInput = input;
			}

			#region ILagrangianProvider Members (well, licences this class to be sucked into a Lagrangian...)


			/// <summary>
			/// Each access creates a new assembler; all of them write their result into this
			/// provider's last input.
			/// </summary>
			public ILinDiffSourceAssembler SourceAssembler {
				get { return new AssembledSourceAssembler(this); }
			}

			/// <summary>
			/// Drops the added slots by reading each caller parameter back from its mapped slot.
			/// The returned array is the shared buffer, so its contents change on the next call.
			/// </summary>
			double[] UnWrapParameterVec(double[] parameters) {
				for (int i = 0; i < m_tmpParameterVec.Length; i++) {
					m_tmpParameterVec[i] = parameters[m_indexSourceParameters[i]];
				}
				return m_tmpParameterVec;
			}

			/// <summary>
			/// Clones the shared buffer so the result survives later calls.
			/// </summary>
			internal double[] StripExtendedPars(double[] parameters) {
				double[] unWrapped = UnWrapParameterVec(parameters);
				return (double[])unWrapped.Clone();
			}

			/// <summary>
			/// The reason provider sees only the caller's parameters, never the added initial
			/// values.
			/// </summary>
			public bool CheckValidity(double[] parameters) {
				double[] specificParameters = UnWrapParameterVec(parameters);
				return m_reasonProvider(specificParameters);
			}

			/// <summary>
			/// Row i of A and B holds state i's equation coefficients on the states and on the
			/// source terms. E[0] is diagonal with -1 for each state whose initial value is set,
			/// and F[0] puts that value in the identity source column; E[1] and F[1] have zero
			/// rows.
			/// </summary>
			NonDiagonalLinDiffEqSet GetNonDiagonalEquationSet(double[] parameters) {
				int n = m_owner.NumStates;
				int m = m_owner.NumSourceTerms;

				double[] specificParameters = UnWrapParameterVec(parameters);

				m_stateMatrixBuilder.Begin();
				m_sourceMatrixBuilder.Begin();
				double[] stateEqCoeffs = new double[n];
				double[] sourceEqCoeffs = new double[m];

				for (int i = 0; i < n; i++) {
					State state = m_owner.GetState(i);

					EquationProvider[] provs = state.EquationProviders;
					// The equation provider here receives the full extended vector, while the
					// initial-value functions below receive the stripped one.
					LinearEquation[] eqs = provs[0](parameters);
					LinearEquation eq = eqs[0];

					LinearSystem sys = eq.System;

					double[] coeffs = sys.Coeffs;
					for (int j = 0; j < n; j++) {
						State localState = m_owner.GetState(j);
						int index = localState.Handle.Index;
						// Coefficients are indexed by term handle; a handle beyond the end of the
						// coefficient array counts as zero.
						stateEqCoeffs[j] = index < coeffs.Length ? coeffs[index] : 0.0;
					}

					for (int j = 0; j < m; j++) {
						SourceTerm localInput = m_owner.GetSourceTerm(j);
						int index = localInput.Handle.Index;
						sourceEqCoeffs[j] = index < coeffs.Length ? coeffs[index] : 0.0;
					}


					m_stateMatrixBuilder.AppendEquation(stateEqCoeffs);
					m_sourceMatrixBuilder.AppendEquation(sourceEqCoeffs);
				}

				double[] initialEq = new double[n];
				double[,] inputEq = new double[n, m];

				// Column of the source vector held by the identity term; the assembler sets it to
				// 1.0 in Begin, so values placed there act as constants.
				int identity = ((IdentityTerm)m_owner.GetTerm(m_owner.Identity.Index)).IndexSource;

				for (int i = 0; i < n; i++) {
					State state = m_owner.GetState(i);
					MultiParameterFunction init = state.InitialValueProvider;
					if (init != null) {
						initialEq[i] = -1;
						inputEq[i, identity] = init(specificParameters);
					}
				}
				// States without an initial-value function take their value from their added
				// parameter slot instead.
				for (int i = 0; i < m_addedInitials.Length; i++) {
					int indexState = m_addedInitials[i].IndexState;
					initialEq[indexState] = -1;
					inputEq[indexState, identity] = parameters[m_addedInitials[i].IndexParameter];
				}

				SimpleSparseMatrix A = m_stateMatrixBuilder.End();
				SimpleSparseMatrix B = m_sourceMatrixBuilder.End();

				// Make F1
				SimpleSparseMatrix zeroStates = SimpleSparseMatrix.CreateDiagonal(initialEq);
				SimpleSparseMatrix E0 = new SimpleSparseMatrix(inputEq);

				// Zero-height blocks, so the second E and F pair contributes no rows.
				SimpleSparseMatrix F = SimpleSparseMatrix.CreateZero(0, n);
				SimpleSparseMatrix noSource = SimpleSparseMatrix.CreateZero(0, m);

				SimpleSparseMatrix[] E = new SimpleSparseMatrix[] { zeroStates, F };
				SimpleSparseMatrix[] F1s = new SimpleSparseMatrix[] { E0, noSource };

				return new NonDiagonalLinDiffEqSet(A, B, E, F1s);
			}

			class NonDiagonalLinDiffEqSet {
				internal readonly SimpleSparseMatrix A;
				internal readonly SimpleSparseMatrix B;
				internal readonly SimpleSparseMatrix[] E;

				internal readonly SimpleSparseMatrix[] F;

				internal NonDiagonalLinDiffEqSet(SimpleSparseMatrix A, SimpleSparseMatrix B, SimpleSparseMatrix[] E, SimpleSparseMatrix[] F) {
					this.A = A;
					this.B = B;
					this.E = E;
					this.F = F;
				}

			}

			/// <summary>
			/// Returns null when diagonalization fails. Otherwise it decomposes A into P, the
			/// eigenvalues and PInv, carries B into eigen-coordinates as PInv*B and each E block as
			/// E*P, and keeps F unchanged because the sources are not transformed.
			/// </summary>
			DiagonalizedLinDiffEqSet GetDiagonalizedEquationSet(double[] parameters) {
				int n = m_owner.NumStates;
				int m = m_owner.NumSourceTerms;

				NonDiagonalLinDiffEqSet nonDiag = GetNonDiagonalEquationSet(parameters);
				if (nonDiag == null) {
					return null;
				}
				double[,] ASpectrum = nonDiag.A.Entries;

				double[,] pInv = new double[n, n];
				double[] diag = new double[n];
				double[,] p = new double[n, n];

				if (!NetMatrix.ThreadInstance.Diagonalize(ASpectrum, pInv, diag, p))
					return null;

				Diagonalization diagonalization = new Diagonalization(pInv, diag, p);
				SimpleSparseMatrix diagB = diagonalization.PInv * nonDiag.B;
				SimpleSparseMatrix diag0 = nonDiag.E[0] * diagonalization.P;
				SimpleSparseMatrix diag1 = nonDiag.E[1] * diagonalization.P;

				SimpleSparseMatrix[] diagE = new SimpleSparseMatrix[] { diag0, diag1 };
				LinDiffEquationSet diagonalEqSet = new LinDiffEquationSet(diag, diagB, diagE, nonDiag.F);

				return new DiagonalizedLinDiffEqSet(nonDiag, diagonalization, diagonalEqSet);
			}

			/// <summary>
			/// Holds the decomposition from Diagonalize as sparse matrices, with its own copy of
			/// the eigenvalues.
			/// </summary>
			class Diagonalization {
				public readonly SimpleSparseMatrix PInv;
				public readonly double[] Diag;
				public readonly SimpleSparseMatrix P;

				internal Diagonalization(double[,] pInv, double[] diag, double[,] p) {
					PInv = new SimpleSparseMatrix(pInv);
					Diag = (double[])diag.Clone();
					P = new SimpleSparseMatrix(p);
				}

			}

			/// <summary>
			/// Keeps the untransformed set and the decomposition next to the diagonal set, so
			/// GetLagrangian can reuse P.
			/// </summary>
			class DiagonalizedLinDiffEqSet {
				public readonly NonDiagonalLinDiffEqSet NonDiagonalEqSet;
				public Diagonalization Diagonalization;
				public readonly LinDiffEquationSet DiagonalEqSet;

				internal DiagonalizedLinDiffEqSet(NonDiagonalLinDiffEqSet nonDiagonalEqSet, Diagonalization diagonalization,
					LinDiffEquationSet diagonalEqSet) {
					NonDiagonalEqSet = nonDiagonalEqSet;
					this.Diagonalization = diagonalization;
					DiagonalEqSet = diagonalEqSet;
				}

			}

			/// <summary>
			/// Rebuilds and rediagonalizes the system on every call; nothing is cached between
			/// parameter vectors.
			/// </summary>
			public LinDiffEquationSet GetEquationSet(double[] parameters) {
				DiagonalizedLinDiffEqSet diagonalizedEqSet = GetDiagonalizedEquationSet(parameters);

				if (diagonalizedEqSet == null) {
					return null;
				}
				return diagonalizedEqSet.DiagonalEqSet;
			}

			public LinDiffProjection GetProjection(LinearSystem term, double[] parameters) {
				DiagonalizedLinDiffEqSet diagonalizedEqSet = GetDiagonalizedEquationSet(parameters);

				if (diagonalizedEqSet == null) {
					return null;
				}

				throw new NotImplementedException();
			}

			/// <summary>
			/// Stacks one row per equation from the equation provider, maps the state part into
			/// eigen-coordinates with P, pads both parts with zero rows up to n and pairs them with
			/// an n by n identity. Returns null when diagonalization fails.
			/// </summary>
			public LinDiffLagrangian GetLagrangian(double[] parameters) {
				DiagonalizedLinDiffEqSet diagonalizedEqSet = GetDiagonalizedEquationSet(parameters);

				if (diagonalizedEqSet == null) {
					return null;
				}

				int n = m_owner.NumStates;
				int m = m_owner.NumSourceTerms;
				double[] specificParameters = UnWrapParameterVec(parameters);

				// This provider receives the stripped parameters, in the caller's layout.
				LinearEquation[] eqs = m_equationProvider(specificParameters);
				m_stateMatrixBuilder.Begin();
				m_sourceMatrixBuilder.Begin();

				double[] stateAugCoeffs = new double[n];
				double[] sourceAugCoeffs = new double[m];

				for (int i = 0; i < eqs.Length; i++) {
					LinearEquation eq = eqs[i];
					double[] coeffs = eq.System.Coeffs;
					for (int j = 0; j < n; j++) {
						State state = m_owner.GetState(j);
						int index = state.Handle.Index;
						stateAugCoeffs[j] = index < coeffs.Length ? coeffs[index] : 0.0;
					}

					for (int j = 0; j < m; j++) {
						SourceTerm sourceTerm = m_owner.GetSourceTerm(j);
						int index = sourceTerm.Handle.Index;
						sourceAugCoeffs[j] = index < coeffs.Length ? coeffs[index] : 0.0;
					}

					m_stateMatrixBuilder.AppendEquation(stateAugCoeffs);
					m_sourceMatrixBuilder.AppendEquation(sourceAugCoeffs);
				}

				SimpleSparseMatrix AA = m_stateMatrixBuilder.End();
				SimpleSparseMatrix AB = m_sourceMatrixBuilder.End();

				SimpleSparseMatrix diagAA = AA * diagonalizedEqSet.Diagonalization.P;

				// Example: n = 4 and two equations give two zero rows added below.
				diagAA = SimpleSparseMatrix.PadBelow(diagAA, n - diagAA.Height);
				AB = SimpleSparseMatrix.PadBelow(AB, n - AB.Height);
				SimpleSparseMatrix diagAC = SimpleSparseMatrix.CreateIdentity(n);

				LinDiffLagrangian result = new LinDiffLagrangian(diagonalizedEqSet.DiagonalEqSet, diagAA, AB, diagAC);
				return result;
			}

			/// <summary>
			/// These slots appear only as entries of F[0], so the system depends on them linearly.
			/// </summary>
			public int[] GuaranteedLinearParameterIndices {
				get {
					int[] result = new int[m_addedInitials.Length];
					for (int i = 0; i < result.Length; i++) {
						result[i] = m_addedInitials[i].IndexParameter;
					}
					return result;
				}
			}

			#endregion

			/// <summary>
			/// Collects one value per source term for a single time: call Begin, then Input once
			/// per input term, then End, which throws if any source is still missing.
			/// </summary>
			class AssembledSourceAssembler : ILinDiffSourceAssembler {
				LagrangianProvider m_owner;

				AbsTime m_timeCurrentInput;
				double?[] m_inputs;

				internal AssembledSourceAssembler(LagrangianProvider owner) {
					m_owner = owner;
					m_inputs = new double?[m_owner.m_owner.NumSourceTerms];
				}

				#region ILinDiffSourceAssembler Members

				/// <summary>
				/// Clears earlier values and presets the identity source to 1.0, which is why Input
				/// refuses the identity term.
				/// </summary>
				public void Begin(AbsTime time) {
					for (int i = 0; i < m_inputs.Length; i++)
						m_inputs[i] = null;
					m_timeCurrentInput = time;
					m_inputs[((IdentityTerm)m_owner.m_owner.GetTerm(m_owner.m_owner.Identity.Index)).IndexSource] = 1.0;
				}

				public void Input(HandleLinearTerm hTerm, double value) {
					int index = hTerm.Index;
					Term term = m_owner.m_owner.GetTerm(index);
					if (term is IdentityTerm)
						throw new System.ArgumentException("Identity cannot be specified");
					if (!(term is InputTerm))
						throw new System.ArgumentException("Only input terms can be specified");

					InputTerm inputTerm = (InputTerm)term;
					int indexSource = inputTerm.IndexSource;

					// A second value for the same source throws InvalidOperationException instead
					// of overwriting.
					if (m_inputs[indexSource].HasValue) {
						throw new System.InvalidOperationException("Input has already been specified");
					}

					m_inputs[indexSource] = value;
				}

				void AssertHaveAllInput() {
					for (int i = 0; i < m_inputs.Length; i++) {
						SourceTerm term = m_owner.m_owner.GetSourceTerm(i);
						if (!m_inputs[i].HasValue)
							throw new System.InvalidOperationException(string.Format("Input missing {0}", term.Name));
					}
				}

				/// <summary>
				/// Unset entries would stay zero, but End calls this only after AssertHaveAllInput
				/// has passed.
				/// </summary>
				AssembledSources Assemble() {
					double[] inputVec = new double[m_inputs.Length];

					for (int i = 0; i < m_inputs.Length; i++) {
						double? input = m_inputs[i];
						if (input.HasValue)
							inputVec[i] = input.Value;
					}
					AssembledSources assembled = new AssembledSources(m_timeCurrentInput, inputVec);
					return assembled;
				}

				public AssembledSources End() {
					AssertHaveAllInput();

					AssembledSources assembled = Assemble();
					// Replaces the provider's previous last input.
					m_owner.SetLastInput(assembled);
					return assembled;
				}

				#endregion
			}

			/// <summary>
			/// Pairs an added parameter slot with the index of the state whose initial value it
			/// supplies.
			/// </summary>
			struct StateInitial {
				public readonly int IndexParameter;
				public readonly int IndexState;

				internal StateInitial(int indexParameter, int indexState) {
					IndexParameter = indexParameter;
					IndexState = indexState;
				}
			}

			AssembledSources m_lastInput;
		}

		internal ILagrangianProvider Compile(double[] guess, EquationProvider equationProvider, ReasonProvider reasonProvider) {
			return new LagrangianProvider(this, guess, equationProvider, reasonProvider);
		}

		/// <summary>
		/// The wrapper's guess vector fixes the caller's parameter layout.
		/// </summary>
		internal ILagrangianProvider Compile(ParameterWrapper parameterWrapper, EquationProvider equationProvider, ReasonProvider reasonProvider) {
			double[] guess = parameterWrapper.GetGuessVector();
			return Compile(guess, equationProvider, reasonProvider);
		}

		/// <summary>
		/// These static helpers cast to LagrangianProvider, so any ILagrangianProvider not made by
		/// Compile throws InvalidCastException.
		/// </summary>
		static internal double[] ExtendGuess(ILagrangianProvider lagrangianProvider, double[] guess) {
			LagrangianProvider lp = (LagrangianProvider)lagrangianProvider;
			return lp.ExtendGuess(guess);
		}

		static internal double[] ExtendStepVecGuess(ILagrangianProvider lagrangianProvider, double[] stepVec) {
			LagrangianProvider lp = (LagrangianProvider)lagrangianProvider;
			return lp.ExtendStepVec(stepVec);
		}

		static internal double[] StripExtendedPars(ILagrangianProvider lagrangianProvider, double[] vec) {
			LagrangianProvider lp = (LagrangianProvider)lagrangianProvider;
			return lp.StripExtendedPars(vec);
		}

		#endregion
	}
}
