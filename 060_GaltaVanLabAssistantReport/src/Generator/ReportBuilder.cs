/*
 * Builds report text into an in-memory rich-text document and sends it out as one RTF string. A
 * subclass calls BeginText with a destination, appends text through Print, PrintLine, PrintHeader,
 * PrintRTF and the Output* helpers, and then calls EndText. Every append writes at rtfRange.
 * EndText serializes the document and passes the string to the destination's Print.
 * BeginText/EndText pairs may nest, and only the outermost pair creates and emits the document.
 * The static constructor builds shared formats whose tab stops line up label/value fields and up
 * to MAX_NUM_COLUMNS table columns.
 */
using System;
using System.Text;
using System.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;
using GaltaVan.Documents;
using GaltaVan.Util;
using GaltaVan.Drawing;
using GaltaVan.UI.Embedded;

namespace GaltaVan.LabAssistant.Report.Generator{
using Tab = GaltaVan.UI.RichTexts.Tab;
/// <summary>
/// ReportBuilder provides simple routines to print to an RTF interface.
/// </summary>
public class ReportBuilder {
	/// <summary>
	/// Receives the finished RTF string once per outermost BeginText/EndText pair; the two nested
	/// classes adapt library RTF targets to it.
	/// </summary>
	public interface RTFDestination { void Print(string rtfString); }

	protected class RTFSourceIfDestination : RTFDestination {
		public RTFSourceInterface rtfSourceInterface;

		public RTFSourceIfDestination(RTFSourceInterface rtfSourceInterface) {
			this.rtfSourceInterface = rtfSourceInterface;
		}

		public void Print(String rtfString) {
			rtfSourceInterface.print(rtfString);
		}
	}

	protected class RTFInterfaceDestination : RTFDestination {
		public RTFInterface rtfInterface;

		public RTFInterfaceDestination(RTFInterface rtfInterface) {
			this.rtfInterface = rtfInterface;
		}
		
		public void Print(String rtfString) {
			rtfInterface.setRTF(rtfString);
		}
	}
	
	/// <summary>
	/// Pairs a character format with a paragraph format; either may be null, and PrintHeader and
	/// PrintRTFHeader then keep the range's current format for that part.
	/// </summary>
	protected class HeaderFormat {
		public CharFormat charFormat;
		public ParagraphFormat paragraphFormat;
		
		public HeaderFormat(CharFormat cf, ParagraphFormat pf) {
			charFormat = cf;
			paragraphFormat = pf;
		}
		
		/// <summary>
		/// Clones both formats so edits to the copy leave the source untouched; both parts of src
		/// must be non-null.
		/// </summary>
		public HeaderFormat(HeaderFormat src) {
			charFormat = (CharFormat)src.charFormat.Clone();
			paragraphFormat = (ParagraphFormat)src.paragraphFormat.Clone();
		}
	}

	// Maximum # of table columns
	protected const int MAX_NUM_COLUMNS = 6;
	protected static HeaderFormat hfHeader2;
	protected static HeaderFormat hfHeader3;
	protected static HeaderFormat hfName;
	
	// Basic header format, used for printing generic text
	protected static CharFormat cfNormal;
	protected static ParagraphFormat pfNormal;
	protected static ParagraphFormat pfNormal2;  // 2nd level
	protected static HeaderFormat hfNormal;
	protected static HeaderFormat hfNormal2;
	protected static HeaderFormat hfNormalNearTable;
	protected static HeaderFormat hfNormal2NearTable;
	protected static HeaderFormat hfTable;
	protected static HeaderFormat hfTableHeader;
	protected static HeaderFormat hfTable2;
	protected static HeaderFormat hfTableHeader2;
	
	private int beginDepth;  // Keeps track of nested use of BeginText/EndText
	/// <summary>
	/// Document being built between the outermost BeginText and EndText; rtfRange is the insertion
	/// point inside it.
	/// </summary>
	private RichTextCore rtfCore;
	protected RichTextRange rtfRange;
	private RTFDestination rtfDestination;
	/// <summary>
	/// Set through SetKeepTogether; EndText reads it to mark the whole text as kept together and
	/// kept with the next paragraph.
	/// </summary>
	private bool keepTogetherCurrentText;

