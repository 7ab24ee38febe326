/*
 * Ordered list of child values that records its insertions and removals during a write lock so
 * they can be sent as a delta. beginWriteLock starts each lock with no change list. Insert and
 * RemoveAt append InsertedValue and RemovedValue entries. endWriteLock packs these into a
 * VectorValueChange, whose append flag stays true only when every insert landed at the end and
 * nothing was removed. The change serializes itself to a BuildBuffer, and channelUploadDelta reads
 * that format back and replays it without auto-locking. Children are addressed by keys such as
 * "[3]" and streamed inside a VECTOR_BLOCK.
 */
namespace GaltaVan.DataSets {

  using System;
  using System.Collections;
  using GaltaVan.Com;
  using GaltaVan.Util;
  using GaltaVan.DataSets.Lock;

  [Serializable]
  public partial class VectorValue : ValueParentValue, IEnumerable {

    /// <summary>
    /// The first two are the tag bytes written by VectorValueChange.write and read by
    /// channelUploadDelta; VECTOR_BLOCK is the id of the block around the streamed elements.
    /// </summary>
    private const int INSERTED_VALUE = 0;
    private const int REMOVED_VALUE = 1;
    private const int VECTOR_BLOCK = 1;

    /// <summary>
    /// Shared by every VectorValue; registerType hands it to DataTypeManager so that the streamed
    /// name "vector" maps back to this type.
    /// </summary>
    public static readonly VectorType type = new VectorType();

    /// <summary>
    /// Set by any removal, or by an insert before the last position, during the current write lock;
    /// it decides the append flag of the resulting change.
    /// </summary>
    private bool thoroughlyModified;

    public VectorValue() : base(type) {}

    public VectorValue(Heritage heritage) : base(type) {
      if (heritage != null)
	setHeritage(heritage);
    }

    public VectorValue(String heritageString) : base(type) {
      if (heritageString != null)
	setHeritage(new Heritage(heritageString));
    }

    VectorValue(DatasetInputStream input, CreationContext context) :
      base(type, input, context) {
      read(input, context);
    }

    /// <summary>
    /// Deep copy: each element of src is cloned and added between BeginBuild and EndBuild.
    /// addToChanges ignores additions while IsBuilding is set.
    /// </summary>
    protected VectorValue(VectorValue src) : base(src) {
      BeginBuild();
      for (int i = 0; i < src.Count; i++) {
	Value val = src[i];
	Add((Value) val.Clone());
      }
      EndBuild();
    }

    public static void registerType() {
      DataTypeManager.register(type);
    }

    protected override void beginWriteLock() {
      base.beginWriteLock();
      if (changes != null)
	Console.WriteLine("huh?");
      changes = null;
      hasBeenModified = false;
      thoroughlyModified = false;
    }

    /// <summary>
    /// An empty change list yields null, so a write lock that inserted or removed nothing produces
    /// no change. Otherwise the list moves into the change object and the field is cleared.
    /// </summary>
    protected override ValueChange endWriteLock() {
      base.endWriteLock();
      if (changes == null)
	return null;
      if (changes.Count == 0) {
	changes = null;
	return null;
      }
      VectorValueChange change = new VectorValueChange(this);
      change.changes = changes;
      change.append = !thoroughlyModified;
      changes = null;
      return change;
    }

    /// <summary>
    /// Format: change count, append flag, then for each entry a tag byte, an index, and for inserts
    /// the channel id of the inserted value. That id is resolved through the value client of the
    /// sub-context "[index]". Inserts accept index == Count, which appends, while removals need an
    /// existing index. Entries with an unknown tag read nothing further.
    /// </summary>
    protected internal override void channelUploadDelta(ExtractBuffer input, ReadContext readContext) {
      int nChanges = input.readInt32();
      bool append = input.readBoolean();
      for (int i = 0; i < nChanges; i++) {
	int type = input.readByte();
	switch (type) {
	case INSERTED_VALUE: {
	  int index = input.readInt32();
	  int id = input.readInt32();
	  if (index < 0 || index > values.Count)
	    throw new DataSetException("Illegal vector index");
	  string subPath = "[" + index + "]";
	  CreationContext subContext = readContext.getSubContext(subPath);
	  ValueClient valueClient = subContext.valueClient;
	  Value insVal = valueClient.getValue(new ValueID(id));
	  Insert(index, false, insVal, true);
	  break;
	}
	case REMOVED_VALUE: {
	  int index = input.readInt32();
	  if (index < 0 || index >= values.Count)
	    throw new DataSetException("Illegal vector index");
	  RemoveAt(index, false);
	  break;
	}
	}
      }
    }

