/*
 * Declares an empty axis handle type, the element type of the array that CurveInterface.GetAxes is
 * declared to return.
 */
namespace GaltaVan.LabAssistant.Report.Generator {
	using GaltaVan.Util;
	using GaltaVan.UI.Documents;
	using GaltaVan.UI.Plots;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Report.SpreadsheetModel;

	public class AxisInterface {
	}
}
