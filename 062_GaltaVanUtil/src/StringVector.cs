using System;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>A growable list of strings; the changing members are virtual so that an owner can watch them.</summary>
	[Serializable]
	public class StringVector : IEnumerable<string>, IPrimitiveVector
	{
		private readonly List<string> m_items;

		public StringVector()
		{
			m_items = new List<string>();
		}

		public StringVector(StringVector source)
		{
			m_items = new List<string>(source.m_items);
		}

		public int Count
		{
			get { return m_items.Count; }
		}

		/// <summary>Number of strings that fit before the storage grows.</summary>
		public int Capacity
		{
			get { return m_items.Capacity; }
			set { m_items.Capacity = value; }
		}

		public virtual string this[int index]
		{
			get { return m_items[index]; }
			set { m_items[index] = value; }
		}

		/// <summary>Appends the value and returns its index.</summary>
		public virtual int Add(string value)
		{
			m_items.Add(value);
			return m_items.Count - 1;
		}

		public virtual void Insert(int index, string value)
		{
			m_items.Insert(index, value);
		}

		/// <summary>Removes the first occurrence of the value, if any.</summary>
		public virtual void Remove(string value)
		{
			int index = m_items.IndexOf(value);
			if (index >= 0)
				removeElements(index, 1);
		}

		/// <summary>Removes <paramref name="nRemovedElements"/> elements from <paramref name="index"/> on.</summary>
		public virtual void removeElements(int index, int nRemovedElements)
		{
			m_items.RemoveRange(index, nRemovedElements);
		}

		public void RemoveAt(int index)
		{
			removeElements(index, 1);
		}

		public void Clear()
		{
			if (m_items.Count > 0)
				removeElements(0, m_items.Count);
		}

		/// <summary>Makes this vector a copy of <paramref name="source"/>.</summary>
		public virtual void Set(StringVector source)
		{
			List<string> copy = new List<string>(source.m_items);
			m_items.Clear();
			m_items.AddRange(copy);
		}

		/// <summary>Replaces the strings by <paramref name="length"/> strings of <paramref name="array"/> from <paramref name="start"/> on, through Set(StringVector).</summary>
		public void Set(string[] array, int start, int length)
		{
			StringVector source = new StringVector();
			source.m_items.AddRange(new ArraySegment<string>(array, start, length));
			Set(source);
		}

		public bool Contains(string value)
		{
			return m_items.Contains(value);
		}

		public int IndexOf(string value)
		{
			return m_items.IndexOf(value);
		}

		public void CopyTo(string[] destination)
		{
			m_items.CopyTo(destination);
		}

		public string[] ToArray()
		{
			return m_items.ToArray();
		}

		public IEnumerator<string> GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_items.GetEnumerator();
		}
	}
}
