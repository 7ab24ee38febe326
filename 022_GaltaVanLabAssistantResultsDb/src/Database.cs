/*
 * Stores result files as revisioned file sets in a SQL Server database, arranges them in a project
 * tree, checks per-user access control lists, and answers structured searches over indexed values.
 * Most public methods guard shared state with one ReaderWriterLock, either directly or through
 * BeginDbRead/BeginDbWrite, and call DemandPermission before any SQL runs. Three in-memory caches
 * are built from the database and kept in step with writes: the value-identification tree, the
 * project tree, and the localized names with the searchable collection built from them. Uploads go
 * through GetFileTransferInterface and then EndTransfer or TransferFailed on the returned
 * interface, which commit or abandon one DatabaseUpdater. Searches turn a SearchDefinition into
 * nested SQL joins, fill a connection-local temporary table and group the final rows into result
 * entries, either synchronously or on a pool thread. Per-file change notifications, check-out
 * resources and a periodic backup timer complete the class.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using System.Text;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;

using GaltaVan.Util;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.ResultsDb
{
    /// <summary>
    /// Summary description for Database.
    /// </summary>
    public class Database : MarshalByRefObject, IResultsDatabase
    {
        /// <summary>
        /// Shared by all instances; here it only logs the start and end of construction.
        /// </summary>
        static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(Database));

        #region Fields
        /// <summary>
        /// Milliseconds (30 s) that every reader or writer lock acquisition in the class waits;
        /// after that ReaderWriterLock throws ApplicationException.
        /// </summary>
        internal const int LockTimeout = 30000;
        internal const string DbFileExtension = ".ladbf";

        DatabaseConnector dbConnector;
        /// <summary>
        /// Built lazily per language by UpdateSearchableCollection and set back to null by
        /// ClearCachedSearchableCollection whenever a new value identification is created.
        /// </summary>
        SearchableCollection cachedSearchableCollection;
        /// <summary>
        /// Language of both cachedLocalizedNames and cachedSearchableCollection.
        /// UpdateCachedLocalizedNames changes it, so loading names for another language forces the
        /// next searchable collection to be rebuilt.
        /// </summary>
        CultureInfo cachedCollectionLanguage;
        /// <summary>
        /// Maps value identification id to localized name, for cachedCollectionLanguage only.
        /// </summary>
        IntHashtable cachedLocalizedNames;
        /// <summary>
        /// The record stored under id -1, the parent id of top-level values such as _filename and
        /// _project.
        /// </summary>
        SearchableRecord cachedRecordsRoot;
        /// <summary>
        /// Every value identification by id, including placeholder parents. It is loaded once at
        /// construction and extended by CreateValueIdentification.
        /// </summary>
        IntHashtable cachedRecords;
        /// <summary>
        /// Root of the cached project tree, loaded lazily by UpdateCachedProjects; setting it to
        /// null makes the next call reload both project fields.
        /// </summary>
        DbProjectInfo cachedProjectRoot;
        Hashtable cachedProjects;
        /// <summary>
        /// Highest value path and value id handed out so far. GetNextValuePath/GetNextValueId
        /// pre-increment them, so the first new number is one above the largest stored.
        /// </summary>
        int maxValuePath;
        int maxValueId;
        /// <summary>
        /// Ids of the top-level _filename and _project string values, looked up once in the
        /// constructor; -1 if the database holds no such record. RenameFile, MoveFiles, project
        /// renames and the file-name search filters use them.
        /// </summary>
        int filenameValueId;
        int projectValueId;

        /// <summary>
        /// Running asynchronous searches keyed by their AsyncSearch handle; guarded by locking the
        /// dictionary itself.
        /// </summary>
        ListDictionary asyncSearches = new ListDictionary();
        /// <summary>
        /// Guards the database structure and the caches: readers for queries, the writer for
        /// structural changes.
        /// </summary>
        System.Threading.ReaderWriterLock readerWriterLock = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// Lower-cased 'project/name' paths reserved by ReserveFile. It is a list, so repeated
        /// reservations of one path are kept as separate entries.
        /// </summary>
        ArrayList reservedFiles = new ArrayList();
        #endregion

        #region public Database(DatabaseConnector connector)
        /// <summary>
        /// The value tree is loaded first because GetValueIdentification below reads cachedRecords;
        /// value paths come next, then the two special ids, and the backup timer starts last.
        /// </summary>
        public Database(DatabaseConnector connector)
        {
            dbgLogger.Info("Creating ResultsDb instance.");
            this.dbConnector = connector;

            InitializeCachedRecords();
            InitializeValuePaths();

            // The lookups only read caches, so a reader lock is enough; the finally releases it
            // even when a missing root record makes GetValueIdentification throw.
            this.readerWriterLock.AcquireReaderLock(LockTimeout);
               
            try {
                this.filenameValueId = this.GetValueIdentification("_filename",-1,DbValueType.String,null);
                this.projectValueId = this.GetValueIdentification("_project", -1, DbValueType.String, null);
            } finally {
                this.readerWriterLock.ReleaseReaderLock();
            }

            // First tick after 30 seconds and then every 30 seconds; BackupTimerCallback decides
            // on each tick whether a backup is actually due.
            this.backupTimer = new TimerEx(new  TimerCallback( BackupTimerCallback), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

            dbgLogger.Info("ResultsDb instance created.");
        }


        /// <summary>
        /// Returning null gives this remoted object an infinite lease, so .NET Remoting does not
        /// disconnect it for lack of renewal.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Reports the exception, then throws it wrapped in DatabaseException unless it is fatal or
        /// already a DatabaseException. In those two cases it returns, and the caller's own
        /// 'throw;' rethrows the original exception.
        /// </summary>
        void UnexpectedException(Exception e)
        {
            ExceptionManager.UnexpectedException(e);
            if (!ExceptionManager.IsFatalException(e) && !(e is DatabaseException))
                throw new DatabaseException("An internal database error has occured.",e);
        }

        /// <summary>
        /// Opens a new connection from dbConnector for each call.
        /// </summary>
        CommandBuilder CreateCommandBuilder()
        {
            IDbConnection connection = this.dbConnector.OpenConnection();

            return new CommandBuilder(connection,true);
        }
        #endregion

        #region Log helper methods
        /// <summary>
        /// Writes an informational audit entry against a project, recorded as a folder object.
        /// </summary>
        void LogInfo(DbProjectId projId, string message, string detailsText)
        {
            AuditManager.Current.AddEntry(
                AbsTime.Now,
                ResultsDbAuditCategoryIds.Standard,
                AuditEntryType.NotSpecified,
                projId.ToGuid(),
                ObjectIdType.Folder,
                message,
                detailsText,
                GaltaVan.LabAssistant.Security.AuditLevel.Info
                );
        }

        /// <summary>
        /// Same informational entry for a file, recorded as a document object.
        /// </summary>
        void LogInfo(DbFileId fileId, string message, string detailsText)
        {
            AuditManager.Current.AddEntry(
                AbsTime.Now,
                ResultsDbAuditCategoryIds.Standard,
                AuditEntryType.NotSpecified,
                fileId.ToGuid(),
                ObjectIdType.Document,
                message,
                detailsText,
                GaltaVan.LabAssistant.Security.AuditLevel.Info
                );
        }

        /// <summary>
        /// Error audit entry for a file. Only the exception message is stored as the details, not
        /// the stack trace.
        /// </summary>
        void LogError(DbFileId fileId, string message, Exception e)
        {
            AuditManager.Current.AddEntry(
                AbsTime.Now,
                ResultsDbAuditCategoryIds.Standard,
                AuditEntryType.NotSpecified,
                fileId.ToGuid(),
                ObjectIdType.Document,
                message,
                e.Message,
                GaltaVan.LabAssistant.Security.AuditLevel.Error);
        }

        void LogError(DbFileId fileId, string message, string detailsText)
        {
            AuditManager.Current.AddEntry(
                AbsTime.Now,
                ResultsDbAuditCategoryIds.Standard,
                AuditEntryType.NotSpecified,
                fileId.ToGuid(),
                ObjectIdType.Document,
                message,
                detailsText,
                GaltaVan.LabAssistant.Security.AuditLevel.Error);
        }
        #endregion

        #region BeginRead/ Write
        /// <summary>
        /// Scope token that BeginDbRead/BeginDbWrite return for a using block. It records which
        /// lock that particular call took, so Dispose releases only that lock and tokens from
        /// nested calls release nothing.
        /// </summary>
        private struct DbReadWrite : IDisposable {
            System.Threading.ReaderWriterLock rwLock;
            bool writeLockAcquired;
            bool readLockAcquired;

            internal DbReadWrite(System.Threading.ReaderWriterLock rwLock, bool writeLockAcquired, bool readLockAcquired) {
                this.rwLock = rwLock;
                this.writeLockAcquired = writeLockAcquired;
                this.readLockAcquired = readLockAcquired;
            }

            #region IDisposable Members

            /// <summary>
            /// A token from a nested call has both flags false, so disposing it leaves the outer
            /// lock held.
            /// </summary>
            public void Dispose() {
                if(writeLockAcquired)
                    rwLock.ReleaseWriterLock();

                if(readLockAcquired)
                    rwLock.ReleaseReaderLock();
            }
            #endregion
        }

        /// <summary>
        /// Takes the writer lock unless this thread already holds it. A thread holding only a
        /// reader lock is refused with InvalidOperationException; otherwise it would wait on its
        /// own reader lock until the timeout.
        /// </summary>
        DbReadWrite BeginDbWrite() {
            if(readerWriterLock.IsReaderLockHeld)
                throw new InvalidOperationException("Cannot begin a Db write, when a read is already in progress.");
            
            if(readerWriterLock.IsWriterLockHeld) {
                // A write operation is already in progress.
                return new DbReadWrite(readerWriterLock,false,false);
            } else {
                // Blocks for at most LockTimeout; on timeout ReaderWriterLock throws
                // ApplicationException.
                readerWriterLock.AcquireWriterLock(LockTimeout);

                return new DbReadWrite(readerWriterLock,true,false);
            }
        }

        /// <summary>
        /// A thread that already holds either lock reads under it. Otherwise a reader lock is taken
        /// and released when the token is disposed.
        /// </summary>
        DbReadWrite BeginDbRead() {
            if(readerWriterLock.IsReaderLockHeld || readerWriterLock.IsWriterLockHeld) {
                // A read/write operation is already in progress.
                return new DbReadWrite(readerWriterLock,false,false);
            } else {
                readerWriterLock.AcquireReaderLock(LockTimeout);

                return new DbReadWrite(readerWriterLock,false,true);
            }
        }
        #endregion

        #region AddParameter 
        /// <summary>
        /// Used by the cache loaders, which build IDbCommand objects directly rather than through
        /// CommandBuilder.
        /// </summary>
        private void AddParameter(IDbCommand command, string parameterName, DbType parameterDbType, object parameterValue) {
            IDataParameter param           = command.CreateParameter();
            param.ParameterName = parameterName;
            param.DbType        = parameterDbType;
            param.Value         = parameterValue;
            command.Parameters.Add(param);
        }
        #endregion

        #region ValueInfo paths management
        /// <summary>
        /// Pre-increment: with maxValueId at 41 this returns 42 and stores 42. The method takes no
        /// lock itself.
        /// </summary>
        internal int GetNextValueId()
        {
            return ++maxValueId;
        }
        /// <summary>
        /// Same scheme for value paths; maxValuePath starts at the MAX(ValuePath) read in
        /// InitializeValuePaths.
        /// </summary>
        internal int GetNextValuePath()
        {
            return ++maxValuePath;
        }
        internal int FilenameValueId
        {
            get { return filenameValueId; }
        }
        #endregion

        #region GetValueIdentification
        /// <summary>
        /// Gets the ValueIdentification for the specified key, parentValueIdentification and valueType.
        /// 
        /// If the expected combination is not found, -1 is returned.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="parentValueIdentification"></param>
        /// <param name="valueType"></param>
        /// <returns></returns>
        internal int GetValueIdentification(string key, int parentValueIdentification, DbValueType valueType, ValueInfo valueInfo)
        {
            // The parent must already be cached. A parent id that was never loaded or created
            // raises ArgumentException instead of returning -1.
            SearchableRecord parentRecord = (SearchableRecord)cachedRecords[parentValueIdentification];

            if(parentRecord == null)
                throw new ArgumentException("The supplied parentValueIdentification was not found.");

            // Linear scan of the parent's direct children. A match needs the same key, compared
            // with == (ordinal and case-sensitive), and the same value type, so 'Mass' as Float
            // and 'Mass' as String are two distinct ids.
            for(int i=0; i<parentRecord.children.Length; i++) {
                SearchableRecord curr = parentRecord.children[i];

                if(curr.key == key && curr.valueType == valueType)
                    return curr.id;
            }

            return -1;
        }

        /// <summary>
        /// Queues an extra FloatInfos row with the unit and default prefix of a float value; other
        /// ValueInfo kinds add nothing. Like the other builders here it only appends a command,
        /// which the owner of cmdBuilder executes later.
        /// </summary>
        void CreateValueInfoRecord( CommandBuilder cmdBuilder, int valueId, ValueInfo valueInfo)
        {
            if(valueInfo is FloatValueInfo) {
                FloatValueInfo floatInfo = (FloatValueInfo)valueInfo;

                cmdBuilder.NewCommand();
                cmdBuilder.Append("INSERT INTO dbo.FloatInfos(ValueIdentification, Unit, DefaultPrefix) VALUES(");

                cmdBuilder.BeginParameterList();

                cmdBuilder.AppendParameter(valueId);
                cmdBuilder.AppendParameter(floatInfo.Unit);
                // Stored in the integer form that SearchableRecord turns back into a Prefix with
                // Prefix.FromObsoleteInteger.
                cmdBuilder.AppendParameter(floatInfo.DefaultPrefix.ToObsoleteInteger());

                cmdBuilder.EndParameterList();

                cmdBuilder.Append(")");
            }
        }

        /// <summary>
        /// Returns the existing id for this key and type under the parent, or allocates a new one.
        /// New rows are only queued on cmdBuilder, but the in-memory caches change at once, so
        /// later lookups in the same batch find the new id.
        /// </summary>
        internal int CreateValueIdentification(CommandBuilder cmdBuilder, string key, int parentValueIdentification, DbValueType valueType, ValueInfo valueInfo,CultureInfo language, string localizedName)
        {
            int id = GetValueIdentification(key,parentValueIdentification,valueType,valueInfo);

            if(id == -1) { // The id does not already exist. Create it.

                // The id comes from the in-memory counter, not from the database.
                id = GetNextValueId();

                cmdBuilder.NewCommand();
                // Stores the key, parent and type with the id, matching the record added to the
                // cache below.
                cmdBuilder.Append("INSERT INTO ValueIdentification(ValueIdentification, ParentValueIdentification, ValueKey, ValueType) VALUES(");
                
                cmdBuilder.BeginParameterList();

                cmdBuilder.AppendParameter(id);
                cmdBuilder.AppendParameter(parentValueIdentification);
                cmdBuilder.AppendParameter(key);
                cmdBuilder.AppendParameter((int)valueType);

                cmdBuilder.EndParameterList();

                cmdBuilder.Append(")");

                if(valueInfo != null)
                    CreateValueInfoRecord(cmdBuilder,id,valueInfo);

                // Links the new record into the cached tree; AddChild also sets its parentId and
                // parentCollectionId from the parent.
                SearchableRecord parentRecord = (SearchableRecord)cachedRecords[parentValueIdentification];

                SearchableRecord newChild = new SearchableRecord(id, key, valueType, valueInfo);
                parentRecord.AddChild(newChild);
                cachedRecords[id] = newChild;

                // The cached searchable collection no longer matches the tree; clearing it
                // notifies SearchableCollectionChanged subscribers.
                ClearCachedSearchableCollection();
            }

            // A localized name is stored at most once per id and language. The cache for that
            // language is loaded first, and an id that already has a name keeps its old name.
            if(localizedName != null && localizedName.Length > 0) {
                // May reload the cache for a different language, which also changes
                // cachedCollectionLanguage.
                UpdateCachedLocalizedNames(language);

                if(!cachedLocalizedNames.Contains(id)) {
                    cmdBuilder.NewCommand();
                    cmdBuilder.Append("INSERT INTO ValueDescription(ValueIdentification, LocalizedName, Language) VALUES(");
                    cmdBuilder.BeginParameterList();
                    cmdBuilder.AppendParameter(id);
                    cmdBuilder.AppendParameter(localizedName);
                    cmdBuilder.AppendParameter(language.Name);
                    cmdBuilder.EndParameterList();
                    cmdBuilder.Append(")");
                                        
                    cachedLocalizedNames[id] = localizedName;
                }
            }

            return id;
        }
        #endregion

        #region GetFileTransferInterface
        /// <summary>
        /// Validates and prepares an upload of a new file or a new revision, all under the writer
        /// lock, and returns a remotable interface. The lock is released on return, so streaming
        /// and committing happen later through FileTransferInterface.
        /// </summary>
        public IFileTransferInterface GetFileTransferInterface(string entryName, string projectPath, DbFileId entryId, Guid revisionId, bool allowDuplicates, bool createProject, string idIndexer, byte[] additionalIndexerData, SigningInfo signatureInfo)
        {
            // Taken directly rather than through BeginDbWrite. Nested calls such as CreateProject
            // acquire it again, which ReaderWriterLock allows for the thread that holds the writer
            // lock.
            readerWriterLock.AcquireWriterLock(LockTimeout);
            try {
                // A supplied signature is checked before anything else, so an invalid one fails
                // without creating any project.
                if(signatureInfo != null && !UserManagerProxy.Current.ValidateSignature(signatureInfo.Signature))
                    throw new InvalidOperationException("The supplied signature is not valid.");

                DbProjectId projectId = DbProjectId.Empty;
                // With createProject every missing level of the path is created, each needing
                // CreateProject rights. Otherwise an unknown path leaves projectId empty, and
                // ProjectNotFoundException is thrown below.
                if(createProject) {
                    projectId = CreateProject(projectPath);
                } else {
                    DbProjectInfo proj = InternalGetProject(projectPath);
                    if(proj != null)
                        projectId = proj.ProjectId;
                }

                if(projectId == DbProjectId.Empty)
                    throw new ProjectNotFoundException(string.Format("The project '{0}' could not be found.",projectPath));

                DbFileSet prevFileSet = null;
                // An empty entryId means a new file. A non-empty id that no longer exists also
                // gets null from GetFileSet and is handled as new.
                if(entryId != DbFileId.Empty)
                    prevFileSet = GetFileSet(entryId.ToGuid(),false);

                bool hasCreationSignature = false;
                if(prevFileSet != null) {
                    // Changing an existing file needs Write on the file; a rename or a move also
                    // needs the move rights checked below.
                    DemandPermission(entryId,ResultsDbRights.Write,"change file");
                    // A rename or a project change needs move rights in addition to write rights.
                    if(prevFileSet.EntryName != entryName || prevFileSet.ProjectId != projectId)
                        DemandMovePermission(entryId,prevFileSet.ProjectId,projectId);

                    // Signature rules for a change: a supplied signature must be of the Change
                    // kind, and a file that carries a creation signature cannot be changed without
                    // one.
                    if(signatureInfo != null) {
                        if(signatureInfo.SigningType != SigningType.Change)
                            throw new ArgumentException("The provided signature must be a change signature");
                    } else if(prevFileSet.HasCreationSignature)
                        throw new ArgumentException("A change signature must be provided when the document has a creation signature.");

                    // A change keeps the file's creation-signature mark.
                    hasCreationSignature = prevFileSet.HasCreationSignature;

                    // The loop stops before the last element, so revisionId may equal the last
                    // revision but not any earlier one.
                    RevisionInfo[] revisions = prevFileSet.GetRevisions();
                    for(int i=0; i<revisions.Length-1; i++) {
                        if(revisions[i].RevisionId.Equals(revisionId))
                            throw new ArgumentException("Revision id must be new, or at least not old");
                    }
                } else {
                    // A new file needs Write on its project. Only a Creation signature is accepted
                    // for it, and that signature marks the new file set as signed.
                    DemandPermission(projectId,ResultsDbRights.Write,"create file");
                    if(signatureInfo != null) {
                        if(signatureInfo.SigningType == SigningType.Creation)
                            hasCreationSignature = true;
                        else
                            throw new ArgumentException("The provided signature must be a creation signature");
                    }
                }

                // The updater gets its own connection and the lock object. For a change, the
                // builder starts from the previous revisions so the history is kept.
                DatabaseUpdater dbUpdater = new DatabaseUpdater(this,dbConnector.OpenConnection(),readerWriterLock);
                DbFileSetBuilder filesetBuilder = dbUpdater.CreateFileSetBuilder(hasCreationSignature);
                if(prevFileSet != null)
                    filesetBuilder.InitPreviousRevisions(prevFileSet);

                // Name, id, revision and project identify the new revision. The indexer id is
                // stored so that later reads of a revision use the same kind of indexer.
                filesetBuilder.EntryName = entryName;
                filesetBuilder.EntryId = entryId;
                filesetBuilder.RevisionId = revisionId;
                filesetBuilder.ProjectId = projectId;
                filesetBuilder.IdIndexer = idIndexer;
                filesetBuilder.SetAdditionalIndexerData(additionalIndexerData);

                // The previous set travels with the interface so EndTransfer can index against it
                // and log the upload as a modification.
                return new FileTransferInterface(this,dbUpdater,filesetBuilder,prevFileSet,allowDuplicates,signatureInfo);
            } finally {
                readerWriterLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Remoted handle for one upload. The client writes streams through CreateFileOutputStream
        /// and then calls one of EndTransfer or TransferFailed; either call disposes the updater
        /// and sets it to null.
        /// </summary>
        public class FileTransferInterface : MarshalByRefObject, IFileTransferInterface
        {
            Database owner;
            DatabaseUpdater dbUpdater;
            IDbIndexer indexer;
            DbFileSetBuilder filesetBuilder;
            DbFileSet prevFileSet;
            SigningInfo signatureInfo;

            internal FileTransferInterface(Database owner, DatabaseUpdater dbUpdater, DbFileSetBuilder filesetBuilder, DbFileSet prevFileSet, bool allowDuplicates, SigningInfo signatureInfo) {
                this.owner = owner;
                this.dbUpdater = dbUpdater;
                // The indexer is chosen by the indexer id the caller passed to
                // GetFileTransferInterface.
                this.indexer = DbIndexerManager.CreateIndexer(filesetBuilder.IdIndexer);
                this.filesetBuilder = filesetBuilder;
                this.prevFileSet = prevFileSet;
                this.signatureInfo = signatureInfo;
            }

            #region IFileTransferInterface Members

            public System.IO.Stream CreateFileOutputStream(string fileName) 
            {
                // Each named stream becomes an uploaded file in the set being built.
                return filesetBuilder.CreateOutputStream(fileName,DbFileSetBuilder.FileType.Uploaded,true);
            }
        
            /// <summary>
            /// Indexes the uploaded streams, queues the optional signature row, commits, then
            /// writes audit entries. On any failure the exception is reported, the update is
            /// abandoned with UpdateFailed and the exception is rethrown; the updater is disposed
            /// either way.
            /// </summary>
            public void EndTransfer(string changeDetails) 
            {
                try {
                    // The indexer returns the file set to commit and takes the previous set into
                    // account for a new revision.
                    DbFileSet resultFile = indexer.IndexEntry( dbUpdater, filesetBuilder, prevFileSet );

                    if(signatureInfo != null) 
                    {
                        // If a signature is supplied, we must add it to the database.
                        SessionId	currSessionId = SessionTracker.CurrentSession;
                        // The signer is the user of the session that is current when EndTransfer
                        // runs.
                        AccessToken	accessToken = UserManagerProxy.Current.GetAccessToken( currSessionId );

                        if ( accessToken == null )
                            throw new InvalidOperationException("Cannot add a signature to file if no valid session exists.");

                        // Queued on the updater's own builder, so the signature row commits or
                        // rolls back together with the file.
                        CommandBuilder cmdBuilder = dbUpdater.CommandBuilder;

                        cmdBuilder.NewCommand();
                        cmdBuilder.Append("INSERT INTO dbo.Signatures(ResultsFileId,Signer,RevisionId,TimeStamp,SigningType,Meaning,Details) VALUES(");
                        cmdBuilder.BeginParameterList();
                        cmdBuilder.AppendParameter(resultFile.EntryId.ToGuid());
                        cmdBuilder.AppendParameter(accessToken.UserId.ToGuid());
                        // Tied to the revision just created.
                        cmdBuilder.AppendParameter(resultFile.RevisionId);
                        cmdBuilder.AppendParameter(DateTime.Now);
                        cmdBuilder.AppendParameter((int)signatureInfo.SigningType);
                        cmdBuilder.AppendParameter(signatureInfo.Meaning);
                        cmdBuilder.AppendParameter(signatureInfo.Details);                    
                        cmdBuilder.EndParameterList();
                        cmdBuilder.Append(")");
                    }

                    dbUpdater.CommitTransaction(resultFile, prevFileSet);
                    
                    // Log the operation.
                    string logMsg;
                    // For a new file the caller's change details are dropped and the message names
                    // the project path instead.
                    if(prevFileSet == null) {
                        logMsg = string.Format("File has been added to the results database, under the project '{0}'.",owner.GetProjectPath(resultFile.ProjectId));
                        changeDetails = null;
                    } else {
                        logMsg = "File has been modified.";
                    }

                    owner.LogInfo(resultFile.EntryId,logMsg,changeDetails);
                    if(signatureInfo != null) {
                        // The audit details are the meaning, plus the details on a new line when
                        // there are any.
                        string details = signatureInfo.Meaning;
                        if(signatureInfo.Details != null && signatureInfo.Details.Length > 0)
                            details += Environment.NewLine + signatureInfo.Details;

                        owner.LogInfo(resultFile.EntryId,"Signature has been added to file.",details );
                    }
                                        
                } catch (Exception e) {
                    ExceptionManager.UnexpectedException(e);
                    // Marks the update as failed before the finally disposes it, so nothing is
                    // committed.
                    dbUpdater.UpdateFailed();
                    throw;
                } finally {
                    dbUpdater.Dispose();
                }
                dbUpdater = null;
            }

            public void EndTransfer() 
            {
                EndTransfer(null);
            }

            /// <summary>
            /// Abandons the whole update, then disposes the updater and drops the reference.
            /// </summary>
            public void TransferFailed() 
            {
                dbUpdater.UpdateFailed();
                dbUpdater.Dispose();
                dbUpdater = null;
            }

            #endregion
        }
        #endregion
        
        #region Helper method
        /// <summary>
        /// Read-only snapshot of one ResultsFileInformation row, filled by GetFileDatabaseInfo.
        /// </summary>
        internal class FileDatabaseInfo 
        {
            DbFileId fileId;
            int fileIntId;
            string databaseFileName;
            Guid revisionId;
            string fileName;
            CultureInfo language;
            DbProjectId projectId;
            bool deleted;
            bool hasCreationSignature;
            AbsTime timeCreated;
            AbsTime timeModified;
            AbsTime timeAccessed;
            AccessControlList acl;

            internal FileDatabaseInfo(int fileIntId, string databaseFileName, DbFileId fileId, Guid revisionId, string fileName, CultureInfo language, 
                DbProjectId projectId, bool deleted, bool hasCreationSignature, AbsTime timeCreated, AbsTime timeModified, AbsTime timeAccessed,
                AccessControlList acl) {
                this.fileIntId = fileIntId;
                this.databaseFileName = databaseFileName;
                this.fileId = fileId;
                this.revisionId = revisionId;
                this.fileName = fileName;
                this.language = language;
                this.projectId = projectId;
                this.deleted = deleted;
                this.hasCreationSignature = hasCreationSignature;
                this.timeCreated = timeCreated;
                this.timeModified = timeModified;
                this.timeAccessed = timeAccessed;
                this.acl = acl;
            }

            internal DbFileId FileId { get { return fileId; } }
            internal int FileIntId { get { return fileIntId; } }
            internal string DatabaseFileName { get { return databaseFileName; } }
            internal Guid RevisionId { get { return revisionId; } }
            internal string FileName { get { return fileName; } }
            internal CultureInfo Language { get { return language; } }
            internal DbProjectId ProjectId { get { return projectId; } }
            internal bool Deleted { get { return deleted; } }
            internal bool HasCreationSignature { get { return hasCreationSignature; } }
            internal AbsTime TimeCreated { get { return timeCreated; } }
            internal AbsTime TimeModified { get { return timeModified; } }
            internal AbsTime TimeAccessed { get { return timeAccessed; } }
            internal AccessControlList Acl { get { return acl; } }
        }

        /// <summary>
        /// Reads one row by public file id on the caller's connection and transaction, so it also
        /// works inside an open update. The reader ordinals below follow the order of the SELECT
        /// list.
        /// </summary>
        internal FileDatabaseInfo GetFileDatabaseInfo(DbFileId fileId, IDbConnection connection, IDbTransaction transaction)
        {
            using ( CommandBuilder cmdBuilder = new CommandBuilder(connection, transaction) ) {
                cmdBuilder.Append("SELECT ResultsFileIdentification, DatabaseFilename, Id, RevisionId, Filename, Language, ProjectId, Deleted, HasCreationSignature, TimeCreated, TimeModified, TimeAccessed, ACL FROM ResultsFileInformation WHERE Id = ");
                cmdBuilder.AppendParameter(fileId.ToGuid());

                using ( IDataReader dataReader = cmdBuilder.ExecuteReader() ) {
                    // No row means the id is unknown: FileNotFoundException, which most public
                    // callers pass on unchanged.
                    if(!dataReader.Read())
                        throw new System.IO.FileNotFoundException("A file with the specified id was not found.");

                    // A NULL ACL column becomes null through 'as byte[]', and
                    // CreateAccessControlList then throws ArgumentNullException.
                    FileDatabaseInfo fileInfo = new FileDatabaseInfo(
                        dataReader.GetInt32(0), 
                        dataReader.GetString(1),
                        new DbFileId(dataReader.GetGuid(2)),
                        dataReader.GetGuid(3),
                        dataReader.GetString(4),
                        new CultureInfo(dataReader.GetString(5)),
                        new DbProjectId(dataReader.GetGuid(6)),
                        dataReader.GetBoolean(7),
                        dataReader.GetBoolean(8),
                        AbsTime.FromDateTime(dataReader.GetDateTime(9)),
                        AbsTime.FromDateTime(dataReader.GetDateTime(10)),
                        AbsTime.FromDateTime(dataReader.GetDateTime(11)),
                        CreateAccessControlList(dataReader.GetValue(12) as byte[])
                        );

                    return fileInfo;
                }
            }
        }

        /// <summary>
        /// Convenience overload with its own short-lived connection and no transaction.
        /// </summary>
        internal FileDatabaseInfo GetFileDatabaseInfo(DbFileId fileId)
        {
            using ( IDbConnection connection = this.dbConnector.OpenConnection() ) {
                return GetFileDatabaseInfo(fileId,connection,null);
            }
        }

        /// <summary>
        /// Retrive all info about a file entry.
        /// </summary>
        /// <param name="fileId">Id of the file</param>
        /// <param name="fileName">Returns course name of file</param>
        private DbFileSet GetFileSetAndFileName(Guid fileId, out string fileName)
        {
            // Builds a DbFileSet from the stored database file name and the project id. The out
            // parameter receives the display file name.
            using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                    cmdBuilder.Append("SELECT DatabaseFilename, Filename, ProjectId FROM ResultsFileInformation WHERE Id = ");
                    cmdBuilder.AppendParameter(fileId);

                    using(IDataReader dataReader = cmdBuilder
                              .ExecuteReader()) {
                        if(dataReader.Read() ) {
                            string databaseFile = dataReader.GetString(0);
                            fileName = dataReader.GetString(1);
                            DbProjectId projId = new DbProjectId(dataReader.GetGuid(2));

                            return new DbFileSet(databaseFile,projId);
                        } else
                            throw new System.IO.FileNotFoundException("No file with the specified id exists.");
                    }
                }
            }
        }

        /// <summary>
        /// Retrive all info about a file entry.
        /// </summary>
        /// <param name="fileId">Id of the file</param>
        /// <param name="resultsFileIdentification">Returns the internal identification of the file</param>
        private string GetDbFileNameAndIdentification(Guid fileId, out int resultsFileIdentification)
        {
            // Returns the name of the stored file under DbFilesRoot and the internal integer key
            // used by the value tables; DeleteFiles needs both.
            using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                    cmdBuilder.Append("SELECT DatabaseFilename, ResultsFileIdentification FROM dbo.ResultsFileInformation WHERE Id = ");
                    cmdBuilder.AppendParameter(fileId);

                    using(IDataReader dataReader = cmdBuilder.ExecuteReader() ) {
                        if(dataReader.Read() ) {
                            string databaseFile = dataReader.GetString(0);
                            resultsFileIdentification = dataReader.GetInt32(1);

                            return databaseFile;
                        } else
                            throw new System.IO.FileNotFoundException("No file with the specified id exists.");
                    }
                }
            }
        }

        /// <summary>
        /// Retrive all info about a file entry.
        /// </summary>
        /// <param name="fileId">Id of the file</param>
        private DbProjectId GetDbFileProject(Guid fileId)
        {
            // Returns only the project id; an unknown file throws FileNotFoundException.
            using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                    cmdBuilder.Append("SELECT ProjectId FROM dbo.ResultsFileInformation WHERE Id = ");
                    cmdBuilder.AppendParameter(fileId);

                    using(IDataReader dataReader = cmdBuilder.ExecuteReader() ) {
                        if(dataReader.Read() ) {
                            DbProjectId projId = new DbProjectId(dataReader.GetGuid(0));
                            return projId;
                        } else
                            throw new System.IO.FileNotFoundException("No file with the specified id exists.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the internal integer id, and through revisionId the file's current revision.
        /// AddSignature uses only the revision.
        /// </summary>
        private int GetResultsIdentificationAndRevision(Guid fileId, out Guid revisionId)
        {
            using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                    cmdBuilder.Append("SELECT ResultsFileIdentification, RevisionId FROM dbo.ResultsFileInformation WHERE Id = ");
                    cmdBuilder.AppendParameter(fileId);

                    using(IDataReader dataReader = cmdBuilder.ExecuteReader() ) {
                        if(dataReader.Read() ) {
                            int intFileId = dataReader.GetInt32(0);
                            revisionId = dataReader.GetGuid(1);
                            return intFileId;
                        } else
                            throw new System.IO.FileNotFoundException("No file with the specified id exists.");
                    }
                }
            }
        }
        #endregion

        #region GetEntryData
        /// <summary>
        /// Get entry data (raw)
        /// </summary>
        /// <param name="fileId">Id of the file.</param>
        /// <returns>Entry data</returns>
        public DbEntryData GetEntryData(DbFileId fileId)
        {
            // The reader lock keeps the project and file rows stable while the entry data is
            // assembled.
            readerWriterLock.AcquireReaderLock (LockTimeout);
            try {
                this.DemandPermission(fileId, ResultsDbRights.Read, "read file information");

                string fileName;

                DbFileSet dfs = GetFileSetAndFileName(fileId.ToGuid(),out fileName);

                // The project path comes from the project cache, not from SQL.
                return new DbEntryData(fileName, dfs.GetRevisions(), InternalGetProjectPath(dfs.ProjectId), dfs.ProjectId);
            } catch(UnauthorizedAccessException) {
                throw;
            } catch(System.IO.FileNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }
        #endregion

        #region GetChildren
        /// <summary>
        /// Depth-first: each project id is added before its own children. With recurse the result
        /// holds the whole subtree below project, without project itself.
        /// </summary>
        private void GetChildProjects(DbProjectInfo project, bool recurse, System.Collections.ArrayList dest)
        {
            DbProjectInfo[]	projects = project.GetChildProjects();

            foreach ( DbProjectInfo proj in projects ) {
                dest.Add(proj.ProjectId);
                if(recurse)
                    GetChildProjects(proj, true, dest);
            }
        }

        /// <summary>
        /// Returns the child projects (all descendants with recurse), followed by the ids of files
        /// in projectId and in each of those projects. The array mixes DbProjectId and DbFileId
        /// values, which DeleteProject tells apart by type.
        /// </summary>
        public object[] GetChildren(DbProjectId projectId, bool recurse)
        {
            using(DbReadWrite dbReadWrite = BeginDbRead() ) {
                ArrayList children = new ArrayList();

                DbProjectInfo proj = InternalGetProject(projectId);
                // Throws ProjectNotFoundException for an unknown id before any SQL runs.
                GetChildProjects(proj, recurse, children);

                using( IDbConnection sqlconn = dbConnector.OpenConnection() ) {
                    using( CommandBuilder cmdBuilder = new CommandBuilder(sqlconn) ) {
                        cmdBuilder.Append("SELECT Id FROM ResultsFileInformation WHERE ProjectId IN (");
                        
                        cmdBuilder.BeginParameterList();
                        // The project itself comes first in the IN list so that its own files are
                        // included.
                        cmdBuilder.AppendParameter(projectId.ToGuid());
                        foreach ( DbProjectId entryProjectId in children ) {
                            cmdBuilder.AppendParameter(entryProjectId.ToGuid());
                        }

                        cmdBuilder.Append(")");
                            
                        // Each row is a file in one of the listed projects; files are appended
                        // after all the projects.
                        using( IDataReader dataReader = cmdBuilder.ExecuteReader() ) {
                            while ( dataReader.Read() ) {
                                Guid resultsFileIdentification = dataReader.GetGuid(0);
                                children.Add(new DbFileId(resultsFileIdentification));
                            }
                        }
                    }
                }

                return children.ToArray();
            }
        }
        #endregion

        #region Signature methods
        /// <summary>
        /// Signs the file's current revision outside any upload. The checks run in order: null,
        /// signature validity, a live session, Write permission; only then is the row inserted.
        /// </summary>
        public void AddSignature(DbFileId fileId, SigningInfo signatureInfo)
        {
            if(signatureInfo == null)
                throw new ArgumentNullException("signature", "A signature must be supplied when adding signature.");

            readerWriterLock.AcquireWriterLock(LockTimeout);
            try {
                if(!UserManagerProxy.Current.ValidateSignature(signatureInfo.Signature))
                    throw new InvalidOperationException("The supplied signature is not valid.");

                SessionId	currSessionId = SessionTracker.CurrentSession;
                // The signer comes from the current session; the signature value itself is only
                // validated.
                AccessToken	accessToken = UserManagerProxy.Current.GetAccessToken( currSessionId );

                if ( accessToken == null )
                    throw new InvalidOperationException("Cannot add a signature to file if no valid session exists.");
            
                this.DemandPermission(fileId,  ResultsDbRights.Write, "add signature");

                Guid revisionId;

                // Only the revision is needed and the integer id is discarded. An unknown file
                // throws FileNotFoundException.
                GetResultsIdentificationAndRevision(fileId.ToGuid(),out revisionId);

                using ( IDbConnection sqlconn = dbConnector.OpenConnection() ) {
                    using ( CommandBuilder cmdBuilder = new CommandBuilder(sqlconn) ) {

                        cmdBuilder.Append("INSERT INTO dbo.Signatures(ResultsFileId,Signer,RevisionId,TimeStamp,SigningType,Meaning,Details) VALUES(");
                        cmdBuilder.BeginParameterList();
                        cmdBuilder.AppendParameter(fileId.ToGuid());
                        cmdBuilder.AppendParameter(accessToken.UserId.ToGuid());
                        cmdBuilder.AppendParameter(revisionId);
                        // DateTime.Now is the local clock of this process, as in EndTransfer.
                        cmdBuilder.AppendParameter(DateTime.Now);
                        cmdBuilder.AppendParameter((int)signatureInfo.SigningType);
                        cmdBuilder.AppendParameter(signatureInfo.Meaning);
                        cmdBuilder.AppendParameter(signatureInfo.Details);                    
                        cmdBuilder.EndParameterList();
                        cmdBuilder.Append(")");

                        // The insert runs on its own connection without a transaction, so it must
                        // report exactly one row.
                        int rowsAffected = cmdBuilder.ExecuteNonQuery();
                        if ( rowsAffected != 1 )
                            throw new DatabaseException("Failed to add signature to database.");

                        // The audit details repeat the meaning, plus the details on a new line
                        // when there are any.
                        string logMessage = signatureInfo.Meaning;
                        if(signatureInfo.Details != null && signatureInfo.Details.Length > 0)
                            logMessage += Environment.NewLine + signatureInfo.Details;
                        LogInfo(fileId,"Signature has been added to file.",logMessage);

                    }
                }

                // Subscribers are notified while the writer lock is still held.
                NotifySignatureAdded(fileId);
            } catch(InvalidOperationException) {
                throw;
            } catch(UnauthorizedAccessException) {
                throw;
            } catch(System.IO.FileNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            } finally {
                readerWriterLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Returns every signature row of the file, across all revisions, in the order the reader
        /// yields them.
        /// </summary>
        public SignatureInfo[] GetSignatures(DbFileId fileId)
        {
            readerWriterLock.AcquireReaderLock(LockTimeout);
            try {
                this.DemandPermission(fileId,ResultsDbRights.Read,"read signatures");
                ArrayList signatures = new ArrayList();

                using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                    using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                        cmdBuilder.Append("SELECT RevisionId, TimeStamp, Signer, Meaning, Details FROM dbo.Signatures WHERE ResultsFileId=");
                        cmdBuilder.AppendParameter(fileId.ToGuid());

                        using(IDataReader dataReader = cmdBuilder.ExecuteReader()) {
                            while(dataReader.Read()) {
                                // Ordinals follow the SELECT list: revision, time stamp, signer,
                                // meaning, details.
                                Guid revisionId = dataReader.GetGuid(0);
                                DateTime createTime = dataReader.GetDateTime(1);
                                UserId signer = new UserId(dataReader.GetGuid(2));
                                string meaning = dataReader.GetString(3);
                                string details = dataReader.GetString(4);

                                SignatureInfo signatureInfo = new SignatureInfo(signer, meaning, details, AbsTime.FromDateTime(createTime), revisionId);
                                signatures.Add(signatureInfo);
                            }
                        }
                    }
                }

                // Converts to a typed array; no rows give an empty array.
                return (SignatureInfo[])signatures.ToArray(typeof(SignatureInfo));
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }
        #endregion

        #region GetRevision etc.
        /// <summary>
        /// Retrieves detail information about a particular revision
        /// </summary>
        /// <param name="fileId">Id of file</param>
        /// <param name="revisionId">Id of revision</param>
        public RevisionInfo GetRevisionInfo(DbFileId fileId, Guid revisionId)
        {
            // Goes through GetEntryData, so the read permission check and the lock come from
            // there; an unknown revision gives ArgumentException.
            DbEntryData entryData = GetEntryData(fileId);

            RevisionInfo[] revisions = entryData.Revisions;

            for ( int i = 0; i < revisions.Length; i++ ) {
                if ( revisions[i].RevisionId.Equals(revisionId) )
                    return revisions[i];
            }

            throw new ArgumentException("Unknown revision");
        }
        #endregion

        #region OpenRead
        /// <summary>
        /// Returns a named stream of the current file set and records the access time. The stream
        /// is returned after the reader lock is released, so reading from it is not covered by the
        /// lock.
        /// </summary>
        public System.IO.Stream OpenRead(DbFileId fileId, string streamName)
        {
            readerWriterLock.AcquireReaderLock(LockTimeout);
            try {
                // Read permission is checked on the file before its set is opened.
                this.DemandPermission(fileId,ResultsDbRights.Read,"read file");
                        
                DbFileSet dfs = GetFileSet(fileId.ToGuid(),true);
                return dfs.GetInputStream(streamName);
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Guid.Empty means the current revision. Any other id is resolved by the indexer recorded
        /// for the file, the same kind that indexed it.
        /// </summary>
        public System.IO.Stream OpenRead(DbFileId fileId, Guid revisionId, string streamName)
        {
            if(revisionId == Guid.Empty)
                return OpenRead(fileId,streamName);

            readerWriterLock.AcquireReaderLock(LockTimeout);
            try {
                this.DemandPermission(fileId,ResultsDbRights.Read,"read file");
                        
                DbFileSet dfs = GetFileSet(fileId.ToGuid(),true);
                string fileIndexer = dfs.IdIndexer;

                IDbIndexer indexer = DbIndexerManager.CreateIndexer(fileIndexer);

                return indexer.OpenRead(dfs,streamName,revisionId);
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }
        #endregion

        #region Reserve/Release
        /// <summary>
        /// Marks a name as taken in a project, so Exists can report it before an upload commits.
        /// The key is case-folded: project 'Lab' and name 'Run1.dat' are stored as 'lab/run1.dat'.
        /// </summary>
        public void ReserveFile(string project, string name)
        {
            if(project == null || name == null || name.Length == 0)
                throw new ArgumentException("Project and name must be non-null, and name must have length > 0.");

            // Default cookie; it is only used after the upgrade branch assigns a real one.
            LockCookie cookie = new LockCookie();
            bool upgraded = false;

            // A thread holding the reader lock cannot take the writer lock directly without
            // waiting on itself. It upgrades instead, and later downgrades through the cookie,
            // which gives its reader lock back.
            if(readerWriterLock.IsReaderLockHeld) {
                cookie = readerWriterLock.UpgradeToWriterLock(LockTimeout);
                upgraded = true;
            } else
                readerWriterLock.AcquireWriterLock(LockTimeout);

            try {
                string newPath = project + '/' + name;
                reservedFiles.Add(newPath.ToLower());
            } finally {
                if(upgraded)
                    readerWriterLock.DowngradeFromWriterLock(ref cookie);
                else
                    readerWriterLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Removes one matching reservation. ArrayList.Remove drops only the first occurrence and
        /// ignores a path that is not in the list.
        /// </summary>
        public void ReleaseReservedFile(string project, string name)
        {
            if(project == null || name == null || name.Length == 0)
                throw new ArgumentException("Project and name must be non-null, and name must have length > 0.");

            LockCookie cookie = new LockCookie();
            bool upgraded = false;

            if(readerWriterLock.IsReaderLockHeld) {
                cookie = readerWriterLock.UpgradeToWriterLock(LockTimeout);
                upgraded = true;
            } else
                readerWriterLock.AcquireWriterLock(LockTimeout);

            try {
                string newPath = project + '/' + name;
                reservedFiles.Remove(newPath.ToLower());
            } finally {
                if(upgraded)
                    readerWriterLock.DowngradeFromWriterLock(ref cookie);
                else
                    readerWriterLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// True when a stored file with exactly that name exists in the project, or, when asked,
        /// when the path is reserved. The reader lock is skipped if this thread already holds the
        /// writer lock, for example when called from inside a write.
        /// </summary>
        public bool Exists(string projectPath, string name, bool includeReservedFiles)
        {
            if(!readerWriterLock.IsWriterLockHeld)
                readerWriterLock.AcquireReaderLock(LockTimeout);

            try {
                DbProjectInfo proj = InternalGetProject(projectPath);

                // An unknown project path skips the database check but still looks at the
                // reservations.
                if(proj != null) {
                    using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                        using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                            cmdBuilder.Append("SELECT COUNT(*) FROM ResultsFileInformation WHERE FileName=");
                            cmdBuilder.AppendParameter(name);
                            cmdBuilder.Append(" AND ProjectId=");
                            cmdBuilder.AppendParameter(proj.ProjectId.ToGuid());

                            object result = cmdBuilder.ExecuteScalar();
                            // SQL Server returns COUNT(*) as an int.
                            if(result != null && ((int)result) > 0)
                                return true;
                        }
                    }
                }

                if(includeReservedFiles) {
                    // Built the same way as in ReserveFile, so the lower-cased keys match.
                    string fullPath = projectPath + '/' + name;
                    return reservedFiles.Contains(fullPath.ToLower());
                }

                return false;
            } finally {
                if(!readerWriterLock.IsWriterLockHeld)
                    readerWriterLock.ReleaseReaderLock();
            }
        }
        #endregion

        /// <summary>
        /// Holds all dispatcher sets of one file plus the file's edit (check-out) resource. The
        /// entry stays in owner.fileDispatchers while it has sets or the resource is acquired, and
        /// ConsiderRemoval drops it once both are gone. Every member locks owner.fileDispatchers,
        /// the same monitor the owner uses, so there is one lock order.
        /// </summary>
        class FileDispatcherSetSet {
            Database owner;
            DbFileId fileId;
            ArrayList dispatcherSets = new ArrayList();
            /// <summary>
            /// The file's check-out resource, created with the argument 1; CheckOutFile acquires
            /// it.
            /// </summary>
            RemoteResource editResource = new RemoteResource(1);

            internal FileDispatcherSetSet(Database owner, DbFileId fileId) {
                this.owner = owner;
                this.fileId = fileId;

                // Releasing the resource can make the entry removable, so every change of its
                // acquired state triggers a removal check.
                editResource.AcquiredChanged += new EventHandler(editResource_AcquiredChanged);
            }

            /// <summary>
            /// Read under the shared lock so the count is consistent with concurrent adds and
            /// removes.
            /// </summary>
            internal int Count {
                get {
                    int count;

                    lock(owner.fileDispatchers)
                        count = dispatcherSets.Count;

                    return count;
                }
            }

            /// <summary>
            /// Returns the first set; GetDispatcherSet calls it only after finding Count greater
            /// than zero.
            /// </summary>
            internal FileDispatcherSet AnyFileDispatcher {
                get { return (FileDispatcherSet)dispatcherSets[0]; }
            }

            /// <summary>
            /// Removes this entry from the owner's map only when no set remains and the edit
            /// resource is free. It runs after each removal of a set and on each change of the
            /// resource's acquired state.
            /// </summary>
            private void ConsiderRemoval() {
                lock(owner.fileDispatchers) {
                    if(dispatcherSets.Count == 0 && !editResource.IsAcquired)
                        owner.fileDispatchers.Remove(fileId);
                }
            }

            internal void Add(FileDispatcherSet dispatcherSet) {
                lock(owner.fileDispatchers) {
                    dispatcherSets.Add(dispatcherSet);
                }
            }

            internal void Remove(FileDispatcherSet dispatcherSet) {
                lock(owner.fileDispatchers) {
                    dispatcherSets.Remove(dispatcherSet);
                    ConsiderRemoval();
                }
            }

            internal RemoteResource EditResource {
                get { return editResource; }
            }

            /// <summary>
            /// Copies the list under the lock and invokes the handlers outside it, so a handler can
            /// add or remove subscriptions without deadlocking or changing the list being walked.
            /// </summary>
            internal void NotifyModified() {
                FileDispatcherSet[] sets;
                lock(owner.fileDispatchers)
                    sets = (FileDispatcherSet[])dispatcherSets.ToArray(typeof(FileDispatcherSet));

                for(int i=0; i<sets.Length; i++)
                    sets[i].NotifyModified();
            }

            internal void NotifySignatureAdded() {
                FileDispatcherSet[] sets;
                lock(owner.fileDispatchers)
                    sets = (FileDispatcherSet[])dispatcherSets.ToArray(typeof(FileDispatcherSet));

                for(int i=0; i<sets.Length; i++)
                    sets[i].NotifySignatureAdded();
            }

            private void editResource_AcquiredChanged(object source, EventArgs e) {
                ConsiderRemoval();
            }
        }

        /// <summary>
        /// Holds the Modified and SignatureAdded handlers for one file. The set enrols itself in
        /// the file's FileDispatcherSetSet while any handler is registered and removes itself when
        /// both dispatchers are empty, so a file with no subscribers and no check-out leaves no
        /// entry behind.
        /// </summary>
        class FileDispatcherSet {
            Database owner;
            DbFileId fileId;
            DbFileEventDispatcher modifiedDispatcher = new DbFileEventDispatcher();
            DbFileEventDispatcher signatureAddedDispatcher = new DbFileEventDispatcher();
            /// <summary>
            /// Starts as true because GetDispatcherSet adds each new set to its set-set right after
            /// creating it.
            /// </summary>
            bool isAdded = true;

            internal FileDispatcherSet(Database owner, DbFileId  fileId) {
                this.owner = owner;
                this.fileId = fileId;

                modifiedDispatcher.HandlersChangedSynchronized += new EventHandler(Dispatcher_HandlersChanged);
                signatureAddedDispatcher.HandlersChangedSynchronized += new EventHandler(Dispatcher_HandlersChanged);
            }

            /// <summary>
            /// Acts only when emptiness changes. Removing the last Modified handler while no
            /// SignatureAdded handler exists removes the set; adding a handler later adds it again.
            /// </summary>
            void CheckEmpty() {
                lock(owner.fileDispatchers) {
                    bool empty = modifiedDispatcher.IsEmpty && signatureAddedDispatcher.IsEmpty;
                    bool shouldAdd = !empty;

                    if(shouldAdd != isAdded) {
                        // GetDispatcherSetSet creates a fresh set-set if the old one was already
                        // removed.
                        FileDispatcherSetSet setSet = owner.GetDispatcherSetSet(fileId);
                        if(shouldAdd)
                            setSet.Add(this);
                        else
                            setSet.Remove(this);

                        isAdded = shouldAdd;
                    }
                }
            }

            void Dispatcher_HandlersChanged(object source, EventArgs e) {
                CheckEmpty();
            }

            internal DbFileEventHandlerCollection Modified {
                get { return modifiedDispatcher.Collection; }
            }

            internal DbFileEventHandlerCollection SignatureAdded {
                get { return signatureAddedDispatcher.Collection; }
            }

            internal void NotifyModified() {
                // Handlers receive the database as sender and the file id in the event arguments.
                modifiedDispatcher.Invoke(owner,new DbFileEventArgs(fileId));
            }

            internal void NotifySignatureAdded() {
                signatureAddedDispatcher.Invoke(owner,new DbFileEventArgs(fileId));
            }
        }

        #region Event sink
        /// <summary>
        /// Maps DbFileId to FileDispatcherSetSet. The table is also the lock object for all
        /// dispatcher bookkeeping.
        /// </summary>
        Hashtable fileDispatchers = new Hashtable();

        /// <summary>
        /// Raised when projects are created, renamed, moved or deleted.
        /// </summary>
        EventDispatcher projectsChanged = new EventDispatcher();

        public EventHandlerCollection ProjectsChanged {
            get { return projectsChanged.Collection; }
        }

        /// <summary>
        /// Raised when a new value identification invalidates the cached searchable collection.
        /// </summary>
        EventDispatcher searchableCollectionChanged = new EventDispatcher();
        public EventHandlerCollection SearchableCollectionChanged {
            get { return searchableCollectionChanged.Collection; }
        }
        
        /// <summary>
        /// Get-or-create under the lock; ConsiderRemoval may remove the created entry again later.
        /// </summary>
        FileDispatcherSetSet GetDispatcherSetSet(DbFileId fileId) {
            lock(fileDispatchers) {
				FileDispatcherSetSet setSet = fileDispatchers[fileId] as FileDispatcherSetSet ;
                if(setSet == null) {
                    setSet = new FileDispatcherSetSet(this,fileId);
                    fileDispatchers.Add(fileId,setSet);
                }

                return setSet;
            }
        }

        /// <summary>
        /// Reuses the first existing set, so the subscribers of one file share one set. A new set
        /// is created and added only when none exists.
        /// </summary>
        FileDispatcherSet GetDispatcherSet(DbFileId fileId) {
            lock(fileDispatchers) {
                FileDispatcherSetSet setSet = GetDispatcherSetSet(fileId);

                FileDispatcherSet set;

                if(setSet.Count > 0)
                    set = setSet.AnyFileDispatcher;
                else {
                    set = new FileDispatcherSet(this,fileId);
                    setSet.Add(set);
                }

                return set;
            }
        }
            
        /// <summary>
        /// Returns the collection to which a client adds Modified handlers. The first handler keeps
        /// the set registered, and removing the last one unregisters it.
        /// </summary>
        public DbFileEventHandlerCollection GetFileModifiedCollection(DbFileId dbFileId) {
            lock(fileDispatchers) {
                FileDispatcherSet set = GetDispatcherSet(dbFileId);
                    
                return set.Modified;
            }
        }

        /// <summary>
        /// Requires Write permission, then acquires the file's edit resource and returns the
        /// acquired handle. While the resource is acquired the set-set is kept, even without
        /// subscribers.
        /// </summary>
        public AcquiredRemoteResource CheckOutFile(DbFileId fileId) {
            readerWriterLock.AcquireReaderLock(LockTimeout);
            try
            {
                this.DemandPermission(fileId,ResultsDbRights.Write,"modify file");

                AcquiredRemoteResource resource = null;

                // Taken under the dispatcher lock, so the set-set cannot be removed between the
                // lookup and the acquire.
                lock(fileDispatchers) {
                    FileDispatcherSetSet setSet = GetDispatcherSetSet(fileId);
                    
                    resource = setSet.EditResource.Acquire();
                }
                return resource;
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Same as GetFileModifiedCollection, for SignatureAdded handlers.
        /// </summary>
        public DbFileEventHandlerCollection GetSignatureAddedCollection(DbFileId fileId) {
            lock(fileDispatchers) {
                FileDispatcherSet set = GetDispatcherSet(fileId);
                
                return set.SignatureAdded;
            }
        }

        /// <summary>
        /// Looks the set-set up without creating one, so a file nobody listens to costs nothing.
        /// Handlers run outside the fileDispatchers lock.
        /// </summary>
        internal void NotifyFileModified(DbFileId dbFileId) {
            FileDispatcherSetSet setSet;

            lock(fileDispatchers)
                setSet = fileDispatchers[dbFileId] as FileDispatcherSetSet;

            if(setSet != null)
                setSet.NotifyModified();
        }

        /// <summary>
        /// Same lookup as NotifyFileModified; AddSignature calls it.
        /// </summary>
        private void NotifySignatureAdded(DbFileId dbFileId) {
            FileDispatcherSetSet setSet;

            lock(fileDispatchers)
                setSet = fileDispatchers[dbFileId] as FileDispatcherSetSet;

            if(setSet != null)
                setSet.NotifySignatureAdded();
        }
        #endregion

        #region Security helper methods

        /// <summary>
        /// Checks the project's ACL for the token. Entries are checked in stored order, and the
        /// first one that covers the token and names the permission decides: Allow gives true, Deny
        /// gives false. If no entry decides and inheritance is on, the parent project is asked, and
        /// at the top the global rights manager for the database object; without inheritance the
        /// answer is false.
        /// </summary>
        bool HasPermission(AccessToken token, DbProjectId projectId, PermissionId permission)
        {
            AccessControlData data = GetAccessControlData(projectId);

            // If data is null, this projects does not exist anymore, or the current user does not have access to it.
            // Deny access.
            if(data == null)
                return false;

            ACE[] aces = data.acl.GetEntries();
            for(int i=0; i<aces.Length; i++) {
                // Example: entries [Deny group G: Write, Allow user U: Write] give false for U in
                // G asking Write, because the Deny comes first.
                if (!token.IsIncludedIn(aces[i].EntityId) || !aces[i].HasPermission(permission))
                    continue;

                if(aces[i].EntryType == EntryType.Allow)
                    return true;
                else if(aces[i].EntryType == EntryType.Deny)
                    return false;
            }

            if(data.acl.InheritFromParent) {
                // An empty parent id marks the top project; above it, the global rights for
                // DatabaseSettings.DbAcoId decide.
                if(data.parentProjectId != DbProjectId.Empty)
                    return HasPermission(token, data.parentProjectId, permission);
                else 
                    return RightsManagerProxy.Current.HasPermission(DatabaseSettings.DbAcoId,permission);
            }

            return false;
        }

        /// <summary>
        /// Same evaluation for a file; an inherited check continues at the file's project.
        /// </summary>
        bool HasPermission(AccessToken token, DbFileId fileId, PermissionId permission)
        {
            AccessControlData data = GetAccessControlData(fileId);

            // If data is null, this file does not exist anymore, or the current user does not have access to it.
            // Deny access.
            if(data == null)
                return false;

            ACE[] aces = data.acl.GetEntries();
            for(int i=0; i<aces.Length; i++) {
                if (!token.IsIncludedIn(aces[i].EntityId) || !aces[i].HasPermission(permission))
                    continue;

                if(aces[i].EntryType == EntryType.Allow) 
                    return true;
                else if(aces[i].EntryType == EntryType.Deny) 
                    return false;
            }

            if(data.acl.InheritFromParent) {
                if(data.parentProjectId != DbProjectId.Empty)
                    return HasPermission(token, data.parentProjectId, permission);
                else 
                    return RightsManagerProxy.Current.HasPermission(DatabaseSettings.DbAcoId,permission);
            }

            return false;
        }

        /// <summary>
        /// Check if the current principal has the supplied permission on the file with the specified id.
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="permission"></param>
        /// <returns></returns>
        public bool HasPermission(DbFileId fileId, PermissionId permission)
        {
            // If a read (or write) lock does not exist here, we could get into deadlock problems due to
            // GetAccessControlData trying to acquire it (this is critical when called from Dispatch).
            if(!readerWriterLock.IsWriterLockHeld)
                readerWriterLock.AcquireReaderLock(LockTimeout);

            try {
                // Without a session token the caller is treated as having no permission.
                SessionId currSessionId = SessionTracker.CurrentSession;
                AccessToken accessToken = UserManagerProxy.Current.GetAccessToken(currSessionId);

                if(accessToken != null)
                    return HasPermission(accessToken,fileId,permission);
                else 
                    return false;
            } finally {
                if(!readerWriterLock.IsWriterLockHeld)
                    readerWriterLock.ReleaseReaderLock();
            }
        }

        public bool HasPermission(DbProjectId projectId, PermissionId permission)
        {
            // If a read (or write) lock does not exist here, we could get into deadlock problems due to
            // GetAccessControlData trying to acquire it (this is critical when called from Dispatch).
            if(!readerWriterLock.IsWriterLockHeld)
                readerWriterLock.AcquireReaderLock(LockTimeout);

            try {
                SessionId currSessionId = SessionTracker.CurrentSession;
                AccessToken accessToken = UserManagerProxy.Current.GetAccessToken(currSessionId);

                if(accessToken != null)
                    return HasPermission(accessToken,projectId,permission);
                else 
                    return false;
            } finally {
                if(!readerWriterLock.IsWriterLockHeld)
                    readerWriterLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Exact id comparison with the user and with each listed group; no group membership is
        /// resolved here.
        /// </summary>
        static private bool IsUserOrGroupsInSet(UserId tokenUserId, UserId[] tokenGroupsIds, UserId userOrGroup)
        {
            if(userOrGroup == tokenUserId) return true;

            for (int i=0; i < tokenGroupsIds.Length; i++ ) {
                if(userOrGroup == tokenGroupsIds[i])
                    return true;
            }
			
            return false;
        }

        /// <summary>
        /// Like the token-based check, but for an explicit entity and group list. The public
        /// callers pass no groups, so only entries naming the entity itself match, and at the top
        /// the rights manager is asked about that entity.
        /// </summary>
        bool HasPermission(UserId entityId, UserId[] entityGroups, AccessControlData aclData, PermissionId permission)
        {
            // If an entry cannot be found, the caller has no access to it.
            if(aclData == null)
                return false;

            ACE[] aces = aclData.acl.GetEntries();
									
			for(int i=0; i < aces.Length ; i++ ) {
                if (!IsUserOrGroupsInSet( entityId, entityGroups, aces[i].EntityId ) )
                    continue;

				if ( aces[i].HasPermission(permission) ) {
					if ( aces[i].EntryType == EntryType.Allow ) 
						return true;
					else if ( aces[i].EntryType == EntryType.Deny ) 
						return false;
				}
			}

            // No matching "immediate" access control ace was found.
            if(aclData.acl.InheritFromParent) {
                if(aclData.parentProjectId != DbProjectId.Empty)
                    return HasPermission(entityId,entityGroups, GetAccessControlData(aclData.parentProjectId), permission);
                else 
                    return RightsManagerProxy.Current.HasPermission(entityId, DatabaseSettings.DbAcoId, permission);
            }
                        
            return false;
        }

        /// <summary>
        /// Check if the supplied entity (user/group) has the specified permission.
        /// </summary>
        /// <param name="entityId">The user or group to check.</param>
        /// <param name="fileId">The file to check permissions from.</param>
        /// <param name="permissionId">The permission to check.</param>
        /// <returns>True if the user or group has the specified permission, otherwise false.</returns>
        public bool HasPermission(UserId entityId, DbFileId fileId, PermissionId permissionId)
        {
            // Uses BeginDbRead, so it also works when this thread already holds a lock.
            using(DbReadWrite dbReadWrite = BeginDbRead() ) {
                UserId[]	noGroups = new UserId[0];

                // An empty group list: only the entity's own entries count.
                return HasPermission(entityId, noGroups, GetAccessControlData(fileId), permissionId);
            }
        }

        /// <summary>
        /// Check if the supplied entity (user/group) has the specified permission.
        /// </summary>
        /// <param name="entityId">The user or group to check.</param>
        /// <param name="projectId">The project to check permissions from.</param>
        /// <param name="permissionId">The permission to check.</param>
        /// <returns>True if the user or group has the specified permission, otherwise false.</returns>
        public bool HasPermission(UserId entityId, DbProjectId projectId, PermissionId permissionId)
        {
            using(DbReadWrite dbReadWrite = BeginDbRead() ) {
                UserId[]	noGroups = new UserId[0];

                return HasPermission(entityId, noGroups, GetAccessControlData(projectId), permissionId);
            }
        }
        
        /// <summary>
        /// Writes an Error entry in the security audit category, then throws
        /// UnauthorizedAccessException. The action completes the message, e.g. 'Caller does not
        /// have the correct permissions to change file.'
        /// </summary>
        void DemandPermission(DbFileId fileId, PermissionId permission, string action)
        {
            if(!HasPermission(fileId,permission)) {
                string message = string.Format("Caller does not have the correct permissions to {0}.",action);

                // Log a *security* audit trail entry telling about the attempted operation.
                AuditManager.Current.AddEntry(
                    AbsTime.Now,
                    StandardAuditCategoryIds.Security,
                    AuditEntryType.NotSpecified,
                    fileId.ToGuid(),
                    ObjectIdType.Document,
                    message,
                    null,
                    GaltaVan.LabAssistant.Security.AuditLevel.Error
                    );

                throw new UnauthorizedAccessException(message);
            }
        }
        
        /// <summary>
        /// Project counterpart; the audit entry is written the same way.
        /// </summary>
        void DemandPermission(DbProjectId projectId, PermissionId permission, string action)
        {
            if(!HasPermission(projectId,permission)) {
                string message = string.Format("Caller does not have the correct permissions to {0}.",action);

                // Log a *security* audit trail entry telling about the attempted operation.
                AuditManager.Current.AddEntry(
                    AbsTime.Now,
                    StandardAuditCategoryIds.Security,
                    AuditEntryType.NotSpecified,
                    projectId.ToGuid(),
                    ObjectIdType.Document,
                    message,
                    null,
                    GaltaVan.LabAssistant.Security.AuditLevel.Error
                    );

                throw new UnauthorizedAccessException(message);
            }
        }

        /// <summary>
        /// Rights needed to move or rename a file. With Move on the file, a rename within the same
        /// project needs nothing more. A move to another project needs Write on both projects, plus
        /// Delete and DeleteChildren on the source for each of those the caller holds on the
        /// destination. Without Move the caller needs Delete on the source and Write on the
        /// destination, even when both are the same project.
        /// </summary>
        void DemandMovePermission(DbFileId fileId, DbProjectId fromProject, DbProjectId toProject)
        {
            if(HasPermission(fileId,ResultsDbRights.Move)) {
                if(fromProject != toProject) {
                    DemandPermission(toProject,ResultsDbRights.Write,"move file");
                    // Example: a caller with Delete on the destination must also have Delete on
                    // the source; one without Delete on the destination is not asked for it on the
                    // source.
                    if(HasPermission(toProject,ResultsDbRights.Delete))
                        DemandPermission(fromProject,ResultsDbRights.Delete,"move file");
                    if(HasPermission(toProject,ResultsDbRights.DeleteChildren))
                        DemandPermission(fromProject,ResultsDbRights.DeleteChildren,"move file");
                    
                    DemandPermission(fromProject,ResultsDbRights.Write,"move file");
                }
            } else {
                DemandPermission(fromProject,ResultsDbRights.Delete,"move file");
                DemandPermission(toProject,ResultsDbRights.Write,"move file");
            }
        }

        /// <summary>
        /// Same rules for a project; RenameProject passes the current parent as both ends.
        /// </summary>
        void DemandMovePermission(DbProjectId  projectId, DbProjectId fromProject, DbProjectId toProject)
        {
            if(HasPermission(projectId,ResultsDbRights.Move)) {
                if(fromProject != toProject) {
                    DemandPermission(toProject,ResultsDbRights.Write,"move project");
                    if(HasPermission(toProject,ResultsDbRights.Delete))
                        DemandPermission(fromProject,ResultsDbRights.Delete,"move project");
                    if(HasPermission(toProject,ResultsDbRights.DeleteChildren))
                        DemandPermission(fromProject,ResultsDbRights.DeleteChildren,"move project");
                    
                    DemandPermission(fromProject,ResultsDbRights.Write,"move project");
                }
            } else {
                DemandPermission(fromProject,ResultsDbRights.Delete,"move project");
                DemandPermission(toProject,ResultsDbRights.Write,"move project");
            }
        }
        #endregion

        #region Reset child permissions
        /// <summary>
        /// Appends the project's id and then, depth-first, every descendant's id as further
        /// parameters of the open list.
        /// </summary>
        private void AppendProjectIds( DbProjectInfo projInfo, CommandBuilder cmdBuilder )
        {
            cmdBuilder.AppendParameter(projInfo.ProjectId.ToGuid());

            DbProjectInfo[] projects = projInfo.GetChildProjects();
            for ( int i = 0; i < projects.Length;i++ ) {
                AppendProjectIds(projects[i], cmdBuilder);
            }
        }

        /// <summary>
        /// Writes the serialized empty ACL to every file in the project's subtree and to every
        /// project whose parent is in that subtree, that is, all descendant projects but not the
        /// project itself.
        /// </summary>
        void ResetChildPermissionsCore(DbProjectId projectId)
        {
            DbProjectInfo proj = InternalGetProject(projectId);

            using ( IDbConnection sqlconn = dbConnector.OpenConnection() ) {
                using ( CommandBuilder cmdBuilder = new CommandBuilder(sqlconn) ) {
                    // Serialized once and used as the parameter of both updates.
                    byte[] emptyAclData = CreateAclData(AccessControlList.Empty);

                    cmdBuilder.Append("UPDATE ResultsFileInformation SET ResultsFileInformation.ACL=");
                    cmdBuilder.AppendParameter(emptyAclData);
                    cmdBuilder.Append(" WHERE ProjectId IN (");
                    
                    cmdBuilder.BeginParameterList();
                    AppendProjectIds(proj,cmdBuilder);
                    cmdBuilder.EndParameterList();
                    
                    cmdBuilder.Append(")");

                    cmdBuilder.ExecuteNonQuery();

                    cmdBuilder.Append("UPDATE Projects SET Projects.ACL=");
                    cmdBuilder.AppendParameter(emptyAclData);
                    cmdBuilder.Append(" WHERE ParentId IN (");
                    
                    cmdBuilder.BeginParameterList();
                    AppendProjectIds(proj,cmdBuilder);
                    cmdBuilder.EndParameterList();
                    
                    cmdBuilder.Append(")");

                    cmdBuilder.ExecuteNonQuery();
                }
            }            
        }

        /// <summary>
        /// Resets all permissions for child projects and files 
        /// This method should only be called by secondary admin users, who do not have
        /// ChangePermissions privilege on every single child project and file.
        /// </summary>
        /// <param name="projectId"></param>
        public void ResetChildPermissions(DbProjectId projectId)
        {
            // Needs only ChangePermissions on the top project; the ACLs of the children are not
            // consulted.
            try {
                using ( DbReadWrite dbReadWrite = BeginDbWrite() ) 
                {
                    DemandPermission(projectId,GenericRights.ChangePermissions,"change permissions");

                    ResetChildPermissionsCore(projectId);
                }
            } catch(ProjectNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }
        #endregion

        #region AccessControlList serialization
        /// <summary>
        /// Reads the layout written by CreateAclData. A blob whose first int is not AclMagic gives
        /// null. A blob that ends early or fails in any other way gives AccessControlList.Empty,
        /// because every exception inside is swallowed.
        /// </summary>
        static private AccessControlList CreateAccessControlList(byte[] aclData)
        {
            if(aclData == null)
                throw new ArgumentNullException("aclData");

            try {
                using(System.IO.BinaryReader reader = new System.IO.BinaryReader(new System.IO.MemoryStream(aclData))) {
                    int magic = reader.ReadInt32();
                    if(magic != AclMagic)
                        return null;

                    // Format version; it is read past without being checked.
                    reader.ReadInt32();

                    bool inheritFromParent = reader.ReadBoolean();

                    // The counts size the arrays before any entry is read; a count larger than the
                    // remaining data ends in an exception, which is caught below.
                    int aceCount = reader.ReadInt32();
                    ACE[] aces = new ACE[aceCount];
                    for(int i=0; i<aces.Length; i++) {
                        EntryType entryType = (EntryType)reader.ReadByte();
                        // Entity ids, permission ids and role ids are each 16 raw bytes.
                        UserId entityId = new UserId( reader.ReadBytes(16));
                        int permissionCount = reader.ReadInt32();
                        PermissionId[] permissions = new PermissionId[permissionCount];
                        for ( int j = 0; j < permissions.Length; j++ ) {
                            permissions[j] = new PermissionId(reader.ReadBytes(16));
                        }
                        aces[i] = new ACE(entryType,entityId,permissions);
                    }

                    int roleCount = reader.ReadInt32();
                    RoleEntry[] roleEntries = new RoleEntry[roleCount];
                    for(int i=0; i<roleEntries.Length; i++) {
                        UserId entityId = new UserId(reader.ReadBytes(16));
                        Guid roleId = new Guid(reader.ReadBytes(16));
                        roleEntries[i] = new RoleEntry(entityId,roleId);
                    }
                    return new AccessControlList(aces,roleEntries,inheritFromParent);
                }
            } catch ( Exception ) {}

            return AccessControlList.Empty;
        }

        /// <summary>
        /// Layout: int magic, int version, bool inheritance flag, int ACE count; then for each ACE
        /// a type byte, the 16-byte entity id, an int count and 16 bytes per permission; then an
        /// int role count and two 16-byte ids per role. One ACE with two permissions and no roles
        /// gives 4+4+1+4+(1+16+4+32)+4 = 70 bytes.
        /// </summary>
        static internal byte[] CreateAclData(AccessControlList acl)
        {
            // 512 bytes is only the starting capacity; the stream grows as needed.
            System.IO.MemoryStream stream = new System.IO.MemoryStream(512);

            using(System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream)) {
                writer.Write(AclMagic);
                writer.Write(AclDataVersion);

                writer.Write(acl.InheritFromParent);

                ACE[] aces = acl.GetEntries();
                writer.Write(aces.Length);
                foreach ( ACE ace in aces ) {
                    writer.Write((byte)ace.EntryType);
                    writer.Write(ace.EntityId.ToByteArray());
                    PermissionId[] perms = ace.GetPermissions();
                    writer.Write(perms.Length);
                    for (int i = 0; i < perms.Length ; i++ ) {
                        writer.Write(perms[i].ToByteArray());
                    }
                }
                RoleEntry[] roles = acl.GetRoleEntries();
                writer.Write(roles.Length);
                foreach ( RoleEntry role in roles ) {
                    writer.Write(role.EntityId.ToByteArray());
                    writer.Write(role.RoleId.ToByteArray());
                }
            }

            // ToArray still works after the writer has closed the MemoryStream.
            return stream.ToArray();
        }
        #endregion

        #region GetAccessControlList
        /// <summary>
        /// An ACL together with the parent that inheritance continues at: the file's project for a
        /// file, the parent project for a project.
        /// </summary>
        class AccessControlData 
        {
            internal AccessControlList acl;
            internal DbProjectId parentProjectId;

            internal AccessControlData(AccessControlList acl, DbProjectId parentProjectId) {
                this.acl = acl;
                this.parentProjectId = parentProjectId;
            }
        }

        /// <summary>
        /// Reads a file's ACL and project id; a NULL ACL column counts as the empty list. A missing
        /// row throws FileNotFoundException. Other errors go through UnexpectedException, which
        /// throws them wrapped, so null comes back only for fatal errors or a DatabaseException.
        /// </summary>
        AccessControlData GetAccessControlData(DbFileId fileId) 
        {
            try {
                using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                    using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                        cmdBuilder.Append("SELECT ACL, ProjectId FROM ResultsFileInformation WHERE Id=");
                        cmdBuilder.AppendParameter(fileId.ToGuid());

                        using(IDataReader dataReader = cmdBuilder
                                  .ExecuteReader()) {
                            if(dataReader.Read() ) {
                                AccessControlList acl = AccessControlList.Empty;

                                byte[] aclData = dataReader.GetValue(0) as byte[];
                                if(aclData != null) {
                                    acl = CreateAccessControlList(aclData);
                                }

                                // For a file this is its project, where inherited permissions
                                // continue.
                                DbProjectId projectId = new DbProjectId(dataReader.GetGuid(1));
                                                        
                                return new AccessControlData(acl,projectId);
                            } else
                                throw new System.IO.FileNotFoundException("Cannot find find the file with the specified id.");
                        }
                    }
                }
            } catch(System.IO.FileNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                return null;
            }
        }

        /// <summary>
        /// Project counterpart; a missing row throws ProjectNotFoundException.
        /// </summary>
        AccessControlData GetAccessControlData(DbProjectId projectId)
        {
            try {
                using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                    using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                        cmdBuilder.Append("SELECT ACL, ParentId FROM Projects WHERE Id=");
                        cmdBuilder.AppendParameter(projectId.ToGuid());

                        using(IDataReader dataReader = cmdBuilder
                                  .ExecuteReader()) {
                            if(dataReader.Read() ) {
                                AccessControlList acl = AccessControlList.Empty;

                                byte[] aclData = dataReader.GetValue(0) as byte[];
                                if(aclData != null) {
                                    acl = CreateAccessControlList(aclData);
                                }

                                // For a project this is its parent; an empty id marks the top.
                                DbProjectId parentProjectId = new DbProjectId(dataReader.GetGuid(1));
                            
                                return new AccessControlData(acl,parentProjectId);
                            } else
                                throw new ProjectNotFoundException("Cannot find find the project with the specified id.");
                        }
                    }
                }
            } catch(ProjectNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                return null;
            }
        }

        public AccessControlList GetAccessControlList(DbFileId fileId)
        {
            try {
                using(DbReadWrite dbReadWrite = BeginDbRead() ) {
                    AccessControlData data = GetAccessControlData(fileId);

                    return data.acl;
                }
            } catch(System.IO.FileNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }

        /// <summary>
        /// Returns the ACLs that govern the file, nearest first: the file's own, then each ancestor
        /// project's, then the global hierarchy for the database object.
        /// </summary>
        public AccessControlList[] GetAccessControlListHierarchy(DbFileId fileId)
        {
            try {
                using(DbReadWrite dbReadWrite = BeginDbRead() ) {
                    ArrayList results = new ArrayList();

                    AccessControlData data = GetAccessControlData(fileId);
                    results.Add(data.acl);
                        
                    // Walks the parents until an empty parent id; each step reads the database
                    // again.
                    while(data.parentProjectId != DbProjectId.Empty) {
                        data = GetAccessControlData(data.parentProjectId);
                        results.Add(data.acl);
                    }

                    // The global hierarchy comes last, as the final source of inherited rights.
                    results.AddRange(RightsManagerProxy.Current.GetAccessControlListHierarchy(DatabaseSettings.DbAcoId));

                    return (AccessControlList[])results.ToArray(typeof(AccessControlList));
                }
            } catch(System.IO.FileNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }
        #endregion

        #region SetAccessControlList
        /// <summary>
        /// Stores the serialized ACL. An update of zero rows, as for an unknown file, becomes a
        /// DatabaseException.
        /// </summary>
        private void SetAccessControlListCore(Guid fileId, AccessControlList acl)
        {
            using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                    cmdBuilder.Append("UPDATE ResultsFileInformation SET ResultsFileInformation.ACL=");
                    cmdBuilder.AppendParameter(CreateAclData(acl));
                    cmdBuilder.Append(" WHERE Id=");
                    cmdBuilder.AppendParameter(fileId);

                    if(cmdBuilder.ExecuteNonQuery() != 1)
                        throw new DatabaseException("Failed to update AccessControlList.");
                }
            }
        }

        /// <summary>
        /// Requires ChangePermissions on the file and runs under the writer lock.
        /// </summary>
        public void SetAccessControlList(DbFileId fileId, AccessControlList acl)
        {
            if(acl == null)
                throw new ArgumentNullException("acl");

            try {
                using(DbReadWrite dbReadWrite = BeginDbWrite() ) {
                    DemandPermission(fileId,GenericRights.ChangePermissions,"change permissions");

                    SetAccessControlListCore(fileId.ToGuid(),acl);
                }

            } catch(System.IO.FileNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }

        public AccessControlList GetAccessControlList(DbProjectId projectId)
        {
            try {
                using(DbReadWrite dbReadWrite = BeginDbRead() ) {
                    // Loads the project cache if needed before the ACL is read from the database.
                    UpdateCachedProjects();

                    AccessControlData data = GetAccessControlData(projectId);
                    return data.acl;
                }
            } catch(ProjectNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }

        public AccessControlList[] GetAccessControlListHierarchy(DbProjectId projectId)
        {
            try {
                using(DbReadWrite dbReadWrite = BeginDbRead() ) {
                    ArrayList results = new ArrayList();

                    AccessControlData data = GetAccessControlData(projectId);
                    results.Add(data.acl);
                        
                    while(data.parentProjectId != DbProjectId.Empty) {
                        data = GetAccessControlData(data.parentProjectId);
                        results.Add(data.acl);
                    }

                    results.AddRange(RightsManagerProxy.Current.GetAccessControlListHierarchy(DatabaseSettings.DbAcoId));

                    return (AccessControlList[])results.ToArray(typeof(AccessControlList));
                }
            } catch(ProjectNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }

        /// <summary>
        /// Replaces a project's stored ACL after confirming the id in the project cache.
        /// </summary>
        private void SetAccessControlListCore(DbProjectId projectId, AccessControlList acl)
        {
            // First check if the project exist (to make sure we throw exception)
            InternalGetProject(projectId);

            using(IDbConnection sqlconn = dbConnector.OpenConnection()) {
                using(CommandBuilder cmdBuilder = new CommandBuilder(sqlconn)) {
                    cmdBuilder.Append("UPDATE Projects SET Projects.ACL=");
                    cmdBuilder.AppendParameter(CreateAclData(acl));
                    cmdBuilder.Append(" WHERE Id=");
                    cmdBuilder.AppendParameter(projectId.ToGuid());

                    if(cmdBuilder.ExecuteNonQuery() != 1)
                        throw new DatabaseException("Failed to update AccessControlList.");
                }
            }
        }

        /// <summary>
        /// Requires ChangePermissions on the project itself and runs under the writer lock.
        /// </summary>
        public void SetAccessControlList(DbProjectId projectId, AccessControlList acl)
        {
            if(acl == null)
                throw new ArgumentNullException("acl");

            try {
                using(DbReadWrite dbReadWrite = BeginDbWrite() ) {
                    DemandPermission(projectId,GenericRights.ChangePermissions,"change project permissions");

                    SetAccessControlListCore(projectId,acl);
                }
            } catch(ProjectNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }

        #endregion

        #region Searchable collection & field handling contants and methods
        /// <summary>
        /// Turns the cached value tree below rootRecord into searchable items in dest. A group
        /// yields no item of its own: its children are flattened into the same list with a dotted
        /// path prefix. A collection becomes one nested SearchableCollection whose children have
        /// paths relative to it. Example: group 'Sample' holding float 'Mass' and collection
        /// 'Peaks' with float 'Height' gives 'Sample.Mass' and a collection 'Sample.Peaks' whose
        /// child path is 'Height'.
        /// </summary>
        private void GetSearchableCollection(SearchableRecord rootRecord, string basePath, string baseLocalizedPath, String language, ArrayList dest)
        {
            foreach ( SearchableRecord valueIdentification in rootRecord.children ) {
                SearchableItem item = null;

                // Falls back to the key when the current language has no localized name.
                string localized = (string)cachedLocalizedNames[valueIdentification.id];
                if(localized == null)
                    localized = valueIdentification.key;

                string path = valueIdentification.key;
                string localizedPath = localized;
                // A top-level key keeps its plain path; deeper keys get the dotted prefix.
                if(basePath.Length > 0) {
                    path = basePath + "." + valueIdentification.key;
                }
                if(baseLocalizedPath.Length > 0)
                    localizedPath = baseLocalizedPath + "." + localized;

                switch ( valueIdentification.valueType ) 
                {
                    case DbValueType.Collection: {
                        ArrayList groupChildren = new ArrayList();
                        // Empty bases: paths inside a collection start afresh.
                        GetSearchableCollection(valueIdentification,"", "", language, groupChildren);

                        item = new SearchableCollection(valueIdentification.id, path,localizedPath, (SearchableItem[])groupChildren.ToArray(typeof(SearchableItem)));
                        break;
                    }
                    case DbValueType.Group: {    
                        // The group's children go into the same dest list, with the group's paths
                        // as prefixes.
                        GetSearchableCollection(valueIdentification,path,localizedPath, language, dest);
                        break;
                    }
                    case DbValueType.Float: {   
                        // Records loaded from the database get this FloatValueInfo from the joined
                        // FloatInfos row.
                        FloatValueInfo floatInfo = (FloatValueInfo)valueIdentification.valueInfo;
                                                             
                        item = new SearchableFloatField(valueIdentification.id, path,localizedPath, floatInfo.Unit, floatInfo.DefaultPrefix);
                        break;
                    }
                    case DbValueType.String: {  
                        item = new SearchableStringField(valueIdentification.id, path,localizedPath);
                        break;
                    }
                    case DbValueType.Time: {
                        item = new SearchableTimeField(valueIdentification.id, path,localizedPath);
                        break;
                    }
                    case DbValueType.Bool: {
                        item = new SearchableBoolField(valueIdentification.id, path,localizedPath);
                        break;
                    }
                    // Any other value type stops the building of the whole collection.
                    default: throw new DatabaseException(@"No support implemented for ValueInfo of field type " + valueIdentification.valueType, null);
                }
                if ( item != null )
                    dest.Add(item);
            }
        }

        /// <summary>
        /// Reloads the id-to-name map only when it is missing or was loaded for another language.
        /// The language field is shared with the searchable collection cache.
        /// </summary>
        void UpdateCachedLocalizedNames(CultureInfo language)
        {
            // Locks this, the same monitor that UpdateSearchableCollection, UpdateCachedProjects
            // and DeleteProject use.
            lock(this) {
                if(cachedLocalizedNames != null && Object.Equals(cachedCollectionLanguage,language))
                    return;

                cachedLocalizedNames = new IntHashtable();
                cachedCollectionLanguage = language;

                using(IDbConnection connection = dbConnector.OpenConnection() )
                using(IDbCommand command = connection.CreateCommand()) {
                    command.CommandText = "select ValueIdentification, LocalizedName FROM ValueDescription WHERE Language=@Language";
                    AddParameter(command, "@Language", DbType.String, language.Name);
                                    
                    using ( IDataReader  reader = command.ExecuteReader() ) {
                        while ( reader.Read() ) {
                            int id = reader.GetInt32(0);
                            string name = reader.GetString(1);

                            cachedLocalizedNames[id] = name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the whole value tree in one pass over the ValueIdentification rows, in whatever
        /// order the database returns them. A parent not seen yet is created as a placeholder
        /// holding its first child and is filled in later by Init. Example: child 5 (parent 3) read
        /// before group 3 creates placeholder 3 holding 5; reading group 3 fills the placeholder,
        /// keeps child 5, and links it under a placeholder for its own parent -1.
        /// </summary>
        void InitializeCachedRecords()
        {
            cachedRecords = new IntHashtable();

            maxValueId = -1;

            using(IDbConnection connection = dbConnector.OpenConnection() )
            using(IDbCommand command = connection.CreateCommand()) {
                // The left join supplies Unit and Defaultprefix only for float values;
                // SearchableRecord reads those columns only for Float rows.
                command.CommandText = "SELECT ValueType, ValueIdentification.ValueIdentification, ValueKey, Unit, Defaultprefix, ParentValueIdentification FROM ValueIdentification LEFT OUTER JOIN dbo.FloatInfos ON ValueIdentification.ValueIdentification = dbo.FloatInfos.ValueIdentification";

                using ( IDataReader reader = command.ExecuteReader() ) {
                    while ( reader.Read() ) 
                    {
                        SearchableRecord newRecord = new SearchableRecord(reader);
                        // Tracks the highest id seen, so GetNextValueId continues above it.
                        maxValueId = System.Math.Max(newRecord.id,maxValueId);

                        if(newRecord.valueType == DbValueType.Group ||
                            newRecord.valueType == DbValueType.Collection) {
                            
                            // A group or collection may already exist as a placeholder that was
                            // created earlier when a child referenced it. In that case the
                            // placeholder is filled in, so the children it already holds are kept,
                            // and it is the record that goes on to its parent.
                            SearchableRecord oldRecord = (SearchableRecord)cachedRecords[newRecord.id];
                            if(oldRecord != null) {
                                oldRecord.Init(newRecord);
                                newRecord = oldRecord;
                            } else {
                                cachedRecords[newRecord.id] = newRecord;
                            }
                        } else 
                            cachedRecords[newRecord.id] = newRecord;

                        // A new placeholder already contains newRecord, so AddChild is only needed
                        // for a parent that already existed.
                        SearchableRecord parentRecord = (SearchableRecord)cachedRecords[newRecord.parentId];
                        if(parentRecord == null) {
                            parentRecord = new SearchableRecord(newRecord.parentId,newRecord);
                            cachedRecords[newRecord.parentId] = parentRecord;
                        } else if (parentRecord != newRecord) {
                            parentRecord.AddChild(newRecord);
                        }
                    }
                }

                // The root is the record for id -1, the parent id of the top-level rows.
                cachedRecordsRoot = (SearchableRecord)cachedRecords[-1];
            }
        }

        /// <summary>
        /// MAX over an empty ValuePaths table returns DBNull, and the cast to int then throws.
        /// </summary>
        void InitializeValuePaths()
        {
            using(IDbConnection connection = dbConnector.OpenConnection() )
            using(IDbCommand command = connection.CreateCommand()) {
                command.CommandText = "SELECT MAX(ValuePath) FROM ValuePaths";

                maxValuePath = (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// One node of the cached value tree; only groups and collections get a children array.
        /// parentCollectionId is the id of the nearest enclosing collection, or -1 when there is
        /// none; the search SQL uses it to choose which ValuePath_ column a value joins on.
        /// </summary>
        private class SearchableRecord 
        {
            internal string key;
            internal DbValueType valueType;
            internal int id;
            internal int parentId;
            internal ValueInfo valueInfo;
            internal SearchableRecord[] children;
            internal int parentCollectionId=-1;

            /// <summary>
            /// Reads a row of the InitializeCachedRecords query by ordinal: type, id, key, unit,
            /// prefix, parent id.
            /// </summary>
            internal SearchableRecord(IDataRecord record) 
            {
                this.valueType = (DbValueType)record.GetInt32(0);
                this.id = record.GetInt32(1);
                this.key = record.GetString(2);

                if(this.valueType == DbValueType.Float) {
                    this.valueInfo = new FloatValueInfo(record.GetString(3),Prefix.FromObsoleteInteger(record.GetInt32(4)));
                }
           
                this.parentId = record.GetInt32(5);

                // Only groups and collections can hold children.
                if(valueType == DbValueType.Group || valueType == DbValueType.Collection) 
                    children = new SearchableRecord[0];

            }
            
            /// <summary>
            /// Placeholder for a parent known so far only through a child; type and key stay unset
            /// until Init copies them in.
            /// </summary>
            internal SearchableRecord(int id, SearchableRecord child)
            {
                this.id = id;
                children = new SearchableRecord[] {child};
                child.parentId = id;
                if(valueType == DbValueType.Collection)
                    child.parentCollectionId = id;
            }

            internal SearchableRecord(int id)
            {
                this.id = id;
                valueType = DbValueType.Group;
                children = new SearchableRecord[0];
            }
                        
            /// <summary>
            /// Record for a newly created value identification; its parent links are set when
            /// AddChild is called on the parent.
            /// </summary>
            internal SearchableRecord(int valueId, string key, DbValueType valueType, ValueInfo valueInfo) {
                this.id = valueId;
                this.key = key;
                this.valueType = valueType;
                this.valueInfo = valueInfo;

                if(valueType == DbValueType.Group || valueType == DbValueType.Collection) 
                    children = new SearchableRecord[0];
            }

            /// <summary>
            /// Fills a placeholder from the real row and keeps the children collected so far.
            /// </summary>
            internal void Init(SearchableRecord record)
            {
                this.valueType = record.valueType;
                this.key = record.key;
                this.parentId = record.parentId;
                this.parentCollectionId = record.parentCollectionId;

                // A group passes its collection id on to the children it already holds, because
                // they belong to the same enclosing collection; a collection passes its own id.
                if(valueType == DbValueType.Group || valueType == DbValueType.Collection) {
                    for(int i=0; i<children.Length; i++)
                        children[i].SetParentCollectionId(valueType == DbValueType.Collection ? id : parentCollectionId);
                    
                }
            }

            void SetParentCollectionId(int collectionId)
            {
                // A group read before its parent may already hold children of the same collection.
                this.parentCollectionId = collectionId;
                // Recursion passes through groups only, so the children of a nested collection
                // keep that collection's id.
                if(valueType == DbValueType.Group) {
                    for(int i=0; i<children.Length; i++)
                        children[i].SetParentCollectionId(collectionId);
                }
            }

            /// <summary>
            /// Appends the child and sets its links: under a collection the child's collection is
            /// this collection, under a group it inherits the group's collection. Example:
            /// collection 7 &gt; group 9 &gt; float 12 gives float 12 the parentCollectionId 7.
            /// </summary>
            internal void AddChild(SearchableRecord child)
            {
                this.children = ArrayUtilities.Add(children,child);
                child.parentId = id;
                if(valueType == DbValueType.Collection) {
                    child.SetParentCollectionId(id);
                }
                else {
                    child.SetParentCollectionId(parentCollectionId);
                }
            }
        } 

        /// <summary>
        /// Rebuilds only when nothing is cached or the cached collection was built for another
        /// CultureInfo instance; the localized names are brought to the same language first.
        /// </summary>
        private void UpdateSearchableCollection(CultureInfo language)
        {
            lock(this) {
                if(cachedSearchableCollection != null && cachedCollectionLanguage == language )
                    return;

                UpdateCachedLocalizedNames(language);

                ArrayList dest = new ArrayList();

                GetSearchableCollection(cachedRecordsRoot,"","",language.Name,dest);
            
                // The root collection gets id -1 and empty paths.
                cachedSearchableCollection = new SearchableCollection(-1, "","",(SearchableItem[])dest.ToArray(typeof(SearchableItem)));
            }
        }

        /// <summary>
        /// Raises the event only when a cached collection existed, so repeated clears notify once.
        /// </summary>
        private void ClearCachedSearchableCollection()
        {
            if(cachedSearchableCollection != null) {
                cachedSearchableCollection = null;

                searchableCollectionChanged.Invoke(this,EventArgs.Empty);
            }
        }

        /// <summary>
        /// Builds the searchable collection for the specified language.
        /// </summary>
        /// <param name="language"></param>
        /// <returns></returns>
        public SearchableCollection GetSearchableCollection(CultureInfo language)
        {
            System.GC.WaitForPendingFinalizers();

            readerWriterLock.AcquireReaderLock(LockTimeout);

            try {
                UpdateSearchableCollection(language);

                // Returns the shared cached instance, not a copy.
                return cachedSearchableCollection;
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }
        #endregion

        #region CreateProject,GetChildProject
        /// <summary>
        /// Maps a public file id to the internal integer id on the caller's connection and
        /// transaction; -1 when the id is absent.
        /// </summary>
        internal int GetResultsFileIdentification(IDbConnection conn, IDbTransaction tran, Guid id)
        {
            using ( CommandBuilder sqlBuilder = new CommandBuilder(conn,tran) ) {
                sqlBuilder.Append("SELECT ResultsFileIdentification FROM ResultsFileInformation WHERE Id = ");
                sqlBuilder.AppendParameter(id);

                using ( IDataReader dataReader = sqlBuilder.ExecuteReader() ) {
                    if ( !dataReader.Read() )
                        return -1;

                    return dataReader.GetInt32(0);
                }
            }
        }
        #endregion

        #region Project handling methods
        /// <summary>
        /// Loads the whole project table once into a DbProjectBuilder; later calls return at once
        /// until cachedProjectRoot is set back to null. Locking this serializes concurrent loaders.
        /// </summary>
        void UpdateCachedProjects()
        {
            lock(this) {
                if(cachedProjectRoot != null)
                    return;

                DbProjectBuilder builder = new DbProjectBuilder();


                using( IDbConnection connection = dbConnector.OpenConnection() )
                using( IDbCommand command = connection.CreateCommand() ) {

                    command.CommandText = "SELECT ProjectIdentification, Id, ParentId, Name FROM Projects";

                    // ReaderWriterLock allows this nested acquire: a thread holding the reader
                    // lock adds to its count, and one holding the writer lock is granted it as
                    // well.
                    readerWriterLock.AcquireReaderLock(LockTimeout);

                    try {
                        using(IDataReader dataReader = command.ExecuteReader(CommandBehavior.SingleResult)) {
                            while ( dataReader.Read() ) {
                                int projIntId = dataReader.GetInt32(0);
                                DbProjectId id = new DbProjectId(dataReader.GetGuid(1));
                                DbProjectId parentId = new DbProjectId(dataReader.GetGuid(2));
                                string name = dataReader.GetString(3);

                                builder.AddProject(id, name, projIntId, parentId);
                            }
                        }
                    } finally {
                        readerWriterLock.ReleaseReaderLock();
                    }
                }

                // Both cache fields are set together at the end, under the lock.
                cachedProjectRoot = builder.GetRootProject();
                cachedProjects = builder.GetProjectDictionary();
            }
        }
        
        /// <summary>
        /// Copies the cached tree into a DbProject tree for the caller. Children are listed only
        /// below a project the token may read, so a listed child that the caller cannot read
        /// appears without its own children.
        /// </summary>
        private void AddProjectChildren(AccessToken token, DbProjectInfo project, DbProject newProject)
        {
            if(HasPermission(token, project.ProjectId, ResultsDbRights.Read)) {

                DbProjectInfo[]	children = project.GetChildProjects();

                for ( int i = 0; i < children.Length; i++ ) {
                    DbProject newChildProject = new DbProject(children[i].ProjectId,children[i].Name,newProject);
                    AddProjectChildren(token, children[i], newChildProject);
                }
            }
        }

        /// <summary>
        /// Returns a tree built for each call, filtered by the current session's read rights.
        /// </summary>
        public DbProject GetProjectRoot()	
        {
            readerWriterLock.AcquireReaderLock(LockTimeout);
            try {
                UpdateCachedProjects();

                SessionId currSessionId = SessionTracker.CurrentSession;
                AccessToken accessToken = UserManagerProxy.Current.GetAccessToken(currSessionId);

                // If no session exist (internal database calls etc.), just assume that the caller
                // has access to all projects.
                if(accessToken == null)
                    return new DbProject(DbProjectId.Root,"");

                // Built fresh for each call from the shared cache.
                DbProject root = new DbProject(cachedProjectRoot.ProjectId,cachedProjectRoot.Name);
                AddProjectChildren(accessToken, cachedProjectRoot, root);

                return root;
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }

        public string GetProjectPath(DbProjectId projectId)
        {
            readerWriterLock.AcquireReaderLock(LockTimeout);
            try {
                UpdateCachedProjects();

                DbProjectInfo proj = (DbProjectInfo)cachedProjects[projectId];
                if(proj == null)
                    throw new ProjectNotFoundException();

                return proj.Path;
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Creates every missing level of projectPath, parents first by recursion on the parent
        /// part. Reusing an existing level needs Read on its parent; creating a new one needs
        /// CreateProject on its parent. projectCreated becomes true if any level was inserted.
        /// </summary>
        private DbProjectInfo InternalCreateProject(string projectPath, ref bool projectCreated)
        {
            // First find the parent container...
            string parentPath = StringUtilities.GetPathParent(projectPath,'/');
                
            DbProjectInfo parent;
            // An empty parent part means the level lies directly under the cached root.
            if ( parentPath.Length > 0 )
                parent = InternalCreateProject(parentPath, ref projectCreated);
            else
                parent = cachedProjectRoot;

            string name = StringUtilities.GetLastPathPart(projectPath,'/');

            // Looks the name up among the parent's cached children.
            DbProjectInfo child = parent.GetProject(name);
            if ( child != null ) {
                // An existing level is only reused, but the caller must still be able to read its
                // parent.
                DemandPermission(parent.ProjectId, ResultsDbRights.Read, "create project");
                
                return child;
            }

            DemandPermission(parent.ProjectId,ResultsDbRights.CreateProject,"create project");

            using( IDbConnection sqlconn = dbConnector.OpenConnection() ) {
                DbProjectId id = DbProjectId.NewId();

                using( CommandBuilder sqlBuilder = new CommandBuilder(sqlconn)) {
                    sqlBuilder.Append("INSERT INTO Projects(Id, ParentId, Name, ACL ) VALUES(");

                    sqlBuilder.BeginParameterList();

                    sqlBuilder.AppendParameter(id.ToGuid());
                    sqlBuilder.AppendParameter(parent.ProjectId.ToGuid());
                    sqlBuilder.AppendParameter(name);
                    // A new project starts with the serialized empty ACL.
                    sqlBuilder.AppendParameter(CreateAclData(AccessControlList.Empty));
                        
                    sqlBuilder.EndParameterList();

                    sqlBuilder.Append(")");

                    int result = sqlBuilder.ExecuteNonQuery();
                    if ( result != 1 )
                        throw new DatabaseException("Failed to add project");

                    projectCreated = true;
                }

                // The identity just inserted is read back as the highest ProjectIdentification.
                // The callers hold the writer lock, so no other insert by this instance comes in
                // between.
                int projIntId;

                using( IDbCommand command = sqlconn.CreateCommand() ) {

                    command.CommandText = "SELECT MAX(ProjectIdentification) FROM Projects";

                    projIntId = (int)command.ExecuteScalar();
                }

                child = new DbProjectInfo(id, name, projIntId, parent);

                // The new project goes into the id map; its DbProjectInfo was built with the
                // parent.
                cachedProjects.Add(id, child);

                return child;
            }
        }

        /// <summary>
        /// Raises ProjectsChanged only when a level was actually inserted, and returns the id of
        /// the last level, existing or new.
        /// </summary>
        public DbProjectId CreateProject(string projectPath)
        {
            readerWriterLock.AcquireWriterLock(LockTimeout);

            try {
                UpdateCachedProjects();

                bool projectCreated = false;
                DbProjectInfo proj = InternalCreateProject(projectPath, ref projectCreated);
                
                if(projectCreated)
                    projectsChanged.Invoke(this,EventArgs.Empty);

                return proj.ProjectId;
            } finally {
                readerWriterLock.ReleaseWriterLock();
            }
        }
        #endregion

        #region GetChildProject, GetProjectPath

        /// <summary>
        /// Returns the internal integer id that the value tables use; an unknown project throws.
        /// </summary>
        internal int GetProjectIntId(DbProjectId projectId)
        {
            UpdateCachedProjects();

            DbProjectInfo proj = (DbProjectInfo)cachedProjects[projectId];

            if(proj == null)
                throw new ProjectNotFoundException("Cannot find a project with the specified id.");

            return proj.ProjectIntId;
        }

        internal string InternalGetProjectPath(DbProjectId projectId)
        {
            UpdateCachedProjects();

            DbProjectInfo proj = (DbProjectInfo)cachedProjects[projectId];

            if(proj == null)
                throw new ProjectNotFoundException("Cannot find a project with the specified id.");

            return proj.Path;
        }

        internal DbProjectInfo InternalGetProject(DbProjectId projectId)
        {
            UpdateCachedProjects();

            DbProjectInfo proj = (DbProjectInfo)cachedProjects[projectId];

            if(proj == null)
                throw new ProjectNotFoundException("Cannot find a project with the specified id.");

            return proj;
        }

        /// <summary>
        /// Resolves a path through the cached tree by recursion on the parent part. It returns null
        /// when a level is missing rather than throwing.
        /// </summary>
        private DbProjectInfo InternalGetProject(string projectPath)
        {
            UpdateCachedProjects();

            DbProjectInfo currProject = null;

            string parentPath = StringUtilities.GetPathParent(projectPath, '/');
            if ( parentPath.Length > 0 )
                currProject = InternalGetProject(parentPath);
            else
                currProject = cachedProjectRoot;
                
            if ( currProject != null ) {
                string projName = StringUtilities.GetLastPathPart(projectPath, '/');
                return currProject.GetProject(projName);
            }

            return null;
        }	
        
        /// <summary>
        /// Returns DbProjectId.Empty for an unknown path; as in Exists, the reader lock is skipped
        /// while the writer lock is held.
        /// </summary>
        public DbProjectId GetProjectId(string projectPath)
        {
            if(!readerWriterLock.IsWriterLockHeld)
                readerWriterLock.AcquireReaderLock(LockTimeout);

            try {
                UpdateCachedProjects();

                DbProjectInfo project = InternalGetProject(projectPath);
                if ( project != null ) {
                    return project.ProjectId;
                }

                return DbProjectId.Empty;
            } finally {
                if(!readerWriterLock.IsWriterLockHeld)
                    readerWriterLock.ReleaseReaderLock();
            }
        }	
        #endregion

        #region Rename/Move Project
        /// <summary>
        /// Queues, for this project and every descendant, an update of the stored _project string
        /// values to the project's current full path, selected by value id and by the project's
        /// integer id.
        /// </summary>
        private void AppendProjectNameUpdate(DbProjectInfo project, CommandBuilder cmdBuilder)
        {
            int intProjectId = GetProjectIntId(project.ProjectId);

            cmdBuilder.NewCommand();

            cmdBuilder.Append("UPDATE StringValues SET StringValues.StringValue=");
            // project.Path reflects the cached name and parent, which the caller has already
            // changed.
            cmdBuilder.AppendParameter(project.Path);
            cmdBuilder.Append(" WHERE ValueIdentification=");
            cmdBuilder.AppendParameter(projectValueId);
            cmdBuilder.Append(" AND ProjectId=");
            cmdBuilder.AppendParameter(intProjectId);

            DbProjectInfo[] children = project.GetChildProjects();

            for(int i=0; i<children.Length; i++)
                AppendProjectNameUpdate(children[i], cmdBuilder);
        }

        /// <summary>
        /// Writes name and parent together, so it serves both rename and move, and rewrites the
        /// _project values in the same transaction; any failure rolls all of it back.
        /// </summary>
        private void UpdateProjectName(DbProjectInfo project)
        {
            using(IDbConnection dbConn = dbConnector.OpenConnection()) {
                IDbTransaction tran = dbConn.BeginTransaction();

                try {
                    using(CommandBuilder cmdBuilder = new CommandBuilder(dbConn,tran)) {
                        cmdBuilder.NewCommand();

                        cmdBuilder.Append("UPDATE Projects SET Projects.Name=");
                        cmdBuilder.AppendParameter(project.Name);
                        cmdBuilder.Append(", Projects.ParentId=");
                        cmdBuilder.AppendParameter(project.Parent.ProjectId.ToGuid());
                        cmdBuilder.Append(" WHERE ProjectIdentification=");
                        cmdBuilder.AppendParameter(project.ProjectIntId);
                        
                        AppendProjectNameUpdate(project,cmdBuilder);

                        // All queued commands run in one call inside the transaction.
                        cmdBuilder.ExecuteNonQuery();
                    }
                    tran.Commit();
                } catch {
                    tran.Rollback();
                    throw;
                }
            }
        }

        private void ValidateProjectName(string projectName)
        {
            if(projectName == null)
                throw new ArgumentNullException("projectName","Project name cannot be null.");

            if(projectName.Length == 0)
                throw new ArgumentException("Project name cannot be empty.","projectName");
        }

        /// <summary>
        /// For permissions a rename counts as a move within the same parent. The cached name is
        /// changed first because Path, which AppendProjectNameUpdate uses, is built from it; on
        /// failure the old name is restored.
        /// </summary>
        public void RenameProject(DbProjectId projectId, string newName)
        {
            // The root and the empty id cannot be renamed.
            if(projectId == DbProjectId.Empty || projectId == DbProjectId.Root)
                throw new ArgumentException("Illegal projectId supplied.");

            ValidateProjectName(newName);

            using ( DbReadWrite dbReadWrite = BeginDbWrite() ) {
                DbProjectInfo proj = InternalGetProject(projectId);
                // An unchanged name does nothing and logs nothing.
                if ( proj.Name == newName )
                    return;

                DbProjectId   currParent = proj.Parent.ProjectId;
                DemandMovePermission(projectId, currParent, currParent);
                
                string oldName = proj.Name;
                proj.Name = newName;

                try {
                    UpdateProjectName(proj);
                    
                    // Logged against the project, with empty details.
                    LogInfo(projectId,
                        string.Format("Project renamed from '{0}' to '{1}'.",oldName,newName),
                        "");
                    
                    projectsChanged.Invoke(this,EventArgs.Empty);
                } catch {
                    proj.Name = oldName;
                    throw;
                }
            }
        }

        /// <summary>
        /// Moves a project under destProjectId. A move to its current parent returns without any
        /// check or change; the root and the empty id are rejected.
        /// </summary>
        public void MoveProject(DbProjectId projectId, DbProjectId destProjectId)
        {
            if(projectId == DbProjectId.Empty || projectId == DbProjectId.Root)
                throw new ArgumentException("Illegal projectId supplied.");

            using ( DbReadWrite dbReadWrite = BeginDbWrite() ) {
                DbProjectInfo proj = InternalGetProject(projectId);
                DbProjectInfo destProj = InternalGetProject(destProjectId);

                if(proj.Parent == destProj)
                    return;

                // With Move on the project, a new parent needs Write on both parents and the
                // mirrored Delete rights; without Move it needs Delete on the old parent and Write
                // on the new one.
                DemandMovePermission(projectId, proj.Parent.ProjectId, destProj.ProjectId);
                
                DbProjectInfo oldParent = proj.Parent;
                // The cached parent is changed before the write, so that proj.Path produces the
                // new path for the stored _project values and the new ParentId is stored.
                proj.Parent = destProj;
                                
                try {
                    UpdateProjectName(proj);
                    projectsChanged.Invoke(this,EventArgs.Empty);
                } catch {
                    proj.Parent = oldParent;
                    throw;
                }
            }
        }
        #endregion

        #region Rename/Move/Copy/Delete Entries
        /// <summary>
        /// Renames a file by updating the _filename string value at the file's root value path and
        /// the Filename column in one transaction. Permission-wise it is a move within the file's
        /// own project.
        /// </summary>
        public void RenameFile(DbFileId fileId, string newName)
        {
            FileDatabaseInfo fileInfo = null;

            using ( DbReadWrite dbReadWrite = BeginDbWrite() ) {
                // An unknown id throws FileNotFoundException before any permission check.
                fileInfo = GetFileDatabaseInfo(fileId);

                // Same project at both ends: Move on the file is enough, otherwise Delete and
                // Write on the project are needed.
                DemandMovePermission(fileId,fileInfo.ProjectId, fileInfo.ProjectId);

                using(IDbConnection dbConn = dbConnector.OpenConnection()) {
                    IDbTransaction tran = dbConn.BeginTransaction();

                    try {
                        using ( CommandBuilder cmdBuilder = new CommandBuilder(dbConn, tran) ) {
                            cmdBuilder.Append("SELECT ValuePath FROM ValuePaths WHERE ValuePaths.ResultsFileIdentification=");
                            cmdBuilder.AppendParameter(fileInfo.FileIntId);
                            // A file's root value path is its path with parent -1.
                            cmdBuilder.Append(" AND ParentValuePath=(-1)");

                            object pathObj = cmdBuilder.ExecuteScalar();

                            // A missing root path, or a result that is not an int, stops the
                            // rename before any update.
                            if(!(pathObj is int))
                                throw new DatabaseException("Expected an int ValuePath");

                            int valuePath = (int)pathObj;

                            cmdBuilder.Append("UPDATE StringValues SET StringValues.StringValue=");
                            cmdBuilder.AppendParameter(newName);
                            cmdBuilder.Append(" WHERE ValueIdentification=");
                            cmdBuilder.AppendParameter(filenameValueId);
                            cmdBuilder.Append(" AND ValuePath=");
                            cmdBuilder.AppendParameter(valuePath);

                            cmdBuilder.ExecuteNonQuery();

                            cmdBuilder.NewCommand();

                            cmdBuilder.Append("UPDATE ResultsFileInformation SET ResultsFileInformation.Filename=");
                            cmdBuilder.AppendParameter(newName);
                            cmdBuilder.Append(" WHERE ResultsFileIdentification=");
                            cmdBuilder.AppendParameter(fileInfo.FileIntId);

                            cmdBuilder.ExecuteNonQuery();
                        }
                        tran.Commit();
                    } catch(Exception e) {
                        // Reported, then rolled back, so neither the value nor the column changes.
                        ExceptionManager.UnexpectedException(e);
                        tran.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The value tables keep their own copy of the project's integer id, which CreateFieldSql
        /// filters on, so moving a file rewrites it in the given table for every value path of the
        /// file.
        /// </summary>
        private void SetValuesProject(CommandBuilder cmdBuilder, string valuesTable, int fileIntId, int projectIntId)
        {
            cmdBuilder.Append("UPDATE "+valuesTable+" SET "+valuesTable+".ProjectId=");
            cmdBuilder.AppendParameter(projectIntId);
            cmdBuilder.Append(" WHERE ValuePath IN (SELECT ValuePath FROM ValuePaths WHERE ResultsFileIdentification = ");
            cmdBuilder.AppendParameter(fileIntId);
            cmdBuilder.Append(")");

            cmdBuilder.ExecuteNonQuery();
        }


        /// <summary>
        /// Single-file form of MoveFiles.
        /// </summary>
        public void MoveFile(DbFileId fileId, DbProjectId destProjectId)
        {
            if(fileId == DbFileId.Empty || destProjectId == DbProjectId.Empty)
                throw new ArgumentException("Illegal id supplied.");

            MoveFiles(new DbFileId[] {fileId},destProjectId);
        }

        /// <summary>
        /// Moves files one at a time, each in its own transaction, and skips files already in the
        /// destination. A failure on one file leaves the earlier files moved.
        /// </summary>
        public void MoveFiles(DbFileId[] fileIds, DbProjectId destProjectId)
        {
            if(fileIds == null)
                throw new ArgumentNullException();

            if(destProjectId == DbProjectId.Empty)
                throw new ArgumentException("Illegal project id supplied.");

            try {
                using ( DbReadWrite dbReadWrite = BeginDbWrite() ) {
                    // The destination is resolved once; an unknown id throws
                    // ProjectNotFoundException before any file is touched.
                    DbProjectInfo destProject = InternalGetProject(destProjectId);

                    for ( int i = 0; i < fileIds.Length; i++ ) {
                        DbFileId fileId = fileIds[i];
                        FileDatabaseInfo fileInfo = GetFileDatabaseInfo(fileId);
                        DbProjectId currProjectId = fileInfo.ProjectId;
                        DbProjectInfo currProject = InternalGetProject(currProjectId);

                        if(currProjectId != destProject.ProjectId) {
                            DemandMovePermission(fileId, currProjectId, destProject.ProjectId);
                            
                            using ( IDbConnection dbConn = dbConnector.OpenConnection() ) {
                                IDbTransaction tran = dbConn.BeginTransaction();
                                try {
                                    using ( CommandBuilder cmdBuilder = new CommandBuilder(dbConn, tran) ) {
                                        cmdBuilder.Append("UPDATE ResultsFileInformation SET ResultsFileInformation.ProjectId=");
                                        cmdBuilder.AppendParameter(destProjectId.ToGuid());
                                        cmdBuilder.Append(" WHERE Id=");
                                        cmdBuilder.AppendParameter(fileId.ToGuid());

                                        // Exactly one information row must change; otherwise the
                                        // transaction is rolled back.
                                        int count = cmdBuilder.ExecuteNonQuery();
                                        if(count != 1)
                                            throw new DatabaseException("Failed to change project id.");

                                        SetValuesProject(cmdBuilder,"BoolValues",fileInfo.FileIntId,destProject.ProjectIntId);
                                        SetValuesProject(cmdBuilder,"FloatValues",fileInfo.FileIntId,destProject.ProjectIntId);
                                        SetValuesProject(cmdBuilder,"StringValues",fileInfo.FileIntId,destProject.ProjectIntId);
                                        SetValuesProject(cmdBuilder,"TimeValues",fileInfo.FileIntId,destProject.ProjectIntId);
                                        
                                        // The value paths carry the project's integer id as well.
                                        cmdBuilder.Append("UPDATE ValuePaths SET ValuePaths.ProjectId=");
                                        cmdBuilder.AppendParameter(destProject.ProjectIntId);
                                        cmdBuilder.Append(" WHERE ResultsFileIdentification=");
                                        cmdBuilder.AppendParameter(fileInfo.FileIntId);

                                        cmdBuilder.ExecuteNonQuery();

                                        // Update value of "special" _project value to point to the new project.
                                        cmdBuilder.Append("UPDATE StringValues SET StringValues.StringValue=");
                                        cmdBuilder.AppendParameter(destProject.Path);
                                        cmdBuilder.Append(" FROM StringValues INNER JOIN ValuePaths ON StringValues.ValuePath = ValuePaths.ValuePath ");
                                        cmdBuilder.Append("WHERE ValuePaths.ResultsFileIdentification=");
                                        cmdBuilder.AppendParameter(fileInfo.FileIntId);
                                        cmdBuilder.Append(" AND StringValues.ValueIdentification=");
                                        cmdBuilder.AppendParameter(projectValueId);

                                        cmdBuilder.ExecuteNonQuery();

                                        // NOTE: All involved updates must be in the commit/rollback range.
                                        tran.Commit();

                                        // Logged only after the commit: once on the file and once
                                        // on each project.
                                        LogInfo(fileId,
                                            string.Format("Moved to project '{1}', from project '{2}'",fileInfo.FileName,destProject.Path,currProject.Path),"");

                                        LogInfo(currProject.ProjectId,
                                            string.Format("File '{0}' moved away from project.",fileInfo.FileName),"");

                                        LogInfo(destProject.ProjectId,
                                            string.Format("File '{0}' moved to project.",fileInfo.FileName),"");
                                    }
                                } catch ( Exception ) {
                                    tran.Rollback();
                                    throw;
                                }
                            }
                        }
                    }
                }
            } catch(UnauthorizedAccessException) {
                throw;
            } catch(System.IO.FileNotFoundException) {
                throw;
            } catch(ProjectNotFoundException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }

        /// <summary>
        /// Queues deletes for a file's values, then its value paths, then its information row, and
        /// runs them together on the caller's transaction; rows that refer to others go first.
        /// </summary>
        internal void DeleteFileDbEntries(IDbConnection connection, IDbTransaction transaction, int resultFileIdentification)
        {
            using(CommandBuilder cb = new CommandBuilder(connection, transaction)) {
                cb.NewCommand();
                // One parameter holding the integer id is shared by all the statements.
                string par = cb.AddParameter(resultFileIdentification);
                string whereClause = "WHERE ValuePath IN (SELECT ValuePath FROM dbo.ValuePaths WHERE ResultsFileIdentification = " + par + ")";

                cb.NewCommand();
                cb.Append("DELETE FROM StringValues "+whereClause);
                
                cb.NewCommand();
                cb.Append("DELETE FROM FloatValues "+whereClause);

                cb.NewCommand();
                cb.Append("DELETE FROM TimeValues "+whereClause);

                cb.NewCommand();
                cb.Append("DELETE FROM BoolValues "+whereClause);

                cb.NewCommand();
                cb.Append("DELETE FROM ValuePaths WHERE ResultsFileIdentification = " + par);

                cb.NewCommand();
                cb.Append("DELETE FROM ResultsFileInformation WHERE ResultsFileIdentification = " + par);

                cb.ExecuteNonQuery();
            }
        }

        public void DeleteFile(DbFileId fileId, bool deletePermanently)
        {
            DeleteFiles(new DbFileId[] {fileId}, deletePermanently);
        }

        /// <summary>
        /// All permission checks run before any change, so missing rights on one file abort the
        /// call with nothing deleted. A permanent delete removes each file's rows in its own
        /// transaction and then its stored file; otherwise only the Deleted flag is set.
        /// </summary>
        public void DeleteFiles(DbFileId[] fileIds, bool deletePermanently)
        {
            if(fileIds == null)
                throw new ArgumentNullException("fileIds");

            try {
                using(DbReadWrite dbReadWrite = BeginDbWrite() ) {
                    if ( deletePermanently ) {
                        for ( int i=0; i < fileIds.Length; i++ ) {
                            DemandPermission(fileIds[i],ResultsDbRights.DeletePermanently,"delete permanently");
                        }

                        using(IDbConnection dbConn = dbConnector.OpenConnection()) {
                            for(int i=0; i<fileIds.Length; i++) {
                                Guid  entryFileId = fileIds[i].ToGuid();

                                int resultsFileIdentification;
                                string fileName = GetDbFileNameAndIdentification(entryFileId,out resultsFileIdentification);

                                IDbTransaction tran = dbConn.BeginTransaction();
                                try {
                                    DeleteFileDbEntries(dbConn,tran,resultsFileIdentification);
                                    tran.Commit();
                                } catch {
                                    tran.Rollback();
                                    throw;
                                }

                                // The stored file is deleted only after its rows are committed.
                                System.IO.File.Delete(System.IO.Path.Combine(DatabaseSettings.DbFilesRoot,fileName) );
                            }
                        }
                    } else {
                        for ( int i=0; i < fileIds.Length; i++ ) {
                            DemandPermission(fileIds[i],ResultsDbRights.Delete,"delete file");
                        }
                        // Not permanent delete.
                        using( IDbConnection dbConn = dbConnector.OpenConnection() ) {
                            using ( CommandBuilder cmdBuilder = new CommandBuilder(dbConn) ) {
                                for ( int i = 0; i < fileIds.Length; i++ ) {
                                    cmdBuilder.Append("UPDATE ResultsFileInformation SET ResultsFileInformation.Deleted=1 ");
                                    cmdBuilder.Append("WHERE Id=");
                                    cmdBuilder.AppendParameter(fileIds[i].ToGuid());

                                    // Each soft delete must hit exactly one row. These updates run
                                    // without a transaction, so when a DatabaseException stops the
                                    // loop, the files already marked stay marked.
                                    if(cmdBuilder.ExecuteNonQuery() != 1)
                                        throw new DatabaseException("Failed to delete file.");
                                }
                            }
                        }
                    }
                }
            } catch(System.IO.FileNotFoundException) {
                throw;
            } catch(UnauthorizedAccessException) {
                throw;
            } catch(Exception e) {
                UnexpectedException(e);
                throw;
            }
        }

        /// <summary>
        /// Deletes the files of a project and its sub-projects as DeleteFiles does, then the
        /// projects: permanently their rows go and the project tree is read again, else they are
        /// marked deleted.
        /// </summary>
        public void DeleteProject(DbProjectId projectId, bool deletePermanently)
        {
            if(projectId == DbProjectId.Empty || projectId == DbProjectId.Root)
                throw new ArgumentException("Illegal projectId supplied.");

            using(DbReadWrite dbReadWrite = BeginDbWrite()) {
                DbProjectInfo proj = InternalGetProject(projectId);
                // Needs the delete right on the project and the delete-children right on its
                // parent, the permanent variants when deleting permanently.
                DemandPermission(projectId, deletePermanently ? ResultsDbRights.DeletePermanently : ResultsDbRights.Delete, "delete project");
                DemandPermission(proj.Parent.ProjectId, deletePermanently ? ResultsDbRights.DeleteChildrenPermanently : ResultsDbRights.DeleteChildren, "delete project");

                ArrayList fileIds = new ArrayList();
                ArrayList projectIds = new ArrayList();
                projectIds.Add(projectId);
                // Runs under the writer lock already held, so the BeginDbRead inside GetChildren
                // takes nothing.
                foreach(object child in GetChildren(projectId, true)) {
                    if(child is DbFileId)
                        fileIds.Add(child);
                    else
                        projectIds.Add(child);
                }
                // DeleteFiles checks each file's own delete right again.
                DeleteFiles((DbFileId[])fileIds.ToArray(typeof(DbFileId)), deletePermanently);

                using(IDbConnection dbConn = dbConnector.OpenConnection()) {
                    using(CommandBuilder cmdBuilder = new CommandBuilder(dbConn)) {
                        // A permanent delete removes the project rows, otherwise their Deleted
                        // flag is set; all ids go into one IN list.
                        cmdBuilder.Append(deletePermanently ? "DELETE FROM Projects" : "UPDATE Projects SET Projects.Deleted=1");
                        cmdBuilder.Append(" WHERE Id IN (");
                        cmdBuilder.BeginParameterList();
                        foreach(DbProjectId id in projectIds)
                            cmdBuilder.AppendParameter(id.ToGuid());
                        cmdBuilder.EndParameterList();
                        cmdBuilder.Append(")");
                        cmdBuilder.ExecuteNonQuery();
                    }
                }
                // A permanent delete removed rows, so the project cache is dropped and reloaded on
                // next use; soft-deleted projects stay in the cache.
                if(deletePermanently) {
                    lock(this) {
                        cachedProjectRoot = null;
                    }
                }
                LogInfo(projectId, string.Format("Project '{0}' deleted.", proj.Name), "");
                projectsChanged.Invoke(this,EventArgs.Empty);
            }
        }
        #endregion

        #region CreateFileSearchString, SearchItem methods
        
        /// <summary>
        /// Turns a wildcard file pattern into a SQL LIKE body: '*' becomes '%', '?' becomes '_',
        /// and a single quote is doubled. Example: 'T?st*.dat' becomes 'T_st%.dat'.
        /// </summary>
        public static void AppendFileFilter(StringBuilder dest, string fileFilter)
        {
            for(int i=0; i<fileFilter.Length; i++) {
                char chr = fileFilter[i];

                switch(chr) {
                    case '*': dest.Append('%'); break;
                    case '?': dest.Append('_'); break;
                    case '\'': dest.Append("''"); break;
                    default: dest.Append(chr); break;
                }
            }
        }

        /// <summary>
        /// ORs one LIKE test per filter; 35 characters per filter is only the StringBuilder's
        /// starting capacity. Example: {'*.a', 'b*'} gives StringValue LIKE '%.a' OR StringValue
        /// LIKE 'b%'.
        /// </summary>
        private string CreateFileFilterSql(string[] fileFilters)
        {
            StringBuilder search = new StringBuilder(fileFilters.Length*35);

            for ( int i = 0; i < fileFilters.Length; i++ ) {
                if ( i > 0 )
                    search.Append(" OR ");

                search.Append("StringValue LIKE '");
                AppendFileFilter(search,fileFilters[i]);
                search.Append("'");
            }

            return search.ToString();
        }

        /// <summary>
        /// Splits on spaces and commas. Consecutive separators give empty words, which
        /// CreateFieldSql skips.
        /// </summary>
        private static string[] GetSearchWords(string searchString)
        {
            return searchString.Split(new char[] { ' ', ',' });
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Builds a subquery for the value paths whose value for one field meets the criterion,
        /// optionally with their parent paths, limited to the given projects. Returns null when the
        /// criterion cannot constrain anything. Example: float field 7, interval Both, Lower 10,
        /// Upper 2, project 3 gives SELECT ValuePath AS MatchedValuePath FROM FloatValues WHERE
        /// (ValueIdentification = 7 AND (FloatValue &gt;= 2 AND FloatValue &lt;= 10) AND ProjectId
        /// = 3).
        /// </summary>
        private string CreateFieldSql(SearchFieldCriterion fieldCriterion, int[] projectIds, bool wantParentValuePath)
        {
            if(fieldCriterion.FieldId < 0)
                return null;

            string searchString;

            if(wantParentValuePath)
                searchString = "SELECT ValuePath AS MatchedValuePath, ParentValuePath FROM ";
            else
                searchString = "SELECT ValuePath AS MatchedValuePath FROM ";

            if(fieldCriterion is SearchFloatFieldCriterion) {
                SearchFloatFieldCriterion floatCriterion = (SearchFloatFieldCriterion)fieldCriterion;

                if ( fieldCriterion.FieldId == -1 )
                    return null;
                searchString += "FloatValues WHERE (ValueIdentification = " + fieldCriterion.FieldId + " AND ";
                switch ( floatCriterion.Interval ) {
                    case SearchInterval.Both: {
                        if ( !floatCriterion.Lower.Valid || !floatCriterion.Upper.Valid )
                            return null;

                        double low;
                        double high;
                        // Bounds given in either order are sorted into low and high.
                        if(floatCriterion.Lower.Value < floatCriterion.Upper.Value) {
                            low = floatCriterion.Lower.Value;
                            high = floatCriterion.Upper.Value;
                        } else {
                            low = floatCriterion.Upper.Value;
                            high = floatCriterion.Lower.Value;
                        }
                        // "R" with the invariant culture writes a round-trippable number with a
                        // '.' decimal point, whatever the server's locale.
                        searchString += "(FloatValue >= " + low.ToString("R", CultureInfo.InvariantCulture) + " AND FloatValue <= " + high.ToString("R", CultureInfo.InvariantCulture) + ")";
                        break;
                    }
                    case SearchInterval.Min: {
                        if ( !floatCriterion.Lower.Valid )
                            return null;

                        searchString += "FloatValue >= " + floatCriterion.Lower.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                    case SearchInterval.Max: {
                        if ( !floatCriterion.Upper.Valid )
                            return null;

                        searchString += "FloatValue <= " + floatCriterion.Upper.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                }
            } else if(fieldCriterion is SearchStringFieldCriterion) {
                SearchStringFieldCriterion stringCriterion = (SearchStringFieldCriterion)fieldCriterion;

                if ( stringCriterion.Pattern.Length == 0 )
                    return null;

                searchString += "StringValues WHERE (ValueIdentification = " + fieldCriterion.FieldId + " AND ";
                switch ( stringCriterion.Match ) {
                    // No '%' is added, so unless the pattern holds wildcards of its own it must
                    // match the whole value.
                    case StringMatch.Begins: {
                        searchString += "StringValue LIKE '" + EscapeSqlString(stringCriterion.Pattern) + "'";
                        break;
                    }
                    case StringMatch.Contains: {
                        searchString += "StringValue LIKE '%" + EscapeSqlString(stringCriterion.Pattern) + "%'";
                        break;
                    }
                    case StringMatch.Words:
                    // Each non-empty word gives one LIKE test, ORed inside parentheses;
                    // ContainsWords wraps each word in '%'. Example: 'ab, cd' with ContainsWords
                    // gives (StringValue LIKE '%ab%' OR StringValue LIKE '%cd%').
                    case StringMatch.ContainsWords: {
                        bool isContains = stringCriterion.Match == StringMatch.ContainsWords;
                        string[] words = GetSearchWords(stringCriterion.Pattern);
                        if ( words.Length > 0 ) {
                            bool foundWord = false;
                            for ( int i = 0; i < words.Length; i ++ ) {
                                if ( words[i].Length > 0 ) {
                                    if ( !foundWord ) {
                                        searchString += "(";
                                        foundWord = true;
                                    } else
                                        searchString += " OR ";
                                        
                                    searchString += "StringValue LIKE ";
                                    if ( isContains )
                                        searchString += "'%" + EscapeSqlString(words[i]) + "%'";
                                    else
                                        searchString += "'" + EscapeSqlString(words[i]) + "'";
                                }
                            }

                            if ( foundWord )
                                searchString += ")";
                            else
                                return null;
                            
                        }
                            
                        break;
                    }
                }
            } else
                throw new InvalidOperationException("Unknown field criterion.");


            // Project ids go inline as integers: '=' for one id, an IN list for several.
            if ( projectIds != null && projectIds.Length > 0 ) {
                searchString += " AND ProjectId ";

                if(projectIds.Length == 1)
                    searchString += "= " + projectIds[0];
                else {
                    searchString += "IN (";
                    for ( int i = 0; i < projectIds.Length; i ++ ) {
                        if ( i > 0 )
                            searchString += ", ";
                    
                        searchString += projectIds[i].ToString();
                    }
                    searchString += ")";
                }
            }
            
            // Closes the parenthesis opened after WHERE.
            searchString += ")";

            return searchString;
        }

        /// <summary>
        /// Builds the SQL for one level of criteria. Field criteria (phase 0) and nested
        /// collections (phase 1) each become a derived table CriterionN, and the tables are
        /// inner-joined on MatchedValuePath, so every criterion must match the same value path. A
        /// nested level returns its parent path as MatchedValuePath, so the level above can join on
        /// it, and exposes its own matched path as ValuePath_&lt;collection id&gt;.
        /// returnedValuePaths lists the collection ids whose ValuePath_ columns the result carries.
        /// </summary>
        private string CreateCollectionSql(SearchCriterionCollection searchItems, int[] projectIds, out int[] returnedValuePaths)
        {
            StringBuilder innerJoinBuilder = new StringBuilder();
            IntVector extraValuePaths = new IntVector();
            IntHashtable collectionIds = new IntHashtable();

            int tableIdx = 0;
            bool parentBased = false;

            for(int phase=0; phase<2; phase++) {
                for ( int i = 0; i < searchItems.Count; i ++ ) {
                    SearchCriterionBase criterion = searchItems[i];

                    string innerJoinExpr = "";
                    string valuesSql = null;
                    if(criterion is SearchFieldCriterion && phase==0) {
                        // Only the first table needs ParentValuePath, because the collection-level
                        // SELECT reads it from Criterion0.
                        valuesSql = CreateFieldSql((SearchFieldCriterion)criterion, projectIds, tableIdx == 0);
                        
                        // parentBased records whether Criterion0 is a field subquery carrying
                        // ParentValuePath. A null field result leaves tableIdx at 0, so the next
                        // field is tried as the first table.
                        if(tableIdx == 0)
                            parentBased = valuesSql != null;
                    } else if(criterion is SearchCriterionCollection && phase==1) {
                        SearchCriterionCollection criteriaCollection = (SearchCriterionCollection)criterion;

                        if(criteriaCollection.CollectionId < 0)
                            continue;

                        // Several sibling criteria on the same collection must match different
                        // elements of it.
                        bool multiplecollection = searchItems.GetCollectionCount(criteriaCollection.CollectionId)>1;

                        valuesSql = CreateCollectionSql(criteriaCollection, projectIds, out returnedValuePaths);

                        if(valuesSql != null) {
                            // A collection used once passes its ValuePath_ columns up into this
                            // level's SELECT.
                            if(!multiplecollection) {
                                extraValuePaths.AddRange(returnedValuePaths);
                            } else {
                                IntVector tableIdxs = (IntVector)collectionIds[criteriaCollection.CollectionId];

                                if(tableIdxs != null) {
                                    for ( int j = 0; j < tableIdxs.Count; j++ ) {
                                        // Pairs each earlier table of this collection with the new
                                        // one by '<>'. Example: a second use of collection 4 in
                                        // table 2, after table 0, adds ' AND
                                        // Criterion0.ValuePath_4<> Criterion2.ValuePath_4'.
                                        innerJoinExpr += " AND Criterion" + tableIdxs[j] + ".ValuePath_" + criteriaCollection.CollectionId + "<> Criterion" + tableIdx + ".ValuePath_" + criteriaCollection.CollectionId;
                                    }
                                } else {
                                    tableIdxs = new IntVector();
                                    collectionIds[criteriaCollection.CollectionId] = tableIdxs;
                                }

                                tableIdxs.Add(tableIdx);
                            }
                        }
                    }

                    if(valuesSql != null) {
                        if ( tableIdx > 0 ) {
                            innerJoinBuilder.Append(" INNER JOIN ");
                        }

                        innerJoinBuilder.Append("(");
                        innerJoinBuilder.Append(valuesSql);
                        innerJoinBuilder.Append(") AS Criterion" + tableIdx);

                        if(tableIdx > 0) {
                            // Each table joins to the one before it, so the whole chain stays on
                            // one matched path.
                            innerJoinBuilder.Append(" ON Criterion" + (tableIdx-1) + ".MatchedValuePath = Criterion" + tableIdx + ".MatchedValuePath");
                            innerJoinBuilder.Append(innerJoinExpr);
                        }

                        tableIdx++;
                    }
                }
            }

            // No criterion produced SQL; the caller then falls back to a plain search.
            if(tableIdx == 0) {
                returnedValuePaths = new int[0];
                return null;
            }

            string searchString;
            // -1 marks the top level, capped at MaxSelectRows rows; any other id is a nested
            // collection.
            if(searchItems.CollectionId != -1) {
                // When Criterion0 is a collection subquery it has no ParentValuePath, so the
                // parent comes from the ValuePaths join added below.
                if(parentBased)
                    searchString = "SELECT Criterion0.ParentValuePath";
                else 
                    searchString = "SELECT ValuePaths.ParentValuePath";

                searchString += " AS MatchedValuePath, Criterion0.MatchedValuePath AS ValuePath_" + searchItems.CollectionId;
            } else
                searchString = "SELECT TOP "+MaxSelectRows+" Criterion0.MatchedValuePath";

            // The ValuePath_ columns carried up from collections used once follow the matched
            // path.
            for(int i=0; i<extraValuePaths.Count; i++) {
                searchString += ", ValuePath_" + extraValuePaths[i];
            }

            searchString += " FROM ";
            searchString += innerJoinBuilder.ToString();

            // If the supplied pattern is value based, we need to move back in the tree to find
            // a possible valuePath that matched the pattern.
            if(searchItems.CollectionId != -1) {
                if(!parentBased)
                    searchString += " INNER JOIN ValuePaths ON ValuePaths.ValuePath = Criterion0.MatchedValuePath";

                // A nested level reports its own id first, then the ids carried up from below;
                // collection 4 carrying 6 gives [4, 6].
                returnedValuePaths = new int[1+extraValuePaths.Count];
                returnedValuePaths[0] = searchItems.CollectionId;
                extraValuePaths.CopyTo(returnedValuePaths,1);
            }
            else
                returnedValuePaths = extraValuePaths.ToArray();

            return searchString;
        }

        /// <summary>
        /// Nearest enclosing collection of a cached value id, or -1 at top level; an unknown id
        /// throws.
        /// </summary>
        private int GetParentCollectionId(int id)
        {
            SearchableRecord elem = (SearchableRecord)cachedRecords[id];

            if(elem == null)
                throw new DatabaseException("Invalid id supplied to GetParentCollectionId");

            return elem.parentCollectionId;
        }

        /// <summary>
        /// Decides whether values under id can be fetched with one value per result row. It walks
        /// up the enclosing collections and succeeds only if each has at most one criterion in the
        /// search, as counted by GetCollectionCount with true. On success each collection passed is
        /// added to resultsCollections, outermost first; the LEFT OUTER JOIN chain in
        /// CreateInsertAndFinalSql needs that order because each join refers to its parent's alias.
        /// includeSelf starts the walk at id itself instead of its parent.
        /// </summary>
        private bool AddCollectionsForId(int id, SearchCriterionCollection searchItems, IntVector resultsCollections, bool includeSelf)
        {
            int parentCollectionId = includeSelf ? id : GetParentCollectionId(id);

            if(parentCollectionId == -1)
                return true;

            int childCount = searchItems.GetCollectionCount(parentCollectionId,true);

            // Example: field 12 in collection 7 inside collection 3, with one criterion on each,
            // adds 3 and then 7 and returns true. Two criteria on 7 return false with nothing
            // added, and field 12 is then not fetched.
            if(childCount <= 1 && AddCollectionsForId(parentCollectionId,searchItems,resultsCollections,false)) {
                if(!resultsCollections.Contains(parentCollectionId))
                    resultsCollections.Add(parentCollectionId);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the sql for inserting results into a temporary table and
        /// the sql for retrieving the actual data from the database.
        /// </summary>
        /// <param name="searchSql"></param>
        /// <param name="searchDefinition"></param>
        /// <param name="returnedValuePaths"></param>
        /// <returns></returns>
        private SqlSearchData CreateInsertAndFinalSql(string searchSql, SearchDefinition searchDefinition, int[] returnedValuePaths, bool allowAdditionalCollections)
        {
            // Turns the search SQL into three statements: create a temporary table, fill it with
            // matched paths plus one ValuePath_ column per needed collection, and a final query
            // that joins the requested field values and the file information. Fields whose
            // collection cannot be mapped get -1 in resultsFields and no column. With
            // allowAdditionalCollections false, only fields at top level or in collections already
            // added for the requested collection are fetched, which adds fewer joins on the retry.
            int[] fields = searchDefinition.RequestedFields;
            IntVector	extraValuePaths = new IntVector();
            int[]	resultFields = new int[fields.Length];
            bool	needJoin = false;

            bool	hasRequestedCollection = false;
            // The requested collection, if any, makes each result row one element of that
            // collection.
            if(searchDefinition.RequestedCollectionId != -1)
                hasRequestedCollection = AddCollectionsForId(searchDefinition.RequestedCollectionId, searchDefinition.SearchItems, extraValuePaths, true);

            for(int i=0; i<fields.Length; i++) {
                int valueId = fields[i];
                if(valueId >= 0) {
                    if(allowAdditionalCollections) {
                        if(AddCollectionsForId(valueId,searchDefinition.SearchItems,extraValuePaths,false)) {
                            resultFields[i] = valueId;
                            needJoin = true;
                        } else {
                            resultFields[i] = -1;
                        }
                    } else {
                        int parentCollectionId = GetParentCollectionId(valueId);
                        if(parentCollectionId == -1 || extraValuePaths.Contains(parentCollectionId)) {
                            resultFields[i] = valueId;
                            needJoin = true;
                        } else {
                            resultFields[i] = -1;
                        }
                    }

                } else {
                    resultFields[i] = -1;
                }
            }

            // selectClause names the insert columns; selectClauseS names the matching columns
            // taken from the search result S or from the joined collection tables.
            string selectClause = "MatchedValuePath";
            string selectClauseS = "S.MatchedValuePath";

            // Temp table columns: an identity Id that lines up the per-field joins, the matched
            // path, and the collection paths.
            string tempTableFields = "Id int IDENTITY(1,1), MatchedValuePath int NOT NULL";

            string tempTableFieldsT = TempTableName + "." + "MatchedValuePath";
            for ( int i = 0; i < extraValuePaths.Count; i ++ ) {
                int extraValuePath = extraValuePaths[i];
                
                string valuePathString = "ValuePath_" + extraValuePath;
                selectClause += ", " + valuePathString;
                tempTableFields += ", " + valuePathString + " int";

                tempTableFieldsT += ", " + TempTableName + "." + valuePathString;

                // Collection paths that the search SQL already returns must be present (NOT NULL);
                // the others come from outer joins and may be missing.
                if(ArrayUtilities.Contains(returnedValuePaths,extraValuePath)) {
                    selectClauseS += ", S." + valuePathString;
                    tempTableFields += " NOT NULL";
                } else {
                    selectClauseS += ", V_" + extraValuePath + "s." + valuePathString;
                    tempTableFields += " NULL";
                }
            }

            // TOP limits the rows inserted; DoSearch compares the inserted count with the same
            // limit.
            string selectStatement = "SELECT TOP "+MaxSelectRows+" " + selectClauseS + " FROM (" +searchSql+ ") AS S";

            for ( int i = 0; i < extraValuePaths.Count; i ++ ) {
                int extraValuePath = extraValuePaths[i];
                if(ArrayUtilities.Contains(returnedValuePaths,extraValuePath))
                    continue;

                int parentCollectionId = GetParentCollectionId(extraValuePath);

                // For a collection the search does not return, joins that collection's elements
                // whose parent is the matched path, or the element of the enclosing collection,
                // whether returned by the search or joined just before. Example: a top-level
                // collection 6 joins on S.MatchedValuePath.
                selectStatement += " LEFT OUTER JOIN (SELECT ValuePath AS ValuePath_"+extraValuePath+", ParentValuePath FROM ValuePaths WHERE CollectionId = "+extraValuePath+") V_"+extraValuePath+
                        "s ON V_"+extraValuePath+"s.ParentValuePath = ";
                if(parentCollectionId == -1)
                    selectStatement += "S.MatchedValuePath";
                else if(ArrayUtilities.Contains(returnedValuePaths,parentCollectionId)) 
                    selectStatement += "S.ValuePath_"+parentCollectionId;
                else 
                    selectStatement += "V_"+parentCollectionId+"s.ValuePath_"+parentCollectionId;

            }

            string insertStatement = "INSERT INTO " + TempTableName + "(" + selectClause + ") (" + selectStatement + ")";

            string fieldsClause = "";
            string fromClause = "";
            string lastTableName;
            // Each requested field becomes a subquery Vi that right-joins its value table to the
            // temp table, so every temp row survives even without a value, and the subqueries join
            // to the first one by Id.
            if(needJoin) {
                fromClause ="";
                lastTableName = "V0";
                int firstField = -1;
                string tempTableLookup = "(SELECT MatchedValuePath";
                if(hasRequestedCollection)
                    tempTableLookup += ", ValuePath_"+searchDefinition.RequestedCollectionId;

                for ( int i = 0; i < resultFields.Length; i ++ ) {
                    int valueId = resultFields[i];
                    if(valueId != -1) {
                        SearchableRecord record = (SearchableRecord)cachedRecords[valueId];
                        string valueTableName;
                        string valueField;
                        switch(record.valueType) {
                            case DbValueType.Float: {
                                valueTableName = "FloatValues";
                                valueField = "FloatValue";
                                break;
                            }
                            case DbValueType.String: {
                                valueTableName = "StringValues";
                                valueField = "StringValue";
                                break;
                            }
                            case DbValueType.Time: {
                                valueTableName = "TimeValues";
                                valueField = "TimeValue";
                                break;
                            }
                            case DbValueType.Bool: {
                                valueTableName = "BoolValues";
                                valueField = "BoolValue";
                                break;
                            }
                            default: throw new InvalidOperationException("Illegal value type of SearchableItem, internal error!");
                        }

                        fieldsClause += ", V0.Field_" + valueId;

                        tempTableLookup += ", V" + i + ".Field_" + valueId;

                        // The first field's subquery also carries the temp table's columns, which
                        // the outer lookup reads from it.
                        if(firstField != -1)
                            fromClause += " INNER JOIN ";
                        else
                            firstField = i;

                        fromClause += "(SELECT "+TempTableName+".Id";
                        if ( i == firstField )
                            fromClause += ", " + tempTableFieldsT;

                        // A value inside a collection is found at that collection's element path,
                        // a top-level value at the matched path.
                        fromClause += ", IV." + valueField + " AS Field_"+valueId+" FROM (SELECT "+valueField+", ValuePath FROM "+valueTableName+" WHERE "+valueTableName+".ValueIdentification = "+valueId+") IV RIGHT OUTER JOIN "+TempTableName+" ON "+TempTableName;
                        if(record.parentCollectionId != -1) 
                            fromClause += ".ValuePath_"+record.parentCollectionId;
                        else 
                            fromClause += ".MatchedValuePath";

                        fromClause += " = IV.ValuePath) V"+i;

                        // Later subqueries join the first one on the temp table's Id, one row per
                        // temp row.
                        if(i > firstField) {
                            fromClause += " ON V" + firstField + ".Id = V" + i + ".Id";
                        }
                    }
                }

                // Wraps the joined field subqueries as V0, exposing the matched path, the
                // requested collection path and each Field_<id>.
                fromClause = tempTableLookup + " FROM " + fromClause + ") V0";
            } else {
                // Without requested fields the final query reads the temp table directly.
                fromClause = TempTableName;
                lastTableName = TempTableName;
            }

            // Final columns, in order: internal file id, the optional requested collection path,
            // public id, ACL, file name, project id, the optional collection key, then the fields.
            // DoSearch reads them by these positions.
            searchSql = "SELECT ResultsFileInformation.ResultsFileIdentification";
            if(hasRequestedCollection)
                searchSql += ", ValuePath_"+searchDefinition.RequestedCollectionId;

            searchSql += ", ResultsFileInformation.Id, ResultsFileInformation.ACL, Filename, ProjectId";

            if(hasRequestedCollection)
                searchSql += ", ValuePaths.CollectionKey";

            searchSql += fieldsClause;

            searchSql += " FROM (SELECT ValuePaths.ResultsFileIdentification";
            if(hasRequestedCollection)
                searchSql += ", "+lastTableName+".ValuePath_"+searchDefinition.RequestedCollectionId;

            searchSql += fieldsClause;

            // Joining the matched path with ValuePaths finds the file each row belongs to.
            searchSql += " FROM " + fromClause + " INNER JOIN ValuePaths ON " + lastTableName + ".MatchedValuePath = ValuePaths.ValuePath) V0 INNER JOIN ResultsFileInformation ON ResultsFileInformation.ResultsFileIdentification = V0.ResultsFileIdentification";
            // The requested collection's element row supplies CollectionKey.
            if ( hasRequestedCollection )
                searchSql += " INNER JOIN ValuePaths ON ValuePaths.ValuePath = V0.ValuePath_"+searchDefinition.RequestedCollectionId;
           
            StringBuilder postSearchSql = new StringBuilder();

            // OnlySignedDocuments keeps only files with a creation signature.
            if(searchDefinition.OnlySignedDocuments) {
                postSearchSql.Append(" WHERE HasCreationSignature=1");
            }

            // With both normal and deleted documents included, no Deleted filter is added; with
            // normal ones included it filters Deleted=0, otherwise Deleted=1.
            if(!searchDefinition.IncludeDeletedDocuments || !searchDefinition.IncludeNormalDocuments) {
                if(postSearchSql.Length > 0)
                    postSearchSql.Append(" AND ");
                else
                    postSearchSql.Append(" WHERE ");

                if(searchDefinition.IncludeNormalDocuments)
                    postSearchSql.Append("Deleted=0");
                else 
                    postSearchSql.Append("Deleted=1");
            }

            searchSql += postSearchSql.ToString();

            SqlSearchData data = new SqlSearchData();

            // Created on the connection that DoSearch then uses for the insert and the final
            // query.
            data.createSql = "CREATE TABLE "+TempTableName+"("+tempTableFields+")";
            data.insertSql = insertStatement;
            data.finalSql = searchSql;
            data.resultsFields = resultFields;
            data.hasRequestedCollection = hasRequestedCollection;
            
            return data;
        }

        /// <summary>
        /// The three statements and the field mapping produced by CreateInsertAndFinalSql.
        /// </summary>
        class SqlSearchData 
        {
            internal string createSql;
            internal string insertSql;
            internal string finalSql;
            internal int[] resultsFields;
            internal bool hasRequestedCollection;
        }

        /// <summary>
        /// Hashtable key that groups result rows by internal file id and requested collection path.
        /// Init lets DoSearch reuse one instance for lookups and allocate a new one only when
        /// storing. Example: (5, 3) hashes to 5*101+3 = 508, and (5, -1) to 504.
        /// </summary>
        class ResultEntryKey
        {
            int dbFileId;
            int collectionId;
            int hashCode;

            internal ResultEntryKey() {
            }

            internal ResultEntryKey(int dbFileId, int collectionId) {
                Init(dbFileId, collectionId);
            }

            internal void Init(int dbFileId, int collectionId) {
                this.dbFileId = dbFileId;
                this.collectionId = collectionId;
                hashCode = dbFileId * 101 + collectionId;
            }

            public override bool Equals(object obj) {
                ResultEntryKey other = obj as ResultEntryKey;
                return other != null && other.collectionId == collectionId && other.dbFileId == dbFileId;
            }

            public override int GetHashCode() {
                return hashCode;
            }
        }

        /// <summary>
        /// First int of every serialized ACL; CreateAccessControlList returns null for blobs
        /// without it.
        /// </summary>
        private const int AclMagic = 0xaacc11;
        /// <summary>
        /// Written after the magic number; reading skips it.
        /// </summary>
        private const int AclDataVersion = 0x100;
        /// <summary>
        /// Row cap for the search inserts; reaching it triggers the retry or
        /// TooManyResultEntriesException.
        /// </summary>
        private const int MaxSelectRows = 10000;
        /// <summary>
        /// The '#' prefix makes this a SQL Server local temporary table, visible only to the
        /// connection that created it, so each search, running on its own connection, has its own
        /// table.
        /// </summary>
        private const string TempTableName = "#TestTable";

        /// <summary>
        /// This method performs the search with the supplied search definition.
        /// </summary>
        /// <param name="searchDefinition">A search definition object defining the search.</param>
        /// <returns>A SearchResult object containing an array of search result entries.</returns>
        private SearchResult DoSearch(SearchDefinition searchDefinition,int maxSearchResultEntries, AsyncSearchInfo asyncSearchInfo)
        {
            // Runs the search under a reader lock on one connection. It builds the criteria SQL,
            // fills the temp table, runs the final query and groups its rows into result entries,
            // leaving out files the caller may not read.
            System.GC.WaitForPendingFinalizers();

            readerWriterLock.AcquireReaderLock(LockTimeout);
            try {
                DateTime	dtStart = DateTime.Now;

                SearchCriterionCollection searchItems = searchDefinition.SearchItems;

                int[]	returnedValuePaths = null;
                string	searchSql = null;

                // Projects are mapped to the integer ids that the value tables store.
                DbProjectId[]	requestedProjects = searchDefinition.GetProjects();
                int[]	requestedIntProjectIds = new int[requestedProjects.Length];
                for(int i=0; i<requestedIntProjectIds.Length; i++) {
                    requestedIntProjectIds[i] = GetProjectIntId(requestedProjects[i]);
                }

                // With criteria the search SQL comes from the nested collection builder; a null
                // result, or no criteria, falls back to searching all file roots.
                if(searchItems.Count > 0)
                    searchSql = CreateCollectionSql(searchItems,requestedIntProjectIds,out returnedValuePaths);

                // A criteria search keeps to the file filters too. Its matched path is the file's
                // root path, which holds the _filename value.
                if(searchSql != null && searchDefinition.GetFileFilters().Length > 0)
                    searchSql += " INNER JOIN (SELECT ValuePath FROM StringValues WHERE ValueIdentification="+filenameValueId+" AND ("+CreateFileFilterSql(searchDefinition.GetFileFilters())+")) FF ON FF.ValuePath=Criterion0.MatchedValuePath";

                if(searchSql == null) {
                    // Fallback: every file's root value path (parent -1), capped, filtered by the
                    // file name patterns and the projects.
                    searchSql = "SELECT TOP "+MaxSelectRows+" ValuePaths.ValuePath AS MatchedValuePath FROM ValuePaths";

                    string[] fileFilters = searchDefinition.GetFileFilters();

                    if(fileFilters.Length > 0) {
                        searchSql += " INNER JOIN (SELECT ValuePath FROM StringValues WHERE ValueIdentification="+filenameValueId+" AND (";
                        searchSql += CreateFileFilterSql(fileFilters);
                        searchSql += ")) FF ON FF.ValuePath=ValuePaths.ValuePath";
                    }

                    searchSql += " WHERE ValuePaths.ParentValuePath = -1";
                    if ( requestedIntProjectIds.Length > 0 ) {
                        if(requestedIntProjectIds.Length == 1)
                            searchSql += " AND ProjectId = "+requestedIntProjectIds[0];
                        else {
                            searchSql += " AND ProjectID IN(";
                            for ( int i = 0; i < requestedIntProjectIds.Length; i++ ) {
                                if( i > 0 )
                                    searchSql += ", ";
                        
                                searchSql += requestedIntProjectIds[i];
                            }

                            searchSql += ")";
                        }
                    }

                    // The fallback returns no collection paths.
                    returnedValuePaths = new int[0];
                }

                TimeSpan  timeSpanCreatingSql = DateTime.Now-dtStart;

                Hashtable	entryMap = new Hashtable();
                
                using ( IDbConnection  sqlconn = dbConnector.OpenConnection() ) {
                    using ( IDbCommand command = sqlconn.CreateCommand() ) {
                        // Publishing the command lets CancelSearch call Cancel on it from another
                        // thread.
                        if(asyncSearchInfo != null)
                            asyncSearchInfo.runningCommand = command;

                        DateTime dtStartSqlCreation = DateTime.Now;
                        SqlSearchData sqlData = CreateInsertAndFinalSql(searchSql,searchDefinition,returnedValuePaths,true);

                        // Create, insert and the final select run on one connection, as the temp
                        // table requires.
                        command.CommandText = sqlData.createSql;

                        int nRows = command.ExecuteNonQuery();
                        command.CommandText = sqlData.insertSql;
                        nRows = command.ExecuteNonQuery();

                        // Reaching the cap means the insert may have been cut short. The table is
                        // dropped and filled again with allowAdditionalCollections false, which
                        // adds fewer collection joins; if the cap is reached again the search
                        // fails.
                        if ( nRows >= MaxSelectRows ) {
                            // Retry without requested fields...
                            command.CommandText = "DROP TABLE " + TempTableName;
                            command.ExecuteNonQuery();

                            sqlData = CreateInsertAndFinalSql(searchSql,searchDefinition,returnedValuePaths,false);

                            command.CommandText = sqlData.createSql;
                            nRows = command.ExecuteNonQuery();
                            command.CommandText = sqlData.insertSql;
                            nRows = command.ExecuteNonQuery();

                            if(nRows >= MaxSelectRows)
                                throw new TooManyResultEntriesException();
                        }

                        bool hasRequestedCollection = sqlData.hasRequestedCollection;
                        int[] resultsFields = sqlData.resultsFields;

                        TimeSpan timeSpanProjectIds = DateTime.Now-dtStartSqlCreation;

                        command.CommandText = sqlData.finalSql;
                                            
                        ResultEntryKey cookie = new ResultEntryKey();

                        DateTime dtStartSql = DateTime.Now;

                        // Checked once before the final query; a cancel during an earlier
                        // statement interrupts it through IDbCommand.Cancel instead.
                        if(asyncSearchInfo != null && asyncSearchInfo.shouldCancel)
                            throw new SearchInterruptedException();

                        using ( IDataReader dataReader = command.ExecuteReader() ) {
                            DateTime	dtEndSql = DateTime.Now;
                                                
                            TimeSpan timeToExecuteSql = (dtEndSql - dtStartSql);

                            // Several rows can belong to one entry, one per element of a
                            // collection field; rows are grouped by file and requested collection
                            // path.
                            while ( dataReader.Read() ) {
                                int i = 0;
                                int valuePathIntDb = dataReader.GetInt32(i++);

                                int collectionValuePath = -1;
                                if(hasRequestedCollection)
                                    collectionValuePath = dataReader.GetInt32(i++);
                        
                                cookie.Init(valuePathIntDb,collectionValuePath);

                                SearchResult.ResultEntry resultEntry = (SearchResult.ResultEntry)entryMap[cookie];
                                bool newResultEntry = false;

                                if(resultEntry == null) {
                                    // The limit counts distinct entries, not rows.
                                    if(entryMap.Count >= maxSearchResultEntries)
                                        throw new TooManyResultEntriesException();

                                    // A row skipped for missing permission creates no entry, so
                                    // each later row of the same file is checked again.
                                    DbFileId fileId = new DbFileId(dataReader.GetGuid(i++));
                                    object acl = dataReader.GetValue(i++);
                                    // A file the caller may not read is left out of the result.
                                    if(!HasPermission(fileId,ResultsDbRights.Read))
                                        continue;
                                    string fileName = dataReader.GetString(i++);
                                    DbProjectId projectId = new DbProjectId(dataReader.GetGuid(i++));
                                    string entryCollectionKey = null;
                                    if(hasRequestedCollection)
                                        entryCollectionKey = dataReader.GetString(i++);

                                    // RequestedFields starts with one slot per resultsFields
                                    // entry; slots for -1 stay null.
                                    resultEntry = new SearchResult.ResultEntry(fileName, fileId, projectId, entryCollectionKey, new object[resultsFields.Length]);
                                
                                    // A fresh key is stored because cookie is reused for the next
                                    // row.
                                    entryMap[new ResultEntryKey(valuePathIntDb,collectionValuePath)] = resultEntry;
                                    newResultEntry = true;
                                } else {
                                    // Skips public id, ACL, file name, project id and, with a
                                    // requested collection, the collection key, to reach the field
                                    // columns.
                                    i += hasRequestedCollection ? 5 : 4;
                                }

                                object[] fieldValue = resultEntry.RequestedFields;

                                // Field values are read in resultsFields order; entries of -1 have
                                // no column.
                                for(int j=0; j<resultsFields.Length; j++) {
                                    int valueId = resultsFields[j];

                                    if(valueId >= 0) {
                                        if(newResultEntry)
                                            fieldValue[j] = dataReader.GetValue(i++);
                                        else {
                                            object addedValue = dataReader.GetValue(i++);

                                            int parentCollectionId = GetParentCollectionId(valueId);
                                            if(parentCollectionId != -1) {
                                                // Values of the requested collection are not merged,
                                                // since each of its elements already has its own
                                                // entry. Example: a field of another collection read
                                                // as 1.5 and then 2.0 becomes {1.5, 2.0}, and a
                                                // third row with 3.0 gives {1.5, 2.0, 3.0}.
                                                if(!hasRequestedCollection || searchDefinition.RequestedCollectionId != parentCollectionId) {
                                                    // The value is part of a collection. We need to concat.
                                                    if(fieldValue[j] is object[]) {
                                                        fieldValue[j] = ArrayUtilities.Add((object[])fieldValue[j],addedValue);
                                                    } else {
                                                        fieldValue[j] = new object[] {fieldValue[j],addedValue};
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            TimeSpan timeToReadSql = DateTime.Now-dtEndSql;

                            SearchResult.ResultEntry[] results = new SearchResult.ResultEntry[entryMap.Count];
                            entryMap.Values.CopyTo(results,0);

                            // The timing of each phase is written to the console.
                            Console.WriteLine("Build: {0}, Create: {1}, \n  Execute: {2}, Read: {3}",timeSpanCreatingSql, timeSpanProjectIds, timeToExecuteSql, timeToReadSql);

                            return new SearchResult(results);
                        }
                    }
                }
            } finally {
                readerWriterLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Synchronous search, without cancellation support.
        /// </summary>
        public SearchResult DoSearch(SearchDefinition searchDefinition, int maxSearchResultEntries)
        {
            return DoSearch(searchDefinition,maxSearchResultEntries, null);
        }

        /// <summary>
        /// Runs on a pool thread under the caller's session captured in AsyncSearchInfo, so
        /// permission checks see the same user. The result or exception is stored and the event set
        /// before the callback runs; exceptions from the callback are swallowed.
        /// </summary>
        private void StartAsyncSearch(object state)
        {
            AsyncSearchInfo info =(AsyncSearchInfo)state;

            try {
                using(SessionTracker.BeginSession(info.sessionAndContext))
                    info.searchResult = DoSearch(info.searchDefinition,info.maxResultEntries,info);
            } catch(Exception e) {
                info.exception = e;
            }

            info.finished = true;
            // Set before the callback runs, so an EndSearch called from inside the callback does
            // not block.
            info.waitEvent.Set();

            if(info.callback != null) {
                try {
                    info.callback.SearchFinished(info.asyncSearch);
                } catch(Exception) {
                    // catch all exceptions silently
                }
            }
        }

        /// <summary>
        /// Registers the search before queuing it, so EndSearch or CancelSearch can find it at
        /// once.
        /// </summary>
        public AsyncSearch BeginSearch(SearchDefinition searchDefinition, int maxSearchResultEntries, ISearchCallback callback)
        {
            AsyncSearchInfo	info = new AsyncSearchInfo(searchDefinition,maxSearchResultEntries,callback);

            lock(asyncSearches) {
                asyncSearches[info.asyncSearch] = info;
            }

            GaltaVan.Util.ThreadPoolEx.QueueUserWorkItem(new WaitCallback(this.StartAsyncSearch), info);
            return info.asyncSearch;
        }

        /// <summary>
        /// Removes the search and blocks until it finishes; an exception from the search is
        /// rethrown here. A handle can be ended or cancelled only once; a second call throws
        /// ArgumentException.
        /// </summary>
        public SearchResult EndSearch(AsyncSearch asyncSearch)
        {
            AsyncSearchInfo	info = null;

            lock(asyncSearches) {
                info = (AsyncSearchInfo)asyncSearches[asyncSearch];

                if(info == null)
                    throw new ArgumentException("The supplied asyncSearch argument does not identify a running asynchronous search.");

                asyncSearches.Remove(asyncSearch);
            }

            info.waitEvent.WaitOne();

            if(info.exception != null)
                throw info.exception;

            return info.searchResult;
        }
        
        /// <summary>
        /// Sets the cancel flag and keeps calling Cancel on the current command until the worker
        /// reports finished, yielding and then sleeping 20 ms between tries. The result is
        /// discarded.
        /// </summary>
        public void CancelSearch(AsyncSearch asyncSearch)
        {
            AsyncSearchInfo	info = null;

            lock(asyncSearches) {
                info = (AsyncSearchInfo)asyncSearches[asyncSearch];

                if(info == null)
                    throw new ArgumentException("The supplied asyncSearch argument does not identify a running asynchronous search.");

                asyncSearches.Remove(asyncSearch);
            }

            info.shouldCancel = true;
            while(!info.finished) {
                IDbCommand  command = info.runningCommand;

                if(command != null) {
                    try {
                        command.Cancel();
                    } catch {}
                }
                Thread.Sleep(0);

                if(!info.finished)
                    Thread.Sleep(20);
            }
        }
        #endregion

        #region AsyncSearch support
        /// <summary>
        /// State shared between the caller and the worker thread of one asynchronous search.
        /// </summary>
        class AsyncSearchInfo
        {
            /// <summary>
            /// Handles are numbered from 0 upward under a lock on the type, and the numbering is
            /// shared by all database instances.
            /// </summary>
            private static int lastAsyncId;

            internal AsyncSearch asyncSearch;
            internal bool shouldCancel;
            internal bool finished;

            /// <summary>
            /// Set by DoSearch once the command exists; CancelSearch reads it.
            /// </summary>
            internal IDbCommand  runningCommand;

            internal SearchDefinition searchDefinition;
            internal int	maxResultEntries;
            internal SearchResult	searchResult;
            internal Exception	exception;

            internal ISearchCallback callback;
            // The caller's session, under which the search runs on the pool thread.
            internal SessionAndContext sessionAndContext = SessionTracker.CurrentSessionAndContext;

            /// <summary>
            /// Set once when the search finishes; EndSearch waits on it.
            /// </summary>
            internal System.Threading.AutoResetEvent  waitEvent = new System.Threading.AutoResetEvent(false);

            internal AsyncSearchInfo(SearchDefinition searchDefinition, int maxResultEntries, ISearchCallback callback) 
            {
                lock(typeof(AsyncSearchInfo)) {
                    asyncSearch = new AsyncSearch(lastAsyncId++);
                }
                
                this.searchDefinition = searchDefinition;
                this.maxResultEntries = maxResultEntries;
                this.callback = callback;
            }
        }
        #endregion

        #region GetFileSet
        /// <summary>
        /// Retrive all info about a file entry.
        /// </summary>
        /// <param name="entryId">Id of the file</param>
        /// <param name="updateAccessTime">Whether the access time of the file should be updated</param>
        internal DbFileSet  GetFileSet(Guid entryId, bool updateAccessTime)
        {
            // Returns null rather than throwing when the id is unknown; GetFileTransferInterface
            // relies on that to treat the upload as new. With updateAccessTime the TimeAccessed
            // column is set to now on the same connection.
            string databaseFilename;
            DbProjectId	projectId;

            IDbConnection sqlconn = dbConnector.OpenConnection();
            
            try {
                using(IDbCommand cmd = sqlconn.CreateCommand()) {
                    cmd.CommandText = "select DatabaseFilename, ProjectId FROM ResultsFileInformation WHERE Id = '" + entryId.ToString() + "'";

                    using ( IDataReader dataReader = cmd.ExecuteReader() ) {
                        if ( dataReader.Read() ){
                            databaseFilename = dataReader.GetString(0);
                            projectId = new DbProjectId(dataReader.GetGuid(1));
                        } else
                            return null;
                    }
                                                            
                }

                if(updateAccessTime) {
                    using ( CommandBuilder cmdBuilder = new CommandBuilder(sqlconn) ) {
                        cmdBuilder.Append("UPDATE ResultsFileInformation SET ResultsFileInformation.TimeAccessed=");
                        cmdBuilder.AppendParameter(AbsTime.Now.ToDateTime());
                        cmdBuilder.Append(" WHERE Id=");
                        cmdBuilder.AppendParameter(entryId);
                        cmdBuilder.ExecuteNonQuery();
                    }
                }
                                                            
                return new DbFileSet(databaseFilename, projectId);
            } finally {
                // The connection is disposed on every path, including the early null return.
                if(sqlconn != null)
                    sqlconn.Dispose();
            }
        }
            
        #endregion

        /// <summary>
        /// Runs a SQL Server backup into a file named after the current minute. WITH INIT
        /// overwrites any backup sets already in a file of that name, so two backups in the same
        /// minute leave one.
        /// </summary>
        public void BackupNow(string backupDestination)
        {
            using ( IDbConnection connection = dbConnector.OpenConnection() ) {
                // Minute resolution, formatted with the invariant culture.
                string fileName = DateTime.Now.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);
                fileName = "ResultDb Backup "+fileName+".bak";
                fileName = System.IO.Path.Combine(backupDestination,fileName);

                using ( CommandBuilder commandBuilder = new CommandBuilder(connection) ) {
                    commandBuilder.Append("BACKUP DATABASE ");
                    commandBuilder.AppendParameter(DatabaseSettings.DbDatabaseName);
                    commandBuilder.Append(" TO DISK=");
                    commandBuilder.AppendParameter(fileName);
                    commandBuilder.Append(" WITH INIT");

                    commandBuilder.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes backup files older than KeepBackupDays by creation time; with 7, files created
        /// more than 7 days before now go. Errors for single files and for the whole run are logged
        /// and never thrown, so a failed cleanup does not stop the timer callback.
        /// </summary>
        private void DeleteOldBackups()
        {
            try {
                ResultsDbBackupSettings backupSettings = DatabaseSettings.BackupSettings;

                System.IO.DirectoryInfo directory =
                    new System.IO.DirectoryInfo(backupSettings.BackupLocation);
                // Only names in the pattern that BackupNow produces are considered.
                System.IO.FileInfo[] files =
                    directory.GetFiles("ResultDb Backup *.bak", System.IO.SearchOption.TopDirectoryOnly);

                DateTime cutoffDate = DateTime.Now.AddDays(-backupSettings.KeepBackupDays);

                foreach(System.IO.FileInfo file in files) {
                    // The file's creation time decides, not the time in its name.
                    if(file.CreationTime < cutoffDate) {
                        try {
                            file.Delete();
                        } catch(Exception e) {
                            if(ExceptionManager.IsFatalException(e))
                                ExceptionManager.UnexpectedException(e);

                            LabAssistantCore.StandardLogger.Error("Failed to delete backup file: " + file.Name, e);
                        }
                    }
                }
            } catch(Exception e) {
                if(ExceptionManager.IsFatalException(e))
                    ExceptionManager.UnexpectedException(e);

                LabAssistantCore.StandardLogger.Error("Failed to delete old backups.", e);
            }
        }

        TimerEx backupTimer;
        object backupLock = new object();
        bool runningBackup = false;

        /// <summary>
        /// Timer callback. The runningBackup flag lets only one callback run a backup without the
        /// lock being held during the backup itself. The settings decide whether a backup is due,
        /// and old backups are pruned only after a successful one.
        /// </summary>
        private void BackupTimerCallback(object state)
        {
            lock(backupLock) {
                if(runningBackup)
                    return;

                // Make sure backup is started for one thread at a time.
                // Note that we cannot hold the lock during the backup as flush operations etc.
                // would have to wait.
                runningBackup = true;
            }

            ResultsDbBackupSettings backupSettings = DatabaseSettings.BackupSettings;
            DateTime lastBackup = DatabaseSettings.LastBackupTime;
            // NeedBackup decides from the last recorded time whether a backup is due.
            if ( backupSettings.NeedBackup(lastBackup) ) {
                bool success = false;
                try {
                    BackupNow(backupSettings.BackupLocation);
                    success = true;
                } catch ( Exception e ) {
                    if(ExceptionManager.IsFatalException(e))
                        ExceptionManager.UnexpectedException(e);
                    LabAssistantCore.StandardLogger.Error("Failed to run backup.",e);
                }

                // The time is recorded whether or not the backup succeeded.
                DatabaseSettings.LastBackupTime = DateTime.Now;

                if(success)
                    DeleteOldBackups();
            }

            // Cleared under the same lock, so a later tick can start the next backup.
            lock(backupLock) {
                runningBackup = false;
            }
        }
    }
}
