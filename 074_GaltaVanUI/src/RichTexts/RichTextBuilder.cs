/*
 * Parses RTF one character at a time into a RichTextData. AppendRtf keeps a stack of group states
 * for the braces and hands each backslash to ControlWord. ControlWord reads the word and its
 * number and passes them to Apply; plain characters go to Text. The font and colour tables are
 * read into fonts and colors as they pass, and later \f and \cf words use them. Paragraph words
 * edit paraFormat and copy it into the last paragraph format through Current. SetCharFormat and
 * SetParaFormat must be called before AppendRtf to affect it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace GaltaVan.UI.RichTexts
{
	/// <summary>
	/// Builds a RichTextData from RTF: a whole document ({\rtf1 ...} with font and colour
	/// tables) or a fragment such as "x{\sub 0}". The text starts in the char and paragraph
	/// format set before; in a fragment without a font table, \f1 is the Symbol font, whose
	/// letters are read as the Greek letters they show.
	/// </summary>
	public class RichTextBuilder
	{
		private const string SymbolFont = "Symbol";
		/// <summary>The hard space that the report builders put between a number and its unit.</summary>
		internal const char HardSpace = '\u001D';

		/// <summary>
		/// Formatting of one brace group: '{' saves the current State and works on a Copy, and '}'
		/// restores the saved one, so any change made inside a group ends with it.
		/// </summary>
		private class State
		{
			public CharFormat Char;
			public bool Skip;
			public bool Symbol;
			public bool FontSet;
			public string Destination;
			public int UnicodeSkip = 1;

			public State Copy()
			{
				// MemberwiseClone would share Char, so the char format is copied separately;
				// otherwise edits inside a group would leak out of it.
				State copy = (State) MemberwiseClone();
				copy.Char = new CharFormat(Char);
				return copy;
			}
		}

		private readonly RichTextData data = new RichTextData();
		/// <summary>
		/// Each AppendRtf call starts from this format, and \plain and an unknown \f fall back to
		/// it.
		/// </summary>
		private CharFormat baseCharFormat = new CharFormat(new Font("Times New Roman", 12f));
		private ParagraphFormat paraFormat = RichTextCore.DefaultParagraphFormat;
		private readonly Dictionary<int, string> fonts = new Dictionary<int, string>();
		private readonly List<Color> colors = new List<Color>();
		private List<Tab> tabs = new List<Tab>();
		/// <summary>
		/// Justification for the next \tx only; it goes back to Left after each tab stop.
		/// </summary>
		private Justification tabJustification;
		/// <summary>
		/// The font table entry being read: fontNumber and the name text collected so far, which
		/// are stored into fonts when the entry ends.
		/// </summary>
		private StringBuilder fontName = new StringBuilder();
		private int fontNumber;
		/// <summary>
		/// The colour table entry being read from \red, \green and \blue; a component that is not
		/// given takes 0 from Black.
		/// </summary>
		private Color? pendingColor;
		/// <summary>
		/// Set by \deff; Text uses that font for text in groups that never saw an \f.
		/// </summary>
		private int? defaultFontNumber;

		public RichTextData RichTextData
		{
			get { return data; }
		}

		public void SetCharFormat(CharFormat format)
		{
			baseCharFormat = new CharFormat(format);
		}

		public void SetParaFormat(ParagraphFormat format)
		{
			paraFormat = (ParagraphFormat) format.Clone();
			// Also replaces the last paragraph format entry, so the paragraph being built takes
			// the format at once; both copies are clones, so later edits to the argument change
			// neither.
			data.paragraphFormats[data.paragraphFormats.Count - 1] = (ParagraphFormat) paraFormat.Clone();
		}

		public void AppendRtf(string rtf)
		{
			Stack<State> stack = new Stack<State>();
			// Each call starts from baseCharFormat with a fresh stack, while fonts, colors and
			// paraFormat persist from earlier calls.
			State state = new State { Char = new CharFormat(baseCharFormat) };
			int i = 0;
			while (i < rtf.Length)
			{
				char c = rtf[i];
				if (c == '{')
				{
					stack.Push(state);
					state = state.Copy();
					i++;
				}
				else if (c == '}')
				{
					// EndGroup sees the state of the closing group before it is popped, so a font
					// table entry is stored when its brace closes; a '}' with nothing pushed keeps
					// the current state.
					EndGroup(state);
					if (stack.Count > 0)
						state = stack.Pop();
					i++;
				}
				else if (c == '\\')
					i = ControlWord(rtf, i + 1, ref state);
				else
				{
					// Bare line breaks are not text in RTF, and the hard space is turned into the
					// no-break space U+00A0.
					if (c != '\r' && c != '\n')
						Text(state, c == HardSpace ? "\u00A0" : c.ToString());
					i++;
				}
			}
		}

		private void EndGroup(State state)
		{
			if (state.Destination == "fonttbl-entry" && fontName.Length > 0)
			{
				fonts[fontNumber] = fontName.ToString().TrimEnd(';', ' ');
				fontName.Length = 0;
			}
		}

		/// <summary>
		/// Reads the control word or symbol that starts at i, just past the backslash, and returns
		/// the index after it, including the one space that ends a word.
		/// </summary>
		private int ControlWord(string rtf, int i, ref State state)
		{
			if (i >= rtf.Length)
				return i;
			char c = rtf[i];
			if (!char.IsLetter(c))
			{
				// Escaped braces and backslash become text, \~ becomes a no-break space, \_ a
				// non-breaking hyphen, \* marks the group as skipped, and a backslash before a
				// line break is a paragraph.
				switch (c)
				{
					case '\\': case '{': case '}': Text(state, c.ToString()); break;
					case '~': Text(state, "\u00A0"); break;
					case '_': Text(state, "\u2011"); break;
					case '*': state.Skip = true; break;
					case '\'':
						if (i + 2 < rtf.Length)
						{
							// For \'hh the two hex digits are one byte in code page 1252; the
							// return skips the quote and both digits.
							int code = int.Parse(rtf.Substring(i + 1, 2), NumberStyles.HexNumber);
							Text(state, Encoding.GetEncoding(1252).GetString(new[] { (byte) code }));
							return i + 3;
						}
						break;
					case '\r': case '\n': Paragraph(state); break;
				}
				return i + 1;
			}
			int startWord = i;
			while (i < rtf.Length && char.IsLetter(rtf[i]))
				i++;
			string word = rtf.Substring(startWord, i - startWord);
			int? param = null;
			int startParam = i;
			// An optional minus sign and digits form the parameter: \fs24 gives the word fs with
			// 24, and \li-360 gives li with -360.
			if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
			{
				i++;
				while (i < rtf.Length && char.IsDigit(rtf[i]))
					i++;
				param = int.Parse(rtf.Substring(startParam, i - startParam), CultureInfo.InvariantCulture);
			}
			if (i < rtf.Length && rtf[i] == ' ')
				i++;
			if (word == "u" && param.HasValue)
			{
				Text(state, ((char) (param.Value < 0 ? param.Value + 65536 : param.Value)).ToString());
				for (int k = 0; k < state.UnicodeSkip && i < rtf.Length; k++)
					i = rtf[i] == '\\' && i + 1 < rtf.Length && rtf[i + 1] == '\'' ? i + 4 : i + 1;
				return i;
			}
			Apply(word, param, ref state);
			return i;
		}

		/// <summary>
		/// p is the parameter, or 1 when there is none, so \b turns bold on and \b0 turns it off.
		/// </summary>
		private void Apply(string word, int? param, ref State state)
		{
			int p = param ?? 1;
			CharFormat cf = state.Char;
			switch (word)
			{
				case "deff": defaultFontNumber = p; break;
				// Table groups set Skip so their text is not document text; Text still collects
				// it, because it checks Destination first.
				case "fonttbl": state.Destination = "fonttbl"; state.Skip = true; break;
				case "colortbl": state.Destination = "colortbl"; state.Skip = true; colors.Clear(); break;
				case "info": case "stylesheet": case "pict": case "header": case "footer":
				case "object": case "generator": case "listtable": case "listoverridetable":
					state.Skip = true; break;
				case "f":
					// Inside the font table \f starts an entry. The previous entry is stored
					// first, which covers tables written without a group per entry, such as \f0
					// Arial;\f1 Symbol;. The text up to the next entry or '}' is the new entry's
					// name.
					if (state.Destination == "fonttbl" || state.Destination == "fonttbl-entry")
					{
						EndGroup(state);
						state.Destination = "fonttbl-entry";
						fontNumber = p;
						fontName.Length = 0;
					}
					else
					{
						state.FontSet = true;
						string name;
						// Outside the table the number is looked up, and an unknown \f1 is the
						// Symbol font of fragments. Symbol text keeps its family and is remapped
						// by FromSymbol; any other unknown number goes back to the base family.
						if (!fonts.TryGetValue(p, out name))
							name = p == 1 ? SymbolFont : null;
						state.Symbol = name == SymbolFont;
						if (name != null && !state.Symbol)
							cf.FontFamily = new FontFamily(name);
						else if (name == null)
							cf.FontFamily = baseCharFormat.FontFamily;
					}
					break;
				// Each component keeps the other two from pendingColor: \red255\blue128 gives
				// (255, 0, 128) when the entry's ';' arrives.
				case "red": pendingColor = Color.FromArgb(p, (pendingColor ?? Color.Black).G, (pendingColor ?? Color.Black).B); break;
				case "green": pendingColor = Color.FromArgb((pendingColor ?? Color.Black).R, p, (pendingColor ?? Color.Black).B); break;
				case "blue": pendingColor = Color.FromArgb((pendingColor ?? Color.Black).R, (pendingColor ?? Color.Black).G, p); break;
				// Index 0 of colors is the empty entry before the table's first ';', so \cf0 and
				// indices out of range mean no colour, and \cf1 is the first real colour.
				case "cf": if (p > 0 && p < colors.Count) cf.Color = colors[p]; else cf.Color = Color.Empty; break;
				// \fs is given in half-points, so \fs24 is 12 points.
				case "fs": cf.Height = p / 2f; break;
				case "b": cf.Bold = p != 0; break;
				case "i": cf.Italic = p != 0; break;
				case "ul": cf.Underline = p != 0 ? Underline.Single : Underline.None; break;
				case "ulnone": cf.Underline = Underline.None; break;
				case "sub": cf.Offset = CharOffset.Subscript; break;
				case "super": cf.Offset = CharOffset.Superscript; break;
				case "nosupersub": cf.Offset = CharOffset.Normal; break;
				// \plain resets only the char format and the Symbol flag; FontSet and the
				// paragraph format stay as they were.
				case "plain": state.Char = new CharFormat(baseCharFormat); state.Symbol = false; break;
				case "uc": state.UnicodeSkip = p; break;
				case "par": Paragraph(state); break;
				case "line": Text(state, RichTextData.LineBreak.ToString()); break;
				case "tab": Text(state, "\t"); break;
				case "emdash": Text(state, "\u2014"); break;
				case "endash": Text(state, "\u2013"); break;
				case "emspace": Text(state, "\u2003"); break;
				case "enspace": Text(state, "\u2002"); break;
				case "bullet": Text(state, "\u2022"); break;
				case "lquote": Text(state, "\u2018"); break;
				case "rquote": Text(state, "\u2019"); break;
				case "ldblquote": Text(state, "\u201C"); break;
				case "rdblquote": Text(state, "\u201D"); break;
				// \pard starts again from the default paragraph format and drops all tab stops.
				case "pard": paraFormat = RichTextCore.DefaultParagraphFormat; tabs = new List<Tab>(); Current = paraFormat; break;
				case "ql": paraFormat.Alignment = Justification.Left; Current = paraFormat; break;
				case "qc": paraFormat.Alignment = Justification.Center; Current = paraFormat; break;
				case "qr": paraFormat.Alignment = Justification.Right; Current = paraFormat; break;
				// Lengths are in twips, 20 to a point, so \li720 is 36 points.
				case "li": paraFormat.LeftIndent = p / 20f; Current = paraFormat; break;
				case "ri": paraFormat.RightIndent = p / 20f; Current = paraFormat; break;
				case "fi": paraFormat.FirstLineLeftIndent = p / 20f; Current = paraFormat; break;
				case "sb": paraFormat.SpaceBefore = p / 20f; Current = paraFormat; break;
				case "sa": paraFormat.SpaceAfter = p / 20f; Current = paraFormat; break;
				case "keepn": paraFormat.KeepWithNext = p != 0; Current = paraFormat; break;
				case "keep": paraFormat.KeepTogether = p != 0; Current = paraFormat; break;
				case "tqc": tabJustification = Justification.Center; break;
				case "tqr": tabJustification = Justification.Right; break;
				// A tab stop takes the justification of a preceding \tqc or \tqr. The whole Tabs
				// list is rebuilt, so paraFormat holds every stop set since the last \pard.
				case "tx":
					tabs.Add(new Tab(p / 20f, tabJustification));
					tabJustification = Justification.Left;
					paraFormat.Tabs = new Tabs(tabs.ToArray(), tabs.Count);
					Current = paraFormat;
					break;
			}
		}

		/// <summary>
		/// Stores a clone of the value as the last paragraph format, so later edits to paraFormat
		/// do not reach formats already stored.
		/// </summary>
		private ParagraphFormat Current
		{
			set { data.paragraphFormats[data.paragraphFormats.Count - 1] = (ParagraphFormat) value.Clone(); }
		}


		/// <summary>
		/// The paragraph mark takes the group's char format, and the last paragraph format is then
		/// set from paraFormat; nothing is written inside skipped groups.
		/// </summary>
		private void Paragraph(State state)
		{
			if (state.Skip)
				return;
			data.Append(RichTextData.ParagraphMark.ToString(), state.Char);
			Current = paraFormat;
		}

		private void Text(State state, string s)
		{
			// The table destinations are checked before Skip because the table groups are skipped
			// too.
			if (state.Destination == "fonttbl-entry")
			{
				fontName.Append(s);
				return;
			}
			if (state.Destination == "colortbl")
			{
				if (s == ";")
				{
					// Each ';' closes one colour entry; an entry without components, such as the
					// leading ';', adds Color.Empty.
					colors.Add(pendingColor ?? Color.Empty);
					pendingColor = null;
				}
				return;
			}
			if (state.Skip)
				return;
			// A new copy is made on each call so that the font change below does not alter the
			// group's own format.
			CharFormat format = new CharFormat(state.Char);
			string name;
			// The \deff font applies only when no \f was seen in this group or in an enclosing
			// one, and only when that font is not Symbol.
			if (!state.FontSet && defaultFontNumber.HasValue && fonts.TryGetValue(defaultFontNumber.Value, out name) && name != SymbolFont)
				format.FontFamily = new FontFamily(name);
			data.Append(state.Symbol ? FromSymbol(s) : s, format);
		}

		/// <summary>The letters of the Symbol font as the Greek letters they show.</summary>
		private static string FromSymbol(string s)
		{
			const string latin = "abgdezhqiklmnxoprstuvwcyfjABGDEZHQIKLMNXOPRSTUWCYFJ";
			const string greek = "\u03B1\u03B2\u03B3\u03B4\u03B5\u03B6\u03B7\u03B8\u03B9\u03BA\u03BB\u03BC\u03BD\u03BE\u03BF\u03C0\u03C1\u03C3\u03C4\u03C5\u03D6\u03C9\u03C7\u03C8\u03C6\u03D5"
				+ "\u0391\u0392\u0393\u0394\u0395\u0396\u0397\u0398\u0399\u039A\u039B\u039C\u039D\u039E\u039F\u03A0\u03A1\u03A3\u03A4\u03A5\u03A9\u03A7\u03A8\u03A6\u03D1";
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char ch in s)
			{
				// A character found in latin becomes the Greek letter at the same index of greek;
				// all other characters pass through unchanged.
				int k = latin.IndexOf(ch);
				sb.Append(k >= 0 ? greek[k] : ch);
			}
			return sb.ToString();
		}
	}
}
