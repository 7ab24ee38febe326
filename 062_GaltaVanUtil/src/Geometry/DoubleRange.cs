using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A closed interval of doubles from Low to High.
	/// </summary>
	[Serializable]
	public struct DoubleRange
	{
		private readonly double low;
		private readonly double high;

		public DoubleRange(double low, double high) {
			this.low = low;
			this.high = high;
		}

		public double Low { get { return low; } }
		public double High { get { return high; } }

		public override string ToString() {
			return "[" + low + ", " + high + "]";
		}
	}
}
