/*
 * Indexes an uploaded dataset file into a results database and keeps earlier revisions of it as a
 * chain of deltas. IndexEntry reads the single uploaded file and reconciles its file and revision
 * ids with the file set builder. It then carries over the previous file set's delta files, packs a
 * new delta from the new content back to the previous content, records the chain in _deltaInfo.dat
 * and commits. After that it walks the dataset tree through the Parse overloads, which write each
 * value through the IResultsDbUpdater stored by IndexEntry. OpenRead goes the other way: it reads
 * _deltaInfo.dat, unwinds from the newest stream back to the requested revision and applies each
 * delta in turn into temporary files.
 */
using System;
using System.Collections;
using System.IO;

using Xceed.Zip;

using GaltaVan;
using GaltaVan.IO;
using GaltaVan.Data.Odbc;
using GaltaVan.DataSets;
using GaltaVan.DataSetSerialization;
using GaltaVan.DataSetSerialization.Binary;
using GaltaVan.Util;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
  public abstract class DataSetIndexer : IDbIndexer
  {
    public abstract DbEntryType EntryType { get; }

    /// <summary>
    /// Header string passed to HeadedValue.ReadHeadedValueFromStream in IndexEntry; subclasses
    /// return the header their files carry.
    /// </summary>
    protected abstract string DataSetFileHeader { get; }

    /// <summary>
    /// Null unless a subclass overrides it; the value is handed unchanged to the headed-value
    /// reader in IndexEntry.
    /// </summary>
    protected virtual KeyFilter KeyFilter
    {
      get { return null; }
    }
    
    /// <summary>
    /// The base returns null and ignores its arguments; the IndexEntry here does not call it.
    /// </summary>
    public virtual DbFileSetBuilder UpdateFileSet(DbFileSetBuilder newFileSet, DbFileSet previousFileSet, HeadedValue currHeadedValue) 
    {
      return null;   
    }
    
    /// <summary>
    /// Selects the dataset that IndexEntry walks with Parse after commit; the base uses the whole
    /// root, while the stored file is the full uploaded stream either way.
    /// </summary>
    public virtual DataSet GetIndexDataSet(DataSet root)
    {
      return root;
    }


    #region Serialization of _deltaInfo.dat

    /// <summary>
    /// One revision entry in _deltaInfo.dat: a GUID created by IndexEntry, the file set revision
    /// id, and the stream name holding that revision's content. Instances are matched by reference,
    /// since Equals is not overridden.
    /// </summary>
    class RevisionData {
      private Guid internalRevId;
      private Guid revisionId;
      private string streamName;

      internal RevisionData(Guid internalRevId, Guid revisionId, string streamName) {
        this.internalRevId = internalRevId;
        this.revisionId = revisionId;
        this.streamName = streamName;
      }

      internal Guid InternalRevisionId {
        get { return internalRevId; }
      }

      internal Guid RevisionId {
        get { return revisionId; }
      }

      internal string StreamName {
        get { return streamName; }
      }
    }

    /// <summary>
    /// Links a newer revision to the revision just before it; the file named by DeltaFilename,
    /// unpacked against the newer content, yields the older content.
    /// </summary>
    class DeltaInfo {
      private RevisionData newRevData;
      private RevisionData prevRevData;
      private string deltaFilename;
      
      internal DeltaInfo(RevisionData newRevData, RevisionData prevRevData, string deltaFilename) {
        this.newRevData = newRevData;
        this.prevRevData = prevRevData;
        this.deltaFilename = deltaFilename;
      }

      internal RevisionData NewRevisionData {
        get { return newRevData; }
      }
      
      internal RevisionData PrevRevisionData {
        get { return prevRevData; }
      }

      internal string DeltaFilename {
        get { return deltaFilename; }
      }
    }

    /// <summary>
    /// Parsed content of _deltaInfo.dat. InternalRevId names the newest revision, the starting
    /// point for Unwind; DeltaInfos refer to entries of RevisionDatas by object identity.
    /// </summary>
    class DeltaData {
      private Guid internalRevId;
      private RevisionData[] revisionDatas;
      private DeltaInfo[] deltaInfos;

      internal DeltaData(Guid internalRevId, RevisionData[] revisionDatas, DeltaInfo[] deltaInfos) {
        this.internalRevId = internalRevId;
        this.revisionDatas = revisionDatas;
        this.deltaInfos = deltaInfos;
      }

      internal Guid InternalRevId {
        get { return internalRevId; }
      }

      internal RevisionData[] RevisionDatas {
        get { return revisionDatas; }
      }

      internal DeltaInfo[] DeltaInfos {
        get { return deltaInfos; }
      }
    }

    /// <summary>
    /// Written first in _deltaInfo.dat; ParseDeltaData rejects any other value with an IOException.
    /// </summary>
    const int DeltaFileFormatVersion = 1;

    /// <summary>
    /// Layout: int32 version, GUID string of the newest revision, int32 revision count with three
    /// strings each (internal id, revision id, stream name), then int32 delta count with two int32
    /// indexes into the revision array and the delta filename each. Strings use BinaryReader's
    /// length-prefixed format, and a GUID string that does not parse makes the Guid constructor
    /// throw.
    /// </summary>
    private DeltaData ParseDeltaData(Stream stream) {
      // Disposing the reader also closes the stream passed in.
      using (BinaryReader reader = new BinaryReader(stream)) {
        int formatVersion = reader.ReadInt32();
        if (formatVersion != DeltaFileFormatVersion)
          throw new IOException("Unknown version");

        string internalRevIdStr = reader.ReadString();
        Guid internalRevId = new Guid(internalRevIdStr);
        
        int revisionDataCount = reader.ReadInt32();

        RevisionData[] revisionDatas = new RevisionData[revisionDataCount];
        for (int i = 0; i < revisionDataCount; ++i) {
          string internalRevIdStr2 = reader.ReadString();
          Guid internalRevId2 = new Guid(internalRevIdStr2);

          string revIdStr = reader.ReadString();
          Guid revId = new Guid(revIdStr);

          string streamName = reader.ReadString();

          revisionDatas[i] = new RevisionData(internalRevId2, revId, streamName);
        }

        int deltaInfoCount = reader.ReadInt32();
        DeltaInfo[] deltaInfos = new DeltaInfo[deltaInfoCount];
        for (int i = 0; i < deltaInfoCount; ++i) {
          // The indexes point into revisionDatas, so each DeltaInfo shares the same RevisionData
          // objects, which the reference comparison in Unwind relies on; an index outside the
          // array throws IndexOutOfRangeException.
          int newRevData = reader.ReadInt32();
          int prevRevData = reader.ReadInt32();
          RevisionData newRevData0 = revisionDatas[newRevData];
          RevisionData prevRevData0 = revisionDatas[prevRevData];

          string deltaFilename = reader.ReadString();

          deltaInfos[i] = new DeltaInfo(newRevData0, prevRevData0, deltaFilename);
        }

        return new DeltaData(internalRevId, revisionDatas, deltaInfos);
      }
    }

    /// <summary>
    /// Mirrors ParseDeltaData field by field. Each DeltaInfo's revisions must be present in
    /// RevisionDatas so their positions can be written as indexes, which is why IndexEntry appends
    /// the new revision before calling this.
    /// </summary>
    private void WriteDeltaData(Stream dstStream, DeltaData deltaData) {
      // Disposing the writer closes dstStream too.
      using (BinaryWriter writer = new BinaryWriter(dstStream)) {
        writer.Write(DeltaFileFormatVersion);
        writer.Write(deltaData.InternalRevId.ToString());

        RevisionData[] revisionDatas = deltaData.RevisionDatas;
        writer.Write(revisionDatas.Length);
        for (int i = 0; i < revisionDatas.Length; ++i) {
          RevisionData revData = revisionDatas[i];

          writer.Write(revData.InternalRevisionId.ToString());
          writer.Write(revData.RevisionId.ToString());
          writer.Write(revData.StreamName);
        }

        DeltaInfo[] deltaInfos = deltaData.DeltaInfos;
        writer.Write(deltaInfos.Length);
        for (int i = 0; i < deltaInfos.Length; ++i) {
          DeltaInfo deltaInfo = deltaInfos[i];

          int newRevData = ArrayUtilities.IndexOf(revisionDatas, deltaInfo.NewRevisionData);
          int prevRevData = ArrayUtilities.IndexOf(revisionDatas, deltaInfo.PrevRevisionData);

          writer.Write(newRevData);
          writer.Write(prevRevData);
          writer.Write(deltaInfo.DeltaFilename);
        }
      }
    }

    #endregion


    /// <summary>
    /// Matches on the internal GUID, not the file set revision id; no match means _deltaInfo.dat
    /// and its file set disagree, reported as an IOException.
    /// </summary>
    RevisionData FindRevData(RevisionData[] revDatas, Guid internalRevId) {
      for (int i = 0; i < revDatas.Length; ++i) {
        RevisionData revData = revDatas[i];
        if (internalRevId.Equals(revData.InternalRevisionId))
          return revData;
      }

      throw new IOException("Inconsistent state of ZIP");
    }

    #region File copying
    const int MaxCopyBufferSize = 16 * 1024;

    /// <summary>
    /// Copies one file between file sets in chunks of at most 16 KB, taking the source Length as
    /// the amount to copy. Example: a 40000 byte file gets a 16384 byte buffer and reads 16384,
    /// 16384 and 7232 bytes; an empty file gets a zero-length buffer and an empty copy. A read
    /// returning zero before Length bytes throws an IOException.
    /// </summary>
    private void CopyFile(DbFileSetBuilder dest, DbFileSet source, string filename, 
      DbFileSetBuilder.FileType fileType) {

      using (Stream dstStream = dest.CreateOutputStream(filename, fileType, false)) {
        using (Stream srcStream = source.GetInputStream(filename)) {

          // Allocate copy buffer
          long size = srcStream.Length;
          byte[] buffer = new byte[size > MaxCopyBufferSize ? MaxCopyBufferSize : size];

          // Copy file
          long leftOver = size;
          while (leftOver > 0) {
            int curr = leftOver > buffer.Length ? buffer.Length : (int)leftOver;
            int read = srcStream.Read(buffer, 0, curr);
            if (read <= 0)
              throw new IOException("Failed to copy file");
            dstStream.Write(buffer, 0, read);

            leftOver -= read;
          }
        }
      }
    }
    #endregion

    /// <summary>
    /// Set once by IndexEntry; the Parse overloads write through it, so they work only after
    /// IndexEntry has stored it. A non-null value also marks the instance as used.
    /// </summary>
    private IResultsDbUpdater dbUpdater;

    /// <summary>
    /// Order matters: ids are settled before anything is written, the delta and _deltaInfo.dat go
    /// into the builder before Commit, and index rows are written after Commit since
    /// CreateResultsFileInformation takes the committed file set.
    /// </summary>
    public virtual DbFileSet IndexEntry(IResultsDbUpdater dbUpdater,
      DbFileSetBuilder newFileSet, DbFileSet previousFileSet) {

      if (this.dbUpdater != null)
        throw new InvalidOperationException("A single instance of an indexer can only index a single file.");
      
      this.dbUpdater = dbUpdater;

      string[] uploadedFiles = newFileSet.GetUploadedFiles();
      // Zero or several uploaded files throw an ArgumentException; the one file becomes both the
      // parsed dataset and the stored stream of the new revision.
      if (uploadedFiles.Length != 1)
        throw new ArgumentException("Exactly one file expected when indexing a LabAssistantResultsFile");

      // Load and parse HeadedValue
      HeadedValue.ReadHeadedValue currHeadedValue;
      using (Stream inStream = newFileSet.GetInputStream(uploadedFiles[0])) {
        currHeadedValue = HeadedValue.ReadHeadedValueFromStream(
          inStream, KeyFilter, DataSetFileHeader, DataSetStreamType.Binary);
      }

      DataSet root = currHeadedValue.HeadedValue.Value;
      Guid currentFileId = currHeadedValue.HeadedValue.FileId;
      Guid currentRevisionId = currHeadedValue.HeadedValue.RevisionId;

      // An empty entry id or revision id on the builder makes both be taken from the file;
      // otherwise both must equal the file's ids or an ArgumentException is thrown.
      if (newFileSet.EntryId == DbFileId.Empty || newFileSet.RevisionId == Guid.Empty) {
        newFileSet.EntryId = new DbFileId(currentFileId);
        newFileSet.RevisionId = currentRevisionId;
      } else if (newFileSet.EntryId.ToGuid() != currentFileId || newFileSet.RevisionId != currentRevisionId) 
        throw new ArgumentException("The supplied ids does not match the ids in the dataset file.");

      #region Heterogenious serialization stuff
      DataSet indexDataSet = GetIndexDataSet(root);

      dbUpdater.BeginUpdate();

      // Existing index rows for this file id are removed before new ones are written after commit.
      dbUpdater.Delete(currentFileId);
      bool idIndexerMatches = previousFileSet == null || previousFileSet.IdIndexer.Equals(newFileSet.IdIndexer);
      if (!idIndexerMatches)
        throw new NotImplementedException("Mismatching IdIndexers currently not handled");
      #endregion

      #region Dataset storage in ZIP file
      // With no previous file set these stay empty, so the chain becomes just the new revision
      // with no delta.
      DeltaInfo[] deltaInfos = new DeltaInfo[0];
      RevisionData[] revDatas = new RevisionData[0];

      // Fresh GUID identifying this revision inside _deltaInfo.dat; it also prefixes the delta
      // filename, so each revision's delta gets its own name.
      Guid internalRevId = Guid.NewGuid();
      string streamName = uploadedFiles[0];
      RevisionData newRevData = new RevisionData(internalRevId, newFileSet.RevisionId, streamName);

      if (previousFileSet != null) {
        DeltaData deltaData;
        using (Stream stream = previousFileSet.GetInputStream("_deltaInfo.dat")) {
          deltaData = ParseDeltaData(stream);
        }
        deltaInfos = deltaData.DeltaInfos;
        revDatas = deltaData.RevisionDatas;

        // The previous file set's InternalRevId is its newest revision, which becomes the older
        // side of the new delta.
        RevisionData prevRevData = FindRevData(revDatas, deltaData.InternalRevId);

        // Copy all delta files from previous to new file set.
        for (int i = 0; i < deltaInfos.Length; ++i) {
          DeltaInfo deltaInfo = deltaInfos[i];
          CopyFile(newFileSet, previousFileSet, deltaInfo.DeltaFilename, 
            DbFileSetBuilder.FileType.Additional);
        }

        // Only delta files are copied, not the previous container stream, so the previous content
        // stays reachable only through the new delta applied to the new stream.
        string contanerFilename = previousFileSet.GetUploadedFiles()[0];

        // Example: with internal id g and container name data.bin the delta is named g followed by
        // data.bin.delta.
        string deltaFilename = internalRevId.ToString() + contanerFilename + ".delta";
        // Both inputs are wrapped as seekable streams reopened through the openers and the
        // temporary file manager; Pack writes a delta that Unpack later applies to the new content
        // to rebuild the previous content.
        using (Stream newStream = new SeekableInputStreamWrapper(DatabaseSettings.TemporaryFileNameManager,
                                                                    new DbFileSetBuilderStreamOpener(newFileSet, streamName))) {
          using (Stream prevStream = new SeekableInputStreamWrapper(DatabaseSettings.TemporaryFileNameManager,
                                          new DbFileSetStreamOpener(previousFileSet, contanerFilename))) {
            using (Stream outStream = newFileSet.CreateOutputStream(deltaFilename, DbFileSetBuilder.FileType.Additional, false)) {
              DataSetStreamPacker.Pack(newStream, prevStream, outStream);
            }
          }
        }

        // The new revision is the newer side and the previous newest the older side, matching the
        // direction in which OpenRead unwinds.
        DeltaInfo newDeltaInfo = new DeltaInfo(newRevData, prevRevData, deltaFilename);
        deltaInfos = ArrayUtilities.Add(deltaInfos, newDeltaInfo);
      }

      // Append new revision info
      revDatas = ArrayUtilities.Add(revDatas, newRevData);

      // Write _deltaInfo.dat
      using (Stream outStream = newFileSet.CreateOutputStream("_deltaInfo.dat", DbFileSetBuilder.FileType.Additional, false)) {
        // internalRevId marks the new revision as newest for the next IndexEntry and for OpenRead;
        // revDatas must already contain newRevData here.
        DeltaData dd = new DeltaData(internalRevId, revDatas, deltaInfos);
        WriteDeltaData(outStream, dd);
      }

      // The hook runs while the builder still accepts extra files, before Commit.
      OnBeforeCommit(newFileSet, root);

      DbFileSet committedFileSet = newFileSet.Commit();

      DatabaseValueInfo fileInfo = dbUpdater.CreateResultsFileInformation(committedFileSet);
      // Parse starts at the index dataset with an empty key and localized name while the dataset
      // is locked.
      using (indexDataSet.Lock(1)) {
        try {
          Parse(indexDataSet, fileInfo, "", "");
        } catch (Exception) {
        }
      }
      #endregion

      return committedFileSet;
    }

    /// <summary>
    /// Empty by default; overrides may add files to the builder before Commit.
    /// </summary>
    protected virtual void OnBeforeCommit(DbFileSetBuilder fileSet, DataSet baseDataSet) {
      
    }

    /// <summary>
    /// Returns the deltas to apply, newest first, to get from the newest stream to the wanted
    /// revision and stream. Starting at the newest revision, each step finds the delta whose newer
    /// side is the current revision and moves to its older side. Example: with revisions R1, R2, R3
    /// and deltas R3 to R2 and R2 to R1, asking for R1 gives both deltas in that order, and asking
    /// for R3 gives an empty array. With no delta to follow an IOException is thrown.
    /// </summary>
    private DeltaInfo[] Unwind(DeltaData deltaData, Guid wantRevisionId, String wantStreamname) {
      ArrayList infos = new ArrayList();

      RevisionData revData = FindRevData(deltaData.RevisionDatas, deltaData.InternalRevId);
      while (!revData.RevisionId.Equals(wantRevisionId) || !revData.StreamName.Equals(wantStreamname)) {
        bool deltaInfoFound = false;
        foreach (DeltaInfo deltaInfo in deltaData.DeltaInfos) {
          if (deltaInfo.NewRevisionData == revData) {
            infos.Add(deltaInfo);
            revData = deltaInfo.PrevRevisionData;
            deltaInfoFound = true;
            break;
          }
        }

        if (!deltaInfoFound)
          throw new IOException("Could not unwind revision history");
      }
      
      if (!String.Equals(revData.StreamName, wantStreamname))
        throw new IOException("File not found");

      return (DeltaInfo[])infos.ToArray(typeof(DeltaInfo));
    }

    /// <summary>
    /// The revision must exist in the file set before unwinding, so an unknown revision fails with
    /// IOException before any delta is read.
    /// </summary>
    public virtual Stream OpenRead(DbFileSet dbFileSet, string streamName, Guid revisionId) {
      DeltaData deltaData;
      using (Stream stream = dbFileSet.GetInputStream("_deltaInfo.dat")) {
        deltaData = ParseDeltaData(stream);
      }

      // Check if requested revision exist
      RevisionInfo[] revInfos = dbFileSet.GetRevisions();

      RevisionInfo requestedRevInfo = null;
      for (int i = 0; i < revInfos.Length; ++i) {
        if (revInfos[i].RevisionId.Equals(revisionId)) {
          requestedRevInfo = revInfos[i];
          break;
        }
      }

      if (requestedRevInfo == null)
        throw new IOException("Unknown revision");

      DeltaInfo[] requestedChain = Unwind(deltaData, revisionId, streamName);

      // Return stream to right revision
      if (requestedChain.Length == 0)
        return dbFileSet.GetInputStream(streamName);
      else {
        // Each step unpacks the current content with one delta into a new temporary file, which is
        // the input of the next step. For the Unwind example asking for R1, step 0 reads R3 from
        // the file set and writes R2 to a temporary file, step 1 reads that file and writes R1,
        // and the last temporary file is returned.
        TemporaryFileName prevStreamTempFilename = null;
        for (int i = 0; i < requestedChain.Length; ++i) {
          DeltaInfo deltaInfo = requestedChain[i];

          String deltaFilename = deltaInfo.DeltaFilename;

          // Open original stream
          Stream origStream;
          // Only the first step reads from the file set, from the stream of the newest revision.
          if (i == 0)
            origStream = new SeekableInputStreamWrapper(DatabaseSettings.TemporaryFileNameManager,
              new DbFileSetStreamOpener(dbFileSet, deltaInfo.NewRevisionData.StreamName));
          else
            origStream = new TemporaryFileInputStream(prevStreamTempFilename);

          using (origStream) {
            prevStreamTempFilename = DatabaseSettings.TemporaryFileNameManager.AcquireTemporaryFileName();
            using (Stream tempStream = new FileStream(
              prevStreamTempFilename.Filename, FileMode.Create, FileAccess.Write)) {
              // Open delta stream
              using (Stream deltaStream = dbFileSet.GetInputStream(deltaFilename)) {
                // Apply delta on origStream -> tempStream
                DataSetStreamPacker.Unpack(origStream, deltaStream, tempStream);
              }
            }
          }
        }

        return new TemporaryFileInputStream(prevStreamTempFilename);
      }
    }


    #region Zip stream opening helpers
    /// <summary>
    /// Reopens a named stream of a committed file set on demand for SeekableInputStreamWrapper.
    /// </summary>
    class DbFileSetStreamOpener : IStreamOpener {
      private DbFileSet dbFileSet;
      private string streamName;

      internal DbFileSetStreamOpener(DbFileSet dbFileSet, string streamName) {
        this.dbFileSet = dbFileSet;
        this.streamName = streamName;
      }

      public Stream OpenStream() {
        return dbFileSet.GetInputStream(streamName);
      }
    }

    /// <summary>
    /// Same for a builder, so the new revision's uploaded stream can be read before Commit.
    /// </summary>
    class DbFileSetBuilderStreamOpener : IStreamOpener {
      private DbFileSetBuilder dbFileSetBuilder;
      private string streamName;

      internal DbFileSetBuilderStreamOpener(DbFileSetBuilder dbFileSetBuilder, string streamName) {
        this.dbFileSetBuilder = dbFileSetBuilder;
        this.streamName = streamName;
      }

      public Stream OpenStream() {
        return dbFileSetBuilder.GetInputStream(streamName);
      }
    }
    #endregion

    #region Value parsing
    /// <summary>
    /// A dataset is a collection when its info has isCollection set true, named by the info's
    /// entryName if present and by localizedName otherwise, or when its key is samples, then named
    /// Sample. Collections are written with WriteCollection. Other datasets are written as
    /// containers, except directly inside a collection, where no container row is written but the
    /// dataset still acts as parent of its children. Every child is then parsed with its key and
    /// localized name.
    /// </summary>
    public void Parse(DataSet ds, DatabaseValueInfo parentInfo, string key, string localizedName) {
      // Check if dataset is a collection

      bool isCollection = false;
      string collectionEntryName = localizedName;

      DataSet info = ds.getInfo();
      if (info != null) {
        BooleanValue isCollectionValue = info.getValueWeak("isCollection") as BooleanValue;
        if (isCollectionValue != null && isCollectionValue.Get() != null
          && isCollectionValue.Get().booleanValue()) {

          isCollection = true;

          // Determine entry name
          StringValue entryNameValue = info.getValueWeak("entryName") as StringValue;
          if (entryNameValue != null && entryNameValue.Get() != null) collectionEntryName = entryNameValue.Get();
        }
      }

      if (!isCollection && String.Equals(key, "samples")) {
        isCollection = true;
        collectionEntryName = "Sample";
      }

      DatabaseValueInfo datasetInfo;
      if (isCollection) {
        datasetInfo = new DatabaseValueInfo(parentInfo, key, collectionEntryName, DbValueType.Collection);
        dbUpdater.WriteCollection(datasetInfo);
      } 
      else {
        datasetInfo = new DatabaseValueInfo(parentInfo, key, localizedName, DbValueType.Dataset);
        if (parentInfo.ValueType != DbValueType.Collection)
          dbUpdater.WriteContainer(datasetInfo);
      }

      String[] childKeys = ds.getKeys();
      foreach (String childKey in childKeys) {
        Value childValue = ds.getValue(childKey);
        Parse(childValue, datasetInfo, childKey, ds.getLocalizedName(childKey));
      }
    }

    /// <summary>
    /// A null string writes nothing; the return value tells whether a row was written.
    /// </summary>
    public bool Parse(StringValue stringValue, DatabaseValueInfo parentInfo, String key, String localizedName) {
      String str = stringValue.Get();
      if (str != null) {
        dbUpdater.WriteStringValue(new DatabaseValueInfo(parentInfo, key, localizedName, DbValueType.String), str);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Invalid values write nothing. The defaultPrefix info integer becomes the stored prefix only
    /// if it is a valid prefix exponent, otherwise the prefix is UNDEFINED; the unit is stored
    /// alongside the value.
    /// </summary>
    public bool Parse(FloatValue floatValue, DatabaseValueInfo parentInfo, String key, String localizedName) {
      DoubleEx dblEx = floatValue.Get();

      if (dblEx.Valid) {
        CInteger prefixInt = floatValue.getInfoInt("defaultPrefix");
        Prefix defaultPrefix = prefixInt == null || !Prefix.IsExponentValidPrefix(prefixInt.intValue()) ?
          Prefix.UNDEFINED : Prefix.FromExponent(prefixInt.intValue());
        string unit = floatValue.Unit;

        dbUpdater.WriteFloatValue(new DatabaseValueInfo(parentInfo, key, localizedName,
          DbValueType.Float, new FloatValueInfo(unit, defaultPrefix)), dblEx.Value);
        return true;
      }

      return false;
    }

    public bool Parse(TimeValue timeValue, DatabaseValueInfo parentInfo, String key, String localizedName) {
      DoubleEx dblEx = timeValue.Get();
      if (dblEx.Valid) {
        dbUpdater.WriteTimeValue(new DatabaseValueInfo(parentInfo, key, localizedName, DbValueType.Time), dblEx.Value);
        return true;
      }
      
      return false;
    }

    /// <summary>
    /// A null boolean writes nothing.
    /// </summary>
    public bool Parse(BooleanValue boolValue, DatabaseValueInfo parentInfo, String key, String localizedName) {
      CBoolean boolObj = boolValue.Get();

      if (boolObj != null) {
        dbUpdater.WriteBoolValue(new DatabaseValueInfo(parentInfo, key, localizedName, DbValueType.Bool), boolObj.booleanValue());
        return true;
      }
      return false;
    }

    /// <summary>
    /// Vectors become collections whose elements are keyed and named by position: 0, 1, 2 and so
    /// on.
    /// </summary>
    public void Parse(VectorValue vectorValue, DatabaseValueInfo parentInfo, String key, String localizedName) {
      DatabaseValueInfo vectorInfo = new DatabaseValueInfo(parentInfo, key, localizedName, DbValueType.Collection);
      dbUpdater.WriteCollection(vectorInfo);

      int i = 0;
      foreach (Value subValue in vectorValue) {
        Parse(subValue, vectorInfo, i.ToString(), i.ToString());
        ++i;
      }
    }

    /// <summary>
    /// Dispatches on runtime type; TimeValue is tested before FloatValue, so a value that is both
    /// is indexed as time. Types not listed here get no index row.
    /// </summary>
    private void Parse(Value v, DatabaseValueInfo parentInfo, String key, String localizedName) {
      if (v is DataSet) 
        Parse((DataSet)v, parentInfo, key, localizedName);
      else if (v is StringValue) 
        Parse((StringValue)v, parentInfo, key, localizedName);
      else if (v is TimeValue) 
        Parse((TimeValue)v, parentInfo, key, localizedName);
      else if (v is FloatValue) 
        Parse((FloatValue)v, parentInfo, key, localizedName);
      else if (v is VectorValue) 
        Parse((VectorValue)v, parentInfo, key, localizedName);
      else if (v is BooleanValue)
        Parse((BooleanValue)v, parentInfo, key, localizedName);
      else
        Console.WriteLine("*TODO* " + v.GetType());
    }
    #endregion
  }

}
