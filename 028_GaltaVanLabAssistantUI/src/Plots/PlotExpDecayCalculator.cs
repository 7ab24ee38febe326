/*
 * Registers a plot tool for fitting an exponential decay. It supplies the tool's bitmap and its
 * localized name and description from resources, places the tool in the shared "fitExp" category
 * with priority 201, and on activation builds an ExponentialFitterMode for the given plot
 * container and control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI.Plots {

	public class PlotExpDecayCalculator : IPlotCalculator {

		public Image ToolImage{
			get{
				return ImageLoader.loadBitmapFromResource(typeof(PlotExpDecayCalculator), "fitexpdecay_sm.bmp",true);
			}
		}

		public String Name{
			get{
				return LabAssistantResources.GetDefaultString("pc_FitExpDecay");
			}
		}
		public String Description{
			get{
				return LabAssistantResources.GetDefaultString("pc_FitExpDecayDescr");
			}
		}
		public String Category{
			get{
				return "fitExp";
			}
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// Decay type with DoubleEx.Undefined as the final argument; the decay-zero tool
			// differs only by passing 0.0 here.
			return new ExponentialFitterMode(plotContainer, control, ExponentialFitType.Decay, DoubleEx.Undefined);
		}

		public int Priority{
			get{
				return 201;
			}
		}
	}
}
