/*
 * Shares the work of showing a plot among its containers: the container supplies a screen
 * interface through setScreenInterface and forwards paint, mouse, key and focus events, which are
 * passed to the interactors in list order. Plot changes reach every interactor and the PlotChanged
 * event, then cause a redraw. Zoom history is a stack of axis-range snapshots that saveZoomState
 * pushes and undoZoom pops, and the autoscale commands set a mode on every axis of one direction
 * before invalidating the plot's autoscaling. ContainerAdapter exposes the helper as an
 * IPlotContainer and adds a control for capture, cursor and drag and drop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// The work of showing a plot that every container shares: drawing it, handing mouse and
	/// keyboard events to the interactors in order, mouse capture, selection, modes, zoom
	/// history and scrollers. A container (PlotControl, a report element) gives it a screen
	/// interface and forwards its events; ContainerAdapter is the IPlotContainer over it.
	/// </summary>
	public class PlotContainerHelper : IDisposable
	{
		private readonly Plot plot;
		/// <summary>
		/// Null until setScreenInterface is called; both Redraw overloads do nothing while it is
		/// null or not yet initialized.
		/// </summary>
		private IScreenInterface screen;
		private ModeTracker modeTracker = new ModeTracker();
		private readonly List<IPlotInteractor> interactors = new List<IPlotInteractor>();
		/// <summary>
		/// Never null: setSelectedPlotParts turns null into an empty array, and both accessors copy
		/// the array so callers cannot change the stored selection.
		/// </summary>
		private PlotPart[] selected = new PlotPart[0];
		private readonly PlotInteractionManager interactionManager = new PlotInteractionManager();
		/// <summary>
		/// Each entry is one snapshot holding the range of every scalar axis at save time; the top
		/// of the stack is the state undoZoom restores next.
		/// </summary>
		private readonly Stack<KeyValuePair<ScalarAxis, GaltaVan.Util.Range>[]> zoomStates = new Stack<KeyValuePair<ScalarAxis, GaltaVan.Util.Range>[]>();
		private PlotScrollBar horizontalScroller;
		private VScrollBar verticalScroller;
		/// <summary>
		/// Only a flag here; ContainerAdapter.setCapture also sets the capture of the real control.
		/// </summary>
		private bool capture;
		private bool active;
		/// <summary>Where updatePlot placed the plot; empty until it has.</summary>
		private Rectangle plotBounds;

		/// <summary>Raised when the plot changed (parts, axes, ranges).</summary>
		public event EventHandler PlotChanged;
		public event EventHandler InteractorsChanged;

		/// <summary>
		/// Subscribes to plot.Changed; Dispose removes the handler again, so a disposed helper no
		/// longer reacts to the plot.
		/// </summary>
		public PlotContainerHelper(Plot plot)
		{
			this.plot = plot;
			plot.Changed += plot_Changed;
		}

		public Plot getPlot() { return plot; }

		public bool Active
		{
			get { return active; }
			// Keeps the helper's flag and the plot's Active in step.
			set { active = value; plot.Active = value; }
		}

		public void setScreenInterface(IScreenInterface screen) { this.screen = screen; }
		public ModeTracker getModeTracker() { return modeTracker; }
		public void setModeTracker(ModeTracker tracker) { modeTracker = tracker; }

		private void plot_Changed(object sender, EventArgs e)
		{
			// Iterates a copy of the list, so an interactor that adds or removes interactors
			// during the call does not break the enumeration.
			foreach (IPlotInteractor interactor in interactors.ToArray())
				interactor.plotChanged();
			if (PlotChanged != null)
				PlotChanged(this, EventArgs.Empty);
			Redraw();
		}

		public void Redraw()
		{
			if (screen != null && screen.isInitialized())
				screen.Invalidate();
		}

		public void Redraw(RectangleF area)
		{
			if (screen != null && screen.isInitialized())
				screen.Invalidate(area.Left, area.Top, area.Width, area.Height);
		}

		/// <summary>Draws the plot where updatePlot placed it (else into bounds), then the interactors
		/// over it; bounds is the area being repainted.</summary>
		public void draw(HybridGraphics g, RectangleF bounds)
		{
			// Before the first updatePlot, plotBounds is empty and the plot fills the repainted
			// area instead.
			plot.draw(g, plotBounds.IsEmpty ? Rectangle.Round(bounds) : plotBounds);
			foreach (IPlotInteractor interactor in interactors.ToArray())
				interactor.Paint(g, bounds);
		}

		/// <summary>Draws the plot when invalidateAll, else only the interactors' marks.</summary>
		public void updatePlot(HybridGraphics g, bool invalidateAll, RectangleF bounds)
		{
			// Stored before drawing, so later draw calls reuse this placement even when they
			// repaint only a smaller area.
			plotBounds = Rectangle.Round(bounds);
			if (invalidateAll)
			{
				draw(g, bounds);
				return;
			}
			// Without a full invalidation the plot itself is not redrawn; only the interactors
			// paint their marks over what is already on screen.
			foreach (IPlotInteractor interactor in interactors.ToArray())
				interactor.Paint(g, bounds);
		}

		// ---- interactors

		public IPlotInteractor[] getInteractors() { return interactors.ToArray(); }

		/// <summary>Stops the current interactors and starts the given ones; returns the old ones.</summary>
		public IPlotInteractor[] SetInteractors(params IPlotInteractor[] newInteractors)
		{
			// The old interactors are stopped before any new one starts, and null entries in the
			// new array are skipped.
			IPlotInteractor[] old = interactors.ToArray();
			foreach (IPlotInteractor interactor in old)
				interactor.Stop();
			interactors.Clear();
			if (newInteractors != null)
				foreach (IPlotInteractor interactor in newInteractors)
					if (interactor != null)
					{
						interactors.Add(interactor);
						interactor.Start();
					}
			interactorsChanged();
			return old;
		}

		public void AddInteractor(IPlotInteractor interactor, bool first)
		{
			// A null or already registered interactor is ignored, so Start runs at most once for
			// each entry in the list.
			if (interactor == null || interactors.Contains(interactor))
				return;
			if (first)
				interactors.Insert(0, interactor);
			else
				interactors.Add(interactor);
			interactor.Start();
			interactorsChanged();
		}

		public bool RemoveInteractor(IPlotInteractor interactor)
		{
			// Stop and the change notification run only when the interactor really was in the
			// list.
			if (!interactors.Remove(interactor))
				return false;
			interactor.Stop();
			interactorsChanged();
			return true;
		}

		public bool HasInteractor(IPlotInteractor interactor) { return interactors.Contains(interactor); }

		private void interactorsChanged()
		{
			if (InteractorsChanged != null)
				InteractorsChanged(this, EventArgs.Empty);
			Redraw();
		}

		public bool OnMouseDown(MouseEventArgs e, Keys modifiers)
		{
			// Each interactor receives the handled flag returned by the one before it and returns
			// the new value; the result is whatever the last interactor returns, or false when
			// there are none.
			bool handled = false;
			foreach (IPlotInteractor interactor in interactors.ToArray())
				handled = interactor.mouseDown(e, modifiers, handled);
			return handled;
		}

		public bool OnMouseUp(MouseEventArgs e, Keys modifiers)
		{
			bool handled = false;
			foreach (IPlotInteractor interactor in interactors.ToArray())
				handled = interactor.mouseUp(e, modifiers, handled);
			return handled;
		}

		public bool OnMouseMove(MouseEventArgs e, Keys modifiers)
		{
			bool handled = false;
			foreach (IPlotInteractor interactor in interactors.ToArray())
				handled = interactor.mouseMove(e, modifiers, handled);
			return handled;
		}

		/// <summary>The wheel scrolls the x axes by a tenth of the plot part area a notch (with Shift, the y axes).</summary>
		public bool OnMouseWheel(MouseEventArgs e, Keys modifiers)
		{
			// One wheel notch reports a Delta of 120 under Windows Forms. For example, a plot part
			// area 500 pixels wide scrolls x by 500 / 10 * 120 / 120 = 50 pixels, while with Shift
			// and a height of 300 it scrolls y by -30.
			AxisType axisType = (modifiers & Keys.Shift) != 0 ? AxisType.Y : AxisType.X;
			// If any interactor refuses to scroll this axis type, the wheel does nothing and the
			// event is reported as unhandled.
			foreach (IPlotInteractor interactor in interactors)
				if (!interactor.canScroll(axisType))
					return false;
			Rectangle area = plot.PlotPartArea;
			double pixels = (axisType == AxisType.X ? area.Width : -area.Height) / 10.0 * e.Delta / 120.0;
			plot.scroll(axisType, pixels);
			return true;
		}

		/// <summary>Hands a key to the interactors in turn until one handles it.</summary>
		public bool OnKeyDown(KeyEventArgs e)
		{
			// Unlike the mouse events, the first interactor that handles the key stops the loop,
			// so later interactors never see it.
			foreach (IPlotInteractor interactor in interactors.ToArray())
				if (interactor.keyDown(e))
					return true;
			return false;
		}

		public bool OnMouseEnter()
		{
			bool handled = false;
			foreach (IPlotInteractor interactor in interactors.ToArray())
				handled = interactor.mouseEnter(handled);
			return handled;
		}

		public bool OnMouseLeave()
		{
			bool handled = false;
			foreach (IPlotInteractor interactor in interactors.ToArray())
				handled = interactor.mouseLeave(handled);
			return handled;
		}

		public void OnGotFocus()
		{
			foreach (IPlotInteractor interactor in interactors.ToArray())
				interactor.gotFocus();
		}

		public void OnLostFocus()
		{
			foreach (IPlotInteractor interactor in interactors.ToArray())
				interactor.lostFocus();
		}

		/// <summary>The cursor of the first interactor that names one, else null.</summary>
		public Cursor getCursor(int x, int y)
		{
			// List order decides which cursor wins: an interactor added with first = true takes
			// precedence over the others.
			foreach (IPlotInteractor interactor in interactors.ToArray())
			{
				Cursor c = interactor.getCursor(x, y);
				if (c != null)
					return c;
			}
			return null;
		}

		// ---- capture, selection, modes

		public void setCapture(bool capture) { this.capture = capture; }
		public bool getCapture() { return capture; }

		public PlotPart[] getSelectedPlotParts() { return (PlotPart[])selected.Clone(); }

		public void setSelectedPlotParts(PlotPart[] parts)
		{
			selected = parts == null ? new PlotPart[0] : (PlotPart[])parts.Clone();
			Redraw();
		}

		public void enterMode(IUIMode mode) { modeTracker.enterMode(mode, false); }
		public void leaveMode() { modeTracker.leaveMode(false); }
		public IUIMode getCurrentMode() { return modeTracker.getCurrentMode(); }
		public IPlotInteractionManager PlotInteractorManager { get { return interactionManager; } }

		// ---- zoom history and scrolling

		/// <summary>Saves the ranges of the scalar axes (merge: replace the last saved state).</summary>
		public void saveZoomState(int id, bool merge)
		{
			// Merging pops the last snapshot before pushing the new one, so a series of small zoom
			// steps leaves a single undo entry.
			if (merge && zoomStates.Count > 0)
				zoomStates.Pop();
			List<KeyValuePair<ScalarAxis, GaltaVan.Util.Range>> state = new List<KeyValuePair<ScalarAxis, GaltaVan.Util.Range>>();
			// Only scalar axes are saved; ranges of other axis kinds are not restored by undoZoom.
			foreach (Axis axis in plot.getAxes())
				if (axis is ScalarAxis)
					state.Add(new KeyValuePair<ScalarAxis, GaltaVan.Util.Range>((ScalarAxis)axis, ((ScalarAxis)axis).AxisRange));
			zoomStates.Push(state.ToArray());
		}

		/// <summary>Sets the axes back to the last saved ranges; false when none is saved.</summary>
		public bool undoZoom()
		{
			if (zoomStates.Count == 0)
				return false;
			// endUpdate sits in finally, so every beginUpdate is paired with it even when setting
			// a range throws.
			plot.beginUpdate();
			try
			{
				foreach (KeyValuePair<ScalarAxis, GaltaVan.Util.Range> entry in zoomStates.Pop())
					plot.setAxisRange(entry.Key, entry.Value);
			}
			finally
			{
				plot.endUpdate();
			}
			return true;
		}

		/// <summary>Scrolls by the given pixels now (a scroll step of a dragging interactor).</summary>
		public void ContinuousScroll(float xSpeed, float ySpeed)
		{
			plot.beginUpdate();
			try
			{
				plot.scroll(AxisType.X, xSpeed);
				// The y speed is negated before scrolling, the same sign flip the wheel applies to
				// the y axes.
				plot.scroll(AxisType.Y, -ySpeed);
			}
			finally
			{
				plot.endUpdate();
			}
		}

		public bool HasHorizontalScroller
		{
			get { return horizontalScroller != null; }
			set
			{
				// The setter creates or disposes the scroll bar only when its state changes;
				// setting the current value again does nothing.
				if (value && horizontalScroller == null)
					horizontalScroller = new PlotScrollBar();
				else if (!value && horizontalScroller != null)
				{
					horizontalScroller.Dispose();
					horizontalScroller = null;
				}
			}
		}

		public bool HasVerticalScroller
		{
			get { return verticalScroller != null; }
			set
			{
				if (value && verticalScroller == null)
					verticalScroller = new VScrollBar();
				else if (!value && verticalScroller != null)
				{
					verticalScroller.Dispose();
					verticalScroller = null;
				}
			}
		}

		public PlotScrollBar HorizontalScroller { get { return horizontalScroller; } }
		public VScrollBar VerticalScroller { get { return verticalScroller; } }

		// ---- commands

		/// <summary>
		/// Runs the plot commands that act on the plot itself: the zoom history and how the axes
		/// follow the data. An autoscale command gives the axes of its direction its mode, or,
		/// when the default axis has that mode already, turns autoscaling off (NONE).
		/// </summary>
		public bool processCommand(UICommand cmd, CommandState cs)
		{
			if (cmd == PlotCommand.UNDO_ZOOM)
			{
				undoZoom();
				return true;
			}
			if (cmd == PlotCommand.RESET_ZOOM)
			{
				// Pops everything except the oldest snapshot, so the following undoZoom restores
				// the ranges saved first. With three saved states, two are dropped and the first
				// is applied.
				while (zoomStates.Count > 1)
					zoomStates.Pop();
				undoZoom();
				return true;
			}
			if (cmd == PlotCommand.SCALE_TO_SHOW_ALL || cmd == PlotCommand.AUTOSCALE_ALL)
			{
				setAutoscale(AxisType.X, StandardAutoscale.MIN_MAX_ALL);
				setAutoscale(AxisType.Y, StandardAutoscale.MIN_MAX_ALL);
				return true;
			}
			AxisType axisType;
			StandardAutoscale mode;
			if (!autoscaleCommand(cmd, out axisType, out mode))
				return false;
			ScalarAxis axis = plot.getDefaultAxis(axisType);
			// This makes the command a toggle: when the default axis of that direction already has
			// the mode, all axes of the direction return to NONE. For example, running
			// AUTOSCALE_X_RIGHT twice sets MAX_X and then NONE.
			setAutoscale(axisType, axis != null && axis.getStandardAutoScale() == mode ? StandardAutoscale.NONE : mode);
			return true;
		}

		public bool updateCommand(UICommand cmd, CommandUpdater cu)
		{
			if (cmd == PlotCommand.UNDO_ZOOM || cmd == PlotCommand.RESET_ZOOM)
			{
				// Undo and reset are enabled only while at least one snapshot is on the stack.
				cu.Enabled = zoomStates.Count > 0;
				return true;
			}
			if (cmd == PlotCommand.SCALE_TO_SHOW_ALL || cmd == PlotCommand.AUTOSCALE_ALL)
			{
				cu.Enabled = plot.getAxes().Length > 0;
				return true;
			}
			AxisType axisType;
			StandardAutoscale mode;
			if (!autoscaleCommand(cmd, out axisType, out mode))
				return false;
			ScalarAxis axis = plot.getDefaultAxis(axisType);
			cu.Enabled = axis != null;
			// The menu check mark follows only the default axis, while processCommand changes
			// every axis of that direction.
			cu.Checked = axis != null && axis.getStandardAutoScale() == mode;
			return true;
		}

		private static bool autoscaleCommand(UICommand cmd, out AxisType axisType, out StandardAutoscale mode)
		{
			// Every command other than AUTOSCALE_Y maps to the x direction, including
			// LOCK_XAXIS_RANGE and AUTOSCALE_X_RIGHT; the return value tells whether the command
			// is an autoscale command at all.
			axisType = cmd == PlotCommand.AUTOSCALE_Y ? AxisType.Y : AxisType.X;
			if (cmd == PlotCommand.AUTOSCALE_X || cmd == PlotCommand.AUTOSCALE_Y)
				mode = StandardAutoscale.MIN_MAX_ALL;
			else if (cmd == PlotCommand.AUTOSCALE_X_RIGHT)
				mode = StandardAutoscale.MAX_X;
			else if (cmd == PlotCommand.LOCK_XAXIS_RANGE)
				mode = StandardAutoscale.LOCKED_X;
			else
			{
				mode = StandardAutoscale.NONE;
				return false;
			}
			return true;
		}

		private void setAutoscale(AxisType axisType, StandardAutoscale mode)
		{
			foreach (Axis axis in plot.getAxes())
				if (axis.AxisType == axisType)
					axis.setStandardAutoscale(mode);
			// Called once after all axes of the direction have their new mode, so the plot
			// recomputes their ranges for that direction.
			plot.invalidateAutoscale(axisType);
		}

		public void Dispose()
		{
			// Passing null stops and removes every interactor without starting new ones.
			SetInteractors(null);
			plot.Changed -= plot_Changed;
			HasHorizontalScroller = false;
			HasVerticalScroller = false;
		}

		/// <summary>The IPlotContainer of a helper: hands every call to it.</summary>
		public class ContainerAdapter : IPlotContainer
		{
			protected readonly PlotContainerHelper helper;
			private Control control;

			public ContainerAdapter(PlotContainerHelper helper)
			{
				this.helper = helper;
			}

			/// <summary>The control that shows the plot (mouse capture, drag and drop, cursor).</summary>
			public void setControl(Control control) { this.control = control; }

			public virtual HybridGraphics CreateGraphics()
			{
				if (helper.screen != null)
					return helper.screen.CreateGraphics();
				// Without a screen interface the graphics come from the control itself, and the
				// result is null when neither exists.
				return control == null ? null : new HybridGraphics(control.CreateGraphics(), GraphicsType.Screen, true);
			}

			public virtual HybridGraphics CreateMetricsGraphics()
			{
				if (helper.screen != null)
					return helper.screen.CreateMetricsGraphics();
				// Without a screen interface, metrics use the same graphics as drawing.
				return CreateGraphics();
			}

			public DragDropEffects DoDragDrop(object data)
			{
				return control == null ? DragDropEffects.None : control.DoDragDrop(data, DragDropEffects.Copy);
			}

			public void setCapture(bool capture)
			{
				helper.setCapture(capture);
				// The helper's flag is always updated, while the control's capture is set only
				// when a control is attached.
				if (control != null)
					control.Capture = capture;
			}

			public bool getCapture() { return helper.getCapture(); }
			public Plot getPlot() { return helper.plot; }

			public void setCursorPos(int x, int y)
			{
				// x and y are in control coordinates and are converted to screen coordinates for
				// Cursor.Position.
				if (control != null)
					Cursor.Position = control.PointToScreen(new Point(x, y));
			}

			public void clipCursor(RectangleF rect)
			{
				if (control != null)
					Cursor.Clip = rect.IsEmpty ? Rectangle.Empty : control.RectangleToScreen(Rectangle.Round(rect));
			}

			public void Redraw() { helper.Redraw(); }
			public void Redraw(RectangleF area) { helper.Redraw(area); }
			public void saveZoomState(int id, bool merge) { helper.saveZoomState(id, merge); }
			public void ContinuousScroll(float xSpeed, float ySpeed) { helper.ContinuousScroll(xSpeed, ySpeed); }
			/// <summary>
			/// Goes straight to the plot and, unlike the commands, changes no axis mode.
			/// </summary>
			public void invalidateAutoscale(AxisType axisType) { helper.plot.invalidateAutoscale(axisType); }
			public IPlotInteractor[] SetInteractors(params IPlotInteractor[] interactors) { return helper.SetInteractors(interactors); }
			public void AddInteractor(IPlotInteractor interactor, bool first) { helper.AddInteractor(interactor, first); }
			public PlotPart[] getSelectedPlotParts() { return helper.getSelectedPlotParts(); }
			public void setSelectedPlotParts(PlotPart[] plotParts) { helper.setSelectedPlotParts(plotParts); }
			public void enterMode(IUIMode mode) { helper.enterMode(mode); }
			public void leaveMode() { helper.leaveMode(); }
			public IUIMode getCurrentMode() { return helper.getCurrentMode(); }
			public IPlotInteractionManager PlotInteractorManager { get { return helper.PlotInteractorManager; } }
		}
	}
}
