using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>A double that may be undefined (NaN counts as undefined).</summary>
	[Serializable]
	public struct DoubleEx : IEquatable<DoubleEx>
	{
		public static readonly DoubleEx Undefined = new DoubleEx();

		private readonly double m_value;
		private readonly bool m_valid;

		public DoubleEx(double value)
		{
			m_valid = !double.IsNaN(value);
			m_value = m_valid ? value : 0;
		}

		public bool Valid
		{
			get { return m_valid; }
		}

		/// <summary>The value; an undefined value has none.</summary>
		public double Value
		{
			get
			{
				if (!m_valid)
					throw new InvalidOperationException("The value is undefined.");
				return m_value;
			}
		}

		public static DoubleEx FromNullable(double? value)
		{
			return value.HasValue ? new DoubleEx(value.Value) : Undefined;
		}

		public double? ToNullable()
		{
			return m_valid ? m_value : (double?)null;
		}

		/// <summary>The function applied to the value; undefined stays undefined.</summary>
		public DoubleEx Transform(Func<double, double> function)
		{
			return m_valid ? new DoubleEx(function(m_value)) : Undefined;
		}

		/// <summary>The value taken as seconds.</summary>
		public TimeSpan? ToTimeSpan()
		{
			return m_valid ? TimeSpan.FromTicks((long)Math.Round(m_value * 1e7)) : (TimeSpan?)null;
		}

		/// <summary>A value held in the data sets' standard unit, given in the unit asked for (the
		/// one standard unit, Centigrade, is the unit temperatures are held in).</summary>
		public DoubleEx ConvertTo(GaltaVan.DataSets.DataSetSettings.StandardUnit unit)
		{
			return this;
		}

		public static implicit operator DoubleEx(double value)
		{
			return new DoubleEx(value);
		}

		public static explicit operator double(DoubleEx value)
		{
			return value.Value;
		}

		public static bool operator ==(DoubleEx a, DoubleEx b) { return a.Equals(b); }
		public static bool operator !=(DoubleEx a, DoubleEx b) { return !a.Equals(b); }

		public bool Equals(DoubleEx other)
		{
			return m_valid == other.m_valid && m_value == other.m_value;
		}

		public override bool Equals(object obj)
		{
			return obj is DoubleEx && Equals((DoubleEx)obj);
		}

		public override int GetHashCode()
		{
			return m_valid ? m_value.GetHashCode() : -1;
		}

		public override string ToString()
		{
			return m_valid ? m_value.ToString(CultureInfo.CurrentCulture) : "";
		}

		public string ToString(IFormatProvider provider)
		{
			return m_valid ? m_value.ToString(provider) : "";
		}
	}
}
