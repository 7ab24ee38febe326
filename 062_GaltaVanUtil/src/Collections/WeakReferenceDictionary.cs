using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GaltaVan.Util
{
	/// <summary>
	/// A dictionary whose keys are held weakly and told apart by reference: an entry does not keep
	/// its key alive, and once the key has been collected the entry is no longer found and is
	/// dropped the next time the table is swept (which Add does as the table grows).
	/// </summary>
	public class WeakReferenceDictionary<TKey, TValue> where TKey : class
	{
		private sealed class WeakKey
		{
			internal readonly WeakReference Reference;
			internal readonly int HashCode;

			internal WeakKey(TKey key)
			{
				Reference = new WeakReference(key);
				HashCode = RuntimeHelpers.GetHashCode(key);
			}
		}

		/// <summary>Looks a live key up without allocating a weak reference for it.</summary>
		private sealed class KeyComparer : IEqualityComparer<object>
		{
			public new bool Equals(object x, object y)
			{
				if (ReferenceEquals(x, y))
					return true;
				object tx = x is WeakKey ? ((WeakKey)x).Reference.Target : x;
				object ty = y is WeakKey ? ((WeakKey)y).Reference.Target : y;
				return tx != null && ReferenceEquals(tx, ty);
			}

			public int GetHashCode(object obj)
			{
				WeakKey weakKey = obj as WeakKey;
				return weakKey != null ? weakKey.HashCode : RuntimeHelpers.GetHashCode(obj);
			}
		}

		private readonly Dictionary<object, TValue> table = new Dictionary<object, TValue>(new KeyComparer());
		private int sweepAt = 16;

		/// <summary>The number of entries, counting those whose keys are collected but not yet swept.</summary>
		public int Count
		{
			get { return table.Count; }
		}

		public bool TryGet(TKey key, out TValue value)
		{
			return table.TryGetValue(key, out value);
		}

		public void Add(TKey key, TValue value)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			if (table.Count >= sweepAt)
			{
				Sweep();
				sweepAt = Math.Max(16, table.Count * 2);
			}
			table.Add(new WeakKey(key), value);
		}

		/// <summary>Drops the entries whose keys have been collected.</summary>
		private void Sweep()
		{
			List<object> dead = new List<object>();
			foreach (object key in table.Keys)
			{
				if (!((WeakKey)key).Reference.IsAlive)
					dead.Add(key);
			}
			foreach (object key in dead)
				table.Remove(key);
		}
	}
}
