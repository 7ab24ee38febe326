/*
 * Keeps the elements in the first nElements slots of an array that can be longer than that. Every
 * add or insert goes through ensureCapacity, which grows the array to at least double its length.
 * Index checks are made against the count, not the array length, and removal and insertion shift
 * the later elements with Array.Copy.
 */
using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A growable vector held in an array that doubles its size as it fills: the storage of
	/// ArrayBoolVector and ArrayDoubleVector.
	/// </summary>
	[Serializable]
	public abstract class ArrayVector<T>
	{
		/// <summary>The storage; its first nElements entries are the elements.</summary>
		protected T[] elements;
		/// <summary>Number of elements held.</summary>
		protected int nElements;

		protected ArrayVector(int capacity) {
			// A negative capacity gives an empty array, which the first Add grows to length 1.
			elements = new T[Math.Max(capacity, 0)];
		}

		public virtual int Count {
			get { return nElements; }
		}

		public virtual int Capacity {
			get { return elements.Length; }
			set {
				if (value < nElements)
					throw new ArgumentOutOfRangeException("value", "Capacity below Count");
				if (value != elements.Length)
					Array.Resize(ref elements, value);
			}
		}

		public virtual T this[int index] {
			get {
				checkIndex(index);
				return elements[index];
			}
			set {
				checkIndex(index);
				elements[index] = value;
			}
		}

		public virtual void Clear() {
			// Only the count is reset; the array keeps its length and its old entries.
			nElements = 0;
		}

		public virtual int Add(T value) {
			ensureCapacity(nElements + 1);
			elements[nElements] = value;
			return nElements++;
		}

		public virtual void Insert(int index, T value) {
			if (index < 0 || index > nElements)
				throw new ArgumentOutOfRangeException("index");
			ensureCapacity(nElements + 1);
			// First moves the elements from index to the end up by one slot; with index equal to
			// Count nothing moves, and the call is an append.
			Array.Copy(elements, index, elements, index + 1, nElements - index);
			elements[index] = value;
			nElements++;
		}

		public virtual void RemoveAt(int index) {
			removeElements(index, 1);
		}

		public virtual void removeElements(int index, int nRemovedElements) {
			if (index < 0 || nRemovedElements < 0 || index + nRemovedElements > nElements)
				throw new ArgumentOutOfRangeException("index");
			Array.Copy(elements, index + nRemovedElements, elements, index, nElements - index - nRemovedElements);
			nElements -= nRemovedElements;
		}

		public virtual T lastElement() {
			// On an empty vector this asks for index -1, so checkIndex throws
			// ArgumentOutOfRangeException.
			return this[Count - 1];
		}

		public virtual T firstElement() {
			return this[0];
		}

		public virtual T[] getElementArray() {
			T[] result = new T[Count];
			for (int i = 0; i < result.Length; i++)
				result[i] = this[i];
			return result;
		}

		public virtual void Set(T[] array, int start, int length) {
			ensureCapacity(length);
			Array.Copy(array, start, elements, 0, length);
			nElements = length;
		}

		public void CopyTo(T[] dest, int index) {
			Array.Copy(getElementArray(), 0, dest, index, Count);
		}

		public T[] ToArray() {
			return getElementArray();
		}

		private void checkIndex(int index) {
			if (index < 0 || index >= nElements)
				throw new ArgumentOutOfRangeException("index");
		}

		private void ensureCapacity(int needed) {
			if (needed > elements.Length)
				Array.Resize(ref elements, Math.Max(needed, elements.Length * 2));
		}
	}
}
