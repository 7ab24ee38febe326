using System;
using System.IO;
using System.Globalization;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Contract that clients use to browse, search, sign and secure stored documents.
	/// </summary>
	public interface IResultsDatabase
	{
		EventHandlerCollection SearchableCollectionChanged {get;}

		EventHandlerCollection ProjectsChanged {get;}

		/// <summary>
		/// The collection depends on the culture that is passed in.
		/// </summary>
		SearchableCollection GetSearchableCollection(CultureInfo language);

		DbProject GetProjectRoot();

		string GetProjectPath(DbProjectId projectId);

		DbProjectId CreateProject(string projectPath);

		DbProjectId GetProjectId(string projectPath);

		void RenameProject(DbProjectId projectId, string newName);

		void MoveProject(DbProjectId projectId,	DbProjectId	destProjectId);

		void RenameFile(DbFileId fileId, string	newName);

		void MoveFile(DbFileId fileId, DbProjectId destProjectId);

		void MoveFiles(DbFileId[] fileIds, DbProjectId destProjectId);

		void DeleteFile(DbFileId fileId, bool deletePermanently);

		void DeleteFiles(DbFileId[] fileIds, bool deletePermanently);

		void DeleteProject(DbProjectId projectId, bool deletePermanently);

		/// <summary>
		/// Search that blocks until done. maxSearchResultEntries caps the number of entries
		/// returned.
		/// </summary>
		SearchResult DoSearch(SearchDefinition searchDefinition, int maxSearchResultEntries);

		/// <summary>
		/// Starts a search and returns a handle. The callback is told when it finishes, and
		/// EndSearch then returns the result.
		/// </summary>
		AsyncSearch BeginSearch(SearchDefinition searchDefinition, int maxSearchResultEntries, ISearchCallback callback);

		SearchResult EndSearch(AsyncSearch asyncSearch);

		/// <summary>
		/// Uses the same handle that BeginSearch returned. Handles compare by search id.
		/// </summary>
		void CancelSearch(AsyncSearch asyncSearch);

		/// <summary>
		/// The returned interface finishes the upload. Call EndTransfer to commit it, or
		/// TransferFailed to discard it.
		/// </summary>
		IFileTransferInterface GetFileTransferInterface(string entryName, string project, DbFileId entryId,
            Guid revisionId, bool allowDuplicates, bool createProject, string idIndexer, byte[] additionalIndexerData,
			SigningInfo signature);

		DbEntryData GetEntryData(DbFileId fileId);
		
		/// <summary>
		/// Gets the children of a given project.
		/// </summary>
		/// <param name="projectId">
		/// The project to get the children from.
		/// </param>
		/// <param name="recurse">
		/// If set to true, all all child objects and all child object's
		/// children, etc are returned. If false, only the objects immediate
		/// children are returned.
		/// </param>
		object[] GetChildren(DbProjectId projectId, bool recurse);

		/// <summary>
		/// Returns any signatures associated with the given document.
		/// </summary>
		/// <param name="fileId">document to get signatures for.</param>
		/// <returns>any signatures associated with the given document.</returns>
		SignatureInfo[]	GetSignatures(DbFileId fileId);

		/// <summary>
		/// Adds the given signature to the given document.
		/// </summary>
		/// <param name="fileId">document to sign.</param>
		/// <param name="signature">the signature.</param>
		void AddSignature(DbFileId fileId, SigningInfo signature);

		/// <summary>
		/// Gets the RevisionInfo for a given document revision.
		/// </summary>
		/// <param name="fileId">document to get revision info for.</param>
		/// <param name="revisionId">revision to get info for.</param>
		/// <returns>the revision info.</returns>
		RevisionInfo GetRevisionInfo(DbFileId fileId, Guid revisionId);

        /// <summary>
        /// Returns a EventHandlerCollection for the FileModified event for the file.
        /// </summary>
        /// <param name="dbFileId">file to return collection for.</param>
        /// <returns>the collection.</returns>
        DbFileEventHandlerCollection GetFileModifiedCollection(DbFileId dbFileId);

        /// <summary>
        /// Returns the checkout as an acquired remote resource.
        /// </summary>
        AcquiredRemoteResource CheckOutFile(DbFileId fileId);

        DbFileEventHandlerCollection GetSignatureAddedCollection(DbFileId fileId);

        /// <summary>
		/// Opens a file for reading.
		/// </summary>
		/// <param name="fileId">The id of the file to open.</param>
		/// <param name="streamName">The stream to open</param>
		/// <returns>A stream to read from.</returns>
		System.IO.Stream OpenRead(DbFileId fileId, string streamName);

		/// <summary>
		/// Opens a specific revision of a file for reading.
		/// </summary>
		/// <param name="fileId">The id of the file to open.</param>
		/// <param name="revisionId">The revision of the file to open.</param>
		/// <param name="streamName">The stream to open</param>
		/// <returns>A stream to read from.</returns>
		System.IO.Stream OpenRead(DbFileId fileId, Guid revisionId, string streamName);

        /// <summary>
        /// Reserved names can be counted as existing through Exists with includeReservedFiles set.
        /// </summary>
        void ReserveFile(string project, string fileName);

        void ReleaseReservedFile(string project, string name);

		/// <summary>
		/// Checks if a given file or folder exists.
		/// </summary>
		bool Exists(string project, string name, bool includeReservedFiles);

		/// <summary>
		/// Access control can be set per file or per project. The hierarchy overloads return
		/// arrays.
		/// </summary>
		void SetAccessControlList(DbFileId fileId, AccessControlList acl);
		void SetAccessControlList(DbProjectId projectId, AccessControlList	acl);
		AccessControlList GetAccessControlList(DbFileId	fileId);
		AccessControlList[]	GetAccessControlListHierarchy(DbFileId fileId);
		AccessControlList GetAccessControlList(DbProjectId	projectId);
		AccessControlList[]	GetAccessControlListHierarchy(DbProjectId projectId);

		/// <summary>
		/// Checks if a user have the given permission for the given file.
		/// </summary>
		bool HasPermission(UserId entityId,	DbFileId fileId, PermissionId permissionId);

		/// <summary>
		/// Checks if a user has the given permission for the given project.
		/// </summary>
		bool HasPermission(UserId entityId,	DbProjectId projectId, PermissionId	permissionId);

		/// <summary>
		/// Checks if the current user has the given permission for the given file.
		/// </summary>
		bool HasPermission(DbFileId	fileId,	PermissionId permissionId);

		/// <summary>
		/// Checks	if the	current user has the given	permission	for	the given project.
		/// </summary>
		bool HasPermission(DbProjectId projectId, PermissionId permissionId);
        /// <summary>
        /// Acts on the children of the given project.
        /// </summary>
        void ResetChildPermissions(DbProjectId projectId);

        /// <summary>
        /// Initiates an immediate backup of the underlying database to 
        /// the specified destination folder. 
        /// </summary>
        void BackupNow(string backupDestination);
    }
}