	/// <summary>
	/// Builds every shared format once. The label/value layout uses a hanging indent: a left indent
	/// of 200 with a first-line indent of -200 starts the label at 0, and both wrapped lines and
	/// the text after the tab start at 200.
	/// </summary>
	static ReportBuilder() {
		float headerIndent = 200;
		float headerIndent2 = 20;
		float secondColumnX = 120;
		float columnWidth = 50;
		
		cfNormal = new CharFormat(new System.Drawing.Font("Times New Roman",
			10.0f,GraphicsUnit.Point));
		cfNormal.Bold = false;
		pfNormal = RichTextCore.DefaultParagraphFormat;
		Tab[] tabs;
		tabs = new Tab[]{new Tab(0.0F,Justification.Left)
			  ,new Tab(headerIndent,Justification.Left)};
		pfNormal.Tabs = new Tabs(tabs,tabs.Length);
		pfNormal.KeepWithNext = false;
		pfNormal.SpaceBefore=0; pfNormal.SpaceAfter = 0;
		pfNormal.LeftIndent = headerIndent;
		pfNormal.FirstLineLeftIndent = -headerIndent;
		hfNormal = new HeaderFormat(cfNormal,pfNormal);

		// Second level: a left indent of 220 with a first-line offset of -200 starts the label at
		// 20 and the value at 220, where the second tab stop sits.
		pfNormal2 = (ParagraphFormat)pfNormal.Clone();
		pfNormal2.LeftIndent = headerIndent + headerIndent2;
		pfNormal2.FirstLineLeftIndent = -headerIndent;
		tabs = new Tab[]{new Tab(0.0F,Justification.Left)
			  ,new Tab(headerIndent+headerIndent2,Justification.Left)};
		pfNormal2.Tabs = new Tabs(tabs,tabs.Length);
		hfNormal2 = new HeaderFormat(cfNormal,pfNormal2);

		// Basic header2 format, used for printing 2nd level headers.
		hfHeader2 = new HeaderFormat( 
			new CharFormat(new System.Drawing.Font("Arial",
			11.0f, FontStyle.Bold, GraphicsUnit.Point)),
			RichTextCore.DefaultParagraphFormat);	
		hfHeader2.paragraphFormat.KeepWithNext = true;
		hfHeader2.paragraphFormat.SpaceBefore = 12.0f;
		hfHeader2.paragraphFormat.SpaceAfter = 3.0f;
		hfHeader2.paragraphFormat.LeftIndent = 0;
		hfHeader2.paragraphFormat.FirstLineLeftIndent = 0.0f;

		// Basic header3 format, used for printing 3rd level headers. Sub-header of header2.
		ParagraphFormat pf3;
		pf3 = RichTextCore.DefaultParagraphFormat;
		pf3.LeftIndent = headerIndent2;
		hfHeader3 = new HeaderFormat( 
			new CharFormat(new System.Drawing.Font("Arial",
			10.0f, FontStyle.Bold, GraphicsUnit.Point)),
			pf3);	
		hfHeader3.paragraphFormat.KeepWithNext = true;
		hfHeader3.paragraphFormat.SpaceBefore = 12.0f;
		hfHeader3.paragraphFormat.SpaceAfter = 3.0f;
		hfHeader3.paragraphFormat.FirstLineLeftIndent = 0.0f;

		// Report name format, used to print the report name itself.
		hfName = new HeaderFormat(
			new CharFormat(new System.Drawing.Font("Arial",
			14.0f, FontStyle.Bold|FontStyle.Italic, GraphicsUnit.Point)),
			hfHeader2.paragraphFormat);

		// Table
		CharFormat charFormatTable = new CharFormat(new System.Drawing.Font("Times New Roman",
			10.0f,GraphicsUnit.Point));
		charFormatTable.Bold = false;

		ParagraphFormat paragraphFormatTable = RichTextCore.DefaultParagraphFormat;
		// One tab at 0 plus one per column, MAX_NUM_COLUMNS+1 stops in all; column i starts at 120
		// + 50*i, giving 120, 170, 220, 270, 320 and 370.
		tabs = new Tab[MAX_NUM_COLUMNS+1];
		tabs[0] = new Tab(0.0F,Justification.Left);
		for(int i=0;i<MAX_NUM_COLUMNS;++i)
			tabs[i+1] = new Tab(secondColumnX+i*columnWidth,Justification.Left);
		paragraphFormatTable.Tabs = new Tabs(tabs,tabs.Length);
		paragraphFormatTable.KeepWithNext = false;
		paragraphFormatTable.SpaceBefore = 0;
		paragraphFormatTable.SpaceAfter = 0;
		hfTable = new HeaderFormat(charFormatTable,paragraphFormatTable);	
		
		// The table header clones the row formats before changing them, so making it bold with a
		// space before of 6 leaves hfTable unchanged.
		hfTableHeader = new HeaderFormat((CharFormat)charFormatTable.Clone(),(ParagraphFormat)paragraphFormatTable.Clone());
		hfTableHeader.charFormat.Bold = true;
		hfTableHeader.paragraphFormat.SpaceBefore = 6;
		
		// 2nd Level table
		tabs = new Tab[MAX_NUM_COLUMNS+1];
		tabs[0] = new Tab(0.0F,Justification.Left);
		// Same columns shifted right by headerIndent2, giving 140, 190 and so on up to 390, to
		// match the left indent of 20 used at the second level.
		for(int i=0;i<MAX_NUM_COLUMNS;++i)
			tabs[i+1] = new Tab(secondColumnX+i*columnWidth+headerIndent2,Justification.Left);
		ParagraphFormat pf = (ParagraphFormat)paragraphFormatTable.Clone();
		pf.Tabs = new Tabs(tabs,tabs.Length);
		pf.LeftIndent = headerIndent2;
		hfTable2 = new HeaderFormat(charFormatTable,pf);	
		
		hfTableHeader2 = new HeaderFormat(hfTableHeader.charFormat,(ParagraphFormat)pf.Clone());
		hfTableHeader2.paragraphFormat.SpaceBefore = 6;
		
		// HeaderFormat for printing normal stuff next to a table
		hfNormalNearTable = new HeaderFormat(hfNormal.charFormat,(ParagraphFormat)hfNormal.paragraphFormat.Clone());
		// Puts the value tab at 120, the first table column, so a label/value line printed beside
		// a table aligns its value with the table data.
		tabs = new Tab[]{new Tab(0.0F,Justification.Left)
						 ,new Tab(secondColumnX,Justification.Left)};
		
		hfNormalNearTable.paragraphFormat.Tabs = new Tabs(tabs,tabs.Length);
		hfNormalNearTable.paragraphFormat.LeftIndent = secondColumnX;
		hfNormalNearTable.paragraphFormat.FirstLineLeftIndent = -secondColumnX;
		
		// HeaderFormat for printing normal stuff next to a table
		hfNormal2NearTable = new HeaderFormat(hfNormal2.charFormat,(ParagraphFormat)hfNormal2.paragraphFormat.Clone());
		// Second-level variant: the value starts at 140, and the first line starts at 20 (140 -
		// 120).
		tabs = new Tab[]{new Tab(0.0F,Justification.Left)
						 ,new Tab(secondColumnX+headerIndent2,Justification.Left)};
		
		hfNormal2NearTable.paragraphFormat.Tabs = new Tabs(tabs,tabs.Length);
		hfNormal2NearTable.paragraphFormat.LeftIndent = secondColumnX+headerIndent2;
		hfNormal2NearTable.paragraphFormat.FirstLineLeftIndent = -secondColumnX;
	}

