/*
 * Feeds the same seeded noisy ramp to both condition checkers point by point, prints each step
 * where their satisfied flags disagree, then reports fit evaluations per point.
 */
using System;

namespace GaltaVan.LabAssistant.Devices
{
	class CondTest {

		public static void Test()
		{

		double wLen=1800;

		FlexWindowSignalConditionsChecker cond = new FlexWindowSignalConditionsChecker(wLen);
		
		SlowSignalConditionsChecker condSlow = new SlowSignalConditionsChecker(wLen);

		cond.ConditionStdDev = 0.2e-6;
		cond.ConditionSlope = 5.555555555555555e-7;

		condSlow.ConditionStdDev = 0.2e-6;
		condSlow.ConditionSlope = 5.555555555555555e-7;

		Random random = new Random(12345);
	
		int max = 3000;

		// Trend slope is half the slope limit (5.5556e-7 / 2), and uniform noise of ±2e-7 has a
		// std dev near 1.15e-7, below the 0.2e-6 limit.
		double k = 2.7777777777777776e-7;

		for (int i = 0; i < max; i++) {
			
			// Steps of 1 exceed the checkers' 0.9 minimum interval, so no points are averaged
			// together.
			double t = i+5;

			double eps = 50e-9;
			double y = eps + k * t + (random.NextDouble()*2.0-1.0)*2.0e-7;
			
			if (i==901) {
				Console.WriteLine("901");
			}

			cond.AddPoint(t, y);

			condSlow.AddPoint(t, y);

			bool sat1 = cond.AreConditionsSatisfied;
			bool sat2 = condSlow.AreConditionsSatisfied;

			if (sat1 != sat2) {
				double stdDev = condSlow.BestStdDev;
				double slope = condSlow.BestAbsSlope;
				int age =  condSlow.AgeSatisfaction;
				double s= 	cond.DebugEvalStdDev(age);
				double sl = 	cond.DebugEvalSlope(age);

				Console.WriteLine("Mismatch at i=" + i + " stdDev:"+stdDev+" slope:"+slope);
			}

				if (cond.AreConditionsSatisfied) 
				{
					Console.WriteLine("Satisfied! at i="+i);
				}
		}

		// The divisor here is 3000 − 1800/2 = 2100.
		Console.WriteLine("numSolves/point: "+(cond.NumSolves/(max-(double)wLen/2.0)));
		Console.WriteLine("Done");
		}

	}
}
