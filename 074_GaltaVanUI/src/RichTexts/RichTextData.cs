using System;
using System.Collections.Generic;
using System.Text;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>
	/// A formatted document: its text, with '\r' ending each paragraph but the last and
	/// '\u000B' a line break within one; the character format of each character; the format of
	/// each paragraph.
	/// </summary>
	public class RichTextData
	{
		public const char ParagraphMark = '\r';
		public const char LineBreak = '\u000B';

		internal readonly StringBuilder text = new StringBuilder();
		internal readonly List<CharFormat> charFormats = new List<CharFormat>();
		internal readonly List<ParagraphFormat> paragraphFormats = new List<ParagraphFormat>();

		public RichTextData()
		{
			paragraphFormats.Add(RichTextCore.DefaultParagraphFormat);
		}

		public string Text
		{
			get { return text.ToString(); }
		}

		public int Length
		{
			get { return text.Length; }
		}

		public int ParagraphCount
		{
			get { return paragraphFormats.Count; }
		}

		public CharFormat GetCharFormat(int index)
		{
			return charFormats[index];
		}

		public ParagraphFormat GetParagraphFormat(int paragraph)
		{
			return paragraphFormats[paragraph];
		}

		/// <summary>The paragraph that holds the character at <paramref name="index"/>.</summary>
		public int ParagraphAt(int index)
		{
			int paragraph = 0;
			for (int i = 0; i < index && i < text.Length; i++)
				if (text[i] == ParagraphMark)
					paragraph++;
			return paragraph;
		}

		/// <summary>Appends text in one format; each '\r' in it starts a paragraph of the last paragraph's format.</summary>
		public void Append(string s, CharFormat format)
		{
			Insert(text.Length, s, format);
		}

		internal void Insert(int index, string s, CharFormat format)
		{
			s = s.Replace("\r\n", "\r").Replace('\n', ParagraphMark);
			int paragraph = ParagraphAt(index);
			for (int i = 0; i < s.Length; i++)
			{
				text.Insert(index + i, s[i]);
				charFormats.Insert(index + i, format);
				if (s[i] == ParagraphMark)
				{
					paragraphFormats.Insert(paragraph + 1, (ParagraphFormat) paragraphFormats[paragraph].Clone());
					paragraph++;
				}
			}
		}

		internal void Remove(int start, int length)
		{
			int paragraph = ParagraphAt(start);
			for (int i = start; i < start + length; i++)
				if (text[i] == ParagraphMark)
					paragraphFormats.RemoveAt(paragraph + 1);
			text.Remove(start, length);
			charFormats.RemoveRange(start, length);
		}

		/// <summary>Inserts another document; the paragraphs it touches take its paragraph formats.</summary>
		internal void Insert(int index, RichTextData other)
		{
			int paragraph = ParagraphAt(index);
			for (int i = 0; i < other.text.Length; i++)
			{
				text.Insert(index + i, other.text[i]);
				charFormats.Insert(index + i, other.charFormats[i]);
				if (other.text[i] == ParagraphMark)
					paragraphFormats.Insert(paragraph + 1, paragraphFormats[paragraph]);
			}
			for (int p = 0; p < other.paragraphFormats.Count; p++)
				paragraphFormats[paragraph + p] = (ParagraphFormat) other.paragraphFormats[p].Clone();
		}

		public RichTextData Clone()
		{
			RichTextData copy = new RichTextData();
			copy.text.Append(text.ToString());
			copy.charFormats.AddRange(charFormats);
			copy.paragraphFormats.Clear();
			foreach (ParagraphFormat pf in paragraphFormats)
				copy.paragraphFormats.Add((ParagraphFormat) pf.Clone());
			return copy;
		}
	}
}
