using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI.Plots;
using NUnit.Framework;

namespace GaltaVan.Tests.Experiments
{
	/// <summary>An experiment's signal table as its wizard pages plot it.</summary>
	public class ExperimentPlotTests
	{
		[Test]
		public void ASignalPlottedWithTheTimeOriginSubtractedKeepsItsValuesAndItsTimesCountFromTheOrigin()
		{
			PrimitiveTypes.registerTypes();
			TableValue table = new TableValue();
			table.addTimeColumn("time").Add(1797210600.0);
			table.addDoubleColumn("signal").Add(2e-9);
			// The experiment's signal table holds the experiment's start as its time origin.
			table.createInfo().setTime("timeOrigin", 1797210563.0);

			// As the plotter asks it for a y axis that shows no absolute time (the titration page).
			TablePlotDataArray data = new TablePlotDataArray(table, "time", "signal");
			data.setSubtractTimeOriginX(true);
			data.setSubtractTimeOriginY(true);

			Assert.AreEqual(37.0, data.getRange(0).Min, 1e-6);
			Assert.AreEqual(2e-9, data.getRange(1).Max);
		}
	}
}
