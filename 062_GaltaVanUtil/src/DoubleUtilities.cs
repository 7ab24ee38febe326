using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>
	/// Double helpers: clamping, validity, rounding to int, and text in the invariant culture
	/// (a '.' decimal point whatever the user's culture), so that what <see cref="toString(double)"/>
	/// writes (settings, device commands) <see cref="parse"/> reads back.
	/// </summary>
	public static class DoubleUtilities
	{
		/// <summary><paramref name="value"/> brought into [<paramref name="min"/>, <paramref name="max"/>].</summary>
		public static double clamp(double value, double min, double max)
		{
			if (value < min)
				return min;
			if (value > max)
				return max;
			return value;
		}

		/// <summary>False for NaN and the infinities.</summary>
		public static bool IsValid(this double value)
		{
			return !double.IsNaN(value) && !double.IsInfinity(value);
		}

		/// <summary>The nearest int; halves round away from zero.</summary>
		public static int Round(double value)
		{
			return (int)Math.Round(value, MidpointRounding.AwayFromZero);
		}

		public static int Ceiling(double value)
		{
			return (int)Math.Ceiling(value);
		}

		/// <summary>The value rounded to <paramref name="significantDigits"/> significant digits.</summary>
		public static double StripInsignificantDigits(double value, int significantDigits)
		{
			if (value == 0 || !IsValid(value))
				return value;
			int decimals = significantDigits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value)));
			if (decimals >= 0)
				return Math.Round(value, Math.Min(decimals, 15));
			double scale = Math.Pow(10, -decimals);
			return Math.Round(value / scale) * scale;
		}

		/// <summary>Undefined for a value that is not <see cref="IsValid">valid</see>.</summary>
		public static DoubleEx DoubleExFromDouble(double value)
		{
			return IsValid(value) ? new DoubleEx(value) : DoubleEx.Undefined;
		}

		public static string toString(double value)
		{
			return value.ToString("G15", CultureInfo.InvariantCulture);
		}

		public static string toString(double value, string format)
		{
			return value.ToString(format, CultureInfo.InvariantCulture);
		}

		/// <summary>Reads a number written by <see cref="toString(double)"/> (surrounding white space allowed).</summary>
		public static double parse(string text)
		{
			return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
