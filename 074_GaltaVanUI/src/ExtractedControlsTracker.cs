using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Remembers which controls had some of their children (tab pages, wizard pages) moved into
	/// another control, so that a search up from a moved child can also look at where it came from.
	/// A destination forgets its sources when it is disposed.
	/// </summary>
	public static class ExtractedControlsTracker
	{
		private static readonly Dictionary<Control, List<Control>> sources = new Dictionary<Control, List<Control>>();

		/// <summary>Notes that controls of source now sit in destination.</summary>
		public static void controlsExtracted(Control source, Control destination)
		{
			lock (sources)
			{
				List<Control> list;
				if (!sources.TryGetValue(destination, out list))
				{
					list = new List<Control>();
					sources.Add(destination, list);
					destination.Disposed += new EventHandler(destination_Disposed);
				}
				if (!list.Contains(source))
					list.Add(source);
			}
		}

		/// <summary>The controls whose children were moved into destination; null where there are none.</summary>
		public static Control[] getControlSources(Control destination)
		{
			lock (sources)
			{
				List<Control> list;
				return sources.TryGetValue(destination, out list) ? list.ToArray() : null;
			}
		}

		private static void destination_Disposed(object sender, EventArgs e)
		{
			lock (sources)
				sources.Remove((Control)sender);
		}
	}
}
