using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>The plot parts dragged out of a plot (data object of a drag and drop).</summary>
	[Serializable]
	public class PlotPartsData
	{
		private readonly PlotPartInfo[] infos;

		public PlotPartsData(PlotPartInfo[] infos)
		{
			this.infos = infos ?? new PlotPartInfo[0];
		}

		public PlotPartsData(PlotPart[] parts)
		{
			infos = new PlotPartInfo[parts == null ? 0 : parts.Length];
			for (int i = 0; i < infos.Length; i++)
				infos[i] = parts[i].getPlotPartInfo();
		}

		public PlotPartInfo[] getPlotPartInfos() { return infos; }
	}
}