    /// <summary>
    /// The elements are appended after the base children, named "[0]" to "[n-1]".
    /// </summary>
    protected override NamedValue[] getChildren() {
      NamedValue[] childs = base.getChildren();
      int n = values.Count;
      int childlen = childs.Length;
      childs = MemUtilities.realloc(childs, childlen + n);
      for (int i = 0; i < n; i++) {
	NamedValue namedVal =
	  new NamedValue("[" + i + "]", null, (Value) values[i]);
	childs[childlen++] = namedVal;
      }
      return childs;
    }

    /// <summary>
    /// Insert and RemoveAt keep newly added and removed elements in step with this subscriber link.
    /// </summary>
    protected override void setHasSubscribers(bool hasSubscribers) {
      for (int i = 0; i < values.Count; i++) {
	Value value = (Value) values[i];
	if (hasSubscribers)
	  value.addParent(getChildSubscriber());
	else
	  value.removeParent(getChildSubscriber());
      }
    }

    protected override void initiateLockChildren(int lockType, LockContext context) {
      base.initiateLockChildren(lockType, context);
      for (int i = 0; i < values.Count; i++) {
	Value v = (Value) values[i];
	v.initiateLock(lockType, context, true);
      }
    }

    /// <summary>
    /// No entries are recorded while the vector is being built or read.
    /// </summary>
    void addToChanges(ChangeData changeData) {
      if (IsBuilding || IsBeingRead)
	return;
      if (changes == null)
	changes = new ArrayList();
      changes.Add(changeData);
    }

    protected override Value getLocalValue(String path, int keyStart, int keyLength, bool autolock) {
      using (OptLockReadNonRecursive(autolock)) {
	// Parses keys of the form "[ n ]". For example, "[ 12 ]" skips '[' and the spaces, reads
	// digits 1 and 2 to get 12, skips the spaces, matches ']' at the last position and returns
	// element 12 if it exists. "[]" gives null because no digit was seen, and "[3x]" gives null
	// because 'x' is not ']'.
	if (keyLength < 0)
	  keyLength = path.Length - keyStart;
	String key = path.Substring(keyStart, keyLength);

	int i = 0;
	if (i >= keyLength || key[i] != '[')
	  return null;
	i++;
	for ( ; i < keyLength && key[i] == ' '; i++)
	  ;

	int number = 0;
	bool hasNumber = false;
	for ( ; i < keyLength; i++) {
	  char c = key[i];
	  if (c < '0' || c > '9')
	    break;
	  hasNumber = true;
	  number = 10 * number + (c - '0');
	}
	for ( ; i < keyLength && key[i] == ' '; i++)
	  ;

	if (i >= keyLength || key[i] != ']')
	  return null;
	i++;
	if (!hasNumber)
	  return null;
	
	if (i != keyLength)
	  return null;
	if (number < 0 || number >= values.Count)
	  return null;
	Value value = (Value) values[number];
        value.ThrowIfNotCompleted();
        return value;
      }
    }

    public override String getLocalizedName(String key) {
      // untranslated keys (i.e. keys like "[2]") should be returned untranslated
      return key;
    }

    /// <summary>
    /// Unlike the indexer, this skips the completion check; initializeWrite uses it with autolock
    /// false.
    /// </summary>
    Value elementAt(int index, bool autolock) {
      AcquiredLock rLock = null;
      if (autolock && ShouldAutoReadLock)
	rLock = lockNonRecursive(LockType.READ);
      try {
	Value val = (Value) values[index];
	return val;
      }
      finally {
	if (rLock != null)
	  rLock.Unlock();
      }
    }

    public Value elementAt(int index) {
      return elementAt(index, true);
    }

    public Value this[int index] {
      get {
	AcquiredLock rLock = null;
	// The read lock is released in the finally block even when the index is out of range and
	// ArrayList throws.
	if (ShouldAutoReadLock)
	  rLock = lockNonRecursive(LockType.READ);
	try {
	  Value val = (Value) values[index];
	  val.ThrowIfNotCompleted();
	  return val;
	}
	finally {
	  if (rLock != null)
	    rLock.Unlock();
	}
      }
    }

    /// <summary>
    /// On an empty vector this reads index -1, and the ArrayList throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public Value lastElement() {
    
