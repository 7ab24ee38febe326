using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>A boxed float, as RPC parameters carry it; with the float's bit conversions.</summary>
	[Serializable]
	public class CFloat
	{
		private readonly float m_value;

		public CFloat(float value)
		{
			m_value = value;
		}

		public float floatValue()
		{
			return m_value;
		}

		/// <summary>The IEEE bits of the value, every NaN as the one canonical NaN.</summary>
		public static int floatToIntBits(float value)
		{
			return BitConverter.ToInt32(BitConverter.GetBytes(float.IsNaN(value) ? float.NaN : value), 0);
		}

		public static float intBitsToFloat(int bits)
		{
			return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
		}

		public override bool Equals(object obj)
		{
			CFloat other = obj as CFloat;
			return other != null && floatToIntBits(m_value) == floatToIntBits(other.m_value);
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
