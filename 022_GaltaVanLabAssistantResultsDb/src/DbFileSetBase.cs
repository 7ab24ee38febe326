using System;
using System.Globalization;
using System.Text;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Dom;
using GaltaVan.LabAssistant.DomReader;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.ResultsCommon;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb {
	public class DbFileSetBase {
		protected const int GuidLength = 16;
		protected const int ZipLevel = 5;
		protected const int IndexerVersion = 0x00000100;

		/// <summary>
		/// The magic number at the beginning of an .indexer file. Currently
		/// Encoding.ASCII.GetBytes("DbIndexerFile")
		/// </summary>
		protected static readonly byte[] IndexerMagic = Encoding.ASCII.GetBytes("DbIndexerFile");

		/// <summary>
		/// The name of the file in the file entry.
		/// </summary>
		protected string entryName;

		/// <summary>
		/// The name of the original database file (the indexer file).
		/// This is the name when the file is exported using ExportFileToDirectory.
		/// </summary>
		protected string fileName;
		protected DbProjectId projectId;

		/// <summary>
		/// All entries in an indexer file reads from the entry specified
		/// by this identification.
		/// 
		/// (To spell out, DbFileSetBase is only temporary. This identification
		/// is also not guaranteed to be the primary key value in the Entries table.)
		/// </summary>
		protected DbFileId entryId;
		
		/// <summary>
		/// The revisions of the .dbx file that is represented by this indexer file.
		/// 
		/// All @import'ed data must be included in each of the values in this array!
		/// </summary>
		protected RevisionInfo[] revisions;
		
		
		protected string[] uploadedFiles;
		protected string[] additionalFiles;
		
		protected string idIndexer;
		
		protected byte[] additionalIndexerData;
		
		protected bool hasCreationSignature = false;

		protected AbsTime creationTime;
		protected AbsTime modificationTime;

		protected CultureInfo language = CultureInfo.CreateSpecificCulture("en-US");


		/// <summary>
		/// With a non-null other, fields are copied through its getters, which return clones of the
		/// arrays. With null, it starts as a new file with one revision whose id is Guid.Empty.
		/// </summary>
		protected DbFileSetBase(DbFileSetBase other) {
			if (other != null) {
				this.fileName = other.FileName;
				this.entryId = other.EntryId;
				this.entryName = other.EntryName;
				this.projectId = other.ProjectId;
				this.idIndexer = other.IdIndexer;

				this.additionalFiles = other.GetAdditionalFiles();
				this.uploadedFiles = other.GetUploadedFiles();
				this.revisions = other.GetRevisions();

				this.hasCreationSignature = other.HasCreationSignature;

				this.creationTime = other.creationTime;
				this.modificationTime = other.modificationTime;
			}
			else {
				// New file
				this.revisions = new RevisionInfo[] {
					new RevisionInfo(Guid.Empty, AbsTime.Now, new string[]{})};

				// Assume no additional files for a new document
				this.uploadedFiles = new string[] {};
				this.additionalFiles = new string[] {};
				this.entryName = "";
				this.projectId = DbProjectId.Empty;
				this.idIndexer = "";

				// modificationTime is not set for a new file and keeps the AbsTime default.
				this.creationTime = AbsTime.Now;
			}
		}



		/// <summary>
		/// Leaves the arrays null; derived classes must fill them before GetRevisions, RevisionId
		/// or the file getters are called.
		/// </summary>
		protected DbFileSetBase() {
		}

		/// <summary>
		/// The original filename of the entry in the Database.
		/// 
		/// This is the name when the file is exported using ExportFileToDirectory.
		/// </summary>
		public string FileName {
			get { return this.fileName; }
		}


		public string EntryName {
			get { return this.entryName; }
		}

		public DbProjectId ProjectId {
			get { return this.projectId; }
		}

		public string[] GetUploadedFiles() {
			return (string[]) uploadedFiles.Clone();
		}

		public string[] GetAdditionalFiles() {
			return (string[]) additionalFiles.Clone();
		}

		public DbFileId EntryId {
			get { return this.entryId; }
		}

		public Guid RevisionId {
			// The last element of revisions is the current revision. This throws if the array is
			// empty.
			get { return this.revisions[revisions.Length-1].RevisionId; }
		}

		public RevisionInfo[] GetRevisions() {
			return (RevisionInfo[]) this.revisions.Clone();
		}

		public string IdIndexer {
			get { return this.idIndexer; }
		}

		/// <summary>
		/// The language of the file.
		/// 
		/// Guaranteed to be non-null even when the value is inaccesible.
		/// </summary>
		public CultureInfo Language {
			get { return this.language;	}
		}

		public bool HasCreationSignature {
			get { return this.hasCreationSignature; }
		}

		public AbsTime CreationTime {
			get { return creationTime; }
		}
		public AbsTime ModificationTime {
			get { return modificationTime; }
		}
	}
}
