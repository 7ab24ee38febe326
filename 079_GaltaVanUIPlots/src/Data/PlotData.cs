using System.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// One point of a PlotDataArray: one entry a column, of the kinds that getDataTypes names
	/// (a number in val, a text in data, a colour in color).
	/// </summary>
	public class PlotData
	{
		/// <summary>One column of a point.</summary>
		public struct Entry
		{
			public double val;
			public object data;
			public Color color;
		}

		public Entry[] entries;

		public PlotData(int numEntries)
		{
			entries = new Entry[numEntries];
		}
	}
}
