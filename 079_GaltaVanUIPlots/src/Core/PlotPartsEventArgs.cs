/*
 * Event data carrying an array of plot parts, plus the delegate type for its handlers.
 */
using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>Plot parts that were added, removed or selected.</summary>
	public class PlotPartsEventArgs : EventArgs
	{
		private readonly PlotPart[] plotParts;

		public PlotPartsEventArgs(PlotPart[] plotParts)
		{
			// A null array becomes an empty one, so handlers can loop over PlotParts without a
			// null check.
			this.plotParts = plotParts ?? new PlotPart[0];
		}

		public PlotPart[] PlotParts
		{
			get { return plotParts; }
		}
	}

	public delegate void PlotPartsEventHandler(object sender, PlotPartsEventArgs e);
}
