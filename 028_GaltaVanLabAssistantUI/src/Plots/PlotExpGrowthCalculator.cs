/*
 * Registers a plot tool for fitting exponential growth. It supplies its bitmap and localized name
 * and description, uses the shared "fitExp" category with priority 203, and on activation creates
 * an ExponentialFitterMode of growth type with DoubleEx.Undefined as the last argument.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;



namespace GaltaVan.LabAssistant.UI.Plots {

	public class PlotExpGrowthCalculator : IPlotCalculator {

		public Image ToolImage{
			get{
				return ImageLoader.loadBitmapFromResource(typeof(PlotExpGrowthCalculator), "fitexpgrowth_sm.bmp",true);
			}
		}
		public String Name{
			get{
				return LabAssistantResources.GetDefaultString("pc_FitExpGrowth");
			}
		}
		public String Description{
			get{
				return LabAssistantResources.GetDefaultString("pc_FitExpGrowthDescr");
			}
		}
		public String Category{
			get{
				return "fitExp";
			}
		}
		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// Growth counterpart of the plain decay tool; the growth-zero tool replaces
			// DoubleEx.Undefined here with zero.
			return new ExponentialFitterMode(plotContainer, control, ExponentialFitType.Growth, DoubleEx.Undefined);
		}
		public int Priority{
			get{
				return 203;
			}
		}
	}
}
