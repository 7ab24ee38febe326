using System;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Event arguments carrying the id of a plot.
	/// </summary>
	public class PlotIdEventArgs : EventArgs
	{
		/// <summary>
		/// Immutable once constructed. A null id is passed through as given.
		/// </summary>
		private string plotId;

		public PlotIdEventArgs(string plotId)
		{
			this.plotId = plotId;
		}

		public string PlotId
		{
			get
			{
				return plotId;
			}
		}
	}
}
