/*
 * Accumulates equal-width coefficient rows in a growable dense buffer and copies the filled rows
 * out as a SimpleSparseMatrix; Begin and End reset the row count, so one buffer serves many sets.
 */
using System;
using NetMatrix=GaltaVan.Util.NetMatrixUtilities;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	internal class SparseEquationSetBuilder {
		public readonly int Width;
		double[,] equations;
		int nEquations;

		internal SparseEquationSetBuilder(int width) {
			Width = width;

			// Starts with room for three rows.
			this.equations = new double[3, width];
		}

		internal void Begin() {
			nEquations = 0;
		}

		void Expand() {
			// Grows by about half plus two rows: with three full rows the new buffer holds 3*3/2+2
			// = 6.
			double[,] newEquations = new double[nEquations * 3 / 2 + 2, Width];
			for (int i = 0; i < nEquations; i++) {
				for (int j = 0; j < Width; j++) {
					newEquations[i, j] = equations[i, j];
				}
			}
			equations = newEquations;
		}

		internal void AppendEquation(double[] equation) {
			if (equation.Length != Width)
				throw new System.ArgumentException("Size mismatch", "equation");

			if (nEquations >= equations.GetLength(0))
				Expand();

			for (int i = 0; i < Width; i++)
				equations[nEquations, i] = equation[i];
			nEquations++;
		}

		/// <summary>
		/// Copies only the filled rows, so with nothing appended the result has zero rows.
		/// </summary>
		internal SimpleSparseMatrix End() {
			double[,] result = new double[nEquations, Width];
			for (int i = 0; i < nEquations; i++) {
				for (int j = 0; j < Width; j++) {
					result[i, j] = equations[i, j];
				}
			}
			nEquations = 0;
			return new SimpleSparseMatrix(result);
		}
	}
}
