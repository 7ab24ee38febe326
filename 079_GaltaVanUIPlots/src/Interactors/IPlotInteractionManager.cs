namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// What a plot container keeps between its modes: the curve ("posterity") that one mode
	/// leaves for the next, such as a fit that an integration then takes as its baseline.
	/// </summary>
	public interface IPlotInteractionManager
	{
		/// <summary>Keeps the maker of a curve for the modes that follow.</summary>
		void SaveCurveForPosterity(XYCurveProducer curveProducer);

		/// <summary>Keeps the saved curve through the next EradicatePosterityCurve.</summary>
		void KeepPosterityCurve();

		bool HasPosteriorCurve { get; }

		/// <summary>A new curve from the saved maker; null when none is saved.</summary>
		XYCurve CreatePosteriorCurve();

		/// <summary>Drops the saved curve (unless it was just kept).</summary>
		void EradicatePosterityCurve();
	}
}
