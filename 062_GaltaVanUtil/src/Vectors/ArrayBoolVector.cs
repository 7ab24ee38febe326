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

		public ArrayBoolVector(IBoolVector src) : this(src.Count) {
			Set(src);
		}

		public virtual void Set(IBoolVector source) {
			Set(source.ToArray(), 0, source.Count);
		}
	}
}
