/*
 * Tests the document model of GaltaVan.Documents with a minimal text format. NoteDocument holds
 * text and marks itself dirty when the text changes. NoteWriter and NoteReader, registered once
 * with DocumentManager, write and read ".note" files on disk. The tests follow a document through
 * SaveAs, Commit and Discard, check what DocumentManager returns for a file, and check how
 * DiskFile equality and filter strings work. Each test gets a new temporary folder, deleted on
 * TearDown.
 */
using System;
using System.IO;
using GaltaVan.Documents;
using NUnit.Framework;

namespace GaltaVan.Tests.Documents
{
	/// <summary>A text document in ".note" files, read and written the way the parts' readers and writers do it.</summary>
	class NoteDocument : Document
	{
		/// <summary>
		/// One writer is shared by every NoteDocument, so tests can count its Writes and make it
		/// fail. SetUp resets Fail before each test.
		/// </summary>
		internal static readonly NoteWriter DefaultWriter = new NoteWriter();
		string text;

		public NoteDocument(AbstractFile file, string text, SourceFileInterface source)
			: base(file, source, DefaultWriter, false)
		{
			this.text = text;
		}

		public string Text
		{
			get { return text; }
			// Every set marks the document dirty, even a set to the same text.
			set { text = value; SetIsDirty(true); }
		}

		/// <summary>When set, files are tied to this revision, as documents tie files to their ids.</summary>
		public Guid Revision;
		/// <summary>
		/// This holds the fileIsCopy flag of the last ValidateFile call, and stays null until the
		/// first call.
		/// </summary>
		public bool? LastValidatedAsCopy;

		protected override AbstractFile ValidateFile(AbstractFile file, bool fileIsCopy)
		{
			LastValidatedAsCopy = fileIsCopy;
			// An empty Revision keeps the file as given. Otherwise the document is tied to the
			// same file carrying that revision.
			return Revision == Guid.Empty ? file : file.SetRevisionId(Revision);
		}
	}

	class NoteWriter : IDocumentWriter
	{
		public int Writes;
		public bool Fail;

		public SourceFileInterface WriteDocument(IDocument document)
		{
			// Fail makes the write throw before anything is counted or written.
			if (Fail)
				throw new IOException("disk full");
			Writes++;
			// The cast means this writer writes only DiskFile documents.
			DiskFile file = (DiskFile) document.File;
			File.WriteAllText(file.FilePath, ((NoteDocument) document).Text);
			return new DiskSourceFileInterface(file, Extension, FilesDescription);
		}

		public string FilesDescription { get { return "Notes"; } }
		public string Extension { get { return "note"; } }
		public bool CanSaveDocument(IDocument document) { return document is NoteDocument; }
		public bool CanExportDocument(IDocument document) { return false; }
	}

	class NoteReader : IDocumentReader
	{
		public Type DocumentType { get { return typeof(NoteDocument); } }
		public string[] DocumentExtensions { get { return new string[] { "note" }; } }
		public string[] DocumentDescriptions { get { return new string[] { "Notes" }; } }

		public IDocument ReadDocument(AbstractFile file)
		{
			// The whole file becomes the text, and the new document's source points at the same
			// disk file.
			using (StreamReader reader = new StreamReader(file.OpenInputStream()))
				return new NoteDocument(file, reader.ReadToEnd(), new DiskSourceFileInterface((DiskFile) file, "note", "Notes"));
		}
	}

	[TestFixture]
	public class DocumentTests
	{
		static bool registered;
		string folder;

