using System;

namespace GaltaVan.LabAssistant.Util.Regulation
{
	internal class MatrixSquareRootCalculator
	{
		public static double[,] EnforceSymmetry(double[,] matrix)
		{
			// Each element becomes the mean of itself and its mirror, so the result is exactly
			// symmetric.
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
	}
}
