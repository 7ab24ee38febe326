using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// supports IIntegratableFunction but always returns 0.0 from all functions.
	/// </summary>
	public class NullFunction : CompleteFunction, IIntegratableFunction
	{
		protected override double evaluateCompleteFunction(double x)
		{
			return 0.0;
		}

		public double integrate(double from, double to, bool ignoreGaps)
		{
			return 0.0;
		}
	}
}
