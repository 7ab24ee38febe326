using System;

namespace GaltaVan.Documents
{
	/// <summary>
	/// Tells of a document's file: the file a document moved to.
	/// </summary>
	[Serializable]
	public class DocumentFileEventArgs : EventArgs
	{
		private readonly AbstractFile file;

		public DocumentFileEventArgs(AbstractFile file)
		{
			this.file = file;
		}

		public AbstractFile File
		{
			get { return file; }
		}
	}

	public delegate void DocumentFileEventHandler(object source, DocumentFileEventArgs e);
}
