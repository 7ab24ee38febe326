using System;
using System.Drawing;
using GaltaVan.Drawing;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>
	/// A piece of RTF (a whole document or a fragment) drawn in a rectangle whose width it wraps
	/// to; the rectangle is in the page units of the graphics it is drawn on.
	/// </summary>
	public class SimpleRichText
	{
		private string rtfText = "";
		private Font defaultFont = new Font("Times New Roman", 12f);
		private Color defaultTextColor = Color.Black;
		private RectangleF layoutRectangle;
		private RichTextCore core;

		public string RtfText
		{
			get { return rtfText; }
			set { rtfText = value ?? ""; core = null; }
		}

		public Font DefaultFont
		{
			get { return defaultFont; }
			set { defaultFont = value; core = null; }
		}

		public Color DefaultTextColor
		{
			get { return defaultTextColor; }
			set { defaultTextColor = value; }
		}

		public RectangleF LayoutRectangle
		{
			get { return layoutRectangle; }
			set { layoutRectangle = value; }
		}

		private RichTextArea Area(HybridGraphics g)
		{
			if (core == null)
			{
				RtfParser parser = new RtfParser(rtfText);
				parser.DefaultFont = defaultFont;
				core = new RichTextCore(parser.GetDocumentText());
			}
			RichTextArea area = new RichTextArea(core);
			area.LayoutRectangle = new RectangleF(0, 0, layoutRectangle.Width, layoutRectangle.Height);
			area.DefaultTextColor = defaultTextColor;
			return area;
		}

		/// <summary>The size of the text in the page units of <paramref name="g"/>.</summary>
		public SizeF CalculateSize(HybridGraphics g)
		{
			SizeF size = Area(g).CalculateSize(g, true);
			float k = RichTextArea.PageUnitsPerPoint(g.Graphics);
			return new SizeF(size.Width * k, size.Height * k);
		}

		public void Draw(HybridGraphics g, RectangleF rect)
		{
			Area(g).DrawAt(g, rect.Location);
		}
	}
}
