/*
 * Four report plot calculators, each giving a tool bitmap, a localized name and description, a
 * category string and a priority, and each building an ExponentialGraphFitterMode for a report
 * editor. They differ only in the fit type they pass (Decay or Growth) and in the third argument.
 * Two of them pass DoubleEx.Undefined and the other two pass 0. The bitmap files and string keys
 * ending in "0" or "Zero" go with the 0 argument. Priorities run from 201 to 204 in declaration
 * order.
 */
using System.Drawing;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Reports;

namespace GaltaVan.LabAssistant.Report.Graph {
	public class PlotExpDecayCalculator : IReportPlotCalculator {
		/// <summary>
		/// The bitmap is loaded from the resource on every read of this property, because the
		/// expression body does not cache the result.
		/// </summary>
		public Image ToolImage => ImageLoader.loadBitmapFromResource(
			typeof(PlotExpDecayCalculator), "fitexpdecay_sm.bmp", true);

		public string Name => LabAssistantResources.GetDefaultString("pc_FitExpDecay");

		public string Description => 
			LabAssistantResources.GetDefaultString("pc_FitExpDecayDescr");

		/// <summary>
		/// All four calculators in this file return this same category string, so only Priority
		/// tells them apart.
		/// </summary>
		public string Category => "fitExp";

		/// <summary>
		/// A new mode object is built on each call, so no state is shared between uses of the tool.
		/// </summary>
		public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor) => 
			new ExponentialGraphFitterMode(reportEditor, ExponentialFitType.Decay, DoubleEx.Undefined);

		public int Priority => 201;
	}

	public class PlotExpDecayZeroCalculator : IReportPlotCalculator {
		public Image ToolImage => ImageLoader.loadBitmapFromResource(
			typeof(PlotExpDecayZeroCalculator), "fitexpdecay0_sm.bmp", true);

		public string Name => LabAssistantResources.GetDefaultString("pc_FitExpDecayZero");

		public string Description => 
			LabAssistantResources.GetDefaultString("pc_FitExpDecayZeroDescr");

		public string Category => "fitExp";

		public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor) => 
			new ExponentialGraphFitterMode(reportEditor, ExponentialFitType.Decay, 0);

		public int Priority => 202;
	}

	public class PlotExpGrowthCalculator : IReportPlotCalculator {
		public Image ToolImage => ImageLoader.loadBitmapFromResource(
			typeof(PlotExpGrowthCalculator), "fitexpgrowth_sm.bmp", true);

		public string Name => LabAssistantResources.GetDefaultString("pc_FitExpGrowth");

		public string Description => 
			LabAssistantResources.GetDefaultString("pc_FitExpGrowthDescr");

		public string Category => "fitExp";

		public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor) => 
			new ExponentialGraphFitterMode(reportEditor, ExponentialFitType.Growth, DoubleEx.Undefined);

		public int Priority => 203;
	}

	public class PlotExpGrowthZeroCalculator : IReportPlotCalculator {
		public Image ToolImage => ImageLoader.loadBitmapFromResource(
			typeof(PlotExpGrowthZeroCalculator), "fitexpgrowth0_sm.bmp", true);

		public string Name => LabAssistantResources.GetDefaultString("pc_FitExpGrowthZero");

		public string Description => 
			LabAssistantResources.GetDefaultString("pc_FitExpGrowthZeroDescr");

		public string Category => "fitExp";

		public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor) => 
			new ExponentialGraphFitterMode(reportEditor, ExponentialFitType.Growth, 0);

		public int Priority => 204;
	}
}
