/*
 * Bundles a linear differential equation set with three sparse matrices, after checking their
 * shapes against the set's state and source counts. The row count of C fixes the number of error
 * equations. Subtracting two instances produces a LinDeltaLagrangian through
 * LinDeltaLagrangian.Subtract.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
    public class LinDiffLagrangian {

        public readonly LinDiffEquationSet LinDiffEquationSet;
        internal readonly SimpleSparseMatrix C;
        internal readonly SimpleSparseMatrix D;
        internal readonly SimpleSparseMatrix vInv;

        internal LinDiffLagrangian(LinDiffEquationSet linDiffEquationSet, 
                SimpleSparseMatrix C, SimpleSparseMatrix D, SimpleSparseMatrix vInv) {



            int nStates = linDiffEquationSet.NumStates;
            int nSources = linDiffEquationSet.NumSources;
            // Required shapes: C is nErrors by nStates, D is nErrors by nSources, and vInv is
            // square with side nErrors; any mismatch throws.
            int nErrors = C.Height;

            if (C.Width != nStates) {
                throw new ArgumentException("Size mismatch");
            }
            if (D.Height != nErrors || D.Width != nSources) {
                throw new ArgumentException("Size mismatch");
            }
            if (vInv.Height != nErrors || vInv.Width != nErrors) {
                throw new ArgumentException("Size mismatch");
            }

            this.LinDiffEquationSet = linDiffEquationSet;
            this.C = C;
            this.D = D;
            this.vInv = vInv;
        }

        public int NumErrorEquations {
            get {
                return C.Height;
            }
        }

        public static LinDeltaLagrangian operator -(LinDiffLagrangian op1, LinDiffLagrangian op2) {
            return LinDeltaLagrangian.Subtract(op1, op2);
        }
    }
}