	/// <summary>
	/// Increments the nesting depth. Only the first call (depth 1) stores the destination and
	/// starts a fresh document with an empty range at offset 0, so destinations passed to nested
	/// calls are ignored.
	/// </summary>
	protected void BeginText(RTFDestination destination) {
		++beginDepth;
		if (beginDepth > 1)
			return;
		rtfDestination = destination;
		rtfCore = new RichTextCore();
		rtfRange = rtfCore.GetRange(0,0);
		keepTogetherCurrentText = false;
	}

	protected void BeginText(RTFSourceInterface rtfSourceInterface) {
		BeginText(new RTFSourceIfDestination(rtfSourceInterface));
	}

	protected void BeginText(RTFInterface rtfInterface) {
		BeginText(new RTFInterfaceDestination(rtfInterface));
	}

	/// <summary>
	/// Decrements the depth and returns until it reaches 0. It then applies any keep-together
	/// request to the whole text, writes the document with RtfWriter and sends the string to the
	/// destination saved by the outermost BeginText.
	/// </summary>
	protected void EndText() {
		--beginDepth;
		if (beginDepth > 0)
			return;

		// Maybe set KeepTogether
		if (keepTogetherCurrentText) {
			RichTextRange range = rtfCore.GetRange(0,rtfCore.TextLength);
			ParagraphFormat pf = range.ParagraphFormat;
			pf.KeepTogether = true;
			pf.KeepWithNext = true;
			range.ParagraphFormat = pf;
		}

		// Generate RTF
		RichTextData rtfData = rtfCore.RichTextData;
		RtfWriter writer = new RtfWriter(rtfData);
		string rtfString = writer.GenerateRTFString();
		
		// Output RTF
		rtfDestination.Print(rtfString);

		rtfDestination = null;
	}

