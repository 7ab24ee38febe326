/*
 * Writes an audit trail export as a plain text file. Write opens the output file and calls the
 * base class's OutputAll, which drives the overridden hooks: first the filter summary lines
 * (objects, types, categories, users, time span, level), then a blank line and the table. The
 * table is laid out in fixed-width columns by the nested PseudoTabbedLineBuilder. AddColumn gives
 * each column a start position. BeginEntry resets the builder, the base class appends each column
 * value, and EndEntry writes out every physical line the entry filled. Values that are too wide or
 * contain line breaks wrap onto further lines at the same column start.
 */
using System;

namespace GaltaVan.LabAssistant.Security {
	
	public class AuditTrailTXTExporter : AuditTrailExporter {
		
		/// <summary>
		/// Non-null only while Write is running, so every Output hook depends on being called from
		/// within OutputAll.
		/// </summary>
		private System.IO.StreamWriter textWriter;
		private PseudoTabbedLineBuilder lineBuilder;
		/// <summary>
		/// Character position where the next column added by AddColumn will start; ClearColumns
		/// resets it to 0.
		/// </summary>
		private int posNextColumn;


		/// <summary>Constructs an <see cref="AuditTrailTXTExporter"/> based on the specified
		///   audit trail settings. </summary>
		/// <param name="settings">Audit trail settings. This includes the filters and column
		///   settings to use. </param>
		/// <param name="securityDataProvider">Provides access to security data, e.g.
		///   to look up user names from IDs. </param>
		public AuditTrailTXTExporter(AuditTrailSettings settings, GaltaVan.LabAssistant.Security.ISecurityDataProvider securityDataProvider)
			: base(settings, securityDataProvider)
		{
			// One builder is created per exporter and reused for every entry, so its line buffers
			// are recycled rather than reallocated.
			lineBuilder = new PseudoTabbedLineBuilder();
		}

		
		private void OutputLine(string line) {
			textWriter.WriteLine(line);
		}

		
		protected override void OutputHeader() {
		}
		
		
		protected override void OutputObjects(ObjectInfo[] selectedObjectInfos,
				bool andChildren, bool andRelatedEntries) {
			if (selectedObjectInfos != null) {
				// A single object gets one combined line such as Type: "name" and children. Any
				// other count, including an empty array, gets a heading line followed by one line
				// per object.
				if (selectedObjectInfos.Length == 1) {
					ObjectInfo info = selectedObjectInfos[0];
					ObjectIdType idType = info.IdType;
					string typeName = this.GetObjectTypeInfo(info).Name;
					string children = GetLocalizedWord_children(idType);
					string entryName = info.Name;
					string lineEntry = string.Format("{0}: {1}", typeName, EncodeQuote(entryName));
					string line;
					if (andChildren) {
						if (andRelatedEntries) {
							line = string.Format("{0}, {1} and related entries", lineEntry, children);
						}
						else {
							line = string.Format("{0} and {1}", lineEntry, children);
						}
					}
					else {
						if (andRelatedEntries) {
							line = string.Format("{0} and related entries", lineEntry);
						}
						else {
							line = string.Format("{0}", lineEntry);
						}
					}
					
					OutputLine(line);
				}
				else {
					string line;
					if (andChildren) {
						if (andRelatedEntries) {
							line = "Objects, plus children and related entries";
						}
						else {
							line = "Objects, plus children";
						}
					}
					else {
						if (andRelatedEntries) {
							line = "Objects, plus related entries";
						}
						else {
							line = "Objects";
						}
					}
					
					OutputLine(line);
					
					for (int i = 0, count = selectedObjectInfos.Length; i < count; i++) {
						ObjectInfo info = selectedObjectInfos[i];
						ObjectIdType idType = info.IdType;
						string entryName = info.Name;
						string lineEntry;
						// Root and user objects show only their quoted name. Other types are
						// indented two spaces and prefixed with their type name, e.g. "  Type -
						// "name"".
						if (idType == ObjectIdType.RootObject || idType == ObjectIdType.User) {
							// No indentation
							lineEntry = EncodeQuote(entryName);
						}
						else {
							string typeName = this.GetObjectTypeInfo(idType).Name;
							lineEntry = string.Format("  {0} - {1}", typeName, EncodeQuote(entryName));
						}
						
						OutputLine(lineEntry);
					}
				}
			}
		}
		
