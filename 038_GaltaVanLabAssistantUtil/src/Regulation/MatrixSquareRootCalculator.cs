/*
 * Computes the square root of a square matrix through an eigen decomposition, after first
 * averaging the matrix with its transpose.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Regulation
{
	internal class MatrixSquareRootCalculator
	{
		/// <summary>
		/// Returns a new matrix and leaves the input unchanged. A non-square input throws
		/// ArgumentException.
		/// </summary>
		public static double[,] EnforceSymmetry(double[,] matrix)
		{
			int dim = matrix.GetLength(0);
			if (matrix.GetLength(1) != dim)
				throw new System.ArgumentException("matrix must be square","matrix");
			double[,] retValue = new double[dim,dim];
			for (int i = 0; i < dim; i++)
			{
				for (int j = 0; j < dim; j++)
				{
					retValue[i,j] = (matrix[i,j] + matrix[j,i]) * 0.5;
				}
			}
			return retValue;
		}

		/// <summary>
		/// The symmetric positive definite square root S of a symmetric positive definite matrix
		/// (S * S = matrix), from its eigenvalues: S = P sqrt(D) P^-1.
		/// </summary>
		public static double[,] CalculateSquareRootSPDM(double[,] matrix)
		{
			double[,] symmetric = EnforceSymmetry(matrix);
			int dim = symmetric.GetLength(0);
			double[,] p = new double[dim, dim];
			double[,] pInv = new double[dim, dim];
			double[] diag = new double[dim];
			if (!GaltaVan.Util.NetMatrixUtilities.ThreadInstance.Diagonalize(symmetric, pInv, diag, p))
				throw new System.ArgumentException("matrix has no eigen decomposition", "matrix");
			double[,] retValue = new double[dim, dim];
			for (int i = 0; i < dim; i++)
			{
				// Zero eigenvalues pass and give a zero root, so a semidefinite input is accepted.
				// Only negative eigenvalues throw.
				if (diag[i] < 0)
					throw new System.ArgumentException("matrix must be positive definite", "matrix");
				diag[i] = Math.Sqrt(diag[i]);
			}
			// Builds P sqrt(D) P^-1 in a freshly zeroed matrix. The diagonal entries hold the
			// square roots of the eigenvalues, so eigenvalues 4 and 9 contribute 2 and 3.
			for (int i = 0; i < dim; i++)
				for (int j = 0; j < dim; j++)
					for (int k = 0; k < dim; k++)
						retValue[i, j] += p[i, k] * diag[k] * pInv[k, j];
			return retValue;
		}
	}
}
