using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// What the mouse does on a PlotControl: zoom with a dragged rectangle, select plot parts,
	/// read data under a cursor, or nothing. The parts name these in several ways; each name
	/// below is one of the four.
	/// </summary>
	public enum StandardPlotMode
	{
		Zoom = 0,
		Selection = 1,
		Cursor = 2,
		NoInteraction = 3,

		Default = Zoom, ZoomRect = Zoom, ZoomXY = Zoom, PanAndZoom = Zoom, ScaleToFit = Zoom,
		AutoRangeX = Zoom, DYNAMIC = Zoom, DisplayAll = Zoom, Regular = Zoom, Simple = Zoom,
		Single = Zoom, XY = Zoom, Xt = Zoom, Plot = Zoom, Signal = Zoom, Stripchart = Zoom,
		Lines = Zoom, Points = Zoom, CartesianLines = Zoom, SemiLogPlot = Zoom, XLogYCart = Zoom,
		PerformanceGraph = Zoom, Limits = Zoom, Scroll = Zoom, Vertical = Zoom,
		BelowOrLeftOfAveragedLine = Zoom,

		SelectMode = Selection, DragSelect = Selection,
	}
}
