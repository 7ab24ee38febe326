/*
 * Tests of results views that work from a data-series table. The plot's time axis must frame the
 * whole series, also after a zoom. The Excel export must write one worksheet for each part that is
 * ticked. Both tests build their series with Signal, which gives eleven rows one minute apart,
 * starting at a given absolute time.
 */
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
		/// <summary>
		/// Registers the primitive types itself, so either test may call it before any other
		/// set-up. Rows i = 0 to 10 give times from start to start + 600 and signals from 0 to 0.01
		/// W.
		/// </summary>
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
				// The axis may round outward by up to two minutes at each end of the ten-minute
				// series.
				Assert.That(timeAxis.AxisRange.From, Is.InRange(start - 120, start));
				Assert.That(timeAxis.AxisRange.To, Is.InRange(start + 600, start + 720));

				// Zooms to one minute of the series and turns autoscale off, so only the show-all
				// command can bring the whole range back.
				plotControl.getPlot().setAxisRange(timeAxis, new Range(start + 60, start + 120));
				timeAxis.setStandardAutoscale(StandardAutoscale.NONE);
				plotter.processCommand(PlotCommand.SCALE_TO_SHOW_ALL, null);
				// The range is read only after the plot's autoscale has been updated following the
				// command.
				plotControl.getPlot().updateAutoscale();
				Assert.That(timeAxis.AxisRange.From, Is.InRange(start - 120, start));
				Assert.That(timeAxis.AxisRange.To, Is.InRange(start + 600, start + 720));
			}
		}

		[Test]
		public void AnExcelExportOfTheExperimentInformationAndTheRawDataWritesASheetForEach()
		{
			DataSet results = new DataSet();
			DataSet experimentInfo = results.addDataSet(null, "experimentInfo", "Experiment info");
			experimentInfo.setTime("startTime", "Start time", 1.5e9);
			experimentInfo.setTime("endTime", "End time", 1.5e9 + 600);
			experimentInfo.addDataSet(null, "general", "General").setString("method", "Method", "Ampoule");
			experimentInfo.addDataSet(null, "samples", "Samples").addDataSet(null, "A", "Sample A").setString("name", "Name", "Glycine");
			experimentInfo.addDataSet(null, "administrative", "Administrative").setString("operator", "Operator", "Anna");
			// The series starts at the same absolute time as the experiment, 1.5e9 seconds.
			results.addDataSet(null, "dataSeries", "Data series").addValue(Signal(1.5e9), "signal", "Signal");
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xls");
			// The exporters measure their texts on the main window.
			UICommandManager.MainForm = new System.Windows.Forms.Form();
			try
			{
				ResultsExporter.RawDataSettings raw = new ResultsExporter.RawDataSettings();
				raw.IncludeHeader = raw.IncludeTimeColumn = true;
				// As the export wizard hands on "Experiment information" and "Raw data" ticked.
				new ResultsExporter(path, results, null, DataSeriesExportTypeIndex.XLS).Export(new ResultsExporter.ResultsExportSettings(
					true, ExpInfoExporter.DefaultExportSettings, true, raw, false, new StatisticsExporter.Settings(),
					new string[] { "signal" }, new ResultsExporter.ColumnSpecifier[] { new ResultsExporter.ColumnSpecifier("signal", "signal", new string[] { "Signal", "Signal" }) }));

				// The file is read back with the spreadsheet library to check the sheet order:
				// experiment information first, raw data second.
				GemBox.ExcelLite.ExcelFile written = new GemBox.ExcelLite.ExcelFile();
				written.LoadXls(path);
				Assert.AreEqual("Experiment info", written.Worksheets[0].Name);
				Assert.AreEqual("Raw data", written.Worksheets[1].Name);
			}
			finally
			{
				// The form is disposed and cleared so that no later test measures text on it.
				UICommandManager.MainForm.Dispose();
				UICommandManager.MainForm = null;
				File.Delete(path);
			}
		}
	}
}
