/*
 * Keeps one plot-visibility setting per multi-calorimeter device and a fixed palette of plot
 * colours. GetPlotSettings builds a device's setting on first request from its enabled
 * calorimeters and stores it in a static dictionary, so later calls for the same device get the
 * same object. setShowPlots replaces the list of shown indices and raises ShowPlotsChanged so
 * listeners can redraw.
 */
using System;
using System.Collections.Generic;

using System.Collections.Specialized;
using System.Drawing;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	class MultiCalorimeterPlotSettings
	{
		/// <summary>
		/// Keys are compared by object reference through ReferenceComparer, so each device instance
		/// gets its own entry.
		/// </summary>
		static private ListDictionary devicePlotSettings = new ListDictionary(new ReferenceComparer());

		private EventHandler showPlotsChanged;
		private int[] showPlots;

        private static Color[] baseColors = {
                                              Color.FromArgb(0xff, 0, 0),
                                              Color.FromArgb(0xc0,0x80,0x00),
                                              Color.FromArgb(0x80,0xc0,0x00),
                                              Color.FromArgb(0x00,0xff,0x00)
                                          };
        public static readonly Color[] Colors = new Color[48];

        public static readonly Color[] SixChColors = new Color[] {Color.Red, Color.Yellow, Color.Magenta, Color.LightGreen, Color.LightGray, Color.Cyan};


        /// <summary>
        /// A negative shift scales the value down toward 0 and a positive one moves it toward 255;
        /// for example 192 with shift 0.25 gives 192 + 63 * 0.25 = 207.75, cast to 207.
        /// </summary>
        static private int calculateShiftedColor(int value, double shift)
        {
            if (shift < 0)
            {
                return (int)(value*(1+shift));
            } else {
                return (int)(value+(255-value)*shift);
            }
        }

        static private int calculateColor(int value, int index)
        {
            // Index 0 to 11 maps to shifts from -7/16 to 4/16, so index 7 keeps the base value;
            // for example 255 at index 0 gives 255 * 9/16 = 143.
            return calculateShiftedColor(value, (index-7)/16.0);
        }

		static MultiCalorimeterPlotSettings()
		{
            int k=0;
            // Four base colours times twelve shades fill exactly the 48 entries, in blocks of
            // twelve per base colour, darkest first.
            Colors = new Color[48];

            for (int i=0; i<baseColors.Length; i++)
            {
                Color color = baseColors[i];

                for (int j=0; j<12; j++)
                {
                    Colors[k++] = Color.FromArgb(
                        calculateColor(color.R, j),
                        calculateColor(color.G, j),
                        calculateColor(color.B, j));
                }
            }

		}

		private MultiCalorimeterPlotSettings(int[] showPlots)
		{
			this.showPlots = showPlots;
		}

		private static int[] PickDefaultIndices(MultiCalorimeterDevice device)
		{
			List<int> indices = new List<int>();

			// If we have more than 8 calorimeters... should only use those enabled
			// If the miniCal doesn't have 12 - use only valid ones.
			MiniCalGrouping group = device.ConfigType;
			// A null group size sets no upper bound, so every non-negative enabled index is kept.
			int? maxIndices = MiniCalDeviceConfig.GetGroupSize(group);
			foreach (int index in device.GetEnabledCalorimeters())
			{
				// Check if used
				if (index < 0)
					continue;

				// Check if actually part of minical type
				if (maxIndices.HasValue && index >= maxIndices.Value)
					continue;

				indices.Add(index);
			}

			return indices.ToArray();
		}

		public static MultiCalorimeterPlotSettings GetPlotSettings(MultiCalorimeterDevice device)
		{
			// ListDictionary returns null for a missing key, which triggers creation of the
			// defaults.
			MultiCalorimeterPlotSettings mcps = (MultiCalorimeterPlotSettings)devicePlotSettings[device];
			if (mcps == null)
			{
                int[] showPlots = PickDefaultIndices(device);

                mcps = new MultiCalorimeterPlotSettings(showPlots);
				devicePlotSettings[device] = mcps;
			}
			return mcps;
		}

		public event EventHandler ShowPlotsChanged
		{
			add { showPlotsChanged += value; }
			remove { showPlotsChanged -= value; }
		}

		public void setShowPlots(int[] showPlots)
		{
			// The array is stored as given, and the event fires even when the new list matches the
			// old one.
			this.showPlots = showPlots;
			OnShowPlotsChanged(EventArgs.Empty);
		}

		public int[] getShowPlots()
		{
			return showPlots;
		}


        /// <summary>
        /// A linear scan over the shown indices, returning true on the first match.
        /// </summary>
        public bool isPlotShown(int index)
        {
		    for (int i=0; i<showPlots.Length; i++)
		    {
			    if (showPlots[i] == index)
				    return true;
		    }

		    return false;
	    }

		/// <summary>
		/// Handlers run synchronously on the thread that called setShowPlots.
		/// </summary>
		protected void OnShowPlotsChanged(EventArgs e)
		{
			if (showPlotsChanged != null)
				showPlotsChanged(this, e);
		}
	}
}
