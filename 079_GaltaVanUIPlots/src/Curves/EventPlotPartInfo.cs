using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>What an EventPlotPart is: its data, its axis and how its texts are shown.</summary>
	[Serializable]
	public class EventPlotPartInfo : PlotPartInfo
	{
		public PlotDataArray plotDataArray;
		public ScalarAxisInfo axisInfo;
		public AxisType axisType;
		public int orientation;
		public bool isRichText;

		public EventPlotPartInfo(EventPlotPart part) : base(part)
		{
			plotDataArray = part.getPlotDataArray();
			axisInfo = new ScalarAxisInfo(part.getAxis());
			axisType = part.getAxisType();
			orientation = part.getOrientation();
			isRichText = part.getIsRichText();
		}
	}
}
