/*
 * Describes the slope-fit tool to the plot UI in the same way as PlotConstantCalculator. It
 * differs only in its bitmap, its resource strings, priority 102 and the LinearFitType.Slope mode
 * it creates.
 */
using System.ComponentModel.Design;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class PlotSlopeCalculator : IPlotCalculator
    {
        public Image ToolImage
        {
            get
            {
                // The bitmap is looked up relative to PlotConstantCalculator's type, so both
                // tools' images are read from the same resource location.
                return GaltaVan.UI.ImageLoader.loadBitmapFromResource(typeof(PlotConstantCalculator), "fitlinear_sm.bmp", true);
            }
        }

        public string Name
        {
            get
            {
                return LabAssistantResources.GetDefaultString("pc_FitSlope");
            }
        }

        public string Description
        {
            get
            {
                return LabAssistantResources.GetDefaultString("pc_FitSlopeDescr");
            }
        }

        public string Category
        {
            get
            {
                return "fitLinear";
            }
        }

        public GaltaVan.UI.IUIMode CreateMode(IPlotContainer plotContainer,
                                                      Control control)
        {
            // Each call builds a new mode bound to the given container and control. Nothing is
            // cached between calls.
            return new LinearFitterMode(plotContainer, control, LinearFitType.Slope);
        }

        public int Priority
        {
            get
            {
                return 102;
            }
        }
    }
}
