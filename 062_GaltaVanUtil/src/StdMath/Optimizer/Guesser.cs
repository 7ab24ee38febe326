using System;

namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// Finds starting values for a RestrainedOptimizer: each non-linear parameter is scanned over
	/// its search range (its Input), one parameter at a time and in a few rounds, keeping the
	/// point with the least squared error. The linear parameters among the setters are solved for
	/// at every point, so their inputs are not read.
	/// </summary>
	public class Guesser
	{
		private const int nSteps = 16;
		private const int nRounds = 3;

		private readonly LinearOptimizer linearOptimizer;
		private readonly ParameterSetter[] parameters;

		/// <summary>A search range of one parameter.</summary>
		public abstract class Input
		{
			/// <summary>The value at fraction (0 to 1) of the range.</summary>
			public abstract double getValue(double fraction);
		}

		/// <summary>A range from min to max scanned in equal ratios (for positive limits).</summary>
		public class ExponentialRange : Input
		{
			private readonly double min;
			private readonly double max;

			public ExponentialRange(double min, double max)
			{
				this.min = min;
				this.max = max;
			}

			public override double getValue(double fraction)
			{
				return min * Math.Pow(max / min, fraction);
			}
		}

		public Guesser(LinearOptimizer linearOptimizer, ParameterSetter[] parameters)
		{
			this.linearOptimizer = linearOptimizer;
			this.parameters = parameters;
		}

		/// <summary>
		/// The best values found, parallel to the setters; inputs holds the range of each.
		/// </summary>
		public double[] guess(Input[] inputs)
		{
			double[] best = new double[parameters.Length];
			for (int i = 0; i < best.Length; i++)
				if (linearOptimizer.getLinearIndex(parameters[i]) < 0)
					best[i] = inputs[i].getValue(0.5);
			double bestValue = linearOptimizer.evaluate(parameters, best);
			for (int round = 0; round < nRounds; round++)
			{
				for (int i = 0; i < parameters.Length; i++)
				{
					if (linearOptimizer.getLinearIndex(parameters[i]) >= 0)
						continue;
					for (int step = 0; step < nSteps; step++)
					{
						double[] trial = (double[])best.Clone();
						trial[i] = inputs[i].getValue(step / (double)(nSteps - 1));
						double value = linearOptimizer.evaluate(parameters, trial);
						if (value < bestValue)
						{
							bestValue = value;
							best = trial;
						}
					}
				}
			}
			// Leaves the model at the point returned.
			linearOptimizer.evaluate(parameters, best);
			return best;
		}
	}
}
