/*
 * Exposes a curve's axes; GetAxes returns null in every case, so callers must check for null.
 */
namespace GaltaVan.LabAssistant.Report.Generator {
	using GaltaVan.Util;
	using GaltaVan.UI.Documents;
	using GaltaVan.UI.Plots;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Report.SpreadsheetModel;

	public class CurveInterface {
		public AxisInterface[] GetAxes() {
			return null;
		}
	}

}
