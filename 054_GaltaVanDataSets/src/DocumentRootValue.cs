/*
 * Wraps a document file as a root value that either holds a resolved DocumentRootReference or only
 * a file, id, revision and time origin. getValue saves whichever form is present as a DataSet with
 * "file", "fileId", "revisionId" and an optional "timeOrigin". setValue reads that layout back and
 * drops any resolved reference. Resolve must then run to look the reference up again from the
 * stored file.
 */
using System;
using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.Documents;

namespace GaltaVan.DataSets
{
	#region DocumentRootValue
	/// <summary>
	/// A class that wraps a complete file.
	/// </summary>
	[Serializable()]
	public class DocumentRootValue : DataSetRootValue
	{
		#region Constructors

		// Inherited contructor
		protected DocumentRootValue(DataType type) : base(type)
		{
		}

		// To be used by inherited class
		protected DocumentRootValue(RootReference rootReference, DataType type) : base(type)
		{
			if (rootReference == null)
				throw new ArgumentNullException("rootReference");
			// The cast throws InvalidCastException for any RootReference that is not a
			// DocumentRootReference.
			this.rootReference = (DocumentRootReference) rootReference;
			rootReferenceResolved = true;
		}

		// To be used by inherited class
		protected DocumentRootValue(DocumentRootValue other, DataType type) : base(type)
		{
			if (other == null)
				throw new ArgumentNullException("other");

			rootReference = other.rootReference;
			file = other.file;
			id = other.id;
			revisionId = other.revisionId;
			timeOrigin = other.timeOrigin;
			rootReferenceResolved = other.rootReferenceResolved;
		}

		public DocumentRootValue() : base (fileRootType)
		{
		}

		public DocumentRootValue(DocumentRootReference rootReference) : this(rootReference, fileRootType)
		{
		}

		public DocumentRootValue(RootReference rootReference) : this(rootReference, fileRootType)
		{
		}

		public DocumentRootValue(DocumentRootValue other) : this(other, fileRootType)
		{
		}
		#endregion
		#region cloneMe
		protected override Value cloneMe()
		{
			return new DocumentRootValue(this);
		}
		#endregion
		#region resolve
		public override void Resolve(bool allowUI, bool forceUpdate)
		{
			// Resolve does nothing when a reference is already held, unless forceUpdate is set.
			if (rootReference == null || forceUpdate)
			{
				// Unqualified or missing files are never looked up, so any existing reference is
				// kept for them even when forceUpdate is set.
				if (file != null && !(file is UnqualifiedFile))
				{
					rootReference = null;
					Type rootReferenceType = null;
					try
					{
						rootReference = DocumentRootReference.GetRootReference(file, id, revisionId, rootReferenceType, 
							false, allowUI);
					}
					catch (System.IO.IOException)
					{
						// An IO failure leaves the value unresolved instead of propagating.
						rootReference = null;
					}				
				}
			}
		}
		#endregion
		#region new methods: rootReference, rootData, file, rootName
		public override RootReference RootReference
		{
			get { return rootReference; }
		}

		public override DataSet RootData
		{
			get { 
				if (rootReference != null)
					return rootReference.RootData; 
				else 
					return null;
			}
		}

		/// <summary>
		/// Prefers the resolved reference's file and falls back to the stored file only while
		/// unresolved.
		/// </summary>
		public AbstractFile File
		{
			get 
			{ 
				if (rootReference != null)
					return rootReference.File;
				else
					return file;
			}
		}

		private bool HasQualifiedFile
		{
			get 
			{ 
				return !(file is UnqualifiedFile);
			}
		}

		public override String RootName
		{
			get 
			{ 
				if (rootReference != null)
					return rootReference.Name;
				else
					return file.Name; 
			}		
		}	

		public string FullRootName
		{
			get 
			{ 
				if (rootReference != null)
					return rootReference.File.FullName;
				else
					return file.FullName; 
			}		
		}	
		#endregion
		#region getValue/setValue
		protected override Value getValue()
		{
			DataSet result = new DataSet();
			result.BeginBuild();
			if (rootReference != null)
			{
				// The file entry is marked constant before it is added. The whole result is also
				// marked constant after EndBuild.
				Value fileValue = AbstractFileConverter.CreateDataSet(rootReference.File);
				fileValue.IsConstant = true;
				result.addValue(fileValue, "file");
				result.setString("fileId", rootReference.FileId.ToString());
				result.setString("revisionId", rootReference.RevisionId.ToString());
				AbsTime rrTimeOrigin = rootReference.TimeOrigin;
				// The time origin is written only when valid. setValue reads a missing entry back
				// as AbsTime.Undefined.
				if (rrTimeOrigin.Valid)
					result.setTime("timeOrigin", rootReference.TimeOrigin.ToDouble());
			}
			else
			{
				result.addValue(AbstractFileConverter.CreateDataSet(file), "file");
				result.setString("fileId", id.ToString());
				result.setString("revisionId", revisionId.ToString());
				if (timeOrigin.Valid)
					result.setTime("timeOrigin", timeOrigin.ToDouble());
			}
			result.EndBuild();
			result.IsConstant = true;
			return result;
		}

		protected override void setValue(Value value)
		{
			try
			{
				// A value that is not a DataSet fails this cast, and the cast failure is rethrown
				// as DataSetException.
				DataSet dataSet = (DataSet) value;
				Value fileValue = dataSet.getValueWeak("file");
				if (fileValue != null)
					file = AbstractFileConverter.CreateFile(fileValue);
				else
				{
					// Backward compatibility
					StringValue filePathValue = dataSet.getValueWeak("filePath") as StringValue;
					// Older layouts are tried in order: "filePath", then "fileName", and only then
					// "name", which makes an UnqualifiedFile.
					if (filePathValue == null)
						filePathValue = dataSet.getValueWeak("fileName") as StringValue;
					if (filePathValue != null)
						file = new DiskFile(filePathValue.Get());
					else
						file = new UnqualifiedFile(dataSet.getString("name"));
				}

				id = new Guid(dataSet.getString("fileId"));
				revisionId = new Guid(dataSet.getString("revisionId"));

				// Compatibility
				if (dataSet.exists("timeOrigin"))
					timeOrigin = AbsTime.FromDouble(dataSet.getRawTime("timeOrigin"));
				else
					timeOrigin = AbsTime.Undefined;

				// Clearing the reference makes the next Resolve look it up again from the fields
				// just read.
				rootReference = null;
				rootReferenceResolved = false;
			}
			catch (InvalidCastException)
			{
				throw new DataSetException();
			}
		}
		#endregion

		#region register type
		public static void RegisterType()
		{
			DataTypeManager.register(fileRootType);
		}
		#endregion
		#region Variables
		/// <summary>
		/// Registered under the name "DocumentRoot" by RegisterType, and shared by every instance
		/// built through the public constructors.
		/// </summary>
		private static DataType fileRootType = new WrappedType("DocumentRoot", typeof(DocumentRootValue));	
		protected AbstractFile file;
		private Guid id;
		private Guid revisionId;
		protected AbsTime timeOrigin;
		protected DocumentRootReference rootReference;
		protected bool rootReferenceResolved = false;
		#endregion
	}
	#endregion
}
