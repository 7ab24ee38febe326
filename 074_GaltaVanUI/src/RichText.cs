using System;
using System.Drawing;
using System.Text;
using GaltaVan.Drawing;
using GaltaVan.UI.RichTexts;

namespace GaltaVan.UI
{
	/// <summary>
	/// Measures and draws an RTF text (a document or a fragment such as "x{\sub 0}") in sizes of a
	/// resolution: units per inch (1440 for twips), or the device's pixels when none is given.
	/// Also converts between plain text, RTF fragments and whole RTF documents.
	/// </summary>
	public class RichText
	{
		private readonly int resolution;
		private string rtf = "";
		private Font defaultFont = new Font("Times New Roman", 12f);
		private RichTextCore core;

		public RichText() : this(0)
		{
		}

		public RichText(int resolution)
		{
			this.resolution = resolution;
		}

		public void setText(string rtf)
		{
			this.rtf = rtf ?? "";
			core = null;
		}

		public void setDefaultFont(Font font)
		{
			defaultFont = font;
			core = null;
		}

		public void setDefaultFont(FontDescr font)
		{
			setDefaultFont(ToFont(font));
		}

		private static Font ToFont(FontDescr font)
		{
			using (HybridFont hf = font.ToPhysicalFont())
				return hf.ToFont();
		}

		private float UnitsPerPoint(Graphics g)
		{
			return (resolution > 0 ? resolution : g.DpiX) / 72f;
		}

		private RichTextArea Area(Graphics g, int width)
		{
			if (core == null)
				core = new RichTextCore(Parse(rtf, defaultFont));
			RichTextArea area = new RichTextArea(core);
			area.LayoutRectangle = new RectangleF(0, 0, width > 0 ? width / UnitsPerPoint(g) * RichTextArea.PageUnitsPerPoint(g) : float.PositiveInfinity, float.PositiveInfinity);
			return area;
		}

		/// <summary>The size of the text wrapped at <paramref name="width"/> (0: unwrapped), in the resolution's units.</summary>
		public Size calculateSize(Graphics g, int width)
		{
			SizeF size = Area(g, width).CalculateSize(new HybridGraphics(g, GraphicsType.Any), true);
			float k = UnitsPerPoint(g);
			return new Size((int) Math.Ceiling(size.Width * k), (int) Math.Ceiling(size.Height * k));
		}

		public Size calculateSize(HybridGraphics g, int width)
		{
			return calculateSize(g.Graphics, width);
		}

		/// <summary>Draws the text at (x, y) in the device's pixels, wrapped at <paramref name="width"/> pixels (0: unwrapped).</summary>
		public void draw(Graphics g, int x, int y, int width, int height)
		{
			System.Drawing.Drawing2D.GraphicsState state = g.Save();
			try
			{
				g.PageUnit = GraphicsUnit.Pixel;
				g.PageScale = 1;
				int pointWidth = width > 0 ? (int) (width / (g.DpiX / 72f) * UnitsPerPoint(g)) : 0;
				Area(g, pointWidth).DrawAt(new HybridGraphics(g, GraphicsType.Any), new PointF(x, y));
			}
			finally
			{
				g.Restore(state);
			}
		}

		internal static RichTextData Parse(string rtf, Font defaultFont)
		{
			RtfParser parser = new RtfParser(rtf);
			parser.DefaultFont = defaultFont;
			return parser.GetDocumentText();
		}

		/// <summary>An RTF fragment that shows <paramref name="plainText"/> as it is.</summary>
		public static string convertPlainTextToRTF(string plainText)
		{
			if (plainText == null)
				return null;
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < plainText.Length; i++)
			{
				char ch = plainText[i];
				switch (ch)
				{
					case '\\': case '{': case '}': sb.Append('\\').Append(ch); break;
					case '\t': sb.Append("\\tab "); break;
					case '\r':
						if (i + 1 < plainText.Length && plainText[i + 1] == '\n')
							i++;
						sb.Append("\\par ");
						break;
					case '\n': sb.Append("\\par "); break;
					default:
						if (ch < 128)
							sb.Append(ch);
						else
							sb.Append("\\u").Append((int) (short) ch).Append('?');
						break;
				}
			}
			return sb.ToString();
		}

		/// <summary>The text of an RTF document or fragment, paragraphs and line breaks as new lines.</summary>
		public static string convertRTFtoPlainText(string rtf)
		{
			if (rtf == null)
				return null;
			return Parse(rtf, new Font("Times New Roman", 12f)).Text
				.Replace(RichTextData.ParagraphMark, '\n').Replace(RichTextData.LineBreak, '\n');
		}

		/// <summary>A whole RTF document of a fragment, its unformatted text in <paramref name="font"/>.</summary>
		public static string convertSimpleRTFtoFullRTF(string simpleRtf, Font font)
		{
			return new RtfWriter(Parse(simpleRtf ?? "", font)).GenerateRTFString();
		}

		public static string convertSimpleRTFtoFullRTF(string simpleRtf, FontDescr font)
		{
			return convertSimpleRTFtoFullRTF(simpleRtf, ToFont(font));
		}
	}
}
