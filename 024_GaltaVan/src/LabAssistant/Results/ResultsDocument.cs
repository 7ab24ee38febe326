/*
 * Wraps an experiment's results DataSet as a document that can be saved, signed and audited. Every
 * constructor runs Init, which copies the project from a DbFile into the data, sets up baseline
 * tracking on tables, attaches an audit change logger when the user manager is connected with
 * audit trails enabled, and registers the document with DocumentManager. Commits go either through
 * the base writer or, when a signature is given, through an ISignedDocumentWriter that also
 * receives the audit text built by PreCommit. A results-database edit lock is taken by
 * AcquireEditResource and held until a commit or a discard releases it. Static helpers read
 * related device ids and the audit entry range, either from the data or from a binary stream in a
 * DbFile, and map signal paths to sample keys.
 */
using System;
using System.Collections;
using System.IO;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.DataSets.Logger;
using GaltaVan.LabAssistant.ResultsDb;

namespace GaltaVan.LabAssistant.Results
{
    public class ResultsDocument : DataSetDocument, ISignedDocument
	{
		/// <summary>
		/// Shared by every document in the process and incremented before use, so the first default
		/// name gets 1, the second 2, and so on.
		/// </summary>
		static private int resultsFileNo = 0;

		/// <summary>
		/// Each related object id is stored as this many raw bytes in the related objects stream.
		/// </summary>
		private const int AcoIdSize = 16;

		/// <summary>
		/// A single writer instance is shared by all documents that use the constructors below.
		/// </summary>
		static LabAssistantResultsFileWriter defaultWriter = new LabAssistantResultsFileWriter();
		public ResultsDocument( HeadedValue headedData ) :
			base(new UnqualifiedFile( getDefaultResultsName() ), headedData, defaultWriter)
		{
			Init();
		}

		public ResultsDocument( DataSet resultsData )
			: this( new HeadedValue( resultsData ) )
		{
		}

		public ResultsDocument( DataSet resultsData, double timeOrigin )
			: this( new HeadedValue( resultsData, timeOrigin ) )
		{ 
        }

        public ResultsDocument(AbstractFile file, HeadedValue headedData,
            SourceFileInterface srcFileInterface, bool isDirty)
            : base(file, headedData, srcFileInterface, defaultWriter, isDirty)
        {
            Init();
            SetIsDirty(isDirty);
        }

		/// <summary>
		/// Runs at the end of every constructor, after the base class has set RootData and file.
		/// </summary>
		private void Init()
		{
			// The setup edits are bracketed by BeginModify/EndModify so they are applied as one
			// modification.
			BeginModify();

            // Initialize the project from the DB file, if the project value exists
            StringValue projectValue = RootData.getValueWeak("experimentInfo.administrative.project") as StringValue;
            if (file is DbFile && projectValue != null)
            {
                projectValue.Set(((DbFile)file).Project);
            }

            // This must run before the change logger is created, so baseline setup edits are not
            // recorded as user changes.
            createAndTrackBaselines(RootData);
            UpdateProject();

			EndModify();

			if (UserManagerProxy.Current.IsConnected && UserManagerProxy.Current.EnableAuditTrails)
			{
				// We should track data changes in an audit trail.
				changeLogger = new ValueChangeLogger( RootData );
			}

			// Reset after setup; a constructor given an explicit dirty state restores it afterwards.
			SetIsDirty( false );

			// The document is registered only after setup is complete and the dirty flag has been
			// reset.
			DocumentManager.AddDocument( this );
		}
        
        /// <summary>
        /// Renaming or re-saving can change the file to a DbFile with a different project, so the
        /// project field is refreshed after the base handling.
        /// </summary>
        protected override void OnFileChanged(DocumentFileEventArgs e)
        {
            base.OnFileChanged(e);
            UpdateProject();
        }

       
        /// <summary>
        /// Gathers the acoId string of each device under "devices" and skips any device that lacks
        /// one. It returns null when either audit entry number is missing. When there are no
        /// devices but both numbers exist, it returns an object holding an empty id array.
        /// </summary>
        public static ResultsRelatedObjects GetRelatedObjectsFromResultsData(DataSet rootData)
        {
            DataSet deviceData = rootData.getValueWeak("devices") as DataSet;
            ArrayList deviceIds = new ArrayList();
            if (deviceData != null)
            {
                foreach (string deviceKey in deviceData.getKeys())
                {
                    StringValue v = deviceData.getValueWeak(deviceKey + ".devInfo.acoId") as StringValue;
                    if (v != null && v.Get() != null)
                    {
                        deviceIds.Add(v.Get());
                    }
                }
            }

            LongValue tableStartEntryObj = rootData.getValueWeak("experimentInfo.auditStartEntryNo") as LongValue;
            LongValue tableEndEntryObj = rootData.getValueWeak("experimentInfo.auditEndEntryNo") as LongValue;

            if (tableStartEntryObj != null && tableEndEntryObj != null)
            {
                AcoId[] relatedObjectIds = new AcoId[deviceIds.Count];

                for (int i = 0; i < deviceIds.Count; i++)
                    relatedObjectIds[i] = new AcoId((string)deviceIds[i]);

                return new ResultsRelatedObjects(relatedObjectIds, tableStartEntryObj.GetRaw(), tableEndEntryObj.GetRaw());

            }
            else
                return null;

        }

