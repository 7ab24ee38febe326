using System;
using System.IO;

namespace GaltaVan.Documents
{
	/// <summary>
	/// Base class of documents: the file a document belongs to, where its content was read from
	/// (its source), whether it holds unsaved changes, and saving through document writers.
	/// </summary>
	public abstract class Document : IDocument
	{
		/// <summary>The document's file; derived classes replace it through <see cref="ValidateFile"/>.</summary>
		protected AbstractFile file;
		/// <summary>The stored content the document was read from or last written to; null if none.</summary>
		protected SourceFileInterface sourceFileInterface;
		private IDocumentWriter writer;
		private bool isDirty;
		private readonly DocumentFileEventDispatcher fileChanged = new DocumentFileEventDispatcher();
		private readonly DocumentFileEventDispatcher documentDirtied = new DocumentFileEventDispatcher();

		/// <summary>A document read from a file.</summary>
		/// <param name="file">The document's file.</param>
		/// <param name="srcFileInterface">The stored source of its content (null if none).</param>
		/// <param name="defaultWriter">The writer that <see cref="Commit"/> uses until the document is saved with another.</param>
		/// <param name="isDirty">True if the document holds changes its file lacks.</param>
		protected Document(AbstractFile file, SourceFileInterface srcFileInterface, IDocumentWriter defaultWriter, bool isDirty)
		{
			if (file == null)
				throw new ArgumentNullException("file");
			this.file = file;
			this.sourceFileInterface = srcFileInterface;
			this.writer = defaultWriter;
			this.isDirty = isDirty;
		}

		/// <summary>A document with no stored source, as yet unchanged.</summary>
		protected Document(AbstractFile file, IDocumentWriter defaultWriter) : this(file, null, defaultWriter, false)
		{
		}

		public AbstractFile File
		{
			get { return file; }
		}

		public virtual string Name
		{
			get { return file.Name; }
		}

		public virtual string NameWithoutExtension
		{
			get { return file.NameWithoutExtension; }
		}

		public bool IsDirty
		{
			get { return isDirty; }
		}

		/// <summary>True once the document has been written to or read from a stored file.</summary>
		public bool IsCommitted
		{
			get { return sourceFileInterface != null; }
		}

		/// <summary>The writer that <see cref="Commit"/> uses: the default one, or the one the document was last saved with.</summary>
		public IDocumentWriter Writer
		{
			get { return writer; }
		}

		/// <summary>Raised when the document moves to another file.</summary>
		public DocumentFileEventHandlerCollection FileChanged
		{
			get { return fileChanged.Collection; }
		}

		/// <summary>Raised when a document without unsaved changes gets some.</summary>
		public DocumentFileEventHandlerCollection DocumentDirtied
		{
			get { return documentDirtied.Collection; }
		}

		/// <summary>Sets whether the document holds unsaved changes; a clean document that gets dirty raises <see cref="DocumentDirtied"/>.</summary>
		protected virtual void SetIsDirty(bool value)
		{
			bool dirtied = value && !isDirty;
			isDirty = value;
			if (dirtied)
				documentDirtied.Invoke(this, new DocumentFileEventArgs(file));
		}

		/// <summary>
		/// Checks a file that the document is about to belong to and returns the file to use
		/// instead (the same file, or one carrying the document's ids).
		/// </summary>
		/// <param name="file">The new file.</param>
		/// <param name="fileIsCopy">True when the document's content is copied to the file, false when the document moves there.</param>
		protected virtual AbstractFile ValidateFile(AbstractFile file, bool fileIsCopy)
		{
			return file;
		}

		protected virtual void OnFileChanged(DocumentFileEventArgs e)
		{
			fileChanged.Invoke(this, e);
		}

		/// <summary>Writes the document to its own file with its <see cref="Writer"/>.</summary>
		public virtual void Commit()
		{
			if (file is UnqualifiedFile)
				throw new IOException("\"" + file.Name + "\" has no file to be saved to.");
			if (writer == null)
				throw new IOException("No writer saves \"" + file.Name + "\".");
			Write(file, writer, false);
		}

		/// <summary>Drops the document with its unsaved changes: it is no longer open.</summary>
		public virtual void Discard()
		{
			isDirty = false;
			DocumentManager.RemoveDocument(this);
		}

		/// <summary>
		/// Writes the document to another file with the given writer; the document then belongs
		/// to that file. On failure the document keeps its file.
		/// </summary>
		public virtual void SaveAs(AbstractFile newFile, IDocumentWriter writer)
		{
			if (newFile == null)
				throw new ArgumentNullException("newFile");
			if (writer == null)
				throw new ArgumentNullException("writer");
			Write(newFile, writer, true);
			this.writer = writer;
		}

		private void Write(AbstractFile destFile, IDocumentWriter documentWriter, bool fileIsCopy)
		{
			AbstractFile oldFile = file;
			file = ValidateFile(destFile, fileIsCopy);
			try
			{
				// An unchanged document saved elsewhere in its source's format, to the same kind
				// of file, gets its stored content copied as it is.
				SourceFileInterface source = sourceFileInterface;
				if (!isDirty && source != null && source.Extension == documentWriter.Extension
					&& source.SourceFile.GetType() == file.GetType() && !source.SourceFile.Equals(file))
					sourceFileInterface = source.CopyTo(file);
				else
					sourceFileInterface = documentWriter.WriteDocument(this);
			}
			catch
			{
				file = oldFile;
				throw;
			}
			SetIsDirty(false);
			if (!oldFile.Equals(file))
				OnFileChanged(new DocumentFileEventArgs(file));
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
