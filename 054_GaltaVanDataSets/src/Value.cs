/*
 * Implements an abstract base for nodes in a tree of data values, combining per-value locking,
 * change notification and text or binary stream serialization. Lock initiates a lock on this value
 * and, when recursive, on its children through a pooled LockContext, acquires a pooled GroupLock
 * under GroupLock.StaticSyncRoot, then resolves each value so a write-locking thread can begin
 * writing. Unlock releases write state first, which turns a write into a ValueChange that is
 * uploaded over a ClientChannel and broadcast to subscribers, valueChanged handlers and parent
 * values; only then are read bookkeeping and pooled objects released. Children are attached
 * between preAddChild and postAddChild, and read back through readChild and readComment. Shared
 * static state includes the object pools, the per-change recursion cappers and the thread-static
 * friendly lock owners.
 */
namespace GaltaVan.DataSets{
  using System;
  using System.Collections.Generic;
  using System.Threading;
  using System.Collections;
  using System.Diagnostics;
  using GaltaVan.Diagnostics;	
  using System.Reflection;
  using GaltaVan.Util;
  using GaltaVan.Util.Event;
  using GaltaVan.Com;
  using GaltaVan.DataSets.Lock;
  using System.Runtime.Serialization;
  
  /// <summary>
  /// Subclasses supply readData and writeData; ISerializable stores only the value server id and
  /// this value's id, so runtime serialization needs the value to be attached to a value server.
  /// </summary>
  [Serializable]
  public abstract class Value: ICloneable, ISerializable, ILockRoot { // Value
    private const bool EnablePredictiveUploading = true;

    private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(Value));
    /// <summary>
    /// Key under which the info comment is listed by getChildren and used as the name of its sub
    /// write context and sub creation context.
    /// </summary>
    internal const string KeyInfo = "$info";

    /// <summary>
    /// Event ids carried in pooled ChangeEvent objects; ChangeMulticaster handles INIT,
    /// CHANGED_WRITELOCKED and CHANGED, InitiateWriteMulticaster handles INITIATE_WRITE_BLOCK, and
    /// CHANGING and CHANGECOMPLETE have no case in either.
    /// </summary>
    private const int INIT = 0;
    private const int CHANGING = 1;
    private const int CHANGED_WRITELOCKED = 2;
    private const int CHANGED = 3;
    private const int CHANGECOMPLETE = 4;
    private const int INITIATE_WRITE_BLOCK = 5;

    private DataType type;
    private Heritage heritage;
    private bool isReadonly = false;
    private Comment info;

    /// <summary>
    /// Only stored by SetIsAssignedIdSticky and returned by IsAssignedIdSticky.
    /// </summary>
    private bool isAssignedIdSticky = true;

    /// <summary>
    /// isBeingRead is set by BeginReadSelf and cleared only once OnReadComplete finishes; while
    /// set, flagModified and automatic locking are skipped, and ThrowIfNotCompleted may throw.
    /// isBeingCompleted blocks re-entry while OnReadComplete runs.
    /// </summary>
    private bool isBeingRead = false;
    private bool isBeingCompleted = false;

    private bool isConstant = false;
    /// <summary>
    /// Nesting counter from BeginBuild and EndBuild; any nonzero value suppresses automatic read
    /// and write locking.
    /// </summary>
    private int buildCount = 0;
    /// <summary>
    /// Zero stands for "no assigned id"; the AssignedId property maps it to IntEx.Undefined.
    /// </summary>
    private int assignedId = 0;
    /// <summary>
    /// Assigned id for the comment, taken from the stream in the reading constructor and handed
    /// back to the stream by readComment just before the comment is read.
    /// </summary>
    private int tmpCommentAssignedId = 0;
    /// <summary>
    /// Pool of LockContextSet objects; a set is taken lazily the first time initiateLock records a
    /// recursive context and returned by tryToReturnLockContextSets once it is empty.
    /// </summary>
    private static LossyPool lockContextSetPool 
        = new LossyPool(new LockContextSet.Creator(), 200);

    /// <summary>
    /// notificationRecursionCappers maps a ValueChange to a RecursionCapper for the span of one
    /// notification pass; each value calls Flag on it and stops relaying when Flag returns false.
    /// Both notify methods index the table without a null check, so an entry must already be
    /// registered for the change, as releaseWriteLock does.
    /// </summary>
    private static RecursionCapperPool notificationRecursionCapperPool = new RecursionCapperPool();
    private static Hashtable notificationRecursionCappers = new Hashtable();
    /// <summary>
    /// Pooled objects are cleared of references before being returned so they keep no values alive.
    /// </summary>
    private static readonly ObjectPool changeEventPool = new ObjectPool(new ChangeEventCreator());
    private static readonly ObjectPool groupLockPool = new ObjectPool(new GroupLockCreator());

    /// <summary>
    /// Set by executeExclusiveWriteAquisition, which stores the non-recursive READ lock it takes in
    /// acquiredExclusive until executeNonRecursiveExclusiveWriteRelease unlocks it.
    /// </summary>
    protected bool isExclusivelyWriteLocked = false;
    private AcquiredLock acquiredExclusive = null;

    /// <summary>
    /// Contexts that reached this value through a recursive lock; preAddChild extends them to a
    /// newly added child and postRemoveChild withdraws them from a removed one.
    /// </summary>
    private LockContextSet recursiveReadLockContexts = null;
    private LockContextSet recursiveWriteLockContexts = null;

    /// <summary>
    /// Write-lock handshake fields: the Lockable listener records which thread gained or lost a
    /// write lock, resolveLock consumes the acquisition, and releaseWriteLock consumes the loss.
    /// </summary>
    private Lockable lockable;
    private bool lostWriteLock = false;
    private Thread threadLostWriteLock = null;
    private bool acquiredWriteLock = false;
    private Thread threadAcquiredWriteLock = null;
    private int nAcquiredWriteLocks = 0;

    /// <summary>
    /// isWriteEnded is false from the moment a write lock is lost until releaseWriteLock has ended
    /// the write; resolveLock waits on it for other threads.
    /// </summary>
    private bool isWriteEnded = true;
    /// <summary>
    /// Chooses between FullRecursiveValueChange and FullValueChange, but only when
    /// MyFullValueChange first builds its cached instance.
    /// </summary>
    private bool recursiveChange = true;
    protected bool isWriting = false;

    /// <summary>
    /// clientChannel links this value to a remote copy that it uploads changes to; channelServer
    /// links it to a local ValueServer.
    /// </summary>
    private ClientChannel clientChannel = null;
    private ChannelServer channelServer = null;

    /// <summary>
    /// subscriberMulticaster holds direct subscribers, parentCaster holds parents, and both share
    /// subscriberSyncObject, which is the SyncRoot of the valueChanged dispatcher.
    /// </summary>
    private ChangeMulticaster subscriberMulticaster = null;
    private ChangeMulticaster parentCaster;
    private object subscriberSyncObject;
    /// <summary>
    /// Single adapter this value registers as parent on each child, so the same object must be
    /// passed to removeParent.
    /// </summary>
    private ValueChildSubscriber childSubscriber = null;
    /// <summary>
    /// Cached result of UpdateSubscriberState, guarded by subscriberSyncObject.
    /// </summary>
    private bool hasSubscribers = false;
    private InitiateWriteMulticaster initiateWriteMulticaster = null;
    private FullValueChange fullValueChange = null;
    private ValueChangedEventDispatcher valueChanged = new ValueChangedEventDispatcher();

    /// <summary>
    /// Receives callbacks from this value's Lockable. A gained write delta records the acquiring
    /// thread for resolveLock and counts it; a lost write delta sets lostWriteLock for
    /// releaseWriteLock to turn into a change.
    /// </summary>
    internal sealed class ValueLockableListener: LockableListener{
      internal Value owner;
      internal ValueLockableListener(Value owner){
        this.owner = owner;
      }

      public void lockAcquired(int lockType, bool deltaRead, bool deltaWrite, object context){
        if(deltaWrite){
          owner.threadAcquiredWriteLock = Thread.CurrentThread;
          owner.acquiredWriteLock = true;
          owner.nAcquiredWriteLocks++;
        }

        // Only values with a client channel talk to the remote side: a placeholder context runs
        // its callback instead of transmitting, and a real context reports a gained write lock.
        if(owner.clientChannel != null){
          LockContext curContext = (LockContext) context;

          if(curContext == null)
            return;

          if(curContext.IsPlaceholder) {
            NoArgsHandler placeHeldCallback = curContext.PlaceHeldCallback;
            if (placeHeldCallback != null) {
              placeHeldCallback();
            }
          }else if(deltaWrite){
            owner.clientChannel.transmitWriteLockAcquired();
          }
        }
      }
      /// <summary>
      /// Read releases need no action here; recursive read bookkeeping is handled by
      /// releaseReadLock.
      /// </summary>
      public void readLockReleased(bool deltaRead, object context){
      }
      /// <summary>
      /// isWriteEnded is reset to false together with setting lostWriteLock so resolveLock on other
      /// threads waits until releaseWriteLock sets it back.
      /// </summary>
      public void writeLockReleased(bool deltaWrite, object context){
        if(deltaWrite){
          owner.threadLostWriteLock = Thread.CurrentThread;
          owner.isWriteEnded = false;
          owner.lostWriteLock = true;
          owner.nAcquiredWriteLocks--;
        }
      }
    }

    /// <summary>
    /// Marks the value as being read and registers it with the stream so its completion can be run
    /// once the whole stream has been read.
    /// </summary>
    internal void BeginReadSelf(DatasetInputStream input){
      isBeingRead = true;
      input.AddCreatedValue(this);
    }

    /// <summary>
    /// Every constructor chains here, so each value gets its own Lockable and parent multicaster
    /// and shares one lock object between the multicasters and the valueChanged dispatcher.
    /// </summary>
    private Value(){
      lockable = new Lockable(new ValueLockableListener(this));
      subscriberSyncObject = this.valueChanged.SyncRoot;
      parentCaster = new ChangeMulticaster(this);
      // Any change to the handler collection recomputes hasSubscribers.
      valueChanged.HandlersChangedSynchronized += new EventHandler(valueChanged_HandlersChanged);
    }
    /// <summary>
    /// The info comment gets this value's child adapter as parent, so changes to the comment
    /// propagate into this value's notifications.
    /// </summary>
    protected Value(DataType type, Comment info): this(){
      this.type = type;
      this.info = info;
      if(info != null){
        info.addParent(ChildSubscriber);
      }
    }
    protected Value(DataType type): this(type,null){
    }
    /// <summary>
    /// Copies only the type, heritage and a clone of info; ids, flags, channels, locks and
    /// subscribers start fresh. It writes into the active clone hashtable without a null check, so
    /// it expects to run inside Clone or AssociateClone.
    /// </summary>
    protected Value(Value src): this(){
      type = src.type;
      heritage = src.heritage;
      // Mapping the source to this copy before cloning info lets references back to the source
      // inside the comment resolve to this copy instead of cloning it again.
      CloneHashtable.ValueHashtable vhash = CloneHashtable.getValueHashtable();
      vhash[src] = this;
      if (src.info != null) {
        info = (Comment) src.info.Clone();
        info.addParent(ChildSubscriber);
      }
    }
    /// <summary>
    /// Constructor used while reading a stream: it registers tag and assigned id, stashes the
    /// comment's assigned id for readComment, and reports itself to the creation context.
    /// </summary>
    protected Value(DataType type, DatasetInputStream input,
                    CreationContext context): this(){
      this.type = type;
      addSelfToHashtables(input, context);

      // A Valid passed id is kept for the comment; otherwise zero marks that none was passed.
      IntEx passAssignedCommentId = input.GetPassedAssignedCommentId();
      tmpCommentAssignedId = passAssignedCommentId.Valid
                             ? passAssignedCommentId.Value : 0;

      if (context != null) {
        context.Created(this, AssignedId);
      }
    }

