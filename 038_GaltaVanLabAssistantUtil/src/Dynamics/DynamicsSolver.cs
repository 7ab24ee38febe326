/*
 * Fits parameters by a Gauss-Newton iteration against a stream of weighted samples. Each sample
 * sets a factor for every linear term, with the identity term fixed at 1. It adds its weighted
 * outer product to sumSqLinTerms, so EvalDot measures the weighted residual of an equation set
 * over all samples seen. The caller's EquationProvider maps a parameter vector to equations. Once
 * there are at least as many samples as unknowns, every Input runs one step using central
 * differences with stepVec. Terms must be added before Begin, and Begin must come before any
 * Input.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public class DynamicsSolver {
		private double[] tmpLine = new double[0];
		private bool[] tmpHandled = new bool[0];
		private LinearSystemManager linSysManager;

		private int nUnknowns;
		private double[] initialGuess;
		private double[] stepVec;
		private EquationProvider equationProvider;
		private double[] sideGuess;
		private HandleLinearTerm identity;

		public DynamicsSolver () {
			linSysManager = new LinearSystemManager(this);
		}

		/// <summary>
		/// Indices are handed out in order from 0. The unit coefficient vector is as long as the
		/// term count at that moment, and the scratch arrays are resized to the new count. Clear
		/// sizes the sums from the current count, which is why terms come before Begin.
		/// </summary>
		public HandleLinearTerm AddTerm(string name) {
			int index = nLinearTerms;
			nLinearTerms++;
			double[] coeffs = new double[nLinearTerms];
			coeffs[index] = 1;
			LinearSystem linSys = LinearSystem.Create(coeffs, 0, linSysManager);
			this.tmpLine = new double[nLinearTerms];
			this.tmpHandled = new bool[nLinearTerms];
			return new HandleLinearTerm(index, linSys, name);
		}

		public HandleLinearTerm AddTerm() {
			return AddTerm("Term" + nLinearTerms);
		}

		/// <summary>
		/// Created on first read and given the next free index; Input then writes 1 into its slot
		/// for every sample, so it acts as the constant term and callers must not supply it.
		/// </summary>
		public HandleLinearTerm Identity {
			get {
				if( identity == null ) {
					identity = AddTerm("Identity");
				}
				return identity;
			}
		}

		public LinearSystem Compile (LinearSystem linearSystem) {
			return linearSystem.Compiled;
		}

		/// <summary>
		/// Restarts accumulation with the current guess set back to the initial one; it calls the
		/// provider on the initial guess, so Begin must have set both first.
		/// </summary>
		public void Clear() {
			currentGuess = (double[])initialGuess.Clone();
			nAddedLines = 0;
			sumWeight   = 0;
			sumLinTerms = new double[nLinearTerms];
			sumSqLinTerms = new double[nLinearTerms, nLinearTerms];
			initialGuessEquations = equationProvider(initialGuess);
		}

		public void Begin(double[] guess, double[] stepVec, EquationProvider equationProvider) {
			// Guess and steps are cloned, so later changes to the caller's arrays have no effect.
			this.initialGuess = (double[])guess.Clone();
			this.stepVec = (double[])stepVec.Clone();
			this.nUnknowns  = this.initialGuess.Length;
			this.equationProvider = equationProvider;
			this.currentGuess = (double[])this.initialGuess.Clone();

			this.tmpParameterVec = new double[this.initialGuess.Length];
			
			isFitting = true;
			Clear();
			this.fitRgtVec = new double[nUnknowns];
			this.fitMatrix = new double[nUnknowns, nUnknowns];
			this.fitResultVec = new double[nUnknowns];
			this.fitSampleVec = new double[nUnknowns];

			matrixUtilities = new NetMatrixUtilities();
		}

		public double[] SideGuess {
			get {
				return (double[])sideGuess.Clone();
			}
			set {
				sideGuess = (double[])value.Clone();
			}
		}

		public double GetGuess(int indexParameter) {
			return currentGuess[indexParameter];
		}

		public struct TermSample {
			public readonly HandleLinearTerm Term;
			public readonly double Factor;

			public TermSample (HandleLinearTerm term, double factor) {
				this.Term = term;
				this.Factor = factor;
				if(term == null) {
					throw new ArgumentException("term");
				}
			}
		}

		private double[] currentGuess;
		private double[] tmpParameterVec;
		/// <summary>
		/// A null from the provider marks a parameter set it cannot evaluate and is passed through;
		/// otherwise the array is cloned shallowly, so the equations themselves are shared.
		/// </summary>
		private LinearEquation[] EvalParameterSet(double[] parameters) {
			LinearEquation[] result = equationProvider(parameters);
			if(result == null) {
				return null;
			}
			LinearEquation[] resultClone = (LinearEquation[])result.Clone();
			return resultClone;
		}

		/// <summary>
		/// Builds the current guess with one coordinate moved by plus or minus its step, in the
		/// shared tmpParameterVec buffer that the next call overwrites.
		/// </summary>
		private LinearEquation[] EvalDiff(int indexCoordinate, bool positive) {
			for(int i=0; i<nUnknowns; i++) {
				tmpParameterVec[i] = currentGuess[i];
			}
			if(positive) {
				tmpParameterVec[indexCoordinate] += stepVec[indexCoordinate];
			} else {
				tmpParameterVec[indexCoordinate] -= stepVec[indexCoordinate];
			}

			return EvalParameterSet(tmpParameterVec);
		}

		/// <summary>
		/// For each equation pair, adds c1^T S c2, where S is sumSqLinTerms and c1, c2 are the
		/// coefficient vectors; only Coeffs take part. S is a weighted sum of outer products of
		/// sample rows x, so this equals the weighted sum over samples of (c1·x)(c2·x), and
		/// EvalDot(e, e) is the weighted squared residual. Example: one term, S = [[w]],
		/// coefficients 2 and 3 give 6w.
		/// </summary>
		private double EvalDot(LinearEquation[] eqVec1, LinearEquation[] eqVec2) {
			if(eqVec1.Length != eqVec2.Length) {
				throw new ArgumentException("Mismatching equation counts");
			}
			double result = 0;
			for(int i=0; i<eqVec1.Length; i++) {
				LinearEquation eq1 = eqVec1[i];
				LinearEquation eq2 = eqVec2[i];
				LinearSystem sys1 = eq1.System;
				LinearSystem sys2 = eq2.System;
				double[] coeffs1 = sys1.Coeffs;
				double[] coeffs2 = sys2.Coeffs;
				double innerResult = 0;
				for (int i1 = 0; i1 < nLinearTerms; i1++) {
					double innerInnerResult = 0;
					for (int i2 = 0; i2 < nLinearTerms; i2++) {
						double local = coeffs2[i2];
						innerInnerResult += sumSqLinTerms[i1, i2] * local;
					}
					innerResult += coeffs1[i1] * innerInnerResult;
				}
				result += innerResult;
			}
			return result;
		}

		private void CopyParameterSet(double[] srcVec, double[] dstVec) {
			Array.Copy(srcVec, dstVec, this.nUnknowns);
		}

		private void Iterate() {
			if(!isFitting) 
				return;
			// Needs at least one sample per unknown before fitting; earlier inputs only
			// accumulate.
			if (nAddedLines < nUnknowns)
				return;

			LinearEquation[] eqVec = EvalParameterSet(currentGuess);
			LinearEquation[][] eqVecDown = new LinearEquation[nUnknowns][];
			LinearEquation[][] eqVecUp = new LinearEquation[nUnknowns][];

			bool fineToProceed = true;
			for(int i=0; i<nUnknowns; i++) {
				eqVecDown[i] = EvalDiff(i, false);
				eqVecUp[i] = EvalDiff(i, true);
				
				// If any shifted parameter set cannot be evaluated, the step is skipped, but the
				// comparison with the initial guess below still runs.
				if(eqVecDown[i] == null || eqVecUp[i] == null) {
					fineToProceed = false;
				}
			}
			
			double eqVecSqLength = EvalDot(eqVec, eqVec);

			if(fineToProceed) {
				for(int i=0; i<nUnknowns; i++) {
					for(int j=0; j<nUnknowns; j++) {
						// Because EvalDot is bilinear, this mixed difference equals (U_i -
						// D_i)·(U_j - D_j) / (4 h_i h_j). That is the product of two
						// central-difference Jacobian columns, giving the Gauss-Newton matrix J^T
						// S J.
						fitMatrix[i, j] = 
							( EvalDot(eqVecDown[i], eqVecDown[j]) 
							- EvalDot(eqVecDown[i], eqVecUp[j]) 
							- EvalDot(eqVecUp[i], eqVecDown[j]) 
							+ EvalDot(eqVecUp[i], eqVecUp[j]) 
							) / (
								4 * stepVec[i] * stepVec[j]
							);
					}
					// Central-difference gradient J^T S r, with r the equations at the current
					// guess.
					fitRgtVec[i] =
						( EvalDot(eqVecUp[i], eqVec)
						- EvalDot(eqVecDown[i], eqVec)
						) / (2 * stepVec[i]);
				}

				// When Solve reports failure the guess stays as it was; otherwise the solution is
				// subtracted from the guess to give the trial point.
				if(matrixUtilities.Solve(fitMatrix, fitRgtVec, fitResultVec)) {
					for(int i=0; i<nUnknowns; i++) {
						fitSampleVec[i] = currentGuess[i] - fitResultVec[i];
					}
				
					LinearEquation[] newEqVec = EvalParameterSet(fitSampleVec);
					if(newEqVec != null) {
						double newEqVecSqLength = EvalDot(newEqVec, newEqVec);
						// The trial point is kept only if it lowers the squared residual, so the
						// step never makes the current guess fit worse.
						if(newEqVecSqLength < eqVecSqLength) {
							CopyParameterSet(fitSampleVec, currentGuess);
							eqVecSqLength = newEqVecSqLength;
						}
					}
				}
			}
			if(sideGuess != null) {
				LinearEquation[] sideEqVec = EvalParameterSet(sideGuess);
				double sideEqVecSqLength = EvalDot(sideEqVec, sideEqVec);
			}
			// Both residuals use the same accumulated sums, so if the initial guess now fits
			// better, the current guess is reset to it.
			double initialEqVecSqLength = EvalDot(initialGuessEquations, initialGuessEquations);
			if(initialEqVecSqLength < eqVecSqLength) {
				CopyParameterSet(initialGuess, currentGuess);
			}
		}

		private bool isFitting;
		private double nAddedLines, sumWeight;
		private LinearEquation[] initialGuessEquations;
		private double[] sumLinTerms;
		private double[,] sumSqLinTerms;
		/// <summary>
		/// Validates one sample and folds it into the sums. The count check together with the
		/// range, identity and duplicate checks means every non-identity index gets exactly one
		/// factor, which is why tmpLine is never cleared between calls.
		/// </summary>
		public void Input (TermSample[] terms, double weight) {
			// plausibility check
			int radiusCount = identity != null ? nLinearTerms - 1 : nLinearTerms;
			if( terms.Length < radiusCount) {
				throw new System.ArgumentException("Insufficient data");
			}

			if(!isFitting) {
				throw new InvalidOperationException("Must call Begin() before Input(...)");
			}

			// build arithmetically complete input to lingiven.
			for(int i=0; i<nLinearTerms; i++) {
				tmpHandled[i] = false;
			}
			for(int i=0; i<terms.Length; i++) {
				// get handle
				HandleLinearTerm h = terms[i].Term;
				if(h == null) {
					throw new ArgumentException("Term[" + i + "] has not been initialized");
				}
				int index = h.Index;
				if(index < 0 || index >= nLinearTerms) {
					throw new ArgumentException("Illegal term index: " + index + ". Term: \"" + h.Name + "\"");
				}

				if(identity != null && index == identity.Index) {
					throw new ArgumentException("Identity must not be input");
				}

				// prepare tmp array
				this.tmpLine[index] = terms[i].Factor;
				if(tmpHandled[index]) {
					throw new ArgumentException("Term was specified twice");
				}
				tmpHandled[index] = true;
			}
			
			if(identity != null) {
				this.tmpLine[identity.Index] = 1;
			}

			// input
			for(int i=0; i<nLinearTerms; i++) {
				// Adds weight times the outer product of the row: for row (2, 1) with weight 0.5,
				// the entries added are 2, 1, 1 and 0.5.
				sumLinTerms[i] += weight * tmpLine[i];
				for(int j=0; j<nLinearTerms; j++) {
					sumSqLinTerms[i, j] += weight * tmpLine[i] * tmpLine[j];
				}
			}
			sumWeight += weight;

			nAddedLines += 1;
			
			Iterate();
		}

		#region TermSampling
		private int nBuiltTerms = 0;
		private bool isBuildingTerms;
		/// <summary>
		/// Starts a sample that InputTerm calls build up and EndInput submits with this weight.
		/// </summary>
		public void BeginInput(double weight) {
			this.buildWeight = weight;
			this.nBuiltTerms = 0;
			this.isBuildingTerms = true;
		}

		private static TermSample[] ReAlloc(TermSample[] src, int newSize) {
			TermSample[] result = new TermSample[newSize];
			Array.Copy(src, result, Math.Min(src.Length, newSize));
			return result;
		}

		private int nLinearTerms;
		private TermSample[] builtTerms = new TermSample[0];
		private double buildWeight;
		/// <summary>
		/// At most one term per non-identity index is accepted, and the buffer grows straight to
		/// that count; duplicates are detected only when EndInput passes the terms to Input.
		/// </summary>
		public void InputTerm(HandleLinearTerm handleTerm, double factor) {
			if(!isBuildingTerms) {
				throw new InvalidOperationException("Must call BeginInput before calling InputTerm");
			}

			if(identity != null && handleTerm.Index == identity.Index) {
				throw new System.ArgumentException("Identity must not be specified");
			}

			int radiusCount = identity != null ? nLinearTerms - 1 : nLinearTerms;
			if(nBuiltTerms >= radiusCount) {
				throw new InvalidOperationException("Term was specified twice");
			}

			if(nBuiltTerms >= builtTerms.Length) {
				builtTerms = ReAlloc(builtTerms, radiusCount);
			}
			builtTerms[nBuiltTerms++] = new TermSample(handleTerm, factor);
		}

		/// <summary>
		/// Trims the buffer to the terms given, so Input sees only this sample. The building flag
		/// is cleared only after Input returns, so if Input throws the sample stays open.
		/// </summary>
		public void EndInput() {
			if(!isBuildingTerms) {
				throw new InvalidOperationException("Must call BeginInput before calling EndInput");
			}

			if(builtTerms.Length > nBuiltTerms) {
				builtTerms = ReAlloc(builtTerms, nBuiltTerms);
			}
			
			Input(builtTerms, buildWeight);
			
			isBuildingTerms = false;
		}
		#endregion TermSampling

		#region Memory allocation
		internal double[] AllocateCoeffArray(int length) {
			return new double[length];
		}

		internal double[] AllocateCoeffArray() {
			return AllocateCoeffArray(nLinearTerms);
		}

		/// <summary>
		/// Gives linear systems access to this solver's identity term and coefficient allocation;
		/// differentiation is refused.
		/// </summary>
		private class LinearSystemManager : ILinearSystemManager {
			private DynamicsSolver owner;

			internal LinearSystemManager(DynamicsSolver owner) {
				this.owner = owner;
			}

			public HandleLinearTerm Identity {
				get {
					return owner.Identity;
				}
			}

			public double[] AllocateCoeffArray(int length) {
				return owner.AllocateCoeffArray(length);
			}

			public double[] Differentiate(double[] coeffArray) {
				throw new InvalidOperationException("DynamicsSolver doesn't support differentiation");
			}

		}
		#endregion Memory allocation

		private GaltaVan.Util.NetMatrixUtilities matrixUtilities;
		private double[] fitRgtVec;
		private double[,] fitMatrix;
		private double[] fitResultVec;
		private double[] fitSampleVec;
	}
}
