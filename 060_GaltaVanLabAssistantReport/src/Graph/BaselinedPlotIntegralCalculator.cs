/*
 * Describes the integrate-against-baseline tool to the report's plot calculation menu: its image,
 * localized name and description, the "integrate" category it is grouped under, and a priority
 * used for ordering. Each CreateMode call returns a new Integrator in BaselinedSingle mode, bound
 * to the given editor.
 */
using System.Drawing;

using GaltaVan.UI;

using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Report.Graph
{
    public class BaselinedPlotIntegralCalculator : IReportPlotCalculator
    {
        public Image ToolImage
        {
            get
            {
                return ImageLoader.loadBitmapFromResource(typeof(PlotIntegralCalculator),
                    "integratebl_sm.bmp", true);
            }
        }

        public string Name
        {
            get
            {
                return LabAssistantResources.GetDefaultString("integrateAgainstBaseline");
            }
        }

        public string Description
        {
            get
            {
                return LabAssistantResources.GetDefaultString("pi_integrateBLDescr");
            }
        }

        public string Category
        {
            get
            {
                return "integrate";
            }
        }

        public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor)
        {
            return new Integrator(reportEditor, IntegrationType.BaselinedSingle);
        }

        public int Priority
        {
            get
            {
                // A lower value sorts earlier within its category, and the first calculator after
                // sorting becomes the category's default command.
                return 302;
            }
        }
    }
}
