/*
 * Draws a ruler strip, horizontal or vertical, that labels positions on the report paper, measured
 * from the low paper margin, and marks subdivisions between labels. OnPaint caches the client
 * rectangle and this control's offset from the editor's coordinate origin. transformLog and
 * inverseTransformPix use that offset with the editor's TransformXY to map between ruler pixels
 * and logical paper positions. drawCoordsAndTicks builds on those mappings and on the PaperInfo
 * margins to choose a label spacing and draw labels and ticks. The invalidate helpers turn
 * rectangles given in "normal" ruler coordinates back into client rectangles.
 */
using GaltaVan.LabAssistant.Util;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Report
{
	public class TestControl : System.Windows.Forms.Control
	{
		protected ReportEditor editor;
		protected PaperInfo paperInfo;
		/// <summary>
		/// Chooses the measured axis: true uses X, paper width and left/right margins, false uses
		/// Y, paper height and top/bottom margins.
		/// </summary>
		protected bool isHorizontal;

		// graphics resources
		protected static readonly Brush greyBrush = SystemBrushes.Control;
		protected static readonly Brush darkGreyBrush = SystemBrushes.ControlDark;
		protected static readonly Brush whiteBrush = new SolidBrush(Color.White);
		protected static readonly Brush blackBrush = new SolidBrush(Color.Black);
		protected static readonly Pen blackPen = new Pen(Color.Black);
		protected const int DEFAULT_OUTER_SCALE_HEIGHT = 24;
		protected const int INNER_SCALE_HEIGHT = 14;
		protected static readonly Font horzScaleFont = new Font("Arial", 7, GraphicsUnit.Point);
		protected static readonly Font vertScaleFont = new Font("Arial", 7, GraphicsUnit.Point);

		// adjacent tick mark spacing constant
		protected const int MIN_PIX_TICK_SPACING = 8;

		// G Other Constants
		// * Tick marks
		protected const int BIG_TICK_HEIGHT = 6;
		protected const int SMALL_TICK_HEIGHT = 2;

		// * invalidation padding
		protected const int INVALIDATION_PAD = 10;

		// tick type constants
		private const int TICKTYPE_COORD = 0;
		private const int TICKTYPE_BIGTICK = 1;
		private const int TICKTYPE_SMALLTICK = 2;

		// G Cache Store
		internal AxisData axisData = new AxisData();

		// cached paint info;
		private Rectangle cachedPaintClientRect;
		/// <summary>
		/// Set in OnPaint as this control's position minus the editor origin; added when going from
		/// pixels to logical units and subtracted going back.
		/// </summary>
		private int xCoordOriginOffset, yCoordOriginOffset;

		// ruler units
		private double unitLogSpacing = UnitUtil.fromInch(1);
		private int unitIncrement = 1;
		/// <summary>
		/// Caps subdivision at 2^2, so labels are never closer than a quarter of unitLogSpacing.
		/// </summary>
		private int unitMaxShift = 2;
		private double tabGridSpacing = UnitUtil.fromInch(0.125);

		// constants
		protected static readonly double MINIMUM_MARGIN_LEFTOVER = UnitUtil.fromCM(2.5);

		/// <summary>
		/// Captures the PaperInfo reference once here; Opaque plus UserPaint means no background
		/// erase, so painting code must cover the whole area itself.
		/// </summary>
		public TestControl(ReportEditor editor, bool isHorizontal)
		{
			this.editor = editor;
			this.isHorizontal = isHorizontal;
			paperInfo = editor.ReportManager.PaperInfo;

			SetStyle (ControlStyles.Opaque, true);
			SetStyle (ControlStyles.UserPaint, true);
		}

		////////////////////////////////////////////////////////////////////////
		// ruler measurement helper functions
		////////////////////////////////////////////////////////////////////////
		protected double getCoordPaperLeftEdge ()
		{
			return 0;
		}
		protected double getCoordPaperRightEdge ()
		{
			return paperInfo.extent.X;
		}
		protected double getCoordPaperTopEdge ()
		{
			return 0;
		}
		protected double getCoordPaperBottomEdge ()
		{
			return paperInfo.extent.Y;
		}
		protected double getCoordLeftMargin ()
		{
			return getCoordPaperLeftEdge() + paperInfo.topLeftMargin.X;
		}
		protected double getCoordRightMargin ()
		{
			return getCoordPaperRightEdge() - paperInfo.bottomRightMargin.X;
		}
		protected double getCoordTopMargin ()
		{
			return getCoordPaperTopEdge() + paperInfo.topLeftMargin.Y;
		}
		protected double getCoordBottomMargin ()
		{
			return getCoordPaperBottomEdge() - paperInfo.bottomRightMargin.Y;
		}
		/// <summary>
		/// "Low" is the left or top margin and "high" the right or bottom one, picked by the axis
		/// flag rather than by isHorizontal.
		/// </summary>
		protected double getCoordLowMargin (bool horizontal)
		{
			if (horizontal)
				return getCoordLeftMargin();
			else
				return getCoordTopMargin();
		}
		protected double getCoordHighMargin (bool horizontal)
		{
			if (horizontal)
				return getCoordRightMargin();
			else
				return getCoordBottomMargin();
		}

		////////////////////////////////////////////////////////////////////////
		// more drawing helper functions
		////////////////////////////////////////////////////////////////////////
		protected void fillAbsRect (Graphics g, int left, int top, int right, int bottom, Brush brush)
		{
			g.FillRectangle (brush, left, top, right-left, bottom-top);
		}
		protected void fillAbsRect (Graphics g, float left, float top, float right, float bottom, Brush brush)
		{
			g.FillRectangle (brush, left, top, right-left, bottom-top);
		}

		/// <summary>
		/// Negative shift multiplies, positive shift divides: shiftRight(3, -2) is 12,
		/// shiftRight(12, 2) is 3; a negative value rounds toward negative infinity, so
		/// shiftRight(-3, 1) is -2.
		/// </summary>
		private int shiftRight (int value, int shift)
		{
			if (shift < 0)
				return value << -shift;
			else
				return value >> shift;
		}
		/// <summary>
		/// Same scaling in floating point without rounding: shiftRight(1.0, 2) is 0.25 and
		/// shiftRight(1.0, -3) is 8.0.
		/// </summary>
		private double shiftRight (double value, int shift)
		{
			return value * Math.Pow(2, -shift);
		}

		/// <summary>
		/// Floor of log base 2 found by doubling: log2(8) and log2(10) are both 3; values of 1 or
		/// less give 0.
		/// </summary>
		private int log2 (int value)
		{
			int cur = 0;

			int top = 1;
			int topx2 = top + top;

			while (topx2 <= value)
			{
				top = topx2;
				topx2 = top + top;
				cur++;
			}

			return cur;
		}

		/// <summary>
		/// True when the low shift bits of value are zero, i.e. value is a multiple of 2^shift:
		/// (12, 2) is true, (6, 2) is false, (-4, 2) is true.
		/// </summary>
		protected bool isEvenShift (int value, int shift)
		{
			return (((value >> shift) << shift) == value);
		}
		protected Rectangle getCachedPaintClientRect ()
		{
			return cachedPaintClientRect;
		}

		/// <summary>
		/// Valid only after OnPaint has set the origin offsets; transformLog below is its inverse.
		/// </summary>
		protected double inverseTransformPix (int pix)
		{
			TransformXY tr = editor.getTransformXY();
			if (isHorizontal)
				return tr.InverseTransformX (pix + xCoordOriginOffset);
			else
				return tr.InverseTransformY (pix + yCoordOriginOffset);
		}
		protected float transformLog (double logPos)
		{
			TransformXY tr = editor.getTransformXY();
			if (isHorizontal)
				return (float) (tr.TransformX (logPos) - xCoordOriginOffset);
			else
				return (float) (tr.TransformY (logPos) - yCoordOriginOffset);
		}
		protected int roundTransformLog (double logPos)
		{
			return (int) Math.Round (transformLog (logPos));
		}

		/// <summary>
		/// Measures across the ruler from the bottom edge (horizontal) or right edge (vertical),
		/// the frame invalidateNormalRect takes.
		/// </summary>
		protected int toPixNormal (int xPix, int yPix)
		{
			if (isHorizontal)
				return Height - yPix;
			else
				return Width - xPix;
		}

        internal class AxisData
        {
            public AxisData()
            {
            }
        }

        // normal system for horizontal rulerbars: origin is lower left
		protected  void drawCoordsAndTicks (Graphics g, Rectangle paintRect)
		{
			TransformXY tr = editor.getTransformXY();

			double logBegin = inverseTransformPix (isHorizontal ? paintRect.Left : paintRect.Top);
			inverseTransformPix (isHorizontal ? paintRect.Right : paintRect.Bottom);

			// convert the sizes to normal coords
			int pixLow, pixNormalLow;
			Rectangle ctrlRect = getCachedPaintClientRect();
			if (isHorizontal)
			{
				pixLow = ctrlRect.Top;
				pixNormalLow = ctrlRect.Bottom;
			}
			else
			{
				pixLow = ctrlRect.Left;
				pixNormalLow = ctrlRect.Right;
			}
			// Middle of the ruler's thickness; labels and ticks are centered on this line.
			int pixLeth = (pixLow + pixNormalLow) / 2;

			double maxLog = (isHorizontal ? paperInfo.extent.X : paperInfo.extent.Y);

			// compute the shift factor
			// * compute the widest unit label
			int unitOverall = (int) ((maxLog / unitLogSpacing) * unitIncrement);
			int widthUnitNumberString = (int) g.MeasureString(unitOverall.ToString(), horzScaleFont).Width;
			// Labels adjacent to each other need a full label width of room; at positive shifts
			// ticks sit between labels, so half a width suffices.
			int zeroTickMinSpace = widthUnitNumberString + 4;
			int posTickMinSpace = widthUnitNumberString / 2 + 4;
			// * compute unitShift
			int minUnitShift = -log2 ((int) (maxLog / unitLogSpacing));
			int unitShift;

			// Refines the shift one step at a time while the next, halved spacing still gives
			// enough pixels, never beyond unitMaxShift.
			for (unitShift = minUnitShift; (unitShift+1) <= unitMaxShift; )
			{
				int nextUnitShift = unitShift+1;
				double nextDisplayLogSpacing = shiftRight (unitLogSpacing, nextUnitShift);

				int pspacing = (int) tr.ScaleX (nextDisplayLogSpacing);

				int minTickSpacing = (nextUnitShift > 0 ? posTickMinSpace : zeroTickMinSpace);

				if (pspacing < minTickSpacing)
					break;

				unitShift = nextUnitShift;
			}

			double displayLogSpacing = shiftRight (unitLogSpacing, unitShift);

			// compute displayCoordLower
			double rulerLogBegin = (isHorizontal ? getCoordLeftMargin() : getCoordTopMargin());
			// Index counted from the low margin; backing off two steps lets a label centered just
			// before the paint area still draw its visible part.
			int firstI = (int) ((logBegin - rulerLogBegin) / displayLogSpacing - 2);

			// value that's big enough to show the largest tick
			int tickOutpixterminus = (isHorizontal ? paintRect.Right : paintRect.Bottom) + 8;
			Font monofont = isHorizontal ? horzScaleFont : vertScaleFont;

			// special string formatting object for aligning ticks with tick marks
			StringFormat alignTickFormat = new StringFormat (StringFormat.GenericDefault);
			alignTickFormat.Alignment = StringAlignment.Center;
			alignTickFormat.LineAlignment = StringAlignment.Center;

			// rotation values
			Matrix originalTransform = g.Transform;
			Matrix rotatedTransform = originalTransform.Clone();
			rotatedTransform.Rotate (-90);

			// the big for loop
			for (int i = firstI + 1; ; i++)
			{
				double displayLog = displayLogSpacing * i + rulerLogBegin;

				// stop when it goes past the log max
				if (displayLog >= maxLog)
					break;

				// start when it goes past the lower boundary
				if (displayLog < 0)
					continue;

				// get tick type
				int displayType = TICKTYPE_COORD;
				// With shift 2, multiples of 4 get labels, other even indices big ticks, odd
				// indices small ticks; at shift 0 or below every index gets a label.
				if (unitShift > 0)	// is there any tick modulus?
				{
					if (isEvenShift (i, unitShift))
						displayType = TICKTYPE_COORD;
					else if (isEvenShift (i, unitShift-1))
						displayType = TICKTYPE_BIGTICK;
					else
						displayType = TICKTYPE_SMALLTICK;
				}

				// tick position
				float pixTickPos = transformLog (displayLog);

				// * break if it is already too large
				if (pixTickPos > tickOutpixterminus)
					break;

				// compute tick info
				switch (displayType)
				{
				case TICKTYPE_COORD:
					// Uses the int overload because i is int: shift 2, i = 8 gives 2; shift -3, i
					// = 1 gives 8.
					double unitOverallDouble = shiftRight (i, unitShift) * unitIncrement;
					// The margin position itself gets no label, and positions before it show their
					// distance as a positive number.
					if (unitOverallDouble == 0)
						continue;
					// drop negatives
					if (unitOverallDouble < 0)
						unitOverallDouble = -unitOverallDouble;
					string strTickPos = unitOverallDouble.ToString();
					if (isHorizontal)
						g.DrawString (strTickPos, monofont, blackBrush, new RectangleF(pixTickPos-20, pixLeth-7, 40, 14), alignTickFormat);
					else
					{
						g.Transform = rotatedTransform;
						// Under the rotation a point (x, y) lands at device (y, -x), so
						// -pixTickPos centers the 40 by 14 box on the tick along Y and pixLeth
						// places it across.
						RectangleF rectTickDestination = new RectangleF((-pixTickPos) - 20, pixLeth - 7, 40, 14);
						g.DrawString(strTickPos, monofont, blackBrush, rectTickDestination, alignTickFormat);
						g.Transform = originalTransform;
					}
					break;
				case TICKTYPE_BIGTICK:
				case TICKTYPE_SMALLTICK:

					// Ticks are drawn centered on the middle line, 6 pixels long for big and 2 for
					// small.
					int pixTickLength = (displayType == TICKTYPE_BIGTICK ? BIG_TICK_HEIGHT : SMALL_TICK_HEIGHT);

					if (isHorizontal)
						g.DrawLine (blackPen, pixTickPos, pixLeth-pixTickLength/2, pixTickPos, pixLeth+pixTickLength/2);
					else
						g.DrawLine (blackPen, pixLeth-pixTickLength/2, pixTickPos, pixLeth+pixTickLength/2, pixTickPos);
					break;
				}
			}
		}

		/// <summary>
		/// Converts from origin-plus-size form to the interop left/top/right/bottom form.
		/// </summary>
		internal GaltaVan.WinInterop.RECT toRECT(Rectangle rectangle)
		{
			return new GaltaVan.WinInterop.RECT(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
		}

		////////////////////////////////////////////////////////////////////////
		// invalidating functions
		////////////////////////////////////////////////////////////////////////
		// invalidate low-high coordinates
		private Rectangle tmpRectangle = new Rectangle(0,0,0,0);
		/// <summary>
		/// Arguments run along the axis (low to high) and across it in the normal frame; e.g.
		/// horizontal, Height 24, (100, 0, 150, 24) invalidates Rectangle(100, 0, 50, 24).
		/// </summary>
		protected void invalidateNormalRect(int pixLow, int pixNormalLow, int pixHigh, int pixNormalHigh)
		{
			if (isHorizontal)
			{
				int height = Height;
				tmpRectangle.X = pixLow;
				tmpRectangle.Y = height - pixNormalHigh;
				tmpRectangle.Width = pixHigh - pixLow;
				tmpRectangle.Height = pixNormalHigh - pixNormalLow;
			}
			else
			{
				int width = Width;
				tmpRectangle.X = width - pixNormalHigh;
				tmpRectangle.Y = pixLow;
				tmpRectangle.Width = pixNormalHigh - pixNormalLow;
				tmpRectangle.Height = pixHigh - pixLow;
			}

			Invalidate (tmpRectangle);
		}
		// invalidate only the display lines
		protected void invalidateNormalRect(int pixLow, int pixHigh)
		{
			// Covers the full thickness of the ruler between the two axis positions.
			invalidateNormalRect(pixLow, 0, pixHigh, isHorizontal ? Height : Width);
		}

		////////////////////////////////////////////////////////////////////////
		// drawing functions
		////////////////////////////////////////////////////////////////////////
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);

			// draw caches: to save time when drawing
			cachedPaintClientRect = this.ClientRectangle;
			Point origin = editor.getCoordinateOrigin();
			Rectangle thisbounds = this.Bounds;
			// E.g. bounds X 30 and origin X 50 give -20, so ruler pixel 0 is passed to TransformXY
			// as -20.
			xCoordOriginOffset = thisbounds.X - origin.X;
			yCoordOriginOffset = thisbounds.Y - origin.Y;
		}

		#region Mouse Functions

		/// <summary>
		/// The arrow cursor is set whatever the coordinates.
		/// </summary>
		private void setCursor (int xPix, int yPix)
		{
			Cursor setCursor = Cursors.Arrow;

			this.Cursor = setCursor;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);

			Keys lastModifierKeys = ModifierKeys;

			// do work based on mouse state
			if (lastModifierKeys.CompareTo(Keys.Alt) == 0)
			{
				setCursor (e.X, e.Y);
			}
			else
			{
				setCursor (e.X, e.Y);
			}
		}

		#endregion
	}
}
