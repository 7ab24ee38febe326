using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// Linear algebra on jagged double[][] matrices (rows of arrays). An instance is not shared
	/// between threads; getThreadInstance gives each thread one.
	/// </summary>
	public class MatrixUtilities
	{
		[ThreadStatic]
		private static MatrixUtilities threadInstance;

		/// <summary>A shared instance for callers that hold their own lock.</summary>
		public static readonly MatrixUtilities lazyInstance = new MatrixUtilities();

		private readonly NetMatrixUtilities net = new NetMatrixUtilities();

		/// <summary>The instance of the calling thread.</summary>
		public static MatrixUtilities getThreadInstance() {
			if (threadInstance == null)
				threadInstance = new MatrixUtilities();
			return threadInstance;
		}

		/// <summary>A zero matrix of nRows rows of nColumns entries.</summary>
		public static double[][] createPrimitiveMatrix(int nRows, int nColumns) {
			double[][] m = new double[nRows][];
			for (int i = 0; i < nRows; i++)
				m[i] = new double[nColumns];
			return m;
		}

		/// <summary>Solves matrix * result = rgtVec; false when the matrix is singular.</summary>
		public bool solve(double[][] matrix, double[] rgtVec, double[] result) {
			int n = rgtVec.Length;
			double[,] a = new double[n, n];
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					a[i, j] = matrix[i][j];
			return net.Solve(a, rgtVec, result);
		}
	}
}