	/// <summary>
	/// Collapses the range before and after setting the text, so the next call starts from an empty
	/// range rather than one spanning this text.
	/// </summary>
	protected void Print(String str) {
		rtfRange.Collapse(false);
		rtfRange.SetText(str);
		rtfRange.Collapse(false);
	}
	
	/// <summary>
	/// Parses an RTF fragment with the range's current character and paragraph formats as the
	/// parser's starting formats, then inserts the result at the range as Print does.
	/// </summary>
	protected void PrintRTF(String rtfString) {
		// Parse rtfString, using current char format and paragraph format.
		RichTextBuilder parser = new RichTextBuilder();
		parser.SetCharFormat(rtfRange.CharFormat);
		parser.SetParaFormat(rtfRange.ParagraphFormat);
		parser.AppendRtf(rtfString);
		RichTextData rtfData = parser.RichTextData;
		
		rtfRange.Collapse(false);
		rtfRange.SetFormattedText(rtfData);
		rtfRange.Collapse(false);
	}
	
	/// <summary>
	/// EndLine and EndParagraph insert the same carriage return.
	/// </summary>
	protected void EndLine() {
		Print("\r");
	}
	
	protected void VerticalTab() {
		Print("\u000B");
	}

	protected void EndParagraph() {
		Print("\r");
	}
	
	protected void PrintLine(String str) {
		Print(str);
		EndLine();
	}
	
	/// <summary>
	/// Like PrintRTF, except that the header's non-null formats replace the current ones as the
	/// parser's starting formats; the range's own formats are left as they were.
	/// </summary>
	protected void PrintRTFHeader(String rtfStr,HeaderFormat headerFormat,bool endParagraph) {
		// Parse rtfStr, using headerFormat.  If headerFormat does not specify any
		// character or paragraph format, use current character or paragraph format.
		RichTextBuilder parser = new RichTextBuilder();
		parser.SetCharFormat(headerFormat.charFormat != null
			? headerFormat.charFormat : rtfRange.CharFormat);
		parser.SetParaFormat(headerFormat.paragraphFormat != null
			? headerFormat.paragraphFormat : rtfRange.ParagraphFormat);
		parser.AppendRtf(rtfStr);
		RichTextData rtfData = parser.RichTextData;
		
		rtfRange.Collapse(false);
		rtfRange.SetFormattedText(rtfData);
		rtfRange.Collapse(false);
		
		// Maybe call EndParagraph
		if (endParagraph)
			EndParagraph();
	}

	protected void PrintRTFHeader(String str,HeaderFormat headerFormat) {
		PrintRTFHeader(str,headerFormat,true);
	}

