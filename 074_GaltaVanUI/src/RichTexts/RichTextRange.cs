using System;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>
	/// A stretch [Start, End) of a RichTextCore's text. Text set into it takes the format set on
	/// it while it was empty, else the format of the text before it.
	/// </summary>
	public class RichTextRange
	{
		private readonly RichTextCore core;
		private int start;
		private int end;
		private CharFormat insertFormat;

		internal RichTextRange(RichTextCore core, int start, int end)
		{
			this.core = core;
			this.start = Math.Max(0, Math.Min(start, core.TextLength));
			this.end = Math.Max(this.start, Math.Min(end, core.TextLength));
		}

		private RichTextData Data
		{
			get { return core.RichTextData; }
		}

		public int Start
		{
			get { return start; }
		}

		public int End
		{
			get { return end; }
		}

		public string Text
		{
			get { return Data.Text.Substring(start, end - start); }
		}

		private CharFormat FormatAtInsertion()
		{
			if (insertFormat != null)
				return insertFormat;
			if (start > 0)
				return Data.GetCharFormat(start - 1);
			if (Data.Length > 0)
				return Data.GetCharFormat(0);
			return core.DefaultCharFormat;
		}

		/// <summary>
		/// Read: the format that all of the range shares (what differs is unset). Set: changes,
		/// in all of the range, what the given format has set.
		/// </summary>
		public CharFormat CharFormat
		{
			get
			{
				if (start == end)
					return new CharFormat(FormatAtInsertion());
				CharFormat common = new CharFormat(Data.GetCharFormat(start));
				for (int i = start + 1; i < end; i++)
					common.KeepCommon(Data.GetCharFormat(i));
				return common;
			}
			set
			{
				if (start == end)
				{
					insertFormat = FormatAtInsertion().Overlaid(value);
					return;
				}
				for (int i = start; i < end; i++)
					Data.charFormats[i] = Data.charFormats[i].Overlaid(value);
			}
		}

		/// <summary>Read: the format of the first paragraph of the range. Set: on every paragraph the range touches.</summary>
		public ParagraphFormat ParagraphFormat
		{
			get { return (ParagraphFormat) Data.GetParagraphFormat(Data.ParagraphAt(start)).Clone(); }
			set
			{
				int last = Data.ParagraphAt(end);
				for (int p = Data.ParagraphAt(start); p <= last; p++)
					Data.paragraphFormats[p] = (ParagraphFormat) value.Clone();
			}
		}

		/// <summary>Replaces the range's text; the range then covers the new text.</summary>
		public void SetText(string text)
		{
			CharFormat format = FormatAtInsertion();
			Data.Remove(start, end - start);
			int before = Data.Length;
			Data.Insert(start, text, format);
			end = start + (Data.Length - before);
			insertFormat = null;
		}

		/// <summary>Replaces the range's text with a formatted document; the range then covers it.</summary>
		public void SetFormattedText(RichTextData text)
		{
			Data.Remove(start, end - start);
			Data.Insert(start, text);
			end = start + text.Length;
			insertFormat = null;
		}

		/// <summary>Makes the range empty, at its start or at its end.</summary>
		public void Collapse(bool toStart)
		{
			if (toStart)
				end = start;
			else
				start = end;
		}
	}
}
