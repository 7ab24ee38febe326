using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl
{
	/// <summary>
	/// Filters a signal through a window filter over the given time period.
	/// </summary>
	public class BandBlockFilter
	{
		private double timePeriod;
		private WindowFilter windowFilter;

		public BandBlockFilter(double timePeriod)
		{
			this.timePeriod = timePeriod;
			windowFilter = new WindowFilter(timePeriod);
		}

		

		public double filter(double val,double deltaTime)
		{
			return windowFilter.filter(val,deltaTime);
		}
	}
}
