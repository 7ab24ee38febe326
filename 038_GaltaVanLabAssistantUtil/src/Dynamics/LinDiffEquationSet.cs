/*
 * Holds a linear system's matrices and checks their shapes on construction. A has one entry per
 * state, and B has one row per state and one column per source. Each of the two E/F pairs (initial
 * and final) must share a row count, with E as wide as the states and F as wide as the sources.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public class LinDiffEquationSet {
		internal readonly double[] A;
		internal readonly SimpleSparseMatrix B;
		internal readonly SimpleSparseMatrix[] E;
		internal readonly SimpleSparseMatrix[] F;

		internal LinDiffEquationSet(double[] A, SimpleSparseMatrix B, SimpleSparseMatrix[] E, SimpleSparseMatrix[] F) {
			// Matrix sizes
			int nz = A.Length;
			int nu = B.Width;
			if(B.Height != nz) {
				throw new ArgumentException("Size mismatch");
			}
			if(E.Length != 2 || F.Length != 2) {
				throw new ArgumentException("E and F should have two entries - initial and final");
			}
			for(int i = 0; i < 2; i++) {
				SimpleSparseMatrix m1 = E[i], m2 = F[i];
				if(m1.Width != nz) {
					throw new ArgumentException("Size mismatch");
				}
				if(m2.Width != nu) {
					throw new ArgumentException("Size mismatch");
				}
				if(m1.Height != m2.Height) {
					throw new ArgumentException("Size mismatch");
				}
			}

			this.A = A;
			this.B = B;
			this.E = E;
			this.F = F;
		}

		public int NumStates {
			get {
				return A.Length;
			}
		}
		public int NumSources {
			get {
				return B.Width;
			}
		}
		public int NumConstraints {
			get {
				// Each row of either E matrix is one constraint, so the two heights are added.
				return E[0].Height + E[1].Height;
			}
		}
	}
}