		private void OutputLabelledValue(string label, string val) {
			OutputLine(label + ": " + val);
		}
		
		private void OutputLabelledValues(string label, string[] vals) {
			System.Text.StringBuilder str = new System.Text.StringBuilder();
			str.Append(label);
			str.Append(": ");
			// Values are joined with ", ". An empty array still writes the label, e.g.
			// "Categories: ".
			for (int i = 0, count = vals.Length; i < count; i++) {
				if (i != 0) {
					str.Append(", ");
				}
				str.Append(vals[i]);
			}
			OutputLine(str.ToString());
		}
		
		private void OutputLabelledValues(string label, System.Collections.ArrayList arrayOfStrings) {
			string[] valArray = new string[arrayOfStrings.Count];
			for (int i = 0, count = valArray.Length; i < count; i++) {
				valArray[i] = arrayOfStrings[i].ToString();
			}
			OutputLabelledValues(label, valArray);
		}
		
		protected override void OutputObjectIdTypes(ObjectTypeInfo[] objectTypeInfos) {
			if (objectTypeInfos != null) {
				System.Collections.ArrayList vals = new System.Collections.ArrayList();
				for (int i = 0, count = objectTypeInfos.Length; i < count; i++) {
					ObjectTypeInfo info = objectTypeInfos[i];
					vals.Add(info.Name);
				}
				OutputLabelledValues("Object type(s)", vals);
			}
		}
		
		protected override void OutputCategories(AuditCategory[] categories) {
			if (categories != null) {
				System.Collections.ArrayList vals = new System.Collections.ArrayList();
				for (int i = 0, count = categories.Length; i < count; i++) {
					AuditCategory cat = categories[i];
					// Null categories are listed as "Unknown" so the count of listed values
					// matches the array.
					string catName = (cat != null) ? cat.Name : "Unknown";
					vals.Add(catName);
				}
				OutputLabelledValues("Categories", vals);
			}
		}
		
		protected override void OutputUsers(DomainEntityInfo[] userInfos) {
			if (userInfos != null) {
				System.Collections.ArrayList vals = new System.Collections.ArrayList();
				for (int i = 0, count = userInfos.Length; i < count; i++) {
					DomainEntityInfo info = userInfos[i];
					vals.Add(info.Name);
				}
				OutputLabelledValues("User(s)", vals);
			}
		}
		
		protected override void OutputTimeSpan(
				TimeFilter timeFilter, GaltaVan.Util.AbsTime startTime, GaltaVan.Util.AbsTime endTime) {
			string phrase = GetLocalizedPhrase_TimeFilter(timeFilter);
			OutputLabelledValue("Time span", phrase);
			// Start and end times are written only when valid, so an open-ended filter shows just
			// the time span phrase.
			if (startTime.Valid) {
				OutputLabelledValue("Start time", AbsTimeToString(startTime));
			}
			if (endTime.Valid) {
				OutputLabelledValue("End time", AbsTimeToString(endTime));
			}
		}
		
		protected override void OutputAuditLevel(AuditLevel minimumLevel) {
			string levelName = GetAuditLevelName(minimumLevel);
			OutputLabelledValue("Minimum level", levelName);
		}
		
		
		protected override void ClearColumns() {
			lineBuilder.ClearColumns();
			posNextColumn = 0;
		}
		
		protected override void AddColumn(ColumnType columnType) {
			base.AddColumn(columnType);

			// A column that is not wide and not in the switch below keeps this default width of
			// 20.
			int fixedColumnWidth = 20;
			
			string widestEntryColumn = GetWideEntryColumnString(columnType);
			if (widestEntryColumn != null) {
				fixedColumnWidth = widestEntryColumn.Length;
			}
			else {
				switch (columnType) {
					case ColumnType.Details: fixedColumnWidth = 40; break;
					case ColumnType.Object: fixedColumnWidth = 30; break;
					case ColumnType.Text: fixedColumnWidth = 40; break;
					case ColumnType.User: fixedColumnWidth = 20; break;
				}
			}
			
			// A column's width is only known once the next column is added. The previous column is
			// then closed off at one character before the new start. For example, Details (40) at
			// 0 sets posNextColumn to 41. A following User column then sets column 0's width to
			// 41-1-0 = 40 and starts itself at 41, moving posNextColumn to 62. The last column
			// added never gets a width set here.
			if (lineBuilder.NumColumns > 0) {
				int startIndex = lineBuilder.GetColumnStart(lineBuilder.NumColumns-1);
				int width = posNextColumn - 1 - startIndex;
				lineBuilder.SetColumnWidth(lineBuilder.NumColumns-1, width);
			}
			
			int posThisColumn = posNextColumn;
			lineBuilder.AddColumn(posThisColumn);
			posNextColumn = posThisColumn + fixedColumnWidth + 1;
		}
		
