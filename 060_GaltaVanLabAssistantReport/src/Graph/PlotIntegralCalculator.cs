/*
 * Describes the single-integration plot tool to the report: icon, localized name and description,
 * category and priority. Each CreateMode call builds a fresh single-mode Integrator bound to the
 * given editor.
 */
using System.Drawing;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class PlotIntegralCalculator : IReportPlotCalculator
	{
        public Image ToolImage
        {
            // Loads the bitmap from the resources of the same-named type in LabAssistant.UI.Plots,
            // not this class, on every read.
            get{return GaltaVan.UI.ImageLoader.loadBitmapFromResource( typeof( LabAssistant.UI.Plots.PlotIntegralCalculator ), "integrate_sm.bmp", true );}
        }
        public string Name
        {
            get{return LabAssistantResources.GetDefaultString( "integrate" );}
        }
        public string Description
        {
            get{return LabAssistantResources.GetDefaultString( "pi_integrateDescr" );}
        }
        public string Category
        {
            get{return "integrate";}
        }
		public IReportPlotCalculatorMode CreateMode( ReportEditor reportEditor)
		{
			return new Integrator( reportEditor, IntegrationType.Single ); 
		}
		public int Priority
		{
			get{return 301;}
		}
	}
}
