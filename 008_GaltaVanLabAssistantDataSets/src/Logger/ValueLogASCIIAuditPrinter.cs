/*
 * Turns the audit replay into plain text: each emitted change becomes one line in a Paragraph per
 * revision, and finished paragraphs are written to an output stream. The static entry points build
 * a printer from a database file or from a document's current content, clear earlier paragraphs,
 * run the base class's full or last-change enumeration and then write the lines. The full log puts
 * a header before each paragraph, while the last-change log writes only the lines.
 */
using System;
using System.Collections;
using System.IO;

using GaltaVan.Util;
using GaltaVan.Collections;
using GaltaVan.Documents;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Fragments;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.DocumentWindows;

using Rsr = GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.DataSets.Logger
{
	public class ValueLogASCIIAuditPrinter : ValueLogAuditPrinter
	{
		AbstractFile file;
		
		Guid fileId;
		
		/// <summary>
		/// Shared format for header dates, running from the date down to minutes.
		/// </summary>
		static TimeFormat timeFormat = new TimeFormat (DateTimeFormat.Standard,
			TimeBase.Date, TimeBase.Minute);
		
		ValueLogASCIIAuditPrinter (AbstractFile file) : base(file.OpenInputStream())
		{
			this.file = file;
			// The base constructor has already passed this stream to DataSetState, so it is closed
			// here; only DbFile sources are accepted, and any other file throws after that.
			SourceStream.Close ();
			if (file is DbFile) {
				DbFile dbFile = (DbFile) file;
				fileId = dbFile.FileId;
			} else {
				throw new NotImplementedException ("Can currently only output log of DbFiles");
			}
		}
		
		ValueLogASCIIAuditPrinter (Stream stream, Guid fileId) : base (stream)
		{
			this.fileId = fileId;
		}
		
		class Paragraph {
			Guid revisionId;
			ArrayList lines = new ArrayList ();
			internal Paragraph (Guid revisionId) {
				this.revisionId = revisionId;
			}
			internal Guid RevisionId {
				get {
					return revisionId;
				}
			}
			
			internal int NumLines {get {return lines.Count;}}
			internal string GetLine (int index) {
				return (string) lines [index];
			}
			internal void AppendLine (string line) {
				lines.Add (line);
			}
			
			internal void AppendLines (string[] lines) {
				for (int i = 0; i < lines.Length; i++) {
					this.lines.Add (lines [i]);
				}
			}
		}
		
		void WriteLine (string line, TextWriter output) {
			output.WriteLine (line);
		}

		/// <summary>
		/// EndParagraph fills this list and WriteEmittedLinesToStream writes it out; it is cleared
		/// before each print so a reused printer does not repeat paragraphs.
		/// </summary>
		ArrayList emittedParagraphs = new ArrayList ();

		void WriteEmittedLinesToStream (Stream output, bool printParagraphHeader) {
			// Disposing the StreamWriter also closes the output stream, so a caller cannot write
			// more to it after a print.
			using (StreamWriter outputStreamWriter = new StreamWriter (output)) {
				for (int i = 0; i < emittedParagraphs.Count; i++) {
					Paragraph paragraph = (Paragraph) emittedParagraphs [i];
					if (printParagraphHeader) {
						Guid currentUserId = Guid.NewGuid ();
						UserId userId = new UserId (currentUserId);

						string username = "Unknown";
						DomainEntityInfo userInfo = UserManagerProxy.Current.GetDomainEntityInfo (userId);
						if (userInfo != null) {
							username = userInfo.Name;
						}

						AbsTime timeNow = AbsTime.Now;
						string comment = "Hej och hopp";
						WriteLine ("User: " + username, outputStreamWriter);
						WriteLine ("Date: " + TimeConvert.DoubleAbsTimeToString(timeNow.ToDouble(), timeFormat), outputStreamWriter);
						WriteLine ("Comment: \"" + comment + '"', outputStreamWriter);
					}
					// Every change line is indented by two spaces under its paragraph.
					for (int t = 0; t < paragraph.NumLines; t++) {
						string line = paragraph.GetLine (t);
						WriteLine ("  " + line, outputStreamWriter);
					}
				}
			}
		}
		
		Paragraph currentParagraph;
		
		protected override void BeginParagraph(Guid revisionId) {
			currentParagraph = new Paragraph (revisionId);
		}
		
		protected override void EndParagraph ()
		{
			// Empty paragraphs, such as those whose changes all failed the path filter, are
			// dropped. Inserting at index 0 reverses the newest-first enumeration, so the text
			// reads oldest revision first.
			if (currentParagraph.NumLines > 0)
				emittedParagraphs.Insert (0, currentParagraph);
			currentParagraph = null;
		}
		
		/// <summary>
		/// Needs a paragraph opened by BeginParagraph; between EndParagraph and the next
		/// BeginParagraph, currentParagraph is null.
		/// </summary>
		private void EmitTextLine (string line) {
			currentParagraph.AppendLine (line);
		}
		
		protected override void EmitAuditAdd
			(string localizedPath, Value val)
		{
			string valueString = GenerateShortStringRep (val);
			string line = "Added: \"" + localizedPath + '"';
			if (valueString != null)
				line += "; Value: " + valueString;
			EmitTextLine (line);
		}
		
		protected override void EmitAuditChange
			(string localizedPath, Value oldVal, Value newVal)
		{
			// The old value uses newVal's format info so both sides are formatted alike. From/To
			// is added only when both strings exist and differ; for example, "1" changed to "2"
			// gives "; From: 1 To: 2".
			string oldValueString = GenerateShortStringRep (oldVal, newVal);
			string newValueString = GenerateShortStringRep (newVal, newVal);
			string line = "Modified: \"" + localizedPath + '"';
			if (!String.Equals (oldValueString, newValueString))
				if (oldValueString != null && newValueString != null) {
					line += "; From: " + oldValueString + " To: " + newValueString;
				}
			EmitTextLine (line);
		}
		
		protected override void EmitAuditBigChange
				(string localizedPath, Value oldVal, Value newVal)
		{
			EmitTextLine ("Modified: \"" + localizedPath + '"');
		}
		
		protected override void EmitAuditBigChange
				(string localizedPath)
		{
			EmitTextLine ("Modified: \"" + localizedPath + '"');
		}
		
		protected override void EmitAuditRemoval
				(string localizedPath, Value val)
		{
			string valueString = GenerateShortStringRep (val);
			string line = "Removed: \"" + localizedPath + '"';
			if (valueString != null)
				line += "; Value: " + valueString;
			EmitTextLine (line);
		}
		
		private void PrintChangesLog (IAuditFilter filter, Stream output)
		{
			emittedParagraphs.Clear ();
			EnumerateChanges (filter);
			WriteEmittedLinesToStream (output, true);
		}
		
		private void PrintLastChangeLog (IAuditFilter filter, Stream output)
		{
			emittedParagraphs.Clear ();
			EnumerateLastChange (filter);
			WriteEmittedLinesToStream (output, false);
		}

		public static void PrintChangesLog (AbstractFile file, IAuditFilter filter, Stream output)
		{
			ValueLogASCIIAuditPrinter printer = new ValueLogASCIIAuditPrinter (file);
			printer.PrintChangesLog (filter, output);
		}

		public static void PrintLastChangeLog (AbstractFile file, IAuditFilter filter, Stream output)
		{
			ValueLogASCIIAuditPrinter printer = new ValueLogASCIIAuditPrinter (file);
			printer.PrintLastChangeLog (filter, output);
		}

		public static void PrintLastChangeLog (DataSetDocument dataSetDocument, IAuditFilter filter, Stream output)
		{
			DbFile originalFile = dataSetDocument.File as DbFile;
			if (originalFile == null)
				throw new ArgumentException ("Currently only handles DbFiles");
			HeadedValue hv = dataSetDocument.HeadedRoot;
			using (MemoryStream mem = new MemoryStream ()) {
				// The document's current root is serialized into memory so it can be read like a
				// stored file. The seek rewinds to the start before the printer reads it, and the
				// original file's id is kept.
				HeadedValue.WriteHeadedValue (mem, hv, "Tmp", false, "tmp");
				mem.Seek (0, SeekOrigin.Begin);
				ValueLogASCIIAuditPrinter printer = new ValueLogASCIIAuditPrinter (mem, originalFile.FileId);
				printer.PrintLastChangeLog (filter, output);
				mem.Close ();
			}
		}
	}
}
