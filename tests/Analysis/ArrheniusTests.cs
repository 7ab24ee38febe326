using System;
using NUnit.Framework;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Analysis.Arrhenius;

namespace GaltaVan.Tests.Analysis
{
	[TestFixture]
	public class ArrheniusTests
	{
		const double R = 8.3145;

		// Heat flows of a reaction with Ea 80 kJ/mol that gives 2 mW at 50 C.
		static double HeatFlow(double celsius) {
			return 2e-3 * Math.Exp(-80000 / R * (1 / (celsius + 273.15) - 1 / 323.15));
		}

		[Test]
		public void ActivationEnergyFittedToHeatFlowsAtThreeTemperatures() {
			ArrheniusDataPair[] pairs = {
				new ArrheniusDataPair(HeatFlow(40), 40),
				new ArrheniusDataPair(HeatFlow(50), 50),
				new ArrheniusDataPair(HeatFlow(60), 60) };
			ArrheniusCalculator calculator = new ArrheniusCalculator();
			ArrheniusCalculator.RegressionResult result = calculator.Calculate(pairs);
			Assert.AreEqual(80000, result.EA, 1e-6);
			Assert.AreEqual(1, result.NDF);
			// The fitted heat flow at another temperature follows the same law.
			Assert.AreEqual(HeatFlow(70), calculator.CalculateP0s(result, new double[] { 70 })[0], 1e-12);
		}

		[Test]
		public void FitOfOneTemperatureIsRefused() {
			ArrheniusDataPair[] pairs = { new ArrheniusDataPair(HeatFlow(50), 50) };
			Assert.Throws<CalculationFailedException>(() => new ArrheniusCalculator().Calculate(pairs));
		}
	}
}
