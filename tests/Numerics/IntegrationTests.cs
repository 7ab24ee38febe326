using System;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.Tests.Numerics
{
	[TestFixture]
	public class IntegrationTests
	{
		private static ArrayDoubleVector vector(params double[] values) {
			return new ArrayDoubleVector(values);
		}

		[Test]
		public void SamplesAreIntegratedBetweenLimitsInsideSegments() {
			// y = x sampled at 0..3: the integral from 0.5 to 2.5 is (2.5² - 0.5²) / 2 = 3.
			ArrayDoubleVector x = vector(0, 1, 2, 3);
			Assert.AreEqual(3.0, DoubleVectorIntegrator.integrate(0.5, 2.5, x, vector(0, 1, 2, 3)), 1e-12);
			Assert.AreEqual(-3.0, DoubleVectorIntegrator.integrate(2.5, 0.5, x, vector(0, 1, 2, 3)), 1e-12);
			// Without interpolation only the whole segment 1..2 lies inside.
			Assert.AreEqual(1.5, DoubleVectorIntegrator.integrate(0.5, 2.5, x, vector(0, 1, 2, 3), false, false), 1e-12);
		}

		[Test]
		public void BrokenAndUndefinedSegmentsCountNothing() {
			ArrayDoubleVector x = vector(0, 1, 2, 3);
			ArrayBoolVector connect = new ArrayBoolVector(new bool[] { true, false, true, true });
			// Segment 1..2 is broken off: 0.5 + 2.5 of the 4.5 under y = x remain; an undefined first
			// sample drops the segment 0..1 (0.5).
			Assert.AreEqual(3.0, DoubleVectorIntegrator.integrate(0, 3, x, vector(0, 1, 2, 3), null, connect, true, true), 1e-12);
			Assert.AreEqual(4.0, DoubleVectorIntegrator.integrate(0, 3, x, vector(double.NaN, 1, 2, 3)), 1e-12);
		}

		private class Bowl : MinimizedFunction
		{
			public double evaluate(double[] p) {
				return (p[0] - 3) * (p[0] - 3) + (p[1] + 1) * (p[1] + 1);
			}
		}

		[Test]
		public void RandomOptimizerMovesTheGuessToTheMinimum() {
			double[] guess = { 0, 0 };
			RandomOptimizer.minimize(new Bowl(), guess, new double[] { 5, 5 }, 20);
			Assert.AreEqual(3, guess[0], 0.05);
			Assert.AreEqual(-1, guess[1], 0.05);
		}
	}
}
