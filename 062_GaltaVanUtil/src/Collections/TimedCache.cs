using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A Cache whose entries also expire: an entry older than the lifetime given at construction
	/// reads as null (and is dropped), so the value is fetched afresh.
	/// </summary>
	public class TimedCache
	{
		private sealed class Entry
		{
			internal readonly object Value;
			internal readonly DateTime Stored;

			internal Entry(object value, DateTime stored)
			{
				Value = value;
				Stored = stored;
			}
		}

		private readonly Cache<object, Entry> cache;
		private readonly TimeSpan lifetime;

		public TimedCache(int capacity, TimeSpan lifetime)
		{
			cache = new Cache<object, Entry>(capacity);
			this.lifetime = lifetime;
		}

		public object this[object key]
		{
			get
			{
				Entry entry = cache[key];
				if (entry == null)
					return null;
				if (DateTime.UtcNow - entry.Stored >= lifetime)
				{
					cache.Remove(key);
					return null;
				}
				return entry.Value;
			}
			set { cache[key] = new Entry(value, DateTime.UtcNow); }
		}

		public void Remove(object key)
		{
			cache.Remove(key);
		}
	}
}