		protected override void PrepareColumns() {
			base.PrepareColumns();
		}

		/// <summary>
		/// Entry text is written as-is, without the quoting used for names in the summary lines.
		/// </summary>
		protected override string EncodeEntryQuote(string str) {
			return str;
		}

		protected override AuditTrailExporter.IEntryOutputDestination BeginEntry() {
			lineBuilder.Begin();
			return lineBuilder;
		}

		protected override void EndEntry(AuditTrailExporter.IEntryOutputDestination dest) {
			// End reports how many physical lines this entry used, because wrapping can make one
			// entry span several lines.
			int lineCount = lineBuilder.End();
			for (int i = 0; i < lineCount; i++) {
				string line = lineBuilder.GetLine(i);
				OutputLine(line);
			}
		}
		
		protected override void OutputColumnsHeader() {
			// The blank line separates the filter summary from the column table.
			OutputLine("");
			base.OutputColumnsHeader();
		}

		protected override void OutputWasAborted() {
			OutputLabelledValue("Note", "Audit trail export was cancelled");
		}

		protected override GaltaVan.Util.LongEx NumBytesWritten {
			get {
				System.IO.StreamWriter w = textWriter;
				if (w != null) {
					// This reports the length of the underlying stream. When no file is open
					// (outside Write), it returns Undefined.
					return w.BaseStream.Length;
				}
				return GaltaVan.Util.LongEx.Undefined;
			}
		}

		public override void Write(string destinationFilename) {
			// The false argument overwrites an existing file rather than appending to it.
			textWriter = new System.IO.StreamWriter(destinationFilename, false);
			try {
				OutputAll();
			}
			finally {
				// Closing in finally releases the file even if OutputAll throws. Resetting the
				// field to null makes NumBytesWritten report Undefined afterwards.
				textWriter.Close();
				textWriter = null;
			}
		}
		
			
		/// <summary>
		/// Collects one entry's column values into an array of character lines. Each column's text
		/// is pasted at its start position, and any overflow goes onto following lines.
		/// </summary>
		private class PseudoTabbedLineBuilder : AuditTrailExporter.IPlainStringEntryOutputDestination {
			
			private static readonly char[] LineBreakerChars = {'\r', '\n'};
			private static readonly string LineBreakerString = "\r\n";
			
			private Column[] columns = new Column[0];
			int indexCurrentColumn;

			// For each line, a char buffer (with length) and a valid length.
			private Line[] lines = new Line[1];
			int numLines;

			
			private struct Line {
				private char[] chars;
				private int length;
				
				
				internal void Begin() {
					// An existing buffer is kept and only the length is reset, so a reused line
					// keeps its allocated capacity.
					if (chars == null) {
						chars = new char[0];
					}
					length = 0;
				}
				
				internal void Paste(string str, int strStartIndex, int strLength, int destPosition) {
					// If the line is already longer than destPosition, for example because an
					// earlier column overflowed, the text is appended at the current end instead
					// of at destPosition.
					int newLength = Math.Max(length, destPosition) + strLength;
					if (newLength > chars.Length) {
						// To allow a bit of growing room, we don't allocate
						//   for a length of exactly newLength, but something above that.
						char[] newChars = new char[newLength*2 + 5];
						
						// Copy existing characters to the new buffer
						System.Array.Copy(chars, 0, newChars, 0, this.length);
						chars = newChars;
					}
					
					while (length < destPosition) {
						// The gap up to the column start is padded with spaces so that columns
						// line up.
						chars[length++] = ' ';
					}
					
					for (int i = 0; i < strLength; i++) {
						char ch = str[strStartIndex+i];
						// Tabs become single spaces so that they cannot break the fixed-position
						// layout.
						if (ch == '\t') {
							ch = ' ';
						}
						chars[length++] = ch;
					}
				}
				
				internal void Paste(string str, int destPosition) {
					this.Paste(str, 0, str.Length, destPosition);
				}
				
