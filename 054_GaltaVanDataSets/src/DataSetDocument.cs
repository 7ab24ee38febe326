#pragma warning disable 1591 // Ignore missing XML comments

/** Title: DataSetDocument
 * Description: Implements a Document inside a DataSet Value
 */

using System;

using GaltaVan.Util;
using GaltaVan.Documents;

namespace GaltaVan.DataSets
{
	/*=
	class {public abstract DataSetDocument extends .documents.Document}
	{
		ObjectId headedRoot {A headed valuepublic readaccess: getHeadedRoot = }
	}
	=*/

	/// <summary>
	/// Abstract base class for DataSets which contain documents.
	/// </summary>
	public abstract class DataSetDocument : Document
	{
		HeadedValue headedRoot;
		DataSet rootData;
		bool modifying;

		/// <summary>
		/// DataSetDocument for files which always are DataSets (such as BinaryDataSetFile).
		/// Derived classes should call, <see cref="Document.File"/>.<see cref="Document.InitRootReference()"/> in the
		/// constructor.
		/// </summary>
		/// <param name="file">Associated file.</param>
		/// <param name="headedRoot">Root of file's content.</param>
		/// <param name="srcFileInterface">The interface to the source file of this documents dataset (null if no source file exists).</param>
		/// <param name="defaultWriter">Default document writer.</param>
		/// <param name="isDirty">Document is dirty (i.e. unsaved).</param>
		protected DataSetDocument(AbstractFile file, HeadedValue headedRoot, SourceFileInterface srcFileInterface,
			IDocumentWriter defaultWriter, bool isDirty)
			: base(file, srcFileInterface, defaultWriter, isDirty)
		{
			this.headedRoot = headedRoot;
			rootData = headedRoot.Value;
			// Ties the file to the root's file id; throws if the file already carries a different
			// id.
			this.file = ValidateFile(file, false);

			if(rootData != null)
				rootData.ValueChanged.Add(new ValueChangedEventHandler(rootData_ValueChanged));

			// A document that opens dirty gets a fresh revision at once.
			if(IsDirty == true)
				NewRevision();
		}

		/// <summary>
		/// DataSetDocument for DataSetFiles.
		/// Derived classes should call, <see cref="Document.File"/>.<see cref="Document.InitRootReference( )"/> in the
		/// constructor.
		/// </summary>
		/// <param name="file">Associated DataSetFile.</param>
		/// <param name="headedRoot">Root of file's content.</param>
		/// <param name="defaultWriter">Default document writer.</param>
		protected DataSetDocument(AbstractFile file, HeadedValue headedRoot, IDocumentWriter defaultWriter)
			: base(file, defaultWriter)
		{
			this.headedRoot = headedRoot;
			this.rootData = headedRoot.Value;

			this.file = ValidateFile(file, false);

			if(rootData != null)
				rootData.ValueChanged.Add(new ValueChangedEventHandler(rootData_ValueChanged));

			if(IsDirty == true)
				NewRevision();
		}

		/// <summary>
		/// DataSetDocument for files which always are empty when opened (such as BinaryDataSetFile).
		/// Derived classes should call <see cref="Document.File"/>.<see cref="AbstractFile.InitRootReference( )"/> in the constructor.
		/// </summary>
		/// <param name="file">Associated DataSet file.</param>
		/// <param name="rootData">Root of file's content.</param>
		/// <param name="defaultWriter">Default document writer.</param>
		public DataSetDocument(AbstractFile file, DataSet rootData, IDocumentWriter defaultWriter) : base(file, defaultWriter)
		{
			this.rootData = rootData;
			this.headedRoot = new HeadedValue(rootData);

			FileWithId fileWithId = file as FileWithId;

			// Casts with as but dereferences without a null check, so this constructor requires a
			// FileWithId.
			if(fileWithId.FileId != Guid.Empty)
			{
				// Use fileId from file, if set
				headedRoot.FileId = fileWithId.FileId;
			}
			else
				// Set fileId to fileWithId
				this.file = fileWithId.SetFileId(headedRoot.FileId);
			
			rootData.ValueChanged.Add(new ValueChangedEventHandler(rootData_ValueChanged));

			if(IsDirty == true)
				NewRevision();
		}

		protected void BeginModify()
		{
			modifying = true;
		}

		protected void EndModify()
		{
			modifying = false;
		}

		/// <summary>
		/// The file id (persistent id) of the headed root.
		/// </summary>
		public Guid FileId
		{
			get
			{
				return headedRoot.FileId;
			}
		}

		/// <summary>
		/// The revision id of the headed root.
		/// </summary>
		public Guid RevisionId
		{
			get
			{
				return headedRoot.RevisionId;
			}
		}

		/// <summary>
		/// The headed root.
		/// </summary>
		public HeadedValue HeadedRoot
		{
			get
			{
				return headedRoot;
			}
		}

		/// <summary>
		/// Sets the headed root.
		/// </summary>
		/// <param name="value">The new HeadedValue.</param>
		protected void SetHeadedRoot(HeadedValue value)
		{
			headedRoot = value;

			if (headedRoot != null)
				rootData = headedRoot.Value;
			else
				rootData = null;

			DocumentRootReference.InvalidateRootReference(this);
		}

		/// <summary>
		/// The root data set
		/// </summary>
		public DataSet RootData
		{
			get
			{
				return rootData;
			}
		}

		/// <summary>
		/// A copied file takes the file's id or gets a new one; a moved file must keep the same id
		/// or have none.
		/// </summary>
		protected override AbstractFile ValidateFile(AbstractFile file, bool fileIsCopy)
		{
			FileWithId fileWithId = file as FileWithId;
			if(fileWithId != null)
			{
				if (fileIsCopy)
				{
					// The file's have been copied, make sure that the ids do not conflict

					if (fileWithId.FileId != Guid.Empty)
					{
						// Use fileId from file, if set
						headedRoot.FileId = fileWithId.FileId;
					}
					else
					{
						// Create new file id, and set fileId in file
						headedRoot.FileId = Guid.NewGuid();
						file = fileWithId.SetFileId(headedRoot.FileId);
					}

					DocumentRootReference.InvalidateRootReference(this);
				}
				else
				{
					// The document is just moved, make sure old and new file have the same id

					if (fileWithId.FileId != Guid.Empty && fileWithId.FileId != headedRoot.FileId)
						throw new ArgumentException("Cannot move a DataSetDocument to a file with an unmatching id.");

					if (fileWithId.FileId == Guid.Empty)
						// Set fileId in file
						file = fileWithId.SetFileId(headedRoot.FileId);
				}
			}

			return file;
		}

		/// <summary>
		/// Generates a new revision on the root but clears the file's revision id, so the file
		/// holds no revision id while dirty.
		/// </summary>
		private void NewRevision()
		{
			headedRoot.NewRevision();
			file = ValidateFile(file, false);

			// We do not yet want to create a valid revision id, so invalidate. 
			file = file.SetRevisionId(Guid.Empty);
		}

		protected override void SetIsDirty(bool value)
		{
			// A new revision is made only on the clean-to-dirty transition, not for every
			// modification.
			if (value && !IsDirty)
			{
				// No revision id has been set if a modification has been performed, so make a new fileId and RevisionId

				NewRevision();
			}

			base.SetIsDirty (value);
		}

		private void rootData_ValueChanged(object source, ValueChangedEventArgs e)
		{
			// Changes made between BeginModify and EndModify do not mark the document dirty.
			if (!modifying && !IsDirty)
				SetIsDirty(true);
		}
	
	
	}
}
#pragma warning restore 1591
