/*
 * Keeps a dataset's named child values in memory. An ArrayList keeps the display order, and a
 * Hashtable keyed by SubString finds a child by key. Adds and removes keep both collections in
 * step inside the optional write lock and the static group-lock monitor. Each mutation also
 * records a ChangeData entry: beginWriteLock clears the list, and endWriteLock wraps what
 * accumulated into a DataSetChange. That change serialises either a compact delta or a full-value
 * marker, and channelUploadDelta replays such a delta with the same change codes. Parsing, key
 * enumeration, deep cloning and filtered path search all work on the same two collections.
 */
using System;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.DataSets {
	/// <summary>
	/// Implementation of <c>DataSet</c>, allowing direct data access rather
	/// than going through e.g. a database
	/// </summary>
	[Serializable]
	public partial class DataSet : DataSetBase {
		/// <summary> Conveniency constant for change events </summary>
		private const int CHANGECODE_ADDED_VALUE = 0;
		/// <summary> Conveniency constant for change events </summary>
		private const int CHANGECODE_REMOVED_VALUE = 1;
		/// <summary> Conveniency constant for change events </summary>
		private const int CHANGECODE_CHANGED_LOCALIZED_NAME = 2;
		/// <summary> Conveniency constant for change events </summary>
		private const int CHANGECODE_OTHER = 3;
		/// <summary>
		/// Set only while read runs in the reading constructor, so parseString can pass it to
		/// ReadNamedChildDelayed; it is null at all other times.
		/// </summary>
		private KeyFilter keyFilter;
		/// <summary>
		/// Children in order. Each entry is a NamedValue object that hashedValues also holds, so
		/// changing a NamedValue's localized name is seen through both collections.
		/// </summary>
		private ArrayList localValues = new ArrayList();
		/// <summary>
		/// Lookup by key. Stored keys are fresh SubString instances, while lookups probe with
		/// pooled temporary SubStrings, so a key can be found from a slice of a longer path string
		/// without building a new String.
		/// </summary>
		private Hashtable hashedValues = new Hashtable(5);
		/// <summary>
		/// ChangeData entries of one write-lock session. It is null between sessions and recreated
		/// lazily by addToChanges.
		/// </summary>
		ArrayList changes = new ArrayList();

		/// <summary>
		/// The key filter is kept in the field only while read runs, then cleared. With doRead
		/// false only the base constructor runs and no children are parsed.
		/// </summary>
		protected internal DataSet(DataType type, DatasetInputStream input, CreationContext context, KeyFilter keyFilter, bool doRead) : base(type, input, context) {
			if(doRead) {
				this.keyFilter = keyFilter;
				read(input, context);
				this.keyFilter = null;
			}
		}

		protected internal DataSet(DataType type, DatasetInputStream input, CreationContext context, KeyFilter keyFilter) : this(type, input, context,  keyFilter, true) {}

		protected internal DataSet(DataType type, DatasetInputStream input, CreationContext context, bool doRead) : this(type, input, context, null, doRead) {}

		protected internal DataSet(DataType type, DatasetInputStream input, CreationContext context) : this(type, input, context, true) {}

		protected internal DataSet(DatasetInputStream input, CreationContext context) : this(DataSetType.getType(), input, context) {}

		#region Constructors
		/// <summary>
		/// A null heritage leaves the base heritage untouched.
		/// </summary>
		public DataSet(Heritage heritage) : base(DataSetType.getType()) {
			if(heritage != null) {
				setHeritage(heritage);
			}
		}

		public DataSet(String heritageString) : base(DataSetType.getType()) {
			if(heritageString != null) {
				setHeritage(new Heritage(heritageString));
			}
		}

		public DataSet() : this((String)null) {}

		protected internal DataSet(DataType type) : base(type) {}

		/**
		 * Deep copy constructor
		 */
		protected DataSet(DataSet src) : base(src) {
			// BeginBuild and EndBuild bracket the copy; addToChanges records nothing while
			// IsBuilding is set, so copied children are not logged as AddedValue entries.
			BeginBuild();

			// enumerateKeys takes no lock on the source.
			KeyEnumerator i = src.enumerateKeys();
			while(i.hasMoreKeys()) {
				String key = i.nextKey();
				try {
					String localizedName = src.getLocalizedName(key);
					Value srcChild = src.getValue(key);
					// Each child is cloned, so the copy holds no Value instance of the source;
					// keys and localized names are reused as the same strings.
					Value myChild = (Value)srcChild.Clone();
					addValue(myChild, key, localizedName);
				} catch(DataSetException ex) {
					Unexpected.exception(ex);
				}
			}
			EndBuild();
		}
		#endregion

		#region Validation methods
		/// <summary>
		/// Rejects null, and rejects any key holding a character below space, a control character
		/// or '.', because '.' separates keys in paths. For example, "a.b" throws
		/// ArgumentException.
		/// </summary>
		public static void ValidateKeyArgument(String key) {
			if(key == null) {
				throw new ArgumentNullException("Dataset key argument may no be null.");
			}
			for(int i = 0; i < key.Length; i++) {
				char cc = key[i];
				if(cc < ' ' || Char.IsControl(cc) || cc == '.') {
					throw new ArgumentException(String.Format("Dataset key contains invalid character: {0}", cc));
				}
			}
		}

		/// <summary>
		/// Same checks as ValidateKeyArgument, except that '.' is allowed because a path joins
		/// several keys.
		/// </summary>
		public static void ValidatePathArgument(String path) {
			if(path == null) {
				throw new ArgumentNullException("Dataset path argument may no be null.");
			}
			for(int i = 0; i < path.Length; i++) {
				char cc = path[i];
				if(cc < ' ' || Char.IsControl(cc)) {
					throw new ArgumentException(String.Format("Dataset path contains invalid character: {0}", cc));
				}
			}
		}
		#endregion

		
		/// <summary>
		/// One pool shared by all instances, so it is only reached through the synchronized get and
		/// return calls.
		/// </summary>
		private static ObjectPool subStringPool = new ObjectPool(typeof(SubString), false);

		#region Private support methods
		/**
		Returns a temporary SubString instance from the pool, set to the
		given part of the string.
		*/
		SubString getTemporarySubString(String str, int start, int end) {
			// The caller must hand the instance back with returnSubString after the probe. end is
			// exclusive: (path, 2, 5) covers characters 2 to 4.
			SubString ret = (SubString)subStringPool.getObjectSynchronized();
			ret.setSubString(str, start, end);
			return ret;
		}

		SubString getTemporarySubString(String str) {
			return getTemporarySubString(str, 0, str.Length);
		}

		/**
		Returns a temporary SubString instance to the pool.
		*/
		void returnSubString(SubString subString) {
			subStringPool.returnObjectSynchronized(subString);
		}


		#endregion

		
		static Exception testException = new Exception();


		NamedValue getNamedValueAt(int index) {
			return (NamedValue)localValues[index];
		}

		/// <summary>
		/// Extends the base lock initiation to every local child, in list order.
		/// </summary>
		protected override void initiateLockChildren(int lockType, LockContext context) {
			base.initiateLockChildren(lockType, context);
			for(int i = 0; i < localValues.Count; i++) {
				NamedValue nv = getNamedValueAt(i);
				nv.value.initiateLock(lockType, context, true);
			}
		}

		/// <summary>
		/// Looks up one key given as a slice of path: keyStart is its offset, and a negative
		/// keyLength means "to the end of path". For example, path "a.bc" with keyStart 2 and
		/// keyLength -1 gives length 2 and looks up "bc". A missing key gives null; a found value
		/// that is not completed makes ThrowIfNotCompleted throw.
		/// </summary>
		protected override Value getLocalValue(String path, int keyStart, int keyLength, bool autolock) {

			AcquiredLock retLock = OptLockReadNonRecursive(autolock);
			try {
				if(keyLength < 0) {
					keyLength = path.Length - keyStart;
				}
				SubString subStr = getTemporarySubString(path, keyStart, keyStart + keyLength);
				NamedValue v = (NamedValue)hashedValues[subStr];
				// The temporary SubString goes back to the pool right after the probe, because the
				// Hashtable keeps no reference to lookup keys.
				returnSubString(subStr);
				if(v == null) {
					return null;
				}
				v.value.ThrowIfNotCompleted();
				return v.value;
			} finally {
				// The lock is released on every exit, including the early null return and
				// exceptions.
				if(retLock != null) {
					((IDisposable)retLock).Dispose();
				}
			}
		}

		#region Change tracking
		/// <summary>
		/// Changes made while building, as in cloning, are not recorded. changes is null after
		/// beginWriteLock or endWriteLock, so the first change of a session creates the list here.
		/// </summary>
		private void addToChanges(ChangeData changeData) {
			if(IsBuilding) {
				return;
			}
			if(changes == null) {
				changes = new ArrayList();
			}
			changes.Add(changeData);
		}
		#endregion


		/// <summary>
		/// Adds one child at index, where a negative index appends. Checks run in this order: an
		/// index above Count throws ArgumentException, then an existing key throws
		/// DuplicateNameException. Only then is the set flagged modified. The list and hash change
		/// together inside the static monitor, after preAddChild. postAddChild then receives
		/// uploaded, which channelUploadDelta passes as true. The change is recorded as AddedValue
		/// with the requested index, which may be -1.
		/// </summary>
		protected void addLocalValue(Value value, String key, int index, String localizedName, bool autolock, bool uploaded) {
			AcquiredLock retLock = OptLockWriteNonRecursive(autolock);
			try {
				NamedValue namedValue = new NamedValue();
				namedValue.key = key;
				namedValue.localizedName = localizedName;
				namedValue.value = value;
				// An index equal to Count is allowed and appends: with 3 children, index 3 inserts
				// at the end and 4 throws.
				if(index > localValues.Count) {
					throw new ArgumentException("index out of bounds");
				}
				SubString subStr = getTemporarySubString(key, 0, key.Length);
				NamedValue v = (NamedValue)hashedValues[subStr];
				returnSubString(subStr);
				if(v != null) {
					throw new DuplicateNameException(key, value);
				}
				flagModified();
				using(MonitorLock ml = GaltaVan.DataSets.Lock.GroupLock.StaticSyncRoot.Lock()) {
					preAddChild(value);
					if(index >= 0) {
						localValues.Insert(index, namedValue);
					} else {
						localValues.Add(namedValue);
					}
					// A new SubString is stored as the key, not a pooled one, because pooled
					// instances are reused after they are returned.
					hashedValues[new SubString(key)] = namedValue;
				}

				postAddChild(value, key, uploaded);
				// If the set already has subscribers, the new child is linked to the child
				// subscriber; setHasSubscribers covers the children present when subscribing
				// starts.
				if(getHasSubscribers()) {
					value.addParent(getChildSubscriber());
				}

				AddedValue change = new AddedValue(namedValue, index);
				addToChanges(change);
			} finally {
				if(retLock != null) {
					((IDisposable)retLock).Dispose();
				}
			}
		}

		/// <summary>
		/// Overload for callers that are not applying an upload, so uploaded is false.
		/// </summary>
		protected override void addLocalValue(Value value, String key, int index, String localizedName, bool autolock) {
			addLocalValue(value, key, index, localizedName, autolock, false);
		}

		protected override void addLocalValue(Value value, String key, int index, String localizedName) {
			addLocalValue(value, key, index, localizedName, true, false);
		}

		/**
		@returns True if the value was removed
		*/
		protected bool removeLocalValue(String key, bool autolock) {
			// Removes the child with key and returns whether it existed. The hash entry goes
			// first. The list is then scanned from the end, so removing index i shifts no entry
			// still to be visited. Each removal runs between preRemoveChild and postRemoveChild
			// under the static monitor and detaches the child subscriber. One RemovedValue is
			// recorded, and only when the key was found.
			AcquiredLock retLock = OptLockWriteNonRecursive(autolock);
			try {
				flagModified();
				bool success = false;
				SubString subStr = getTemporarySubString(key);
				if(hashedValues[subStr] != null) {
					hashedValues.Remove(subStr);
					success = true;
					int i = localValues.Count;
					while(--i >= 0) {
						NamedValue namedValue = (NamedValue)localValues[i];
						if(key.Equals(namedValue.key)) {
							using(MonitorLock ml = GaltaVan.DataSets.Lock.GroupLock.StaticSyncRoot.Lock()) {
								preRemoveChild(namedValue.value);
								localValues.RemoveAt(i);

								if(getHasSubscribers()) {
									namedValue.value.removeParent(getChildSubscriber());
								}

								postRemoveChild(namedValue.value);
							}
						}
					}
					RemovedValue change = new RemovedValue(key);
					addToChanges(change);
				}
				returnSubString(subStr);
				return success;
			} finally {
				if(retLock != null) {
					((IDisposable)retLock).Dispose();
				}
			}
		}

		protected override bool removeLocalValue(String key) {
			return removeLocalValue(key, true);
		}

		/**
		Equivalent to addValue(String,Value,String) except that the new
		<c>Value</c> is inserted at a specific index.
		*/
		public void insertValueAt(Value value, String key, String localizedName, int index) {
			// Index rules are those of addLocalValue: a negative index or Count appends, and an
			// index above Count throws.
			addLocalValue(value, key, index, localizedName);
		}

		/**
		Equivalent to addValue(String,Value,String) except that the new
		<c>Value</c> is inserted at a specific index.
		*/
		public void insertValueAt(Value value, String key, int index) {
			addLocalValue(value, key, index, null);
		}

		/// <summary>
		/// Linear scan by key with String.Equals; returns the first position or -1, at a cost that
		/// grows with the number of children, unlike the hash lookups.
		/// </summary>
		int IndexOf(String key, bool autolock) {
			AcquiredLock retLock = OptLockReadNonRecursive(autolock);
			try {
				for(int i = 0; i < localValues.Count; i++) {
					NamedValue namedValue = (NamedValue)localValues[i];
					if(key.Equals(namedValue.key)) {
						return i;
					}
				}
				return -1;
			} finally {
				if(retLock != null) {
					((IDisposable)retLock).Dispose();
				}
			}
		}

		public int IndexOf(String key) {
			return IndexOf(key, true);
		}

		/// <summary>
		/// Moves an existing child to newIndex, a position counted after the child is taken out.
		/// For example, keys [a,b,c] with moveValueTo("a", 2) give [b,c,a]. Moving to the same
		/// index changes and records nothing. A real move is recorded as OtherChange, which makes
		/// DataSetChange.write send the full value. The moved value is returned in both cases, and
		/// an unknown key throws DataSetException.
		/// </summary>
		public Value moveValueTo(String key, int newIndex) {
			bool autolock = true;
			AcquiredLock retLock = OptLockWriteNonRecursive(autolock);
			try {
				using(MonitorLock ml = GaltaVan.DataSets.Lock.GroupLock.StaticSyncRoot.Lock()) {
					// autolock is false because the write lock is already held here.
					int oldIndex = IndexOf(key, false);
					if(oldIndex < 0) {
						throw new DataSetException("Could not find key: " + key);
					}
					NamedValue namedValue = (NamedValue)localValues[oldIndex];
					if(oldIndex != newIndex) {
						if(newIndex < 0 || newIndex >= localValues.Count) {
							throw new ArgumentException("index out of bounds");
						}
						flagModified();
						localValues.RemoveAt(oldIndex);
						localValues.Insert(newIndex, namedValue);
						addToChanges(new OtherChange());
					}
					return namedValue.value;
				}
			} finally {
				if(retLock != null) {
					((IDisposable)retLock).Dispose();
				}
			}
		}

		/// <summary>
		/// Hash lookup of the localized name. A missing key throws DataSetException, while a
		/// present key may still return a null name.
		/// </summary>
		protected override String getLocalLocalizedName(String key) {
			AcquiredLock retLock = null;
			if(ShouldAutoReadLock) {
				retLock = lockNonRecursive(1);
			}
			try {
				SubString subStr = getTemporarySubString(key);
				NamedValue v = (NamedValue)hashedValues[subStr];
				returnSubString(subStr);
				if(v == null) {
					throw new DataSetException("Value not found: " + key);
				}
				return v.localizedName;
			} finally {
				if(retLock != null) {
					retLock.Unlock();
				}
			}
		}

		/// <summary>
		/// Sets the name on the NamedValue that both collections hold, so the list sees it too. A
		/// missing key throws DataSetException. The recorded ValueChangedLocalizedName refers to
		/// the same NamedValue, so it reports whatever name is current when the change is written.
		/// </summary>
		void SetLocalizedName(String key, String localizedName, bool autolock) {
			AcquiredLock retLock = OptLockWriteNonRecursive(autolock);
			try {
				flagModified();
				using(MonitorLock ml = GaltaVan.DataSets.Lock.GroupLock.StaticSyncRoot.Lock()) {
					SubString subStr = getTemporarySubString(key);
					NamedValue namedValue = (NamedValue)hashedValues[subStr];
					returnSubString(subStr);
					if(namedValue == null) {
						throw new DataSetException("Value not found: " + key);
					}
					namedValue.localizedName = localizedName;
					ValueChangedLocalizedName change = new ValueChangedLocalizedName(namedValue);
					addToChanges(change);
				}
			} finally {
				if(retLock != null) {
					((IDisposable)retLock).Dispose();
				}
			}
		}

		protected override void setLocalLocalizedName(String key, String localizedName) {
			SetLocalizedName(key, localizedName, true);
		}

		/// <summary>
		/// Reverse lookup by linear scan, always under the read lock. Returns the first key whose
		/// localized name equals localizedName; if none matches, DataSetException is thrown after
		/// the lock is released.
		/// </summary>
		public String getKey(String localizedName) {
			AcquiredLock retLock = lockNonRecursive(1);
			try {
				for(int i = 0; i < localValues.Count; i++) {
					NamedValue namedValue = (NamedValue)localValues[i];
					// A value without a localized name never matches.
					if(namedValue.localizedName != null && namedValue.localizedName.Equals(localizedName)) {
						return namedValue.key;
					}
				}
			} finally {
				retLock.Unlock();
			}
			throw new DataSetException("Value not found by localizedName: " + localizedName);

		}

		/// <summary>
		/// Forward-only key enumerator over localValues. With autolock it holds a read lock from
		/// construction until hasMoreKeys first reports the end or Dispose runs; after that
		/// hasMoreKeys always returns false. nextKey returns null past the end rather than
		/// throwing.
		/// </summary>
		class MemSetKeyEnumerator : KeyEnumerator {
			DataSet owner;
			int index;
			AcquiredLock acquiredLock;
			bool disposed;

			internal MemSetKeyEnumerator(DataSet owner, bool autolock) {
				this.owner = owner;
				if(autolock) {
					acquiredLock = owner.lockNonRecursive(1);
				}
			}

			protected void finalize() {
				if(acquiredLock != null) {
					Console.WriteLine("KeyEnumerator was never disposed");
					unlockParent();
				}
			}

			void unlockParent() {
				if(acquiredLock != null) {
					acquiredLock.Unlock();
					acquiredLock = null;
				}
				disposed = true;
			}

			public override bool hasMoreKeys() {
				if(disposed) { return false; }
				if(index >= owner.localValues.Count) {
					unlockParent();
					return false;
				}
				return true;
			}

			public override String nextKey() {
				if(index >= owner.localValues.Count) {
					return null;
				}
				NamedValue namedValue = (NamedValue)owner.localValues[index];
				String key = namedValue.key;
				index++;
				return key;
			}

			public override void Dispose() {
				unlockParent();
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// The clone takes its own lock if this enumerator still holds one, and continues from
			/// the same index.
			/// </summary>
			public Object Clone() {
				bool autolock = !(acquiredLock == null);
				MemSetKeyEnumerator clone = new MemSetKeyEnumerator(owner,autolock);
				clone.index = index;
				return clone;
			}

		}

		internal override KeyEnumerator EnumerateKeys(bool autolock) {
			return new MemSetKeyEnumerator(this, autolock);
		}

		/// <summary>
		/// The public enumeration takes no lock; EnumerateKeys(true) is the locking form.
		/// </summary>
		public override KeyEnumerator enumerateKeys() {
			return new MemSetKeyEnumerator(this, false);
		}
		
		/// <summary>
		/// Takes a snapshot of the keys in list order under the read lock, so later changes do not
		/// affect the returned array.
		/// </summary>
		public override string[] getKeys() {
			AcquiredLock retLock = lockNonRecursive(1);
			try {
				string[] ret = new string[localValues.Count];
				for(int i = 0; i < ret.Length; i++) {
					NamedValue namedValue = (NamedValue)localValues[i];
					ret[i] = namedValue.key;
				}
				return ret;
			} finally {
				if(retLock != null) {
					((IDisposable)retLock).Dispose();
				}
			}
		}

		/// <summary>
		/// IEnumerator over the keys for KeyCollection. It takes the read lock in the constructor
		/// and releases it when MoveNext passes the end or on Dispose. Once released, MoveNext
		/// returns false until Reset takes the lock again and rewinds to -1.
		/// </summary>
		class KeyEnumeratorImpl : IEnumerator, IDisposable {
			DataSet owner;
			AcquiredLock acquiredLock;

			int index = -1;

			internal KeyEnumeratorImpl(DataSet owner) {
				this.owner = owner;
				acquiredLock = owner.Lock(1);
			}

			public object Current {
				get {
					if(index < 0 || index >= owner.localValues.Count) {
						throw new InvalidOperationException("Index out of bounds");
					}
					NamedValue namedValue = (NamedValue)owner.localValues[index];
					return namedValue.key;
				}
			}

			void ReleaseLock() {
				if(acquiredLock != null) {
					acquiredLock.Unlock();
					acquiredLock = null;
				}
			}

			public void Reset() {
				if(acquiredLock == null) {
					acquiredLock = owner.Lock(1);
				}
				index = -1;
			}

			public bool MoveNext() {
				if(acquiredLock == null) {
					return false;
				}
				index++;
				if(index >= owner.localValues.Count) {
					ReleaseLock();
					return false;
				}
				return true;
			}

			public void Dispose() {
				ReleaseLock();
			}
		}

		/// <summary>
		/// ICollection view of the keys. Count and enumeration read the live list, not a copy.
		/// </summary>
		class KeyCollection : ICollection {
			DataSet owner;

			internal KeyCollection(DataSet owner) {
				this.owner = owner;
			}

			public IEnumerator GetEnumerator() {
				return new KeyEnumeratorImpl(owner);
			}

			public int Count {
				get {
					return owner.Count;
				}
			}

			public bool IsSynchronized {
				get {
					return false;
				}
			}

			public Object SyncRoot {
				get {
					return this;
				}
			}

			/// <summary>
			/// Writes the keys into array starting at position index, under the read lock; array
			/// needs room for Count entries from there.
			/// </summary>
			public void CopyTo(Array array, int index) {
				using(AcquiredLock lck = owner.Lock(1)) {
					for(int i = 0; i < owner.localValues.Count; i++) {
						NamedValue namedValue = (NamedValue)owner.localValues[i];
						array.SetValue(namedValue.key, i + index);
					}
				}
			}

		}


		/// <summary>
		/// Each call returns a new view object; no keys are copied.
		/// </summary>
		public ICollection Keys {
			get {
				return new KeyCollection(this);
			}
		}


		public override int Count {
			get {
				using(lockNonRecursive(1)) {
					return localValues.Count;
				}
			}
		}

		/// <summary>
		/// Creates a child DataSet with the given heritage and adds it at path through addValue.
		/// </summary>
		public override DataSet addDataSet(String heritageString, String path, String localizedName) {
			DataSet child = new DataSet(heritageString);
			addValue(child, path, localizedName);
			return child;
		}

		/// <summary>
		/// Discards existing children by replacing both collections, then reads the block in two
		/// parts. It first reads one child per implicit key of a DataSetType, in declaration order,
		/// keyed by the implicit key's name with no localized name. It then reads named children
		/// until ReadNamedChildDelayed reports an invalid entry. Children are gathered first and
		/// appended only after the whole block is read, so a repeated key throws
		/// DuplicateNameException at that point.
		/// </summary>
		protected void parseString(DatasetInputStream input, ReadContext readContext) {
		
			input.expectBlockBegin(blockType);

			// Read all values as Value
			IEnumerator iter = null;
			DataType dtype = getType();
			if(dtype is DataSetType) {
				DataSetType dsType = (DataSetType)dtype;
				if(dsType != null) {
					iter = dsType.getImplicitKeys();
					// The enumerator is advanced once so that Current is valid in the loop; with
					// no implicit keys iter stays null and reading starts with the named children.
					if(!iter.MoveNext()) {
						iter = null;
					}
				}
			}

			if(localValues.Count != 0) {
				localValues = new ArrayList();
			}
			if(hashedValues.Count != 0) {
				hashedValues = new Hashtable();
			}
			ArrayList namedElements = new ArrayList();

			while(true) {
				INamedValue namedValue = null;
				if(iter != null) {
					ImplicitKey implicitKey = (ImplicitKey)iter.Current;
					// Advancing before reading sets iter to null as soon as the last implicit key
					// has been taken.
					if(!iter.MoveNext()) {
						iter = null;
					}
					String name = implicitKey.name;
					CreationContext childContext = ReadContext.getSubContext(readContext, name);
					Value v = readChild(implicitKey.type, input, childContext);
					// An implicit child that reads as null is skipped and not added.
					if(v != null) {
						namedValue = new NamedValue(name, null, v);
					}

				} else {
					DelayedNamedValue delayed = ReadNamedChildDelayed(input, keyFilter, readContext);
					if(!delayed.Valid) {
						break;
					}
					namedValue = delayed;
				}
				// ignoreDecoration passes over a ',' written after an entry.
				input.ignoreDecoration(",");
				if(namedValue != null) {
					namedElements.Add(namedValue);
				}
			}

			for(int i = 0; i < namedElements.Count; i++) {
				INamedValue namedValue = (INamedValue)namedElements[i];
				addLocalValue(namedValue.Value, namedValue.Key, -1, namedValue.LocalizedName);
			}


			input.expectBlockEnd(blockType);
		}

		protected override void readData(DatasetInputStream input, ReadContext readContext) {
			parseString(input, readContext);
		}

		/// <summary>
		/// Each write session starts with no recorded changes and the modified flag cleared.
		/// </summary>
		protected override void beginWriteLock() {
			base.beginWriteLock();
			changes = null;
			hasBeenModified = false;
		}

		/// <summary>
		/// Returns null when nothing was recorded. Otherwise it hands the list to a DataSetChange
		/// and detaches it, so the next session starts fresh.
		/// </summary>
		protected override ValueChange endWriteLock() {
			base.endWriteLock();
			if(changes == null) {
				return null;
			}
			if(changes.Count == 0) {
				changes = null;
				return null;
			}
			DataSetChange change = new DataSetChange(this, changes);
			changes = null;
			return change;
		}

		/// <summary>
		/// Applies a delta written by DataSetChange.write, taking no lock itself. A count of -1
		/// means the full value follows, which the base class reads. Otherwise each entry starts
		/// with a code byte: an add carries key, localized name and a value id resolved through the
		/// child context's ValueClient; a remove carries a key; a rename carries key and name. An
		/// add of a key already present and a remove of a key already absent are skipped.
		/// </summary>
		protected internal override void channelUploadDelta(ExtractBuffer input, ReadContext readContext) {
			int numChanges = input.readInt32();
			if(numChanges == -1) {
				base.channelUploadDelta(input, readContext);
				return;
			}
			for(int i = 0; i < numChanges; i++) {
				int changeCode = input.readByte();
				switch(changeCode) {
				case CHANGECODE_ADDED_VALUE:
					String childKey = input.readString();
					String childLocalizedName = input.readString();
					int childValueId = input.readInt32();
					CreationContext childContext = readContext.getSubContext(childKey);
					ValueClient childClient = childContext.valueClient;
					Value childValue = childClient.getValue(new ValueID(childValueId));
					NamedValue actualValue = new NamedValue(childKey, childLocalizedName, childValue);
					if(getLocalValue(actualValue.key, 0, actualValue.key.Length ,false) == null) {
						// uploaded is true here, unlike local additions.
						addLocalValue(actualValue.value, actualValue.key, -1, actualValue.localizedName, false, true);
					}
					break;
				case CHANGECODE_REMOVED_VALUE:
					String removedKey = input.readString();
					if(getLocalValue(removedKey, 0, removedKey.Length, false) != null) {
						removeLocalValue(removedKey, false);
					}
					break;
				case CHANGECODE_CHANGED_LOCALIZED_NAME:
					String changedKey = input.readString();
					String changedLocalizedName = input.readString();
					SetLocalizedName(changedKey, changedLocalizedName, false);
					break;
				default:
					break;
				}
			}
		}

		/// <summary>
		/// Appends the local children after the base class's children, in list order. For example,
		/// 2 base children and 3 local ones give an array of 5, with the local ones at indices 2 to
		/// 4.
		/// </summary>
		protected override NamedValue[] getChildren() {
			NamedValue[] ret = base.getChildren();
			int numLocalValues = localValues.Count;

			int retIndex = ret.Length;
			ret = MemUtilities.realloc(ret, retIndex + numLocalValues);

			for(int i = 0; i < numLocalValues; i++) {
				ret[retIndex++] = (NamedValue)localValues[i];
			}
			return ret;

		}

		/// <summary>
		/// Attaches or detaches the child subscriber on every current child, matching what
		/// addLocalValue and removeLocalValue do for later children.
		/// </summary>
		protected override void setHasSubscribers(bool hasSubscribers) {
			for(int i = 0; i < localValues.Count; i++) {
				NamedValue namedValue = (NamedValue)localValues[i];
				if(hasSubscribers) {
					namedValue.value.addParent(getChildSubscriber());
				} else {
					namedValue.value.removeParent(getChildSubscriber());
				}
			}
		}

		protected override Value cloneMe() {
			return new DataSet(this);
		}

		/// <summary>
		/// Depth-first walk that collects a LocalizedPath for each value the filter accepts. A
		/// match is not descended into. An unmatched DataSet is searched with path plus ".". An
		/// unmatched VectorValue has each element tested as path[i], and DataSet elements are
		/// searched whether they matched or not. The localized path builds up only while names
		/// exist: key "a" named "A" at the root gives ("a","A"). A child without a name gets a null
		/// localized path, and that null is passed on into a DataSet below it.
		/// </summary>
		private static void GetFilteredValues(DataSet dataSet, IDataSetFilter dataSetFilter, bool recurse, bool onlyLocalizedValues, String path, String localizedPath, DataSet root, ArrayList retVal) {
			foreach(String key in dataSet.getKeys()) {
				try {
					String localizedName = dataSet.getLocalizedName(key);
					if(onlyLocalizedValues && localizedName == null) {
						continue;
					}
					Value value = dataSet.getValue(key);
					String valuePath = path + key;
					String valueLocalizedPath = null;
					if(localizedPath != null && localizedName != null) {
						valueLocalizedPath = localizedPath + localizedName;
					}
					if(dataSetFilter.Filter(value, valuePath, root)) {
						retVal.Add(new LocalizedPath(valuePath, valueLocalizedPath));
					} else if(recurse) {
						if(value is DataSet) {
							GetFilteredValues((DataSet)value, dataSetFilter, recurse, onlyLocalizedValues, valuePath + ".", valueLocalizedPath != null ? valueLocalizedPath + "." : null, root, retVal);
						} else if(value is VectorValue) {
							VectorValue vector = (VectorValue)value;
							for(int i = 0; i < vector.Count; i++) {
								Value element = vector[i];
								String elementPath = valuePath + "[" + i + "]";
								String elementLocalizedPath = valueLocalizedPath + "[" + i + "]";
								if(dataSetFilter.Filter(element, elementPath, root)) {
									retVal.Add(new LocalizedPath(elementPath, elementLocalizedPath));
								}
								if(element is DataSet) {
									GetFilteredValues((DataSet)element, dataSetFilter, recurse, onlyLocalizedValues, elementPath + ".", elementLocalizedPath != null ? elementLocalizedPath + "." : null, root, retVal);
								}
							}
						}
					}
				} catch(DataSetException ex) {
					Unexpected.exception(ex);
				}
			}
		}

		/// <summary>
		/// Holds the read lock for the whole walk and starts with empty prefixes, so top-level
		/// paths are bare keys.
		/// </summary>
		public LocalizedPath[] GetValuePaths(IDataSetFilter filter, bool recurse, bool onlyIncludeLocalizedValues) {
			AcquiredLock retLock = Lock(1);
			try {
				ArrayList values = new ArrayList();
				GetFilteredValues(this, filter, recurse, onlyIncludeLocalizedValues, "", "", this, values);
				LocalizedPath[] ret = new LocalizedPath[values.Count];
				values.CopyTo(ret);
				return ret;
			} finally {
				if(retLock != null) {
					((IDisposable)retLock).Dispose();
				}
			}
		}

		#region Nested Classes
		/// <summary>
		/// Changes of one write session. write emits -1 and then the owner's full value when any
		/// OtherChange is present; otherwise it emits the count and one coded record per change, in
		/// the layout channelUploadDelta reads. transmitted calls postChildTransmit for each added
		/// child, pairing the preChildTransmit done in write.
		/// </summary>
		public class DataSetChange : ValueChange, RecursiveChange {
			DataSet owner;
			ArrayList changes;

			internal DataSetChange(DataSet owner, ArrayList changes) {
				this.owner = owner;
				this.changes = changes;
			}

			public bool NeedsConfirm {
				get {
					return true;
				}
			}

			public void write(BuildBuffer output) {
				bool hasOtherChanges = false;
				for(int i = 0; i < changes.Count; i++) {
					if(changes[i] is OtherChange) {
						hasOtherChanges = true;
						break;
					}
				}
				if(hasOtherChanges) {
					output.appendInt32(-1);
					owner.MyFullValueChange.write(output);
					return;
				}
				// With no OtherChange present, every entry is one of the three coded kinds, so the
				// count equals the number of records that follow.
				output.appendInt32(changes.Count);
				for(int i = 0; i < changes.Count; i++) {
					Object change = changes[i];
					if(change is AddedValue) {
						AddedValue addedValue = (AddedValue)change;
						output.appendByte(CHANGECODE_ADDED_VALUE);
						owner.preChildTransmit(addedValue.Value);
						output.appendString(addedValue.Key);
						output.appendString(addedValue.LocalizedName);
						ClientChannel childChannel = addedValue.Value.getClientChannel();
						// The receiver finds the child by this client channel id through
						// ValueClient.getValue.
						output.appendInt32(childChannel.Id);
					}
					if(change is RemovedValue) {
						RemovedValue removedValue = (RemovedValue)change;
						output.appendByte(CHANGECODE_REMOVED_VALUE);
						output.appendString(removedValue.Key);
					}
					if(change is ValueChangedLocalizedName) {
						ValueChangedLocalizedName valueChangedLocalizedName = (ValueChangedLocalizedName)change;
						output.appendByte(CHANGECODE_CHANGED_LOCALIZED_NAME);
						output.appendString(valueChangedLocalizedName.Key);
						output.appendString(valueChangedLocalizedName.LocalizedName);
					}
				}
			}

			public void transmitted() {
				for(int i = 0; i < changes.Count; i++) {
					Object change = changes[i];
					if(change is AddedValue) {
						AddedValue addedValue = (AddedValue)change;
						owner.postChildTransmit(addedValue.Value, addedValue.Key);
					}
				}
			}

			public int NumChanges {
				get {
					return changes.Count;
				}
			}

			public ChangeData GetChange(int index) {
				return (ChangeData)changes[index];
			}

		}

		/// <summary>One entry of a DataSetChange.</summary>
		public interface ChangeData {
		}

		/// <summary>
		/// Change entry that refers to the live NamedValue, so Key, LocalizedName and Value report
		/// its current state; getNamedValue returns a new NamedValue built from it.
		/// </summary>
		public class ChildSetChange : ChangeData {
			protected NamedValue namedValue;

			internal ChildSetChange(NamedValue namedValue) {
				this.namedValue = namedValue;
			}

			public String Key {
				get {
					return namedValue.key;
				}
			}

			public String LocalizedName {
				get {
					return namedValue.localizedName;
				}
			}

			public Value Value {
				get {
					return namedValue.value;
				}
			}

			public NamedValue getNamedValue() {
				return new NamedValue(namedValue);
			}
		}

		public class AddedValue : ChildSetChange {
			/// <summary>
			/// The index passed to addLocalValue, -1 for an append.
			/// </summary>
			int index;
			string streamedValue;

			internal AddedValue(NamedValue namedValue, int index) : base(namedValue) {
				this.index = index;
			}


			/// <summary>
			/// Writes the added value once, with its key and localized name, and caches the text
			/// for later calls.
			/// </summary>
			protected internal string getStreamedValue() {
				if(streamedValue == null) {
					StringDatasetOutputStream baos = new StringDatasetOutputStream();
					namedValue.value.InternalInitializedAndWrite(baos, PlainWriteContext.WriteContext, namedValue.key, namedValue.localizedName);
					streamedValue = baos.ToString();
				}
				return streamedValue;
			}

			public int Index {
				get {
					return index;
				}
			}
		}

		public class RemovedValue : ChangeData {
			String key;

			internal RemovedValue(String key) {
				this.key = key;
			}

			public String Key {
				get {
					return key;
				}
			}
		}

		public class ValueChangedLocalizedName : ChildSetChange {
			internal ValueChangedLocalizedName(NamedValue namedValue) : base(namedValue) {
			}
		}

		/// <summary>
		/// Marks a change with no delta form, such as a reorder; its presence makes
		/// DataSetChange.write send the full value.
		/// </summary>
		public class OtherChange : ChangeData {
		}
		#endregion
	}
}
