using System.IO;
using System.Linq;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Results
{
	public class ResultsPlotAndExcelTests
	{
		static TableValue Signal(double start)
		{
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			IDoubleVector time = table.addTimeColumn("time", "Time");
			IDoubleVector signal = table.addDoubleColumn("signal", "Signal", "Signal", "W");
			for (int i = 0; i <= 10; i++)
			{
				time.Add(start + 60 * i);
				signal.Add(1e-3 * i);
			}
			return table;
		}

		[Test]
		public void TheDataSeriesPlotShowsAFilesWholeDataAndAgainAfterAZoomWhenScaledToShowAll()
		{
			// Recorded three hours ago: the time axis had shown the last ten minutes, without the curve.
			double start = AbsTime.GetDoubleAbsoluteTime() - 3 * 3600;
			using (PlotControl plotControl = new PlotControl())
			{
				TablePlotter plotter = new TablePlotter(plotControl, PlotterOptions.None, TablePlotter.DataSetViewerState);
				plotter.AddEntry(new TablePlotter.TablePlotEntry(Signal(start), "time", "signal"));
				ScalarAxis timeAxis = plotControl.getAxes().OfType<ScalarAxis>().Single(a => a.UnitType == AxisUnitType.AbsoluteTime);
				Assert.That(timeAxis.AxisRange.From, Is.InRange(start - 120, start));
				Assert.That(timeAxis.AxisRange.To, Is.InRange(start + 600, start + 720));

				plotControl.getPlot().setAxisRange(timeAxis, new Range(start + 60, start + 120));
				timeAxis.setStandardAutoscale(StandardAutoscale.NONE);
				plotter.processCommand(PlotCommand.SCALE_TO_SHOW_ALL, null);
				plotControl.getPlot().updateAutoscale();
				Assert.That(timeAxis.AxisRange.From, Is.InRange(start - 120, start));
				Assert.That(timeAxis.AxisRange.To, Is.InRange(start + 600, start + 720));
			}
		}
	}
}
