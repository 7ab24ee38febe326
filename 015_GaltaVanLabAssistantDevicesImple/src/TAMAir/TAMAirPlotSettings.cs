using System;
using System.Collections.Specialized;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Which channels' curves a TAM Air instrument's forms plot, kept per device for the life of the
	/// process and shared by its control form and mini form; all channels at first.
	/// </summary>
	class TAMAirPlotSettings
	{
		/// <summary>
		/// Keyed by object reference, so each device instance gets its own settings.
		/// </summary>
		static private ListDictionary devicePlotSettings = new ListDictionary(new ReferenceComparer());

		private int[] showPlots;

		private TAMAirPlotSettings(int[] showPlots)
		{
			this.showPlots = showPlots;
		}

		public static TAMAirPlotSettings GetPlotSettings(TAMAirDevice device)
		{
			TAMAirPlotSettings settings = (TAMAirPlotSettings)devicePlotSettings[device];
			if (settings == null)
			{
				int[] showPlots = new int[device.NumCalorimeters];
				for (int i = 0; i < showPlots.Length; i++)
					showPlots[i] = i;
				settings = new TAMAirPlotSettings(showPlots);
				devicePlotSettings[device] = settings;
			}
			return settings;
		}

		public event EventHandler ShowPlotsChanged;

		/// <summary>
		/// Listeners are told on every call, even if the set is unchanged.
		/// </summary>
		public void setShowPlots(int[] showPlots)
		{
			this.showPlots = showPlots;
			if (ShowPlotsChanged != null)
				ShowPlotsChanged(this, EventArgs.Empty);
		}

		public int[] getShowPlots()
		{
			return showPlots;
		}

		public bool isPlotShown(int index)
		{
			return Array.IndexOf(showPlots, index) >= 0;
		}
	}
}
