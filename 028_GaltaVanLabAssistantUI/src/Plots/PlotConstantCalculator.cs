/*
 * Describes the constant-fit tool to the plot UI. It supplies a toolbar bitmap loaded from
 * resources, a localized name and description, the "fitLinear" category and priority 101.
 * CreateMode builds a LinearFitterMode set to LinearFitType.Constant for the given plot container
 * and control.
 */
using System.ComponentModel.Design;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class PlotConstantCalculator : IPlotCalculator
    {
        public Image ToolImage
        {
            get
            {
                return GaltaVan.UI.ImageLoader.loadBitmapFromResource(typeof(PlotConstantCalculator), "fitconst_sm.bmp", true);
            }
        }

        public string Name
        {
            get
            {
                return LabAssistantResources.GetDefaultString("pc_FitConstant");
            }
        }

        public string Description
        {
            get
            {
                return LabAssistantResources.GetDefaultString("pc_FitConstantDescr");
            }
        }

        public string Category
        {
            get
            {
                // Same category string as PlotSlopeCalculator, so the constant and slope tools
                // share the "fitLinear" category.
                return "fitLinear";
            }
        }

        public GaltaVan.UI.IUIMode CreateMode(IPlotContainer plotContainer,
                                                      Control control)
        {
            return new LinearFitterMode(plotContainer, control, LinearFitType.Constant);
        }

        public int Priority
        {
            get
            {
                // 101, one below the slope tool's 102.
                return 101;
            }
        }
    }
}
