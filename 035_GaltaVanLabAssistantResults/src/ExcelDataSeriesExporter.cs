/*
 * Holds a parameterless exporter type with no state or behaviour yet.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI.DataSets;

namespace GaltaVan.LabAssistant.Results
{
	public class ExcelDataSeriesExporter
	{
	    public ExcelDataSeriesExporter()
		{
				
		}
	}
}
