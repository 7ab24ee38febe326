using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using GaltaVan.Drawing;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>
	/// Lays out the text of a RichTextCore in a LayoutRectangle (in the page units of the graphics
	/// that measures or draws it, as the report gives its boxes in millimetres; an infinite or zero
	/// width does not wrap) and measures (in points) or draws it through a HybridGraphics. Lines
	/// wrap at spaces; tabs go to the paragraph's tab stops.
	/// </summary>
	public class RichTextArea
	{
		private readonly RichTextCore core;
		private RectangleF layoutRectangle = new RectangleF(0, 0, float.PositiveInfinity, float.PositiveInfinity);
		private Color defaultTextColor = Color.Black;

		/// <summary>A piece of a line: text in one format, at x (points) from the left edge.</summary>
		private class Piece
		{
			public string Text;
			public CharFormat Format;
			public float X, Width, Ascent, Height;
			/// <summary>How far the glyphs' baseline lies below the line's (subscript) or above it (superscript, negative).</summary>
			public float Shift, DrawAscent;
		}

		private class Line
		{
			public readonly List<Piece> Pieces = new List<Piece>();
			public float Y, Height, Ascent, Width, Left;
		}

		public RichTextArea(RichTextCore core)
		{
			this.core = core;
		}

		public RectangleF LayoutRectangle
		{
			get { return layoutRectangle; }
			set { layoutRectangle = value; }
		}

		/// <summary>The colour of text whose format sets none.</summary>
		public Color DefaultTextColor
		{
			get { return defaultTextColor; }
			set { defaultTextColor = value; }
		}

		/// <summary>Page units of <paramref name="g"/> in one point.</summary>
		internal static float PageUnitsPerPoint(Graphics g)
		{
			float unitsPerInch;
			switch (g.PageUnit)
			{
				case GraphicsUnit.Inch: unitsPerInch = 1; break;
				case GraphicsUnit.Millimeter: unitsPerInch = 25.4f; break;
				case GraphicsUnit.Point: unitsPerInch = 72; break;
				case GraphicsUnit.Document: unitsPerInch = 300; break;
				default: unitsPerInch = g.DpiX; break;
			}
			return unitsPerInch / 72f / g.PageScale;
		}

		/// <summary>The size (in points) that the text takes in the LayoutRectangle's width.</summary>
		/// <param name="tight">Leave out the space after the last paragraph.</param>
		public SizeF CalculateSize(HybridGraphics g, bool tight)
		{
			List<Line> lines = Layout(g.Graphics);
			if (lines.Count == 0)
				return SizeF.Empty;
			float width = 0;
			foreach (Line line in lines)
				width = Math.Max(width, line.Left + line.Width);
			Line last = lines[lines.Count - 1];
			float height = last.Y + last.Height;
			if (!tight)
				height += core.RichTextData.GetParagraphFormat(core.RichTextData.ParagraphCount - 1).SpaceAfter;
			return new SizeF(width, height);
		}

		/// <summary>Draws the text with its top left at the top left of the LayoutRectangle (page units
		/// of g), as the report's boxes place it; <paramref name="paintRect"/> is the area being painted.</summary>
		public void Draw(HybridGraphics g, RectangleF paintRect)
		{
			DrawAt(g, layoutRectangle.Location);
		}

		/// <summary>Draws the text with its top left at <paramref name="topLeft"/> (page units of g).</summary>
		internal void DrawAt(HybridGraphics g, PointF topLeft)
		{
			Graphics graphics = g.Graphics;
			List<Line> lines = Layout(graphics);
			GraphicsState state = graphics.Save();
			try
			{
				// World units become points, drawn in device pixels: a World-unit font is then the
				// same size on every platform (Mono takes its size as pixels and leaves the page unit
				// out of a string's position, whatever the page unit is).
				float k = PageUnitsPerPoint(graphics);
				Matrix transform = graphics.Transform;
				transform.Translate(topLeft.X, topLeft.Y);
				transform.Scale(k, k);
				float pixelsPerUnit = graphics.DpiX / 72f / k;
				transform.Scale(pixelsPerUnit, pixelsPerUnit, MatrixOrder.Append);
				graphics.PageUnit = GraphicsUnit.Pixel;
				graphics.PageScale = 1;
				graphics.Transform = transform;
				foreach (Line line in lines)
					foreach (Piece piece in line.Pieces)
					{
						using (Font font = piece.Format.CreateFont())
						using (Brush brush = new SolidBrush(piece.Format.HasColor && piece.Format.Color != Color.Empty ? piece.Format.Color : defaultTextColor))
						{
							float y = line.Y + line.Ascent + piece.Shift - piece.DrawAscent;
							graphics.DrawString(piece.Text, font, brush, line.Left + piece.X, y, Format);
						}
					}
			}
			finally
			{
				graphics.Restore(state);
			}
		}

		private static StringFormat Format
		{
			get
			{
				StringFormat format = (StringFormat) StringFormat.GenericTypographic.Clone();
				format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
				return format;
			}
		}

		/// <summary>Lays the text out in points.</summary>
		private List<Line> Layout(Graphics graphics)
		{
			List<Line> lines = new List<Line>();
			RichTextData data = core.RichTextData;
			string text = data.Text;
			float maxWidth = layoutRectangle.Width / PageUnitsPerPoint(graphics);
			bool wrap = !float.IsInfinity(maxWidth) && maxWidth > 0;
			float y = 0;
			GraphicsState state = graphics.Save();
			try
			{
				// Measured in points drawn in device pixels, as DrawAt draws (Mono hints a font in Point
				// page units at its size in pixels, narrower than the drawn text).
				graphics.ResetTransform();
				graphics.PageUnit = GraphicsUnit.Pixel;
				graphics.PageScale = 1;
				graphics.ScaleTransform(graphics.DpiX / 72f, graphics.DpiX / 72f);
				int index = 0;
				for (int p = 0; p < data.ParagraphCount; p++)
				{
					ParagraphFormat pf = data.GetParagraphFormat(p);
					int endPara = text.IndexOf(RichTextData.ParagraphMark, index);
					if (endPara < 0)
						endPara = text.Length;
					y += pf.SpaceBefore;
					List<Line> paraLines = LayoutParagraph(graphics, data, index, endPara, pf, wrap ? maxWidth : float.PositiveInfinity);
					foreach (Line line in paraLines)
					{
						line.Y = y;
						y += line.Height;
						lines.Add(line);
					}
					if (p < data.ParagraphCount - 1)
						y += pf.SpaceAfter;
					index = endPara + 1;
				}
			}
			finally
			{
				graphics.Restore(state);
			}
			return lines;
		}

		private List<Line> LayoutParagraph(Graphics graphics, RichTextData data, int start, int end, ParagraphFormat pf, float maxWidth)
		{
			List<Line> lines = new List<Line>();
			Line line = NewLine(pf, true);
			float available = maxWidth - pf.LeftIndent - pf.RightIndent - (pf.FirstLineLeftIndent);
			float x = 0;
			CharFormat lastFormat = start < end ? data.GetCharFormat(start) : (start > 0 ? data.GetCharFormat(start - 1) : core.DefaultCharFormat);
			int i = start;
			while (i < end)
			{
				char ch = data.Text[i];
				if (ch == RichTextData.LineBreak)
				{
					Finish(graphics, line, lastFormat, lines);
					line = NewLine(pf, false);
					available = maxWidth - pf.LeftIndent - pf.RightIndent;
					x = 0;
					i++;
					continue;
				}
				CharFormat cf = data.GetCharFormat(i);
				lastFormat = cf;
				if (ch == '\t')
				{
					float indent = line.Left - pf.LeftIndent;
					x = Tabs.NextStop(pf.Tabs, x + indent) - indent;
					i++;
					continue;
				}
				// A word: its non-space characters of one format, with the spaces that follow them.
				int j = i;
				while (j < end && data.Text[j] != ' ' && data.Text[j] != '\t' && data.Text[j] != RichTextData.LineBreak && data.GetCharFormat(j).SameAs(cf))
					j++;
				while (j < end && data.Text[j] == ' ' && data.GetCharFormat(j).SameAs(cf))
					j++;
				if (j == i)
					j = i + 1;
				string word = data.Text.Substring(i, j - i);
				Piece piece = Measure(graphics, word, cf);
				float visible = Measure(graphics, word.TrimEnd(' '), cf).Width;
				if (x + visible > available && line.Pieces.Count > 0 && x > 0)
				{
					Finish(graphics, line, cf, lines);
					line = NewLine(pf, false);
					available = maxWidth - pf.LeftIndent - pf.RightIndent;
					x = 0;
				}
				piece.X = x;
				line.Pieces.Add(piece);
				x += piece.Width;
				line.Width = Math.Max(line.Width, x - (piece.Width - visible));
				i = j;
			}
			Finish(graphics, line, lastFormat, lines);
			if (pf.Alignment != Justification.Left && !float.IsInfinity(maxWidth))
				foreach (Line l in lines)
				{
					float room = maxWidth - pf.RightIndent - l.Left - l.Width;
					l.Left += pf.Alignment == Justification.Right ? room : room / 2;
				}
			return lines;
		}

		private static Line NewLine(ParagraphFormat pf, bool first)
		{
			Line line = new Line();
			line.Left = pf.LeftIndent + (first ? pf.FirstLineLeftIndent : 0);
			return line;
		}

		private static void Finish(Graphics graphics, Line line, CharFormat format, List<Line> lines)
		{
			if (line.Pieces.Count == 0)
			{
				Piece empty = Measure(graphics, " ", format);
				line.Height = empty.Height;
				line.Ascent = empty.Ascent;
			}
			foreach (Piece piece in line.Pieces)
			{
				line.Height = Math.Max(line.Height, piece.Height);
				line.Ascent = Math.Max(line.Ascent, piece.Ascent);
			}
			lines.Add(line);
		}

		private static Piece Measure(Graphics graphics, string text, CharFormat format)
		{
			using (Font font = format.CreateFont())
			{
				Piece piece = new Piece();
				piece.Text = text;
				piece.Format = format;
				piece.Width = text.Length == 0 ? 0 : graphics.MeasureString(text, font, new PointF(0, 0), Format).Width;
				// The line takes the metrics of the full size, also for a sub- or superscript.
				FontFamily family = font.FontFamily;
				float em = family.GetEmHeight(font.Style);
				float size = format.Height;
				piece.Height = size * family.GetLineSpacing(font.Style) / em;
				piece.Ascent = size * family.GetCellAscent(font.Style) / em;
				piece.DrawAscent = font.Size * family.GetCellAscent(font.Style) / em;
				if (format.Offset == CharOffset.Subscript)
					piece.Shift = size * 0.2f;
				else if (format.Offset == CharOffset.Superscript)
					piece.Shift = -size * 0.35f;
				return piece;
			}
		}
	}
}
