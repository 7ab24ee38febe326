using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// What shows a plot (a PlotControl on screen, a report element): its graphics, mouse
	/// capture and cursor, redraw, zoom history, interactors, selection and modes.
	/// </summary>
	public interface IPlotContainer
	{
		HybridGraphics CreateGraphics();
		HybridGraphics CreateMetricsGraphics();
		DragDropEffects DoDragDrop(object data);
		void setCapture(bool capture);
		bool getCapture();
		Plot getPlot();
		void setCursorPos(int x, int y);
		void clipCursor(RectangleF rect);
		void Redraw();
		void Redraw(RectangleF area);
		void saveZoomState(int id, bool merge);
		void ContinuousScroll(float xSpeed, float ySpeed);
		void invalidateAutoscale(AxisType axisType);
		IPlotInteractor[] SetInteractors(params IPlotInteractor[] interactors);
		void AddInteractor(IPlotInteractor interactor, bool first);
		PlotPart[] getSelectedPlotParts();
		void setSelectedPlotParts(PlotPart[] plotParts);
		void enterMode(IUIMode mode);
		void leaveMode();
		IUIMode getCurrentMode();
		IPlotInteractionManager PlotInteractorManager { get; }
	}
}