      AcquiredLock rLock = null;
      if (ShouldAutoReadLock)
	rLock = lockNonRecursive(LockType.READ);
      try {
	Value val = (Value) values[values.Count - 1];
	val.ThrowIfNotCompleted();
	return val;
      }
      finally {
	if (rLock != null)
	  rLock.Unlock();
      }
    }

    public Value firstElement() {
    
      AcquiredLock rLock = null;
      if (ShouldAutoReadLock)
	rLock = lockNonRecursive(LockType.READ);
      try {
	Value val = (Value) values[0];
	val.ThrowIfNotCompleted();
	return val;
      }
      finally {
	if (rLock != null)
	  rLock.Unlock();
      }
    }

    /// <summary>
    /// Inserting at Count never sets thoroughlyModified, so plain Add calls keep the change an
    /// append.
    /// </summary>
    void Add(Value value, bool autolock) {
      Insert(values.Count, autolock, value, false);
    }

    public void Add(Value value) {
      Add(value, true);
    }

    void Insert(int index, bool autolock, Value value, bool uploaded) {
      using (OptLockWriteNonRecursive(autolock)) {
	flagModified();
	// For example, with 3 elements, Insert(1, v) marks the change thorough, while Insert(3, v)
	// does not.
	if (index < values.Count)
	  thoroughlyModified = true;

	using (GroupLock.StaticSyncRoot.Lock()) {
	  preAddChild(value);
	  values.Insert(index, value);
	}

	postAddChild(value, "[" + index + "]", uploaded);
	if (getHasSubscribers())
	  value.addParent(getChildSubscriber());
	addToChanges(new InsertedValue(index, value));
      }
    }

    public void Insert(int index, Value value) {
      Insert(index, true, value, false);
    }

    /// <summary>
    /// Any removal marks the change thorough. The child is fetched before removal so its parent
    /// links can be cleared inside the static lock.
    /// </summary>
    void RemoveAt(int index, bool autolock) {
      using (OptLockWriteNonRecursive(autolock)) {
	flagModified();

	thoroughlyModified = true;

	Value child = (Value) values[index];
	using (GroupLock.StaticSyncRoot.Lock()) {
	  preRemoveChild(child);
	  values.RemoveAt(index);
	  postRemoveChild(child);
	  if (getHasSubscribers())
	    child.removeParent(getChildSubscriber());
	}
	addToChanges(new RemovedValue(index));
      }
    }

    public void RemoveAt(int index) {
      RemoveAt(index, true);
    }

    /// <summary>
    /// Removes from the last index down so that each remaining index stays valid. With 3 elements,
    /// this records removals at 2, 1 and then 0.
    /// </summary>
    public void Clear() {
      using (OptLockWriteNonRecursive(true)) {
	using (GroupLock.StaticSyncRoot.Lock()) {
	  int max = values.Count;
	  int i = max;
	  while (--i >= 0)
	    RemoveAt(i, false);
	}
      }
    }

    public class VectorValueChange : ValueChange, RecursiveChange {
      VectorValue owner;
      internal ArrayList changes = new ArrayList();
      public bool append;

      internal VectorValueChange(VectorValue owner) {
	this.owner = owner;
      }

      public bool NeedsConfirm {get {return true;}}

      /// <summary>
      /// For inserts, preChildTransmit runs before the child's client channel is read, so the id
      /// written is the one the receiver resolves.
      /// </summary>
      public void write(BuildBuffer output) {
	output.appendInt32(changes.Count);
	output.appendBoolean(append);
	for (int i = 0; i < changes.Count; i++) {
	  object change = changes[i];
	  if (change is InsertedValue) {
	    InsertedValue ins = (InsertedValue) change;
	    output.appendByte(INSERTED_VALUE);
	    output.appendInt32(ins.Index);
	    owner.preChildTransmit(ins.Value);
	    ClientChannel channel = ins.Value.getClientChannel();
	    output.appendInt32(channel.Id);
	  }
	  if (change is RemovedValue) {
	    RemovedValue rem = (RemovedValue) change;
	    output.appendByte(REMOVED_VALUE);
	    output.appendInt32(rem.Index);
	  }
	}
      }

      /// <summary>
      /// After sending, each inserted child gets postChildTransmit with its "[index]" name.
      /// </summary>
      public void transmitted() {
	for (int i = 0; i < changes.Count; i++) {
	  object change = changes[i];
	  if (change is InsertedValue) {
	    InsertedValue ins = (InsertedValue) change;
	    owner.postChildTransmit(ins.Value, "[" + ins.Index + "]");
	  }
	}
      }

      public int NumChanges {get {return changes.Count;}}

