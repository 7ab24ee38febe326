using System;
using System.Collections;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.DataSets.Lock;
namespace GaltaVan.DataSets
{
	/// <summary>Maintains a lock hashtable in a LockGroupSet. This is a thread-unsafe set, locking is
	/// done on the lock grouping level.
	/// The LockConext maintains the set of owned locks. When the lock context is released, all owned
	/// locks registered in the lock context are also released. This is provided as a means to
	/// automatically unlock the lock objects, when the own locks are the lock context source that is
	/// to be released.
	/// </summary>
	public class LockContext
	{
		/// <summary>
		/// The lock type of a placeholder that a client holds while another client writes through the server.
		/// </summary>
		public const int Server = LockType.WRITE;

		/// <summary>
		/// Private class to handle owned locks
		/// </summary>
		private class LockInitedValue
		{
			internal Value value;
			internal Lockable.LockInit lockInit;
			
			internal ObjectHandle hAddedValue;
		}
		
		/// <summary>
		/// Creator class for LockInitedValue instances
		/// </summary>
		private class LockInitedValueCreator:IObjectCreator
		{
			public object newInstance()
			{
				return new LockInitedValue();
			}
		}

		/// <summary>
		/// The hashtable maps a value to its LockInitedValue for fast lookup, while addedValues
		/// keeps insertion order for enumeration and flushing.
		/// </summary>
		private GarbageConservativeHashtable hashtable = new GarbageConservativeHashtable(32, true, hashtableContext);
		private MultiSet addedValues = new MultiSet(multiSetContext);
		private ArrayList deltaVector = new ArrayList();

		private static readonly MultiSetContext multiSetContext = new MultiSetContext(true);

		private static readonly ObjectPool lockInitedValuePool = new ObjectPool(new LockInitedValueCreator());

		private static readonly GarbageConservativeHashtable.Context hashtableContext = new GarbageConservativeHashtable.Context(200);

		private int lockType;
		private GroupLock groupLock;
		
		private bool isPlaceholder;

		private NoArgsHandler placeHeldCallback;

		private ILockRoot root;
		
		private bool isDeltaing;
		private Thread threadDeltaing;
		private ObjectHandle enumIter;
		
		/// <summary>
		/// Must be called before use; flush clears groupLock and root but not the lock type or the
		/// placeholder fields.
		/// </summary>
		internal void  setGroupLock(int lockType, GroupLock groupLock, ILockRoot root, bool isPlaceholder, NoArgsHandler placeHeldCallback)
		{
			this.lockType = lockType;
			this.groupLock = groupLock;
			this.root = root;
			this.isPlaceholder = isPlaceholder;
			this.placeHeldCallback = placeHeldCallback;
		}
		
		public bool isValueInSet(Value value)
		{
			 return (hashtable.get(value) != null);
		}
		
		/// <summary>
		/// Linear scan by reference identity; isValueInSet gives the same answer through the
		/// hashtable.
		/// </summary>
		private bool SlowIsInSet(Value value)
		{
			if (enumIter != null)
				throw new System.InvalidOperationException("LockContext was changed while values were enumerated");
			
			ObjectHandle hAddedItem = addedValues.getFirst();
			while (hAddedItem != null)
			{
				Value storedValue = (Value) addedValues.getObject(hAddedItem);
				if (storedValue == value)
					return true;
				
				hAddedItem = addedValues.getNext(hAddedItem);
			}
			
			return false;
		}
		
		private int CountNumValues()
		{
			int count = 0;
			
			ObjectHandle hAddedItem = addedValues.getFirst();
			while (hAddedItem != null)
			{
				++count;
				hAddedItem = addedValues.getNext(hAddedItem);
			}
			
			return count;
		}
		
		/// <summary>
		/// Storing the same value twice leaves two entries in addedValues but only one in the
		/// hashtable, so the first entry can no longer be removed through removeFromSet.
		/// </summary>
		public void storeInSet(Value value, Lockable.LockInit lockInit)
		{
			if (enumIter != null)
				throw new System.InvalidOperationException("LockContext was changed while values were enumerated");
			
			LockInitedValue lockItem = (LockInitedValue) lockInitedValuePool.getObjectSynchronized();
			
			lockItem.value = value;
			lockItem.lockInit = lockInit;
			
			lockItem.hAddedValue = addedValues.addObject(value);
			
			hashtable.put(value, lockItem);
			
			// Additions and removals both go into deltaVector, so a delta lists values that were
			// touched, without telling which change happened.
			deltaVector.Add(value);
		}
		
