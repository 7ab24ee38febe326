/*
 * Registers the second exponential-growth fitting tool. It matches the plain growth tool except
 * for its bitmap, its resource strings, priority 204, and the zero it passes as the last
 * ExponentialFitterMode argument.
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
	public class PlotExpGrowthZeroCalculator : IPlotCalculator {

		public Image ToolImage{
			get{
				return ImageLoader.loadBitmapFromResource(typeof(PlotExpGrowthZeroCalculator), "fitexpgrowth0_sm.bmp",true);
			}
		}
		public String Name{
			get{
				return LabAssistantResources.GetDefaultString("pc_FitExpGrowthZero");
			}
		}
		public String Description{
			get{
				return LabAssistantResources.GetDefaultString("pc_FitExpGrowthZeroDescr");
			}
		}
		public String Category{
			get{
				return "fitExp";
			}
		}
		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// The explicit cast passes zero as a DoubleEx, while the decay-zero tool passes the
			// bare 0.0 literal.
			return new ExponentialFitterMode(plotContainer, control, ExponentialFitType.Growth, (DoubleEx)0.0);
		}
		public int Priority{
			get{
				return 204;
			}
		}
	}
}
