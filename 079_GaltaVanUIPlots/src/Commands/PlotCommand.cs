namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The commands of a plot: its mouse modes, zoom history, how its axes follow the data, how
	/// several curves share an axis and how an axis is scaled. A plot container
	/// (PlotContainerHelper, PlotControl) handles those that act on the plot itself; the views
	/// that build the plot from data (the table plotter, the report's graph) handle the rest.
	/// </summary>
	public class PlotCommand
	{
		public static readonly UICommand SELECTION_MODE = new UICommand("plotSelectionMode");
		public static readonly UICommand ZOOM_MODE = new UICommand("plotZoomMode");
		public static readonly UICommand DATA_READER = new UICommand("plotDataReader");

		public static readonly UICommand SCALE_TO_SHOW_ALL = new UICommand("plotScaleToShowAll");
		public static readonly UICommand RESET_ZOOM = new UICommand("plotResetZoom");
		public static readonly UICommand UNDO_ZOOM = new UICommand("plotUndoZoom");

		public static readonly UICommand AUTOSCALE_ALL = new UICommand("plotAutoscaleAll");
		public static readonly UICommand AUTOSCALE_X = new UICommand("plotAutoscaleX");
		public static readonly UICommand AUTOSCALE_X_RIGHT = new UICommand("plotAutoscaleXRight");
		public static readonly UICommand LOCK_XAXIS_RANGE = new UICommand("plotLockXAxisRange");
		public static readonly UICommand AUTOSCALE_Y = new UICommand("plotAutoscaleY");

		public static readonly UICommand MULTI_OFFSET = new UICommand("plotMultiOffset");
		public static readonly UICommand MULTI_SCALE = new UICommand("plotMultiScale");

		public static readonly UICommand SCALING_CURRENT = new UICommand("plotScalingCurrent");
		public static readonly UICommand SCALING_ABSOLUTE = new UICommand("plotScalingAbsolute");
		public static readonly UICommand SCALING_RELATIVE = new UICommand("plotScalingRelative");
		public static readonly UICommand SCALING_LINEAR = new UICommand("plotScalingLinear");
		public static readonly UICommand SCALING_LOG = new UICommand("plotScalingLog");
	}
}