    /// <summary>
    /// Read by MyFullValueChange only when it creates its cached instance, so setting it after the
    /// first change has no effect.
    /// </summary>
    protected bool RecursiveChange{
      get{
        return recursiveChange;
      }

      set {
        this.recursiveChange = value;
      }
    }

    /// <summary>
    /// Exposed to remote peers through FullValueChange.NeedsConfirm; subclasses may override it to
    /// skip confirmation.
    /// </summary>
    protected virtual bool NeedsChangeConfirmation{
      get{
        return true;
      }
    }

    /// <summary>
    /// Registers a freshly read value with the stream and the creation context: a passed tag of 0
    /// means none, a Valid passed id becomes assignedId, and a context with an id informs its value
    /// client and value server.
    /// </summary>
    internal void addSelfToHashtables(DatasetInputStream input, CreationContext context){
      int tag = input.getPassedTag();
      if (tag != 0)
        input.assignTag(this, tag);

      IntEx passAssignedId = input.GetPassedAssignedId();
      if (passAssignedId.Valid) {
        this.assignedId = passAssignedId.Value;
      }

      if (context != null) {
        if (context.valueClient != null && context.id != null)
          context.valueClient.valueCreated(this, context.id);
        if (context.valueServer != null && context.id != null)
          context.valueServer.registerValue(this, context.id.Id);
      }
    }

    /// <summary>
    /// Relays a change while the releasing thread still holds lock(this) inside releaseWriteLock:
    /// direct subscribers first, then parents, but not the valueChanged handlers. Exceptions are
    /// logged and not rethrown, and the pooled event is always cleared and returned.
    /// </summary>
    private void notifyValueChangedWriteLocked(Value value, ValueChange change, AbsTime time){
      RecursionCapper cap;
      // A value reached twice through different parent paths during one pass gets a false Flag and
      // stops here, so each value relays a given change once.
      lock(notificationRecursionCappers){
        cap = (RecursionCapper) notificationRecursionCappers[change];
        if(!cap.Flag(this))
          return;
      }
      
      ChangeEvent evt = (ChangeEvent) changeEventPool.getObjectSynchronized();
      try{
        evt.idEvent = CHANGED_WRITELOCKED;
        evt.change = change;
        evt.time = time;
        evt.value = value;
        // Reading the field once into a local keeps the null check and the call on the same
        // multicaster even if subscribe creates one meanwhile.
        ChangeMulticaster subCaster = subscriberMulticaster;
        if (subCaster != null) {
          subCaster.InternalCallListeners(evt);
        }

        parentCaster.InternalCallListeners(evt);

      }catch(Exception e){
        dbgLogger.Error("Caught exception: ",e);
      }finally{
        evt.change = null;
        evt.value = null;
        changeEventPool.returnObjectSynchronized(evt);
      }

      return;
    }

    /// <summary>
    /// Relays a change after the write lock has been released: direct subscribers, then
    /// valueChanged handlers, then parents. Parents receive it through ValueChildSubscriber, which
    /// calls their own notifyValueChanged with the same change object, so the pass climbs the
    /// parent chain under one capper.
    /// </summary>
    protected virtual void notifyValueChanged(Value value, ValueChange change, AbsTime time){
      RecursionCapper cap;
      lock(notificationRecursionCappers){
        cap = (RecursionCapper) notificationRecursionCappers[change];
        if(!cap.Flag(this))
          return;
      }
      
      ChangeEvent evt = (ChangeEvent) changeEventPool.getObjectSynchronized();
      try{
        evt.idEvent = CHANGED;
        evt.change = change;
        evt.time = time;
        evt.value = value;
        ChangeMulticaster subCaster = subscriberMulticaster;
        if (subCaster != null) {
          subCaster.InternalCallListeners(evt);
        }

        // The event args object is built only when at least one handler is present.
        if(!valueChanged.IsEmpty){
          valueChanged.Invoke(this, new ValueChangedEventArgs(value, change, time, false));
        }

        parentCaster.InternalCallListeners(evt);

      }catch(Exception e){
        dbgLogger.Error("Caught exception: ",e);
      }finally{
        evt.change = null;
        evt.value = null;
        changeEventPool.returnObjectSynchronized(evt);
      }

      return;
    }

    /// <summary>
    /// Tells WriteBlockedValueSubscriber listeners that a lock whose type has the
    /// INITIATE_WRITE_BLOCKMASK bit is being initiated on this value; the lock context travels in
    /// the pooled event and is cleared afterwards.
    /// </summary>
    private void notifyInitiateWriteBlock(LockContext lockContext){
      ChangeEvent evt = (ChangeEvent) changeEventPool.getObjectSynchronized();
      try{
        evt.idEvent = INITIATE_WRITE_BLOCK;
        evt.lockContext = lockContext;
        InitiateWriteMulticaster initiateCaster = initiateWriteMulticaster;
        if (initiateCaster != null) {
          initiateCaster.InternalCallListeners(evt);
        }
      }catch(Exception e){
        dbgLogger.Error("Caught exception: ",e);
      }finally{
        evt.lockContext = null;
        changeEventPool.returnObjectSynchronized(evt);
      }

      return;
    }

    /// <summary>
    /// Created lazily under the global static lock so concurrent callers get the same adapter
    /// instance.
    /// </summary>
    protected ValueParent ChildSubscriber {
      get{
        ValueParent result;
        using(GroupLock.StaticSyncRoot.Lock()){
          if(childSubscriber==null){
            childSubscriber = new ValueChildSubscriber(this);
          }
          result = childSubscriber;
        }
        return result;
      }
    }

    protected ValueParent getChildSubscriber() {
      return ChildSubscriber;
    }

    /// <summary>
    /// Adapter a parent registers on each child: the child's change events are forwarded into the
    /// parent's notify methods, and Parents reads the owner back through the Value property.
    /// </summary>
    private class ValueChildSubscriber:
        ValueParent, ValueSubscriber, IEventListener{
      private Value owner;
      internal ValueChildSubscriber(Value owner){
        this.owner = owner;
      }

      public void initialValue(Value value){
      }

      public void valueChangedWriteLocked(Value value, ValueChange change,
                                          AbsTime time){
        owner.notifyValueChangedWriteLocked(value,change,time);
      }

      public void valueChanged(Value value, ValueChange change,
                               AbsTime time){
        owner.notifyValueChanged(value,change,time);
      }

      internal Value Value{
        get{
          return owner;
        }
      }
    }
    
    /// <summary>
    /// Returns false while building or being read, so changes made during construction or stream
    /// loading do not count as modifications.
    /// </summary>
    protected bool BeginFlagModified() {
      if (IsBuilding || IsBeingRead)
        return false;
      return true;
    }

    protected void flagModified() {
      if (!BeginFlagModified())
        return;
      
      hasBeenModified = true;
    }

    /// <summary>
    /// Called by resolveLock when the locking thread gains its write lock; it marks the value
    /// modified unconditionally, so every write lock produces a change at release even if no data
    /// was touched.
    /// </summary>
    protected virtual void beginWriteLock(){
      hasBeenModified = true;
      isWriting = true;
    }

    protected bool hasBeenModified = false;

    /// <summary>
    /// Built once and cached, so every change of this value is the same object; the same instance
    /// serves as key in notificationRecursionCappers and as the change uploaded.
    /// </summary>
    protected FullValueChange MyFullValueChange{
      get{
        if (fullValueChange == null) {
          if (recursiveChange) {
            fullValueChange = new FullRecursiveValueChange(this);
          } else {
            fullValueChange = new FullValueChange(this);
          }
        }
        return fullValueChange;
      }
    }

    /// <summary>
    /// Returns null when nothing was modified, which makes releaseWriteLock skip notification,
    /// upload and change counting.
    /// </summary>
    protected virtual ValueChange endWriteLock(){
      isWriting = false;
      if(!hasBeenModified)
        return null;

      hasBeenModified = false;
      
      return MyFullValueChange;
    }

    /// <summary>
    /// Attaches a value server to this value and its subtree. A value that already has a channel
    /// server returns without visiting its children; a constant value gets no channel server but
    /// its children are still visited.
    /// </summary>
    internal void setValueServer(ValueServer valueServer, bool uploaded, string dbgName){
      if(channelServer != null){
        channelServer.getValueServer();
        return;
      }

      if(!IsConstant){
        channelServer = new ChannelServer(this, valueServer);
        // A value not yet uploaded asks the server's local client for its own id so the client
        // side learns about it.
        if(!uploaded){
          ValueID id = valueServer.getValueID(this);
          valueServer.LocalValueClient.getValue(id);
        }
      }

      NamedValue[] children = getChildren();
      if(children != null){
        for(int i=0; i<children.Length; i++){
          NamedValue child = children[i];
          Value childValue = child.value;
          String childKey = child.key;
          String childDbgName = childKey;
          childValue.setValueServer(valueServer, uploaded, childDbgName);
        }
      }
    }

    /// <summary>
    /// Creates the channel server on first request and returns the same one later.
    /// </summary>
    internal ChannelServer getChannelServer(ValueServer valueServer){
      if(channelServer == null){
        channelServer = new ChannelServer(this, valueServer);
      }
      return channelServer;
    }

    internal ValueServer ValueServer{
      get{
        if(channelServer == null)
          return null;
        return channelServer.getValueServer();
      }
    }

    public IValueServerContext ValueServerContext{
      get{
        ClientChannel channel=getClientChannel();
        if(channel==null) 
          return null;

        return channel.getClientWriteTokenManager();
      }
    }
    
    
    internal void setChannelServer(ChannelServer channelServer){
      this.channelServer = channelServer;
    }

    internal bool HasClientChannel{
      get {
        return clientChannel!=null;
      }
    }

    internal ClientChannel getClientChannel() {
      return clientChannel;
    }

    protected bool isServer(){
      return channelServer!=null;
    }

    /// <summary>
    /// Number of write deltas gained minus those lost, as counted by the Lockable listener.
    /// </summary>
    internal int NumAcquiredWriteLocks{
      get{
        return nAcquiredWriteLocks;
      }
    }

    public bool IsReadonly{
      get{
        return isReadonly;
      }
    }
    
    internal void SetIsReadonly(bool isReadonly){
      this.isReadonly = isReadonly;
    }

    /// <summary>
    /// Base children are only the info comment under KeyInfo, or an empty array; subclasses add
    /// their own. setValueServer, removeChannel, IsRecursiveChild, DbgFindLockedValues and
    /// getChildValues all walk the tree through this method.
    /// </summary>
    protected virtual NamedValue[] getChildren(){
      if(info == null)
        return new NamedValue[]{};
      NamedValue[] result = new NamedValue[1];
      result[0] = new NamedValue(KeyInfo, null, info);
      return result;
    }

    public NamedValue[] Children{
      get{
        return getChildren();
      }
    }

    internal void SetIsAssignedIdSticky(bool isAssignedIdSticky){
      this.isAssignedIdSticky = isAssignedIdSticky;
    }

    public bool IsAssignedIdSticky{
      get{
        return isAssignedIdSticky;
      }
    }

    /// <summary>
    /// Zero is reserved for "undefined": the getter maps 0 to IntEx.Undefined, and the setter
    /// stores 0 for an invalid IntEx and rejects an explicit 0. Example: setting 5 reads back 5;
    /// setting IntEx.Undefined reads back Undefined.
    /// </summary>
    public IntEx AssignedId{
      get{
        int result = assignedId;
        if (result==0)
          return IntEx.Undefined;
        else 
          return result;
      }
      set{
        if (!value.Valid)
          assignedId = 0;
        else {
          int newValue = value.Value;
          if (newValue == 0)
            throw new ArgumentException("Assigned id must not be 0");

          assignedId = newValue;
        }
      }
    }

    /// <summary>
    /// Incremented by releaseWriteLock once per non-null change, just before the post-release
    /// notification.
    /// </summary>
    private int m_numChanges = 0;
    public int NumChanges{
      get{
        return m_numChanges;
      }
    }

