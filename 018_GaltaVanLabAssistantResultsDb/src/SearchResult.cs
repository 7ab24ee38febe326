using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Class for one entry in the search result.
	/// </summary>
	[System.Serializable()]
	public sealed class SearchResult
	{
		/// <summary>
		/// One hit of a search: where the file is and the values of the fields that were asked for.
		/// </summary>
		[System.Serializable()]
		public sealed class ResultEntry
		{
			#region Fields
			private string fileName;
			private DbFileId fileId;
			private DbProjectId projectId;
			private string requestedCollectionId;
			private object[] requestedFields;
			#endregion

			#region Constructors

			public ResultEntry(string fileName, DbFileId fileId, DbProjectId projectId, string requestedCollectionId, object[] requestedFields)
			{
				this.fileName = fileName;
				this.fileId = fileId;
				this.projectId = projectId;
				this.requestedCollectionId = requestedCollectionId;
				this.requestedFields = requestedFields;
			}

			#endregion

			#region Properties
	
			/// <summary>
			/// Name of the file without any project path.
			/// </summary>
			public string FileName{
				get{ return fileName;}
			}

			/// <summary>
			/// The file id of the file in a project.
			/// </summary>
			public DbFileId FileId{
				get{ return fileId;}
			}
		
			/// <summary>
			/// The project of the file.
			/// </summary>
			public DbProjectId Project{
				get{ return this.projectId;}
			}

			public string RequestedCollectionId{
				get{ return requestedCollectionId;}
			}

			/// <summary>
			/// The array is handed out as stored, not copied, so changes by a caller are seen by
			/// every holder of this entry.
			/// </summary>
			public object[] RequestedFields{
				get{ return requestedFields;}
			}
			#endregion
		}

		#region Fields
		private ResultEntry[] entries;

		#endregion

		#region Constructors

		/// <summary>
		/// The entries array is kept by reference; a null array is stored as given.
		/// </summary>
		public SearchResult( ResultEntry[] entries)
		{
			this.entries = entries;
		}

		#endregion

		#region Properties

		public ResultEntry[] Entries{
			get{ return entries;}
		}

		#endregion

	}
}
