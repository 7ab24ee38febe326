using GaltaVan.DataSets;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Finds the template plot for a new line/scatter plot: only line/scatter templates match, best
	/// those that show a line and symbols as the new plot does, the line counting before the
	/// symbols.
	/// </summary>
	internal class LineScatterTemplateMatcher : PlotTemplateMatcher
	{
		private readonly bool wantLine;
		private readonly bool wantSymbol;

		internal LineScatterTemplateMatcher(bool wantLine, bool wantSymbol)
		{
			this.wantLine = wantLine;
			this.wantSymbol = wantSymbol;
		}

		public int matchTemplatePlot(DataSet templatePlotData)
		{
			if (!templatePlotData.exists("plotType") || templatePlotData.getRawInteger("plotType") != (int) PlotType.LineScatter)
				return -1;
			// Missing keys mean what a new line/scatter plot gets: a line and no symbols.
			bool showLine = !templatePlotData.exists("appearance.showLine") || templatePlotData.getRawBoolean("appearance.showLine");
			bool showSymbol = templatePlotData.exists("symbol.show") && templatePlotData.getRawBoolean("symbol.show");
			int matchLevel = 0;
			if (showLine == wantLine)
				matchLevel += 2;
			if (showSymbol == wantSymbol)
				matchLevel += 1;
			return matchLevel;
		}
	}
}
