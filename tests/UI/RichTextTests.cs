/*
 * Tests reading, editing, writing, measuring and drawing rich text. Parse turns an RTF string into
 * rich text data with 12 point Times New Roman as the default font, and most tests check the text
 * and the character or paragraph formats at given positions. Editing tests build text through a
 * core and its ranges, and round trips go through the RTF writer and back through Parse. Layout
 * tests measure against a bitmap's graphics, and the label tests host a label on a form to check
 * how trimming sets its size and where it draws.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
	[TestFixture]
	public class RichTextTests
	{
		private static RichTextData Parse(string rtf)
		{
			RtfParser parser = new RtfParser(rtf);
			// The default font supplies formats the RTF leaves unset, such as the 12 point height
			// checked below.
			parser.DefaultFont = new Font("Times New Roman", 12f);
			return parser.GetDocumentText();
		}

		private static HybridGraphics MeasureGraphics(Bitmap bitmap)
		{
			// The callers only measure with this graphics; nothing is drawn into the bitmap.
			return new HybridGraphics(Graphics.FromImage(bitmap), GraphicsType.Any, true);
		}

		[Test]
		public void FragmentGroupsFormatTheirTextAndEndWithTheirGroup()
		{
			// Positions in the text: x is 0, the digit 1, a space 2, bold 3..6, a space 7, and it
			// 8..9. The subscript and bold end with their groups, while \i outside a group holds
			// to the end. The first space after \i ends the control word and the second is text.
			RichTextData data = Parse(@"x{\sub 0} {\b bold}\i  it");
			Assert.AreEqual("x0 bold it", data.Text);
			Assert.AreEqual(CharOffset.Subscript, data.GetCharFormat(1).Offset);
			Assert.AreEqual(CharOffset.Normal, data.GetCharFormat(2).Offset);
			Assert.IsTrue(data.GetCharFormat(3).Bold);
			Assert.IsFalse(data.GetCharFormat(7).Bold);
			Assert.IsTrue(data.GetCharFormat(9).Italic);
			Assert.AreEqual(12f, data.GetCharFormat(0).Height);
		}

		[Test]
		public void SymbolFontLettersReadAsGreek()
		{
			Assert.AreEqual("\u03C4\u2081", Parse(@"{\f1 t}\u8321?").Text);
			// When the font table names an ordinary font for f1, the letter stays as written.
			Assert.AreEqual("t", Parse(@"{\fonttbl{\f0 Arial;}{\f1 Courier New;}}{\f1 t}").Text);
		}

		[Test]
		public void DocumentReadsFontsColoursAndParagraphFormats()
		{
			RichTextData data = Parse(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fswiss Arial;}{\f1\froman Courier New;}}"
				+ @"{\colortbl;\red255\green0\blue0;}\pard\li400\sb240\fs20 one\par\pard\qr {\f1\cf1 two}}");
			// Paragraphs are separated by a single \r in Text.
			Assert.AreEqual("one\rtwo", data.Text);
			Assert.AreEqual(2, data.ParagraphCount);
			// RTF lengths are in twips and font sizes in half points: \li400 is 20 points, \sb240
			// is 12 points and \fs20 is 10 points.
			Assert.AreEqual(20f, data.GetParagraphFormat(0).LeftIndent);
			Assert.AreEqual(12f, data.GetParagraphFormat(0).SpaceBefore);
			Assert.AreEqual(Justification.Right, data.GetParagraphFormat(1).Alignment);
			// \pard resets the paragraph format, so the second paragraph loses the first one's
			// indent.
			Assert.AreEqual(0f, data.GetParagraphFormat(1).LeftIndent);
			Assert.AreEqual(10f, data.GetCharFormat(0).Height);
			Assert.AreEqual(new FontFamily("Arial").Name, data.GetCharFormat(0).FontFamily.Name);
			// Position 4 is the t of two. \cf1 picks the first real colour table entry, because
			// entry 0 is empty.
			Assert.AreEqual(Color.FromArgb(255, 0, 0).ToArgb(), data.GetCharFormat(4).Color.ToArgb());
		}

		[Test]
		public void WrittenRtfReadsBackTheSameDocument()
		{
			RichTextCore core = new RichTextCore();
			RichTextRange range = core.GetRange(0, 0);
			ParagraphFormat pf = RichTextCore.DefaultParagraphFormat;
			pf.LeftIndent = 30;
			pf.FirstLineLeftIndent = -30;
			// A hanging indent: following lines start at 30 and the first line at 0. Tab stops at
			// 0 and 30 take the tab after the label to 30.
			pf.Tabs = new Tabs(new[] { new Tab(0f, Justification.Left), new Tab(30f, Justification.Left) }, 2);
			range.ParagraphFormat = pf;
			CharFormat bold = new CharFormat();
			bold.Bold = true;
			range.CharFormat = bold;
			range.SetText("Name:");
			// Collapse(false) moves the range to the end of the inserted text, so the plain format
			// applies only to what follows.
			range.Collapse(false);
			CharFormat plain = new CharFormat();
			plain.Bold = false;
			range.CharFormat = plain;
			// The text holds a tab, braces, a backslash, a non-ASCII letter and a paragraph break.
			// The writer must escape or encode all of them for the read-back to match.
			range.SetText("\t{a}\\ \u00E5\rnext");

			RichTextData back = Parse(new RtfWriter(core.RichTextData).GenerateRTFString());
			Assert.AreEqual("Name:\t{a}\\ \u00E5\rnext", back.Text);
			Assert.IsTrue(back.GetCharFormat(0).Bold);
			// Position 6 is the opening brace after the tab.
			Assert.IsFalse(back.GetCharFormat(6).Bold);
			Assert.AreEqual(30f, back.GetParagraphFormat(1).LeftIndent);
			Assert.AreEqual(-30f, back.GetParagraphFormat(0).FirstLineLeftIndent);
			Assert.AreEqual(2, back.GetParagraphFormat(0).Tabs.Count);
			Assert.AreEqual(30f, back.GetParagraphFormat(0).Tabs[1].Position);
		}

		[Test]
		public void RangeReadsOnlyTheFormatItsTextShares()
		{
			RichTextCore core = new RichTextCore(Parse(@"a{\b b}"));
			CharFormat all = core.GetRange(0, core.TextLength).CharFormat;
			// The range spans plain and bold text, so bold is left unset while the height they
			// share stays set.
			Assert.IsFalse(all.HasBold);
			Assert.IsTrue(all.HasHeight);

			CharFormat italic = new CharFormat();
			italic.Italic = true;
			core.GetRange(0, core.TextLength).CharFormat = italic;
			// Only the properties set in the new format change; the bold of b stays.
			Assert.IsTrue(core.RichTextData.GetCharFormat(1).Bold, "what the set format leaves unset stays");
			Assert.IsTrue(core.GetRange(0, 2).CharFormat.Italic);
		}

		[Test]
		public void InsertedFormattedTextBringsItsParagraphFormat()
		{
			RichTextCore core = new RichTextCore();
			RichTextRange range = core.GetRange(0, 0);
			range.SetText("before\r");
			range.Collapse(false);
			RichTextBuilder builder = new RichTextBuilder();
			ParagraphFormat header = RichTextCore.DefaultParagraphFormat;
			header.SpaceBefore = 12;
			builder.SetParaFormat(header);
			builder.AppendRtf(@"{\b Header}");
			// The inserted data carries its own paragraph format, which applies to the paragraph
			// it lands in. The paragraph before keeps its format.
			range.SetFormattedText(builder.RichTextData);
			range.Collapse(false);
			range.SetText("\rafter");

			RichTextData data = core.RichTextData;
			Assert.AreEqual("before\rHeader\rafter", data.Text);
			Assert.AreEqual(0f, data.GetParagraphFormat(0).SpaceBefore);
			Assert.AreEqual(12f, data.GetParagraphFormat(1).SpaceBefore);
			// Position 7 is the H of Header.
			Assert.IsTrue(data.GetCharFormat(7).Bold);
		}

		[Test]
		public void TextWrapsToTheLayoutWidthAndTabsGoToTheirStops()
		{
			RichTextCore core = new RichTextCore(Parse("one two three four five six seven eight"));
			RichTextArea area = new RichTextArea(core);
			using (Bitmap bitmap = new Bitmap(10, 10))
			using (HybridGraphics g = MeasureGraphics(bitmap))
			{
				SizeF oneLine = area.CalculateSize(g, true);
				// A width of a third of the one-line width, with unlimited height, forces
				// wrapping.
				area.LayoutRectangle = new RectangleF(0, 0, oneLine.Width / 3, float.PositiveInfinity);
				SizeF wrapped = area.CalculateSize(g, true);
				Assert.LessOrEqual(wrapped.Width, oneLine.Width / 3);
				// More than 2.5 line heights means the text took at least three lines.
				Assert.Greater(wrapped.Height, oneLine.Height * 2.5);

				// \tx2000 sets a stop at 2000 twips, which is 100 points. The a and the tab
				// therefore reach 100, and the b adds less than 15.
				RichTextCore tabbed = new RichTextCore(Parse(@"\pard\tx2000 a\tab b"));
				SizeF tabSize = new RichTextArea(tabbed).CalculateSize(g, true);
				Assert.Greater(tabSize.Width, 100f);
				Assert.Less(tabSize.Width, 115f);
			}
		}

		[Test]
		public void SubscriptIsDrawnBelowTheLine()
		{
			// Rows count downward, so a larger lowest ink row means lower ink. The subscript must
			// reach more than 2 pixels below the plain digit.
			Assert.Greater(LowestInkRow(@"{\sub 0}"), LowestInkRow("0") + 2);
		}

		private static int LowestInkRow(string rtf)
		{
			using (Bitmap bitmap = new Bitmap(100, 100))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.Clear(Color.White);
					SimpleRichText text = new SimpleRichText();
					text.DefaultFont = new Font("Times New Roman", 24f);
					text.RtfText = rtf;
					text.LayoutRectangle = new RectangleF(0, 0, 100, 100);
					text.Draw(new HybridGraphics(g, GraphicsType.Any), new RectangleF(10, 10, 90, 90));
				}
				int lowest = -1;
				// Scans every row from top to bottom and keeps the last row holding any pixel
				// whose red part is under 100, which is ink on the white ground.
				for (int y = 0; y < bitmap.Height; y++)
					for (int x = 0; x < bitmap.Width; x++)
						if (bitmap.GetPixel(x, y).R < 100)
							lowest = y;
				Assert.GreaterOrEqual(lowest, 0, "nothing was drawn");
				return lowest;
			}
		}

		[Test]
		public void SizeIsGivenInTheUnitsOfTheResolution()
		{
			// The constructor's 1440 makes sizes come out in twips.
			RichText twips = new RichText(1440);
			twips.setDefaultFont(new Font("Times New Roman", 12f));
			twips.setText("Ag");
			using (Bitmap bitmap = new Bitmap(10, 10))
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				Size size = twips.calculateSize(g, 0);
				// A 12 point line is somewhat over 240 twips high.
				Assert.Greater(size.Height, 240);
				// The upper bound of 360 twips is one and a half times the point size.
				Assert.Less(size.Height, 360);
			}
		}

		[Test]
		public void PlainTextSurvivesConversionToRtfAndBack()
		{
			string plain = "a{b}\\c\td \u00E9\nnext";
			// The plain text holds the characters RTF gives special meaning to, so the round trip
			// shows they are escaped and restored.
			Assert.AreEqual(plain, RichText.convertRTFtoPlainText(RichText.convertPlainTextToRTF(plain)));
			Assert.AreEqual("A1", RichTextString.FromRtf(@"A{\sub 1}").PlainText);
			// The fragment is wrapped into a full document, and its subscript must survive.
			string full = RichText.convertSimpleRTFtoFullRTF(@"x{\sub 0}", new Font("Arial", 10f));
			StringAssert.StartsWith(@"{\rtf1", full);
			Assert.AreEqual(CharOffset.Subscript, Parse(full).GetCharFormat(1).Offset);
		}

		[Test]
		public void LabelWithAutoTrimTakesTheHeightOfItsWrappedText()
		{
			using (Form form = new Form())
			using (RichTextLabel label = new RichTextLabel())
			{
				form.Controls.Add(label);
				label.Width = 120;
				// AutoTrim keeps the set width of 120 and grows the height to fit the wrapped
				// text.
				label.AutoTrim = true;
				label.RTF = "short";
				int oneLine = label.Height;
				label.RTF = "a much longer text that cannot fit on one line of this narrow label, so it wraps onto several lines";
				// More than twice the one-line height, so the long text took at least three lines.
				Assert.Greater(label.Height, oneLine * 2);
				Assert.AreEqual(120, label.Width);
			}
		}

		[Test]
		public void LabelTrimmedHorizontallyTakesTheWidthOfItsTextAndKeepsItsHeight()
		{
			using (Form form = new Form())
			using (RichTextLabel label = new RichTextLabel())
			{
				form.Controls.Add(label);
				label.Size = new Size(50, 40);
				label.BorderStyle = ControlBorderStyle.FixedSingle;
				label.RTF = "x";
				// Horizontal trimming sets only the width; the height of 40 stays.
				label.Trim(TrimDirection.Horizontal);
				int narrow = label.Width;
				label.RTF = @"{\b a longer text}";
				label.Trim(TrimDirection.Horizontal);
				Assert.Greater(label.Width, narrow * 5);
				Assert.AreEqual(40, label.Height);
			}
		}

		[Test]
		public void LabelTrimmedToItsTextShowsAllOfIt()
		{
			using (Form form = new Form())
			using (RichTextLabel label = new RichTextLabel())
			{
				form.Controls.Add(label);
				label.WordWrap = false;
				label.RTF = "bathTemperature";
				// With word wrap off, trimming both ways sizes the label to one line of its text.
				label.Trim(TrimDirection.Both);
				int trimmed = label.Width;
				// The extra 50 pixels leave a strip on the right that must show only background.
				label.Width = trimmed + 50;
				using (Bitmap bitmap = new Bitmap(label.Width, label.Height))
				{
					label.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
					// Each pixel right of the trimmed width must match the last column in its row,
					// so no ink lies past the trimmed width.
					for (int x = trimmed; x < bitmap.Width; x++)
						for (int y = 0; y < bitmap.Height; y++)
							Assert.AreEqual(bitmap.GetPixel(bitmap.Width - 1, y), bitmap.GetPixel(x, y), "text drawn past the trimmed width at " + x);
				}
			}
		}
	}
}
