using System;
using System.Drawing;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>Holds a formatted document and hands out ranges of it to read and change.</summary>
	public class RichTextCore
	{
		private RichTextData data;
		private CharFormat defaultCharFormat = new CharFormat(new Font("Times New Roman", 12f));

		public RichTextCore() : this(new RichTextData())
		{
		}

		public RichTextCore(RichTextData data)
		{
			this.data = data;
		}

		/// <summary>A new paragraph format: no spacing, no indents, default tab stops.</summary>
		public static ParagraphFormat DefaultParagraphFormat
		{
			get { return new ParagraphFormat(); }
		}

		/// <summary>The format that text typed into an empty document takes.</summary>
		public CharFormat DefaultCharFormat
		{
			get { return defaultCharFormat; }
			set { defaultCharFormat = value; }
		}

		public RichTextData RichTextData
		{
			get { return data; }
			set { data = value ?? new RichTextData(); }
		}

		public int TextLength
		{
			get { return data.Length; }
		}

		public RichTextRange GetRange(int start, int end)
		{
			return new RichTextRange(this, start, end);
		}
	}
}