	/// <summary>
	/// Saves the range's formats, applies the header's non-null parts, prints the text and the
	/// optional paragraph end, then restores the saved formats so later Print calls use the
	/// formatting in effect before the header.
	/// </summary>
	protected void PrintHeader(String str,HeaderFormat headerFormat,bool endParagraph) {
		CharFormat currentCharFormat = rtfRange.CharFormat;
		ParagraphFormat currentParagraphFormat = rtfRange.ParagraphFormat;

		if (headerFormat.paragraphFormat != null)
			rtfRange.ParagraphFormat = headerFormat.paragraphFormat;
		if (headerFormat.charFormat != null)
			rtfRange.CharFormat = headerFormat.charFormat;
		
		Print(str);
		
		// Maybe call EndParagraph
		if (endParagraph)
			EndParagraph();

		if (currentParagraphFormat != null)
			rtfRange.ParagraphFormat = currentParagraphFormat;
		if (currentCharFormat != null)
			rtfRange.CharFormat = currentCharFormat;
	}

	protected void PrintHeader(String str,HeaderFormat headerFormat) {
		PrintHeader(str,headerFormat,true);
	}

	/// <summary>
	/// Takes effect only when the outermost EndText runs, and then applies to all text of that
	/// document, not just text printed after this call.
	/// </summary>
	protected void SetKeepTogether(bool keepTogether) {
		keepTogetherCurrentText = keepTogether;
	}
	
	/// <summary>
	/// Replaces each CRLF with a vertical tab so multi-line text stays inside a table cell; for
	/// example "a\r\nb" becomes "a\vb". A null input becomes an empty string, and a lone \n is left
	/// as it is.
	/// </summary>
	protected String rtfWrapString(String str) {
		// Change "\r\n" to "\v" so it gets wrapped inside the table cell.
		if (str == null)
			str = "";
		if (str.IndexOf("\r\n") >= 0) {
			StringBuilder rtfStr = new StringBuilder();
			int idx = 0;
			while (idx < str.Length) {
				int idxEOL = str.IndexOf("\r\n",idx);
				if (idxEOL < 0) {
					rtfStr.Append(str.Substring(idx));
					break;
				}
				rtfStr.Append(str.Substring(idx,idxEOL-idx));
				rtfStr.Append("\u000B");
				idx = idxEOL + 2;
			}
			str = rtfStr.ToString();
		}
		return str;
	}
	
	protected String GetFloatStringRep(double val,Unit unit,String format) {
		return GetFloatStringRep(val,unit,format,Prefix.UNDEFINED);
	}
	
	/// <summary>
	/// With a unit, the number is formatted through the unit and prefix and the unit's symbol is
	/// appended; without a unit, it is formatted as a plain number.
	/// </summary>
	protected String GetFloatStringRep(double val,Unit unit,String format,Prefix pre) {
		String str;
		if (unit != null) {
			str = NumberConvert.DoubleToStringUI(val,format,unit,pre);
			
			// Append unit symbol
			str += unit.GetSymbolString(false);
		}
		else {
		    str = NumberConvert.DoubleToString(val,format);
		}
		return str;
	}
	
	protected String GetFloatStringRep(double val,Unit unit) {
		String format = (unit != null) ? "#####.p" : "#####e";
		return GetFloatStringRep(val,unit,format);
	}

	protected String GetFloatStringRep(double val,Unit unit,Prefix unitPrefix) {
		String format = (unit != null) ? "#####.p" : "#####e";
		return GetFloatStringRep(val,unit,format,unitPrefix);
	}
	
	/// <summary>
	/// Writes "label:", a tab and the data, then ends the line; with the hanging indents above, the
	/// data starts at the second tab stop.
	/// </summary>
	protected void OutputField(String label,String data) {
		Print(label + ":\t");
		Print(data);
		EndLine();
	}

	protected void OutputFloatField(String label,double val,Unit unit,String addendum) {
		OutputFloatField(label,val,unit,addendum,Prefix.NONE);
	}
	
