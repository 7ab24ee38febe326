using System;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.Tests.Numerics
{
	[TestFixture]
	public class SolverTests
	{
		private class Square : NewtonEvaluator
		{
			private readonly NewtonEvaluation e = new NewtonEvaluation();

			public NewtonEvaluation evaluate(double x) {
				e.fn = x * x - 2;
				e.dFndX = 2 * x;
				return e;
			}
		}

		private class Atan : NewtonEvaluator
		{
			private readonly NewtonEvaluation e = new NewtonEvaluation();

			public NewtonEvaluation evaluate(double x) {
				e.fn = Math.Atan(x);
				e.dFndX = 1 / (1 + x * x);
				return e;
			}
		}

		private class Cubic : SingleParameterFunction
		{
			public double evaluate(double x) {
				return x * x * x - 8;
			}
		}

		/// <summary>Residuals of y = A exp(k x) through points of y = 2 exp(-0.5 x).</summary>
		private class ExpResiduals : MultiParameterFunction
		{
			public ErrorVector evaluate(double[] p) {
				double[] r = new double[4];
				for (int x = 0; x < 4; x++)
					r[x] = p[0] * Math.Exp(p[1] * x) - 2 * Math.Exp(-0.5 * x);
				return new ErrorVector(r);
			}
		}

		/// <summary>Residuals of the line a + b x through (0,1), (1,3), (2,4), (3,6).</summary>
		private class LineResiduals : MultiParameterFunction
		{
			private static readonly double[] ys = { 1, 3, 4, 6 };

			public ErrorVector evaluate(double[] p) {
				double[] r = new double[4];
				for (int x = 0; x < 4; x++)
					r[x] = p[0] + p[1] * x - ys[x];
				return new ErrorVector(r);
			}
		}

		/// <summary>Sum of squared residuals of a + b x through (0,0), (1,1), (2,2).</summary>
		private class LineSquareSum : MinimizedFunction
		{
			public double evaluate(double[] p) {
				double s = 0;
				for (int x = 0; x < 3; x++) {
					double r = p[0] + p[1] * x - x;
					s += r * r;
				}
				return s;
			}
		}

		private class Line : SimpleFunction.Interval
		{
			private readonly double k, c;

			internal Line(double min, double max, double k, double c) : base(min, true, max, false) {
				this.k = k;
				this.c = c;
			}

			public override double evaluate(double x) {
				return k * x + c;
			}
		}

		[Test]
		public void NewtonFindsSquareRootOfTwo() {
			Assert.AreEqual(Math.Sqrt(2), new NewtonRaphsonSolver(20).solve(new Square(), 1), 1e-12);
		}

		[Test]
		public void NewtonWithDifferenceDerivativeFindsCubeRoot() {
			Assert.AreEqual(2, new NewtonRaphsonSolver(50).solve(new Cubic(), 3, 1e-7), 1e-6);
		}

		[Test]
		public void CarefulNewtonConvergesWherePlainStepsDiverge() {
			// From x = 2, full Newton steps on atan overshoot ever further (2 -> -3.5 -> 14 ...).
			Assert.IsTrue(Math.Abs(new NewtonRaphsonSolver(10).solve(new Atan(), 2)) > 100);
			Assert.AreEqual(0, new NewtonRaphsonSolver(30).SolveCarefully(new Atan(), 2), 1e-9);
		}

		[Test]
		public void MultiNewtonFitsExponential() {
			MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver(50);
			MultiNewtonRaphsonSolver.SolveResult result = solver.Solve(new ExpResiduals(), new double[] { 1.5, -0.3 }, new double[] { 1e-9, 1e-9 });
			Assert.IsTrue(result.Converged);
			Assert.AreEqual(2, result.ResultVec[0], 1e-6);
			Assert.AreEqual(-0.5, result.ResultVec[1], 1e-6);
		}

		[Test]
		public void MultiNewtonFailsOnIllegalGuess() {
			MultiNewtonRaphsonSolver solver = new MultiNewtonRaphsonSolver(5);
			Assert.IsNull(solver.solve(new IllegalEverywhere(), new double[] { 1 }, new double[] { 1e-6 }));
		}

		private class IllegalEverywhere : MultiParameterFunction
		{
			public ErrorVector evaluate(double[] p) {
				return ErrorVector.Illegal;
			}
		}

		[Test]
		public void CovarianceOfLineFitIsInverseNormalMatrix() {
			// Half the Hessian is [[3, 3], [3, 5]]; its inverse is [[5/6, -1/2], [-1/2, 1/2]].
			double[][] c = new CovarianceCalculator(new LineSquareSum(), new double[] { 1e-3, 1e-3 })
				.calculateCovarianceMatrix(new double[] { 0, 1 });
			Assert.AreEqual(5.0 / 6, c[0][0], 1e-6);
			Assert.AreEqual(-0.5, c[0][1], 1e-6);
			Assert.AreEqual(-0.5, c[1][0], 1e-6);
			Assert.AreEqual(0.5, c[1][1], 1e-6);
		}

		[Test]
		public void MinimumAnalyserRatesLineFit() {
			// Best line 1.1 + 1.6 x: residuals -0.1, 0.3, -0.3, 0.1, so S = 0.2 and s^2 = 0.1;
			// var(b) = s^2 / Sxx = 0.1 / 5, var(a) = s^2 sum x^2 / (n Sxx) = 0.1 * 14 / 20.
			MinimumAnalyser.Analysis a = new MinimumAnalyser(new LineResiduals(), new double[] { 1e-4, 1e-4 })
				.AnalyseMinimum(new double[] { 1.1, 1.6 });
			Assert.AreEqual(2, a.NDF);
			Assert.AreEqual(0.2, a.SquareErrSum, 1e-12);
			Assert.AreEqual(Math.Sqrt(0.07), a.Errors[0], 1e-6);
			Assert.AreEqual(Math.Sqrt(0.02), a.Errors[1], 1e-6);
		}

		[Test]
		public void SimpleFunctionEvaluatesByInterval() {
			SimpleFunction f = new SimpleFunction(new SimpleFunction.Interval[] {
				new Line(0, 1, 2, 0), new Line(2, 3, -1, 5) });
			Assert.AreEqual(1, f.evaluate(0.5));
			Assert.IsNaN(f.evaluate(1.5));
			Assert.IsNaN(f.evaluate(1));          // upper bound left out
			Assert.AreEqual(2.5, f.evaluate(2.5));
			Assert.AreEqual(1, f.getIntervalsOverSpan(1.5, 4).Length);
			Bounds b = new Bounds();
			f.getMinMaxOver(0.5, 2.5, b);
			Assert.IsTrue(b.isValid);
			Assert.AreEqual(1, b.min, 1e-12);
			Assert.AreEqual(3, b.max, 0.05);
		}

		[Test]
		public void RCPolyFitterFollowsLineThroughShiftedTimes() {
			// value = 5 + 2 t; coefficients are in powers of t - 10, the last input time.
			RCPolyFitter fitter = new RCPolyFitter(1, 1e6);
			for (int t = 0; t <= 10; t++)
				fitter.InputAbsolute(5 + 2 * t, t);
			RCPolyFitter.Fit fit = fitter.Solve();
			Assert.AreEqual(25, fit.GetCoeff(0), 1e-6);
			Assert.AreEqual(2, fit.GetCoeff(1), 1e-6);
			Assert.AreEqual(29, fit.Evaluate(12), 1e-6);
		}

		[Test, Timeout(10000)]
		public void OverlappingPolyFilterKeepsALineWithANarrowWindow() {
			// A width of 4 starts a fit at every sample; a line is fitted, and blended, exactly.
			double[] data = new double[20];
			for (int i = 0; i < data.Length; i++)
				data[i] = 3 + 0.5 * i;
			double[] filtered = OverlappingPolyFilter.Filter(4, 1, data);
			for (int i = 0; i < data.Length; i++)
				Assert.AreEqual(data[i], filtered[i], 1e-6, "sample " + i);
		}

		[Test]
		public void RCPolyFitterForgetsOldValues() {
			// With tau = 4 and q = exp(-1/4), the 20 recent 10s weigh sum q^j (j < 20) against
			// sum q^j (j < 40) for all: the mean is 10 / (1 + q^20) = 10 / (1 + exp(-5)).
			RCPolyFitter fitter = new RCPolyFitter(0, 4);
			for (int t = 0; t <= 40; t++)
				fitter.InputAbsolute(t <= 20 ? 0 : 10, t);
			Assert.AreEqual(10 / (1 + Math.Exp(-5)), fitter.Solve().GetCoeff(0), 1e-9);
		}
	}
}
