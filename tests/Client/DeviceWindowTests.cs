using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using NUnit.Framework;

namespace GaltaVan.Tests.Client
{
	[TestFixture]
	public class DeviceWindowTests
	{
		private class Page : Control, IDisplayStateListener
		{
			public readonly List<string> Calls = new List<string>();
			void IDisplayStateListener.OnShow() { Calls.Add("show"); }
			void IDisplayStateListener.OnHide() { Calls.Add("hide"); }
		}

		/// <summary>
		/// The client's main window fills its MDI children and shows a device window again as its
		/// side bar does: a page of the window shown again is in view again (the thermostat's
		/// Control page stopped updating after another device's window had been shown).
		/// </summary>
		[Test]
		public void AWindowShownAgainAfterAnotherIsInViewAgain()
		{
			bool filled = DisplayStateTracker.UsingFilledMdiChildren;
			DisplayStateTracker.UsingFilledMdiChildren = true;
			try
			{
				using (Form main = new Form { IsMdiContainer = true })
				{
					DisplayStateTracker.TrackForm(main);
					BaseUIProvider.Init(main, null, null, true);
					main.Show();
					Form thermostat = new Form(), calorimeter = new Form();
					Page page = new Page();
					thermostat.Controls.Add(page);

					BaseUIProvider.DocumentFormShower.ShowDocumentForm(thermostat);
					BaseUIProvider.DocumentFormShower.ShowDocumentForm(calorimeter);
					BaseUIProvider.DocumentFormShower.ShowDocumentForm(thermostat);

					CollectionAssert.AreEqual(new[] { "show", "hide", "show" }, page.Calls);
				}
			}
			finally
			{
				DisplayStateTracker.UsingFilledMdiChildren = filled;
			}
		}

		/// <summary>
		/// A multi-calorimeter's overview plots its channels' heat flows on one axis (each channel
		/// had an axis of its own: 48 of them left no room for the plot).
		/// </summary>
		[Test]
		public void ChannelsOfOneUnitShareTheirAxis()
		{
			PrimitiveTypes.registerTypes();
			using (PlotControl plotControl = new PlotControl())
			{
				TablePlotter plotter = new TablePlotter(plotControl, PlotterOptions.None, TablePlotter.DeviceViewerState);
				for (int channel = 0; channel < 2; channel++)
				{
					TableValue table = new TableValue();
					table.addTimeColumn("time", "Time").Add(1e9);
					table.addDoubleColumn("signal", "Signal", "Heat flow", "W").Add(1e-6 * channel);
					plotter.AddEntry(new TablePlotter.TablePlotEntry(table, "time", "signal"));
				}
				Assert.AreEqual(1, plotControl.getAxes().OfType<ScalarAxis>().Count(a => a.AxisType == AxisType.Vertical));
			}
		}
	}
}
