/*
 * Owns one Plot and a PlotContainerHelper that draws it and sends mouse, key and focus events to
 * the interactors. The control forwards its Windows Forms events to the helper and its appearance
 * settings to plot.Style, invalidating after each change. PlotMode decides which of its two own
 * interactors, zoomInteractor or dataReader, is installed. One gesture is handled here: a left
 * drag in an axis's tick band moves one end of that axis's range and then raises
 * SingleEndScaleChange. Repaint requests from the plot arrive through the nested Screen.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Drawing;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// A Windows Forms control that shows a plot: it draws the axes, ticks, tick texts and plot
	/// parts with System.Drawing, autoscales the axes to the data, and hands the mouse to its
	/// interactors (a ZoomInteractor in the zoom mode). It is its own IPlotContainer.
	/// </summary>
	public class PlotControl : UserControl, IPlotContainer, IUICommandListener
	{
		private readonly Plot plot;
		private readonly PlotContainerHelper helper;
		private readonly ZoomInteractor zoomInteractor;
		private readonly DataReaderInteractor dataReader;
		private StandardPlotMode plotMode = StandardPlotMode.NoInteraction;
		private ControlBorderStyle borderStyle = ControlBorderStyle.None;
		/// <summary>
		/// State of a scale-end drag: the axis held (null when no drag is running), which end
		/// moves, and the axis value under the press, which the drag keeps under the mouse.
		/// </summary>
		private ScalarAxis draggedAxis;
		private ScaleEnd draggedEnd;
		private double draggedValue;
		/// <summary>
		/// The last values given to AutoScaleX and AutoScaleY; the axes' own autoscale can differ
		/// after setStandardAutoscaleX or setStandardAutoscaleY.
		/// </summary>
		private bool autoScaleX = true;
		private bool autoScaleY = true;

		public event EventHandler AutoScaleChanged;
		public event EventHandler InteractorsChanged;
		/// <summary>Raised when the user has dragged one end of an axis (in its tick band) to a new value.</summary>
		public event SingleEndScaleChangeEventHandler SingleEndScaleChange;

		public PlotControl()
		{
			// Painting happens only in OnPaint and is double-buffered, and every resize repaints.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
			plot = new Plot();
			helper = new PlotContainerHelper(plot);
			// The plot's repaint requests go through Screen, which may be called off the UI
			// thread.
			helper.setScreenInterface(new Screen(this));
			helper.InteractorsChanged += delegate { if (InteractorsChanged != null) InteractorsChanged(this, EventArgs.Empty); };
			zoomInteractor = new ZoomInteractor(this);
			dataReader = new DataReaderInteractor(this, this, true);
			// A new control has one linear x axis and one linear y axis.
			plot.addAxis(new LinearAxis(AxisType.X));
			plot.addAxis(new LinearAxis(AxisType.Y));
			// plotMode starts as NoInteraction, so this assignment passes the equality check and
			// installs zoomInteractor.
			PlotMode = StandardPlotMode.Zoom;
		}

		public Plot getPlot() { return plot; }
		public IPlotContainer getPlotContainer() { return this; }
		public PlotContainerHelper getHelper() { return helper; }

		// ---- plot content

		public void addPlotPart(PlotPart part) { plot.addPlotPart(part); }
		public void removePlotPart(PlotPart part) { plot.removePlotPart(part); }
		public void removeAllPlotParts() { plot.removeAllPlotParts(); }
		public PlotPart[] getPlotParts() { return plot.getPlotParts(); }

		public void addAxis(Axis axis)
		{
			setAxisProperties(axis);
			plot.addAxis(axis);
		}

		public Axis[] getAxes() { return plot.getAxes(); }
		public void removeAllAxes(AxisType axisType) { plot.removeAllAxes(axisType); }
		public ScalarAxis getDefaultXAxis() { return plot.getDefaultXAxis(); }
		public ScalarAxis getDefaultYAxis() { return plot.getDefaultYAxis(); }

		/// <summary>Gives an axis the control's colours (fonts stay the axis's own where it has them).</summary>
		public void setAxisProperties(Axis axis)
		{
			ScalarAxis scalar = axis as ScalarAxis;
			if (scalar == null)
				return;
			scalar.AxisLineColor = plot.Style.DefaultAxisColor;
			scalar.TickTextColor = plot.Style.TickTextColor;
		}

		public void setDrawTicks(bool draw, ScalarAxis axis)
		{
			AxisLine line = axis.DrawnLine;
			line.wantTicksOut = draw;
			// Turning ticks off also sets both outward tick sizes to zero; passing true again only
			// sets wantTicksOut and leaves those sizes as they are.
			if (!draw)
				axis.majorTicks.SizeOut = axis.minorTicks.SizeOut = 0;
			Invalidate();
		}

		public void setDrawTickTexts(bool draw, ScalarAxis axis)
		{
			axis.DrawnLine.wantTickTexts = draw;
			Invalidate();
		}

		// ---- autoscaling

		public StandardAutoscale getStandardAutoscaleX() { return getAutoscale(AxisType.X); }
		public StandardAutoscale getStandardAutoscaleY() { return getAutoscale(AxisType.Y); }
		public void setStandardAutoscaleX(StandardAutoscale autoscale) { setAutoscale(AxisType.X, autoscale); }
		public void setStandardAutoscaleY(StandardAutoscale autoscale) { setAutoscale(AxisType.Y, autoscale); }

		private StandardAutoscale getAutoscale(AxisType axisType)
		{
			// The getter reads only the default axis, while setAutoscale changes every axis of
			// that type; with no default axis the result is NONE.
			ScalarAxis axis = plot.getDefaultAxis(axisType);
			return axis == null ? StandardAutoscale.NONE : axis.getStandardAutoScale();
		}

		private void setAutoscale(AxisType axisType, StandardAutoscale autoscale)
		{
			foreach (Axis axis in plot.getAxes())
				if (axis.AxisType == axisType)
					axis.setStandardAutoscale(autoscale);
			if (AutoScaleChanged != null)
				AutoScaleChanged(this, EventArgs.Empty);
		}

		/// <summary>Whether the x axes autoscale to all data (false: manual ranges).</summary>
		public bool AutoScaleX
		{
			get { return autoScaleX; }
			// Sets the field and puts every x axis on MIN_MAX_ALL or NONE, raising
			// AutoScaleChanged.
			set { autoScaleX = value; setStandardAutoscaleX(value ? StandardAutoscale.MIN_MAX_ALL : StandardAutoscale.NONE); }
		}

		public bool AutoScaleY
		{
			get { return autoScaleY; }
			set { autoScaleY = value; setStandardAutoscaleY(value ? StandardAutoscale.MIN_MAX_ALL : StandardAutoscale.NONE); }
		}

		/// <summary>Fits the autoscaling axes to the data now.</summary>
		public void updateAutoscale()
		{
			// Marks the autoscale stale and then fits it at once, whereas updatePlot only marks
			// it.
			plot.invalidateAutoscale();
			plot.updateAutoscale();
			Invalidate();
		}

		/// <summary>Redraws with the axes fitted again to the (changed) data.</summary>
		public void updatePlot()
		{
			updatePlot(true);
		}

		/// <summary>Redraws; with rescale the autoscaling axes fit the data again first.</summary>
		public void updatePlot(bool rescale)
		{
			if (rescale)
				plot.invalidateAutoscale();
			Invalidate();
		}

		public void beginUpdate() { plot.beginUpdate(); }
		public void endUpdate() { plot.endUpdate(); }

		/// <summary>Sets the axes back to the ranges before the last zoom.</summary>
		public bool UndoZoom() { return helper.undoZoom(); }

		// ---- mode and interactors

		public StandardPlotMode PlotMode
		{
			get { return plotMode; }
			set
			{
				if (plotMode == value)
					return;
				// Removes the interactor of the old mode (dataReader for Cursor, zoomInteractor
				// otherwise) and then adds the new mode's; Selection and NoInteraction add none
				// here.
				helper.RemoveInteractor(plotMode == StandardPlotMode.Cursor ? (IPlotInteractor)dataReader : zoomInteractor);
				plotMode = value;
				if (plotMode == StandardPlotMode.Zoom)
					helper.AddInteractor(zoomInteractor, false);
				else if (plotMode == StandardPlotMode.Cursor)
					helper.AddInteractor(dataReader, false);
			}
		}

		public ZoomDirection ZoomDirection
		{
			get { return zoomInteractor.ZoomDirection; }
			set { zoomInteractor.ZoomDirection = value; }
		}

		/// <summary>The upper end of the default x axis's range.</summary>
		public double EndX
		{
			get { return getDefaultXAxis().AxisRange.To; }
			// Keeps the lower end and sets only the upper end of the default x axis.
			set { plot.setAxisRange(getDefaultXAxis(), new GaltaVan.Util.Range(getDefaultXAxis().AxisRange.From, value)); }
		}

		public bool EnableManualZoom
		{
			get { return plotMode == StandardPlotMode.Zoom; }
			// false also leaves Cursor or Selection mode, because it sets NoInteraction.
			set { PlotMode = value ? StandardPlotMode.Zoom : StandardPlotMode.NoInteraction; }
		}

		public ModeTracker ModeTracker { get { return helper.getModeTracker(); } }

		public IPlotInteractor[] SetInteractors(params IPlotInteractor[] interactors)
		{
			// The new list may leave out the current mode's interactor, so it is added back to
			// keep the mode working; the previous list is returned.
			IPlotInteractor[] old = helper.SetInteractors(interactors);
			if (plotMode == StandardPlotMode.Zoom && !helper.HasInteractor(zoomInteractor))
				helper.AddInteractor(zoomInteractor, false);
			else if (plotMode == StandardPlotMode.Cursor && !helper.HasInteractor(dataReader))
				helper.AddInteractor(dataReader, false);
			return old;
		}

		public void AddInteractor(IPlotInteractor interactor, bool first) { helper.AddInteractor(interactor, first); }
		public bool HasInteractor(IPlotInteractor interactor) { return helper.HasInteractor(interactor); }

		// ---- appearance

		public bool AllowDrag { get; set; }
		public bool DrawSizeGrip { get; set; }
		public bool ShowDataReaderIndices { get; set; }

		public new ControlBorderStyle BorderStyle
		{
			get { return borderStyle; }
			set { borderStyle = value; Invalidate(); }
		}

		/// <summary>
		/// The background lives in plot.Style, which drawing reads, not in the Control's own
		/// property.
		/// </summary>
		public override Color BackColor
		{
			get { return plot.Style.BackColor; }
			set { plot.Style.BackColor = value; Invalidate(); }
		}

		public Color PlotPartBackColor { get { return plot.Style.PlotPartBackColor; } set { plot.Style.PlotPartBackColor = value; Invalidate(); } }
		public Color BoundingRectColor { get { return plot.Style.BoundingRectColor; } set { plot.Style.BoundingRectColor = value; Invalidate(); } }
		public Color MajorGridLineColor { get { return plot.Style.MajorGridLineColor; } set { plot.Style.MajorGridLineColor = value; Invalidate(); } }
		public Color MinorGridLineColor { get { return plot.Style.MinorGridLineColor; } set { plot.Style.MinorGridLineColor = value; Invalidate(); } }
		public Color MajorTickColor { get { return plot.Style.MajorTickColor; } set { plot.Style.MajorTickColor = value; Invalidate(); } }
		public Color MinorTickColor { get { return plot.Style.MinorTickColor; } set { plot.Style.MinorTickColor = value; Invalidate(); } }
		public Color TickTextColor { get { return plot.Style.TickTextColor; } set { plot.Style.TickTextColor = value; Invalidate(); } }
		public Color DefaultAxisColor { get { return plot.Style.DefaultAxisColor; } set { plot.Style.DefaultAxisColor = value; Invalidate(); } }
		public Color ZoomRectColor { get { return zoomInteractor.ZoomRectColor; } set { zoomInteractor.ZoomRectColor = value; } }
		public float AxisLineWidth { get { return plot.Style.AxisLineWidth; } set { plot.Style.AxisLineWidth = value; Invalidate(); } }
		public bool DrawTicks { get { return plot.Style.DrawTicks; } set { plot.Style.DrawTicks = value; Invalidate(); } }
		public bool DrawTickTexts { get { return plot.Style.DrawTickTexts; } set { plot.Style.DrawTickTexts = value; Invalidate(); } }
		public bool DrawAxisTexts { get { return plot.Style.DrawAxisTexts; } set { plot.Style.DrawAxisTexts = value; Invalidate(); } }
		public bool DrawBoundingRect { get { return plot.Style.DrawBoundingRect; } set { plot.Style.DrawBoundingRect = value; Invalidate(); } }
		public bool DrawMajorGridLines { get { return plot.Style.DrawMajorGridLines; } set { plot.Style.DrawMajorGridLines = value; Invalidate(); } }
		public bool DrawMinorGridLines { get { return plot.Style.DrawMinorGridLines; } set { plot.Style.DrawMinorGridLines = value; Invalidate(); } }
		/// <summary>
		/// A null font is ignored, but the control is still invalidated.
		/// </summary>
		public Font TickFont { get { return plot.Style.TickFont; } set { if (value != null) plot.Style.TickFont = value; Invalidate(); } }
		public Font AxisTextFont { get { return plot.Style.AxisTextFont; } set { if (value != null) plot.Style.AxisTextFont = value; Invalidate(); } }

		// ---- drawing

		/// <summary>Draws the plot and the interactors' marks into a rectangle of any graphics.</summary>
		public void DrawTo(Graphics g, Rectangle bounds)
		{
			// Wraps the given graphics for the helper and disposes the wrapper after one draw.
			using (HybridGraphics hg = new HybridGraphics(g, GraphicsType.Screen))
				helper.draw(hg, bounds);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DrawTo(e.Graphics, ClientRectangle);
			// The border is drawn after the plot, so the plot cannot cover it.
			if (borderStyle != ControlBorderStyle.None)
				ControlPaint.DrawBorder(e.Graphics, ClientRectangle, SystemColors.ControlDark, ButtonBorderStyle.Solid);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// The scale-end drag comes first; only a press it does not claim reaches the
			// interactors.
			if (!startScaleEndDrag(e))
				helper.OnMouseDown(e, ModifierKeys);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (draggedAxis == null)
			{
				helper.OnMouseUp(e, ModifierKeys);
				return;
			}
			// The last move is applied before the event, and args is built while draggedAxis is
			// still set.
			dragScaleEnd(e);
			SingleEndScaleChangeEventArgs args = new SingleEndScaleChangeEventArgs(draggedAxis, draggedEnd);
			draggedAxis = null;
			Capture = false;
			if (SingleEndScaleChange != null)
				SingleEndScaleChange(this, args);
			// Unless a handler sets Handled, the axis stops autoscaling, so the dragged range is
			// not replaced by the next fit.
			if (!args.Handled)
				args.Axis.setStandardAutoscale(StandardAutoscale.NONE);
			Invalidate();
		}

		/// <summary>
		/// A left press in the tick band of an axis (below the plot part area for x, left of it
		/// for y) takes hold of the nearer end of that axis's range, where the control has a
		/// scroller in that direction (the user may change the range there).
		/// </summary>
		private bool startScaleEndDrag(MouseEventArgs e)
		{
			Rectangle area = plot.PlotPartArea;
			if (e.Button != MouseButtons.Left || area.Contains(e.X, e.Y))
				return false;
			AxisType axisType;
			// The x band lies below the area within its width, and the y band to the left of it
			// within its height; the corners belong to neither.
			if (e.Y > area.Bottom && e.X >= area.Left && e.X <= area.Right)
				axisType = AxisType.X;
			else if (e.X < area.Left && e.Y >= area.Top && e.Y <= area.Bottom)
				axisType = AxisType.Y;
			else
				return false;
			// Without a scroller in that direction the press goes to the interactors instead.
			if (axisType == AxisType.X ? !HasHorizontalScroller : !HasVerticalScroller)
				return false;
			ScalarAxis axis = plot.getDefaultAxis(axisType);
			if (axis == null)
				return false;
			int pixel = axisType == AxisType.X ? e.X : e.Y;
			GaltaVan.Util.Range r = axis.AxisRange;
			// The end whose screen position is nearer the press is held; a tie picks Lower.
			draggedEnd = Math.Abs(pixel - axis.AxisToScreenDouble(r.From)) <= Math.Abs(pixel - axis.AxisToScreenDouble(r.To)) ? ScaleEnd.Lower : ScaleEnd.Upper;
			// Only x with a horizontal scroller limits which ends may move; if the nearer end is
			// not among the active ones, the active end is taken instead.
			ScaleEnd activeEnd = axisType == AxisType.X && HorizontalScroller != null ? HorizontalScroller.ActiveEnd : ScaleEnd.Both;
			if ((activeEnd & draggedEnd) == 0)
				draggedEnd = activeEnd;
			draggedValue = axis.ScreenToAxis(pixel);
			draggedAxis = axis;
			// Capture keeps the moves and the release with this control even when the mouse leaves
			// it.
			Capture = true;
			return true;
		}

		/// <summary>Moves the held end so that the value pressed on lies under the mouse; the other end stays.</summary>
		private void dragScaleEnd(MouseEventArgs e)
		{
			GaltaVan.Util.Range r = draggedAxis.AxisRange;
			double pixel = draggedAxis.AxisType == AxisType.X ? e.X : e.Y;
			double fixedEnd = draggedEnd == ScaleEnd.Lower ? r.To : r.From;
			double p0 = draggedAxis.AxisToScreenDouble(fixedEnd);
			// Within 2 pixels of the fixed end k would grow without bound, so nothing moves; log
			// axes are never moved here.
			if (Math.Abs(pixel - p0) < 2 || draggedAxis is LogAxis)
				return;
			// linear: value(p) = fixedEnd + (p - p0) * k, with value(pixel) = draggedValue
			double k = (draggedValue - fixedEnd) / (pixel - p0);
			// Take a range of 0..10 with From at pixel 100 and To at 600. A press at 550 holds
			// Upper with draggedValue 9. Moving to 500 gives k = 9 / 400 = 0.0225 and moved = 0 +
			// 500 * 0.0225 = 11.25, so the range becomes 0..11.25 and 9 sits at pixel 500.
			double moved = fixedEnd + (draggedAxis.AxisToScreenDouble(draggedEnd == ScaleEnd.Lower ? r.From : r.To) - p0) * k;
			plot.setAxisRange(draggedAxis, draggedEnd == ScaleEnd.Lower ? new GaltaVan.Util.Range(moved, fixedEnd) : new GaltaVan.Util.Range(fixedEnd, moved));
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			// While a drag is held, every move updates the range at once and the interactors get
			// no moves.
			if (draggedAxis != null)
			{
				dragScaleEnd(e);
				return;
			}
			helper.OnMouseMove(e, ModifierKeys);
			Cursor c = helper.getCursor(e.X, e.Y);
			// When the interactors give no cursor, the default arrow is shown.
			Cursor = c ?? Cursors.Default;
		}

		protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); helper.OnMouseWheel(e, ModifierKeys); }
		/// <summary>
		/// |= keeps Handled when an earlier handler has already set it.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); e.Handled |= helper.OnKeyDown(e); }
		protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); helper.OnMouseEnter(); }
		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); helper.OnMouseLeave(); }
		protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); helper.OnGotFocus(); }
		protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); helper.OnLostFocus(); }

		public bool HasHorizontalScroller { get { return helper.HasHorizontalScroller; } set { helper.HasHorizontalScroller = value; } }
		public bool HasVerticalScroller { get { return helper.HasVerticalScroller; } set { helper.HasVerticalScroller = value; } }
		public PlotScrollBar HorizontalScroller { get { return helper.HorizontalScroller; } }

		// ---- IPlotContainer

		public new HybridGraphics CreateGraphics() { return new HybridGraphics(base.CreateGraphics(), GraphicsType.Screen, true); }
		public HybridGraphics CreateMetricsGraphics() { return CreateGraphics(); }
		public DragDropEffects DoDragDrop(object data) { return DoDragDrop(data, DragDropEffects.Copy); }
		/// <summary>
		/// Sets capture in both the helper and the control so that the two agree.
		/// </summary>
		public void setCapture(bool capture) { helper.setCapture(capture); Capture = capture; }
		public bool getCapture() { return helper.getCapture(); }
		/// <summary>
		/// x and y are client coordinates and are converted to screen coordinates.
		/// </summary>
		public void setCursorPos(int x, int y) { System.Windows.Forms.Cursor.Position = PointToScreen(new Point(x, y)); }

		public void clipCursor(RectangleF rect)
		{
			// An empty rect clears the clip; any other rect is rounded and converted to screen
			// coordinates.
			System.Windows.Forms.Cursor.Clip = rect.IsEmpty ? Rectangle.Empty : RectangleToScreen(Rectangle.Round(rect));
		}

		public void Redraw() { Invalidate(); }
		public void Redraw(RectangleF area) { Invalidate(Rectangle.Round(area)); }
		public void saveZoomState(int id, bool merge) { helper.saveZoomState(id, merge); }
		public void ContinuousScroll(float xSpeed, float ySpeed) { helper.ContinuousScroll(xSpeed, ySpeed); }
		public void invalidateAutoscale(AxisType axisType) { plot.invalidateAutoscale(axisType); }
		public PlotPart[] getSelectedPlotParts() { return helper.getSelectedPlotParts(); }
		public void setSelectedPlotParts(PlotPart[] plotParts) { helper.setSelectedPlotParts(plotParts); }
		public void enterMode(IUIMode mode) { helper.enterMode(mode); }
		public void leaveMode() { helper.leaveMode(); }
		public IUIMode getCurrentMode() { return helper.getCurrentMode(); }
		public IPlotInteractionManager PlotInteractorManager { get { return helper.PlotInteractorManager; } }

		/// <summary>The mode command's plot mode; false for another command.</summary>
		private static bool modeCommand(UICommand cmd, out StandardPlotMode mode)
		{
			// NoInteraction serves as the mark for a command that sets no mode.
			mode = cmd == PlotCommand.ZOOM_MODE ? StandardPlotMode.Zoom
				: cmd == PlotCommand.SELECTION_MODE ? StandardPlotMode.Selection
				: cmd == PlotCommand.DATA_READER ? StandardPlotMode.Cursor : StandardPlotMode.NoInteraction;
			return mode != StandardPlotMode.NoInteraction;
		}

		public bool updateCommand(UICommand cmd, CommandUpdater cu)
		{
			StandardPlotMode mode;
			if (!modeCommand(cmd, out mode))
				return helper.updateCommand(cmd, cu);
			cu.Enabled = true;
			// A mode command is always enabled, and it is checked when its mode is the current
			// one.
			cu.Checked = plotMode == mode;
			return true;
		}

		/// <summary>The mode commands set the plot mode; the helper runs the other plot commands.</summary>
		public bool processCommand(UICommand cmd, CommandState cmdState)
		{
			StandardPlotMode mode;
			if (!modeCommand(cmd, out mode))
				return helper.processCommand(cmd, cmdState);
			PlotMode = mode;
			return true;
		}

		protected override void Dispose(bool disposing)
		{
			// The helper is disposed only on an explicit Dispose, not from a finalizer.
			if (disposing)
				helper.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lets the plot and the helper ask the owner for repaints and for graphics.
		/// </summary>
		private class Screen : IScreenInterface
		{
			private readonly PlotControl owner;

			internal Screen(PlotControl owner) { this.owner = owner; }

			// A plot's data changes on the thread that delivers it; the control is invalidated on
			// its own thread (Mono's invalid region is not safe across threads).
			public void Invalidate() { Invalidate(owner.ClientRectangle); }
			/// <summary>
			/// Left and top are truncated, and width and height are rounded up: (10.7, 5.2, 3.1, 2)
			/// gives (10, 5, 4, 2).
			/// </summary>
			public void Invalidate(float left, float top, float width, float height) { Invalidate(new Rectangle((int)left, (int)top, (int)Math.Ceiling(width), (int)Math.Ceiling(height))); }

			private void Invalidate(Rectangle area)
			{
				// Off the UI thread the call queues itself on that thread; if there is no handle
				// yet, or the owner is disposed, the request is dropped.
				if (!owner.InvokeRequired)
					owner.Invalidate(area);
				else if (owner.IsHandleCreated && !owner.IsDisposed)
					owner.BeginInvoke(new Action<Rectangle>(Invalidate), area);
			}
			/// <summary>
			/// Paints the pending invalid areas at once.
			/// </summary>
			public void Update() { owner.Update(); }
			public HybridGraphics CreateGraphics() { return owner.CreateGraphics(); }
			public HybridGraphics CreateMetricsGraphics() { return owner.CreateGraphics(); }
			/// <summary>
			/// Reports true until the owner is disposed.
			/// </summary>
			public bool isInitialized() { return !owner.IsDisposed; }
		}
	}
}
