/*
 * Writes one file set's indexed values into the results database inside a single transaction. File
 * names handed out by CreateFileSetBuilder are recorded in TemporaryFiles under this updater's
 * random owner id, so they can be found and deleted if the update does not complete. BeginUpdate
 * takes the writer lock, opens the transaction and creates a shared CommandBuilder.
 * CreateResultsFileInformation and the Write methods then queue ValuePaths and value inserts on
 * that builder. CommitTransaction flushes the queue, commits, releases the lock and deletes the
 * files still registered, while RollbackTransaction and UpdateFailed undo the transaction and
 * delete those files as well.
 */
using System;
using System.Data;
using System.IO;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb {
	internal class DatabaseUpdater : IResultsDbUpdater, IDisposable {
		/// <summary>
		/// The connection passed in is disposed by this updater's Dispose.
		/// </summary>
		Database owner;		IDbConnection connection;
		/// <summary>
		/// transaction is non-null only between BeginUpdate and the commit or rollback;
		/// CheckHasTransaction relies on that.
		/// </summary>
		IDbTransaction transaction;		System.Threading.ReaderWriterLock readerWriterLock;
		/// <summary>
		/// Once indexingStarted is set, a second BeginUpdate is refused and no new file set builder
		/// can be created.
		/// </summary>
		bool indexingStarted;		CommandBuilder cmdBuilder;

		/// <summary>
		/// temporaryFilesId tags this updater's TemporaryFiles rows so that cleanup touches no
		/// other owner's rows; resultsFileIdentification is set by CreateResultsFileInformation and
		/// stays 0 until then.
		/// </summary>
		Guid temporaryFilesId = Guid.NewGuid();	int resultsFileIdentification;

		public DatabaseUpdater(Database owner, IDbConnection connection, System.Threading.ReaderWriterLock readerWriterLock) {
			this.owner = owner;
			this.connection = connection;
			this.readerWriterLock = readerWriterLock;
		}
		void AddTemporaryFile(string fileName) {
			// Runs at once rather than through the batch; before BeginUpdate the transaction is
			// null, so the row is written outside any transaction.
			using(IDbCommand c = CreateCommand("INSERT INTO TemporaryFiles(FileName,OwnerId) VALUES(@fileName,@ownerId)")) {
				AddParameter(c, "@fileName", DbType.String, fileName);
				AddParameter(c, "@ownerId", DbType.Guid, temporaryFilesId);
				c.ExecuteNonQuery();
			}
		}

		void RemoveTemporaryFile(string fileName) {
			using(IDbCommand c = CreateCommand("DELETE FROM TemporaryFiles WHERE (TemporaryFiles.FileName=@fileName AND TemporaryFiles.OwnerId=@ownerId)")) {
				AddParameter(c, "@fileName", DbType.String, fileName);
				AddParameter(c, "@ownerId", DbType.Guid, temporaryFilesId);
				c.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// This deletes all temporary files owned by the updater
		/// </summary>
		void DeleteTemporaryFiles() {
			// The builder is reused: ExecuteReader clears it, so the following Append starts a new
			// command for the DELETE.
			using(CommandBuilder c = new CommandBuilder(connection, transaction)) {
				c.Append("SELECT FileName FROM TemporaryFiles WHERE OwnerId=");
				c.AppendParameter(temporaryFilesId);
				using(IDataReader d = c.ExecuteReader()) {
					while(d.Read()) {
						string s = d.GetString(0);
						// Stored names are relative to DbFilesRoot; File.Delete does not throw
						// when the file is already gone.
						File.Delete(Path.Combine(DatabaseSettings.DbFilesRoot, s));
					}
				}
				c.Append("DELETE FROM TemporaryFiles WHERE OwnerId=");
				c.AppendParameter(temporaryFilesId);
				c.ExecuteNonQuery();
			}
		}


		#region IDbUpdater implementations

		public DbFileSetBuilder CreateFileSetBuilder(DbFileSet source) {
			if(source == null)
				throw new ArgumentNullException("source");
			if(indexingStarted)
				throw new InvalidOperationException("Cannot create a new fileset after indexing has started.");
			// A random GUID name with the .ladbf extension is registered as temporary before the
			// builder is returned, so it is cleaned up if the update never commits.
			string tmpFileName = Guid.NewGuid().ToString() + ".ladbf";
			AddTemporaryFile(tmpFileName);
			return new DbFileSetBuilder(tmpFileName, source);
		}

		public DbFileSetBuilder CreateFileSetBuilder(bool hasCreationSignature) {
			if(indexingStarted)
				throw new InvalidOperationException("Cannot create a new fileset after indexing has started.");
			string tmpFileName = Guid.NewGuid().ToString() + ".ladbf";
			AddTemporaryFile(tmpFileName);
			return new DbFileSetBuilder(tmpFileName, hasCreationSignature);
		}

		void CheckHasTransaction() {
			if(transaction == null)
				throw new InvalidOperationException("Cannot perform action before transaction has started.");
		}

		public void BeginUpdate() {
			if(indexingStarted)
				throw new InvalidOperationException("Cannot start indexing twice on the same updater");
			indexingStarted = true;
			// Waits at most 10000 ms for exclusive access, and ReaderWriterLock throws on timeout;
			// because indexingStarted is already set, the updater cannot be started again after
			// that.
			readerWriterLock.AcquireWriterLock(10000);
			transaction = connection.BeginTransaction();
			// Every queued indexing statement shares this builder and therefore this transaction.
			cmdBuilder = new CommandBuilder(connection, transaction);
		}
		
		internal void CommitTransaction(DbFileSet newFileSet, DbFileSet replacedFileSet) {
			CheckHasTransaction();
			// Registering the replaced file set and unregistering the new one inside the
			// transaction makes the later cleanup delete the old file and keep the new one.
			if(replacedFileSet != null) {
				AddTemporaryFile(replacedFileSet.FileName);
			}
			RemoveTemporaryFile(newFileSet.FileName);
			DateTime start = DateTime.Now;
			// Flushes the statements still queued below the batch size; without this they would
			// not be part of the commit.
			cmdBuilder.ExecuteNonQuery();
			Console.WriteLine("Execute indexing: {0}", DateTime.Now-start);
			// Disposing the builder does not close the connection, because it was not created to
			// own it.
			cmdBuilder.Dispose();
			transaction.Commit();
			transaction = null;
			// The lock is released before the file cleanup and the notification, which both run
			// outside the transaction.
			readerWriterLock.ReleaseWriterLock();
			DeleteTemporaryFiles();
			// Notify the database of updated files.
			owner.NotifyFileModified(newFileSet.EntryId);
		}

		/// <summary>
		/// Exposes the shared batch so that indexing code outside this class can queue statements
		/// in the same transaction.
		/// </summary>
		internal CommandBuilder CommandBuilder {
			get { return cmdBuilder; }
		}

		/// <summary>
		/// Gets a results file identification used by this updater when indexing EDAFs
		/// </summary>
		internal int ResultsFileIdentification {
			get { return resultsFileIdentification; }
		}

		public void RollbackTransaction() {
			CheckHasTransaction();
			// The rollback undoes the TemporaryFiles changes made in the transaction; the new file
			// set stays registered, so DeleteTemporaryFiles removes it from disk.
			transaction.Rollback();
			transaction = null;
			readerWriterLock.ReleaseWriterLock();
			DeleteTemporaryFiles();
		}

		public void UpdateFailed() {
			// Without a transaction, this still deletes the files registered by
			// CreateFileSetBuilder.
			if(transaction != null)
				RollbackTransaction();
			DeleteTemporaryFiles();
		}

		void AddParameter(IDbCommand command, string parameterName, System.Data.DbType parameterDbType, object parameterValue) {
			IDataParameter par = command.CreateParameter();
			par.ParameterName = parameterName;
			par.DbType = parameterDbType;
			par.Value = parameterValue;
			command.Parameters.Add(par);
		}

		IDbCommand CreateCommand(string commandText) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = commandText;
			// Commands pick up whatever transaction is current, which may be null.
			command.Transaction = transaction;
			return command;
		}

		#region Methods for (re)indexing
		public DatabaseValueInfo CreateResultsFileInformation(DbFileSet fileSet) {
			CheckHasTransaction();
			// The mandatory properties are a non-empty name and entry and revision ids that are
			// not empty.
			if(fileSet.EntryName.Length == 0 || fileSet.EntryId == DbFileId.Empty || fileSet.RevisionId == Guid.Empty) {
				throw new InvalidOperationException("Cannot index a DbFileSet unless all mandatory properties are set.");
			}

			DbProjectId projectId = fileSet.ProjectId; int projectIntId = owner.GetProjectIntId(projectId);
			string projectPath = owner.GetProjectPath(projectId);

			// The file row is inserted on a separate builder and executed immediately, not queued,
			// because GetResultsFileIdentification reads it back by entry id right afterwards.
			using(CommandBuilder cb = new CommandBuilder(connection, transaction)) {
				// Database filename
				cb.Append("INSERT INTO ResultsFileInformation(DatabaseFilename, Id, RevisionId, Filename, Language, ProjectId, TimeCreated, TimeModified, TimeAccessed, HasCreationSignature, ACL) VALUES(");
				cb.BeginParameterList();
				cb.AppendParameter(fileSet.FileName);
				cb.AppendParameter(fileSet.EntryId.ToGuid());
				cb.AppendParameter(fileSet.RevisionId);
				cb.AppendParameter(fileSet.EntryName);
				cb.AppendParameter(fileSet.Language.Name);
				cb.AppendParameter(projectId.ToGuid());
				cb.AppendParameter(fileSet.CreationTime.ToDateTime());
				cb.AppendParameter(fileSet.ModificationTime.ToDateTime());
				// TimeAccessed receives the modification time, as TimeModified does.
				cb.AppendParameter(fileSet.ModificationTime.ToDateTime());
				cb.AppendParameter(fileSet.HasCreationSignature);
				// A newly indexed file starts with an empty access control list.
				cb.AppendParameter(Database.CreateAclData(AccessControlList.Empty));
				cb.EndParameterList();
				cb.Append(")");
				int rowsInserted = cb.ExecuteNonQuery();
				// Anything other than exactly one inserted row aborts the indexing with an
				// exception.
				if(rowsInserted != 1) {
					throw new DatabaseException("Failed to insert ResultsFileInformation");
				}
			}

			int filenameValueId = owner.FilenameValueId;

			resultsFileIdentification = owner.GetResultsFileIdentification(connection, transaction, fileSet.EntryId.ToGuid());
			// -1 means no row was found for the entry id.
			if(resultsFileIdentification == -1) {
				throw new DatabaseException("Internal error, results file not found.");
			}

			// The project path in its own database value
			DatabaseValueInfo prjValueInfo = new DatabaseValueInfo(resultsFileIdentification, fileSet.Language, projectIntId);
			// Only the project value's path is queued here; the two string values below are
			// created as its children, and this value is what the method returns.
			UpdateValuePath(prjValueInfo);

			// The filename as a string value
			DatabaseValueInfo filenameValueInfo = new DatabaseValueInfo(prjValueInfo, "_filename", null, DbValueType.String);
			WriteStringValue(filenameValueInfo, fileSet.EntryName);

			// The project path as a string value
			DatabaseValueInfo prjPathValueInfo = new DatabaseValueInfo(prjValueInfo, "_project", null, DbValueType.String);
			WriteStringValue(prjPathValueInfo, projectPath);

			// Return one of the above
			return prjValueInfo;
		}
		#endregion

		internal void UpdateValueIdentification(DatabaseValueInfo dataInfo) {
			// Nothing is done when an identification already exists, or for a value with an empty
			// key and no parent (-1).
			if(dataInfo.ValueIdentification != -1 || (dataInfo.Key.Length == 0 && dataInfo.ParentValueIdentification == -1))
				return;
			// The owner creates the identification through the shared builder, so any statements
			// it adds join the same batch.
			int valueIdentification = owner.CreateValueIdentification(cmdBuilder, dataInfo.Key, dataInfo.ParentValueIdentification, dataInfo.ValueType, dataInfo.ValueInfo, dataInfo.Language, dataInfo.LocalizedName);
			dataInfo.ValueIdentification = valueIdentification;
		}

		void UpdateValuePath(DatabaseValueInfo dataInfo) {
			// A path is assigned only once; a later call for the same value queues nothing.
			if(dataInfo.ValuePath != -1)
				return;
			dataInfo.ValuePath = owner.GetNextValuePath();
			// The ValuePaths insert is queued before any value insert that refers to the path, and
			// the batch keeps that order.
			cmdBuilder.NewCommand();
			cmdBuilder.Append("INSERT INTO ValuePaths(ValuePath, ResultsFileIdentification, ProjectId, ParentValuePath, CollectionId, CollectionKey) VALUES(");
			cmdBuilder.BeginParameterList();
			cmdBuilder.AppendParameter(dataInfo.ValuePath);
			cmdBuilder.AppendParameter(dataInfo.ResultsFileIdentification);
			cmdBuilder.AppendParameter(dataInfo.ProjectId);
			cmdBuilder.AppendParameter(dataInfo.ParentValuePath);
			cmdBuilder.AppendParameter(dataInfo.CollectionId);
			cmdBuilder.AppendParameter(dataInfo.CollectionKey);
			cmdBuilder.EndParameterList();
			cmdBuilder.Append(")");
		}

		#region Writing values
		public void WriteStringValue(DatabaseValueInfo dataInfo, string stringValue) {
			UpdateValueIdentification(dataInfo);
			UpdateValuePath(dataInfo);
			// Each written value becomes one queued INSERT, executed when the batch fills or at
			// commit.
			cmdBuilder.NewCommand();
			cmdBuilder.Append("INSERT INTO dbo.StringValues(ValueIdentification, ValuePath, StringValue, ParentValuePath, ProjectId) VALUES(");
			cmdBuilder.BeginParameterList();
			cmdBuilder.AppendParameter(dataInfo.ValueIdentification);
			cmdBuilder.AppendParameter(dataInfo.ValuePath);
			cmdBuilder.AppendParameter(stringValue);
			cmdBuilder.AppendParameter(dataInfo.ParentValuePath);
			cmdBuilder.AppendParameter(dataInfo.ProjectId);
			cmdBuilder.EndParameterList();
			cmdBuilder.Append(")");
		}

		public void WriteFloatValue(DatabaseValueInfo dataInfo, double floatValue) {
			UpdateValueIdentification(dataInfo);
			UpdateValuePath(dataInfo);
			cmdBuilder.NewCommand();
			cmdBuilder.Append("INSERT INTO dbo.FloatValues(ValueIdentification, ValuePath, FloatValue, ParentValuePath, ProjectId) VALUES(");
			cmdBuilder.BeginParameterList();
			cmdBuilder.AppendParameter(dataInfo.ValueIdentification);
			cmdBuilder.AppendParameter(dataInfo.ValuePath);
			cmdBuilder.AppendParameter(floatValue);
			cmdBuilder.AppendParameter(dataInfo.ParentValuePath);
			cmdBuilder.AppendParameter(dataInfo.ProjectId);
			cmdBuilder.EndParameterList();
			cmdBuilder.Append(")");
		}

		public void WriteTimeValue(DatabaseValueInfo dataInfo, double timeValue) {
			UpdateValueIdentification(dataInfo);
			UpdateValuePath(dataInfo);
			cmdBuilder.NewCommand();
			cmdBuilder.Append("INSERT INTO dbo.TimeValues(ValueIdentification, ValuePath, TimeValue, ParentValuePath, ProjectId) VALUES(");
			cmdBuilder.BeginParameterList();
			cmdBuilder.AppendParameter(dataInfo.ValueIdentification);
			cmdBuilder.AppendParameter(dataInfo.ValuePath);
			cmdBuilder.AppendParameter(timeValue);
			cmdBuilder.AppendParameter(dataInfo.ParentValuePath);
			cmdBuilder.AppendParameter(dataInfo.ProjectId);
			cmdBuilder.EndParameterList();
			cmdBuilder.Append(")");
		}

		public void WriteBoolValue(DatabaseValueInfo dataInfo, bool boolValue) {
			UpdateValueIdentification(dataInfo);
			UpdateValuePath(dataInfo);
			cmdBuilder.NewCommand();
			cmdBuilder.Append("INSERT INTO dbo.BoolValues(ValueIdentification, ValuePath, BoolValue, ParentValuePath, ProjectId) VALUES(");
			cmdBuilder.BeginParameterList();
			cmdBuilder.AppendParameter(dataInfo.ValueIdentification);
			cmdBuilder.AppendParameter(dataInfo.ValuePath);
			cmdBuilder.AppendParameter(boolValue);
			cmdBuilder.AppendParameter(dataInfo.ParentValuePath);
			cmdBuilder.AppendParameter(dataInfo.ProjectId);
			cmdBuilder.EndParameterList();
			cmdBuilder.Append(")");
		}

		/// <summary>
		/// Collections and containers store no value of their own; they only get an identification
		/// and a path that child values can refer to.
		/// </summary>
		public void WriteCollection(DatabaseValueInfo dataInfo) {
			UpdateValueIdentification(dataInfo);
			UpdateValuePath(dataInfo);
		}

		public void WriteContainer(DatabaseValueInfo dataInfo) {
			UpdateValueIdentification(dataInfo);
			UpdateValuePath(dataInfo);
		}

		#endregion

		public void DeleteValuePath(DatabaseValueInfo dataInfo) {
			// Runs immediately rather than through the batch, so it executes before statements
			// still queued on the shared builder.
			IDbCommand command = CreateCommand("delete from valuepaths where ResultsFileIdentification = @ResultsFileIdentification and valuepath = @valuepath");
			AddParameter(command, "@ResultsFileIdentification", DbType.Int32, dataInfo.ResultsFileIdentification);
			AddParameter(command, "@valuepath", DbType.Int32, dataInfo.ValuePath);
			int rowsAffected = command.ExecuteNonQuery();
		}

		public bool Delete(Guid id) {
			// Find the results file identification
			int resultsFileIdentification = owner.GetResultsFileIdentification(connection, transaction, id);
			// Returns false when no results file exists for the entry id.
			if(resultsFileIdentification == -1) {
				return false;
			}

			IDbCommand command = null;
			string valuepathWhere = "WHERE ValuePath IN (SELECT ValuePath FROM ValuePaths WHERE ResultsFileIdentification = @resultsfileidentification)";

			// Value rows are deleted first because their subquery selects through ValuePaths,
			// which is deleted after them; the file row is deleted last.
			command = CreateCommand("DELETE FROM StringValues " + valuepathWhere);
			AddParameter(command, "@resultsfileidentification", DbType.Int32, resultsFileIdentification);
			command.ExecuteNonQuery();

			command = CreateCommand("DELETE FROM FloatValues " + valuepathWhere);
			AddParameter(command, "@resultsfileidentification", DbType.Int32, resultsFileIdentification);
			command.ExecuteNonQuery();

			command  = CreateCommand("DELETE FROM TimeValues " + valuepathWhere);
			AddParameter(command, "@resultsfileidentification", DbType.Int32, resultsFileIdentification);
			command.ExecuteNonQuery();

			command = CreateCommand("DELETE FROM BoolValues " + valuepathWhere);
			AddParameter(command, "@resultsfileidentification", DbType.Int32, resultsFileIdentification);
			command.ExecuteNonQuery();

			command = CreateCommand("DELETE FROM ValuePaths WHERE ResultsFileIdentification = @resultsfileidentification");
			AddParameter(command, "@resultsfileidentification", DbType.Int32, resultsFileIdentification);
			command.ExecuteNonQuery();

			command = CreateCommand("DELETE FROM ResultsFileInformation WHERE Id = @id");
			AddParameter(command, "@id", DbType.Guid, id);
			command.ExecuteNonQuery();

			// Returns true once the file was found, however many rows each DELETE removed.
			return true;
		}
		#endregion

		// Implement IDisposable.
		// Do not make this method virtual.
		// A derived class should not be able to override this method.
		public void Dispose() {
			// Disposes the connection that was given to the constructor.
			if(connection != null) {
				connection.Dispose();
				connection = null;
			}
		}
	}
}
