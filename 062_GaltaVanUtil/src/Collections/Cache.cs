using System;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// A map of bounded size for values that are costly to compute: once it holds its capacity,
	/// storing a new key drops the entry that was used least recently. Reading a key that is not
	/// there gives the default value (null for reference types).
	/// </summary>
	public class Cache<TKey, TValue>
	{
		private readonly int capacity;
		private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> table;
		// Most recently used first.
		private readonly LinkedList<KeyValuePair<TKey, TValue>> order = new LinkedList<KeyValuePair<TKey, TValue>>();

		public Cache(int capacity)
		{
			if (capacity < 1)
				throw new ArgumentOutOfRangeException("capacity");
			this.capacity = capacity;
			table = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(capacity);
		}

		public bool ContainsKey(TKey key)
		{
			return table.ContainsKey(key);
		}

		public TValue this[TKey key]
		{
			get
			{
				LinkedListNode<KeyValuePair<TKey, TValue>> node;
				if (!table.TryGetValue(key, out node))
					return default(TValue);
				order.Remove(node);
				order.AddFirst(node);
				return node.Value.Value;
			}
			set
			{
				LinkedListNode<KeyValuePair<TKey, TValue>> node;
				if (table.TryGetValue(key, out node))
					order.Remove(node);
				else if (table.Count >= capacity)
				{
					table.Remove(order.Last.Value.Key);
					order.RemoveLast();
				}
				node = new LinkedListNode<KeyValuePair<TKey, TValue>>(new KeyValuePair<TKey, TValue>(key, value));
				order.AddFirst(node);
				table[key] = node;
			}
		}

		public void Remove(TKey key)
		{
			LinkedListNode<KeyValuePair<TKey, TValue>> node;
			if (table.TryGetValue(key, out node))
			{
				order.Remove(node);
				table.Remove(key);
			}
		}

		public void Clear()
		{
			table.Clear();
			order.Clear();
		}
	}

	/// <summary>The untyped Cache: object keys and values; a missing key reads as null.</summary>
	public class Cache : Cache<object, object>
	{
		public Cache(int capacity) : base(capacity)
		{
		}
	}
}
