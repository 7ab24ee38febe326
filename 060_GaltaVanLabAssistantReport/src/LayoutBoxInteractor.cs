/*
 * Turns one layout box of a report into something the editor can draw, hit-test, drag, resize,
 * snap, undo and dock controls onto. The box's paper rectangle is derived from its model, either a
 * paper-space box (optionally offset from an anchor object) or a plot-space box (positioned in a
 * graph's plot coordinates), and is cached until updateLayout clears the caches. Edits flow back
 * through the SetLogical* setters, which write the model and clear the outer caches, followed by
 * updateMyLayout, repaint and anchor and change notifications on the element container. The
 * container must be set through getInteractor and the viewer container through initialize before
 * most members are used, and drawing and handle hit-testing also need a transform from
 * updateTransform. A drag is a grab, any number of drag calls and a release, and all the drag
 * calls of one gesture collapse into a single undo record.
 */
namespace GaltaVan.LabAssistant.Report
{

	using System;
	using GaltaVan.Util;
	using GaltaVan.UI;
	using GaltaVan.Drawing;
	using GaltaVan.WinInterop;
	using System.Collections;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;

	using GaltaVan.LabAssistant.Report.Graph;

	/// <summary>
	/// The interactor for a LayoutBox object.
	/// </summary>
	public class LayoutBoxInteractor : LayoutBaseInteractor, LayoutObjectViewer, IShadowCasterViewer
	{
		// ---------------------------------------------

		internal class UndoData
		{
			/// <summary>
			/// Editor used at undo time to find the box again by identity and reach its current
			/// interactor.
			/// </summary>
			internal ReportEditor editor;
			internal LayoutBox layoutBox;
		}

		/// <summary>
		/// An undo record for a position; while isFinal is false, pushUndoRectangle adds no further
		/// record, so every drag call of one gesture shares the record holding the pre-drag
		/// position.
		/// </summary>
		internal class UndoPosition : UndoData
		{
			internal bool isFinal;
		}

		/// <summary>
		/// Snapshot of a paper-space box's stored top-left (relative to its anchor, if any) and
		/// extent, copied into new PointD values by pushUndoRectangle before any change.
		/// </summary>
		private class UndoPaperPosition : UndoPosition
		{
			internal PointD topLeft;
			internal PointD extent;

			internal UndoPaperPosition(ReportEditor editor, LayoutBox layoutBox, PointD topLeft, PointD extent)
			{
				this.editor = editor;
				this.layoutBox = layoutBox;
				this.topLeft = topLeft;
				this.extent = extent;
			}
		}

		// ----------

		private class BoxUndoer : Undoer
		{
			internal BoxUndoer() {}

			/// <summary>
			/// Restores a recorded position: finds the box in the editor, records the state being
			/// replaced, writes the stored top-left and extent back into the model, then runs the
			/// same relayout, repaint and notification sequence that setRectangle and SetExtent
			/// use.
			/// </summary>
			public void undo(Object data)
			{
				UndoData cast = (UndoData) data;
				ReportEditor editor = cast.editor;

				LayoutBox layoutBox = cast.layoutBox;
				// A negative index means the box is no longer in the report, so the undo does
				// nothing.
				int index = editor.FindLayoutLayoutObject(layoutBox);
				if( index < 0)
					return;

				LayoutBoxInteractor interactor = (LayoutBoxInteractor) editor.getLayoutObjectInteractor(index);
				interactor.elementContainer.Invalidate(false);
				// Anchor root taken before the model is overwritten, so objects anchored to this
				// box can be moved by the difference between old and new roots.
				PagedPointEx oldAnchorRoot = new PagedPointEx(interactor.getAnchorRoot());

				// Only paper-space records exist, because pushUndoRectangle adds records for
				// paper-space boxes alone.
				if (data is UndoPaperPosition && interactor.layoutBox is PaperSpaceLayoutBox)
				{
					// Records the position about to be overwritten, through the same merge rule as
					// a drag.
					interactor.pushUndoRectangle();
					// The record just made is a step of its own, so a later drag is not merged into it.
					interactor.finishUndoRectangle();
					UndoPaperPosition cast2 = (UndoPaperPosition) data;
					PaperSpaceLayoutBox realLayoutBox = (PaperSpaceLayoutBox) interactor.layoutBox;
					realLayoutBox.topLeft = cast2.topLeft;
					realLayoutBox.currentExtent = cast2.extent;
				}
				// Relayout clears the cached rectangles so the restored model values take effect;
				// the second Invalidate repaints the new area after the first repainted the old
				// one.
				interactor.elementContainer.updateMyLayout();
				interactor.elementContainer.Invalidate(false);
				interactor.elementContainer.NotifyAnchorMove(oldAnchorRoot, true);
				interactor.elementContainer.NotifyChange(null);
			}
		}
		/// <summary>
		/// Its identity lets pushUndoRectangle and finishUndoRectangle tell this interactor's undo
		/// records from all others.
		/// </summary>
		private BoxUndoer myUndoer;

		/// <summary>
		/// The model; every branch in this class treats it as either a PaperSpaceLayoutBox or a
		/// PlotSpaceLayoutBox.
		/// </summary>
		private LayoutBox layoutBox;
		/// <summary>
		/// Set by initialize; used to look up anchor objects, graph viewers and the view element.
		/// </summary>
		protected ViewerContainer viewerContainer;
		/// <summary>
		/// Set by getInteractor; most members dereference it without a null check.
		/// </summary>
		protected ElementContainer elementContainer;

		/// <summary>
		/// Smallest width or height, in paper units, that a resize drag or trim leaves the box
		/// with.
		/// </summary>
		private readonly double MINIMUM_EXTENT = UnitUtil.fromMM(1);

		/// <summary>
		/// Handle half-size in device pixels; updateRectangles and getBoundingRectangle convert it
		/// to paper units so handles keep the same screen size at any zoom.
		/// </summary>
		const int BLOB_RADIUS = 4;
		const int ACTIVEBORDER_WIDTH = 6;

		/// <summary>
		/// Inset between the box outline and the element rectangle, always part of
		/// getElementMargin.
		/// </summary>
		internal static readonly double EDGE_MARGIN = UnitUtil.fromTwip(30);
		private static readonly Color BLOB_COLOR = Color.Black;

		private static readonly Pen dottedPen = new Pen(new HatchBrush(HatchStyle.SmallCheckerBoard, Color.Black), 0);
		/// <summary>
		/// Both XOR pens are built in the static constructor.
		/// </summary>
		private static GdiPen xorDottedPen;
		private static GdiPen xorHighlightPen;

		// variables for doing the drawing without creating GDI objects continously.
		static IntPtr hNullPen = Gdi.GetStockObject(StockObject.NULL_PEN);
		/// <summary>
		/// Stock GDI objects belong to the system, so these handles are not deleted anywhere here.
		/// </summary>
		static IntPtr hNullBrush = Gdi.GetStockObject(StockObject.NULL_BRUSH);
		static IntPtr hBlackBrush = Gdi.GetStockObject(StockObject.BLACK_BRUSH);
		static IntPtr hWhiteBrush = Gdi.GetStockObject(StockObject.WHITE_BRUSH);
		static int crColorBlack = Gdi.RGB(Color.Black);
		private static readonly Brush blackBrush = new SolidBrush(Color.Black);
		private static readonly Brush whiteBrush = new SolidBrush(Color.White);
		private static readonly Point nullPoint = new System.Drawing.Point(0, 0);

		// The line color for snapped lines.
		private static readonly Color snapLineColor = Color.Blue;

		private static readonly Brush patternBrush = new HatchBrush(HatchStyle.BackwardDiagonal, Color.White);

		/// <summary>
		/// Shared zero-length result that getDependencies returns when there are no dependencies,
		/// so no array is allocated.
		/// </summary>
		private static readonly string[] EmptyStringArray = new string[0];

		// --------------------------------------
		private bool isGrabbed;
		/// <summary>
		/// The handle being dragged; null while the whole box is being moved or nothing is grabbed.
		/// </summary>
		private Grabbable currentGrabbedGrabbable;
		/// <summary>
		/// Set by grab and cleared by release.
		/// </summary>
		private bool hasDraggedRectangle;

		/// <summary>
		/// Running rectangle of the current drag, accumulated from raw deltas without snapping, so
		/// a small motion that snapping swallows on one call still adds up over later calls.
		/// </summary>
		private PointD draggedTopLeft;
		private PointD draggedExtent;

		/// <summary>
		/// Pixel sizes of controls docked on the right and bottom, recomputed on each
		/// positionDockedControls and read by getZoomMargins.
		/// </summary>
		private int rightDockedWidth, bottomDockedHeight;

		// -------------------------------------
		private DisposableHandle addedAnchor;

		/// <summary>
		/// Paper-to-device transform from updateTransform; null until then, and updateRectangles
		/// returns early while it is null.
		/// </summary>
		private TransformXY currentTransform;

		private TransformXY opaqueCacheTransform = new TransformXY();

		// Caches for expensive computations.
		private PointD cachedTopLeft;
		/// <summary>
		/// Each cached value has a flag; updateLayout clears all flags, while the SetLogical
		/// setters clear only the top-left, extent and rectangle flags, leaving the element values
		/// and page index until the next updateLayout.
		/// </summary>
		private bool hasCachedTopLeft;
		private PointD cachedExtent;
		private bool hasCachedExtent;
		private RectangleD cachedRectangle;
		private bool hasCachedRectangle;
		private PointD cachedInternalTopLeft;
		private bool hasCachedInternalTopLeft;
		private PointD cachedInternalExtent;
		private bool hasCachedInternalExtent;
		private RectangleD cachedInternalRectangle;
		private bool hasCachedInternalRectangle;
		private int cachedIndexPage;
		private bool hasCachedIndexPage;

		/// <summary>
		/// Process-wide single-entry pen cache, guarded by a lock on the type; asking for another
		/// color or width disposes the previous pen.
		/// </summary>
		private static Color currentPenColor;
		/// <summary>
		/// Starts at -1 so the first request never matches the cache.
		/// </summary>
		private static float currentPenWidth = -1;
		private static HybridPen currentPen = new HybridPen(Color.Black);
		private static Color currentBrushColor;
		private static HybridBrush currentBrush;
		private static Color currentGdiBrushColor;
		/// <summary>
		/// IntPtr.Zero means no GDI brush has been created yet, so there is nothing to delete.
		/// </summary>
		private static IntPtr currentGdiBrush = IntPtr.Zero;

		/// <summary>
		/// Built lazily from the editor's XOR color for the handle color and dropped on
		/// updateLayout and updateTransform so it is rebuilt afterwards.
		/// </summary>
		private GdiBrush cachedBlobBrush;

		/// <summary>
		/// One instance reused and overwritten in place by getBoundingRectangle.
		/// </summary>
		private RectangleD boundingRectangle = new RectangleD();
		private bool isBoundingRectangleValid;

		// Used to make sure that box doesn't draw outside its area.
		// Contains the cached clip rectangle.
		private RectangleF clipRectangle;
		/// <summary>
		/// Cleared by updateLayout so imposeClipRegion recomputes the clip rectangle after the box
		/// changes.
		/// </summary>
		private bool hasClipRectangle;

		/// <summary>
		/// Holds the eight handle sensors created in getInteractor; their rectangles are placed by
		/// updateRectangles and read for hit-testing, cursors and handle drawing.
		/// </summary>
		private RectangleTracker rectangleTracker = new RectangleTracker();

		/// <summary>
		/// A handle's column and row: 0 is left or top, 1 the middle, 2 right or bottom.
		/// </summary>
		private class Grabbable
		{
			internal int xPosition, yPosition;
		}

		/// <summary>
		/// One per axis; the horizontal one concerns x coordinates and therefore shows a vertical
		/// line marker.
		/// </summary>
		private AxisSnapInfo horizontalSnapInfo = new AxisSnapInfo();
		private AxisSnapInfo verticalSnapInfo = new AxisSnapInfo();

		/// <summary>
		/// The snappable currently shown on one axis and its marker, which is disposed whenever the
		/// shown snappable changes.
		/// </summary>
		private class AxisSnapInfo
		{
			internal Snappable displayedSnappable;
			internal ReportEditor.LineMarker marker;
		}

		/// <summary>
		/// A child control attached to the box, placed either by a dock side or by a calculator;
		/// the calculator stays null for the dock-side constructor, and positionDockedControls
		/// branches on that.
		/// </summary>
		private class DockedControl
		{
			LayoutBoxInteractor owner;
			internal Control control;
			internal DockStyle dock;
			/// <summary>
			/// Returns the control's device rectangle for a given transform; a result that is not
			/// valid leaves the control where it is.
			/// </summary>
			internal readonly RectangleCalculator RectangleCalculator;

			internal DockedControl(LayoutBoxInteractor owner, Control control, DockStyle dock)
			{
				this.owner = owner;
				this.control = control;
				this.dock = dock;
			}

			internal DockedControl(LayoutBoxInteractor owner, Control control, RectangleCalculator rectangleCalculator)
			{
				this.owner = owner;
				this.control = control;
				RectangleCalculator = rectangleCalculator;
			}

			/// <summary>
			/// Forwards pointer exits and entries of the docked control to the editor so it knows
			/// when the mouse is over a child control.
			/// </summary>
			internal void Control_MouseLeave(object source, EventArgs e)
			{
				ReportEditor ed = owner.elementContainer.getReportEditor();
				ed.MouseLeftChild(control);
			}

