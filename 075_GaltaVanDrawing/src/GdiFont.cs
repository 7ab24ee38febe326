/*
 * Creates and owns a System.Drawing Font from family, size, style, unit and GDI character set;
 * Dispose frees it once, and ToFont returns null afterwards.
 */
using System;
using System.Drawing;

namespace GaltaVan.Drawing
{
	/// <summary>A font that a GdiGraphics draws text with.</summary>
	public class GdiFont : IDisposable
	{
		private Font font;

		public GdiFont(FontFamily family, float size, FontStyle style, GraphicsUnit unit, byte gdiCharSet)
		{
			font = new Font(family, size, style, unit, gdiCharSet);
		}

		public Font ToFont()
		{
			return font;
		}

		public void Dispose()
		{
			if (font != null)
				font.Dispose();
			font = null;
		}
	}
}
