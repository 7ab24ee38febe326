using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A growable vector of booleans held in an array that doubles its size as it fills.
	/// </summary>
	[Serializable]
	public class ArrayBoolVector : ArrayVector<bool>, IBoolVector
	{
		public ArrayBoolVector() : this(16) {}

		public ArrayBoolVector(int capacity) : base(capacity) {
		}

		public ArrayBoolVector(bool[] src) : this(src.Length) {
			Set(src, 0, src.Length);
		}

		// Copies into the storage directly, as ArrayDoubleVector does: a subclass's Set override
		// would run before the subclass's constructor has set its own fields.
		public ArrayBoolVector(IBoolVector src) : this(src.Count) {
			src.CopyTo(elements, 0);
			nElements = src.Count;
		}

		public virtual void Set(IBoolVector source) {
			Set(source.ToArray(), 0, source.Count);
		}
	}
}
