using System.Windows.Forms;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The horizontal scroller of a plot container. ActiveEnd says which ends of the x range the
	/// user may drag (in PlotControl, in the tick band of the x axis): with Lower only, the upper
	/// end stays where it is.
	/// </summary>
	public class PlotScrollBar : HScrollBar
	{
		private ScaleEnd activeEnd = ScaleEnd.Both;

		public ScaleEnd ActiveEnd
		{
			get { return activeEnd; }
			set { activeEnd = value; }
		}
	}
}