	protected void OutputFloatField(String label,double val,Unit unit,String addendum,Prefix unitPrefix) {
		String floatRep = GetFloatStringRep(val,unit,unitPrefix);
		if (addendum != null)
			floatRep += " " + addendum;
		OutputField(label,floatRep);
	}

	/// <summary>
	/// A null value prints "undefined" in place of the number; the DoubleEx overload below passes
	/// through this one.
	/// </summary>
	protected void OutputFloatField(String label,System.Nullable<double> val,Unit unit,String addendum) {
		if (val == null) {
			OutputField(label,"undefined");
			return;
		}
		OutputFloatField(label,(double)val,unit,addendum);
	}
	
	protected void OutputFloatField(String label,DoubleEx val,Unit unit,String addendum) {
		OutputFloatField(label,val.ToNullable(),unit,addendum);
	}

	/// <summary>
	/// Returns how many significant digits to show for val given its error, clamped to
	/// 1..MAX_NUM_COLUMNS. Example: val 123.4 and error 0.5 give a ratio of 246.8, and ceil(log10)
	/// = 3, so 4 digits are shown. An error larger than the value gives 1. A zero error makes the
	/// ratio infinite or NaN and gives the maximum, 6.
	/// </summary>
	protected static int GetNumInterestingDigits(double val,double error) {
		if (Math.Abs(error) > Math.Abs(val))
			return 1;
		
		double absVal = Math.Abs(val / error);
		if (Double.IsInfinity(absVal) || Double.IsNaN(absVal))
			return MAX_NUM_COLUMNS;
		int expVal = (int)Math.Ceiling(Math.Log10(absVal));
		int pow = expVal + 1;
		if (pow < 1) pow = 1;
		if (pow > MAX_NUM_COLUMNS) pow = MAX_NUM_COLUMNS;

		return pow;
	}
	
	/// <summary>
	/// Builds one '0' per interesting digit, followed by a suffix chosen by whether a unit is given
	/// and a prefix is wanted; for 123.4 ± 0.5 the digit part is "0000".
	/// </summary>
	protected static String GetValueFormat(double val,double error,Unit unit,bool wantPrefix) {
		// First figure out how many digits are interesting
		int pow = GetNumInterestingDigits(val,error);
		
		// Create format string using only interesting digits
		StringBuilder format = new StringBuilder();
		for (int i=0;i<pow;++i)
			format.Append('0');
		if (unit != null && wantPrefix != false)
			format.Append(".\u001Dp");
		else {
			format.Append("e");
			if (unit != null)
				format.Append('\u001D');
		}
		return format.ToString();
	}
	
	/// <summary>
	/// The error always gets two digits; its suffix follows the same unit and prefix choice as
	/// GetValueFormat.
	/// </summary>
	protected static String GetErrorFormat(double val,double error,Unit unit,bool wantPrefix) {
		if (unit != null) {
			if (wantPrefix)
				return "00.\u001Dp";
		}
		
		String format = "00e";
		if (unit != null)
			format += '\u001D';
		return format;
	}
	
	/// <summary>
	/// When the error is valid, prints "value ± error" with the value cut to the digits the error
	/// supports. Otherwise it prints the value in the default format, followed by a note that the
	/// error could not be calculated.
	/// </summary>
	protected void OutputFloatFieldWithError(String label,DoubleEx val,DoubleEx err,Unit unit,bool wantPrefix) {
		if (err.Valid) {
			String valFormat = GetValueFormat(val.Value,err.Value,unit,wantPrefix);
			String valStr = GetFloatStringRep(val.Value,unit,valFormat);
			
			String errFormat = GetErrorFormat(val.Value,err.Value,unit,wantPrefix);
			String errStr = GetFloatStringRep(err.Value,unit,errFormat);
			
			OutputField(label,valStr + " \u00B1 " + errStr);
			return;
		}
		
		OutputFloatField(label,val.Value,unit," [Error could not be calculated]");
	}
	protected void OutputFloatFieldWithError(String label,DoubleEx val,DoubleEx err,Unit unit) {
		OutputFloatFieldWithError(label,val,err,unit,true);
	}

}
}
