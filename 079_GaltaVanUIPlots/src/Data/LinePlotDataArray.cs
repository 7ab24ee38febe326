/*
 * Plot data of zero or two X/Y points: SetLine stores both ends and RemoveLine hides them, and
 * each then calls DataChanged.
 */
namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A straight line from one point to another, or nothing once the line is removed.
	/// </summary>
	public class LinePlotDataArray : PlotDataArray
	{
		private static readonly PlotDataType[] dataTypes = { PlotDataType.X, PlotDataType.Y };

		private readonly double[] xs = new double[2];
		private readonly double[] ys = new double[2];
		/// <summary>
		/// RemoveLine leaves the old coordinates in xs and ys; only getNumData returning 0 hides
		/// them.
		/// </summary>
		private bool hasLine;

		public void SetLine(double x1, double y1, double x2, double y2)
		{
			xs[0] = x1;
			ys[0] = y1;
			xs[1] = x2;
			ys[1] = y2;
			hasLine = true;
			DataChanged();
		}

		public void RemoveLine()
		{
			hasLine = false;
			DataChanged();
		}

		public override int getNumData()
		{
			return hasLine ? 2 : 0;
		}

		public override bool getDataAt(int pos, PlotData plotData)
		{
			plotData.entries[0].val = xs[pos];
			plotData.entries[1].val = ys[pos];
			// False for the first point and true for the second: pos 0 gives false, pos 1 gives
			// true.
			return pos > 0;
		}

		public override PlotDataType[] getDataTypes()
		{
			return dataTypes;
		}
	}
}
