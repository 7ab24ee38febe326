/*
 * Collects an RTF string and its starting formats; GetDocumentText runs a new RichTextBuilder over
 * them on every call and returns its data.
 */
using System;
using System.Drawing;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>Reads an RTF string into a RichTextData, text without a set font in DefaultFont.</summary>
	public class RtfParser
	{
		private string rtf;
		private Font defaultFont;
		private CharFormat charFormat;
		private ParagraphFormat paraFormat;

		public RtfParser() : this("")
		{
		}

		public RtfParser(string rtf)
		{
			// A null string is stored as an empty one, which yields empty data.
			this.rtf = rtf ?? "";
		}

		public Font DefaultFont
		{
			get { return defaultFont; }
			set { defaultFont = value; }
		}

		public void SetRtfString(string rtf)
		{
			this.rtf = rtf ?? "";
		}

		public void SetCharFormat(CharFormat format)
		{
			charFormat = format;
		}

		public void SetParaFormat(ParagraphFormat format)
		{
			paraFormat = format;
		}

		public RichTextData GetDocumentText()
		{
			RichTextBuilder builder = new RichTextBuilder();
			// Without DefaultFont the base is 12-point Times New Roman. A set char format is
			// overlaid on that base, and the paragraph format is passed on only when one was set.
			CharFormat start = new CharFormat(defaultFont ?? new Font("Times New Roman", 12f));
			builder.SetCharFormat(charFormat != null ? start.Overlaid(charFormat) : start);
			if (paraFormat != null)
				builder.SetParaFormat(paraFormat);
			builder.AppendRtf(rtf);
			return builder.RichTextData;
		}
	}
}