        /// <summary>
        /// The expected stream layout is an Int32 magic, an Int32 size that is skipped, Int64 start
        /// and Int64 end entry numbers, an Int32 count n, and then n ids of AcoIdSize bytes each.
        /// For n = 2 that is 4+4+8+8+4+32 = 60 bytes. BinaryReader reads these values
        /// little-endian.
        /// </summary>
        public static ResultsRelatedObjects GetRelatedObjectsFromFile(DbFile file)
        {
            
            try
            {
                using (BinaryReader reader = new BinaryReader(file.OpenInputStream("_relatedobjects.dat")))
                {
                    int magic = reader.ReadInt32();

                    // If the magic does not match, nothing else is read and the method falls
                    // through to return null.
                    if (magic == RelatedObjectsMagic)
                    {
                        // Skip "sizeof"
                        reader.ReadInt32();

                        long startEntryNo = reader.ReadInt64();
                        long endEntryNo = reader.ReadInt64();

                        int n = reader.ReadInt32();

                        AcoId[] objectIds = new AcoId[n];

                        for (int i = 0; i < n; i++)
                            objectIds[i] = new AcoId(reader.ReadBytes(AcoIdSize));
                        
                        return new ResultsRelatedObjects(objectIds, startEntryNo, endEntryNo);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // No related object stream, this is a version 1 db.
            }
            catch (Exception e)
            {
                // Other failures, such as a truncated stream, are reported, and the method then
                // returns null.
                ExceptionManager.UnexpectedException(e, true);
            }

            return null;
        }

        public ResultsRelatedObjects GetRelatedObjects()
        {
            return GetRelatedObjectsFromResultsData(RootData);
        }

        /// <summary>
        /// Expected first Int32 of the related objects stream. Any other value makes
        /// GetRelatedObjectsFromFile return null.
        /// </summary>
        public const int RelatedObjectsMagic = 0x7200032;

		/// <summary>
		/// The template is filled with String.Format, so a "{0}" placeholder receives the counter
		/// text. For example, the third call substitutes "3".
		/// </summary>
		public static string getDefaultResultsName()
		{
            string template = LabAssistantResources.GetDefaultString("defaultResultsName");
            int curNo = ++resultsFileNo;
            
			return String.Format( template, curNo.ToString() );
		}

        /// <summary>
        /// Walks the DataSet tree depth-first. It recurses into nested DataSets and asks each
        /// TableValue whose info carries a "baselineDefinition" to create and track its baselines.
        /// </summary>
        private static void createAndTrackBaselines(DataSet dataSet)
        {
            KeyEnumerator keyEnum = dataSet.enumerateKeys();
            while (keyEnum.hasMoreKeys())
            {
                string key = keyEnum.nextKey();

                try
                {
                    Value val = dataSet.getValue(key);
                
                    if (val is TableValue)
                    {
                        DataSet tableInfo = val.getInfo();
                        if (tableInfo != null && tableInfo.exists("baselineDefinition"))
                        {
                            // The cast assumes the info entry really is a BaselineDefinition. Any
                            // other type would throw InvalidCastException, which the catch below
                            // does not handle.
                            BaselineDefinition def = (BaselineDefinition) tableInfo.getValue("baselineDefinition");
                            
                            def.createAndTrackBaselines((TableValue) val);
                        }

                    }
                    else if(val is DataSet)
                    {
                        createAndTrackBaselines((DataSet) val);
                    }
                }
                catch(DataSetException)
                {
                }
            }
        }

		/// <summary>
		/// Overwrites experimentInfo.administrative.project with the DbFile's project. It does
		/// nothing for other file types or when experimentInfo is absent.
		/// </summary>
		private void UpdateProject()
		{
			BeginModify();
			try
			{
				DbFile dbSource = file as DbFile;
				if(dbSource != null)
				{
					DataSet expInfoData = RootData.getValueWeak( "experimentInfo" ) as DataSet;
					if(expInfoData != null)
					{
						expInfoData.setString( "administrative.project", dbSource.Project );
					}
				}
			}
			finally
			{
				EndModify();
			}
		}

		# region ISignedDocument Members

		/// <summary>
		/// Records the change log for this commit and returns it as audit text. It returns null
		/// when the document is unsaved, has no source file interface, has no change logger, or its
		/// file is not a DbFile.
		/// </summary>
		private string PreCommit()
		{
			string outputString = null;
			// If we have a DbFile with a valid change logger, we want to sign the DbFile with the change log.
			if(!(file is UnqualifiedFile) && sourceFileInterface != null && changeLogger != null)
			{
				AbstractFile dbFile = sourceFileInterface.SourceFile;

				Guid revisionId = RevisionId;

				// Log the change
                if (file is DbFile)
                {
                    BeginModify();
                    try
                    {
                        // The delta is computed against the previously saved source file's content
                        // and tagged with the current revision id.
                        using (Stream ins = dbFile.OpenInputStream())
                            changeLogger.LogDelta(ins, revisionId);
                    }
                    finally
                    {

                        EndModify();
                    }
                    
                    NullAuditFilter filter = new NullAuditFilter();
                    using (MemoryStream mem = new MemoryStream())
                    {
                        // The printed change log is turned into a string by widening each byte to
                        // one char. Byte 0xE9, for example, becomes U+00E9, so the text is read as
                        // Latin-1 rather than decoded as UTF-8.
                        ValueLogASCIIAuditPrinter.PrintLastChangeLog(this, filter, mem);
                        byte[] tempbuf = mem.ToArray();

                        char[] charbuf = new char[tempbuf.Length];

                        for (int i = 0; i < charbuf.Length; i++)
                            charbuf[i] = (char)tempbuf[i];

                        string stringbuf = new string(charbuf);

                        outputString = stringbuf;
                    }

                }
			}
			return outputString;
		}

		private void PostCommit()
		{
			ReleaseEditResource();
		}

		/// <summary>
		/// The change log is recorded before the write. The audit string is not passed on here,
		/// because the base writer takes none. The edit lock is released only after the write has
		/// finished.
		/// </summary>
		public override void Commit()
		{
			PreCommit();
			base.Commit();
			PostCommit();
		}
        public bool IsExternallyModified
        {
            get
            {
                return false;
            }
        }

		/// <summary>
		/// Returns true if a lock is already held or if the file is not a DbFile, since only
		/// results-database files need checking out. It returns false when no database connection
		/// is available or when the checkout is refused.
		/// </summary>
		public bool AcquireEditResource()
		{
			if (acquiredEditResource != null)
				return true;

			DbFile f = this.file as DbFile;
			if (f == null)
			{
				// This document was loaded from an unsaved/Unqualified file, or from some other
				// type of file. No need to acquire an edit resource.
				return true;
			}

			// Only the connector is disposed when this block exits. The checked-out resource
			// outlives it because ownership has been taken.
			using (ResultsDbConnector c = ResultsDbConnector.Create())
			{
				IResultsDatabase db = c.ResultsDb;
				if (db != null)
				{
                    DbFileId id = new DbFileId(f.FileId);
					acquiredEditResource = db.CheckOutFile(id);
                    if (acquiredEditResource != null)
                    {
                        // We have acquired the edit resource, so we take ownership and
                        // will release it afterwards.
                        acquiredEditResource.TakeOwnership();
                        return true;
                    }
				}
			}

			return false;
		}

		/// <summary>
		/// Calling this again is harmless, because the field is cleared after the first release.
		/// </summary>
		public void ReleaseEditResource()
		{
			if (acquiredEditResource != null)
			{
				acquiredEditResource.Release();
				acquiredEditResource = null;
			}
		}

		/// <summary>
		/// Discarding edits also gives up the database lock, so another user can check the file
		/// out.
		/// </summary>
		public override void Discard()
		{
			base.Discard();
			ReleaseEditResource();

		}

		/// <summary>
		/// Signing is offered, as optional, only when the file is a DbFile and the writer can
		/// produce signed output. Every other combination reports None.
		/// </summary>
		public RequestedSignature RequestedSignature
		{
			get
			{
				if (this.file is DbFile && this.Writer is ISignedDocumentWriter)
				{
					return RequestedSignature.Optional;
				}
				else
				{
					return RequestedSignature.None;
				}
			}
		}

		/// <summary>
		/// A null signature falls back to the ordinary Commit. With a signature, the signed writer
		/// returns the new source file interface, which later PreCommit calls use as the baseline
		/// for change deltas.
		/// </summary>
		public void Commit( SigningInfo signature )
		{
			if (signature != null)
			{
				ISignedDocumentWriter signedWriter = this.Writer as ISignedDocumentWriter;
                if (signedWriter == null)
                {
                    throw new InvalidOperationException("Cannot commit a signed document without using a ISignedDocumentWriter.");
                }
				string auditString = PreCommit();
				this.sourceFileInterface = signedWriter.WriteDocument(this, signature, auditString);
				this.SetIsDirty(false);				
				PostCommit();
			}
			else
				this.Commit();
		}

		# endregion

		/// <summary>
		/// Stays null unless audit trails were enabled when the document was set up. While it is
		/// null, PreCommit produces no audit text.
		/// </summary>
		ValueChangeLogger changeLogger;

		/// <summary>
		/// Non-null only while this document holds a checked-out lock on its DbFile in the results
		/// database.
		/// </summary>
		private AcquiredRemoteResource acquiredEditResource;
	}


   

	/// <summary>
	/// This class is used to encapsulate information about which other objects are related to a particular
	/// document, together with the audit entry range of the experiment.
	/// </summary>
	public class ResultsRelatedObjects
	{
		private AcoId[] relatedObjectIds;
		private long startEntryNo;
		private long endEntryNo;

        public ResultsRelatedObjects(AcoId[] relatedObjectIds, long startEntryNo, long endEntryNo)
        {
            this.relatedObjectIds= relatedObjectIds;
            this.startEntryNo = startEntryNo;
            this.endEntryNo = endEntryNo;
        }

        public AcoId[] RelatedObjectIds
        {
            get
            {
                return this.relatedObjectIds;
            }
        }

        public long StartEntryNo
        {
            get
            {
                return startEntryNo;
            }
        }

        public long EndEntryNo
        {
            get
            {
                return endEntryNo;
            }
        }
    }

    public class ResultsDataSetHelper
    {
        private ResultsDataSetHelper()
        {
        }

        /// <summary>
        /// Returns the key of the first sample, in key order, whose info sampleId is a suffix of
        /// signalPath. For example, a path ending in "S2" matches sample id "S2". Samples without
        /// info, without an id, or with a null id are skipped, and null is returned when nothing
        /// matches or there is no samples DataSet.
        /// </summary>
        public static string GetSampleKeyFromSignal(DataSet resultsData, string signalPath)
        {
            DataSet samplesData = resultsData.getValueWeak("experimentInfo.samples") as DataSet;
            if(samplesData != null)
            {
                string[] sampleKeys = samplesData.getKeys();
                for(int i = 0 ; i < sampleKeys.Length ; i++)
                {
                    DataSet sample = samplesData.getValueWeak(sampleKeys[i]) as DataSet;
                    if(sample != null)
                    {
                        DataSet sampleInfo = sample.getInfo();
                        if(sampleInfo != null)
                        {
                            StringValue sampleId = sampleInfo.getValueWeak("sampleId") as StringValue;
                            if(sampleId != null)
                            {
                                string id = sampleId.Get();
                                if(id != null && signalPath.EndsWith(id))
                                {
                                    return sampleKeys[i];
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the full path for the matched sample key, for example
        /// "experimentInfo.samples.s1". It returns null when no sample matches.
        /// </summary>
        public static string GetSamplePathFromSignal(DataSet resultsData, string signalPath)
        {
            string sampleKey = GetSampleKeyFromSignal(resultsData, signalPath);
            if(sampleKey != null)
            {
                return "experimentInfo.samples." + sampleKey;
            }

            return null;
        }

        public static string GetSignalFromSample(DataSet resultsData, string sampleKey)
        {
            return null;
        }

        public static DataSet GetSampleData(DataSet resultsData, string sampleKey)
        {
            return resultsData.getDataSet("experimentInfo.samples." + sampleKey);
        }

        public static StringValue GetSampleNameValue(DataSet resultsData, string sampleKey)
        {
            DataSet sampleData = GetSampleData(resultsData, sampleKey);
            return sampleData.getValueWeak("name") as StringValue;
        }

        /// <summary>
        /// Prefers the sample's own "name" value. When that value is missing or holds null, it
        /// falls back to the localized name of the sample's path in resultsData.
        /// </summary>
        public static string GetSampleName(DataSet resultsData, string sampleKey)
        {
            DataSet sampleData = GetSampleData(resultsData, sampleKey);

            // Hack: Force init info
            sampleData.getInfo();

            // The name is read only after getInfo has been called above; the comment above marks
            // this order as required.
            StringValue sampleName = sampleData.getValueWeak("name") as StringValue;
            string sampleNameStr = null;
            if (sampleName != null)
            {
                sampleNameStr = sampleName.Get();
            }

            if (sampleNameStr == null)
            {
                sampleNameStr = resultsData.getLocalizedName("experimentInfo.samples." + sampleKey);
            }

            return sampleNameStr;
        }
    }

    /// <summary> 
    /// This interface is meant to be implemented by columns that generates baseline function results.
    /// </summary>
    public interface IBaselineAwareColumn
    {
        BaselineFunction[] calculateBaselineFunctions(string columnName);
    }

    public interface IFileModifier
    {
        bool IsModifyingFile(Guid fileId);
    }
}