		[SetUp]
		public void SetUp()
		{
			// Registration lives in the static DocumentManager, so it is done once per run rather
			// than once per test.
			if (!registered)
			{
				DocumentManager.RegisterReader(typeof(NoteReader));
				DocumentManager.RegisterWriter(typeof(NoteWriter));
				registered = true;
			}
			folder = Path.Combine(Path.GetTempPath(), "docs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			NoteDocument.DefaultWriter.Fail = false;
		}

		[TearDown]
		public void TearDown()
		{
			Directory.Delete(folder, true);
		}

		DiskFile NoteFile(string name)
		{
			return new DiskFile(Path.Combine(folder, name));
		}

		[Test]
		public void NewDocumentSavedToDiskIsReadBackThroughTheManager()
		{
			NoteDocument doc = new NoteDocument(new UnqualifiedFile("Note 1"), "", null);
			doc.Text = "40.0 C, 2 mW";
			AbstractFile changedTo = null;
			// FileChanged should fire when SaveAs moves the document to its new file.
			doc.FileChanged.Add(delegate(object source, DocumentFileEventArgs e) { changedTo = e.File; });
			DiskFile file = NoteFile("a.note");

			// The writer is found through registration, because NoteWriter.CanSaveDocument accepts
			// a NoteDocument.
			IDocumentWriter writer = DocumentManager.GetWritersFor(doc)[0];
			doc.SaveAs(file, writer);

			Assert.IsFalse(doc.IsDirty);
			Assert.IsTrue(doc.IsCommitted);
			Assert.AreEqual(file, doc.File);
			Assert.AreEqual(file, changedTo);
			Assert.AreSame(writer, doc.Writer);

			// A new DiskFile for the same path gives a new document, because doc was never added
			// to the manager.
			IDocument read = DocumentManager.ReadDocument(new DiskFile(file.FilePath), typeof(NoteDocument));
			Assert.AreNotSame(doc, read);
			Assert.AreEqual("40.0 C, 2 mW", ((NoteDocument) read).Text);
			// The name comes from the file, so a.note gives "a".
			Assert.AreEqual("a", read.NameWithoutExtension);
		}

		[Test]
		public void CommitWritesTheDocumentToItsOwnFile()
		{
			DiskFile file = NoteFile("b.note");
			File.WriteAllText(file.FilePath, "old");
			NoteDocument doc = (NoteDocument) DocumentManager.ReadDocument(file);
			doc.Text = "new";

			doc.Commit();

			Assert.IsFalse(doc.IsDirty);
			Assert.AreEqual("new", File.ReadAllText(file.FilePath));
		}

		[Test]
		public void TheDocumentBelongsToTheFileItsValidationGives()
		{
			NoteDocument doc = new NoteDocument(new UnqualifiedFile("Note 4"), "", null);
			doc.Revision = Guid.NewGuid();
			DiskFile file = NoteFile("j.note");

			doc.SaveAs(file, NoteDocument.DefaultWriter);
			// SaveAs validates with fileIsCopy true, and the Commit below validates with false.
			// Both keep the revision on the file.
			Assert.AreEqual(true, doc.LastValidatedAsCopy);
			Assert.AreEqual(file.SetRevisionId(doc.Revision), doc.File);

			doc.Text = "changed";
			doc.Commit();
			Assert.AreEqual(false, doc.LastValidatedAsCopy);
			Assert.AreEqual("changed", File.ReadAllText(file.FilePath));
		}

		[Test]
		public void NewDocumentCannotBeCommittedBeforeItHasAFile()
		{
			NoteDocument doc = new NoteDocument(new UnqualifiedFile("Note 2"), "x", null);
			// A document still on its UnqualifiedFile has to be given a file by SaveAs before
			// Commit can write it.
			Assert.Throws<IOException>(doc.Commit);
		}

		[Test]
		public void FailedSaveLeavesTheDocumentWithItsFileAndChanges()
		{
			UnqualifiedFile unsaved = new UnqualifiedFile("Note 3");
			NoteDocument doc = new NoteDocument(unsaved, "", null);
			doc.Text = "x";
			NoteDocument.DefaultWriter.Fail = true;

			// The writer throws here. Afterwards the document must still point at the unsaved file
			// and keep its changes, so nothing may switch before the write succeeds.
			Assert.Throws<IOException>(() => doc.SaveAs(NoteFile("c.note"), NoteDocument.DefaultWriter));

			Assert.AreSame(unsaved, doc.File);
			Assert.IsTrue(doc.IsDirty);
			Assert.IsFalse(doc.IsCommitted);
		}

		[Test]
		public void DocumentDirtiedIsRaisedOnlyWhenACleanDocumentChanges()
		{
			// The document starts clean, so "1" raises the event. "2" arrives while it is dirty
			// and does not. Commit cleans it, and "3" raises the event again, for 2 in all.
			NoteDocument doc = new NoteDocument(NoteFile("d.note"), "", null);
			int dirtied = 0;
			doc.DocumentDirtied.Add(delegate { dirtied++; });

			doc.Text = "1";
			doc.Text = "2";
			doc.Commit();
			doc.Text = "3";

			Assert.AreEqual(2, dirtied);
		}

		[Test]
		public void AnOpenDocumentIsReturnedForItsFileUntilDiscarded()
		{
			DiskFile file = NoteFile("e.note");
			File.WriteAllText(file.FilePath, "stored");
			NoteDocument open = (NoteDocument) DocumentManager.ReadDocument(file);
			DocumentManager.AddDocument(open);
			open.Text = "edited";

			// While open is registered, reading its file gives the same edited object rather than
			// the stored text.
			Assert.AreSame(open, DocumentManager.ReadDocument(new DiskFile(file.FilePath)));

			open.Discard();
			// Discard removes the document from the manager's list, so the next read comes from
			// disk.
			Assert.IsFalse(Array.Exists(DocumentManager.Documents, d => d == open));
			Assert.AreEqual("stored", ((NoteDocument) DocumentManager.ReadDocument(file)).Text);
		}

		[Test]
		public void ReadingAFileThatNoReaderReadsFails()
		{
			Assert.Throws<FileNotFoundException>(() => DocumentManager.ReadDocument(NoteFile("missing.note")));
			// f.note does not exist either, yet Assert.Throws sees exactly IOException rather than
			// FileNotFoundException. So an unreadable type is rejected before the file is looked
			// for.
			Assert.Throws<IOException>(() => DocumentManager.ReadDocument(NoteFile("f.note"), typeof(string)));
		}

		[Test]
		public void UnchangedDocumentSavedElsewhereCopiesItsStoredContent()
		{
			DiskFile file = NoteFile("g.note");
			File.WriteAllText(file.FilePath, "as stored\r\n");
			NoteDocument doc = (NoteDocument) DocumentManager.ReadDocument(file);
			// The count before saving matters because an unchanged document is copied byte for
			// byte. The writer is not called, and the "\r\n" ending survives.
			int writes = NoteDocument.DefaultWriter.Writes;
			DiskFile copy = NoteFile("h.note");

			doc.SaveAs(copy, NoteDocument.DefaultWriter);

			Assert.AreEqual(writes, NoteDocument.DefaultWriter.Writes);
			Assert.AreEqual(File.ReadAllBytes(file.FilePath), File.ReadAllBytes(copy.FilePath));
			Assert.AreEqual(copy, doc.File);
		}

		[Test]
		public void DiskFilesAreEqualByFullPathAndRevision()
		{
			DiskFile file = NoteFile("i.note");
			Guid revision = Guid.NewGuid();
			// The path through sub and .. names the same file as i.note, and sub need not exist.
			string relative = Path.Combine(folder, "sub", "..", "i.note");

			Assert.AreEqual(file, new DiskFile(relative));
			Assert.AreEqual(file.GetHashCode(), new DiskFile(relative).GetHashCode());
			Assert.AreNotEqual(file, file.SetRevisionId(revision));
			Assert.AreEqual(new DiskFile(file.FilePath, revision), file.SetRevisionId(revision));
			// An UnqualifiedFile with the same name is not equal to the DiskFile.
			Assert.AreNotEqual(file, new UnqualifiedFile("i.note"));
		}

		[Test]
		public void UnqualifiedFileHasNoStreams()
		{
			UnqualifiedFile file = new UnqualifiedFile("Results 1.rslt");
			Assert.IsFalse(file.HasStream(file.MainStreamName));
			Assert.Throws<FileNotFoundException>(() => file.OpenInputStream());
		}

		[Test]
		public void FilterStringsListOneEntryForEachFormat()
		{
			// Formats that share an extension get one entry each, while the combined first entry
			// lists csv only once.
			Assert.AreEqual("All supported files (*.csv;*.txt)|*.csv;*.txt|CSV (*.csv)|*.csv|CSV, compatible (*.csv)|*.csv|Text (*.txt)|*.txt",
				DocumentManager.GetFilterString(new string[] { "CSV", "CSV, compatible", "Text" }, new string[] { "csv", "csv", "txt" }, true));
			// The NoteDocument filter takes NoteReader's description and extension, and ends with
			// an all-files entry.
			Assert.AreEqual("Notes (*.note)|*.note|All files (*.*)|*.*",
				DocumentManager.GetReaderFilterString(new Type[] { typeof(NoteDocument) }, true, true));
		}
	}
}
