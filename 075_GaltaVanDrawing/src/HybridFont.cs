using System;
using System.Drawing;

namespace GaltaVan.Drawing
{
	/// <summary>A font that a HybridGraphics draws text with.</summary>
	public class HybridFont : IDisposable
	{
		private Font font;

		public HybridFont(FontFamily family, float size, FontStyle style, GraphicsUnit unit)
		{
			font = new Font(family, size, style, unit);
		}

		public HybridFont(string name, float size, FontStyle style, GraphicsUnit unit)
		{
			font = new Font(name, size, style, unit);
		}

		/// <summary>The font itself; it stays owned by this HybridFont.</summary>
		public Font Font
		{
			get { return font; }
		}

		/// <summary>A new Font like this one, which the caller disposes.</summary>
		public Font ToFont()
		{
			return (Font) font.Clone();
		}

		public void Dispose()
		{
			if (font != null)
				font.Dispose();
			font = null;
		}
	}
}
