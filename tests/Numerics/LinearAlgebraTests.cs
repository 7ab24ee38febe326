/*
 * Checks the matrix helpers on small cases worked by hand: SimpleSparseMatrix inversion, the
 * exception on a singular matrix, and matrices built from padded, stacked, concatenated and
 * diagonal blocks. It also checks NetMatrixUtilities and MatrixUtilities solving linear systems
 * and returning false when none can be solved. Last, it checks diagonalization of a matrix with
 * real eigenvalues and refusal of one with imaginary eigenvalues.
 */
using System;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.Tests.Numerics
{
	[TestFixture]
	public class LinearAlgebraTests
	{
		[Test]
		public void SparseMatrixInverseTimesMatrixIsIdentity() {
			// [[2,1],[1,3]]^-1 = 1/5 [[3,-1],[-1,2]]
			SimpleSparseMatrix a = new SimpleSparseMatrix(new double[,] { { 2, 1 }, { 1, 3 } });
			SimpleSparseMatrix inv = a.Inverse;
			// The determinant is 2·3 - 1·1 = 5, so the entries are 3/5, -1/5 and 2/5.
			Assert.AreEqual(0.6, inv[0, 0], 1e-12);
			Assert.AreEqual(-0.2, inv[0, 1], 1e-12);
			Assert.AreEqual(0.4, inv[1, 1], 1e-12);
			// The largest absolute entry of a·inv minus the identity must be 0 within the
			// tolerance.
			Assert.AreEqual(0, (a * inv - SimpleSparseMatrix.CreateIdentity(2)).MaxAbsNorm, 1e-12);
		}

		[Test]
		public void SparseMatrixInverseOfSingularMatrixThrows() {
			SimpleSparseMatrix a = new SimpleSparseMatrix(new double[,] { { 1, 2 }, { 2, 4 } });
			// The second row is twice the first, so the determinant is 0.
			Assert.Throws<ArithmeticException>(() => { SimpleSparseMatrix inv = a.Inverse; });
		}

		[Test]
		public void SparseMatrixBlocksPadAndStack() {
			SimpleSparseMatrix one = SimpleSparseMatrix.CreateIdentity(1);
			// [1 0] over [0 1] is the 2x2 identity, built from padded blocks
			SimpleSparseMatrix m = SimpleSparseMatrix.Stack(
				SimpleSparseMatrix.PadRight(one, 1), SimpleSparseMatrix.PadLeft(1, one));
			// PadRight adds a zero column after [1], PadLeft one before it, and Stack sets the two
			// rows one over the other.
			Assert.IsTrue((m - SimpleSparseMatrix.CreateIdentity(2)).IsZero);
			// Concat puts the column (1, 2) left of m, giving [[1, 1, 0], [2, 0, 1]]: row 1 reads
			// 2 in column 0 and 1 in column 2.
			SimpleSparseMatrix c = SimpleSparseMatrix.Concat(SimpleSparseMatrix.CreateColumnVec(new double[] { 1, 2 }), m);
			Assert.AreEqual(2, c.Height);
			Assert.AreEqual(3, c.Width);
			Assert.AreEqual(2, c[1, 0]);
			Assert.AreEqual(1, c[1, 2]);
			// Blocks 1 and 3 give diag(1, 3): trace 4, second column (0, 3).
			SimpleSparseMatrix d = SimpleSparseMatrix.CreateDiagonal(one, 3 * one);
			Assert.AreEqual(4, d.Trace, 1e-15);
			Assert.AreEqual(new double[] { 0, 3 }, d.GetColumn(1));
		}

		[Test]
		public void NetMatrixSolveSolvesSmallSystem() {
			// x + 2y = 5, 3x + 4y = 11  ->  x = 1, y = 2 (needs a row swap for the pivot)
			double[] x = new double[2];
			Assert.IsTrue(NetMatrixUtilities.ThreadInstance.Solve(new double[,] { { 1, 2 }, { 3, 4 } }, new double[] { 5, 11 }, x));
			Assert.AreEqual(1, x[0], 1e-12);
			Assert.AreEqual(2, x[1], 1e-12);
			// The rows are proportional, so Solve returns false; here a new instance is used, not
			// the thread instance.
			Assert.IsFalse(new NetMatrixUtilities().Solve(new double[,] { { 1, 2 }, { 2, 4 } }, new double[] { 1, 1 }, x));
		}

		[Test]
		public void MatrixUtilitiesSolvesJaggedSystem() {
			double[][] m = MatrixUtilities.createPrimitiveMatrix(2, 2);
			// A new matrix starts at zero, so only the diagonal is set: 2x = 2 and 4y = 2 give 1
			// and 0.5.
			m[0][0] = 2; m[1][1] = 4;
			double[] x = new double[2];
			Assert.IsTrue(MatrixUtilities.getThreadInstance().solve(m, new double[] { 2, 2 }, x));
			Assert.AreEqual(new double[] { 1, 0.5 }, x);
		}

		[Test]
		public void DiagonalizeSymmetrizableMatrix() {
			// A = C^-1 K with C = diag(1, 2), K = [[-2, 1], [1, -2]]: A = [[-2, 1], [0.5, -1]]
			// eigenvalues: l^2 + 3l + 1.5 = 0 -> (-3 +- sqrt(3)) / 2
			double[,] a = { { -2, 1 }, { 0.5, -1 } };
			double[,] p = new double[2, 2], pInv = new double[2, 2];
			double[] diag = new double[2];
			// Diagonalize fills pInv, diag and p; the eigenvalues come back here in ascending
			// order, about -2.37 then -0.63.
			Assert.IsTrue(NetMatrixUtilities.ThreadInstance.Diagonalize(a, pInv, diag, p));
			Assert.AreEqual((-3 - System.Math.Sqrt(3)) / 2, diag[0], 1e-12);
			Assert.AreEqual((-3 + System.Math.Sqrt(3)) / 2, diag[1], 1e-12);
			// P diag PInv rebuilds A
			SimpleSparseMatrix rebuilt = new SimpleSparseMatrix(p) * SimpleSparseMatrix.CreateDiagonal(diag) * new SimpleSparseMatrix(pInv);
			Assert.AreEqual(0, (rebuilt - new SimpleSparseMatrix(a)).MaxAbsNorm, 1e-12);
		}

		[Test]
		public void DiagonalizeRefusesRotation() {
			// a rotation generator has imaginary eigenvalues
			double[,] p = new double[2, 2], pInv = new double[2, 2];
			// [[0, 1], [-1, 0]] has l² + 1 = 0, so it has no real eigenvalues and Diagonalize
			// returns false.
			Assert.IsFalse(new NetMatrixUtilities().Diagonalize(new double[,] { { 0, 1 }, { -1, 0 } }, pInv, new double[2], p));
		}
	}
}
