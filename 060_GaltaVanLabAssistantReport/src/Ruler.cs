/*
 * Draws a horizontal or vertical ruler beside a report editor, where the user can drag the page
 * margins and can create and drag tab stops. Positions are kept in logical paper units. They are
 * mapped to ruler pixels through the editor's transform, shifted by the ruler's offset from the
 * editor's coordinate origin, and OnPaint refreshes that offset. Each ruler keeps an ordered
 * marker list holding its two margin markers and any tab markers. Mouse-down grabs the topmost
 * marker under the pointer or creates a tab, mouse-move drags it, and mouse-up releases it. Tick
 * and label density is chosen from the paper size and zoom.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.Documents;
using GaltaVan.Windows;
using GaltaVan.WinInterop;
using GaltaVan.Diagnostics;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report
{
	
	/// <summary>
	/// The control is opaque, so a subclass's OnPaint must fill the whole client area itself before
	/// calling drawCoordsAndTicks and drawMarkers.
	/// </summary>
	public class Ruler : Control
	{
		/// <summary>
		/// Depth of the ruler across its axis in pixels; it is also the default normal span
		/// repainted for a marker.
		/// </summary>
		protected const int DEFAULT_OUTER_SCALE_HEIGHT = 24;
		
		/// <summary>
		/// Depth of the central strip; tick labels use it as the height of their text box.
		/// </summary>
		protected const int INNER_SCALE_HEIGHT = 14;
		
		protected const int MIN_PIX_TICK_SPACING = 8;
		
		protected const int BIG_TICK_HEIGHT = 6;
		
		protected const int SMALL_TICK_HEIGHT = 2;
		
		/// <summary>
		/// Pixels added on both sides of a marker's extent along the axis when its area is
		/// invalidated.
		/// </summary>
		protected const int INVALIDATION_PAD = 10;

		private const int TICKTYPE_COORD = 0;
		private const int TICKTYPE_BIGTICK = 1;
		private const int TICKTYPE_SMALLTICK = 2;

		protected ReportEditor editor;
		protected PaperInfo paperInfo;
		protected bool isHorizontal;
		/// <summary>
		/// Both this and the two offsets are set in each OnPaint; before the first paint they are
		/// empty and zero, so the transforms treat the ruler as sitting at the editor's coordinate
		/// origin.
		/// </summary>
		private Rectangle cachedPaintClientRect;
		private int xCoordOriginOffset, yCoordOriginOffset;

		protected static readonly Brush greyBrush = SystemBrushes.Control;
		protected static readonly Brush darkGreyBrush = SystemBrushes.ControlDark;
		protected static readonly Brush whiteBrush = new SolidBrush(Color.White);
		protected static readonly Brush blackBrush = new SolidBrush(Color.Black);
		protected static readonly Pen blackPen = new Pen(Color.Black);
		protected static readonly Font horzScaleFont = new Font("Arial", 7, GraphicsUnit.Point);
		protected static readonly Font vertScaleFont = new Font("Arial", 7, GraphicsUnit.Point);

		/// <summary>
		/// Smallest distance kept between the low and high margin while either is dragged.
		/// </summary>
		protected static readonly double MINIMUM_MARGIN_LEFTOVER = UnitUtil.fromCM(2.5);

		/// <summary>
		/// A ruler item placed at a logical coordinate. pixExtent is its span in pixels along the
		/// axis, relative to its rounded pixel origin; normalExtent is its span across the axis,
		/// measured from the ruler's far (bottom or right) edge.
		/// </summary>
		internal abstract class Marker
		{
			protected Ruler owner;
			protected internal abstract double getOrigin();
			protected internal abstract void draw(Graphics g, TransformXY transform);
			/// <summary>
			/// Only collidable markers suppress tick marks and labels drawn where they lie.
			/// </summary>
			protected internal bool isCollidable;
			protected internal Extent pixExtent = null;
			protected internal Extent normalExtent = null;

			protected Marker(Ruler owner) {
				Assert.que(owner != null);
				this.owner = owner;
			}

			protected Marker(Ruler owner, int pixLowExtent, int pixHiExtent) {
				Assert.que(owner != null);
				this.owner = owner;
				pixExtent = new Extent(pixLowExtent, pixHiExtent);
			}

			protected void setNormalExtent(int low, int high) {
				normalExtent = new Extent(low, high);
			}

			protected internal abstract void mouseMove(int pixCoord, double logCoord, bool snap);
			protected internal abstract void release();

			protected internal virtual Cursor getCursor()
			{
				return Cursors.Arrow;
			}

			/// <summary>
			/// Without a pixel extent the whole ruler is repainted; otherwise an origin at pixel
			/// 100 with extent -3..3 repaints pixels 87..113, over the normal extent or the default
			/// 0..24.
			/// </summary>
			protected void invalidateMarker() {
				if (pixExtent == null) {
					owner.Invalidate();
					return;
				}

				double logCoord = getOrigin();
				int pixCoord = owner.roundTransformLog(logCoord);
				int low = pixCoord + pixExtent.low - Ruler.INVALIDATION_PAD;
				int high = pixCoord + pixExtent.high + Ruler.INVALIDATION_PAD;
				if (normalExtent != null) {
					owner.invalidateNormalRect(low, normalExtent.low, high, normalExtent.high);
				} else {
					owner.invalidateNormalRect(low, 0, high, DEFAULT_OUTER_SCALE_HEIGHT);
				}
			}

			/// <summary>
			/// Bounds are inclusive, a null normal extent accepts any depth, and a marker without a
			/// pixel extent is never hit; logCoord is not consulted.
			/// </summary>
			protected internal virtual bool contains(
					int pixCoord, double logCoord, int pixNormal) {
				if (pixExtent == null) {
					return false;
				}

				double logOrigin = getOrigin();
				int normalOrigin = owner.roundTransformLog(logOrigin);
				int pixCoordLow = normalOrigin + pixExtent.low;
				int pixCoordHigh = normalOrigin + pixExtent.high;
				if (pixCoordHigh < pixCoord || pixCoordLow > pixCoord) {
					return false;
				}

				if (normalExtent != null) {
					if (pixNormal < normalExtent.low || pixNormal > normalExtent.high) {
						return false;
					}
				}

				return true;
			}

			protected internal virtual bool grab(
					int pixCoord, double logCoord, int pixNormal) {
				if (!contains(pixCoord, logCoord, pixNormal)) {
					return false;
				}
				return true;
			}

			/// <summary>
			/// The test is half-open: a marker ending exactly at pixLow or starting exactly at
			/// pixHigh does not collide.
			/// </summary>
			protected internal bool doesCollide(int pixLow, int pixHigh) {
				if (!isCollidable) {
					return false;
				}
				if (pixExtent == null) {
					return false;
				}

				double logOrigin = getOrigin();
				int pixCoord = owner.roundTransformLog(logOrigin);
				int pixCoordLow = pixCoord + pixExtent.low;
				int pixCoordHigh = pixCoord + pixExtent.high;
				if (pixCoordHigh <= pixLow) {
					return false;
				}
				if (pixCoordLow >= pixHigh) {
					return false;
				}
				return true;
			}
		}

		internal abstract class GrabbableMarker : Marker
		{
			protected internal bool isGrabbed = false;

			internal GrabbableMarker(Ruler owner)
				: base(owner) {}

			internal GrabbableMarker(
					Ruler owner, int pixLowExtent, int pixHiExtent)
				: base(owner, pixLowExtent, pixHiExtent) {}

			/// <summary>
			/// Grabbing an already grabbed marker releases it first, so subclasses dispose their
			/// previous guide line before creating a new one.
			/// </summary>
			protected internal override bool grab(
					int pixCoord, double logCoord, int pixNormal) {
				if (!base.grab(pixCoord, logCoord, pixNormal)) {
					return false;
				}
				if (isGrabbed) {
					release();
				}
				isGrabbed = true;
				return true;
			}

			protected internal override void release() {
				isGrabbed = false;
			}
		}

		/// <summary>
		/// Drawing walks this list front to back and hit testing walks it back to front, so later
		/// markers paint over earlier ones and are picked before them.
		/// </summary>
		internal class Markers
		{
			internal int getNumMarkers() {
				return markerVector.Count;
			}
			internal Marker getMarker(int index) {
				return (Marker) markerVector[index];
			}
			internal void addMarker(Marker marker) {
				markerVector.Add(marker);
			}
			internal void removeMarker(Marker marker) {
				markerVector.Remove(marker);
			}
			internal bool doesCollide(int pixLow, int pixHigh) {
				int numMarkers = getNumMarkers();
				for (int i = 0; i < numMarkers; i++) {
					Marker marker = getMarker(i);
					if (marker.doesCollide(pixLow, pixHigh)) {
						return true;
					}
				}
				return false;
			}
			private System.Collections.ArrayList markerVector = new System.Collections.ArrayList();
		}

		/// <summary>
		/// hiMargin selects the right margin on a horizontal ruler or the bottom margin on a
		/// vertical one; otherwise the left or top. It spans -3..3 pixels over the full depth and
		/// is collidable, so ticks and labels are not drawn under it.
		/// </summary>
		internal class MarginMarker : GrabbableMarker
		{
			protected internal bool hiMargin;
			protected internal ReportEditor.LineMarker lineMarker;
			
			internal MarginMarker(Ruler owner, bool hi) : base(owner, -3, 3) {
				isCollidable = true;
				hiMargin = hi;
			}

			protected internal override double getOrigin() {
				if (owner.isHorizontal) {
					if (hiMargin) {
						return owner.getCoordRightMargin();
					} else {
						return owner.getCoordLeftMargin();
					}
				} else {
					if (hiMargin) {
						return owner.getCoordBottomMargin();
					} else {
						return owner.getCoordTopMargin();
					}
				}
			}

			/// <summary>
			/// Draws a 3-pixel grey bar from origin-1 to origin+2 across the full cached client
			/// depth.
			/// </summary>
			protected internal override void draw(Graphics g, TransformXY transform) {
				double logOrigin = getOrigin();
				float pixOrigin = owner.transformLog(logOrigin);
				Rectangle paintRect = owner.getCachedPaintClientRect();
				if (owner.isHorizontal) {
					owner.fillAbsRect(g,
						pixOrigin - 1, paintRect.Top, pixOrigin + 2, paintRect.Bottom,
						greyBrush);
				} else {
					owner.fillAbsRect(g,
						paintRect.Left, pixOrigin - 1, paintRect.Right, pixOrigin + 2,
						greyBrush);
				}
			}
			
			protected internal override Cursor getCursor()
			{
				if (!owner.isHorizontal)
					return Cursors.SizeNS;
				else // (owner.isHorizontal)
					return Cursors.SizeWE;
			}
			
			/// <summary>
			/// A successful grab adds a guide line to the editor at the margin: a vertical line for
			/// a horizontal ruler and a horizontal line for a vertical one; release disposes it.
			/// </summary>
			protected internal override bool grab(
					int pixCoord, double logCoord, int pixNormal) {
				if (!base.grab(pixCoord, logCoord, pixNormal)) {
					return false;
				}
				if (owner.isHorizontal) {
					lineMarker = new ReportEditor.VLineMarker(owner.editor, getOrigin());
				} else {
					lineMarker = new ReportEditor.HLineMarker(owner.editor, getOrigin());
				}
				owner.editor.addMarker(lineMarker);
				return true;
			}

			protected internal override void release() {
				if (lineMarker != null) {
					lineMarker.Dispose();
					lineMarker = null;
				}
				base.release();
			}
			
			private int clamp(int value, int min, int max)
			{
				if (value < min)
					return min;
				else if (value > max)
					return max;
				else
					return value;
			}

			/// <summary>
			/// The snap flag is ignored. The margin is clamped so it stays on the paper and at
			/// least MINIMUM_MARGIN_LEFTOVER remains between both margins, then stored back in
			/// paperInfo as a distance from the paper edge.
			/// </summary>
			protected internal override void mouseMove(
					int pixCoord, double logCoord, bool snap) {
				float oldPix = owner.transformLog(getOrigin());
				if (owner.isHorizontal) {
					if (hiMargin) {
						logCoord = GaltaVan.Util.DoubleUtilities.clamp(
								logCoord,
								MINIMUM_MARGIN_LEFTOVER + owner.getCoordLeftMargin(),
								owner.getCoordPaperRightEdge()
							);
						// Example: paper 21 cm wide with the left margin at 2 cm; dragging the
						// right margin to 3 cm is clamped to 4.5 cm, so bottomRightMargin.X
						// becomes 21 - 4.5 = 16.5 cm.
						owner.paperInfo.bottomRightMargin.X =
							owner.paperInfo.extent.X - logCoord;
					} else {
						// The low margin is clamped as an offset from the paper edge, between 0
						// and the high margin minus the minimum leftover.
						logCoord = owner.getCoordPaperLeftEdge() +
							GaltaVan.Util.DoubleUtilities.clamp(
								logCoord - owner.getCoordPaperLeftEdge(),
								0,
								owner.getCoordRightMargin() - owner.getCoordPaperLeftEdge() -
									MINIMUM_MARGIN_LEFTOVER
							);
							
						owner.paperInfo.topLeftMargin.X =
							logCoord - owner.getCoordPaperLeftEdge();
					}
				} else {
					if (hiMargin) {
						logCoord = GaltaVan.Util.DoubleUtilities.clamp(
								logCoord,
								MINIMUM_MARGIN_LEFTOVER + owner.getCoordTopMargin(),
								owner.getCoordPaperBottomEdge()
							);
						owner.paperInfo.bottomRightMargin.Y =
							owner.paperInfo.extent.Y - logCoord;
					} else {
						logCoord = owner.getCoordPaperTopEdge() +
							GaltaVan.Util.DoubleUtilities.clamp(
								logCoord - owner.getCoordPaperTopEdge(),
								0,
								owner.getCoordBottomMargin() - owner.getCoordPaperTopEdge() -
									MINIMUM_MARGIN_LEFTOVER
							);
							
						owner.paperInfo.topLeftMargin.Y =
							logCoord - owner.getCoordPaperTopEdge();
					}
				}
				
				if (lineMarker != null) {
					lineMarker.setPosition(logCoord);
				}
				
				float newPix = owner.transformLog(getOrigin());
				// Moving the high margin repaints only the strip swept between its old and new
				// positions. Moving the low margin shifts the origin that every tick label counts
				// from, so the whole ruler is repainted.
				if (oldPix != newPix) {
					if (hiMargin) {
						owner.invalidateNormalRect(
							(int) Math.Min(oldPix, newPix) + pixExtent.low  - Ruler.INVALIDATION_PAD,
							(int) Math.Max(oldPix, newPix) + pixExtent.high + Ruler.INVALIDATION_PAD);
					} else {
						owner.Invalidate();
					}
				}
			}
		}
		
		/// <summary>
		/// A tab stop that spans -4..4 pixels along the axis and the 12 pixels nearest the far edge
		/// across it, and is not collidable. isAddedToLayout tracks whether its Tab is registered
		/// with the ReportManager and its marker is in the ruler's list; the two are added and
		/// removed together.
		/// </summary>
		internal class TabMarker : GrabbableMarker
		{
			private Tab tab = null;
			private ReportEditor.LineMarker lineMarker = null;
			private bool isAddedToLayout = false;

			private TabMarker(Ruler owner) : base(owner, -4, 4) {
				setNormalExtent(0, 12);
			}

			/// <summary>
			/// Makes a tab at a clicked position, snapped to the grid when snap is set; if snapping
			/// lands on an existing tab, it stays unregistered.
			/// </summary>
			internal TabMarker(Ruler owner, double logCoord, bool snap) : this(owner) {
				tab = new Tab(logCoord);
				if (snap) {
					drop(tab.position);
				} else {
					setPosition(tab.position);
				}
			}

			/// <summary>
			/// Marks the tab as already registered, so setPosition never adds it to the
			/// ReportManager or to the marker list.
			/// </summary>
			internal TabMarker(Ruler owner, Tab tab) : this(owner) {
				this.tab = tab;
				isAddedToLayout = true;
			}

			protected internal override double getOrigin() {
				return tab.position;
			}

			/// <summary>
			/// Draws an inverted T whose base lies 7 pixels past the centre of the client depth: a
			/// stem 2 pixels wide and 6 long, on a base 6 pixels wide and 2 thick.
			/// </summary>
			protected internal override void draw(Graphics g, TransformXY transform) {
				double logOrigin = getOrigin();
				float pixOrigin = owner.transformLog(logOrigin);
				Rectangle paintRect = owner.getCachedPaintClientRect();
				if (owner.isHorizontal) {
					int normal = (paintRect.Top + paintRect.Bottom) / 2 + 7;
					owner.fillAbsRect(g,
						pixOrigin - 1, normal - 6, pixOrigin + 1, normal, blackBrush);
					owner.fillAbsRect(g,
						pixOrigin - 3, normal - 2, pixOrigin + 3, normal, blackBrush);
				} else {
					int normal = (paintRect.Left + paintRect.Right) / 2 + 7;
					owner.fillAbsRect(g,
						normal - 6, pixOrigin - 1, normal, pixOrigin + 1, blackBrush);
					owner.fillAbsRect(g,
						normal - 2, pixOrigin - 3, normal, pixOrigin + 3, blackBrush);
				}
			}

			protected internal override Cursor getCursor()
			{
				return Cursors.Arrow;
			}

			/// <summary>
			/// Registration happens only while unregistered, so a tab dropped onto an occupied
			/// position and then dragged free is registered again.
			/// </summary>
			private void setPosition(double logCoord) {
				tab.position = logCoord;
				if (!isAddedToLayout) {
					owner.editor.ReportManager.addTab(tab, owner.isHorizontal);
					owner.axisData.markers.addMarker(this);
					isAddedToLayout = true;
				}
			}

			/// <summary>
			/// Snaps to tabGridSpacing measured from the low margin: with the margin at 1 in, 1.3
			/// in gives 0.3 / 0.125 = 2.4, rounded to 2, so 1.25 in. Math.Round sends halves to the
			/// even neighbour. If another tab already sits exactly there, this tab takes the
			/// position but is withdrawn from the layout and the marker list.
			/// </summary>
			private void drop(double logCoord) {
				double offset = owner.isHorizontal ? owner.getCoordLeftMargin() : owner.getCoordTopMargin();
				logCoord = Math.Round((logCoord - offset)/owner.tabGridSpacing) *
					owner.tabGridSpacing + offset;
				Tab[] tabs = owner.editor.ReportManager.getTabs(owner.isHorizontal);
				bool collides = false;
				for (int i = 0; i < tabs.Length; i++) {
					Tab newTab = tabs[i];
					if (newTab != tab && newTab.position == logCoord) {
						collides = true;
					}
				}
				if (!collides) {
					setPosition(logCoord);
				} else {
					tab.position = logCoord;
					if (isAddedToLayout) {
						owner.editor.ReportManager.removeTab(tab, owner.isHorizontal);
						owner.axisData.markers.removeMarker(this);
						isAddedToLayout = false;
					}
				}
			}

			protected internal override bool grab(
					int pixCoord, double logCoord, int pixNormal) {
				if (!base.grab(pixCoord, logCoord, pixNormal)) {
					return false;
				}
				if (owner.isHorizontal) {
					lineMarker = new ReportEditor.VLineMarker(owner.editor, getOrigin());
				} else {
					lineMarker = new ReportEditor.HLineMarker(owner.editor, getOrigin());
				}
				owner.editor.addMarker(lineMarker);
				return true;
			}

			protected internal override void release() {
				if (lineMarker != null) {
					lineMarker.Dispose();
					lineMarker = null;
				}
				base.release();
			}

			/// <summary>
			/// The old area is invalidated before the move; the new area is invalidated and the
			/// guide line moved only when the position actually changed.
			/// </summary>
			protected internal override void mouseMove(
					int pixCoord, double logCoord, bool snap) {
				invalidateMarker();
				double logCoordOld = getOrigin();
				if (snap) {
					drop(logCoord);
				} else {
					setPosition(logCoord);
				}
				double logCoordNew = getOrigin();
				if (logCoordNew != logCoordOld) {
					if (lineMarker != null) {
						lineMarker.setPosition(logCoordNew);
					}
					invalidateMarker();
				}
			}
		}

		/// <summary>
		/// Holds the marker list for one ruler.
		/// </summary>
		internal class AxisData
		{
			internal Markers markers = new Markers();
		}

		/// <summary>
		/// A non-opaque control painted in the system control colour.
		/// </summary>
		public class RulerPad : Control
		{
			public RulerPad()
			{
				SetStyle(ControlStyles.Opaque, false);
				SetStyle(ControlStyles.UserPaint, true);
				BackColor = SystemColors.Control;
			}

			protected override void OnPaint(PaintEventArgs paintEvent)
			{
				base.OnPaint(paintEvent);
			}
			
			private void setPosition(int x, int y) {
				int width = Ruler.DEFAULT_OUTER_SCALE_HEIGHT;
				int height = Ruler.DEFAULT_OUTER_SCALE_HEIGHT;
				Bounds = new Rectangle(x, y, height, width);
			}		
		}

		#region Axis-specific functions

		protected double getCoordPaperLeftEdge()
		{
			return 0.0;
		}

		protected double getCoordPaperRightEdge()
		{
			return paperInfo.extent.X;
		}

		protected double getCoordPaperTopEdge()
		{
			return 0.0;
		}

		protected double getCoordPaperBottomEdge()
		{
			return paperInfo.extent.Y;
		}

		/// <summary>
		/// The paper runs from 0 to its extent, and paperInfo stores margins as distances inward
		/// from the edges. The right margin coordinate is therefore extent.X minus
		/// bottomRightMargin.X.
		/// </summary>
		protected double getCoordLeftMargin()
		{
			return getCoordPaperLeftEdge() + paperInfo.topLeftMargin.X;
		}

		protected double getCoordRightMargin()
		{
			return getCoordPaperRightEdge() - paperInfo.bottomRightMargin.X;
		}

		protected double getCoordTopMargin()
		{
			return getCoordPaperTopEdge() + paperInfo.topLeftMargin.Y;
		}

		protected double getCoordBottomMargin()
		{
			return getCoordPaperBottomEdge() - paperInfo.bottomRightMargin.Y;
		}

		/// <summary>
		/// Logical length of one labelled unit, one inch; ticks subdivide it by powers of two.
		/// </summary>
		private double unitLogSpacing = 
			UnitUtil.fromInch(1);

		/// <summary>
		/// Multiplier applied to every label value and to the widest-label estimate.
		/// </summary>
		private int unitIncrement = 1;

		/// <summary>
		/// Largest subdivision shift, so ticks are never closer than a quarter unit.
		/// </summary>
		private int unitMaxShift = 2;

		#endregion

		#region Utility functions

		protected double getCoordLowMargin(bool horizontal)
		{
			return horizontal ? getCoordLeftMargin() : getCoordTopMargin();
		}

		protected double getCoordHighMargin(bool horizontal)
		{
			return horizontal ? getCoordRightMargin() : getCoordBottomMargin();
		}

		/// <summary>
		/// Converts left, top, right and bottom edges into the x, y, width and height form that
		/// FillRectangle takes.
		/// </summary>
		protected void fillAbsRect(Graphics g,
			int left, int top, int right, int bottom, Brush brush)
		{
			g.FillRectangle(brush, left, top, right - left, bottom - top);
		}

		protected void fillAbsRect(Graphics g,
			float left, float top, float right, float bottom, Brush brush)
		{
			g.FillRectangle(brush, left, top, right - left, bottom - top);
		}

		/// <summary>
		/// A negative shift shifts left: shiftRight(3, -2) is 12 and shiftRight(12, 2) is 3.
		/// </summary>
		private int shiftRight(int value, int shift)
		{
			if (shift < 0) {
				return value << -shift;
			} else {
				return value >> shift;
			}
		}

		/// <summary>
		/// Divides by 2^shift: shiftRight(1.0, 2) is 0.25 and shiftRight(1.0, -3) is 8.
		/// </summary>
		private double shiftRight(double value, int shift)
		{
			return value * Math.Pow(2.0, -shift);
		}

		/// <summary>
		/// Floor of the base-2 logarithm, found by doubling: log2(10) is 3 because 8 &lt;= 10 &lt;
		/// 16; values of 1 or less give 0.
		/// </summary>
		private int log2(int value)
		{
			int result = 0;
			int next = 1;
			int nextnext = next + next;
			while (nextnext <= value) {
				next = nextnext;
				nextnext = next + next;
				result++;
			}
			return result;
		}

		/// <summary>
		/// True when the low shift bits are zero, that is, when value is a multiple of 2^shift:
		/// isEvenShift(12, 2) is true and isEvenShift(6, 2) is false.
		/// </summary>
		protected bool isEvenShift(int value, int shift)
		{
			return (value >> shift << shift == value);
		}

		#endregion

		protected Rectangle getCachedPaintClientRect() {
			return cachedPaintClientRect;
		}

		/// <summary>
		/// Adds the ruler's cached offset to turn ruler pixels into editor pixels, which the editor
		/// transform then maps to logical units.
		/// </summary>
		protected double inverseTransformPix(int pix) {
			TransformXY transform = editor.getTransformXY();
			double logPos;
			if (isHorizontal) {
				logPos =
					transform.InverseTransformX(pix + xCoordOriginOffset);
			} else {
				logPos =
					transform.InverseTransformY(pix + yCoordOriginOffset);
			}
			return logPos;
		}

		/// <summary>
		/// Inverse of inverseTransformPix: logical units to editor pixels, minus the cached offset.
		/// </summary>
		protected float transformLog(double logPos) {
			TransformXY transform = editor.getTransformXY();
			float pixPos;
			if (isHorizontal) {
				pixPos = (float) (transform.TransformX(logPos) - xCoordOriginOffset);
			} else {
				pixPos = (float) (transform.TransformY(logPos) - yCoordOriginOffset);
			}
			return pixPos;
		}

		protected int roundTransformLog(double logPos) {
			return (int) Math.Round(transformLog(logPos));
		}

		protected int toPixNormal(int xPix, int yPix) {
			int normalPix;
			if (isHorizontal) {
				normalPix = Height - yPix;
			} else {
				normalPix = Width - xPix; 
			}
			return normalPix;
		}

		/// <summary>
		/// Picks a power-of-two tick spacing from the paper size and zoom. It then walks tick
		/// indices counted from the low margin across the paint rectangle, drawing labels at whole
		/// units and big and small ticks between them, and skips any that overlap a collidable
		/// marker.
		/// </summary>
		protected void drawCoordsAndTicks(Graphics g, Rectangle paintRect)
		{
			TransformXY transform = editor.getTransformXY();
			int pixLow = isHorizontal ? paintRect.Left : paintRect.Top;
			int pixHigh = isHorizontal ? paintRect.Right : paintRect.Bottom;
			double logLow = inverseTransformPix(pixLow);
			double logHigh = inverseTransformPix(pixHigh);
			Rectangle cachedPaintClientRect = getCachedPaintClientRect();
			int normalLow, normalHigh;
			if (isHorizontal) {
				normalLow = cachedPaintClientRect.Top;
				normalHigh = cachedPaintClientRect.Bottom;
			} else {
				normalLow = cachedPaintClientRect.Left;
				normalHigh = cachedPaintClientRect.Right;
			}
			int normal = (normalLow + normalHigh) / 2;

			double offset = isHorizontal ? paperInfo.extent.X : paperInfo.extent.Y;
			int numUnitInches = (int) (offset / unitLogSpacing * unitIncrement);
			// The widest label is taken to be the number of units across the whole paper. Its
			// width sets the minimum pixel gap between labels (width + 4) and between subdivision
			// ticks (half width + 4).
			int result = (int) g.MeasureString(numUnitInches.ToString(), horzScaleFont).Width;
			int minPixSpacingRight = result + 4;
			int minPixSpacingLeft = result / 2 + 4;
			// Starts from the largest power-of-two unit count not exceeding the paper extent, then
			// halves the spacing while the new pixel spacing still meets the minimum and the shift
			// stays within unitMaxShift. Example: 8.5 in paper at 96 px per inch with a label
			// about 5 px wide starts at shift -3 (8 in) and ends at shift 2 (1/4 in, 24 px).
			int shift = -log2((int) (offset / unitLogSpacing));
			int newShift, newPixTickSpacing, minPixSpacing;
			while (true) {
				newShift = shift + 1;
				if (newShift > unitMaxShift) {
					break;
				}
				newPixTickSpacing =
					(int) transform.ScaleX(shiftRight(unitLogSpacing, newShift));
				minPixSpacing = newShift > 0 ?
					minPixSpacingLeft : minPixSpacingRight;
				if (newPixTickSpacing < minPixSpacing) {
					break;
				}
				shift = newShift;
			}
			double tickLogSpacing = shiftRight(unitLogSpacing, shift);
			
			double start = isHorizontal ? getCoordLeftMargin() : getCoordTopMargin();
			// Starts two ticks before the first visible position; the loop increments the index
			// before using it.
			int logTickLow = (int) ((logLow - start) / tickLogSpacing - 2.0);
			// Ticks up to 8 pixels past the paint rectangle are still drawn, so labels straddling
			// its edge come out whole.
			int clampPixHigh = (isHorizontal ? paintRect.Right : paintRect.Bottom) + 8;
			Font font = isHorizontal ? horzScaleFont : vertScaleFont;
			Pen pen = blackPen;
			Brush brush = blackBrush;
			StringFormat stringFormat = new StringFormat(StringFormat.GenericDefault);
			stringFormat.Alignment = StringAlignment.Center;
			stringFormat.LineAlignment = StringAlignment.Center;

			// On a vertical ruler, labels are drawn in a space rotated -90 degrees, where x =
			// -pixPos maps back to device y = pixPos, so the text reads upward and is centred on
			// the tick.
			Matrix origXform = g.Transform;
			Matrix rotateXform = origXform.Clone();
			rotateXform.Rotate(-90);

			Markers markers = axisData.markers;
			int logTick = logTickLow;
			while (true) {
				logTick++;
				double logTickPos = logTick * tickLogSpacing + start;
				// Ticks stop at the far paper edge and are skipped before the near edge. Ticks
				// between that edge and the low margin have negative indices and are labelled with
				// their absolute value.
				if (logTickPos >= offset) {
					break;
				} else if (logTickPos < 0) {
					continue;
				}
				int tickType = TICKTYPE_COORD;
				// With shift > 0, multiples of 2^shift are labelled, multiples of 2^(shift-1) get
				// big ticks, and the rest get small ticks. For example, shift 2 gives labels at 0,
				// 4 and 8, big ticks at 2 and 6, and small ticks at odd indices. With shift <= 0
				// every tick is labelled.
				if (shift > 0) {
					if (isEvenShift(logTick, shift)) {
						tickType = TICKTYPE_COORD;
					} else if (isEvenShift(logTick, shift - 1)) {
						tickType = TICKTYPE_BIGTICK;
					} else {
						tickType = TICKTYPE_SMALLTICK;
					}
				}
				float pixPos = transformLog(logTickPos);
				if (pixPos > clampPixHigh) {
					break;
				}
				// Labels reserve 5 pixels on each side for the collision test; plain ticks reserve
				// only their own position.
				int halfWidth =
					tickType == TICKTYPE_COORD ? 5 : 0;
				if (!markers.doesCollide(
							(int) Math.Round(pixPos) -
							halfWidth,
							(int) pixPos +
							halfWidth)) {
					switch (tickType) {
						case TICKTYPE_COORD:
							// The integer overload is used: at shift 2, index 8 gives 8 >> 2 = 2,
							// and at shift -1, index 3 gives 6. Zero, the low margin itself, gets
							// no label.
							double value = shiftRight(logTick, shift) * unitIncrement;
							if (value == 0) {
								continue;
							} else if (value < 0) {
								value = -value;
							}
							string str = value.ToString();
							if (isHorizontal) {
								g.DrawString(str, font, brush,
									new RectangleF(pixPos - 20, normal - 7, 40, INNER_SCALE_HEIGHT),
									stringFormat);
							} else {
								g.Transform = rotateXform;
								RectangleF rect = new RectangleF(-pixPos - 20, normal - 7, 40, INNER_SCALE_HEIGHT);
								g.DrawString(str, font, brush, rect, stringFormat);
								g.Transform = origXform;
							}
							break;
						case TICKTYPE_BIGTICK:
						case TICKTYPE_SMALLTICK:
							int height = tickType == TICKTYPE_BIGTICK ?
								BIG_TICK_HEIGHT : SMALL_TICK_HEIGHT;
							if (isHorizontal) {
								g.DrawLine(pen,
									pixPos, normal - height/2,
									pixPos, normal + height/2);
							} else {
								g.DrawLine(pen,
									normal - height / 2, pixPos,
									normal + height / 2, pixPos);
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// Draws markers in list order, so later ones paint over earlier ones.
		/// </summary>
		internal void drawMarkers(Markers markers, Graphics g, Rectangle paintRect) {
			Assert.que(markers != null);
			int num = markers.getNumMarkers();
			TransformXY transform = editor.getTransformXY();
			for (int i = 0; i < num; i++) {
				Marker marker = markers.getMarker(i);
				marker.draw(g, transform);
			}
		}

		internal AxisData axisData = new AxisData();

		internal GaltaVan.WinInterop.RECT toRECT(Rectangle rectangle) {
			return new GaltaVan.WinInterop.RECT(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
		}

		/// <summary>
		/// Reused by invalidateNormalRect on every call.
		/// </summary>
		private Rectangle tmpRectangle = new Rectangle();
			
		/// <summary>
		/// Maps a span along the axis and a span measured inward from the far edge into client
		/// coordinates: on a 24-pixel-high horizontal ruler, normal 0..12 becomes y 12 with height
		/// 12, the lower half.
		/// </summary>
		protected void invalidateNormalRect(int pixLow, int pixNormalLow,
				int pixHigh, int pixNormalHigh) {
			if (isHorizontal) {
				int height = Height;
				tmpRectangle.X = pixLow;
				tmpRectangle.Y = height - pixNormalHigh;
				tmpRectangle.Width = pixHigh - pixLow;
				tmpRectangle.Height = pixNormalHigh - pixNormalLow;
			} else {
				int width = Width;
				tmpRectangle.X = width - pixNormalHigh;
				tmpRectangle.Y = pixLow;
				tmpRectangle.Width = pixNormalHigh - pixNormalLow;
				tmpRectangle.Height = pixHigh - pixLow;
			}
			Invalidate(tmpRectangle);
		}

		/// <summary>
		/// Repaints the span along the axis over the ruler's full depth.
		/// </summary>
		protected void invalidateNormalRect(int pixLow, int pixHigh) {
			invalidateNormalRect(pixLow, 0, pixHigh,
				isHorizontal ? Height : Width);
		}

		/// <summary>
		/// The two margin markers go in first, so tabs added later are hit-tested before them.
		/// </summary>
		public Ruler(ReportEditor editor, bool isHorizontal)
		{
			Assert.que(editor != null);
			this.editor = editor;
			this.isHorizontal = isHorizontal;
			paperInfo = editor.ReportManager.PaperInfo;
			SetStyle(ControlStyles.Opaque, true);
			SetStyle(ControlStyles.UserPaint, true);
			axisData.markers.addMarker(new MarginMarker(this, false));
			axisData.markers.addMarker(new MarginMarker(this, true));
		}
		
		/// <summary>
		/// Grid that snapped tabs land on: an eighth of an inch, measured from the low margin.
		/// </summary>
		private double tabGridSpacing =
			UnitUtil.fromInch(0.125);

		/// <summary>
		/// Refreshes the cached client rectangle and origin offsets that the transform helpers
		/// read, so an overriding OnPaint must call this before drawing.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			cachedPaintClientRect = ClientRectangle;
			Point co = editor.getCoordinateOrigin();
			Rectangle bounds = Bounds;
			xCoordOriginOffset = bounds.X - co.X;
			yCoordOriginOffset = bounds.Y - co.Y;
		}

		/// <summary>
		/// Hit-tests from the last marker back and returns the first one whose contains accepts the
		/// point, with the normal coordinate measured from the bottom or right edge.
		/// </summary>
		private Marker findMarker(int x, int y) {
			int pix, normalPix;
			if (isHorizontal) {
				pix = x;
				normalPix = Height - y;
			} else {
				pix = y;
				normalPix = Width - x; 
			}
			double log =
				inverseTransformPix(pix);
			
			Markers markers = axisData.markers;
			int numMarkers = markers.getNumMarkers();
			TransformXY transform = editor.getTransformXY();
			int i = numMarkers;
			while (--i >= 0) {
				Marker marker = markers.getMarker(i);
				if (marker.contains(pix, log, normalPix)) {
					return marker;
				}
			}

			return null;
		}

		private Marker grabbedMarker = null;
		
		/// <summary>
		/// Same search as findMarker, but it calls grab, so the first marker that accepts is also
		/// marked grabbed and may create its guide line.
		/// </summary>
		private Marker grabMarker(int x, int y) {
			int pix, normalPix;
			if (isHorizontal) {
				pix = x;
				normalPix = Height - y;
			} else {
				pix = y;
				normalPix = Width - x; 
			}
			double log =
				inverseTransformPix(pix);
			
			Markers markers = axisData.markers;
			int numMarkers = markers.getNumMarkers();
			TransformXY transform = editor.getTransformXY();
			int i = numMarkers;
			while (--i >= 0) {
				Marker marker = markers.getMarker(i);
				if (marker.grab(pix, log, normalPix)) {
					return marker;
				}
			}

			return null;
		}

		/// <summary>
		/// A grabbed marker sets the cursor even after the pointer leaves it; otherwise the marker
		/// under the pointer sets it, and the arrow is the fallback.
		/// </summary>
		private void setCursor(int xPix, int yPix)
		{
			Cursor cursor = Cursors.Arrow;
			
			if (grabbedMarker != null)
			{
				cursor = grabbedMarker.getCursor();
			}
			else
			{
				Ruler.Marker marker = findMarker(xPix, yPix);
				if (marker != null)
					cursor = marker.getCursor();
			}
			
			Cursor = cursor;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			Keys modifiers = ModifierKeys;
			bool noAltKeyDown;
			// Snapping stays on unless Alt is the only modifier held, so Alt together with Shift
			// or Control still snaps.
			noAltKeyDown = ! (modifiers.CompareTo(Keys.Alt) == 0);
			
			// Only the coordinate along the axis is passed while dragging, so the pointer may
			// stray outside the ruler's depth.
			if (grabbedMarker != null)
			{
				int pix = isHorizontal ? e.X : e.Y;
				double log = inverseTransformPix(pix);
				
				grabbedMarker.mouseMove(pix, log, noAltKeyDown);
			}
			
			setCursor(e.X, e.Y);
		}
		
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Keys modifiers = ModifierKeys;
			Focus();
			
			if (e.Button == MouseButtons.Left)
			{
				// If no marker takes the click, a new tab is made there and grabbed at its own
				// origin with normal 0. That point lies inside its 0..12 normal extent, so the
				// grab succeeds even when snapping left the tab unregistered.
				grabbedMarker = grabMarker(e.X, e.Y);
				if (grabbedMarker == null) {
					int pix = isHorizontal ? e.X : e.Y;
					double log = inverseTransformPix(pix);
					bool noAltKeyDown = ! (modifiers.CompareTo(Keys.Alt) == 0);
					TabMarker tabMarker = new TabMarker(this, log, noAltKeyDown);
					double log2 = tabMarker.getOrigin();
					int pix2 = (int) Math.Round(transformLog(log2));
					if (tabMarker.grab(pix2, log2, 0)) {
						grabbedMarker = tabMarker;
					}
					// The whole ruler is repainted because a new tab may have been added.
					Invalidate();
				}
			}
			
			setCursor(e.X, e.Y);
		}
		
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			Keys modifiers = ModifierKeys;
			
			// Release disposes any guide line and ends the drag; other buttons leave a drag in
			// place.
			if ((e.Button == MouseButtons.Left) && (grabbedMarker != null))
			{
				grabbedMarker.release();
				grabbedMarker = null;
			}
			
			setCursor(e.X, e.Y);
		}
	}
	
}
