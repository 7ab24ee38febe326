using System.Drawing;

using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report.Graph {
	/// <summary>
	/// Report plot tool that analyses the peaks of a graph's curve (PeakReportMode), as the plot
	/// tool of the same name does on a plot.
	/// </summary>
	public class PlotPeakCalculator : IReportPlotCalculator {
		public Image ToolImage => ImageLoader.loadBitmapFromResource(
			typeof(PlotPeakCalculator), "peak_sm.bmp", true);

		public string Name => "Analyse peak";

		public string Description => "Analyses a peak";

		public string Category => "peak";

		public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor) =>
			new PeakReportMode(reportEditor);

		public int Priority => 401;
	}
}
