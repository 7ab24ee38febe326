/*
 * Registers the second exponential-decay fitting tool, which mirrors the plain decay tool but
 * passes 0.0 instead of DoubleEx.Undefined as the last ExponentialFitterMode argument. It has its
 * own bitmap and resource strings, shares the "fitExp" category, and uses priority 202.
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

	public class PlotExpDecayZeroCalculator : IPlotCalculator {
		public Image ToolImage{
			get{
				return ImageLoader.loadBitmapFromResource(typeof(PlotExpDecayZeroCalculator), "fitexpdecay0_sm.bmp",true);
			}
		}
		public String Name{
			get{
				return LabAssistantResources.GetDefaultString("pc_FitExpDecayZero");
			}
		}
		public String Description{
			get{
				return LabAssistantResources.GetDefaultString("pc_FitExpDecayZeroDescr");
			}
		}
		public String Category{
			get{
				return "fitExp";
			}
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// Same decay type as the plain tool; only the last argument, 0.0, sets this tool
			// apart.
			return new ExponentialFitterMode(plotContainer, control, ExponentialFitType.Decay, 0.0);
		}

		public int Priority{
			get{
				// Priorities 201 to 204 give each of the four fitExp tools its own value.
				return 202;
			}
		}
	}
}
