/*
 * Base interactor that does nothing by default: mouse handlers return the handled flag they
 * receive, key handlers return false, getCursor returns null, and scale changes and scrolling are
 * allowed. Its only state is MouseInside, set by mouseEnter and cleared by mouseLeave.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>An interactor that handles nothing: subclasses override what they handle.</summary>
	public class PlotInteractorAdapter : IPlotInteractor
	{
		private bool mouseInside;

		/// <summary>Whether the mouse is over the plot (between mouseEnter and mouseLeave).</summary>
		protected bool MouseInside { get { return mouseInside; } }

		public virtual void Start() { }
		public virtual void Stop() { }
		/// <summary>
		/// Returning the incoming flag unchanged passes the event through, so later interactors
		/// still see whether it was handled.
		/// </summary>
		public virtual bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled) { return handled; }
		public virtual bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled) { return handled; }
		public virtual bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled) { return handled; }
		/// <summary>
		/// Subclasses that override mouseEnter or mouseLeave must call the base method, or
		/// MouseInside stops updating.
		/// </summary>
		public virtual bool mouseEnter(bool handled) { mouseInside = true; return handled; }
		public virtual bool mouseLeave(bool handled) { mouseInside = false; return handled; }
		public virtual bool keyDown(KeyEventArgs ke) { return false; }
		public virtual bool keyUp(KeyEventArgs ke) { return false; }
		public virtual bool keyPress(KeyPressEventArgs kpe) { return false; }
		public virtual void gotFocus() { }
		public virtual void lostFocus() { }
		/// <summary>
		/// Null means this interactor asks for no cursor of its own.
		/// </summary>
		public virtual Cursor getCursor(int x, int y) { return null; }
		/// <summary>
		/// True allows scale changes; an override returns false to forbid them.
		/// </summary>
		public virtual bool allowScaleChange() { return true; }
		public virtual bool canScroll(AxisType axisType) { return true; }
		public virtual void startScroll(AxisType axisType) { }
		public virtual void endScroll(AxisType axisType) { }
		public virtual void plotChanged() { }
		public virtual void Paint(HybridGraphics g, RectangleF paintRect) { }
	}
}
