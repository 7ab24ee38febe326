using System;

namespace GaltaVan.Util
{
	/// <summary>A text with character formats, kept as an RTF fragment; a grid cell's or column's text.</summary>
	[Serializable]
	public class RichString
	{
		public static readonly RichString Empty = new RichString("");

		private readonly string rtf;

		private RichString(string rtf)
		{
			this.rtf = rtf;
		}

		public static RichString FromRtf(string rtf)
		{
			return new RichString(rtf ?? "");
		}

		public static RichString FromPlainText(string text)
		{
			return new RichString(GaltaVan.UI.RichText.convertPlainTextToRTF(text ?? ""));
		}

		public string Rtf
		{
			get { return rtf; }
		}

		public string PlainText
		{
			get { return GaltaVan.UI.RichText.convertRTFtoPlainText(rtf); }
		}

		public bool IsEmpty
		{
			get { return rtf.Length == 0; }
		}

		public override string ToString()
		{
			return PlainText;
		}
	}
}
