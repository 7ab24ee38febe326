/*
 * Holds an immutable bool as a reference, so null can mean no value. FromNullable hands out the
 * shared TRUE and FALSE instances instead of allocating new ones.
 */
using System;

namespace GaltaVan.Util
{
	/// <summary>A boxed bool: a data set value that may be null (no value).</summary>
	[Serializable]
	public class CBoolean
	{
		public static readonly CBoolean TRUE = new CBoolean(true);
		public static readonly CBoolean FALSE = new CBoolean(false);

		private readonly bool m_value;

		public CBoolean(bool value)
		{
			m_value = value;
		}

		public bool booleanValue()
		{
			return m_value;
		}

		public bool Value
		{
			get { return m_value; }
		}

		public static CBoolean FromNullable(bool? value)
		{
			return value.HasValue ? (value.Value ? TRUE : FALSE) : null;
		}

		public static bool? ToNullable(CBoolean value)
		{
			// A null CBoolean maps to a null bool? here, and to BooleanEx.Undefined in
			// ToBooleanEx.
			return value == null ? (bool?)null : value.m_value;
		}

		public static BooleanEx ToBooleanEx(CBoolean value)
		{
			return value == null ? BooleanEx.Undefined : new BooleanEx(value.m_value);
		}

		public override bool Equals(object obj)
		{
			CBoolean other = obj as CBoolean;
			// Compares by value, so a separately built CBoolean(true) equals TRUE even though the
			// references differ.
			return other != null && other.m_value == m_value;
		}

		public override int GetHashCode()
		{
			return m_value ? 1 : 0;
		}

		public override string ToString()
		{
			return m_value ? "true" : "false";
		}
	}
}
