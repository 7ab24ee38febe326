using System;

namespace GaltaVan.Util
{
	/// <summary>A double that a parser fills in: undefined until a value is set.</summary>
	[Serializable]
	public class ExtDouble
	{
		private double m_value;
		private bool m_defined;

		public bool isUndefined()
		{
			return !m_defined;
		}

		/// <summary>The value; NaN while undefined.</summary>
		public double getDouble()
		{
			return m_defined ? m_value : double.NaN;
		}

		public void setDouble(double value)
		{
			m_value = value;
			m_defined = true;
		}

		public void setUndefined()
		{
			m_defined = false;
		}
	}
}
