using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// The command of one plot calculator in the report's command bars; selecting it puts the
	/// editor in the calculator's mode.
	/// </summary>
	public class ReportPlotCalculationsCommand : UICommand
	{
		private readonly IReportPlotCalculator calculator;

		public ReportPlotCalculationsCommand(string id, IReportPlotCalculator calculator) : base(id)
		{
			this.calculator = calculator;
		}

		public IReportPlotCalculator Calculator
		{
			get { return calculator; }
		}
	}
}
