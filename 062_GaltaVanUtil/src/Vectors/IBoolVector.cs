namespace GaltaVan.Util
{
	/// <summary>
	/// A growable vector of booleans.
	/// </summary>
	public interface IBoolVector : IPrimitiveVector
	{
		/// <summary>The element at index.</summary>
		bool this[int index] { get; set; }
		/// <summary>Appends value and returns its index.</summary>
		int Add(bool value);
		/// <summary>Inserts value before index.</summary>
		void Insert(int index, bool value);
		/// <summary>The last element.</summary>
		bool lastElement();
		/// <summary>The first element.</summary>
		bool firstElement();
		/// <summary>A new array holding the elements.</summary>
		bool[] getElementArray();
		/// <summary>Replaces the elements by those of source.</summary>
		void Set(IBoolVector source);
		/// <summary>Replaces the elements by length elements of array from start on.</summary>
		void Set(bool[] array, int start, int length);
		/// <summary>Copies the elements into dest from index on.</summary>
		void CopyTo(bool[] dest, int index);
		/// <summary>A new array holding the elements.</summary>
		bool[] ToArray();
	}
}
