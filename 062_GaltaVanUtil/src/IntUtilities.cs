using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// Int helpers: clamping into a range and the integer base-2 logarithm.
	/// </summary>
	public static class IntUtilities
	{
		/// <summary><paramref name="value"/> brought into [<paramref name="min"/>, <paramref name="max"/>].</summary>
		public static int clamp(int value, int min, int max)
		{
			if (value < min)
				return min;
			if (value > max)
				return max;
			return value;
		}

		/// <summary>
		/// The base-2 logarithm of a positive <paramref name="value"/>, rounded down: the index of its
		/// highest set bit (Log2(1) = 0, Log2(2) = Log2(3) = 1, Log2(4) = 2).
		/// </summary>
		public static int Log2(int value)
		{
			if (value <= 0)
				throw new ArgumentOutOfRangeException("value", value, "Log2 needs a positive value");
			int log = 0;
			while ((value >>= 1) != 0)
				log++;
			return log;
		}
	}
}
