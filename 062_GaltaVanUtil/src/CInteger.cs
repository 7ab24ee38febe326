/*
 * Holds an immutable int as a reference, so null can mean no value. It converts to and from int?,
 * IntEx and int, and compares and orders by the held value.
 */
using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>A boxed int: a data set value that may be null (no value).</summary>
	[Serializable]
	public class CInteger : IComparable
	{
		private readonly int m_value;

		public CInteger(int value)
		{
			m_value = value;
		}

		public int intValue()
		{
			return m_value;
		}

		public static implicit operator CInteger(int value)
		{
			return new CInteger(value);
		}

		public static CInteger FromNullable(int? value)
		{
			return value.HasValue ? new CInteger(value.Value) : null;
		}

		public static int? ToNullable(CInteger value)
		{
			return value == null ? (int?)null : value.m_value;
		}

		public static CInteger FromIntEx(IntEx value)
		{
			// An undefined IntEx becomes null. Valid is tested first because Value would throw.
			return value.Valid ? new CInteger(value.Value) : null;
		}

		/// <summary>Equal when both are null or both hold the same value.</summary>
		public static bool areEqual(CInteger a, CInteger b)
		{
			// areEqual(null, null) is true. areEqual(null, x) and areEqual(x, null) are false,
			// because Equals rejects null.
			return a == null ? b == null : a.Equals(b);
		}

		public int CompareTo(object obj)
		{
			// obj must be a non-null CInteger: any other type makes the cast throw, and null fails
			// when its field is read.
			return m_value.CompareTo(((CInteger)obj).m_value);
		}

		public override bool Equals(object obj)
		{
			CInteger other = obj as CInteger;
			return other != null && other.m_value == m_value;
		}

		public override int GetHashCode()
		{
			return m_value;
		}

		public override string ToString()
		{
			return m_value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
