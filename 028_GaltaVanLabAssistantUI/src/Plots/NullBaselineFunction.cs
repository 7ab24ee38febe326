/*
 * A BaselineFunctionBase whose intervals, built by CreateInterval for each start and end, evaluate
 * to 0.0, and whose integrate returns 0.0 for any range.
 */
using GaltaVan.Util.StdMath.Function;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// Baseline that is 0.0 everywhere.
	/// </summary>
	public class NullBaselineFunction : BaselineFunctionBase
	{
		public NullBaselineFunction (TableValue table, string columnName, bool subtractX):
					base (table, columnName, subtractX) {}
		
		/// <summary>
		/// Passes a null column name to the main constructor.
		/// </summary>
		public NullBaselineFunction (TableValue table, bool subtractX):
		            this (table, null, subtractX) {}

		private sealed class BaselineInterval : SimpleFunction.Interval
		{
			internal BaselineInterval (double min, double max) : base (min, true, max, true) {}
			
			public override double evaluate (double x)
			{
				return 0.0;
			}
		}

		protected override SimpleFunction.Interval CreateInterval(BaselineFunction function, double start, double end)
		{
			return new BaselineInterval (start, end);
		}

		public override double integrate(double from, double to, bool ignoreGaps)
		{
			return 0.0;
		}
	}
}
