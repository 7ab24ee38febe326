/*
 * Writes experiment information from a results query as comma- or tab-separated text. The base
 * exporter drives the layout through OutputAll, calling back into the overridden header, column
 * and field hooks. Each of these hooks writes one line to the current TextWriter. Data lines go
 * through a LineBuilder that copies the exporter's separator and spell-out options when it is
 * created. Header lines are written raw, with leading spaces for nesting.
 */
using System;
using System.IO;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Util;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Exports ExpInfos from a Results Database query to a comma- or tab-separated file.
	/// </summary>
	internal class ExpInfoCSVExporter : ExpInfoExporter 
	{
		private TextWriter textWriter;

		public ExpInfoCSVExporter(DataSet resultsData,
								  AbstractFile resultsFile)
			: base(resultsData,  resultsFile)
		{
			// Dates in the output use this pattern: year, abbreviated month, day, then 24-hour
			// time.
			this.OurExposer.SetTimeFormat("yyyy MMM dd - H:mm");
		}


		#region Spell-out options

		private bool spellOutQuotedSeparators;
		public bool SpellOutQuotedSeparators
		{
			get { return spellOutQuotedSeparators; }
			set { spellOutQuotedSeparators = value; }
		}

		private bool spellOutQuotedQuotes;
		public bool SpellOutQuotedQuotes
		{
			get { return spellOutQuotedQuotes; }
			set { spellOutQuotedQuotes = value; }
		}

		/// <summary>
		/// Holds the line being assembled between BeginLine and EndLine. It is null outside that
		/// span, so AppendColumn only works after BeginLine.
		/// </summary>
		private LineBuilder currLineBuilder;
		#endregion


		#region Separator property

		private GaltaVan.LabAssistant.Util.CSVSeparator separator = GaltaVan.LabAssistant.Util.CSVSeparator.Comma;
		public CSVSeparator Separator
		{
			get { return separator; }
			set { separator = value; }
		}
		#endregion


		#region Private OutputLine/LineBuilder methods

		private void OutputLine(string line)
		{
			textWriter.WriteLine(line);
		}

		private void BeginLine()
		{
			currLineBuilder = new LineBuilder(this);
		}

		private void AppendColumn(string columnString) {
			currLineBuilder.Append(columnString);
		}

		private void EndLine() {
			string line = currLineBuilder.ToString();
			OutputLine(line);
			currLineBuilder = null;
		}

		private void OutputLine(string[] columnStrings) {
			LineBuilder b = new LineBuilder(this);

			for (int i = 0; i < columnStrings.Length; i++) {
				string cs = columnStrings[i];
				// A null column becomes an empty one, so the line keeps one slot per entry in
				// columnStrings.
				if (cs != null)
					b.Append(cs);
				else
					b.Append("");
			}

			string line = b.ToString();
			this.OutputLine(line);
		}
		#endregion

		private class LineBuilder : CSVLineBuilder
		{
			private ExpInfoCSVExporter owner;

			internal LineBuilder(ExpInfoCSVExporter owner) {
				this.owner = owner;
				this.SpellOutQuotedQuotes = owner.spellOutQuotedQuotes;
				this.SpellOutQuotedSeparators = owner.spellOutQuotedSeparators;
				this.Separator = owner.separator;
			}
		}

		#region Overridden A2dWriter members
		protected override string WrapString(string str)
		{
			return CSVLineBuilder.EncodeQuote(str, spellOutQuotedQuotes);
		}

		protected override string HardSpace
		{
			get { return ""; }
		}

		protected override void PrintHeader(string header) {
			OutputLine(header);
		}

		protected override void PrintSampleHeader(string header)
		{
			// Sample headers are indented two spaces, and component and sub-data-set headers four;
			// they are written as-is, without separator or quote handling.
			OutputLine("  " + header);
		}

		protected override void PrintComponentHeader(string header)
		{
			OutputLine("    " + header);
		}

		protected override void PrintSubDataSetHeader(string header)
		{
			OutputLine("    " + header);
		}


		protected override void OutputColumns(string[] columnStrings)
		{
			OutputLine(columnStrings);
		}

		protected override void OutputField(string label, string val)
		{
			string tabbedLabel = label;
			// With tab separation the label gets a colon, so label "Mass" with value "5" gives
			// "Mass:", a tab, then "5". With other separators the label is unchanged.
			if (this.separator.Equals(CSVSeparator.Tab))
				tabbedLabel = label + ":";

			string[] columns = new string[2];
			columns[0] = tabbedLabel;
			columns[1] = val;

			OutputLine(columns);
		}

		protected override LongEx NumBytesWritten
		{
			get
			{
				// Only a StreamWriter exposes an underlying stream to measure; any other writer
				// reports Undefined.
				StreamWriter sw = textWriter as StreamWriter;
				if (sw != null)
					return (LongEx)sw.BaseStream.Length;
				else
					return LongEx.Undefined;
			}
		}
		#endregion


		public void Write(TextWriter textWriter,
						  ExportSettings settings,
						  string[] sampleKeys)
		{
			this.textWriter = textWriter;

			try 
			{
				OutputAll(settings, sampleKeys);
			}
			finally 
			{
				textWriter = null;
			}
		}

		#region Members of ExpInfoExporter

		public override void Write(string destinationFilename, ExportSettings settings,
								   string[] sampleKeys) {
			// Passing false to StreamWriter overwrites an existing file rather than appending to
			// it.
			using (TextWriter tw = new StreamWriter(destinationFilename, false)) {
				Write(tw, settings, sampleKeys);
			}
		}

		#endregion
	}
}