			internal void Control_MouseEnter(object source, EventArgs e)
			{
				ReportEditor ed = owner.elementContainer.getReportEditor();
				ed.MouseEnteredChild(control);
			}

		}

		/// <summary>
		/// DockedControl entries, in docking order.
		/// </summary>
		private ArrayList dockedControls = new ArrayList();

		private Margins zoomMargins = new Margins();
		/// <summary>
		/// 1 - 1/√2 ≈ 0.293: a quarter arc of radius r passes its 45° point r·0.293 inside the
		/// corner along each axis, so a radius of 10 adds about 2.93 to the element margin.
		/// </summary>
		internal static readonly double CornerRadiusMargin = 1.0 - 1.0/Math.Sqrt(2);

		/// <summary>
		/// The highlight pen color is Silver's bitwise complement with the alpha byte forced to
		/// 255; both pens are dotted and drawn with an XOR raster op in drawBorder, so drawing the
		/// same outline twice restores the pixels beneath.
		/// </summary>
		static LayoutBoxInteractor()
		{
			xorHighlightPen = new GdiPen(Color.FromArgb(~Color.Silver.ToArgb() | unchecked((int) 0xff000000)), -1);
			xorHighlightPen.DashStyle = DashStyle.Dot;
			xorDottedPen = new GdiPen(Color.White, -1);
			xorDottedPen.DashStyle = DashStyle.Dot;
		}

		private void init()
		{
			myUndoer = new BoxUndoer();
		}

		/// <summary>
		/// The cast throws InvalidCastException unless the object is a LayoutBox.
		/// </summary>
		public LayoutBoxInteractor(LayoutObject layoutObject)
		{
			init();
			layoutBox = (LayoutBox) layoutObject;
			if (layoutBox is PlotSpaceLayoutBox)
			{
				System.Console.WriteLine("Häppo");
			}
		}

		public static double EdgeMargin
		{
			get { return EDGE_MARGIN; }
		}

		/// <summary>
		/// Stores the container used for anchor and viewer lookups and always reports success.
		/// </summary>
		public bool initialize(ViewerContainer viewerContainer)
		{
			this.viewerContainer = viewerContainer;
			return true;
		}

		protected override ElementContainer getElementContainer()
		{
			return elementContainer;
		}

		public ReportEditElement ReportEditElement
		{
			get { return elementContainer.getEditElement(); }
		}

		/// <summary>
		/// Binds this interactor to its element container and creates the eight handle sensors with
		/// placeholder sizes that updateRectangles replaces once a transform exists.
		/// </summary>
		public LayoutObjectInteractor getInteractor(ElementContainer container)
		{
			elementContainer = container;
			// create the grabbable borders
			for (int x = 0; x < 3; x++)
			{
				for (int y = 0; y < 3; y++)
				{
					// Loop order is column-major, so the sensors are (0,0), (0,1), (0,2), (1,0),
					// (1,2), (2,0), (2,1), (2,2); plant relies on index 7 being the bottom-right
					// handle.
					if (y == 1 && x == 1)
						continue; // leave out the middle
					Grabbable grabbable = new Grabbable();
					grabbable.xPosition = x;
					grabbable.yPosition = y;
					RectangleTracker.SensorRectangle sensor =
						new RectangleTracker.SensorRectangle(new RectangleD(0, 0, 8, 8), grabbable);
					rectangleTracker.addRectangle(sensor);
				}
			}
			// Does nothing until updateTransform has supplied a transform.
			updateRectangles();
			return this;
		}

		#region Cachade drawing methods

		/// <summary>
		/// Returns the shared pen when both color and width match the last request; otherwise
		/// disposes the old pen, so a caller must finish with a pen before the next request is
		/// made.
		/// </summary>
		private static HybridPen createAndCachePen(Color color, float penWidth)
		{
			lock (typeof (LayoutBoxInteractor))
			{
				if (color == currentPenColor && penWidth == currentPenWidth)
				{
					return currentPen;
				}
				if (currentPen != null)
				{
					currentPen.Dispose();
				}
				currentPen = new HybridPen(color, penWidth);
				currentPenColor = color;
				currentPenWidth = penWidth;
				return currentPen;
			}
		}

		/// <summary>
		/// Same single-entry scheme as the pen cache, keyed on color only.
		/// </summary>
		private static HybridBrush createAndCacheBrush(Color color)
		{
			lock (typeof (LayoutBoxInteractor))
			{
				if (color == currentBrushColor)
				{
					return currentBrush;
				}
				if (currentBrush != null)
				{
					currentBrush.Dispose();
				}
				currentBrush = new HybridSolidBrush(color);
				currentBrushColor = color;
				return currentBrush;
			}
		}

		/// <summary>
		/// A raw GDI brush cached like the pen; the previous handle is released with DeleteObject
		/// before a new one replaces it.
		/// </summary>
		private static IntPtr createAndCacheGdiBrush(Color color)
		{
			lock (typeof (LayoutBoxInteractor))
			{
				if (color == currentGdiBrushColor)
				{
					return currentGdiBrush;
				}
				if (currentGdiBrush != IntPtr.Zero)
				{
					Gdi.DeleteObject(currentGdiBrush);
				}
				// The mask keeps only the red, green and blue bytes, since a GDI color carries no
				// alpha.
				currentGdiBrush = Gdi.CreateSolidBrush(Gdi.RGB(color.ToArgb() & 0x00ffffff));
				currentGdiBrushColor = color;
				return currentGdiBrush;
			}
		}

		/// <summary>
		/// Created on first use and reused until updateLayout or updateTransform clears it.
		/// </summary>
		private GdiBrush getBlobBrush()
		{
			if (cachedBlobBrush == null)
			{
				ReportEditor editor = elementContainer.getReportEditor();
				cachedBlobBrush = new GdiSolidBrush(editor.calculateXorColor(BLOB_COLOR));
			}
			return cachedBlobBrush;
		}

		#endregion Cachade drawing methods

		/// <summary>
		/// Both the flag and a pen are needed, so an edge flagged on without a pen adds nothing to
		/// the element margin.
		/// </summary>
		private bool hasEdge()
		{
			BoxAppearance appearance = layoutBox.appearance;
			return appearance.hasEdge && appearance.edgePen != null;
		}

		/// <summary>
		/// For an anchored paper-space box, returns the anchor's root point, which the model's
		/// top-left is relative to; unanchored and plot-space boxes get (0,0), and a missing anchor
		/// or invalid root gives Undefined.
		/// </summary>
		private PointDEx GetAnchorOffset()
		{
			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox paperSpaceLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				if (paperSpaceLayoutBox.AnchorName != null)
				{
					LayoutObjectViewer viewer = viewerContainer.findLayoutObjectViewer(paperSpaceLayoutBox.AnchorName);
					if (viewer == null)
						return PointDEx.Undefined;
					PagedPointEx root = viewer.getAnchorRoot();
					if (!root.Valid)
						return PointDEx.Undefined;
					return root.Point;
				}
			}
			return new PointDEx(0, 0);
		}

		/// <summary>
		/// Derives the paper top-left: a paper-space box adds its anchor offset to the stored
		/// top-left, so stored (10,5) with anchor root (100,200) gives (110,205); a plot-space box
		/// converts plot coordinates through its graph viewer. Undefined results are not cached, so
		/// the next call tries again.
		/// </summary>
		private PointDEx getTopLeft()
		{
			if (hasCachedTopLeft)
				return cachedTopLeft;

			// Both type checks are plain ifs; for any other box kind the cached value stays at its
			// default and is still flagged as cached.
			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox paperSpaceLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				if (paperSpaceLayoutBox.AnchorName != null)
				{
					PointDEx offset = GetAnchorOffset();
					if (!offset.Valid)
						return PointDEx.Undefined;
					cachedTopLeft = new PointD(paperSpaceLayoutBox.topLeft.X + offset.X, paperSpaceLayoutBox.topLeft.Y + offset.Y);
				}
				else
				{
					cachedTopLeft = new PointD(paperSpaceLayoutBox.topLeft);
				}
			}

