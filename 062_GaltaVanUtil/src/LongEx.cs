/*
 * Wraps a long with a validity flag, so a value can be undefined, and converts it to and from
 * long? and long, with flag-aware equality.
 */
using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>A long that may be undefined.</summary>
	[Serializable]
	public struct LongEx : IEquatable<LongEx>
	{
		/// <summary>
		/// Same as default(LongEx): m_valid is false, so any zero-filled LongEx is undefined.
		/// </summary>
		public static readonly LongEx Undefined = new LongEx();

		private readonly long m_value;
		private readonly bool m_valid;

		public LongEx(long value)
		{
			m_value = value;
			m_valid = true;
		}

		public bool Valid
		{
			get { return m_valid; }
		}

		/// <summary>The value; an undefined value has none.</summary>
		public long Value
		{
			get
			{
				// Value and the explicit cast to long throw on an undefined value; check Valid
				// first.
				if (!m_valid)
					throw new InvalidOperationException("The value is undefined.");
				return m_value;
			}
		}

		public static LongEx FromNullable(long? value)
		{
			return value.HasValue ? new LongEx(value.Value) : Undefined;
		}

		public long? ToNullable()
		{
			return m_valid ? m_value : (long?)null;
		}

		public static implicit operator LongEx(long value)
		{
			return new LongEx(value);
		}

		public static explicit operator long(LongEx value)
		{
			return value.Value;
		}

		public static bool operator ==(LongEx a, LongEx b) { return a.Equals(b); }
		public static bool operator !=(LongEx a, LongEx b) { return !a.Equals(b); }

		public bool Equals(LongEx other)
		{
			return m_valid == other.m_valid && m_value == other.m_value;
		}

		public override bool Equals(object obj)
		{
			return obj is LongEx && Equals((LongEx)obj);
		}

		public override int GetHashCode()
		{
			// Undefined hashes to -1. Equality still compares the flag, so undefined never equals
			// a defined value.
			return m_valid ? m_value.GetHashCode() : -1;
		}

		public override string ToString()
		{
			// Formats with the current culture; an undefined value gives empty text.
			return m_valid ? m_value.ToString(CultureInfo.CurrentCulture) : "";
		}
	}
}
