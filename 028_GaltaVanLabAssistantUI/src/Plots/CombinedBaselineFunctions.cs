using GaltaVan.LabAssistant.DataSets;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.Util.StdMath.Function;


namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// This class represents the baseline functions in a dataset and collects
	/// them into one contiguous function.
	/// </summary>
	public class CombinedBaselineFunctions : BaselineFunctionBase
	{

		/// <summary>
		/// Constructor for this class.
		/// </summary>
		/// <param name="table">Dataset containing the baseline functions.</param>
		/// <param name="subtractX">Indicates if the baseline function should be subtracted in the x direction.</param>
		public CombinedBaselineFunctions(TableValue table, string columnName, bool subtractX)
			: base(table, columnName, subtractX)
		{

		}

		/// <summary>
		/// Constructor for this class.
		/// </summary>
		/// <param name="table">Dataset containing the baseline functions.</param>
		/// <param name="subtractX">Indicates if the baseline function should be subtracted in the x direction.</param>
		public CombinedBaselineFunctions(TableValue table, bool subtractX)
			: this(table, null, subtractX)
		{
		}

		/// <summary>
		/// Returns a CombinedBaselineFunctions object if baseline section exists in the dataset.
		/// </summary>
		/// <param name="table">Dataset containing the baseline function.</param>
		/// <param name="columnName">Name of the y column for which to get the baselines.</param>
		/// <param name="subtractX">Indicates if the baseline should be subtracted in the x direction.</param>
		public static SimpleFunction CreateBaselineFunctionIfExists(TableValue table, string columnName, bool subtractX)
		{
			// Callers always get a SimpleFunction; a NullFunction stands in when the dataset has
			// no baseline.
			if (!BaselineSubtractor.HasBaseline(table))
				return new NullFunction();

			return new CombinedBaselineFunctions(table, columnName, subtractX);
		}

		public static SimpleFunction CreateBaselineFunctionIfExists(TableValue table, bool subtractX)
		{
			return CreateBaselineFunctionIfExists(table, null, subtractX);
		}

		/// <summary>
		/// Creates an interval for this function.
		/// </summary>
		/// <param name="function">Baseline function for the interval.</param>
		/// <param name="start">Start of the interval.</param>
		/// <param name="end">End of the interval.</param>
		protected override SimpleFunction.Interval CreateInterval(BaselineFunction function, double start, double end)
		{
			return new BaselineInterval(this, function, start, end);
		}

		/// <summary>
		/// Calculates the integral over a specific interval of the baseline function.
		/// </summary>
		/// <param name="from">Start position of intregration.</param>
		/// <param name="to">End position of integration.</param>
		/// <param name="ignoreGaps">Indicates whether to ignore any gaps of the baseline function.</param>
		/// <returns>The calculated integration value.</returns>
		public override double integrate(double from, double to, bool ignoreGaps)
		{
			// Uses the intervals as last built; this does not rebuild. Stretches between intervals
			// contribute nothing.
			double ret = 0.0;
			// The break below relies on intervals being in ascending order, as sections are read
			// in order.
			for (int i = 0; i < intervals.Length; i++)
			{
				BaselineInterval interval = (BaselineInterval)intervals[i];
				double mn = interval.MinX;
				double mx = interval.MaxX;

				//   cut
				if (mn >= to)
					break;
				if (mx <= from)
					continue;
				// Clip to the requested range. For example, interval 5..15 with range 10..20
				// integrates 5's part from 10 to 15.
				if (mn < from)
					mn = from;
				if (mx > to)
					mx = to;

				// Baseline functions take unshifted times, so the clipped limits are moved back.
				// With origin 4, the clipped range 6..16 integrates 10..20.
				if (shouldSubtractTimeOriginX)
				{
					mn += timeOriginX;
					mx += timeOriginX;
				}

				ret += interval.function.integrate(mn, mx);
			}
			return ret;
		}

		/// <summary>
		/// Provides a derived class able to evaluate a baseline function.
		/// </summary>
		private sealed class BaselineInterval : SimpleFunction.Interval
		{
			private CombinedBaselineFunctions owner;
			internal BaselineFunction function;

			/// <summary>
			/// Constructor for this class.
			/// </summary>
			/// <param name="owner">Belonging CombinedBaselineFunctions object.</param>
			/// <param name="function">Owned baseline function object.</param>
			/// <param name="min">Start point of evaluation.</param>
			/// <param name="max">End point of evaluation.</param>
			internal BaselineInterval(CombinedBaselineFunctions owner, BaselineFunction function, double min, double max)
				: base(min, true, max, true)
			{
				this.owner = owner;
				this.function = function;
			}

			/// <summary>
			/// Evaluates the baseline function.
			/// </summary>
			/// <param name="x">X position at which to evaluate the baseline function.</param>
			/// <returns>The evaluated value.</returns>
			public override double evaluate(double x)
			{
				// Shifts x back to the unshifted time the baseline function expects.
				if (owner.shouldSubtractTimeOriginX)
					x += owner.timeOriginX;

				return function.evaluate(x);
			}
		}
	}
}