		public void  removeFromSet(Value value)
		{
			if (enumIter != null)
				throw new System.InvalidOperationException("LockContext was changed while values were enumerated");
			
			// The value must be in the set; otherwise lockItem is null and this throws
			// NullReferenceException.
			LockInitedValue lockItem = (LockInitedValue) hashtable.get(value);
			
			addedValues.removeObject(lockItem.hAddedValue);
			hashtable.remove(value);
			
			// Clear the object for safety
			lockItem.value = null;
			lockItem.lockInit = null;
			lockItem.hAddedValue = null;
			
			lockInitedValuePool.returnObjectSynchronized(lockItem);
			
			deltaVector.Add(value);
		}
		
		public GroupLock getGroupLock()
		{
			return groupLock;
		}
		
		public int getLockType()
		{
			return lockType;
		}

		#region Properties

		public bool IsPlaceholder
		{
			get
			{
				return isPlaceholder;
			}
		}

		internal NoArgsHandler PlaceHeldCallback
		{
			get
			{
				return placeHeldCallback;
			}
		}

		internal ILockRoot Root
		{
			get
			{
				return root;
			}
		}

		#endregion

		/// <summary>
		/// Only one enumeration may run at a time; changes to the set are refused until enumIter
		/// becomes null, which happens once nextValue passes the last value or flush is called.
		/// </summary>
		public void  beginEnumeration()
		{
			if (enumIter != null)
				throw new System.InvalidOperationException("IEnumeration was interrupted by other enumeration");
			
			enumIter = addedValues.getFirst();
		}
		
		public bool hasMoreValues()
		{
			return (enumIter != null);
		}
		
		public Value nextValue()
		{
			if (enumIter == null)
				return null;
			
			Value value = (Value) enumIter.getObject();
			enumIter = addedValues.getNext(enumIter);
			
			return value;
		}
		
		/// <summary>
		/// The delta restarts from empty, so changes made before beginDelta are dropped.
		/// </summary>
		public void beginDelta()
		{
			threadDeltaing = System.Threading.Thread.CurrentThread;
			isDeltaing = true;
			
			deltaVector.Clear();
		}
		
		/// <summary>
		/// The enumerator reads the live list, so it becomes invalid when the set changes or a new
		/// delta begins.
		/// </summary>
		public System.Collections.IEnumerator endDelta()
		{
			isDeltaing = false;
			threadDeltaing = null;
			return deltaVector.GetEnumerator();
		}
		

		#region Locked values methods
		
		public Lockable.LockInit getLockInit(Value value)
		{
			LockInitedValue lockItem = (LockInitedValue) hashtable.get(value);
			
			if (lockItem == null)
				return null;
			
			return lockItem.lockInit;
		}
		
		/// <summary>
		/// Leaves the context empty and ends any open enumeration, so it can be reused after
		/// setGroupLock.
		/// </summary>
		public void flush()
		{
			// Destroy the various info holders
			groupLock = null;
			root = null;
			
			enumIter = null;
			
			// Release all the added values
			ObjectHandle hHandle = addedValues.getFirst();
			while (hHandle != null)
			{
				// The next handle is read before the current entry is removed.
				ObjectHandle hNextHandle = addedValues.getNext(hHandle);
				
				Value value = (Value) hHandle.getObject();
				
				// Destroy the data structure in LockContext
				LockInitedValue lockItem = (LockInitedValue) hashtable.get(value);
				
				addedValues.removeObject(hHandle);
				if (lockItem != null)
				{
					hashtable.remove(value);
					
					// Clear the object for safety
					lockItem.value = null;
					lockItem.lockInit = null;
					lockItem.hAddedValue = null;
					
					lockInitedValuePool.returnObjectSynchronized(lockItem);
				}
				
				
				hHandle = hNextHandle;
			}
			
			if (addedValues.getFirst() != null)
				throw new System.InvalidOperationException("Failed flushing addedValues");
			
			hashtable.flush();
			
			// Clear the delta table
			deltaVector.Clear();
		}
		
#endregion
	}
}
