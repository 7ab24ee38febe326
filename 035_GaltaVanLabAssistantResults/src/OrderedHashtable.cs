/*
 * Keeps key/value pairs in a Hashtable for lookup and in a linked list of keys for order, so keys
 * and values are enumerated in insertion order. Each hashtable slot holds a ValueEntry that
 * records the value together with its node in the key list, which lets Remove unlink the node
 * without searching the list. Add and Remove hold a lock on syncRoot while they change both
 * structures. The Keys and Values views are built fresh on each access and walk the live key list.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// This is a hack to get a hashtable with strickly non-random ordering. It has the same interface as
	/// the normal Hashtable, but uses a separate list to save the order of the keys.
	/// </summary>
	/// <remarks>
	/// We need this eg. to store the hierarchy in the strings assigned to the columns of the system parameter
	/// sub data sets.
	/// </remarks>
	public class OrderedHashtable 
	{
		/// <summary>
		/// When true, assigning through the indexer moves the key to the end of the order. When
		/// false, an existing key keeps its place and only its value changes.
		/// </summary>
		private bool resetOnSet = false;

		private System.Collections.Hashtable hashtable = new System.Collections.Hashtable();
		private class KeyCollection : System.Collections.ICollection
		{
			private OrderedHashtable owner;

			internal KeyCollection(OrderedHashtable owner)
			{
				this.owner = owner;
			}

			#region ICollection Members

			public int Count
			{
				get	{return owner.hashtable.Count; }
			}

			public bool IsSynchronized
			{
				get	{return false; }
			}

			public object SyncRoot
			{
				get	{	return owner.syncRoot; }
			}

			/// <summary>
			/// Keys are written in list order, starting at index; the array needs room for Count
			/// elements from there.
			/// </summary>
			public void CopyTo(Array array, int index)
			{
				int i = index;
				KeyEnumerator enumerator = (KeyEnumerator)GetEnumerator();

				while (enumerator.MoveNext())
				{
					object current = enumerator.Current;
					array.SetValue(current, i++);
				}
			}

			public System.Collections.IEnumerator GetEnumerator()
			{
				return new KeyEnumerator(this.owner);
			}

			#endregion
		}

		private class KeyEnumerator : System.Collections.IEnumerator
		{
			private OrderedHashtable owner;
			private LinkedListEntry currLink = null;
			private bool first = true;

			internal KeyEnumerator(OrderedHashtable owner)
			{
				this.owner = owner;
			}

			#region IEnumerator Members

			public void Reset()
			{
				currLink = null;
				first = true;
			}

			public bool MoveNext()
			{
				// The first call starts at the list head, or reports no elements when the table is
				// empty.
				if (first)
				{
					if (owner.hashtable.Count == 0)
						return false;

					currLink = owner.keysList.Head;
					first = false;
				}
				else
				{
					// Enumeration ends once the current node is the list's last; the current link
					// is then cleared.
					if (owner.keysList.IsLinkLast(currLink))
					{
						currLink = null;
						return false;
					}
					else
					{
						currLink = currLink.Next;
						if (currLink == null)
							return false;
					}
				}
				return true;
			}

			public object Current
			{
				get	{ return currLink.Value; }
			}

			#endregion
		}

		private class ValueCollection : System.Collections.ICollection
		{
			private OrderedHashtable owner;
			private KeyCollection keyCollection;

			internal ValueCollection(OrderedHashtable owner, KeyCollection keyCollection)
			{
				this.owner = owner;
				this.keyCollection = keyCollection;
			}

			#region ICollection Members

			public int Count
			{
				get	{ return keyCollection.Count; }
			}

			public bool IsSynchronized
			{
				get	{ return false; }
			}

			public object SyncRoot
			{
				get	{ return owner.syncRoot; }
			}

			public void CopyTo(Array array, int index)
			{
				int i = index;
				ValueEnumerator enumerator = (ValueEnumerator)GetEnumerator();

				while (enumerator.MoveNext())
				{
					object current = enumerator.Current;
					array.SetValue(current, i++);
				}
			}

			public System.Collections.IEnumerator GetEnumerator()
			{
				KeyEnumerator ke = (KeyEnumerator)keyCollection.GetEnumerator();
				return new ValueEnumerator(this.owner, ke);
			}

			#endregion
		}

		private class ValueEnumerator : System.Collections.IEnumerator
		{
			private OrderedHashtable owner;
			private KeyEnumerator	 keyEnum;

			internal ValueEnumerator(OrderedHashtable owner, KeyEnumerator keyEnum)
			{
				this.owner = owner;
				this.keyEnum = keyEnum;
			}

			#region IEnumerator Members

			public void Reset()
			{
				keyEnum.Reset();
			}

			public object Current
			{
				get	
				{ 
					// Each value is looked up by the current key through the owner's indexer, so a
					// key with no entry yields null.
					object key = keyEnum.Current;

					if (key == null)
						return null;

					return owner[key];
				}
			}

			public bool MoveNext()
			{
				return keyEnum.MoveNext();
			}

			#endregion
		}

		private class ValueEntry
		{			
			internal object key;
			internal object value;
			/// <summary>
			/// The node of this key in keysList, kept so Remove can unlink it directly.
			/// </summary>
			internal LinkedListEntry linkedListEntry;

			internal ValueEntry(object key, object value, LinkedListEntry linkedListEntry)
			{
				this.key = key;
				this.value = value;
				this.linkedListEntry = linkedListEntry;
			}
		}

		private LinkedList keysList = new LinkedList();

		private object syncRoot = new Object();

		public OrderedHashtable()
		{
		}

		#region IDictionary-like Members

		public object SyncRoot
		{
			get { return syncRoot; }
		}

		public bool ResetOnSet
		{
			get	{ return resetOnSet; }
			set	{ resetOnSet = value; }
		}

		public void Add(object key, object value)
		{
			lock(syncRoot)
			{
				// A key that already has a stored entry is rejected, so each key appears once in
				// both the table and the list.
				if (hashtable[key] != null)
					throw new ArgumentException("Key has already been added");
			
				LinkedListEntry linkedListEntry = keysList.AddLast(key);							
				ValueEntry valueEntry = new ValueEntry(key, value, linkedListEntry);
				hashtable.Add(key, valueEntry);
			}
		}		

		public void Remove(object key)
		{
			lock(syncRoot)
			{
				ValueEntry valueEntry = (ValueEntry) hashtable[key];
				if (valueEntry == null)
					return;

				LinkedListEntry linkedListEntry = valueEntry.linkedListEntry;
				keysList.Remove(linkedListEntry);
				hashtable.Remove(key);
			}
		}		

		public object this[object key]
		{
			get 
			{
				// A missing key yields null instead of an exception.
				ValueEntry valueEntry = (ValueEntry) hashtable[key];
				if (valueEntry == null)
					return null;

				return valueEntry.value; 
			}

			set
			{
				if (resetOnSet)
				{
					// Removing and then adding puts the key at the end: with keys a, b, c, setting
					// a gives the order b, c, a.
					Remove(key);
					Add(key, value);
				}
				else
				{
					ValueEntry valueEntry = (ValueEntry) hashtable[key];            
					if (valueEntry == null)
						Add(key, value);
					else
						valueEntry.value = value;
				}
			}
		}

		public int Count
		{
			get { return hashtable.Count; }
		}

		public System.Collections.ICollection Keys
		{
			// Each call returns a new view that reads the live list and stores no snapshot.
			get	{ return new KeyCollection(this); }
		}

		public System.Collections.ICollection Values
		{
			get
			{
				return new ValueCollection(this, (KeyCollection) Keys);
			}
		}
		#endregion
	}
}
