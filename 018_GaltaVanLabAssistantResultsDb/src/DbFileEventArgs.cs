using System;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Serializable so the event can reach remote handlers.
	/// </summary>
	[Serializable]
	public class DbFileEventArgs : EventArgs
	{
		private	DbFileId fileId;

		///	<summary>
		/// Constructs a new DbFileEventArgs object.
		/// </summary>
		public DbFileEventArgs(DbFileId fileId)
		{
			this.fileId	= fileId;
		}

		/// <summary>
		/// Gets the FileId object.
		/// </summary>
		public DbFileId	FileId
		{
			get
			{
				return fileId;
			}
		}
	}
}
