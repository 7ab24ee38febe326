/*
 * Describes the two-curve integration tool to the report editor: its toolbar image, localized name
 * and description, its category and its sort priority. When the tool is chosen, it creates an
 * Integrator in IntegrationType.Double mode.
 */
using System;
using System.Windows.Forms;

using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Graph {

	public class DoublePlotIntegralCalculator : IReportPlotCalculator {
		#region IReportPlotCalculator Members

		public System.Drawing.Image ToolImage {
			get {
				// The bitmap is looked up relative to the PlotIntegralCalculator type, not this
				// class, with the load-from-file flag passed as true.
				return GaltaVan.UI.ImageLoader.loadBitmapFromResource(
					typeof(PlotIntegralCalculator), 
					"integratetwo_sm.bmp",
                    /*loadFromFile*/ true);
			}
		}

		public string Name {
			get {
				return GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("integrateTwoCurves");
			}
		}

		public string Description {
			get {
				return GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("pi_integrateTwoDescr");
			}
		}

		public string Category {
			get { return "integrate"; }
		}

		public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor) {
			return new Integrator(reportEditor, IntegrationType.Double);
		}

		public int Priority{
			get { return 303; }
		}

		#endregion
	}

}
