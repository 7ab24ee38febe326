using System;
using System.Drawing;

namespace GaltaVan.Drawing
{
	/// <summary>
	/// A pen whose width is in the page units of the HybridGraphics it draws on; width 0 draws
	/// the thinnest line the device has.
	/// </summary>
	public class HybridPen : IDisposable
	{
		private Pen pen;

		public HybridPen(Color color) : this(color, 0)
		{
		}

		public HybridPen(Color color, float width)
		{
			pen = new Pen(color, width);
		}

		public Color Color
		{
			get { return pen.Color; }
		}

		public float Width
		{
			get { return pen.Width; }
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