    /// <summary>
    /// Depth-first walk that collects values with any lock activity; doneValues makes shared or
    /// cyclic children visited once. A value counts if it is writing, write-locked, has any read or
    /// write holder, or still has recursive read contexts.
    /// </summary>
    private static void DbgFindLockedValues(Value val, 
                                            Dictionary<Value,bool> doneValues,
                                            List<Value> outVec){
      if(doneValues.ContainsKey(val))
        return;
      doneValues.Add(val,true);

      if(val.isWriting || val.lockable.IsWriteLocked ||
         val.lockable.HasReadLock(null) || val.lockable.HasWriteLock(null)){
        outVec.Add(val);
      }else if(val.recursiveReadLockContexts != null &&
               val.recursiveReadLockContexts.getNumContexts() > 0){
        outVec.Add(val);
      }

      foreach(Value childValue in val.getChildValues()){
        DbgFindLockedValues(childValue, doneValues, outVec);
      }
    }

    public static Value[] DbgFindLockedValues(Value root){
      Dictionary<Value,bool> doneValues = new Dictionary<Value,bool>();
      List<Value> values = new List<Value>();
      DbgFindLockedValues(root, doneValues, values);
      return values.ToArray();
    }


    
    /// <summary>
    /// Flattens getChildren into its values, dropping keys and localized names.
    /// </summary>
    internal Value[] getChildValues() {
      NamedValue[] tmp = getChildren();
      Value[] res = new Value[tmp.Length];

      for (int i = 0; i < tmp.Length; i++) {
        res[i] = tmp[i].value;
      }
      return res;
    }
    
    /// <summary>
    /// Extends each recursive lock context of this value to a newly added child. beginDelta and
    /// endDelta capture the values newly added to the context; if the context's group lock is
    /// already held, those values are resolved at once, since the usual resolve pass in
    /// ResolveLockContext has already run.
    /// </summary>
    protected void initiateLockChildValue(Value value, int lockType, LockContextSet lockContextSet) {
      if(lockContextSet == null)
        return;
      // i is the number of contexts and j the index.
      for(int i=lockContextSet.getNumContexts(), j=0; j<i; j++){
        LockContext lockContext = lockContextSet.getContext(j);
        lockContext.beginDelta();

        value.initiateLock(lockType, lockContext, true);

        IEnumerator deltaEnum = lockContext.endDelta();
        // if we are doing a delta lock, this is where the lock should be acquired.
        if (lockContext.getGroupLock().IsLocked) {
          while (deltaEnum.MoveNext()) {
            Value val = (Value) deltaEnum.Current;
            val.resolveLock(lockType, lockContext);
          }
        }
      }
    }

    /// <summary>
    /// Per-thread stack of threads whose existing locks on a value make automatic locking
    /// unnecessary; see ShouldAutoReadLock and ShouldAutoWriteLock.
    /// </summary>
    [ThreadStatic]
    private static System.Collections.ArrayList friendlyLockOwners = null;

    /// <summary>
    /// A single fixing thread is stored in singleFix; a second Fix moves both into fixSet, and
    /// UnFix collapses a one-entry list back to singleFix.
    /// </summary>
    private System.Threading.Thread singleFix=null;
    private System.Collections.ArrayList fixSet=null;

    /// <summary>
    /// Each ShouldValueBeInLockContext search takes a new counter value, and IsRecursiveChild
    /// stamps visited values with it so shared or cyclic children are searched once per query. The
    /// callers in this file hold GroupLock.StaticSyncRoot around it.
    /// </summary>
    private int derecursionCookie = 0; // utility-value for derecursioning
    private static int derecursionCounter=0;

