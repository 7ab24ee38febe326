using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaltaVan.Drawing
{
	/// <summary>
	/// Draws in device pixels with GdiPen, GdiBrush and GdiFont. GDI+ has no raster operations:
	/// a RasterOp other than CopyPen draws the figure in the colour that XOR with a white target
	/// gives, so it shows; taking it away is left to the next repaint of the target.
	/// </summary>
	public class GdiGraphics : IDisposable
	{
		private Graphics graphics;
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

		private static Color ColorFor(Color color, RasterOp op)
		{
			return op == RasterOp.CopyPen ? color : Color.FromArgb(color.A, 255 - color.R, 255 - color.G, 255 - color.B);
		}

		private Pen PenFor(GdiPen pen, RasterOp op)
		{
			Pen p = (Pen) pen.ToPen().Clone();
			p.Color = ColorFor(p.Color, op);
			return p;
		}

		public void DrawLine(GdiPen pen, float x1, float y1, float x2, float y2, RasterOp op)
		{
			InPixels(() => { using (Pen p = PenFor(pen, op)) graphics.DrawLine(p, x1, y1, x2, y2); return 0; });
		}

		public void DrawLine(GdiPen pen, Point pt1, Point pt2, RasterOp op)
		{
			DrawLine(pen, pt1.X, pt1.Y, pt2.X, pt2.Y, op);
		}

		public void DrawRectangle(GdiPen pen, RectangleF rect, RasterOp op)
		{
			InPixels(() => { using (Pen p = PenFor(pen, op)) graphics.DrawRectangle(p, rect.X, rect.Y, rect.Width, rect.Height); return 0; });
		}

		public void DrawRoundedRectangle(GdiPen pen, RectangleF rect, SizeF corner, RasterOp op)
		{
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
			Color color = brush.ToBrush() is SolidBrush ? ((SolidBrush) brush.ToBrush()).Color : Color.Black;
			InPixels(() => { using (Brush b = new SolidBrush(ColorFor(color, op))) graphics.FillRectangle(b, rect); return 0; });
		}

		public void FillRectangle(GdiBrush brush, Rectangle rect)
		{
			InPixels(() => { graphics.FillRectangle(brush.ToBrush(), rect); return 0; });
		}

		public void FillRectangle(GdiBrush brush, int x, int y, int width, int height)
		{
			FillRectangle(brush, new Rectangle(x, y, width, height));
		}

		public void DrawString(string text, GdiFont font, GdiBrush brush, Rectangle bounds)
		{
			InPixels(() => { graphics.DrawString(text, font.ToFont(), brush.ToBrush(), bounds); return 0; });
		}

		public SizeF MeasureString(string text, GdiFont font)
		{
			return InPixels(() => graphics.MeasureString(text, font.ToFont()));
		}

		public void Dispose()
		{
			if (ownsGraphics && graphics != null)
				graphics.Dispose();
			graphics = null;
		}
	}
}
