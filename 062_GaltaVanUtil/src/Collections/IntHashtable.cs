using System;
using System.Collections;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// A hashtable keyed by int, with the semantics of System.Collections.Hashtable: reading a key
	/// that is not there gives null, Add refuses a key that is there, and Keys and Values are live
	/// views that fail when the table changes while they are walked.
	/// </summary>
	[Serializable]
	public class IntHashtable : IEnumerable
	{
		private readonly Dictionary<int, object> table = new Dictionary<int, object>();

		public int Count
		{
			get { return table.Count; }
		}

		/// <summary>The value stored under key, or null when there is none.</summary>
		public object this[int key]
		{
			get
			{
				object value;
				return table.TryGetValue(key, out value) ? value : null;
			}
			set { table[key] = value; }
		}

		public void Add(int key, object value)
		{
			table.Add(key, value);
		}

		public void Remove(int key)
		{
			table.Remove(key);
		}

		public bool Contains(int key)
		{
			return table.ContainsKey(key);
		}

		public bool ContainsKey(int key)
		{
			return table.ContainsKey(key);
		}

		public void Clear()
		{
			table.Clear();
		}

		public ICollection Keys
		{
			get { return table.Keys; }
		}

		public ICollection Values
		{
			get { return table.Values; }
		}

		/// <summary>A copy of the keys, so the table may change while they are walked.</summary>
		public int[] GetKeys()
		{
			int[] keys = new int[table.Count];
			table.Keys.CopyTo(keys, 0);
			return keys;
		}

		/// <summary>Walks the entries as DictionaryEntry values, as a Hashtable does.</summary>
		public IEnumerator GetEnumerator()
		{
			foreach (KeyValuePair<int, object> pair in table)
				yield return new DictionaryEntry(pair.Key, pair.Value);
		}
	}
}
