/*
 * Tests the optimizers on equation sets whose rows hold the linear coefficients and return the
 * data value negated. Line fits y = a + b t with LinearOptimizer alone. With Decay, Guesser and
 * RestrainedOptimizer set the non-linear k through the Decay itself, while A is solved linearly.
 * ErrorEstimator is checked against the standard errors of the line fit.
 */
using System;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Optimizer;

namespace GaltaVan.Tests.Numerics
{
	[TestFixture]
	public class OptimizerTests
	{
		// y = a + b t: linear in a and b.
		private class Line : LinearEquationSet
		{
			internal double[] t, y;
			public int getNumEquations() { return t.Length; }
			public int getEquationWidth() { return 2; }
			public void Update() { }
			public double getEquation(int index, double[] eval) {
				eval[0] = 1;
				eval[1] = t[index];
				return -y[index];
			}
		}

		// y = A exp(-k t): linear in A, non-linear in k, which a setter gives the equations.
		private class Decay : LinearEquationSet, ParameterSetter
		{
			internal double[] t, y;
			internal double k;
			internal double[] column;
			public void Set(double value) { k = value; }
			public int getNumEquations() { return t.Length; }
			public int getEquationWidth() { return 1; }
			/// <summary>
			/// getEquation reads the column built here, so after Set changes k the column is stale
			/// until Update runs again.
			/// </summary>
			public void Update() {
				column = new double[t.Length];
				for (int i = 0; i < t.Length; i++)
					column[i] = Math.Exp(-k * t[i]);
			}
			public double getEquation(int index, double[] eval) {
				eval[0] = column[index];
				return -y[index];
			}
		}

		private static Decay decay(double a, double k) {
			Decay d = new Decay();
			d.t = new double[] { 0, 0.5, 1, 1.5, 2, 3, 4 };
			d.y = new double[d.t.Length];
			for (int i = 0; i < d.t.Length; i++)
				d.y[i] = a * Math.Exp(-k * d.t[i]);
			return d;
		}

		private static Line line() {
			Line l = new Line();
			l.t = new double[] { 0, 1, 2, 3 };
			l.y = new double[] { 0, 1, 1, 2 };
			return l;
		}

		[Test]
		public void LinearOptimizerSolvesTheFreeParametersAndKeepsTheSetOnes() {
			LinearOptimizer free = new LinearOptimizer(line());
			Assert.AreEqual(0.2, free.optimize(), 1e-12);
			Assert.AreEqual(0.1, free.getValue(0), 1e-12);
			Assert.AreEqual(0.6, free.getValue(1), 1e-12);

			LinearOptimizer throughOrigin = new LinearOptimizer(line());
			// Fixing parameter 0 at 0 leaves the slope Σty / Σt² = (0 + 1 + 2 + 6) / (0 + 1 + 4 +
			// 9) = 9/14.
			throughOrigin.getParameterSetter(0).Set(0);
			throughOrigin.optimize();
			Assert.AreEqual(0, throughOrigin.getValue(0));
			Assert.AreEqual(9.0 / 14, throughOrigin.getValue(1), 1e-12);
		}

		[Test]
		public void GuessAndRestrainedOptimizerFindTheMinimum() {
			Decay d = decay(3, 0.7);
			LinearOptimizer linear = new LinearOptimizer(d);
			// Parameter 0 is k, set through the Decay; parameter 1 is A, the linear optimizer's
			// first unknown.
			ParameterSetter[] parameters = { d, linear.getParameterSetter(0) };
			// k is searched over 1e-3 to 1e3 and A over 1 to 10, and the guess need only land
			// within 0.35 of k.
			double[] values = new Guesser(linear, parameters).guess(new Guesser.Input[] {
				new Guesser.ExponentialRange(1e-3, 1e3), new Guesser.ExponentialRange(1, 10) });
			Assert.AreEqual(0.7, values[0], 0.35);

			// The optimizer refines values in place, so they hold the optimum afterwards.
			double chiSquare = new RestrainedOptimizer(linear, parameters).optimize(values);
			Assert.AreEqual(0.7, values[0], 1e-5);
			Assert.AreEqual(3, values[1], 1e-5);
			Assert.Less(chiSquare, 1e-10);
		}

		[Test]
		public void RestrainedOptimizerKeepsTheSignOfAParameter() {
			// The data grow, so the unrestrained best fit has k = -0.5; k starts positive and stays so.
			Decay d = decay(3, -0.5);
			LinearOptimizer linear = new LinearOptimizer(d);
			ParameterSetter[] parameters = { d, linear.getParameterSetter(0) };
			// Starts from k = 1 and A = 0.
			double[] values = { 1, 0 };
			new RestrainedOptimizer(linear, parameters).optimize(values);
			// k ends just above zero: the restraint keeps it from crossing to the negative best
			// fit.
			Assert.Greater(values[0], 0);
			Assert.Less(values[0], 1e-3);
		}

		[Test]
		public void ErrorEstimatorGivesTheStandardErrorsOfALineFit() {
			LinearOptimizer linear = new LinearOptimizer(line());
			linear.optimize();
			ParameterSetter[] parameters = { linear.getParameterSetter(0), linear.getParameterSetter(1) };
			// s² = 0.2 / 2 = 0.1 and Sxx = 5, so var(b) = 0.1 / 5 and var(a) = s² Σt² / (n Sxx) =
			// 0.1 · 14 / 20 = 0.1 · 0.7.
			ErrorEstimator.ErrorEstimate estimate = new ErrorEstimator(linear, parameters)
				.estimateError(new double[] { 0.1, 0.6 });
			Assert.AreEqual(2, estimate.getNDF());
			Assert.AreEqual(0.2, estimate.getCHISQ(), 1e-12);
			Assert.AreEqual(Math.Sqrt(0.1 * 0.7), estimate.getEstimatedError(0), 1e-9);
			Assert.AreEqual(Math.Sqrt(0.1 / 5), estimate.getEstimatedError(1), 1e-9);
		}
	}
}
