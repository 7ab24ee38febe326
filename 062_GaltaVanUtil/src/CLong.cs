using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>A boxed long: a data set value that may be null (no value).</summary>
	[Serializable]
	public class CLong
	{
		private readonly long m_value;

		public CLong(long value)
		{
			m_value = value;
		}

		public long longValue()
		{
			return m_value;
		}

		public override string ToString()
		{
			return m_value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
