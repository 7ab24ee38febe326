namespace GaltaVan.Util
{
	/// <summary>
	/// A growable vector of doubles.
	/// </summary>
	public interface IDoubleVector : IPrimitiveVector, IDoubleArray
	{
		/// <summary>The element at index.</summary>
		new double this[int index] { get; set; }
		/// <summary>Appends value and returns its index.</summary>
		int Add(double value);
		/// <summary>Inserts value before index.</summary>
		void Insert(int index, double value);
		/// <summary>The last element.</summary>
		double lastElement();
		/// <summary>The first element.</summary>
		double firstElement();
		/// <summary>A new array holding the elements.</summary>
		double[] getElementArray();
		/// <summary>Replaces the elements by those of source.</summary>
		void Set(IDoubleVector source);
		/// <summary>Replaces the elements by length elements of array from start on.</summary>
		void Set(double[] array, int start, int length);
		/// <summary>Copies the elements into dest from index on.</summary>
		void CopyTo(double[] dest, int index);
		/// <summary>A new array holding the elements.</summary>
		double[] ToArray();
	}
}
