using System.Linq;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
	/// <summary>The time axis of a signal plot, as the experiment wizards' pages and the device views make it.</summary>
	public class SignalPlotTimeAxisTests
	{
		static TableValue Signal(double end)
		{
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			IDoubleVector time = table.addTimeColumn("time", "Time");
			IDoubleVector signal = table.addDoubleColumn("signal", "Signal", "Signal", "W");
			for (int i = 0; i < 5; i++)
			{
				time.Add(end - 40 + 10.0 * i);
				signal.Add(1e-6 * i);
			}
			// As an experiment's signal table: its times count from the reaction start.
			table.createInfo().setTime("timeOrigin", end - 100);
			return table;
		}

		static Range TimeAxisRange(PlotControl plotControl)
		{
			return plotControl.getAxes().OfType<ScalarAxis>().Single(a => a.UnitType == AxisUnitType.AbsoluteTime).AxisRange;
		}

		[Test]
		public void TheMainSectionPlotStartsAtItsDefaultStartWithItsSignalAndTheDeviceViewShowsItsLastMinutes()
		{
			double now = AbsTime.GetDoubleAbsoluteTime();
			using (PlotControl plotControl = new PlotControl())
			{
				// As the ampoule wizard's main section: from 5 minutes before the signal was marked
				// correct, to the latest data (it started at 1970).
				TablePlotter plotter = new TablePlotter(plotControl, PlotterOptions.None,
					new PlotterState(StandardAutoscale.ForceXValue, StandardAutoscale.AsSoonAsPossible));
				plotter.DefaultTimeAxisRangeStart = AbsTime.FromDouble(now - 300);
				plotter.AddEntry(new TablePlotter.TablePlotEntry(Signal(now), "time", "signal"));
				Assert.AreEqual(now - 300, TimeAxisRange(plotControl).From);
				Assert.AreEqual(now, TimeAxisRange(plotControl).To, 1e-6);
				// The signal keeps its values: the time origin shifts times alone (it showed -1.797E+9 W).
				Range signalRange = plotControl.getAxes().OfType<ScalarAxis>().Single(a => a.AxisType == AxisType.Vertical).AxisRange;
				Assert.That(signalRange.Min, Is.InRange(-1e-5, 0.0));
				Assert.That(signalRange.Max, Is.InRange(4e-6, 1e-5));
			}
			using (PlotControl plotControl = new PlotControl())
			{
				// As a device's mini view: its last ten minutes, ending at its latest data.
				TablePlotter plotter = new TablePlotter(plotControl, PlotterOptions.None, TablePlotter.MiniPlotState);
				plotter.DefaultTimeAxisRangeLength = 600;
				plotter.AddEntry(new TablePlotter.TablePlotEntry(Signal(now), "time", "signal"));
				Assert.AreEqual(new Range(now - 600, now).From, TimeAxisRange(plotControl).From, 1e-6);
				Assert.AreEqual(now, TimeAxisRange(plotControl).To, 1e-6);
			}
		}

		[Test]
		public void ASectionedSignalPlotHasNoPointsLeftOnceItsTableIsCleared()
		{
			TableValue table = Signal(1000);
			// As the plotter makes it for a table that has sections.
			SectionizedTablePlotDataArray array = new SectionizedTablePlotDataArray(table, "time", "signal",
				GaltaVan.LabAssistant.DataSets.TableSectionsValue.getSectionsFromTable(table, true));
			array.AddReference();
			array.Lock();
			Assert.AreEqual(5, array.getNumData());
			array.Unlock();
			using (table.Lock(LockType.WRITE))
			{
				table.getTimeColumn("time").Clear();
				table.getDoubleColumn("signal").Clear();
				table.getConnectionColumn().Clear();
			}
			array.Lock();
			Assert.AreEqual(0, array.getNumData());
			array.Unlock();
		}

		[Test]
		public void ARangeMadeWithoutBoundsHasNone()
		{
			// As the plotter's entries and the open baseline section of an integral hold it.
			Range range = new Range();
			Assert.IsFalse(range.IsValid);
			range.From = 5;
			Assert.IsFalse(range.IsValid);
			Assert.IsFalse(range.IsToValid);
			range.To = 7;
			Assert.AreEqual(new Range(5, 7), range);
		}
	}
}
