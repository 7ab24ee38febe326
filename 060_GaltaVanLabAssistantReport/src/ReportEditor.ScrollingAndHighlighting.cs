/*
 * Lays out the report editor's rulers, scrollbars and page selector, scrolls the view, and routes
 * keyboard, focus and mouse-move input to layout interactors. Scrolling shifts the viewer's
 * transform and the already painted pixels together, then recomputes scrollbar ranges from the
 * work area. Each mouse move goes first to a capturing interactor. Outside report modes it is then
 * offered to the interactors under the pointer. Otherwise it drives a rubber box, dragging of the
 * grabbed selection, a zoom box or panning, and every move ends by recomputing highlights and the
 * cursor. Selection lives in a reference set whose removal events reset exclusive selection, and
 * mouse capture is reference-counted.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaltaVan.Collections.Generic;
using GaltaVan.Collections;

using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Windows.Forms;
using GaltaVan.WinInterop;

namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// Editor view for a report.
	/// </summary>
	public partial class ReportEditor : System.Windows.Forms.Control, ReportManipulator
	{
		#region Control Geometry

		/// <summary>
		/// Updates ruler position from the forms geometry.
		/// </summary>
		private void updateRulerPosition(bool invalidate)
		{
			// The horizontal ruler spans the trimmed width along the top edge and the vertical
			// ruler spans the trimmed height along the left edge. The ruler pad fills the top-left
			// corner where the two meet.
			Rectangle trimmedClientRectangle = getTrimmedClientRectangle();

			int rulerHeight = horizontalRuler.getDefaultHeight();
			int rulerWidth = verticalRuler.getDefaultWidth();

			horizontalRuler.Bounds = new Rectangle(
				trimmedClientRectangle.X, 0,
				trimmedClientRectangle.Width, rulerHeight);

			verticalRuler.Bounds = new Rectangle(0, trimmedClientRectangle.Y,
				rulerWidth, trimmedClientRectangle.Height);

			rulerPad.Bounds = new Rectangle(0, 0, rulerWidth, rulerHeight);

			// Calling Invalidate and then Update repaints both rulers at once instead of waiting
			// for a later paint message. positionScrollbars passes false and so does not repaint
			// them.
			if (invalidate)
			{
				horizontalRuler.Invalidate();
				verticalRuler.Invalidate();

				horizontalRuler.Update();
				verticalRuler.Update();
			}
		}

		/// <summary>
		/// Positions the scrollbars, from the form's Client Rectangle and ruler
		/// sizes.
		/// </summary>
		private void positionScrollbars()
		{
			Rectangle clRect = ClientRectangle;
			int hSBarHeight = SystemInformation.HorizontalScrollBarHeight;
			int vSBarWidth = SystemInformation.VerticalScrollBarWidth;

			bool horzScrollbarVisible, vertScrollbarVisible;

			// We include the corners in scroll bars, not ruler pad, so we sometimes
			// need to reduce the scrollbar size.
			horzScrollbarVisible = IsHorzScrollbarVisible();
			vertScrollbarVisible = IsVertScrollbarVisible();

			horizontalScroller.Visible = horzScrollbarVisible;

			// When the horizontal scroller is hidden, hrMargin equals Width, so the scroller gets
			// zero width and the page selector fills the whole bottom strip. Otherwise each takes
			// half: with Width 800 the selector spans 0 to 400 and the scroller spans 400 to 800.
			int hrMargin;
			if (horzScrollbarVisible == false)
				hrMargin = Width;
			else
				hrMargin = Width / 2;

			horizontalScroller.Bounds = new System.Drawing.Rectangle(hrMargin,
				clRect.Height - hSBarHeight, Width - hrMargin, hSBarHeight);

			verticalScroller.Visible = vertScrollbarVisible;

			// The vertical scroller stops above the horizontal strip whenever that strip is
			// visible, so the two bars do not overlap.
			int vHeight;
			if (horzScrollbarVisible == false)
				vHeight = clRect.Height;
			else
				vHeight = clRect.Height - hSBarHeight;

			verticalScroller.Bounds = new System.Drawing.Rectangle(
				clRect.Width - vSBarWidth, 0, vSBarWidth, vHeight);

			pageSelector.Bounds = new System.Drawing.Rectangle(0, clRect.Height - hSBarHeight,
				hrMargin, hSBarHeight);

			// The rulers are placed from the trimmed client rectangle, so they are re-placed after
			// the bars, without repainting.
			updateRulerPosition(false);
		}

		/// <summary>
		/// Returns min below the range, max above it, and value otherwise; the bounds are
		/// inclusive.
		/// </summary>
		private static int clamp(int value, int min, int max)
		{
			if (value < min)
				return min;
			else if (value > max)
				return max;
			else
				return value;
		}

		/// <summary>
		/// Updates scrollbar position from transformation and work area geometry.
		/// </summary>
		private void updateScrollbarPosition(bool contain)
		{
			// The work area is recalculated first because every range set below reads
			// workAreaRectangle.
			calculateWorkArea(contain);

			Rectangle trimmedClientRectangle = getTrimmedClientRectangle();
			// If the control is too small to leave any content area, the scrollbars are left as
			// they are.
			if ((trimmedClientRectangle.Width < 0) || (trimmedClientRectangle.Height < 0))
				return;

			TransformXY trans = viewer.Transform;

			// The client pixel edges are mapped back to logical units so the visible span can be
			// compared with the work area, which is in logical units.
			double visLeft = trans.InverseTransformX(trimmedClientRectangle.Left);
			double visTop = trans.InverseTransformY(trimmedClientRectangle.Top);

			double visRight = trans.InverseTransformX(trimmedClientRectangle.Right);
			double visBottom = trans.InverseTransformY(trimmedClientRectangle.Bottom);

			double visWidth = visRight - visLeft;
			double visHeight = visBottom - visTop;

			// SmallChange is the logical length of 10 pixels and LargeChange is one visible page.
			// Maximum is the work area width, so Value is an offset from the work area's left
			// edge. With work area X = -50 and a visible left edge of 100, Value is 150. Clamping
			// visLeft first keeps Value between 0 and Maximum.
			double sizeX = trans.InverseScaleX(10);
			horizontalScroller.LargeChange = (int)visWidth;
			horizontalScroller.SmallChange = (int)sizeX;
			horizontalScroller.Maximum = (int)workAreaRectangle.Width;
			visLeft = DoubleUtilities.clamp(visLeft, workAreaRectangle.X,
				workAreaRectangle.X + workAreaRectangle.Width);
			horizontalScroller.Value = (int)(visLeft - workAreaRectangle.X);

			// The vertical bar repeats the horizontal calculation, measuring from the work area's
			// top edge.
			double sizeY = trans.InverseScaleY(10);
			verticalScroller.LargeChange = (int)visHeight;
			verticalScroller.SmallChange = (int)sizeY;
			verticalScroller.Maximum = (int)workAreaRectangle.Height;
			visTop = DoubleUtilities.clamp(visTop, workAreaRectangle.Y,
				workAreaRectangle.Y + workAreaRectangle.Height);
			verticalScroller.Value = (int)(visTop - workAreaRectangle.Y);
		}

		private void updateScrollbarPosition()
		{
			updateScrollbarPosition(false);
		}

		/// <summary>
		/// Converts from x/y/width/height to the left/top/right/bottom form that ScrollWindowEx
		/// takes.
		/// </summary>
		private RECT toRECT(Rectangle rectangle)
		{
			return new RECT(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
		}

		/// <summary>
		/// Changes the view window for a dexcription of how much update is necessary.
		/// </summary>
		private void scrollView(int dx, int dy, bool contain)
		{
			// The offsets are shifted by the pixel deltas and the transform is assigned back, so
			// the logical mapping moves by the same amount as the pixels scrolled below.
			TransformXY trans = viewer.Transform;

			trans.denominatorOffsetX -= dx;
			trans.denominatorOffsetY -= dy;

			viewer.Transform = trans;

			Rectangle swRect = ClientRectangle;

			GaltaVan.WinInterop.RECT swRECT = toRECT(swRect);
			// ScrollWindowEx moves the existing client pixels by (dx, dy). With SW_INVALIDATE it
			// invalidates only the strip that was uncovered, so only that strip is repainted.
			User.ScrollWindowEx(Handle, dx, dy, swRECT, swRECT, IntPtr.Zero, null,
				ScrollWindowEx_Flags.SW_INVALIDATE);

			// Each ruler scrolls only when its own axis moved.
			if (dy != 0)
				verticalRuler.scroll(dy);
			if (dx != 0)
				horizontalRuler.scroll(dx);

			updateTransform();

			updateScrollbarPosition(contain);

			// Any scroll leaves zoom mode, except a purely vertical scroll in ZOOMMODE_WIDTH. With
			// dx 0 and dy 20 the width zoom is kept; with dx 5 it is cleared.
			if (zoomMode != ZOOMMODE_NONE)
			{
				bool scrolledVertically = false;
				if (zoomMode == ZOOMMODE_WIDTH /* zoom to window */ && dx == 0)
					scrolledVertically = true;

				if (!scrolledVertically)
					clearZoomToWindowMode();
			}

			// Paints the invalidated strip immediately, so each scroll step is drawn before
			// returning.
			Update();
		}

		protected internal Point getCoordinateOrigin()
		{
			return viewer.getCoordinateOrigin();
		}

		#endregion Control Geometry

		/// <summary>
		/// Only index references carry an element index. Any other reference kind, and null, yields
		/// -1.
		/// </summary>
		private int getIndex(LayoutInteractorReference layoutInteractorReference)
		{
			if (!(layoutInteractorReference is LayoutInteractorIndexReference))
				return -1;

			LayoutInteractorIndexReference indexReference = (LayoutInteractorIndexReference)layoutInteractorReference;
			return indexReference.Index;
		}

		protected override void OnDragDrop(DragEventArgs e)
		{
			base.OnDragDrop (e);
			// The drop point arrives in screen coordinates. It is converted to client pixels and
			// then to logical coordinates to find the element under it.
			Point p = new Point(e.X, e.Y);
			Point clientP = PointToClient(p);
			TransformXY t = viewer.Transform;
			PointD world = t.InverseTransform(clientP);

			bool isNotDragged = false;
			int i = getIndex(findLayoutObject(world.X, world.Y, null));
			// The element under the drop point handles the drop first. A true result from its
			// OnDragDrop skips the plot-parts handling below.
			if (i >= 0)
			{
				ReportEditElement rv = getEditElement(i);
				isNotDragged = rv.OnDragDrop(e);
			}

			if (!isNotDragged)
			{
				GaltaVan.UI.Plots.PlotPartsData plotPartsData =
					(GaltaVan.UI.Plots.PlotPartsData)e.Data.GetData(typeof(GaltaVan.UI.Plots.PlotPartsData));
				if (plotPartsData != null)
				{
					PaperInfo paper = reportManager.PaperInfo;
					// The default size is half the printable paper width, with height 0.75 of
					// that. Paper width 8.5 with margins 1 and 1 gives 3.25 by 2.4375, centred on
					// the drop point.
					double defaultPageWidth =
						(paper.extent.X - paper.topLeftMargin.X - paper.bottomRightMargin.X) / 2;
					double defaultPageHeight = defaultPageWidth * 0.75;// aspectRatio;
					new RectangleD(world.X - defaultPageWidth / 2, world.Y - defaultPageHeight / 2,
						defaultPageWidth, defaultPageHeight);
				}
			}
		}

		private void updateControlExtent()
		{
			// Zoom is recomputed first in any zoom mode, because the scale decides the scroll
			// ranges. The bars are then placed before their ranges are set.
			if (zoomMode != ZOOMMODE_NONE)
				updateZoom();

			positionScrollbars();
			updateScrollbarPosition();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// Mono resizes a control as its handle is made, which measuring a report's text in the
			// constructor does before the scroll bars and page selector are placed.
			if (pageSelector != null)
				updateControlExtent();
		}

		/// <summary>
		/// Re-places the tool form whenever an ancestor control moves.
		/// </summary>
		protected void OnParentHierarchyMove(object source, System.EventArgs e)
		{
			updateToolFormPosition();
		}

		#region Zooming

		/// <summary>
		/// Turns a drag between two corners into a rectangle with non-negative size, whatever the
		/// drag direction. For example, origin (100,50) and current (60,80) give X 60, Y 50, size
		/// 40×30.
		/// </summary>
		private Rectangle fixupRectangle(Point origin, Point current)
		{
			int width = current.X - origin.X;
			int height = current.Y - origin.Y;

			int unsignedWidth = Math.Abs(width);
			int unsignedHeight = Math.Abs(height);

			int X = width < 0 ? origin.X + width : origin.X;
			int Y = height < 0 ? origin.Y + height : origin.Y;

			return new Rectangle(X, Y, unsignedWidth, unsignedHeight);
		}

		/// <summary>
		/// Same normalisation in logical coordinates, used for rubber-box hit tests in logical
		/// space.
		/// </summary>
		private RectangleD fixupRectangle(PointD origin, PointD current)
		{
			double width = current.X - origin.X;
			double height = current.Y - origin.Y;

			double unsignedWidth = Math.Abs(width);
			double unsignedHeight = Math.Abs(height);

			double X = width < 0 ? origin.X + width : origin.X;
			double Y = height < 0 ? origin.Y + height : origin.Y;

			return new RectangleD(X, Y, unsignedWidth, unsignedHeight);
		}

		/// <summary>
		/// The drag size is measured from leftMouseDownPosition, while the corner is placed from
		/// origin.
		/// </summary>
		private Rectangle fixupZoomRectangle(Point origin, Point current)
		{
			int width = current.X - leftMouseDownPosition.X;
			int height = current.Y - leftMouseDownPosition.Y;

			int unsignedWidth = Math.Abs(width);
			int unsignedHeight = Math.Abs(height);

			int nominalUnsignedWidth = unsignedWidth;
			int nominalUnsignedHeight = unsignedHeight;

			// Fix up to force a particular geometry.
			Size clSize = ClientSize;

			// The longer side, relative to the client aspect ratio, is shrunk to match that ratio,
			// using integer division. With a 400×300 client and a 200×60 drag, 200·300 > 60·400,
			// so the width becomes 60·400/300 = 80, giving 80×60.
			if (unsignedWidth * clSize.Height >
				unsignedHeight * clSize.Width)
			{
				unsignedWidth = unsignedHeight * clSize.Width / clSize.Height;
				width = (width < 0) ? -unsignedWidth : unsignedWidth;
			}
			else
			{
				unsignedHeight = unsignedWidth * clSize.Height / clSize.Width;
				height = (height < 0) ? -unsignedHeight : unsignedHeight;
			}

			int X = width < 0 ? origin.X + width : origin.X;
			int Y = height < 0 ? origin.Y + height : origin.Y;

			// When centring is on, the box moves by half the length removed, toward the drag
			// direction. In the example it moves (200 − 80)/2 = 60 pixels, which centres it in the
			// dragged span.
			if (doCenterZoomRectangles)
			{
				X += (current.X < origin.X) ? -(nominalUnsignedWidth - unsignedWidth) / 2 : (nominalUnsignedWidth - unsignedWidth) / 2;
				Y += (current.Y < origin.Y) ? -(nominalUnsignedHeight - unsignedHeight) / 2 : (nominalUnsignedHeight - unsignedHeight) / 2;
			}

			Rectangle rectangle = new Rectangle(X, Y, unsignedWidth, unsignedHeight);
			return rectangle;
		}

		/// <summary>
		/// Clearing the left-button flag stops later moves from extending a box or dragging
		/// objects.
		/// </summary>
		private void CancelRubberBox()
		{
			clearRubberBox();

			isLeftMouseButtonDown = false;
		}

		private void cancelZoom()
		{
			CancelRubberBox();
		}

		#endregion Zooming

		#region Object Manipulation

		private void invalidateMoveObject(int indexObject, int xPixDelta, int yPixDelta)
		{
			RectangleD boundingRect = getObjectBoundingRectangle(indexObject);

			TransformXY transform = viewer.Transform;
			// The bounds are rounded outward (floor and ceiling) and padded by one pixel so that
			// partly covered edge pixels are repainted.
			int sourceLeft = (int)Math.Floor(transform.TransformX(boundingRect.X)) - 1;
			int sourceTop = (int)Math.Floor(transform.TransformY(boundingRect.Y)) - 1;
			int sourceRight = (int)Math.Ceiling(transform.TransformX(boundingRect.Right)) + 1;
			int sourceBottom = (int)Math.Ceiling(transform.TransformY(boundingRect.Bottom)) + 1;

			Rectangle rect = new Rectangle();
			RectangleUtil.setAbsolute(ref rect, sourceLeft, sourceTop, sourceRight, sourceBottom);

			Invalidate(rect);

			// Both the old area and the area shifted by the pixel delta are invalidated, covering
			// where the object was and where it moves to.
			rect.X += xPixDelta;
			rect.Y += yPixDelta;

			Invalidate(rect);
		}

		private bool isObjectSelected(int indexObject)
		{
			// A linear scan of the selection. Only index references can match, and a null array
			// means nothing is selected.
			LayoutInteractorReference[] a = getAllSelectedObjects();
			if (a == null)
				return false;

			for (int i = 0; i < a.Length; ++i)
			{
				LayoutInteractorReference layoutInteractorReference = a[i];
				if (layoutInteractorReference is LayoutInteractorIndexReference)
				{
					LayoutInteractorIndexReference indexReference = (LayoutInteractorIndexReference)layoutInteractorReference;
					if (indexReference.Index == indexObject)
						return true;
				}
			}

			return false;
		}

		private void scrollMoveObject(int indexObject, int xPixDelta, int yPixDelta)
		{
			if (xPixDelta == 0 && yPixDelta == 0)
				return;

			// When only borders are dragged, a grabbed selected object is not invalidated here.
			if (dragBordersOnly && isObjectGrabbed && isObjectSelected(indexObject))
				return;

			invalidateMoveObject(indexObject, xPixDelta, yPixDelta);
		}

		#endregion Object Manipulation

		#region Control Support

		protected override void OnKeyPress(KeyPressEventArgs keyPressEvent)
		{
			base.OnKeyPress (keyPressEvent);
			IUIMode currentMode = modeTracker.getCurrentMode();

			// Outside report modes, a key press is passed to the exclusively selected object's
			// interactor; key-up and focus changes below follow the same rule.
			if (HasExclusiveSelection && !isReportMode(currentMode))
			{
				RefExclusivelySelectedObject.LayoutObjectInteractor.OnKeyPress(keyPressEvent);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			IUIMode currentMode = modeTracker.getCurrentMode();

			if (HasExclusiveSelection && !isReportMode(currentMode))
			{
				// A true result from the interactor consumes the key, so the editor's Delete,
				// Ctrl+Z and Ctrl+Y shortcuts do not also run.
				if (RefExclusivelySelectedObject.LayoutObjectInteractor.OnKeyDown(e))
					return;
			}

			switch (e.KeyCode)
			{
				case Keys.Delete:
					// Deletion is refused in read mode; undo and redo require Ctrl.
					if (!ReadMode)
						deleteObject();
					break;
				case Keys.Z:
					if (e.Control)
						undo();
					break;
				case Keys.Y:
					if (e.Control)
						redo();
					break;
			}
		}

		protected override void OnKeyUp(KeyEventArgs keyEvent)
		{
			base.OnKeyUp (keyEvent);
			IUIMode currentMode = modeTracker.getCurrentMode();

			if (HasExclusiveSelection && !isReportMode(currentMode))
			{
				RefExclusivelySelectedObject.LayoutObjectInteractor.OnKeyUp(keyEvent);
			}
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus (e);
			IUIMode currentMode = modeTracker.getCurrentMode();

			if (HasExclusiveSelection && !isReportMode(currentMode))
			{
				RefExclusivelySelectedObject.LayoutObjectInteractor.OnFocus(true);
			}
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			IUIMode currentMode = modeTracker.getCurrentMode();

			if (HasExclusiveSelection && !isReportMode(currentMode))
			{
				RefExclusivelySelectedObject.LayoutObjectInteractor.OnFocus(false);
			}
		}

		protected override void WndProc(ref Message msg)
		{
			base.WndProc (ref msg);
		}

		#endregion Control Support

		#region Highlighting

		private Cursor chooseCursor(double xLogical, double yLogical)
		{
			// The editor's own modes are checked first. In select mode an exclusive selection
			// chooses its own cursor. In any other non-report mode, the first interactor under the
			// point that can activate the mode chooses, and otherwise the default cursor is used.
			IUIMode currentMode = modeTracker.getCurrentMode();

			if (currentMode == modeZoom)
			{
				if (!hasRubberBox)
					return zoomCursor;
				else
					return zoomCursor;
			}
			else if (currentMode == modePan)
			{
				if (isLeftMouseButtonDown)
					return closedHandCursor;
				else
					return handCursor;
			}
			else if (currentMode == modeSelect)
			{
				if (HasExclusiveSelection)
				{
					Cursor exclusiveCursor = RefExclusivelySelectedObject.LayoutObjectInteractor.chooseCursor(xLogical, yLogical);
					return exclusiveCursor;
				}
				else
				{
					return Cursors.Arrow;
				}
			}
			else if (currentMode == RTFViewElement.modeEditText)
			{
				return Cursors.IBeam;
			}
			else if (currentMode == GaltaVan.LabAssistant.Report.Graph.LegendViewElement.modeLegend)
			{
				return Cursors.Cross;
			}
			else if (!isReportMode(currentMode))
			{
				// Uses the first interactor under the point that can activate the mode.
				LayoutInteractorRefEnumeration e = findAllLayoutRefs(xLogical, yLogical);
				while (e.hasMoreElements())
				{
					LayoutInteractorReference layoutInteractorReference = e.nextReference();
					LayoutObjectInteractor eLI = layoutInteractorReference.LayoutObjectInteractor;
					if (eLI.CanActivateMode(currentMode))
					{
						return eLI.chooseCursor(xLogical, yLogical);
					}
				}
			}

			return Cursors.Default;
		}

		private void setCursor(double xLogical, double yLogical)
		{
			Cursor customCursor = chooseCursor(xLogical, yLogical);
			this.Cursor = customCursor;
		}

		//isClickable checks if an interactor contains the point and tests to see
		//if the mode can be invoked over the graph object.
		private bool isClickable(LayoutObjectInteractor interactor, double x, double y)
		{
			// While an object is grabbed or the mouse is captured, nothing is clickable.
			if (isObjectGrabbed || refMouseCapture != null)
				return false;

			if (!interactor.Contains(x, y, false))
				return false;

			IUIMode currentMode = modeTracker.getCurrentMode();

			// Select mode accepts any interactor under the point without asking CanActivateMode.
			if (currentMode == modeSelect)
				return true;

			if (!interactor.CanActivateMode(modeTracker.getCurrentMode()))
				return false;

			return true;
		}

		/// <summary>
		/// Reconciles the new highlight list with the old one. A reference already highlighted is
		/// taken out of the old list and replaced by the old instance, so its highlight is not
		/// toggled. A new reference is highlighted and replaced by its cloneSelf result. For
		/// example, old [A,B] and new [B,C] keeps B, highlights C and unhighlights A.
		/// </summary>
		private void setHighlightedObjects(ArrayList objects)
		{
			for (int i = 0; i < objects.Count; ++i)
			{
				LayoutInteractorReference newRef = (LayoutInteractorReference)objects[i];

				bool refAlreadyContained = false;
				for (int j = 0; j < refHighlightedObjects.Count; ++j)
				{
					LayoutInteractorReference oldRef = (LayoutInteractorReference)refHighlightedObjects[j];

					if (newRef.Equals(oldRef))
					{
						refHighlightedObjects.RemoveAt(j);
						objects[i] = oldRef;
						refAlreadyContained = true;
						break;
					}
				}

				if (!refAlreadyContained)
				{
					newRef.LayoutObjectInteractor.setHighlighted(true);
					newRef = newRef.cloneSelf();
					objects[i] = newRef;
				}
			}

			// Anything still in the old list was not matched, so it loses its highlight.
			for (int i = 0; i < refHighlightedObjects.Count; ++i)
			{
				LayoutInteractorReference oldRef = (LayoutInteractorReference)refHighlightedObjects[i];

				oldRef.LayoutObjectInteractor.setHighlighted(false);
			}

			refHighlightedObjects.Clear();

			// Both callers shown pass tmpVector, so the entries replaced above are the ones copied
			// into refHighlightedObjects.
			for (int i = 0; i < objects.Count; ++i)
				refHighlightedObjects.Add(tmpVector[i]);
		}

		private void UpdateHoverModeOwner()
		{
			// The hover owner's interactor is handed over only outside report modes; in report
			// modes null is passed. With no owner, the ownership is cleared.
			if (refHoverModeOwner != null)
			{
				IUIMode currentMode = modeTracker.getCurrentMode();
				bool isValidOwnershipMode = !(currentMode is ReportMode);

				hoverModeOwnership.SetInteractor(isValidOwnershipMode
					? refHoverModeOwner.LayoutObjectInteractor
					: null);
			}
			else
			{
				hoverModeOwnership.Clear();
			}
		}

		/// <summary>
		/// Highlights and unhighlights relevant objects which lie under the mouse event.
		///</summary>
		private void setHighlightedObjects(ViewMouseEvent viewMouseEvent)
		{
			try
			{
				// The hover owner is reset up front, and the finally block runs
				// UpdateHoverModeOwner on every exit, including the early returns below.
				refHoverModeOwner = null;

				double xLog = viewMouseEvent.getX();
				double yLog = viewMouseEvent.getY();

				// While a pick listener is set, only the first reference it accepts under the
				// pointer is highlighted, and the mode rules below are skipped.
				if (pickListener != null)
				{
					LayoutInteractorRefEnumeration e = findAllLayoutRefs(xLog, yLog);

					tmpVector.Clear();

					while (e.hasMoreElements())
					{
						LayoutInteractorReference layoutInteractorReference = e.nextReference();
						LayoutObjectInteractor eLI = layoutInteractorReference.LayoutObjectInteractor;
						if (pickListener.CanPick(eLI))
						{
							tmpVector.Add(layoutInteractorReference);
							break;
						}
					}

					setHighlightedObjects(tmpVector);

					return;
				}

				IUIMode currentMode = modeTracker.getCurrentMode();
				bool inSelectMode = currentMode == modeSelect;

				// In report modes other than select nothing is highlighted. While a select-mode
				// grab is active, the current highlights are left untouched.
				if (isReportMode(currentMode))
				{
					if (!inSelectMode)
					{
						clearHighlightedObjects();
						return; // Don't highlight anything in the report in this mode.
					}
					else if (isObjectGrabbed)
					{
						// Optimization to avoid handling mouse move events for non-maliable but
						// grabbable object (like shapes).  If the mouse here moves like all object
						// maliabillity will turn off anyway, so we're not hurting anything.
						return;
					}
				}

				bool rubberBoxing = false;
				RectangleD rect = RectangleD.Empty;

				// The rubber box is rebuilt in logical coordinates from the logical press point to
				// the current pointer.
				if (inSelectMode && isRubberBoxing)
				{
					rect = fixupRectangle(leftMouseDownLogicalPosition,
						new PointD(xLog, yLog));

					rubberBoxing = true;
				}

				tmpVector.Clear();

				// If we already have an exclusive selection, we can shortcut the highlighting
				// process if the mouse if we're still in it.
				bool insideExclusiveSelection = false;
				// With an exclusive selection under the pointer, only that selection is
				// highlighted and the hit search is skipped.
				if (HasExclusiveSelection && inSelectMode && !rubberBoxing)
				{
					LayoutObjectInteractor selectedInteractor = RefExclusivelySelectedObject.LayoutObjectInteractor;
					if (selectedInteractor.Contains(xLog, yLog, true))
					{
						tmpVector.Add(RefExclusivelySelectedObject);
						insideExclusiveSelection = true;
					}
				}

				// Fall through otherwise.

				// We should only find the layout objects that are jointly selected
				// (or if nothing is selected, find the object that is on top) (including
				// jointly located decks) and process them hierarchically.  This saves
				// processing and fixes ambiguity issues while allowing maximum flexibility in combinations
				// of characteristics.
				if (!insideExclusiveSelection)
				{
					LayoutInteractorRefEnumeration e;
					if (rubberBoxing)
					{
						e = findAllLayoutRefs(rect, false);
					}
					else
					{
						e = findAllLayoutRefs(xLog, yLog);
					}

					// During rubber-boxing every matching reference is highlighted. Otherwise the
					// first match becomes the hover owner and the search stops.
					while (e.hasMoreElements())
					{
						LayoutInteractorReference layoutInteractorReference = e.nextReference();
						LayoutObjectInteractor eLI = layoutInteractorReference.LayoutObjectInteractor;
						if (inSelectMode || eLI.CanActivateMode(currentMode))
						{
							tmpVector.Add(layoutInteractorReference);

							if (rubberBoxing == false)
							{
								refHoverModeOwner = layoutInteractorReference;
								break;
							}
						}
					}
				}

				setHighlightedObjects(tmpVector);
			}
			finally
			{
				UpdateHoverModeOwner();
			}
		}

		/// <summary>
		/// Unhighlights everything directly without reconciling, and resets the hover owner as
		/// well.
		/// </summary>
		private void clearHighlightedObjects()
		{
			refHoverModeOwner = null;

			for (int i = 0; i < refHighlightedObjects.Count; ++i)
			{
				LayoutInteractorReference oldRef = (LayoutInteractorReference)refHighlightedObjects[i];
				oldRef.LayoutObjectInteractor.setHighlighted(false);
			}

			refHighlightedObjects.Clear();

			UpdateHoverModeOwner();
		}

		#endregion Highlighting

		#region Pending Interactor

		private void setBorderVisible(bool visible)
		{
			// Sets border visibility on each report element's main interactor and on any
			// sub-interactors it has.
			for (int i = 0; i < reportElements.Length; i++)
			{
				ElementEditData data = getElementEditData(i);

				LayoutObjectInteractor parentInteractor = data.layoutObjectInteractor;

				parentInteractor.setBorderVisible(visible);

				LayoutObjectInteractor[] subInteractors = data.subInteractors;
				if (subInteractors != null)
				{
					for (int j = 0; j < subInteractors.Length; j++)
					{
						LayoutObjectInteractor subInteractor = subInteractors[j];

						subInteractor.setBorderVisible(visible);
					}
				}
			}
		}

		private int addPendingInteractor()
		{
			return 0;
		}

		private void plantPendingInteractor(int xLog, int yLog)
		{
			int indexObject = addPendingInteractor();
			LayoutObjectInteractor interactor = getElementEditData(indexObject).layoutObjectInteractor;
			// The interactor is planted at the logical point, recorded as pending, and then
			// selected.
			interactor.plant(xLog, yLog, true);
			pendingLayoutInteractor = interactor;
			select(indexObject);
		}

		#endregion Pending Interactor

		#region Selected State

		private LayoutInteractorReference[] getAllSelectedObjects()
		{
			// Returns the set's array; callers index it directly.
			return refSelectedObjects.References;
		}

		private void SetSelectedObjectSet(LayoutInteractorRefSet refSet)
		{
			if (HasExclusiveSelection)
			{
				// The exclusive selection survives only if the new set holds exactly the same
				// single reference. The Count test comes first, so References[0] of an empty set
				// is never read.
				if (refSet.Count != 1 || !(refSelectedObjects.References[0].Equals(refSet.References[0])))
				{
					clearExclusiveSelection();
				}
			}

			// The old set is disposed before it is replaced, and handlers are attached only to the
			// new set.
			refSelectedObjects.Dispose();
			refSelectedObjects = refSet;
			updateExclusivelySelectedMode();

			refSelectedObjects.ReferenceSoonRemoved += new LayoutInteractorRefEventHandler(refSelectedObjects_ReferenceSoonRemoved);
			refSelectedObjects.ReferenceRemoved += new LayoutInteractorRefEventHandler(refSelectedObjects_ReferenceRemoved);
			refSelectedObjects.ReferenceVanished += new LayoutInteractorRefEventHandler(refSelectedObjects_ReferenceVanished);
		}

		private void refSelectedObjects_ReferenceSoonRemoved(object sender, LayoutInteractorRefEventArgs e)
		{
			clearExclusiveSelection();
			// setSelected(false) runs with borders hidden, and the border is then set back to the
			// value returned by setBorderVisible(false).
			bool hasBorder = e.Reference.LayoutObjectInteractor.setBorderVisible(false);
			e.Reference.LayoutObjectInteractor.setSelected(false);
			e.Reference.LayoutObjectInteractor.setBorderVisible(hasBorder);
		}

		private void refSelectedObjects_ReferenceRemoved(object sender, LayoutInteractorRefEventArgs e)
		{
			clearExclusiveSelection();
			updateExclusivelySelectedMode();
		}

		private void refSelectedObjects_ReferenceVanished(object sender, LayoutInteractorRefEventArgs e)
		{
			// Unlike the removal handlers, this only resets the flag rather than calling
			// clearExclusiveSelection.
			hasExclusiveSelection = false;
			updateExclusivelySelectedMode();
		}

		public LayoutObjectInteractor[] GetSelectedInteractors()
		{
			LayoutInteractorReference[] refArray = getAllSelectedObjects();
			return refsToInteractors(refArray);
		}

		private int getNumSelectedObjects()
		{
			return refSelectedObjects.Count;
		}

		/// <summary>
		/// Maps the first nRefs references to their interactors and returns null for a null array.
		/// An nRefs larger than the array length throws.
		/// </summary>
		private LayoutObjectInteractor[] refsToInteractors(LayoutInteractorReference[] refs, int nRefs)
		{
			if (refs == null)
			{
				return null;
			}

			LayoutObjectInteractor[] objs = new LayoutObjectInteractor[nRefs];
			for (int i = 0; i < nRefs; i++)
			{
				objs[i] = refs[i].LayoutObjectInteractor;
			}

			return objs;
		}

		private LayoutObjectInteractor[] refsToInteractors(LayoutInteractorReference[] refs)
		{
			if (refs == null)
				return null;
			else
				return refsToInteractors(refs, refs.Length);
		}

		#endregion Selected State

		#region MouseCapture

		private void cancelPositionNewObject()
		{
		}

		private void setCapture(LayoutInteractorReference refCapture)
		{
			// Capturing a different reference stores a clone and restarts the count, so the first
			// capture leaves the count at 1.
			if (!refEquals(refMouseCapture, refCapture))
			{
				refMouseCapture = refCapture.cloneSelf();
				nMouseCapture = 0;
			}

			nMouseCapture++;
		}

		private void releaseCapture()
		{
			// For example, capturing A twice gives 2, one release leaves A captured, and a second
			// release drops it. The count never stays below 0.
			nMouseCapture--;
			if (nMouseCapture <= 0)
			{
				refMouseCapture = null;
				nMouseCapture = 0;
			}
		}

		#endregion MouseCapture

		private bool areSelectedObjectsExpanded()
		{
			// True when any expanded (zoomed) reference is also selected; a null list means false.
			// OnMouseMove uses this to refuse grabbing.
			if (refZoomedObjects == null)
				return false;

			for (int i = 0; i < refZoomedObjects.Length; i++)
			{
				LayoutInteractorReference refZoomed = refZoomedObjects[i];

				if (refSelectedObjects.Contains(refZoomed))
					return true;
			}

			return false;
		}

		#region Util Methods

		private bool isReportMode(IUIMode mode)
		{
			return mode is ReportMode;
		}

		private static Point Subtract(Point op1, Point op2)
		{
			return new Point(op1.X - op2.X, op1.Y - op2.Y);
		}

		#endregion Util Methods

		/// <summary>
		/// Raises the MouseMove event.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			// While dragging allows page flips, hovering over the page selector switches to the
			// page under the pointer. Selected objects whose CanMovePage is true move to that
			// page.
			if (pageSelector.Bounds.Contains(e.Location) && m_allowDragPageFlip)
			{
				// The point is converted from editor client coordinates to the selector's own
				// coordinates by way of the screen.
				Point point = pageSelector.PointToClient(PointToScreen(e.Location));
				int? page = pageSelector.PeekPage(point);
				if (page.HasValue && page != pageSelector.CurrentPage)
				{
					pageSelector.CurrentPage = page.Value;

					LayoutInteractorReference[] refs = getAllSelectedObjects();
					foreach (LayoutInteractorReference r in refs)
					{
						LayoutObjectInteractor i = r.LayoutObjectInteractor;
						bool? canMovePage = i.CanMovePage;
						if (canMovePage.HasValue && canMovePage.Value)
							i.MoveToPage(page.Value);
					}

					Update();
				}
			}

			double xLog = xToLogical(e.X);
			double yLog = yToLogical(e.Y);

			IUIMode currentMode = modeTracker.getCurrentMode();
			ViewMouseEvent viewMouseEvent = createViewMouseEvent(e, false);

			// A capturing interactor receives every move and counts as handled. Otherwise, outside
			// report modes, the interactors under the point are offered the move until one returns
			// true.
			bool mouseMove = false;
			if (refMouseCapture != null)
			{
				refMouseCapture.LayoutObjectInteractor.OnMouseMove(viewMouseEvent);
				mouseMove = true;
			}
			else if (!isReportMode(currentMode))
			{
				LayoutInteractorEnumeration e2 = findAllLayoutObjects(xLog, yLog);
				while (e2.hasMoreElements())
				{
					LayoutObjectInteractor objectI = e2.nextInteractor();
					mouseMove = objectI.OnMouseMove(viewMouseEvent);
					if (mouseMove)
						break;
				}
			}

			// When an interactor handled the move, the editor's own drag, zoom and pan logic is
			// skipped, but highlighting and the cursor are still updated.
			if (!mouseMove)
			{
				if (currentMode == modeSelect && isLeftMouseButtonDown)
				{
					// A move event with an unchanged position does nothing here.
					if (e.X != lastMousePosition.X || e.Y != lastMousePosition.Y)
					{
						if (isRubberBoxing)
						{
							// The rubber box is drawn in pixel coordinates from the press point.
							Rectangle rect = fixupRectangle(leftMouseDownPosition,
								new Point(e.X, e.Y));
							setRubberBox(rect);
						}
						else
						{
							// The first real move after a press grabs every selected object at the
							// previous mouse position, in logical coordinates. This is skipped in
							// read mode or when a selected object is expanded.
							if (!isObjectGrabbed)
							{
								if (refSelectedObjects.Count >= 0)
									clearHighlightedObjects();

								PointD logicalWorld = viewer.Transform.InverseTransform(lastMousePosition);

								if (!areSelectedObjectsExpanded() && !ReadMode)
								{
									LayoutInteractorReference[] refs = getAllSelectedObjects();
									for (int i = 0; i < refs.Length; ++i)
									{
										LayoutInteractorReference layoutInteractorReference = refs[i];
										layoutInteractorReference.LayoutObjectInteractor.grab(logicalWorld.X, logicalWorld.Y);
									}
									isObjectGrabbed = true;
									bool atLeastOnePageMoveKnown = false;
									bool allPageMovesKnown = true;
									// BUG: Probably will never happen, but we can't reassign pages if
									// refs.Length is 0.
									// BUG: One negative canMovePage overrides any number of maybes.
									for (int i = 0; i < refs.Length; ++i)
									{
										LayoutInteractorReference layoutInteractorReference = refs[i];
										bool? canMovePage = layoutInteractorReference.LayoutObjectInteractor.CanMovePage;
										if (canMovePage.HasValue)
										{
											if (canMovePage.Value)
											{
												atLeastOnePageMoveKnown = true;
											}
											else
											{
												allPageMovesKnown = false;
											}
										}
									}
									// Page flipping is allowed only if at least one object reports
									// true and none reports false. For example, {true, null}
									// allows it, {true, false} does not, and {null, null} does
									// not.
									m_allowDragPageFlip = atLeastOnePageMoveKnown && allPageMovesKnown;
								}
							}

							if (isObjectGrabbed)
							{
								double logicalMouseX = xToLogical(lastMousePosition.X);
								double logicalMouseY = yToLogical(lastMousePosition.Y);

								double xLogical = xToLogical(e.X);
								double yLogical = yToLogical(e.Y);

								// The drag delta is the logical distance between the previous and
								// current pointer positions. It is applied to every selected
								// object together with the current modifier keys.
								double xLogicalDelta = xLogical - logicalMouseX;
								double yLogicalDelta = yLogical - logicalMouseY;

								Keys modifierKeys = Control.ModifierKeys;
								LayoutInteractorReference[] refs = getAllSelectedObjects();
								for (int i = 0; i < refs.Length; ++i)
								{
									LayoutInteractorReference layoutInteractorReference = refs[i];
									LayoutObjectInteractor layoutObjectInteractor = layoutInteractorReference.LayoutObjectInteractor;
									layoutObjectInteractor.drag(xLogicalDelta, yLogicalDelta, modifierKeys);
								}

								Update();
							}
						}
					}
				}

				if (currentMode == modeZoom && isLeftMouseButtonDown)
				{
					// The zoom box keeps the client's aspect ratio.
					Rectangle rect = fixupZoomRectangle(leftMouseDownPosition,
						new Point(e.X, e.Y));
					setRubberBox(rect);
				}
				else if (currentMode == modePan && isLeftMouseButtonDown)
				{
					// The pan delta is in pixels, and scrollView shifts the content by the same
					// number of pixels, so the page follows the pointer.
					int xDelta = e.X - lastMousePosition.X;
					int yDelta = e.Y - lastMousePosition.Y;

					// In zoom-to-window mode (ZOOMMODE_WIDTH) panning is vertical only. Because dx is
					// then 0, scrollView keeps that zoom mode instead of clearing it.
					if (zoomMode == ZOOMMODE_WIDTH)
						xDelta = 0;

					scrollView(xDelta, yDelta, false);
				}
				else if (currentMode == RTFViewElement.modeEditText
					|| currentMode == Report.Graph.LegendViewElement.modeLegend)
				{
					// Text and legend modes draw a plain rubber box only while no interactor holds
					// the capture.
					if (isLeftMouseButtonDown && refMouseCapture == null)
					{
						Rectangle rect = fixupRectangle(leftMouseDownPosition,
							new Point(e.X, e.Y));
						setRubberBox(rect);
					}
				}
			}

			setHighlightedObjects(viewMouseEvent);
			setCursor(xLog, yLog);

			// lastMousePosition is updated last, because every delta above is measured from the
			// previous event's position.
			lastMousePosition.X = e.X;
			lastMousePosition.Y = e.Y;
		}
	}
}
