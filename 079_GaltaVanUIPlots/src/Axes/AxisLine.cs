using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// One of the three lines an axis may draw: at the bottom/left side of the plot part area,
	/// in the middle, or at the top/right side, with what is drawn on it.
	/// </summary>
	public class AxisLine
	{
		public const int BOTTOM_LEFT_INDEX = 0;
		public const int MIDDLE_INDEX = 1;
		public const int TOP_RIGHT_INDEX = 2;

		public bool wantAxisLine;
		public bool wantTicksIn;
		public bool wantTicksOut;
		public bool wantTickTexts;
		public bool wantOffsetText;
		public bool wantTypeNUnitText;
		public bool wantAxisText;
	}
}
