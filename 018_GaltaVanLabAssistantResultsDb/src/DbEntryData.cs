using System;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Snapshot of a file's name, revisions and location. The revisions array is stored and
	/// returned as is, without a copy.
	/// </summary>
	[Serializable]
	public class DbEntryData
	{
		private string name;
		private RevisionInfo[] revisions;
		private string projectPath;
		private DbProjectId projectId;

		/// <summary>
		/// Initializes a new instance of the DbEntryData class.
		/// </summary>
		public DbEntryData(string name, RevisionInfo[] revisions, string projectPath, DbProjectId projectId)
		{
			this.name = name;
			this.revisions = revisions;
			this.projectPath = projectPath;
			this.projectId = projectId;
		}

		/// <summary>
		/// Gets the name of the file.
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
		}

		/// <summary>
		/// Gets the revisions.
		/// </summary>
		public RevisionInfo[] Revisions
		{
			get
			{
				return revisions;
			}
		}

		/// <summary>
		/// Gets the projectPath.
		/// </summary>
		public string ProjectPath
		{
			get
			{
				return projectPath;
			}
		}

		/// <summary>
		/// Gets the projectId.
		/// </summary>
		public DbProjectId ProjectId
		{
			get
			{
				return projectId;
			}
		}
	}
}