    /// <summary>
    /// Returns true when val is this value or reachable through getChildren. A value already
    /// stamped with the current cookie returns false at once, which also ends cycles; the stamp is
    /// set before the identity test.
    /// </summary>
    private bool IsRecursiveChild(Value val, int derecurserCmp) {
      if (derecurserCmp == derecursionCookie)
        return false;
      derecursionCookie = derecurserCmp;
      if (val == this)
        return true;

      foreach (NamedValue child in getChildren()) {
        Value value = child.value;
        if (value.IsRecursiveChild(val, derecurserCmp))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Decides whether a removed child is still reachable from the root of a lock context, in which
    /// case it keeps its lock in that context. A root that is not a Value gives false, so the child
    /// is released.
    /// </summary>
    private bool ShouldValueBeInLockContext(Value val, LockContext lockContext) {
      ILockRoot lockRoot = lockContext.Root;
      if (!(lockRoot is Value))
        return false;
      Value lockVal = (Value) lockRoot;

      int curCookie = ++derecursionCounter;
      bool res = lockVal.IsRecursiveChild(val, curCookie);
      return res;
    }

    /// <summary>
    /// Withdraws this value's recursive lock contexts from a removed child: for each context from
    /// which the child is no longer reachable, the child's lock init is released and it leaves the
    /// context set, its write release runs for write contexts (with the usual change
    /// notifications), and its recursive read bookkeeping is dropped.
    /// </summary>
    protected void deinitiateLockChildValue(Value value, LockContextSet lockContextSet) {
      if(lockContextSet == null)
        return;

      int count = lockContextSet.getNumContexts();
      for (int i=count-1;i>=0;i--) {
        LockContext lockContext = lockContextSet.getContext(i);
        if (ShouldValueBeInLockContext(value, lockContext))
          continue;

        Lockable.LockInit lockInit = lockContext.getLockInit(value);
        lockInit.release();
        lockContext.removeFromSet(value);

        // releaseWriteLock must run before releaseReadLock so a pending change is ended and
        // published while the context still lists the child.
        if (IsWriteLock(lockContext.getLockType())) {
          value.releaseWriteLock(lockContext);
        }

        value.releaseReadLock(lockContext, lockInit.IsRecursive);
      }
    }

    /// <summary>
    /// Base recursion reaches only the info comment; subclasses override to pass the lock on to
    /// their own children.
    /// </summary>
    protected virtual void initiateLockChildren(int lockType, LockContext context) {
      if(info != null)
        info.initiateLock(lockType, context, true);
    }
    
    /// <summary>
    /// Registers this value in a lock context and, for recursive locks, records the context and
    /// pushes the lock down to children. Values reached through write contexts have the write-block
    /// subscribers informed.
    /// </summary>
    protected internal void initiateLock(int lockType, LockContext lockContext, bool recursive) {
      // Makes initiation idempotent per context, which also stops recursion through shared or
      // cyclic children.
      if (lockContext.isValueInSet(this))
        return;

      Lockable.LockInit lockInit = lockable.initiateLock(lockType, lockContext.getGroupLock(), Thread.CurrentThread, recursive, lockContext);

      lockContext.storeInSet(this, lockInit);

      // READ contexts go to the read set and every other lock type to the write set;
      // releaseReadLock chooses the set with the same test.
      if (recursive) {
        if (lockType == LockType.READ) {
          if(recursiveReadLockContexts == null)
            recursiveReadLockContexts = (LockContextSet) lockContextSetPool.getObject();
          recursiveReadLockContexts.add(lockContext);
        }
        else {
          if (recursiveWriteLockContexts == null)
            recursiveWriteLockContexts = (LockContextSet) lockContextSetPool.getObject();
          recursiveWriteLockContexts.add(lockContext);
        }
      }

      if (recursive) {
        initiateLockChildren(lockType, lockContext);
      }
      
      // Only lock types carrying the write-block bit notify WriteBlockedValueSubscriber listeners.
      if ((lockType & LockType.INITIATE_WRITE_BLOCKMASK) != 0) {
        notifyInitiateWriteBlock(lockContext);
      }
      
    }

    /// <summary>
    /// Runs after the group lock is acquired and waits, under lock(this), until the thread owning
    /// the group lock may proceed. If another thread lost a write lock and has not finished
    /// releasing it, a writer waits, and so does a reader until isWriteEnded is true. A pending
    /// write acquisition by the owning thread begins the write and wakes waiters; one by another
    /// thread waits.
    /// </summary>
    private void resolveLock(int lockType, LockContext lockContext) {
      Thread acquiredThread = lockContext.getGroupLock().getThread();

      // Acquiring and releasing the static sync root makes this call wait for any thread currently
      // holding it.
      using(GroupLock.StaticSyncRoot.Lock()) {
      }

      // The loop repeats after each wait because the wake-up may come from an unrelated PulseAll.
      lock(this){
        while(true){
          bool wantWait=false;
          bool isWriting = (lockType & LockType.WRITE_MASK) != 0;

          try {
            if (lostWriteLock && threadLostWriteLock != acquiredThread) {
              if (isWriting || !isWriteEnded) {
                Monitor.Wait(this);
                wantWait = true;
              }
            }

            if (acquiredWriteLock) {
              if (threadAcquiredWriteLock == acquiredThread) {
                beginWriteLock();
                threadAcquiredWriteLock = null;
                acquiredWriteLock = false;
                Monitor.PulseAll(this);
              } else {
                System.Console.WriteLine("How the hey did this happen?");
                Monitor.Wait(this);
                wantWait = true;
              }
            }

          } catch (ThreadInterruptedException) { }
          // An interrupt during Monitor.Wait leaves wantWait false, so the loop ends rather than
          // waiting again.
          if (!wantWait)
            break;
        }
      }
    }
    
    /// <summary>
    /// Turns a lost write lock into a published change. Under lock(this) it marks the write ended,
    /// takes the change, notifies write-locked listeners, and, for a real (non-placeholder) context
    /// on a client channel, uploads the change and reports the release. Outside the lock it counts
    /// the change, runs the normal notification, and finally clears lostWriteLock so threads
    /// waiting in resolveLock can continue.
    /// </summary>
    private void releaseWriteLock(LockContext lockContext){
      ValueChange change=null;
      bool isWriteLockRelease = IsWriteLock(lockContext.getLockType());
      bool releaseRequired = false;

      lock(this){
        lockContext.getGroupLock().getThread();
        // If this value never saw a write delta lost, there is no change and no release to
        // transmit.
        if(lostWriteLock){
          isWriteEnded=true;
          Monitor.PulseAll(this);
          change = endWriteLock();
          if(change != null){
            RecursionCapper cap;
            lock(notificationRecursionCappers){
              cap = notificationRecursionCapperPool.GetRecursionCapper();
              notificationRecursionCappers.Add(change,cap);
            }
            
            // A capper registered just for this pass lets the change climb the parent chain with
            // each value flagged once.
            notifyValueChangedWriteLocked(this, change, AbsTime.Undefined);

            lock(notificationRecursionCappers){
              notificationRecursionCappers.Remove(change);
              notificationRecursionCapperPool.ReturnRecursionCapper(cap);
            }
          }
          releaseRequired = true;
        }

        ClientChannel cachedClientChannel = clientChannel;
        // Placeholder contexts never upload or report a release.
        if (cachedClientChannel != null && !lockContext.IsPlaceholder) {
          if (change != null) {
            cachedClientChannel.uploadChange(change);
            change.transmitted();
          }
          if (releaseRequired) {
            cachedClientChannel.transmitWriteLockReleased();
          }
        }
      }

      // A fresh capper is used for the second pass because every value was already flagged during
      // the write-locked pass.
      if(change != null){
        RecursionCapper cap;
        lock(notificationRecursionCappers){
          cap = notificationRecursionCapperPool.GetRecursionCapper();
          notificationRecursionCappers.Add(change,cap);
        }

        m_numChanges++;
        notifyValueChanged(this, change, AbsTime.Undefined);

        lock(notificationRecursionCappers){
          notificationRecursionCappers.Remove(change);
          notificationRecursionCapperPool.ReturnRecursionCapper(cap);
        }
      }
      // Cleared last, after notifications, so another thread's resolveLock keeps waiting until
      // subscribers have seen the change.
      if(releaseRequired){
        lock (this) {
          threadLostWriteLock = null;
          lostWriteLock = false;
          Monitor.PulseAll(this);
        }
      }
    }

    /// <summary>
    /// Returns either recursive set to the pool once empty so idle values hold no sets.
    /// </summary>
    private void tryToReturnLockContextSets() {
      if (recursiveReadLockContexts != null && recursiveReadLockContexts.isEmpty()) {
        lockContextSetPool.returnObject(recursiveReadLockContexts);
        recursiveReadLockContexts = null;
      }
      if (recursiveWriteLockContexts != null && recursiveWriteLockContexts.isEmpty()) {
        lockContextSetPool.returnObject(recursiveWriteLockContexts);
        recursiveWriteLockContexts = null;
      }
    }

    /// <summary>
    /// Only recursive locks have bookkeeping to undo; the context is removed from the set chosen
    /// the same way initiateLock chose it, and a missing entry is only reported on the console.
    /// </summary>
    private void releaseReadLock(LockContext lockContext, bool isRecursive){
      lockContext.getGroupLock().getThread();

      if (isRecursive) {
        LockContextSet lockContextSet = lockContext.getLockType() == LockType.READ ? recursiveReadLockContexts : recursiveWriteLockContexts;
        if (lockContextSet == null || !lockContextSet.remove(lockContext)) {
          System.Console.WriteLine("lockContext was not in set");
        }
        tryToReturnLockContextSets();
      }
    }
    
    /// <summary>
    /// Called before a child is attached. When automatic write locking applies and this value has
    /// recursive write or read contexts, or is connected to a server or client channel, it locks
    /// the child and, under the static sync root, extends all recursive contexts to the child.
    /// Existing write contexts make the child lock EXCLUSIVE_WRITE; otherwise it is READ.
    /// </summary>
    protected void preAddChild(Value child){
      bool acquireExclusive = false;
      bool writeLock = false;
      using(GroupLock.StaticSyncRoot.Lock()){
        // Inside a build, during a read, on a channel thread, or when a friendly owner already
        // holds the write lock, the child is attached without any locking.
        if(!ShouldAutoWriteLock)
          return;

        if (recursiveWriteLockContexts != null && !recursiveWriteLockContexts.isEmpty())
          acquireExclusive = true;
        if (recursiveReadLockContexts != null && !recursiveReadLockContexts.isEmpty())
          writeLock = true;

        // We need a lock if recursive read-locked contexts exist.
        // Or if the value is connected to the ValueServer.
        // Of if the value is upoaded already.
        if(!writeLock && !acquireExclusive && channelServer==null &&
           clientChannel == null){
          return;
        }
      }

      // Write contexts are extended to the child as EXCLUSIVE_WRITE regardless of the lock type of
      // each context.
      using(AcquiredLock acquiredLock=child.Lock(
            acquireExclusive ? LockType.EXCLUSIVE_WRITE : LockType.READ)){
        using(GroupLock.StaticSyncRoot.Lock()){
          initiateLockChildValue(child, LockType.EXCLUSIVE_WRITE,
              recursiveWriteLockContexts);
          initiateLockChildValue(child, LockType.READ,
              recursiveReadLockContexts);
        }
      }
    }

    /// <summary>
    /// Called after a child is attached; a value served by a ValueServer passes the server on to
    /// the child's subtree, with the key as debug name.
    /// </summary>
    protected void postAddChild(Value child, String key, bool uploaded){
      if(channelServer != null) {
        ValueServer valueServer = channelServer.getValueServer();
        String dbgName = key;
        child.setValueServer(valueServer, uploaded, dbgName);
      }
    }

    /// <summary>
    /// Needs a client channel on this value; a child not yet on a channel is uploaded through it
    /// before transmission.
    /// </summary>
    protected void preChildTransmit(Value child){
      if(child.HasClientChannel == false) {
        clientChannel.uploadChild(child);
      }
    }

    protected void postChildTransmit(Value child, String key){
      ClientChannel channel = clientChannel;
    }

    protected void preRemoveChild(Value child){
    }

    /// <summary>
    /// Called after a child is detached; withdraws this value's recursive write contexts first and
    /// then the read ones, under the static sync root.
    /// </summary>
    protected void postRemoveChild(Value child){
      using(GroupLock.StaticSyncRoot.Lock()){
        deinitiateLockChildValue(child, recursiveWriteLockContexts);
        deinitiateLockChildValue(child, recursiveReadLockContexts);
      }
    }
    
    /// <summary>
    /// Marks this value exclusively write-locked and holds a non-recursive READ lock until release,
    /// recording itself in the right so Dispose can undo it. A value already exclusive throws
    /// ExclusivityDeniedException.
    /// </summary>
    protected internal virtual void executeExclusiveWriteAquisition(ExclusiveWriteRight exclusive){
      using(GroupLock.StaticSyncRoot.Lock()){
        if(isExclusivelyWriteLocked)
          throw new ExclusivityDeniedException("Could not acquire exclusive write rights");

        isExclusivelyWriteLocked = true;
        acquiredExclusive = lockNonRecursive(LockType.READ);

        exclusive.lockedValues.Add(this);
      }
    }

    /// <summary>
    /// Collects every value that granted exclusive write rights; Dispose releases each of them
    /// once, and a second Dispose does nothing because the list is cleared.
    /// </summary>
    public class ExclusiveWriteRight{
      internal System.Collections.ArrayList lockedValues=new System.Collections.ArrayList();

      internal ExclusiveWriteRight(){
      }

      public void finalize(){
        Dispose();
      }

      /// <summary>
      /// finalize only calls this method.
      /// </summary>
      public void Dispose(){
        if(lockedValues == null)
          return;

        for(int i=0; i<lockedValues.Count; i++){
          Value val = (Value) lockedValues[i];
          val.executeNonRecursiveExclusiveWriteRelease();
        }
        lockedValues = null;
      }
    }
    
    /// <summary>
    /// Unlocks the stored READ lock, if any, and clears the exclusive flag, under the static sync
    /// root.
    /// </summary>
    protected virtual void executeNonRecursiveExclusiveWriteRelease(){
      using(GroupLock.StaticSyncRoot.Lock()){
        try{
          if (acquiredExclusive != null) {
            acquiredExclusive.Unlock();
            acquiredExclusive = null;
          }
          isExclusivelyWriteLocked = false;
        }catch(ThreadInterruptedException){}
      }
    }

    /// <summary>
    /// Group locks come from a shared pool; Unlock returns each one through DeallocateGroupLock.
    /// </summary>
    static internal GroupLock AllocateGroupLock(){
      return (GroupLock) groupLockPool.getObjectSynchronized ();
    }

    static internal void DeallocateGroupLock(GroupLock groupLock){
      groupLockPool.returnObjectSynchronized (groupLock);
    }

    /// <summary>
    /// Debug hooks with empty bodies; being Conditional on DEBUG, calls to them are dropped from
    /// other builds.
    /// </summary>
    [Conditional("DEBUG")]
    private void dbgEnterWrite() {
    }

    [Conditional("DEBUG")]
    private void dbgLeaveWrite() {
    }

    [Conditional("DEBUG")]
    private void dbgEnterRead() {
    }

    [Conditional("DEBUG")]
    private void dbgLeaveRead() {
    } 

    [Conditional("DEBUG")]
    public static void DbgPushLockProhibition() {
    }

    [Conditional("DEBUG")]
    public static void DbgPopLockProhibition() {
    }

    /// <summary>
    /// After the group lock is acquired, resolves every value in the context in order, then wraps
    /// root, type and context in a pooled AcquiredLock for the caller.
    /// </summary>
    internal static AcquiredLock ResolveLockContext(ILockRoot root, int lockType, LockContext lockContext) {
      lockContext.beginEnumeration();
      while (lockContext.hasMoreValues()) {
        Value val = lockContext.nextValue();
        val.resolveLock(lockType, lockContext);
      }
      AcquiredLock acquiredLock = AcquiredLockPool.getAcquiredLock(root, lockType, lockContext);
      return acquiredLock;
    }

    /// <summary>
    /// Core of every lock request. Under the static sync root it binds a pooled group lock to the
    /// current thread, makes a client channel's write token manager its delta boss for real write
    /// locks, sets up the context, initiates locks on this value and, if recursive, its subtree,
    /// and acquires the group lock; resolution then happens outside the static root.
    /// </summary>
    private AcquiredLock Lock(int lockType, bool recursive, bool placeholder,
                              bool ignoreIfUploader, NoArgsHandler placeHeldCallback) {
      // Readonly values accept read locks only.
      if (IsReadonly && IsWriteLock(lockType))
        throw new DataSetException("Cannot write-lock a readonly value");

      LockContext lockContext = LockContextPool.getLockContext();
      using(GroupLock.StaticSyncRoot.Lock()){
        GroupLock groupLock = AllocateGroupLock();
        groupLock.setThread(Thread.CurrentThread);
        // Placeholder locks and read locks skip the write token manager.
        if (clientChannel != null && !placeholder && IsWriteLock(lockType)) {
          ClientWriteTokenManager tokenManager = clientChannel.getClientWriteTokenManager();
          groupLock.setDeltaBoss(tokenManager);
        }
        lockContext.setGroupLock(lockType, groupLock, this, placeholder, placeHeldCallback);
        initiateLock(lockType, lockContext, recursive);
        groupLock.Acquire();
      }
      // Resolution can block in Monitor.Wait, so it runs after the static sync root is released.
      return ResolveLockContext(this, lockType, lockContext);
    }

    /// <summary>
    /// A recursive write lock, as most callers take it to change several entries as one.
    /// </summary>
    public AcquiredLock Lock() {
      return Lock(LockType.WRITE);
    }

    /// <summary>
    /// Recursive lock of the given type, covering this value and every child reached through
    /// initiateLockChildren.
    /// </summary>
    public AcquiredLock Lock(int lockType) {
      return Lock(lockType, true, false, false, null);
    }

    /// <summary>
    /// The uploader lenience choice is reduced to a flag for the core Lock method.
    /// </summary>
    public AcquiredLock Lock(int lockType, UploaderLenience uploaderLenience) {
      bool ignoreIfUploader = uploaderLenience == UploaderLenience.IgnoreIfUploader;
      return Lock(lockType, true, false, ignoreIfUploader, null);
    }

    private AcquiredLock lockNonRecursive(int lockType, bool placeholder, NoArgsHandler placeheldCallback) {
      return Lock(lockType, false, placeholder, false, placeheldCallback);
    }

    /// <summary>
    /// Locks only this value, except that a connected ValueParentValue taking a write lock is
    /// locked recursively.
    /// </summary>
    public AcquiredLock lockNonRecursive(int lockType) {
      bool recursive = false;
      if (clientChannel != null || channelServer != null) {
        if (this is ValueParentValue && IsWriteLock(lockType))
          recursive = true;
      }
      return Lock(lockType, recursive, false, false, null);
    }

    /// <summary>
    /// Placeholder context: the Lockable listener runs placeheldCallback instead of transmitting,
    /// and releaseWriteLock never uploads for it.
    /// </summary>
    internal AcquiredLock placeholderLockNonRecursive(int lockType, NoArgsHandler placeheldCallback) {
      return lockNonRecursive(lockType, true, placeheldCallback);
    }

    /// <summary>
    /// Any lock type sharing a bit with WRITE_MASK counts as a write lock.
    /// </summary>
    private static bool IsWriteLock(int lockType) {
      return (lockType & LockType.WRITE_MASK) != 0;
    }

    /// <summary>
    /// Releases a lock context in three stages. Under the static sync root each Lockable drops its
    /// write part, which makes the listener set lostWriteLock. Without that root, each value runs
    /// releaseWriteLock, publishing its change. Then, under the root again, the group lock is
    /// released, recursive read bookkeeping and lock inits are released, and the group lock and
    /// context go back to their pools, so the context must not be used afterwards.
    /// </summary>
    internal static void Unlock(ILockRoot root, int lockType, LockContext lockContext) {
      if (IsWriteLock(lockType)) {
        using(GroupLock.StaticSyncRoot.Lock()){
          lockContext.beginEnumeration();
          while (lockContext.hasMoreValues()) {
            Value val = lockContext.nextValue();
            Lockable.LockInit lockInit = lockContext.getLockInit(val);
            lockInit.releaseWrite();
          }
        }
      }

      // Every value's write part is dropped before any value publishes, so notifications see the
      // whole group out of write state.
      if (IsWriteLock(lockType)) {
        lockContext.beginEnumeration();
        while (lockContext.hasMoreValues()) {
          Value val = lockContext.nextValue();
          val.releaseWriteLock(lockContext);
        }
      }

      // Contexts are enumerated twice here so all read bookkeeping is gone before any lock init is
      // released.
      using(GroupLock.StaticSyncRoot.Lock()){
        GroupLock groupLock = lockContext.getGroupLock();
        groupLock.Release();

        lockContext.beginEnumeration();
        while (lockContext.hasMoreValues()) {
          Value val = lockContext.nextValue();
          Lockable.LockInit lockInit = lockContext.getLockInit(val);
          val.releaseReadLock(lockContext, lockInit.IsRecursive);
        }

        lockContext.beginEnumeration();
        while (lockContext.hasMoreValues()) {
          Value val = lockContext.nextValue();
          Lockable.LockInit lockInit = lockContext.getLockInit(val);
          lockInit.release();
        }

        DeallocateGroupLock(groupLock);
        LockContextPool.returnLockContext(lockContext);
      }
    }
    
    /// <summary>
    /// Translates pooled ChangeEvent ids into ValueSubscriber calls: INIT to initialValue,
    /// CHANGED_WRITELOCKED to valueChangedWriteLocked, CHANGED to valueChanged. Other objects and
    /// ids are ignored, and the result is always null.
    /// </summary>
    private class ChangeMulticaster: EventMulticaster {
      internal ChangeMulticaster(Value owner) : base(owner.subscriberSyncObject) {
      }
      protected override Object callListener(IEventListener eventListener, Object eventObject){
        if(eventObject is ChangeEvent){
          ValueSubscriber sub = (ValueSubscriber) eventListener;
          ChangeEvent change = (ChangeEvent) eventObject;;
          switch(change.idEvent){
            case INIT: sub.initialValue(change.value);
                       break;
            case CHANGED_WRITELOCKED: sub.valueChangedWriteLocked(change.value,
                                                                  change.change,
                                                                  change.time);
                                      break;
            case CHANGED: sub.valueChanged(change.value, change.change,
                                           change.time);
                          break;
          }
        }
        return null;
      }

      public Object doCallListener(IEventListener listener, Object _event){
        return base.doCallListener(listener, _event);
      }

      internal void InternalCallListeners(Object _event){
        base.callListeners(_event);
      }

      public override int numListeners(){
        return NumListeners;
      }
    }

    /// <summary>
    /// Relays INITIATE_WRITE_BLOCK events with the owner and lock context, only to listeners that
    /// are WriteBlockedValueSubscriber.
    /// </summary>
    private class InitiateWriteMulticaster: EventMulticaster {
      private Value owner;

      internal InitiateWriteMulticaster(Value owner) : base(owner.subscriberSyncObject) {
        this.owner = owner;
      }

      protected override Object callListener(IEventListener eventListener, Object eventObject){
        if(eventObject is ChangeEvent){
          ValueSubscriber sub = (ValueSubscriber) eventListener;
          ChangeEvent change = (ChangeEvent) eventObject;
          // Other event ids and plain subscribers are ignored.
          if(change.idEvent == INITIATE_WRITE_BLOCK && sub is WriteBlockedValueSubscriber){
            ((WriteBlockedValueSubscriber) sub).initiateWriteLock(owner, change.lockContext);
          }
        }
        return null;
      }

      public Object doCallListener(IEventListener listener, Object _event){
        return base.doCallListener(listener, _event);
      }

      public void InternalCallListeners(Object _event){
        base.callListeners(_event);
      }

      public override int numListeners(){
        return base.numListeners();
      }
    }

    /// <summary>
    /// Change describing the whole current value: write serializes the owner's complete data to a
    /// binary stream and appends it behind its length, the format channelUploadDelta reads back.
    /// </summary>
    protected class FullValueChange: ValueChange {
      private Value owner;

      internal FullValueChange(Value owner){
        this.owner = owner;
      }

      public bool NeedsConfirm{
        get{
          return owner.NeedsChangeConfirmation;
        }
      }

      /// <summary>
      /// The stream is bound to the owner's value server so child references can be written as ids.
      /// </summary>
      public void write(BuildBuffer output){
        BinaryDatasetOutputStream stream = new BinaryDatasetOutputStream(owner.ValueServer);
        WriteContext writeContext = PlainWriteContext.WriteContext;
        owner.initializeWrite(stream);
        owner.writeData(stream, writeContext);
        Packet packet = stream.ToPacket();
        // Length prefix: a packet with start 10 and end 42 writes 32 and then its 32 bytes.
        output.appendInt32(packet.end - packet.start);
        output.appendPacket(packet);
      }

      public void transmitted(){
      }
    }

    /// <summary>
    /// Same data as FullValueChange, additionally marked with the RecursiveChange interface; used
    /// when recursiveChange is true.
    /// </summary>
    protected class FullRecursiveValueChange: FullValueChange, RecursiveChange {
      internal FullRecursiveValueChange(Value owner) : base(owner) {
      }
    }

    private class ChangeEventCreator: IObjectCreator{
      public Object newInstance(){
        return new ChangeEvent();
      }
    }

    private class GroupLockCreator: IObjectCreator{
      public Object newInstance(){
        return new GroupLock();
      }
    }

    /// <summary>
    /// Mutable event reused through changeEventPool; senders set only the fields their event id
    /// needs and clear references before returning it.
    /// </summary>
    private class ChangeEvent: ICloneable{
      internal int idEvent=0;
      internal ValueChange change = null;
      internal Value value = null;
      internal AbsTime time;
      internal LockContext lockContext = null;

      /// <summary>
      /// Copies the event so it can outlive the pooled instance.
      /// </summary>
      public object Clone() {
        ChangeEvent res = new ChangeEvent();
        
        res.idEvent = idEvent;
        // A cloneable change is copied; any other change is shared.
        res.change = (change is ICloneable) ? (ValueChange) ((ICloneable) change).Clone() : change;
        res.value = value;
        // Guess we don't need to clone the lockcontext as it is used locally.
        res.lockContext = lockContext;
        
        // An invalid time is not copied, so the copy keeps the default value.
        if (time.Valid) {
          res.time = new AbsTime(time);
        }

        return res;
      }
    }

    /// <summary>
    /// Creates a right and grants it for this value; on denial the partial right is disposed,
    /// releasing anything it recorded, and the exception is rethrown.
    /// </summary>
    public Value.ExclusiveWriteRight lockExclusiveWrite(){
       Value.ExclusiveWriteRight xwr = new ExclusiveWriteRight();
       try{
         executeExclusiveWriteAquisition(xwr);
       }catch(ExclusivityDeniedException e){
         xwr.Dispose();
         throw e;
       }
       return xwr;
    }

    public DataType getType() {
      return type;
    }

    public DataType DataType{
      get{
        return type;
      }
    }

    public Heritage getHeritage() {
      return heritage;
    }
    
    /// <summary>
    /// A null string clears the heritage; otherwise the string is parsed into a Heritage.
    /// </summary>
    protected internal void setHeritage(String heritageString) {
      if (heritageString != null)
        heritage = new Heritage(heritageString);
      else
        heritage = null;
    }
    
    protected internal void setHeritage(Heritage heritage) {
      this.heritage = heritage;
    }

    public Heritage Heritage{
      get{
        return heritage;
      }
      set{
        heritage = value;
      }
    }
    
    /// <summary>
    /// Values without heritage are instances of no type.
    /// </summary>
    public bool isInstanceOf(String type){
      if(heritage == null)
        return false;
      return heritage.isInstanceOf(type);
    }

    /// <summary>
    /// Throws through ThrowIfNotCompleted while the comment is still being read and requires
    /// completion; null if no comment exists.
    /// </summary>
    public DataSet Info{
      get{
        if(info != null)
          info.ThrowIfNotCompleted();
        return info;
      }
    }

    public DataSet getInfo() {
      return Info;
    }

    /// <summary>
    /// Creates the comment under an optional non-recursive write lock, only when none exists, with
    /// the preAddChild and postAddChild steps around the attachment so locks and the value server
    /// reach it. The lock may be null when automatic locking does not apply; using accepts null.
    /// </summary>
    public DataSet createInfo() {
      // The write lock guards the test and the attachment together.
      using(AcquiredLock acquiredLock = OptLockWriteNonRecursive(true)){
        if(info==null){
          Comment newInfo = new Comment();
          preAddChild(newInfo);
          info = newInfo;
          info.addParent(ChildSubscriber);
          postAddChild(newInfo, Value.KeyInfo, false);
        }
        info.ThrowIfNotCompleted();
        return info;
      }
    }

    /// <summary>
    /// Detaches any existing comment with the remove steps, then attaches the given one with the
    /// add steps; null just clears the comment. Passing the current comment detaches and attaches
    /// it again.
    /// </summary>
    public void setInfo(Comment info) {
      using(AcquiredLock acquiredLock = OptLockWriteNonRecursive(true)){
        if(this.info != null){
          Value child = this.info;
          preRemoveChild(child);
          this.info.removeParent(ChildSubscriber);
          this.info = null;
          postRemoveChild(child);
        }

        if(info!=null){
          preAddChild(info);
        }

        this.info = info;

        if(info != null){
          info.addParent(ChildSubscriber);
          postAddChild(info, KeyInfo, false);
        }
      }
    }

    /// <summary>
    /// A constant cannot be made non-constant again; constant values get no channel server and are
    /// always written inline rather than by id.
    /// </summary>
    public bool IsConstant{
      get{
        return isConstant;
      }
      set{
        if(isConstant && value == false)
          throw new ArgumentException("Cannot make a constant variable");
        isConstant = value;
      }
    }

    /// <summary>
    /// Per-value and shared caches of the last thread and its friendly owner list, so
    /// CurrentFriendlyLockOwners can skip the thread-static lookup when the same thread asks again.
    /// </summary>
    private Thread threadLastCFLOGet = null;
    private ArrayList lastCFLO=null;
    private static Thread threadStaticLastCFLOGet = null;
    private static ArrayList staticLastCFLO=null;

    /// <summary>
    /// Returns the current thread's friendly lock owner list, using the caches when they name this
    /// thread. The callers in this file hold the static sync root while using it.
    /// </summary>
    private System.Collections.ArrayList CurrentFriendlyLockOwners{
      get{
        System.Threading.Thread thread=Thread.CurrentThread;
        if(thread==threadLastCFLOGet){
          threadStaticLastCFLOGet=thread;
          staticLastCFLO=lastCFLO;
          return lastCFLO;
        }
        if(threadStaticLastCFLOGet==thread){
          lastCFLO=staticLastCFLO;
          threadLastCFLOGet=thread;
          return staticLastCFLO;
        }

        // A missing list is created and stored in the thread-static field, so later
        // PushFriendlyLockOwner calls on this thread add to the same list.
        lastCFLO = friendlyLockOwners;
		
        if (lastCFLO == null) {
          lastCFLO = new System.Collections.ArrayList();
          friendlyLockOwners = lastCFLO;
        }

        threadLastCFLOGet=thread;
        staticLastCFLO=lastCFLO;
        threadStaticLastCFLOGet=thread;

        return lastCFLO;
      }
    }
    

    /// <summary>
    /// Automatic read locks are skipped while building, while fixed by the current thread, while
    /// being read, on the uploader or client channel thread of a connected value, or when any
    /// friendly owner thread already holds a read lock.
    /// </summary>
    protected bool ShouldAutoReadLock{
      get{
        if (buildCount != 0 || IsFixed)
          return false;
        else if (IsBeingRead) {
          return false;
        } else if (clientChannel != null && ClientChannel.IsThreadUploader) {
          return false;
        } else if (clientChannel != null && ClientChannel.IsThreadClientChannel) {
          return false;
        }

        using(GroupLock.StaticSyncRoot.Lock()){
          ArrayList owners = CurrentFriendlyLockOwners;
          if (owners != null) {
            for (int i = 0; i < owners.Count; i++) {
              Thread owner = (Thread) owners[i];
              if (lockable.HasReadLock(owner))
                return false;
            }
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Same tests as ShouldAutoReadLock except that Fix does not suppress write locks and friendly
    /// owners are checked for write locks.
    /// </summary>
    protected bool ShouldAutoWriteLock {
      get {
        if (buildCount != 0) {
          return false;
        } else if (IsBeingRead) {
          return false;
        } else if (clientChannel != null && ClientChannel.IsThreadUploader) {
          return false;
        } else if (clientChannel != null && ClientChannel.IsThreadClientChannel) {
          return false;
        }

        using(GroupLock.StaticSyncRoot.Lock()){
          ArrayList owners = CurrentFriendlyLockOwners;
          if (owners != null) {
            for (int i = 0; i < owners.Count; i++) {
              Thread owner = (Thread) owners[i];
              if (lockable.HasWriteLock(owner))
                return false;
            }
          }
        }
        return true;
      }
    }

    protected bool IsBuilding{
      get {
        return buildCount > 0;
      }
    }

    /// <summary>
    /// Pushes onto the calling thread's stack; pair each push with PopFriendlyLockOwner on the same
    /// thread.
    /// </summary>
    public static void PushFriendlyLockOwner(Thread owner) {
      if (friendlyLockOwners == null)
        friendlyLockOwners = new System.Collections.ArrayList();
      friendlyLockOwners.Add(owner);
    }

    /// <summary>
    /// Removes and returns the most recent entry, so it needs an earlier push on this thread.
    /// </summary>
    public static Thread PopFriendlyLockOwner() {
      int pos = friendlyLockOwners.Count - 1;
      Thread owner = (Thread) friendlyLockOwners[pos];
      friendlyLockOwners.RemoveAt(pos);
      return owner;
    }

    /// <summary>
    /// BeginBuild and EndBuild adjust a counter and must be paired; a nonzero count suppresses
    /// automatic locking.
    /// </summary>
    public void BeginBuild() {
      buildCount++;
    }

    public void EndBuild() {
      buildCount--;
    }

    /// <summary>
    /// Fixing is per thread and can be nested: A fixing gives singleFix=A; B fixing then gives
    /// fixSet [A, B]; A fixing again gives [A, B, A].
    /// </summary>
    public void Fix(){
      using(GroupLock.StaticSyncRoot.Lock()){
        if(singleFix!=null){
          fixSet = new ArrayList();
          fixSet.Add(singleFix);
          singleFix=null;
        }
        if(fixSet!=null){
          fixSet.Add(Thread.CurrentThread);
        }else{
          singleFix = Thread.CurrentThread;
        }
      }
    }

    /// <summary>
    /// Removes the last entry for the current thread; when one entry remains it moves back to
    /// singleFix. Example: [A, B] with A unfixing gives singleFix=B. A thread with no entry gets
    /// InvalidOperationException.
    /// </summary>
    public void UnFix(){
      using(GroupLock.StaticSyncRoot.Lock()){
        Thread ct=Thread.CurrentThread;
        bool didDel=false;

        if(fixSet!=null){
          int pos=fixSet.Count;
          while((pos=pos-1)>=0){
            if(fixSet[pos]==ct){
              fixSet.RemoveAt(pos);
              didDel=true;
              break;
            }
          }

          // A list reduced to nothing by removing the last lone entry cannot occur here, because a
          // single fixer is always held in singleFix.
          if(fixSet.Count==1){
            singleFix=(Thread) fixSet[0];
            fixSet=null;
          }
        }else if(singleFix==ct){
          singleFix=null;
          didDel=true;
        }
        if(!didDel){
          throw new System.InvalidOperationException("Cannot UnFix a not Fixed Value");
        }
      }
    }

    /// <summary>
    /// True only when the current thread has fixed this value; the common unfixed case returns
    /// without taking the lock.
    /// </summary>
    private bool IsFixed{
      get{
        ArrayList myFixSet=fixSet;
        // Lock-free pre-check of both fields; the authoritative test follows under the static sync
        // root.
        if(singleFix==null){
          if(myFixSet==null || myFixSet.Count==0){
            return false;
          }
        }

        using(GroupLock.StaticSyncRoot.Lock()){
          Thread ct=Thread.CurrentThread;
          if(fixSet!=null){
            for(int i=0;i<fixSet.Count;i++){
              if(fixSet[i]==ct){
                return true;
              }
            }
            return false;
          }
          return singleFix==ct;
        }
      }
    }

    /// <summary>
    /// These four helpers return null when automatic locking does not apply or autolock is false,
    /// so callers can wrap them in using either way.
    /// </summary>
    protected AcquiredLock OptLockReadNonRecursive(bool autolock) {
      if (ShouldAutoReadLock) {
        if (autolock) {
          return lockNonRecursive(LockType.READ);
        }
      }
      return null;
    }

    protected AcquiredLock OptLockWriteNonRecursive(bool autolock) {
      if (ShouldAutoWriteLock) {
        if (autolock) {
          return lockNonRecursive(LockType.WRITE);
        }
      }
      return null;
    }

    protected AcquiredLock OptLockRead(bool autolock) {
      if (ShouldAutoReadLock) {
        if (autolock) {
          return Lock(LockType.READ);
        }
      }
      return null;
    }

    protected AcquiredLock OptLockWrite(bool autolock) {
      if (ShouldAutoWriteLock) {
        if (autolock) {
          return Lock(LockType.WRITE);
        }
      }
      return null;
    }

    /// <summary>
    /// createInfo takes its own non-recursive lock as well; the comment's setString does the actual
    /// store.
    /// </summary>
    public void setInfoString(string key, string value){
      using(OptLockWriteNonRecursive(true)){
        createInfo();
        info.setString(key, value);
      }
    }

    /// <summary>
    /// True only when a comment exists, has the key, and the entry is a StringValue.
    /// </summary>
    public bool HasInfoString(String key){
      using(OptLockReadNonRecursive(true)){
        if(info==null)
          return false;

        if(!info.exists(key))
          return false;

        Value val = info.getValue(key);
        if(val is StringValue)
          return true;

        return false;
      }
    }
    
    /// <summary>
    /// Returns null for a missing comment, a missing key, or an entry of another type.
    /// </summary>
    public String getInfoString(String key){
      using(OptLockReadNonRecursive(true)){
        if(info==null)
          return null;

        if(!info.exists(key))
          return null;

        Value val = info.getValue(key);
        if(!(val is StringValue)){
          return null;
        }
        StringValue sval = (StringValue) val;
        return sval.Get();
      }
    }

    public void setInfoInt(string key, CInteger value){
      using(OptLockWriteNonRecursive(true)){
        createInfo();
        info.setInteger(key, value);
      }
    }
    /// <summary>
    /// Converts a nullable int through CInteger.FromNullable and stores it like setInfoInt.
    /// </summary>
    public void SetInfoInt(String key, int? value){
      setInfoInt(key, CInteger.FromNullable(value));
    }

    public bool HasInfoInt(String key){
      using(OptLockReadNonRecursive(true)){
        if(info==null)
          return false;

        if(!info.exists(key))
          return false;

        Value val = info.getValue(key);
        if(val is IntegerValue)
          return true;

        return false;
      }
    }

    public CInteger getInfoInt(String key){
      using(OptLockReadNonRecursive(true)){
        if(info==null)
          return null;

        if(!info.exists(key))
          return null;

        Value val = info.getValue(key);
        if(!(val is IntegerValue)){
          return null;
        }
        IntegerValue ival = (IntegerValue) val;
        return ival.Get();
      }
    }

    protected bool IsBeingRead{
      get{
        return isBeingRead;
      }
    }

    /// <summary>
    /// Table handed to InternalOnReadComplete_Meh, visible to the calling thread only while that
    /// method runs.
    /// </summary>
    [ThreadStatic]
    private static Hashtable valuesBeingCompleted = null;

    /// <summary>
    /// Throws ChildNotInitializedException only for a value still being read, not already
    /// completing, and whose subclass reports overriding OnReadComplete; InternalOnReadComplete_Meh
    /// catches it to complete the child first.
    /// </summary>
    internal void ThrowIfNotCompleted(){
      if(isBeingRead == false)
        return;

      if(isBeingCompleted)
        return;

      if (HasOverriddenOnReadComplete) {
        throw new ChildNotInitializedException(this);
      }
    }


    protected virtual void OnReadComplete() {
    }

    /// <summary>
    /// Subclasses that override OnReadComplete should return true here so access before completion
    /// is detected.
    /// </summary>
    protected virtual bool HasOverriddenOnReadComplete {
      get {
        return false;
      }
    }

    //Non-Override-able
    private void OnReadComplete_Meh() {
      // isBeingRead is cleared only after OnReadComplete returns, so a completion that throws can
      // be run again.
      if (!isBeingRead)
        return;

      if (isBeingCompleted)
        return;
      try {
        isBeingCompleted = true;
        OnReadComplete();
        isBeingRead = false;
      } finally {
        isBeingCompleted = false;
      }
    }

    /// <summary>
    /// Completes a read value. When completion touches a child that is still incomplete, the
    /// resulting exception names the child, which is completed, and the owner is tried again.
    /// Example: a parent's OnReadComplete reads a child's Info, the child throws, the child
    /// completes, and the second try succeeds. An exception from the child's own completion leaves
    /// this method.
    /// </summary>
    internal void InternalOnReadComplete_Meh(Hashtable valuesBeingCompleted) {
      Value.valuesBeingCompleted = valuesBeingCompleted;
      try{
        while(true){
          try {
            OnReadComplete_Meh();
            break;
          } catch (ChildNotInitializedException e) {
            Value child = e.Child;
            child.OnReadComplete_Meh();
          }
        }
      }finally{
        Value.valuesBeingCompleted = null;
      }
    }

    /// <summary>
    /// Writes a child's data without key or header. Recursive streams and constant children are
    /// written inline; otherwise the child is written as the ref-by-id token and an id taken from
    /// the stream's value server or, failing that, the child's client channel. A child with neither
    /// makes this throw.
    /// </summary>
    protected void writeChildData(Value child, DatasetOutputStream output, WriteContext writeContext) {
      IntEx assignedId = child.AssignedId;

      writeContext.Written(child, assignedId);

      // The write context records every child with its assigned id before either form is chosen.
      if (output.Recurse || child.IsConstant) {
        child.writeData(output, writeContext);
      }else{
        int id;
        ValueServer valueServer = output.getValueServer();
        if(valueServer != null) {
          ValueID valueID = valueServer.getValueID(child);
          id = valueID.Id;
        }else if (child.clientChannel != null){
          id = child.clientChannel.Id;
        }else
          throw new Exception("Could not figure out id");

        output.writeToken(RefByIdValue.DataHeaderToken);
        output.writeDecoration(" ");
        output.writeInt32(id);
      }      
    }

    /// <summary>
    /// Writes a child with key and header. Recursive streams and constants write it in full; with a
    /// value server or client the first write may stream it in full when preemptive streaming is
    /// allowed, and later writes use a RefByIdValue; without either it throws.
    /// </summary>
    protected void writeChild(Value child, String key, String localizedName,
                              DatasetOutputStream output, WriteContext writeContext) {
      if (output.Recurse || child.IsConstant) {
        child.write(output, writeContext, key, localizedName);
        if(output.getValueServer()!=null)
          System.Console.WriteLine("valueServer != null && recurse?");
      }else{
        ValueServer server = output.getValueServer();
        ValueClient client = output.getValueClient();
        // HasValueBeenWritten is set by write through FlagValueWritten, so a child already
        // streamed once goes by reference.
        if (server != null || client!=null) {
          if (writeContext.MayStreamPreemptively && 
              !writeContext.HasValueBeenWritten(child)) {
            child.write(output, writeContext, key, localizedName);
          } else {
            RefByIdValue refVal = new RefByIdValue(child);
            refVal.initializeWrite(output);
            refVal.write(output, writeContext, key, localizedName);
          }
        } else
          throw new Exception("Could not figure out id");
      }
    }

    /// <summary>
    /// Replaces a RefByIdValue with the value it refers to; other values pass through.
    /// </summary>
    private Value resolveRef(Value val) {
      if (val is RefByIdValue) {
        RefByIdValue referencedValue = (RefByIdValue) val;
        val = referencedValue.ReferencedValue;
      }
      return val;
    }

    /// <summary>
    /// Delayed form of resolveRef: a reference yields its delayed target and a plain value is
    /// wrapped as already available.
    /// </summary>
    private DelayedValue ResolveRefDelayed(Value val) {
      if (val is RefByIdValue) {
        RefByIdValue referencedValue = (RefByIdValue) val;
        return referencedValue.DelayedReferencedValue;
      }
      return new DelayedValue(val);
    }

    /// <summary>
    /// Reads a child. A ref-by-id token is followed by an id looked up through the creation
    /// context's value client, then its value server, and a context with neither throws. Otherwise
    /// the type reader is used and any resulting reference is resolved.
    /// </summary>
    protected Value readChild(string type, DatasetInputStream input, CreationContext creationContext) {
      if (input.matchAndEat(RefByIdValue.DataHeaderToken)) {
        int id = input.readInt();
        ValueClient valueClient = creationContext.valueClient;
        if (valueClient != null) {
          Value val = valueClient.getValue(new ValueID(id));
          return val;
        }
        ValueServer valueServer = creationContext.valueServer;
        if (valueServer != null) {
          Value val = valueServer.getValue(new ValueID(id));
          return val;
        }
        throw new DatasetStreamException("Neither ValueClient nor ValueServer?");
      }
      Value res = DataTypeManager.readValue(type,input, creationContext);
      res = resolveRef(res);
      return res;
    }

    /// <summary>
    /// Reads one keyed child with an optional key filter; a null result is returned unchanged,
    /// otherwise its value has references resolved.
    /// </summary>
    protected NamedValue readNamedChild(DatasetInputStream input, KeyFilter keyFilter,
                                        ReadContext readContext){
      NamedValue res = DataTypeManager.readValue(input, keyFilter,readContext, null, false);
      if (res != null)
        res.value = resolveRef(res.value);
      return res;
    }

    protected NamedValue readNamedChild(DatasetInputStream input, 
                                        CreationContext creationContext){
      return readNamedChild(input, null, creationContext);
    }

    /// <summary>
    /// On the uploader thread the child is read at once and wrapped as available; elsewhere the
    /// read is requested in delayed form and a reference becomes a delayed target. A null read
    /// gives DelayedNamedValue.Invalid.
    /// </summary>
    protected DelayedNamedValue ReadNamedChildDelayed(DatasetInputStream input,
                                                      KeyFilter keyFilter,
                                                      ReadContext readContext){
      if(ClientChannel.IsThreadUploader == true) {
        NamedValue readValue = readNamedChild(input, keyFilter, readContext);
        if(readValue==null)
          return DelayedNamedValue.Invalid;
        return new DelayedNamedValue(readValue.key,
                                     readValue.localizedName,
                                     new DelayedValue(readValue.value));
      }

      NamedValue tmp = DataTypeManager.readValue(input, keyFilter,  readContext, null, true);
      if(tmp==null)
        return DelayedNamedValue.Invalid;
      DelayedValue res = ResolveRefDelayed(tmp.value);

      return new DelayedNamedValue(tmp.key, tmp.localizedName, res);
    }

    protected DelayedNamedValue ReadNamedChildDelayed(DatasetInputStream input,
                                                      CreationContext creationContext){
      return ReadNamedChildDelayed(input, null, creationContext);
    }


    /// <summary>
    /// Writes the comment's data after the value. Non-recursive streams wrap it in a VALUE_LIST
    /// block, which readComment detects with peekBlockBegin; recursive streams write it bare.
    /// </summary>
    protected void writeInfo(DatasetOutputStream output, WriteContext writeContext) {
      if (info == null)
        return;

      WriteContext childContext = writeContext.CreateSubContext(Value.KeyInfo);

      if(!output.Recurse){
        output.beginBlock(BlockType.VALUE_LIST);
        writeChildData(info, output, childContext);
        output.endBlock(BlockType.VALUE_LIST);
      }else{
        writeChildData(info, output, childContext);
      }
    }

    /// <summary>
    /// Serializes only the comment, in text form, or returns null when there is none.
    /// </summary>
    protected String infoToString(){
      if(info == null)
        return null;

      StringDatasetOutputStream output = new StringDatasetOutputStream();

      writeInfo(output, PlainWriteContext.WriteContext);
      return output.ToString();
    }

    protected static void writeValueData(Value value, DatasetOutputStream output, WriteContext writeContext) {
      value.writeData(output, writeContext);
    }

    /// <summary>
    /// First pass before writing: the first call marks the value and its comment as initialized and
    /// returns true. A later call on the same stream marks the value as written more than once and
    /// returns false, which makes write allocate a tag so repeated occurrences become references.
    /// </summary>
    protected virtual bool initializeWrite(DatasetOutputStream output){
      if(output.isInited(this)) {
        if(output.isMultipleWrite(this))
          return false;
        output.setMultipleWrite(this);
        return false;
      }
      output.setInited(this);
      if(info != null)
        info.initializeWrite(output);
      return true;
    }

    protected static void initializeWriteValue(Value value, DatasetOutputStream output){
      value.initializeWrite(output);
    }

    /// <summary>
    /// Initializes only if needed, then writes the data alone.
    /// </summary>
    public void InternalInitializeAndWriteData(DatasetOutputStream output,
                                               WriteContext writeContext){
       if(!output.isInited(this)){
         initializeWrite(output);
       }
       writeData(output, writeContext);
    }

    /// <summary>
    /// Calls initializeWrite unconditionally, so calling it on a value already initialized on this
    /// stream marks it as written more than once.
    /// </summary>
    public void InternalInitializedAndWrite(DatasetOutputStream output,
                                            WriteContext writeContext,
                                            String key, String localizedName) {
      initializeWrite(output);
      write(output, writeContext, key, localizedName);
    }

    /// <summary>
    /// Writes a value as type, optional heritage, quoted key, an optional attribute list, " = ",
    /// the data and then the comment. A value already tagged on this stream is written as a
    /// ReferenceValue instead.
    /// </summary>
    public void write(DatasetOutputStream output, WriteContext writeContext, String key, String localizedName) {
      if(!output.isInited(this)){
        initializeWrite(output);
      }

      // A nonzero tag means this value was already written here; the reference replaces a second
      // full copy.
      int tag = output.getTag(this);

      if(tag != 0) {
        ReferenceValue refval = new ReferenceValue(tag);
        refval.initializeWrite(output);
        refval.write(output, writeContext, key, localizedName);
        return;
      }

      // A value seen more than once during initialization gets a tag now, which is written in the
      // attribute list so later occurrences can refer to it.
      if(output.isMultipleWrite(this))
        tag = output.allocateTag(this);

      type.WriteTo(output);
      output.tab();
      
      if (heritage != null) {
        heritage.WriteTo(output);
        output.tab();				// skip tab if no heritage
      }

      output.beginBlock(BlockType.STRING);
      output.writeQuote(key);
      output.endBlock(BlockType.STRING);
      
      
      // A preemptively streamed non-constant value on a non-recursive stream gets its id written,
      // and is flagged so writeChild later sends it by reference.
      int refId = -1;
      if (!output.Recurse &&
          writeContext.MayStreamPreemptively &&
          IsConstant == false) {
        RefByIdValue refByIdValue = new RefByIdValue(this);
        ValueID valueID = refByIdValue.GetValueID(output);
        refId = valueID.Id;
        writeContext.FlagValueWritten(this);
      }

      // The attribute list appears only when there is something to put in it; entries follow in
      // the order localized name, tag, id, aid, caid, separated by commas. Example: tag 3 and
      // assigned id 7 give tag=3,aid=7.
      if (tag != 0 || localizedName != null || refId != -1 || assignedId != 0 ||
          (info != null && info.AssignedId.Valid)) {
        output.beginBlock(BlockType.VALUE_LIST);
        bool first = true;
        
        if (localizedName != null) {
          output.beginBlock(BlockType.STRING);
          output.writeQuote(localizedName);
          output.endBlock(BlockType.STRING);
          first = false;
        }

        if (tag != 0) {
          if (!first)
            output.writeDecoration(",");
          else
            first = false;
          output.writeToken("tag");
          output.writeDecoration("=");
          output.writeInt32(tag);
        }

        if (refId != -1) {
          if (!first)
            output.writeDecoration(",");
          else
            first = false;
          output.writeToken("id");
          output.writeDecoration("=");
          output.writeInt32(refId);
        }

        if (assignedId != 0) {
          if (!first)
            output.writeDecoration(",");
          else
            first = false;
          output.writeToken("aid");
          output.writeDecoration("=");
          output.writeInt32(assignedId);
        }

        if (info != null) {
          IntEx commentAssignedId = info.AssignedId;
          if(commentAssignedId.Valid){
            if (!first)
              output.writeDecoration(",");
            else
              first = false;
            output.writeToken("caid");
            output.writeDecoration("=");
            output.writeInt32(info.AssignedId.Value);
          }
        }

        output.endBlock(BlockType.VALUE_LIST);
      }
      output.space();
      output.writeToken("=");
      output.space();

      // An assigned id of 0 is reported as Undefined, matching the AssignedId getter.
      writeContext.Written(this, assignedId != 0 ? (IntEx) assignedId : IntEx.Undefined);
      
      writeData(output, writeContext);

      writeInfo(output, writeContext);
    }

    public String dataToString(){
      StringDatasetOutputStream output = new StringDatasetOutputStream();

      writeData(output, PlainWriteContext.WriteContext);
      return output.ToString();
    }

    /// <summary>
    /// Text form of the whole value with the key "value".
    /// </summary>
    public override String ToString() {
      StringDatasetOutputStream output = new StringDatasetOutputStream();

      write(output, PlainWriteContext.WriteContext, "value", null);
      return output.ToString();
    }

    
    /// <summary>
    /// Fired when handlers are added or removed through the valueChanged collection.
    /// </summary>
    private void valueChanged_HandlersChanged(object sender, EventArgs e){
      UpdateSubscriberState();
    }

    /// <summary>
    /// Hook called under subscriberSyncObject only when hasSubscribers changes, with the new state.
    /// </summary>
    protected virtual void setHasSubscribers(bool hasSubscribers){
      // To be overridden in subclasses..
    }

    protected bool getHasSubscribers() {
      lock (subscriberSyncObject){
        return hasSubscribers;
      }
    }
    
    /// <summary>
    /// A value has subscribers when it has any direct subscriber, any parent, or any valueChanged
    /// handler; the hook runs only on a change of that state.
    /// </summary>
    private void UpdateSubscriberState(){
      lock (subscriberSyncObject){
        bool newState = false;
        if (subscriberMulticaster != null) {
          newState = subscriberMulticaster.numListeners() > 0;
        }
        if(parentCaster != null){
          newState |= parentCaster.numListeners() > 0;
        }
        newState |= !valueChanged.IsEmpty;

        if (newState != hasSubscribers) {
          hasSubscribers = newState;
          setHasSubscribers(hasSubscribers);
        }
      }
    }
    
    /// <summary>
    /// Adds a subscriber, also registering it for write-block events when it is a
    /// WriteBlockedValueSubscriber, and immediately sends it alone an INIT event carrying this
    /// value, while still holding the subscriber lock.
    /// </summary>
    public void subscribe(ValueSubscriber valueSubscriber){
      lock(subscriberSyncObject){
        if(subscriberMulticaster == null){
          subscriberMulticaster = new ChangeMulticaster(this);
        }
        subscriberMulticaster.addListener(valueSubscriber);
        if(valueSubscriber is WriteBlockedValueSubscriber){
          if(initiateWriteMulticaster == null){
            initiateWriteMulticaster= new InitiateWriteMulticaster(this);
          }
          initiateWriteMulticaster.addListener(valueSubscriber);
        }

        // The pooled event is cleared and returned even if the subscriber throws.
        ChangeEvent evt = (ChangeEvent) changeEventPool.getObjectSynchronized();
        try{
          evt.idEvent = INIT;
          evt.value = this;
          subscriberMulticaster.doCallListener(valueSubscriber, evt);
        }finally{
          evt.value = null;
          changeEventPool.returnObjectSynchronized(evt);
        }
        UpdateSubscriberState();
      }
    }

    /// <summary>
    /// Same as the ValueSubscriber overload, but the listener is never registered for write-block
    /// events.
    /// </summary>
    public void subscribe(GaltaVan.Util.Event.ImmediateListener valueSubscriber) {
      lock(subscriberSyncObject){
        if(subscriberMulticaster == null){
          subscriberMulticaster = new ChangeMulticaster(this);
        }
        subscriberMulticaster.addListener(valueSubscriber);        

        ChangeEvent evt = (ChangeEvent) changeEventPool.getObjectSynchronized();
        try{
          evt.idEvent = INIT;
          evt.value = this;
          subscriberMulticaster.doCallListener(valueSubscriber, evt);
        }finally{
          evt.value = null;
          changeEventPool.returnObjectSynchronized(evt);
        }
        UpdateSubscriberState();
      }
    }

    /// <summary>
    /// Removing a listener that was never added changes nothing except a recomputation of the
    /// subscriber state.
    /// </summary>
    public void unSubscribe(IEventListener valueSubscriber){
      lock(subscriberSyncObject){
        if(subscriberMulticaster != null){
          subscriberMulticaster.removeListener(valueSubscriber);
        }
        if(initiateWriteMulticaster != null){
          initiateWriteMulticaster.removeListener(valueSubscriber);
        }
        UpdateSubscriberState();
      }
    }

    /// <summary>
    /// Handlers added here receive the post-release notification only, after direct subscribers and
    /// before parents.
    /// </summary>
    public ValueChangedEventHandlerCollection ValueChanged {
      get {
        return valueChanged.Collection;
      }
      // += and -= add and remove through the collection's operators and assign back this same
      // collection, so there is nothing to store.
      set {
      }
    }

    /// <summary>
    /// Registers a parent adapter for change propagation; parents count as subscribers for
    /// setHasSubscribers.
    /// </summary>
    protected internal void addParent(ValueParent parent){
      lock(subscriberSyncObject){
        parentCaster.addListener(parent);
        UpdateSubscriberState();
      }
    }

    protected internal void removeParent(ValueParent parent){
      lock(subscriberSyncObject){
        parentCaster.removeListener(parent);
        UpdateSubscriberState();
      }
    }

    /// <summary>
    /// Only parent listeners that are ValueChildSubscriber adapters are returned as values; the
    /// array is shrunk to the number found.
    /// </summary>
    public Value[] Parents{
      get{
        IEventListener[] listeners = parentCaster.Listeners;
        Value[] result = new Value[listeners.Length];
        int nParents = 0;
        for(int i=0; i<listeners.Length; i++){
          IEventListener listener = listeners[i];
          if(listener is ValueChildSubscriber){
            ValueChildSubscriber valueParent = (ValueChildSubscriber) listener;
            result[nParents++] = valueParent.Value;
          }
        }
        if(nParents != result.Length){
          result = MemUtilities.realloc(result, nParents);
        }
        return result;
      }
    }
    
    /// <summary>
    /// Fallback clone used when a subclass does not override: it looks up by reflection a
    /// constructor taking one argument of the runtime type and calls it with this value. It returns
    /// null when none is found or when invocation throws, which is reported through
    /// Unexpected.exception.
    /// </summary>
    protected virtual Value cloneMe(){
      System.Console.WriteLine("Warning: "+GetType()
                               +" has not overridden cloneMe()");

      Type myType = this.GetType();
      try{
        Type[] args = {myType};
        ConstructorInfo cons = myType.GetConstructor(args);
        if (cons == null){
          return null;
        }else{
          Object[] args2 = {this};
          Object res = cons.Invoke(args2);
          return (Value) res;
        }
      }catch(Exception e){
        Unexpected.exception(e);
        return null;
      }
    }

    /// <summary>
    /// The outermost Clone creates the clone table and holds a recursive READ lock on the whole
    /// subtree while copying; nested calls reuse the table. A value already in the table returns
    /// its existing copy, so shared or cyclic children are copied once.
    /// </summary>
    public Object Clone() {
      CloneHashtable.ValueHashtable vhash = CloneHashtable.getValueHashtable();
      AcquiredLock autoLock = null;
      bool isRoot = (vhash==null);
      if (isRoot){
        vhash = CloneHashtable.createValueHashtable();
        autoLock = Lock(LockType.READ);
      }
      try{
        // The lookup gives null for values not yet copied; copy constructors add themselves to the
        // table before copying deeper.
        Value clonedValue = vhash[this];
        if (clonedValue == null) {
          clonedValue = cloneMe ();
        }
        return clonedValue;
      }finally{
        if (isRoot)
          CloneHashtable.removeValueHashtable();
        if (autoLock != null)
          autoLock.Unlock();
      }
    }

    /// <summary>
    /// Returned by AssociateClone; disposing it clears the value's entry and, for the outermost
    /// association, removes the clone table.
    /// </summary>
    protected class CloneAssociation: IDisposable{
      private bool isRoot;
      private CloneHashtable.ValueHashtable valueHashtable;
      private Value val;
      
      internal CloneAssociation(bool isRoot,
                                CloneHashtable.ValueHashtable valueHashtable,
                                Value val){
        this.isRoot = isRoot;
        this.valueHashtable = valueHashtable;
        this.val = val;
      }

      public void Dispose(){
        valueHashtable[val]=null;
        if(isRoot)
          CloneHashtable.removeValueHashtable();
      }
    };

    /// <summary>
    /// Registers replacement as this value's copy in the current clone table, creating the table if
    /// none exists. Returns null when the value already has a copy.
    /// </summary>
    protected CloneAssociation AssociateClone(Value replacement){
      CloneHashtable.ValueHashtable vhash = CloneHashtable.getValueHashtable();
      bool isRoot = (vhash == null);
      if(isRoot){
        vhash = CloneHashtable.createValueHashtable();
      }
      Value oldValue = vhash[this];
      if (oldValue != null) {
        return null;
      }
      vhash[this] = replacement;
      return new CloneAssociation(isRoot, vhash, this);
    }

    /// <summary>
    /// Stores the ids of the value server and of this value and lets ValueSerializationHelper stand
    /// in for it; it dereferences channelServer directly, so the value must be attached to a value
    /// server.
    /// </summary>
    void ISerializable.GetObjectData (SerializationInfo info, StreamingContext context){
      info.SetType(typeof(ValueSerializationHelper));
      ValueServer valueServer = channelServer.getValueServer();
      ValueServerId valueServerId = ValueServerManager.getId(valueServer);
      ValueID valueID = valueServer.getValueID(this);
      info.AddValue("idServer", valueServerId);
      info.AddValue("idValue", valueID.Id);
    }

    /// <summary>
    /// Reads the optional comment after the value data. When the creation context has a value
    /// client or server, the comment is an id reference inside a VALUE_LIST block. Otherwise the
    /// stashed assigned id is passed on once, the comment is read and parented, and for older
    /// source versions a "tag" entry in it is moved to the stream's tag table.
    /// </summary>
    protected void readComment(DatasetInputStream input, ReadContext readContext){
      int peek = input.peekBlockBegin(BlockType.VALUE_LIST);
      if (peek != BlockType.EMPTY) {
        CreationContext context = ReadContext.getSubContext(readContext, Value.KeyInfo);
        if (context != null) {
          if(context.valueClient != null || context.valueServer != null){
            input.expectBlockBegin(BlockType.VALUE_LIST);
            info = (Comment) readChild("idreference", input, context);
            input.expectBlockEnd(BlockType.VALUE_LIST);
            return;
          }
        }
        if (tmpCommentAssignedId != 0) {
          input.PassAssignedId(tmpCommentAssignedId);
          tmpCommentAssignedId = 0;
        }

        Value val = Comment.getCommentType().readValue(input, context);

        info = (Comment) resolveRef(val);
        info.addParent(ChildSubscriber);

        // Streams below this source version kept the tag inside the comment; a read failure there
        // is rethrown as an illegal tag.
        if (input.getSourceVersion() < 0.92) {
          try {
            if (info.exists("tag")) {
              int tag = info.getRawInteger("tag");
              input.assignTag(this, tag);
              info.removeValue("tag");
            }
          }
          catch (DataSetException) {
            throw new DatasetStreamException("Illegal tag");
          }
        }
      }
    }

    protected static void readValueData(Value value, DatasetInputStream input, ReadContext readContext) {
      value.readData(input, readContext);
    }

    protected abstract void writeData(DatasetOutputStream output, WriteContext writeContext);
    protected abstract void readData(DatasetInputStream input, ReadContext readContext);

    /// <summary>
    /// Stream read order: mark as being read, read the data, then the trailing comment, matching
    /// the order write emits them.
    /// </summary>
    protected internal void read(DatasetInputStream input, ReadContext readContext) {
      BeginReadSelf(input);

      readData(input, readContext);

      flagModified();

      readComment(input, readContext);
    }

    /// <summary>
    /// Applies a change uploaded in the FullValueChange format: a length, then that many bytes read
    /// as a full value through a sub-stream. Stream errors are reported through
    /// Unexpected.exception and not rethrown.
    /// </summary>
    protected internal virtual void channelUploadDelta(ExtractBuffer input,
                                                       ReadContext readContext) {
      flagModified();
      int len = input.readInt32();
      using (ExtractBuffer subBuffer = input.CreateSubExtractBuffer(len)) {
        using(BinaryDatasetInputStream sub=new BinaryDatasetInputStream(subBuffer)){
          try{
            read(sub, readContext);
          }catch(DatasetStreamException e){
            Unexpected.exception(e);
          }
        }
      }
    }

    /// <summary>
    /// Keeps the first channel and ignores later ones; children are not touched.
    /// </summary>
    internal void setChannelNonRecursive(ClientChannel clientChannel)	{
      if(this.clientChannel != null) {
        System.Console.WriteLine("Already has a clientChannel!");
        return;
      }
      
      this.clientChannel= clientChannel;
    }

    internal ClientChannel getChannel() {
      return clientChannel;
    }
    
    /// <summary>
    /// Detaches channels depth-first before closing this value's own; a child without a channel
    /// returns at once, so its descendants are left as they are.
    /// </summary>
    internal void removeChannel(){
      if(clientChannel == null)
        return;

      NamedValue[] children = getChildren();
      if(children != null){
        for(int i=0; i<children.Length; i++){
          NamedValue child = children[i];
          child.value.removeChannel();
        }
      }
      clientChannel.close();
      clientChannel = null;
    }
  }
}
