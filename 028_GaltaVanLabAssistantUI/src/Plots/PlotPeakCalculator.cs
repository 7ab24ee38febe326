/*
 * Registers the peak analysis tool with the plot UI. CreateMode gives an InteractivePeakMode bound
 * to the given container and control, and the properties supply its icon, label, description,
 * category and priority.
 */
using System.Drawing;
using GaltaVan.UI.Plots;
using GaltaVan.UI;
using GaltaVan.Drawing;

namespace GaltaVan.LabAssistant.UI.Plots
{
	public class PlotPeakCalculator : IPlotCalculator {

		public IUIMode CreateMode(IPlotContainer plotContainer, System.Windows.Forms.Control control) {
			return new InteractivePeakMode(plotContainer,control);
		}

		public Image ToolImage {
			get{return ImageLoader.loadBitmapFromResource(typeof(PlotPeakCalculator),"peak_sm.bmp",true);}
		}

		public string Name { 
			get{return "Analyse peak";}
		}

		public string Description {
			get{return "Analyses a peak";}
		}

		public string Category {
			get{return "peak";}
		}

		public int  Priority {
			get{return 401;}
		}
	}
}
