using System;
using System.IO;
using System.Threading;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Security
{
	#region AuditTrailExporter

	/// <summary>
	/// Abstract base class for audit trail exporters.
	/// </summary>
	/// <remarks>
	/// <para>The <see cref="AuditTrailExporter"/> class is the base class for audit trail exporter
	/// implementations. It extends the <see cref="AuditTrailExposer"/> class with asynchronous
	/// 'writing' methods.
	/// </para>
	/// </remarks>
	public abstract class AuditTrailExporter : AuditTrailExposer
	{
		#region Protected constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="AuditTrailExporter"/> class with the specified parameters.
		/// </summary>
		/// <param name="settings">
		/// Settings for the <see cref="AuditTrailExporter"/>.
		/// </param>
		/// <param name="securityDataProvider">
		/// The security data provider that provides data needed by the <see cref="AuditTrailExporter"/>.
		/// </param>
		protected AuditTrailExporter(
			AuditTrailSettings settings,
			ISecurityDataProvider securityDataProvider)
			: base(settings, securityDataProvider)
		{
		}

		#endregion

		#region Protected properties

		/// <summary>
		/// Gets the number of bytes that have been written to the output.
		/// </summary>
		/// <value>
		/// The number of bytes written, or <see cref="LongEx.Undefined"/> if it is unknown.
		/// </value>
		protected virtual LongEx NumBytesWritten
		{
			get
			{
				return LongEx.Undefined;
			}
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Checks that the specified file can be created for writing.
		/// </summary>
		/// <param name="filename">
		/// Name of the file to check.
		/// </param>
		private void ValidateFilename(string filename)
		{
			using( StreamWriter writer = new StreamWriter(filename) )
			{
				writer.Close();
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Writes the audit trail entries to the specified file.
		/// </summary>
		/// <param name="filename">
		/// Name of the file to output to.
		/// </param>
		public abstract void Write(string filename);

		/// <summary>
		/// Starts writing the audit trail entries to the specified file.
		/// </summary>
		/// <param name="filename">
		/// Name of the file to output to.
		/// </param>
		/// <returns>
		/// A <see cref="IAuditExportOperation"/> object that represents the write operation.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// Thrown when <paramref name="filename"/> is <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// Thrown when <paramref name="filename"/> is an empty string.
		/// </exception>
		public IAuditExportOperation BeginWrite(string filename)
		{
			// Opening the file here runs on the caller's thread, so a bad path throws from
			// BeginWrite before any thread is started, and it creates or truncates the file to
			// zero length.
			ValidateFilename(filename);

			// The operation holds the exporter itself, so cancellation, progress and byte counts
			// all read live state from this instance rather than from a copy.
			Operation op = new Operation(this, filename);
			ThreadEx thread = new ThreadEx(new ThreadStart(op.RunWrite));
			thread.Name = "AuditTrailExporter";
			// The exporter has no guard against a second BeginWrite on the same instance; two
			// operations would share the one textWriter field.
			thread.Start();
			return op;
		}

		#endregion

		#region Internal class Operation

		/// <summary>
		/// Class representing the async operation.
		/// </summary>
		private class Operation : IAuditExportOperation
		{
			#region Private members

			/// <summary>
			/// The creator of the operation.
			/// </summary>
			private AuditTrailExporter owner;

			/// <summary>
			/// The name of the output file.
			/// </summary>
			private string filename;

			/// <summary>
			/// Is the operation finished?
			/// </summary>
			/// <value>
			/// Is <c>false</c> until finished, after which it is <c>true</c>.
			/// </value>
			private bool isDone;

			#endregion

			#region Internal constructors

			/// <summary>
			/// Initializes a new instance of the <see cref="Operation"/> class with the specified parameters.
			/// </summary>
			/// <param name="owner">
			/// The instance that created this operation.
			/// </param>
			/// <param name="filename">
			/// The name of the output file.
			/// </param>
			internal Operation(AuditTrailExporter owner, string filename)
			{
				this.owner = owner;
				this.filename = filename;
			}

			#endregion

			#region Internal methods

			/// <summary>
			/// Called by the thread when the operation is started.
			/// </summary>
			internal void RunWrite()
			{
				// Exceptions are routed to Unexpected.exception because nothing on this thread
				// could catch them, and an unhandled one would end the process.
				try
				{
					owner.Write(filename);
				}
				catch( Exception e )
				{
					Unexpected.exception( e );
				}
				finally
				{
					// Set in finally, so IsDone becomes true after success, failure or
					// cancellation alike; callers cannot tell these apart from this flag.
					isDone = true;
				}
			}

			#endregion

			#region IAuditExportOperation Members

			/// <summary>
			/// Cancels the export operation.
			/// </summary>
			public void Cancel()
			{
				// Cancellation is delegated to the exporter; OutputWasAborted then writes a
				// "Cancelled" line, so a cancelled file still ends with a marker row.
				owner.Abort();
			}

			/// <summary>
			/// Gets the filename of the file being exported to.
			/// </summary>
			/// <value>
			/// The filename of the file being exported to.
			/// </value>
			public string Filename
			{
				get
				{
					return filename;
				}
			}

			/// <summary>
			/// Gets the number of entries that have been written to the exported file.
			/// </summary>
			/// <value>
			/// The number of entries that have been written to the exported file.
			/// </value>
			public int NumEntriesWritten
			{
				get
				{
					return owner.NumEntriesWritten;
				}
			}

			/// <summary>
			/// Gets the number of bytes that have been written to the exported file.
			/// </summary>
			/// <value>
			/// The number of bytes that have been written to the exported file, or -1
			/// if the number could not be determined.
			/// </value>
			public LongEx NumBytesWritten
			{
				get
				{
					try
					{
						// Before output starts or after it ends, the byte count is reported as
						// undefined rather than as a stale or zero value.
						if( !owner.IsOutputting )
							return LongEx.Undefined;
							
						return owner.NumBytesWritten;
					}
					catch( Exception )
					{
						return LongEx.Undefined;
					}
				}
			}

			/// <summary>
			/// Gets a value indicating whether the operation is done.
			/// </summary>
			/// <value>
			/// <c>true</c> if the operation is done; otherwise, <c>false</c>.
			/// </value>
			public bool IsDone
			{
				get
				{
					return isDone;
				}
			}

		#endregion
		}

		#endregion
	}

	#endregion

	#region AuditTrailCSVExporter

	/// <summary>
	/// Exports audit trail entries to a CSV file.
	/// </summary>
	public class AuditTrailCSVExporter : AuditTrailExporter
	{
		#region Private members

		/// <summary>
		/// The file writer.
		/// </summary>
		private StreamWriter textWriter;

		/// <summary>
		/// Flag that specifies whether quoted separators should be spelled out.
		/// </summary>
		private bool spellOutQuotedSeparators;

		/// <summary>
		/// Flag that specifies whether quoted-quotes should be spelled out.
		/// </summary>
		private bool spellOutQuotedQuotes;

		/// <summary>
		/// The current line builder.
		/// </summary>
		private LineBuilder currLineBuilder;

		#endregion

		#region Private static members

		/// <summary>
		/// Characters that can break a line.
		/// </summary>
		/// <remarks>
		/// These characters are assumed to be escaped if they occur within a CSV token.
		/// </remarks>
		private static readonly char[] LineBreakerChars = new char[] { '\r', '\n' };

		/// <summary>
		/// Characters that need special handling within a CSV token.
		/// </summary>
		private static readonly char[] TroubleMakerChars = new char[] { '\r', '\n', ',', ';', '"' };

		#endregion

		#region Public constructors

		/// <summary>
		/// Initializes a new instance of <see cref="AuditTrailCSVExporter"/> with the
		/// specified parameters.
		/// </summary>
		/// <param name="settings">
		/// Settings for the <see cref="AuditTrailCSVExporter"/>.
		/// </param>
		/// <param name="securityDataProvider">
		/// The security data provider that provides data needed by the <see cref="AuditTrailCSVExporter"/>.
		/// </param>
		public AuditTrailCSVExporter(
			AuditTrailSettings settings,
			ISecurityDataProvider securityDataProvider)
			: base(settings, securityDataProvider)
		{
			// Times in the exported file use this fixed format, for example "2024 Mar 05 - 9:07",
			// with a 24-hour clock and no leading zero on the hour.
			SetTimeFormat("yyyy MMM dd - H:mm");
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Gets or sets whether quoted separators should be spelled out.
		/// </summary>
		/// <value>	
		/// <c>true</c> if the quoted separators should be spelled out;
		/// otherwise <c>false</c>. The default is <c>false</c>.
		/// </value>
		public bool SpellOutQuotedSeparators
		{
			get
			{
				return spellOutQuotedSeparators;
			}

			set
			{
				spellOutQuotedSeparators = value;
			}
		}

		/// <summary>
		/// Gets or sets whether quoted quotes should be spelled out.
		/// </summary>
		/// <value>	
		/// <c>true</c> if the quoted quotes should be spelled out;
		/// otherwise <c>false</c>. The default is <c>false</c>.
		/// </value>
		public bool SpellOutQuotedQuotes
		{
			get
			{
				return spellOutQuotedQuotes;
			}

			set
			{
				spellOutQuotedQuotes = value;
			}
		}

		/// <summary>
		/// Read when each LineBuilder is created, so changing it mid-export affects only lines
		/// started afterwards.
		/// </summary>
		private CSVSeparator separator = CSVSeparator.Comma;
		public CSVSeparator Separator {
			get { return separator; }
			set { separator = value; }
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Encodes the specified quote.
		/// </summary>
		/// <param name="quote">
		/// A quote.
		/// </param>
		/// <returns>
		/// The encoded quote.
		/// </returns>
		protected override string EncodeQuote(string quote)
		{
			return CSVLineBuilder.EncodeQuote(quote, spellOutQuotedQuotes);
		}

		/// <summary>
		/// Outputs the currently built line.
		/// </summary>
		private void OutputLine(string line)
		{
			textWriter.WriteLine(line);
		}

		private void BeginLine()
		{
			// Each line gets a new builder so that the current quoting and separator settings are
			// captured at the start of that line.
			currLineBuilder = new LineBuilder(this);
		}

		private void AppendColumn(string columnString)
		{
			currLineBuilder.Append(columnString);
		}

		private void EndLine()
		{
			string line = currLineBuilder.ToString();
			OutputLine(line);
			// Cleared so that a stray AppendColumn without BeginLine fails at once instead of
			// adding to a line that was already written.
			currLineBuilder = null;
		}

		private void OutputLine(string[] columnStrings)
		{
			LineBuilder builder = new LineBuilder(this);
			for( int i = 0; i < columnStrings.Length; i ++ )
				builder.Append(columnStrings[i]);

			string line = builder.ToString();
			OutputLine(line);
		}

		private void OutputLabelledValue(string label, string val)
		{
			string colLabel = label;
			// With tab separation the label gets a trailing colon, e.g. "Start time:", because no
			// comma-style punctuation marks the label column.
			if( Separator.Equals( CSVSeparator.Tab ) )
				colLabel = label + ":";
			OutputLine(new string[] {colLabel, val});
		}

		#region Overridden methods

		protected override void OutputObjects(ObjectInfo[] selectedObjectInfos, bool andChildren, bool andRelatedEntries)
		{
			// A null array means this filter is not in use, so no line is written at all; an empty
			// array still writes the label line.
			if( selectedObjectInfos == null )
				return;
				
			string firstCol;
			if( andChildren )
			{
				if( andRelatedEntries )
					firstCol = "Object(s) (plus children and related entries):";
				else
					firstCol = "Object(s) (plus children):";
			}
			else
			{
				if( andRelatedEntries )
					firstCol = "Object(s) (plus related entries):";
				else
					firstCol = "Object(s):";
			}

			BeginLine();
			AppendColumn(firstCol);

			for( int i = 0; i < selectedObjectInfos.Length; i ++ )
			{
				ObjectInfo info = selectedObjectInfos[i];
				ObjectIdType idType = info.IdType;
				string name = info.Name;
				string type = GetObjectTypeInfo(idType).Name;
				// Only the object name goes through EncodeQuote; the type name is written as
				// given.
				string col = String.Format("  {0} - {1}", type, EncodeQuote(name));
				AppendColumn(col);
			}
			EndLine();
		}

		protected override void OutputObjectIdTypes(ObjectTypeInfo[] objectTypeInfos)
		{
			if( objectTypeInfos == null )
				return;

			BeginLine();
			AppendColumn("Object type(s):");
			for( int i = 0; i < objectTypeInfos.Length; i ++ )
			{
				ObjectTypeInfo info = objectTypeInfos[i];
				AppendColumn(info.Name);
			}
			EndLine();
		}

		protected override void OutputCategories(AuditCategory[] categories)
		{
			if( categories == null )
				return;

			BeginLine();
			AppendColumn("Categories:");
			for( int i = 0; i < categories.Length; i ++ )
			{
				AuditCategory category = categories[i];
				// A null category still takes a column, shown as "Unknown", so the column count
				// matches the category count.
				string col = category != null ? category.Name : "Unknown";
				AppendColumn(col);
			}
			EndLine();
		}

		protected override void OutputUsers(DomainEntityInfo[] userInfos)
		{
			if( userInfos == null )
				return;

			BeginLine();
			AppendColumn("User(s):");
			for( int i = 0; i < userInfos.Length; i ++ )
			{
                DomainEntityInfo info = userInfos[i];
				AppendColumn(info.Name);
			}
			EndLine();
		}

		protected override void OutputTimeSpan(TimeFilter timeFilter, AbsTime startTime, AbsTime endTime)
		{
			string filterString = GetLocalizedPhrase_TimeFilter(timeFilter);
			OutputLabelledValue("Time span", filterString);
			// Start and end rows are written only for valid times, so an open-ended span yields
			// just the "Time span" row.
			if( startTime.Valid )
				OutputLabelledValue("Start time", AbsTimeToString(startTime));
			if( endTime.Valid )
				OutputLabelledValue("End time", AbsTimeToString(endTime));
		}

		protected override void OutputAuditLevel(AuditLevel minimumLevel)
		{
			string levelText = GetAuditLevelName(minimumLevel);
			OutputLabelledValue("Minimum level", levelText);
		}

		protected override AuditTrailExposer.IEntryOutputDestination BeginEntry()
		{
			// Each entry gets its own builder, which is why entries do not use currLineBuilder and
			// can be built independently of the header lines.
			return new LineBuilder(this);
		}

		protected override void EndEntry(IEntryOutputDestination dest)
		{
			LineBuilder builder = (LineBuilder)dest;
			string line = builder.ToString();
			OutputLine(line);
		}

		protected override void OutputWasAborted()
		{
			OutputLabelledValue("Cancelled", "true");
		}

		protected override LongEx NumBytesWritten
		{
			get
			{
				// Copied to a local because Write sets the field to null on the export thread; the
				// copy keeps the null check and the read on one object.
				StreamWriter writer = textWriter;
				if( writer != null )
					return writer.BaseStream.Length;
				else
					return LongEx.Undefined;

			}
		}

		#endregion

		#endregion

		#region AuditTrailExporter implementation

		/// <summary>
		/// Writes the audit trail entries to the specified file.
		/// </summary>
		/// <param name="destinationFilename">
		/// The name of a file to contain the sequentially output audit trail entries.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// Thrown when <paramref name="destinationFilename"/> is <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// Thrown when <paramref name="destinationFilename"/> is an empty string.
		/// </exception>
		public override void Write(string destinationFilename)
		{
			// append is false, so an existing file is overwritten from the start, matching the
			// truncation already done by ValidateFilename.
			textWriter = new StreamWriter(destinationFilename, /* append */ false);
			try
			{
				OutputAll();
			}
			finally
			{
				// Runs even when OutputAll throws, so the file handle is released and
				// NumBytesWritten reports Undefined afterwards.
				textWriter.Close();
				textWriter = null;
			}
		}

		#endregion

		#region LineBuilder class

		private class LineBuilder : CSVLineBuilder, IPlainStringEntryOutputDestination
		{
			AuditTrailCSVExporter owner;

			internal LineBuilder( AuditTrailCSVExporter owner )
			{
				this.owner = owner;
				// Copies the exporter's flags at construction time; later changes to the exporter
				// do not reach a builder already in use.
				this.SpellOutQuotedQuotes = owner.spellOutQuotedQuotes;
				this.SpellOutQuotedSeparators = owner.spellOutQuotedSeparators;
				this.Separator = owner.separator;
			}

			void IPlainStringEntryOutputDestination.Append(string s)
			{
				base.Append(s);
			}
		}

		#endregion
	}

	#endregion
}
