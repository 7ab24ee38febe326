using System;
using System.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// How an XYCurve looks: the pen of its lines, the symbol at its points (none when null) and
	/// how its points are joined (DataConnect).
	/// </summary>
	[Serializable]
	public class CurveAppearance
	{
		public PenDescr curvePen = new PenDescr(Color.Black, 0, GraphicsUnit.Point);
		public DataSymbol symbol;
		public int dataConnect = DataConnect.Lines;

		public CurveAppearance()
		{
		}

		public CurveAppearance(CurveAppearance other)
		{
			curvePen = new PenDescr(other.curvePen);
			symbol = other.symbol == null ? null : new DataSymbol(other.symbol);
			dataConnect = other.dataConnect;
		}
	}
}
