using System;
using NUnit.Framework;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Analysis.Kinetics;

namespace GaltaVan.Tests.Analysis
{
	[TestFixture]
	public class KineticsTests
	{
		// A first-order reaction A -> products, 1 mol/l of A in 1 l, k = 1/3600 s-1, dH = 2 J/mol.
		static KineticsCalculator.SolutionInputParameters Model(DoubleEx k) {
			KineticsCalculator.ReacTerm a = new KineticsCalculator.ReacTerm((DoubleEx)1.0, (DoubleEx)1.0, (DoubleEx)1.0);
			return new KineticsCalculator.SolutionInputParameters(k, (DoubleEx)1.0, new KineticsCalculator.ReacTerm[] { a });
		}

		// The heat flow of that reaction: dH V k [A]0 exp(-k t).
		static KineticsCalculator Measured(int n) {
			double[] times = new double[n];
			double[] powers = new double[n];
			for (int i = 0; i < n; i++) {
				times[i] = i * 20.0;
				powers[i] = 2.0 / 3600 * Math.Exp(-times[i] / 3600);
			}
			return new KineticsCalculator(powers, times);
		}

		[Test]
		public void RateConstantAndEnthalpyFittedToAHeatFlow() {
			KineticsCalculator.Result result = Measured(1000).Fit(Model(DoubleEx.Undefined), Model(DoubleEx.Undefined), "l");
			// The fit simulates the reaction in steps, so it lands within a per cent.
			Assert.AreEqual(1.0 / 3600, result.output.k, 1e-2 / 3600);
			Assert.AreEqual(2.0, result.output.dH, 2e-2);
			Assert.AreEqual(1000 - 2, result.NDF);
		}

		[Test]
		public void SimulatedCurveFollowsTheDecayWithLongSteps() {
			KineticsCalculator.Result result = new KineticsCalculator.Result();
			result.output.modelParameters = Model((DoubleEx)(1.0 / 3600));
			result.output.dH = 2.0;
			// Steps of 600 s, a sixth of the time constant: fourth order keeps to a few ppm.
			IDoubleVector curve = KineticsCalculator.CalculateCurve(result, 0, 600, 13);
			for (int i = 0; i < 13; i++)
				Assert.AreEqual(2.0 / 3600 * Math.Exp(-i / 6.0), curve[i], 1e-4 * 2.0 / 3600);
		}

		[Test]
		public void RisingHeatFlowGivesNoGuessForADecayModel() {
			double[] times = { 0, 10, 20, 30, 40 };
			double[] powers = { 1, 2, 3, 4, 5 };
			Assert.Throws<CalculationFailedException>(() =>
				new KineticsCalculator(powers, times).Fit(Model(DoubleEx.Undefined), Model(DoubleEx.Undefined), "l"));
		}
	}
}
