using System;

namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// Minimises a function whose evaluation may be noisy (a measurement) by random search: each
	/// step evaluates samples spread uniformly within ±delta around the guess and moves to the best
	/// one if it beats the guess; a step without gain halves the deltas. The search ends when the
	/// deltas have shrunk to a thousandth of their start.
	/// </summary>
	public class RandomOptimizer
	{
		private const double finalShrink = 1e-3;

		/// <summary>Refines guess in place; guessDelta holds the first search half-widths.</summary>
		public static double minimize(MinimizedFunction function, double[] guess, double[] guessDelta, int nSamplesPerStep)
		{
			return minimize(function, guess, guessDelta, nSamplesPerStep, new Random(0));
		}

		public static double minimize(MinimizedFunction function, double[] guess, double[] guessDelta, int nSamplesPerStep, Random random)
		{
			double[] delta = (double[])guessDelta.Clone();
			double best = function.evaluate((double[])guess.Clone());
			for (double scale = 1; scale > finalShrink; )
			{
				double[] bestSample = null;
				for (int s = 0; s < nSamplesPerStep; s++)
				{
					double[] sample = new double[guess.Length];
					for (int i = 0; i < guess.Length; i++)
						sample[i] = guess[i] + delta[i] * (2 * random.NextDouble() - 1);
					double value = function.evaluate((double[])sample.Clone());
					if (value < best)
					{
						best = value;
						bestSample = sample;
					}
				}
				if (bestSample != null)
				{
					Array.Copy(bestSample, guess, guess.Length);
				}
				else
				{
					scale *= 0.5;
					for (int i = 0; i < delta.Length; i++)
						delta[i] *= 0.5;
				}
			}
			return best;
		}
	}
}
