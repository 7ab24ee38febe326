/*
 * Draws lines, rectangles, rounded rectangles, fills and text on a wrapped Graphics so that pen
 * widths and fills land in device pixels. Each figure method first maps its coordinates through
 * ToDevice (world transform, then page unit and scale). It then hands the drawing to InPixels,
 * which switches the Graphics to identity transform, pixel unit and scale 1, and restores the
 * caller's state afterwards. Pen and fill colours in the RasterOp overloads pass through ColorFor,
 * which inverts them for any op but CopyPen. Only a GdiGraphics made by FromHwnd disposes its
 * Graphics.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaltaVan.Drawing
{
	/// <summary>
	/// Draws with GdiPen, GdiBrush and GdiFont: figures are given in the graphics' own coordinates
	/// (its transform and page unit) and drawn in device pixels, pens as thick as in GDI. GDI+ has no raster operations:
	/// a RasterOp other than CopyPen draws the figure in the colour that XOR with a white target
	/// gives, so it shows; taking it away is left to the next repaint of the target.
	/// </summary>
	public class GdiGraphics : IDisposable
	{
		private Graphics graphics;
		/// <summary>
		/// When true, Dispose disposes the Graphics; only FromHwnd sets it.
		/// </summary>
		private readonly bool ownsGraphics;

		public GdiGraphics(Graphics graphics) : this(graphics, false)
		{
		}

		private GdiGraphics(Graphics graphics, bool ownsGraphics)
		{
			this.graphics = graphics;
			this.ownsGraphics = ownsGraphics;
		}

		public static GdiGraphics FromHwnd(IntPtr hwnd)
		{
			return new GdiGraphics(Graphics.FromHwnd(hwnd), true);
		}

		public Graphics Graphics
		{
			get { return graphics; }
		}

		/// <summary>
		/// Generic so MeasureString can return its size; the drawing callers return a dummy 0. The
		/// finally restores the caller's transform and page settings even when drawing throws.
		/// </summary>
		private T InPixels<T>(Func<T> draw)
		{
			GraphicsState state = graphics.Save();
			try
			{
				graphics.ResetTransform();
				graphics.PageUnit = GraphicsUnit.Pixel;
				graphics.PageScale = 1;
				return draw();
			}
			finally
			{
				graphics.Restore(state);
			}
		}

		/// <summary>Points of the graphics' own coordinates (its transform and page unit) in device
		/// pixels, where a figure is drawn.</summary>
		internal PointF[] ToDevice(params PointF[] points)
		{
			// Graphics.Transform returns a copy, so it is disposed here; the points array is
			// changed in place and also returned.
			using (Matrix world = graphics.Transform)
				world.TransformPoints(points);
			float scaleX = graphics.PageScale, scaleY = graphics.PageScale;
			// Pixel, Display and World keep only the page scale. Example: Point unit at 96 dpi
			// with PageScale 1 gives a factor of 96/72, so (72, 36) becomes (96, 48).
			switch (graphics.PageUnit)
			{
				case GraphicsUnit.Millimeter: scaleX *= graphics.DpiX / 25.4f; scaleY *= graphics.DpiY / 25.4f; break;
				case GraphicsUnit.Inch: scaleX *= graphics.DpiX; scaleY *= graphics.DpiY; break;
				case GraphicsUnit.Point: scaleX *= graphics.DpiX / 72f; scaleY *= graphics.DpiY / 72f; break;
				case GraphicsUnit.Document: scaleX *= graphics.DpiX / 300f; scaleY *= graphics.DpiY / 300f; break;
			}
			for (int i = 0; i < points.Length; i++)
				points[i] = new PointF(points[i].X * scaleX, points[i].Y * scaleY);
			return points;
		}

		private RectangleF ToDevice(RectangleF rect)
		{
			PointF[] corners = ToDevice(rect.Location, new PointF(rect.Right, rect.Bottom));
			// Taking min and max of the two mapped corners keeps width and height positive when
			// the transform mirrors an axis.
			return RectangleF.FromLTRB(Math.Min(corners[0].X, corners[1].X), Math.Min(corners[0].Y, corners[1].Y),
				Math.Max(corners[0].X, corners[1].X), Math.Max(corners[0].Y, corners[1].Y));
		}

		private static Color ColorFor(Color color, RasterOp op)
		{
			// Alpha is kept; red (255,0,0) becomes cyan (0,255,255), the colour that red XOR white
			// gives.
			return op == RasterOp.CopyPen ? color : Color.FromArgb(color.A, 255 - color.R, 255 - color.G, 255 - color.B);
		}

		private Pen PenFor(GdiPen pen, RasterOp op)
		{
			// Cloned so recolouring never changes the shared GdiPen, such as GdiPens.White.
			Pen p = (Pen) pen.ToPen().Clone();
			p.Color = ColorFor(p.Color, op);
			return p;
		}

		public void DrawLine(GdiPen pen, float x1, float y1, float x2, float y2, RasterOp op)
		{
			PointF[] ends = ToDevice(new PointF(x1, y1), new PointF(x2, y2));
			InPixels(() => { using (Pen p = PenFor(pen, op)) graphics.DrawLine(p, ends[0], ends[1]); return 0; });
		}

		public void DrawLine(GdiPen pen, Point pt1, Point pt2, RasterOp op)
		{
			DrawLine(pen, pt1.X, pt1.Y, pt2.X, pt2.Y, op);
		}

		public void DrawRectangle(GdiPen pen, RectangleF rect, RasterOp op)
		{
			rect = ToDevice(rect);
			InPixels(() => { using (Pen p = PenFor(pen, op)) graphics.DrawRectangle(p, rect.X, rect.Y, rect.Width, rect.Height); return 0; });
		}

		public void DrawRoundedRectangle(GdiPen pen, RectangleF rect, SizeF corner, RasterOp op)
		{
			// The corner size is mapped as a rectangle at rect's location, so it gets the same
			// scaling as the rectangle itself.
			RectangleF cornerRect = ToDevice(new RectangleF(rect.Location, corner));
			corner = cornerRect.Size;
			rect = ToDevice(rect);
			InPixels(() =>
			{
				using (Pen p = PenFor(pen, op))
				using (GraphicsPath path = HybridGraphics.RoundedRectangle(rect, corner))
					graphics.DrawPath(p, path);
				return 0;
			});
		}

		public void FillRectangle(GdiBrush brush, RectangleF rect, RasterOp op)
		{
			// A brush that is not a SolidBrush fills in black, which becomes white under any op
			// but CopyPen.
			Color color = brush.ToBrush() is SolidBrush ? ((SolidBrush) brush.ToBrush()).Color : Color.Black;
			rect = ToDevice(rect);
			InPixels(() => { using (Brush b = new SolidBrush(ColorFor(color, op))) graphics.FillRectangle(b, rect); return 0; });
		}

		public void FillRectangle(GdiBrush brush, Rectangle rect)
		{
			RectangleF deviceRect = ToDevice(rect);
			// This overload takes no RasterOp and fills with the brush unchanged.
			InPixels(() => { graphics.FillRectangle(brush.ToBrush(), deviceRect); return 0; });
		}

		public void FillRectangle(GdiBrush brush, int x, int y, int width, int height)
		{
			FillRectangle(brush, new Rectangle(x, y, width, height));
		}

		public void DrawString(string text, GdiFont font, GdiBrush brush, Rectangle bounds)
		{
			// The bounds are passed without ToDevice, so they are read as device pixels.
			InPixels(() => { graphics.DrawString(text, font.ToFont(), brush.ToBrush(), bounds); return 0; });
		}

		public SizeF MeasureString(string text, GdiFont font)
		{
			// The size comes back in device pixels, not in the caller's page units.
			return InPixels(() => graphics.MeasureString(text, font.ToFont()));
		}

		public void Dispose()
		{
			if (ownsGraphics && graphics != null)
				graphics.Dispose();
			// Cleared whether or not owned, so a borrowed Graphics is only let go, not disposed.
			graphics = null;
		}
	}
}
