using System;
using System.IO;

namespace GaltaVan.Documents
{
	/// <summary>
	/// The stored file that a document's content came from. It copies that content, as stored,
	/// to another file (a document saved to a new place unchanged), and deletes it.
	/// </summary>
	public abstract class SourceFileInterface
	{
		private readonly AbstractFile sourceFile;
		private readonly string extension;
		private readonly string filesDescription;

		protected SourceFileInterface(AbstractFile sourceFile, string extension, string filesDescription)
		{
			if (sourceFile == null)
				throw new ArgumentNullException("sourceFile");
			this.sourceFile = sourceFile;
			this.extension = extension;
			this.filesDescription = filesDescription;
		}

		public AbstractFile SourceFile
		{
			get { return sourceFile; }
		}

		/// <summary>Extension of the source's file format, without the dot.</summary>
		public string Extension
		{
			get { return extension; }
		}

		public string FilesDescription
		{
			get { return filesDescription; }
		}

		/// <summary>Creates the named stream in the destination file, for writing.</summary>
		protected abstract Stream CreateOutputStream(AbstractFile destFile, string streamName);

		/// <summary>The source interface of a destination file that the content was copied to.</summary>
		protected abstract SourceFileInterface Create(AbstractFile destFile);

		/// <summary>Deletes the source file.</summary>
		public abstract void Delete();

		/// <summary>
		/// Copies the source's main stream, byte for byte, to the destination file and returns the
		/// destination as the new source.
		/// </summary>
		public virtual SourceFileInterface CopyTo(AbstractFile destFile)
		{
			string streamName = sourceFile.MainStreamName;
			using (Stream input = sourceFile.OpenInputStream(streamName))
			using (Stream output = CreateOutputStream(destFile, streamName))
			{
				byte[] buffer = new byte[64 * 1024];
				int n;
				while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
					output.Write(buffer, 0, n);
			}
			return Create(destFile);
		}
	}
}
