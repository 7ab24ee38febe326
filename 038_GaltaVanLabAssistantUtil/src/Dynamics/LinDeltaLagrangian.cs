/*
 * Holds the change between two linear differential Lagrangians as sparse matrix deltas for B, C
 * and D and for paired initial and final constraint matrices E and F. Subtract builds such a delta
 * from two Lagrangians whose A and vInv match exactly. The operators scale, add or subtract
 * deltas. AddTo, also reached through the mixed + operators, applies a delta to a base Lagrangian
 * and keeps that base's A and vInv. B, C and D are either all present or all null, and null means
 * no change.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
    /// <summary>
    /// Represents the affine incremental Lagrangian between two operating points.
    /// </summary>
    public class LinDeltaLagrangian {
        /// <summary>
        /// Sizes cached by the constructor. States come from dB's height or, when there is no dB,
        /// from dE[0]'s width. Sources come from dB's width or dF[0]'s width.
        /// </summary>
        private readonly int m_numStates, m_numSources;
        /// <summary>
        /// The constructor enforces that all three are null or all three are set.
        /// </summary>
        internal readonly SimpleSparseMatrix dB, dC, dD;
        /// <summary>
        /// Each array holds exactly two matrices: index 0 for the initial constraints and index 1
        /// for the final ones.
        /// </summary>
        internal readonly SimpleSparseMatrix[] dE, dF;

        /// <summary>
        /// Validates shapes and then stores the given matrices by reference. For example, a 3 by 2
        /// dB gives 3 states and 2 sources, so dC must be k by 3, dD must be k by 2, each dE must
        /// be 3 wide and each dF must be 2 wide.
        /// </summary>
        internal LinDeltaLagrangian(
            SimpleSparseMatrix dB, SimpleSparseMatrix dC, SimpleSparseMatrix dD,
            SimpleSparseMatrix[] dE, SimpleSparseMatrix[] dF
        ) {
            if ( dE.Length != 2 || dF.Length != 2 ) {
                throw new ArgumentException(
                    "dE and dF should have two entries - initial and final");
            }

            int numStates, numSources;

            if ( dB != null ) {
                numStates = dB.Height;
                numSources = dB.Width;

                if ( dC.Width != numStates ) {
                    throw new ArgumentException("Size mismatch");
                }

                if ( dC.Height != dD.Height ) {
                    throw new ArgumentException("Size mismatch");
                }

                if ( dD.Width != numSources ) {
                    throw new ArgumentException("Size mismatch");
                }
            } else {
    			// Without B, the sizes come from the initial constraint matrices, and C and D must
    			// also be absent.
    			numStates = dE[0].Width;
                numSources = dF[0].Width;

                if ( dC != null || dD != null ) {
                    throw new ArgumentException(
                            "Partial lagrangian info not allowed");
                }
            }


            for ( int i = 0; i < 2; i++ ) {
                SimpleSparseMatrix E = dE[i];
                SimpleSparseMatrix F = dF[i];

                if ( E.Width != numStates ) {
                    throw new ArgumentException("Size mismatch");
                }

                if ( F.Width != numSources ) {
                    throw new ArgumentException("Size mismatch");
                }
            }

            m_numStates = numStates;
            m_numSources = numSources;

            this.dB = dB;
            this.dC = dC;
            this.dD = dD;
            this.dE = dE;
            this.dF = dF;
        }

        public int NumStates {
            get {
                return m_numStates;
            }
        }

        public int NumSources {
            get {
                return m_numSources;
            }
        }

        /// <summary>
        /// Adds the initial and final constraint rows, so 2 initial rows plus 1 final row gives 3.
        /// </summary>
        public int NumConstraints {
            get {
                return dE[0].Height + dE[1].Height;
            }
        }

        public int NumErrorEquations {
            get {
                return dC.Height;
            }
        }

		/// <summary>
		/// Builds op1 minus op2. Only B, C, D, E and F may differ. Every diagonal A entry and every
		/// vInv entry must match, because a delta cannot carry a change in them and AddTo reuses
		/// the base's A and vInv.
		/// </summary>
		internal static LinDeltaLagrangian Subtract(
            LinDiffLagrangian op1, LinDiffLagrangian op2
        ) {
			LinDiffEquationSet diffSet1 = op1.LinDiffEquationSet;
			LinDiffEquationSet diffSet2 = op2.LinDiffEquationSet;

			if(diffSet1.NumSources != diffSet2.NumSources ||
					diffSet1.NumStates != diffSet2.NumStates)
				throw new ArgumentException("Size mismatch");

			int i, numStates = diffSet1.NumStates;
			// The comparison is exact, with no tolerance, so even a difference of 1e-15 in A or
			// vInv throws.
			for(i = 0; i < numStates; i++) {
				double diffDiag = diffSet1.A[i] - diffSet2.A[i];
				if(diffDiag != 0)
                    throw new InvalidOperationException(
                            "Lagrangian difference is not linear");

				for(int j = 0; j < numStates; j++) {
					double diffValue = op1.vInv[i, j] - op2.vInv[i, j];
					if(diffValue != 0)
                        throw new InvalidOperationException(
                                "Lagrangian difference is not linear");
				}
			}

			SimpleSparseMatrix diffB = diffSet1.B - diffSet2.B;
			// C and D are subtracted in the same order as B, E and F (op1 minus op2), so AddTo
			// must add them with the matching sign convention.
			SimpleSparseMatrix diffC = op1.C - op2.C;
			SimpleSparseMatrix diffD = op1.D - op2.D;

			SimpleSparseMatrix[] diffE = new SimpleSparseMatrix[2];
			SimpleSparseMatrix[] diffF = new SimpleSparseMatrix[2];

			for(i = 0; i < 2; i++) {
				diffE[i] = diffSet1.E[i] - diffSet2.E[i];
				diffF[i] = diffSet1.F[i] - diffSet2.F[i];
			}

            return new LinDeltaLagrangian(diffB, diffC, diffD, diffE, diffF);
		}

		/// <summary>
		/// A missing dB counts as zero, and the same holds for dC and dD below.
		/// </summary>
		internal bool IsBZero {
			get {
				if(dB == null) return true;
				return dB.IsZero;
			}
		}

		/// <summary>
		/// True only when the initial and final E and F deltas are all zero.
		/// </summary>
		internal bool AreStateContraintsZero {
			get {
				int i;
				for(i = 0; i < 2; i++) {
					if(!dE[i].IsZero)
						return false;
					if(!dF[i].IsZero)
						return false;
				}
				return true;
			}
		}

		internal bool IsCZero {
			get {
				if(dC == null)
					return true;
				return dC.IsZero;
			}
		}

		internal bool IsDZero {
			get {
				if(dD == null)
					return true;
				return dD.IsZero;
			}
		}

        /// <summary>
        /// Checks element by element that no entry of op1 has a larger magnitude than the matching
        /// op2 entry, and equal magnitudes pass. A null op1 counts as smaller. For example, -0.3
        /// against 0.5 passes, while 0.6 against -0.5 fails.
        /// </summary>
        private static bool IsAbsSmaller(
            SimpleSparseMatrix op1, SimpleSparseMatrix op2
        ) {
            if(op1 == null) {
                return true;
            }

			if(op1.Height != op2.Height || op1.Width != op2.Width) {
				throw new ArgumentException("Size mismatch");
			}

			for(int i = 0; i < op1.Height; i++) {
				for(int j = 0; j < op1.Width; j++) {
					double value = op1[i, j];
					double lim = op2[i, j];
					if(Math.Abs(value) > Math.Abs(lim)) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Applies the magnitude test to every matrix pair and returns false at the first pair that
		/// exceeds its limit.
		/// </summary>
		internal static bool IsAbsSmaller(
            LinDeltaLagrangian op1, LinDeltaLagrangian op2
        ) {
            // Error equation counts are compared only when both deltas have C, because
            // NumErrorEquations reads dC.
            if(op1.dC != null && op2.dC != null &&
                    op1.NumErrorEquations != op2.NumErrorEquations) {
                throw new ArgumentException("Length mismatch");
            }
            if(op1.NumStates != op2.NumStates) {
                throw new ArgumentException("Length mismatch");
            }
            if(op1.NumConstraints != op2.NumConstraints) {
                throw new ArgumentException("Length mismatch");
            }

            if(!IsAbsSmaller(op1.dB, op2.dB)) return false;
            if(!IsAbsSmaller(op1.dC, op2.dC)) return false;
            if(!IsAbsSmaller(op1.dD, op2.dD)) return false;

			for(int i = 0; i < 2; i++) {
				if(!IsAbsSmaller(op1.dE[i], op2.dE[i])) return false;
				if(!IsAbsSmaller(op1.dF[i], op2.dF[i])) return false;
			}

            return true;
        }

		// Note that we do very little with vInv in creating the equation.
		internal LinDiffLagrangian AddTo(LinDiffLagrangian lagrangian) {
			LinDiffEquationSet set = lagrangian.LinDiffEquationSet;

			SimpleSparseMatrix hB = set.B;
			SimpleSparseMatrix hC = lagrangian.C;
			SimpleSparseMatrix hD = lagrangian.D;
			if(dB != null) {
				hB += dB;
				hC += dC;
				hD += dD;
			}

			SimpleSparseMatrix[] hE = new SimpleSparseMatrix[2];
			SimpleSparseMatrix[] hF = new SimpleSparseMatrix[2];

			for(int i = 0; i < 2; i++) {
				hE[i] = set.E[i] + dE[i];
				hF[i] = set.F[i] + dF[i];
			}

			LinDiffEquationSet hSet = new LinDiffEquationSet(
				set.A, hB, hE, hF
			);
			return new LinDiffLagrangian(hSet, hC, hD, lagrangian.vInv);
		}

		/// <summary>
		/// Both operand orders apply the delta through AddTo, so the result does not depend on
		/// order.
		/// </summary>
		public static LinDiffLagrangian operator + (
            LinDiffLagrangian op1, LinDeltaLagrangian op2
        ) {
			return op2.AddTo(op1);
		}

		public static LinDiffLagrangian operator + (
            LinDeltaLagrangian op1, LinDiffLagrangian op2
        ) {
			return op1.AddTo(op2);
		}

		/// <summary>
		/// Scales every present matrix by op1, and a null B, C or D stays null, so the all-or-none
		/// rule still holds.
		/// </summary>
		public static LinDeltaLagrangian operator * (
            double op1, LinDeltaLagrangian op2
        ) {
			SimpleSparseMatrix hB = null;
			SimpleSparseMatrix hC = null;
			SimpleSparseMatrix hD = null;
			if(op2.dB != null) {
				 hB = op1 * op2.dB;
				 hC = op1 * op2.dC;
				 hD = op1 * op2.dD;
			}
			SimpleSparseMatrix[] hE = new SimpleSparseMatrix[2];
			SimpleSparseMatrix[] hF = new SimpleSparseMatrix[2];
			for(int i = 0; i < 2; i++) {
				hE[i] = op1 * op2.dE[i];
				hF[i] = op1 * op2.dF[i];
			}
			return new LinDeltaLagrangian(hB, hC, hD, hE, hF);
		}

		public static LinDeltaLagrangian operator * (
            LinDeltaLagrangian op1, double op2
        ) {
			return op2 * op1;
		}

		/// <summary>
		/// Treats null as zero so that a delta without B can be combined with a delta that has B.
		/// </summary>
		private static SimpleSparseMatrix AddNullables(
            SimpleSparseMatrix op1, SimpleSparseMatrix op2
        ) {
			if(op1 == null) return op2; // May be null also.
			if(op2 == null) return op1;
			return op1 + op2;
		}

		public static LinDeltaLagrangian operator + (
            LinDeltaLagrangian op1, LinDeltaLagrangian op2
        ) {
			SimpleSparseMatrix hB = AddNullables(op1.dB, op2.dB);
			SimpleSparseMatrix hC = AddNullables(op1.dC, op2.dC);
			SimpleSparseMatrix hD = AddNullables(op1.dD, op2.dD);

			SimpleSparseMatrix[] hE = new SimpleSparseMatrix[2];
			SimpleSparseMatrix[] hF = new SimpleSparseMatrix[2];
			for(int i = 0; i < 2; i++) {
				hE[i] = op1.dE[i] + op2.dE[i];
				hF[i] = op1.dF[i] + op2.dF[i];
			}
			return new LinDeltaLagrangian(hB, hC, hD, hE, hF);
		}

		/// <summary>
		/// A null op2 counts as zero, and a null op1 yields the negated op2, so the result is still
		/// op1 minus op2.
		/// </summary>
		private static SimpleSparseMatrix SubtractNullables(
            SimpleSparseMatrix op1, SimpleSparseMatrix op2
        ) {
			if(op2 == null) return op1; // May be null also.
			if(op1 == null) return -op2;
			return op1 - op2;
		}

		public static LinDeltaLagrangian operator - (
            LinDeltaLagrangian op1, LinDeltaLagrangian op2
        ) {
			SimpleSparseMatrix hB = SubtractNullables(op1.dB, op2.dB);
			SimpleSparseMatrix hC = SubtractNullables(op1.dC, op2.dC);
			SimpleSparseMatrix hD = SubtractNullables(op1.dD, op2.dD);

			SimpleSparseMatrix[] hE = new SimpleSparseMatrix[2];
			SimpleSparseMatrix[] hF = new SimpleSparseMatrix[2];
			for(int i = 0; i < 2; i++) {
				hE[i] = op1.dE[i] - op2.dE[i];
				hF[i] = op1.dF[i] - op2.dF[i];
			}
			return new LinDeltaLagrangian(hB, hC, hD, hE, hF);
		}
	}
}
