using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Mouse and keyboard handling on a plot (zoom, data reader, fit, integration ...). The
	/// container calls Start when the interactor is set and Stop when it is replaced; it hands
	/// each event to its interactors in turn, with whether an earlier one handled it, and each
	/// returns whether the event is handled now. Paint draws the interactor's marks over the plot.
	/// </summary>
	public interface IPlotInteractor
	{
		void Start();
		void Stop();
		bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled);
		bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled);
		bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled);
		bool mouseEnter(bool handled);
		bool mouseLeave(bool handled);
		bool keyDown(KeyEventArgs ke);
		bool keyUp(KeyEventArgs ke);
		bool keyPress(KeyPressEventArgs kpe);
		void gotFocus();
		void lostFocus();
		Cursor getCursor(int x, int y);
		bool allowScaleChange();
		bool canScroll(AxisType axisType);
		void startScroll(AxisType axisType);
		void endScroll(AxisType axisType);
		void plotChanged();
		void Paint(HybridGraphics g, RectangleF paintRect);
	}
}
