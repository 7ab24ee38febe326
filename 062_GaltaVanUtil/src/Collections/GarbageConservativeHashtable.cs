using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A chained hashtable (keys compared with Equals) that makes no garbage in steady use: the
	/// entry objects come from, and go back to, a pool in a Context that many tables may share.
	/// get gives null for a key that is not there; put replaces; flush empties the table and
	/// returns its entries to the pool. With needsSynchronization the shared pool is locked,
	/// for tables used from several threads; the table itself is never locked.
	/// </summary>
	public class GarbageConservativeHashtable
	{
		/// <summary>Entry pool shared by the tables built with it; keeps at most its size.</summary>
		public class Context
		{
			private readonly Entry[] pool;
			private int count;

			public Context(int poolSize)
			{
				pool = new Entry[poolSize];
			}

			internal Entry Take(bool synchronized)
			{
				if (synchronized)
				{
					lock (this)
						return Take();
				}
				return Take();
			}

			private Entry Take()
			{
				if (count == 0)
					return new Entry();
				Entry entry = pool[--count];
				pool[count] = null;
				return entry;
			}

			internal void Return(Entry entry, bool synchronized)
			{
				entry.Key = null;
				entry.Value = null;
				entry.Next = null;
				if (synchronized)
				{
					lock (this)
						Return(entry);
				}
				else
					Return(entry);
			}

			private void Return(Entry entry)
			{
				if (count < pool.Length)
					pool[count++] = entry;
			}
		}

		internal sealed class Entry
		{
			internal object Key;
			internal object Value;
			internal int Hash;
			internal Entry Next;
		}

		private Entry[] buckets;
		private int count;
		private readonly bool needsSynchronization;
		private readonly Context context;

		public GarbageConservativeHashtable(int capacity, bool needsSynchronization, Context context)
		{
			buckets = new Entry[Math.Max(capacity, 4)];
			this.needsSynchronization = needsSynchronization;
			this.context = context;
		}

		public object get(object key)
		{
			int hash = key.GetHashCode() & 0x7fffffff;
			for (Entry entry = buckets[hash % buckets.Length]; entry != null; entry = entry.Next)
			{
				if (entry.Hash == hash && entry.Key.Equals(key))
					return entry.Value;
			}
			return null;
		}

		public void put(object key, object value)
		{
			int hash = key.GetHashCode() & 0x7fffffff;
			int index = hash % buckets.Length;
			for (Entry entry = buckets[index]; entry != null; entry = entry.Next)
			{
				if (entry.Hash == hash && entry.Key.Equals(key))
				{
					entry.Value = value;
					return;
				}
			}
			if (count >= buckets.Length)
			{
				Grow();
				index = hash % buckets.Length;
			}
			Entry added = context.Take(needsSynchronization);
			added.Key = key;
			added.Value = value;
			added.Hash = hash;
			added.Next = buckets[index];
			buckets[index] = added;
			count++;
		}

		public void remove(object key)
		{
			int hash = key.GetHashCode() & 0x7fffffff;
			int index = hash % buckets.Length;
			Entry previous = null;
			for (Entry entry = buckets[index]; entry != null; previous = entry, entry = entry.Next)
			{
				if (entry.Hash == hash && entry.Key.Equals(key))
				{
					if (previous == null)
						buckets[index] = entry.Next;
					else
						previous.Next = entry.Next;
					count--;
					context.Return(entry, needsSynchronization);
					return;
				}
			}
		}

		/// <summary>Empties the table, giving its entries back to the pool.</summary>
		public void flush()
		{
			for (int i = 0; i < buckets.Length; i++)
			{
				Entry entry = buckets[i];
				buckets[i] = null;
				while (entry != null)
				{
					Entry next = entry.Next;
					context.Return(entry, needsSynchronization);
					entry = next;
				}
			}
			count = 0;
		}

		private void Grow()
		{
			Entry[] old = buckets;
			buckets = new Entry[old.Length * 2];
			foreach (Entry head in old)
			{
				Entry entry = head;
				while (entry != null)
				{
					Entry next = entry.Next;
					int index = entry.Hash % buckets.Length;
					entry.Next = buckets[index];
					buckets[index] = entry;
					entry = next;
				}
			}
		}
	}
}