				internal int Length {
					get {
						return length;
					}
				}
				
				public override string ToString() {
					return new string(chars, 0, length);
				}
			}
			
			
			private class Column {
				private int start;
				private GaltaVan.Util.IntEx length;
				
				/// <summary>
				/// This overload sets a width. The one-argument overload leaves length at its
				/// default and is used for a column whose width has not been set yet.
				/// </summary>
				internal Column(int start, int length) {
					this.start = start;
					this.length = length;
				}
				
				internal Column(int start) {
					this.start = start;
				}
				
				internal int Start {
					get {
						return start;
					}
				}
				
				internal GaltaVan.Util.IntEx Length {
					get {
						return length;
					}
				}
			}
			
			
			internal void ClearColumns() {
				columns = new Column[0];
			}
			
			internal void AddColumn(int startIndex) {
				Column col = new Column(startIndex);
				columns = GaltaVan.Util.ArrayUtilities.Add(columns, col);
			}
			
			internal void SetColumnWidth(int indexColumn, int width) {
				Column col = columns[indexColumn];
				// Columns are replaced rather than modified, because Column exposes no setters.
				columns[indexColumn] = new Column(col.Start, width);
			}
			
			internal int NumColumns {
				get {
					return columns.Length;
				}
			}
			
			internal int GetColumnStart(int indexColumn) {
				return columns[indexColumn].Start;
			}

			internal void Begin() {
				indexCurrentColumn = 0;
				lines[0].Begin();
				numLines = 1;
			}
			
			public void Append(string columnValue) {
				Column column;
				// A value beyond the defined columns is attached to the end of the first line
				// after ", ", starting one further character in.
				if (indexCurrentColumn < columns.Length) {
					column = columns[indexCurrentColumn];
				}
				else {
					lines[0].Paste(", ", lines[0].Length);
					column = new Column(lines[0].Length+1);
				}
				int start = column.Start;
				GaltaVan.Util.IntEx colLength = column.Length;
				
				int copyStart = 0;
				int lineIndex = 0;
				// An empty value skips this loop entirely, but the column index still advances,
				// leaving that column blank.
				while (copyStart < columnValue.Length) {
					// Get the first line breaker
					int copyEnd = columnValue.IndexOfAny(LineBreakerChars, copyStart);
					if (copyEnd < 0) {
						copyEnd = columnValue.Length;
					}
					
					while (copyStart < copyEnd) {
						if (lineIndex >= numLines) {
							// Create a new line (by growing the array)
							if (lineIndex >= lines.Length) {
								// The array grows by one slot at a time, and the new slot is
								// initialised by Begin just below.
								Line[] newLineArray = new Line[lines.Length+1];
								System.Array.Copy(lines, 0, newLineArray, 0, lineIndex);
								newLineArray[lines.Length] = new Line();
								lines = newLineArray;
							}
							lines[lineIndex].Begin();
							numLines++;
						}
						
						int copyLength = copyEnd - copyStart;
						// A segment longer than the column width is split into width-sized pieces
						// on successive lines. For example, 95 characters in a 40-wide column
						// become 40, 40 and 15.
						if (colLength.Valid && copyLength > colLength.Value) {
							// Only copy the column width in this iteration.
							int width = colLength.Value;
							int writeLength = width;
							lines[lineIndex++].Paste(columnValue, copyStart, writeLength, start);
							copyStart += writeLength;
						}
						else {
							// Copy the entire line and go to the next line break.
							lines[lineIndex++].Paste(columnValue, copyStart, copyLength, start);
							copyStart = copyEnd;
						}
					}
					
					// Skip line break characters (currently just \r\n is supported).
					for (; copyEnd < columnValue.Length; copyEnd++) {
						// Every consecutive '\r' or '\n' is skipped. This means "a\r\n\r\nb" puts
						// b on the line directly after a, with no blank line between them.
						if (LineBreakerString.IndexOf(columnValue[copyEnd]) < 0) {
							break;
						}
					}

					copyStart = copyEnd;
				}
				
				// This advances to the next column, so values must be appended in column order.
				indexCurrentColumn++;
			}
			
			internal int End() {
				return numLines;
			}

			internal string GetLine(int index) {
				// Only indexes below the count returned by End belong to the current entry. Higher
				// slots hold leftovers from earlier entries.
				return lines[index].ToString();
			}
		}
	}
}
