/*
 * Holds at most one curve producer, which KeepPosterityCurve can protect from one
 * EradicatePosterityCurve call.
 */
namespace GaltaVan.UI.Plots
{
	/// <summary>The interaction manager of a plot container (PlotContainerHelper, PlotControl).</summary>
	public class PlotInteractionManager : IPlotInteractionManager
	{
		private XYCurveProducer producer;
		private bool kept;

		public void SaveCurveForPosterity(XYCurveProducer curveProducer)
		{
			producer = curveProducer;
			kept = false;
		}

		public void KeepPosterityCurve()
		{
			kept = producer != null;
		}

		public bool HasPosteriorCurve
		{
			get { return producer != null; }
		}

		public XYCurve CreatePosteriorCurve()
		{
			// Invokes the producer on every call; null when none is saved.
			return producer == null ? null : producer();
		}

		public void EradicatePosterityCurve()
		{
			// For example Save, Keep, Eradicate keeps the producer, and a second Eradicate then
			// clears it.
			if (kept)
				kept = false;
			else
				producer = null;
		}
	}
}
