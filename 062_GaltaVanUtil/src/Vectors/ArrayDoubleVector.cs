using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A growable vector of doubles held in an array that doubles its size as it fills.
	/// </summary>
	[Serializable]
	public class ArrayDoubleVector : ArrayVector<double>, IDoubleVector
	{
		public ArrayDoubleVector() : this(16) {}

		public ArrayDoubleVector(int capacity) : base(capacity) {
		}

		public ArrayDoubleVector(double[] src) : this(src.Length) {
			Set(src, 0, src.Length);
		}

		public ArrayDoubleVector(IDoubleArray src) : this(src.Count) {
			for (int i = 0; i < src.Count; i++)
				elements[i] = src[i];
			nElements = src.Count;
		}

		public virtual void Set(IDoubleVector source) {
			Set(source.ToArray(), 0, source.Count);
		}
	}
}
