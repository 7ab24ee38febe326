/*
 * Stores a table of named columns as a Value. Each column is either a stored vector of doubles,
 * times, strings, booleans or values, or a virtual column computed by a FunctionalColumn behind a
 * read-only wrapper, and a boolean "connect" column marks breaks between rows. Stored vectors
 * report their edits to the owning table, which between beginWriteLock and endWriteLock folds them
 * into one modification kind and hands back a reused TableValueChange. A change serializes itself
 * as an append delta, a processor replay or a full rewrite, and channelUploadDelta applies those
 * same forms on the receiving side.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

using GaltaVan.Com;
using GaltaVan.Documents;
using GaltaVan.DataSets.Lock;

namespace GaltaVan.DataSets {
  /// <summary>
  /// Column names are the keys of this KeyedCollection; the "connect" column is left out of key
  /// enumeration unless includeConnect is asked for.
  /// </summary>
  [Serializable()]
  public class TableValue : Value, KeyedCollection {

    /// <summary>
    /// Holds one column's cells. type picks which vector field is live; virtual types keep their
    /// FunctionalColumn in function and a read-only wrapper in doubleVector or booleanVector.
    /// isFunctionAddedToTable makes the added-to-table notification happen once per attachment.
    /// </summary>
    private class ColumnData  {

      public int type;

      internal FunctionalColumn function;
      internal bool isFunctionAddedToTable;

      internal GaltaVan.Util.IDoubleVector doubleVector;
      internal GaltaVan.Util.IBoolVector booleanVector;
      internal GaltaVan.Util.StringVector stringVector;
      internal VectorValue vectorValue;

      /// <summary>
      /// Row count by type: stored double, time, string and boolean columns report their vector's
      /// Count, and virtual ones ask the function's InternalCount. Value columns and TYPE_NONE fall
      /// to the default of 0, so they never raise the table height.
      /// </summary>
      public int size() {
        switch (type) {
          case TYPE_DOUBLE:
          case TYPE_TIME:
            return getDoubleVector().Count;
          case TYPE_STRING:
            return getStringVector().Count;
          case TYPE_BOOLEAN:
            return getBooleanVector().Count;
          case TYPE_VIRTUAL_DOUBLE:
          case TYPE_VIRTUAL_TIME :
          case TYPE_VIRTUAL_BOOLEAN :
            return function.InternalCount;
          default:
            return 0;
        }
      }

      /// <summary>
      /// Returns the first non-null store in the order double, boolean, string, value. endWriteLock
      /// and functionColumnElementWasModified compare this by reference to find which column a
      /// change came from, so for a virtual column it is the wrapper object.
      /// </summary>
      public object getVector() {
        if (doubleVector != null)
          return doubleVector;
        else if (booleanVector != null)
          return booleanVector;
        else if (stringVector != null)
          return stringVector;
        else
          return vectorValue;
      }

      public GaltaVan.Util.IDoubleVector getDoubleVector() {
        return doubleVector;
      }
      /// <summary>
      /// Throws InvalidCastException when the column holds a functional wrapper; addDoubleColumn
      /// and addTimeColumn call it right after creating a TableDoubleVector.
      /// </summary>
      public TableDoubleVector getTableDoubleVector() {
        return (TableDoubleVector) doubleVector;
      }
      public GaltaVan.Util.StringVector getStringVector() {
        return stringVector;
      }
      public GaltaVan.Util.IBoolVector getBooleanVector() {
        return booleanVector;
      }
      public TableBooleanVector getTableBooleanVector() {
        return (TableBooleanVector) booleanVector;
      }

      public VectorValue getVectorValue() {
        return vectorValue;
      }

      /// <summary>
      /// These two casts hold only for virtual columns; on a stored column they throw
      /// InvalidCastException.
      /// </summary>
      public FunctionalDoubleColumnWrapper getFunctionalDoubleColumn() {
        return (FunctionalDoubleColumnWrapper) doubleVector;
      }
      public FunctionalBooleanColumnWrapper getFunctionalBooleanColumn() {
        return (FunctionalBooleanColumnWrapper) booleanVector;
      }
    }


    /// <summary>
    /// Column metadata next to its data. strippedInfo is the column's header set with the five
    /// header keys (datatype, name, quantity, unit, localizedName) taken out; it keeps extras such
    /// as "function" and "precision" and is null when nothing remains. datatype is the header
    /// string and type the resolved DataType.
    /// </summary>
    private class ColumnEntry {
      internal DataType type;
      internal String datatype;

      internal string name;
      internal string localizedName;
      internal string quantity;
      internal string unit;
      internal DataSet strippedInfo;

      internal ColumnData columnData = new ColumnData();

      public ColumnEntry() {}
    }

    /// <summary>
    /// Describes what one write lock did to its owner. It keeps no copy of the rows: write reads
    /// the owner's current columns, height and processor fields at the moment it is called.
    /// </summary>
    public abstract class TableValueChange : ValueChange, ICloneable {
      protected TableValue owner;
      internal int indexFirstChangedValue;
      /// <summary>
      /// Starts as a full change; each subclass constructor sets its own kind.
      /// </summary>
      internal int modificationType = MODIFICATION_FULL;

      internal TableValueChange(TableValue owner) {
        this.owner = owner;
      }

      public int getModificationType() {
        return modificationType;
      }

      public int getIndexFirstChangedValue() {
        return indexFirstChangedValue;
      }

      /// <summary>
      /// Serializes the change. The first byte is always the modification kind, and what follows
      /// depends on it; channelUploadDelta reads the same layout back.
      /// </summary>
      public void write(BuildBuffer output) {
        // The binary layout includes the connect column, and the receiver also calls
        // getStreamedColumns(true), so both sides must hold the same stored columns in the same
        // order.
        ColumnData[] streamColumns = owner.getStreamedColumns(true);
        switch (modificationType) {
          case MODIFICATION_NONE: {
              output.appendByte(MODIFICATION_NONE);
              break;
            }
          // Append delta: start row, row count, then each new row. Example: with 10 rows when the
          // lock began and 13 now, indexFirstChangedValue is 10, so it writes 10 and 3, then rows
          // 10, 11 and 12.
          case MODIFICATION_APPEND: {
              output.appendByte(MODIFICATION_APPEND);
              output.appendInt32(indexFirstChangedValue);
              int totalLines = owner.getHeight();
              int linesAppended = totalLines - indexFirstChangedValue;
              output.appendInt32(linesAppended);
              for (int i = indexFirstChangedValue; i < totalLines; ++i) {
                owner.writeLine(i, output, streamColumns);
              }
              break;
            }
          // Only the processor id and its data string go out; the receiver looks up the processor
          // by that id and runs it again on its own copy. Both values are read from the owner, not
          // from this change object.
          case MODIFICATION_PROCESSED: {
              output.appendByte(MODIFICATION_PROCESSED);
              RegisteredProcessor rp = owner.modifierProcessor;
              output.appendString(rp.idProcessor);
              output.appendString(owner.modifierProcessorData);
              break;
            }
          // Function, thorough, element and full changes resend the whole table: writeData writes
          // it into a BinaryDatasetOutputStream, and the result is appended as a length-prefixed
          // packet.
          default: {
              output.appendByte(modificationType);
              BinaryDatasetOutputStream output2 = new BinaryDatasetOutputStream(owner.ValueServer);
              owner.writeData(output2, PlainWriteContext.WriteContext);
              using (Packet packet = output2.ToPacket()) {
                output.appendInt32(packet.Length);
                output.appendPacket(packet);
              }
              break;
            }
        }
      }

      public void transmitted() {
      }


      /// <summary>
      /// Full, thorough and function changes answer true; null, append, element and processor
      /// changes answer false.
      /// </summary>
      public abstract bool NeedsConfirm { get; }

      public abstract Object Clone();
    }
    /// <summary>
    /// Change carrying no data; write emits only the MODIFICATION_NONE byte.
    /// </summary>
    public class TableNullChange : TableValueChange {
      internal TableNullChange(TableValue owner)
        : base(owner) {
        this.modificationType = TableValue.MODIFICATION_NONE;
      }
      public override bool NeedsConfirm {
        get { return false; }
      }
      public override Object Clone() {
        TableNullChange clone = new TableNullChange(owner);
        clone.modificationType = modificationType;
        clone.indexFirstChangedValue = indexFirstChangedValue;
        return clone;
      }
    }
    /// <summary>
    /// Change for structural edits such as adding, removing or moving columns or changing column
    /// metadata; it always starts at row 0.
    /// </summary>
    public class TableFullChange : TableValueChange, RecursiveChange {
      internal TableFullChange(TableValue owner)
        : base(owner) {
        this.modificationType = TableValue.MODIFICATION_FULL;
        this.indexFirstChangedValue = 0;
      }
      public override bool NeedsConfirm {
        get { return true; }
      }

      public override Object Clone() {
        TableFullChange clone = new TableFullChange(owner);
        clone.modificationType = modificationType;
        return clone;
      }
    }
    /// <summary>
    /// Change for edits that rewrite existing rows: inserts before the end, removals, clears, bulk
    /// Set, or two different edits within one lock.
    /// </summary>
    public class TableThoroughChange : TableValueChange, RecursiveChange {
      internal TableThoroughChange(TableValue owner)
        : base(owner) {
        modificationType = TableValue.MODIFICATION_THOROUGH;
      }
      public override bool NeedsConfirm {
        get { return true; }
      }
      public override Object Clone() {
        TableThoroughChange clone = new TableThoroughChange(owner);
        clone.modificationType = modificationType;
        clone.indexFirstChangedValue = indexFirstChangedValue;
        return clone;
      }
    }

    /// <summary>
    /// Change raised through functional columns, by functionColumnWasModified or a queued thorough
    /// update; it keeps the thorough behavior and differs only in its kind byte.
    /// </summary>
    public class TableFunctionChange : TableThoroughChange {
      internal TableFunctionChange(TableValue owner)
        : base(owner) {
        modificationType = TableValue.MODIFICATION_FUNCTION;
      }
      public override Object Clone() {
        TableFunctionChange clone = new TableFunctionChange(owner);
        clone.modificationType = modificationType;
        clone.indexFirstChangedValue = indexFirstChangedValue;
        return clone;
      }
    }

    /// <summary>
    /// Change for rows added at the end only; getIndexFirstAppendedValue is the table height when
    /// the write lock began.
    /// </summary>
    public class TableAppendChange : TableValueChange {
      internal TableAppendChange(TableValue owner)
        : base(owner) {
        modificationType = TableValue.MODIFICATION_APPEND;
      }

      public int getIndexFirstAppendedValue() {
        return indexFirstChangedValue;
      }
      public override bool NeedsConfirm {
        get { return false; }
      }
      public override Object Clone() {
        TableAppendChange clone = new TableAppendChange(owner);
        clone.modificationType = modificationType;
        clone.indexFirstChangedValue = indexFirstChangedValue;
        return clone;
      }
    }

    /// <summary>
    /// Change for a single cell assigned through an indexer. endWriteLock fills nameColumn by
    /// matching the recorded vector against each column, and leaves it null when no column matches.
    /// </summary>
    public class TableElementChange : TableValueChange {
      internal TableElementChange(TableValue owner)
        : base(owner) {
        modificationType = TableValue.MODIFICATION_ELEMENTCHANGE;
      }

      public override bool NeedsConfirm {
        get { return false; }
      }

      internal String nameColumn;

      public String getNameOfModifiedColumn() {
        return nameColumn;
      }

      public int getIndexModifiedElement() {
        return indexFirstChangedValue;
      }

      public override Object Clone() {
        TableElementChange clone = new TableElementChange(owner);
        clone.modificationType = modificationType;
        clone.indexFirstChangedValue = indexFirstChangedValue;
        clone.nameColumn = nameColumn;
        return clone;
      }
    }

    /// <summary>
    /// Change recorded when a registered processor ran on a table that had no other modification in
    /// the same lock.
    /// </summary>
    public class TableProcessorChange : TableValueChange {
      internal TableProcessorChange(TableValue owner)
        : base(owner) {
        modificationType = TableValue.MODIFICATION_PROCESSED;
      }

      public override bool NeedsConfirm {
        get { return false; }
      }

      internal RegisteredProcessor regdProcessor;
      internal String data;

      public override Object Clone() {
        TableProcessorChange clone = new TableProcessorChange(owner);
        clone.modificationType = modificationType;
        clone.indexFirstChangedValue = indexFirstChangedValue;
        clone.regdProcessor = regdProcessor;
        return clone;
      }
    }

    /// <summary>
    /// Handle pairing a processor with the id it is sent under; returned by RegisterProcessor and
    /// passed to Process.
    /// </summary>
    public class RegisteredProcessor {
      internal String idProcessor;
      internal IProcessor processor;

      internal RegisteredProcessor(String idProcessor, IProcessor processor) {
        this.idProcessor = idProcessor;
        this.processor = processor;
      }
    }

    /// <summary>
    /// Operation that a remote copy replays from its id and a short data string, so the edited rows
    /// need not be sent.
    /// </summary>
    public interface IProcessor {
      void Process(TableValue table, String data);
    }

    /// <summary>
    /// The low four bits hold the storage kind; TYPE_VIRTUAL_FLAG marks a column computed by a
    /// function. getColumnTypeId masks the flag away, so a virtual time column (18) reports
    /// TYPE_TIME (2).
    /// </summary>
    public const int TYPE_PRIMITIVE_MASK = 0x000F;
    public const int TYPE_VIRTUAL_FLAG = 0x0010;

    public const int TYPE_NONE = 0;
    public const int TYPE_DOUBLE = 1;
    public const int TYPE_TIME = 2;
    public const int TYPE_STRING = 3;
    public const int TYPE_BOOLEAN = 4;
    public const int TYPE_VALUE = 5;
    /// <summary>
    /// Curve and external columns are kinds that no column of this table holds: no column reports them.
    /// </summary>
    public const int CurveVectorId = 6;
    public const int ExternalVectorId = 7;

    public const int TYPE_VIRTUAL_DOUBLE = 17; // TYPE_DOUBLE | TYPE_VIRTUAL_FLAG.
    public const int TYPE_VIRTUAL_TIME = 18; // TYPE_TIME | TYPE_VIRTUAL_FLAG.
    public const int TYPE_VIRTUAL_BOOLEAN = 20; // TYPE_BOOLEAN | TYPE_VIRTUAL_FLAG.

    /// <summary>
    /// Tokens of the text format: a line holding only strDiscontinuity marks the row before it as
    /// not connected, and strOutOfBounds fills a cell of a column shorter than the table.
    /// </summary>
    private const String strDiscontinuity = "disconnect";
    private const String strOutOfBounds = "outofbounds";


    /// <summary>
    /// Header datatype strings. addColumn(DataSet) also accepts "boolean" for boolean columns, and
    /// treats any other string as a value column.
    /// </summary>
    private const String KEY_DATATYPE_FLOAT = "float";
    private const String KEY_DATATYPE_TIME = "time";
    private const String KEY_DATATYPE_STRING = "string";
    private const String KEY_DATATYPE_BOOLEAN = "bool";

    /// <summary>
    /// Modification kinds, also the first byte of a serialized change. The Set helpers only
    /// escalate: NONE becomes one narrow kind (APPEND, ELEMENTCHANGE, FUNCTION or PROCESSED), mixed
    /// kinds become THOROUGH, and nothing within a lock lowers THOROUGH or FULL.
    /// </summary>
    public const int MODIFICATION_NONE = 0;
    public const int MODIFICATION_FUNCTION = 1;
    public const int MODIFICATION_THOROUGH = 2;
    public const int MODIFICATION_APPEND = 3;
    public const int MODIFICATION_ELEMENTCHANGE = 4;
    public const int MODIFICATION_PROCESSED = 5;
    public const int MODIFICATION_FULL = 6;

    /// <summary>
    /// Columns in display and stream order, the connect column included; names are unique because
    /// addColumn throws on a duplicate.
    /// </summary>
    private List<ColumnEntry> columns = new List<ColumnEntry>();

    /// <summary>
    /// Vector of the "connect" column, one entry per row; writeData writes a false entry as a
    /// disconnect line after that row. While it is a stored TableBooleanVector,
    /// checkConnectionColumn keeps its length equal to the tallest data column.
    /// </summary>
    private GaltaVan.Util.IBoolVector connectionColumn;

    /// <summary>
    /// Kind of change recorded in the current write lock; beginWriteLock and endWriteLock reset it.
    /// </summary>
    private int modificationType;
    /// <summary>
    /// Row from which the change applies: the height at lock start for appends, the cell index for
    /// an element change, and 0 when set by the full, thorough or function helpers.
    /// </summary>
    private int firstModifiedElement;
    /// <summary>
    /// Vector that received an element change, matched against getVector() in endWriteLock.
    /// </summary>
    private Object modifiedColumn;

    /// <summary>
    /// Processor and data of the last DoProcess that became the lock's whole change;
    /// TableValueChange.write reads them from here.
    /// </summary>
    private RegisteredProcessor modifierProcessor;
    private String modifierProcessorData;

    /// <summary>
    /// Set when a functional column changed outside a write lock; the next beginWriteLock starts
    /// that lock as THOROUGH and clears it.
    /// </summary>
    private bool childFunctionChangedThoroughly;

    /// <summary>
    /// True while a PerformQueuedThoroughUpdate is scheduled but has not started; guarded by
    /// lock(columns) so requests coalesce into one run.
    /// </summary>
    private bool isThoroughUpdateQueued;
    private System.Threading.WaitCallback performQueuedThoroughUpdateHandler;

    /// <summary>
    /// Cached array of streamed column data for one includeConnect value; getStreamedColumns
    /// rebuilds it when the flag differs, and adding, removing or header parsing sets the field to
    /// null.
    /// </summary>
    private class CachedColumnEntrySet {
      internal bool includesConnect;
      internal ColumnData[] columnEntries;
    }
    private CachedColumnEntrySet cachedStreamedColumnEntries = new CachedColumnEntrySet();


    public static readonly TableType tableType = new TableType();
    private static readonly TableHeaderType tableHeaderType = new TableHeaderType();


    /// <summary>
    /// A new table starts with just the "connect" boolean column, which also becomes
    /// connectionColumn.
    /// </summary>
    public TableValue()
      : base(tableType, null) {
      init();

      connectionColumn = addBooleanColumn("connect");

      modificationType = MODIFICATION_NONE;
    }

    /// <summary>
    /// Builds the table from a dataset stream for TableType.readValue, then clears whatever
    /// modification kind the reading recorded.
    /// </summary>
    private TableValue(DatasetInputStream input, CreationContext context)
      : base(tableType, input, context) {
      init();
      read(input, context);

      modificationType = MODIFICATION_NONE;
    }

    /// <summary>
    /// Copy used by cloneMe. Stored columns are copied first in their order, then each functional
    /// column is appended and moved back to its source index i, counting the connect column.
    /// Example: source [connect, t, f, v] with f functional gives [connect, t, v], then [connect,
    /// t, v, f], then [connect, t, f, v] after moving f to index 2.
    /// </summary>
    protected TableValue(TableValue src)
      : base (src) {

        init();

      // First copy all but functional columns.
      String[] columnKeys = src.GetKeys(true);
      for (int i = 0; i < columnKeys.Length; i++) {
        String keyColumn = columnKeys[i];
        if (!src.isFunctionColumn(keyColumn)) {
          TableValue.CopyColumn(src, keyColumn, this, keyColumn, false);
        }
      }

      // Now copy the functional colums, and move them to the original positions.
      for (int i = 0; i < columnKeys.Length; i++) {
        String keyColumn = columnKeys[i];
        if (src.isFunctionColumn(keyColumn)) {
          TableValue.CopyColumn(src, keyColumn, this, keyColumn, false);
          this.MoveColumnTo(keyColumn, i, true);
        }
      }

      // Copy connection column pointer, lots of assortments.
      try {
        // Points connectionColumn at the copied connect column, so edits through
        // getConnectionColumn reach this table and not the source.
        if (this.hasColumn("connect")) {
          this.connectionColumn = this.getBooleanColumn("connect");
        }
      } catch (DataSetException dse) { // Should not happen since connection column is protected.
        GaltaVan.Util.Unexpected.exception(dse);
        // The fallback holds a plain array copy of the source's connection values, tied to no
        // column.
        this.connectionColumn = new GaltaVan.Util.ArrayBoolVector(src.connectionColumn);
      }

      modificationType = MODIFICATION_NONE;
    }

    /// <summary>
    /// Creates one change object per kind; endWriteLock returns these same instances every time, so
    /// a change kept past the next lock must be cloned. It also builds the delegate
    /// QueueThoroughUpdate hands to the thread pool, and gives connectionColumn a vector that
    /// constructors and reading later replace.
    /// </summary>
    private void init() {
      connectionColumn = new TableBooleanVector(this);

      tmpTableFullChange = new TableFullChange(this);
      tmpTableThoroughChange = new TableThoroughChange(this);
      tmpTableFunctionChange = new TableFunctionChange(this);
      tmpTableNullChange = new TableNullChange(this);
      tmpTableAppendChange = new TableAppendChange(this);
      tmpTableElementChange = new TableElementChange(this);
      tmpTableProcessorChange = new TableProcessorChange(this);

      performQueuedThoroughUpdateHandler = new System.Threading.WaitCallback(PerformQueuedThoroughUpdate);
    }

    /// <summary>
    /// Hides the inherited lookup and returns null for every path, so columns are not reachable as
    /// sub-values through it.
    /// </summary>
    protected new Value getLocalValue(String path, int keyStart, int keyLength) {
      return null;
    }

    #region Statics
    /// <summary>
    /// Two-way map between functional column classes and the names stored in a column's "function"
    /// info: the name is written when such a column is added, and the class is looked up by name
    /// when reading.
    /// </summary>
    private class FunctionManager {
      private Hashtable functionClasses = new Hashtable();
      private Hashtable functionNames = new Hashtable();

      /// <summary>
      /// Registering a name again replaces its class; the earlier class keeps its old name entry.
      /// </summary>
      public void addFunction(Type functionClass, String functionName) {
        functionClasses[functionName] = functionClass;
        functionNames[functionClass] = functionName;
      }

      public Type getFunctionClass(String functionName) {
        return (Type) functionClasses[functionName];
      }

      public String getFunctionName(Type functionClass) {
        return (String) functionNames[functionClass];
      }
    }

    /// <summary>
    /// Without a registration, getFunctionName yields null when a column of that type is added, and
    /// reading a stored name that is not registered creates an UnknownFunctionColumn.
    /// </summary>
    public static void registerFunction(Type functionClass, String functionName) {
      functionManager.addFunction(functionClass, functionName);
    }

    private static FunctionManager functionManager = new FunctionManager();

    /// <summary>
    /// Process-wide list of processors; a processed change is replayed only where a processor with
    /// the same id is registered.
    /// </summary>
    private static ArrayList registeredProcessors = new ArrayList();

    /// <summary>
    /// Ids are unique across the process: a second registration with an existing id throws
    /// ArgumentException.
    /// </summary>
    public static RegisteredProcessor RegisterProcessor(IProcessor processor,
        String idProcessor) {

      foreach (RegisteredProcessor rp in registeredProcessors) {
        if (String.Equals(rp.idProcessor, idProcessor))
          throw new ArgumentException("Processor already registered");
      }

      RegisteredProcessor regdProcessor = new RegisteredProcessor(idProcessor, processor);
      lock(registeredProcessors) {
        registeredProcessors.Add(regdProcessor);
      }

      return regdProcessor;
    }

    /// <summary>
    /// Registers the table and header types with DataTypeManager and the two identity function
    /// columns under their class names.
    /// </summary>
    public static void registerType() {
      DataTypeManager.register(tableType);
      DataTypeManager.register(tableHeaderType);

      functionManager.addFunction(typeof (IdentityDoubleColumn), "IdentityDoubleColumn");
      functionManager.addFunction(typeof (IdentityBooleanColumn), "IdentityBooleanColumn");
    }

    // Buffers for avoiding extensive memory allocations.
    static int tmpArraysSize = 100;
    /// <summary>
    /// Scratch buffers shared by all tables in parseInput, guarded by lock(typeof(TableValue)).
    /// tmpConnectArray and every array in tmpDoubleArrays are tmpArraysSize long, and sizes only
    /// grow until flushTemporaryArrays.
    /// </summary>
    static bool[] tmpConnectArray = new bool[tmpArraysSize];
    static double[][] tmpDoubleArrays = new double[0][];

    /// <summary>
    /// Drops the grown buffers by going back to a capacity of 100 and no double arrays; it takes
    /// the same lock, so it cannot run during a parse.
    /// </summary>
    public static void flushTemporaryArrays() {
      lock (typeof (TableValue)) {
        tmpArraysSize = 100;
        tmpConnectArray = new bool[tmpArraysSize];
        tmpDoubleArrays = new double[0][];
      }
    }
    #endregion Statics

    #region Helpers
    private ColumnEntry getColumnEntry(int index) {
      return columns[index];
    }

    private IProcessor GetProcessor(RegisteredProcessor regdProcessor) {
      return regdProcessor.processor;
    }

    /// <summary>
    /// Linear search by id under the list's lock; returns null when no processor has that id.
    /// </summary>
    private RegisteredProcessor GetRegisteredProcessor(String idProcessor) {
      lock (registeredProcessors) {
        for (int i = 0; i < registeredProcessors.Count; ++i) {
          RegisteredProcessor rp = (RegisteredProcessor) registeredProcessors[i];
          if (String.Equals(rp.idProcessor, idProcessor))
            return rp;
        }
      }

      return null;
    }

    /// <summary>
    /// Height is the longest column, since columns may differ in length. Example: data columns of 5
    /// and 7 rows with a connect column of 9 give 9 for GetHeight(false) and 7 for GetHeight(true).
    /// The connect column is recognised by reference to connectionColumn.
    /// </summary>
    private int GetHeight(bool ignoreConnectionColumn) {
      int result = 0;

      for (int i = 0; i < columns.Count; ++i) {
        ColumnEntry curr = getColumnEntry(i);
        if (ignoreConnectionColumn) {
          if (!ReferenceEquals(curr.columnData.booleanVector, connectionColumn)) {
            int columnSize = curr.columnData.size();
            if (columnSize > result)
              result = columnSize;
          }
        } else {
          int columnSize = curr.columnData.size();
          if (columnSize > result)
            result = columnSize;
        }
      }

      return result;
    }
    public int getHeight() {
      return GetHeight(false);
    }
    /// <summary>
    /// Checks that the connection column has the same
    /// length as the data columns
    /// </summary>
    public void checkConnectionColumn() {
      // Only a stored connect column is adjusted; a functional one set by setConnectionColumn is
      // left alone. Missing entries are filled with true, meaning connected, and extra ones are
      // dropped from the end.
      if (this.connectionColumn is TableBooleanVector) {
        int height = GetHeight(true);
        while (connectionColumn.Count < height) {
          this.connectionColumn.Add(true);
        }
        while (connectionColumn.Count > height) {
          this.connectionColumn.RemoveAt(connectionColumn.Count - 1);
        }
      }
    }

    private void CheckColumnSizes() {
      int height = this.getHeight();

      for (int i = 0; i < columns.Count; ++i) {
        ColumnEntry entry = getColumnEntry(i);
        int size = entry.columnData.size();
      }
    }

    /// <summary>
    /// Sorts the rows of the "time" and "integral" columns together by time, inside a write lock
    /// whose finally also covers the early returns. Both columns must exist with double or time
    /// kind and equal lengths, else it returns false with nothing changed. Times must be distinct:
    /// SortedDictionary.Add throws ArgumentException on a repeat, before either column is cleared.
    /// Other columns keep their order.
    /// </summary>
    public bool SortIntegralTable() {
      try {
        // returns whether the sort was successful or not
        beginWriteLock();

        SortedDictionary<double,double> sortTable = new SortedDictionary<double, double>();
        int timeColumnType = this.getColumnTypeId(KEY_DATATYPE_TIME);
        int integralColumnType = this.getColumnTypeId("integral");
        if (timeColumnType != TYPE_DOUBLE && timeColumnType != TYPE_TIME)
          return false;

        if (integralColumnType != TYPE_DOUBLE && integralColumnType != TYPE_TIME)
          return false;

        GaltaVan.Util.IDoubleVector timeColumn = getDoubleColumn(KEY_DATATYPE_TIME);
        GaltaVan.Util.IDoubleVector integralColumn = getDoubleColumn("integral");
        if (timeColumn == null || integralColumn == null || timeColumn.Count != integralColumn.Count)
          return false;

        for (int i = 0; i != timeColumn.Count; ++i) {
          sortTable.Add(timeColumn[i], integralColumn[i]);
        }

        // Rebuilding through Clear and Add marks the lock THOROUGH via the column vectors.
        SortedDictionary<double, double>.Enumerator enumerator = sortTable.GetEnumerator();
        timeColumn.Clear();
        integralColumn.Clear();
        while (enumerator.MoveNext()) {
          timeColumn.Add(enumerator.Current.Key);
          integralColumn.Add(enumerator.Current.Value);
        }
      }
      finally {
        endWriteLock();
      }
      return true;
    }
    #endregion Helpers

    #region write and read lock handling

    /// <summary>
    /// Starts tracking one write lock: kind NONE, or THOROUGH if a functional column changed while
    /// unlocked, and firstModifiedElement at the current height so later appends know where new
    /// rows begin. A column shorter than the height also forces THOROUGH.
    /// </summary>
    protected override void beginWriteLock() {
      modificationType = MODIFICATION_NONE;
      if (childFunctionChangedThoroughly) {
        modificationType = MODIFICATION_THOROUGH;
        childFunctionChangedThoroughly = false;
      }

      firstModifiedElement = getHeight();
      modifiedColumn = null;

      modifierProcessor = null;

      // Maybe do a check that the length of the columns are correct.
      for (int i = 0;  i < columns.Count; ++i) {
        ColumnData curr = getColumnEntry(i).columnData;
        if (curr.size() < firstModifiedElement) {
          modificationType = MODIFICATION_THOROUGH;
          curr.size();
          System.Console.WriteLine("jhsd");
        }
      }

      isWriting = true;
    }

    /// <summary>
    /// Turns the recorded kind into this lock's change object, or null when nothing changed. The
    /// connection column is aligned first; its Adds count as appends, so padding after appended
    /// data rows keeps the kind APPEND.
    /// </summary>
    protected override ValueChange endWriteLock() {
      checkConnectionColumn();

      // FULL is not listed in the switch and keeps this default.
      TableValueChange change = tmpTableFullChange;

      switch (modificationType) {
        case MODIFICATION_NONE:
          change = null;
          break;
        case MODIFICATION_THOROUGH:
          change = tmpTableThoroughChange;
          break;
        case MODIFICATION_FUNCTION:
          change = tmpTableFunctionChange;
          break;
        case MODIFICATION_APPEND:
          change = tmpTableAppendChange;
          break;
        // Each column's live vector is compared with the one recorded by the indexer; the last
        // match wins, and nameColumn stays null when none matches.
        case MODIFICATION_ELEMENTCHANGE:
          change = tmpTableElementChange;
          tmpTableElementChange.nameColumn = null;
          for (int i = 0; i < columns.Count; ++i) {
            ColumnEntry entry = getColumnEntry(i);
            if (entry.columnData.getVector() == modifiedColumn)
              tmpTableElementChange.nameColumn = entry.name;
          }
          break;
        // The processor and its data are copied onto the change object.
        case MODIFICATION_PROCESSED:
          change = tmpTableProcessorChange;
          tmpTableProcessorChange.regdProcessor = modifierProcessor;
          tmpTableProcessorChange.data = modifierProcessorData;
          break;
      }

      if (change != null) {
        // An APPEND keeps the height at lock start and an ELEMENTCHANGE the cell index; kinds set
        // through SetModificationFull, SetModificationThorough or SetModificationFunction give 0.
        change.indexFirstChangedValue = firstModifiedElement;
      }

      isWriting = false;

      modificationType = MODIFICATION_NONE;

      return change;
    }

    /// <summary>
    /// Marks a structural change from row 0. While IsBuilding is set every Set helper does nothing,
    /// so edits made while the table is building are not recorded.
    /// </summary>
    private void SetModificationFull() {
      if (IsBuilding || modificationType == MODIFICATION_FULL)
        return; // Do nothing.
      modificationType = MODIFICATION_FULL;
      firstModifiedElement = 0;
    }

    /// <summary>
    /// Escalates any narrower kind to THOROUGH from row 0; FULL is kept.
    /// </summary>
    private void SetModificationThorough() {
      if (IsBuilding || modificationType == MODIFICATION_THOROUGH || modificationType == MODIFICATION_FULL)
        return; // Do nothing.

      modificationType = MODIFICATION_THOROUGH;
      firstModifiedElement = 0;
    }

    /// <summary>
    /// FUNCTION combines only with NONE or FUNCTION; with an append, element or processor change
    /// already recorded, the lock becomes THOROUGH. Example: an Add on a stored column followed by
    /// a queued function update gives APPEND, then THOROUGH.
    /// </summary>
    private void SetModificationFunction() {
      if (IsBuilding || modificationType == MODIFICATION_THOROUGH || modificationType == MODIFICATION_FULL)
        return; // Do nothing.

      if (modificationType == MODIFICATION_NONE ||
          modificationType == MODIFICATION_FUNCTION) {
        modificationType = MODIFICATION_FUNCTION;
      } else {
        modificationType = MODIFICATION_THOROUGH;
      }
      firstModifiedElement = 0;
    }

    /// <summary>
    /// After the base notification, changes of this table itself are passed to each functional
    /// column through ownerChanged.
    /// </summary>
    protected override void notifyValueChanged(Value value, ValueChange change, GaltaVan.Util.AbsTime time) {
      base.notifyValueChanged(value, change, time);
      if (ReferenceEquals(value, this)) {
        for (int i=0; i<columns.Count; ++i) {
          FunctionalColumn function = getColumnEntry(i).columnData.function;
          if (function != null) {
            function.ownerChanged(change);
          }
        }
      }
    }

    /// <summary>
    /// Lock requests also reach each virtual column's function and each column info set, so they
    /// are locked together with the table.
    /// </summary>
    protected override void initiateLockChildren(int lockType, LockContext context) {
      base.initiateLockChildren(lockType, context);
      for (int i = 0; i < columns.Count; ++i) {
        ColumnEntry entry = getColumnEntry(i);
        switch (entry.columnData.type) {
          case TYPE_VIRTUAL_DOUBLE:
          case TYPE_VIRTUAL_TIME:
          case TYPE_VIRTUAL_BOOLEAN:
            entry.columnData.function.initiateLock(lockType, context);
            break;
          case TYPE_DOUBLE:
            break;
          case TYPE_TIME:
            break;
        }
        if (entry.strippedInfo != null) {
          entry.strippedInfo.initiateLock(lockType, context, true);
        }
      }
    }

    /// <summary>
    /// The table's child subscriber is added to or removed from every functional column as a
    /// parent, following whether the table has subscribers.
    /// </summary>
    protected override void setHasSubscribers(bool hasSubscribers) {
      for (int i = 0; i < columns.Count; ++i) {
        ColumnEntry entry = columns[i];
        FunctionalColumn function = entry.columnData.function;
        if (function != null) {
          if (hasSubscribers) {
            function.addValueParent(getChildSubscriber());
          } else {
            function.removeValueParent(getChildSubscriber());
          }
        }
      }
    }
    #endregion write and read lock handling

    #region Stream

    /// <summary>
    /// Binary row for an append delta: per streamed column a presence flag, false when the column
    /// is shorter than the row, then the cell when present. Virtual and value columns write the
    /// flag but no cell; addLine reads exactly this back.
    /// </summary>
    private void writeLine(int lineIndex, BuildBuffer output, ColumnData[] streamColumns) {
      for (int i = 0; i < streamColumns.Length; ++i) {
        ColumnData curr = streamColumns[i];
        if (lineIndex < curr.size()) {
          output.appendBoolean(true);
          switch (curr.type) {
            case TYPE_VIRTUAL_DOUBLE:
            case TYPE_VIRTUAL_TIME:
            case TYPE_VIRTUAL_BOOLEAN:
              break;
            case TYPE_DOUBLE: {
                double d = curr.getDoubleVector()[lineIndex];
                output.appendDouble(d);
                break;
              }
            case TYPE_TIME: {
                double d = curr.getDoubleVector()[lineIndex];
                output.appendDouble(d);
                break;
              }
            case TYPE_STRING: {
                string s = curr.getStringVector()[lineIndex];
                output.appendString(s);
                break;
              }
            case TYPE_BOOLEAN: {
                bool b = curr.getBooleanVector()[lineIndex];
                output.appendBoolean(b);
                break;
              }
            case TYPE_VALUE:
              break;
          }
        } else {
          output.appendBoolean(false);
        }
      }
    }


    /// <summary>
    /// Text row: each cell follows a tab, and cells past a column's end become strOutOfBounds so
    /// later columns stay aligned. formats[i] belongs to streamColumns[i] and, when set, gives
    /// precision and fixed-decimal mode for double and time cells.
    /// </summary>
    private void writeLine(int lineIndex, DatasetOutputStream output, WriteContext writeContext,
      ColumnData[] streamColumns, ColumnFormat[] formats) {
      for (int i = 0; i < streamColumns.Length; ++i) {
        ColumnData ci = streamColumns[i];
        output.tab();
        ColumnFormat format = formats[i];
        if (lineIndex < ci.size()) {
          switch (ci.type) {
            case TYPE_VIRTUAL_DOUBLE:
            case TYPE_VIRTUAL_TIME:
            case TYPE_VIRTUAL_BOOLEAN:
              break;
            case TYPE_DOUBLE: {
                double d = ci.getDoubleVector()[lineIndex];
                if (format != null)
                  output.writeRawDouble(d, format.precision, format.fixedDecimals);
                else
                  output.writeRawDouble(d);
                break;
              }
            case TYPE_TIME: {
                double d = ci.getDoubleVector()[lineIndex];
                if (format != null)
                  output.writeRawTime(d, format.precision);
                else
                  output.writeRawTime(d);
                break;
              }
            case TYPE_STRING: {
                string s = ci.getStringVector()[lineIndex];
                // Strings are quoted inside a brace block; parseInput reads them back through
                // StringValue.streamToValue.
                output.beginBlock(DatasetLex.BRACE_BEG);
                output.writeQuote(s);
                output.endBlock(DatasetLex.BRACE_BEG);
                break;
              }
            case TYPE_BOOLEAN: {
                bool b = ci.getBooleanVector()[lineIndex];
                output.writeRawBoolean(b);
                break;
              }
            case TYPE_VALUE:
              Value value = ci.getVectorValue()[lineIndex];
              writeValueData(value, output, writeContext);
              break;
          }
        } else {
          output.writeToken(strOutOfBounds);
        }
      }
      output.endLine();
    }

    /// <summary>
    /// For recursive output the column info sets are initialized as well, since they are children
    /// written with the table.
    /// </summary>
    protected override bool initializeWrite(DatasetOutputStream output) {
      if (!base.initializeWrite(output))
        return false;
      if (output.Recurse) {
        for (int i = 0; i < columns.Count; ++i) {
          ColumnEntry curr = getColumnEntry(i);
          DataSet stripped = curr.strippedInfo;
          if (stripped != null) {
            Value.initializeWriteValue(stripped, output);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Builds a header set for writing: the extra keys of strippedInfo plus the five header keys
    /// set as constants from the entry, the reverse of the stripping in addColumn(DataSet). An
    /// exception while copying extras is reported, and the five keys are still written.
    /// </summary>
    private DataSet createInfo(ColumnEntry entry) {
      DataSet temp = new DataSet(tableHeaderType);
      temp.BeginBuild();
      try {
        DataSet ds = entry.strippedInfo;
        if (ds != null) {
          ds.Fix();
          KeyEnumerator keys = ds.enumerateKeys();
          while (keys.hasMoreKeys()) {
            string key = keys.nextKey();
            temp.addValue(ds.getValue(key), key);
          }
          ds.UnFix();
        }
      } catch (DataSetException dse) {
        GaltaVan.Util.Unexpected.exception(dse);
      }

      temp.SetStringConstant("datatype", entry.datatype);
      temp.SetStringConstant("name", entry.name);
      temp.SetStringConstant("quantity", entry.quantity);
      temp.SetStringConstant("unit", entry.unit);
      temp.SetStringConstant("localizedName", entry.localizedName);

      temp.EndBuild();
      temp.IsConstant = true;
      temp.SetIsAssignedIdSticky(false);
      return temp;
    }

    /// <summary>
    /// Writes the text form: a header block with one info set per column, connect and virtual
    /// columns included, then a column block with one line per row for stored columns other than
    /// connect. Connect values are not written as cells; each false entry becomes a disconnect line
    /// after its row, which parseInput turns back into connect values.
    /// </summary>
    protected override void writeData(DatasetOutputStream output, WriteContext writeContext) {
      BeginBuild();

      output.beginBlock(DatasetLex.HEADER_BEG);

      // formats runs parallel to streamColumns; iFormat walks it while i walks all columns,
      // advancing only when column i is the next streamed one. Example: columns [connect, t, f, v]
      // with f virtual give streamColumns [t, v], so the formats of t and v land in slots 0 and 1
      // while connect and f are passed over.
      ColumnData[] streamColumns = getStreamedColumns(false);
      ColumnFormat[] formats = new ColumnFormat[streamColumns.Length];
      int iFormat = 0;

      for (int i = 0; i < columns.Count; ++i) {
        ColumnEntry entry = getColumnEntry(i);

        DataSet temp = createInfo(entry);


        // Since this temporary child will have no lock context, it might get dropped by the daemon.
        // Therefore, temporarily increase its use count.
        using (GaltaVan.Util.MonitorLock dummy = GroupLock.StaticSyncRoot.Lock()) {  // Double lock only for intern structures, see comment in Lock.cs.
          preAddChild(temp);
        }
        postAddChild(temp, "temporaryChild", false);

        if (output.Recurse) {
          initializeWriteValue(temp, output);
        }

        // The child name uses the column index; parseHeader reads the sets back under the same
        // names in order.
        string columnKeyname = "$columnInfo" + i;
        WriteContext subContext = writeContext.CreateSubContext(columnKeyname);
        writeChildData(temp, output, subContext);



        // Reads the optional precision and fixedDecimals set by setDoubleColumnPrecision from the
        // info set just written; a precision without fixedDecimals leaves fixedDecimals false.
        temp.Fix();
        try {
          if (temp.exists("precision")) {
            try {
              ColumnFormat f = new ColumnFormat();
              f.precision = temp.getRawInteger("precision");
              if (temp.exists("fixedDecimals"))
                f.fixedDecimals = temp.getRawBoolean("fixedDecimals");
              if (iFormat < streamColumns.Length && ReferenceEquals(entry.columnData, streamColumns[iFormat]))
                formats[iFormat] = f;
            } catch (DataSetException dse) {
              GaltaVan.Util.Unexpected.exception(dse);
            }
          }
        } finally {
          temp.UnFix();
        }

        if (iFormat < streamColumns.Length && ReferenceEquals(entry.columnData, streamColumns[iFormat])) {
          ++iFormat;
        }
      }

      output.endBlock(DatasetLex.HEADER_BEG);
      output.endLine();

      // Height covers all columns, so rows beyond a shorter column get strOutOfBounds cells.
      int height = getHeight();
      output.beginBlock(DatasetLex.COLUMN_BEG);
      output.endLine();

      for (int i = 0; i < height; i++) {
        this.writeLine(i, output, writeContext, streamColumns, formats);

        // Rows past the end of the connect column get no disconnect line.
        if (i < connectionColumn.Count && !connectionColumn[i]) {
          output.tab();
          output.writeToken(strDiscontinuity);
          output.endLine();
        }
      }
      output.endBlock(DatasetLex.COLUMN_BEG);
      EndBuild();
    }

    #endregion

    #region databuilding

    /// <summary>
    /// Rebuilds a functional column from its saved info: functionName picks the class registered
    /// with registerFunction, and its constructor taking a DataSet, public or not, receives the
    /// "data" set. An unregistered name gives an UnknownFunctionColumn; any failure, such as an
    /// absent key or constructor, surfaces as a DataSetException carrying only the exception's type
    /// name.
    /// </summary>
    private FunctionalColumn createFunctionalColumn(DataSet functionData,
      FunctionManager functionManager, string columnName) {

      String functionName;
      DataSet parameterSet;

      try {
        functionName = functionData.getString("functionName");
        parameterSet = functionData.getDataSet("data");

        Type directClass = functionManager.getFunctionClass(functionName);

        // Unknown function classes are represented by an UnknownFunctionColumn.
        if (null == directClass) {
          directClass = typeof (UnknownFunctionColumn);
        }

        Type[] paramType = { typeof (DataSet) };
        ConstructorInfo constructor = directClass.GetConstructor(BindingFlags.Instance | BindingFlags.Static
          |BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.CreateInstance, null, paramType, null);
        object[] param = { parameterSet };
        Object value = constructor.Invoke(param);

        FunctionalColumn fc = (FunctionalColumn) value;

        return fc;
      } catch (Exception e) {
        String toThrow = e.GetType().FullName;
        throw new DataSetException(toThrow);
      }
    }

    /// <summary>
    /// Appends the column after checking the name is free. While the table is being read, attaching
    /// functions waits for OnReadComplete, which first creates every function and only then tells
    /// each one it was added.
    /// </summary>
    private void addColumn(ColumnEntry columnEntry) {
      if (hasColumn(columnEntry.name)) {
        throw new DuplicateNameException(columnEntry.name, this);
      }

      // The set of streamed columns changes, so its cache is dropped.
      cachedStreamedColumnEntries = null;
      this.columns.Add(columnEntry);

      if (!IsBeingRead) {
        // Otherwise this has to be done when the reading of the table is completed.
        AddColumnComplete1(columnEntry);
        AddColumnComplete2(columnEntry);
      }
    }

    /// <summary>
    /// Creates a column from a header info set. The datatype string picks the kind, and a
    /// "function" key makes float, time and boolean columns virtual; virtual columns get no vector
    /// here, since AddColumnComplete1 creates the function and wrapper later. The five header keys
    /// are removed from infoSet itself, and whatever remains becomes strippedInfo with the table
    /// subscribed to it.
    /// </summary>
    protected void addColumn(DataSet infoSet)
    {
      //create entry
      ColumnEntry entry = new ColumnEntry();

      //alias
      ColumnData data = entry.columnData;

      string datatype = infoSet.getString("datatype");
      string name = infoSet.getString("name");

      //CHECK IF IT'S A DOUBLE TYPE
      data.type = TYPE_NONE;

      // Example: "float" without a "function" key gives TYPE_DOUBLE with a TableDoubleVector; with
      // one it gives TYPE_VIRTUAL_DOUBLE and no vector yet.
      if (datatype.Equals(KEY_DATATYPE_FLOAT)) {
        if (infoSet.exists("function")) {
          data.type = TYPE_VIRTUAL_DOUBLE;
        } else {
          data.type = TYPE_DOUBLE;
          data.doubleVector = new TableDoubleVector(this);
        }
        entry.type = FloatValue.getStaticType();
      }

      //OR IF IT'S A TIME TYPE
      if (datatype.Equals(KEY_DATATYPE_TIME)) {
        if (infoSet.exists("function")) {
          data.type = TYPE_VIRTUAL_TIME;
        } else {
          data.type = TYPE_TIME;
          data.doubleVector = new TableDoubleVector(this);
        }
        entry.type = TimeValue.getStaticType();
      }

      //OTHER TYPES..
      if (datatype.Equals(KEY_DATATYPE_STRING)) {
        data.type = TYPE_STRING;
        data.stringVector = new TableStringVector(this);
        entry.type = StringValue.getStaticType();
      }

      if (datatype.Equals(KEY_DATATYPE_BOOLEAN) || datatype.Equals("boolean")) {
        if (infoSet.exists("function")) {
          data.type = TYPE_VIRTUAL_BOOLEAN;
        } else {
          data.type = TYPE_BOOLEAN;
          data.booleanVector = new TableBooleanVector(this);
        }
        entry.type = BooleanValue.getStaticType();
      }

      // We assume here that what is not recognized is a value.
      if (data.type == TYPE_NONE) {
        data.type = TYPE_VALUE;
        data.vectorValue = new VectorValue();
        // A non-empty datatype is resolved through DataTypeManager; an empty one leaves the type
        // null.
        if (datatype.Length > 0) {
          entry.type = DataTypeManager.getType(datatype);
        } else {
          entry.type = null;
        }
      }

      entry.datatype = datatype;
      entry.name = name;
      if (infoSet.exists("quantity"))
        entry.quantity = infoSet.getString("quantity");
      if (infoSet.exists("unit"))
        entry.unit = infoSet.getString("unit");
      if (infoSet.exists("localizedName"))
        entry.localizedName = infoSet.getString("localizedName");

      infoSet.removeValue("datatype");
      infoSet.removeValue("name");
      infoSet.removeValue("quantity");
      infoSet.removeValue("unit");
      infoSet.removeValue("localizedName");

      // When only the five header keys were present, infoSet ends up empty and strippedInfo stays
      // null.
      infoSet.IsConstant = true;
      if (infoSet.size() > 0) {
        entry.strippedInfo = infoSet;
        infoSet.addParent(ChildSubscriber);
      }

      addColumn(entry);
    }

    /// <summary>
    /// First attach phase: a virtual column without a function gets one built from strippedInfo's
    /// "function" set, wrapped as a read-only vector. The wrapper is made only when the function is
    /// of the matching double or boolean kind; otherwise the vector stays null and getDoubleColumn
    /// or getBooleanColumn reject the column. Columns added through the API already have both, so
    /// nothing happens for them.
    /// </summary>
    private void AddColumnComplete1(ColumnEntry column) {
      ColumnData columnData = column.columnData;
      string name = column.name;

      int columnType = columnData.type;
      if (columnType == TYPE_VIRTUAL_DOUBLE || columnType == TYPE_VIRTUAL_TIME) {
        DataSet functionData = column.strippedInfo.getDataSet("function");
        // Only create the function if it's not already there.
        if (columnData.function == null) {
          columnData.function = createFunctionalColumn(functionData, functionManager, name);
        }
        if (columnData.doubleVector == null && columnData.function is FunctionalDoubleColumn) {
          columnData.doubleVector = new FunctionalDoubleColumnWrapper((FunctionalDoubleColumn) columnData.function);
        }
      }
      if (columnType == TYPE_VIRTUAL_BOOLEAN) {
        DataSet functionData = column.strippedInfo.getDataSet("function");
        // Only create the function if it's not already there.
        if (columnData.function == null) {
          columnData.function = createFunctionalColumn(functionData, functionManager, name);
        }
        if (columnData.booleanVector == null && columnData.function is FunctionalBooleanColumn) {
          columnData.booleanVector = new FunctionalBooleanColumnWrapper((FunctionalBooleanColumn) columnData.function);
        }
      }
    }
    /// <summary>
    /// Second attach phase: tells the function once that it joined this table under its name, then
    /// subscribes the table to it when the table has subscribers. The flag stops repeated calls
    /// from notifying twice until removeColumn clears it.
    /// </summary>
    private void AddColumnComplete2(ColumnEntry column) {
      ColumnData columnData = column.columnData;
      string name = column.name;

      FunctionalColumn function = columnData.function;
      if (function != null) {
        if (!columnData.isFunctionAddedToTable) {
          columnData.isFunctionAddedToTable = true;
          function.InvokeOnAddedToTable(this, name);
          lock (this) {
            // Add response to changes in parents.
            if (getHasSubscribers()) {
              function.addValueParent(getChildSubscriber());
            }
          }
        }
      }
    }

    /// <summary>
    /// These overloads serve OnReadComplete and find the column again by name.
    /// </summary>
    private void AddColumnComplete1(String name, DataSet infoSet) {
      ColumnEntry ce = findColumnEntry(name);
      AddColumnComplete1(ce);
    }
    private void AddColumnComplete2(String name, DataSet infoSet) {
      ColumnEntry ce = findColumnEntry(name);
      AddColumnComplete2(ce);
    }

    /// <summary>
    /// Reads the header block and replaces all columns with the ones it describes. Each info set is
    /// read as child "$columnInfo" plus its position, matching writeData's names, and kept in
    /// parsedColumnDataSets for OnReadComplete. connectionColumn stays null until parseInput or
    /// OnReadComplete sets it.
    /// </summary>
    protected void parseHeader(DatasetInputStream input, ReadContext readContext) {
      connectionColumn = null;

      input.expectBlockBegin(DatasetLex.HEADER_BEG);
      this.cachedStreamedColumnEntries = null;
      this.columns.Clear();
      parsedColumnDataSets = new ArrayList();

      while (true) {
        int tc = input.peekBlockEnd(DatasetLex.HEADER_BEG);
        if (tc == DatasetLex.HEADER_BEG)
          break;

        String datasetName = "$columnInfo" + parsedColumnDataSets.Count;

        CreationContext subContext = ReadContext.getSubContext(readContext, datasetName);
        DataSet columnInfoSet = (DataSet)readChild(tableHeaderType.Name, input, subContext);

        String name = columnInfoSet.getString("name");
        parsedColumnDataSets.Add(new AddedColumnDataSet(name, columnInfoSet));

        try {
          this.addColumn(columnInfoSet);
        } catch (DataSetException) {
          throw new DatasetStreamException("Could not create column");
        }
      }

      input.expectBlockEnd(DatasetLex.HEADER_BEG);
    }

    /// <summary>
    /// Reads one binary row produced by the binary writeLine and appends each present cell to its
    /// column; absent cells leave that column shorter. Appends go through the table vectors, so
    /// they are recorded like local appends.
    /// </summary>
    private void addLine(int lineIndex, ExtractBuffer input, ColumnData[] streamedColumns) {
      for (int i = 0; i < streamedColumns.Length; ++i) {
        ColumnData curr = streamedColumns[i];
        bool read = input.readBoolean();
        if (read) {
          switch (curr.type) {
            case TYPE_VIRTUAL_DOUBLE:
            case TYPE_VIRTUAL_TIME:
            case TYPE_VIRTUAL_BOOLEAN:
              break;
            case TYPE_DOUBLE: {
                double val = input.readDouble();
                curr.getDoubleVector().Add(val);
                break;
              }
            case TYPE_TIME: {
                double val = input.readDouble();
                curr.getDoubleVector().Add(val);
                break;
              }
            case TYPE_STRING: {
                string val = input.readString();
                curr.getStringVector().Add(val);
                break;
              }
            case TYPE_BOOLEAN: {
                bool val = input.readBoolean();
                curr.getBooleanVector().Add(val);
                break;
              }
            case TYPE_VALUE:
              break;
          }
        }
      }
    }


    /// <summary>
    /// Columns whose cells are stored and written: double, time, string, boolean and value. Virtual
    /// columns are skipped, and so is the boolean "connect" column unless includeConnect is set.
    /// </summary>
    private ArrayList getStreamedColumnEntries(bool includeConnect) {
      ArrayList columnList = new ArrayList();
      for (int i = 0; i < columns.Count; ++i) {
        ColumnEntry curr = getColumnEntry(i);
        ColumnData data = curr.columnData;
        switch (data.type) {
          case TYPE_DOUBLE:
          case TYPE_TIME:
          case TYPE_STRING:
          case TYPE_BOOLEAN:
          case TYPE_VALUE:
            break;
          default:
            continue;
        }
        if (!includeConnect && data.type == TYPE_BOOLEAN && curr.name.Equals("connect")) {
          continue;
        }
        this.cachedStreamedColumnEntries = null;
        columnList.Add(curr);
      }
      return columnList;
    }

    /// <summary>
    /// Cached array form of the streamed columns, in column order. Text writing and parsing pass
    /// false and the binary delta path passes true, so alternating between them rebuilds the cache.
    /// </summary>
    private ColumnData[] getStreamedColumns(bool includeConnect) {
      if (this.cachedStreamedColumnEntries != null &&
        this.cachedStreamedColumnEntries.includesConnect == includeConnect) {
        return this.cachedStreamedColumnEntries.columnEntries;
      }
      ArrayList columnList = getStreamedColumnEntries(includeConnect);
      ColumnData[] columnEntries = new ColumnData[columnList.Count];
      int k = columnList.Count;
      while (--k >= 0) {
        ColumnEntry column = (ColumnEntry) columnList[k];
        columnEntries[k] = column.columnData;
      }

      this.cachedStreamedColumnEntries = new CachedColumnEntrySet();
      this.cachedStreamedColumnEntries.includesConnect = includeConnect;
      this.cachedStreamedColumnEntries.columnEntries = columnEntries;
      return columnEntries;
    }



    /// <summary>
    /// Reads the text form written by writeData. Double and time cells are gathered into the shared
    /// static arrays, one per such column, and copied in with one Set each at the end; string,
    /// boolean and value cells are appended as they are read. Connect values are gathered the same
    /// way and start as true for each row.
    /// </summary>
    protected void parseInput(DatasetInputStream input, ReadContext readContext) {
      parseHeader(input, readContext);

      input.expectBlockBegin(DatasetLex.COLUMN_BEG);

      if (this.connectionColumn is TableBooleanVector) {
        this.connectionColumn.Clear();
      }

      // Faster to read in an array of streamed columns.
      ColumnData[] columnEntries = getStreamedColumns(false);

      // Counts the double and time columns, which is how many scratch arrays the row loop uses.
      int numArraysRequired = 0;
      for (int i = 0; i < columnEntries.Length; ++i) {
        int tpe = columnEntries[i].type;
        if (tpe == TYPE_DOUBLE || tpe == TYPE_TIME) {
          ++numArraysRequired;
        }
      }

      // The whole row loop runs under this lock because all tables share the scratch arrays.
      lock (typeof (TableValue)) { // We need these static values to be thread safe across cache table instances.

        // Adds the scratch arrays still needed at the current row capacity; existing ones are
        // kept.
        if (tmpDoubleArrays.Length < numArraysRequired) {
          double[][] temp = new double[numArraysRequired][];

          for (int k = 0; k < tmpDoubleArrays.Length; ++k) {
            temp[k] = tmpDoubleArrays[k];
          }

          for (int k = tmpDoubleArrays.Length; k < numArraysRequired; ++k) {
            temp[k] = new double[TableValue.tmpArraysSize];
          }

          tmpDoubleArrays = temp;
        }

        int arrayLength = 0;
        // One iteration per line: end of stream throws, the block end stops, a disconnect line
        // marks the last row read as not connected (ignored before the first row), and any other
        // line is a row.
        while (true) {
          if (input.endOfStream())
            throw new DatasetStreamException("Unexpected end of instream");

          if (input.peekBlockEnd(DatasetLex.COLUMN_BEG) != 0)
            break;
          input.peekToken();

          if (input.matchAndEat(strDiscontinuity)) {
            if (arrayLength > 0) {
              tmpConnectArray[arrayLength - 1] = false;
            }
          }else {
            // Grows all scratch arrays together. Example: capacity 100 becomes 205 when row 100
            // arrives, then 415 at row 205.
            if (arrayLength >= TableValue.tmpArraysSize) {
              TableValue.tmpArraysSize = TableValue.tmpArraysSize * 2 + 5;
              tmpConnectArray = GaltaVan.Util.MemUtilities.realloc(tmpConnectArray, TableValue.tmpArraysSize);
              for (int k = 0; k < tmpDoubleArrays.Length; ++k) {
                tmpDoubleArrays[k] = GaltaVan.Util.MemUtilities.realloc(tmpDoubleArrays[k], TableValue.tmpArraysSize);
              }
            }

            tmpConnectArray[arrayLength] = true;

            // nDoubles counts the double and time columns met so far in the row, so each such
            // column writes to its own scratch array. An out-of-bounds cell still advances it to
            // keep later columns on their arrays.
            int nDoubles = 0;
            for (int i = 0; i < columnEntries.Length; ++i) {
              // Reading column entries one by one.
              if (input.matchAndEat(strOutOfBounds)) {
                if (columnEntries[i].type == TYPE_DOUBLE || columnEntries[i].type == TYPE_TIME)
                  ++nDoubles;
                continue;
              }

              ColumnData entry = columnEntries[i];

              switch (entry.type) {
                case TYPE_VIRTUAL_DOUBLE:
                case TYPE_VIRTUAL_TIME:
                case TYPE_VIRTUAL_BOOLEAN:
                  break;
                case TYPE_DOUBLE: {
                    double val = input.readRawDouble();
                    tmpDoubleArrays[nDoubles++][arrayLength] = val;
                    break;
                  }
                case TYPE_TIME: {
                    double val = input.readRawTime();
                    tmpDoubleArrays[nDoubles++][arrayLength] = val;
                    break;
                  }
                case TYPE_STRING: {
                    string val = StringValue.streamToValue(input);
                    entry.getStringVector().Add(val);
                    break;
                  }
                case TYPE_BOOLEAN: {
                    entry.getBooleanVector().Add(input.readBoolean().booleanValue());
                    break;
                  }
                case TYPE_VALUE: {
                    // Value cells are read as named children "$val" + column index + "_" + number
                    // of values already in that column.
                    String datasetName = "$val" + i + "_" + entry.getVectorValue().Count;
                    CreationContext subContext = ReadContext.getSubContext(readContext, datasetName);
                    NamedValue nv = readNamedChild(input, subContext);
                    Value val = nv.value;
                    entry.getVectorValue().Add(val);
                    break;
                  }
                default:
                  throw new DatasetStreamException("Internal error");
              }
            }
            ++arrayLength;
          }
        }

        // Copy the inread doubles to the correct columns.
        int nDoubleColumns = 0;
        for (int i = 0; i < columnEntries.Length; ++i) {
          ColumnData entry = columnEntries[i];
          int tpe = entry.type;
          if (tpe == TYPE_DOUBLE || tpe == TYPE_TIME) {
            GaltaVan.Util.IDoubleVector dblVector = entry.getDoubleVector();
            // Set replaces each double column's content with the first arrayLength entries of its
            // scratch array.
            dblVector.Set(tmpDoubleArrays[nDoubleColumns++], 0, arrayLength);
          }
        }

        // A header without a connect column still gets one, so every table read has it.
        if (!hasColumn("connect")) {
          this.addBooleanColumn("connect");
        }
        ColumnEntry connectColumn = this.findColumnEntry("connect");
        // Only a stored connect column takes the values read; a functional one keeps computing its
        // own.
        if (connectColumn.columnData.type == TYPE_BOOLEAN) {
          connectionColumn = this.getBooleanColumn("connect");
          this.connectionColumn.Set(tmpConnectArray, 0, arrayLength);
        }
      }

      input.expectBlockEnd(DatasetLex.COLUMN_BEG);
    }

    /// <summary>
    /// Name and info set of a column read by parseHeader, kept until OnReadComplete attaches its
    /// function.
    /// </summary>
    private class AddedColumnDataSet {
      internal string name;
      internal DataSet infoSet;
      internal AddedColumnDataSet(string name, DataSet infoSet) {
        this.name = name;
        this.infoSet = infoSet;
      }
    }

    /// <summary>
    /// Finishes a read: every column first gets its function (phase 1), then each function is told
    /// it was added (phase 2). Afterwards the connect column is taken from the table and its length
    /// matched to the data.
    /// </summary>
    protected override void OnReadComplete() {
      base.OnReadComplete();
      for (int i = 0; i < this.parsedColumnDataSets.Count; ++i) {
        AddedColumnDataSet set = (AddedColumnDataSet) this.parsedColumnDataSets[i];
        AddColumnComplete1(set.name, set.infoSet);
      }
      for (int i = 0; i < this.parsedColumnDataSets.Count; ++i) {
        AddedColumnDataSet set = (AddedColumnDataSet) this.parsedColumnDataSets[i];
        AddColumnComplete2(set.name, set.infoSet);
      }
      this.parsedColumnDataSets = null;
      this.connectionColumn = this.getBooleanColumn("connect");
      this.checkConnectionColumn();
    }

    protected override bool HasOverriddenOnReadComplete {
      get { return true; }
    }

    protected override void readData(DatasetInputStream input, ReadContext readContext) {
      parseInput(input, readContext);
    }

    /// <summary>
    /// Applies a change written by TableValueChange.write. Appends add rows at the end through
    /// addLine, a processor change looks up the processor by id and runs it here, NONE does
    /// nothing, and every other kind carries a full copy that is re-read into this table, with
    /// stream errors reported through Unexpected.exception and not rethrown.
    /// </summary>
    protected internal override void channelUploadDelta(ExtractBuffer input, ReadContext readContext) {
      int modificationType = input.readByte();
      switch (modificationType) {
        case MODIFICATION_APPEND: {
            int startPos = input.readInt32();
            int nRows = input.readInt32();

            // Must match the sender's getStreamedColumns(true), since cells carry no column names.
            ColumnData[] columnEntries = getStreamedColumns(true);
            for (int r = 0; r < nRows; ++r) {
              addLine(r + startPos, input, columnEntries);
            }
            break;
          }
        case MODIFICATION_PROCESSED: {
            String idProcessor = input.readString();
            String data = input.readString();

            RegisteredProcessor regdProcessor = GetRegisteredProcessor(idProcessor);
            DoProcess(regdProcessor, data);

            break;
          }
        default: {
            int nBytes = input.readInt32();
            using (ExtractBuffer textBuffer = input.CreateSubExtractBuffer(nBytes)) {
              using (BinaryDatasetInputStream bdis = new BinaryDatasetInputStream(textBuffer)) {
                try {
                  read(bdis, readContext);
                }catch (DatasetStreamException dse) {
                  GaltaVan.Util.Unexpected.exception(dse);
                }
              }
            }
            break;
          }
        case MODIFICATION_NONE: // Do nothing.
          break;
      }
    }

    /// <summary>
    /// Children are the base children followed by one "$columnInfo" + i entry per column with an
    /// info set, i being the column index. Columns without one leave gaps: info on columns 0 and 2
    /// gives $columnInfo0 and $columnInfo2. With no info sets the base array is returned as is.
    /// </summary>
    protected override NamedValue[] getChildren() {
      NamedValue[] baseChildren = base.getChildren();
      ArrayList children = null;
      for (int i = 0; i < columns.Count; ++i) {
        ColumnEntry curr = getColumnEntry(i);
        DataSet ds = curr.strippedInfo;
        if (ds != null) {
          if (children == null) {
            children = new ArrayList();
            // The column info sets of the columns are added as NamedValue children to the front.
            for (int j = 0; j < baseChildren.Length; ++j) {
              children.Add(baseChildren[j]);
            }
          }
          String childInfo = "$columnInfo" + i;
          NamedValue ni = new NamedValue(childInfo, ds);
          children.Add(ni);
        }
      }

      if (children != null) {
        return (NamedValue[]) children.ToArray(typeof(NamedValue));
      }
      // Otherwise just return baseChildren
      return baseChildren;
    }
    #endregion Stream

    #region Programmer interface column modification methods

    /// <summary>
    /// Called from functional columns. Nothing happens once THOROUGH or FULL is set or while
    /// building. Inside a write lock or a read the given kind replaces the recorded one; outside
    /// them any non-append change is remembered for the next write lock, and appends are dropped.
    /// </summary>
    internal void functionColumnWasModified(int modType) {
      if (modificationType == MODIFICATION_THOROUGH ||
        modificationType == MODIFICATION_FULL || IsBuilding)
        return;

      if (isWriting || IsBeingRead) {
        modificationType = modType;
      } else if (modType != MODIFICATION_APPEND) {
        childFunctionChangedThoroughly = true;
      }
    }

    /// <summary>
    /// Finds the wrapper vector of the column holding the function, the last match if several, and
    /// records an element change on it; a function held by no column records it with a null vector.
    /// </summary>
    internal void functionColumnElementWasModified(int index, FunctionalColumn function) {
      Object o = null;
      for (int i = 0; i < columns.Count; i++) {
        ColumnEntry entry = getColumnEntry(i);
        ColumnData curr = entry.columnData;
        if (ReferenceEquals(curr.function, function)) {
          o = curr.getVector();
        }
      }
      setModificationElementChange(index, o);
    }

    private DataSet newInfo() {
      DataSet info = new DataSet(tableHeaderType);
      return info;
    }

    // ===== METHODS FOR ADDING COLUMNS =====

    /// <summary>
    /// Finds an column's index
    /// </summary>
    /// <param name="name">name of the column to find</param>
    /// <returns>index of column</returns>
    protected int findColumn(String name) {
      // Linear search with ordinal, case-sensitive String.Equals; a null name throws
      // NullReferenceException.
      for (int i = 0; i < columns.Count; i++) {
        ColumnEntry entry = getColumnEntry(i);
        if (name.Equals(entry.name)) {
          return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// Returns null for an unknown name, which the get methods turn into a DataSetException.
    /// </summary>
    private ColumnEntry findColumnEntry(String name) {
      int i = findColumn(name);
      if (i<0)
        return null;
      return getColumnEntry(i);
    }

    /// <summary>
    /// Turns the existing "connect" column, which it requires, into a virtual column computed by
    /// the function, storing the function's data and registered name in the column's info set so
    /// reading can rebuild it. connectionColumn becomes the wrapper, after which
    /// checkConnectionColumn no longer pads or trims it.
    /// </summary>
    public void setConnectionColumn(FunctionalBooleanColumn functionalConnectionColumn) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();
        ColumnEntry column = this.findColumnEntry("connect");
        ColumnData columnData = column.columnData;
        columnData.type = TYPE_VIRTUAL_BOOLEAN;

        FunctionalBooleanColumnWrapper booleanWrapper =
          new FunctionalBooleanColumnWrapper(functionalConnectionColumn);
        connectionColumn = booleanWrapper;

        DataSet functionDataSinfo = functionalConnectionColumn.getDataSet();

        DataSet strippedInfo = column.strippedInfo;
        if (strippedInfo == null) {
          strippedInfo = new DataSet();
          column.strippedInfo = strippedInfo;
        }

        DataSet functionSet;
        // An existing "function" set keeps its other entries and gets its "data" replaced.
        if (strippedInfo.exists("function")) {
          functionSet = strippedInfo.getDataSet("function");
          functionSet.replaceValue(functionDataSinfo, "data");
        } else {
          functionSet = strippedInfo.addDataSet(null, "function");
          functionSet.addValue(functionDataSinfo, "data");
        }

        string functionName = functionManager.getFunctionName(functionalConnectionColumn.GetType());
        functionSet.setString("functionName", functionName);

        columnData.function = functionalConnectionColumn;
        columnData.booleanVector = booleanWrapper;
      }
    }

    /// <summary>
    /// Adds a column of Values. datatype is kept only when DataTypeManager resolves it; otherwise
    /// type and datatype are both null. Returns the VectorValue itself, which has no link back to
    /// the table.
    /// </summary>
    public VectorValue addValueColumn(String datatype, String name, String localizedName) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();

        ColumnEntry entry = new ColumnEntry();
        ColumnData data = entry.columnData;
        data.type = TYPE_VALUE;

        // We assume here that what is not recognized is a value.
        DataType type = null;
        if (datatype != null && datatype.Length > 0) {
          type = DataTypeManager.getType(datatype);
        }
        data.vectorValue = new VectorValue();

        entry.type = type;
        entry.strippedInfo = null;
        entry.datatype = (type != null ? datatype : null);
        entry.name = name;
        entry.localizedName = localizedName;
        entry.columnData = data;
        this.addColumn(entry);

        return data.getVectorValue();
      }
    }

    /// <summary>
    /// Adds a stored float column and returns its vector; edits through that vector are recorded
    /// against this table. Throws DuplicateNameException when the name is taken.
    /// </summary>
    public GaltaVan.Util.IDoubleVector addDoubleColumn(String name, String localizedName, String quantity, string unit) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();

        ColumnEntry entry = new ColumnEntry();
        ColumnData data = entry.columnData;
        data.type = TYPE_DOUBLE;
        data.doubleVector = new TableDoubleVector(this);

        entry.type = FloatValue.getStaticType();
        entry.strippedInfo = null;
        entry.datatype = KEY_DATATYPE_FLOAT;
        entry.name = name;
        entry.localizedName = localizedName;
        entry.quantity = quantity;
        entry.unit = unit;

        this.addColumn(entry);

        return data.getTableDoubleVector();
      }
    }

    public GaltaVan.Util.IDoubleVector addDoubleColumn(String name, String localizedName) {
      return addDoubleColumn(name, localizedName, null, null);
    }

    public GaltaVan.Util.IDoubleVector addDoubleColumn(String name) {
      return addDoubleColumn(name, null);
    }

    /// <summary>
    /// Stores precision and fixedDecimals in the column's info set, where writeData reads them to
    /// format the column's cells. An unknown column name returns without effect, the change having
    /// been marked FULL already.
    /// </summary>
    public void setDoubleColumnPrecision(string columnName, int precision, Boolean fixedDecimals) {
      using (var l = OptLockWrite(true)) {
        this.SetModificationFull();
        ColumnEntry column = this.findColumnEntry(columnName);
        if (column == null)
          return;
        if (column.strippedInfo == null)
          column.strippedInfo = this.newInfo();
        DataSet strippedInfo = column.strippedInfo;
        strippedInfo.SetIntegerConstant("precision", precision);
        strippedInfo.SetBooleanConstant("fixedDecimals", fixedDecimals);


      }
    }

    /// <summary>
    /// Time columns carry unit "s" and quantity "time"; SetColumnUnit and SetColumnQuantity refuse
    /// other values for them.
    /// </summary>
    public GaltaVan.Util.IDoubleVector addTimeColumn(String name, String localizedName) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();

        ColumnEntry entry = new ColumnEntry();
        ColumnData data = entry.columnData;
        data.type = TYPE_TIME;
        data.doubleVector = new TableDoubleVector(this);

        entry.type = TimeValue.getStaticType();
        entry.strippedInfo = null;
        entry.datatype = KEY_DATATYPE_TIME;
        entry.unit = "s";
        entry.quantity = "time";
        entry.name = name;
        entry.localizedName = localizedName;

        this.addColumn(entry);

        return data.getTableDoubleVector();
      }
    }

    public GaltaVan.Util.IDoubleVector addTimeColumn(String name) {
      return addTimeColumn(name, null);
    }

    /// <summary>
    /// Adds a stored boolean column; the constructor and parseInput use it for the connect column.
    /// </summary>
    public GaltaVan.Util.IBoolVector addBooleanColumn(String name, String localizedName) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();

        ColumnEntry entry = new ColumnEntry();
        ColumnData data = entry.columnData;
        data.type = TYPE_BOOLEAN;
        data.booleanVector = new TableBooleanVector(this);

        entry.type = BooleanValue.getStaticType();
        entry.strippedInfo = null;
        entry.datatype = KEY_DATATYPE_BOOLEAN;
        entry.name = name;
        entry.localizedName = localizedName;

        this.addColumn(entry);

        return data.getBooleanVector();
      }
    }

    public GaltaVan.Util.IBoolVector addBooleanColumn(String name) {
      return addBooleanColumn(name, null);
    }

    public GaltaVan.Util.StringVector addStringColumn(String name, String localizedName) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();

        ColumnEntry entry = new ColumnEntry();
        ColumnData data = entry.columnData;
        data.type = TYPE_STRING;
        data.stringVector = new TableStringVector(this);

        entry.type = StringValue.getStaticType();
        entry.strippedInfo = null;
        entry.datatype = KEY_DATATYPE_STRING;
        entry.name = name;
        entry.localizedName = localizedName;

        this.addColumn(entry);

        return data.getStringVector();
      }
    }

    public GaltaVan.Util.StringVector addStringColumn(String name) {
      return this.addStringColumn(name, null);
    }

    /// <summary>
    /// Adds a virtual float column. The function's DataSet goes under "function"/"data" in the info
    /// set, with the registered class name under "functionName", which is what addColumn(DataSet)
    /// and createFunctionalColumn read back. Since the entry already has its function and wrapper,
    /// AddColumnComplete1 leaves it alone and AddColumnComplete2 attaches it right away unless the
    /// table is being read.
    /// </summary>
    public void addFunctionalDoubleColumn(String name, String localizedName, FunctionalDoubleColumn function, String quantity, string unit) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();

        ColumnEntry entry = new ColumnEntry();
        ColumnData data = entry.columnData;
        data.type = TYPE_VIRTUAL_DOUBLE;

        data.function = function;
        data.doubleVector = new FunctionalDoubleColumnWrapper(function);

        entry.type = FloatValue.getStaticType();
        entry.strippedInfo = newInfo();
        entry.datatype = KEY_DATATYPE_FLOAT;

        DataSet functionData = function.getDataSet();

        DataSet scandioFunctionData = entry.strippedInfo.addDataSet(null, "function");
        scandioFunctionData.addValue(functionData, "data");

        string functionName = functionManager.getFunctionName(function.GetType());

        scandioFunctionData.setString("functionName", functionName);

        entry.name = name;
        entry.quantity = quantity;
        entry.unit = unit;
        entry.localizedName = localizedName;
        this.addColumn(entry);

      }
    }

    public void addFunctionalDoubleColumn(String name, String localizedName, FunctionalDoubleColumn function) {
      this.addFunctionalDoubleColumn(name, localizedName, function, null, null);
    }


    public void addFunctionalDoubleColumn(String name, FunctionalDoubleColumn function) {
      this.addFunctionalDoubleColumn(name, null, function);
    }

    /// <summary>
    /// Like the float variant but typed as time with unit "s"; quantity stays unset, yet
    /// getColumnQuantity answers "time" because the masked type is TYPE_TIME.
    /// </summary>
    public void addFunctionalTimeColumn(String name, String localizedName, FunctionalDoubleColumn function) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();

        ColumnEntry entry = new ColumnEntry();
        ColumnData data = entry.columnData;
        data.type = TYPE_VIRTUAL_TIME;

        data.function = function;
        data.doubleVector = new FunctionalDoubleColumnWrapper(function);

        entry.type = TimeValue.getStaticType();
        entry.strippedInfo = this.newInfo();
        entry.datatype = KEY_DATATYPE_TIME;

        DataSet functionData = function.getDataSet();

        DataSet scandioFunctionData = entry.strippedInfo.addDataSet(null, "function");
        scandioFunctionData.addValue(functionData, "data");

        string functionName = functionManager.getFunctionName(function.GetType());

        scandioFunctionData.setString("functionName", functionName);

        entry.name = name;
        entry.unit = "s";
        entry.localizedName = localizedName;
        this.addColumn(entry);

      }
    }

    public void addFunctionalTimeColumn(String name, FunctionalDoubleColumn function) {
      this.addFunctionalTimeColumn(name, null, function);
    }

    /// <summary>
    /// Boolean variant; its wrapper ignores every write.
    /// </summary>
    public void addFunctionalBooleanColumn(String name, String localizedName, FunctionalBooleanColumn function) {
      using (var l = OptLockWriteNonRecursive(true)) {
        this.SetModificationFull();

        ColumnEntry entry = new ColumnEntry();
        ColumnData data = entry.columnData;
        data.type = TYPE_VIRTUAL_BOOLEAN;

        data.function = function;
        data.booleanVector = new FunctionalBooleanColumnWrapper(function);

        entry.type = BooleanValue.getStaticType();
        entry.strippedInfo = this.newInfo();
        entry.datatype = KEY_DATATYPE_BOOLEAN;

        DataSet functionData = function.getDataSet();

        DataSet scandioFunctionData = entry.strippedInfo.addDataSet(null, "function");
        scandioFunctionData.addValue(functionData, "data");

        string functionName = functionManager.getFunctionName(function.GetType());

        scandioFunctionData.setString("functionName", functionName);

        entry.name = name;
        entry.localizedName = localizedName;
        this.addColumn(entry);

      }
    }

    public void addFunctionalBooleanColumn(String name, FunctionalBooleanColumn function) {
      this.addFunctionalBooleanColumn(name, null, function);
    }

    /// <summary>
    /// Removes and detaches a column: the table stops listening to its info set and function, the
    /// function is told it left the table, and its added flag is cleared. FULL is marked even when
    /// the name is unknown, in which case it returns false.
    /// </summary>
    public bool removeColumn(String name) {
      using (var l = OptLockWriteNonRecursive(true)) {
        SetModificationFull();
        int i = findColumn(name);
        if (i<0)
          return false;
        cachedStreamedColumnEntries = null;
        ColumnEntry entry = columns[i];
        columns.RemoveAt(i);
        ColumnData columnData = entry.columnData;
        FunctionalColumn function = columnData.function;
        if (entry.strippedInfo != null) {
          entry.strippedInfo.removeParent(this.ChildSubscriber);
        }
        if (function != null) {
          lock (this) {
            if (getHasSubscribers()) {
              function.removeValueParent(getChildSubscriber());
            }
          }
          function.InvokeOnRemovedFromTable(this);
          columnData.isFunctionAddedToTable = false;
        }
      }
      return true;
    }

    /// <summary>
    /// With includingConnect false, destIndex counts only non-connect columns: an index past the
    /// connect column is shifted by one. Example: [connect, a, b, c], moving c to 1 gives destIndex
    /// 2 and [connect, a, c, b]. The index applies after the moved column is removed; one out of
    /// range makes List.Insert throw ArgumentOutOfRangeException.
    /// </summary>
    public bool MoveColumnTo(string keyColumn, int destIndex, bool includingConnect) {
      using (var l = lockNonRecursive(LockType.WRITE)) {
        this.SetModificationFull();
        int srcIndex = findColumn(keyColumn);
        if (srcIndex < 0)
          return false;

        // Check for movements of the connect column index.
        int connectIndex = findColumn("connect");
        if (connectIndex >= 0 && !includingConnect) {
          if (destIndex > connectIndex) // The moved column is moved to the right of the connect column.
            destIndex += 1;
        }

        ColumnEntry ce = columns[srcIndex];
        columns.RemoveAt(srcIndex);
        columns.Insert(destIndex, ce);

        return true;
      }
    }
    #endregion Programmer interface column modification methods

    #region Programmer Interface get methods

    /// <summary>
    /// Returns the live vector: a TableDoubleVector for stored columns, the read-only wrapper for
    /// virtual ones. Throws DataSetException for an unknown name or a column without a double
    /// vector.
    /// </summary>
    public GaltaVan.Util.IDoubleVector getDoubleColumn(String name) {
      ColumnEntry entry = findColumnEntry(name);
      if (entry == null) {
        throw new DataSetException("Column with name: " + name + " does not exist");
      }
      if (null == entry.columnData.doubleVector) {
        throw new DataSetException("Column with name: " + name
          + " is not a double column");
      }
      return entry.columnData.getDoubleVector();
    }

    /// <summary>
    /// Same checks as getDoubleColumn; any double-backed column is returned, time or not.
    /// </summary>
    public GaltaVan.Util.IDoubleVector getTimeColumn(String name) {
      ColumnEntry entry = findColumnEntry(name);
      if (entry == null) {
        String toThr = "Column with name: " + name + " does not exist";
        throw new DataSetException(toThr);
      }
      if (null == entry.columnData.doubleVector) {
        throw new DataSetException("Column with name: " + name + " is not a double column");
      }
      return entry.columnData.getDoubleVector();
    }

    /// <summary>
    /// Returns the live boolean vector or wrapper; throws DataSetException for an unknown name or a
    /// non-boolean column.
    /// </summary>
    public GaltaVan.Util.IBoolVector getBooleanColumn(String name) {
      ColumnEntry entry = findColumnEntry(name);
      if (entry == null) {
        throw new DataSetException("Column with name: " + name +
          " does not exist");
      }
      if (null == entry.columnData.booleanVector) {
        throw new DataSetException("Column with name: " + name +
          " is not a bool column");
      }
      return entry.columnData.getBooleanVector();
    }

    public GaltaVan.Util.StringVector getStringColumn(String name) {
      ColumnEntry entry = findColumnEntry(name);
      if (entry == null) {
        throw new DataSetException("Column with name: " + name + " does not exist");
      }
      if (null == entry.columnData.stringVector) {
        throw new DataSetException("Column with name: " + name + " is not a bool column");
      }
      return entry.columnData.getStringVector();
    }

    /// <summary>
    /// Inside a write lock this marks THOROUGH up front, since the returned VectorValue has no link
    /// back to the table.
    /// </summary>
    public VectorValue getValueColumn(string name) {
      if (isWriting) {
        SetModificationThorough();
      }
      return this.findColumnEntry(name).columnData.getVectorValue();
    }

    /// <summary>
    /// May be a stored vector or the functional wrapper installed by setConnectionColumn.
    /// </summary>
    public GaltaVan.Util.IBoolVector getConnectionColumn() {
      return connectionColumn;
    }

    /// <summary>
    /// Dispatches on the masked type, so virtual columns come back as their wrappers. Value columns
    /// give null; an unknown name or an unknown function gives TYPE_NONE and throws.
    /// </summary>
    public GaltaVan.Util.IPrimitiveVector GetColumn(String name) {
      int typeId = getColumnTypeId(name);

      switch (typeId) {
        case TYPE_DOUBLE:
        case TYPE_TIME:
          return getDoubleColumn(name);
        case TYPE_BOOLEAN:
          return getBooleanColumn(name);
        case TYPE_STRING:
          return getStringColumn(name);
        case TYPE_VALUE:
          return null;
      }
      throw new DataSetException("Unknown column type");
    }

    public FunctionalColumn getFunctionColumn(String name) {
      ColumnEntry entry = findColumnEntry(name);
      if (entry == null) {
        throw new DataSetException("Column with name: " + name + " does not exist");
      }
      ColumnData columnSet = entry.columnData;
      if (columnSet.function == null) {
        throw new DataSetException("Column with name: " + name + " is not a function column");
      }
      return columnSet.function;
    }

    /// <summary>
    /// Columns whose function class was not registered at read time report no type.
    /// </summary>
    public DataType getColumnType(String name) {
      using (var l = OptLockReadNonRecursive(true)) {
        ColumnEntry entry = findColumnEntry(name);
        if (entry == null)
          return null;

        if (entry.columnData.function is UnknownFunctionColumn) {
          return null;
        }
        return entry.type;
      }
    }

    public int getColumnUnmaskedTypeId(String name) {
      using (var l = OptLockReadNonRecursive(true)) {
        ColumnEntry entry = findColumnEntry(name);
        if (entry == null)
          return TYPE_NONE;
        if (entry.columnData.function is UnknownFunctionColumn) {
          return TYPE_NONE;
        }
        return entry.columnData.type;
      }
    }

    /// <summary>
    /// Example: TYPE_VIRTUAL_DOUBLE 17 &amp; 0x0F gives TYPE_DOUBLE 1.
    /// </summary>
    public int getColumnTypeId(String name) {
      return this.getColumnUnmaskedTypeId(name) & TableValue.TYPE_PRIMITIVE_MASK;
    }

    /// <summary>
    /// True only for columns with the virtual flag; a column with an unknown function reports
    /// TYPE_NONE and so does not count here.
    /// </summary>
    public bool isFunctionColumn(string name) {
      return ((getColumnUnmaskedTypeId(name) & TYPE_VIRTUAL_FLAG) != 0);
    }

    /// <summary>
    /// Returns the live info set, not a copy, after marking THOROUGH when called inside a write
    /// lock. Null for an unknown name or a column with no extra keys.
    /// </summary>
    public DataSet getColumnInfo(String name) {
      if (isWriting) {
        SetModificationThorough();
      }
      ColumnEntry entry = findColumnEntry(name);
      if (entry == null) {
        return null;
      }
      return entry.strippedInfo;
    }

    /// <summary>
    /// Like getColumnInfo, but creates an empty header set when the column has none, and marks FULL
    /// inside a write lock.
    /// </summary>
    public DataSet createColumnInfo(String name) {
      if (isWriting) {
        SetModificationFull();
      }
      ColumnEntry entry = findColumnEntry(name);
      if (entry == null) {
        return null;
      }
      if (entry.strippedInfo == null) {
        entry.strippedInfo = newInfo();
      }
      return entry.strippedInfo;
    }

    /// <summary>
    /// Time columns, stored or virtual, accept only "s" and stay unchanged; any other unit throws.
    /// With autolock false neither the lock is taken nor FULL marked.
    /// </summary>
    internal void SetColumnUnit(String name, String unit, bool autolock) {
      using (var l = OptLockWriteNonRecursive(autolock)) {
        if (getColumnTypeId(name) == TYPE_TIME) {
          if (!GaltaVan.Util.StringUtilities.Equals(unit, "s")) {
            throw new DataSetException("Cannot change unit of a time column");
          }
          return;
        }
        ColumnEntry entry = findColumnEntry(name);

        if (entry == null) {
          throw new DataSetException("No column with the specified name exists: " + name);
        }
        entry.unit = unit;
        if (autolock) {
          this.SetModificationFull();
        }
      }
    }
    public void setColumnUnit(string columnKey, string unit) {
      SetColumnUnit(columnKey, unit, true);
    }

    /// <summary>
    /// Time columns accept only "time". Unknown names throw, and with autolock false the
    /// modification kind is left as it is.
    /// </summary>
    internal void SetColumnQuantity(string name, string quantity, bool autolock) {
      using (var l = OptLockWriteNonRecursive(autolock)) {
        ColumnEntry entry = findColumnEntry(name);
        if (entry == null) {
          throw new DataSetException("No column with the specified name exists: " + name);
        }
        if (getColumnTypeId(name) == TYPE_TIME && quantity != "time") {
          throw new DataSetException("Time columns must have quantity \"time\"");
        }
        entry.quantity = quantity;
        if (autolock) {
          this.SetModificationFull();
        }
      }
    }
    public void setColumnQuantity(string columnKey, string quantity) {
      SetColumnQuantity(columnKey, quantity, true);
    }

    /// <summary>
    /// Time columns answer "s" without consulting the entry.
    /// </summary>
    public String getColumnUnit(String name) {
      using (var l = OptLockReadNonRecursive(true)) {
        if (getColumnTypeId(name) == TYPE_TIME)
          return "s";

        ColumnEntry entry = findColumnEntry(name);

        if (entry == null) {
          throw new DataSetException("No column with the specified name exists: " + name);
        }
        return entry.unit;
      }
    }

    /// <summary>
    /// Time columns answer "time" without consulting the entry.
    /// </summary>
    public String getColumnQuantity(String name) {
      using (var l = OptLockReadNonRecursive(true)) {
        if (getColumnTypeId(name) == TYPE_TIME)
          return "time";

        ColumnEntry entry = findColumnEntry(name);
        if (entry == null) {
          throw new DataSetException("No column with the specified name exists: " + name);
        }
        return entry.quantity;
      }
    }

    public void setLocalizedName(String name, String localizedName) {
      using (var l = OptLockWriteNonRecursive(true)) {
        ColumnEntry columnEntry = findColumnEntry(name);
        if (columnEntry == null) {
          throw new DataSetException("Could not find column: " + name);
        }

        columnEntry.localizedName = localizedName;
        this.SetModificationFull();
      }
    }

    public String getLocalizedName(String name) {
      using (var l = OptLockReadNonRecursive(true)) {
        ColumnEntry entry = findColumnEntry(name);
        if (entry == null) {
          throw new DataSetException("Could not find column: " + name);
        }
        return entry.localizedName;
      }
    }

    public bool hasColumn(String name) {
      ColumnEntry entry = findColumnEntry(name);
      return entry != null;
    }

    // ===== KEYED COLLECTION INTERFACE ====

    public KeyEnumerator enumerateKeys() {
      return enumerateKeys(false);
    }

    /// <summary>
    /// The enumerator holds a read lock from creation until it reports no more keys or is disposed.
    /// </summary>
    public KeyEnumerator enumerateKeys(bool includeConnect) {
      return new TableColumnEnumerator(this, includeConnect);
    }

    /// <summary>
    /// Snapshot of names in column order taken under a lock; the array is shrunk when the connect
    /// column is left out.
    /// </summary>
    public string[] GetKeys(bool includeConnect) {
      using (var l = lockNonRecursive(1)) {
        String[] keys = new String[this.columns.Count];
        int index = 0;
        for (int i = 0; i < this.columns.Count; ++i) {
          ColumnEntry entry = getColumnEntry(i);
          String name = entry.name;
          if (includeConnect || !name.Equals("connect")) {
            keys[index++] = name;
          }
        }
        if (index < keys.Length) {
          keys = GaltaVan.Util.MemUtilities.realloc(keys, index);
        }
        return keys;
      }
    }

    /// <summary>
    /// Walks column names by index, skipping connect unless asked. It takes a read lock on the
    /// table when created; hasMoreKeys returning false and Dispose release it, and after that it
    /// yields no keys.
    /// </summary>
    private class TableColumnEnumerator : KeyEnumerator, ICloneable, IEnumerator {
      private TableValue owner;
      protected bool includeConnect;
      protected int index;
      protected bool unlocked = false;

      protected AcquiredLock acquiredLock = null;

      internal TableColumnEnumerator(TableValue owner, bool includeConnect) {
        this.owner = owner;
        this.acquiredLock = owner.OptLockReadNonRecursive(true);
        this.includeConnect = includeConnect;
      }

      protected void finalize() {
        if (!unlocked) {
          System.Console.WriteLine("TableValueEnumerator was never disposed");
        }
      }

      private void unlockParent() {
        if (unlocked)
          return;

        if (acquiredLock != null)
          acquiredLock.Unlock();
        acquiredLock = null;
        unlocked = true;
      }

      #region KeyEnumerator members

      /// <summary>
      /// Moves index past connect columns so the next nextKey lands on a real key; releases the
      /// lock once the end is reached.
      /// </summary>
      public override bool hasMoreKeys() {
        if (unlocked)
          return false;
        while (true) {
          if (index >= owner.columns.Count) {
            unlockParent();
            return false;
          } else if (includeConnect) {
            break; // Fall out.
          } else {
            String colName = owner.getColumnEntry(index).name;
            if (colName.Equals("connect")) {
              ++index;
            } else {
              break; // Fall out.
            }
          }
        }
        return true;
      }

      /// <summary>
      /// Returns the name at index and advances; at the end it returns null but keeps the lock,
      /// which only hasMoreKeys and Dispose release.
      /// </summary>
      public override String nextKey() {
        if (unlocked)
          return null;

        while (true) {
          if (index >= owner.columns.Count)
            return null;
          else if (includeConnect) {
            break; // Fall out.
          } else {
            String colName = owner.getColumnEntry(index).name;
            if (colName.Equals("connect")) {
              ++index;
            } else {
              break; // Fall out.
            }
          }
        }

        return owner.getColumnEntry(index++).name;
      }

      public override void Dispose() {
        unlockParent();
      }
      #endregion KeyEnumerator members

      #region ICloneable members
      /// <summary>
      /// The clone takes its own read lock and continues from the same index.
      /// </summary>
      public object Clone() {
        TableColumnEnumerator clone = new TableColumnEnumerator(owner, includeConnect);
        clone.index = this.index;
        return clone;
      }
      #endregion ICloneable members

      /// <summary>
      /// index already points past the key returned by MoveNext, so the current key sits at index -
      /// 1; before the first MoveNext it throws.
      /// </summary>
      object IEnumerator.Current {
        get {
          if (index == 0 || index > owner.columns.Count)
            throw new InvalidOperationException();
          return owner.getColumnEntry(index - 1).name;
        }
      }
      bool IEnumerator.MoveNext() {
        return nextKey() != null;
      }
      void IEnumerator.Reset() {
        index = 0;
      }
    }

    private sealed class TableColumnEnumerable : IEnumerable {
      private TableValue owner;

      internal TableColumnEnumerable(TableValue owner) {
        this.owner = owner;
      }

      public IEnumerator GetEnumerator() {
        return new TableColumnEnumerator(owner, false);
      }
    }

    /// <summary>
    /// Each enumeration creates a fresh enumerator with its own read lock, skipping connect.
    /// </summary>
    public IEnumerable ColumnKeys { get { return new TableColumnEnumerable(this); } }

    // ===== Width interface =====
    public int getWidth() {
      return this.columns.Count - 1; // The connect column doesn't count.
    }
    //=== Special behaviour ====
    private void DoProcess(RegisteredProcessor regdProcessor, String data) {
      IProcessor processor = GetProcessor(regdProcessor);
      int previousModificationType = this.modificationType;
      processor.Process(this, data);
      if (previousModificationType == MODIFICATION_NONE) {
        this.modificationType = MODIFICATION_PROCESSED;
        this.modifierProcessor = regdProcessor;
        this.modifierProcessorData = data;
      }
    }

    /// <summary>
    /// Runs the processor under a write lock of this table.
    /// </summary>
    public void Process(RegisteredProcessor regdProcessor, String data) {
      using (lockNonRecursive(LockType.WRITE)) {
        DoProcess(regdProcessor, data);
      }
    }

    #endregion Programmer Interface get methods

    #region Protected methods

    /// <summary>
    /// Copies the table through the copy constructor.
    /// </summary>
    protected override Value cloneMe() {
      return new TableValue(this);
    }

    #endregion Protected methods
    /// <summary>
    /// Appends to dst a copy of src's column under a new name, with its metadata and a clone of its
    /// info set. Stored cells go into new vectors owned by dst, so edits to the copy report to dst.
    /// Virtual double and time columns are evaluated into stored columns when evaluateFunctions is
    /// set, otherwise they get a cloned function; virtual boolean columns always get a cloned
    /// function. Throws DuplicateNameException when dst has the name.
    /// </summary>
    public static void CopyColumn(TableValue src, String srcColumnName, TableValue dst, String dstColumnName, bool evaluateFunctions) {
      CloneAssociation assoc = src.AssociateClone(dst);
      try {
        ColumnEntry srcEntry = src.findColumnEntry(srcColumnName);
        ColumnEntry dstEntry = new ColumnEntry();
        dstEntry.datatype = srcEntry.datatype;
        dstEntry.type = srcEntry.type;

        dstEntry.name = dstColumnName;
        dstEntry.localizedName = srcEntry.localizedName;
        dstEntry.quantity = srcEntry.quantity;
        dstEntry.unit = srcEntry.unit;

        if (srcEntry.strippedInfo != null) {
          dstEntry.strippedInfo = (DataSet) srcEntry.strippedInfo.Clone();
        }

        ColumnData srcColumnData = srcEntry.columnData;
        ColumnData dstColumnData = new ColumnData();
        dstColumnData.type = srcColumnData.type;

        switch (srcColumnData.type) {
          case TYPE_DOUBLE:
          case TYPE_TIME:
            dstColumnData.doubleVector = new TableDoubleVector(dst, (TableDoubleVector) srcColumnData.doubleVector);
            break;
          case TYPE_BOOLEAN:
            dstColumnData.booleanVector = new TableBooleanVector(dst, (TableBooleanVector) srcColumnData.booleanVector);
            break;
          case TYPE_STRING:
            dstColumnData.stringVector = new TableStringVector(dst, srcColumnData.stringVector);
            break;
          case TYPE_VIRTUAL_DOUBLE:
          case TYPE_VIRTUAL_TIME:
            // Evaluation copies the wrapper's current values through TableDoubleVector's copy
            // constructor and drops the virtual flag: 17 becomes 1 and 18 becomes 2.
            if (evaluateFunctions) {
              dstColumnData.doubleVector = new TableDoubleVector(dst, srcEntry.columnData.doubleVector);
              switch (srcColumnData.type) {
                case TYPE_VIRTUAL_DOUBLE:
                  dstColumnData.type = TYPE_DOUBLE;
                  dstEntry.type = FloatValue.getStaticType();
                  break;
                case TYPE_VIRTUAL_TIME:
                  dstColumnData.type = TYPE_TIME;
                  dstEntry.type = TimeValue.getStaticType();
                  break;
              }
            } else {
              FunctionalDoubleColumn dstFunction = (FunctionalDoubleColumn) srcEntry.columnData.function.Clone();
              FunctionalDoubleColumnWrapper dstFunctionWrapper = new FunctionalDoubleColumnWrapper(dstFunction);
              dstColumnData.function = dstFunction;
              dstColumnData.doubleVector = dstFunctionWrapper;
            }
            break;
          case TYPE_VIRTUAL_BOOLEAN:
            FunctionalBooleanColumn dstBooleanFunction = (FunctionalBooleanColumn) srcEntry.columnData.function.Clone();
            FunctionalBooleanColumnWrapper dstBooleanFunctionWrapper = new FunctionalBooleanColumnWrapper(dstBooleanFunction);
            dstColumnData.function = dstBooleanFunction;
            dstColumnData.booleanVector = dstBooleanFunctionWrapper;
            break;
          case TYPE_VALUE:
            break;

        }
        dstEntry.columnData = dstColumnData;
        dst.addColumn(dstEntry);
      } finally {
        if (assoc != null) {
          assoc.Dispose();
        }
      }
    }

    /// <summary>
    /// Thread-pool callback queued by QueueThoroughUpdate. The queued flag is cleared before the
    /// work, so a request arriving during the run schedules another one; the table is marked
    /// FUNCTION and each functional column is told the update ran.
    /// </summary>
    void PerformQueuedThoroughUpdate(object state) {
      using (AcquiredLock l = placeholderLockNonRecursive(LockType.WRITE, null)) {
        lock (columns) {
          isThoroughUpdateQueued = false;
        }
        this.SetModificationFunction();
        for (int i = 0; i < columns.Count; ++i) {
          ColumnEntry column = this.columns[i];
          ColumnData columnData = column.columnData;
          FunctionalColumn function = columnData.function;
          if (function != null) {
            function.InvokeQueuedThoroughUpdatePerformed();
          }
        }
      }
    }

    /// <summary>
    /// Keeps at most one run pending: later calls before it starts return at once. lock(columns)
    /// guards the flag.
    /// </summary>
    internal void QueueThoroughUpdate() {
      lock (columns) {
        if (isThoroughUpdateQueued)
          return;
        isThoroughUpdateQueued = true;
        GaltaVan.Util.ThreadPoolEx.QueueUserWorkItem(performQueuedThoroughUpdateHandler);
      }
    }

    /// <summary>
    /// Reusable change objects, one per kind, created by init and handed out by endWriteLock.
    /// </summary>
    private TableFullChange tmpTableFullChange;
    private TableThoroughChange tmpTableThoroughChange;
    private TableFunctionChange tmpTableFunctionChange;
    private TableNullChange tmpTableNullChange;
    private TableAppendChange tmpTableAppendChange;
    private TableElementChange tmpTableElementChange;
    private TableProcessorChange tmpTableProcessorChange;

    #region Vector modification methods
    // Helper methods. A bit clumsy.
    private void setModificationAppend() {
      if (IsBuilding)
        return; // Do nothing.

      if (modificationType == MODIFICATION_NONE || modificationType == MODIFICATION_APPEND) {
        modificationType = MODIFICATION_APPEND;
      } else {
        SetModificationThorough();
      }
    }

    /// <summary>
    /// Only the first cell assignment in a lock stays an element change; a second one, even to the
    /// same cell, or any earlier change makes it THOROUGH. Example: setting row 4 of one column and
    /// then row 7 of another gives THOROUGH from row 0.
    /// </summary>
    private void setModificationElementChange(int index, Object column) {
      if (IsBuilding)
        return;

      if (modificationType == MODIFICATION_NONE) {
        modificationType = MODIFICATION_ELEMENTCHANGE;
        firstModifiedElement = index;
        modifiedColumn = column;
      } else {
        SetModificationThorough();
      }
    }

    /// <summary>
    /// Double vector that reports its modifications to the owning table.
    /// </summary>

    private class TableDoubleVector : GaltaVan.Util.ArrayDoubleVector {
      private TableValue owner;

      internal TableDoubleVector(TableValue owner) {
        this.owner = owner;
      }

      internal TableDoubleVector(TableValue owner, GaltaVan.Util.IDoubleVector src)
        : base(src) {
        this.owner = owner;
      }

      public override void Clear() {
        owner.SetModificationThorough();
        base.Clear();
      }

      /// <summary>
      /// Capacity changes are recorded as THOROUGH too.
      /// </summary>
      public override int Capacity {
        get { return base.Capacity; }
        set {
          owner.SetModificationThorough();
          base.Capacity = value;
        }
      }

      public override int Add(double value) {
        owner.setModificationAppend();
        return base.Add(value);
      }

      /// <summary>
      /// Inserting at or past the end counts as an append; before the end it shifts rows and counts
      /// as THOROUGH. Example: with 5 elements, Insert(5, x) appends and Insert(2, x) is thorough.
      /// </summary>
      public override void Insert(int index, double value) {
        if (index < Count) {
          owner.SetModificationThorough();
        } else {
          owner.setModificationAppend();
        }
        base.Insert(index, value);
      }

      /// <summary>
      /// Assignments record an element change with this vector, which endWriteLock maps back to a
      /// column by reference.
      /// </summary>
      public override double this[int index]{
        get { return base[index]; }
        set {
          owner.setModificationElementChange(index, this);
          base[index] = value;
        }
      }
      public override void RemoveAt(int index) {
        owner.SetModificationThorough();
        base.RemoveAt(index);
      }
      public override void removeElements(int index, int nRemovedElements) {
        owner.SetModificationThorough();
        base.removeElements(index, nRemovedElements);
      }

      public override void Set(GaltaVan.Util.IDoubleVector source) {
        owner.SetModificationThorough();
        base.Set(source);
      }
      public override void Set(double[] array, int start, int length) {
        owner.SetModificationThorough();
        base.Set(array, start, length);
      }

    }

    /// <summary>
    /// Read-only vector view over a functional column: Count and reads come from the function, and
    /// write methods do nothing (Add returns -1). getDoubleColumn returns it for virtual columns,
    /// and getVector yields it for them.
    /// </summary>
    private class FunctionalDoubleColumnWrapper : GaltaVan.Util.IDoubleVector {
      private FunctionalDoubleColumn function;

      internal FunctionalDoubleColumnWrapper(FunctionalDoubleColumn function) {
        this.function = function;
      }

      private void signalWriteViolation() {
        // Do nothing
      }

      public int Count {
        get { return function.InternalCount; }
      }
      public void Clear() {
        this.signalWriteViolation();
      }
      public int Capacity {
        get { return function.InternalCount; }
        set { this.signalWriteViolation(); }
      }

      public int Add(double value) {
        this.signalWriteViolation();
        return -1;
      }
      public void Insert(int index, double value) {
        this.signalWriteViolation();
      }

      public double this[int index]{
        get { return function.ElementAt(index); }
        set { this.signalWriteViolation(); }
      }
      public void RemoveAt(int index) {
        this.signalWriteViolation();
      }
      public void removeElements(int index, int nRemovedElements) {
        this.signalWriteViolation();
      }
      public void removeAllElements() {
        this.signalWriteViolation();
      }

      public double lastElement() { return function.ElementAt(this.Count - 1); }
      public double firstElement() { return function.ElementAt(0); }

      public double[] getElementArray() {
        int count = this.Count;
        double[] result = new double[count];
        this.CopyTo(result, 0);
        return result;
      }

      public void Set(GaltaVan.Util.IDoubleVector source) {
        this.signalWriteViolation();
      }
      public void Set(double[] array, int start, int length) {
        this.signalWriteViolation();
      }

      /// <summary>
      /// Evaluates each element through the indexer into dest from index on; dest needs room for
      /// Count elements.
      /// </summary>
      public void CopyTo(double[] dest, int index) {
        int length = this.Count;
        for (int i = 0; i < length; ++i) {
          dest[i + index] = this[i];
        }
      }
      public double[] ToArray() {
        return getElementArray();
      }
    }

    /// <summary>
    /// Boolean vector that reports its modifications to the owning table.
    /// </summary>
    private class TableBooleanVector : GaltaVan.Util.ArrayBoolVector {
      private TableValue owner;

      internal TableBooleanVector(TableValue owner) {
        this.owner = owner;
      }

      internal TableBooleanVector(TableValue owner, GaltaVan.Util.IBoolVector src)
        : base(src) {
        this.owner = owner;
      }

      public override void Clear() {
        owner.SetModificationThorough();
        base.Clear();
      }

      public override int Capacity {
        get { return base.Capacity; }
        set {
          owner.SetModificationThorough();
          base.Capacity = value;
        }
      }

      /// <summary>
      /// checkConnectionColumn pads through this Add too, so padding counts as an append.
      /// </summary>
      public override int Add(bool value) {
        owner.setModificationAppend();
        return base.Add(value);
      }

      /// <summary>
      /// Same rule as the double vector: at or past the end appends, before it is THOROUGH.
      /// </summary>
      public override void Insert(int index, bool value) {
        if (index < Count) {
          owner.SetModificationThorough();
        } else {
          owner.setModificationAppend();
        }
        base.Insert(index, value);
      }

      public override bool this[int index]{
        get { return base[index]; }
        set {
          owner.setModificationElementChange(index, this);
          base[index] = value;
        }
      }
      public override void RemoveAt(int index) {
        owner.SetModificationThorough();
        base.RemoveAt(index);
      }
      public override void removeElements(int index, int nRemovedElements) {
        owner.SetModificationThorough();
        base.removeElements(index, nRemovedElements);
      }
      public override void Set(GaltaVan.Util.IBoolVector source) {
        owner.SetModificationThorough();
        base.Set(source);
      }
      public override void Set(bool[] array, int start, int length) {
        owner.SetModificationThorough();
        base.Set(array, start, length);
      }

    }

    /// <summary>
    /// Boolean counterpart of the double wrapper: reads go to the function's indexer and writes do
    /// nothing; setConnectionColumn installs one as connectionColumn.
    /// </summary>
    private class FunctionalBooleanColumnWrapper : GaltaVan.Util.IBoolVector {
      private FunctionalBooleanColumn function;

      internal FunctionalBooleanColumnWrapper(FunctionalBooleanColumn function) {
        this.function = function;
      }

      private void signalWriteViolation() {
        // Do nothing
      }

      public int Count {
        get { return function.InternalCount; }
      }

      public void Clear() {
        this.signalWriteViolation();
      }
      public int Capacity {
        get { return function.InternalCount; }
        set { this.signalWriteViolation(); }
      }

      public int Add(bool value) {
        this.signalWriteViolation();
        return -1;
      }
      public void Insert(int index, bool value) {
        this.signalWriteViolation();
      }

      public bool this[int index]{
        get { return function[index]; }
        set { this.signalWriteViolation(); }
      }
      public void RemoveAt(int index) {
        this.signalWriteViolation();
      }
      public void removeElements(int index, int nRemovedElements) {
        this.signalWriteViolation();
      }
      public void removeAllElements() {
        this.signalWriteViolation();
      }

      public bool lastElement() { return function[this.Count - 1]; }
      public bool firstElement() { return function[0]; }

      public bool[] getElementArray() {
        int count = this.Count;
        bool[] result = new bool[count];
        this.CopyTo(result, 0);
        return result;
      }

      public void Set(GaltaVan.Util.IBoolVector source) {
        this.signalWriteViolation();
      }
      public void Set(bool[] array, int start, int length) {
        this.signalWriteViolation();
      }

      public void CopyTo(bool[] dest, int index) {
        int length = this.Count;
        for (int i = 0; i < length; ++i) {
          dest[i + index] = this[i];
        }
      }
      public bool[] ToArray() {
        return getElementArray();
      }
    }

    /// <summary>
    /// String vector that reports its modifications to the owning table.
    /// </summary>
    private class TableStringVector : GaltaVan.Util.StringVector {
      private TableValue owner;

      internal TableStringVector(TableValue owner) {
        this.owner = owner;
      }

      internal TableStringVector(TableValue owner, GaltaVan.Util.StringVector src)
        : base(src) {
        this.owner = owner;
      }

      public override int Add(string value) {
        owner.setModificationAppend();
        return base.Add(value);
      }

      /// <summary>
      /// At or past the end appends; before it shifts rows and is THOROUGH.
      /// </summary>
      public override void Insert(int index, string value) {
        if (index < base.Count) {
          owner.SetModificationThorough();
        } else {
          owner.setModificationAppend();
        }
        base.Insert(index, value);
      }

      /// <summary>
      /// Removing by value may drop a row anywhere, so it counts as THOROUGH.
      /// </summary>
      public override void Remove(string value) {
        owner.SetModificationThorough();
        base.Remove(value);
      }

      public override void removeElements(int index, int nRemovedElements) {
        owner.SetModificationThorough();
        base.removeElements(index, nRemovedElements);
      }

      public override string this[int index]{
        get { return base[index]; }
        set {
          owner.setModificationElementChange(index, this);
          base[index] = value;
        }
      }

      public override void Set(GaltaVan.Util.StringVector source) {
        owner.SetModificationThorough();
        base.Set(source);
      }
    }
    #endregion Vector modification methods

    #region TABLEHEADER
    /// <summary>
    /// Type of the per-column header sets, declaring the five header keys as implicit keys of type
    /// "string".
    /// </summary>
    private class TableHeaderType : DataSetType {
      internal TableHeaderType()
        : base("TableHeader") {
        this.addImplicitKey(TableValue.KEY_DATATYPE_STRING, "datatype");
        this.addImplicitKey(TableValue.KEY_DATATYPE_STRING, "name");
        this.addImplicitKey(TableValue.KEY_DATATYPE_STRING, "quantity");
        this.addImplicitKey(TableValue.KEY_DATATYPE_STRING, "unit");
        this.addImplicitKey(TableValue.KEY_DATATYPE_STRING, "localizedName");
      }


      protected internal override Value readValue(DatasetInputStream input, CreationContext context) {
        DataSet ds = new DataSet(this);
        ds.addSelfToHashtables(input, context);
        ds.read(input, context);
        return ds;
      }
    }
    #endregion TABLEHEADER

    #region TABLE
    /// <summary>
    /// Type "table"; readValue builds the table through the private stream constructor.
    /// </summary>
    public class TableType : DataType {
      internal TableType()
        : base("table", 4) {
      }
      protected internal override Value readValue(DatasetInputStream input, CreationContext context) {
        return new TableValue(input, context);
      }
    }
    #endregion TABLE
    public class ColumnSizeException : Exception {
      public ColumnSizeException() {}
    }

    /// <summary>
    /// Output format of one streamed column, filled by writeData from the column info; fields keep
    /// these defaults only where the info leaves them out.
    /// </summary>
    private class ColumnFormat {
      internal int precision = 15;
      internal bool fixedDecimals = false;
    }

    /// <summary>
    /// Columns read by parseHeader awaiting OnReadComplete; null outside a read.
    /// </summary>
    private ArrayList parsedColumnDataSets;


  }


}
