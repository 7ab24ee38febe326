/*
 * Six plot tools, each offering the host the same five things: an image from a resource, a name
 * and description looked up by key, the shared category "fitSigmoid", and a fixed priority from
 * 301 to 306. Their CreateMode builds the mode the tool starts. Four tools create a
 * SigmoidFitterMode, taking a function type (Logistic or Pythagorean) and a flag that is false for
 * the Flat tools and true for the Sloped ones. The two Design tools create a SigmoidDesignMode
 * that takes only the flag. No tool holds state; every property is computed again on each read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Core;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots {

	/// <summary>A plot tool that starts a sigmoid fit (or design) of the kind its name gives.</summary>
	public class PlotSigmoidFlatLogisticCalculator : IPlotCalculator {
		public Image ToolImage {
			// The bitmap is found by name next to this type, so renaming the resource file breaks
			// the image.
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotSigmoidFlatLogisticCalculator), "fitsigmoid_sm.bmp", true); }
		}

		public String Name {
			// The text is fetched from LabAssistantResources by key on every read, so a missing
			// key shows up here rather than at construction.
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidFlatLogistic"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidFlatLogisticDescr"); }
		}

		public String Category {
			// This category string is identical in all six tools; changing it in one splits that
			// tool from the rest.
			get { return "fitSigmoid"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// Of the four fitter tools, this one and the Flat Pythagorean tool pass false here;
			// the function type alone tells them apart.
			return new SigmoidFitterMode(plotContainer, control, StockSigmoidFunctionType.Logistic, false);
		}

		public int Priority {
			// Each tool has its own priority, counting up from 301 in the order the tools appear.
			get { return 301; }
		}
	}

	/// <summary>A plot tool that starts a sigmoid fit (or design) of the kind its name gives.</summary>
	public class PlotSigmoidSlopedLogisticCalculator : IPlotCalculator {
		public Image ToolImage {
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotSigmoidSlopedLogisticCalculator), "fitsigmoidsloped_sm.bmp", true); }
		}

		public String Name {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidSlopedLogistic"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidSlopedLogisticDescr"); }
		}

		public String Category {
			get { return "fitSigmoid"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// The same function type as the Flat Logistic tool; true is the only difference in the
			// mode created.
			return new SigmoidFitterMode(plotContainer, control, StockSigmoidFunctionType.Logistic, true);
		}

		public int Priority {
			get { return 302; }
		}
	}

	/// <summary>A plot tool that starts a sigmoid fit (or design) of the kind its name gives.</summary>
	public class PlotSigmoidFlatPythagoreanCalculator : IPlotCalculator {
		public Image ToolImage {
			// The same image as the Flat Logistic tool, so the image alone does not tell these two
			// tools apart.
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotSigmoidFlatPythagoreanCalculator), "fitsigmoid_sm.bmp", true); }
		}

		public String Name {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidFlatPythagorean"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidFlatPythagoreanDescr"); }
		}

		public String Category {
			get { return "fitSigmoid"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// Pythagorean with false: the counterpart of the Flat Logistic mode.
			return new SigmoidFitterMode(plotContainer, control, StockSigmoidFunctionType.Pythagorean, false);
		}

		public int Priority {
			get { return 303; }
		}
	}

	/// <summary>A plot tool that starts a sigmoid fit (or design) of the kind its name gives.</summary>
	public class PlotSigmoidSlopedPythagoreanCalculator : IPlotCalculator {
		public Image ToolImage {
			// The same image as the Sloped Logistic tool.
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotSigmoidSlopedPythagoreanCalculator), "fitsigmoidsloped_sm.bmp", true); }
		}

		public String Name {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidSlopedPythagorean"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidSlopedPythagoreanDescr"); }
		}

		public String Category {
			get { return "fitSigmoid"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// Pythagorean with true, the last of the four fitter variants.
			return new SigmoidFitterMode(plotContainer, control, StockSigmoidFunctionType.Pythagorean, true);
		}

		public int Priority {
			get { return 304; }
		}
	}

	/// <summary>A plot tool that starts a sigmoid fit (or design) of the kind its name gives.</summary>
	public class PlotSigmoidFlatDesignCalculator : IPlotCalculator {
		public Image ToolImage {
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotSigmoidFlatDesignCalculator), "designsigmoid_sm.bmp", true); }
		}

		public String Name {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidFlatDesign"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidFlatDesignDescr"); }
		}

		public String Category {
			get { return "fitSigmoid"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// The design mode takes no function type, only the flag, here false.
			return new SigmoidDesignMode(plotContainer, control, false);
		}

		public int Priority {
			get { return 305; }
		}
	}

	/// <summary>A plot tool that starts a sigmoid fit (or design) of the kind its name gives.</summary>
	public class PlotSigmoidSlopedDesignCalculator : IPlotCalculator {
		public Image ToolImage {
			get { return ImageLoader.loadBitmapFromResource(typeof(PlotSigmoidSlopedDesignCalculator), "designsigmoidsloped_sm.bmp", true); }
		}

		public String Name {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidSlopedDesign"); }
		}

		public String Description {
			get { return LabAssistantResources.GetDefaultString("pc_FitSigmoidSlopedDesignDescr"); }
		}

		public String Category {
			get { return "fitSigmoid"; }
		}

		public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
			// True here is all that separates this design mode from the Flat Design one.
			return new SigmoidDesignMode(plotContainer, control, true);
		}

		public int Priority {
			// The last number in the run 301 to 306.
			get { return 306; }
		}
	}
}
