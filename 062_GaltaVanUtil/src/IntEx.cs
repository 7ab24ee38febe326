/*
 * Wraps an int with a validity flag, so a value can be undefined, and converts it to and from int?
 * and int. ToString uses the current culture, unlike CInteger's invariant formatting.
 */
using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>An int that may be undefined.</summary>
	[Serializable]
	public struct IntEx : IEquatable<IntEx>
	{
		/// <summary>
		/// Same as default(IntEx): m_valid is false, so any zero-filled IntEx is undefined.
		/// </summary>
		public static readonly IntEx Undefined = new IntEx();

		private readonly int m_value;
		private readonly bool m_valid;

		public IntEx(int value)
		{
			m_value = value;
			m_valid = true;
		}

		public bool Valid
		{
			get { return m_valid; }
		}

		/// <summary>The value; an undefined value has none.</summary>
		public int Value
		{
			get
			{
				// Value and the explicit cast to int throw on an undefined value; check Valid
				// first.
				if (!m_valid)
					throw new InvalidOperationException("The value is undefined.");
				return m_value;
			}
		}

		public static IntEx FromNullable(int? value)
		{
			return value.HasValue ? new IntEx(value.Value) : Undefined;
		}

		public int? ToNullable()
		{
			return m_valid ? m_value : (int?)null;
		}

		public static implicit operator IntEx(int value)
		{
			return new IntEx(value);
		}

		public static explicit operator int(IntEx value)
		{
			return value.Value;
		}

		public static bool operator ==(IntEx a, IntEx b) { return a.Equals(b); }
		public static bool operator !=(IntEx a, IntEx b) { return !a.Equals(b); }

		public bool Equals(IntEx other)
		{
			return m_valid == other.m_valid && m_value == other.m_value;
		}

		public override bool Equals(object obj)
		{
			return obj is IntEx && Equals((IntEx)obj);
		}

		public override int GetHashCode()
		{
			// Undefined hashes to -1, the same as IntEx(-1); Equals still tells them apart by the
			// flag.
			return m_valid ? m_value.GetHashCode() : -1;
		}

		public override string ToString()
		{
			// An undefined value formats as empty text rather than throwing.
			return m_valid ? m_value.ToString(CultureInfo.CurrentCulture) : "";
		}
	}
}
