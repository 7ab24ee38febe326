using System;
using System.Collections;
using System.IO;
using System.Text;

namespace GaltaVan.Documents
{
	/// <summary>
	/// Keeps the open documents and the registered document readers and writers: opens a file
	/// with the reader of its format, finds the writers that save a document, and builds file
	/// dialog filters from their formats.
	/// </summary>
	public static class DocumentManager
	{
		private static readonly object syncRoot = new object();
		private static readonly ArrayList documents = new ArrayList();
		private static readonly ArrayList readers = new ArrayList();
		private static readonly ArrayList writers = new ArrayList();

		/// <summary>Lock this to keep the list of open documents unchanged.</summary>
		public static object SyncRoot
		{
			get { return syncRoot; }
		}

		/// <summary>The open documents, in the order they were added.</summary>
		public static IDocument[] Documents
		{
			get
			{
				lock (syncRoot)
					return (IDocument[]) documents.ToArray(typeof(IDocument));
			}
		}

		/// <summary>Adds an open document; a document added twice is kept once.</summary>
		public static void AddDocument(IDocument document)
		{
			if (document == null)
				throw new ArgumentNullException("document");
			lock (syncRoot)
			{
				if (!documents.Contains(document))
					documents.Add(document);
			}
		}

		public static void RemoveDocument(IDocument document)
		{
			lock (syncRoot)
				documents.Remove(document);
		}

		/// <summary>Registers a reader by its type, which needs a constructor without arguments.</summary>
		public static void RegisterReader(Type readerType)
		{
			RegisterReader((IDocumentReader) Activator.CreateInstance(readerType));
		}

		private static void RegisterReader(IDocumentReader reader)
		{
			lock (syncRoot)
				readers.Add(reader);
		}

		/// <summary>Registers a writer by its type, which needs a constructor without arguments.</summary>
		public static void RegisterWriter(Type writerType)
		{
			RegisterWriter((IDocumentWriter) Activator.CreateInstance(writerType));
		}

		private static void RegisterWriter(IDocumentWriter writer)
		{
			lock (syncRoot)
				writers.Add(writer);
		}

		/// <summary>Reads a document of any registered type from the file.</summary>
		public static IDocument ReadDocument(AbstractFile file)
		{
			return ReadDocument(file, (Type[]) null);
		}

		/// <summary>Reads a document of the given type (null: any type) from the file.</summary>
		public static IDocument ReadDocument(AbstractFile file, Type documentType)
		{
			return ReadDocument(file, documentType == null ? null : new Type[] { documentType });
		}

		/// <summary>
		/// Reads a document of one of the given types (null: any type) from the file. A document
		/// of the file that is open already is returned as it is. Otherwise the registered readers
		/// of those types are asked in turn, the ones that list the file's extension first; the
		/// first that reads the file gives the document.
		/// </summary>
		/// <exception cref="IOException">No registered reader read the file.</exception>
		public static IDocument ReadDocument(AbstractFile file, Type[] documentTypes)
		{
			if (file == null)
				throw new ArgumentNullException("file");
			ArrayList candidates = new ArrayList();
			lock (syncRoot)
			{
				foreach (IDocument document in documents)
				{
					if (file.Equals(document.File) && IsOfType(document.GetType(), documentTypes))
						return document;
				}
				foreach (IDocumentReader reader in readers)
				{
					if (!IsOfType(reader.DocumentType, documentTypes))
						continue;
					if (HasExtension(reader.DocumentExtensions, file.Extension))
						candidates.Insert(0, reader);
					else
						candidates.Add(reader);
				}
			}
			Exception failure = null;
			foreach (IDocumentReader reader in candidates)
			{
				try
				{
					IDocument document = reader.ReadDocument(file);
					if (document != null)
						return document;
				}
				catch (Exception e)
				{
					if (failure == null)
						failure = e;
				}
			}
			if (failure is IOException)
				throw failure;
			throw new IOException("No document reader could read \"" + file.FullName + "\".", failure);
		}

		/// <summary>The registered writers that save the document.</summary>
		public static IDocumentWriter[] GetWritersFor(IDocument document)
		{
			ArrayList result = new ArrayList();
			lock (syncRoot)
			{
				foreach (IDocumentWriter writer in writers)
				{
					if (writer.CanSaveDocument(document))
						result.Add(writer);
				}
			}
			return (IDocumentWriter[]) result.ToArray(typeof(IDocumentWriter));
		}

		/// <summary>
		/// A file dialog filter with one entry for each description ("Description (*.ext)|*.ext"),
		/// led, if asked, by one entry that takes every extension given.
		/// </summary>
		public static string GetFilterString(string[] descriptions, string[] extensions, bool includeAllSupported)
		{
			StringBuilder filter = new StringBuilder();
			if (includeAllSupported && extensions.Length > 1)
			{
				ArrayList distinct = new ArrayList();
				foreach (string extension in extensions)
				{
					if (!distinct.Contains(extension))
						distinct.Add(extension);
				}
				StringBuilder patterns = new StringBuilder();
				foreach (string extension in distinct)
				{
					if (patterns.Length > 0)
						patterns.Append(';');
					patterns.Append("*.").Append(extension);
				}
				filter.Append("All supported files (").Append(patterns).Append(")|").Append(patterns);
			}
			for (int i = 0; i < descriptions.Length; i++)
			{
				if (filter.Length > 0)
					filter.Append('|');
				filter.Append(descriptions[i]).Append(" (*.").Append(extensions[i]).Append(")|*.").Append(extensions[i]);
			}
			return filter.ToString();
		}

		/// <summary>
		/// A file dialog filter for the formats of the registered readers of the given document
		/// types (null: all readers), led by an entry for all of them and ended by one for all
		/// files if asked.
		/// </summary>
		public static string GetReaderFilterString(Type[] documentTypes, bool includeAllSupported, bool includeAllFiles)
		{
			ArrayList descriptions = new ArrayList();
			ArrayList extensions = new ArrayList();
			lock (syncRoot)
			{
				foreach (IDocumentReader reader in readers)
				{
					if (!IsOfType(reader.DocumentType, documentTypes))
						continue;
					descriptions.AddRange(reader.DocumentDescriptions);
					extensions.AddRange(reader.DocumentExtensions);
				}
			}
			string filter = GetFilterString((string[]) descriptions.ToArray(typeof(string)),
				(string[]) extensions.ToArray(typeof(string)), includeAllSupported);
			if (includeAllFiles)
				filter += (filter.Length > 0 ? "|" : "") + "All files (*.*)|*.*";
			return filter;
		}

		private static bool IsOfType(Type type, Type[] documentTypes)
		{
			if (documentTypes == null)
				return true;
			foreach (Type documentType in documentTypes)
			{
				if (documentType.IsAssignableFrom(type))
					return true;
			}
			return false;
		}

		private static bool HasExtension(string[] extensions, string extension)
		{
			string bare = extension.TrimStart('.');
			foreach (string e in extensions)
			{
				if (string.Equals(e, bare, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}
	}
}
