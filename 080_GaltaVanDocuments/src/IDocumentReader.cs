using System;

namespace GaltaVan.Documents
{
	/// <summary>
	/// Reads documents of one type from files in the formats it lists.
	/// </summary>
	public interface IDocumentReader
	{
		/// <summary>The type of the documents read.</summary>
		Type DocumentType { get; }

		/// <summary>Extensions (without the dot) of the files read, one for each description.</summary>
		string[] DocumentExtensions { get; }

		string[] DocumentDescriptions { get; }

		IDocument ReadDocument(AbstractFile file);
	}
}
