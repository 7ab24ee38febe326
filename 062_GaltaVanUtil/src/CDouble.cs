using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>A boxed double: a data set value that may be null (no value).</summary>
	[Serializable]
	public class CDouble : IComparable
	{
		/// <summary>No value.</summary>
		public static readonly CDouble NULL = null;

		private readonly double m_value;

		public CDouble(double value)
		{
			m_value = value;
		}

		public double doubleValue()
		{
			return m_value;
		}

		public static implicit operator CDouble(double value)
		{
			return new CDouble(value);
		}

		/// <summary>An undefined DoubleEx gives null; a double argument then prefers a DoubleEx overload.</summary>
		public static implicit operator CDouble(DoubleEx value)
		{
			return FromDoubleEx(value);
		}

		public static CDouble FromNullable(double? value)
		{
			return value.HasValue ? new CDouble(value.Value) : null;
		}

		public static double? ToNullable(CDouble value)
		{
			return value == null ? (double?)null : value.m_value;
		}

		public static CDouble FromDoubleEx(DoubleEx value)
		{
			return value.Valid ? new CDouble(value.Value) : null;
		}

		public static DoubleEx ToDoubleEx(CDouble value)
		{
			return value == null ? DoubleEx.Undefined : new DoubleEx(value.m_value);
		}

		/// <summary>The IEEE bits of the value, every NaN as the one canonical NaN.</summary>
		public static long doubleToLongBits(double value)
		{
			return BitConverter.DoubleToInt64Bits(double.IsNaN(value) ? double.NaN : value);
		}

		public int CompareTo(object obj)
		{
			return m_value.CompareTo(((CDouble)obj).m_value);
		}

		public override bool Equals(object obj)
		{
			CDouble other = obj as CDouble;
			return other != null && doubleToLongBits(m_value) == doubleToLongBits(other.m_value);
		}

		public override int GetHashCode()
		{
			return m_value.GetHashCode();
		}

		public override string ToString()
		{
			return m_value.ToString("R", CultureInfo.InvariantCulture);
		}
	}
}
