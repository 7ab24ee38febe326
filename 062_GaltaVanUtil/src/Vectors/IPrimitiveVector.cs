namespace GaltaVan.Util
{
	/// <summary>
	/// A growable vector of primitive values, seen apart from the type of its elements: the part of
	/// the double, bool and string vectors that table columns handle alike.
	/// </summary>
	public interface IPrimitiveVector : IPrimitiveArray
	{
		/// <summary>Number of elements that fit before the storage grows.</summary>
		int Capacity { get; set; }
		/// <summary>Removes every element.</summary>
		void Clear();
		/// <summary>Removes the element at index; the later elements move down by one.</summary>
		void RemoveAt(int index);
		/// <summary>Removes nRemovedElements elements from index on.</summary>
		void removeElements(int index, int nRemovedElements);
	}
}
