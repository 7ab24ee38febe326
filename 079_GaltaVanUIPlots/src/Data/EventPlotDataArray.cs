/*
 * Plot data with exactly one entry: an X position and a label text, both set at construction.
 */
namespace GaltaVan.UI.Plots
{
	/// <summary>One event: its position and its name as the label.</summary>
	public class EventPlotDataArray : PlotDataArray
	{
		private static readonly PlotDataType[] dataTypes = { PlotDataType.X, PlotDataType.Label };

		private readonly double pos;
		private readonly string name;

		public EventPlotDataArray(double pos, string name)
		{
			this.pos = pos;
			this.name = name;
		}

		public override int getNumData()
		{
			return 1;
		}

		/// <summary>
		/// index is ignored since there is only one entry; entry 0 gets the position and entry 1
		/// the name, in the order of dataTypes.
		/// </summary>
		public override bool getDataAt(int index, PlotData plotData)
		{
			plotData.entries[0].val = pos;
			plotData.entries[1].data = name;
			return false;
		}

		public override PlotDataType[] getDataTypes()
		{
			return dataTypes;
		}
	}
}
