using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>What a plot part is, as handed between plots (drag and drop, copy).</summary>
	[Serializable]
	public class PlotPartInfo
	{
		public object customData;
		public string name;

		public PlotPartInfo()
		{
		}

		public PlotPartInfo(PlotPart part)
		{
			customData = part.getCustomData();
			name = part.getName();
		}
	}
}
