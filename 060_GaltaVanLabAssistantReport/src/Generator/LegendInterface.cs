using System.Drawing;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Documents;
using GaltaVan.Drawing;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Analysis;

using Rectangle = System.Drawing.Rectangle;

//============================================================================
namespace GaltaVan.LabAssistant.Report.Generator
{
	/** The LegendInterface generates a legend in a report.
	 */

	public class LegendInterface : ElementInterface
	{
		// ---------------------------------------------------------------------

		protected LegendInterface( ReportGenerator generator, string sourceName,
		LayoutObject layoutObject, DataObject dataObject) :
			base(generator,sourceName,layoutObject,dataObject)
		{ }

		// ---------------------------------------------------------------------

		public void center( int xMargin)
		{
		}
	}
}
