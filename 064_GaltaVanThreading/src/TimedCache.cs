using System;
using System.Collections;

namespace GaltaVan.Threading
{
	/// <summary>
	/// A thread-safe cache of at most capacity entries, each kept for lifetime after it was set.
	/// Reading a missing or expired key gives null. When full, setting a new key first drops the
	/// expired entries, then the oldest one.
	/// </summary>
	public class TimedCache
	{
		private sealed class Entry
		{
			internal object value;
			internal DateTime expires;
			internal DateTime set;
		}

		private readonly int capacity;
		private readonly TimeSpan lifetime;
		private readonly Hashtable entries = new Hashtable();

		public TimedCache(int capacity, TimeSpan lifetime)
		{
			this.capacity = capacity;
			this.lifetime = lifetime;
		}

		public object this[object key]
		{
			get
			{
				lock (entries)
				{
					Entry entry = (Entry) entries[key];
					if (entry == null)
						return null;
					if (entry.expires <= DateTime.UtcNow)
					{
						entries.Remove(key);
						return null;
					}
					return entry.value;
				}
			}
			set
			{
				lock (entries)
				{
					DateTime now = DateTime.UtcNow;
					if (!entries.ContainsKey(key) && entries.Count >= capacity)
						MakeRoom(now);
					Entry entry = new Entry();
					entry.value = value;
					entry.set = now;
					entry.expires = now + lifetime;
					entries[key] = entry;
				}
			}
		}

		public void Remove(object key)
		{
			lock (entries)
				entries.Remove(key);
		}

		private void MakeRoom(DateTime now)
		{
			ArrayList expired = new ArrayList();
			object oldestKey = null;
			DateTime oldest = DateTime.MaxValue;
			foreach (DictionaryEntry de in entries)
			{
				Entry entry = (Entry) de.Value;
				if (entry.expires <= now)
					expired.Add(de.Key);
				else if (entry.set < oldest)
				{
					oldest = entry.set;
					oldestKey = de.Key;
				}
			}
			foreach (object key in expired)
				entries.Remove(key);
			if (entries.Count >= capacity && oldestKey != null)
				entries.Remove(oldestKey);
		}
	}
}
