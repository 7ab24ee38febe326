/*
 * Collects rows of a linear equation set together with each row's expected error, and End returns
 * the stacked rows with a diagonal covariance of the squared errors; call Begin before appending.
 */
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	class NoisyEquationSetBuilder {
		public readonly int Width;

		SparseEquationSetBuilder equationSetBuilder;

		List<double> covDiag = new List<double>();

		internal NoisyEquationSetBuilder(int width) {
			Width = width;
			equationSetBuilder = new SparseEquationSetBuilder(width);
		}

		internal void Begin() {
			equationSetBuilder.Begin();
			covDiag.Clear();
		}

		internal void AppendEquation(double[] equation, double expectedError) {
			equationSetBuilder.AppendEquation(equation);
			// Example: an expected error of 0.1 becomes 0.01 on the covariance diagonal, in the
			// same row as its equation.
			covDiag.Add(expectedError * expectedError);
		}

		internal NoisyLinearEquationSet End() {
			SimpleSparseMatrix eqs = equationSetBuilder.End();

			SimpleSparseMatrix cov = SimpleSparseMatrix.CreateDiagonal(covDiag.ToArray());
			covDiag.Clear();
			return new NoisyLinearEquationSet(eqs, cov);
		}
	}
}