      public ChangeData GetChange(int index) {
	return (ChangeData) (changes[index]);
      }
    }

    /// <summary>One entry of a VectorValue change.</summary>
    public interface ChangeData {
    }

    public class InsertedValue : ChangeData {
      int index;
      Value value;
      String streamedValue;

      internal InsertedValue(int index, Value value) {
	this.index = index;
	this.value = value;
      }

      /// <summary>
      /// The text form is produced on the first call and cached for later calls.
      /// </summary>
      protected internal string getStreamedValue() {
	if (streamedValue == null) {
	  StringDatasetOutputStream strout = new StringDatasetOutputStream();
	  value.InternalInitializedAndWrite(strout, PlainWriteContext.WriteContext, "value", null);
	  streamedValue = strout.ToString();
	}
	return streamedValue;
      }

      public int Index {get {return index;}}
      public Value Value {get {return value;}}
    }

    public class RemovedValue : ChangeData {
      int index;

      internal RemovedValue(int index) {
	this.index = index;
      }

      public int Index {get {return index;}}
    }

    public class VectorType : DataType {
      internal VectorType() : base("vector", VECTOR) {}
      /// <summary>
      /// Creates a new vector type with a custom name.
      /// </summary>
      /// <remarks>
      /// This constructor is used for custom subclasses.
      /// </remarks>
      /// <param name="name">The name of the vector type subclass.</param>
      public VectorType(string name) : base(name, VECTOR) {}
      protected internal override Value readValue(DatasetInputStream input,
							 CreationContext context) {
	return new VectorValue(input, context);
      }
    }

    /// <summary>
    /// Reads Count and the indexer live on every call rather than from a snapshot. Each Current
    /// access takes its own read lock. Current throws InvalidOperationException before the first
    /// MoveNext or past the end.
    /// </summary>
    private class Enumerator : IEnumerator {
      VectorValue owner;
      int index = -1;

      internal Enumerator(VectorValue owner) {
	this.owner = owner;
      }

      public Object Current {
	get {
	  if (index < 0 || index >= owner.Count)
	    throw new InvalidOperationException();
	  return owner[index];
	}
      }

      public bool MoveNext() {
	if (index < owner.Count - 1) {
	  index++;
	  return true;
	}
	return false;
      }

      public void Reset() {
	index = -1;
      }
    }

    public IEnumerator GetEnumerator() {
      return new Enumerator(this);
    }

    ArrayList values = new ArrayList();
    ArrayList changes;

    public override int Count {get {return values.Count;}}

    protected override Value cloneMe() {
      return new VectorValue(this);
    }

    protected override bool initializeWrite(DatasetOutputStream output) {
      if (!base.initializeWrite(output))
	return false;
    
      // Elements are visited only when the output recurses, and elementAt is used without locking
      // or a completion check.
      if (output.Recurse) {
	for (int i = 0; i < values.Count; i++) {
	  Value val = elementAt(i, false);
	  initializeWriteValue(val, output);
	}
      }
      return true;
    }

    protected override void writeData(DatasetOutputStream output, WriteContext writeContext) {
      output.beginBlock(VECTOR_BLOCK);
      output.endLine();
      output.addTabPrefix();
      for (int i = 0; i < values.Count; i++) {
	Value val = (Value) values[i];
	// The spaces in "[ i ]" are accepted on reading, because getLocalValue skips spaces around the
	// number.
	string subPath = "[ " + i + " ]";
	WriteContext subContext = writeContext.CreateSubContext(subPath);
	writeChild(val, subPath, null, output, subContext);
	if (i + 1 < values.Count)
	  output.endLine();
      }
      output.removeTabPrefix();
      output.endLine();
      output.endBlock(VECTOR_BLOCK);
    }

    protected override void readData(DatasetInputStream input, ReadContext readContext) {
      input.expectBlockBegin(VECTOR_BLOCK);
      
      // Every child is collected until an invalid entry ends the block, and only then added with
      // autolock false. addToChanges records nothing while IsBeingRead is set.
      if (values.Count != 0)
	values = new ArrayList();
      ArrayList childValues = new ArrayList();
      for (;;) {
	DelayedNamedValue namedValue = ReadNamedChildDelayed(input, null, readContext);
	if (!namedValue.Valid)
	  break;
	childValues.Add(namedValue);
      }
      for (int i = 0; i < childValues.Count; i++) {
	INamedValue childValue = (INamedValue) childValues[i];
	Add(childValue.Value, false);
      }

      input.expectBlockEnd(VECTOR_BLOCK);
    }
  }
}
