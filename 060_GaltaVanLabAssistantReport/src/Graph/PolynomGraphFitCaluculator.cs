/*
 * Two report plot calculators for fitting a constant and a slope. Each one supplies its tool
 * image, localized name and description, the shared "fitLinear" category and a priority.
 * CreateMode builds a PolynomGraphFitterMode for the editor.
 */
using System;
using GaltaVan.UI;
using System.Drawing;
using GaltaVan.UI.Plots;
using System.Drawing.Design;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.AnalysisCore;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class PlotConstantFitCalculator : IReportPlotCalculator
	{
		public Image ToolImage
		{
			// The bitmap is loaded from resources again on every read.
			get { return ImageLoader.loadBitmapFromResource( typeof(PlotConstantFitCalculator), "fitconst_sm.bmp", true );	}
		}

		public String Name
		{
			get { return LabAssistantResources.GetDefaultString("pc_FitConstant");	}
		}

		public String Description
		{
			get { return LabAssistantResources.GetDefaultString("pc_FitConstantDescr");	}
		}

		public String Category
		{
			get { return "fitLinear";	}
		}

		public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor)
		{
			// The constant fit passes 0 to the fitter mode, where the slope fit passes 1; that
			// integer is the only difference in the modes they create.
			return new PolynomGraphFitterMode(reportEditor, 0);
		}

		public int Priority 
		{
			// Priorities 101 and 102 separate the two calculators that share a category.
			get { return 101;	}
		}
	}

	public class PlotSlopeFitCalculator : IReportPlotCalculator
	{		
		public Image ToolImage
		{
			get { return ImageLoader.loadBitmapFromResource( typeof(PlotSlopeFitCalculator), "fitlinear_sm.bmp", true ); }
		}

		public String Name
		{
			get { return LabAssistantResources.GetDefaultString("pc_FitSlope");	}
		}

		public String Description
		{
			get { return LabAssistantResources.GetDefaultString("pc_FitSlopeDescr"); }
		}

		public String Category
		{
			get { return "fitLinear";	}
		}

		public IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor)
		{
			return new PolynomGraphFitterMode(reportEditor, 1);
		}

		public int Priority 
		{
			get { return 102;	}
		}
	}
}
