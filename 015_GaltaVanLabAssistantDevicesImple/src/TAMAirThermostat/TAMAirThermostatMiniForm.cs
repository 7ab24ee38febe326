/*
 * Shows the TAM Air thermostat's recent temperature in a small borderless plot for the device
 * list. The constructor takes the device's cache, plots the cache's temperature history against
 * time with a TablePlotter, and draws it once. The plotter runs only between OnShow and OnHide.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	/// <summary>
	/// The TAM Air thermostat's mini form in the client's device list: its temperature over the last
	/// hour, drawn as the TAM Air calorimeter's mini form draws its channels.
	/// </summary>
	public class TAMAirThermostatMiniForm : Form, IDisplayStateListener
	{
		/// <summary>
		/// 60 * 60 = 3600, given to the plotter as its default time axis range length.
		/// </summary>
		private const double TimeAxisRange = 60 * 60;

		private TAMAirThermostatDevice device;
		private TAMAirThermostatDeviceCache deviceCache;
		private TablePlotter plotter;
		private PlotControl plotControl;

		public TAMAirThermostatMiniForm(Device device)
		{
			this.device = (TAMAirThermostatDevice)device;
			deviceCache = (TAMAirThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);

			plotControl = new PlotControl();
			plotControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			plotControl.Location = new Point(2, 2);
			plotControl.Size = new Size(124, 56);
			plotControl.BorderStyle = ControlBorderStyle.None;
			plotControl.PlotPartBackColor = Color.FromArgb(0x00, 0x40, 0x40);
			plotControl.DrawTickTexts = false;
			plotControl.DrawAxisTexts = false;
			plotControl.HasVerticalScroller = false;
			plotControl.HasHorizontalScroller = false;
			Text = "TAMAirThermostatMiniForm";
			FormBorderStyle = FormBorderStyle.None;
			ClientSize = new Size(128, 60);
			ShowInTaskbar = false;
			Controls.Add(plotControl);

			plotter = new TablePlotter(plotControl, PlotterOptions.None, TablePlotter.MiniPlotState);
			// The mini plot takes no plot commands of its own.
			plotter.ListenForCommands = false;
			plotter.DefaultTimeAxisRangeLength = TimeAxisRange;
			try
			{
				// The history table's "time" column is plotted against its "temperature" column.
				TablePlotter.TablePlotEntry entry = new TablePlotter.TablePlotEntry(
					deviceCache.GetHistory("temperature"), "time", "temperature");
				entry.Color = Color.Red;
				plotter.AddEntry(entry);
			}
			catch (DataSetException e)
			{
				// A missing history is reported, and the plot is still drawn, with no entry.
				GaltaVan.Util.Unexpected.exception(e);
			}
			plotter.UpdatePlot();
		}

		void IDisplayStateListener.OnShow()
		{
			plotter.Start();
		}

		void IDisplayStateListener.OnHide()
		{
			plotter.Stop();
		}
	}
}
