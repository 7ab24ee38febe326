/*
 * Three plot tools that each start a TwinExponentialFitterMode, differing only in the
 * TwinExponentialType passed (Eternal, Pulse, SlopedPulse) and in their image, resource keys and
 * priority. All three report the category "fitExp", so they belong together, and their priorities
 * 211, 212 and 213 are consecutive. Name and Description are looked up in LabAssistantResources on
 * each get, and ToolImage loads its bitmap from the resources of the tool's own type on each get.
 * CreateMode hands the plot container and control straight to the new mode, one new mode per call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Core;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots {

	/// <summary>A plot tool that starts a twin-exponential fit of the kind its name gives.</summary>
	public class PlotTwinExponentialCalculator : IPlotCalculator {
		public Image ToolImage {
			// The bitmap is loaded again on every get.
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotTwinExponentialCalculator), "fittwinexp_sm.bmp", true); }
		}

		public String Name {
			get { return LabAssistantResources.GetDefaultString("pc_FitTwinExponential"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitTwinExponentialDescr"); }
		}

		public String Category {
			get { return "fitExp"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// Eternal is what sets this tool apart from the two below.
			return new TwinExponentialFitterMode(plotContainer, control, TwinExponentialType.Eternal);
		}

		public int Priority {
			// The three tools here use 211, 212 and 213 in the same order as they are declared.
			get { return 211; }
		}
	}

	/// <summary>A plot tool that starts a twin-exponential fit of the kind its name gives.</summary>
	public class PlotPulseExponentialCalculator : IPlotCalculator {
		public Image ToolImage {
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotPulseExponentialCalculator), "fitpulse_sm.bmp", true); }
		}

		public String Name {
			get { return LabAssistantResources.GetDefaultString("pc_FitPulseExponential"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitPulseExponentialDescr"); }
		}

		public String Category {
			get { return "fitExp"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// Pulse selects this tool's kind of fit.
			return new TwinExponentialFitterMode(plotContainer, control, TwinExponentialType.Pulse);
		}

		public int Priority {
			get { return 212; }
		}
	}

	/// <summary>A plot tool that starts a twin-exponential fit of the kind its name gives.</summary>
	public class PlotSlopedPulseExponentialCalculator : IPlotCalculator {
		public Image ToolImage {
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotSlopedPulseExponentialCalculator), "fitpulsesloped_sm.bmp", true); }
		}

		public String Name {
			get { return LabAssistantResources.GetDefaultString("pc_FitSlopedPulseExponential"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitSlopedPulseExponentialDescr"); }
		}

		public String Category {
			get { return "fitExp"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// SlopedPulse selects this tool's kind of fit.
			return new TwinExponentialFitterMode(plotContainer, control, TwinExponentialType.SlopedPulse);
		}

		public int Priority {
			get { return 213; }
		}
	}
}
