/*
 * Predefined plot entry for the event plot type. It returns the name and input description given
 * at construction, no category and the template name "Event". convert initializes the plot data as
 * ReportPlotType.Event with no name-assembly data set and reports any DataSetException through
 * Unexpected.exception.
 */
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public partial class PredefinedEventPlot : PredefinedPlot
	{
		private string m_name;
		private string m_inputDescription;

		internal PredefinedEventPlot(string name, string inputDescription)
		{
			this.m_name = name;
			this.m_inputDescription = inputDescription;
		}

		public string getName() {
			return m_name;
		}
		public string getInputDescription() {
			return m_inputDescription;
		}
		public string getCategory() {
			return null; // no category = in root.
		}

		public string getTemplateName() {
			return "Event";
		}

		public void convert(GraphManipulator graphManipulator, DataSet plotData)
		{
			try
			{
				DataSet nameAssembly = null;
				ReportPlotType.Event.initializeDataSet(plotData, nameAssembly);
			}
			catch(DataSetException e)
			{
				GaltaVan.Util.Unexpected.exception(e);
			}
		}
	}
}
