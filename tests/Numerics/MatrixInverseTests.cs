/*
 * Inverts [[0, 1], [2, 3]] as a GenericMatrix over doubles. The zero first pivot forces a row
 * exchange, and with determinant -2 the inverse is [[3, -1], [-2, 0]] / -2 = [[-1.5, 0.5], [1,
 * 0]].
 */
using NUnit.Framework;
using GaltaVan.LabAssistant.Util.Regulation;

namespace GaltaVan.Tests.Numerics
{
	[TestFixture]
	public class MatrixInverseTests
	{
		[Test]
		public void GenericMatrixInverseExchangesRowsAtAZeroPivot() {
			Algebra<double> reals = new Algebra<double>(0,
				delegate(double a, double b) { return a + b; },
				delegate(double a, double b) { return a - b; },
				delegate(double a, double b) { return a * b; },
				delegate(double a) { return 1 / a; });
			GenericMatrix<double> m = new GenericMatrix<double>(new double[,] { { 0, 1 }, { 2, 3 } }, reals);
			GenericMatrix<double> inverse = m.Inverse;
			Assert.AreEqual(-1.5, inverse[0, 0], 1e-12);
			Assert.AreEqual(0.5, inverse[0, 1], 1e-12);
			Assert.AreEqual(1, inverse[1, 0], 1e-12);
			Assert.AreEqual(0, inverse[1, 1], 1e-12);
		}
	}
}
