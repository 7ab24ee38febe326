using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A closed interval of doubles from Low to High; an end left undefined (as in the default
	/// range) is open.
	/// </summary>
	[Serializable]
	public struct DoubleRange
	{
		private readonly DoubleEx low;
		private readonly DoubleEx high;

		public DoubleRange(DoubleEx low, DoubleEx high) {
			this.low = low;
			this.high = high;
		}

		public DoubleEx Low { get { return low; } }
		public DoubleEx High { get { return high; } }

		public override string ToString() {
			return "[" + low + ", " + high + "]";
		}
	}
}