			// The graph viewer is found by plot name; a missing viewer or one that is not a
			// GraphViewElement leaves the position undefined.
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string hAxis = plotSpaceLayoutBox.idXAxis;
				string vAxis = plotSpaceLayoutBox.idYAxis;
				GraphViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name) as GraphViewElement;
				if (viewElement == null)
					return PointDEx.Undefined;
				// With a plot-space extent, the corner is middle minus half that extent, computed
				// in plot units and then converted to paper.
				if (plotSpaceLayoutBox.hasPlotSpaceExtent)
				{
					Point2d topLeftPlot = new Point2d(plotSpaceLayoutBox.middle);
					topLeftPlot.x -= plotSpaceLayoutBox.plotSpaceExtent.x * 0.5;
					topLeftPlot.y -= plotSpaceLayoutBox.plotSpaceExtent.y * 0.5;
					PointDEx topLeftPaper = viewElement.CalculatePlotCoordToPaperCoord(topLeftPlot, hAxis, vAxis, false);
					if (!topLeftPaper.Valid)
						return PointDEx.Undefined;
					cachedTopLeft = new PointD(topLeftPaper.X, topLeftPaper.Y);
				}
				else
				{
					// Without one, only the middle is converted and half the paper extent is
					// subtracted: a middle of (50,40) with logicalExtent (20,10) gives (40,35).
					PointDEx middlePagePoint =
						viewElement.CalculatePlotCoordToPaperCoord(plotSpaceLayoutBox.middle, hAxis, vAxis, true);
					if (!middlePagePoint.Valid)
						return PointDEx.Undefined;
					cachedTopLeft = new PointD(middlePagePoint.X - plotSpaceLayoutBox.logicalExtent.X * 0.5,
					                           middlePagePoint.Y - plotSpaceLayoutBox.logicalExtent.Y * 0.5);
				}
			}
			hasCachedTopLeft = true;
			return cachedTopLeft;
		}

		/// <summary>
		/// Derives the paper extent: paper-space boxes copy their stored extent; plot-space boxes
		/// either copy their paper extent or convert the opposite plot corner and subtract the
		/// converted top-left.
		/// </summary>
		private PointDEx getExtent()
		{
			if (hasCachedExtent)
				return cachedExtent;

			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox paperSpaceLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				cachedExtent =
					new PointD(paperSpaceLayoutBox.currentExtent.X, paperSpaceLayoutBox.currentExtent.Y);
			}
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string hAxis = plotSpaceLayoutBox.idXAxis;
				string vAxis = plotSpaceLayoutBox.idYAxis;
				GraphViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name) as GraphViewElement;
				if (viewElement == null)
					return PointDEx.Undefined;
				// The plot corner is middle plus half the plot extent, and getTopLeft supplies the
				// other corner, so both corners go through the same conversion.
				if (plotSpaceLayoutBox.hasPlotSpaceExtent)
				{
					Point2d topLeftPlot = new Point2d(plotSpaceLayoutBox.middle);
					topLeftPlot.x += plotSpaceLayoutBox.plotSpaceExtent.x * 0.5;
					topLeftPlot.y += plotSpaceLayoutBox.plotSpaceExtent.y * 0.5;
					PointDEx bottomRightPaper = viewElement.CalculatePlotCoordToPaperCoord(topLeftPlot, hAxis, vAxis, false);
					if (!bottomRightPaper.Valid)
						return PointDEx.Undefined;
					PointDEx topLeftPaper = getTopLeft();
					if (!topLeftPaper.Valid)
						return PointDEx.Undefined;

					cachedExtent = new PointD( bottomRightPaper.X - topLeftPaper.X,
											   bottomRightPaper.Y - topLeftPaper.Y);
				}
				else
				{
					cachedExtent = new PointD(
						plotSpaceLayoutBox.logicalExtent);
				}
			}
			hasCachedExtent = true;
			return cachedExtent;
		}

		/// <summary>
		/// Joins the cached top-left and extent into the outer rectangle; undefined if either is
		/// undefined.
		/// </summary>
		private RectangleDEx getRectangle()
		{
			if (hasCachedRectangle)
				return cachedRectangle;

			PointDEx topLeft = getTopLeft();
			PointDEx extent = getExtent();
			if (!topLeft.Valid || !extent.Valid)
				return RectangleDEx.Undefined;

			cachedRectangle = new RectangleD(topLeft.X, topLeft.Y, extent.X, extent.Y);
			hasCachedRectangle = true;
			return cachedRectangle;
		}

		/// <summary>
		/// Inset from outline to element area: EDGE_MARGIN, plus half the edge pen width when
		/// hasEdge holds, plus radius times CornerRadiusMargin for rounded corners. Example: pen
		/// width 2 and radius 10 give EDGE_MARGIN + 1 + about 2.93.
		/// </summary>
		private double getElementMargin()
		{
			BoxAppearance appearance = layoutBox.appearance;
			double extra = EDGE_MARGIN;
			if (hasEdge())
				extra += (appearance.edgePen.Width + 0)/2f;
			if (appearance.hasRoundedCorners && appearance.cornerRadius > 0)
				extra += appearance.cornerRadius*CornerRadiusMargin;
			return extra;
		}

		/// <summary>
		/// Outer top-left moved inward by the element margin on both axes.
		/// </summary>
		private PointDEx getElementTopLeft()
		{
			if (hasCachedInternalTopLeft)
				return cachedInternalTopLeft;
			PointDEx topLeft =  getTopLeft();
			if (!topLeft.Valid)
				return PointDEx.Undefined;
			double extra = getElementMargin();
			cachedInternalTopLeft = new PointD( topLeft.X + extra,
												topLeft.Y + extra);
			hasCachedInternalTopLeft = true;
			return cachedInternalTopLeft;

		}
		
		/// <summary>
		/// Outer extent shrunk by twice the margin; there is no clamping, so a box narrower than
		/// twice the margin yields a negative element width.
		/// </summary>
		private PointDEx getElementExtent()
		{
			if (hasCachedInternalExtent)
				return cachedInternalExtent;
			PointDEx extent = getExtent();
			if (!extent.Valid)
				return PointDEx.Undefined;
			double extra = getElementMargin();
			cachedInternalExtent = new PointD( extent.X - 2 * extra,
												extent.Y - 2 * extra);
			hasCachedInternalExtent = true;
			return cachedInternalExtent;
		}

		/// <summary>
		/// The area the contained element is laid out in, which fillArea leaves unpainted when
		/// excluding the interior.
		/// </summary>
		public RectangleDEx getElementRectangle()
		{
			if (hasCachedInternalRectangle)
				return cachedInternalRectangle;
			PointDEx topLeft = getElementTopLeft();
			PointDEx extent = getElementExtent();
			if (!topLeft.Valid || !extent.Valid)
				return RectangleDEx.Undefined;
			cachedInternalRectangle = new RectangleD(topLeft.X, topLeft.Y, extent.X, extent.Y);

			hasCachedInternalRectangle = true;
			return cachedInternalRectangle;
		}

		/// <summary>
		/// Top-left plus page index; objects anchored to this box read it through GetAnchorOffset,
		/// and the move notifications compare old and new values of it.
		/// </summary>
		public PagedPointEx getAnchorRoot()
		{
			PointDEx topLeft = getTopLeft();
			IntEx indexPage = IndexPageEx;
			if( !topLeft.Valid || !indexPage.Valid)
				return PagedPointEx.Undefined;
			return new PagedPointEx(indexPage.Value, (PointD) topLeft);
		}

		/// <summary>
		/// Page of the box: an anchored paper-space box uses its anchor's page, an unanchored one
		/// its own stored page, and a plot-space box its graph viewer's page; a missing anchor or
		/// viewer gives Undefined without caching.
		/// </summary>
		private IntEx IndexPageEx
		{
			get
			{
				if (hasCachedIndexPage)
					return cachedIndexPage;
				if (layoutBox is PaperSpaceLayoutBox)
				{
					PaperSpaceLayoutBox paperSpaceLayoutBox = (PaperSpaceLayoutBox) layoutBox;
					if( paperSpaceLayoutBox.AnchorName != null)
					{
						LayoutObjectViewer anchor = viewerContainer.findLayoutObjectViewer(paperSpaceLayoutBox.AnchorName);
						if( anchor == null)
							return IntEx.Undefined;
						PagedPointEx root = anchor.getAnchorRoot();
						cachedIndexPage = root.IndexPage;
					}
					else
					{
						cachedIndexPage = paperSpaceLayoutBox.IndexPage.Value;
					}
				}
				if (layoutBox is PlotSpaceLayoutBox)
				{
					PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
					LayoutObjectViewer viewElement = viewerContainer.findLayoutObjectViewer(plotSpaceLayoutBox.plotName.Name);
					if (viewElement == null)
						return IntEx.Undefined;
					cachedIndexPage = viewElement.IndexPage;
				}
				hasCachedIndexPage = true;
				return cachedIndexPage;
			}
		}

		public int IndexPage
		{
			get {
				return IndexPageEx.Value;
			}
		}

		/// <summary>
		/// Centers each handle sensor on its point of the outline, as a square BLOB_RADIUS pixels
		/// from center to edge converted to paper units. Example: column 1 with xStart 10 and width
		/// 30 puts the sensor's center at x = 25.
		/// </summary>
		private void updateRectangles()
		{
			if (currentTransform == null)
				return;

			PointDEx topLeft = getTopLeft();
			PointDEx extent = getExtent();

			if (!topLeft.Valid || !extent.Valid)
				return;

			double xStart = topLeft.X, yStart = topLeft.Y;
			double width = extent.X, height = extent.Y;
			TransformXY xform = currentTransform;
			// The inverse scale turns the pixel radius into paper units for this zoom.
			double marginX = xform.InverseScaleX(BLOB_RADIUS);
			double marginY = xform.InverseScaleY(BLOB_RADIUS);

			// Position 2 falls to the default branch, the right or bottom edge.
			foreach (var sensorRectangle in rectangleTracker.elements())
			{
				Grabbable grabbable = (Grabbable) sensorRectangle.associatedObject;
				double x, y;
				switch (grabbable.xPosition)
				{
					case 0:
						x = xStart;
						break;
					case 1:
						x = xStart + width / 2;
						break;
					default:
						x = xStart + width;
						break;
				}
				switch (grabbable.yPosition)
				{
					case 0:
						y = yStart;
						break;
					case 1:
						y = yStart + height / 2;
						break;
					default:
						y = yStart + height;
						break;
				}
				sensorRectangle.rectangle.X = x - marginX;
				sensorRectangle.rectangle.Y = y - marginY;
				sensorRectangle.rectangle.Width = marginX * 2;
				sensorRectangle.rectangle.Height = marginY * 2;
			}
		}

		/// <summary>
		/// push an undo rectangle when beginning a reshape.
		/// </summary>
		private void pushUndoRectangle()
		{
			// Without a container or undo manager no record is made and the change simply
			// proceeds.
			if (elementContainer == null)
				return;
			UndoRedoManager undoManager = elementContainer.getUndoRedoManager();
			if (undoManager == null)
				return;
			// see if we can pull off a hack.  If the last undo went to this document and
			// was at the same place, we can skip it.
			UndoableAction lastDeed = undoManager.peekLastDeed();
			// An unfinished record of this interactor means a drag is still in progress, so the
			// existing record already holds the position from before the gesture and no new one is
			// added.
			if (lastDeed != null && lastDeed.undoer == myUndoer
				&& lastDeed.data is UndoPosition)
			{
				UndoPosition cast = (UndoPosition) lastDeed.data;
				if (!cast.isFinal)
					return;
			}
			// Plot-space boxes get no undo record.
			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox realLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				UndoPaperPosition undoData = new UndoPaperPosition(elementContainer.getReportEditor(),
				                                                   realLayoutBox, new PointD(realLayoutBox.topLeft),
				                                                   new PointD(realLayoutBox.currentExtent));
				undoManager.addDeed(new UndoableAction(myUndoer, undoData));
			}
		}

		/// <summary>
		/// Closes this box's last undo rectangle, so the next reshape pushes one of its own.
		/// </summary>
		private void finishUndoRectangle()
		{
			// Closes the last record if it is one of this interactor's, so the next reshape starts
			// a new undo step.
			UndoRedoManager undoManager = elementContainer.getUndoRedoManager();
			UndoableAction lastDeed = undoManager != null ? undoManager.peekLastDeed() : null;
			if (lastDeed != null && lastDeed.undoer == myUndoer && lastDeed.data is UndoPosition)
				((UndoPosition) lastDeed.data).isFinal = true;
		}

		/// <summary>
		/// Sets the outer rectangle from paper coordinates; nothing happens when the requested
		/// rectangle equals the current one exactly.
		/// </summary>
		private void setRectangle(double xLeft, double yTop, double width, double height)
		{
			PointDEx origTopLeft = getTopLeft();
			PointDEx origExtent = getExtent();
			// Exact comparison of doubles, so any difference at all counts as a change.
			if (origTopLeft.Valid && origExtent.Valid && xLeft == origTopLeft.X && yTop == origTopLeft.Y
				&& width == origExtent.X && height == origExtent.Y)
				return;
			if( elementContainer != null)
				elementContainer.Invalidate(false);

			// The undo record is taken before the model changes, so it holds the old position.
			pushUndoRectangle();
			PagedPointEx oldAnchorRoot = new PagedPointEx(getAnchorRoot());
			// The border is hidden while the model changes and restored to its earlier visibility
			// at the end.
			bool old = setBorderVisible(false);
			DoubleEx oldXLeft = GetLogicalLeft();
			double oldLeft = oldXLeft.Value;
			DoubleEx oldXRight = GetLogicalRight();
			double oldRight = oldXRight.Value;

			// Left first: SetLogicalLeft keeps the right edge fixed, then SetLogicalRight sets the
			// width from the new left. Example: old left 10 and right 50, target left 20 and width
			// 40: after the left step the width is 30, after the right step the right edge is 60.
			SetLogicalLeft(xLeft, false);
			DoubleEx oldXLeft2 = GetLogicalLeft();
			double oldLeft2 = oldXLeft2.Value;
			DoubleEx oldXRight2 = GetLogicalRight();
			double oldRight2 = oldXRight2.Value;

			// Passing false lets each setter call initiateReshape when its edge actually moves.
			SetLogicalTop(yTop, false);
			SetLogicalRight(xLeft + width, false);
			SetLogicalBottom(yTop + height, false);
			if (elementContainer != null)
			{
				elementContainer.updateMyLayout();
				elementContainer.Invalidate(false);
				elementContainer.NotifyAnchorMove(oldAnchorRoot, true);
				elementContainer.NotifyChange(null);
			}
			setBorderVisible(old);
		}

		/// <summary>
		/// Changes only the size: paper-space boxes keep their top-left and grow right and down,
		/// plot-space boxes keep their center. Example for plot space: left 10, right 30, new width
		/// 40 gives center 20, new left 0 and new right 40.
		/// </summary>
		private void SetExtent(double width, double height)
		{
			DoubleEx oldXLeft = GetLogicalLeft();
			DoubleEx oldXTop = GetLogicalTop();
			DoubleEx oldXRight = GetLogicalRight();
			DoubleEx oldXBottom = GetLogicalBottom();

			if (!oldXLeft.Valid || !oldXTop.Valid || !oldXRight.Valid || !oldXBottom.Valid)
				return;

			// Exact comparison, so an unchanged size returns before any undo record or repaint.
			if (oldXRight.Value - oldXLeft.Value == width && oldXBottom.Value - oldXTop.Value == height)
				return;

			if (elementContainer != null)
				elementContainer.Invalidate(false);
			pushUndoRectangle();
			PagedPointEx oldAnchorRoot = new PagedPointEx(getAnchorRoot());
			bool old = setBorderVisible(false);

			bool isPlotSpaceLayoutBox = false;
			if (layoutBox is PlotSpaceLayoutBox)
				isPlotSpaceLayoutBox = true;

			// Moving left and top first keeps the center fixed, because the right and bottom
			// setters then measure from the new left and top.
			if (isPlotSpaceLayoutBox)
			{
				double centerX = (oldXLeft.Value + oldXRight.Value)*0.5;
				double centerY = (oldXTop.Value + oldXBottom.Value)*0.5;
				oldXLeft = centerX - width*0.5;
				oldXTop = centerY - height*0.5;
				SetLogicalLeft(oldXLeft.Value, true);
				SetLogicalTop(oldXTop.Value, true);
			}
			
			// Passing true keeps the setters from calling initiateReshape, since the Invalidate
			// above already repainted the old area.
			SetLogicalRight(oldXLeft.Value + width, true);
			SetLogicalBottom(oldXTop.Value + height, true);
			if (elementContainer != null)
			{
				elementContainer.updateMyLayout();
				elementContainer.Invalidate(false);
				elementContainer.NotifyAnchorMove(oldAnchorRoot, true);
				elementContainer.NotifyChange(null);
			}
			setBorderVisible(old);
		}

		/// <summary>
		/// Drops every cached value, including the clip rectangle and handle brush, so the next
		/// getter recomputes from the model; then replaces the handles and re-registers the anchor.
		/// </summary>
		public override void updateLayout()
		{
			hasClipRectangle = false;

			hasCachedTopLeft = false;
			hasCachedExtent = false;
			hasCachedRectangle = false;
			hasCachedInternalTopLeft = false;
			hasCachedInternalExtent = false;
			hasCachedInternalRectangle = false;

			hasCachedIndexPage = false;

			cachedBlobBrush = null;

			updateRectangles();
			updateAnchor();
		}

		/// <summary>
		/// Handle sizes and docked-control pixel positions depend on the transform, so both are
		/// redone here.
		/// </summary>
		public override void updateTransform(TransformXY transform)
		{
			currentTransform = transform;
			cachedBlobBrush = null;
			updateRectangles();
			positionDockedControls();
		}

		/// <summary>
		/// When the box wants a shadow, makes sure a ShadowObject exists among the objects
		/// depending on it, and otherwise creates one under a unique name, pointing at this box as
		/// caster, with the box's shadow length as offset.
		/// </summary>
		public override void verifyDependencies()
		{
			BoxAppearance appearance = layoutBox.appearance;
			// check to see if a shadow convex polygon is needed
			if (appearance.hasShadow)
			{
				// Look for a dependant shadow convex polygon
				LayoutObject[] inverseDependencies = elementContainer.getInverseDependencies();
				// Any one ShadowObject found among the inverse dependencies counts as this box's
				// shadow, so a second is never created.
				if (inverseDependencies != null)
				{
					for (int i = 0; i < inverseDependencies.Length; i++)
					{
						LayoutObject dependant = inverseDependencies[i];
						if (dependant is ShadowObject)
							return; // found it
					}
				}
				// Create and install a shadow polygon
				ShadowObject shadowObject = new ShadowObject();
				// Key comes from the naming context so it cannot clash with an existing object's
				// name.
				shadowObject.HandledKey =
					elementContainer.getLowLevelReportManager().getNamingContext().createUniqueName("shadowObject");
				shadowObject.nameCaster = layoutBox.HandledKey;
				shadowObject.shadowOffset = layoutBox.appearance.shadowLength;
				// find the target position for the shadow object
				int layoutBoxLayoutObject =
					elementContainer.getLowLevelReportManager().findLayoutObject(layoutBox.HandledKey.Name);
				int targetLayoutObject = layoutBoxLayoutObject;
				// The shadow is inserted at the box's own index in the layout list, or at the
				// start when the box is not found.
				if (targetLayoutObject < 0)
					targetLayoutObject = 0; // if we didn't find the layoutbox, put the shadow object at the beginning
				// install - this will call us back to create the interactor
				LowLevelReportManager manager = elementContainer.getLowLevelReportManager();
				manager.insertLayoutObjectAt(shadowObject, targetLayoutObject);
			}
		}


		/// <summary>
		/// Fill the interior with the fill color.
		/// exclude the element rectangle.
		/// This is exclusively for the edit container - otherwise the whole rectangle is always filled.
		/// </summary>
		private void fillArea(HybridGraphics g, bool excludeInterior)
		{
			// Nothing is filled unless the box is opaque and its fill color is not Transparent.
			BoxAppearance appearance = layoutBox.appearance;
			if (appearance.isOpaque && !appearance.fillColor.Equals(Color.Transparent))
			{
				PointDEx topLeft =  getTopLeft();
				PointDEx extent =  getExtent();
				if (!topLeft.Valid || !extent.Valid)
					return;
				float x = (float) topLeft.X, y = (float) topLeft.Y;
				float width = (float) extent.X, height = (float) extent.Y;
				// Rounded boxes are filled whole through the hybrid graphics; the excludeInterior
				// request only affects square corners.
				if (appearance.hasRoundedCorners && appearance.cornerRadius > 0)
				{
					HybridBrush brush = createAndCacheBrush(appearance.fillColor);
					g.FillRoundedRectangle(brush, x, y, width, height, appearance.cornerRadius,
					                       appearance.cornerRadius);
				}
				else
				{
					// Square corners are filled with raw GDI on the device context, with the
					// cached GDI brush selected into it.
					IntPtr hDC = g.GetHdc();
					IntPtr hBrush = createAndCacheGdiBrush(appearance.fillColor);
					IntPtr oldObject = Gdi.SelectObject(hDC, hBrush);
					// Fills the frame around the element rectangle as four strips. Example: box
					// (0,0,100,50) with element (5,5,90,40) fills top (0,0,100,5), left
					// (0,5,5,40), right (95,5,5,40) and bottom (0,45,100,5). An undefined element
					// rectangle leaves everything unfilled.
					if (excludeInterior)
					{
						RectangleDEx r = getElementRectangle();
						if (r.Valid)
						{
							float right = x + width, bottom = y + height;
							ReportViewer.gdiFillRectangle(hDC, x, y, width, (float) r.Y - y, currentTransform);
							ReportViewer.gdiFillRectangle(hDC, x, (float) r.Y, (float) r.X - x, (float) r.Height, currentTransform);
							ReportViewer.gdiFillRectangle(hDC, (float) r.Right, (float) r.Y, right - (float) r.Right, (float) r.Height,
							                              currentTransform);
							ReportViewer.gdiFillRectangle(hDC, x, (float) r.Bottom, width, bottom - (float) r.Bottom, currentTransform);
						}
					}
					else
					{
						ReportViewer.gdiFillRectangle(hDC, x, y, width, height, currentTransform);
					}
					// The previous GDI object is selected back and the device context released
					// before the graphics object is used again.
					Gdi.SelectObject(hDC, oldObject);
					g.ReleaseHdc(hDC);
				}
			}
		}

		/// <summary>
		/// Draw the border.
		/// </summary>
		private void drawEdge(HybridGraphics g)
		{
			// Draws the outline with the cached pen, rounded when the appearance has a positive
			// corner radius.
			BoxAppearance appearance = layoutBox.appearance;
			PointDEx topLeft =  getTopLeft();
			PointDEx extent =  getExtent();
			if (!topLeft.Valid || !extent.Valid)
				return;
			double x = topLeft.X, y = topLeft.Y;
			double width = extent.X, height = extent.Y;
			// A negative pen width means no outline is drawn.
			if (appearance.hasEdge && appearance.edgePen.Width >= 0)
			{
				HybridPen pen = createAndCachePen(appearance.edgePen.Color, appearance.edgePen.Width);
				if (appearance.hasRoundedCorners && appearance.cornerRadius > 0)
				{
					g.DrawRoundedRectangle(pen, (float) x, (float) y, (float) width, (float) height,
					                       appearance.cornerRadius, appearance.cornerRadius);
				}
				else
				{
					g.DrawRectangle(pen, (float) x, (float) y, (float) width, (float) height);
				}
			}
		}

		public RectangleDEx getBoundingRectangle()
		{
			if (isBoundingRectangleValid)
				return boundingRectangle;

			// Outer rectangle grown by half the pen width plus one unit, and by the handle radius
			// while handles are shown. Example: rect (10,10,100,50) with pen width 2 gives margin
			// 2 and (8,8,104,54) before handles.
			BoxAppearance appearance = layoutBox.appearance;
			double margin = appearance.edgePen.Width / 2d + 1;
			RectangleDEx rect = getRectangle();

			if (!rect.Valid)
				return RectangleDEx.Undefined;
				
			boundingRectangle.X = rect.X - margin;
			boundingRectangle.Y = rect.Y - margin;
			boundingRectangle.Width = rect.Width + 2 * margin;
			boundingRectangle.Height = rect.Height + 2 * margin;

			// The handle margin is converted from pixels through the current transform, like the
			// sensors in updateRectangles.
			if (ShouldDrawBlobs)
			{
				TransformXY xform = currentTransform;
				double marginX = xform.InverseScaleX(BLOB_RADIUS);
				double marginY = xform.InverseScaleY(BLOB_RADIUS);
				boundingRectangle.X -= marginX;
				boundingRectangle.Y -= marginY;
				boundingRectangle.Width += 2 * marginX;
				boundingRectangle.Height += 2 * marginY;
			}
			return boundingRectangle;
		}

		public void preElementDraw(HybridGraphics g, RectangleD paintRect)
		{
			BoxAppearance appearance = layoutBox.appearance;
			// pre-element get done regardless of elements included.  All we do now is
			// the fill, and it does not make sense to fill the inside unless all the elements
			// are missing.
			bool doFill = true;
            // The interior is filled only when the view element asks for its background cleared;
            // otherwise only the frame outside the element rectangle is filled.
            doFill =viewerContainer.getViewElement().needClearBackground();
			
			fillArea(g, !doFill);
		}

		public void postElementDraw(HybridGraphics g, RectangleD paintRect)
		{
			BoxAppearance appearance = layoutBox.appearance;
			// Called after the elements are drawn, so the outline sits on top of them.
			drawEdge(g);
		}

		public void DrawShadow(HybridGraphics g_, PointD offset, Color color)
		{
			// Paints the shadow at the given paper offset: an opaque box gets a filled shape, a
			// non-opaque box only its outline at half alpha, and a non-opaque box without an edge
			// gets nothing.
			PointDEx topLeft =  getTopLeft();
			PointDEx extent =  getExtent();
			if (!topLeft.Valid || !extent.Valid)
				return;

			// Calculate shadow points in paper coordinates
			double x = topLeft.X + offset.X;
			double y = topLeft.Y + offset.Y;
			double width = extent.X;
			double height = extent.Y;
			// A GDI+ wrapper over the same Graphics; the wrapper and brush are disposed by the
			// using blocks when the method returns.
			using (HybridGraphics g = new HybridGraphics(g_.Graphics, GraphicsType.GdiPlus))
			using (HybridBrush shadowBrush = new HybridSolidBrush(color))
			{
				BoxAppearance appearance = layoutBox.appearance;
				float cornerRadius = appearance.hasRoundedCorners ? appearance.cornerRadius : 0;
				RectangleF shadowRect = new RectangleF((float) x, (float) y, (float) width, (float) height);
				// With an edge, the filled shadow grows by half the pen width so it lines up with
				// the outside of the drawn outline.
				if (appearance.isOpaque)
				{
					if (appearance.hasEdge && appearance.edgePen != null)
					{
						float margin = (float) appearance.edgePen.Width*0.5f;
						shadowRect.Inflate(margin, margin);
					}
					if (cornerRadius > 0)
					{
						g.FillRoundedRectangle(shadowBrush, shadowRect, new SizeF(cornerRadius, cornerRadius));
					}
					else
					{
						g.FillRectangle(shadowBrush, shadowRect);
					}
				}
				else
				{
					// Half the alpha of the given color: a shadow color with alpha 200 is outlined
					// with alpha 100.
					Color translucentColor = Color.FromArgb(color.A/2, color);

					if (appearance.hasEdge && appearance.edgePen != null)
					{
						using (HybridPen shadowBrush2 = new HybridPen(translucentColor, appearance.edgePen.Width))
						{
							if (cornerRadius > 0)
							{
								g.DrawRoundedRectangle(shadowBrush2, shadowRect, new SizeF(cornerRadius, cornerRadius));
							}
							else
							{
								g.DrawRectangle(shadowBrush2, shadowRect);
							}
						}
					}
				}
			}
		}

		public DoubleEx ShadowOffset
		{
			get
			{
				// Reads straight from the appearance; nothing is cached.
				BoxAppearance appearance = layoutBox.appearance;
				return appearance.shadowLength;
			}
		}

		public BooleanEx WantShadow
		{
			get
			{
				BoxAppearance appearance = layoutBox.appearance;
				return appearance.hasShadow;
			}
			set
			{
				// Changing the flag notifies the container; verifyDependencies is what creates a
				// shadow object when one is needed.
				BoxAppearance appearance = layoutBox.appearance;
				appearance.hasShadow = (bool) value;			
				elementContainer.NotifyChange(null);
			}
		}

		/// <summary>
		/// draw a rectangle that's rounded to the appropriate device coordinates.
		/// </summary>
		private void drawRectangleD(IntPtr hDC, RectangleD rect)
		{
			// Transforms both corners to device pixels and rounds them, so edges fall on whole
			// pixels.
			TransformXY xform = currentTransform;
			int x1 = (int) Math.Round(xform.TransformX(rect.Left)), y1 = (int) Math.Round(xform.TransformY(rect.Top));
			int x2 = (int) Math.Round(xform.TransformX(rect.Right)), y2 = (int) Math.Round(xform.TransformY(rect.Bottom));
			// GDI's Rectangle leaves out the right and bottom edges, so one is added to include
			// the transformed corner.
			Gdi.Rectangle(hDC, x1, y1, x2 + 1, y2 + 1);
		}

		protected override void drawBorder(HybridGraphics g, RectangleD paintRect)
		{
			// XOR drawing means the same call both shows and erases the highlight, selection
			// outline and handles.
			RectangleDEx rect = getRectangle();
			if (!rect.Valid)
				return;
			double x = rect.X, y = rect.Y;
			double width = rect.Width, height = rect.Height;
			TransformXY xform = currentTransform;
			double minX = Math.Round(xform.TransformX (x));
			double minY = Math.Round(xform.TransformY(y));
			double maxX = Math.Round(xform.TransformX(x + width));
			double maxY = Math.Round(xform.TransformY(y + height));
			if (ShouldDrawHighlight)
				g.GdiGraphics.DrawRectangle(xorHighlightPen, rect.ToRectangleF(), RasterOp.TargetXorPen);

			// When selected, a dotted XOR outline is drawn, plus the handles when they are to be
			// shown.
			if (ShouldDrawSelection)
			{
				g.GdiGraphics.DrawRectangle(xorDottedPen, rect.ToRectangleF(), RasterOp.TargetXorPen);
				if (ShouldDrawBlobs)
				{
					// Handles are drawn from the sensor rectangles themselves, so what is shown
					// matches what hit-testing finds.
					RectangleTracker.SensorRectangle[] psrs = rectangleTracker.elements();
					GdiBrush blobBrush = getBlobBrush();
					for (int i = 0; i < psrs.Length; i++)
					{
						RectangleTracker.SensorRectangle psr = psrs[i];
						RectangleD r = psr.rectangle;
						g.GdiGraphics.FillRectangle(blobBrush, r.ToRectangleF(), RasterOp.TargetXorBrush);
					}
				}

				if (layoutBox is PaperSpaceLayoutBox)
				{
					PaperSpaceLayoutBox psLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				}
			}
		}

		/// <summary>
		/// Transform rectangleIn, returning rectangleOut (as device coordinates)
		/// </summary>
		private void transformRectangle(RectangleD rectangleIn, out RectangleD rectangleOut)
		{
			// Width and height come from transforming the far edges and subtracting, which holds
			// for any scale and offset of the transform.
			TransformXY xform = currentTransform;
			double x = xform.TransformX(rectangleIn.X), y = xform.TransformY(rectangleIn.Y);
			double width = xform.TransformX(rectangleIn.Right) - x;
			double height = xform.TransformY(rectangleIn.Bottom) - y;
			rectangleOut = new RectangleD(x, y, width, height);
		}

		public override RectangleDEx getZoomRectangle()
		{
			// Zooming targets the outer rectangle, margins included.
			RectangleDEx view = getRectangle();
			return view;
		}

		/// <summary>
		/// Collects the names this box depends on: the contained element's dependencies, the box's
		/// explicit ones and either its anchor (paper space) or its graph (plot space). Example:
		/// element ["a"], explicit ["b"], anchor "c" gives an array holding a, b and c.
		/// </summary>
		public override string[] getDependencies()
		{
			// Has pointer to an anchor box?
			string anchorName = null;
			// An unanchored paper-space box contributes no name of its own.
			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox paperSpaceLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				if (paperSpaceLayoutBox.AnchorName != null)
				{
					anchorName = paperSpaceLayoutBox.AnchorName;
				}
			}
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				anchorName = plotSpaceLayoutBox.plotName.Name;
			}

			// Get element's own dependencies
			ReportEditElement element = elementContainer.getEditElement();
			// Elements that are not Dependant contribute nothing.
			string[] moreDependencies = EmptyStringArray;
			if (element is Dependant)
				moreDependencies = ((Dependant) element).getDependencies();

			// Get dependencies from LayoutBox
			string[] layoutBoxDependencies = layoutBox.ExplicitDependencies;
			// The shared empty array is only replaced, never written to.
			if (layoutBoxDependencies.Length > 0)
			{
				if (moreDependencies.Length == 0)
					moreDependencies = layoutBoxDependencies;
				else
					moreDependencies = ArrayUtilities.AddRange(moreDependencies, layoutBoxDependencies);
			}

			// Without an anchor the merged list is returned, which may be the shared empty array.
			if (anchorName == null)
				return moreDependencies;
			if (moreDependencies.Length == 0)
			{
				string[] strings = new string[1];
				strings[0] = anchorName;
				return strings;
			}
			return ArrayUtilities.Add(moreDependencies, anchorName);
		}

		public override void dependencyWillChange(System.Object info)
		{
			// A plot-space box repaints its old area before the graph changes, since its position
			// is derived from the graph.
			if (layoutBox is PlotSpaceLayoutBox)
			{
				elementContainer.Invalidate(false);
			}

			ReportEditElement elem = elementContainer.getEditElement();
			if (elem is Dependant)
				((Dependant) elem).dependencyWillChange(info);
		}

		public override void dependencyHasChanged(System.Object info)
		{
			// The element is updated first, then the plot-space box is laid out again from the
			// changed graph.
			ReportEditElement elem = elementContainer.getEditElement();

			if (elem is Dependant)
				((Dependant) elem).dependencyHasChanged(info);

			if (layoutBox is PlotSpaceLayoutBox)
			{
				elementContainer.updateMyLayout();
				elementContainer.Invalidate(false);
			}
		}

		public override void anchorMoved(PagedPointEx oldAnchor, bool didReshape)
		{
			// Only anchored paper-space boxes follow their anchor; all others ignore the
			// notification.
			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox paperSpaceLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				if (paperSpaceLayoutBox.AnchorName == null)
					return;
				LayoutObjectViewer viewer = viewerContainer.findLayoutObjectViewer(paperSpaceLayoutBox.AnchorName);
				if (viewer == null)
					return;
				PagedPointEx newRoot = viewer.getAnchorRoot();
				if (!newRoot.Valid)
					return;
				// The box is moved by the change of the anchor's root: moving from (100,200) to
				// (110,190) moves it by (10,-10).
				if (oldAnchor.Valid && newRoot.Valid)
				{
					double deltaX = newRoot.Point.X - oldAnchor.Point.X;
					double deltaY = newRoot.Point.Y - oldAnchor.Point.Y;
					elementContainer.moveObject(deltaX, deltaY);
				}
				// Relayout refreshes the cached position, then the notification is passed on to
				// objects anchored to this one.
				elementContainer.updateMyLayout();
				elementContainer.NotifyAnchorMove(oldAnchor, false);
			}
		}

		/// <summary>
		/// Declare a region to be a clip region if you want the Graphics methods to
		/// be clipped to it.  Since we won't be able to draw anything outside our exterior
		/// boundaries, we intersect.  This doesn't work with transforms.
		/// serveral things are significant here.  One is that this clipping doesn't do
		/// anything to stop drawing into other layout objects or getting in other clip
		/// regions.  The wrong thing happens if element A is inside b is inside c.
		/// The second significant thing is that unless you hack the transform matrix there
		/// is no way to differentiate between device coordinates and page coordinates, so you
		/// need to use relative or be very sure about the transform.  Other stuff will get clipped
		/// because the metafiles are already in device space.
		/// </summary>
		public Region imposeClipRegion(Region currentClipRegion, TransformXY transform)
		{
			// The clip rectangle is cached until updateLayout; an undefined rectangle returns the
			// caller's region unchanged.
			if (!hasClipRectangle)
			{
				RectangleDEx rect = getRectangle();
				if (!rect.Valid)
					return currentClipRegion;
				clipRectangle = new RectangleF((float) rect.Left, (float) rect.Top, (float) rect.Width, (float) rect.Height);
				hasClipRectangle = true;
			}
			// Works on a clone, so the caller's region is left as it was.
			Region newRegion = currentClipRegion.Clone();
			newRegion.Intersect(clipRectangle); // shrink to the intersection
			return newRegion;
		}

		public void trim(HybridGraphics g, DataObject data)
		{
			ReportViewElement viewElement;
			// Without a viewer container a view element is created from the model and the given
			// data.
			if (viewerContainer != null)
			{
				viewElement = viewerContainer.getViewElement();
			}
			else
			{
				viewElement = LayoutObjectInfo.createViewElement(layoutBox, data);
			}
			if (!(viewElement is Trimmable))
				return;
			Trimmable trimmable = (Trimmable) viewElement;
			// The trimmed extent is the size the element needs; an undefined extent leaves the box
			// alone.
			PointDEx extent = trimmable.getTrimmedExtent(g);
			if (!extent.Valid) return;
			PointD newExtent = (PointD) extent; // becomes a copy, so we can modify it
			// Each axis is raised to at least 1 mm: a trimmed extent of (30, 0.2 mm) becomes (30,
			// 1 mm).
			if (newExtent.X < MINIMUM_EXTENT)
				newExtent.X = MINIMUM_EXTENT;
			if (newExtent.Y < MINIMUM_EXTENT)
				newExtent.Y = MINIMUM_EXTENT;
			// the rectangle we were handed is the element rectangle, but we need to work in the
			// transform rectangle - so add in the element margins
			double elementMargin = getElementMargin();
			// The element margin is added back on both sides, since SetExtent works on the outer
			// rectangle.
			double newWidth = newExtent.X + 2 * elementMargin;
			double newHeight = newExtent.Y + 2 * elementMargin;
			SetExtent(newWidth, newHeight);
		}

		/// <summary>
		/// Places one docked control in device pixels next to the box: right and bottom docks take
		/// a strip one scrollbar thick just outside that edge, and a left dock keeps the control's
		/// size and centers it vertically outside the left edge.
		/// </summary>
		private void positionDockedControl(Control control, DockStyle dock)
		{
			TransformXY xform = elementContainer.getTransform();
			RectangleDEx one = getRectangle();
			if( !one.Valid)
				return;
			int xLeft = DoubleUtilities.Round(xform.TransformX(one.X));
			int yTop = DoubleUtilities.Round(xform.TransformY(one.Y));
			int width = DoubleUtilities.Round(xform.TransformX(one.Right) - xLeft);
			int height = DoubleUtilities.Round(xform.TransformY(one.Bottom) - yTop);

			// Dock styles other than Right, Bottom and Left leave the control untouched.
			switch (dock)
			{
				case DockStyle.Right:
				{
					// The docked size is recorded so getZoomMargins can leave room for it.
					int scrollBar = SystemInformation.VerticalScrollBarWidth;
					control.SetBounds(xLeft + width, yTop, scrollBar, height);
					rightDockedWidth = scrollBar;
					break;
				}
				case DockStyle.Bottom:
				{
					int scrollBar = SystemInformation.HorizontalScrollBarHeight;
					control.SetBounds(xLeft, yTop + height, width, scrollBar);
					bottomDockedHeight = scrollBar;
					break;
				}
				case DockStyle.Left:
				{
					// Example for a left dock: yTop 100, height 60 and control height 20 give a
					// control top of 120.
					int controlWidth = control.Width;
					int controlHeight = control.Height;
					int middleY = yTop + height/2;
					int controlTopY = middleY - controlHeight/2;
					control.SetBounds(xLeft - controlWidth, controlTopY, controlWidth, controlHeight);
					break;
				}
			}
		}

		private void PositionDockedControl(Control control, RectangleCalculator rectangleCalculator)
		{
			// The calculator supplies device coordinates directly from the container's transform.
			TransformXY transform = elementContainer.getTransform();
			RectangleEx rect = rectangleCalculator(transform);
			if (!rect.Valid)
				return;
			control.SetBounds(rect.Left, rect.Top, rect.Width, rect.Height);
		}

		private void positionDockedControls()
		{
			// Reset first, so a control that has been undocked no longer widens the zoom margins.
			bottomDockedHeight = 0;
			rightDockedWidth = 0;
			for (int i = 0; i < dockedControls.Count; i++)
			{
				DockedControl dockedControl = (DockedControl) dockedControls[i];
				if (dockedControl.RectangleCalculator != null)
				{
					PositionDockedControl(dockedControl.control, dockedControl.RectangleCalculator);
				}
				else
				{
					positionDockedControl(dockedControl.control, dockedControl.dock);
				}
			}
		}

		public override Margins getZoomMargins()
		{
			// Right and bottom margins are at least the system scrollbar sizes, and larger when a
			// docked control is; the same Margins instance is returned on every call.
			zoomMargins.left = 0;
			zoomMargins.top = 0;
			zoomMargins.right = SystemInformation.VerticalScrollBarWidth;
			if (rightDockedWidth > zoomMargins.right)
				zoomMargins.right = rightDockedWidth;
			zoomMargins.bottom = SystemInformation.HorizontalScrollBarHeight;
			if (bottomDockedHeight > zoomMargins.bottom)
				zoomMargins.bottom = bottomDockedHeight;
			return zoomMargins;
		}

		public override void Dock(Control control, DockStyle dock)
		{
			// Border hidden while the control is placed and restored to its earlier visibility
			// afterwards.
			bool old = setBorderVisible(false);
			DockedControl dockedControl = new DockedControl(this, control, dock);
			dockedControls.Add(dockedControl);
			// The handlers are the entry's own methods, so Undock can remove exactly these.
			control.MouseLeave += dockedControl.Control_MouseLeave;
			control.MouseEnter += dockedControl.Control_MouseEnter;
			positionDockedControls();
			setBorderVisible(old);
		}

		public override void Dock(Control control, RectangleCalculator rectangleCalculator)
		{
			// Same steps as the dock-side overload, with placement left to the calculator.
			bool old = setBorderVisible(false);
			DockedControl dockedControl = new DockedControl(this, control, rectangleCalculator);
			dockedControls.Add(dockedControl);
			control.MouseLeave += dockedControl.Control_MouseLeave;
			control.MouseEnter += dockedControl.Control_MouseEnter;
			positionDockedControls();
			setBorderVisible(old);
		}

		public override void Undock(Control control)
		{
			bool old = setBorderVisible(false);
			// Walks backwards so RemoveAt does not skip the entry after a removed one; every entry
			// for the control is removed and unhooked.
			for (int i = dockedControls.Count; --i >= 0;)
			{
				DockedControl dockedControl = (DockedControl) dockedControls[i];
				if (dockedControl.control == control)
				{
					dockedControls.RemoveAt(i);
					control.MouseLeave -= dockedControl.Control_MouseLeave;
					control.MouseEnter -= dockedControl.Control_MouseEnter;
				}
			}
			positionDockedControls();
			setBorderVisible(old);
		}

		public override bool Contains(double x, double y, bool grabbablesOnly)
		{
			// A point counts if it lies inside the outer rectangle (left and top edges included,
			// right and bottom excluded) or in a handle sensor while the box is grabbable.
			RectangleDEx rect = getRectangle();
			if (!rect.Valid)
				return false;
			double xStart = rect.X, yStart = rect.Y;
			double width = rect.Width, height = rect.Height;
			// grabbablesOnly skips the interior test, so only handle hits count.
			if (!grabbablesOnly && x >= xStart && x < xStart + width && y >= yStart && y < yStart + height)
				return true;
			// Handles reach past the outline, so a point just outside the box can still hit one.
			if (IsGrabbable)
			{
				RectangleTracker.SensorRectangle found = rectangleTracker.findFirstRectangle(x, y);
				if (found != null)
					return true;
			}
			return false;
		}

		public override bool intersects(RectangleD rect, bool contains)
		{
			// With contains set, the whole box must lie inside rect; otherwise any overlap counts.
			RectangleDEx bounds = getRectangle();
			if (!bounds.Valid)
				return false;
			if (contains)
				return rect.Contains((RectangleD) bounds);
			return rect.IntersectsWith((RectangleD) bounds);
		}

		/// <summary>
		/// if layout box is a paper space box and is grabbable, update the anchor as one of
		/// the anchors of our elementContainer.
		/// </summary>
		protected override void updateAnchor()
		{
			// if there's one already, delete it.
			if (addedAnchor != null)
			{
				// The previous registration is disposed before a new one is made, so repeated
				// calls hold only one.
				addedAnchor.Dispose();
				addedAnchor = null;
			}

			// Only grabbable paper-space boxes with an anchor register the anchor with the
			// container.
			if (IsGrabbable && layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox paperSpaceLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				if (paperSpaceLayoutBox.AnchorName != null)
				{
					addedAnchor = elementContainer.addAnchor(paperSpaceLayoutBox.AnchorName);
				}
			}
		}

		/// <summary>
		/// In our case, grab doesn't do much.  We need to know if the grab point
		/// is in one of our corners and, off course, erase ourselves grabbed.
		/// x and y are relative to our element tray.
		/// </summary>
		public override void grab(double x, double y)
		{
			// Starts a gesture: a hit on a handle selects a resize, otherwise the gesture is a
			// move; the current rectangle is copied into the dragged fields that drag accumulates
			// into.
			PointDEx topLeft =  getTopLeft();
			PointDEx extent =  getExtent();
			if (!topLeft.Valid || !extent.Valid)
				return;
			bool old = setBorderVisible(false);
			// see if it's in a corner.
			RectangleTracker.SensorRectangle grabbedCorner = null;
			// Handle hits are only possible while the box is grabbable.
			if (IsGrabbable)
			{
				grabbedCorner = rectangleTracker.findFirstRectangle(x, y);
			}
			if (grabbedCorner != null)
				currentGrabbedGrabbable = (Grabbable) grabbedCorner.associatedObject;
			// save up the rectangle
			draggedTopLeft = (PointD) topLeft;
			// Copies of the current values, so the drag can change them without touching the
			// caches.
			draggedExtent = (PointD) extent;
			hasDraggedRectangle = true;
			isGrabbed = true;
			// In borders-only drag mode the element is hidden until release.
			if (elementContainer.shouldDragBordersOnly())
				elementContainer.hideElement(true);

			updateAnchor();
			setBorderVisible(old);
		}

		private void setDisplayedSnappable(Snappable snappable, bool isHorizontal)
		{
			// Shows at most one snap marker per axis, replacing the previous one; the same
			// snappable again changes nothing.
			ReportEditor editor = elementContainer.getReportEditor();
			AxisSnapInfo snapInfo = isHorizontal ? horizontalSnapInfo : verticalSnapInfo;
			// Identity comparison, so asking for the marker already shown adds no marker.
			if (snapInfo.displayedSnappable == snappable)
				return; // no change.
			// hide the existing one
			if (snapInfo.displayedSnappable != null)
			{
				snapInfo.displayedSnappable = null;
				if (snapInfo.marker != null)
				{
					snapInfo.marker.Dispose();
					snapInfo.marker = null;
				}
			}
			// display the new one
			if (snappable != null)
			{
				// A horizontal snap concerns an x position and is shown as a vertical line at the
				// snappable's origin.
				snapInfo.displayedSnappable = snappable;
				double origin = snappable.getOrigin();
				if (isHorizontal)
					snapInfo.marker = new ReportEditor.VLineMarker(editor, origin, snapLineColor);
				else
					snapInfo.marker = new ReportEditor.HLineMarker(editor, origin, snapLineColor);
				editor.addMarker(snapInfo.marker);
			}
		}

		private bool isBetter(RatedSnappable originalSnappable, RatedSnappable cmpSnappable)
		{
			// A missing candidate never wins; any candidate beats none; otherwise only a strictly
			// shorter distance wins, so ties keep the earlier one.
			if (cmpSnappable == null)
				return false;
			if (originalSnappable == null)
				return true;
			return cmpSnappable.getDistance() < originalSnappable.getDistance();
		}

		private int clamp(int value, int min, int max)
		{
			if (value < min)
				return min;
			if (value > max)
				return max;
			return value;
		}

		/// <summary>
		/// snap the edge coordinate along one axis.
		/// </summary>
		private double snapSingle(double coord, double minCoord, double maxCoord, bool snap, bool snapToGrid, bool isHorizontal)
		{
			// Snaps one edge coordinate: to the editor's nearest snappable if its origin lies
			// within [minCoord, maxCoord], else to the grid, and the result is then clamped to
			// that range. Example: coordinate 48 with a snappable at 50 and max 45 rejects the
			// snappable, grid-snaps 48, then clamps to at most 45.
			ReportEditor editor = elementContainer.getReportEditor();
			RatedSnappable snappable;
			// set the displayed snappable to the new one
			if (snap)
			{
				// A snappable outside the allowed range is rejected so the edge cannot pass the
				// opposite edge minus the minimum extent.
				snappable = editor.findSnappable(coord, isHorizontal);
				if (snappable != null)
				{
					// check to be sure it doesn't result in a position violation
					double origin = snappable.getSnappable().getOrigin();
					if (origin >= minCoord && origin <= maxCoord)
					{
						Snappable found = snappable.getSnappable();
						setDisplayedSnappable(found, isHorizontal);
						return origin;
					}
				}
				setDisplayedSnappable(null, isHorizontal);
			}
			// snap to the grid, or just return it.
			double result = coord;
			// With snapping off, no marker changes and no grid snap happen; only the clamp
			// applies.
			if (snap)
			{
				if (snapToGrid)
				{
					ReportManipulator manipulator = elementContainer.getReportManipulator();
					result = manipulator.snapToGrid(coord, isHorizontal);
				}
			}
			// The int.MinValue and int.MaxValue bounds from drag make one side of the clamp
			// effectively open.
			result = DoubleUtilities.clamp(result, minCoord, maxCoord);
			return result;
		}

		/// <summary>
		/// Do the snapping logic.
		/// Given our draggedRectangle, find out the distance of each corner from all
		/// the snappable regions, and snap to the closest one.
		/// </summary>
		private double snapHorizontally()
		{
			// find the one that's closes to our horizontal corners
			RatedSnappable nearest = null;
			int mode = -1; // 0 - 2, 0 if matches left hand, 1 of matches 1/2 center, 2 if matches right hand
			// Tries left edge, center and right edge of the dragged rectangle against the report's
			// snappables and keeps the closest; ties go to the earlier candidate. Returns the new
			// left edge.
			ReportManipulator manipulator = elementContainer.getReportManipulator();
			// try the left hand start
			RatedSnappable snappable = manipulator.findSnappable(draggedTopLeft.X, true);
			// isBetter with a null nearest accepts any found snappable.
			if (isBetter(nearest, snappable))
			{
				nearest = snappable;
				mode = 0;
			}

			// try center
			snappable = manipulator.findSnappable(draggedTopLeft.X + draggedExtent.X / 2, true);
			if (isBetter(nearest, snappable))
			{
				nearest = snappable;
				mode = 1;
			}
			// try right
			snappable = manipulator.findSnappable(draggedTopLeft.X + draggedExtent.X, true);
			if (isBetter(nearest, snappable))
			{
				nearest = snappable;
				mode = 2;
			}

			// snap to the mode
			double result = draggedTopLeft.X;
			// Example: dragged left 10 and width 40 with a snappable at 52 nearest the right edge
			// (50) gives mode 2 and a new left of 52 - 40 = 12.
			if (mode >= 0)
			{
				Snappable selectedSnappable = nearest.getSnappable();
				setDisplayedSnappable(selectedSnappable, true);
				// Each mode converts the snapped edge back into a left coordinate by subtracting
				// the part of the width to its left.
				switch (mode)
				{
					case 0:
						result = selectedSnappable.getOrigin();
						break;
					case 1:
						result = selectedSnappable.getOrigin() - draggedExtent.X / 2;
						break;
					case 2:
						result = selectedSnappable.getOrigin() - draggedExtent.X;
						break;
				}
			}
			else
			{
				// remove all draggable snappables
				setDisplayedSnappable(null, true);
				// snap to the grid
				result = manipulator.snapToGrid(result, true);
			}
			return result;
		}

		private double snapVertically()
		{
			// find the one that's closest to our vertical corners
			RatedSnappable nearest = null;
			int mode = -1; // 0 - 2, 0 if matches top hand, 1 of matches 1/2 center, 2 if matches bottom hand
			// Mirror of snapHorizontally for the top, center and bottom, returning the new top.
			ReportManipulator manipulator = elementContainer.getReportManipulator();
			// try the top hand start
			RatedSnappable snappable = manipulator.findSnappable(draggedTopLeft.Y, false);
			if (isBetter(nearest, snappable))
			{
				nearest = snappable;
				mode = 0;
			}

			// try center
			snappable = manipulator.findSnappable(draggedTopLeft.Y + draggedExtent.Y / 2, false);
			if (isBetter(nearest, snappable))
			{
				nearest = snappable;
				mode = 1;
			}
			// try bottom
			snappable = manipulator.findSnappable(draggedTopLeft.Y + draggedExtent.Y, false);
			if (isBetter(nearest, snappable))
			{
				nearest = snappable;
				mode = 2;
			}

			// snap to the mode
			double result = draggedTopLeft.Y;
			// Without a snappable the marker is removed and the top is snapped to the grid
			// instead.
			if (mode >= 0)
			{
				Snappable selectedSnappable = nearest.getSnappable();
				setDisplayedSnappable(selectedSnappable, false);
				switch (mode)
				{
					case 0:
						result = selectedSnappable.getOrigin();
						break;
					case 1:
						result = selectedSnappable.getOrigin() - draggedExtent.Y / 2;
						break;
					case 2:
						result = selectedSnappable.getOrigin() - draggedExtent.Y;
						break;
				}
			}
			else
			{
				// snap to the grid
				setDisplayedSnappable(null, false);
				result = manipulator.snapToGrid(result, false);
			}

			return result;
		}

		/// <summary>
		/// We let go
		/// </summary>
		public override void release()
		{
			// Ends the gesture: clears the grabbed handle, drag state and both snap markers, then
			// marks the undo record finished.
			bool old = setBorderVisible(false);
			currentGrabbedGrabbable = null;
			isGrabbed = false;
			hasDraggedRectangle = false;
			setDisplayedSnappable(null, false);
			setDisplayedSnappable(null, true);

			// After this, the next reshape pushes its own undo record instead of merging with this
			// gesture's.
			finishUndoRectangle();

			updateAnchor();
			// Shows the element again if grab hid it.
			if (elementContainer.shouldDragBordersOnly())
				elementContainer.hideElement(false);
			setBorderVisible(old);
		}

		private void invalidateForDrag()
		{
			// turn off the snap markers
			if (horizontalSnapInfo.marker != null)
				horizontalSnapInfo.marker.setVisible(false);
			if (verticalSnapInfo.marker != null)
				verticalSnapInfo.marker.setVisible(false);
			elementContainer.Invalidate(false);
		}

		/// <summary>
		/// Repaints the old area and announces a pending change before an edge moves; setters call
		/// it only when the edge really changes and wasReshapen is false.
		/// </summary>
		private void initiateReshape()
		{
			// In borders-only mode the borders stay hidden until drag shows them again.
			if (elementContainer.shouldDragBordersOnly())
				elementContainer.hideBorders(true);
			elementContainer.Invalidate(false);
			elementContainer.NotifyPendingChange(null);
		}

		/// <summary>
		/// Edge getters derive from the cached top-left and extent and are undefined when either
		/// is.
		/// </summary>
		private DoubleEx GetLogicalLeft()
		{
			PointDEx oldTopLeft = getTopLeft();
			if (!oldTopLeft.Valid)
				return DoubleEx.Undefined;
			return oldTopLeft.X;
		}

		/// <summary>
		/// Right edge is left plus width.
		/// </summary>
		private DoubleEx GetLogicalRight()
		{
			PointDEx oldTopLeft = getTopLeft();
			PointDEx oldExtent = getExtent();
			if (!oldTopLeft.Valid || !oldExtent.Valid)
				return DoubleEx.Undefined;
			return oldTopLeft.X + oldExtent.X;
		}

		private DoubleEx GetLogicalTop()
		{
			PointDEx oldTopLeft = getTopLeft();
			if (!oldTopLeft.Valid)
				return DoubleEx.Undefined;
			return oldTopLeft.Y;
		}

		private DoubleEx GetLogicalBottom()
		{
			PointDEx oldTopLeft = getTopLeft();
			PointDEx oldExtent = getExtent();
			if (!oldTopLeft.Valid || !oldExtent.Valid)
				return DoubleEx.Undefined;
			return oldTopLeft.Y + oldExtent.Y;
		}

		/// <summary>
		/// Moves the left edge while keeping the right edge fixed, writing the model for either box
		/// kind; returns whether the edge changed. Example for paper space: anchor offset 100, left
		/// 110, right 150, new coord 120 gives stored topLeft.X 20 and extent 30.
		/// </summary>
		private bool SetLogicalLeft(double coord, bool wasReshapen)
		{
			bool needShow = false;
			DoubleEx oldXLogRight = GetLogicalRight();
			DoubleEx oldXLogLeft = GetLogicalLeft();
			if (!oldXLogLeft.Valid || !oldXLogRight.Valid)
				return false;
			// Both edges are read before the model changes, since writing the model would change
			// them.
			double oldLogLeft = oldXLogLeft.Value, oldLogRight = oldXLogRight.Value;

			// Compares the undefined-capable value with the plain coordinate; only a real change
			// triggers initiateReshape.
			if (oldXLogLeft != coord)
			{
				needShow = true;
				if (!wasReshapen)
					initiateReshape();
			}

			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox realLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				PointDEx offset = GetAnchorOffset();
				// The stored top-left is relative to the anchor, so the offset is subtracted.
				realLayoutBox.topLeft.X = coord - offset.X;
				realLayoutBox.currentExtent.X = oldLogRight - coord;
			}
			// A plot-space box stores its middle in plot units, so the new middle is the midpoint
			// of the new left and the old right, converted.
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string axisId = plotSpaceLayoutBox.idXAxis;
				ReportViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name);
				GraphViewElement graphViewElement = (GraphViewElement)viewElement;

				// Example: coord 120 and right 150 give a paper middle of 135; if it converts to 3
				// and the right edge to 4, the plot width becomes 2·(4 - 3) = 2.
				double middleX = (oldLogRight + coord)*0.5;
				double? result = graphViewElement.CalculatePaperXCoordToPlotCoord(middleX, axisId, true).ToNullable();
				if (result == null)
					return needShow;
				// The plot extent is twice the plot distance from middle to the fixed right edge,
				// so the right edge stays put in plot terms.
				if (plotSpaceLayoutBox.hasPlotSpaceExtent)
				{
					double? result2 = graphViewElement.CalculatePaperXCoordToPlotCoord(oldLogRight, axisId, false).ToNullable();
					plotSpaceLayoutBox.plotSpaceExtent = new Point2d(2*(result2.Value - result.Value),
					                                                 plotSpaceLayoutBox.plotSpaceExtent.y);
				}
				else
				{
					// Without a plot extent the width stays in paper units: right minus new left.
					plotSpaceLayoutBox.logicalExtent = new PointD((double) (oldLogRight - coord),
					                                              plotSpaceLayoutBox.logicalExtent.Y);
				}

				plotSpaceLayoutBox.middle = new Point2d(result.Value, plotSpaceLayoutBox.middle.y);
			}

			// Only the outer caches are cleared here; the element rectangle and page index wait
			// for updateLayout.
			hasCachedTopLeft = false;
			hasCachedExtent = false;
			hasCachedRectangle = false;

			return needShow;
		}

		/// <summary>
		/// Moves the top edge while keeping the bottom fixed, the vertical twin of SetLogicalLeft.
		/// </summary>
		private bool SetLogicalTop(double coord, bool wasReshapen)
		{
			bool needShow = false;
			DoubleEx oldXLogTop = GetLogicalTop();
			DoubleEx oldXLogBottom = GetLogicalBottom();
			if (!oldXLogTop.Valid || !oldXLogBottom.Valid)
				return false;

			// Only a real change of the top triggers initiateReshape.
			if (oldXLogTop != coord)
			{
				needShow = true;
				if (!wasReshapen)
					initiateReshape();
			}

			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox realLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				PointDEx offset = GetAnchorOffset();
				realLayoutBox.topLeft.Y = coord - offset.Y;
				// Height is measured from the new top to the unchanged bottom.
				realLayoutBox.currentExtent.Y = oldXLogBottom.Value - coord;
			}
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string axisId = plotSpaceLayoutBox.idYAxis;
				ReportViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name);
				GraphViewElement graphViewElement = (GraphViewElement) viewElement;

				// The new plot middle is the midpoint of the new top and the old bottom, converted
				// through the y axis.
				double middleY = (oldXLogBottom.Value + coord)*0.5;
				double? result = graphViewElement.CalculatePaperYCoordToPlotCoord(middleY, axisId, true).ToNullable();
				if (result == null)
					return needShow;
				if (plotSpaceLayoutBox.hasPlotSpaceExtent)
				{
					double? result2 = graphViewElement.CalculatePaperYCoordToPlotCoord(oldXLogBottom.Value, axisId, false).ToNullable();
					plotSpaceLayoutBox.plotSpaceExtent = new Point2d(plotSpaceLayoutBox.plotSpaceExtent.x,
					                                                 2*(result2.Value - result.Value));
				}
				else
				{
					plotSpaceLayoutBox.logicalExtent = new PointD(plotSpaceLayoutBox.logicalExtent.X,
					                                              (double) (oldXLogBottom.Value - coord));
				}

				plotSpaceLayoutBox.middle = new Point2d(plotSpaceLayoutBox.middle.x, result.Value);
			}

			hasCachedTopLeft = false;
			hasCachedExtent = false;
			hasCachedRectangle = false;

			return needShow;
		}

		/// <summary>
		/// Moves the right edge while keeping the left fixed; for paper space only the width
		/// changes since the stored top-left is untouched.
		/// </summary>
		private bool SetLogicalRight(double coord, bool wasReshapen)
		{
			bool needShow = false;
			DoubleEx oldXLogRight = GetLogicalRight();
			DoubleEx oldXLogLeft = GetLogicalLeft();

			if (!oldXLogLeft.Valid || !oldXLogRight.Valid)
				return false;

			if (oldXLogRight != coord)
			{
				needShow = true;
				if (!wasReshapen)
					initiateReshape();
			}

			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox realLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				// Example: left 110 and new right 160 give a width of 50.
				realLayoutBox.currentExtent.X = coord - oldXLogLeft.Value;
			}
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string axisId = plotSpaceLayoutBox.idXAxis;
				ReportViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name);
				GraphViewElement graphViewElement = (GraphViewElement) viewElement;

				// For plot space the middle shifts to the midpoint of the fixed left and the new
				// right.
				double middleX = (oldXLogLeft.Value + coord)*0.5;
				double? result = graphViewElement.CalculatePaperXCoordToPlotCoord(middleX, axisId, true).ToNullable();
				if (result == null)
					return needShow;
				if (plotSpaceLayoutBox.hasPlotSpaceExtent)
				{
					double? result2 = graphViewElement.CalculatePaperXCoordToPlotCoord(oldXLogLeft.Value, axisId, false).ToNullable();
					// Plot width is twice the plot distance from the fixed left edge to the new
					// middle.
					plotSpaceLayoutBox.plotSpaceExtent = new Point2d(2*(result.Value - result2.Value),
					                                                 plotSpaceLayoutBox.plotSpaceExtent.y);
				}
				else
				{
					plotSpaceLayoutBox.logicalExtent = new PointD((double) (coord - oldXLogLeft.Value),
					                                              plotSpaceLayoutBox.logicalExtent.Y);
				}
				plotSpaceLayoutBox.middle = new Point2d(result.Value, plotSpaceLayoutBox.middle.y);
			}

			hasCachedTopLeft = false;
			hasCachedExtent = false;
			hasCachedRectangle = false;

			return needShow;
		}

		/// <summary>
		/// Moves the bottom edge while keeping the top fixed, the vertical twin of SetLogicalRight.
		/// </summary>
		private bool SetLogicalBottom(double coord, bool wasReshapen)
		{
			bool needShow = false;
			DoubleEx oldXLogTop = GetLogicalTop();
			DoubleEx oldXLogBottom = GetLogicalBottom();

			if (!oldXLogTop.Valid || !oldXLogBottom.Valid)
				return false;

			if (oldXLogBottom != coord)
			{
				needShow = true;
				if (!wasReshapen)
					initiateReshape();
			}

			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox realLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				// Height is new bottom minus the unchanged top.
				realLayoutBox.currentExtent.Y = coord - oldXLogTop.Value;
			}
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string axisId = plotSpaceLayoutBox.idYAxis;
				ReportViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name);
				GraphViewElement graphViewElement = (GraphViewElement) viewElement;

				double middleY = (oldXLogTop.Value + coord)*0.5;
				double? result = graphViewElement.CalculatePaperYCoordToPlotCoord(middleY, axisId, true).ToNullable();
				if (result == null)
					return needShow;
				if (plotSpaceLayoutBox.hasPlotSpaceExtent)
				{
					double? result2 = graphViewElement.CalculatePaperYCoordToPlotCoord(oldXLogTop.Value, axisId, false).ToNullable();
					plotSpaceLayoutBox.plotSpaceExtent = new Point2d(plotSpaceLayoutBox.plotSpaceExtent.x,
					                                                 2*(result.Value - result2.Value));
				}
				else
				{
					plotSpaceLayoutBox.logicalExtent = new PointD((double) (plotSpaceLayoutBox.logicalExtent.X),
					                                              (double) (coord - oldXLogTop.Value));
				}

				plotSpaceLayoutBox.middle = new Point2d(plotSpaceLayoutBox.middle.x, result.Value);
			}


			hasCachedTopLeft = false;
			hasCachedExtent = false;
			hasCachedRectangle = false;

			return needShow;
		}

		/// <summary>
		/// Paper-space positions are always accepted; a plot-space position is accepted when its
		/// center converts to plot coordinates; any other kind is rejected. Only the center is
		/// checked.
		/// </summary>
		private bool IsValidLogicalHorzPos(double xLogLeft, double xLogRight)
		{
			if (layoutBox is PaperSpaceLayoutBox)
				return true;
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string axisId = plotSpaceLayoutBox.idXAxis;
				ReportViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name);
				GraphViewElement graphViewElement = (GraphViewElement) viewElement;

				// The flag passed to the conversion matches the one getTopLeft uses for the
				// middle.
				double middleX = (xLogLeft + xLogRight)*0.5;
				double? result = graphViewElement.CalculatePaperXCoordToPlotCoord(middleX, axisId, true).ToNullable();
				return result != null;
			}
			return false;
		}

		/// <summary>
		/// Vertical twin of IsValidLogicalHorzPos, checking the center through the y axis.
		/// </summary>
		private bool IsValidLogicalVertPos(double xLogTop, double xLogBottom)
		{
			if (layoutBox is PaperSpaceLayoutBox)
				return true;
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string axisId = plotSpaceLayoutBox.idYAxis;
				ReportViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name);
				GraphViewElement graphViewElement = (GraphViewElement) viewElement;

				double middleY = (xLogTop + xLogBottom)*0.5;
				double? result = graphViewElement.CalculatePaperYCoordToPlotCoord(middleY, axisId, true).ToNullable();
				return result != null;
			}
			return false;
		}

		/// <summary>
		/// Shifts both edges so the center lands on the graph's clamped x coordinate while the
		/// width stays the same; valid positions and paper-space boxes are left untouched.
		/// </summary>
		private void ClampTranslateHorzPos(ref double xLogLeft, ref double xLogRight)
		{
			// Already valid positions return unchanged.
			if (IsValidLogicalHorzPos(xLogLeft, xLogRight))
				return;
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string axisId = plotSpaceLayoutBox.idXAxis;
				ReportViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name);
				GraphViewElement graphViewElement = (GraphViewElement) viewElement;

				double middleX = (xLogLeft + xLogRight)*0.5;
				double? result = graphViewElement.GetClampedPaperXCoord(middleX, axisId);
				if (result == null)
					return;
				// Example: left 90 and right 110 with a clamped center of 80 give 70 and 90.
				double xLogWide2 = (xLogRight - xLogLeft)/2.0;
				xLogLeft = result.Value - xLogWide2;
				xLogRight = result.Value + xLogWide2;
			}
		}

		/// <summary>
		/// Vertical twin of ClampTranslateHorzPos.
		/// </summary>
		private void ClampTranslateVertPos(ref double yLogTop, ref double yLogBottom)
		{
			if (IsValidLogicalVertPos(yLogTop, yLogBottom))
				return;
			if (layoutBox is PlotSpaceLayoutBox)
			{
				PlotSpaceLayoutBox plotSpaceLayoutBox = (PlotSpaceLayoutBox) layoutBox;
				string axisId = plotSpaceLayoutBox.idYAxis;
				ReportViewElement viewElement = viewerContainer.findElementViewer(plotSpaceLayoutBox.plotName.Name);
				GraphViewElement graphViewElement = (GraphViewElement) viewElement;

				double middleY = (yLogTop + yLogBottom)*0.5;
				double? result = graphViewElement.GetClampedPaperYCoord(middleY, axisId);
				if (result == null)
					return;
				double yLogWide2 = (yLogBottom - yLogTop)/2.0;
				yLogTop = result.Value - yLogWide2;
				yLogBottom = result.Value + yLogWide2;
			}
		}

		/// <summary>
		/// Our drag function. Our grabbable, if non-null, is the corner we're dragging on.
		/// </summary>
		public override void drag(double dx, double dy, Keys modifiers)
		{
			// needMoveShow covers changes that move the anchor root (left, top or a move);
			// needReshapeShow covers size changes and is passed to the setters.
			bool needShow = false;
			bool needMoveShow = false;
			bool needReshapeShow = false;
			// Root before the change, handed to NotifyAnchorMove at the end so anchored objects
			// move by the difference.
			PagedPointEx oldAnchorRoot = new PagedPointEx(getAnchorRoot());

			// Holding Alt turns snapping off for this step and removes any shown markers.
			bool doSnap = (modifiers & (Keys.Alt)) == 0;
			if (!doSnap)
			{
				setDisplayedSnappable(null, false);
				setDisplayedSnappable(null, true);
			}
			// Called on every step, but while the gesture's record is unfinished it adds nothing.
			pushUndoRectangle();

			// A handle is grabbed, so this is a resize handled per axis; a middle handle leaves
			// that axis unchanged.
			if (currentGrabbedGrabbable != null)
			{
				bool needReshape = false;
				// Column 0 moves the left edge, 2 the right edge, 1 neither.
				int x = currentGrabbedGrabbable.xPosition;
				switch (x)
				{
					case 0:
					{
						dx = Math.Min(dx, draggedExtent.X - MINIMUM_EXTENT); // make sure we don't pass ourselves.
						draggedTopLeft.X += dx;
						draggedExtent.X -= dx;
						// The left edge may snap anywhere up to one minimum extent before the
						// right edge.
						double newLeft = snapSingle(draggedTopLeft.X, int.MinValue,
						                            draggedTopLeft.X + draggedExtent.X - MINIMUM_EXTENT, doSnap, true, true);
						// needReshapeShow is still false here, so the setter calls initiateReshape
						// when the edge moves.
						bool needShow2 = SetLogicalLeft(newLeft, needReshapeShow);
						needReshape |= needShow2;
						needMoveShow |= needShow2;
						break;
					}
					// Middle column handles only resize vertically.
					case 1:
						break;
					case 2:
					{
						// Example: with a dragged width of 40, a dx of -45 is raised to
						// MINIMUM_EXTENT - 40, leaving a width of one minimum extent.
						dx = Math.Max(dx, MINIMUM_EXTENT - draggedExtent.X); 	// make sure we don't pass ourselves.
						draggedExtent.X += dx;
						// The right edge may snap no closer than one minimum extent after the left
						// edge.
						double newRight = snapSingle(draggedTopLeft.X + draggedExtent.X, draggedTopLeft.X + MINIMUM_EXTENT,
						                             int.MaxValue, doSnap, true, true);
						bool needShow2 = SetLogicalRight(newRight, needReshapeShow);
						needReshape |= needShow2;
						break;
					}
				}

				// A manual horizontal resize clears the trimmable element's horizontal auto-trim.
				if (needReshape && viewerContainer != null)
				{
					ReportViewElement viewElement = viewerContainer.getViewElement();
					if (viewElement is Trimmable)
					{
						((Trimmable) viewElement).ClearHorizontalAutoTrim();
					}
				}

				bool needReshape2 = false;
				// Row 0 moves the top edge, 2 the bottom edge, 1 neither.
				switch (currentGrabbedGrabbable.yPosition)
				{
					case 0:
					{
						// The limit for the top handle is taken from the box's current extent, not
						// the dragged one.
						PointDEx oldExtend = getExtent();
						double oldExtendY = oldExtend.Y;
						dy = Math.Min(dy, oldExtendY - MINIMUM_EXTENT); // make sure we don't pass ourselves.
						draggedTopLeft.Y += dy;
						draggedExtent.Y -= dy;
						double newTop = snapSingle(draggedTopLeft.Y, int.MinValue,
						                           draggedTopLeft.Y + draggedExtent.Y - MINIMUM_EXTENT, doSnap, true, false);
						bool needShow2 = SetLogicalTop(newTop, needReshapeShow);
						needReshape2 |= needShow2;
						needMoveShow |= needShow2;
						break;
					}
					case 1:
						break;
					case 2:
					{
						// The bottom handle's limit likewise comes from the current extent.
						double oldExtendY = getExtent().Y;
						dy = Math.Max(dy, MINIMUM_EXTENT - oldExtendY); // make sure we don't pass ourselves.
						draggedExtent.Y += dy;
						double newBottom = snapSingle(draggedTopLeft.Y + draggedExtent.Y, draggedTopLeft.Y + MINIMUM_EXTENT,
						                              int.MaxValue, doSnap, true, false);
						bool needShow2 = SetLogicalBottom(newBottom, needReshapeShow);
						needReshape2 |= needShow2;
						break;
					}
				}
				if (needReshape2 && viewerContainer != null)
				{
					ReportViewElement viewElement = viewerContainer.getViewElement();
					if (viewElement is Trimmable)
					{
						((Trimmable) viewElement).ClearVerticalAutoTrim();
					}
				}


				// Any change on either axis requests a change notification and marks the step as a
				// reshape.
				needShow |= needReshape || needReshape2;
				// Set only after both setters have run, so during this step they were each allowed
				// to call initiateReshape.
				needReshapeShow = needShow;
			}
			else
			{
				// we're just a move, not a resize. (The movement comes from dragging one of
				// the interior points)
				PointDEx oldTopLeft = getTopLeft();
				// An undefined position ends the step without moving anything.
				PointDEx oldExtent = getExtent();
				if (!oldTopLeft.Valid || !oldExtent.Valid)
					return;
				// The raw delta accumulates into the dragged rectangle; snapping reads from it.
				draggedTopLeft.X += dx;
				draggedTopLeft.Y += dy;
				// snap the top-left corner
				double left = oldTopLeft.X;
				// An axis with no movement keeps the current position and is not snapped.
				double top = oldTopLeft.Y;
				if (dx != 0)
				{
					left = doSnap ? snapHorizontally() : draggedTopLeft.X;
				}
				if (dy != 0)
				{
					top = doSnap ? snapVertically() : draggedTopLeft.Y;
				}
				// apply the movement to us
				double deltaX = left - GetLogicalLeft().Value, deltaY = top - GetLogicalTop().Value;
				// Delta is measured from the box's current position, so a snapped left of 104 with
				// the box at 100 moves it by 4.
				if (deltaX != 0 || deltaY != 0)
				{
					// Borders hidden while moving in borders-only mode and shown again at the end
					// of the step.
					if (elementContainer.shouldDragBordersOnly())
						elementContainer.hideBorders(true);
					elementContainer.NotifyPendingChange(null);
					// The container is told to move by the delta before the model's edges are set
					// below.
					elementContainer.moveObject(deltaX, deltaY);
					double originalWidth = oldExtent.X, originalHeight = oldExtent.Y;
					double newLeft = oldTopLeft.X + deltaX, newRight = oldTopLeft.X + originalWidth + deltaX;
					// A plot-space move that would leave the graph is clamped only if the old
					// position was inside it; if still invalid afterwards, that axis stays where
					// it was.
					if (!IsValidLogicalHorzPos(newLeft, newRight)
					    && IsValidLogicalHorzPos(oldTopLeft.X, oldTopLeft.X + originalWidth))
					{
						ClampTranslateHorzPos(ref newLeft, ref newRight);
					}
					// Left then right: SetLogicalLeft keeps the right edge fixed, so setting right
					// afterwards restores the original width at the new place.
					if (IsValidLogicalHorzPos(newLeft, newRight))
					{
						// Passing false lets the setters call initiateReshape.
						SetLogicalLeft(newLeft, false);
						SetLogicalRight(newRight, false);
					}
					double newTop = oldTopLeft.Y + deltaY, newBottom = oldTopLeft.Y + originalHeight + deltaY;
					if (!IsValidLogicalVertPos(newTop, newBottom)
					    && IsValidLogicalVertPos(oldTopLeft.Y, oldTopLeft.Y + originalHeight))
					{
						ClampTranslateVertPos(ref newTop, ref newBottom);
					}
					if (IsValidLogicalVertPos(newTop, newBottom))
					{
						SetLogicalTop(newTop, false);
						SetLogicalBottom(newBottom, false);
					}
					needMoveShow = true;
					needShow = true;
				}
			}
			// Relayout runs after both moves and resizes so caches and layout match the new model.
			elementContainer.updateMyLayout();

			// A resize repaints the new area here; the old area was repainted when a setter called
			// initiateReshape.
			if (currentGrabbedGrabbable != null)
			{
				// SetLogicalLeft etc will call initiateReshape - the invalidate does that.
				if (needReshapeShow)
					elementContainer.Invalidate(false);
			}
			if (elementContainer.shouldDragBordersOnly())
				elementContainer.hideBorders(false);
			// Objects anchored to this box are moved relative to the root captured at the start of
			// the step.
			if (needMoveShow)
				elementContainer.NotifyAnchorMove(oldAnchorRoot, needReshapeShow);
			// Change listeners are notified only when something actually moved or resized.
			if (needShow)
				elementContainer.NotifyChange(null);
		}

		public override bool canScrollDrag()
		{
			// Scroll-dragging is allowed only while moving the whole box, not while a handle is
			// held.
			return currentGrabbedGrabbable == null;
		}

		/// <summary>
		/// plant the rectangle on the box. Used for text right now.
		/// </summary>
		public override void plant(double x, double y, bool grab)
		{
			// set the position to the desired coordinates.
			if (layoutBox is PaperSpaceLayoutBox)
			{
				// Paper-space boxes are placed at the point; plot-space boxes are not repositioned
				// here.
				PaperSpaceLayoutBox paperSpaceLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				paperSpaceLayoutBox.topLeft.X = x;
				paperSpaceLayoutBox.topLeft.Y = y;
				// With grab, the box starts at zero size at the point so the following drag draws
				// it out; without grab, the existing size is centered on the point.
				if (grab)
				{
					paperSpaceLayoutBox.currentExtent = new PointD(0, 0);
				}
				else
				{
					// Example: extent (40,20) planted at (100,100) puts the top-left at (80,90).
					paperSpaceLayoutBox.topLeft.X -= paperSpaceLayoutBox.currentExtent.X / 2;
					paperSpaceLayoutBox.topLeft.Y -= paperSpaceLayoutBox.currentExtent.Y / 2;
				}
			}

			// just start grabbing, let the grab handle the logic of moving the corner.
			if (grab)
			{
				// Index 7 is the (2,2) sensor from getInteractor's order, the bottom-right handle,
				// so dragging grows the box from the planted point.
				RectangleTracker.SensorRectangle[] psrs = rectangleTracker.elements();
				// find the right-hand corner
				currentGrabbedGrabbable = (Grabbable) psrs[7].associatedObject;
				isGrabbed = true;
			}
		}

		public override bool? CanMovePage
		{
			get
			{
				// Null means the question does not apply: only paper-space boxes carry their own
				// page.
				if (!(layoutBox is PaperSpaceLayoutBox))
					return null;

				// True only during a whole-box move, never while resizing through a handle.
				return isGrabbed && currentGrabbedGrabbable == null;
			}
		}

		public override void MoveToPage(int indexNewPage)
		{
			// Only paper-space boxes change page; plot-space boxes stay on their graph's page.
			if (layoutBox is PaperSpaceLayoutBox)
			{
				PaperSpaceLayoutBox realLayoutBox = (PaperSpaceLayoutBox) layoutBox;
				bool old = setBorderVisible(false);
				// Border hidden around the page change and restored to its earlier visibility.
				realLayoutBox.SetIndexPage(indexNewPage);
				setBorderVisible(old);
			}
		}

		internal bool IsDragged
		{
			// True from grab (or a grabbing plant) until release.
			get { return isGrabbed; }
		}

		public override Cursor chooseCursor(double x, double y)
		{
			// Picks a cursor: the held handle's cursor during a resize, then a handle under the
			// pointer, then the element's or the arrow cursor inside the box; null outside.
			RectangleDEx rect = getRectangle();
			if (!rect.Valid)
				return null;
			double xStart = rect.X, yStart = rect.Y;
			double width = rect.Width, height = rect.Height;
			// Middle-row handles get the horizontal cursor and middle-column handles the vertical
			// one.
			if (isGrabbed && currentGrabbedGrabbable != null)
			{
				Grabbable grabbable = currentGrabbedGrabbable;
				if (grabbable.yPosition == 1)
					return Cursors.SizeWE;
				if (grabbable.xPosition == 1)
					return Cursors.SizeNS;
				// (x-1)·(y-1) is +1 for top-left and bottom-right, giving the NW-SE cursor, and -1
				// for top-right and bottom-left, giving NE-SW; zero only occurs for middle
				// handles, already handled above.
				int prod = (grabbable.xPosition - 1)*(grabbable.yPosition - 1);
				if (prod <= 0)
					return Cursors.SizeNESW;
				return Cursors.SizeNWSE;
			}
			// see if it's over one of our corners.
			if (IsGrabbable)
			{
				// Handle hover is only checked while the box is grabbable.
				RectangleTracker.SensorRectangle found = rectangleTracker.findFirstRectangle(x, y);
				if (found != null)
				{
					Grabbable foundGrabbable = (Grabbable) found.associatedObject;
					if (foundGrabbable.yPosition == 1)
						return Cursors.SizeWE;
					if (foundGrabbable.xPosition == 1)
						return Cursors.SizeNS;
					int prod = (foundGrabbable.xPosition - 1)*(foundGrabbable.yPosition - 1);
					if (prod <= 0)
						return Cursors.SizeNESW;
					return Cursors.SizeNWSE;
				}
			}
			// Inside test uses the same half-open edges as Contains.
			if (x >= xStart && x < xStart + width && y >= yStart && y < yStart + height)
			{
				// The element picks the cursor only if it can activate in the container's current
				// mode and returns a cursor.
				ReportEditElement element = elementContainer.getEditElement();
				IUIMode mode = elementContainer.getMode();
				// A null cursor from the element falls back to the arrow.
				if (element.CanActivateMode(mode))
				{
					Cursor elementCursor = element.chooseCursor(x, y);
					if (elementCursor != null)
						return elementCursor;
				}
				// Inside the box but with no element cursor, the plain arrow is used.
				return Cursors.Arrow;
			}
			// Null outside the box and its handles leaves the choice to the caller.
			return null;
		}
	}
}
