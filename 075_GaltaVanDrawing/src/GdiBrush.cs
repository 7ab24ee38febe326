/*
 * Wraps and owns the Brush that a subclass passes in; Dispose frees it once, and ToBrush returns
 * null afterwards.
 */
using System;
using System.Drawing;

namespace GaltaVan.Drawing
{
	/// <summary>A brush that a GdiGraphics fills with.</summary>
	public abstract class GdiBrush : IDisposable
	{
		private Brush brush;

		protected GdiBrush(Brush brush)
		{
			this.brush = brush;
		}

		public Brush ToBrush()
		{
			return brush;
		}

		public void Dispose()
		{
			if (brush != null)
				brush.Dispose();
			brush = null;
		}
	}
}
