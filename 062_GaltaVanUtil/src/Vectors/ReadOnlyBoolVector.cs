using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A bool vector over an array that it does not copy and does not change: reading works as in
	/// the array vector, each change throws NotSupportedException.
	/// </summary>
	[Serializable]
	public class ReadOnlyBoolVector : ArrayBoolVector
	{
		public ReadOnlyBoolVector(bool[] array) : base(0) {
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

		public override bool this[int index] {
			get { return base[index]; }
			set { throw readOnly(); }
		}

		public override void Clear() { throw readOnly(); }

		public override int Add(bool value) { throw readOnly(); }

		public override void Insert(int index, bool value) { throw readOnly(); }

		public override void RemoveAt(int index) { throw readOnly(); }

		public override void removeElements(int index, int nRemovedElements) { throw readOnly(); }

		public override void Set(IBoolVector source) { throw readOnly(); }

		public override void Set(bool[] array, int start, int length) { throw readOnly(); }
	}
}
