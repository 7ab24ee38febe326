using System;
using System.IO;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb {
	/// <summary>
	/// DbFile can be constructed with different combinations of
	/// arguments to represent different uses of "the same" file
	/// from the user's point of view:
	/// <table>
	///   <tr>
	///     <th>Usage</th>
	///     <th>Project</th>
	///     <th>Name</th>
	///     <th>FileId</th>
	///     <th>RevisionId</th>
	///     <th>ResultsDbGUID</th>
	///   </tr>
	///   <tr>
	///     <td>Client wants to reference a file by its FileId</td>
	///     <td><b>Empty</b></td>
	///     <td><b>Empty</b></td>
	///     <td><b>Set</b></td>
	///     <td><b>Emtpy or set</b></td>
	///     <td><b>Empty</b></td>
	///   </tr>
	///   <tr>
	///     <td>User opens a file from the database, but session has not yet connected to master
	///     (SimpleNotLoggedIn: not master, not empty)</td>
	///     <td><b>Empty</b></td>
	///     <td><b>Empty</b></td>
	///     <td><b>Set</b></td>
	///     <td><b>Empty or set</b></td>
	///     <td><b>Set</b></td>
	///   </tr>
	///   <tr>
	///     <td>User opens a file from the database (and session has been connected to master) and
	///     connection had no mergeconflicts</td>
	///     <td><b>Set</b></td>
	///     <td><b>Set</b></td>
	///     <td><b>Set</b></td>
	///     <td><b>Empty or set</b></td>
	///     <td><b>Empty</b></td>
	///   </tr>
	///	   <tr>
	///     <td>User opens a file from the database (and session has been connected to master) and
	///     connection had merge conflicts</td>
	///     <td><b>Set</b></td>
	///     <td><b>Set</b></td>
	///     <td><b>Set</b></td>
	///     <td><b>Empty or set</b></td>
	///     <td><b>Set</b></td>
	///   </tr>
	/// </table>
	/// <list type="number">
	///   <item><description>DbFile can be created with the FileId only.</description></item>
	///   <item><description>DbFile can be created with the FileId and RevisionId.</description></item>
	///   <item><description>DbFile can be created with the FileId and a name.</description></item>
	///   <item><description>DbFile can be created with the FileId, name, and a RevisionId.</description></item>
	///   <item><description>A DbFile can optionally be given a GUID for the database that
	///   the file is stored in. Since this contructor is used to create a file to work with,
	///   the RevisionId should usually be left out, unless you want to work against a very
	///   specific revision, which is probably not a likely situation. Lab Assistant will
	///   not bother you with such information when you edit or view a file.</description></item>
	///   <item><description>A DbFile can optionally be given more names describing
	///   DbFiles node hierarchy in the database, but this will not be used in FullName.
	///   If nodes or the file has been moved, this will be changed.</description></item>
	/// </list>
	/// </summary>
	[Serializable]
	public class DbFile : GaltaVan.Documents.FileWithId
	{
		/// <summary>
		/// Output streams are wrapped in a BufferedStream of this size (64 KiB), so small writes
		/// reach the transfer stream in larger blocks.
		/// </summary>
		const int StreamBufferSize = 64*1024;

		#region Fields
		private Guid    fileId;
		private string  name;
		private string  project;
		private Guid    resultsDbGuid;

		/// <summary>
		/// Both caches are filled on first use and never cleared. A DbFile that has been read once
		/// keeps reporting the revision it saw then.
		/// </summary>
		private DbEntryData			_entryData;
		private RevisionInfo		_revisionInfo;
		#endregion

		#region Constructors
		/// <summary>
		/// Leaves RevisionId empty. RevisionInfo then resolves to the newest stored revision.
		/// </summary>
		public DbFile(Guid fileId) : base(Guid.Empty) {
			this.fileId = fileId;
			this.resultsDbGuid = Guid.Empty;
		}

		public DbFile(Guid fileId, Guid revisisionId)
			: base(revisisionId)
		{
			this.fileId = fileId;
			this.resultsDbGuid = Guid.Empty;
		}

		public DbFile(string name, string project, Guid fileId) : base(Guid.Empty) {
			this.name = name;
			this.project = project;
			this.fileId = fileId;
			this.resultsDbGuid = Guid.Empty;
		}

		public DbFile(string name, string project, Guid fileId, Guid revisionId)
			: base(revisionId)
		{
			this.name = name;
			this.project = project;
			this.fileId = fileId;
			this.resultsDbGuid = Guid.Empty;
		}

		public DbFile(string name, string project, Guid fileId, Guid revisionId, Guid resultsDbGuid)
			: base(revisionId)
		{
			this.name = name;
			this.project = project;
			this.fileId = fileId;
			this.resultsDbGuid = resultsDbGuid;
		}
		#endregion

		/// <summary>
		/// Opens and disposes a fresh connector on the first read only. Later reads return the
		/// cached entry data and do not touch the database.
		/// </summary>
		private DbEntryData EntryData {
			get {
				if (_entryData == null) {
					using (ResultsDbConnector db = ResultsDbConnector.Create()) {
						IResultsDatabase resultsDb = db.ResultsDb;
						CheckDb(resultsDb);
						_entryData = resultsDb.GetEntryData(new DbFileId(this.fileId));
					}
				}
				return _entryData;
			}
		}

		#region Properties
		/// <summary>
		/// Name part of the path / FileName / plain name of the file.
		/// </summary>
		public override string	Name {
			get { return name; }
		}

		/// <summary>
		/// NameWithoutExtension
		/// </summary>
		public override string NameWithoutExtension {
			get { return Path.GetFileNameWithoutExtension(name); }
		}

		/// <summary>
		/// Extension
		/// </summary>
		public override string Extension {
			get { return Path.GetExtension(name); }
		}

		/// <summary>
		/// Project path of the file.
		/// </summary>
		public string	Project {
			get { return project; }
		}

		/// <summary>
		/// Fullname includes the path to file:
		/// "/root/projects/headproj" + '/' + "results/date/filename.xyz"
		/// </summary>
		public override string FullName {
			// Name and project are never checked here. A DbFile built from a FileId alone yields a
			// path containing empty segments.
			get { return DbProject.RootName + '/' + project + '/' + name; }
		}

		/// <summary>
		/// FileId stays constants over in all "versions" of a file,
		/// but RevisionId will change according to DOM Tree representation,
		/// that is, each control is a revision. Only opened files and files loaded from disk
		/// has revision ids.
		/// </summary>
		public override Guid FileId {
			get { return fileId; }
		}

		/// <summary>
		/// Return a new DbFile with the given fileId (other fields remain unchanged).
		/// </summary>
		/// <param name="fileId"></param>
		/// <returns></returns>
		public override GaltaVan.Documents.FileWithId SetFileId(Guid fileId) {
			if (this.fileId != fileId) {
				// The new revision id is the new fileId, not the old RevisionId, and only when a
				// revision id was set at all. The results database GUID is dropped, so it becomes
				// Guid.Empty.
				return new DbFile(name, project, fileId, this.RevisionId != Guid.Empty ? fileId : Guid.Empty);
			} else {
				return this;
			}
		}

		public Guid ResultsDbGuid {
			get {
				return resultsDbGuid;
			}
		}

		public RevisionInfo RevisionInfo {
			get {
				// An empty RevisionId picks the last entry in Revisions. Otherwise the exact id
				// must be present. With no revisions at all, or no match, this throws.
				if (_revisionInfo == null) {
					DbEntryData entryData = this.EntryData;
					RevisionInfo[] revisions = entryData.Revisions;
					if (this.RevisionId.Equals(Guid.Empty) && revisions.Length > 0) {
						_revisionInfo = revisions[revisions.Length - 1];
						return _revisionInfo;
					}
					for (int i = 0; i < revisions.Length; i++) {
						if (revisions[i].RevisionId.Equals(this.RevisionId)) {
							_revisionInfo = revisions[i];
							return _revisionInfo;
						}
					}
					throw new InvalidOperationException("DbFile has no RevisionInfo");
				} else {
					return _revisionInfo;
				}
			}
		}
		#endregion

		#region Methods
		public override string MainStreamName
		{
			get
			{
				// Assumes the revision lists at least one stream. The first name listed is treated
				// as the main stream.
				return this.RevisionInfo.StreamNames[0];
			}
		}

		public override bool HasStream(string streamName)
		{
			foreach (string name in this.RevisionInfo.StreamNames)
			{
				if (name == streamName)
				{
					return true;
				}
			}
			return false;
		}

		private void CheckDb(IResultsDatabase db) {
			if (db == null) {
				throw new IOException("Results database cannot be reached.");
			}
		}

		/// <summary>
		/// The connector is disposed on return. The returned stream must stay readable after its
		/// connector has been released.
		/// </summary>
		public override Stream OpenInputStream(string streamName) {
			using (ResultsDbConnector db = ResultsDbConnector.Create()) {
				IResultsDatabase resultsDb = db.ResultsDb;
				CheckDb(resultsDb);
				return resultsDb.OpenRead(new DbFileId(this.fileId), this.RevisionId, streamName);
			}
		}

		/// <summary>
		/// Ends the file transfer when the stream is closed. The closed flag keeps EndTransfer from
		/// running twice when Close is called again, for example by Dispose.
		/// </summary>
		private class DbStream : StreamWrapper {
			IFileTransferInterface	fileTransferInterface;
			string logDeltaDetails;
			bool closed = false;

			internal DbStream(Stream baseStream, IFileTransferInterface fileTransferInterface, string logDeltaDetails)
				: base(baseStream)
			{
				this.fileTransferInterface = fileTransferInterface;
				this.logDeltaDetails = logDeltaDetails;
			}

			public override void Close()
			{
				if (!closed)
				{
					// The base stream is closed before the transfer is ended, so buffered data is
					// written before the transaction finishes.
					base.Close();
					this.closed = true;
					this.fileTransferInterface.EndTransfer();
				}
			}
		}

		/// <summary>
		/// Create revision for file in an active project.
		/// Use OpenWrite in GaltaVan.LabAssistant.ResultsDb.IResultsDatabase (it will called *after* the
		/// file transaction has been acknowledged).
		/// If files are closed before acknowledged, the transaction is effectively
		/// cancelled and probably rolled back, if active.
		/// </summary>
		public Stream CreateOutputStream(string streamName, Guid fileId, Guid revisionId, string idIndexer,
			byte[] additionalIndexerData, GaltaVan.LabAssistant.Security.SigningInfo signature, string logDeltaDetails)
		{
			using (ResultsDbConnector db = ResultsDbConnector.Create()) {
				IResultsDatabase resultsDb = db.ResultsDb;
				CheckDb(resultsDb);
				IFileTransferInterface dstStream = 
					resultsDb.GetFileTransferInterface(this.name, this.project, new DbFileId(fileId), revisionId,
					false, false, idIndexer, additionalIndexerData, signature);
				// Closing the outer BufferedStream flushes it first and then closes the DbStream,
				// which ends the transfer.
				return new BufferedStream(new DbStream(dstStream.CreateFileOutputStream(streamName), dstStream, logDeltaDetails), StreamBufferSize);
			}
		}

		/// <summary>
		/// Create revision for file in an active project.
		/// Use OpenWrite in GaltaVan.LabAssistant.ResultsDb.IResultsDatabase (it will called *after* the
		/// file transaction has been acknowledged).
		/// If files are closed before acknowledged, the transaction is effectively
		/// cancelled and probably rolled back, if active.
		/// </summary>
		public Stream CreateOutputStream(Guid fileId, Guid revisionId, string idIndexer,
			byte[] additionalIndexerData, GaltaVan.LabAssistant.Security.SigningInfo signature, string logDeltaDetails)
		{
			// Passes this file's name as the stream name.
			return this.CreateOutputStream(name, fileId, revisionId, idIndexer, additionalIndexerData, signature, logDeltaDetails);
		}

		/// <summary>
		/// Create a new DbFile with the given revisionId (other fields remain unchanged).
		/// </summary>
		/// <param name="revisionId"></param>
		/// <returns></returns>
		public override GaltaVan.Documents.AbstractFile SetRevisionId(Guid revisionId) {
			return new DbFile(this.name, this.project, this.fileId, revisionId, this.resultsDbGuid);
		}
		#endregion

		#region System.Object methods
		public override bool Equals(GaltaVan.Documents.AbstractFile other) {
			if (other == null || other.GetType() != this.GetType()) {
				return false;
			}
			DbFile otherFile = (DbFile)other;
			// Equality uses only FileId and RevisionId. Name, project and database GUID are
			// ignored.
			return this.fileId == otherFile.fileId && this.RevisionId == otherFile.RevisionId;
		}

		public override int GetHashCode() {
			// The hash code comes from the base class, not from the two fields that Equals
			// compares.
			return base.GetHashCode();
		}

		public override string ToString() {
			return this.Name;
		}
		#endregion
	}
}
