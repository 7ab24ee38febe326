/*
 * Plot data source holding a single point: the experiment start as its value, labelled with the
 * localized experimentStart string. setExperimentStart stores the time and then calls DataChanged.
 */
using GaltaVan.Util;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Experiments
{
	public class ExperimentStartPlotDataArray:PlotDataArray
	{
		private double experimentStart;

		public void setExperimentStart(double experimentStart)
		{
			this.experimentStart = experimentStart;
			DataChanged();
		}
		
		/// <summary>
		/// Looked up once when the class is initialized and shared by every instance.
		/// </summary>
		readonly static string expStartStr = GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("experimentStart");

		public override int getNumData()
		{
			return 1;
		}

		public override GaltaVan.UI.Plots.PlotDataType[] getDataTypes()
		{
			GaltaVan.UI.Plots.PlotDataType[] dataTypes=new PlotDataType[2];

			dataTypes[1]=PlotDataType.Label;

			return dataTypes;
		}

		public override bool getDataAt(int pos, GaltaVan.UI.Plots.PlotData plotData)
		{
			plotData.entries[0].val=experimentStart;
			plotData.entries[1].data=expStartStr;
			return false;
		}
	}
}
