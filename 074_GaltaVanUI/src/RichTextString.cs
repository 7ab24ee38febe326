using System;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>A text with character formats, kept as an RTF fragment (such as "x{\sub 0}").</summary>
	public class RichTextString
	{
		private readonly string rtf;
		private readonly string plainSource;

		private RichTextString(string rtf, string plainSource)
		{
			this.rtf = rtf;
			this.plainSource = plainSource;
		}

		public static RichTextString FromRtf(string rtf)
		{
			return new RichTextString(rtf ?? "", null);
		}

		public static RichTextString FromPlainText(string text)
		{
			return new RichTextString(RichText.convertPlainTextToRTF(text ?? ""), text ?? "");
		}

		public static RichTextString FromRichString(RichString text)
		{
			return FromRtf(text.Rtf);
		}

		public string Rtf
		{
			get { return rtf; }
		}

		public string PlainText
		{
			get { return plainSource ?? RichText.convertRTFtoPlainText(rtf); }
		}

		/// <summary>Whether this was made from plain text.</summary>
		public bool IsSourcePlainText
		{
			get { return plainSource != null; }
		}

		public override string ToString()
		{
			return PlainText;
		}
	}
}
