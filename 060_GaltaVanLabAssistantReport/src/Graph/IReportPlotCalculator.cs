using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Drawing;
using GaltaVan.Util;

using GaltaVan.UI.Widgets;
using LabAssistant;

namespace GaltaVan.LabAssistant.Report.Graph {
    public delegate void PlotIdEventHandler(
        Object sender, PlotIdEventArgs e);




    /// <summary>
    /// Chooses where a graph takes its quantity and unit from.
    /// </summary>
    public enum QuantityAndUnitSetting {
        /// <summary>
        /// Use the quantityAndUnitSpecified
        /// </summary>
        USE_SPECIFIED,

        /// <summary>
        /// Get it from the first item of the values
        /// </summary>
        OBTAIN_FROM_FIRST_PLOT,

        /// <summary>
        /// Don't specify anything
        /// </summary>
        NONE
    }


    /// <summary>
    /// Used for specifying how the time axis should be scaled.
    /// </summary>
    public enum TimeScaling {
        /// <summary>
        /// The x axis is shown as absolute times.
        /// </summary>
        ABSOLUTE_TIME,

        /// <summary>
        /// The x axis is shown as time relative to a starting point.
        /// </summary>
        RELATIVE_TIME,

        /// <summary>
        /// No special handling, the x axis is interpreted
        /// as a normal double
        /// </summary>
        NORMAL
    }

    /// <summary>
    /// Interface for graph plot calculators.
    /// </summary>
	public interface IReportPlotCalculator
	{
		Image ToolImage
		{
			get;
		}

		string Name
		{
			get;
		}

		string Description
		{
			get;
		}

		string Category
		{
			get;
		}

		/// <summary>
		/// Used to order calculators among each other.
		/// </summary>
		int Priority
		{
			get;
		}

		/// <summary>
		/// Creates a new mode bound to the given editor.
		/// </summary>
		IReportPlotCalculatorMode CreateMode(ReportEditor reportEditor);
	}

    /// <summary>
    /// Interface for graph plot calculator modes.
    /// </summary>
	public interface IReportPlotCalculatorMode : GaltaVan.UI.IUIMode
	{
		/// <summary>
		/// Should be checked before ActivateMode is called with the same element.
		/// </summary>
		bool CanActivateMode(GraphViewElement graphViewElement);
		void ActivateMode(GraphViewElement graphViewElement);
		void DeactivateMode();
	}
}
