/*
 * Exercises the least-squares fitters. It covers a straight-line fit and its error estimates, a
 * parabola through exact points, and the null result when the data cannot fix a solution. It also
 * edits an accumulated fit by subtracting, scaling and shifting, solves a three-unknown sparse
 * system, and checks ErrorVector sums, the vector scanner's search and interpolation, and a window
 * fitter whose ring grows after purging. LineFitter gives each point the row (1, x), so vector[0]
 * is the intercept and vector[1] the slope.
 */
using System;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.Tests.Numerics
{
	[TestFixture]
	public class FitterTests
	{
		private static LeastSquareFitter LineFitter(double[] xs, double[] ys) {
			LeastSquareFitter fitter = new LeastSquareFitter(2);
			fitter.beginFit();
			for (int i = 0; i < xs.Length; i++)
				fitter.addLine(new double[] { 1, xs[i] }, ys[i]);
			return fitter;
		}

		[Test]
		public void LineFittedThroughPoints() {
			// points (0,1) (1,3) (2,4) (3,6): slope 1.6, intercept 1.1, residuals -0.1 0.3 -0.3 0.1
			LeastSquareFitter.RatedFit fit = LineFitter(new double[] { 0, 1, 2, 3 }, new double[] { 1, 3, 4, 6 }).solveAndRate();
			Assert.AreEqual(1.1, fit.vector[0], 1e-12);
			Assert.AreEqual(1.6, fit.vector[1], 1e-12);
			// Squared residuals 0.01 + 0.09 + 0.09 + 0.01 sum to 0.2; four points less two
			// parameters leave ndf 2.
			Assert.AreEqual(0.2, fit.squareError, 1e-12);
			Assert.AreEqual(2, fit.ndf);
			// var(slope) = s^2 / Sxx = (0.2 / 2) / 5
			Assert.AreEqual(0.02, fit.estimatedSquareErrors[1], 1e-12);
		}

		[Test]
		public void PolyFitterFitsParabola() {
			// y = 2 - x + 0.5 x^2 through five exact points
			PolyFitter fitter = new PolyFitter(2);
			fitter.BeginFit();
			for (int x = -2; x <= 2; x++)
				fitter.Add(x, 2 - x + 0.5 * x * x);
			double[] c = fitter.Solve();
			Assert.AreEqual(2, c[0], 1e-12);
			Assert.AreEqual(-1, c[1], 1e-12);
			Assert.AreEqual(0.5, c[2], 1e-12);
		}

		[Test]
		public void TooFewPointsGiveNoSolution() {
			// Both x values are 2, so the two columns are proportional and no unique line exists;
			// a fitter with no lines gives null as well.
			Assert.IsNull(LineFitter(new double[] { 2, 2 }, new double[] { 1, 3 }).solve());
			Assert.IsNull(new LeastSquareFitter(1).solveAndRate());
		}

		[Test]
		public void SubtractScaleAndShiftKeepTheFit() {
			LeastSquareFitter fitter = LineFitter(new double[] { 0, 1, 2 }, new double[] { 1, 3, 5 });
			fitter.addLine(new double[] { 1, 9 }, 100);
			// Adding and then subtracting the same line leaves the sums as they were.
			fitter.subtractLine(new double[] { 1, 9 }, 100);
			// Scaling every sum by 0.5 weights all lines alike and leaves the solution unchanged.
			fitter.scale(0.5);
			// moving x by +1 and y by -2 turns y = 1 + 2x into y = -3 + 2x
			fitter.shiftVariable(1, 1);
			fitter.shiftRightside(-2);
			LeastSquareFitter.RatedFit fit = fitter.solveAndRate();
			Assert.AreEqual(-3, fit.vector[0], 1e-9);
			Assert.AreEqual(2, fit.vector[1], 1e-9);
			// The three points lie exactly on the line, so no residual remains after the shifts.
			Assert.AreEqual(0, fit.squareError, 1e-9);
		}

		[Test]
		public void SparseFitterSolvesBandedSystem() {
			// three unknowns tied pairwise: a = 1, b - a = 1, c - b = 1 -> 1, 2, 3
			LeastSquareFitter fitter = new LeastSquareFitter(3, true);
			// The weights differ (2.0, then 1.0), but each equation holds exactly at 1, 2, 3, so
			// the solution does not depend on them.
			fitter.addLine(new double[] { 1, 0, 0 }, 1, 2.0, false);
			fitter.addLine(new double[] { -1, 1, 0 }, 1, 1.0, false);
			fitter.addLine(new double[] { 0, -1, 1 }, 1, 1.0, false);
			double[] x = fitter.solve();
			Assert.AreEqual(1, x[0], 1e-12);
			Assert.AreEqual(2, x[1], 1e-12);
			Assert.AreEqual(3, x[2], 1e-12);
		}

		[Test]
		public void ErrorVectorSumsSquaresAndIllegalIsInfinite() {
			// Only the first 2 of the 3 entries count: 9 + 16 = 25, and the 100 is left out.
			Assert.AreEqual(25, new ErrorVector(new double[] { 3, 4, 100 }, 2).SumSqError());
			// Illegal carries no array and rates as infinitely bad.
			Assert.IsNull(ErrorVector.Illegal.Array);
			Assert.AreEqual(double.PositiveInfinity, ErrorVector.Illegal.SumSqError());
		}

		[Test]
		public void ScannerFindsAndInterpolates() {
			ArrayDoubleVector x = new ArrayDoubleVector(new double[] { 0, 10, 20 });
			IncrementalVectorScanner scanner = new IncrementalVectorScanner(x);
			// findLastLower gives the last index at or below the value: 15 and 10 both give 1, and
			// a value below every x gives -1.
			Assert.AreEqual(1, scanner.findLastLower(15));
			Assert.AreEqual(1, scanner.findLastLower(10));
			Assert.AreEqual(-1, scanner.findLastLower(-1));
			// findFirstHigher gives the first index above the value, or -1 past the end.
			Assert.AreEqual(2, scanner.findFirstHigher(15));
			Assert.AreEqual(0, scanner.findFirstHigher(-5));
			Assert.AreEqual(-1, scanner.findFirstHigher(21));
			double[] y = { 0, 100, 50 };
			// Between points the values are interpolated linearly: 5 is halfway from 0 to 100, 15
			// halfway from 100 to 50; outside the range the end value is held.
			Assert.AreEqual(50, scanner.interpolate(y, 5), 1e-12);
			Assert.AreEqual(75, scanner.interpolate(y, 15), 1e-12);
			Assert.AreEqual(50, scanner.interpolate(y, 99));
			Assert.AreEqual(0, scanner.interpolate(y, -99));
		}

		[Test]
		public void WindowStaysFullWhenItsRingGrowsAfterPurging() {
			// One sample a second fills the 10 s window and purges; ten a second then outgrow the
			// 16-slot ring.
			WindowFitter fitter = new WindowFitter(10, 2, (object context, double t, double y, double[] line, out double rgt) => { line[0] = 1; line[1] = t; rgt = y; }, null);
			for (int t = 0; t <= 20; t++)
				fitter.addAbsolute(t, t);
			for (int k = 1; k <= 9; k++)
				fitter.addAbsolute(20 + k / 10.0, 20 + k / 10.0);
			WindowFitter.Fit fit = fitter.solveAndRate();
			Assert.IsTrue(fit.isWindowFull);
			// The window covers the last 10 s before the newest time, 20.9, so it starts at 10.9.
			Assert.AreEqual(10.9, fit.startTime, 1e-9);
		}
	}
}
