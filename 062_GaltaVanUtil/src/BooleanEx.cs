/*
 * Wraps a bool with a validity flag, so a value can be true, false or undefined, and converts it
 * to and from bool? and bool.
 */
using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>A bool that may be undefined.</summary>
	[Serializable]
	public struct BooleanEx : IEquatable<BooleanEx>
	{
		/// <summary>
		/// This equals default(BooleanEx), because m_valid starts false, so any zero-filled
		/// instance reads as undefined.
		/// </summary>
		public static readonly BooleanEx Undefined = new BooleanEx();

		private readonly bool m_value;
		private readonly bool m_valid;

		public BooleanEx(bool value)
		{
			m_value = value;
			m_valid = true;
		}

		public bool Valid
		{
			get { return m_valid; }
		}

		/// <summary>The value; an undefined value has none.</summary>
		public bool Value
		{
			get
			{
				// Value and the explicit cast to bool throw on an undefined value; test Valid or
				// use ToNullable first.
				if (!m_valid)
					throw new InvalidOperationException("The value is undefined.");
				return m_value;
			}
		}

		public static BooleanEx FromNullable(bool? value)
		{
			return value.HasValue ? new BooleanEx(value.Value) : Undefined;
		}

		public bool? ToNullable()
		{
			return m_valid ? m_value : (bool?)null;
		}

		public static implicit operator BooleanEx(bool value)
		{
			return new BooleanEx(value);
		}

		public static explicit operator bool(BooleanEx value)
		{
			return value.Value;
		}

		public static bool operator ==(BooleanEx a, BooleanEx b) { return a.Equals(b); }
		public static bool operator !=(BooleanEx a, BooleanEx b) { return !a.Equals(b); }

		public bool Equals(BooleanEx other)
		{
			// Two undefined values are equal, since both fields are false. Undefined never equals
			// a defined false, because the flags differ.
			return m_valid == other.m_valid && m_value == other.m_value;
		}

		public override bool Equals(object obj)
		{
			return obj is BooleanEx && Equals((BooleanEx)obj);
		}

		public override int GetHashCode()
		{
			return m_valid ? m_value.GetHashCode() : -1;
		}

		public override string ToString()
		{
			return m_valid ? m_value.ToString() : "";
		}
	}
}
