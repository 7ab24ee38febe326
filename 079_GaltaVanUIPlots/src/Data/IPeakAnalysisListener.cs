using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Told by a peak interactor how the user's choice of the range to analyse goes.
	/// </summary>
	public interface IPeakAnalysisListener
	{
		void AnalysisStarted(double origin);
		void RangeChanged(Range range);
		void AnalysisInvalid();
		void AnalysisDone(Range range);
		void AnalysisCancelled();
	}
}
