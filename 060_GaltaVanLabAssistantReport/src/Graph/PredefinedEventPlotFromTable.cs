using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public partial class PredefinedEventPlot
	{
		/// <summary>
		/// Event plots show event vectors (GraphInterface.AddEventVector), and a table's columns
		/// hold none, so a table gives no event plot.
		/// </summary>
		public string[] createFromTable(GraphManipulator graphManipulator, ExternalValue tableReference, TableValue table, string[] selectedColumns)
		{
			return new string[0];
		}
	}
}
