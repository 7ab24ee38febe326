namespace GaltaVan.DataSets
{
	using System;
	using System.Collections;

	using GaltaVan.Util;
	using GaltaVan.Documents;
	using System.IO;

	/// <summary>
	///	GaltaVan.DataSets.DocumentRootReference is the definition class for
	///	GaltaVan.DataSets.DocumentRootReference.
	///	This class stores the file pointing to the document,
	///	and maintains a reference to its content.
	/// </summary>
	public class DocumentRootReference : DataSetRootReference {
		private AbstractFile file;
		private Type documentType;
		private Guid fileId, revisionId;
		private bool trackDocument;
		private int valuesChangeCount;
		private DataSetDocument document;

		private Object syncRoot = new Object();

		internal DocumentRootReference(AbstractFile file, Type documentType, bool trackDocument)
		{
			// The document is read eagerly so the constructor fails with an IOException when the
			// file does not hold a DataSetDocument.
			this.document = DocumentManager.ReadDocument(file, documentType) as DataSetDocument;
			if (this.document == null)
				throw new System.IO.IOException("Document was not a DataSetDocument");
			HeadedValue root = document.HeadedRoot;
			// File and type are taken from the loaded document rather than the arguments, so they
			// reflect what was actually read.
			this.file = document.File;
			this.documentType = document.GetType();
			this.fileId = root.FileId;
			this.revisionId = root.RevisionId;
			this.trackDocument = trackDocument;
		}

		protected internal DocumentRootReference(DataSetDocument doc, bool trackDocument) {
			this.file = doc.File;
			this.documentType = doc.GetType();
			this.document = doc;
			HeadedValue root = doc.HeadedRoot;
			this.fileId = root.FileId;
			this.revisionId = root.RevisionId;
			this.trackDocument = trackDocument;
		}

		public override int ValuesChangeCount {
			get {
				return this.valuesChangeCount;
			}
		}

		private EventDispatcher
			nameChanged = new EventDispatcher();

		public override EventHandlerCollection NameChanged
		{
			get
			{
				return this.nameChanged.Collection;
			}
		}

		private EventDispatcher
			valuesChanged = new EventDispatcher();

		public override EventHandlerCollection ValuesChanged
		{
			get
			{
				return this.valuesChanged.Collection;
			}
		}

		protected virtual void OnValuesChanged( System.EventArgs e ) {
			// The counter is raised before listeners run, so a handler already sees the new count.
			this.valuesChangeCount++;
			this.valuesChanged.Invoke( this, e );
		}

		/// <summary>
		///	Returns a list of DocumentRootReferences.
		///	<seealso cref="DataSetDocument"/>
		/// </summary>
		/// <returns>A list of DocumentRootReferences. If no DocumentRootReferences exists, an empty list is returned.</returns>
		public static DocumentRootReference[] GetRootReferences() {
			// Locks the document manager so its document list stays stable while non-tracking
			// references are collected.
			lock (DocumentManager.SyncRoot) {
				IDocument[] docs = DocumentManager.Documents;
				ArrayList dsrefs = new ArrayList();
				for (int i = 0; i < docs.Length; i++) {
					DataSetDocument doc = docs[i] as DataSetDocument;
					if (doc != null) {
						DocumentRootReference dsref = GetRootReference( doc, false );
						dsrefs.Add( dsref );
					}
				}
				return (DocumentRootReference[])dsrefs.ToArray(typeof(DocumentRootReference));
			}
		}


		/// <summary>
		///	Retrieves the (shared) DocumentRootReference related to document.
		///	If no such document root reference exists, it is created.
		///	<seealso cref="DataSetDocument"/>
		/// </summary>
		/// <param name="doc"> Document that we wish to reference, in its current version</param>
		/// <returns>The shared DocumentRootReference for the document and tracking mode.</returns>
		public static DocumentRootReference GetRootReference(
			DataSetDocument doc, bool trackDocument
		)
		{
			// Lookup and creation happen under one lock so two callers cannot create two shared
			// references for the same document and mode.
			lock (RootReferenceManager.SyncRoot) {
				foreach (RootReference rootref in RootReferenceManager.GetRootReferences()) {
					DocumentRootReference docRootRef = rootref as DocumentRootReference;
					// Matching is by document identity and tracking mode; the same document can
					// have one tracking and one non-tracking reference.
					if (docRootRef != null && docRootRef.Document == doc
						&& docRootRef.IsTracking == trackDocument)
						return docRootRef;
				}
				DocumentRootReference dsref = new DocumentRootReference( doc, trackDocument );
				RootReferenceManager.AddRootReference( dsref );
				return dsref;
			}
		}

		public static DocumentRootReference GetRootReference(
			AbstractFile file, Type documentType, bool trackDocument
		)
		{
			lock (RootReferenceManager.SyncRoot) {
				foreach (RootReference rootref in RootReferenceManager.GetRootReferences()) {
					DocumentRootReference docRootRef = rootref as DocumentRootReference;
					// Here matching is by file only, so a reference created for another document
					// type on the same file is returned as is.
					if (docRootRef != null && docRootRef.File.Equals( file ) &&
						docRootRef.IsTracking == trackDocument)
						return docRootRef;
				}
				DocumentRootReference dsref = new DocumentRootReference( file, documentType, trackDocument );
				RootReferenceManager.AddRootReference( dsref );

				return dsref;
			}
		}

		public static DocumentRootReference GetRootReference(
			AbstractFile file, Guid id, Guid revisionId, Type documentType,
			bool trackDocument,
			bool allowUI )
		{
			// The id, revision and UI arguments are not used for lookup; only the file, type and
			// tracking mode matter.
			DocumentRootReference dsref = GetRootReference( file, documentType, trackDocument );
			return dsref;
		}

		/// <summary>
		///	Notifies context that the specified document or its underlying data files have been modified.
		/// </summary>
		/// <param name="doc"> Modified document. </param>
		internal static void InvalidateRootReference( DataSetDocument doc ) {
			// Holds the manager lock so the set of references cannot change while their identity
			// fields are updated.
			lock (RootReferenceManager.SyncRoot) {
				foreach (RootReference rootref in RootReferenceManager.GetRootReferences()) {
					DocumentRootReference dsref = rootref as DocumentRootReference;
					if (dsref != null && dsref.Document == doc) {
						// A tracking reference follows the live document, so it only refreshes the
						// file and revision identity and keeps the document.
						if (dsref.IsTracking) {
							dsref.fileId = doc.FileId;
							dsref.revisionId = doc.RevisionId;
							dsref.file = doc.File;
						}
						else {
							// A non-tracking reference is a snapshot; dropping the document forces
							// the next access to reload it from the file, and listeners are told
							// the values may differ.
							dsref.document = null;
							dsref.OnValuesChanged( EventArgs.Empty );
						}
					}
				}
			}
		}

		/// <summary>
		///	Returns a name of this object.
		///	This is not guarenteed to be unique, and is NOT to be
		///	used as an identificator.
		/// </summary>
		/// <returns>file name</returns>
		public override string Name
		{
			get
			{
				lock (syncRoot) {
					return file.Name;
				}
			}
		}

		public override Value GetValue( string path ) {
			lock (syncRoot) {
				UpdateDocumentRoot();

				if (document != null)
					return document.RootData.getValue( path );

				throw new DataSetException( "Cannot resolve document root." );
			}
		}

		public override string GetLocalizedPath( string path ) {
			lock (syncRoot) {
				UpdateDocumentRoot();

				if (document != null)
					return document.RootData.getLocalizedPath( path );

				throw new DataSetException( "Cannot resolve document root." );
			}
		}

		/// <summary>
		///	Returns the paths of the values in the document root data.
		/// </summary>
		/// <returns>The value paths, or an empty array if the document root cannot be resolved.</returns>
		public override LocalizedPath[] GetValuePaths( IDataSetFilter filter, bool recurse, bool onlyIncludeLocalizedValues ) {
			lock (syncRoot) {
				UpdateDocumentRoot();

				if (document != null) {
					DataSet data = document.RootData;
					// The root data is locked for the listing so paths come from a consistent
					// state.
					using (data.Lock( 1 ))
						return data.GetValuePaths( filter, recurse, onlyIncludeLocalizedValues );
				}
				return new LocalizedPath[0];
			}
		}

		public override GaltaVan.Util.AbsTime TimeOrigin
		{
			get
			{
				lock (syncRoot) {
					UpdateDocumentRoot();

					if (document != null) {
						double t = document.HeadedRoot.getTimeOrigin();
						// A stored origin of zero is treated as no origin and reported as
						// Undefined.
						if (t != 0)
							return GaltaVan.Util.AbsTime.FromDouble( t );
					}
					return GaltaVan.Util.AbsTime.Undefined;
				}
			}
		}

		/// <summary>
		/// Reloads the document only when it has been dropped by invalidation or never loaded; a
		/// failed load or a non-DataSetDocument result leaves document null, so callers must handle
		/// null or throw themselves.
		/// </summary>
		protected virtual void UpdateDocumentRoot()
		{
			if (document == null) {
				try {
					// Unqualified files are never loaded here, so such a reference stays empty
					// until a document is supplied.
					if (file is GaltaVan.Documents.UnqualifiedFile)
						return; // Don't even try to load document from network, etc.
				
					Type[] types =
						documentType == null ? null : new Type[]{ documentType };
					IDocument tmpDoc = GaltaVan.Documents.DocumentManager.ReadDocument(file, types );
					if (!(tmpDoc is DataSetDocument))
						return;
					document = (DataSetDocument)tmpDoc;
					HeadedValue root = document.HeadedRoot;
					fileId = root.FileId;
					revisionId = root.RevisionId;
				}
				catch( IOException ) {}
			}
		}

		/// <summary>
		///	Returns the data of this object.
		/// </summary>
		/// <returns>Returns the data of this object.</returns>
		public override DataSet RootData {
			// Unlike GetValue, this getter takes no lock and returns null when the document cannot
			// be resolved.
			get {
				UpdateDocumentRoot();

				if (document != null)
					return document.RootData;
				return null;
			}
		}

		public virtual HeadedValue HeadedRoot
		{
			get
			{
				UpdateDocumentRoot();

				if (document != null)
					return document.HeadedRoot;
			    return null;
			}
		} 

		/// <summary>
		///	Returns the file the document is found in;
		///	either from the current document or from the file used to create this document
		/// </summary>
		/// <returns>Document file handle, or an empty file handle.</returns>
		public AbstractFile File
		{
			get {
				// Once the document is dropped, the file stored at construction or last
				// invalidation is returned.
				if (document == null)
					return file;
				return document.File;
			}
		}

		public Guid FileId {
			get {
				return this.fileId;
			}
		}

		public Guid RevisionId {
			get {
				return this.revisionId;
			}
		}

		/**
		 * Returns the type of the document of this object
		 * @return Returns the type of the document of this object
		 */
		public Type DocumentType
		{
			get {
				return documentType;
			}
		}

		public IDocument Document
		{
			get
			{
				return this.document;
			}
		}

		protected void SetDocument( DataSetDocument doc )
		{
			this.document = doc;
			// Reads the file from the field just assigned, so doc must not be null.
			this.file = document.File;
			this.documentType = doc.GetType();
			HeadedValue root = doc.HeadedRoot;
			this.fileId = root.FileId;
			this.revisionId = root.RevisionId;
		}

		public override bool IsTracking
		{
			get
			{
				return this.trackDocument;
			}
		}

		public override RootReference StartTracking()
		{
			// Switching mode returns the shared reference for the other mode; this instance itself
			// never changes mode. If the document was dropped, the lookup is done by file and
			// document type.
			if( !trackDocument ) {
				DataSetDocument doc = document;
				if (doc == null)
					return GetRootReference( file, documentType, true );
				return GetRootReference( doc, true );
			}
			return this;
		}

		public override RootReference StopTracking()
		{
			if( trackDocument )
				return GetRootReference( document, false );
			return this;
		}
	}
}
