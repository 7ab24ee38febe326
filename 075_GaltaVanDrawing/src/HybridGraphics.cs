using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace GaltaVan.Drawing
{
	/// <summary>
	/// Draws with HybridPen, HybridBrush and HybridFont through a Graphics in that Graphics' own
	/// page unit, page scale and transform (screen, printer, metafile). With
	/// ResolutionIndependentText set, text is measured and drawn with typographic layout, so
	/// its size in page units is the same on every device.
	/// </summary>
	public class HybridGraphics : IDisposable
	{
		private Graphics graphics;
		private readonly GraphicsType graphicsType;
		private readonly bool ownsGraphics;
		private bool resolutionIndependentText;
		private GdiGraphics gdiGraphics;
		private Bitmap bitmap;

		public HybridGraphics(Graphics graphics, GraphicsType graphicsType) : this(graphics, graphicsType, false)
		{
		}

		/// <param name="ownsGraphics">Dispose disposes the graphics too.</param>
		public HybridGraphics(Graphics graphics, GraphicsType graphicsType, bool ownsGraphics)
		{
			this.graphics = graphics;
			this.graphicsType = graphicsType;
			this.ownsGraphics = ownsGraphics;
			if (graphics.DpiX == 0)
			{
				// libgdiplus records nothing into a metafile and gives the graphics of one being
				// recorded no resolution, which no transform or font size survives (a report graph's
				// copy failed): its drawing goes to a bitmap at the screen's resolution instead.
				bitmap = new Bitmap(1, 1);
				this.graphics = Graphics.FromImage(bitmap);
				this.ownsGraphics = true;
			}
		}

		public Graphics Graphics
		{
			get { return graphics; }
		}

		public GraphicsType GraphicsType
		{
			get { return graphicsType; }
		}

		/// <summary>The same target, drawn on in device pixels.</summary>
		public GdiGraphics GdiGraphics
		{
			get
			{
				if (gdiGraphics == null)
					gdiGraphics = new GdiGraphics(graphics);
				return gdiGraphics;
			}
		}

		public GraphicsUnit PageUnit
		{
			get { return graphics.PageUnit; }
			set { graphics.PageUnit = value; }
		}

		public float PageScale
		{
			get { return graphics.PageScale; }
			set { graphics.PageScale = value; }
		}

		public Matrix Transform
		{
			get { return graphics.Transform; }
			set { graphics.Transform = value; }
		}

		public RectangleF ClipBounds
		{
			get { return graphics.ClipBounds; }
		}

		public float DpiX
		{
			get { return graphics.DpiX; }
		}

		public float DpiY
		{
			get { return graphics.DpiY; }
		}

		public bool ResolutionIndependentText
		{
			get { return resolutionIndependentText; }
			set
			{
				resolutionIndependentText = value;
				graphics.TextRenderingHint = value ? TextRenderingHint.AntiAlias : TextRenderingHint.SystemDefault;
			}
		}

		/// <summary>The layout that text is measured and drawn with.</summary>
		public StringFormat TextFormat
		{
			get { return resolutionIndependentText ? StringFormat.GenericTypographic : StringFormat.GenericDefault; }
		}

		public IntPtr GetHdc()
		{
			return graphics.GetHdc();
		}

		public void ReleaseHdc(IntPtr hdc)
		{
			graphics.ReleaseHdc(hdc);
		}

		public void DrawLine(HybridPen pen, PointF pt1, PointF pt2)
		{
			graphics.DrawLine(pen.ToPen(), pt1, pt2);
		}

		public void DrawLine(HybridPen pen, float x1, float y1, float x2, float y2)
		{
			graphics.DrawLine(pen.ToPen(), x1, y1, x2, y2);
		}

		public void DrawRectangle(HybridPen pen, RectangleF rect)
		{
			DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
		}

		public void DrawRectangle(HybridPen pen, float x, float y, float width, float height)
		{
			graphics.DrawRectangle(pen.ToPen(), x, y, width, height);
		}

		public void FillRectangle(HybridBrush brush, RectangleF rect)
		{
			graphics.FillRectangle(brush.ToBrush(), rect);
		}

		public void FillRectangle(HybridBrush brush, float x, float y, float width, float height)
		{
			graphics.FillRectangle(brush.ToBrush(), x, y, width, height);
		}

		public void FillPolygon(HybridBrush brush, PointF[] points)
		{
			graphics.FillPolygon(brush.ToBrush(), points);
		}

		public void DrawRoundedRectangle(HybridPen pen, RectangleF rect, SizeF corner)
		{
			using (GraphicsPath path = RoundedRectangle(rect, corner))
				graphics.DrawPath(pen.ToPen(), path);
		}

		public void DrawRoundedRectangle(HybridPen pen, float x, float y, float width, float height, float cornerWidth, float cornerHeight)
		{
			DrawRoundedRectangle(pen, new RectangleF(x, y, width, height), new SizeF(cornerWidth, cornerHeight));
		}

		public void FillRoundedRectangle(HybridBrush brush, RectangleF rect, SizeF corner)
		{
			using (GraphicsPath path = RoundedRectangle(rect, corner))
				graphics.FillPath(brush.ToBrush(), path);
		}

		public void FillRoundedRectangle(HybridBrush brush, float x, float y, float width, float height, float cornerWidth, float cornerHeight)
		{
			FillRoundedRectangle(brush, new RectangleF(x, y, width, height), new SizeF(cornerWidth, cornerHeight));
		}

		public void DrawString(string text, HybridFont font, HybridBrush brush, RectangleF layoutRect)
		{
			graphics.DrawString(text, font.Font, brush.ToBrush(), layoutRect, TextFormat);
		}

		public void DrawString(string text, Font font, Brush brush, float x, float y)
		{
			graphics.DrawString(text, font, brush, x, y, TextFormat);
		}

		public SizeF MeasureString(string text, HybridFont font)
		{
			return MeasureString(text, font.Font);
		}

		public SizeF MeasureString(string text, Font font)
		{
			return graphics.MeasureString(text, font, new PointF(0, 0), TextFormat);
		}

		/// <summary>The outline of a rectangle whose corners are quarter ellipses of the corner size.</summary>
		internal static GraphicsPath RoundedRectangle(RectangleF rect, SizeF corner)
		{
			float cw = Math.Min(corner.Width * 2, rect.Width), ch = Math.Min(corner.Height * 2, rect.Height);
			GraphicsPath path = new GraphicsPath();
			if (cw <= 0 || ch <= 0)
			{
				path.AddRectangle(rect);
				return path;
			}
			path.AddArc(rect.X, rect.Y, cw, ch, 180, 90);
			path.AddArc(rect.Right - cw, rect.Y, cw, ch, 270, 90);
			path.AddArc(rect.Right - cw, rect.Bottom - ch, cw, ch, 0, 90);
			path.AddArc(rect.X, rect.Bottom - ch, cw, ch, 90, 90);
			path.CloseFigure();
			return path;
		}

		public void Dispose()
		{
			if (ownsGraphics && graphics != null)
				graphics.Dispose();
			graphics = null;
			if (bitmap != null)
				bitmap.Dispose();
		}
	}
}
