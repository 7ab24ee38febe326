using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A double vector over an array that it does not copy and does not change: reading works as in
	/// the array vector, each change throws NotSupportedException.
	/// </summary>
	[Serializable]
	public class ReadOnlyDoubleVector : ArrayDoubleVector
	{
		public ReadOnlyDoubleVector(double[] array) : base(0) {
			elements = array;
			nElements = array.Length;
		}

		private static NotSupportedException readOnly() {
			return new NotSupportedException("The vector is read-only.");
		}

		public override int Capacity {
			get { return base.Capacity; }
			set { throw readOnly(); }
		}

		public override double this[int index] {
			get { return base[index]; }
			set { throw readOnly(); }
		}

		public override void Clear() { throw readOnly(); }

		public override int Add(double value) { throw readOnly(); }

		public override void Insert(int index, double value) { throw readOnly(); }

		public override void RemoveAt(int index) { throw readOnly(); }

		public override void removeElements(int index, int nRemovedElements) { throw readOnly(); }

		public override void Set(IDoubleVector source) { throw readOnly(); }

		public override void Set(double[] array, int start, int length) { throw readOnly(); }
	}
}
