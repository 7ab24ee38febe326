using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// A calculation tool of a plot (fit, integral, peak): how it is shown in menus and tool
	/// bars, and the mode that does the work on a plot.
	/// </summary>
	public interface IPlotCalculator
	{
		Image ToolImage { get; }
		string Name { get; }
		string Description { get; }
		/// <summary>Tools of one category share one menu entry.</summary>
		string Category { get; }
		/// <summary>The order of the tools; lower first.</summary>
		int Priority { get; }
		IUIMode CreateMode(IPlotContainer plotContainer, Control control);
	}
}
