using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaltaVan.Drawing
{
	/// <summary>
	/// A pen of a GdiGraphics, its width in device pixels; a width of 0 or less is a cosmetic
	/// pen, one pixel wide.
	/// </summary>
	public class GdiPen : IDisposable
	{
		private Pen pen;

		public GdiPen(Color color, float width)
		{
			pen = new Pen(color, width <= 0 ? 1 : width);
		}

		public DashStyle DashStyle
		{
			get { return pen.DashStyle; }
			set { pen.DashStyle = value; }
		}

		public Color Color
		{
			get { return pen.Color; }
		}

		public Pen ToPen()
		{
			return pen;
		}

		public void Dispose()
		{
			if (pen != null)
				pen.Dispose();
			pen = null;
		}
	}
}
