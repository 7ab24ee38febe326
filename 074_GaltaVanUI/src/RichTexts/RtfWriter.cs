/*
 * Writes a RichTextData in two passes. The first collects each font family name and each distinct
 * non-empty colour in order of first use. The second writes the font and colour tables from those
 * lists, then the text paragraph by paragraph. Char formats refer to the tables by list index, so
 * both passes must see the same data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>Writes a RichTextData as an RTF document that RichTextBuilder reads back.</summary>
	public class RtfWriter
	{
		private readonly RichTextData data;

		public RtfWriter(RichTextData data)
		{
			this.data = data;
		}

		public string GenerateRTFString()
		{
			List<string> fonts = new List<string>();
			List<Color> colors = new List<Color>();
			for (int i = 0; i < data.Length; i++)
			{
				CharFormat cf = data.GetCharFormat(i);
				if (!fonts.Contains(cf.FontFamily.Name))
					fonts.Add(cf.FontFamily.Name);
				if (cf.HasColor && cf.Color != Color.Empty && !colors.Contains(cf.Color))
					colors.Add(cf.Color);
			}
			// Empty data still gets one font, so the font table and \deff0 stay valid.
			if (fonts.Count == 0)
				fonts.Add("Times New Roman");

			StringBuilder sb = new StringBuilder();
			sb.Append("{\\rtf1\\ansi\\deff0{\\fonttbl");
			for (int f = 0; f < fonts.Count; f++)
				sb.Append("{\\f").Append(f).Append(' ').Append(fonts[f]).Append(";}");
			// The colour table starts with an empty entry, so WriteCharFormat writes index + 1 and
			// \cf1 is the first colour, just as RichTextBuilder reads it.
			sb.Append("}{\\colortbl;");
			foreach (Color c in colors)
				sb.Append("\\red").Append(c.R).Append("\\green").Append(c.G).Append("\\blue").Append(c.B).Append(';');
			sb.Append("}\n");

			int paragraph = 0;
			// The first paragraph's format is written before any text, and each \par is followed
			// by the format of the next paragraph.
			WriteParagraphFormat(sb, data.GetParagraphFormat(0));
			for (int i = 0; i < data.Length; )
			{
				char ch = data.Text[i];
				if (ch == RichTextData.ParagraphMark)
				{
					sb.Append("\\par\n");
					WriteParagraphFormat(sb, data.GetParagraphFormat(++paragraph));
					i++;
					continue;
				}
				CharFormat cf = data.GetCharFormat(i);
				// Each run of characters with the same format inside a paragraph gets its own
				// group, so its settings end at the '}'.
				sb.Append('{');
				WriteCharFormat(sb, cf, fonts, colors);
				sb.Append(' ');
				for (; i < data.Length && data.GetCharFormat(i).SameAs(cf) && data.Text[i] != RichTextData.ParagraphMark; i++)
					WriteChar(sb, data.Text[i]);
				sb.Append('}');
			}
			sb.Append("}");
			return sb.ToString();
		}

		private static int Twips(float points)
		{
			// Converts points to twips and rounds: 36 points gives 720.
			return (int) Math.Round(points * 20);
		}

		private static void WriteParagraphFormat(StringBuilder sb, ParagraphFormat pf)
		{
			// \pard resets to the default first, so only values that are not the default follow;
			// left alignment writes nothing.
			sb.Append("\\pard");
			if (pf.Alignment == Justification.Center) sb.Append("\\qc");
			if (pf.Alignment == Justification.Right) sb.Append("\\qr");
			if (pf.LeftIndent != 0) sb.Append("\\li").Append(Twips(pf.LeftIndent));
			if (pf.RightIndent != 0) sb.Append("\\ri").Append(Twips(pf.RightIndent));
			if (pf.FirstLineLeftIndent != 0) sb.Append("\\fi").Append(Twips(pf.FirstLineLeftIndent));
			if (pf.SpaceBefore != 0) sb.Append("\\sb").Append(Twips(pf.SpaceBefore));
			if (pf.SpaceAfter != 0) sb.Append("\\sa").Append(Twips(pf.SpaceAfter));
			if (pf.KeepWithNext) sb.Append("\\keepn");
			if (pf.KeepTogether) sb.Append("\\keep");
			if (pf.Tabs != null)
				for (int t = 0; t < pf.Tabs.Count; t++)
				{
					if (pf.Tabs[t].Justification == Justification.Center) sb.Append("\\tqc");
					if (pf.Tabs[t].Justification == Justification.Right) sb.Append("\\tqr");
					sb.Append("\\tx").Append(Twips(pf.Tabs[t].Position));
				}
			sb.Append(' ');
		}

		private static void WriteCharFormat(StringBuilder sb, CharFormat cf, List<string> fonts, List<Color> colors)
		{
			sb.Append("\\f").Append(fonts.IndexOf(cf.FontFamily.Name));
			// The height is written in half-points: 10.5 points gives \fs21.
			sb.Append("\\fs").Append((int) Math.Round(cf.Height * 2));
			if (cf.Bold) sb.Append("\\b");
			if (cf.Italic) sb.Append("\\i");
			if (cf.Underline != Underline.None) sb.Append("\\ul");
			if (cf.Offset == CharOffset.Subscript) sb.Append("\\sub");
			if (cf.Offset == CharOffset.Superscript) sb.Append("\\super");
			if (cf.HasColor && cf.Color != Color.Empty) sb.Append("\\cf").Append(colors.IndexOf(cf.Color) + 1);
		}

		private static void WriteChar(StringBuilder sb, char ch)
		{
			switch (ch)
			{
				case '\\': case '{': case '}': sb.Append('\\').Append(ch); break;
				case '\t': sb.Append("\\tab "); break;
				case RichTextData.LineBreak: sb.Append("\\line "); break;
				case RichTextBuilder.HardSpace: sb.Append("\\~"); break;
				default:
					if (ch < 128)
						sb.Append(ch);
					else
						sb.Append("\\u").Append(((int) (short) ch).ToString(CultureInfo.InvariantCulture)).Append('?');
					break;
			}
		}
	}
}
